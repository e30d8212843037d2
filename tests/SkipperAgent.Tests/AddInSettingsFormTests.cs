/*
 * Drives the settings dialog and its nested editor forms from inside their modal loops, then
 * checks what the stores and the running add-in hold. Each test first queues work with When and
 * then calls Open, which opens the dialog and returns after it closes. When and Until run their
 * steps on a 100 ms WinForms timer. Guard records the first exception in the failure field and
 * cancels the form where it happened, and Open throws that exception again. Controls are reached
 * through the form's private fields by reflection, so the tests depend on those field names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.AddIn;
using Skipper.Agent.AddIn.Forms;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;
using Skipper.Agent.Workflows;
using Xunit;

namespace SkipperAgent.Tests
{
    /// <summary>
    /// The settings dialog as the add-in opens it (ribbon launcher or the pane's settings link),
    /// driven inside its modal loop; OK saves through the stores.
    /// </summary>
    public class AddInSettingsFormTests
    {
        /// <summary>
        /// Looks up the English text for a localization key, so assertions compare against what the
        /// dialog shows.
        /// </summary>
        private static string Text(string key) => LocalizationCatalog.CreateDefault().GetString("en", key);

        [Fact]
        public void Connection_SavesProviderKeyModelSpeechReasoningAndLimits_AndTheAddInUsesThem()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // Sending a question first gives the usage grid a row for today with a total to
                // read.
                addIn.Send("addin://composer-text-changed?text=What%20is%202%20%2B%203", "addin://send-message");
                string todayTotal = null;
                When<SettingsForm>(form =>
                {
                    todayTotal = (string)Field<DataGridView>(form, "gridConnectionUsage").Rows[0].Cells[3].Value;
                    // Index 2 is Anthropic in the dialog's provider list, which is what the saved
                    // CurrentProvider confirms.
                    Field<ComboBox>(form, "cmbProvider").SelectedIndex = 2;
                    Field<TextBox>(form, "txtApiKey").Text = "anthropic-key-2";
                    Field<ComboBox>(form, "cmbModel").Text = "claude-opus-4-6";
                    ComboBox speech = Field<ComboBox>(form, "cmbSpeechModel");
                    // The speech model is picked by its display text, and the stores keep provider
                    // and model apart: OpenAI and whisper-1.
                    speech.SelectedItem = speech.Items.Cast<object>().Single(item => item.ToString() == "OpenAI - whisper-1");
                    // Index 3 is saved as ReasoningProfile.High, and the pane is sent
                    // set-reasoning-profile with high.
                    Field<ComboBox>(form, "cmbReasoningProfile").SelectedIndex = 3;
                    Field<TextBox>(form, "txtContextWindowTokens").Text = "150000";
                    Field<Button>(form, "btnOk").PerformClick();
                });

                // A null page opens the dialog through the ribbon launcher instead of the pane
                // link.
                Open(addIn, null);

                // The total must start with a digit from 1 to 9, so an empty or zero cell fails.
                Assert.Matches("^[1-9]", todayTotal);
                ConnectionSettings saved = ConnectionSettingsStore.Load(addIn.DatabasePath);
                Assert.Equal(ConnectionProvider.Anthropic, saved.CurrentProvider);
                Assert.Equal("anthropic-key-2", saved.AnthropicApiKey);
                Assert.Equal("claude-opus-4-6", saved.AnthropicModel);
                Assert.Equal(ConnectionProvider.OpenAI, saved.AnthropicSpeechProvider);
                Assert.Equal("whisper-1", saved.AnthropicSpeechModel);
                Assert.Equal(ReasoningProfile.High, saved.DefaultReasoningProfile);
                Assert.Equal(150000, saved.GetAdvancedLimits(ConnectionProvider.Anthropic).ContextWindowTokens);
                // The running add-in takes the saved model at once, as its current connection
                // state shows.
                Assert.Equal("claude-opus-4-6", API.CurrentConnectionState.Model);
                Assert.Equal("high", (string)addIn.Posted("set-reasoning-profile").Last());
            }
        }

        [Fact]
        public void Connection_EmptyKeyShowsItsMessage_AndABadLimitFallsBackToTheCatalog()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                string status = null;
                When<SettingsForm>(form =>
                {
                    // A key made only of a space counts as missing: the status is read right after
                    // the change, and the key is saved as null.
                    Field<TextBox>(form, "txtApiKey").Text = " ";
                    // A negative limit is not kept; the saved value falls back to the catalog
                    // value, 128000 for OpenAI.
                    Field<TextBox>(form, "txtReservedOutputTokens").Text = "-5";
                    status = Field<TextBox>(form, "labelConnectionStatus").Text;
                    Field<Button>(form, "btnOk").PerformClick();
                });

                Open(addIn, "connection");

                Assert.Equal(Text("Options.Connection.Status.MissingKey"), status);
                ConnectionSettings saved = ConnectionSettingsStore.Load(addIn.DatabasePath);
                Assert.Null(saved.OpenAiApiKey);
                Assert.Equal(128000, saved.GetAdvancedLimits(ConnectionProvider.OpenAI).ReservedOutputTokens);
                // With no usable key the add-in's connection state becomes NotConfigured as soon
                // as the dialog saves.
                Assert.Equal(ConnectionStateKind.NotConfigured, API.CurrentConnectionState.StateKind);
            }
        }

        [Fact]
        public void Permissions_SavesModeWebSearchAndRules_AndThePaneShowsTheMode()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                When<SettingsForm>(form =>
                {
                    // Index 1 is saved as FullAccess, and the pane receives set-permission-mode
                    // with full_access.
                    Field<ComboBox>(form, "cmbPermissionMode").SelectedIndex = 1;
                    Field<CheckBox>(form, "chkProviderBuiltInWebSearch").Checked = false;
                    // Row 2 of the rules grid is saved as DeleteOutlookItemsOrFolders;
                    // MoveOutlookItems is left alone and stays Prompt.
                    Field<DataGridView>(form, "gridPermissionRules").Rows[2].Cells[1].Value = Text("Options.Permissions.Behavior.Deny");
                    Field<Button>(form, "btnOk").PerformClick();
                });

                Open(addIn, "permissions");

                PermissionSettings saved = PermissionSettingsStore.Load(addIn.DatabasePath);
                Assert.Equal(PermissionMode.FullAccess, saved.DefaultMode);
                Assert.False(saved.AllowProviderBuiltInWebSearch);
                Assert.Equal(PermissionBehavior.Deny, saved.DeleteOutlookItemsOrFolders);
                Assert.Equal(PermissionBehavior.Prompt, saved.MoveOutlookItems);
                Assert.Equal("full_access", (string)addIn.Posted("set-permission-mode").Last());
            }
        }

        [Fact]
        public void Workflows_SavesEnableRenameThroughTheEditorAndDelete()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.Start(databasePath =>
            {
                List<WorkflowDefinition> definitions = WorkflowDefinitionStore.Load(databasePath);
                definitions.Add(new WorkflowDefinition { TriggerKind = WorkflowTriggerKind.ReceivedMessage, DisplayName = "Old rule", IsEnabled = true });
                WorkflowDefinitionStore.Save(databasePath, definitions);
            }))
            {
                When<SettingsForm>(form =>
                {
                    DataGridView grid = Field<DataGridView>(form, "gridWorkflows");
                    // Column 0 holds the enabled flag; unticking it saves IsEnabled false for the
                    // first workflow.
                    grid.Rows[0].Cells[0].Value = false;
                    grid.Rows[2].Selected = true;
                    Field<Button>(form, "btnDeleteWorkflow").PerformClick();
                    grid.Rows[0].Selected = true;
                    // Queued before the Edit click because the editor opens modally inside
                    // PerformClick, where this timer finds it.
                    When<WorkflowEditorForm>(editor =>
                    {
                        Field<TextBox>(editor, "txtWorkflowName").Text = "Sort my mail";
                        Field<Button>(editor, "btnOk").PerformClick();
                    });
                    Field<Button>(form, "btnEditWorkflow").PerformClick();
                    // OK is clicked only after the editor has closed, so the rename is part of
                    // what is saved.
                    Field<Button>(form, "btnOk").PerformClick();
                });

                Open(addIn, "workflows");

                List<WorkflowDefinition> saved = WorkflowDefinitionStore.Load(addIn.DatabasePath);
                Assert.Equal(2, saved.Count);
                Assert.Equal("Sort my mail", saved[0].DisplayName);
                Assert.False(saved[0].IsEnabled);
                Assert.DoesNotContain(saved, definition => definition.DisplayName == "Old rule");
            }
        }

        [Fact]
        public void Learnings_SavesEditsThroughTheEditorsKnownFactsCaptureAndAnalysisLimits()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.Start(databasePath =>
            {
                ProfileSettings profile = ProfileSettingsStore.Load(databasePath);
                profile.KnownFactsSummary = "Old facts.";
                // The mail_memory learning is hidden until automatic mailbox learnings are shown,
                // which is why one more item appears after ticking the box.
                profile.Learnings.Add(Learning("project/alpha", "Alpha ships in May.", "mail_memory"));
                profile.Learnings.Add(Learning("team/beta", "Beta moved to Lisbon.", "manual"));
                ProfileSettingsStore.Save(databasePath, profile);
            }))
            {
                int shownBefore = 0, shownAfter = 0;
                When<SettingsForm>(form =>
                {
                    ListView list = Field<ListView>(form, "listViewLearnings");
                    shownBefore = list.Items.Count;
                    Field<CheckBox>(form, "chkShowAutomaticMailboxLearnings").Checked = true;
                    shownAfter = list.Items.Count;
                    list.Items.Cast<ListViewItem>().Single(item => item.Text == "team/beta").Selected = true;
                    Field<Button>(form, "btnDeleteLearning").PerformClick();
                    list.Items.Cast<ListViewItem>().Single(item => item.Text == "project/alpha").Selected = true;
                    // After the editor saves, the learning's detail changes and its source becomes
                    // manual, as the assertions below require.
                    EditWith("Alpha ships in June.", () => Field<Button>(form, "btnEditLearning").PerformClick());
                    EditWith("I lead the Alpha team.", () => Field<Button>(form, "btnEditManualSelfDescription").PerformClick());
                    // Unticking capture is saved as MailMemoryCapturePaused set to true.
                    Field<CheckBox>(form, "chkMailboxCaptureEnabled").Checked = false;
                    // The item text "12 months" is saved as SentItemsLookbackMonths 12.
                    Field<ComboBox>(form, "cmbSentItemsLookback").SelectedItem = "12 months";
                    Field<NumericUpDown>(form, "numericSentItemsMessageCount").Value = 300;
                    // The budget is entered in millions, so 3 is saved as 3000000 tokens.
                    Field<NumericUpDown>(form, "numericMailMemoryKnowledgeTokenBudgetMillions").Value = 3;
                    Button refresh = Field<Button>(form, "btnRefreshKnownFacts");
                    refresh.PerformClick();
                    // The refresh finishes in the background; this step returns false until the
                    // completed status shows, then saves with OK, and any failure cancels this
                    // form.
                    Until(form, () =>
                    {
                        if (Field<Label>(form, "labelLearningsStatus").Text != Text("Options.Learnings.RefreshKnownFactsCompletedStatus"))
                        {
                            return false;
                        }

                        Field<Button>(form, "btnOk").PerformClick();
                        return true;
                    });
                });

                Open(addIn, "learnings");

                Assert.Equal(shownBefore + 1, shownAfter);
                ProfileSettings saved = ProfileSettingsStore.Load(addIn.DatabasePath);
                Assert.Equal("I lead the Alpha team.", saved.ManualSelfDescription);
                LearningRecord alpha = saved.Learnings.Single(learning => learning.Name == "project/alpha");
                Assert.Equal("Alpha ships in June.", alpha.DetailText);
                Assert.Equal("manual", alpha.Source);
                Assert.DoesNotContain(saved.Learnings, learning => learning.Name == "team/beta");
                // The summary must hold text produced by the refresh, not the earlier placeholder.
                Assert.Contains("Alex Morgan", saved.KnownFactsSummary);
                Assert.True(saved.MailMemoryCapturePaused);
                Assert.Equal(12, saved.SentItemsLookbackMonths);
                Assert.Equal(300, saved.SentItemsMaxMessagesForAnalysis);
                Assert.Equal(3000000, saved.MailMemoryKnowledgeTokenBudgetTokens);
            }
        }

        [Fact]
        public void Learnings_TickingCaptureAfterAPausedStart_ResumesItWithStatusInThePane()
        {
            // No provider server runs here; resuming capture only reads the mailbox.
            using (var addIn = RunningAddIn.Start(databasePath =>
            {
                ProfileSettings profile = ProfileSettingsStore.Load(databasePath);
                profile.MailMemoryCapturePaused = true;
                ProfileSettingsStore.Save(databasePath, profile);
            }))
            {
                When<SettingsForm>(form =>
                {
                    Field<CheckBox>(form, "chkMailboxCaptureEnabled").Checked = true;
                    Field<Button>(form, "btnOk").PerformClick();
                });

                Open(addIn, "learnings");

                // Capture resumes in the background, so this pumps until four received messages
                // are recorded, then requires that the pane was sent a running capture status.
                Assert.True(RunningAddIn.Pump(() => new MailMemoryRepository().ListRecentByOrigin("received", 100).Count == 4, 30));
                Assert.Contains(addIn.Posted("set-mail-memory-capture-status"), status => (bool)status["IsRunning"]);
            }
        }

        [Fact]
        public void GeneralLoggingAbout_SaveFreshChatAndLevels_AndNLogUsesTheLevelsAtOnce()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // Reads the stored flag first so the test flips it whichever way it starts.
                bool freshChat = ProfileSettingsStore.Load(addIn.DatabasePath).StartEachOutlookSessionWithFreshChat;
                string version = null;
                When<SettingsForm>(form =>
                {
                    Field<CheckBox>(form, "chkStartFreshChatOnOutlookStartup").Checked = !freshChat;
                    Field<Button>(form, "btnNavLogging").PerformClick();
                    Field<CheckBox>(form, "chkTrace").Checked = true;
                    Field<Button>(form, "btnNavAbout").PerformClick();
                    version = Field<Label>(form, "labelAboutVersionValue").Text;
                    Field<Button>(form, "btnOk").PerformClick();
                });

                Open(addIn, "general");

                // The About page shows the version of the add-in's assembly.
                Assert.Equal(typeof(ThisAddIn).Assembly.GetName().Version.ToString(), version);
                Assert.Equal(!freshChat, ProfileSettingsStore.Load(addIn.DatabasePath).StartEachOutlookSessionWithFreshChat);
                Assert.True(LoggingLevelSettingsStore.Load(addIn.DatabasePath).TraceEnabled);
                // The logger uses the new level without a restart.
                Assert.True(addIn.AddIn.Logger.IsTraceEnabled);
            }
        }

        [Fact]
        public void WorkflowTest_RunsTheWorkflowOnTheSelectedMail_AndShowsItsLog()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // Outlook collections count from 1, so this selects the first inbox item as the
                // mail to run the workflow on.
                addIn.Explorer.AddToSelection(addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).Items[1]);
                string results = null, progress = null;
                When<SettingsForm>(form =>
                {
                    Field<DataGridView>(form, "gridWorkflows").Rows[0].Selected = true;
                    // Mono's MessageBox is a form of its own; the confirmation is answered Yes.
                    When<Form>(box => box.DialogResult = DialogResult.Yes, box => box.GetType().Name == "MessageBoxForm");
                    // The results viewer opens last; reading both logs and then closing the viewer
                    // and the settings form ends both modal loops so Open can return.
                    When<LargeTextEditorForm>(viewer =>
                    {
                        results = Field<TextBox>(viewer, "txtEditor").Text;
                        progress = Field<TextBox>(form, "txtWorkflowTestLog").Text;
                        viewer.Close();
                        form.Close();
                    });
                    // Clicked only after all three handlers are queued, because the confirmation
                    // and the viewer open inside this click.
                    Field<Button>(form, "btnTestWorkflow").PerformClick();
                });

                Open(addIn, "workflows");

                Assert.Contains("[1/1] Budget review for Q3", progress);
                Assert.Contains("1. Budget review for Q3 (Mail item)", results);
                Assert.Contains("Categorize incoming messages: Succeeded", results);
            }
        }

        [Fact]
        public void Learnings_RebuildProfileShowsProgressAndItsResult()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.Start(databasePath =>
            {
                ConnectionSettings settings = ConnectionSettingsStore.Load(databasePath);
                settings.OpenAiApiKey = "test-key";
                ConnectionSettingsStore.Save(databasePath, settings);
                ProfileSettings profile = ProfileSettingsStore.Load(databasePath);
                profile.LastSentItemsAnalysisUtc = "2026-01-01T00:00:00.0000000Z";
                ProfileSettingsStore.Save(databasePath, profile);
            }))
            {
                // Waits for any import started at startup to finish, so the rebuild below runs on
                // its own.
                RunningAddIn.Pump(() => API.CurrentSentItemsLearningImportState?.StateKind != SentItemsLearningImportStateKind.Running, 60);
                // Puts one message in Sent Items; its text must end up in the rebuilt writing
                // profile.
                OfficeStandIns.SampleMailbox.Deliver(addIn.Application, "Me", "me@example.com", "Style notes", "Short, friendly notes are my style.")
                    .Move(addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail));
                var progressSeen = new List<string>();
                EventHandler<SentItemsLearningImportStateChangedEventArgs> watch = null;
                When<SettingsForm>(form =>
                {
                    Button rebuildProfile = Field<Button>(form, "btnRebuildProfile");
                    // Records status and button text only while the progress bar is visible;
                    // during the run the button is expected to read as the cancel command.
                    watch = (sender, e) =>
                    {
                        if (Field<ProgressBar>(form, "progressLearningsRebuild").Visible)
                        {
                            progressSeen.Add(Field<Label>(form, "labelLearningsStatus").Text + " | " + rebuildProfile.Text);
                        }
                    };
                    API.SentItemsLearningImportStateChanged += watch;
                    rebuildProfile.PerformClick();
                    // OK is clicked once the import is no longer Running, so the rebuilt profile
                    // is saved.
                    Until(form, () =>
                    {
                        if (API.CurrentSentItemsLearningImportState.StateKind == SentItemsLearningImportStateKind.Running)
                        {
                            return false;
                        }

                        Field<Button>(form, "btnOk").PerformClick();
                        return true;
                    });
                });

                Open(addIn, "learnings");
                // Unsubscribed once Open returns, so later tests do not call into a closed form.
                API.SentItemsLearningImportStateChanged -= watch;

                Assert.Contains(progressSeen, status => status.StartsWith("Analyzing sent messages 1") && status.EndsWith(Text("Options.Learnings.CancelRebuildProfile")));
                ProfileSettings saved = ProfileSettingsStore.Load(addIn.DatabasePath);
                Assert.Contains("Short, friendly notes are my style.", saved.WritingProfile);
                // The analysis timestamp stored before the run must have been replaced.
                Assert.NotEqual("2026-01-01T00:00:00.0000000Z", saved.LastSentItemsAnalysisUtc);
            }
        }

        /// <summary>
        /// Builds an active learning, updated now, that uses the name as both its display name and
        /// its summary.
        /// </summary>
        private static LearningRecord Learning(string name, string detail, string source) =>
            new LearningRecord { Name = name, DisplayName = name, SummaryText = name, DetailText = detail, Source = source, IsActive = true, UpdatedAtUtc = DateTime.UtcNow };

        /// <summary>
        /// Shared by the timer ticks and Open; only the first exception is kept.
        /// </summary>
        private Exception failure;

        /// <summary>Clicks a button that opens the large text editor and confirms the text in it.</summary>
        private void EditWith(string text, Action open)
        {
            // Queued before open runs because the editor shows modally inside that click.
            When<LargeTextEditorForm>(editor =>
            {
                Field<TextBox>(editor, "txtEditor").Text = text;
                Field<Button>(editor, "btnOk").PerformClick();
            });
            open();
        }

        /// <summary>Runs the action on the next shown form of the type, inside its modal loop.</summary>
        private void When<T>(Action<T> act, Func<T, bool> match = null) where T : Form
        {
            Until(null, () =>
            {
                // Looks at the visible forms of the type on each tick; match lets a general type
                // such as Form pick out one window.
                T form = System.Windows.Forms.Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
                if (form != null)
                {
                    // Guard gets the found form, so a failing action cancels it and its modal loop
                    // ends.
                    Guard(form, () => act(form));
                }

                // Returning true once the form is found stops the timer, so the action runs at
                // most once.
                return form != null;
            });
        }

        /// <summary>Runs the step on the UI loop until it returns true (a minute at most).</summary>
        private void Until(Form form, Func<bool> step)
        {
            // The deadline is a minute after the call, not after the first tick.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            DateTime deadline = DateTime.UtcNow.AddMinutes(1);
            timer.Tick += (sender, e) =>
            {
                // done starts as true, so an exception thrown by the step also stops the timer
                // instead of repeating it.
                bool done = true;
                Guard(form, () =>
                {
                    done = step();
                    if (!done && DateTime.UtcNow > deadline)
                    {
                        done = true;
                        // done is set before the throw so the timer stops; Guard records the
                        // timeout and cancels the form.
                        throw new TimeoutException("A settings dialog step did not finish in time.");
                    }
                });
                if (done)
                {
                    timer.Dispose();
                }
            };
            timer.Start();
        }

        /// <summary>A failure cancels the form it happened on and is thrown again by Open.</summary>
        private void Guard(Form form, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Later exceptions are dropped so the first one is the one Open throws.
                failure = failure ?? ex;
                if (form != null)
                {
                    // Setting DialogResult on a modal form closes it, which lets the call that
                    // opened it return.
                    form.DialogResult = DialogResult.Cancel;
                }
            }
        }

        /// <summary>Opens the dialog from the pane's settings link, or from the ribbon launcher
        /// when no page is named; an error window the add-in shows meanwhile fails the test.</summary>
        private void Open(RunningAddIn addIn, string page)
        {
            // Runs during the modal loop so an error window cannot stop the dialog from closing.
            var watchdog = new System.Windows.Forms.Timer { Interval = 100 };
            watchdog.Tick += (sender, e) =>
            {
                ExceptionDetailsForm error = System.Windows.Forms.Application.OpenForms.OfType<ExceptionDetailsForm>().FirstOrDefault(f => f.Visible);
                if (error != null)
                {
                    failure = failure ?? new Exception(string.Join(Environment.NewLine, Descendants(error).OfType<TextBox>().Select(box => box.Text)));
                    error.Close();
                }
            };
            watchdog.Start();
            if (page == null)
            {
                // The ribbon callback is called directly with a null control, and Settle follows
                // because Send is not used on this path.
                new SkipperRibbon().LauncherButtonClick(null);
                addIn.Settle();
            }
            else
            {
                addIn.Send("addin://open-settings?page=" + page);
            }

            watchdog.Dispose();
            if (failure != null)
            {
                // Throws the first recorded failure after the dialog has closed and the watchdog
                // is gone.
                throw failure;
            }
        }

        private static IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        /// <summary>
        /// Reads a private instance field by name; with a wrong name GetField returns null and the
        /// call throws.
        /// </summary>
        private static T Field<T>(Form form, string name) =>
            (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
    }
}
