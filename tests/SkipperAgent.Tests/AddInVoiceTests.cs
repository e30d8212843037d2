using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Forms;
using Skipper.Agent.Core;
using Skipper.Agent.Localization;
using Xunit;

namespace SkipperAgent.Tests
{
    public class AddInVoiceTests
    {
        [Fact]
        public void Dictation_PutsTheSpokenWordsIntoTheComposer_AndOffersTheRecording()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                Dictate(addIn, "hello world");

                // Distinct keeps first-appearance order, so the states must first appear as
                // recording, then transcribing, then idle, with no other state posted; repeats of
                // those three are allowed.
                Assert.Equal(new[] { "recording", "transcribing", "idle" }, addIn.Posted("set-dictation-state").Select(p => (string)p["state"]).Distinct());
                Assert.Contains(addIn.Posted("set-composer-text"), text => ((string)text).Contains("hello world"));
                Assert.True((bool)addIn.Posted("set-voice-capture-offer").Last()["visible"]);
            }
        }

        [Fact]
        public void AttachVoiceMessage_AddsTheRecordingToTheOpenReply()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                MAPIFolder inbox = addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                addIn.Explorer.AddToSelection(inbox.Items[1]);
                // Reply on the selected first inbox item (Outlook collections start at 1) opens an
                // inline response, which the attachment assertion below reads back.
                addIn.Explorer.CommandBars.ExecuteMso("Reply");
                Dictate(addIn, "hello world");
                // The token from the latest capture offer ties the attach request to this
                // recording.
                string token = (string)addIn.Posted("set-voice-capture-offer").Last()["captureToken"];

                addIn.Send("addin://attach-voice-message-to-reply?captureToken=" + token);

                Attachment attachment = Assert.Single(((MailItem)addIn.Explorer.ActiveInlineResponse).Attachments);
                Assert.Matches(@"\.(wav|mp3)$", attachment.FileName);
                Assert.False((bool)addIn.Posted("set-voice-capture-offer").Last()["visible"]);
                Assert.Contains(addIn.Posted("show-transient-status"), status => ((string)status["title"]).StartsWith("Attached " + attachment.FileName));
            }
        }

        [Fact]
        public void Dictation_FromTheWorkflowEditor_FillsItsInstructionBox()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                CoreWebView2 editor = null;
                // The handler is set up before TryEdit is called, so it runs while the editor form
                // is open and stores its web view core in editor for the assertion afterwards.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (sender, e) =>
                {
                    // Stopping first makes the handler run only once, even though it keeps the
                    // message loop busy for a while.
                    timer.Stop();
                    Form form = System.Windows.Forms.Application.OpenForms.OfType<WorkflowEditorForm>().Single();
                    try
                    {
                        editor = FindWebView(form).CoreWebView2;
                        RunningAddIn.Pump(() => editor.Html != null, 20);
                        // This send callback delivers each command to the editor's web view as a
                        // JSON string literal, because JsonConvert.ToString adds quotes and
                        // escapes. The command is not sent to the add-in directly.
                        Dictate(addIn, "hello world", message =>
                        {
                            editor.DeliverWebMessage(JsonConvert.ToString(message));
                            RunningAddIn.Pump(() => false, 2);
                        });
                        RunningAddIn.Pump(() => editor.PostedWebMessages.Any(m => m.Contains("hello world")), 30);
                    }
                    finally
                    {
                        // Closing the form in finally lets TryEdit return even when a step above
                        // throws.
                        form.Close();
                    }
                };
                timer.Start();

                WorkflowEditorForm.TryEdit(null, LocalizationCatalog.CreateDefault(), null, out _);

                // Each posted message is parsed as JSON, and payload.PendingInstructionText must
                // equal the phrase exactly, not merely contain it.
                Assert.Contains(editor.PostedWebMessages.Select(JObject.Parse), m => (string)m.SelectToken("payload.PendingInstructionText") == "hello world");
            }
        }

        [Fact]
        public void StartDictation_WithoutAMicrophone_ShowsItsMessage()
        {
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                addIn.Send("addin://start-dictation");

                Assert.Contains(addIn.Posted("append-message"), m => m.ToString().Contains("No microphone input device is available."));
                Assert.DoesNotContain(addIn.Posted("set-dictation-state"), p => (string)p["state"] == "recording");
            }
        }

        [Fact]
        public void StartDictation_WithoutASpeechProvider_ShowsItsMessage()
        {
            using (var addIn = RunningAddIn.StartWithProvider(ConnectionProvider.Anthropic))
            {
                // A file name that is never read gets past the microphone check, so the missing
                // speech provider is what must stop dictation.
                Environment.SetEnvironmentVariable("SKIPPER_AGENT_MICROPHONE_WAV", "unused.wav");
                try
                {
                    addIn.Send("addin://start-dictation");
                }
                finally
                {
                    Environment.SetEnvironmentVariable("SKIPPER_AGENT_MICROPHONE_WAV", null);
                }

                Assert.DoesNotContain(addIn.Posted("set-dictation-state"), p => (string)p["state"] == "recording");
                Assert.Contains(addIn.Posted("append-message"), m => m.ToString().Contains("Anthropic has no speech-to-text service."));
            }
        }

        /// <summary>Speaks the phrase into the stand-in microphone (espeak-ng, made 16 kHz mono
        /// 16-bit by sox) between start-dictation and stop-dictation.</summary>
        private static void Dictate(RunningAddIn addIn, string phrase) =>
            Dictate(addIn, phrase, message =>
            {
                // After each command, the pump's condition is always false, so it runs to its
                // limit of 2. That gives start-dictation time to be handled before stop-dictation
                // is sent.
                addIn.Send(message);
                RunningAddIn.Pump(() => false, 2);
            });

        private static void Dictate(RunningAddIn addIn, string phrase, Action<string> send)
        {
            string wav = Path.Combine(addIn.MailboxFolder, "dictation.wav");
            Run("sh", "-c \"espeak-ng -v en-us+m3 -s 120 --stdout '" + phrase + "' | sox -t wav - -r 16000 -c 1 -b 16 '" + wav + "'\"");
            Environment.SetEnvironmentVariable("SKIPPER_AGENT_MICROPHONE_WAV", wav);
            try
            {
                send("addin://start-dictation");
                send("addin://stop-dictation");
            }
            finally
            {
                // The variable is process-wide, so it is cleared even if send throws, and later
                // tests never find a microphone.
                Environment.SetEnvironmentVariable("SKIPPER_AGENT_MICROPHONE_WAV", null);
            }
        }

        /// <summary>
        /// This is a depth-first search. It returns the control itself if it is a WebView2,
        /// otherwise the first match among its children in order, or null if the tree has none.
        /// Select is lazy, so FirstOrDefault stops walking at the first hit.
        /// </summary>
        private static WebView2 FindWebView(Control control) =>
            control as WebView2 ?? control.Controls.Cast<Control>().Select(FindWebView).FirstOrDefault(found => found != null);

        private static void Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
