// Stand-in for the event arguments and enums of Microsoft.Web.WebView2.Core (the WebView2 browser
// engine), which cannot run here. Names, types and values follow the real SDK.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2KeyEventKind
    {
        KeyDown,
        KeyUp,
        SystemKeyDown,
        SystemKeyUp
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        CertificateCommonNameIsIncorrect,
        CertificateExpired,
        ClientCertificateContainsErrors,
        CertificateRevoked,
        CertificateIsInvalid,
        ServerUnreachable,
        Timeout,
        ErrorHttpInvalidServerResponse,
        ConnectionAborted,
        ConnectionReset,
        Disconnected,
        CannotConnect,
        HostNameNotResolved,
        OperationCanceled,
        RedirectFailed,
        UnexpectedError,
        ValidAuthenticationCredentialsRequired,
        ValidProxyAuthenticationRequired
    }

    public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
    {
        internal CoreWebView2AcceleratorKeyPressedEventArgs(CoreWebView2KeyEventKind keyEventKind, uint virtualKey)
        {
            this.KeyEventKind = keyEventKind;
            this.VirtualKey = virtualKey;
        }

        public CoreWebView2KeyEventKind KeyEventKind { get; }

        public uint VirtualKey { get; }

        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            this.Uri = uri;
            this.NavigationId = navigationId;
        }

        public string Uri { get; }

        public ulong NavigationId { get; }

        /// <summary>
        /// This stub never sets it, so it is always false; the SDK gives true for navigations
        /// started through its API, as NavigateToString and Navigate are.
        /// </summary>
        public bool IsUserInitiated { get; }

        public bool IsRedirected { get; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus, ulong navigationId)
        {
            this.IsSuccess = isSuccess;
            this.WebErrorStatus = webErrorStatus;
            this.NavigationId = navigationId;
            this.HttpStatusCode = isSuccess ? 200 : 0;
        }

        public bool IsSuccess { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }

        public ulong NavigationId { get; }

        public int HttpStatusCode { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            this.Source = source;
            this.WebMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }

        public string WebMessageAsJson { get; }

        /// <summary>As in the SDK: throws ArgumentException when the message is not a string.</summary>
        public string TryGetWebMessageAsString()
        {
            JToken message = JsonConvert.DeserializeObject<JToken>(
                this.WebMessageAsJson ?? "null",
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            if (message == null || message.Type != JTokenType.String)
            {
                throw new ArgumentException("The web message is not a string.");
            }

            return (string)message;
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            this.Uri = uri;
        }

        public string Uri { get; }

        /// <summary>
        /// Fixed at true in this stub; the SDK gives true only when the new window comes from a
        /// user gesture.
        /// </summary>
        public bool IsUserInitiated { get; } = true;

        public bool Handled { get; set; }

        public CoreWebView2 NewWindow { get; set; }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception initializationException)
        {
            this.InitializationException = initializationException;
        }

        public bool IsSuccess => this.InitializationException == null;

        public Exception InitializationException { get; }
    }
}
