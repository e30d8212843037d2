/*
 * Drives a subclass of EmbeddedBrowserHostControl through loading its page and taking page
 * messages, with a WebView2 core that records the HTML it is given and the web messages posted to
 * it. EnsureContentLoaded shows the HTML from GetInitialHtml, then ReplayViewStateAsync posts one
 * state message. Page messages delivered afterwards update CurrentComposerText and reach
 * OnCommandRequested. The test removes the thread's synchronization context so the load can finish
 * on the thread pool, and restores it in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Skipper.Agent.AddIn.Browser;
using Skipper.Agent.Core;
using Xunit;

namespace SkipperAgent.Tests
{
    public class AddInPaneHostTests
    {
        [Fact]
        public void PageMessages_SyncComposerText_AndRaiseCommands_AfterTheLoadedPageGetsItsState()
        {
            // Without a message loop here, page loads complete on the thread pool.
            SynchronizationContext testContext = SynchronizationContext.Current;
            // With AutoInstall off, creating the control does not install a WinForms context on
            // this thread again; the finally block resets both settings so later tests get the
            // runner's context back.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                using (var host = new TestHost())
                {
                    host.EnsureContentLoaded();
                    var core = ((WebView2)host.Controls[0]).CoreWebView2;
                    // The replayed state is posted after the load has finished, so this polls up
                    // to 100 times at 20 ms, about two seconds, before the assertions run.
                    for (int attempt = 0; attempt < 100 && core.PostedWebMessages.Count == 0; attempt++)
                    {
                        Thread.Sleep(20);
                    }

                    Assert.Equal("<p>page</p>", core.Html);
                    Assert.Equal("{\"type\":\"set-state\",\"payload\":\"replayed\"}", Assert.Single(core.PostedWebMessages));

                    core.DeliverWebMessage("\"addin://composer-text-changed?text=Hi%20there\"");
                    // Two of these messages name send-message, but Commands must hold exactly one,
                    // so only one of the two forms may be taken as a command.
                    core.DeliverWebMessage("{\"verb\":\"send-message\"}");
                    core.DeliverWebMessage("\"addin://send-message\"");

                    Assert.Equal("Hi there", host.CurrentComposerText);
                    Assert.Equal("send-message", Assert.Single(host.Commands).Verb);
                }
            }
            finally
            {
                WindowsFormsSynchronizationContext.AutoInstall = true;
                SynchronizationContext.SetSynchronizationContext(testContext);
            }
        }

        private sealed class TestHost : EmbeddedBrowserHostControl
        {
            public TestHost()
                : base(new IntPtr(7))
            {
            }

            public List<AddinCommand> Commands { get; } = new List<AddinCommand>();

            protected override string GetInitialHtml() => "<p>page</p>";

            protected override void OnCommandRequested(AddinCommand command) => Commands.Add(command);

            /// <summary>
            /// The base calls this after the page loads; the message is serialized with type
            /// set-state and this payload, and it becomes the single posted message that the test
            /// waits for.
            /// </summary>
            protected override Task ReplayViewStateAsync() => SendHostMessageAsync(new HostStateMessage<string>("replayed"));
        }
    }
}
