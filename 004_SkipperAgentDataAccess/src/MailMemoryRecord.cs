/*
 * Plain data holder for one MailMemory row, with every column as a settable property and no checks
 * or logic of its own. It only carries values between the database code and its callers, so any
 * rules about these values, such as which Origin strings appear or whether the dates really are
 * UTC, are kept by that code.
 */
using System;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// A row of the MailMemory table: one sent or received message kept for search.
    /// </summary>
    public sealed class MailMemoryRecord
    {
        public long MailMemoryId { get; set; }
        /// <summary>
        /// "sent" or "received".
        /// </summary>
        public string Origin { get; set; }
        public string StoreId { get; set; }
        public string FolderId { get; set; }
        public string FolderPath { get; set; }
        public string EntryId { get; set; }
        public string SearchKey { get; set; }
        public string ConversationId { get; set; }
        public string ConversationIndex { get; set; }
        public string MessageClass { get; set; }
        public DateTime MessageDateUtc { get; set; }
        public string InternetMessageId { get; set; }
        public string Sender { get; set; }
        public string Recipients { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string FtsText { get; set; }
        public bool HasAttachments { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
