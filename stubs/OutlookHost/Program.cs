// Stands in for Outlook starting with the add-in, which cannot run here: it loads the stand-in
// mailbox, opens the Inbox explorer, loads ThisAddIn through the stand-in loader (which shows the
// ribbon's buttons and the task panes in the window) and, for use without a mouse, delivers page
// messages as the page would: to the open workflow editor's page while one is open (a modal dialog
// with a page), else to the explorer's pane. Each message the add-in posts to those pages is
// printed on stdout, one JSON a line; the log file path and the messages sent go to stderr.
// Usage: mono OutlookHost.exe [--mailbox FOLDER] [--deliver "name|email|subject|body"]...
//          [--messages FILE] [--wait SECONDS] [--exit-after-messages]
//   --mailbox   folder with mailbox.json (default: SampleMailbox next to the program)
//   --deliver   a new Inbox message, delivered once the add-in runs
//   --messages  one page message a line (e.g. addin://send-message), each sent when the previous
//               turn has settled: no new posted message for 1.5 s and the page not busy (the pane
//               in "stop" mode, the editor's state busy), or --wait seconds (default 60) have passed
//   then lines typed on stdin are sent the same way as they come (addin://stop-run at once, as the
//   page's Stop button sends it while a turn runs); a line that is not an addin:// message is
//   text typed into the page's text box (the pane's composer, the editor's instruction)
//   --exit-after-messages  close the explorer (and so shut the add-in down) after the messages
//               (the file's, else stdin's up to its end)
// Closing the window, or Ctrl+C in a terminal, ends the program through the add-in's shutdown.
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeStandIns;
using Skipper.Agent.AddIn;
using Skipper.Agent.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    internal static class Program
    {
        private static int exitCode;

        [STAThread]
        private static int Main(string[] args)
        {
            string mailbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleMailbox");
            string messages = null;
            var deliveries = new List<string>();
            double wait = 60;
            bool exitAfterMessages = false;
            for (int index = 0; index < args.Length; index++)
            {
                string value = index + 1 < args.Length ? args[index + 1] : null;
                switch (args[index])
                {
                    case "--mailbox" when value != null: mailbox = args[++index]; break;
                    case "--messages" when value != null: messages = args[++index]; break;
                    case "--deliver" when value != null: deliveries.Add(args[++index]); break;
                    case "--wait" when value != null: wait = double.Parse(args[++index], CultureInfo.InvariantCulture); break;
                    case "--exit-after-messages": exitAfterMessages = true; break;
                    default:
                        Console.Error.WriteLine("Usage: OutlookHost.exe [--mailbox FOLDER] [--deliver \"name|email|subject|body\"]... [--messages FILE] [--wait SECONDS] [--exit-after-messages]");
                        return 2;
                }
            }

            // As Outlook does: the mailbox and its explorer window first, then the add-in.
            Outlook.Application outlook = SampleMailbox.Load(mailbox);
            Outlook.Explorer explorer = outlook.Explorers.Add(outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox));
            explorer.Display();
            Form form = SampleMailbox.GetForm(explorer);
            var addIn = new ThisAddIn();
            addIn.Connect(outlook);
            try
            {
                Console.Error.WriteLine("Log file: " + SkipperAgentRuntimePaths.LogFilePath);
                // Ctrl+C closes the window as the user would, so the add-in still shuts down (Mono raises
                // CancelKeyPress only when attached to a terminal).
                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = true;
                    form.BeginInvoke(new Action(form.Close));
                };
                form.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await RunAsync(addIn, explorer, form, deliveries, messages, wait, exitAfterMessages);
                    }
                    catch (Exception exception)
                    {
                        Console.Error.WriteLine(exception);
                        exitCode = 1;
                    }

                    if (exitAfterMessages)
                    {
                        form.Close();
                    }
                }));
                Application.Run(form);
            }
            finally
            {
                addIn.Disconnect();
            }

            return exitCode;
        }

        private static async Task RunAsync(ThisAddIn addIn, Outlook.Explorer explorer, Form form, List<string> deliveries, string messages, double wait, bool exitAfterMessages)
        {
            CoreWebView2 pane = null;
            for (DateTime deadline = DateTime.UtcNow.AddSeconds(wait); pane?.Html == null; await Task.Delay(100))
            {
                pane = (addIn.CustomTaskPanes.FirstOrDefault(p => p.Window == explorer)?.Control.Controls.OfType<WebView2>().FirstOrDefault())?.CoreWebView2;
                if (messages != null && DateTime.UtcNow > deadline)
                {
                    throw new InvalidOperationException("The explorer shows no task pane; turn it on with the ribbon's toggle button.");
                }
            }

            var printed = new Dictionary<CoreWebView2, int>();
            var printer = new System.Windows.Forms.Timer { Interval = 100 };
            printer.Tick += (s, e) =>
            {
                foreach (CoreWebView2 page in new[] { pane, DialogPage() }.Where(p => p != null))
                {
                    printed.TryGetValue(page, out int count);
                    for (; count < page.PostedWebMessages.Count; count++)
                    {
                        Console.WriteLine(page.PostedWebMessages[count]);
                    }

                    printed[page] = count;
                }
            };
            printer.Start();
            await SettledAsync(pane, wait);
            foreach (string[] parts in deliveries.Select(d => d.Split(new[] { '|' }, 4)))
            {
                SampleMailbox.Deliver(explorer.Application, parts[0], parts.ElementAtOrDefault(1) ?? string.Empty, parts.ElementAtOrDefault(2) ?? string.Empty, parts.ElementAtOrDefault(3) ?? string.Empty);
                await SettledAsync(pane, wait);
            }

            Task settling = Task.CompletedTask;
            foreach (string line in messages == null ? new string[0] : File.ReadAllLines(messages))
            {
                settling = await SendWhenSettledAsync(settling, form, pane, line, wait);
            }

            for (string line; (messages == null || !exitAfterMessages) && (line = await Task.Run(() => Console.In.ReadLine())) != null;)
            {
                settling = await SendWhenSettledAsync(settling, form, pane, line, wait);
            }

            await settling;
        }

        /// <summary>Sends the line once the previous one has settled; Stop, which the page's button
        /// sends while a turn runs, goes at once.</summary>
        private static async Task<Task> SendWhenSettledAsync(Task previous, Form form, CoreWebView2 pane, string line, double wait)
        {
            if (!line.Trim().StartsWith("addin://stop-run", StringComparison.OrdinalIgnoreCase))
            {
                await previous;
            }

            return SendAsync(form, pane, line, wait);
        }

        /// <summary>Sends a page message, or types the text into the page's text box, and waits until
        /// the page has settled. Delivery is posted to the message loop, as the browser does, so a
        /// dialog it opens does not hold the next line back.</summary>
        private static async Task SendAsync(Form form, CoreWebView2 pane, string line, double wait)
        {
            if (line.Trim().Length == 0)
            {
                return;
            }

            CoreWebView2 page = DialogPage() ?? pane;
            Console.Error.WriteLine("> " + line);
            if (!line.StartsWith("addin://", StringComparison.OrdinalIgnoreCase))
            {
                page.InputText = line;
                // The pane's page reports its composer's text on each input.
                line = page == pane ? "addin://composer-text-changed?text=" + Uri.EscapeDataString(line) : null;
            }

            if (line != null)
            {
                form.BeginInvoke(new Action(() => page.DeliverWebMessage(JsonConvert.ToString(line))));
            }

            await SettledAsync(page, wait);
        }

        /// <summary>The page of the open modal dialog that has one (the workflow editor), if any.</summary>
        private static CoreWebView2 DialogPage() =>
            Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).Select(PageOf).LastOrDefault(p => p?.Html != null);

        private static CoreWebView2 PageOf(Control control) =>
            control is WebView2 view ? view.CoreWebView2 : control.Controls.Cast<Control>().Select(PageOf).FirstOrDefault(p => p != null);

        /// <summary>Waits until the add-in has posted nothing new for 1.5 s and the page is not
        /// busy (the pane in "stop" mode, a turn running; the editor's state busy), or until the
        /// given seconds have passed.</summary>
        private static async Task SettledAsync(CoreWebView2 page, double wait)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(wait), changed = DateTime.UtcNow;
            for (int seen = page.PostedWebMessages.Count; DateTime.UtcNow < deadline; await Task.Delay(100))
            {
                if (page.PostedWebMessages.Count != seen)
                {
                    seen = page.PostedWebMessages.Count;
                    changed = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - changed > TimeSpan.FromSeconds(1.5) && !IsRunning(page))
                {
                    return;
                }
            }
        }

        private static bool IsRunning(CoreWebView2 page) =>
            (string)page.PostedWebMessages.Select(m => JToken.Parse(m) as JObject)
                .LastOrDefault(m => (string)m?["type"] == "set-action-mode")?["payload"] == "stop"
            || (bool?)page.PostedWebMessages.Select(m => JToken.Parse(m) as JObject)
                .LastOrDefault(m => (string)m?["type"] == "set-state")?["payload"]?["IsBusy"] == true;
    }
}
