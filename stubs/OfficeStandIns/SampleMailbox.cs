// Not part of any real library: fills the stand-in Outlook mailbox from a small data folder
// (mailbox.json, see stubs/SampleMailbox/) for the host program and tests, and lets them deliver
// new mail and reach a window's form.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;

namespace OfficeStandIns
{
    public static class SampleMailbox
    {
        /// <summary>Reads folder/mailbox.json into a new Outlook application with one store.
        /// Dates are ISO text or "today[+-]N HH:mm" relative to the current day (no mail is dated
        /// later than the moment of loading); a mail entry with "meeting" is an invitation.</summary>
        public static Application Load(string folder)
        {
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(folder, "mailbox.json")));
            var application = new Application();
            NameSpace session = application.Session;
            string ownerName = (string)data["owner"]?["name"] ?? "Outlook User";
            string ownerEmail = (string)data["owner"]?["email"] ?? "user@localhost";
            session.CurrentProfileName = (string)data["profile"] ?? "Outlook";
            var store = new Store(session, (string)data["store"] ?? ownerEmail);
            session.stores.Add(store);
            var owner = new AddressEntry(session, ownerName, ownerEmail);
            session.addressBook.Add(owner);
            session.CurrentUser = new Recipient(session, owner, (int)OlMailRecipientType.olTo);
            foreach (JObject person in Array(data, "people")) session.addressBook.Add(new AddressEntry(session, (string)person["name"], (string)person["email"]));
            foreach (JObject category in Array(data, "categories"))
                session.Categories.Add((string)category["name"], (OlCategoryColor)((int?)category["color"] ?? -1));
            foreach (string path in Array(data, "folders").Select(t => (string)t)) EnsureFolder(store, path);

            foreach (JObject mail in Array(data, "mail")) AddMail(session, EnsureFolder(store, (string)mail["folder"] ?? "Inbox"), mail, folder);
            foreach (JObject appointment in Array(data, "appointments"))
            {
                var item = (AppointmentItem)MailboxItem.Create(session, OlItemType.olAppointmentItem, null);
                item.Subject = (string)appointment["subject"] ?? string.Empty;
                item.Start = Date(appointment["start"]);
                item.End = appointment["end"] != null ? Date(appointment["end"]) : item.Start.AddMinutes(30);
                item.AllDayEvent = (bool?)appointment["allDay"] ?? false;
                item.Location = (string)appointment["location"] ?? string.Empty;
                item.Body = (string)appointment["body"] ?? string.Empty;
                item.BusyStatus = (OlBusyStatus)Enum.Parse(typeof(OlBusyStatus), "ol" + ((string)appointment["busy"] ?? "busy").Replace("_", string.Empty), true);
                foreach (string attendee in Array(appointment, "attendees").Select(t => (string)t)) item.Recipients.Add(attendee).Type = (int)OlMeetingRecipientType.olRequired;
                if (item.Recipients.Count > 0)
                {
                    item.MeetingStatus = OlMeetingStatus.olMeeting;
                    item.Organizer = (string)appointment["organizer"] ?? ownerName;
                    item.ResponseStatus = item.Organizer == ownerName ? OlResponseStatus.olResponseOrganized : OlResponseStatus.olResponseAccepted;
                }

                Place(item, store.GetDefaultFolder(OlDefaultFolders.olFolderCalendar));
            }

            foreach (JObject contact in Array(data, "contacts"))
            {
                var item = (ContactItem)MailboxItem.Create(session, OlItemType.olContactItem, null);
                foreach (JProperty property in contact.Properties())
                    item.GetType().GetProperty(property.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)
                        ?.SetValue(item, (string)property.Value);
                Place(item, store.GetDefaultFolder(OlDefaultFolders.olFolderContacts));
            }

            foreach (JObject task in Array(data, "tasks"))
            {
                var item = (TaskItem)MailboxItem.Create(session, OlItemType.olTaskItem, null);
                item.Subject = (string)task["subject"] ?? string.Empty;
                item.Body = (string)task["body"] ?? string.Empty;
                if (task["due"] != null) item.DueDate = Date(task["due"]);
                item.Importance = (OlImportance)Enum.Parse(typeof(OlImportance), "olImportance" + ((string)task["importance"] ?? "normal"), true);
                Place(item, store.GetDefaultFolder(OlDefaultFolders.olFolderTasks));
            }

            // Outlook holds no mail from the future: times that the data puts later than the moment of
            // loading move to just after today's last earlier mail (or midnight), a second apart and in
            // their order, so they stay the same from load to load during the day.
            DateTime loaded = DateTime.Now;
            List<MessageItem> sent = store.root.SelfAndDescendants().SelectMany(f => f.items).OfType<MessageItem>().Where(m => m.Sent).ToList();
            DateTime after = sent.Select(m => m.ReceivedTime).Where(t => t <= loaded).Concat(new[] { DateTime.Today }).Max();
            List<MessageItem> ahead = sent.Where(m => m.ReceivedTime > loaded).OrderBy(m => m.ReceivedTime).ToList();
            for (int i = 0; i < ahead.Count; i++) ahead[i].ReceivedTime = ahead[i].SentOn = new[] { after.AddSeconds(i + 1), loaded }.Min();

            // What comes from the data folder keeps its IDs from run to run, as a real store's do.
            store.StoreID = StableId("store|" + store.DisplayName);
            foreach (MAPIFolder each in store.root.SelfAndDescendants())
            {
                each.EntryID = StableId(each.FolderPath);
                for (int i = 0; i < each.items.Count; i++)
                {
                    MailboxItem item = each.items[i];
                    string key = each.FolderPath + "|" + i + "|" + item.Subject;
                    item.EntryID = StableId(key);
                    item.properties["http://schemas.microsoft.com/mapi/proptag/0x300B0102"] = Hash("search|" + key).Take(16).ToArray();
                    if (item is MessageItem message && message.InternetMessageID.Length > 0)
                        message.InternetMessageID = "<" + StableId("message|" + key).Substring(8) + message.InternetMessageID.Substring(message.InternetMessageID.IndexOf('@'));
                }
            }

            return application;
        }

        /// <summary>Delivers a message to the Inbox (raising ItemAdd), as if it had just arrived.</summary>
        public static MailItem Deliver(Application application, string fromName, string fromEmail, string subject, string body)
        {
            var message = new JObject { ["fromName"] = fromName, ["fromEmail"] = fromEmail, ["subject"] = subject, ["body"] = body, ["unread"] = true };
            NameSpace session = application.Session;
            message["to"] = new JArray(session.CurrentUser.Address);
            return AddMail(session, session.GetDefaultFolder(OlDefaultFolders.olFolderInbox), message, null);
        }

        /// <summary>The WinForms form of an explorer or inspector (made on first use).</summary>
        public static System.Windows.Forms.Form GetForm(object window) =>
            window is Explorer explorer ? explorer.EnsureForm() : (System.Windows.Forms.Form)((Inspector)window).EnsureForm();

        private static MailItem AddMail(NameSpace session, MAPIFolder target, JObject data, string dataFolder)
        {
            if (data["meeting"] is JObject meeting)
            {
                AddMeetingRequest(session, target, data, meeting);
                return null;
            }

            MailItem item = CreateMail(session, data, dataFolder);
            Place(item, target);
            return item;
        }

        /// <summary>An invitation from the sender; its entry waits in the calendar as tentative.</summary>
        private static void AddMeetingRequest(NameSpace session, MAPIFolder target, JObject data, JObject meeting)
        {
            var appointment = (AppointmentItem)MailboxItem.Create(session, OlItemType.olAppointmentItem, null);
            appointment.Subject = (string)data["subject"] ?? string.Empty;
            appointment.Start = Date(meeting["start"]);
            appointment.End = meeting["end"] != null ? Date(meeting["end"]) : appointment.Start.AddMinutes(30);
            appointment.Location = (string)meeting["location"] ?? string.Empty;
            appointment.Body = (string)data["body"] ?? string.Empty;
            appointment.BusyStatus = OlBusyStatus.olTentative;
            appointment.MeetingStatus = OlMeetingStatus.olMeetingReceived;
            appointment.ResponseStatus = OlResponseStatus.olResponseNotResponded;
            appointment.Organizer = (string)data["fromName"] ?? string.Empty;
            appointment.organizerAddress = (string)data["fromEmail"];
            appointment.Recipients.Add(session.CurrentUser.AddressEntry, (int)OlMeetingRecipientType.olRequired);
            Place(appointment, session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar));

            var request = new MeetingItem(session, appointment, OlObjectClass.olMeetingRequest) { Subject = appointment.Subject, Body = appointment.Body };
            request.SenderName = appointment.Organizer;
            request.SenderEmailAddress = appointment.organizerAddress ?? string.Empty;
            request.Recipients.Add(session.CurrentUser.AddressEntry, (int)OlMailRecipientType.olTo);
            request.Sent = true;
            request.ReceivedTime = request.SentOn = data["received"] != null ? Date(data["received"]) : DateTime.Now;
            request.UnRead = (bool?)data["unread"] ?? false;
            Place(request, target);
        }

        private static MailItem CreateMail(NameSpace session, JObject data, string dataFolder)
        {
            var item = (MailItem)MailboxItem.Create(session, OlItemType.olMailItem, null);
            item.Subject = (string)data["subject"] ?? string.Empty;
            if (data["html"] != null) item.HTMLBody = (string)data["html"];
            else item.Body = (string)data["body"] ?? string.Empty;
            item.SenderName = (string)data["fromName"] ?? (string)data["fromEmail"] ?? string.Empty;
            item.SenderEmailAddress = (string)data["fromEmail"] ?? string.Empty;
            foreach (string to in Array(data, "to").Select(t => (string)t)) item.Recipients.Add(to).Resolve();
            foreach (string cc in Array(data, "cc").Select(t => (string)t))
            {
                Recipient recipient = item.Recipients.Add(cc);
                recipient.Type = (int)OlMailRecipientType.olCC;
                recipient.Resolve();
            }

            bool sent = (bool?)data["sent"] ?? true;
            item.Sent = sent;
            item.ReceivedTime = item.SentOn = sent ? (data["received"] != null ? Date(data["received"]) : DateTime.Now) : MailItem.NoDate;
            item.UnRead = (bool?)data["unread"] ?? false;
            item.Categories = (string)data["categories"] ?? string.Empty;
            item.InternetMessageID = sent ? "<" + Guid.NewGuid().ToString("N") + "@" + (item.SenderEmailAddress.Split('@').LastOrDefault() ?? "localhost") + ">" : string.Empty;
            foreach (JObject attachment in Array(data, "attachments"))
            {
                string name = (string)attachment["name"];
                if (attachment["message"] is JObject embedded) item.Attachments.AddContent(name, null, CreateMail(session, embedded, dataFolder));
                else if (attachment["file"] != null) item.Attachments.AddContent(name, File.ReadAllBytes(Path.Combine(dataFolder, (string)attachment["file"])), null);
                else item.Attachments.AddContent(name, System.Text.Encoding.UTF8.GetBytes((string)attachment["text"] ?? string.Empty), null);
            }

            return item;
        }

        private static void Place(MailboxItem item, MAPIFolder folder)
        {
            item.EntryID = item.Session.NewId();
            item.Saved = true;
            folder.Insert(item);
        }

        private static MAPIFolder EnsureFolder(Store store, string path)
        {
            MAPIFolder folder = store.GetRootFolder();
            foreach (string name in path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                folder = folder.children.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ?? folder.Folders.Add(name);
            return folder;
        }

        /// <summary>An ID in NameSpace.NewId's form (48 hex digits) that depends only on the key.</summary>
        private static string StableId(string key) => "00000000" + BitConverter.ToString(Hash(key)).Replace("-", string.Empty);

        private static byte[] Hash(string key)
        {
            using (var sha1 = System.Security.Cryptography.SHA1.Create()) return sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
        }

        private static IEnumerable<JToken> Array(JObject data, string name) => data[name] as JArray ?? new JArray();

        private static DateTime Date(JToken token)
        {
            string text = (string)token;
            Match relative = Regex.Match(text ?? string.Empty, @"^today(?<days>[+-]\d+)?(\s+(?<time>\d{1,2}:\d{2}))?$", RegexOptions.IgnoreCase);
            if (!relative.Success) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
            DateTime day = DateTime.Today.AddDays(relative.Groups["days"].Success ? int.Parse(relative.Groups["days"].Value, CultureInfo.InvariantCulture) : 0);
            return relative.Groups["time"].Success ? day.Add(TimeSpan.Parse(relative.Groups["time"].Value, CultureInfo.InvariantCulture)) : day;
        }
    }
}
