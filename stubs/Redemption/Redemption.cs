// Stand-in for the Redemption COM library (namespace Redemption: RDOSession, RDOFolder, RDOMail,
// MAPITable, address book, attachments) over the stand-in Outlook mailbox: a session bound through
// MAPIOBJECT reads and writes the same folders and items Outlook shows. .msg files are read with
// the MsgReader package.
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace Redemption
{
    public enum rdoDefaultFolders
    {
        olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6,
        olFolderCalendar = 9, olFolderContacts = 10, olFolderTasks = 13, olFolderDrafts = 16
    }

    public interface IRDOSession
    {
        RDOMail GetMessageFromMsgFile(string FileName, bool CreateNew = false);
        object GetRDOObjectFromOutlookObject(object Obj, object ReturnFolderMessage = null);
    }

    public class RDOSession : IRDOSession
    {
        private NameSpace session;

        /// <summary>Set to Outlook's NameSpace.MAPIOBJECT to share Outlook's mailbox.</summary>
        public object MAPIOBJECT
        {
            get => session;
            set => session = value as NameSpace ?? (value as Microsoft.Office.Interop.Outlook.Application)?.Session;
        }

        public RDOAddressBook AddressBook => new RDOAddressBook(Session);

        public RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType) =>
            new RDOFolder(Session.GetDefaultFolder((OlDefaultFolders)(int)FolderType));

        /// <summary>
        /// EntryIDStore and Flags are ignored in this stub, which finds the folder by its entry ID
        /// alone; Redemption uses the store ID to pick the store to open.
        /// </summary>
        public RDOFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null, object Flags = null) =>
            new RDOFolder(Session.GetFolderFromID(EntryIDFolder));

        /// <summary>A \\Store\Folder path; null when there is no such folder.</summary>
        public RDOFolder GetFolderFromPath(string FolderPath) =>
            Session.FindFolderByPath(FolderPath) is MAPIFolder folder ? new RDOFolder(folder) : null;

        /// <summary>
        /// EntryIDStore and Flags are ignored here as well; the item is looked up by its entry ID
        /// alone and cast to MailboxItem.
        /// </summary>
        public RDOMail GetMessageFromID(string EntryIDMessage, object EntryIDStore = null, object Flags = null) =>
            new RDOMail((MailboxItem)Session.GetItemFromID(EntryIDMessage));

        /// <summary>Opens an existing .msg file as a message outside any folder.</summary>
        public RDOMail GetMessageFromMsgFile(string FileName, bool CreateNew = false)
        {
            // Passing CreateNew as true throws here, whereas Redemption creates a new .msg file at
            // that path.
            if (CreateNew) throw new NotSupportedException("This stand-in reads .msg files but does not write them.");
            using (var message = new MsgReader.Outlook.Storage.Message(FileName))
                return new RDOMail(FromMsg(Session, message));
        }

        /// <summary>The Redemption object over an Outlook item, folder or attachment.</summary>
        public object GetRDOObjectFromOutlookObject(object Obj, object ReturnFolderMessage = null)
        {
            switch (Obj)
            {
                case MailboxItem item: return new RDOMail(item);
                case MAPIFolder folder: return new RDOFolder(folder);
                case Attachment attachment: return new RDOAttachment(attachment);
                default: throw new ArgumentException("Not an Outlook item, folder or attachment.", nameof(Obj));
            }
        }

        private NameSpace Session => session ?? throw new COMException("The Redemption session is not logged on.", unchecked((int)0x80040111));

        private static MailItem FromMsg(NameSpace session, MsgReader.Outlook.Storage.Message message)
        {
            var item = (MailItem)MailboxItem.Create(session, OlItemType.olMailItem, null);
            item.Subject = message.Subject ?? string.Empty;
            if (!string.IsNullOrEmpty(message.BodyHtml)) item.HTMLBody = message.BodyHtml;
            else item.Body = message.BodyText ?? string.Empty;
            item.SenderName = message.Sender?.DisplayName ?? message.Sender?.Email ?? string.Empty;
            item.SenderEmailAddress = message.Sender?.Email ?? string.Empty;
            item.Sent = message.SentOn.HasValue;
            item.SentOn = message.SentOn?.LocalDateTime ?? MailItem.NoDate;
            item.ReceivedTime = message.ReceivedOn?.LocalDateTime ?? item.SentOn;
            foreach (MsgReader.Outlook.Storage.Recipient recipient in message.Recipients)
            {
                string type = Convert.ToString(recipient.Type, CultureInfo.InvariantCulture);
                item.Recipients.Add(string.IsNullOrEmpty(recipient.DisplayName) ? recipient.Email : recipient.DisplayName + " <" + recipient.Email + ">").Type =
                    type == "Cc" ? 2 : type == "Bcc" ? 3 : 1;
            }

            foreach (object attachment in message.Attachments)
            {
                if (attachment is MsgReader.Outlook.Storage.Attachment file) item.Attachments.AddContent(file.FileName, file.Data, null);
                else if (attachment is MsgReader.Outlook.Storage.Message embedded) item.Attachments.AddContent((embedded.Subject ?? "Message") + ".msg", null, FromMsg(session, embedded));
            }

            return item;
        }
    }

    public class RDOFolder
    {
        internal readonly MAPIFolder folder;

        internal RDOFolder(MAPIFolder folder) { this.folder = folder; }

        public string EntryID => folder.EntryID;
        public string StoreID => folder.StoreID;
        public string FolderPath => folder.FolderPath;
        public RDOItems Items => new RDOItems(folder);
    }

    public class RDOItems
    {
        private readonly MAPIFolder folder;

        internal RDOItems(MAPIFolder folder) { this.folder = folder; }

        public MAPITable MAPITable => new MAPITable(folder);
    }

    public class MAPITable
    {
        private readonly MAPIFolder folder;

        internal MAPITable(MAPIFolder folder) { this.folder = folder; }

        /// <summary>SELECT columns FROM Folder [WHERE ...] [ORDER BY ...] over the folder's items,
        /// as an ADODB recordset (null values become DBNull).</summary>
        public object ExecSQL(string SQLCommand)
        {
            SqlStatement statement = MailboxQuery.ParseSql(SQLCommand);
            IEnumerable<MailboxItem> rows = folder.Snapshot();
            if (statement.Where != null) rows = rows.Where(statement.Where.Matches);
            rows = MailboxQuery.Sort(rows, statement.Order);
            return new ADODB.Recordset(statement.Columns,
                rows.Select(item => statement.Columns.Select(column => item.GetField(column) ?? DBNull.Value).ToArray()).ToList());
        }
    }

    public class RDOMail
    {
        internal readonly MailboxItem item;

        internal RDOMail(MailboxItem item)
        {
            this.item = item;
            Fields = new RDOFields(item);
        }

        public string EntryID => item.EntryID;
        public RDOFolder Parent => item.Parent is MAPIFolder folder ? new RDOFolder(folder) : null;
        public string MessageClass => item.MessageClass;
        public string Subject { get => item.Subject; set => item.Subject = value; }
        public string Body { get => item.Body; set => item.Body = value; }
        public string Categories { get => item.Categories; set => item.Categories = value; }
        public string To => (item as MessageItem)?.To ?? string.Empty;
        public string CC => (item as MessageItem)?.CC ?? string.Empty;
        public string BCC => (item as MessageItem)?.BCC ?? string.Empty;
        public string SenderName => (item as MessageItem)?.SenderName ?? string.Empty;
        public string SenderEmailAddress => (item as MessageItem)?.SenderEmailAddress ?? string.Empty;
        public DateTime ReceivedTime => (item as MessageItem)?.ReceivedTime ?? MailItem.NoDate;
        public DateTime SentOn => (item as MessageItem)?.SentOn ?? MailItem.NoDate;
        public bool Sent => (item as MessageItem)?.Sent ?? true;
        public RDOAttachments Attachments => new RDOAttachments(item.Attachments);

        /// <summary>Fields[name] reads or writes a property by schema name (null when unset).</summary>
        public RDOFields Fields { get; }

        public int BodyFormat
        {
            get => (int)((item as MailItem)?.BodyFormat ?? OlBodyFormat.olFormatPlain);
            set { if (item is MailItem mail) mail.BodyFormat = (OlBodyFormat)value; }
        }

        public string HTMLBody
        {
            get => (item as MailItem)?.HTMLBody ?? MailText.TextToHtml(item.Body);
            set { if (item is MailItem mail) mail.HTMLBody = value; else item.Body = MailText.HtmlToText(value); }
        }

        public void Save() => item.Save();
        /// <summary>
        /// DeleteFlags is ignored in this stub and the call always goes to the item's own Delete,
        /// whereas Redemption uses the flag to choose a soft delete, a hard delete or a move to
        /// Deleted Items.
        /// </summary>
        public void Delete(object DeleteFlags = null) => item.Delete();
        public RDOMail Move(RDOFolder DestFolder) => new RDOMail((MailboxItem)item.Move(DestFolder.folder));
        public RDOMail Reply() => new RDOMail(((item as MailItem) ?? throw new COMException("Only mail messages can be replied to.")).Respond("RE: ", all: false));
    }

    public class RDOFields
    {
        private readonly MailboxItem item;

        internal RDOFields(MailboxItem item) { this.item = item; }

        public object this[object PropTag]
        {
            get => item.GetField(Convert.ToString(PropTag, CultureInfo.InvariantCulture));
            set => item.SetSchemaProperty(Convert.ToString(PropTag, CultureInfo.InvariantCulture), value);
        }
    }

    public class RDOAttachment
    {
        private readonly Attachment attachment;

        internal RDOAttachment(Attachment attachment) { this.attachment = attachment; }

        public string FileName => attachment.FileName;

        /// <summary>The attached message; fails for attachments that are not messages.</summary>
        public RDOMail EmbeddedMsg => attachment.embedded != null
            ? new RDOMail(attachment.embedded)
            : throw new COMException("The attachment is not an embedded message.", unchecked((int)0x80040102));

    }

    public class RDOAttachments
    {
        private readonly Attachments attachments;

        internal RDOAttachments(Attachments attachments) { this.attachments = attachments; }

        public int Count => attachments.Count;
        public RDOAttachment this[object Index] => new RDOAttachment(attachments[Index]);
    }

    public class RDOAddressBook
    {
        private readonly NameSpace session;

        internal RDOAddressBook(NameSpace session) { this.session = session; }

        /// <summary>Every address book entry or contact whose name or address contains the text.</summary>
        public RDOAddressEntries ResolveNameEx(string Name) =>
            new RDOAddressEntries(session.ResolveCandidates(Name).Select(entry => new RDOAddressEntry(entry)).ToList());
    }

    public class RDOAddressEntries : IEnumerable<RDOAddressEntry>
    {
        private readonly List<RDOAddressEntry> list;

        internal RDOAddressEntries(List<RDOAddressEntry> list) { this.list = list; }

        public int Count => list.Count;
        public RDOAddressEntry this[object Index] => list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public IEnumerator<RDOAddressEntry> GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RDOAddressEntry
    {
        private readonly AddressEntry entry;

        internal RDOAddressEntry(AddressEntry entry) { this.entry = entry; }

        public string Name => entry.Name;
        public string Address => entry.Address;
        /// <summary>
        /// SMTPAddress returns the plain Address unchanged in this stub, whereas Redemption
        /// resolves an SMTP address even for entries whose Address is of another type, such as
        /// Exchange.
        /// </summary>
        public string SMTPAddress => entry.Address;
        public string EntryID => entry.ID;
    }
}
