/*
 * Drives the pane's commands on a running add-in, sending each one as the page would. Afterwards
 * it checks the stores, the pane messages, the clipboard, exported files and mailbox folders. Most
 * tests start the local provider server and an add-in with a validated provider, so that
 * send-message produces an answer. ModalAnswer answers the dialogs the add-in opens with a
 * WinForms timer that ticks inside the message loop run by Send and Pump. It must therefore exist
 * before the Send that opens a dialog and be disposed after it. SilentProvider takes the server's
 * place where a turn must stay running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Forms;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Xunit;
using Button = System.Windows.Forms.Button;
using Exception = System.Exception;
using Timer = System.Windows.Forms.Timer;
using Application = System.Windows.Forms.Application;

namespace SkipperAgent.Tests
{
    /// <summary>
    /// The pane's commands, sent as the pane page sends them, on the running add-in. Modal windows
    /// are answered as a user would: a WinForms timer finds the open dialog and clicks its buttons.
    /// </summary>
    public class AddInPaneCommandJobTests
    {
        /// <summary>
        /// Composer text for 'What is 2 + 3' (%20 is a space, %2B a plus); tests pair it with
        /// send-message and expect the answer 5.
        /// </summary>
        private const string AskSum = "addin://composer-text-changed?text=What%20is%202%20%2B%203";

        [Fact]
        public void PaneSettings_ArePersisted_AndPushedToEveryPane()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // Opening a mail first gives a second pane, the inspector's, so the loop below can
                // check that changes reach both windows.
                Inspector inspector = OpenFirstInboxMail(addIn);

                // The first batch is valid, but the height 1000 does not come back as 1000: the
                // stored and pushed value checked below is 320.
                addIn.Send("addin://set-permission-mode?value=full_access", "addin://set-reasoning-profile?value=high", "addin://set-composer-height?value=1000");
                // The second batch holds values the add-in must not take (an unknown mode, an
                // empty profile, a non-numeric height), so the asserts still see the first batch's
                // mode and profile.
                addIn.Send("addin://set-permission-mode?value=everything", "addin://set-reasoning-profile?value=", "addin://set-composer-height?value=tall");

                Assert.Equal(PermissionMode.FullAccess, PermissionSettingsStore.Load(addIn.DatabasePath).DefaultMode);
                Assert.Equal(ReasoningProfile.High, ConnectionSettingsStore.Load(addIn.DatabasePath).DefaultReasoningProfile);
                Assert.Equal(320, PropertyStore.GetInt32(addIn.DatabasePath, "Ui.ComposerHeight"));
                foreach (object window in new object[] { addIn.Explorer, inspector })
                {
                    // Setting Window switches which pane Posted reads; the last value posted to
                    // each pane must match the store.
                    addIn.Window = window;
                    Assert.Equal("full_access", (string)addIn.Posted("set-permission-mode").Last());
                    Assert.Equal("high", (string)addIn.Posted("set-reasoning-profile").Last());
                    Assert.Equal(320, (int)addIn.Posted("set-composer-height").Last()["height"]);
                }
            }
        }

        [Fact]
        public void OpenSettings_OpensTheDialogOnTheRequestedPage()
        {
            // Collects one tab name per page sent below, in the order the dialogs opened.
            var shownTabs = new List<string>();
            using (var addIn = RunningAddIn.Start())
            using (new ModalAnswer(form =>
            {
                if (form is SettingsForm)
                {
                    // Descendants searches nested containers, since the TabControl need not be a
                    // direct child of the form.
                    shownTabs.Add(Descendants(form).OfType<TabControl>().First().SelectedTab.Name);
                    form.Close();
                }
            }))
            {
                foreach (string page in new[] { "connection", "permissions", "workflows", "profile", "general", "logs", "about", "unknown" })
                {
                    addIn.Send("addin://open-settings?page=" + page);
                    // Waits until a dialog has been recorded and no SettingsForm remains open, so
                    // the next page's dialog does not open while one is still up.
                    RunningAddIn.Pump(() => shownTabs.Count > 0 && Application.OpenForms.OfType<SettingsForm>().Count() == 0, 30);
                }
            }

            // 'profile' opens tabLearnings, and the unknown page falls back to tabConnection.
            Assert.Equal(new[] { "tabConnection", "tabPermissions", "tabWorkflows", "tabLearnings", "tabGeneral", "tabLogging", "tabAbout", "tabConnection" }, shownTabs);
        }

        [Fact]
        public void StopRun_CancelsTheRunningTurn()
        {
            // SilentProvider accepts connections and never replies, so a started turn stays
            // running until it is stopped.
            using (var provider = new SilentProvider())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // A stop with nothing running, and a send of whitespace only (%20%20), must both
                // do nothing: no transient status and no action-mode change.
                addIn.Send("addin://stop-run", "addin://composer-text-changed?text=%20%20", "addin://send-message");
                Assert.Empty(addIn.Posted("show-transient-status"));
                Assert.Empty(addIn.Posted("set-action-mode"));

                // DeliverWebMessage is used instead of Send because Send settles, and Settle waits
                // for the action mode to leave 'stop'. With a silent provider that never happens,
                // so it would pump its full time limit.
                addIn.Page.DeliverWebMessage(JsonConvert.ToString(AskSum));
                addIn.Page.DeliverWebMessage(JsonConvert.ToString("addin://send-message"));
                // The turn counts as running once the provider has taken a connection and the
                // pane's action button reads 'stop'.
                Assert.True(RunningAddIn.Pump(() => provider.Requests > 0 && (string)addIn.Posted("set-action-mode").LastOrDefault() == "stop", 30));
                // After stop, the pane shows 'Stopping...', the button returns to 'send' and the
                // last message says the turn was cancelled.
                addIn.Send("addin://stop-run");

                Assert.Equal("Stopping...", (string)addIn.Posted("show-transient-status").Last()["title"]);
                Assert.Equal("send", (string)addIn.Posted("set-action-mode").Last());
                Assert.Contains("Cancelled.", (string)addIn.Posted("append-message").Last()["Html"]);
            }
        }

        [Fact]
        public void StopRun_DuringAToolCall_AnswersCancelled()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // Puts the tools folder first on PATH, so the run_powershell tool finds a
                // powershell.exe.
                RunningAddIn.PutToolsOnPath();
                // Full access keeps the permission settings from holding the tool call back.
                addIn.Send("addin://set-permission-mode?value=full_access");
                // The command sleeps 20 seconds, longer than the 10-second wait below, so the turn
                // can end that fast only if stop-run cancels the tool call.
                addIn.Page.DeliverWebMessage(JsonConvert.ToString("addin://composer-text-changed?text=" + Uri.EscapeDataString("call run_powershell {\"command\":\"Start-Sleep -Seconds 20\"}")));
                addIn.Page.DeliverWebMessage(JsonConvert.ToString("addin://send-message"));
                // Waits for a message naming run_powershell, which shows the tool call is under
                // way before stop is sent.
                Assert.True(RunningAddIn.Pump(() => addIn.Posted("append-message").Any(message => message.ToString().Contains("run_powershell")), 30));
                addIn.Send("addin://stop-run");

                Assert.True(RunningAddIn.Pump(() => (string)addIn.Posted("set-action-mode").Last() == "send", 10));
                Assert.Contains("Cancelled.", (string)addIn.Posted("append-message").Last()["Html"]);
            }
        }

        [Fact]
        public void ClearConversation_AfterTheUserConfirms_StartsAFreshContext()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // One answered turn gives the conversation a context that the clear must drop.
                addIn.Send(AskSum, "addin://send-message");
                // The prompt is a modal message box; the answer clicks its Yes button.
                using (new ModalAnswer(form => Click(form, "Yes")))
                {
                    // show-prompt reports the chosen button by running the named page callback
                    // with the lowercase answer, which is checked below in the last executed
                    // script.
                    addIn.Send("addin://show-prompt?text=Clear%3F&buttons=yesno&icon=question&callback=confirmClearConversation");
                }

                Assert.Contains("(\"confirmClearConversation\",\"yes\")", addIn.Page.ExecutedScripts.Last());
                // An unknown marker kind must leave the thread alone, so no
                // replace-thread-messages is posted.
                addIn.Send("addin://append-transcript-marker?kind=bogus");
                Assert.Empty(addIn.Posted("replace-thread-messages"));

                // The page's confirmClearConversation("yes") posts the marker.
                addIn.Send("addin://append-transcript-marker?kind=clear");

                // After clear, the thread is replaced by a single boundary message, and the newest
                // visible transcript record is the clear event.
                Assert.Equal("boundary", (string)Assert.Single(addIn.Posted("replace-thread-messages").Last())["Variant"]);
                Assert.Equal(TranscriptEventKind.Clear, new TranscriptEventRepository().ListRecentVisibleConversation(TranscriptSurfaceKind.Explorer, 50).Last().EventKind);
                addIn.Send("addin://composer-text-changed?text=What%20is%201%20%2B%201", "addin://send-message");
                // The next turn's prompt snapshot holds the new question but not the earlier one,
                // so context from before the clear is no longer sent.
                Assert.Contains("1 + 1", API.CurrentLastPaneChatPromptSnapshot);
                Assert.DoesNotContain("2 + 3", API.CurrentLastPaneChatPromptSnapshot);
            }
        }

        [Fact]
        public void Restart_StartsAFreshChatOnlyWhileTheOptionIsOn()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // A restarted pane gets its thread in the replay state it is sent once the page loads.
                JArray Thread() => (JArray)JObject.Parse(addIn.Page.PostedWebMessages.Last(message => message.StartsWith("{\"type\":\"replay-state\"")))["ReplaceThreadMessages"];
                // With the fresh-chat option as the settings start, a restart leaves only a
                // boundary in the replayed thread.
                addIn.Send(AskSum, "addin://send-message");
                addIn.Restart(() => { });

                Assert.Equal("boundary", (string)Assert.Single(Thread())["Variant"]);
                addIn.Send("addin://composer-text-changed?text=What%20is%201%20%2B%201", "addin://send-message");
                // The option is turned off while the add-in is unloaded, so the next load reads it
                // from the store and replays the earlier turn.
                addIn.Restart(() =>
                {
                    ProfileSettings profile = ProfileSettingsStore.Load(addIn.DatabasePath);
                    profile.StartEachOutlookSessionWithFreshChat = false;
                    ProfileSettingsStore.Save(addIn.DatabasePath, profile);
                });

                Assert.Contains(Thread(), message => (string)message["Text"] == "What is 1 + 1");
            }
        }

        [Fact]
        public void CopyMessage_PutsTheBubbleTextAndHtmlOnTheClipboard()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                addIn.Send(AskSum, "addin://send-message");
                JToken answer = addIn.Posted("append-message").Last();
                // A known clipboard value shows whether a copy happened.
                Clipboard.SetText("before");

                // An unknown message id copies nothing, so the clipboard still reads 'before'.
                addIn.Send("addin://copy-message?messageId=999");
                Assert.Equal("before", Clipboard.GetText());

                // The Id from the answer's append-message payload selects the bubble. The plain
                // text becomes '5', and the HTML format wraps '<p>5</p>' in fragment markers.
                addIn.Send("addin://copy-message?messageId=" + answer["Id"]);
                Assert.Equal("5", Clipboard.GetText());
                Assert.Contains("<!--StartFragment--><p>5</p><!--EndFragment-->", (string)Clipboard.GetData(DataFormats.Html));
            }
        }

        [Fact]
        public void ShowLastPrompt_ShowsThePromptOfTheLastTurnReadOnly()
        {
            // Kept outside the using blocks; its ReadOnly and Text are read after the dialog and
            // the add-in are gone.
            TextBox viewer = null;
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                addIn.Send(AskSum, "addin://send-message");
                using (new ModalAnswer(form =>
                {
                    if (form is LargeTextEditorForm)
                    {
                        // The editor form must hold exactly one TextBox, or Single throws.
                        viewer = Descendants(form).OfType<TextBox>().Single();
                        form.Close();
                    }
                }))
                {
                    addIn.Send("addin://show-last-prompt");
                }
            }

            Assert.True(viewer.ReadOnly);
            Assert.Contains("What is 2 + 3", viewer.Text);
        }

        [Fact]
        public void ExportChat_WritesThePdfOrHtmlTheUserChose()
        {
            // A unique temp folder per run, deleted in the finally block whatever the asserts do.
            string folder = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var messages = new List<string>();
            try
            {
                using (new ProviderServerProcess())
                using (var addIn = RunningAddIn.StartWithProvider())
                {
                    addIn.Send(AskSum, "addin://send-message");
                    // Three exports: one cancelled, one named without an extension using the first
                    // format entry, and chat.html using the second. The expected chat.pdf shows
                    // that the missing extension comes from the chosen format.
                    Export(addIn, null, messages);
                    Export(addIn, Path.Combine(folder, "chat"), messages);
                    Export(addIn, Path.Combine(folder, "chat.html"), messages);
                }

                Assert.Equal(new[] { "chat.html", "chat.pdf" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
                // A PDF file starts with the ASCII bytes '%PDF'.
                Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(folder, "chat.pdf")), 0, 4));
                string html = File.ReadAllText(Path.Combine(folder, "chat.html"));
                Assert.Contains("What is 2 + 3", html);
                Assert.Contains("<p>5</p>", html);
                // messages holds the text of each message box the exports showed; exactly two are
                // expected, and the failure text lists them.
                Assert.True(messages.Count == 2, string.Join(" | ", messages));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PaneVisibilityAndWidth_ArePersistedPerWindowKind()
        {
            using (var addIn = RunningAddIn.Start())
            {
                CustomTaskPane explorerPane = addIn.AddIn.CustomTaskPanes.Single();
                // Width 900 is requested, yet the stored width checked below is 720.
                explorerPane.Width = 900;
                explorerPane.Visible = false;

                Assert.Equal(720, PropertyStore.GetInt32(addIn.DatabasePath, "Ui.TaskPaneWidth"));
                Assert.False(PropertyStore.GetBoolean(addIn.DatabasePath, "Ui.ExplorerPaneVisible"));
                // A second explorer opens with no visible pane because the explorer pane was
                // hidden. An inspector is a different window kind, so it still shows its pane at
                // the stored width.
                Explorer second = addIn.Application.Explorers.Add(addIn.Explorer.CurrentFolder);
                second.Display();
                Inspector inspector = OpenFirstInboxMail(addIn);
                Assert.DoesNotContain(addIn.AddIn.CustomTaskPanes, pane => pane.Window == second && pane.Visible);
                CustomTaskPane inspectorPane = addIn.AddIn.CustomTaskPanes.Single(pane => pane.Window == inspector);
                Assert.True(inspectorPane.Visible);
                Assert.Equal(720, inspectorPane.Width);
                second.Close();
            }
        }

        [Fact]
        public void SuggestedActions_ShowForTheSelectedItem_AndRunTheirBuiltInScriptOrAnAgentTurn()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // The sample inbox must hold exactly one meeting request.
                MeetingItem meeting = Inbox(addIn).Items.Cast<object>().OfType<MeetingItem>().Single();
                MailItem budget = InboxMail(addIn, "Budget review for Q3");
                // Stores a suggested reply on the budget mail, so its chips come from this stored
                // suggestion.
                SuggestedMessageActionsPropertyStore.ReplaceSuggestedActions(budget, new[] { new SuggestedMessageActionDescriptor { Kind = "reply", Confidence = "high" } });

                // Selecting an item and settling lets the add-in post the chips for the new
                // selection.
                addIn.Explorer.AddToSelection(meeting);
                addIn.Settle();
                Assert.Contains("suggested_message_action.accept_meeting", ChipIds(addIn));
                // The accept script sends the reply; sending is on Prompt, so the script asks.
                using (new ModalAnswer(form => Click(form, "Yes")))
                {
                    addIn.Send("addin://run-suggested-action?actionId=suggested_message_action.accept_meeting&label=Accept");
                }

                // Accepting the meeting sets the response status of its associated appointment.
                Assert.Equal(OlResponseStatus.olResponseAccepted, meeting.GetAssociatedAppointment(false).ResponseStatus);
                addIn.Explorer.ClearSelection();
                addIn.Explorer.AddToSelection(budget);
                addIn.Settle();
                // The budget mail shows exactly the stored reply chip and no meeting chip.
                Assert.Equal(new[] { "suggested_message_action.reply" }, ChipIds(addIn));
                // Counting the messages before the run lets Skip isolate those from this turn: the
                // first is the user bubble with the chip label, the last is the assistant's
                // answer.
                int answers = addIn.Posted("append-message").Length;
                addIn.Send("addin://run-suggested-action?actionId=suggested_message_action.reply&label=Reply");

                JToken[] turn = addIn.Posted("append-message").Skip(answers).ToArray();
                Assert.Equal("Reply", (string)turn.First()["Text"]);
                Assert.Equal("assistant", (string)turn.Last()["Role"]);
            }
        }

        [Fact]
        public void GatedOutlookAction_FollowsThePermissionSettings()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // With moves denied, the archive request must leave the mail in the inbox.
                SetMovePermission(addIn, PermissionBehavior.Deny);
                AskToArchive(addIn, "Budget review for Q3");
                Assert.Empty(InFolder(addIn, "Archive", "Budget review for Q3"));

                // Full access overrides the deny, so the same request now moves the mail.
                addIn.Send("addin://set-permission-mode?value=full_access");
                AskToArchive(addIn, "Budget review for Q3");
                Assert.Single(InFolder(addIn, "Archive", "Budget review for Q3"));

                // Back on per-action permissions with moves allowed, a different mail is used,
                // because InboxMail would no longer find the one already archived.
                addIn.Send("addin://set-permission-mode?value=default_permissions");
                SetMovePermission(addIn, PermissionBehavior.Allow);
                AskToArchive(addIn, "Office closed on Monday");
                Assert.Single(InFolder(addIn, "Archive", "Office closed on Monday"));
                // No posted message mentions host.script-approval, so the allowed move ran without
                // an approval step.
                Assert.DoesNotContain(addIn.Posted("append-message"), message => message.ToString().Contains("host.script-approval"));
            }
        }

        [Fact]
        public void ClearInAComposeInspector_ResetsItsPaneToTheSeed()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // The draft call opens a compose inspector; switching Window to it and settling
                // lets its pane receive its seeded thread.
                addIn.Send("addin://composer-text-changed?text=" + Uri.EscapeDataString("call create_email_draft {\"subject\":\"Lunch\",\"body_markdown\":\"Lunch on Friday?\"}"), "addin://send-message");
                addIn.Window = addIn.Application.Inspectors.Cast<Inspector>().Single();
                addIn.Settle();
                // The seed is the inspector pane's latest thread replacement, which mentions the
                // tool call that made the draft.
                string seed = addIn.Posted("replace-thread-messages").Last().ToString();
                Assert.Contains("create_email_draft", seed);

                addIn.Send("addin://composer-text-changed?text=What%20is%201%20%2B%201", "addin://send-message");
                Assert.Equal("<p>2</p>", (string)addIn.Posted("append-message").Last()["Html"]);
                // Clear in this pane restores the same seed and writes no clear event to the
                // inspector transcript.
                addIn.Send("addin://append-transcript-marker?kind=clear");

                Assert.Equal(seed, addIn.Posted("replace-thread-messages").Last().ToString());
                Assert.DoesNotContain(new TranscriptEventRepository().ListRecentVisibleConversation(TranscriptSurfaceKind.Inspector, 50), record => record.EventKind == TranscriptEventKind.Clear);
            }
        }

        private static void SetMovePermission(RunningAddIn addIn, PermissionBehavior behavior)
        {
            // Only the move permission changes; the other stored permissions are loaded and saved
            // back as they were.
            PermissionSettings permissions = PermissionSettingsStore.Load(addIn.DatabasePath);
            permissions.MoveOutlookItems = behavior;
            PermissionSettingsStore.Save(addIn.DatabasePath, permissions);
        }

        private static void AskToArchive(RunningAddIn addIn, string subject)
        {
            // Targets the mail by EntryID and names the Archive folder, then sends the call as a
            // chat turn.
            string call = "call move_item {\"target\":\"" + InboxMail(addIn, subject).EntryID + "\",\"value\":\"Archive\"}";
            addIn.Send("addin://composer-text-changed?text=" + Uri.EscapeDataString(call), "addin://send-message");
        }

        private static MAPIFolder Inbox(RunningAddIn addIn) => addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);

        /// <summary>
        /// Single throws unless the inbox holds exactly one mail with that subject.
        /// </summary>
        private static MailItem InboxMail(RunningAddIn addIn, string subject) =>
            Inbox(addIn).Items.Cast<object>().OfType<MailItem>().Single(mail => mail.Subject == subject);

        /// <summary>
        /// Looks only at the store's top-level folders; the folder must exist exactly once, while
        /// any number of matching mails may come back.
        /// </summary>
        private static MailItem[] InFolder(RunningAddIn addIn, string folder, string subject) =>
            addIn.Application.Session.DefaultStore.GetRootFolder().Folders.Cast<MAPIFolder>().Single(f => f.Name == folder)
                .Items.Cast<object>().OfType<MailItem>().Where(mail => mail.Subject == subject).ToArray();

        /// <summary>
        /// Ids of the chips in the latest set-suggested-message-actions payload.
        /// </summary>
        private static string[] ChipIds(RunningAddIn addIn) =>
            addIn.Posted("set-suggested-message-actions").Last().Select(action => (string)action["Id"]).ToArray();

        private static void Export(RunningAddIn addIn, string fileName, List<string> messages)
        {
            // Every modal during the export is answered here. Message boxes are recorded and
            // confirmed, a null file name cancels the save dialog, and otherwise the name is typed
            // and a format picked.
            using (new ModalAnswer(form =>
            {
                if (form.GetType().Name == "MessageBoxForm")
                {
                    messages.Add(form.Text);
                    Click(form, "OK");
                }
                else if (fileName == null)
                {
                    Click(form, "Cancel");
                }
                else
                {
                    // Exact ComboBox instances only. The editable one takes the file name and the
                    // drop-down list takes the format: index 1 for .html, 0 otherwise.
                    ComboBox[] boxes = Descendants(form).OfType<ComboBox>().Where(box => box.GetType() == typeof(ComboBox)).ToArray();
                    boxes.Single(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                    boxes.Single(box => box.DropDownStyle == ComboBoxStyle.DropDownList).SelectedIndex = fileName.EndsWith(".html") ? 1 : 0;
                    Click(form, "Save");
                }
            }))
            {
                addIn.Send("addin://export-chat");
                // Waits until no modal form is open, so the box that follows a save is answered
                // before the next export starts.
                RunningAddIn.Pump(() => Application.OpenForms.Cast<Form>().All(form => !form.Modal), 60);
            }
        }

        private static Inspector OpenFirstInboxMail(RunningAddIn addIn)
        {
            // Waits up to 20 seconds for the inspector's pane page to load, then settles before
            // returning.
            MailItem mail = Inbox(addIn).Items.Cast<object>().OfType<MailItem>().First();
            mail.Display();
            Inspector inspector = mail.GetInspector;
            RunningAddIn.Pump(() => PageOf(addIn, inspector)?.Html != null, 20);
            addIn.Settle();
            return inspector;
        }

        /// <summary>
        /// The same lookup as RunningAddIn.Page, but for any given window.
        /// </summary>
        private static CoreWebView2 PageOf(RunningAddIn addIn, object window) =>
            addIn.AddIn.CustomTaskPanes.FirstOrDefault(pane => pane.Window == window)?.Control.Controls.OfType<WebView2>().FirstOrDefault()?.CoreWebView2;

        /// <summary>
        /// Depth-first: each child comes before its own descendants.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        /// <summary>
        /// Strips '&amp;' so mnemonic texts such as '&amp;Yes' match; does nothing if no button
        /// matches.
        /// </summary>
        private static void Click(Form form, string text) =>
            Descendants(form).OfType<Button>().FirstOrDefault(button => button.Text.Replace("&", string.Empty) == text)?.PerformClick();

        /// <summary>Acts as the user on each modal window that opens while it lives.</summary>
        private sealed class ModalAnswer : IDisposable
        {
            /// <summary>
            /// A WinForms timer ticks on the UI thread from any running message loop, including a
            /// modal dialog's, so it can answer while the dialog blocks.
            /// </summary>
            private readonly Timer timer = new Timer { Interval = 100 };

            public ModalAnswer(Action<Form> answer)
            {
                timer.Tick += (sender, e) =>
                {
                    // ToArray copies the list first, since closing a form inside answer changes
                    // Application.OpenForms.
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Modal && form.Visible).ToArray())
                    {
                        answer(form);
                    }
                };
                timer.Start();
            }

            /// <summary>
            /// Stops the answers; dialogs opened afterwards are not touched.
            /// </summary>
            public void Dispose() => timer.Dispose();
        }

        /// <summary>A provider endpoint that takes requests and never answers, so a turn keeps running.</summary>
        private sealed class SilentProvider : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free loopback port.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly List<TcpClient> clients = new List<TcpClient>();

            public SilentProvider()
            {
                listener.Start();
                Environment.SetEnvironmentVariable("SKIPPER_AGENT_PROVIDER_ENDPOINT", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                // Accepts connections until Stop makes AcceptTcpClientAsync throw, and the empty
                // catch then ends the loop.
                Task.Run(async () =>
                {
                    try
                    {
                        while (true)
                        {
                            TcpClient client = await listener.AcceptTcpClientAsync();
                            lock (clients)
                            {
                                clients.Add(client);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }

            /// <summary>
            /// Counts accepted connections, not parsed requests.
            /// </summary>
            public int Requests
            {
                get
                {
                    lock (clients)
                    {
                        return clients.Count;
                    }
                }
            }

            public void Dispose()
            {
                // Clearing the variable and closing the clients drops any connection a turn is
                // still waiting on.
                Environment.SetEnvironmentVariable("SKIPPER_AGENT_PROVIDER_ENDPOINT", null);
                listener.Stop();
                lock (clients)
                {
                    clients.ForEach(client => client.Close());
                }
            }
        }
    }
}
