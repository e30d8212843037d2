// Stand-in for the Office add-in loader (Microsoft.Office.Tools, Microsoft.Office.Tools.Outlook):
// the add-in base class with Application, Startup/Shutdown, the ribbon object (its buttons are
// shown on each Outlook window) and custom task panes docked in the window they belong to.
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Forms = System.Windows.Forms;
using OutlookApplication = Microsoft.Office.Interop.Outlook.Application;

namespace Microsoft.Office.Tools
{
    /// <summary>A pane docked at the right of an Outlook window, hosting the add-in's control.</summary>
    public class CustomTaskPane : IDisposable
    {
        private readonly Forms.Panel host;
        private bool visible;

        internal CustomTaskPane(Forms.UserControl control, string title, object window)
        {
            Control = control;
            Title = title;
            Window = window;
            OutlookWindowForm form = window is Explorer explorer ? explorer.EnsureForm()
                : window is Inspector inspector ? inspector.EnsureForm()
                : throw new ArgumentException("The window must be an Outlook explorer or inspector.", nameof(window));
            // Every pane here docks at the right edge and starts 360 pixels wide. It has no
            // DockPosition to move it, whereas a real Office task pane can be docked to any side
            // of its window.
            host = new Forms.Panel { Dock = Forms.DockStyle.Right, Width = 360, Visible = false };
            control.Dock = Forms.DockStyle.Fill;
            host.Controls.Add(control);
            host.Controls.Add(new Forms.Label { Text = title, Dock = Forms.DockStyle.Top, Height = 22 });
            var splitter = new Forms.Splitter { Dock = Forms.DockStyle.Right };
            host.VisibleChanged += (s, e) => splitter.Visible = host.Visible;
            form.Controls.Add(splitter);
            form.Controls.Add(host);
            form.Content.BringToFront();
        }

        public event EventHandler VisibleChanged;

        public Forms.UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }

        public bool Visible
        {
            get => visible;
            set
            {
                Check();
                if (visible == value) return;
                visible = value;
                host.Visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int Width
        {
            get => host.IsDisposed ? 0 : host.Width;
            set
            {
                Check();
                host.Width = value;
            }
        }

        public void Dispose()
        {
            if (!host.IsDisposed) host.Dispose();
        }

        private void Check()
        {
            if (host.IsDisposed) throw new System.Runtime.InteropServices.COMException("The taskpane has been deleted or is otherwise no longer valid.");
        }
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>, IDisposable
    {
        private readonly List<CustomTaskPane> list = new List<CustomTaskPane>();
        private readonly OutlookApplication application;

        internal CustomTaskPaneCollection(OutlookApplication application) { this.application = application; }

        public int Count => list.Count;
        public CustomTaskPane this[int index] => list[index];

        public CustomTaskPane Add(Forms.UserControl control, string title) => Add(control, title, application.ActiveWindow());

        public CustomTaskPane Add(Forms.UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(control, title, window);
            list.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            customTaskPane?.Dispose();
            return list.Remove(customTaskPane);
        }

        public void RemoveAt(int index) => Remove(list[index]);

        public void Dispose()
        {
            foreach (CustomTaskPane pane in list.ToList()) Remove(pane);
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() => list.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The loader's lifecycle: Initialize, CreateRibbonExtensibilityObject, then
    /// FinishInitialization (which raises Startup through OnStartup); OnShutdown raises Shutdown.</summary>
    public abstract class AddInBase
    {
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        public CustomTaskPaneCollection CustomTaskPanes { get; private protected set; }

        protected virtual void Initialize() { }

        protected virtual void FinishInitialization() => OnStartup();

        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        protected virtual object RequestComAddInAutomationService() => null;

        private protected void Load()
        {
            Initialize();
            IRibbonExtensibility extensibility = CreateRibbonExtensibilityObject();
            if (extensibility != null) Ribbon = new Microsoft.Office.Tools.Outlook.RibbonHost(extensibility);
            FinishInitialization();
        }

        private protected void Unload() => OnShutdown();

        internal Microsoft.Office.Tools.Outlook.RibbonHost Ribbon { get; private set; }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    /// <summary>The Outlook add-in base: Connect sets Application and the task pane collection,
    /// runs the loader's lifecycle and puts the ribbon's buttons on every Outlook window.</summary>
    public abstract class OutlookAddInBase : AddInBase
    {
        public OutlookApplication Application { get; private set; }

        /// <summary>What Outlook does when it loads the add-in.</summary>
        public void Connect(OutlookApplication application)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
            CustomTaskPanes = new CustomTaskPaneCollection(application);
            Load();
            OutlookWindowForm.WindowCreated += OnWindowCreated;
            foreach (OutlookWindowForm form in application.Explorers.Select(e => e.ExistingForm).Concat(application.Inspectors.Select(i => i.ExistingForm)))
                if (form != null) Ribbon?.AddBar(form);
        }

        /// <summary>What Outlook does when it unloads the add-in or quits.</summary>
        public void Disconnect()
        {
            OutlookWindowForm.WindowCreated -= OnWindowCreated;
            Unload();
            CustomTaskPanes?.Dispose();
        }

        private void OnWindowCreated(OutlookWindowForm form)
        {
            if (form.Window is Explorer explorer && explorer.Application != Application) return;
            if (form.Window is Inspector inspector && inspector.Application != Application) return;
            Ribbon?.AddBar(form);
        }
    }

    /// <summary>Shows the buttons and toggle buttons of the add-in's customUI XML on a window's
    /// tool strip and calls the ribbon object's callbacks by name, as Office does.</summary>
    internal sealed class RibbonHost : IRibbonUI
    {
        private readonly IRibbonExtensibility extensibility;
        private readonly Dictionary<string, XDocument> customUi = new Dictionary<string, XDocument>();
        private readonly List<Tuple<Forms.ToolStripItem, XElement, RibbonControl>> shown = new List<Tuple<Forms.ToolStripItem, XElement, RibbonControl>>();
        private bool loaded;

        internal RibbonHost(IRibbonExtensibility extensibility) { this.extensibility = extensibility; }

        public void Invalidate() => Refresh(null);

        public void InvalidateControl(string ControlID) => Refresh(ControlID);

        internal void AddBar(OutlookWindowForm form)
        {
            string ribbonId = RibbonId(form.Window);
            if (!customUi.TryGetValue(ribbonId, out XDocument document))
            {
                string xml = extensibility.GetCustomUI(ribbonId);
                customUi[ribbonId] = document = string.IsNullOrWhiteSpace(xml) ? null : XDocument.Parse(xml);
            }

            if (document == null) return;
            if (!loaded && document.Root.Attribute("onLoad") is XAttribute onLoad)
            {
                loaded = true;
                Call(onLoad.Value, this);
            }

            var strip = new Forms.ToolStrip { Dock = Forms.DockStyle.Top };
            // Only button and toggleButton elements become tool strip items here. Office also
            // draws the groups, menus, check boxes, galleries and other customUI controls, which
            // this stub leaves out.
            foreach (XElement element in document.Descendants().Where(e => e.Name.LocalName == "button" || e.Name.LocalName == "toggleButton"))
            {
                var control = new RibbonControl((string)element.Attribute("id") ?? (string)element.Attribute("idQ"), form.Window, (string)element.Attribute("tag"));
                bool toggle = element.Name.LocalName == "toggleButton";
                var button = new Forms.ToolStripButton { CheckOnClick = toggle };
                button.Click += (s, e) =>
                {
                    string action = (string)element.Attribute("onAction");
                    if (action == null) return;
                    if (toggle) Call(action, control, button.Checked);
                    else Call(action, control);
                };
                strip.Items.Add(button);
                shown.Add(Tuple.Create((Forms.ToolStripItem)button, element, control));
            }

            form.Controls.Add(strip);
            form.Content.BringToFront();
            Refresh(null);
            form.FormClosed += (s, e) => shown.RemoveAll(t => t.Item1.Owner == strip);
        }

        private void Refresh(string controlId)
        {
            foreach (Tuple<Forms.ToolStripItem, XElement, RibbonControl> entry in shown.ToList())
            {
                if (controlId != null && entry.Item3.Id != controlId) continue;
                XElement element = entry.Item2;
                // A dialog launcher's button has no label of its own: it shows its group's.
                XElement group = element.Ancestors().FirstOrDefault(e => e.Name.LocalName == "group");
                entry.Item1.Text = Value<string>(element, "label", entry.Item3)
                    ?? (group == null ? null : Value<string>(group, "label", new RibbonControl((string)group.Attribute("id"), entry.Item3.Context, null)))
                    ?? entry.Item3.Id;
                entry.Item1.ToolTipText = Value<string>(element, "supertip", entry.Item3) ?? Value<string>(element, "screentip", entry.Item3);
                entry.Item1.Enabled = Value<bool?>(element, "enabled", entry.Item3) ?? true;
                entry.Item1.Visible = Value<bool?>(element, "visible", entry.Item3) ?? true;
                if (Value<object>(element, "image", entry.Item3) is System.Drawing.Image image) entry.Item1.Image = image;
                if (entry.Item1 is Forms.ToolStripButton button && button.CheckOnClick)
                    button.Checked = element.Attribute("getPressed") is XAttribute pressed && Call(pressed.Value, entry.Item3) is bool b && b;
            }
        }

        /// <summary>An attribute's fixed value, or the result of its get... callback.</summary>
        private T Value<T>(XElement element, string name, RibbonControl control)
        {
            if (element.Attribute("get" + char.ToUpperInvariant(name[0]) + name.Substring(1)) is XAttribute getter)
                return Call(getter.Value, control) is T value ? value : default;
            XAttribute attribute = element.Attribute(name);
            // A fixed image attribute gives nothing in this stub, where Office would hand its
            // value to the customUI loadImage callback. Fixed enabled and visible values go
            // through bool.Parse, so the "1" and "0" that customUI accepts as booleans throw here.
            if (attribute == null || typeof(T) == typeof(object)) return default;
            return (T)(typeof(T) == typeof(string) ? (object)attribute.Value : bool.Parse(attribute.Value));
        }

        private object Call(string method, params object[] arguments)
        {
            MethodInfo target = extensibility.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == arguments.Length);
            return target?.Invoke(extensibility, arguments);
        }

        private static string RibbonId(object window)
        {
            if (window is Explorer) return "Microsoft.Outlook.Explorer";
            // Any inspector item other than mail, an appointment or a contact gets the task ribbon
            // ID in this stub. Office gives other items ribbon IDs of their own, such as
            // Microsoft.Outlook.MeetingRequest.Read.
            switch (((Inspector)window).CurrentItem)
            {
                case MailItem mail: return mail.Sent ? "Microsoft.Outlook.Mail.Read" : "Microsoft.Outlook.Mail.Compose";
                case AppointmentItem _: return "Microsoft.Outlook.Appointment";
                case ContactItem _: return "Microsoft.Outlook.Contact";
                default: return "Microsoft.Outlook.Task";
            }
        }

        private sealed class RibbonControl : IRibbonControl
        {
            internal RibbonControl(string id, object context, string tag)
            {
                Id = id;
                Context = context;
                Tag = tag;
            }

            public string Id { get; }
            public object Context { get; }
            public string Tag { get; }
        }
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>Marks the add-in's startup class in the loader's generated code.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { Index = index; }

        public int Index { get; }
    }
}
