/*
 * Carries a settable snapshot of a sent items learning import, with its state, mode, progress,
 * result and failure message, inside event data. The snapshot is passed by reference, not copied.
 */
using System;
using Skipper.Agent.AddIn.Outlook;

namespace Skipper.Agent.AddIn.Utils
{
    internal sealed class SentItemsLearningImportStateSnapshot
    {
        public SentItemsLearningImportStateKind StateKind { get; set; }

        public SentItemsLearningImportMode Mode { get; set; }

        public SentItemsLearningImportProgress Progress { get; set; }

        public SentItemsLearningImportResult Result { get; set; }

        public string FailureMessage { get; set; }
    }

    internal sealed class SentItemsLearningImportStateChangedEventArgs : EventArgs
    {
        public SentItemsLearningImportStateChangedEventArgs(SentItemsLearningImportStateSnapshot state)
        {
            State = state;
        }

        public SentItemsLearningImportStateSnapshot State { get; }
    }
}
