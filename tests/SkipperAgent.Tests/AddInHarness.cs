using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace SkipperAgent.Tests
{
    /// <summary>
    /// The provider stand-in server (stubs/ProviderServer) on a free loopback port, with the
    /// transports pointed at it through SKIPPER_AGENT_PROVIDER_ENDPOINT.
    /// </summary>
    internal sealed class ProviderServerProcess : IDisposable
    {
        private readonly Process process;

        public ProviderServerProcess(params string[] refusedKeys)
        {
            int port = FreePort();
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "ProviderServer", "bin", "Debug", "ProviderServer.exe"));
            string arguments = "\"" + exe + "\" --port " + port + string.Concat(refusedKeys.Select(key => " --refuse-key " + key));
            process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine();
            Endpoint = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("SKIPPER_AGENT_PROVIDER_ENDPOINT", Endpoint);
        }

        public string Endpoint { get; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SKIPPER_AGENT_PROVIDER_ENDPOINT", null);
            process.StandardInput.Close();
            if (!process.WaitForExit(5000))
            {
                process.Kill();
            }

            process.Dispose();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Starts ThisAddIn on the stand-in mailbox the way the host program does, in a profile of its
    /// own, and drives the explorer's pane through the page messages the pane page sends.
    /// </summary>
    internal sealed class RunningAddIn : IDisposable
    {
        private readonly SynchronizationContext testContext = SynchronizationContext.Current;

        private RunningAddIn(Action<string> configure)
        {
            ProfileName = "AddInTest-" + Guid.NewGuid().ToString("N");
            MailboxFolder = Path.Combine(Path.GetTempPath(), ProfileName);
            Directory.CreateDirectory(MailboxFolder);
            string sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "SampleMailbox", "mailbox.json"));
            JObject mailbox = JObject.Parse(sample);
            mailbox["profile"] = ProfileName;
            File.WriteAllText(Path.Combine(MailboxFolder, "mailbox.json"), mailbox.ToString());
            DatabasePath = SkipperAgentRuntimePaths.GetDatabasePath(ProfileName);
            DatabaseBootstrapper.EnsureDatabase(DatabasePath);
            configure?.Invoke(DatabasePath);

            Application = OfficeStandIns.SampleMailbox.Load(MailboxFolder);
            Explorer = Application.Explorers.Add(Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
            Explorer.Display();
            AddIn = new ThisAddIn();
            AddIn.Connect(Application);
            Pump(() => Page?.Html != null, 20);
            Settle();
        }

        public string ProfileName { get; }
        public string MailboxFolder { get; }
        public string DatabasePath { get; }
        public Application Application { get; }
        public Explorer Explorer { get; }
        public ThisAddIn AddIn { get; private set; }

        /// <summary>The window whose pane Page, Send and Posted use: the explorer when null.</summary>
        public object Window { get; set; }

        public CoreWebView2 Page =>
            AddIn.CustomTaskPanes.FirstOrDefault(pane => pane.Window == (Window ?? Explorer))?.Control.Controls.OfType<WebView2>().FirstOrDefault()?.CoreWebView2;

        /// <summary>Starts the add-in with OpenAI configured (key "test-key") and validated.</summary>
        public static RunningAddIn StartWithProvider(ConnectionProvider provider = ConnectionProvider.OpenAI)
        {
            return new RunningAddIn(databasePath =>
            {
                ConnectionSettings settings = ConnectionSettingsStore.Load(databasePath);
                settings.CurrentProvider = provider;
                settings.OpenAiApiKey = settings.AnthropicApiKey = settings.GeminiApiKey = settings.QwenApiKey = "test-key";
                ConnectionSettingsStore.Save(databasePath, settings);
                ConnectionValidationStateStore.MarkCurrentConfigurationValidated(databasePath, settings);
            });
        }

        public static RunningAddIn Start(Action<string> configure = null) => new RunningAddIn(configure);

        /// <summary>Puts stubs/tools/.local/bin (powershell.exe, codex) on the PATH, as start.sh does.</summary>
        public static void PutToolsOnPath()
        {
            string tools = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "tools", ".local", "bin"));
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            if (!path.Split(Path.PathSeparator).Contains(tools))
            {
                Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
            }
        }

        /// <summary>Delivers page messages ("addin://verb?k=v") as the pane page posts them, then
        /// waits until the add-in has settled.</summary>
        public void Send(params string[] pageMessages)
        {
            foreach (string message in pageMessages)
            {
                Page.DeliverWebMessage(JsonConvert.ToString(message));
            }

            Settle();
        }

        /// <summary>The payloads the add-in posted to the pane with the given message type.</summary>
        public JToken[] Posted(string type) =>
            Page.PostedWebMessages.Select(JObject.Parse).Where(m => (string)m["type"] == type).Select(m => m["payload"]).ToArray();

        /// <summary>Runs the UI message loop until the pane has posted nothing new for a second
        /// and no turn is running, or until the time limit.</summary>
        public void Settle(double seconds = 60)
        {
            int seen = -1;
            DateTime quietSince = DateTime.UtcNow;
            Pump(() =>
            {
                if (Page.PostedWebMessages.Count != seen)
                {
                    seen = Page.PostedWebMessages.Count;
                    quietSince = DateTime.UtcNow;
                    return false;
                }

                return DateTime.UtcNow - quietSince > TimeSpan.FromSeconds(1) &&
                    (string)Posted("set-action-mode").LastOrDefault() != "stop";
            }, seconds);
        }

        /// <summary>Unloads the add-in, runs the action while it is unloaded, then loads a new one
        /// on the same mailbox and profile, as when Outlook starts again.</summary>
        public void Restart(Action whileUnloaded)
        {
            AddIn.Disconnect();
            whileUnloaded();
            AddIn = new ThisAddIn();
            AddIn.Connect(Application);
            Pump(() => Page?.Html != null, 20);
            Settle();
        }

        public static bool Pump(Func<bool> done, double seconds)
        {
            for (DateTime deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; Thread.Sleep(10))
            {
                System.Windows.Forms.Application.DoEvents();
                if (done())
                {
                    return true;
                }
            }

            return false;
        }

        public void Dispose()
        {
            AddIn.Disconnect();
            SynchronizationContext.SetSynchronizationContext(testContext);
            Explorer.Close();
            Directory.Delete(MailboxFolder, true);
            Directory.Delete(SkipperAgentRuntimePaths.GetProfileDirectoryPath(ProfileName), true);
        }
    }
}
