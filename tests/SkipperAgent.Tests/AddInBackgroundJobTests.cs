/*
 * Exercises jobs the add-in starts by itself or from Settings: authoring a workflow by chat,
 * capturing delivered mail into mail memory and running received-message workflows on it, learning
 * from sent mail, and adding a column to the Inbox view. Most tests start RunningAddIn while a
 * ProviderServerProcess is alive and wait for a condition with RunningAddIn.Pump. They then read
 * the result from the database at DatabasePath, from the posted page messages or from the mailbox
 * folders. DriveDialogs and Click operate the modal Settings and workflow editor dialogs from a
 * WinForms timer while the Send that opened Settings is still running. The last tests call
 * IncomingMessageSyncBackoffGate and SentItemsImportPolicy directly with fixed times and settings.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Skipper.Agent.AddIn.Forms;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Workflows;
using Xunit;
using Application = System.Windows.Forms.Application;
using Exception = System.Exception;

namespace SkipperAgent.Tests
{
    /// <summary>
    /// The jobs ThisAddIn sets going on the stand-in mailbox and the provider stand-in: the
    /// workflow editor, incoming-mail workflows and mail memory, Sent Items learning and the
    /// Inbox view column.
    /// </summary>
    public class AddInBackgroundJobTests
    {
        [Fact]
        public void WorkflowEditor_AuthorsAWorkflowByChat_AndSettingsSavesIt()
        {
            // The first line is the request. The key: value lines after it come back as the
            // compiled workflow: the editor page shows the assistant_reply_markdown text, and the
            // saved workflow holds the scope and machine_instructions text.
            const string instruction = "Tag budget mail.\nassistant_reply_markdown: Budget mail gets the Budget category.\nreadiness: ready\n"
                + "scope: Unread mail about budgets.\ndecision_rules: Budget in the subject.\nallowed_actions: Add the Budget category.\n"
                + "if_unsure: Leave it.\nmachine_instructions: Add the Budget category to budget mail.";
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                CoreWebView2 page = null;
                bool plainCompiled = false, clearedConversation = false;
                // stage tracks the dialog flow. It is 0 before Add Workflow is clicked and 1 while
                // the editor opens. It is 2 once the editor was accepted; the next tick that sees
                // only Settings then clicks OK and returns true.
                int stage = 0;
                DriveDialogs(addIn, "addin://open-settings?page=workflows", (settings, editor) =>
                {
                    if (editor == null)
                    {
                        // Ticks at stage 1 click nothing, so Add Workflow is not clicked again
                        // while its editor is still opening.
                        if (stage != 1)
                        {
                            Click(settings, stage == 0 ? "btnAddWorkflow" : "btnOk");
                        }

                        stage = Math.Max(stage, 1);
                        return stage == 2;
                    }

                    // The editor must hold exactly one WebView2, and Pump waits for its page to
                    // have HTML before any input is set.
                    page = Descendants(editor).OfType<WebView2>().Single().CoreWebView2;
                    RunningAddIn.Pump(() => page.Html != null, 10);
                    page.InputText = "Tag Atlas mail.";
                    page.DeliverWebMessage(JsonConvert.ToString("addin://workflow-send-message"));
                    // A plain sentence without the key lines gets a word-count reply. Its status
                    // must match and IsBusy must be false before the second message is sent.
                    plainCompiled = RunningAddIn.Pump(() => (string)EditorState(page)["StatusMessage"] == "You wrote 3 words: \"Tag Atlas mail.\"" && !(bool)EditorState(page)["IsBusy"], 60);
                    page.InputText = instruction;
                    page.DeliverWebMessage(JsonConvert.ToString("addin://workflow-send-message"));
                    // Waits until the editor's accept button exists and is enabled, which happens
                    // after the second reply.
                    RunningAddIn.Pump(() => editor.AcceptButton is Button ok && ok.Enabled, 60);
                    // The conversation is cleared before OK, and the asserts after the dialog
                    // still expect the compiled fields in the saved workflow.
                    page.DeliverWebMessage(JsonConvert.ToString("addin://workflow-clear-conversation"));
                    clearedConversation = RunningAddIn.Pump(() => !(bool)EditorState(page)["CanClearConversation"], 10);
                    ((Button)editor.AcceptButton).PerformClick();
                    stage = 2;
                    return false;
                });

                Assert.True(plainCompiled);
                // The posted HTML escapes the quotes as &quot;.
                Assert.Contains(page.PostedWebMessages, message => message.Contains("<p>You wrote 3 words: &quot;Tag Atlas mail.&quot;</p>"));
                Assert.Contains(page.PostedWebMessages, message => message.Contains("<p>Budget mail gets the Budget category.</p>"));
                Assert.True(clearedConversation);
                // Filtering with !IsBuiltIn and calling Single requires that exactly one user
                // workflow was saved besides the built-in ones.
                WorkflowDefinition saved = WorkflowDefinitionStore.Load(addIn.DatabasePath).Single(workflow => !workflow.IsBuiltIn);
                Assert.Equal(WorkflowTriggerKind.ReceivedMessage, saved.TriggerKind);
                Assert.Equal(WorkflowEditorReadiness.Ready, saved.AuthoringState.CurrentCompilation.Readiness);
                Assert.Equal("Unread mail about budgets.", saved.AuthoringState.CurrentCompilation.ScopeText);
                Assert.Equal("Add the Budget category to budget mail.", saved.AuthoringState.CurrentCompilation.MachineInstructions);
            }
        }

        [Fact]
        public void DeliveredMail_IsCapturedAndRunsTheWorkflow_TheMemoryToolFindsIt_AndABurstIsHeldBack()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // Startup capture must have been reported running once, and the last reported
                // status must turn to not running within the wait.
                Assert.Contains(addIn.Posted("set-mail-memory-capture-status"), status => (bool)status["IsRunning"]);
                Assert.True(RunningAddIn.Pump(() => !(bool)addIn.Posted("set-mail-memory-capture-status").Last()["IsRunning"], 30));

                // Ten messages delivered in quick succession form a burst; the assertions expect
                // nine workflow runs and nine captured records, with the tenth held back.
                for (int index = 1; index <= 10; index++)
                {
                    OfficeStandIns.SampleMailbox.Deliver(addIn.Application, "Lena Voss", "lena.voss@example.com", "Zebra crossing " + index, "The pilot sites are Hamburg and Lyon.");
                }

                // WorkflowRuns counts Workflow transcript rows whose subject starts with Zebra.
                Assert.True(RunningAddIn.Pump(() => WorkflowRuns(addIn, "Zebra") == 9, 60));
                MailMemoryRecord[] captured = Received(addIn).Where(record => record.Subject.StartsWith("Zebra", StringComparison.Ordinal)).ToArray();
                Assert.Equal(9, captured.Length);
                Assert.DoesNotContain(captured, record => record.Subject == "Zebra crossing 10");
                // Every captured record must keep a folder path ending in Inbox and a non-empty
                // folder id.
                Assert.All(captured, record => Assert.EndsWith("\\Inbox", record.FolderPath));
                Assert.All(captured, record => Assert.False(string.IsNullOrEmpty(record.FolderId)));

                addIn.Send("addin://composer-text-changed?text=" + Uri.EscapeDataString("call search_memory_text {\"query\":\"Hamburg\",\"kind\":\"received\"}"), "addin://send-message");

                // The memory search for Hamburg, limited to received mail, must report exactly the
                // nine captured messages.
                Assert.Contains("search_memory_text returned: Found 9 memory result(s).", addIn.Posted("append-message").Last().ToString());
            }
        }

        [Fact]
        public void BuiltInWorkflows_RunTheCallLinesOfTheNewMail_CategoriseIt_DraftAReply_AndShowItsSuggestedAction()
        {
            // The body's call lines are acted on by the built-in workflows; the categories, the
            // reply draft and the suggested reply action are checked below.
            const string body = "Please review the budget.\n"
                + "call set_item_categories {\"values\":[\"Atlas\"]}\n"
                + "call set_suggested_message_actions {\"actions\":[{\"kind\":\"reply\",\"confidence\":\"high\"}]}\n"
                + "call search_memory_text {\"query\":\"budget\"}\n"
                + "then call create_inline_reply_draft {\"body_markdown\":\"Thanks, Lena. I will review the budget.\"}";
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // Waits for startup capture to finish before delivery; the result of this Pump is
                // not asserted.
                RunningAddIn.Pump(() => !(bool)addIn.Posted("set-mail-memory-capture-status").Last()["IsRunning"], 30);
                MailItem mail = OfficeStandIns.SampleMailbox.Deliver(addIn.Application, "Lena Voss", "lena.voss@example.com", "Atlas budget", body);

                Assert.True(RunningAddIn.Pump(() => mail.Categories == "Atlas", 60));
                MAPIFolder drafts = addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderDrafts);
                // The draft is found by a subject ending in the original subject and a body
                // holding the draft text.
                Assert.True(RunningAddIn.Pump(() => drafts.Items.Cast<object>().Any(item => item is MailItem draft
                    && draft.Subject.EndsWith("Atlas budget", StringComparison.Ordinal) && draft.Body.Contains("I will review the budget.")), 30));
                // Counts the suggested-action messages posted so far, so selecting the mail must
                // post at least one more.
                int shown = addIn.Posted("set-suggested-message-actions").Length;
                addIn.Explorer.AddToSelection(mail);
                Assert.True(RunningAddIn.Pump(() => addIn.Posted("set-suggested-message-actions").Length > shown, 30));
                Assert.Contains("reply", addIn.Posted("set-suggested-message-actions").Last().ToString());
            }
        }

        [Fact]
        public void Restart_RunsWorkflowsOnlyOnMailAfterTheWatermark_AndMovesADuplicateToDeletedItems()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // With an empty prefix the LIKE pattern is just %, so all Workflow rows count; two
                // runs are expected before the restart.
                Assert.True(RunningAddIn.Pump(() => WorkflowRuns(addIn, string.Empty) == 2, 30));
                int receivedBefore = Received(addIn).Length;
                MailItem original = null, duplicate = null;

                // The action passed to Restart delivers two items with the same subject and body
                // and stores an Inbox watermark; afterwards the assertions expect exactly one new
                // run.
                addIn.Restart(() =>
                {
                    original = OfficeStandIns.SampleMailbox.Deliver(addIn.Application, "Lena Voss", "lena.voss@example.com", "Quokka report", "Numbers attached.");
                    duplicate = OfficeStandIns.SampleMailbox.Deliver(addIn.Application, "Lena Voss", "lena.voss@example.com", "Quokka report", "Numbers attached.");
                    // InternetMessageID is a non-public property reached through reflection;
                    // copying its value makes the second item a duplicate of the first by message
                    // id.
                    PropertyInfo messageId = typeof(MailItem).GetProperty("InternetMessageID", BindingFlags.Instance | BindingFlags.NonPublic);
                    messageId.SetValue(duplicate, messageId.GetValue(original));
                    MAPIFolder inbox = addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                    // The watermark is saved under the Inbox's store id and entry id and holds
                    // only a received time in UTC.
                    new ReceivedMessageWorkflowCoordinator.MailMemoryWatermarkStore().Save(addIn.DatabasePath, inbox.StoreID, inbox.EntryID,
                        new ReceivedMessageWorkflowCoordinator.ReceivedMessageWatermark { ReceivedTimeUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
                });

                MAPIFolder deletedItems = addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                // Expects one workflow run for the pair and one item in Deleted Items.
                Assert.True(RunningAddIn.Pump(() => WorkflowRuns(addIn, "Quokka") == 1 && deletedItems.Items.Count == 1, 60));
                // Items is indexed from 1, and the moved copy must carry the Duplicate category.
                Assert.Equal("Duplicate", ((MailItem)deletedItems.Items[1]).Categories);
                // Only one of the pair is added to received mail memory.
                Assert.Equal(receivedBefore + 1, Received(addIn).Length);
                // Three in all: the two runs from before the restart plus the one for the kept
                // item, so earlier mail was not run again.
                Assert.Equal(3, WorkflowRuns(addIn, string.Empty));
            }
        }

        [Fact]
        public void PausedCapture_StoresNothingUntilResumed_AndACancelledScanCanBeResumed()
        {
            // The setup callback marks capture as paused in the stored profile before the add-in
            // starts.
            using (var addIn = RunningAddIn.Start(databasePath =>
            {
                ProfileSettings profile = ProfileSettingsStore.Load(databasePath);
                profile.MailMemoryCapturePaused = true;
                ProfileSettingsStore.Save(databasePath, profile);
            }))
            {
                Assert.Empty(Received(addIn));
                // Resume returns false while the stored profile still says paused.
                Assert.False(addIn.AddIn.ResumeMailMemoryCapture());

                ProfileSettings profile = ProfileSettingsStore.Load(addIn.DatabasePath);
                profile.MailMemoryCapturePaused = false;
                ProfileSettingsStore.Save(addIn.DatabasePath, profile);
                // Once the stored flag is cleared, resume returns true, and cancelling the scan it
                // started also returns true.
                Assert.True(addIn.AddIn.ResumeMailMemoryCapture());
                Assert.True(addIn.AddIn.CancelMailMemoryCapture());
                // Pump retries resume until it returns true, so the scan cancelled just before can
                // be started again.
                Assert.True(RunningAddIn.Pump(() => addIn.AddIn.ResumeMailMemoryCapture(), 30));

                // Four received records are expected once the resumed scan has stored its mail.
                Assert.True(RunningAddIn.Pump(() => Received(addIn).Length == 4, 30));
            }
        }

        [Fact]
        public void RebuildProfileInSettings_RefinesTheProfilesFromSentMail()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // Waits for any startup sent-mail import to leave the Running state; a null state
                // also passes.
                RunningAddIn.Pump(() => API.CurrentSentItemsLearningImportState?.StateKind != SentItemsLearningImportStateKind.Running, 60);
                var mail = (MailItem)addIn.Application.CreateItem(OlItemType.olMailItem);
                mail.To = "priya.shah@example.com";
                mail.Subject = "Plan for Friday";
                mail.Body = "Hi Priya,\nThe plan for Friday is ready.\nBest, Alex";
                // The sent mail supplies the sentence the rebuilt profiles must contain.
                mail.Send();

                DriveDialogs(addIn, "addin://open-settings?page=learnings", (settings, editor) =>
                {
                    Click(settings, "btnRebuildProfile");
                    // Waits on the profile held by the open form; the stored profile is read only
                    // after OK closes Settings.
                    RunningAddIn.Pump(() => ((SettingsForm)settings).ProfileSettings.ExpertiseProfile?.Contains("The plan for Friday is ready.") == true, 60);
                    Click(settings, "btnOk");
                    return true;
                });

                ProfileSettings profile = ProfileSettingsStore.Load(addIn.DatabasePath);
                Assert.Contains("The plan for Friday is ready.", profile.WritingProfile);
                Assert.Contains("The plan for Friday is ready.", profile.ExpertiseProfile);
                Assert.False(string.IsNullOrEmpty(profile.LastSentItemsAnalysisUtc));
                // The rebuild also records the sent mail in mail memory, with the sent origin and
                // a folder path ending in Sent Items.
                Assert.Contains(new MailMemoryRepository().ListRecentByOrigin("sent", 10), record => record.Subject == "Plan for Friday" && record.FolderPath.EndsWith("\\Sent Items", StringComparison.Ordinal));
            }
        }

        [Fact]
        public void Startup_ImportsSentMailAutomatically_WhileNoWritingProfileIsStored()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // No writing profile is stored at start, so the startup import runs by itself; the
                // test waits for a stored expertise profile.
                Assert.True(RunningAddIn.Pump(() => !string.IsNullOrEmpty(ProfileSettingsStore.Load(addIn.DatabasePath).ExpertiseProfile), 60));

                ProfileSettings profile = ProfileSettingsStore.Load(addIn.DatabasePath);
                Assert.Contains("The new travel policy applies from next quarter.", profile.WritingProfile);
                Assert.Contains("The new travel policy applies from next quarter.", profile.ExpertiseProfile);
            }
        }

        [Fact]
        public void RebuildMailboxKnowledgeInSettings_PlansReadsALearningAndStoresTheUpdate()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                RunningAddIn.Pump(() => API.CurrentSentItemsLearningImportState?.StateKind != SentItemsLearningImportStateKind.Running, 60);
                var learnings = new LearningRepository();
                // The DetailText of this manual learning carries action: finalize and a
                // learning_upserts entry, which the test expects to become a stored learning after
                // the rebuild.
                learnings.Upsert(new LearningRecord
                {
                    Name = "atlas-notes",
                    DisplayName = "Atlas notes",
                    SummaryText = "Notes on the Atlas rollout.",
                    DetailText = "action: finalize\nreason: The digest names the pilot sites.\nlearning_upserts: [{\"name\":\"atlas-pilot-sites\",\"display_name\":\"Atlas pilot sites\","
                        + "\"summary_text\":\"Where Atlas is piloted.\",\"prompt_context_text\":\"Hamburg and Lyon.\",\"detail_text\":\"Hamburg and Lyon (Lena Voss).\"}]",
                    Source = LearningSources.Manual
                });
                // The body lists atlas-notes in read_learning_names, so the rebuild is expected to
                // read that learning before it stores the update.
                OfficeStandIns.SampleMailbox.Deliver(addIn.Application, "Lena Voss", "lena.voss@example.com", "Atlas pilots",
                    "action: continue\nreason: Pilot sites named.\nread_learning_names: [\"atlas-notes\"]\nevidence_digest: Hamburg and Lyon are the Atlas pilot sites.");
                RunningAddIn.Pump(() => Received(addIn).Any(record => record.Subject == "Atlas pilots"), 30);

                DriveDialogs(addIn, "addin://open-settings?page=learnings", (settings, editor) =>
                {
                    Click(settings, "btnRebuildMailboxKnowledge");
                    // Waits for the import state to reach Completed before OK closes Settings.
                    RunningAddIn.Pump(() => API.CurrentSentItemsLearningImportState?.StateKind == SentItemsLearningImportStateKind.Completed, 60);
                    Click(settings, "btnOk");
                    return true;
                });

                LearningRecord learned = learnings.ReadByName("atlas-pilot-sites", false);
                Assert.Equal("Hamburg and Lyon.", learned?.PromptContextText);
                // The upserted learning is stored with the MailMemory source, not Manual like the
                // learning it came from.
                Assert.Equal(LearningSources.MailMemory, learned.Source);
            }
        }

        [Fact]
        public void Startup_AddsTheCategoriesColumnToTheInboxView()
        {
            using (var addIn = RunningAddIn.Start())
            {
                // The Inbox view definition is read as XML; the test expects it to name the
                // Keywords field, which holds the categories.
                string xml = addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).CurrentView.XML;

                Assert.Contains("urn:schemas-microsoft-com:office:office#Keywords", xml);
            }
        }

        [Fact]
        public void SyncBackoff_DefersFromTheTenthEventOfABurst_UntilAQuietPeriodPasses()
        {
            // Observe takes a folder key, the message's received time and the current time, in
            // that order.
            var gate = new IncomingMessageSyncBackoffGate();
            var start = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);
            // Nine events 50 ms apart pass; the tenth, at 500 ms, is deferred as a burst.
            for (int index = 0; index < 9; index++)
            {
                Assert.False(gate.Observe("inbox", start, start.AddMilliseconds(index * 50)).ShouldDefer);
            }

            Assert.Equal(IncomingMessageSyncBackoffReason.EventBurst, gate.Observe("inbox", start, start.AddMilliseconds(500)).Reason);
            // An event a minute later is deferred as AlreadyPaused, and the expected resume time
            // is start plus three minutes.
            IncomingMessageSyncBackoffDecision again = gate.Observe("inbox", start, start.AddMinutes(1));
            Assert.Equal(IncomingMessageSyncBackoffReason.AlreadyPaused, again.Reason);
            Assert.Equal(start.AddMinutes(3), again.ResumeAfterUtc);
            Assert.True(gate.CheckResume("inbox", start.AddMinutes(2)).IsPaused);
            // At the resume time the pause ends and reports two deferred events: the tenth of the
            // burst and the one at one minute.
            Assert.Equal(2, gate.CheckResume("inbox", start.AddMinutes(3)).DeferredCount);
            Assert.False(gate.Observe("inbox", start, start.AddMinutes(3)).ShouldDefer);
            // The pause is kept per folder key, so an event for another folder is not deferred.
            Assert.False(gate.Observe("other", start, start.AddMilliseconds(510)).ShouldDefer);
        }

        [Fact]
        public void SyncBackoff_DefersTheSecondOlderMessageInARow()
        {
            var gate = new IncomingMessageSyncBackoffGate();
            var now = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);

            // The received times go back three days and then four days; the second older message
            // in a row is deferred.
            Assert.False(gate.Observe("inbox", now, now).ShouldDefer);
            Assert.False(gate.Observe("inbox", now.AddDays(-3), now.AddSeconds(5)).ShouldDefer);
            Assert.Equal(IncomingMessageSyncBackoffReason.OlderReceivedTime, gate.Observe("inbox", now.AddDays(-4), now.AddSeconds(10)).Reason);
        }

        /// <summary>
        /// With no writing profile the import starts. With knowledge analysis on, nine pending does
        /// not start it and ten does. Paused capture or knowledge analysis off stops a batch of
        /// ten.
        /// </summary>
        [Theory]
        [InlineData(null, false, 0, false, true)]
        [InlineData("Writes briefly.", true, 9, false, false)]
        [InlineData("Writes briefly.", true, 10, false, true)]
        [InlineData("Writes briefly.", true, 10, true, false)]
        [InlineData("Writes briefly.", false, 10, false, false)]
        public void ImportPolicy_OnStartup_RunsTheInitialImportOrAFullKnowledgeBatch(string writingProfile, bool analyzeKnowledge, int pending, bool capturePaused, bool expected)
        {
            var connection = new ConnectionSettings { CurrentProvider = ConnectionProvider.OpenAI, OpenAiApiKey = "key", OpenAiModel = "gpt-test" };
            var profile = new ProfileSettings { WritingProfile = writingProfile, AnalyzeMailboxKnowledge = analyzeKnowledge, MailMemoryCapturePaused = capturePaused };

            Assert.Equal(expected, SentItemsImportPolicy.ShouldStartImportOnStartup(connection, profile, pending));
        }

        /// <summary>
        /// A connection that was only Configured and becomes Ready starts the import. One that was
        /// already Ready starts it only if knowledge analysis was off before the save and is on
        /// after it.
        /// </summary>
        [Theory]
        [InlineData(ConnectionStateKind.Configured, false, true)]
        [InlineData(ConnectionStateKind.Ready, false, false)]
        [InlineData(ConnectionStateKind.Ready, true, true)]
        public void ImportPolicy_AfterSettingsSave_NeedsANewlyReadyConnectionOrNewlyEnabledKnowledge(ConnectionStateKind before, bool knowledgeWasOff, bool expected)
        {
            var connection = new ConnectionSettings { CurrentProvider = ConnectionProvider.OpenAI, OpenAiApiKey = "key", OpenAiModel = "gpt-test" };
            var original = new ProfileSettings { WritingProfile = "Writes briefly.", AnalyzeMailboxKnowledge = !knowledgeWasOff };
            var saved = new ProfileSettings { WritingProfile = "Writes briefly.", AnalyzeMailboxKnowledge = true };

            Assert.Equal(expected, SentItemsImportPolicy.ShouldStartImportAfterSettingsSave(
                new ConnectionStateSnapshot { StateKind = before },
                new ConnectionStateSnapshot { StateKind = ConnectionStateKind.Ready },
                connection,
                original,
                saved,
                SentItemsImportPolicy.DefaultMinimumMailboxKnowledgeBatchSize));
        }

        /// <summary>
        /// Reads up to 100 recent records with the received origin through a new repository.
        /// </summary>
        private static MailMemoryRecord[] Received(RunningAddIn addIn) =>
            new MailMemoryRepository().ListRecentByOrigin("received", 100).ToArray();

        /// <summary>The workflow runs recorded in the transcript for items whose subject starts so.</summary>
        private static int WorkflowRuns(RunningAddIn addIn, string subjectStart)
        {
            // Opens the add-in's SQLite database directly and counts Workflow transcript rows;
            // COALESCE makes rows with no subject match only the empty prefix.
            using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + addIn.DatabasePath))
            using (var command = new System.Data.SQLite.SQLiteCommand("SELECT COUNT(*) FROM TranscriptEvent WHERE SurfaceKind = 'Workflow' AND COALESCE(Subject, '') LIKE @Subject;", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@Subject", subjectStart + "%");
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Reads StatusMessage, IsBusy and CanClearConversation from the payload of the last
        /// message the page posted.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken EditorState(CoreWebView2 page) =>
            Newtonsoft.Json.Linq.JObject.Parse(page.PostedWebMessages.Last())["payload"];

        /// <summary>
        /// Delivers the page message that opens Settings and, while the dialogs are open, calls
        /// step with the settings form and the workflow editor (null when not open) until it
        /// returns true. Buttons that open another dialog are clicked through Click, which posts
        /// the click so the step returns first.
        /// </summary>
        private static void DriveDialogs(RunningAddIn addIn, string openSettings, Func<Form, Form, bool> step)
        {
            Exception failure = null;
            bool done = false, busy = false;
            // A WinForms timer ticks on the UI thread, so it keeps firing while the modal Settings
            // dialog runs its own message loop inside Send.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                Form settings = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault(form => form.Visible);
                // busy stops a tick from entering step while an earlier step is still pumping
                // messages, and done stops ticks once a step has returned true.
                if (busy || done || settings == null)
                {
                    return;
                }

                busy = true;
                try
                {
                    // The editor is the first visible WorkflowEditorForm, or null when none is
                    // open.
                    done = step(settings, Application.OpenForms.OfType<WorkflowEditorForm>().FirstOrDefault(form => form.Visible));
                }
                catch (Exception exception)
                {
                    // A failing step cancels Settings so the dialog closes and Send returns; the
                    // exception is thrown again after that.
                    failure = exception;
                    done = true;
                    Click(settings, "btnCancel");
                }
                finally
                {
                    busy = false;
                }
            };
            timer.Start();
            addIn.Send(openSettings);
            // Disposing stops the timer once Send has returned.
            timer.Dispose();
            if (failure != null)
            {
                throw new Exception("Driving the dialogs failed.", failure);
            }
        }

        private static void Click(Form form, string buttonName)
        {
            var button = (Button)form.Controls.Find(buttonName, true).Single();
            // BeginInvoke posts the click, so a button that opens a modal dialog does not block
            // the tick that clicked it.
            form.BeginInvoke((Action)button.PerformClick);
        }

        /// <summary>
        /// Yields every control under parent, depth first, each one before its children.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
    }
}
