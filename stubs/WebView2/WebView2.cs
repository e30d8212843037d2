// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the WebView2 browser control), which cannot
// run here: a plain WinForms control over the in-memory CoreWebView2 of this stand-in.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        // Same name and type as the private field of the real control.
        private CoreWebView2Controller _coreWebView2Controller;

        public WebView2()
        {
        }

        /// <summary>Null until EnsureCoreWebView2Async has run, as in the SDK.</summary>
        public CoreWebView2 CoreWebView2 => this._coreWebView2Controller?.CoreWebView2;

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public double ZoomFactor { get; set; } = 1.0;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (this._coreWebView2Controller != null)
            {
                return;
            }

            environment = environment ?? await CoreWebView2Environment.CreateAsync().ConfigureAwait(true);
            var core = new CoreWebView2(environment);
            core.NavigationStarting += (sender, e) => this.NavigationStarting?.Invoke(this, e);
            core.NavigationCompleted += (sender, e) => this.NavigationCompleted?.Invoke(this, e);
            core.WebMessageReceived += (sender, e) => this.WebMessageReceived?.Invoke(this, e);
            this._coreWebView2Controller = new CoreWebView2Controller(core);
            this.CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
        }

        public void NavigateToString(string htmlContent)
        {
            this.RequireCoreWebView2().NavigateToString(htmlContent);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            return this.RequireCoreWebView2().ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Stand-in: a key press inside the page, raised as the controller's AcceleratorKeyPressed;
        /// returns whether a handler set Handled.
        /// </summary>
        public bool PressAcceleratorKey(CoreWebView2KeyEventKind keyEventKind, Keys virtualKey)
        {
            if (this._coreWebView2Controller == null)
            {
                return false;
            }

            return this._coreWebView2Controller.RaiseAcceleratorKeyPressed(keyEventKind, (uint)virtualKey);
        }

        private CoreWebView2 RequireCoreWebView2()
        {
            // The SDK throws the same way when the control has not been initialised.
            return this.CoreWebView2 ?? throw new InvalidOperationException("The instance of CoreWebView2 is uninitialized and unable to complete this operation. See EnsureCoreWebView2Async.");
        }
    }
}
