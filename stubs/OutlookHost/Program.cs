// Stands in for Outlook starting with the add-in, which cannot run here: it loads the stand-in
// mailbox, opens the Inbox explorer, loads ThisAddIn through the stand-in loader (which shows the
// ribbon's buttons and the task panes in the window) and, for use without a mouse, delivers page
// messages to the explorer's pane as the page would. Each message the add-in posts to that pane is
// printed on stdout, one JSON a line; the log file path and the messages sent go to stderr.
// Usage: mono OutlookHost.exe [--mailbox FOLDER] [--deliver "name|email|subject|body"]...
//          [--messages FILE] [--wait SECONDS] [--exit-after-messages]
//   --mailbox   folder with mailbox.json (default: SampleMailbox next to the program)
//   --deliver   a new Inbox message, delivered once the add-in runs
//   --messages  one page message a line (e.g. addin://send-message), each sent when the previous
//               turn has settled: no new posted message for 1.5 s and the pane not in "stop" mode,
//               or --wait seconds (default 60) have passed
//   --exit-after-messages  close the explorer (and so shut the add-in down) after the messages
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
                        await RunAsync(addIn, explorer, deliveries, messages, wait);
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

        private static async Task RunAsync(ThisAddIn addIn, Outlook.Explorer explorer, List<string> deliveries, string messages, double wait)
        {
            CoreWebView2 page = null;
            for (DateTime deadline = DateTime.UtcNow.AddSeconds(wait); page?.Html == null; await Task.Delay(100))
            {
                page = (addIn.CustomTaskPanes.FirstOrDefault(p => p.Window == explorer)?.Control.Controls.OfType<WebView2>().FirstOrDefault())?.CoreWebView2;
                if (messages != null && DateTime.UtcNow > deadline)
                {
                    throw new InvalidOperationException("The explorer shows no task pane; turn it on with the ribbon's toggle button.");
                }
            }

            int printed = 0;
            var printer = new System.Windows.Forms.Timer { Interval = 100 };
            printer.Tick += (s, e) =>
            {
                for (; printed < page.PostedWebMessages.Count; printed++)
                {
                    Console.WriteLine(page.PostedWebMessages[printed]);
                }
            };
            printer.Start();
            await SettledAsync(page, wait);
            foreach (string[] parts in deliveries.Select(d => d.Split(new[] { '|' }, 4)))
            {
                SampleMailbox.Deliver(explorer.Application, parts[0], parts.ElementAtOrDefault(1) ?? string.Empty, parts.ElementAtOrDefault(2) ?? string.Empty, parts.ElementAtOrDefault(3) ?? string.Empty);
                await SettledAsync(page, wait);
            }

            foreach (string line in messages == null ? new string[0] : File.ReadAllLines(messages))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                Console.Error.WriteLine("> " + line);
                page.DeliverWebMessage(JsonConvert.ToString(line));
                await SettledAsync(page, wait);
            }
        }

        /// <summary>Waits until the add-in has posted nothing new for 1.5 s and the pane is not
        /// in "stop" mode (a turn running), or until the given seconds have passed.</summary>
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
                .LastOrDefault(m => (string)m?["type"] == "set-action-mode")?["payload"] == "stop";
    }
}
