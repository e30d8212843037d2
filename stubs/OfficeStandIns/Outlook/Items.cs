// Stand-in for Outlook's item types (Microsoft.Office.Interop.Outlook MailItem, AppointmentItem,
// ContactItem, TaskItem, Attachments, PropertyAccessor). Items live in the in-memory mailbox;
// saving, moving, deleting, sending, replying and forwarding change it.
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ItemEvents_10_ReplyEventHandler(object Response, ref bool Cancel);
    public delegate void ItemEvents_10_ReplyAllEventHandler(object Response, ref bool Cancel);
    public delegate void ItemEvents_10_ForwardEventHandler(object Forward, ref bool Cancel);

    /// <summary>Item events; Reply/ReplyAll/Forward share their names with methods, so they are
    /// reached through this interface, as with the real library.</summary>
    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_ReplyEventHandler Reply;
        event ItemEvents_10_ReplyAllEventHandler ReplyAll;
        event ItemEvents_10_ForwardEventHandler Forward;
    }

    /// <summary>What every stand-in item shares (the real library repeats these members on each
    /// item interface).</summary>
    public abstract class MailboxItem
    {
        internal readonly NameSpace session;
        internal MAPIFolder folder;
        internal MAPIFolder pendingFolder;
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal Inspector inspector;
        internal Microsoft.Office.Interop.Word.Document wordDocument;
        private string body = string.Empty;

        internal MailboxItem(NameSpace session, string messageClass)
        {
            this.session = session;
            MessageClass = messageClass;
            CreationTime = LastModificationTime = DateTime.Now;
            Attachments = new Attachments(this);
            properties["http://schemas.microsoft.com/mapi/proptag/0x300B0102"] = Guid.NewGuid().ToByteArray();
        }

        public Application Application => session.Application;
        public NameSpace Session => session;
        public abstract OlObjectClass Class { get; }
        public string EntryID { get; internal set; } = string.Empty;
        public string MessageClass { get; set; }
        public string Subject { get; set; } = string.Empty;
        public virtual string Body { get => body; set => body = value ?? string.Empty; }
        public string Categories { get; set; } = string.Empty;
        public OlImportance Importance { get; set; } = OlImportance.olImportanceNormal;
        public DateTime CreationTime { get; internal set; }
        public DateTime LastModificationTime { get; internal set; }
        public bool Saved { get; internal set; }
        public object Parent => folder;
        public Attachments Attachments { get; }
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(GetSchemaProperty, SetSchemaProperty, DeleteSchemaProperty);
        public Inspector GetInspector => Application.Inspectors.For(this);

        public void Display(object Modal = null) => GetInspector.Display(Modal);

        public void Close(OlInspectorClose SaveMode)
        {
            if (SaveMode == OlInspectorClose.olSave) Save();
            inspector?.Close(OlInspectorClose.olDiscard);
            foreach (Explorer explorer in Application.Explorers) if (explorer.ActiveInlineResponse == this) explorer.ActiveInlineResponse = null;
        }

        /// <summary>A new item goes to the folder it was added to, else its type's default folder;
        /// a saved change to a filed item shows in the lists of its folder.</summary>
        public void Save()
        {
            LastModificationTime = DateTime.Now;
            Saved = true;
            if (folder != null)
            {
                Application.Explorers.FolderChanged(folder);
                return;
            }

            MAPIFolder target = pendingFolder ?? session.GetDefaultFolder(DefaultFolderKind);
            EntryID = session.NewId();
            target.Insert(this);
        }

        /// <summary>Moves the item to Deleted Items, or removes it for good when it is already there.</summary>
        public void Delete()
        {
            MAPIFolder deleted = folder?.Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            if (folder == null) return;
            if (folder == deleted) folder.Remove(this);
            else Move(deleted);
        }

        public object Move(MAPIFolder DestFldr)
        {
            if (DestFldr == null) throw new ArgumentNullException(nameof(DestFldr));
            if (string.IsNullOrEmpty(EntryID)) EntryID = session.NewId();
            folder?.Remove(this);
            DestFldr.Insert(this);
            return this;
        }

        internal abstract OlDefaultFolders DefaultFolderKind { get; }

        internal static MailboxItem Create(NameSpace session, OlItemType type, MAPIFolder folder)
        {
            MailboxItem item;
            switch (type)
            {
                case OlItemType.olAppointmentItem: item = new AppointmentItem(session); break;
                case OlItemType.olContactItem: item = new ContactItem(session); break;
                case OlItemType.olTaskItem: item = new TaskItem(session); break;
                default: item = new MailItem(session); break;
            }

            item.pendingFolder = folder;
            return item;
        }

        /// <summary>Reads a field by property name, DASL/proptag name, SQL column or named property.</summary>
        internal virtual object GetField(string name)
        {
            string canonical = MailboxQuery.CanonicalName(name);
            if (string.Equals(canonical, "HasAttachment", StringComparison.OrdinalIgnoreCase)) return Attachments.Count > 0;
            System.Reflection.PropertyInfo property = GetType().GetProperty(canonical,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(this);
            return properties.TryGetValue(name, out object value) ? value : null;
        }

        private object GetSchemaProperty(string schemaName)
        {
            object value = GetField(schemaName);
            if (value == null) throw NameSpace.NotFound("The property \"" + schemaName + "\" is unknown or cannot be found.");
            if (MailboxQuery.CanonicalName(schemaName) == "Categories") return SplitCategories((string)value);
            return value;
        }

        internal void SetSchemaProperty(string schemaName, object value)
        {
            string canonical = MailboxQuery.CanonicalName(schemaName);
            System.Reflection.PropertyInfo property = canonical == schemaName ? null : GetType().GetProperty(canonical);
            if (canonical == "Categories" && value is string[] names) value = string.Join(", ", names);
            if (property != null && property.CanWrite && property.SetMethod.IsPublic) property.SetValue(this, value);
            else properties[schemaName] = value;
        }

        private void DeleteSchemaProperty(string schemaName)
        {
            if (!properties.Remove(schemaName)) throw NameSpace.NotFound("The property \"" + schemaName + "\" cannot be deleted.");
        }

        internal static string[] SplitCategories(string value) =>
            (value ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
    }

    /// <summary>What mail and meeting messages share (sender, recipients, times, read state, Send).</summary>
    public abstract class MessageItem : MailboxItem
    {
        internal static readonly DateTime NoDate = new DateTime(4501, 1, 1);

        internal MessageItem(NameSpace session, string messageClass) : base(session, messageClass)
        {
            Recipients = new Recipients(session);
            ReceivedTime = SentOn = NoDate;
        }

        internal override OlDefaultFolders DefaultFolderKind => OlDefaultFolders.olFolderDrafts;

        public Recipients Recipients { get; }
        public string To { get => Recipients.Join(1); set => Recipients.Replace(1, value); }
        public string CC { get => Recipients.Join(2); set => Recipients.Replace(2, value); }
        public string BCC { get => Recipients.Join(3); set => Recipients.Replace(3, value); }
        public string SenderName { get; internal set; } = string.Empty;
        public string SenderEmailAddress { get; internal set; } = string.Empty;
        public AddressEntry Sender => string.IsNullOrEmpty(SenderEmailAddress) ? null : new AddressEntry(session, SenderName, SenderEmailAddress);
        public string SentOnBehalfOfName { get; set; } = string.Empty;
        public DateTime ReceivedTime { get; internal set; }
        public DateTime SentOn { get; internal set; }
        public bool Sent { get; internal set; }
        public bool UnRead { get; set; }
        internal string InternetMessageID { get; set; } = string.Empty;
        public string ConversationTopic => Regex.Replace(Subject ?? string.Empty, @"^\s*((RE|FW|AW|WG|FWD)\s*:\s*)+", string.Empty, RegexOptions.IgnoreCase);

        /// <summary>Sending needs a recipient; the item is stamped as sent by the mailbox owner and
        /// ends in Sent Items (there is no transport behind this mailbox).</summary>
        public void Send()
        {
            if (Recipients.Count == 0) throw new COMException("There must be at least one name or contact group in the To, Cc, or Bcc box.");
            Recipients.ResolveAll();
            Sent = true;
            UnRead = false;
            SentOn = ReceivedTime = DateTime.Now;
            SenderName = session.CurrentUser.Name;
            SenderEmailAddress = session.CurrentUser.Address;
            if (string.IsNullOrEmpty(InternetMessageID)) InternetMessageID = "<" + Guid.NewGuid().ToString("N") + "@localhost>";
            Close(OlInspectorClose.olDiscard);
            Move(session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail));
            Saved = true;
        }

        internal override object GetField(string name)
        {
            switch (MailboxQuery.CanonicalName(name))
            {
                case "SenderSmtpAddress": return SenderEmailAddress;
                case "InternetMessageID": return InternetMessageID;
                case "Read": return !UnRead;
                default: return base.GetField(name);
            }
        }
    }

    public class MailItem : MessageItem, ItemEvents_10_Event
    {
        private string htmlBody;
        /// <summary>Where the quoted original starts in a reply or forward body.</summary>
        internal int originalStart = -1;

        internal MailItem(NameSpace session) : base(session, "IPM.Note") { }

        private event ItemEvents_10_ReplyEventHandler replyEvent;
        private event ItemEvents_10_ReplyAllEventHandler replyAllEvent;
        private event ItemEvents_10_ForwardEventHandler forwardEvent;
        event ItemEvents_10_ReplyEventHandler ItemEvents_10_Event.Reply { add => replyEvent += value; remove => replyEvent -= value; }
        event ItemEvents_10_ReplyAllEventHandler ItemEvents_10_Event.ReplyAll { add => replyAllEvent += value; remove => replyAllEvent -= value; }
        event ItemEvents_10_ForwardEventHandler ItemEvents_10_Event.Forward { add => forwardEvent += value; remove => forwardEvent -= value; }

        public override OlObjectClass Class => OlObjectClass.olMail;
        public bool IsMarkedAsTask { get; private set; }
        public DateTime TaskDueDate { get; set; } = NoDate;
        public string FlagRequest { get; set; } = string.Empty;

        /// <summary>Flags the message for follow-up, due as the interval says.</summary>
        public void MarkAsTask(OlMarkInterval MarkInterval)
        {
            DateTime today = DateTime.Today;
            IsMarkedAsTask = true;
            FlagRequest = "Follow up";
            switch (MarkInterval)
            {
                case OlMarkInterval.olMarkToday: TaskDueDate = today; break;
                case OlMarkInterval.olMarkTomorrow: TaskDueDate = today.AddDays(1); break;
                case OlMarkInterval.olMarkThisWeek: TaskDueDate = today.AddDays(((int)DayOfWeek.Friday - (int)today.DayOfWeek + 7) % 7); break;
                case OlMarkInterval.olMarkNextWeek: TaskDueDate = today.AddDays(7 - (int)today.DayOfWeek + 1); break;
                case OlMarkInterval.olMarkComplete: FlagRequest = "Completed"; break;
                default: TaskDueDate = NoDate; break;
            }
        }

        public void ClearTaskFlag()
        {
            IsMarkedAsTask = false;
            FlagRequest = string.Empty;
            TaskDueDate = NoDate;
        }

        public OlBodyFormat BodyFormat { get; set; } = OlBodyFormat.olFormatHTML;

        public override string Body
        {
            get => base.Body;
            set
            {
                base.Body = value;
                htmlBody = null;
            }
        }

        public string HTMLBody
        {
            get => htmlBody ?? MailText.TextToHtml(Body);
            set
            {
                base.Body = MailText.HtmlToText(value);
                htmlBody = value ?? string.Empty;
                BodyFormat = OlBodyFormat.olFormatHTML;
            }
        }

        public MailItem Reply() => Raise(Respond("RE: ", all: false), (MailItem r, ref bool c) => replyEvent?.Invoke(r, ref c));
        public MailItem ReplyAll() => Raise(Respond("RE: ", all: true), (MailItem r, ref bool c) => replyAllEvent?.Invoke(r, ref c));
        public MailItem Forward() => Raise(Respond("FW: ", all: false, addSender: false), (MailItem r, ref bool c) => forwardEvent?.Invoke(r, ref c));

        private delegate void ResponseEvent(MailItem response, ref bool cancel);

        private static MailItem Raise(MailItem response, ResponseEvent raise)
        {
            bool cancel = false;
            raise(response, ref cancel);
            if (cancel) throw new COMException("The operation was cancelled.");
            return response;
        }

        /// <summary>A reply or forward draft with the original quoted below a header (no events).</summary>
        internal MailItem Respond(string prefix, bool all, bool addSender = true)
        {
            var response = new MailItem(session) { BodyFormat = BodyFormat };
            response.Subject = prefix + ConversationTopic;
            string owner = session.CurrentUser.Address;
            if (addSender && !string.IsNullOrEmpty(SenderEmailAddress)) response.Recipients.Add(new AddressEntry(session, SenderName, SenderEmailAddress), 1);
            if (all)
            {
                foreach (Recipient recipient in Recipients)
                {
                    bool self = string.Equals(recipient.Address, owner, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(recipient.Address, SenderEmailAddress, StringComparison.OrdinalIgnoreCase);
                    if (!self && recipient.Type != 3) response.Recipients.Add(recipient.AddressEntry, recipient.Type);
                }
            }

            string header = "-----Original Message-----\r\n"
                + "From: " + SenderName + (string.IsNullOrEmpty(SenderEmailAddress) ? string.Empty : " <" + SenderEmailAddress + ">") + "\r\n"
                + "Sent: " + (Sent ? SentOn.ToString("f", CultureInfo.CurrentCulture) : string.Empty) + "\r\n"
                + "To: " + To + "\r\n"
                + (string.IsNullOrEmpty(CC) ? string.Empty : "Cc: " + CC + "\r\n")
                + "Subject: " + Subject + "\r\n\r\n";
            response.Body = "\r\n\r\n" + header + Body;
            if (BodyFormat == OlBodyFormat.olFormatHTML)
                response.HTMLBody = "<html><body><div><br></div><div><br></div><div id=\"divRplyFwdMsg\">" + MailText.TextToHtmlFragment(header) + "</div>" + MailText.BodyInner(HTMLBody) + "</body></html>";
            response.originalStart = response.Body.IndexOf("-----Original Message-----", StringComparison.Ordinal);
            if (prefix == "FW: ")
                foreach (Attachment attachment in Attachments) response.Attachments.list.Add(attachment.CopyFor(response));
            return response;
        }
    }

    public class AppointmentItem : MailboxItem
    {
        internal AppointmentItem(NameSpace session) : base(session, "IPM.Appointment")
        {
            Recipients = new Recipients(session);
            Start = DateTime.Now.Date.AddHours(DateTime.Now.Hour + 1);
            End = Start.AddMinutes(30);
            GlobalAppointmentID = BitConverter.ToString(Guid.NewGuid().ToByteArray()).Replace("-", string.Empty);
        }

        public override OlObjectClass Class => OlObjectClass.olAppointment;
        internal override OlDefaultFolders DefaultFolderKind => OlDefaultFolders.olFolderCalendar;

        public Recipients Recipients { get; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int Duration { get => (int)(End - Start).TotalMinutes; set => End = Start.AddMinutes(value); }
        public bool AllDayEvent { get; set; }
        public string Location { get; set; } = string.Empty;
        public OlBusyStatus BusyStatus { get; set; } = OlBusyStatus.olBusy;
        public OlMeetingStatus MeetingStatus { get; set; } = OlMeetingStatus.olNonMeeting;
        public OlResponseStatus ResponseStatus { get; internal set; } = OlResponseStatus.olResponseNone;
        public string Organizer { get; internal set; } = string.Empty;
        internal string organizerAddress;
        public string RequiredAttendees { get => Recipients.Join(1); set => Recipients.Replace(1, value); }
        public string OptionalAttendees { get => Recipients.Join(2); set => Recipients.Replace(2, value); }
        public bool ReminderSet { get; set; } = true;
        public int ReminderMinutesBeforeStart { get; set; } = 15;
        /// <summary>
        /// IsRecurring is always false and RecurrenceState always olApptNotRecurring in this stub.
        /// In Outlook, both properties report a recurring series, its occurrences and its
        /// exceptions.
        /// </summary>
        public bool IsRecurring => false;
        public OlRecurrenceState RecurrenceState => OlRecurrenceState.olApptNotRecurring;
        public string GlobalAppointmentID { get; }

        /// <summary>Sends the meeting: the owner becomes organizer and the item is saved to the calendar.</summary>
        public void Send()
        {
            if (Recipients.Count == 0) throw new COMException("There must be at least one attendee to send a meeting request.");
            MeetingStatus = OlMeetingStatus.olMeeting;
            ResponseStatus = OlResponseStatus.olResponseOrganized;
            Organizer = session.CurrentUser.Name;
            organizerAddress = session.CurrentUser.Address;
            Save();
            inspector?.Close(OlInspectorClose.olDiscard);
        }

        /// <summary>Answers a meeting the owner was invited to; the answer is a message to the
        /// organizer that the caller sends.</summary>
        public MeetingItem Respond(OlMeetingResponse Response, object fNoUI = null, object fAdditionalTextDialog = null)
        {
            if (MeetingStatus == OlMeetingStatus.olNonMeeting || ResponseStatus == OlResponseStatus.olResponseOrganized)
                throw new COMException("Only meetings organized by someone else can be responded to.");
            ResponseStatus = Response == OlMeetingResponse.olMeetingAccepted ? OlResponseStatus.olResponseAccepted
                : Response == OlMeetingResponse.olMeetingTentative ? OlResponseStatus.olResponseTentative : OlResponseStatus.olResponseDeclined;
            BusyStatus = Response == OlMeetingResponse.olMeetingAccepted ? OlBusyStatus.olBusy : OlBusyStatus.olTentative;
            string verb = Response == OlMeetingResponse.olMeetingAccepted ? "Accepted" : Response == OlMeetingResponse.olMeetingTentative ? "Tentative" : "Declined";
            var answer = new MeetingItem(session, this, Response == OlMeetingResponse.olMeetingAccepted ? OlObjectClass.olMeetingResponsePositive
                : Response == OlMeetingResponse.olMeetingTentative ? OlObjectClass.olMeetingResponseTentative : OlObjectClass.olMeetingResponseNegative)
            { Subject = verb + ": " + Subject };
            answer.Recipients.Add(string.IsNullOrEmpty(organizerAddress) ? Organizer : Organizer + " <" + organizerAddress + ">");
            if (folder != null) Save();
            return answer;
        }
    }

    /// <summary>A meeting request or response message; the request carries its calendar entry.</summary>
    public class MeetingItem : MessageItem
    {
        private readonly AppointmentItem appointment;
        private readonly OlObjectClass objectClass;

        internal MeetingItem(NameSpace session, AppointmentItem appointment, OlObjectClass objectClass)
            : base(session, objectClass == OlObjectClass.olMeetingRequest ? "IPM.Schedule.Meeting.Request"
                : objectClass == OlObjectClass.olMeetingCancellation ? "IPM.Schedule.Meeting.Canceled"
                : objectClass == OlObjectClass.olMeetingResponsePositive ? "IPM.Schedule.Meeting.Resp.Pos"
                : objectClass == OlObjectClass.olMeetingResponseTentative ? "IPM.Schedule.Meeting.Resp.Tent" : "IPM.Schedule.Meeting.Resp.Neg")
        {
            this.appointment = appointment;
            this.objectClass = objectClass;
        }

        public override OlObjectClass Class => objectClass;

        /// <summary>The calendar entry of a request, saved to the calendar when asked.</summary>
        public AppointmentItem GetAssociatedAppointment(bool AddToCalendar)
        {
            if (appointment != null && AddToCalendar && appointment.folder == null) appointment.Save();
            return objectClass == OlObjectClass.olMeetingRequest ? appointment : null;
        }
    }

    public class ContactItem : MailboxItem
    {
        private string fullName;
        private string fileAs;

        internal ContactItem(NameSpace session) : base(session, "IPM.Contact") { }

        public override OlObjectClass Class => OlObjectClass.olContact;
        internal override OlDefaultFolders DefaultFolderKind => OlDefaultFolders.olFolderContacts;

        public string FirstName { get; set; } = string.Empty;
        public string MiddleName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Suffix { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string NickName { get; set; } = string.Empty;

        /// <summary>Built from the name parts unless set.</summary>
        public string FullName
        {
            get => fullName ?? string.Join(" ", new[] { FirstName, MiddleName, LastName, Suffix }.Where(p => !string.IsNullOrWhiteSpace(p)));
            set => fullName = value;
        }

        public string FileAs
        {
            get => fileAs ?? (!string.IsNullOrWhiteSpace(LastName) && !string.IsNullOrWhiteSpace(FirstName) ? LastName + ", " + FirstName
                : !string.IsNullOrWhiteSpace(FullName) ? FullName : CompanyName);
            set => fileAs = value;
        }

        public string CompanyName { get; set; } = string.Empty;
        public string JobTitle { get; set; } = string.Empty;
        public string Department { get; set; } = string.Empty;
        public string OfficeLocation { get; set; } = string.Empty;
        public string WebPage { get; set; } = string.Empty;
        public string Email1Address { get; set; } = string.Empty;
        public string Email2Address { get; set; } = string.Empty;
        public string Email3Address { get; set; } = string.Empty;
        public string BusinessTelephoneNumber { get; set; } = string.Empty;
        public string BusinessFaxNumber { get; set; } = string.Empty;
        public string HomeTelephoneNumber { get; set; } = string.Empty;
        public string MobileTelephoneNumber { get; set; } = string.Empty;
        public string OtherTelephoneNumber { get; set; } = string.Empty;
        public string PagerNumber { get; set; } = string.Empty;
        public string BusinessAddressStreet { get; set; } = string.Empty;
        public string BusinessAddressCity { get; set; } = string.Empty;
        public string BusinessAddressState { get; set; } = string.Empty;
        public string BusinessAddressPostalCode { get; set; } = string.Empty;
        public string BusinessAddressCountry { get; set; } = string.Empty;
        public string HomeAddressStreet { get; set; } = string.Empty;
        public string HomeAddressCity { get; set; } = string.Empty;
        public string HomeAddressState { get; set; } = string.Empty;
        public string HomeAddressPostalCode { get; set; } = string.Empty;
        public string HomeAddressCountry { get; set; } = string.Empty;
        public string OtherAddressStreet { get; set; } = string.Empty;
        public string OtherAddressCity { get; set; } = string.Empty;
        public string OtherAddressState { get; set; } = string.Empty;
        public string OtherAddressPostalCode { get; set; } = string.Empty;
        public string OtherAddressCountry { get; set; } = string.Empty;
    }

    public class TaskItem : MailboxItem
    {
        internal TaskItem(NameSpace session) : base(session, "IPM.Task")
        {
            DueDate = MailItem.NoDate;
        }

        public override OlObjectClass Class => OlObjectClass.olTask;
        internal override OlDefaultFolders DefaultFolderKind => OlDefaultFolders.olFolderTasks;

        public DateTime DueDate { get; set; }
        public bool Complete { get; set; }
        public int PercentComplete { get; set; }

        public void MarkComplete()
        {
            Complete = true;
            PercentComplete = 100;
        }
    }

    public class Attachment
    {
        internal readonly byte[] content;
        internal readonly MailItem embedded;

        internal Attachment(Attachments parent, string fileName, byte[] content, MailItem embedded)
        {
            Parent = parent;
            FileName = DisplayName = fileName;
            this.content = content ?? new byte[0];
            this.embedded = embedded;
        }

        public Attachments Parent { get; }
        public string FileName { get; }
        public string DisplayName { get; set; }

        public void SaveAsFile(string Path)
        {
            if (embedded != null) throw new COMException("This stand-in cannot write an embedded message as an .msg file.");
            File.WriteAllBytes(Path, content);
        }

        internal Attachment CopyFor(MailboxItem item) => new Attachment(item.Attachments, FileName, content, embedded);
    }

    public class Attachments : IEnumerable<Attachment>
    {
        internal readonly List<Attachment> list = new List<Attachment>();

        internal Attachments(MailboxItem owner) { Parent = owner; }

        public MailboxItem Parent { get; }
        public int Count => list.Count;
        public Attachment this[object Index] => list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        /// <summary>Source is a file path (copied by value) or a mail item (embedded).</summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            // The Type and Position arguments are ignored in this stub. In Outlook, Type picks how
            // the source is attached (by value or embedded item), and Position places the
            // attachment within a rich-text body.
            Attachment attachment = Source is MailItem mail
                ? new Attachment(this, (mail.Subject ?? "Message") + ".msg", null, mail)
                : new Attachment(this, System.IO.Path.GetFileName((string)Source), File.ReadAllBytes((string)Source), null);
            if (DisplayName is string name) attachment.DisplayName = name;
            list.Add(attachment);
            return attachment;
        }

        public IEnumerator<Attachment> GetEnumerator() => list.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal void AddContent(string fileName, byte[] content, MailItem embedded) => list.Add(new Attachment(this, fileName, content, embedded));
    }

    /// <summary>Reads and writes MAPI properties by schema name; an unknown property raises
    /// MAPI_E_NOT_FOUND, as Outlook does.</summary>
    public class PropertyAccessor
    {
        private readonly Func<string, object> get;
        private readonly Action<string, object> set;
        private readonly Action<string> delete;

        internal PropertyAccessor(Func<string, object> get, Action<string, object> set = null, Action<string> delete = null)
        {
            this.get = get;
            this.set = set;
            this.delete = delete;
        }

        public object GetProperty(string SchemaName) => get(SchemaName);

        public void SetProperty(string SchemaName, object Value) =>
            (set ?? throw new COMException("The property is read-only."))(SchemaName, Value);

        public void DeleteProperty(string SchemaName) =>
            (delete ?? throw new COMException("The property cannot be deleted."))(SchemaName);
    }

    /// <summary>Plain text and HTML bodies kept in step.</summary>
    internal static class MailText
    {
        internal static string TextToHtml(string text) => "<html><body>" + TextToHtmlFragment(text) + "</body></html>";

        internal static string TextToHtmlFragment(string text) =>
            string.Join(string.Empty, (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                .Select(line => line.Length == 0 ? "<div><br></div>" : "<div>" + WebUtility.HtmlEncode(line) + "</div>"));

        internal static string BodyInner(string html)
        {
            Match match = Regex.Match(html ?? string.Empty, @"<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : html ?? string.Empty;
        }

        /// <summary>Block elements and &lt;br&gt; become line breaks; other tags are dropped.</summary>
        internal static string HtmlToText(string html)
        {
            string text = Regex.Replace(html ?? string.Empty, @"<(head|style|script)[^>]*>.*?</\1>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"\s*\r?\n\s*", " ");
            text = Regex.Replace(text, @"<br\s*/?>\s*</(div|p)>", "</$1>", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</(p|div|li|h[1-6]|tr|blockquote)>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]+>", string.Empty);
            text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
            return text.TrimEnd('\n').Replace("\n", "\r\n");
        }
    }
}
