/*
 * Runs a sync end to end against a depot folder and a workspace folder, both made fresh under the
 * temp directory for each test. The constructor puts the p4 folder under stubs first on PATH,
 * points P4ROOT at the depot and makes the workspace the current directory, which ConfigFactory
 * reports as the project root; Dispose undoes the directory change and deletes both folders. Run
 * builds the operation's command line from its arguments, then pumps the callbacks that the
 * operation posts until Completed is raised. The tests then compare counts, sizes, statuses,
 * progress strings and the workspace's files with the depot's.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ManagedSync.Tests
{
    /// <summary>
    /// Runs ManagedSyncOperation against the p4 stand-in under stubs/p4, with a depot and a
    /// workspace in temporary folders.
    /// </summary>
    public class ManagedSyncOperationTests : IDisposable
    {
        #region Private Members

        private readonly String _root;
        private readonly String _depot;
        private readonly String _workspace;
        private readonly String _previousDirectory;

        #endregion

        #region Constructor(s)

        public ManagedSyncOperationTests()
        {
            // bin/Debug/net48 under tests/ManagedSync.Tests, five folders below the root.
            String stubs = Path.GetFullPath(Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "p4"));
            String path = Environment.GetEnvironmentVariable("PATH");
            // xUnit builds a new instance for each test, so this check keeps the folder from being
            // prepended again; for example, a PATH of C:\Windows becomes the p4 folder, a
            // separator, then C:\Windows, and a later test finds that prefix and leaves PATH
            // alone.
            if (!path.StartsWith(stubs + Path.PathSeparator))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            }

            // A random folder name gives each test its own depot and workspace.
            _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            _depot = Directory.CreateDirectory(Path.Combine(_root, "depot")).FullName;
            _workspace = Directory.CreateDirectory(Path.Combine(_root, "workspace")).FullName;
            // Processes started later inherit this environment, so any p4 the sync launches sees
            // the depot through P4ROOT.
            Environment.SetEnvironmentVariable("P4ROOT", _depot);
            _previousDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(_workspace);
        }

        public void Dispose()
        {
            // The current directory is restored before the delete because on Windows a process's
            // current directory cannot be removed.
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(_root, true);
        }

        #endregion

        #region Tests

        [Fact]
        public void SyncAddsUpdatesAndDeletes()
        {
            WriteDepotFile("keep.txt", "kept");
            WriteDepotFile("art/change.txt", "before");
            WriteDepotFile("art/gone.txt", "gone");
            // The first run brings the workspace up to date, so the second run's counts cover only
            // the changes made after it.
            Run(false, "//depot/...");

            WriteDepotFile("art/change.txt", "after, and longer");
            File.Delete(Path.Combine(_depot, "art", "gone.txt"));
            WriteDepotFile("new.txt", "new file");
            WriteDepotFile("art/deep/new.bin", "another new file");
            ManagedSyncOperation operation = Run(false, "//depot/...");

            // Adds are new.txt at 8 bytes and new.bin at 16, 24 in all; the update is the 17 bytes
            // of the new text; the one remove is gone.txt.
            Assert.Equal(new uint[] { 2, 1, 1 }, new[] { operation.TotalFileAddCount,
                operation.TotalFileUpdateCount, operation.TotalFileRemoveCount });
            Assert.Equal(new ulong[] { 24, 17 }, new[] { operation.TotalFileAddSizeInBytes,
                operation.TotalFileUpdateSizeInBytes });
            Assert.Equal(new uint[] { 2, 1, 1 }, new[] { operation.CurrentFileAddCount,
                operation.CurrentFileUpdateCount, operation.CurrentFileRemoveCount });
            Assert.Equal(new ulong[] { 24, 17 }, new[] { operation.CurrentFileAddSizeInBytes,
                operation.CurrentFileUpdateSizeInBytes });
            // The entries are sorted so that the assertion does not depend on the order in which
            // the commands run; a delete reports a size of 0.
            Assert.Equal(
                new[] { "//depot/art/change.txt Update 17", "//depot/art/deep/new.bin Add 16",
                    "//depot/art/gone.txt Delete 0", "//depot/new.txt Add 8" },
                operation.ExecutedCommandList.Select(c => c.DepotFilePath + " " + c.Action + " " + c.Size).OrderBy(s => s));
            Assert.All(operation.ExecutedCommandList, c => Assert.Equal(ExecutedCommandStatus.Completed, c.Status));
            Assert.Equal(100, operation.OverallProgressPercent);
            // The unescaped dot matches any character, so the decimal separator of the current
            // culture does not matter.
            Assert.Matches(@"^\d+.\d MB/s$", operation.TransferSpeedString);
            Assert.Equal("Complete", operation.RemainingTimeString);
            // Snapshot leaves out .p4have, so only the synced files themselves must match.
            Assert.Equal(Snapshot(_depot), Snapshot(_workspace));
        }

        [Fact]
        public void ArgumentWithSpacesStaysOneArgument()
        {
            WriteDepotFile("my art/file.txt", "file");

            // Run quotes this argument, so the path with its space has to reach the sync as one
            // argument.
            ManagedSyncOperation operation = Run(false, "//depot/my art/...");

            Assert.Equal("//depot/my art/file.txt", operation.ExecutedCommandList.Single().DepotFilePath);
        }

        [Fact]
        public void FileOverFourGiBIsCounted()
        {
            using (FileStream stream = File.Create(Path.Combine(_depot, "huge.bin")))
            {
                // 5L << 30 is 5,368,709,120 bytes, above the 4,294,967,295 that a uint holds;
                // SetLength makes a file that long without writing its data.
                stream.SetLength(5L << 30);
            }

            ManagedSyncOperation operation = Run(false, "//depot/...");

            Assert.Equal(5UL << 30, operation.ExecutedCommandList.Single().Size);
            Assert.Equal(5UL << 30, operation.CurrentFileAddSizeInBytes);
        }

        [Fact]
        public void FileThatCannotBeWrittenFails()
        {
            WriteDepotFile("good.txt", "good");
            WriteDepotFile("blocked.txt", "blocked");
            // A folder with the file's name in the workspace stops that one file from being
            // written, while good.txt should still complete.
            Directory.CreateDirectory(Path.Combine(_workspace, "blocked.txt"));

            ManagedSyncOperation operation = Run(false, "//depot/...");

            Assert.Equal(
                new[] { "//depot/blocked.txt Failed", "//depot/good.txt Completed" },
                operation.ExecutedCommandList.Select(c => c.DepotFilePath + " " + c.Status).OrderBy(s => s));
        }

        [Fact]
        public void NothingToTransferStillCompletes()
        {
            WriteDepotFile("gone.txt", "gone");
            Run(false, "//depot/...");
            File.Delete(Path.Combine(_depot, "gone.txt"));

            // This run only deletes, with no bytes moved, so no speed can be worked out.
            ManagedSyncOperation operation = Run(false, "//depot/...");

            Assert.Equal(ExecutedCommandAction.Delete, operation.ExecutedCommandList.Single().Action);
            Assert.Equal("Calculating speed.", operation.TransferSpeedString);
            Assert.Equal("Complete", operation.RemainingTimeString);
        }

        [Fact]
        public void CancelRightAfterStartStillCompletes()
        {
            WriteDepotFile("file.txt", "file");

            ManagedSyncOperation operation = Run(true, "//depot/...");

            Assert.Equal("Complete", operation.RemainingTimeString);
        }

        [Fact]
        public void RunThatThrowsReportsTheFailure()
        {
            String path = Environment.GetEnvironmentVariable("PATH");
            // With PATH holding only the workspace, p4 cannot be found; the finally block restores
            // PATH so that later tests still find it.
            Environment.SetEnvironmentVariable("PATH", _workspace);
            ManagedSyncOperation operation;
            try
            {
                operation = Run(false, "//depot/...");
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.StartsWith("Failed: ", operation.RemainingTimeString);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs a sync created as MainWindow creates it, pumping its progress on this thread as
        /// the UI thread would, until Completed is raised.
        /// </summary>
        private ManagedSyncOperation Run(bool cancel, params String[] args)
        {
            // Each argument gets a trailing space, and one with a space is wrapped in quotes:
            // "//depot/my art/..." gives the quoted path followed by a space.
            ManagedSyncOperation operation = new ManagedSyncOperation(
                String.Concat(args.Select(a => (a.Contains(" ") ? "\"" + a + "\"" : a) + " ")));
            bool completed = false;
            operation.Completed += (sender, e) => completed = true;

            SynchronizationContext previous = SynchronizationContext.Current;
            UiContext context = new UiContext();
            // The context is installed before Start, so anything the operation posts from then on
            // lands in Queue.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                operation.Start();
                if (cancel)
                {
                    operation.Cancel();
                }
                while (!completed)
                {
                    Action callback;
                    // Each wait is capped at one minute so that a sync that never completes fails
                    // the test instead of hanging.
                    Assert.True(context.Queue.TryTake(out callback, TimeSpan.FromMinutes(1)), "The sync did not end.");
                    callback();
                }
            }
            finally
            {
                // The previous context is restored even when an assertion throws, so the next test
                // starts clean.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            return operation;
        }

        private void WriteDepotFile(String path, String text)
        {
            String file = Path.Combine(_depot, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>
        /// Each file's path and text, the have list left out.
        /// </summary>
        private static String[] Snapshot(String folder)
        {
            // Cutting off the folder's own length makes the paths relative, so the depot and
            // workspace entries can be compared directly; an ordinal sort fixes their order.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f) != ".p4have")
                .Select(f => f.Substring(folder.Length) + ": " + File.ReadAllText(f))
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// A single-thread context: what is posted to it waits in Queue for Run to call it.
        /// </summary>
        private class UiContext : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, Object state)
            {
                // The callback and its state are wrapped together and only queued, so they run
                // when Run takes them on the test thread.
                Queue.Add(() => d(state));
            }
        }

        #endregion
    }
}
