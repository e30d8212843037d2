/*
 * Part of the settings dialog that switches its pages and copies the dialog's pending values into
 * connection, permission, profile and workflow settings objects. It also runs the workflow list,
 * the workflow test log and the learnings rebuild controls. SelectInitialPage and SelectPage pick
 * a page: they attach its tab, select it and restyle the navigation buttons. The handlers share
 * suppression flags (suppressConnectionEvents, suppressWorkflowListEvents,
 * suppressLearningEvents). These are raised while code refills controls, so changes made by the
 * code don't run handler logic. Workflow tests, learnings rebuilds and the mailbox budget estimate
 * run asynchronously and check IsDisposed before touching controls when they return.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Workflows;
using MSOutlook = Microsoft.Office.Interop.Outlook;

namespace Skipper.Agent.AddIn.Forms
{
    internal partial class SettingsForm : Form
    {
        /// <summary>
        /// SelectPage gives the selected page's button the darker blue-grey and every other
        /// navigation button the lighter one.
        /// </summary>
        private static readonly Color SelectedNavigationBackColor = Color.FromArgb(222, 230, 242);
        private static readonly Color NavigationBackColor = Color.FromArgb(241, 244, 248);

        /// <summary>
        /// Token of the rebuild this dialog started; a rebuild started elsewhere is cancelled
        /// through API.CancelSentItemsLearningImport instead.
        /// </summary>
        private CancellationTokenSource learningsRebuildCancellationSource;

        #region Setup

        /// <summary>
        /// The designer holds the English texts; only texts with a localization key are replaced.
        /// </summary>
        private void ApplyLocalization()
        {
            // The connection tab and its navigation button share one caption, so the button copies
            // the tab text instead of looking up the key again.
            tabConnection.Text = GetString("Options.Tab.Connection");
            btnNavConnection.Text = tabConnection.Text;
            columnWorkflowTrigger.HeaderText = GetString("Options.Workflows.TriggerColumn");
            columnWorkflowName.HeaderText = GetString("Options.Workflows.NameColumn");
            toolTipButtons.SetToolTip(btnRestoreWorkflow, GetString("Options.Workflows.RestoreTooltip"));
            columnHeaderLearningSummary.Text = GetString("Options.Learnings.SummaryColumn");
            btnRebuildProfile.Text = GetString("Options.Learnings.RebuildProfile");
            btnRebuildMailboxKnowledge.Text = GetString("Options.Learnings.RebuildMailboxKnowledge");
            btnOk.Text = GetString("Options.Button.Ok");
            btnCancel.Text = GetString("Options.Button.Cancel");
            ApplyAdvancedConnectionText();
        }

        /// <summary>
        /// Fills the read-only values of the General, Logging and About pages.
        /// </summary>
        private void ApplyValues()
        {
            labelProfileValue.Text = FormatValue(SkipperAgentRuntimePaths.ProfileName);
            labelLocaleValue.Text = FormatValue(resolvedLocale);
            // A missing logs directory path shows as an empty link rather than null text, and the
            // diagnostics link shows the same path.
            linkLogPath.Text = SkipperAgentRuntimePaths.LogsDirectoryPath ?? string.Empty;
            linkDiagnostics.Text = linkLogPath.Text;
            labelAboutVersionValue.Text = FormatValue(productVersion);
            labelAboutCopyrightValue.Text = FormatValue(productCopyright);
            labelOutlookVersionValue.Text = FormatValue(ResolveOutlookVersion());
            labelWindowsVersionValue.Text = FormatValue(ResolveWindowsVersion());
            LayoutConnectionTestResult();
        }

        private void SelectInitialPage(SettingsFormPage page)
        {
            // EnsurePageLoaded prepares the page's content before SelectPage makes the tab
            // visible.
            EnsurePageLoaded(page);
            SelectPage(GetTabPage(page), GetNavigationButton(page));
        }

        /// <summary>
        /// Maps a page value to its navigation button. Connection and any value not listed fall
        /// through to the connection button, so every page value yields a button.
        /// </summary>
        private Button GetNavigationButton(SettingsFormPage page)
        {
            switch (page)
            {
                case SettingsFormPage.Permissions:
                    return btnNavPermissions;
                case SettingsFormPage.Workflows:
                    return btnNavWorkflows;
                case SettingsFormPage.Learnings:
                    return btnNavLearnings;
                case SettingsFormPage.General:
                    return btnNavGeneral;
                case SettingsFormPage.Logging:
                    return btnNavLogging;
                case SettingsFormPage.About:
                    return btnNavAbout;
                default:
                    return btnNavConnection;
            }
        }

        /// <summary>
        /// Attaches the page if needed, shows it and marks its navigation button.
        /// </summary>
        private void SelectPage(TabPage page, Button navigationButton)
        {
            // EnsureTabPageAttached runs first because SelectedTab can only pick a page that
            // belongs to tabControlMain.
            EnsureTabPageAttached(page);
            tabControlMain.SelectedTab = page;
            // Each call restyles all seven buttons, so exactly one shows as selected. A new page
            // needs its button added to this array.
            foreach (Button button in new[] { btnNavConnection, btnNavPermissions, btnNavWorkflows, btnNavLearnings, btnNavGeneral, btnNavLogging, btnNavAbout })
            {
                bool selected = ReferenceEquals(button, navigationButton);
                button.BackColor = selected ? SelectedNavigationBackColor : NavigationBackColor;
                // The new Font is built from the button's current font with only the style
                // changed, so the family and size from the designer stay the same.
                button.Font = new Font(button.Font, selected ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        /// <summary>
        /// The setup-action row takes the API key box's place when the box is hidden; the pricing
        /// row and the test button follow below it.
        /// </summary>
        private void LayoutConnectionHeaderRows()
        {
            // Visible reads false until the dialog is shown, so the provider decides instead.
            panelProviderApiKeyRow.Top = IsLocalCodexProvider(currentProvider) ? labelApiKeyCaption.Top : txtApiKey.Bottom + 12;
            // Each row is placed below the previous row's bottom edge: the pricing row 4 pixels
            // under the provider row, then the test button 16 under the pricing row. If the
            // provider row ends at 200, the pricing row starts at 204; with a height of 30 it ends
            // at 234, and the button starts at 250.
            panelProviderPricingRow.Top = panelProviderApiKeyRow.Bottom + 4;
            btnTestConnection.Top = panelProviderPricingRow.Bottom + 16;
            // LayoutConnectionTestResult runs only after the test button has its new Top.
            LayoutConnectionTestResult();
        }

        /// <summary>
        /// The suggested models, or the ones the provider listed, with the selected model kept in
        /// the list even when neither source names it.
        /// </summary>
        private static List<string> ResolveDisplayedModelChoices(ConnectionProvider provider, string selectedModel, IReadOnlyList<string> availableModelIds = null)
        {
            List<string> choices = new List<string>();
            // A caller's availableModelIds list is used when given. Otherwise the provider's
            // suggested models are used. A passed list that is empty stays empty and does not fall
            // back to the suggestions.
            foreach (string modelId in availableModelIds ?? ConnectionProviderMetadataResolver.Resolve(provider).GetSuggestedModels())
            {
                // Blank ids are dropped, and duplicates are found after trimming and ignoring
                // case. "model-a" and " MODEL-A " give one entry, spelled as the first one seen.
                if (!string.IsNullOrWhiteSpace(modelId) && !choices.Contains(modelId.Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    choices.Add(modelId.Trim());
                }
            }

            // A selected model that no source names is put at the front, so a saved model stays
            // selectable and shows first. Choices [a, b] with selection "c" become [c, a, b];
            // selection " A " leaves them unchanged.
            if (!string.IsNullOrWhiteSpace(selectedModel) && !choices.Contains(selectedModel.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                choices.Insert(0, selectedModel.Trim());
            }

            return choices;
        }

        /// <summary>
        /// Refills the combo without raising the model change handler and keeps the selected text.
        /// </summary>
        private void LoadModelCombo(ComboBox comboBox, IReadOnlyList<string> choices, string selectedModel)
        {
            // The old flag value is saved and restored in finally. A caller that already
            // suppresses events stays suppressed, and an exception while adding items cannot leave
            // events switched off.
            bool previousSuppression = suppressConnectionEvents;
            suppressConnectionEvents = true;
            try
            {
                comboBox.Items.Clear();
                foreach (string choice in choices)
                {
                    comboBox.Items.Add(choice);
                }

                // Text is set after the items are added, so a model that is not among the choices
                // still shows. Null becomes an empty box.
                comboBox.Text = selectedModel ?? string.Empty;
            }
            finally
            {
                suppressConnectionEvents = previousSuppression;
            }
        }

        private static bool IsLocalCodexProvider(ConnectionProvider provider)
        {
            return provider == ConnectionProvider.OpenAiCodexLocal;
        }

        #endregion Setup

        #region Snapshots

        private ConnectionSettings CreateConnectionSettingsSnapshot()
        {
            return CreateConnectionSettingsSnapshotFromPendingState();
        }

        /// <summary>
        /// The pending per-provider values are kept current by the change handlers, so the
        /// snapshot holds what the dialog shows without reading the controls again.
        /// </summary>
        private ConnectionSettings CreateConnectionSettingsSnapshotFromPendingState()
        {
            // Key, model, speech model, speech provider and limits are copied for every provider,
            // not only the current one, so the settings keep the pending values of providers that
            // are not selected. The local CLI provider has no API key entry here.
            return new ConnectionSettings
            {
                CurrentProvider = currentProvider,
                DefaultReasoningProfile = GetSelectedReasoningProfile(),
                OpenAiApiKey = GetPendingApiKey(ConnectionProvider.OpenAI),
                AnthropicApiKey = GetPendingApiKey(ConnectionProvider.Anthropic),
                GeminiApiKey = GetPendingApiKey(ConnectionProvider.Gemini),
                QwenApiKey = GetPendingApiKey(ConnectionProvider.Qwen),
                OpenAiModel = GetPendingModel(ConnectionProvider.OpenAI),
                OpenAiCodexLocalModel = GetPendingModel(ConnectionProvider.OpenAiCodexLocal),
                AnthropicModel = GetPendingModel(ConnectionProvider.Anthropic),
                GeminiModel = GetPendingModel(ConnectionProvider.Gemini),
                QwenModel = GetPendingModel(ConnectionProvider.Qwen),
                OpenAiSpeechModel = GetPendingSpeechModel(ConnectionProvider.OpenAI),
                OpenAiCodexLocalSpeechModel = GetPendingSpeechModel(ConnectionProvider.OpenAiCodexLocal),
                AnthropicSpeechModel = GetPendingSpeechModel(ConnectionProvider.Anthropic),
                GeminiSpeechModel = GetPendingSpeechModel(ConnectionProvider.Gemini),
                QwenSpeechModel = GetPendingSpeechModel(ConnectionProvider.Qwen),
                OpenAiSpeechProvider = GetPendingSpeechProvider(ConnectionProvider.OpenAI),
                OpenAiCodexLocalSpeechProvider = GetPendingSpeechProvider(ConnectionProvider.OpenAiCodexLocal),
                AnthropicSpeechProvider = GetPendingSpeechProvider(ConnectionProvider.Anthropic),
                GeminiSpeechProvider = GetPendingSpeechProvider(ConnectionProvider.Gemini),
                QwenSpeechProvider = GetPendingSpeechProvider(ConnectionProvider.Qwen),
                OpenAiAdvancedLimits = GetPendingAdvancedLimits(ConnectionProvider.OpenAI),
                OpenAiCodexLocalAdvancedLimits = GetPendingAdvancedLimits(ConnectionProvider.OpenAiCodexLocal),
                AnthropicAdvancedLimits = GetPendingAdvancedLimits(ConnectionProvider.Anthropic),
                GeminiAdvancedLimits = GetPendingAdvancedLimits(ConnectionProvider.Gemini),
                QwenAdvancedLimits = GetPendingAdvancedLimits(ConnectionProvider.Qwen)
            };
        }

        private PermissionSettings CreatePermissionSettingsSnapshot()
        {
            // Row indexes follow InitializePermissionGrid, as in LoadPermissionSettings.
            return new PermissionSettings
            {
                DefaultMode = cmbPermissionMode.SelectedIndex == 1 ? PermissionMode.FullAccess : PermissionMode.DefaultPermissions,
                AllowProviderBuiltInWebSearch = chkProviderBuiltInWebSearch.Checked,
                MoveOutlookItems = GetPermissionRowBehavior(0),
                SendOutlookItems = GetPermissionRowBehavior(1),
                DeleteOutlookItemsOrFolders = GetPermissionRowBehavior(2),
                RunPowerShell = GetPermissionRowBehavior(3),
                RunGeneratedScripts = GetPermissionRowBehavior(4)
            };
        }

        private ProfileSettings CreateProfileSettingsSnapshot()
        {
            // Starts from a clone of the loaded profile so fields the dialog does not edit carry
            // over. Without a loaded profile, a new default ProfileSettings is used.
            ProfileSettings snapshot = ProfileSettings?.Clone() ?? new ProfileSettings();
            snapshot.ManualSelfDescription = NormalizeText(txtManualSelfDescription.Text);
            snapshot.StartEachOutlookSessionWithFreshChat = chkStartFreshChatOnOutlookStartup.Checked;
            snapshot.AnalyzeSentItemsToImproveStyle = chkAnalyzeSentItems.Checked;
            snapshot.AnalyzeMailboxKnowledge = chkAnalyzeMailboxKnowledge.Checked;
            // The checkbox means capture is enabled, so its negation is stored as the paused flag.
            snapshot.MailMemoryCapturePaused = !chkMailboxCaptureEnabled.Checked;
            snapshot.SentItemsLookbackMonths = GetSelectedLookbackMonths();
            snapshot.SentItemsMaxMessagesForAnalysis = decimal.ToInt32(numericSentItemsMessageCount.Value);
            // The numeric box holds millions of tokens. Multiplying by TokensPerMillion stores a
            // plain token count, so 3 in the box gives 3 times TokensPerMillion.
            snapshot.MailMemoryKnowledgeTokenBudgetTokens = decimal.ToInt32(numericMailMemoryKnowledgeTokenBudgetMillions.Value) * TokensPerMillion;
            snapshot.LastSentItemsAnalysisUtc = lastSentItemsAnalysisUtc;
            snapshot.SentItemsAnalysisProvider = lastSentItemsAnalysisProvider;
            snapshot.Learnings = CloneLearnings(ProfileSettings?.Learnings);
            return snapshot;
        }

        private List<WorkflowDefinition> CreateWorkflowDefinitionsSnapshot()
        {
            // EnsureWorkflowDefinitions runs before WorkflowDefinitions is read for the copy.
            EnsureWorkflowDefinitions();
            return CloneWorkflowDefinitions(WorkflowDefinitions);
        }

        #endregion Snapshots

        #region Permissions

        /// <summary>
        /// No decision is remembered beyond a single run, so clearing only resets the summary.
        /// </summary>
        private void OnClearSessionRemembersClicked(object sender, EventArgs e)
        {
            labelSessionRemembers.Text = GetString("Options.Permissions.SessionSummary.None");
            // The button stays disabled after clearing, since the summary now reports no
            // remembered decisions.
            btnClearSessionRemembers.Enabled = false;
        }

        #endregion Permissions

        #region Workflows

        /// <summary>
        /// Rebuilds the grid from WorkflowDefinitions and then selects a workflow by id. It uses
        /// the given id, or otherwise the id that was selected before the rebuild.
        /// </summary>
        private void ReloadWorkflowList(int? selectedWorkflowId = null)
        {
            EnsureWorkflowDefinitions();
            int? selection = selectedWorkflowId ?? GetSelectedWorkflowId();
            // Raised while rows are rebuilt so that adding rows and moving the selection skip the
            // selection and value-change handlers. Lowered in finally even if adding a row throws.
            suppressWorkflowListEvents = true;
            try
            {
                gridWorkflows.Rows.Clear();
                foreach (WorkflowDefinition definition in WorkflowDefinitions)
                {
                    // Null entries get no row.
                    if (definition == null)
                    {
                        continue;
                    }

                    int rowIndex = gridWorkflows.Rows.Add(
                        definition.IsEnabled,
                        GetWorkflowTriggerLabel(definition.TriggerKind),
                        GetWorkflowDisplayName(definition));
                    // Tag holds the workflow id. Selection and the enabled checkbox map rows back
                    // to definitions through this id, not through the row index.
                    gridWorkflows.Rows[rowIndex].Tag = definition.WorkflowId;
                }

                // Selection is cleared first, so no row stays selected when no row carries the
                // wanted id.
                gridWorkflows.ClearSelection();
                foreach (DataGridViewRow row in gridWorkflows.Rows)
                {
                    if (selection.HasValue && row.Tag is int workflowId && workflowId == selection.Value)
                    {
                        row.Selected = true;
                        // CurrentCell is set on the matching row's name cell, so the current row
                        // and the selected row agree.
                        gridWorkflows.CurrentCell = row.Cells[columnWorkflowName.Index];
                        break;
                    }
                }
            }
            finally
            {
                suppressWorkflowListEvents = false;
            }

            // Called once, after suppression ends, because the selection handler was skipped
            // during the rebuild.
            UpdateWorkflowSelectionUi();
        }

        private void UpdateWorkflowSelectionUi()
        {
            WorkflowDefinition selected = GetSelectedWorkflow();
            // While a test runs, only the test button stays enabled, and it acts as cancel.
            // Otherwise edit and delete need a selection, and restore also needs a built-in
            // workflow.
            bool idle = !workflowTestInProgress;
            btnAddWorkflow.Enabled = idle;
            btnEditWorkflow.Enabled = idle && selected != null;
            btnDeleteWorkflow.Enabled = idle && selected != null;
            btnRestoreWorkflow.Enabled = idle && selected != null && selected.IsBuiltIn;
            // During a test the button is enabled even with no selection, so a running test can
            // still be cancelled.
            btnTestWorkflow.Enabled = workflowTestInProgress || selected != null;
            btnTestWorkflow.Text = workflowTestInProgress ? WorkflowTestCancelButtonText : WorkflowTestButtonText;
        }

        private void OnWorkflowsSelectedIndexChanged(object sender, EventArgs e)
        {
            if (!suppressWorkflowListEvents)
            {
                UpdateWorkflowSelectionUi();
            }
        }

        private void OnWorkflowAddClicked(object sender, EventArgs e)
        {
            EnsureWorkflowDefinitions();
            // A new workflow starts with a temporary id, a received-message trigger, a generated
            // name and enabled set to true. It joins the list only if the editor returns a result.
            WorkflowDefinition newWorkflow = new WorkflowDefinition
            {
                WorkflowId = AllocateTemporaryWorkflowId(),
                TriggerKind = WorkflowTriggerKind.ReceivedMessage,
                DisplayName = BuildNextReceivedWorkflowName(),
                IsEnabled = true
            };

            // If the editor is cancelled or returns null, WorkflowDefinitions is not changed.
            if (!WorkflowEditorForm.TryEdit(this, localizationCatalog, newWorkflow, out WorkflowDefinition createdWorkflow)
                || createdWorkflow == null)
            {
                return;
            }

            // The definition returned by the editor is the one added, and the reload selects it by
            // its id.
            WorkflowDefinitions.Add(createdWorkflow);
            ReloadWorkflowList(createdWorkflow.WorkflowId);
        }

        private void OnWorkflowEditClicked(object sender, EventArgs e)
        {
            EditWorkflowDefinition(GetSelectedWorkflow());
        }

        private void OnWorkflowGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // The checkbox column toggles on click; double-clicking it must not open the editor.
            if (e.RowIndex < 0 || e.ColumnIndex == columnWorkflowEnabled.Index || workflowTestInProgress)
            {
                return;
            }

            EditWorkflowDefinition(GetSelectedWorkflow());
        }

        private void OnWorkflowRestoreClicked(object sender, EventArgs e)
        {
            WorkflowDefinition selected = GetSelectedWorkflow();
            if (selected == null || !selected.IsBuiltIn)
            {
                return;
            }

            // No is the default button, so pressing Enter does not restore the built-in
            // definition.
            if (MessageBox.Show(
                    this,
                    string.Format(CultureInfo.CurrentCulture, GetString("Options.Workflows.RestoreConfirmBody"), GetWorkflowDisplayName(selected)),
                    GetString("Options.Workflows.RestoreConfirmTitle"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // If the store gives no restored definition, the list is left as it was.
            if (!WorkflowDefinitionStore.TryRestoreBuiltInDefinition(selected, out WorkflowDefinition restored)
                || restored == null)
            {
                return;
            }

            // The restored definition replaces the old one at the same position, so the list order
            // stays the same.
            int index = WorkflowDefinitions.IndexOf(selected);
            WorkflowDefinitions[index] = restored;
            ReloadWorkflowList(restored.WorkflowId);
        }

        private void OnWorkflowDeleteClicked(object sender, EventArgs e)
        {
            WorkflowDefinition selected = GetSelectedWorkflow();
            if (selected == null)
            {
                return;
            }

            // Deleting asks for no confirmation and changes only WorkflowDefinitions.
            WorkflowDefinitions.Remove(selected);
            ReloadWorkflowList();
        }

        /// <summary>
        /// An async void handler: every exception from the run is caught here instead of escaping
        /// to the UI thread. A click while a test runs cancels it instead of starting another.
        /// </summary>
        private async void OnWorkflowTestClicked(object sender, EventArgs e)
        {
            if (workflowTestInProgress)
            {
                RequestWorkflowTestCancellation();
                return;
            }

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the catch block needs to
                // write to the log text box.
                await RunWorkflowTestAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Workflow test from the settings dialog failed.");
                // The error message is added to the end of the current log instead of replacing
                // it.
                SetWorkflowTestLogContent(AppendLogLine(_workflowTestLogBody, ex.Message));
            }
        }

        /// <summary>
        /// Commits a checkbox click at once, so CellValueChanged sees the new state without the
        /// user leaving the cell.
        /// </summary>
        private void OnWorkflowGridCurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (gridWorkflows.IsCurrentCellDirty && gridWorkflows.CurrentCell?.ColumnIndex == columnWorkflowEnabled.Index)
            {
                gridWorkflows.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void OnWorkflowGridCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // A click on the checkbox content also commits, so the new value reaches
            // CellValueChanged even if the dirty-state handler did not commit it.
            if (e.RowIndex >= 0 && e.ColumnIndex == columnWorkflowEnabled.Index)
            {
                gridWorkflows.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void OnWorkflowGridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Ignored during ReloadWorkflowList, whose Rows.Add sets checkbox values, and for
            // header rows and other columns.
            if (suppressWorkflowListEvents || e.RowIndex < 0 || e.ColumnIndex != columnWorkflowEnabled.Index)
            {
                return;
            }

            DataGridViewRow row = gridWorkflows.Rows[e.RowIndex];
            // A row whose Tag is not an int, or whose id matches no definition, changes nothing.
            WorkflowDefinition definition = row.Tag is int workflowId ? FindWorkflowDefinition(workflowId) : null;
            if (definition != null)
            {
                // Only a boxed true enables the workflow. Null or any other value disables it.
                definition.IsEnabled = row.Cells[e.ColumnIndex].Value is bool enabled && enabled;
            }
        }

        private void SetWorkflowTestBusyState(bool busy)
        {
            // A depth counter instead of a flag, so each busy(true) needs its own busy(false). The
            // sequence true, true, false leaves depth 1 and the dialog still busy. The Max keeps
            // an extra false call at zero.
            workflowTestBusyStateDepth = Math.Max(0, workflowTestBusyStateDepth + (busy ? 1 : -1));
            bool isBusy = workflowTestBusyStateDepth > 0;
            gridWorkflows.Enabled = !isBusy;
            btnOk.Enabled = !isBusy;
            UseWaitCursor = isBusy;
        }

        private void SetWorkflowTestProgressVisibility(bool visible)
        {
            progressWorkflowTest.Style = ProgressBarStyle.Marquee;
            // Speed 0 stops the marquee while it is hidden. While visible, the bar updates every
            // 24 milliseconds.
            progressWorkflowTest.MarqueeAnimationSpeed = visible ? 24 : 0;
            progressWorkflowTest.Visible = visible;
        }

        private void SetWorkflowTestLogContent(string text)
        {
            // The text is also kept in _workflowTestLogBody, so appends build on this copy instead
            // of reading the text box back.
            _workflowTestLogBody = text ?? string.Empty;
            txtWorkflowTestLog.Text = _workflowTestLogBody;
            // The log panel shows only when there is text. A null or empty log hides it.
            panelWorkflowTestLogHost.Visible = _workflowTestLogBody.Length > 0;
            // The caret moves to the end and the box scrolls there, so the newest line stays in
            // view.
            txtWorkflowTestLog.SelectionStart = _workflowTestLogBody.Length;
            txtWorkflowTestLog.ScrollToCaret();
        }

        private static string AppendLogLine(string log, string line)
        {
            // The first line gets no leading newline. "" plus "a" gives "a", while "a" plus "b"
            // gives "a", a newline, then "b".
            return string.IsNullOrEmpty(log) ? line : log + Environment.NewLine + line;
        }

        private void RequestWorkflowTestCancellation()
        {
            try
            {
                // A null source does nothing. A source already disposed because the test ended
                // just before the click throws ObjectDisposedException, which is swallowed, so a
                // late cancel click has no effect.
                workflowTestCancellationSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Reads the items selected in the active Outlook explorer. Items without an entry id
        /// (unsaved or foreign objects) are skipped.
        /// </summary>
        private List<WorkflowTestTarget> CaptureWorkflowTestTargets()
        {
            // Stays empty when there is no add-in, application, explorer or selection, or when
            // reading the selection throws; that failure is logged as a warning.
            List<WorkflowTestTarget> targets = new List<WorkflowTestTarget>();
            MSOutlook.Explorer explorer = null;
            MSOutlook.Selection selection = null;
            try
            {
                explorer = Globals.ThisAddIn?.Application?.ActiveExplorer();
                selection = explorer?.Selection;
                if (selection == null)
                {
                    return targets;
                }

                // Each selected item is released in finally, whether or not it became a target.
                foreach (object item in selection)
                {
                    try
                    {
                        // Properties are read by name at run time, so any selected item that
                        // exposes EntryID can be used without casting to a specific Outlook item
                        // type.
                        string entryId = TryGetOutlookStringProperty(item, "EntryID");
                        if (!string.IsNullOrWhiteSpace(entryId))
                        {
                            targets.Add(new WorkflowTestTarget
                            {
                                EntryId = entryId,
                                Subject = TryGetOutlookStringProperty(item, "Subject"),
                                MessageClass = TryGetOutlookStringProperty(item, "MessageClass"),
                                ItemKind = GetWorkflowTestItemKind(item)
                            });
                        }
                    }
                    finally
                    {
                        ReleaseComObject(item);
                    }
                }
            }
            catch (Exception ex)
            {
                API.Logger?.Warn(ex, "Failed to read the Outlook selection for a workflow test.");
            }
            finally
            {
                // The selection and explorer are released in finally, also after an exception or
                // the early return with no selection.
                ReleaseComObject(selection);
                ReleaseComObject(explorer);
            }

            return targets;
        }

        /// <summary>
        /// Late-bound read of a string property; any failure or a non-string value gives null.
        /// </summary>
        private static string TryGetOutlookStringProperty(object item, string propertyName)
        {
            if (item == null)
            {
                return null;
            }

            try
            {
                // For a COM object, InvokeMember with GetProperty goes through IDispatch, so the
                // property is looked up by name at run time.
                object value = item.GetType().InvokeMember(
                    propertyName,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.GetProperty,
                    null,
                    item,
                    null);
                // A value that is not a string gives null through the as cast.
                return value as string;
            }
            catch
            {
                // Any exception, such as a property the item lacks, gives null instead of
                // escaping.
                return null;
            }
        }

        private static Dictionary<string, WorkflowTestTarget> BuildWorkflowTestTargetsByEntryId(List<WorkflowTestTarget> targets)
        {
            // Entry ids are compared ignoring case. A repeated id keeps the last target.
            Dictionary<string, WorkflowTestTarget> targetsByEntryId = new Dictionary<string, WorkflowTestTarget>(StringComparer.OrdinalIgnoreCase);
            foreach (WorkflowTestTarget target in targets)
            {
                targetsByEntryId[target.EntryId] = target;
            }

            return targetsByEntryId;
        }

        /// <summary>
        /// One-based positions, so the log numbers items the way the results section does.
        /// </summary>
        private static Dictionary<string, int> BuildWorkflowTestIndexesByEntryId(List<WorkflowTestTarget> targets)
        {
            Dictionary<string, int> indexesByEntryId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < targets.Count; index++)
            {
                // Targets [A, B] give A→1 and B→2. A repeated id keeps its last position.
                indexesByEntryId[targets[index].EntryId] = index + 1;
            }

            return indexesByEntryId;
        }

        private void AppendWorkflowTestProgress(
            WorkflowExecutionProgressUpdate update,
            Dictionary<string, WorkflowTestTarget> targetsByEntryId,
            Dictionary<string, int> targetIndexesByEntryId,
            HashSet<string> startedEntries)
        {
            string entryId = update?.Item?.SourceEntryId;
            // Updates without a source entry id, or updates that arrive after the dialog is
            // disposed, are dropped.
            if (IsDisposed || string.IsNullOrWhiteSpace(entryId))
            {
                return;
            }

            string log = _workflowTestLogBody;
            // HashSet.Add returns true only the first time an id is seen, so each item's header
            // line is written once.
            if (startedEntries.Add(entryId))
            {
                // For an id that was not captured, TryGetValue leaves target null and position 0,
                // so the header reads "[0/n]".
                targetsByEntryId.TryGetValue(entryId, out WorkflowTestTarget target);
                targetIndexesByEntryId.TryGetValue(entryId, out int position);
                // A blank line separates item sections. On an empty log this adds nothing, because
                // AppendLogLine returns the empty line alone.
                log = AppendLogLine(log, string.Empty);
                // The second of three targets gives "[2/3] " followed by its subject preview.
                log = AppendLogLine(log, string.Format(
                    CultureInfo.CurrentCulture,
                    "[{0}/{1}] {2}",
                    position,
                    targetsByEntryId.Count,
                    GetWorkflowTestSubjectPreview(target)));
            }

            // Only tool-trace updates add detail lines. Other kinds only add the item header the
            // first time the item is seen.
            if (update.Kind == WorkflowExecutionProgressKind.ToolTrace)
            {
                foreach (AgentToolCall toolCall in update.ConversationItem?.ToolCalls ?? Array.Empty<AgentToolCall>())
                {
                    // Tool calls are indented two spaces behind a dash, and results four spaces. A
                    // blank display text or summary falls back to the tool name.
                    log = AppendLogLine(log, "  - " + (NormalizeText(toolCall?.DisplayText) ?? toolCall?.Tool));
                }

                foreach (AgentToolResult toolResult in update.ConversationItem?.ToolResults ?? Array.Empty<AgentToolResult>())
                {
                    log = AppendLogLine(log, "    " + (NormalizeText(toolResult?.ResultSummary) ?? toolResult?.Tool));
                }
            }

            // The whole log is written back on every update, which also keeps the panel visible
            // and scrolled to the end.
            SetWorkflowTestLogContent(log);
        }

        private void AppendWorkflowTestResult(StringBuilder testLog, int position, WorkflowTestTarget target, WorkflowItemExecutionResult result)
        {
            testLog.AppendLine();
            // The caller supplies the position, and the section header shows the item kind, or the
            // message class when the kind is null.
            testLog.AppendLine(string.Format(
                CultureInfo.CurrentCulture,
                "{0}. {1} ({2})",
                position,
                GetWorkflowTestSubjectPreview(target),
                target?.ItemKind ?? target?.MessageClass));
            // A missing result, or one with no workflow runs, gets a single dash line.
            if (result == null || result.WorkflowResults.Count == 0)
            {
                testLog.AppendLine("   -");
                return;
            }

            foreach (WorkflowRunExecutionResult run in result.WorkflowResults)
            {
                WorkflowExecutionResult execution = run.ExecutionResult;
                // A failed run always reports Failed. Success with IsPaused reports Paused, and
                // success without it reports Succeeded.
                string status = !execution.Success ? "Failed" : execution.IsPaused ? "Paused" : "Succeeded";
                testLog.AppendLine("   " + GetWorkflowDisplayName(run.Workflow) + ": " + status);
                // A successful run shows its reply markdown, and a failed run its error message.
                // Nothing is written when NormalizeText gives null.
                string detail = NormalizeText(execution.Success ? execution.ReplyMarkdown : execution.ErrorMessage);
                if (detail != null)
                {
                    // Continuation lines of the detail get the same three-space indent as its
                    // first line.
                    testLog.AppendLine("   " + detail.Replace(Environment.NewLine, Environment.NewLine + "   "));
                }
            }
        }

        #endregion Workflows

        #region Learnings

        private void OnLearningsSelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateLearningSelectionUi();
        }

        private void OnLearningEditClicked(object sender, EventArgs e)
        {
            EditSelectedLearning();
        }

        private void OnLearningsListDoubleClick(object sender, EventArgs e)
        {
            EditSelectedLearning();
        }

        private void OnLearningDeleteClicked(object sender, EventArgs e)
        {
            LearningRecord learning = GetSelectedLearning();
            if (learning == null)
            {
                return;
            }

            // The learning is removed by name, and the status label is cleared so an earlier
            // rebuild message does not stay on screen.
            RemoveLearning(learning.Name);
            ReloadLearningsList();
            labelLearningsStatus.Text = string.Empty;
        }

        /// <summary>
        /// Clicking the sorted column flips the direction; another column sorts ascending, except
        /// the updated column, which starts with the newest entries.
        /// </summary>
        private void OnLearningsColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column == _learningsSortColumn)
            {
                _learningsSortAscending = !_learningsSortAscending;
            }
            else
            {
                _learningsSortColumn = e.Column;
                // Column 3 is the updated column, so a first click there sorts descending. Sorting
                // by column 0 ascending, clicking 0 gives descending, clicking 3 gives column 3
                // descending, and clicking 3 again gives ascending.
                _learningsSortAscending = e.Column != 3;
            }

            ReloadLearningsList();
        }

        private void OnShowAutomaticMailboxLearningsCheckedChanged(object sender, EventArgs e)
        {
            ReloadLearningsList();
        }

        private void OnManualSelfDescriptionEditClicked(object sender, EventArgs e)
        {
            OpenLargeTextEditor(txtManualSelfDescription, labelManualSelfDescriptionCaption.Text);
        }

        private void OnRefreshKnownFactsClicked(object sender, EventArgs e)
        {
            BeginRefreshKnownFactsFromDirectory();
        }

        private void OnAnalyzeSentItemsCheckedChanged(object sender, EventArgs e)
        {
            // Skipped while the dialog sets checkbox values itself, so only user changes refresh
            // the rebuild controls.
            if (!suppressLearningEvents)
            {
                UpdateSentItemsAnalysisRebuildUi();
            }
        }

        private void OnAnalyzeMailboxKnowledgeCheckedChanged(object sender, EventArgs e)
        {
            if (!suppressLearningEvents)
            {
                UpdateSentItemsAnalysisRebuildUi();
            }
        }

        /// <summary>
        /// Unticking pauses capture: a running scan is stopped at once and the paused flag is
        /// saved with the dialog. Ticking it again lets the add-in resume after the save.
        /// </summary>
        private void OnMailboxCaptureEnabledCheckedChanged(object sender, EventArgs e)
        {
            if (suppressLearningEvents)
            {
                return;
            }

            // EnsureProfileLearningsList runs before ProfileSettings is written.
            EnsureProfileLearningsList();
            ProfileSettings.MailMemoryCapturePaused = !chkMailboxCaptureEnabled.Checked;
            if (!chkMailboxCaptureEnabled.Checked && mailMemoryCaptureInProgress)
            {
                // With |=, MailMemoryCaptureStopped stays true once any cancel call returned true.
                // A later false result cannot clear it.
                MailMemoryCaptureStopped |= API.CancelMailMemoryCapture();
            }

            // The capture controls are refreshed from the current capture state whether or not a
            // cancel happened.
            ApplyMailMemoryCaptureState(API.CurrentMailMemoryCaptureState);
        }

        private async void OnRebuildProfileClicked(object sender, EventArgs e)
        {
            // Each button passes only its own mode's flag. A click on the other rebuild's button
            // while one runs does not cancel it, and the call then returns because
            // learningRebuildInProgress is set.
            await RunOrCancelLearningsRebuildAsync(
                SentItemsLearningImportMode.ManualSentItemsProfileRebuild,
                sentItemsProfileRebuildInProgress).ConfigureAwait(true);
        }

        private async void OnRebuildMailboxKnowledgeClicked(object sender, EventArgs e)
        {
            await RunOrCancelLearningsRebuildAsync(
                SentItemsLearningImportMode.ManualMailboxKnowledgeRebuild,
                mailboxKnowledgeRebuildInProgress).ConfigureAwait(true);
        }

        /// <summary>
        /// A second click on the running mode's button cancels it. Otherwise the runner gets the
        /// dialog's current (unsaved) settings; its state changes arrive through
        /// API.SentItemsLearningImportStateChanged, which also applies the result.
        /// </summary>
        private async Task RunOrCancelLearningsRebuildAsync(SentItemsLearningImportMode mode, bool cancelRunningMode)
        {
            if (cancelRunningMode)
            {
                // A rebuild this dialog started is cancelled through its own token. Any other
                // running rebuild is cancelled through API.
                if (learningsRebuildCancellationSource != null)
                {
                    learningsRebuildCancellationSource.Cancel();
                }
                else
                {
                    API.CancelSentItemsLearningImport();
                }

                return;
            }

            // Nothing starts without a runner, or while a rebuild is already running.
            if (sentItemsProfileRebuildRunner == null || learningRebuildInProgress)
            {
                return;
            }

            // All flags are set before the await, so the buttons and the progress callback treat
            // the rebuild as running for its whole length.
            CancellationTokenSource cancellationSource = new CancellationTokenSource();
            learningsRebuildCancellationSource = cancellationSource;
            learningRebuildInProgress = true;
            sentItemsProfileRebuildInProgress = mode == SentItemsLearningImportMode.ManualSentItemsProfileRebuild;
            mailboxKnowledgeRebuildInProgress = mode == SentItemsLearningImportMode.ManualMailboxKnowledgeRebuild;
            SetLearningsRebuildProgressVisible(true);
            labelLearningsStatus.Text = GetString("Options.Learnings.RebuildStatus");
            mailMemoryCaptureStatusOwned = false;
            UpdateSentItemsAnalysisRebuildUi();
            try
            {
                // A Progress instance created on the UI thread delivers reports there. Reports
                // that arrive after the dialog closes or after the rebuild ends are ignored.
                Progress<SentItemsLearningImportProgress> progress = new Progress<SentItemsLearningImportProgress>(report =>
                {
                    if (!IsDisposed && learningRebuildInProgress)
                    {
                        UpdateSentItemsRebuildProgress(report);
                    }
                });
                // The settings snapshots are taken once at the start, so edits made while the
                // rebuild runs do not reach it.
                await sentItemsProfileRebuildRunner(
                    CreateConnectionSettingsSnapshot(),
                    CreateProfileSettingsSnapshot(),
                    mode,
                    progress,
                    cancellationSource.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                API.Logger?.Info("Learnings rebuild was canceled from the settings dialog.");
                labelLearningsStatus.Text = GetString("Options.Learnings.RebuildCanceledStatus");
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Learnings rebuild from the settings dialog failed.");
                labelLearningsStatus.Text = GetString("Options.Learnings.RebuildFailedStatus");
            }
            finally
            {
                // The field is compared by reference first, so it is cleared only while it still
                // holds this run's source.
                if (learningsRebuildCancellationSource == cancellationSource)
                {
                    learningsRebuildCancellationSource = null;
                }

                cancellationSource.Dispose();
                if (!IsDisposed)
                {
                    // Runs in finally after success, cancellation or failure alike, unless the
                    // dialog was disposed. It applies the current import state from API.
                    ApplySentItemsLearningImportState(API.CurrentSentItemsLearningImportState);
                }
            }
        }

        /// <summary>
        /// Samples the stored mail once per dialog on a worker thread. The average per message is
        /// the formatted prompt size plus the run overhead, which ApplyMailMemoryKnowledgeBudgetEstimate
        /// divides the selected budget by.
        /// </summary>
        private void BeginMailMemoryKnowledgeBudgetEstimate()
        {
            // Runs at most once per dialog: any stored task, even one that failed, blocks another
            // start. Also skipped in the designer.
            if (_mailMemoryKnowledgeBudgetEstimateTask != null || isDesignEnvironment)
            {
                return;
            }

            _mailMemoryKnowledgeBudgetEstimateTask = Task.Run(() => ComputeMailMemoryKnowledgeBudgetEstimateStats());
            // The continuation runs on the default scheduler and posts its work to the UI thread,
            // which checks IsDisposed before touching the dialog.
            _ = _mailMemoryKnowledgeBudgetEstimateTask.ContinueWith(
                completed => API.PostToUiThread(() =>
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    // A faulted or cancelled task only logs a warning, and the stored stats stay
                    // unset. A cancelled task has no Exception, so the warning then carries none.
                    if (completed.Status != TaskStatus.RanToCompletion)
                    {
                        API.Logger?.Warn(completed.Exception?.GetBaseException(), "Failed to estimate the mailbox knowledge token budget.");
                        return;
                    }

                    // The stats are kept in a field as well as applied, so they can be used again
                    // without another sample.
                    _mailMemoryKnowledgeBudgetEstimateStats = completed.Result;
                    ApplyMailMemoryKnowledgeBudgetEstimate(completed.Result);
                }, "ApplyMailMemoryKnowledgeBudgetEstimate"),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }

        private static MailMemoryKnowledgeBudgetEstimateStats ComputeMailMemoryKnowledgeBudgetEstimateStats()
        {
            if (string.IsNullOrWhiteSpace(API.DatabasePath))
            {
                // Without a database path, the result is zero messages with a zero average.
                return new MailMemoryKnowledgeBudgetEstimateStats(0, 0m);
            }

            MailMemoryRepository repository = new MailMemoryRepository();
            int totalMessageCount = repository.CountAll();
            IReadOnlyList<MailMemoryRecord> sample = repository.ListForKnowledgeProcessing(MailMemoryKnowledgeEstimateSampleSize);
            if (totalMessageCount <= 0 || sample.Count == 0)
            {
                // An empty store or an empty sample returns the count with a zero average, which
                // keeps the division below from dividing by zero.
                return new MailMemoryKnowledgeBudgetEstimateStats(totalMessageCount, 0m);
            }

            PromptTokenEstimator estimator = new PromptTokenEstimator();
            long sampleTokens = 0;
            foreach (MailMemoryRecord record in sample)
            {
                // Each record is formatted the way it would be sent, with the body capped, and
                // tokens are counted on the formatted text. The estimate therefore includes the
                // formatter's headers and its length caps.
                sampleTokens += estimator.EstimateTextTokens(MailMemoryKnowledgeEmailFormatter.Format(
                    new MailMemoryKnowledgeEmail
                    {
                        MailMemoryId = record.MailMemoryId,
                        Origin = record.Origin,
                        FolderPath = record.FolderPath,
                        MessageDateUtc = record.MessageDateUtc,
                        Sender = record.Sender,
                        Recipients = record.Recipients,
                        Subject = record.Subject,
                        Body = record.Body
                    },
                    MailMemoryKnowledgeEstimateBodyCharacterCap,
                    MailMemoryKnowledgeEstimateBodyTailCharacterCap));
            }

            // The average is the sample's total tokens divided by its size, computed in decimal,
            // then multiplied by the run overhead multiplier. Three records with 1,000 tokens give
            // 333.33 per message before the multiplier, not a truncated 333.
            return new MailMemoryKnowledgeBudgetEstimateStats(
                totalMessageCount,
                (decimal)sampleTokens / sample.Count * MailMemoryKnowledgeEstimateRunOverheadMultiplier);
        }

        #endregion Learnings
    }

    /// <summary>
    /// Whether a provider's models can be listed from its service at run time; the local CLI only
    /// has the built-in list.
    /// </summary>
    internal static class ConnectionProviderMetadataModelCatalogExtensions
    {
        /// <summary>
        /// The provider is read from the descriptor returned for a null model id. Null metadata and
        /// the local CLI provider give false; any other provider gives true.
        /// </summary>
        public static bool SupportsRuntimeModelCatalog(this IConnectionProviderMetadata metadata)
        {
            return metadata != null && metadata.GetModelDescriptor(null).Provider != ConnectionProvider.OpenAiCodexLocal;
        }
    }
}
