/*
 * Checks the resources the add-in loads by name and its two HTML pages. The images, window icon,
 * logo and connection-test WAV must load, and for each ribbon id the ribbon XML may only bind
 * callbacks that exist as methods on SkipperRibbon. RunPage takes a page from the assembly's
 * embedded resources and fills in its bootstrap token. It then injects a script that replaces
 * window.chrome.webview with an object that records posts and listeners, plus a driver script that
 * delivers the host messages and runs the actions. Headless chromium dumps the DOM, and the
 * driver's base64 JSON result is read back from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn;
using Skipper.Agent.AddIn.Audio;
using Skipper.Agent.AddIn.Browser;
using Skipper.Agent.AddIn.Images;
using Skipper.Agent.AddIn.TaskPane;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;
using Skipper.Agent.Localization;
using Xunit;

namespace SkipperAgent.Tests
{
    public class AddInResourceTests
    {
        /// <summary>
        /// Each id is passed to GetCustomUI: the explorer, the mail read and compose windows, and
        /// appointments.
        /// </summary>
        private static readonly string[] RibbonIds =
        {
            "Microsoft.Outlook.Explorer", "Microsoft.Outlook.Mail.Read", "Microsoft.Outlook.Mail.Compose", "Microsoft.Outlook.Appointment"
        };

        [Fact]
        public void ImagesAndSample_LoadByTheNamesTheCodeUses()
        {
            string[] pngs =
            {
                AddInImageCatalog.RibbonPaneTogglePng, AddInImageCatalog.AboutBrandPng, AddInImageCatalog.NavConnection,
                AddInImageCatalog.NavPermissions, AddInImageCatalog.NavWorkflows, AddInImageCatalog.NavLearnings,
                AddInImageCatalog.NavGeneral, AddInImageCatalog.NavLogging, AddInImageCatalog.NavAbout
            };
            foreach (string png in pngs)
            {
                using (var image = ResourceUtils.LoadPngFromResource(png))
                {
                    Assert.True(image.Width > 0, png);
                }
            }

            Assert.NotNull(AddInImageCatalog.GetWindowIcon());
            Assert.NotNull(ResourceUtils.LoadSvgFromResource(AddInImageCatalog.SkipperAgentLogo));
            byte[] wav = ConnectionTestSampleAudio.Bytes;
            // Checks the WAV header: the RIFF tag, one channel at byte offset 22, a 16000 Hz
            // sample rate at 24, and 16 bits per sample at 34.
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(1, BitConverter.ToInt16(wav, 22));
            Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
        }

        [Fact]
        public void RibbonXml_ForEveryRibbonId_BindsOnlyCallbacksTheRibbonDefines()
        {
            // The names of all public methods of SkipperRibbon, inherited ones included; an
            // attribute value that names anything else fails the test.
            var callbacks = new HashSet<string>(typeof(SkipperRibbon).GetMethods().Select(method => method.Name));
            foreach (string ribbonId in RibbonIds)
            {
                // Collects the value of every attribute anywhere in the XML whose local name
                // starts with on or get, such as onAction or getLabel.
                var bound = XDocument.Parse(new SkipperRibbon().GetCustomUI(ribbonId)).Descendants().Attributes()
                    .Where(attribute => attribute.Name.LocalName.StartsWith("on") || attribute.Name.LocalName.StartsWith("get"))
                    .Select(attribute => attribute.Value)
                    .ToList();

                Assert.Contains("OnTogglePane", bound);
                Assert.Contains("LauncherButtonClick", bound);
                Assert.All(bound, name => Assert.Contains(name, callbacks));
            }
        }

        [Fact]
        public void MainPane_ReplaysAndShowsHostMessages_AndSendsTheComposerText()
        {
            // Replaces the page's bootstrap token with English strings, the Configured state and
            // sending disabled.
            string bootstrap = JsonSerialization.Serialize(new
            {
                locale = "en",
                strings = LocalizationCatalog.CreateDefault().GetStrings("en"),
                state = "Pane.State.Configured",
                sendEnabled = false
            });
            // Delivered first, this replay moves the page to Ready with sending allowed and
            // replaces the thread with message 7, whose copy payload is read back below.
            var replay = new PaneReplayPayload
            {
                StateKey = "Pane.State.Ready",
                CanSend = true,
                ReplaceThreadMessages = new[] { new PaneConversationMessage { Id = 7, Role = "assistant", Html = "<p>Earlier answer</p>" } }
            };
            var append = new { type = "append-message", payload = new PaneConversationMessage { Role = "user", Text = "Hello from the host" } };

            JObject result = RunPage(
                "Skipper.Agent.AddIn.TaskPane.main-pane.html",
                "__SKIPPER_BOOTSTRAP__",
                bootstrap,
                new object[] { replay, append },
                "var c = document.getElementById('composer'); c.value = 'Hi there'; c.dispatchEvent(new Event('input'));"
                + "document.getElementById('btn-send').click();"
                + "r.composer = atob(skipperHost.getComposerText()); r.copy = atob(skipperHost.getMessageCopyPayload('7'));");

            Assert.Null(result["error"]);
            Assert.Contains("Earlier answer", (string)result["text"]);
            Assert.Contains("Hello from the host", (string)result["text"]);
            // Distinct lets repeated posts of the same command pass, but the composer text must
            // still come first and the send second.
            Assert.Equal(
                new[] { "addin://composer-text-changed?text=Hi%20there", "addin://send-message" },
                result["posted"].Select(token => (string)token).Distinct());
            Assert.Equal("Hi there", (string)result["composer"]);
            // The copy payload is JSON whose Text field holds the message without its HTML tags.
            Assert.Equal("Earlier answer", (string)JObject.Parse((string)result["copy"])["Text"]);
        }

        [Fact]
        public void WorkflowEditor_ShowsHostState_AndSendsThePendingInstruction()
        {
            string bootstrap = JsonSerialization.Serialize(new
            {
                locale = "en",
                themeClass = "theme-black",
                strings = LocalizationCatalog.CreateDefault().GetStrings("en")
            });
            // ReplacePendingInstructionText tells the page to take this text, so clicking send
            // posts workflow-send-message and getPendingInstruction returns it.
            var state = new HostStateMessage<WorkflowEditorViewState>(new WorkflowEditorViewState
            {
                WorkflowName = "Triage",
                StatusLabel = "Ready",
                StatusTone = "ready",
                ReplacePendingInstructionText = true,
                PendingInstructionText = "File invoices",
                ConversationMessages = new List<WorkflowEditorConversationMessage>
                {
                    new WorkflowEditorConversationMessage { Role = "assistant", Author = "Skipper", Html = "<p>What should it do?</p>" }
                }
            });

            JObject result = RunPage(
                "Skipper.Agent.AddIn.Workflows.workflow-editor.html",
                "__WORKFLOW_EDITOR_BOOTSTRAP__",
                bootstrap,
                new object[] { state },
                "document.getElementById('btn-send').click();"
                + "r.instruction = atob(skipperHost.getPendingInstruction()); r.name = atob(skipperHost.getWorkflowName());");

            Assert.Null(result["error"]);
            Assert.Contains("What should it do?", (string)result["text"]);
            Assert.Contains("Ready", (string)result["text"]);
            // There is no Distinct here, so exactly one post is allowed.
            Assert.Equal(new[] { "addin://workflow-send-message" }, result["posted"].Select(token => (string)token));
            Assert.Equal("File invoices", (string)result["instruction"]);
            Assert.Equal("Triage", (string)result["name"]);
        }

        /// <summary>
        /// Loads the page in headless chromium with window.chrome.webview shimmed, delivers the
        /// host messages as WebView2 would, runs the actions, and returns what the page posted and
        /// showed (plus anything the actions put on r).
        /// </summary>
        private static JObject RunPage(string resourceName, string token, string bootstrap, object[] hostMessages, string actions)
        {
            // Loads the page from the assembly that holds the pane types and puts the bootstrap
            // JSON in place of the token.
            string html = EmbeddedResourceTextLoader.LoadRequiredText(typeof(PaneConversationMessage).Assembly, resourceName)
                .Replace(token, bootstrap);
            // Placed at the start of head so the page's own scripts find window.chrome.webview;
            // postMessage calls go into __posted, and message listeners are kept in __listeners.
            const string shim = "<script>window.__posted=[];window.__listeners=[];window.chrome=window.chrome||{};"
                + "window.chrome.webview={postMessage:function(m){__posted.push(m);},addEventListener:function(t,f){if(t==='message'){__listeners.push(f);}}};</script>";
            // Runs at the end of body, after the page's scripts have registered their listeners.
            // Each host message is passed to every listener as {data: m}, then the actions run,
            // and an exception is kept in r.error instead of losing the result.
            string driver = "<script>(function(){var r={};try{" + JsonSerialization.Serialize(hostMessages)
                + ".forEach(function(m){__listeners.forEach(function(f){f({data:m});});});" + actions
                + "}catch(e){r.error=String(e);}r.text=document.body.innerText;r.posted=__posted;"
                + "var p=document.createElement('pre');p.id='harness-result';p.textContent=btoa(unescape(encodeURIComponent(JSON.stringify(r))));"
                + "document.body.appendChild(p);})();</script>";
            // LastIndexOf finds the final closing body tag; without one, bodyEnd is -1 and
            // Substring throws.
            int bodyEnd = html.LastIndexOf("</body>", StringComparison.Ordinal);
            html = html.Substring(0, bodyEnd).Replace("<head>", "<head>" + shim) + driver + html.Substring(bodyEnd);

            string folder = Path.Combine(Path.GetTempPath(), "skipper-page-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string page = Path.Combine(folder, "page.html");
                File.WriteAllText(page, html);
                // --dump-dom prints the DOM after the page has loaded; the profile lives in the
                // temporary folder and is deleted with it.
                var startInfo = new ProcessStartInfo(
                    "chromium",
                    "--headless --no-sandbox --disable-gpu --disable-background-networking --disable-component-update --no-first-run"
                    + " --user-data-dir=\"" + Path.Combine(folder, "profile") + "\" --dump-dom \"" + new Uri(page).AbsoluteUri + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    // Both streams are read at the same time so chromium cannot stall on a full
                    // stderr pipe while stdout is being read.
                    var errors = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEndAsync();
                    // After 60 seconds without output ending, chromium is killed and the timeout
                    // message carries its stderr.
                    if (!output.Wait(TimeSpan.FromSeconds(60)))
                    {
                        process.Kill();
                        throw new TimeoutException("chromium did not finish: " + errors.Result);
                    }

                    process.WaitForExit();
                    // Finds the driver's pre element and decodes its base64 text back into the
                    // result object.
                    Match match = Regex.Match(output.Result, "<pre id=\"harness-result\">([A-Za-z0-9+/=]+)</pre>");
                    Assert.True(match.Success, "No harness result from chromium: " + errors.Result);
                    return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value)));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
