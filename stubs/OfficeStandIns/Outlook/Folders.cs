// Stand-in for Outlook's folders and collections (Microsoft.Office.Interop.Outlook MAPIFolder,
// Folder, Folders, Items with Restrict/Find/Sort and ItemAdd, View/TableView, Search, Results).
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);

    public interface ItemsEvents_Event
    {
        event ItemsEvents_ItemAddEventHandler ItemAdd;
    }

    public class MAPIFolder
    {
        internal readonly NameSpace session;
        internal readonly List<MailboxItem> items = new List<MailboxItem>();
        internal readonly List<MAPIFolder> children = new List<MAPIFolder>();
        internal readonly List<Items> listeners = new List<Items>();
        internal MAPIFolder parent;
        private TableView view;

        internal MAPIFolder(NameSpace session, Store store, MAPIFolder parent, string name, OlItemType defaultItemType)
        {
            this.session = session;
            this.parent = parent;
            Store = store;
            Name = name;
            DefaultItemType = defaultItemType;
            EntryID = session.NewId();
        }

        public Application Application => session.Application;
        public NameSpace Session => session;
        public string Name { get; set; }
        public string EntryID { get; internal set; }
        public Store Store { get; }
        public string StoreID => Store.StoreID;
        public OlItemType DefaultItemType { get; }
        public string FolderPath => parent == null ? "\\\\" + Name : parent.FolderPath + "\\" + Name;
        public object Parent => (object)parent ?? session;
        public Folders Folders => new Folders(session, this, children);
        public Items Items => new Items(this, null);
        public View CurrentView => view ?? (view = new TableView(this));

        internal IEnumerable<MAPIFolder> SelfAndDescendants() => new[] { this }.Concat(children.ToList().SelectMany(c => c.SelfAndDescendants()));

        internal List<MailboxItem> Snapshot()
        {
            lock (session.sync) return items.ToList();
        }

        /// <summary>Places an item here and raises ItemAdd on every Items collection listening.</summary>
        internal void Insert(MailboxItem item)
        {
            List<Items> targets;
            lock (session.sync)
            {
                item.folder = this;
                item.pendingFolder = null;
                items.Add(item);
                targets = listeners.ToList();
            }

            foreach (Items target in targets) target.RaiseItemAdd(item);
            Application.Explorers.FolderChanged(this);
        }

        internal void Remove(MailboxItem item)
        {
            lock (session.sync)
            {
                items.Remove(item);
                item.folder = null;
            }

            Application.Explorers.FolderChanged(this);
        }
    }

    public class Folder : MAPIFolder
    {
        internal Folder(NameSpace session, Store store, MAPIFolder parent, string name, OlItemType defaultItemType)
            : base(session, store, parent, name, defaultItemType) { }
    }

    public class Folders : IEnumerable<MAPIFolder>
    {
        private readonly NameSpace session;
        private readonly MAPIFolder owner;
        private readonly List<MAPIFolder> list;

        internal Folders(NameSpace session, MAPIFolder owner, IEnumerable<MAPIFolder> folders)
        {
            this.session = session;
            this.owner = owner;
            list = folders as List<MAPIFolder> ?? folders.ToList();
        }

        public object Parent => (object)owner ?? session;
        public int Count => list.Count;

        public MAPIFolder this[object Index] => Index is string name
            ? list.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw NameSpace.NotFound("The folder \"" + name + "\" does not exist.")
            : list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public MAPIFolder Add(string Name, object Type = null)
        {
            if (owner == null) throw new COMException("Stores cannot be added here.");
            if (list.Any(f => string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase))) throw new COMException("A folder named \"" + Name + "\" already exists.");
            OlItemType itemType = owner.DefaultItemType;
            if (Type is OlDefaultFolders kind) itemType = owner.Store.GetDefaultFolder(kind).DefaultItemType;
            var folder = new Folder(session, owner.Store, owner, Name, itemType);
            lock (session.sync) list.Add(folder);
            return folder;
        }

        public IEnumerator<MAPIFolder> GetEnumerator() => list.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A folder's items, or a restricted subset of them; enumeration takes a snapshot.</summary>
    public class Items : ItemsEvents_Event, System.Collections.IEnumerable
    {
        private readonly MAPIFolder folder;
        private readonly List<MailboxItem> subset;
        private readonly List<Tuple<string, bool>> order = new List<Tuple<string, bool>>();
        private ItemsEvents_ItemAddEventHandler itemAdd;

        internal Items(MAPIFolder folder, List<MailboxItem> subset)
        {
            this.folder = folder;
            this.subset = subset;
        }

        public event ItemsEvents_ItemAddEventHandler ItemAdd
        {
            add
            {
                lock (folder.session.sync)
                {
                    itemAdd += value;
                    if (!folder.listeners.Contains(this)) folder.listeners.Add(this);
                }
            }
            remove
            {
                lock (folder.session.sync)
                {
                    itemAdd -= value;
                    if (itemAdd == null) folder.listeners.Remove(this);
                }
            }
        }

        public object Parent => folder;
        /// <summary>
        /// IncludeRecurrences is only stored here and copied by Restrict. Unlike Outlook, this stub
        /// never expands recurring appointments. In Outlook, a collection sorted by Start with this
        /// set to true yields each occurrence of a recurring series.
        /// </summary>
        public bool IncludeRecurrences { get; set; }
        public int Count => Current().Count;
        public object this[object Index] => Current()[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        /// <summary>A new item that Save puts in this folder.</summary>
        public object Add(object Type = null) =>
            MailboxItem.Create(folder.session, Type is OlItemType t ? t : folder.DefaultItemType, folder);

        public Items Restrict(string Filter)
        {
            MailboxQuery query = MailboxQuery.Parse(Filter, QuerySyntax.Jet);
            var restricted = new Items(folder, Current().Where(query.Matches).ToList());
            restricted.order.AddRange(order);
            restricted.IncludeRecurrences = IncludeRecurrences;
            return restricted;
        }

        /// <summary>The first item the filter matches, or null.</summary>
        public object Find(string Filter) => Current().FirstOrDefault(MailboxQuery.Parse(Filter, QuerySyntax.Jet).Matches);

        public void Sort(string Property, object Descending = null)
        {
            order.Clear();
            order.Add(Tuple.Create(Property.Trim().Trim('[', ']'), Descending is bool d && d));
        }

        public System.Collections.IEnumerator GetEnumerator() => Current().GetEnumerator();

        internal void RaiseItemAdd(MailboxItem item) => itemAdd?.Invoke(item);

        private List<MailboxItem> Current() => MailboxQuery.Sort(subset ?? folder.Snapshot(), order).ToList();
    }

    public class View
    {
        internal readonly MAPIFolder folder;

        internal View(MAPIFolder folder, string name, OlViewType viewType)
        {
            this.folder = folder;
            Name = name;
            ViewType = viewType;
        }

        public string Name { get; set; }
        public OlViewType ViewType { get; }
        public string XML { get; set; }

        /// <summary>Shows the view in the explorers currently showing its folder.</summary>
        public void Apply()
        {
            foreach (Explorer explorer in folder.Application.Explorers)
                if (explorer.CurrentFolder == folder) explorer.RefreshList();
        }

        /// <summary>
        /// Save does nothing in this stub, unlike Outlook, where it stores the changes made to the
        /// view.
        /// </summary>
        public void Save() { }
    }

    public interface _TableView
    {
        _OrderFields SortFields { get; }
        void Apply();
    }

    public class TableView : View, _TableView
    {
        internal TableView(MAPIFolder folder) : base(folder, "Compact", OlViewType.olTableView)
        {
            SortFields = new _OrderFields();
            XML = "<?xml version=\"1.0\"?>\r\n<view type=\"table\">\r\n<viewname>Compact</viewname>\r\n"
                + "<column><heading>From</heading><prop>urn:schemas:httpmail:fromname</prop><type>string</type><width>140</width></column>\r\n"
                + "<column><heading>Subject</heading><prop>urn:schemas:httpmail:subject</prop><type>string</type><width>260</width></column>\r\n"
                + "<column><heading>Received</heading><prop>urn:schemas:httpmail:datereceived</prop><type>datetime</type><width>130</width></column>\r\n"
                + "</view>";
            SortFields.Add("ReceivedTime", true);
        }

        public _OrderFields SortFields { get; }
    }

    public class OrderField
    {
        public string ViewXMLSchemaName { get; internal set; }
        public bool IsDescending { get; set; }
    }

    /// <summary>Sort keys of a table view; Add takes true or OlSortOrder.olDescending for descending.</summary>
    public class _OrderFields : IEnumerable<OrderField>
    {
        internal readonly List<OrderField> list = new List<OrderField>();

        public int Count => list.Count;
        public OrderField this[object Index] => list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public OrderField Add(string PropertyName, object IsDescending = null)
        {
            var field = new OrderField
            {
                ViewXMLSchemaName = PropertyName.Trim().Trim('[', ']'),
                IsDescending = IsDescending is bool b ? b : IsDescending is OlSortOrder o && o == OlSortOrder.olDescending
            };
            list.Add(field);
            return field;
        }

        public void RemoveAll() => list.Clear();

        public IEnumerator<OrderField> GetEnumerator() => list.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Search
    {
        internal readonly List<MailboxItem> found = new List<MailboxItem>();
        internal bool stopped;

        internal Search(string tag) { Tag = tag; }

        public string Tag { get; }
        public Results Results => new Results(found);

        public void Stop() => stopped = true;
    }

    public class Results : System.Collections.IEnumerable
    {
        private readonly List<MailboxItem> list;

        internal Results(List<MailboxItem> list) { this.list = list; }

        public int Count => list.Count;
        public object this[object Index] => list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public void Sort(string Property, object Descending = null)
        {
            List<MailboxItem> sorted = MailboxQuery.Sort(list, new[] { Tuple.Create(Property.Trim().Trim('[', ']'), Descending is bool d && d) }).ToList();
            list.Clear();
            list.AddRange(sorted);
        }

        public System.Collections.IEnumerator GetEnumerator() => list.ToList().GetEnumerator();
    }
}
