/*
 * Runs a Perforce sync on a background worker and exposes its progress as bindable properties.
 * Start launches the worker, which first runs a p4 preview to total the files and bytes to be
 * added, updated and deleted, then runs the real sync with tagged output and parses it into one
 * ExecutedCommand per file. The worker sets the totals and the calculating flag directly and posts
 * everything else through ReportProgress, where the handler updates current counts, percent, speed
 * and remaining time and raises PropertyChanged. The totals must be in place before the SyncBegun
 * report, because the percent divides by them. When the worker ends, RunWorkerCompleted sets the
 * final status and raises Completed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using RSG.Base.Configuration;

namespace ManagedSync
{
    public class ManagedSyncOperation : INotifyPropertyChanged
    {
        /// <summary>
        /// A new worker is made on each Start; InProgress and Cancel read it and treat null as not
        /// running.
        /// </summary>
        private BackgroundWorker _backgroundWorker;

        /// <summary>
        /// Gets every command reported to ProgressChanged, completed or failed, in the order p4
        /// printed them.
        /// </summary>
        public ObservableCollection<ExecutedCommand> ExecutedCommandList { get; private set; }

        #region StatUpdateProperties

        /// <summary>
        /// Completed add and update gigabytes over the preview's total gigabytes, times 100;
        /// deletes carry no size and so never move it.
        /// </summary>
        public double OverallProgressPercent { get; private set; }
        public string CurrentFilePath { get; private set; }
        public double CurrentFileProgress { get; private set; }

        #region FileCounts

        /// <summary>
        /// Summed from the preview's estimate lines on the worker thread, and announced only when
        /// SyncBegun reaches ProgressChanged.
        /// </summary>
        public uint TotalFileRemoveCount { get; private set; }
        public uint TotalFileAddCount { get; private set; }
        public uint TotalFileUpdateCount { get; private set; }

        /// <summary>
        /// Counted in ProgressChanged as each parsed command arrives.
        /// </summary>
        public uint CurrentFileRemoveCount { get; private set; }
        public uint CurrentFileAddCount { get; private set; }
        public uint CurrentFileUpdateCount { get; private set; }

        #endregion
        /// <summary>
        /// Appended to the p4 sync arguments of both the preview and the real run.
        /// </summary>
        public string SyncCommand { get; private set; }
        public double TransferSpeedInMegaBytesPerSecond { get; private set; }

        #region FileSizes

        public ulong TotalFileAddSizeInBytes { get; private set; }
        public ulong TotalFileUpdateSizeInBytes { get; private set; }

        public ulong CurrentFileAddSizeInBytes { get; private set; }
        public ulong CurrentFileUpdateSizeInBytes { get; private set; }

        /// <summary>
        /// Bytes are divided by 1073741824 (2^30), so 1073741824 added plus 536870912 updated bytes
        /// gives 1.5.
        /// </summary>
        public double TotalDataSizeInGigaBytes { get; private set; }
        public double CurrentDataSizeInGigaBytes { get; private set; }

        #endregion

        #region Start/EndTime & TimeSpans

        /// <summary>
        /// Set just after RunWorkerAsync; ProgressChanged measures elapsed time from it.
        /// </summary>
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        public TimeSpan RunningTimespan { get; private set; }

        #endregion
        /// <summary>
        /// True from the start of the preview until SyncBegun is handled; only the change to false
        /// is announced.
        /// </summary>
        public bool InCalculatingStage { get; private set; }

        #endregion

        #region ControlProperties

        public bool InProgress
        {
            get { return _backgroundWorker != null && _backgroundWorker.IsBusy; }
        }

        /// <summary>
        /// Moves from Idle to Initializing, the calculating text, a time estimate, then Complete or
        /// Failed.
        /// </summary>
        public string RemainingTimeString { get; private set; }

        public string TransferSpeedString { get; private set; }

        #endregion // ControlProperties

        #region Ctor

        public ManagedSyncOperation(string SyncCommand)
        {
            RemainingTimeString = "Idle.";
            this.SyncCommand = SyncCommand;
            ExecutedCommandList = new ObservableCollection<ExecutedCommand>();
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Each call builds a worker with progress and cancellation enabled and wires the three
        /// handlers before starting it.
        /// </summary>
        public void Start()
        {
            RemainingTimeString = "Initializing.";
            RaisePropertyChanged("RemainingTimeString");

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += _backgroundWorker_DoWork;
            _backgroundWorker.ProgressChanged += _backgroundWorker_ProgressChanged;
            _backgroundWorker.RunWorkerCompleted += _backgroundWorker_RunWorkerCompleted;
            // Returns at once; DoWork runs on a thread-pool thread.
            _backgroundWorker.RunWorkerAsync();

            StartTime = DateTime.Now;
        }

        /// <summary>
        /// Only requests cancellation, which DoWork acts on by killing p4 on its next loop pass;
        /// does nothing if no worker is running.
        /// </summary>
        public void Cancel()
        {
            if (_backgroundWorker != null && _backgroundWorker.IsBusy)
                _backgroundWorker.CancelAsync();
        }

        #endregion // Public Functions

        #region Private Functions

        #region BackgroundWorker Events

        private void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // Written on the worker thread without raising PropertyChanged.
            InCalculatingStage = true;

            IConfig config = ConfigFactory.CreateConfig();

            // First run: sync -N previews the sync and prints network estimates without changing
            // any files.
            using (Process _process = Process.Start(new ProcessStartInfo
            {
                WorkingDirectory = config.Project.Root,
                FileName = "p4",
                CreateNoWindow = true,
                UseShellExecute = false,
                Arguments = String.Format("sync -N {0}", SyncCommand),
                RedirectStandardOutput = true,
                WindowStyle = ProcessWindowStyle.Hidden
            }))
            {
                // All output is read before WaitForExit so p4 cannot block on a full output pipe.
                string executedCommandStdOut = _process.StandardOutput.ReadToEnd();
                _process.WaitForExit();

                StringReader reader = new StringReader(executedCommandStdOut);
                while (reader.Peek() != -1)
                {
                    var line = reader.ReadLine();
                    // A line such as "Server network estimates: files added/updated/deleted=3/2/1,
                    // bytes added/updated=1024/2048" splits into "3/2/1" and "1024/2048".
                    var splitString =
                        line.Split(
                            new[] { "Server network estimates: files added/updated/deleted=",
                            ", bytes added/updated=" },
                            StringSplitOptions.RemoveEmptyEntries);

                    // From the example, 3 files added, 2 updated and 1 deleted; the bytes part
                    // gives 1024 added and 2048 updated.
                    var fileStats = splitString[0].Split('/');
                    // Added with += so several estimate lines sum into one total.
                    TotalFileAddCount += uint.Parse(fileStats[0]);
                    TotalFileUpdateCount += uint.Parse(fileStats[1]);
                    TotalFileRemoveCount += uint.Parse(fileStats[2]);

                    var byteStats = splitString[1].Split('/');
                    TotalFileAddSizeInBytes += ulong.Parse(byteStats[0]);
                    TotalFileUpdateSizeInBytes += ulong.Parse(byteStats[1]);
                }

                TotalDataSizeInGigaBytes = (((float)TotalFileAddSizeInBytes / 1073741824) + ((float)TotalFileUpdateSizeInBytes / 1073741824));
            }

            // Marks the start of the real sync so ProgressChanged announces the totals just
            // computed.
            worker.ReportProgress(0, new SyncBegun());

            // Second run: -s prefixes each line with its kind (info1:, error:, exit:) and -z tag
            // prints one field per line, which the loop below parses.
            using (Process _process = Process.Start(new ProcessStartInfo
            {
                WorkingDirectory = config.Project.Root,
                FileName = "p4",
                CreateNoWindow = true,
                UseShellExecute = false,
                Arguments = String.Format("-s -z tag sync {0}", SyncCommand),
                RedirectStandardOutput = true,
                WindowStyle = ProcessWindowStyle.Hidden
            }))
            {
                _process.PriorityClass = ProcessPriorityClass.High;

                // The record being built; p4 prints a file's fields on separate lines, so it is
                // reported only when the next depotFile, an error or exit arrives.
                ExecutedCommand processingCommand = null;

                Queue<string> outputQueue = new Queue<string>();
                bool outputEnded = false;

                // This handler runs on a thread-pool thread, so the queue is guarded by the lock.
                // A null Data marks the end of the stream and sets outputEnded.
                _process.OutputDataReceived += new DataReceivedEventHandler((object process, DataReceivedEventArgs args) =>
                {
                    // Make sure we aren't locked on the queue
                    lock (outputQueue)
                    {
                        // If we can lock without an error and the data isn't null we can 
                        // access the string and write it to the build
                        if (args.Data != null)
                        {
                            outputQueue.Enqueue(args.Data);
                        }
                        else
                        {
                            outputEnded = true;
                        }
                    }
                });
                // Starts the asynchronous reads that feed the handler above, so it must follow the
                // handler's registration.
                _process.BeginOutputReadLine();

                // Keep looping until p4's output has ended and no lines remain queued, so output
                // that is read after p4 exits is still parsed. The end is read before the count, so
                // a last line queued between the two reads is not missed.
                while (!outputEnded | outputQueue.Count > 0)
                {
                    // Cancellation only kills p4, which ends its output. The loop then drains what
                    // was queued and ends normally.
                    if (_backgroundWorker.CancellationPending && !_process.HasExited)
                        _process.Kill();

                    if (outputQueue.Count > 0)
                    {
                        List<string> outputNow;
                        lock (outputQueue)
                        {
                            // Copying and clearing under the lock lets parsing run without holding
                            // it, so the output handler is not held up.
                            outputNow = outputQueue.ToList();
                            outputQueue.Clear();
                        }
                        foreach (string processResult in outputNow)
                        {
                            // A depotFile line opens a new record, which means the previous one is
                            // finished.
                            if (processResult.StartsWith("info1: depotFile "))
                            {
                                // Report Completed
                                if (processingCommand != null)
                                {
                                    processingCommand.SetCompleted();
                                    worker.ReportProgress(0, processingCommand);
                                }

                                // Build new one
                                processingCommand = new ExecutedCommand();
                                processingCommand.DepotFilePath = processResult.Replace("info1: depotFile ", "");
                            }
                            else if (processResult.StartsWith("info1: clientFile "))
                            {
                                processingCommand.ClientFilePath = processResult.Replace("info1: clientFile ", "");
                            }
                            else if (processResult.StartsWith("info1: rev "))
                            {
                                // Do nothing
                            }
                            else if (processResult.StartsWith("info1: action "))
                            {
                                // Action starts as Add and the later checks override it: a line
                                // with "updated" gives Update and one with "deleted" gives Delete;
                                // the delete check runs last, so it wins if both words appear.
                                processingCommand.Action = ExecutedCommandAction.Add;

                                if (processResult.Contains("update"))
                                    processingCommand.Action = ExecutedCommandAction.Update;

                                if (processResult.Contains("delete"))
                                    processingCommand.Action = ExecutedCommandAction.Delete;
                            }
                            else if (processResult.StartsWith("info1: fileSize "))
                            {
                                // This byte count is what ProgressChanged adds to the current add
                                // or update size.
                                processingCommand.Size = ulong.Parse(processResult.Replace("info1: fileSize ", ""));
                            }
                            else if (processResult.StartsWith("error:"))
                            {
                                // Report failed.
                                if (processingCommand != null)
                                {
                                    processingCommand.SetFailed("");
                                    worker.ReportProgress(0, processingCommand);
                                }

                                // Cleared so the failed record is not reported again as completed
                                // by the next depotFile or exit.
                                processingCommand = null;
                            }
                            else if (processResult.StartsWith("exit:"))
                            {
                                // Report complete
                                if (processingCommand != null)
                                {
                                    // exit: closes the output, so the last pending record is
                                    // reported here.
                                    processingCommand.SetCompleted();
                                    worker.ReportProgress(0, processingCommand);
                                }
                            }
                        }

                        // A short pause after a batch; when nothing is queued the wait is 1250 ms
                        // instead.
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Thread.Sleep(1250);
                    }

                    // Posted on every pass, so speed and remaining time refresh about every 50 ms
                    // while output flows and every 1.25 s while idle.
                    worker.ReportProgress(0, new SyncCycleCompleted());
                }

                _process.WaitForExit();
            }
        }

        /// <summary>
        /// The type of UserState selects what to update: timing text, the end of the calculating
        /// stage, or the counts for one finished file.
        /// </summary>
        private void _backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is SyncCycleCompleted)
            {
                RunningTimespan = DateTime.Now - StartTime;

                // "Not greater than zero" also holds for NaN, which the percent becomes when a
                // command arrives while both byte totals are zero.
                if (!(OverallProgressPercent > 0))
                {
                    TransferSpeedString = "Calculating speed.";
                    RemainingTimeString = "Calculating time.";
                }
                else
                {
                    // At 25% after 60 s this gives 2.4 s per percent; 75% remaining times 2.4 is
                    // 180 s, shown as "03 Minute(s) 00 Second(s)".
                    double secondsPerPercent = RunningTimespan.TotalSeconds / OverallProgressPercent;
                    double remainingPercent = 100 - OverallProgressPercent;
                    // At exactly 100% the last estimate is left in place.
                    if (remainingPercent != 0)
                    {
                        double totalRemainingSeconds = remainingPercent * secondsPerPercent;
                        var remainingTimeSpan = TimeSpan.FromSeconds(totalRemainingSeconds);

                        // Flooring TotalMinutes folds hours into the minutes, so 90 minutes prints
                        // as "90 Minute(s)".
                        RemainingTimeString = String.Format("{0:00} Minute(s) {1:00} Second(s)",
                                Math.Floor(remainingTimeSpan.TotalMinutes), remainingTimeSpan.Seconds);
                    }

                    // Completed add and update bytes per elapsed second, over 1048576 (2^20);
                    // 104857600 bytes in 50 s gives "2.0 MB/s".
                    double transferSpeed =
                        ((CurrentFileAddSizeInBytes / RunningTimespan.TotalSeconds) +
                        (CurrentFileUpdateSizeInBytes / RunningTimespan.TotalSeconds)) / 1048576;
                    TransferSpeedString = String.Format("{0:0.0} MB/s", transferSpeed);
                }

                RaisePropertyChanged("TransferSpeedString", "RemainingTimeString");
            }
            else if (e.UserState is SyncBegun)
            {
                // Releases the totals the worker wrote before posting SyncBegun.
                InCalculatingStage = false;
                RaisePropertyChanged(
                    "InCalculatingStage", "TotalFileAddCount", "TotalFileUpdateCount",
                    "TotalFileRemoveCount", "TotalFileAddSizeInBytes", "TotalFileUpdateSizeInBytes",
                    "TotalDataSizeInGigaBytes");
            }
            else if (e.UserState is ExecutedCommand)
            {
                ExecutedCommand command = e.UserState as ExecutedCommand;

                // Every reported command, completed or failed, is counted by its Action; deletes
                // add a count but no bytes.
                if (command.Action == ExecutedCommandAction.Delete)
                {
                    CurrentFileRemoveCount++;
                }

                if (command.Action == ExecutedCommandAction.Add)
                {
                    CurrentFileAddCount++;
                    CurrentFileAddSizeInBytes += command.Size;
                }

                if (command.Action == ExecutedCommandAction.Update)
                {
                    CurrentFileUpdateCount++;
                    CurrentFileUpdateSizeInBytes += command.Size;
                }

                CurrentDataSizeInGigaBytes =
                    (((float)CurrentFileAddSizeInBytes / 1073741824) + ((float)CurrentFileUpdateSizeInBytes / 1073741824));

                // With 0.3 GB done of a 1.2 GB total this gives 25.
                OverallProgressPercent =
                    (CurrentDataSizeInGigaBytes / TotalDataSizeInGigaBytes) * 100;

                // Added here rather than in DoWork, so the collection only changes in the progress
                // handler.
                ExecutedCommandList.Add(command);

                RaisePropertyChanged("OverallProgressPercent", "CurrentDataSizeInGigaBytes",
                    "CurrentFileAddCount", "CurrentFileRemoveCount",
                    "CurrentFileUpdateCount");
            }
        }

        /// <summary>
        /// Runs on the UI thread and reports "Complete" whether the run finished or was cancelled,
        /// and the error when it threw.
        /// </summary>
        private void _backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // EndTime and the status are set before Completed is raised, so its handlers see the
            // final values.
            EndTime = DateTime.Now;

            RemainingTimeString = e.Error == null ? "Complete" : "Failed: " + e.Error.Message;
            RaisePropertyChanged("RemainingTimeString");

            RaiseCompleted();
        }

        #endregion // BackgroundWorker Events

        #region ProgressReport Classes

        class SyncCycleCompleted
        {
        }

        class SyncBegun
        {

        }

        #endregion // ProgressReport Classes

        #endregion // Private Functions

        #region INotifyPropertyChanged

        /// <summary>
        /// The empty default handler lets the event be invoked without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, e) => { };


        /// <summary>
        /// Raises one event per name, in the order given.
        /// </summary>
        private void RaisePropertyChanged(params String[] PropertyNames)
        {
            foreach (string PropertyName in PropertyNames)
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
        }

        #endregion // INotifyPropertyChanged Implementation

        #region Event Completed

        /// <summary>
        /// The empty default handler lets RaiseCompleted invoke it without a null check.
        /// </summary>
        public event EventHandler Completed = (sender, e) => { };

        private void RaiseCompleted()
        {
            Completed(this, new EventArgs());
        }

        #endregion // Event Completed
    }
}
