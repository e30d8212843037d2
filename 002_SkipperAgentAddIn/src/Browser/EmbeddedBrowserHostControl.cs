using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Browser
{
    /// <summary>
    /// Hosts one HTML page in WebView2. C# talks to the page with JSON messages
    /// <c>{ type, payload }</c>; the page talks back by posting <c>addin://verb?key=value</c>
    /// strings, which arrive as <see cref="AddinCommand"/>s. The page reports its composer text
    /// with the reserved verb <c>composer-text-changed</c> (parameter <c>text</c>).
    /// </summary>
    internal abstract class EmbeddedBrowserHostControl : UserControl
    {
        private const string ComposerTextChangedVerb = "composer-text-changed";

        private readonly WebView2 webView;
        private CoreWebView2Controller controller;
        private bool contentLoadStarted;
        private volatile bool isPageReady;
        private volatile string currentComposerText;

        protected EmbeddedBrowserHostControl(IntPtr hostWindowHandle)
        {
            HostWindowHandle = hostWindowHandle;
            webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(webView);
        }

        public IntPtr HostWindowHandle { get; }

        /// <summary>
        /// The composer text as last reported by the page. Setting it changes only the host's copy.
        /// </summary>
        public string CurrentComposerText
        {
            get { return currentComposerText ?? string.Empty; }
            set { currentComposerText = value; }
        }

        /// <summary>
        /// Starts loading the page once; later calls do nothing.
        /// </summary>
        public void EnsureContentLoaded()
        {
            if (contentLoadStarted)
            {
                return;
            }

            contentLoadStarted = true;
            _ = LoadContentAsync();
        }

        /// <summary>
        /// Asks the page to add the current composer text to its recall history.
        /// </summary>
        public Task CommitComposerHistoryAsync()
        {
            return SendHostMessageAsync(new
            {
                type = "commit-composer-history",
                payload = CurrentComposerText
            });
        }

        /// <summary>
        /// Calls a page function by name (looked up on window.skipperHost, then on window) with one
        /// string argument. A missing function is skipped.
        /// </summary>
        public Task InvokeCallbackScriptAsync(string callbackName, string argument)
        {
            string script = "(function(n,a){var h=window.skipperHost;var f=(h&&h[n])||window[n];if(typeof f==='function'){f.call(h||window,a);}})("
                + JsonSerialization.Serialize(callbackName ?? string.Empty) + ","
                + JsonSerialization.Serialize(argument ?? string.Empty) + ");";
            return ExecuteBrowserScriptWithResultAsync(script);
        }

        protected abstract string GetInitialHtml();

        protected abstract void OnCommandRequested(AddinCommand command);

        /// <summary>
        /// Runs after every completed page load, so the page shows the host's current state again.
        /// </summary>
        protected virtual Task ReplayViewStateAsync()
        {
            return Task.CompletedTask;
        }

        protected virtual bool TryHandleHostShortcut(CoreWebView2AcceleratorKeyPressedEventArgs e, out AddinCommand command)
        {
            command = null;
            return false;
        }

        /// <summary>
        /// Messages sent before the page has loaded are dropped; the replay after loading sends
        /// the state they carried.
        /// </summary>
        protected Task SendHostMessageAsync(object message)
        {
            string json = JsonSerialization.Serialize(message);
            return RunOnUiThreadAsync(() =>
            {
                CoreWebView2 core = webView.CoreWebView2;
                if (!isPageReady || core == null)
                {
                    return Task.FromResult(false);
                }

                core.PostWebMessageAsJson(json);
                return Task.FromResult(true);
            });
        }

        /// <summary>
        /// Returns the script's JSON result, or "null" while the browser is not ready.
        /// </summary>
        protected Task<string> ExecuteBrowserScriptWithResultAsync(string script)
        {
            return RunOnUiThreadAsync(() =>
            {
                CoreWebView2 core = webView.CoreWebView2;
                return core == null ? Task.FromResult("null") : core.ExecuteScriptAsync(script);
            });
        }

        protected Task<T> RunOnUiThreadAsync<T>(Func<Task<T>> work)
        {
            if (IsDisposed)
            {
                return Task.FromResult(default(T));
            }

            if (!InvokeRequired)
            {
                return work();
            }

            var completion = new TaskCompletionSource<T>();
            BeginInvoke((Action)(async () =>
            {
                try
                {
                    completion.TrySetResult(await work().ConfigureAwait(true));
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            }));
            return completion.Task;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                webView.NavigationCompleted -= OnNavigationCompleted;
                CoreWebView2 core = webView.CoreWebView2;
                if (core != null)
                {
                    core.WebMessageReceived -= OnWebMessageReceived;
                }

                if (controller != null)
                {
                    controller.AcceleratorKeyPressed -= OnAcceleratorKeyPressed;
                }

                webView.Dispose();
            }

            base.Dispose(disposing);
        }

        private async Task LoadContentAsync()
        {
            try
            {
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Skipper.Agent",
                    "WebView2");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder).ConfigureAwait(true);
                await webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
                webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                // The WinForms control keeps its controller private; key presses are only raised
                // there, so it is read from the control's field.
                controller = typeof(WebView2)
                    .GetField("_coreWebView2Controller", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(webView) as CoreWebView2Controller;
                if (controller != null)
                {
                    controller.AcceleratorKeyPressed += OnAcceleratorKeyPressed;
                }
                else
                {
                    API.Logger?.Warn("The WebView2 controller was not found; host shortcuts are disabled.");
                }

                webView.NavigationCompleted += OnNavigationCompleted;
                webView.NavigateToString(GetInitialHtml());
            }
            catch (Exception exception)
            {
                // A later EnsureContentLoaded call tries again.
                contentLoadStarted = false;
                API.Logger?.Error(exception, "Failed to load the embedded browser content.");
            }
        }

        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            isPageReady = e.IsSuccess;
            if (!e.IsSuccess)
            {
                API.Logger?.Warn("Embedded browser navigation failed: " + e.WebErrorStatus.ToString() + ".");
                return;
            }

            try
            {
                await ReplayViewStateAsync().ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                API.Logger?.Error(exception, "Failed to replay the embedded browser view state.");
            }
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message;
            try
            {
                message = e.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                // Non-string messages are not part of the page protocol.
                message = null;
            }

            if (!AddinCommand.TryParse(message, out AddinCommand command))
            {
                API.Logger?.Warn("Ignoring embedded browser message that is not an addin:// command.");
                return;
            }

            if (string.Equals(command.Verb, ComposerTextChangedVerb, StringComparison.OrdinalIgnoreCase))
            {
                command.Parameters.TryGetValue("text", out string text);
                CurrentComposerText = text;
                return;
            }

            DispatchCommand(command);
        }

        private void OnAcceleratorKeyPressed(object sender, CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            if (TryHandleHostShortcut(e, out AddinCommand command) && command != null)
            {
                e.Handled = true;
                DispatchCommand(command);
            }
        }

        private void DispatchCommand(AddinCommand command)
        {
            try
            {
                OnCommandRequested(command);
            }
            catch (Exception exception)
            {
                API.Logger?.Error(exception, "Embedded browser command '{0}' failed.", command.Verb);
            }
        }
    }
}
