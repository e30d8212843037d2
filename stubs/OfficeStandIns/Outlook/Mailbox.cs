// Stand-in for Outlook's Application, NameSpace, Store, Categories, Recipients and address book
// (Microsoft.Office.Interop.Outlook): one in-memory mailbox that Outlook and Redemption both read.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ApplicationEvents_11_AdvancedSearchCompleteEventHandler(Search SearchObject);
    public delegate void ApplicationEvents_11_AdvancedSearchStoppedEventHandler(Search SearchObject);

    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_AdvancedSearchCompleteEventHandler AdvancedSearchComplete;
        event ApplicationEvents_11_AdvancedSearchStoppedEventHandler AdvancedSearchStopped;
    }

    public class Application : ApplicationEvents_11_Event
    {
        internal object activeWindow;

        public Application()
        {
            Session = new NameSpace(this);
            Explorers = new Explorers(this);
            Inspectors = new Inspectors(this);
        }

        public event ApplicationEvents_11_AdvancedSearchCompleteEventHandler AdvancedSearchComplete;
        public event ApplicationEvents_11_AdvancedSearchStoppedEventHandler AdvancedSearchStopped;

        public NameSpace Session { get; }
        /// <summary>
        /// Version is a fixed string in this stub, while Outlook reports the version of the
        /// installed build.
        /// </summary>
        public string Version => "16.0.0.0";
        public Explorers Explorers { get; }
        public Inspectors Inspectors { get; }
        public Microsoft.Office.Core.LanguageSettings LanguageSettings { get; } = new Microsoft.Office.Core.LanguageSettings();

        /// <summary>
        /// Type is ignored in this stub and the one session is always returned; Outlook supports
        /// only "MAPI" as the namespace type.
        /// </summary>
        public NameSpace GetNamespace(string Type) => Session;
        public Explorer ActiveExplorer() => Explorers.LastActive();
        public Inspector ActiveInspector() => Inspectors.LastActive();

        public object ActiveWindow()
        {
            if (activeWindow is Inspector inspector && Inspectors.Contains(inspector)) return inspector;
            return ActiveExplorer() ?? (object)ActiveInspector();
        }

        public object CreateItem(OlItemType ItemType) => MailboxItem.Create(Session, ItemType, null);

        /// <summary>Scope is one or more quoted folder paths separated by commas; the answer is
        /// computed at once and AdvancedSearchComplete is raised afterwards, as Outlook does.</summary>
        public Search AdvancedSearch(string Scope, object Filter = null, object SearchSubFolders = null, object Tag = null)
        {
            var folders = new List<MAPIFolder>();
            foreach (string part in Scope.Split(','))
            {
                string path = part.Trim();
                if (path.Length > 1 && path[0] == '\'' && path[path.Length - 1] == '\'') path = path.Substring(1, path.Length - 2).Replace("''", "'");
                MAPIFolder folder = Session.FindFolderByPath(path);
                if (folder == null) throw new COMException("The search scope folder was not found: " + path, unchecked((int)0x8004010F));
                folders.Add(folder);
            }

            bool deep = SearchSubFolders is bool b && b;
            var query = MailboxQuery.Parse(Convert.ToString(Filter ?? string.Empty, CultureInfo.InvariantCulture), QuerySyntax.Dasl);
            var search = new Search(Convert.ToString(Tag, CultureInfo.InvariantCulture));
            foreach (MAPIFolder folder in folders)
                foreach (MAPIFolder each in deep ? folder.SelfAndDescendants() : new[] { folder })
                    search.found.AddRange(each.Snapshot().Where(query.Matches));

            SynchronizationContext context = SynchronizationContext.Current;
            SendOrPostCallback raise = _ =>
            {
                if (search.stopped) AdvancedSearchStopped?.Invoke(search);
                else AdvancedSearchComplete?.Invoke(search);
            };
            if (context != null) context.Post(raise, null);
            else ThreadPool.QueueUserWorkItem(_ => raise(null));
            return search;
        }
    }

    public class NameSpace
    {
        internal readonly List<Store> stores = new List<Store>();
        internal readonly List<AddressEntry> addressBook = new List<AddressEntry>();
        internal readonly object sync = new object();
        private long nextId;

        internal NameSpace(Application application)
        {
            Application = application;
            Categories = new Categories();
            CurrentUser = new Recipient(this, "Outlook User <user@localhost>", null);
        }

        public Application Application { get; }
        public Categories Categories { get; }
        public string CurrentProfileName { get; internal set; } = "Outlook";
        public Recipient CurrentUser { get; internal set; }
        public Store DefaultStore => stores.FirstOrDefault();
        public Stores Stores => new Stores(stores);
        public Folders Folders => new Folders(this, null, stores.Select(store => store.root));
        /// <summary>What an RDOSession's MAPIOBJECT is set to; here the session itself.</summary>
        public object MAPIOBJECT => this;

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) =>
            (DefaultStore ?? throw NotFound("The mailbox has no store.")).GetDefaultFolder(FolderType);

        /// <summary>
        /// EntryIDStore is ignored in this stub and every folder of every store is searched;
        /// Outlook can use the store ID to open the store that holds the folder.
        /// </summary>
        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null) =>
            AllFolders().FirstOrDefault(f => CompareEntryIDs(f.EntryID, EntryIDFolder))
            ?? throw NotFound("The folder could not be found.");

        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null) =>
            FindItem(EntryIDItem) ?? throw NotFound("The item could not be found.");

        /// <summary>
        /// This stub treats two IDs as equal only when their text matches ignoring case; Outlook
        /// asks MAPI, which can treat two different ID strings for the same object as equal.
        /// </summary>
        public bool CompareEntryIDs(string FirstEntryID, string SecondEntryID) =>
            !string.IsNullOrEmpty(FirstEntryID) && string.Equals(FirstEntryID, SecondEntryID, StringComparison.OrdinalIgnoreCase);

        public Recipient CreateRecipient(string RecipientName) => new Recipient(this, RecipientName, null);

        internal string NewId() => "00000000" + Interlocked.Increment(ref nextId).ToString("X8", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N").ToUpperInvariant();

        internal static COMException NotFound(string message) => new COMException(message, unchecked((int)0x8004010F));

        internal IEnumerable<MAPIFolder> AllFolders() => stores.SelectMany(store => store.root.SelfAndDescendants());

        internal MailboxItem FindItem(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return null;
            foreach (MAPIFolder folder in AllFolders())
                foreach (MailboxItem item in folder.Snapshot())
                    if (CompareEntryIDs(item.EntryID, entryId)) return item;
            return null;
        }

        /// <summary>Accepts \\Store\Folder\Sub paths, as FolderPath gives them.</summary>
        internal MAPIFolder FindFolderByPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            string[] parts = path.Trim().TrimStart('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            MAPIFolder folder = stores.Select(s => s.root).FirstOrDefault(r => string.Equals(r.Name, parts[0], StringComparison.OrdinalIgnoreCase));
            for (int i = 1; i < parts.Length && folder != null; i++)
                folder = folder.children.FirstOrDefault(c => string.Equals(c.Name, parts[i], StringComparison.OrdinalIgnoreCase));
            return folder;
        }

        /// <summary>Address book entries and contacts whose name or address contains the text.</summary>
        internal List<AddressEntry> ResolveCandidates(string text)
        {
            string needle = (text ?? string.Empty).Trim();
            var result = new List<AddressEntry>();
            if (needle.Length == 0) return result;
            IEnumerable<AddressEntry> contacts = AllFolders()
                .Where(f => f.DefaultItemType == OlItemType.olContactItem)
                .SelectMany(f => f.Snapshot().OfType<ContactItem>())
                .SelectMany(c => new[] { c.Email1Address, c.Email2Address, c.Email3Address }
                    .Where(a => !string.IsNullOrWhiteSpace(a))
                    .Select(a => new AddressEntry(this, c.FullName, a)));
            foreach (AddressEntry entry in addressBook.Concat(contacts))
            {
                bool match = (entry.Name ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                    || (entry.Address ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
                if (match && !result.Any(r => string.Equals(r.Address, entry.Address, StringComparison.OrdinalIgnoreCase))) result.Add(entry);
            }

            return result;
        }
    }

    public class Store
    {
        internal readonly MAPIFolder root;
        internal readonly Dictionary<OlDefaultFolders, MAPIFolder> defaults = new Dictionary<OlDefaultFolders, MAPIFolder>();

        internal Store(NameSpace session, string displayName)
        {
            Session = session;
            DisplayName = displayName;
            StoreID = session.NewId();
            root = new Folder(session, this, null, displayName, OlItemType.olMailItem);
            AddDefault(OlDefaultFolders.olFolderInbox, "Inbox", OlItemType.olMailItem);
            AddDefault(OlDefaultFolders.olFolderDrafts, "Drafts", OlItemType.olMailItem);
            AddDefault(OlDefaultFolders.olFolderSentMail, "Sent Items", OlItemType.olMailItem);
            AddDefault(OlDefaultFolders.olFolderDeletedItems, "Deleted Items", OlItemType.olMailItem);
            AddDefault(OlDefaultFolders.olFolderOutbox, "Outbox", OlItemType.olMailItem);
            AddDefault(OlDefaultFolders.olFolderJunk, "Junk Email", OlItemType.olMailItem);
            AddDefault(OlDefaultFolders.olFolderCalendar, "Calendar", OlItemType.olAppointmentItem);
            AddDefault(OlDefaultFolders.olFolderContacts, "Contacts", OlItemType.olContactItem);
            AddDefault(OlDefaultFolders.olFolderTasks, "Tasks", OlItemType.olTaskItem);
        }

        public NameSpace Session { get; }
        public string DisplayName { get; }
        public string StoreID { get; internal set; }
        public OlExchangeStoreType ExchangeStoreType { get; internal set; } = OlExchangeStoreType.olNotExchange;
        /// <summary>
        /// IsCachedExchange and IsDataFileStore are fixed values in this stub, while Outlook
        /// reports them for each store from its real configuration.
        /// </summary>
        public bool IsCachedExchange => false;
        public bool IsDataFileStore => true;
        public bool IsInstantSearchEnabled { get; internal set; } = true;

        public MAPIFolder GetRootFolder() => root;

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) =>
            defaults.TryGetValue(FolderType, out MAPIFolder folder) ? folder : throw NameSpace.NotFound("The store has no such default folder.");

        private void AddDefault(OlDefaultFolders kind, string name, OlItemType itemType)
        {
            var folder = new Folder(Session, this, root, name, itemType);
            root.children.Add(folder);
            defaults[kind] = folder;
        }
    }

    public class Stores : IEnumerable<Store>
    {
        private readonly List<Store> list;

        internal Stores(List<Store> list) { this.list = list.ToList(); }

        public int Count => list.Count;
        public Store this[object Index] => Index is string name
            ? list.FirstOrDefault(s => string.Equals(s.DisplayName, name, StringComparison.OrdinalIgnoreCase)) ?? throw NameSpace.NotFound("No such store.")
            : list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public IEnumerator<Store> GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Category
    {
        internal Category(string name, OlCategoryColor color, OlCategoryShortcutKey shortcutKey)
        {
            Name = name;
            Color = color;
            ShortcutKey = shortcutKey;
        }

        public string Name { get; set; }
        public OlCategoryColor Color { get; set; }
        public OlCategoryShortcutKey ShortcutKey { get; set; }
    }

    public class Categories : IEnumerable<Category>
    {
        private readonly List<Category> list = new List<Category>();

        public int Count => list.Count;

        /// <summary>Index is 1-based or a category name; a missing name gives null, as Outlook does.</summary>
        public Category this[object Index] => Index is string name
            ? list.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
            : list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public Category Add(string Name, object Color = null, object ShortcutKey = null)
        {
            if (this[Name] != null) throw new COMException("A category with this name already exists.");
            var category = new Category(Name, Color is OlCategoryColor c ? c : OlCategoryColor.olCategoryColorNone,
                ShortcutKey is OlCategoryShortcutKey k ? k : OlCategoryShortcutKey.olCategoryShortcutKeyNone);
            list.Add(category);
            return category;
        }

        public IEnumerator<Category> GetEnumerator() => list.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExchangeUser
    {
        public string Name { get; internal set; }
        public string PrimarySmtpAddress { get; internal set; }
    }

    public class ExchangeDistributionList
    {
        public string Name { get; internal set; }
        public string PrimarySmtpAddress { get; internal set; }
    }

    public class AddressEntry
    {
        private const string SmtpAddressTag = "http://schemas.microsoft.com/mapi/proptag/0x39fe001e";
        private readonly NameSpace session;

        internal AddressEntry(NameSpace session, string name, string address)
        {
            this.session = session;
            Name = string.IsNullOrWhiteSpace(name) ? address : name;
            Address = address;
            ID = "00000000" + BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes((address ?? string.Empty).ToLowerInvariant())).Replace("-", string.Empty);
        }

        public string Name { get; }
        public string Address { get; }
        public string ID { get; }
        /// <summary>
        /// Type is always "SMTP" in this stub, while Outlook gives "EX" for Exchange entries and
        /// other address types where they apply.
        /// </summary>
        public string Type => "SMTP";
        /// <summary>
        /// In this stub only the SMTP address tag can be read, and any other property name throws;
        /// Outlook's PropertyAccessor can read any MAPI property the entry holds.
        /// </summary>
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(name =>
            string.Equals(name, SmtpAddressTag, StringComparison.OrdinalIgnoreCase) ? Address : throw NameSpace.NotFound("The property is not set."));

        /// <summary>SMTP entries are not Exchange users or lists.</summary>
        public ExchangeUser GetExchangeUser() => null;
        /// <summary>
        /// Always null here as well.
        /// </summary>
        public ExchangeDistributionList GetExchangeDistributionList() => null;

        /// <summary>One character per MinPerChar interval for 30 days from midnight of Start
        /// (0 free, 1 tentative, 2 busy, 3 out of office, 4 elsewhere; or 0/1 when not complete),
        /// from the calendar of the store this address owns; other addresses have no calendar here.</summary>
        public string GetFreeBusy(DateTime Start, int MinPerChar, object CompleteFormat = null)
        {
            // In this stub only the current user's own address has busy times, taken from the
            // default store's calendar; Outlook gets free/busy data for other users from the
            // server or a published source.
            if (MinPerChar <= 0) throw new ArgumentOutOfRangeException(nameof(MinPerChar));
            bool complete = CompleteFormat is bool b && b;
            DateTime origin = Start.Date;
            var slots = new int[30 * 24 * 60 / MinPerChar];
            bool own = string.Equals(session.CurrentUser?.Address, Address, StringComparison.OrdinalIgnoreCase);
            MAPIFolder calendar = own ? session.DefaultStore?.GetDefaultFolder(OlDefaultFolders.olFolderCalendar) : null;
            foreach (AppointmentItem appointment in calendar?.Snapshot().OfType<AppointmentItem>() ?? Enumerable.Empty<AppointmentItem>())
            {
                int status = (int)appointment.BusyStatus;
                if (status == 0) continue;
                int first = (int)Math.Floor((appointment.Start - origin).TotalMinutes / MinPerChar);
                int last = (int)Math.Ceiling((appointment.End - origin).TotalMinutes / MinPerChar);
                for (int i = Math.Max(0, first); i < Math.Min(slots.Length, last); i++)
                    slots[i] = Math.Max(slots[i], status);
            }

            return new string(slots.Select(s => (char)('0' + (complete ? s : s == 0 ? 0 : 1))).ToArray());
        }
    }

    public class Recipient
    {
        private readonly NameSpace session;
        internal Recipients owner;
        private AddressEntry entry;

        internal Recipient(NameSpace session, string text, Recipients owner)
        {
            this.session = session;
            this.owner = owner;
            Type = (int)OlMailRecipientType.olTo;
            ParseText(text ?? string.Empty, out string name, out string address);
            Name = name;
            if (address != null) entry = new AddressEntry(session, name, address);
        }

        internal Recipient(NameSpace session, AddressEntry entry, int type)
        {
            this.session = session;
            this.entry = entry;
            Name = entry.Name;
            Type = type;
            Resolved = true;
        }

        public string Name { get; private set; }
        public string Address => entry?.Address;
        public int Type { get; set; }
        public bool Resolved { get; private set; }
        public AddressEntry AddressEntry => entry ?? new AddressEntry(session, Name, Name);

        /// <summary>Resolves against the address book and contacts by exact name or address,
        /// or as a plain SMTP address.</summary>
        public bool Resolve()
        {
            if (Resolved) return true;
            string key = entry?.Address ?? Name;
            AddressEntry match = session.ResolveCandidates(key).FirstOrDefault(e =>
                string.Equals(e.Name, key, StringComparison.OrdinalIgnoreCase) || string.Equals(e.Address, key, StringComparison.OrdinalIgnoreCase));
            if (match != null) entry = match;
            else if (entry == null && IsSmtp(Name)) entry = new AddressEntry(session, Name, Name);
            if (entry == null) return false;
            Name = entry.Name;
            Resolved = true;
            return true;
        }

        public void Delete() => owner?.list.Remove(this);

        internal string Display => string.IsNullOrEmpty(Name) ? Address : Name;

        internal static bool IsSmtp(string text) =>
            !string.IsNullOrWhiteSpace(text) && System.Text.RegularExpressions.Regex.IsMatch(text.Trim(), @"^[^@\s<>]+@[^@\s<>]+\.[^@\s<>]+$");

        /// <summary>"Name &lt;a@b&gt;" gives both; a bare address is both name and address.</summary>
        private static void ParseText(string text, out string name, out string address)
        {
            var match = System.Text.RegularExpressions.Regex.Match(text, @"^\s*""?([^""<]*?)""?\s*<([^>]+)>\s*$");
            if (match.Success)
            {
                address = match.Groups[2].Value.Trim();
                name = match.Groups[1].Value.Trim();
                if (name.Length == 0) name = address;
                return;
            }

            name = text.Trim();
            address = IsSmtp(name) ? name : null;
        }
    }

    public class Recipients : IEnumerable<Recipient>
    {
        internal readonly List<Recipient> list = new List<Recipient>();
        private readonly NameSpace session;

        internal Recipients(NameSpace session) { this.session = session; }

        public int Count => list.Count;

        public Recipient this[object Index] => Index is string name
            ? list.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw NameSpace.NotFound("No such recipient.")
            : list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public Recipient Add(string Name)
        {
            var recipient = new Recipient(session, Name, this);
            list.Add(recipient);
            return recipient;
        }

        public void Remove(int Index) => list.RemoveAt(Index - 1);

        public bool ResolveAll() => list.Select(r => r.Resolve()).ToList().All(ok => ok);

        public IEnumerator<Recipient> GetEnumerator() => list.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Add(AddressEntry entry, int type)
        {
            var recipient = new Recipient(session, entry, type) { owner = this };
            list.Add(recipient);
        }

        internal string Join(int type) => string.Join("; ", list.Where(r => r.Type == type).Select(r => r.Display));

        /// <summary>Setting To/CC/BCC replaces the recipients of that type with the listed ones.</summary>
        internal void Replace(int type, string value)
        {
            list.RemoveAll(r => r.Type == type);
            foreach (string part in (value ?? string.Empty).Split(';'))
                if (!string.IsNullOrWhiteSpace(part)) Add(part.Trim()).Type = type;
        }
    }
}
