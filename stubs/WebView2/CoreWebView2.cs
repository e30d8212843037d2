// Stand-in for Microsoft.Web.WebView2.Core (the WebView2 browser engine), which cannot run here.
// The "page" is the HTML last given to NavigateToString. Messages posted to it and scripts run in
// it are recorded; script results come from answer functions a caller registers, else the page's
// own skipperHost functions answer: getPendingInstruction() the text typed into the page's text
// box, getMessageCopyPayload(id) the bubble of that id in the thread the posted messages built.
// A posted set-composer-text or clear-composer fills or clears that box and, as the pane's page
// does, reports it back with composer-text-changed. A caller can deliver a message as the page's
// script would. PrintToPdfAsync hands the HTML to Debian's headless chromium.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            this.BrowserExecutableFolder = browserExecutableFolder;
            this.UserDataFolder = userDataFolder;
            this.Options = options;
        }

        public string BrowserExecutableFolder { get; }

        public string UserDataFolder { get; }

        internal CoreWebView2EnvironmentOptions Options { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }

            return Task.FromResult(new CoreWebView2Environment(browserExecutableFolder, userDataFolder, options));
        }

        public CoreWebView2PrintSettings CreatePrintSettings()
        {
            return new CoreWebView2PrintSettings();
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            this.AdditionalBrowserArguments = additionalBrowserArguments;
            this.Language = language;
            this.TargetCompatibleBrowserVersion = targetCompatibleBrowserVersion;
            this.AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
        }

        public string AdditionalBrowserArguments { get; set; }

        public string Language { get; set; }

        public string TargetCompatibleBrowserVersion { get; set; }

        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2PrintSettings
    {
        internal CoreWebView2PrintSettings()
        {
        }

        public bool ShouldPrintBackgrounds { get; set; }

        public bool ShouldPrintHeaderAndFooter { get; set; }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings()
        {
        }

        public bool AreDevToolsEnabled { get; set; } = true;

        public bool AreDefaultContextMenusEnabled { get; set; } = true;

        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;

        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;

        public bool AreHostObjectsAllowed { get; set; } = true;

        public bool IsStatusBarEnabled { get; set; } = true;

        public bool IsZoomControlEnabled { get; set; } = true;

        public bool IsScriptEnabled { get; set; } = true;

        public bool IsWebMessageEnabled { get; set; } = true;

        public bool IsBuiltInErrorPageEnabled { get; set; } = true;

        public bool IsPasswordAutosaveEnabled { get; set; }

        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    /// <summary>
    /// The real controller is held privately by the WinForms control (field _coreWebView2Controller).
    /// </summary>
    public class CoreWebView2Controller
    {
        internal CoreWebView2Controller(CoreWebView2 coreWebView2)
        {
            this.CoreWebView2 = coreWebView2;
        }

        public CoreWebView2 CoreWebView2 { get; }

        public bool IsVisible { get; set; } = true;

        public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> AcceleratorKeyPressed;

        internal bool RaiseAcceleratorKeyPressed(CoreWebView2KeyEventKind kind, uint virtualKey)
        {
            var args = new CoreWebView2AcceleratorKeyPressedEventArgs(kind, virtualKey);
            this.AcceleratorKeyPressed?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class CoreWebView2
    {
        private readonly CoreWebView2Environment environment;
        private ulong lastNavigationId;

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            this.environment = environment;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public string Source { get; private set; } = "about:blank";

        /// <summary>Stand-in: the HTML of the current page (null after Navigate to a URI).</summary>
        public string Html { get; private set; }

        /// <summary>Stand-in: each message posted to the page, as the JSON of the page's event.data.</summary>
        public List<string> PostedWebMessages { get; } = new List<string>();

        /// <summary>Stand-in: each script run in the page, in order.</summary>
        public List<string> ExecutedScripts { get; } = new List<string>();

        /// <summary>
        /// Stand-in: functions that answer a script with its JSON-encoded result, or null to pass.
        /// The first non-null answer wins; a script nobody answers goes to the page's own functions
        /// (getPendingInstruction, getMessageCopyPayload), else gives "null".
        /// </summary>
        public List<Func<string, string>> ScriptAnswerers { get; } = new List<Func<string, string>>();

        /// <summary>Stand-in: the text in the page's text box (the workflow editor's instruction or the
        /// pane's composer), as the user typed it; a posted state or composer text that clears or
        /// replaces the box does so.</summary>
        public string InputText { get; set; } = string.Empty;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void NavigateToString(string htmlContent)
        {
            this.NavigateCore("about:blank", htmlContent ?? string.Empty);
        }

        public void Navigate(string uri)
        {
            this.NavigateCore(uri, null);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            this.PostedWebMessages.Add(webMessageAsJson);
            var message = JToken.Parse(webMessageAsJson) as JObject;
            string type = (string)message?["type"];
            JToken state = type == "set-state" ? message["payload"] : null;
            if (state is JObject && ((bool?)state["ClearPendingInstruction"] == true || (bool?)state["ReplacePendingInstructionText"] == true))
            {
                this.InputText = (bool?)state["ReplacePendingInstructionText"] == true ? (string)state["PendingInstructionText"] ?? string.Empty : string.Empty;
            }

            if (type == "set-composer-text" || type == "clear-composer")
            {
                this.InputText = type == "set-composer-text" ? (string)message["payload"] ?? string.Empty : string.Empty;
                this.DeliverWebMessage(JsonConvert.ToString("addin://composer-text-changed?text=" + Uri.EscapeDataString(this.InputText)));
            }
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            this.PostedWebMessages.Add(JsonConvert.ToString(webMessageAsString));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            this.ExecutedScripts.Add(javaScript);
            foreach (Func<string, string> answerer in this.ScriptAnswerers.ToArray())
            {
                string answer = answerer(javaScript);
                if (answer != null)
                {
                    return Task.FromResult(answer);
                }
            }

            Match copy = Regex.Match(javaScript, @"getMessageCopyPayload\((""(?:[^""\\]|\\.)*"")\)");
            if (copy.Success)
            {
                return Task.FromResult(Base64Utf8(this.CopyPayload(JsonConvert.DeserializeObject<string>(copy.Groups[1].Value))));
            }

            return Task.FromResult(javaScript.Contains("getPendingInstruction()") ? Base64Utf8(this.InputText) : "null");
        }

        /// <summary>As the page's script: the JSON string of the text's UTF-8 bytes in Base64.</summary>
        private static string Base64Utf8(string text)
        {
            return JsonConvert.ToString(Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }

        /// <summary>
        /// The page's copy payload of a thread bubble: {Text, Html} as JSON (Text the innerText, Html the
        /// innerHTML of its body), or "" when the thread that the posted messages built has no such id.
        /// </summary>
        private string CopyPayload(string id)
        {
            var thread = new List<JObject>();
            foreach (string posted in this.PostedWebMessages.ToArray())
            {
                var message = JToken.Parse(posted) as JObject;
                string type = (string)message?["type"];
                JToken replace = type == "replace-thread-messages" ? message["payload"] : type == "replay-state" ? message["ReplaceThreadMessages"] : null;
                if (replace is JArray bubbles)
                {
                    thread = bubbles.OfType<JObject>().ToList();
                }
                else if (type == "append-message" && message["payload"] is JObject bubble)
                {
                    thread.Add(bubble);
                }
            }

            JObject found = thread.LastOrDefault(bubble => (string)bubble["Id"] == id);
            if (found == null)
            {
                return string.Empty;
            }

            string html = (string)found["Html"];
            string text = string.IsNullOrEmpty(html)
                ? (string)found["Text"] ?? string.Empty
                : WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"<br\s*/?>|</(p|div|li|h[1-6]|pre|blockquote|tr)>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", string.Empty)).Trim();
            return JsonConvert.SerializeObject(new { Text = text, Html = string.IsNullOrEmpty(html) ? text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") : html });
        }

        /// <summary>
        /// Stand-in: delivers a message as the page's window.chrome.webview.postMessage(value) would;
        /// the argument is the JSON of value.
        /// </summary>
        public void DeliverWebMessage(string webMessageAsJson)
        {
            this.WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(this.Source, webMessageAsJson));
        }

        /// <summary>Stand-in: the page asks for a new window (window.open or a target=_blank link).</summary>
        public CoreWebView2NewWindowRequestedEventArgs RequestNewWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            this.NewWindowRequested?.Invoke(this, args);
            return args;
        }

        /// <summary>
        /// Prints the held HTML with headless chromium; true when the PDF file exists afterwards.
        /// </summary>
        public async Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings)
        {
            string html = this.Html ?? string.Empty;
            if (printSettings != null && printSettings.ShouldPrintBackgrounds)
            {
                html = "<style>*{-webkit-print-color-adjust:exact;print-color-adjust:exact}</style>" + html;
            }

            string workFolder = Path.Combine(Path.GetTempPath(), "webview2-print-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workFolder);
            try
            {
                string htmlPath = Path.Combine(workFolder, "page.html");
                File.WriteAllText(htmlPath, html);
                string userDataFolder = string.IsNullOrEmpty(this.environment?.UserDataFolder)
                    ? Path.Combine(workFolder, "profile")
                    : this.environment.UserDataFolder;
                string arguments = "--headless --no-sandbox --disable-gpu"
                    + (printSettings != null && printSettings.ShouldPrintHeaderAndFooter ? string.Empty : " --no-pdf-header-footer")
                    + " --user-data-dir=\"" + userDataFolder + "\""
                    + " --print-to-pdf=\"" + Path.GetFullPath(ResultFilePath) + "\""
                    + " \"" + new Uri(htmlPath).AbsoluteUri + "\"";
                await Task.Run(() => RunChromium(arguments)).ConfigureAwait(true);
                return File.Exists(ResultFilePath);
            }
            finally
            {
                try
                {
                    Directory.Delete(workFolder, true);
                }
                catch (IOException)
                {
                }
            }
        }

        private static void RunChromium(string arguments)
        {
            var startInfo = new ProcessStartInfo("chromium", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                process.OutputDataReceived += (sender, e) => { };
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Raises NavigationStarting at once and NavigationCompleted later on the caller's
        /// synchronization context (the UI thread), as the browser does.
        /// </summary>
        private void NavigateCore(string uri, string html)
        {
            ulong navigationId = ++this.lastNavigationId;
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, navigationId);
            this.NavigationStarting?.Invoke(this, starting);
            if (!starting.Cancel)
            {
                this.Source = uri;
                this.Html = html;
            }

            var completed = new CoreWebView2NavigationCompletedEventArgs(
                !starting.Cancel,
                starting.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Unknown,
                navigationId);
            SynchronizationContext context = SynchronizationContext.Current;
            if (context != null)
            {
                context.Post(state => this.NavigationCompleted?.Invoke(this, completed), null);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(state => this.NavigationCompleted?.Invoke(this, completed));
            }
        }
    }
}
