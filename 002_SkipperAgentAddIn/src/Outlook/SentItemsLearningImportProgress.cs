/*
 * Mutable snapshot of how far a Sent Items learning import has got: messages completed out of the
 * total, the current chunk's position among all chunks and its start and end message indexes,
 * counts of learnings created and updated, and the UTC range of the selected messages. Every
 * member is a plain auto-property with no checks, so whoever fills it must keep the values
 * consistent.
 */
using System;

namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Describes progress for the shared Sent Items learning workflow.
    /// </summary>
    internal sealed class SentItemsLearningImportProgress
    {
        public SentItemsLearningImportProgressSource Source
        {
            get;
            set;
        }

        public int CompletedMessageCount
        {
            get;
            set;
        }

        public int TotalMessageCount
        {
            get;
            set;
        }

        public int CurrentChunkIndex
        {
            get;
            set;
        }

        public int TotalChunkCount
        {
            get;
            set;
        }

        public int CurrentChunkStartMessageIndex
        {
            get;
            set;
        }

        public int CurrentChunkEndMessageIndex
        {
            get;
            set;
        }

        public int CreatedLearningCount
        {
            get;
            set;
        }

        public int UpdatedLearningCount
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so the date range can be left unset when no message dates are known.
        /// </summary>
        public DateTime? OldestSelectedMessageUtc
        {
            get;
            set;
        }

        public DateTime? NewestSelectedMessageUtc
        {
            get;
            set;
        }
    }
}
