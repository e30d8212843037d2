namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Carries the lightweight transcript metadata attached to each chunk row.
    /// This keeps the transcript write path descriptive without depending on
    /// the full Outlook form or its live COM objects.
    /// </summary>
    internal sealed class SentItemsLearningTranscriptContext
    {
        /// <summary>
        /// Every field is optional. The service accepts a null context, and each value is
        /// normalized, so blank values become null in the transcript row.
        /// </summary>
        public string ItemIdentityKey
        {
            get;
            set;
        }

        public string ItemEntryId
        {
            get;
            set;
        }

        public string Subject
        {
            get;
            set;
        }

        public string SenderDisplayName
        {
            get;
            set;
        }

        /// <summary>
        /// Copied verbatim after normalization into the row's OutlookContextJson field.
        /// </summary>
        public string OutlookContextJson
        {
            get;
            set;
        }
    }
}
