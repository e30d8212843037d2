/*
 * Carries a settable snapshot of mail memory capture progress, with message counts, the active
 * folder's path and position among all folders, and whether cancellation was requested, inside
 * event data. The snapshot is passed by reference, not copied.
 */
using System;

namespace Skipper.Agent.AddIn.Utils
{
    internal sealed class MailMemoryCaptureStateSnapshot
    {
        public MailMemoryCaptureStateKind StateKind { get; set; }

        public int TotalStoredMessageCount { get; set; }

        public int CapturedMessageCount { get; set; }

        public int PendingMessageCount { get; set; }

        public string ActiveFolderPath { get; set; }

        public int ActiveFolderIndex { get; set; }

        public int TotalFolderCount { get; set; }

        public bool IsCancellationRequested { get; set; }
    }

    internal sealed class MailMemoryCaptureStateChangedEventArgs : EventArgs
    {
        public MailMemoryCaptureStateChangedEventArgs(MailMemoryCaptureStateSnapshot state)
        {
            State = state;
        }

        public MailMemoryCaptureStateSnapshot State { get; }
    }
}
