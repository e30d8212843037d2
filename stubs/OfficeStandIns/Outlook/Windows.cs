// Stand-in for Outlook's windows (Microsoft.Office.Interop.Outlook Explorer, Inspector, Explorers,
// Inspectors, Selection): each window is a real WinForms form (made when first displayed) so task
// panes can be docked in it, with the selection, folder, search and window events Outlook raises.
// The explorer's list follows its folder's changes and the changes saved on its items; its Reply
// button opens an inline reply, which sending or closing the reply ends.
using System.Globalization;
using System.Text.RegularExpressions;
using Forms = System.Windows.Forms;
using CommandBars = Microsoft.Office.Core.CommandBars;
using WordDocument = Microsoft.Office.Interop.Word.Document;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ExplorerEvents_10_ActivateEventHandler();
    public delegate void ExplorerEvents_10_CloseEventHandler();
    public delegate void ExplorerEvents_10_FolderSwitchEventHandler();
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
    public delegate void ExplorerEvents_10_InlineResponseEventHandler(object Item);
    public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer Explorer);
    public delegate void InspectorEvents_10_ActivateEventHandler();
    public delegate void InspectorEvents_10_CloseEventHandler();
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    /// <summary>Explorer events; Activate and Close share their names with methods, so they are
    /// reached through this interface, as with the real library.</summary>
    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_ActivateEventHandler Activate;
        event ExplorerEvents_10_CloseEventHandler Close;
        event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
        event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
        event ExplorerEvents_10_InlineResponseEventHandler InlineResponse;
    }

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_ActivateEventHandler Activate;
        event InspectorEvents_10_CloseEventHandler Close;
    }

    public interface ExplorersEvents_Event
    {
        event ExplorersEvents_NewExplorerEventHandler NewExplorer;
    }

    public interface InspectorsEvents_Event
    {
        event InspectorsEvents_NewInspectorEventHandler NewInspector;
    }

    /// <summary>The form behind an explorer or inspector; the loader docks panes and ribbon buttons in it.</summary>
    internal sealed class OutlookWindowForm : Forms.Form
    {
        internal readonly Forms.Panel Content = new Forms.Panel { Dock = Forms.DockStyle.Fill };

        internal OutlookWindowForm(object window, string caption)
        {
            Window = window;
            Text = caption;
            Width = 1100;
            Height = 700;
            Controls.Add(Content);
        }

        internal object Window { get; }

        /// <summary>Raised once for every form made, so the loader can add its panes and ribbon.</summary>
        internal static event Action<OutlookWindowForm> WindowCreated;

        internal static void RaiseCreated(OutlookWindowForm form) => WindowCreated?.Invoke(form);
    }

    public class Selection : IEnumerable<object>
    {
        private readonly List<object> list;

        internal Selection(IEnumerable<object> items) { list = items.ToList(); }

        public int Count => list.Count;
        public object this[object Index] => list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public IEnumerator<object> GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Explorer : ExplorerEvents_10_Event, Forms.IWin32Window
    {
        internal readonly List<object> selected = new List<object>();
        private MAPIFolder currentFolder;
        private List<MailboxItem> searchResults;
        private OutlookWindowForm form;
        private Forms.TreeView tree;
        private Forms.ListView list;
        private bool closed, syncing;
        private ExplorerEvents_10_ActivateEventHandler activate;
        private ExplorerEvents_10_CloseEventHandler close;

        internal Explorer(Application application, MAPIFolder folder)
        {
            Application = application;
            currentFolder = folder;
            CommandBars = new CommandBars(new Dictionary<string, Tuple<Func<bool>, Action>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Reply"] = Tuple.Create<Func<bool>, Action>(() => FirstMail != null, () => OpenInlineResponse(FirstMail.Reply())),
                ["ReplyAll"] = Tuple.Create<Func<bool>, Action>(() => FirstMail != null, () => OpenInlineResponse(FirstMail.ReplyAll())),
                ["Forward"] = Tuple.Create<Func<bool>, Action>(() => FirstMail != null, () => OpenInlineResponse(FirstMail.Forward())),
                ["Delete"] = Tuple.Create<Func<bool>, Action>(() => selected.Count > 0, () => { foreach (MailboxItem item in selected.ToList()) item.Delete(); ClearSelection(); }),
                ["MarkAsRead"] = Tuple.Create<Func<bool>, Action>(() => FirstMail != null, () => { foreach (MailItem m in selected.OfType<MailItem>()) m.UnRead = false; RefreshList(); }),
                ["MarkAsUnread"] = Tuple.Create<Func<bool>, Action>(() => FirstMail != null, () => { foreach (MailItem m in selected.OfType<MailItem>()) m.UnRead = true; RefreshList(); }),
                ["NewMailMessage"] = Tuple.Create<Func<bool>, Action>(() => true, () => ((MailItem)Application.CreateItem(OlItemType.olMailItem)).Display())
            });
        }

        public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
        public event ExplorerEvents_10_InlineResponseEventHandler InlineResponse;
        event ExplorerEvents_10_ActivateEventHandler ExplorerEvents_10_Event.Activate { add => activate += value; remove => activate -= value; }
        event ExplorerEvents_10_CloseEventHandler ExplorerEvents_10_Event.Close { add => close += value; remove => close -= value; }

        public Application Application { get; }
        public NameSpace Session => Application.Session;
        public CommandBars CommandBars { get; }
        public string Caption => (currentFolder?.Name ?? string.Empty) + " - Outlook";
        public object CurrentView => currentFolder?.CurrentView;
        public Selection Selection => new Selection(selected);
        public object ActiveInlineResponse { get; internal set; }
        public object ActiveInlineResponseWordEditor => ActiveInlineResponse is MailItem mail ? WordDocument.For(mail) : null;

        /// <summary>Switching folders ends a search and clears the selection.</summary>
        public MAPIFolder CurrentFolder
        {
            get => currentFolder;
            set
            {
                currentFolder = value ?? throw new ArgumentNullException(nameof(value));
                searchResults = null;
                selected.Clear();
                CloseInlineResponse();
                FolderSwitch?.Invoke();
                RefreshList();
                SelectionChange?.Invoke();
            }
        }

        IntPtr Forms.IWin32Window.Handle => form != null && !form.IsDisposed ? form.Handle : IntPtr.Zero;

        internal OutlookWindowForm ExistingForm => form != null && !form.IsDisposed ? form : null;

        public void AddToSelection(object Item)
        {
            // Any object is accepted here, and one already selected is skipped. Outlook instead
            // raises an error for an item that cannot be selected in the explorer's current view.
            if (!selected.Contains(Item)) selected.Add(Item);
            OnSelectionChanged();
        }

        public void ClearSelection()
        {
            selected.Clear();
            OnSelectionChanged();
        }

        /// <summary>Shows only the items the instant-search query matches, in the given scope.</summary>
        public void Search(string Query, OlSearchScope SearchScope)
        {
            Func<MailboxItem, bool> matches = InstantSearch.Parse(Query);
            IEnumerable<MAPIFolder> folders;
            switch (SearchScope)
            {
                case OlSearchScope.olSearchScopeSubfolders: folders = currentFolder.SelfAndDescendants(); break;
                case OlSearchScope.olSearchScopeCurrentStore: folders = currentFolder.Store.root.SelfAndDescendants(); break;
                case OlSearchScope.olSearchScopeAllFolders:
                case OlSearchScope.olSearchScopeAllOutlookItems: folders = Session.AllFolders(); break;
                default: folders = new[] { currentFolder }; break;
            }

            searchResults = folders.SelectMany(f => f.Snapshot()).Where(matches).ToList();
            selected.Clear();
            RefreshList();
            SelectionChange?.Invoke();
        }

        public void Display()
        {
            EnsureForm().Show();
            Activate();
        }

        public void Activate()
        {
            Application.Explorers.Touch(this);
            Application.activeWindow = this;
            if (form != null && !form.IsDisposed) form.Activate();
            activate?.Invoke();
        }

        public void Close()
        {
            if (closed) return;
            closed = true;
            close?.Invoke();
            Application.Explorers.list.Remove(this);
            if (form != null && !form.IsDisposed) form.Close();
        }

        /// <summary>The items shown: the search results, else the current folder.</summary>
        internal List<MailboxItem> DisplayedItems()
        {
            IEnumerable<MailboxItem> items = searchResults ?? currentFolder?.Snapshot() ?? new List<MailboxItem>();
            if (currentFolder?.CurrentView is TableView view)
                items = MailboxQuery.Sort(items, view.SortFields.list.Select(f => Tuple.Create(f.ViewXMLSchemaName, f.IsDescending)));
            return items.ToList();
        }

        /// <summary>An item came into, left or changed in a folder: the list shows the change if it shows that folder.</summary>
        internal void FolderChanged(MAPIFolder folder)
        {
            if (folder == currentFolder && searchResults == null && list != null && list.IsHandleCreated) list.BeginInvoke(new Action(RefreshList));
        }

        internal void OpenInlineResponse(MailItem response)
        {
            CloseInlineResponse();
            ActiveInlineResponse = response;
            InlineResponse?.Invoke(response);
        }

        internal OutlookWindowForm EnsureForm()
        {
            if (form != null && !form.IsDisposed) return form;
            form = new OutlookWindowForm(this, Caption);
            tree = new Forms.TreeView { Dock = Forms.DockStyle.Left, Width = 220, HideSelection = false };
            list = new Forms.ListView { Dock = Forms.DockStyle.Fill, View = Forms.View.Details, FullRowSelect = true, HideSelection = false };
            // Outlook's Reply button: an inline reply to the selected mail.
            var reply = new Forms.ToolStripButton("Reply");
            reply.Click += (s, e) => { if (CommandBars.GetEnabledMso("Reply")) CommandBars.ExecuteMso("Reply"); };
            form.Content.Controls.Add(list);
            form.Content.Controls.Add(tree);
            var strip = new Forms.ToolStrip { Dock = Forms.DockStyle.Top };
            strip.Items.Add(reply);
            form.Content.Controls.Add(strip);
            foreach (Store store in Session.stores) tree.Nodes.Add(FolderNode(store.root));
            tree.ExpandAll();
            tree.AfterSelect += (s, e) => { if (!syncing && e.Node.Tag is MAPIFolder f && f != currentFolder) CurrentFolder = f; };
            // A click moves the selection without redrawing the list, so the focused row stays for ItemActivate.
            list.SelectedIndexChanged += (s, e) =>
            {
                if (syncing) return;
                selected.Clear();
                selected.AddRange(list.SelectedItems.Cast<Forms.ListViewItem>().Select(i => i.Tag));
                CloseInlineResponse();
                SelectionChange?.Invoke();
            };
            list.ItemActivate += (s, e) => (list.FocusedItem?.Tag as MailboxItem)?.Display();
            form.Activated += (s, e) => Activate();
            form.FormClosed += (s, e) => Close();
            OutlookWindowForm.RaiseCreated(form);
            RefreshList();
            return form;
        }

        /// <summary>Redraws the list with the columns of the current view's XML.</summary>
        internal void RefreshList()
        {
            if (list == null || list.IsDisposed) return;
            syncing = true;
            try
            {
                form.Text = Caption;
                list.BeginUpdate();
                list.Clear();
                var columns = Regex.Matches(((View)CurrentView)?.XML ?? string.Empty, @"<column>.*?<heading>(.*?)</heading>.*?<prop>(.*?)</prop>.*?</column>", RegexOptions.Singleline)
                    .Cast<Match>().Select(m => Tuple.Create(m.Groups[1].Value, m.Groups[2].Value)).ToList();
                foreach (Tuple<string, string> column in columns) list.Columns.Add(column.Item1, 200);
                foreach (MailboxItem item in DisplayedItems())
                {
                    string[] cells = columns.Select(c => Convert.ToString(item.GetField(c.Item2), CultureInfo.CurrentCulture) ?? string.Empty).ToArray();
                    var row = new Forms.ListViewItem(cells) { Tag = item, Selected = selected.Contains(item) };
                    if (item is MessageItem message && message.UnRead) row.Font = new System.Drawing.Font(list.Font, System.Drawing.FontStyle.Bold);
                    list.Items.Add(row);
                }

                list.EndUpdate();
                tree.SelectedNode = FindNode(tree.Nodes, currentFolder);
            }
            finally
            {
                syncing = false;
            }
        }

        private MailItem FirstMail => selected.FirstOrDefault() as MailItem;

        private void OnSelectionChanged()
        {
            CloseInlineResponse();
            if (list != null && !syncing) RefreshList();
            SelectionChange?.Invoke();
        }

        /// <summary>Leaving an inline response keeps it as a draft, as Outlook does.</summary>
        private void CloseInlineResponse()
        {
            if (ActiveInlineResponse is MailItem mail && !mail.Sent) mail.Save();
            ActiveInlineResponse = null;
        }

        private static Forms.TreeNode FolderNode(MAPIFolder folder)
        {
            var node = new Forms.TreeNode(folder.Name) { Tag = folder };
            foreach (MAPIFolder child in folder.children.ToList()) node.Nodes.Add(FolderNode(child));
            return node;
        }

        private static Forms.TreeNode FindNode(Forms.TreeNodeCollection nodes, MAPIFolder folder)
        {
            foreach (Forms.TreeNode node in nodes)
                if (node.Tag == folder) return node;
                else if (FindNode(node.Nodes, folder) is Forms.TreeNode found) return found;
            return null;
        }
    }

    public class Inspector : InspectorEvents_10_Event, Forms.IWin32Window
    {
        private OutlookWindowForm form;
        private Forms.TextBox text;
        private bool closed;
        private InspectorEvents_10_ActivateEventHandler activate;
        private InspectorEvents_10_CloseEventHandler close;

        internal Inspector(Application application, MailboxItem item)
        {
            Application = application;
            CurrentItem = item;
            item.inspector = this;
            CommandBars = new CommandBars(new Dictionary<string, Tuple<Func<bool>, Action>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Reply"] = Tuple.Create<Func<bool>, Action>(() => SentMail != null, () => SentMail.Reply().Display()),
                ["ReplyAll"] = Tuple.Create<Func<bool>, Action>(() => SentMail != null, () => SentMail.ReplyAll().Display()),
                ["Forward"] = Tuple.Create<Func<bool>, Action>(() => SentMail != null, () => SentMail.Forward().Display()),
                ["Delete"] = Tuple.Create<Func<bool>, Action>(() => item.folder != null, () => { item.Delete(); Close(OlInspectorClose.olDiscard); }),
                ["FileSave"] = Tuple.Create<Func<bool>, Action>(() => true, () => item.Save()),
                ["SendDefault"] = Tuple.Create<Func<bool>, Action>(() => item is MailItem m && !m.Sent, () => ((MailItem)item).Send())
            });
        }

        event InspectorEvents_10_ActivateEventHandler InspectorEvents_10_Event.Activate { add => activate += value; remove => activate -= value; }
        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add => close += value; remove => close -= value; }

        public Application Application { get; }
        public NameSpace Session => Application.Session;
        public object CurrentItem { get; }
        public CommandBars CommandBars { get; }
        public string Caption => (((MailboxItem)CurrentItem).Subject is string s && s.Length > 0 ? s : "Untitled") + " - " + ((MailboxItem)CurrentItem).MessageClass;

        /// <summary>The Word document over the item's body.</summary>
        public object WordEditor => WordDocument.For((MailboxItem)CurrentItem);

        IntPtr Forms.IWin32Window.Handle => form != null && !form.IsDisposed ? form.Handle : IntPtr.Zero;

        internal OutlookWindowForm ExistingForm => form != null && !form.IsDisposed ? form : null;

        /// <summary>
        /// Modal is ignored, so the window is always modeless. In Outlook, true makes the inspector
        /// modal.
        /// </summary>
        public void Display(object Modal = null)
        {
            EnsureForm().Show();
            Activate();
        }

        public void Activate()
        {
            Application.Inspectors.Touch(this);
            Application.activeWindow = this;
            if (form != null && !form.IsDisposed) form.Activate();
            activate?.Invoke();
        }

        public void Close(OlInspectorClose SaveMode)
        {
            if (closed) return;
            closed = true;
            var item = (MailboxItem)CurrentItem;
            // Only olSave saves here. olPromptForSave closes without asking and without saving,
            // like olDiscard, while Outlook asks the user whether to save.
            if (SaveMode == OlInspectorClose.olSave) item.Save();
            close?.Invoke();
            item.inspector = null;
            Application.Inspectors.list.Remove(this);
            if (form != null && !form.IsDisposed) form.Close();
        }

        internal OutlookWindowForm EnsureForm()
        {
            if (form != null && !form.IsDisposed) return form;
            form = new OutlookWindowForm(this, Caption) { Width = 900 };
            text = new Forms.TextBox { Dock = Forms.DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = Forms.ScrollBars.Vertical };
            form.Content.Controls.Add(text);
            var item = (MailboxItem)CurrentItem;
            Action refresh = () =>
            {
                string header = item is MailItem m ? "From: " + m.SenderName + "\r\nTo: " + m.To + "\r\nCc: " + m.CC + "\r\nSubject: " + m.Subject
                    + (m.Attachments.Count > 0 ? "\r\nAttachments: " + string.Join("; ", m.Attachments.Select(a => a.FileName)) : string.Empty) + "\r\n\r\n" : item.Subject + "\r\n\r\n";
                text.Text = header + item.Body;
            };
            WordDocument.For(item).Changed += () => { if (!text.IsDisposed && text.IsHandleCreated) text.BeginInvoke(refresh); };
            refresh();
            form.Activated += (s, e) => Activate();
            form.FormClosed += (s, e) => Close(OlInspectorClose.olDiscard);
            OutlookWindowForm.RaiseCreated(form);
            return form;
        }

        private MailItem SentMail => CurrentItem is MailItem m && m.Sent ? m : null;
    }

    public class Explorers : ExplorersEvents_Event, IEnumerable<Explorer>
    {
        internal readonly List<Explorer> list = new List<Explorer>();
        private readonly Application application;

        internal Explorers(Application application) { this.application = application; }

        public event ExplorersEvents_NewExplorerEventHandler NewExplorer;

        public int Count => list.Count;

        /// <summary>A new explorer over the folder; Display shows its window.</summary>
        public Explorer Add(object Folder, object DisplayMode = null)
        {
            // DisplayMode is ignored, so every window gets the same tree, list and toolbar. In
            // Outlook it picks how much of the folder pane is shown.
            var explorer = new Explorer(application, Folder as MAPIFolder ?? application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
            list.Add(explorer);
            // As in Outlook, the window exists (not yet shown) when NewExplorer is raised.
            explorer.EnsureForm();
            NewExplorer?.Invoke(explorer);
            return explorer;
        }

        public IEnumerator<Explorer> GetEnumerator() => list.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal Explorer LastActive() => list.LastOrDefault();

        internal void FolderChanged(MAPIFolder folder)
        {
            foreach (Explorer explorer in list.ToList()) explorer.FolderChanged(folder);
        }

        internal void Touch(Explorer explorer)
        {
            if (list.Remove(explorer)) list.Add(explorer);
        }
    }

    public class Inspectors : InspectorsEvents_Event, IEnumerable<Inspector>
    {
        internal readonly List<Inspector> list = new List<Inspector>();
        private readonly Application application;

        internal Inspectors(Application application) { this.application = application; }

        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        public int Count => list.Count;

        public IEnumerator<Inspector> GetEnumerator() => list.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal bool Contains(Inspector inspector) => list.Contains(inspector);

        internal Inspector LastActive() => list.LastOrDefault();

        /// <summary>An item has one inspector while it is open; making it raises NewInspector.</summary>
        internal Inspector For(MailboxItem item)
        {
            if (item.inspector != null) return item.inspector;
            var inspector = new Inspector(application, item);
            list.Add(inspector);
            // As in Outlook, the window exists (not yet shown) when NewInspector is raised.
            inspector.EnsureForm();
            NewInspector?.Invoke(inspector);
            return inspector;
        }

        internal void Touch(Inspector inspector)
        {
            if (list.Remove(inspector)) list.Add(inspector);
        }
    }
}
