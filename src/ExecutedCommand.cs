/*
 * Records one file operation of a sync: its depot and client paths, action, size and status. It is
 * timed from construction until SetCompleted or SetFailed stamps the end time. A new record starts
 * InProgress, and EndTime keeps its default value until one of those two methods is called.
 */
using System;

namespace ManagedSync
{
    public enum ExecutedCommandAction
    {
        Update,
        Add,
        Delete,
    }

    public enum ExecutedCommandStatus
    {
        InProgress,
        Completed,
        Failed,
    }

    public class ExecutedCommand
    {
        public String DepotFilePath { get; set; }
        public String ClientFilePath { get; set; }
        public ExecutedCommandAction Action { get;  set; }
        public ExecutedCommandStatus Status { get;  set; }
        public String StatusMessage { get; set; }
        public ulong Size { get; set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        
        public ExecutedCommand()
        {
            StartTime = DateTime.Now;
            Status = ExecutedCommandStatus.InProgress;
        }

        public void SetCompleted()
        {
            Status = ExecutedCommandStatus.Completed;
            EndTime = DateTime.Now;
        }

        /// <summary>
        /// Only this path sets the message; SetCompleted leaves any earlier message in place.
        /// </summary>
        public void SetFailed(string StatusMessage)
        {
            Status = ExecutedCommandStatus.Failed;
            this.StatusMessage = StatusMessage;
            EndTime = DateTime.Now;
        }
    }
}
