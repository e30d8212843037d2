/*
 * Turns Outlook mail items into MailMemoryRecord rows and upserts them through
 * MailMemoryRepository. Received mail arrives from the caller one item at a time. Sent mail is
 * pulled in bulk: a MAPI table query over the default Sent Items folder yields entry IDs, and each
 * message is opened by ID and passed to the same Capture routine. Capture reads properties through
 * GetValue, which returns null on any failure, so one missing property does not stop a record. COM
 * objects are registered with ComBuilder scopes per session, per row and per item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using ADODB;
using NLog;
using Redemption;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Stores received and sent messages in the local mail memory. Items are read by late binding,
    /// so Redemption messages and Outlook items both work; a failed capture is logged and returns
    /// null so the caller can retry the message later.
    /// </summary>
    internal sealed class MailMemoryCaptureService
    {
        /// <summary>
        /// Bodies longer than this are cut to their first 60000 characters before storing; FtsText
        /// still receives the full body.
        /// </summary>
        private const int MaxBodyCharacters = 60000;
        private readonly Func<RDOSession> sessionFactory;
        private readonly Logger logger;
        private readonly MailMemoryRepository repository;

        /// <summary>
        /// logger may be null, and every log call uses ?.; a null session factory is rejected here.
        /// </summary>
        public MailMemoryCaptureService(Func<RDOSession> sessionFactory, Logger logger)
        {
            this.sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
            this.logger = logger;
            repository = new MailMemoryRepository();
        }

        public MailMemoryRecord CaptureReceived(
            object item,
            string storeId,
            string entryId,
            string searchKey,
            DateTime? receivedUtc,
            string messageClass,
            ComBuilder builder,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An explicit receivedUtc wins, otherwise the item's own received time is read. No
            // folder is passed, so Capture uses the item's Parent.
            return Capture(item, null, "received", storeId, entryId, searchKey, receivedUtc ?? OutlookItemIdentityReader.TryGetReceivedTimeUtc(item), messageClass, builder);
        }

        /// <summary>
        /// Reads the newest sent mail since the given time, up to maxMessages, through a new
        /// Redemption session and stores each message. Returns the stored records, newest first.
        /// </summary>
        public IReadOnlyList<MailMemoryRecord> CaptureSentItems(
            DateTime sinceUtc,
            int maxMessages,
            Action<int, int> progress,
            CancellationToken cancellationToken)
        {
            var records = new List<MailMemoryRecord>();
            using (var builder = new ComBuilder())
            {
                // A null session from the factory throws, so callers of CaptureSentItems get an
                // exception rather than an empty list.
                RDOSession session = sessionFactory()?.WithComCleanup(builder) ?? throw new InvalidOperationException("Redemption is not available.");
                RDOFolder sentFolder = session.GetDefaultFolder(rdoDefaultFolders.olFolderSentMail).WithComCleanup(builder);
                // With no Sent folder, table is null and no IDs are collected, so an empty list
                // comes back.
                MAPITable table = sentFolder?.Items.WithComCleanup(builder)?.MAPITable.WithComCleanup(builder);
                // The UTC cutoff is converted to local time and written as an invariant yyyy-MM-dd
                // HH:mm:ss literal. LIKE 'IPM.Note%' keeps IPM.Note and its derived classes,
                // newest first.
                string sql = string.Format(
                    CultureInfo.InvariantCulture,
                    "SELECT EntryID, SentOn FROM Folder WHERE (MessageClass LIKE 'IPM.Note%') AND (SentOn >= '{0}') ORDER BY SentOn DESC",
                    sinceUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                // All IDs are collected before any message is opened, so the recordset walk and
                // the item opens do not interleave.
                var entryIds = new List<string>();
                var recordset = table == null ? null : builder.Add(table.ExecSQL(sql) as _Recordset);
                // The scan stops once maxMessages IDs are collected. Rows with a blank EntryID are
                // skipped and do not count. A maxMessages of zero or less collects nothing.
                while (recordset != null && !recordset.EOF && entryIds.Count < maxMessages)
                {
                    using (var rowBuilder = new ComBuilder())
                    {
                        var fields = rowBuilder.Add(recordset.Fields);
                        var entryIdField = rowBuilder.Add(fields["EntryID"]);
                        string entryId = Convert.ToString(entryIdField?.Value, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(entryId))
                        {
                            entryIds.Add(entryId);
                        }
                    }

                    recordset.MoveNext();
                }

                for (int index = 0; index < entryIds.Count; index++)
                {
                    // Cancellation is checked only between messages, not during the ID scan.
                    cancellationToken.ThrowIfCancellationRequested();
                    using (var itemBuilder = new ComBuilder())
                    {
                        object item = itemBuilder.Add(session.GetMessageFromID(entryIds[index], Type.Missing, Type.Missing));
                        // Folder and store come from the Sent folder. The search key and message
                        // class are left null, so Capture reads them from the item.
                        MailMemoryRecord record = Capture(item, sentFolder, "sent", sentFolder.StoreID, entryIds[index], null, OutlookItemIdentityReader.TryGetSentTimeUtc(item), null, itemBuilder);
                        // A failed capture returns null and is left out, so fewer records than IDs
                        // can come back.
                        if (record != null)
                        {
                            records.Add(record);
                        }
                    }

                    // Progress counts every opened ID, whether or not it was stored; for example,
                    // 3 of 10 after the third message.
                    progress?.Invoke(index + 1, entryIds.Count);
                }
            }

            return records;
        }

        /// <summary>
        /// Each field takes the passed value first and falls back to reading it from the item or
        /// its folder.
        /// </summary>
        private MailMemoryRecord Capture(object item, object folder, string origin, string storeId, string entryId, string searchKey, DateTime? messageDateUtc, string messageClass, ComBuilder builder)
        {
            if (item == null)
            {
                return null;
            }

            try
            {
                // Received items come without a folder, so the item's Parent supplies the store,
                // folder ID and folder path.
                folder = folder ?? builder.Add(GetValue(item, "Parent"));
                string body = GetValue(item, "Body") as string;
                string subject = OutlookItemIdentityReader.TryGetSubject(item);
                string sender = JoinAddress(GetValue(item, "SenderName") as string, OutlookItemIdentityReader.TryGetSenderSmtpAddress(item));
                // To and CC are joined with "; " and stray separators are trimmed. A message with
                // only CC "Bob" gives "Bob" rather than "; Bob".
                string recipients = string.Join("; ", new[] { GetValue(item, "To") as string, GetValue(item, "CC") as string }).Trim(' ', ';');
                object attachments = builder.Add(GetValue(item, "Attachments"));
                // When no message date is known, the capture time is used. HasAttachments is true
                // only when Count comes back as an int above zero, so a missing Attachments object
                // reads as false.
                var record = new MailMemoryRecord
                {
                    Origin = origin,
                    StoreId = storeId ?? GetValue(folder, "StoreID") as string,
                    FolderId = GetValue(folder, "EntryID") as string,
                    FolderPath = GetValue(folder, "FolderPath") as string,
                    EntryId = entryId ?? OutlookItemIdentityReader.TryGetEntryId(item),
                    SearchKey = searchKey ?? OutlookItemIdentityReader.TryGetSearchKeyHex(item),
                    ConversationId = GetValue(item, "ConversationID") as string,
                    ConversationIndex = GetValue(item, "ConversationIndex") as string,
                    MessageClass = messageClass ?? OutlookItemIdentityReader.TryGetMessageClass(item),
                    MessageDateUtc = messageDateUtc ?? DateTime.UtcNow,
                    InternetMessageId = OutlookItemIdentityReader.TryGetInternetMessageId(item),
                    Sender = sender,
                    Recipients = recipients,
                    Subject = subject,
                    Body = body != null && body.Length > MaxBodyCharacters ? body.Substring(0, MaxBodyCharacters) : body,
                    FtsText = string.Join(" ", sender, recipients, subject, body),
                    HasAttachments = GetValue(attachments, "Count") is int count && count > 0
                };
                return repository.Upsert(record);
            }
            catch (Exception exception)
            {
                // Any failure while reading or storing is logged as a warning and yields null
                // instead of an exception.
                logger?.Warn(exception, "Mail memory capture failed. Origin={0}, EntryId='{1}'.", origin, entryId ?? "<null>");
                return null;
            }
        }

        private static string JoinAddress(string displayName, string address)
        {
            // A blank address, or one equal to the display name ignoring case, returns the name
            // alone; a blank name returns the address; otherwise the result is "Name <address>".
            if (string.IsNullOrWhiteSpace(address) || string.Equals(displayName, address, StringComparison.OrdinalIgnoreCase))
            {
                return displayName;
            }

            return string.IsNullOrWhiteSpace(displayName) ? address : displayName + " <" + address + ">";
        }

        /// <summary>
        /// Reads a property by name through late binding, so any COM item exposing that property
        /// works; a null target, a missing property or a throwing getter all yield null.
        /// </summary>
        private static object GetValue(object target, string propertyName)
        {
            if (target == null)
            {
                return null;
            }

            try
            {
                return target.GetType().InvokeMember(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, target, null);
            }
            catch
            {
                return null;
            }
        }
    }
}
