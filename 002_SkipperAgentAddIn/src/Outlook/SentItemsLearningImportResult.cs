/*
 * Carries what a Sent Items learning run produced and whether it was saved; PersistResult in the
 * update service fills it with the normalized analyzed texts, the change flags and the processed
 * message count.
 */
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Describes the persisted result of a Sent Items learning update.
    /// </summary>
    internal sealed class SentItemsLearningImportResult
    {
        /// <summary>
        /// Holds the analyzed text after NormalizeText, so blank output arrives here as null.
        /// </summary>
        public string WritingProfile
        {
            get;
            set;
        }

        public string ExpertiseProfile
        {
            get;
            set;
        }

        public string ExpertisePromptContextText
        {
            get;
            set;
        }

        /// <summary>
        /// Holds a round-trip "O" UTC timestamp when the run saved, otherwise the previously stored
        /// value, which may be null.
        /// </summary>
        public string LastSentItemsAnalysisUtc
        {
            get;
            set;
        }

        public string SentItemsAnalysisProvider
        {
            get;
            set;
        }

        public int ProcessedMessageCount
        {
            get;
            set;
        }

        /// <summary>
        /// True for every full rebuild, and for an incremental run only when at least one of the
        /// three changed flags below is true.
        /// </summary>
        public bool WasPersisted
        {
            get;
            set;
        }

        public bool WritingProfileChanged
        {
            get;
            set;
        }

        public bool ExpertiseProfileChanged
        {
            get;
            set;
        }

        public bool ExpertisePromptContextTextChanged
        {
            get;
            set;
        }

        public MailMemoryKnowledgeLearningResult MailboxKnowledgeResult
        {
            get;
            set;
        }
    }
}
