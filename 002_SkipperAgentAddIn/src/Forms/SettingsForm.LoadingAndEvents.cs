/*
 * Loads the settings form's pages from saved settings, switches pages from the side navigation
 * buttons, tracks connection edits per provider, and turns the controls back into settings
 * snapshots when OK is clicked. Most pages fill their controls lazily: EnsurePageLoaded runs a
 * page's loader the first time that page is shown and records it in a per-page flag, and OK first
 * loads every page so that unvisited pages hold saved values rather than blank controls.
 * Connection edits are kept in pending dictionaries keyed by the current provider, so switching
 * providers keeps what was typed for the one being left. While the code itself writes to the
 * connection controls, suppressConnectionEvents makes the change handlers return early, so those
 * writes are not recorded as user edits. Shown subscribes to the mail-learning and mail-capture
 * state events, and Closed unsubscribes from them.
 */
using Skipper.Agent.AddIn.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Skipper.Agent.AddIn.Forms
{
    internal partial class SettingsForm : Form
    {
        /// <summary>
        /// Runs once per form. After the first call, advancedLimitsContentAttached makes later
        /// calls return at once, so the panel is never added to the group box twice or moved back
        /// to (16, 32) after a later layout change.
        /// </summary>
        private void EnsureAdvancedLimitsContentAttached()
        {
            if (this.advancedLimitsContentAttached)
            {
                return;
            }

            this.groupAdvancedLimits.Controls.Add(this.panelAdvancedLimitsContent);
            this.panelAdvancedLimitsContent.Location = new System.Drawing.Point(16, 32);
            this.advancedLimitsContentAttached = true;
        }

        /// <summary>
        /// Works the same way as the advanced-limits version: it places the usage-statistics panel
        /// inside its group box at (16, 32) on the first call only, and the flag makes every later
        /// call do nothing.
        /// </summary>
        private void EnsureUsageStatisticsContentAttached()
        {
            if (this.usageStatisticsContentAttached)
            {
                return;
            }

            this.groupUsageStatistics.Controls.Add(this.panelUsageStatisticsContent);
            this.panelUsageStatisticsContent.Location = new System.Drawing.Point(16, 32);
            this.usageStatisticsContentAttached = true;
        }

        /// <summary>
        /// Connection is also the default branch, so any enum value not listed above selects the
        /// connection tab. EnsurePageLoaded treats unknown values the same way.
        /// </summary>
        private TabPage GetTabPage(SettingsFormPage page)
        {
            switch (page)
            {
                case SettingsFormPage.Permissions:
                    return this.tabPermissions;
                case SettingsFormPage.Workflows:
                    return this.tabWorkflows;
                case SettingsFormPage.Learnings:
                    return this.tabLearnings;
                case SettingsFormPage.General:
                    return this.tabGeneral;
                case SettingsFormPage.Logging:
                    return this.tabLogging;
                case SettingsFormPage.About:
                    return this.tabAbout;
                case SettingsFormPage.Connection:
                default:
                    return this.tabConnection;
            }
        }

        /// <summary>
        /// Flat buttons, a fixed size mode and a header height of one pixel shrink the tab strip so
        /// that it takes almost no space. The configured side buttons then act as the visible way
        /// to change pages.
        /// </summary>
        private void InitializeNavigation()
        {
            this.tabControlMain.Appearance = TabAppearance.FlatButtons;
            this.tabControlMain.ItemSize = new System.Drawing.Size(0, 1);
            this.tabControlMain.Multiline = true;
            this.tabControlMain.SizeMode = TabSizeMode.Fixed;
            this.ConfigureNavigationButton(this.btnNavConnection);
            this.ConfigureNavigationButton(this.btnNavPermissions);
            this.ConfigureNavigationButton(this.btnNavWorkflows);
            this.ConfigureNavigationButton(this.btnNavLearnings);
            this.ConfigureNavigationButton(this.btnNavGeneral);
            this.ConfigureNavigationButton(this.btnNavLogging);
            this.ConfigureNavigationButton(this.btnNavAbout);
        }

        /// <summary>
        /// Returns early in the designer, so the image catalog is used only at run time. Each
        /// navigation button gets its icon from the catalog by file name.
        /// </summary>
        private void InitializeNavigationImages()
        {
            if (this.isDesignEnvironment)
            {
                return;
            }

            this.btnNavConnection.Image = Images.AddInImageCatalog.GetNavigationImage("nav-connection.png");
            this.btnNavPermissions.Image = Images.AddInImageCatalog.GetNavigationImage("nav-permissions.png");
            this.btnNavWorkflows.Image = Images.AddInImageCatalog.GetNavigationImage("nav-workflows.png");
            this.btnNavLearnings.Image = Images.AddInImageCatalog.GetNavigationImage("nav-learnings.png");
            this.btnNavGeneral.Image = Images.AddInImageCatalog.GetNavigationImage("nav-general.png");
            this.btnNavLogging.Image = Images.AddInImageCatalog.GetNavigationImage("nav-logging.png");
            this.btnNavAbout.Image = Images.AddInImageCatalog.GetNavigationImage("nav-about.png");
        }

        /// <summary>
        /// Called only from EnsurePageLoaded for the About page, so the logo is fetched the first
        /// time that page is opened, not when the form is built.
        /// </summary>
        private void InitializeAboutImage()
        {
            if (this.isDesignEnvironment)
            {
                return;
            }

            this.pictureAboutLogo.Image = Images.AddInImageCatalog.GetAboutBrandImage();
        }

        /// <summary>
        /// The items are cleared first so that calling this again does not add duplicates.
        /// LoadConnectionSettings sets SelectedIndex from ProviderToIndex, so the position of each
        /// of these five names is the index that stands for that provider, and reordering them
        /// changes which provider is shown.
        /// </summary>
        private void InitializeConnectionChoices()
        {
            this.cmbProvider.Items.Clear();
            this.cmbProvider.Items.Add("OpenAI");
            this.cmbProvider.Items.Add("OpenAI Codex (Local)");
            this.cmbProvider.Items.Add("Anthropic");
            this.cmbProvider.Items.Add("Gemini");
            this.cmbProvider.Items.Add("Qwen");
            // The reasoning list only allows choices from the list. The model and speech-model
            // boxes are editable, so a model id that is not in the list can be typed, and entries
            // that are in the list are suggested as the user types.
            this.cmbReasoningProfile.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbModel.DropDownStyle = ComboBoxStyle.DropDown;
            this.cmbModel.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            this.cmbModel.AutoCompleteSource = AutoCompleteSource.ListItems;
            this.cmbSpeechModel.DropDownStyle = ComboBoxStyle.DropDown;
            this.cmbSpeechModel.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            this.cmbSpeechModel.AutoCompleteSource = AutoCompleteSource.ListItems;
            this.ReloadReasoningChoices();
        }

        /// <summary>
        /// The order of the two items matters: LoadPermissionSettings selects index 1 for full
        /// access and index 0 for every other mode.
        /// </summary>
        private void InitializePermissionChoices()
        {
            this.cmbPermissionMode.Items.Clear();
            this.cmbPermissionMode.Items.Add(this.GetString("Options.Permissions.Mode.Default"));
            this.cmbPermissionMode.Items.Add(this.GetString("Options.Permissions.Mode.FullAccess"));
        }

        /// <summary>
        /// Clears columns and rows first, so a second call rebuilds the grid instead of adding to
        /// it. The five rows are added in a fixed order, and LoadPermissionSettings writes each
        /// saved behavior by row index 0 to 4, so a new action needs a row here and a matching
        /// index there.
        /// </summary>
        private void InitializePermissionGrid()
        {
            this.gridPermissionRules.Columns.Clear();
            this.gridPermissionRules.Rows.Clear();
            this.gridPermissionRules.MultiSelect = false;
            this.gridPermissionRules.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // With header visual styles turned off, the header colors set below are used instead
            // of the system theme.
            this.gridPermissionRules.EnableHeadersVisualStyles = false;
            this.gridPermissionRules.BackgroundColor = System.Drawing.SystemColors.Window;
            this.gridPermissionRules.GridColor = System.Drawing.SystemColors.ControlLight;
            this.gridPermissionRules.DefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.gridPermissionRules.DefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.gridPermissionRules.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            this.gridPermissionRules.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            this.gridPermissionRules.ColumnHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Control;
            this.gridPermissionRules.ColumnHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.ControlText;

            // Fill weights of 62 and 38 split the grid width about 62% to 38% between action and
            // behavior. Sorting is turned off in both columns, so the rows stay in the order that
            // the index-based loading expects.
            DataGridViewTextBoxColumn actionColumn = new DataGridViewTextBoxColumn
            {
                HeaderText = this.GetString("Options.Permissions.ActionColumn"),
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 62F,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };

            DataGridViewComboBoxColumn behaviorColumn = new DataGridViewComboBoxColumn
            {
                HeaderText = this.GetString("Options.Permissions.BehaviorColumn"),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 38F,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                FlatStyle = FlatStyle.Flat,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // The combo cells hold the localized display strings. Every value placed in a behavior
            // cell, including the starting values of the rows below, must equal one of these three
            // items, or the grid rejects it as an invalid cell value.
            behaviorColumn.Items.Add(this.GetString("Options.Permissions.Behavior.Allow"));
            behaviorColumn.Items.Add(this.GetString("Options.Permissions.Behavior.Deny"));
            behaviorColumn.Items.Add(this.GetString("Options.Permissions.Behavior.Prompt"));

            this.gridPermissionRules.Columns.Add(actionColumn);
            this.gridPermissionRules.Columns.Add(behaviorColumn);

            // These starting behaviors only fill the grid until LoadPermissionSettings replaces
            // them with the saved rules.
            this.gridPermissionRules.Rows.Add(this.GetString("Options.Permissions.Action.MoveOutlook"), this.GetString("Options.Permissions.Behavior.Prompt"));
            this.gridPermissionRules.Rows.Add(this.GetString("Options.Permissions.Action.SendOutlook"), this.GetString("Options.Permissions.Behavior.Prompt"));
            this.gridPermissionRules.Rows.Add(this.GetString("Options.Permissions.Action.DeleteOutlook"), this.GetString("Options.Permissions.Behavior.Prompt"));
            this.gridPermissionRules.Rows.Add(this.GetString("Options.Permissions.Action.RunPowerShell"), this.GetString("Options.Permissions.Behavior.Prompt"));
            this.gridPermissionRules.Rows.Add(this.GetString("Options.Permissions.Action.RunScripts"), this.GetString("Options.Permissions.Behavior.Allow"));
        }

        /// <summary>
        /// The text of these items has to match what GetLookbackDisplayValue returns, because
        /// LoadLearningsSettings selects the lookback period by item value.
        /// </summary>
        private void InitializeLookbackChoices()
        {
            this.cmbSentItemsLookback.Items.Clear();
            this.cmbSentItemsLookback.Items.Add("3 months");
            this.cmbSentItemsLookback.Items.Add("6 months");
            this.cmbSentItemsLookback.Items.Add("12 months");
        }

        /// <summary>
        /// Gives each side button a borderless flat look with its icon before its left-aligned text
        /// and 12 pixels of left padding. Turning off the visual-style back color lets an
        /// explicitly set BackColor show on the button.
        /// </summary>
        private void ConfigureNavigationButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.ImageAlign = ContentAlignment.MiddleLeft;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            button.Padding = new Padding(12, 0, 0, 0);
            button.UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// Fills every section at once, except the About image. It does not set any of the per-page
        /// loaded flags, so a later EnsurePageLoaded call still runs that page's loader again. The
        /// profile step covers both the Learnings and the General pages.
        /// </summary>
        private void LoadSettings()
        {
            this.LoadLoggingSettings();
            this.LoadConnectionSettings();
            this.LoadPermissionSettings();
            this.LoadWorkflowSettings();
            this.LoadProfileSettings();
        }

        /// <summary>
        /// Called by OK before the snapshots are built, so every page that was never opened is
        /// first filled from the saved settings.
        /// </summary>
        private void EnsureAllPagesLoaded()
        {
            this.EnsurePageLoaded(SettingsFormPage.Connection);
            this.EnsurePageLoaded(SettingsFormPage.Permissions);
            this.EnsurePageLoaded(SettingsFormPage.Workflows);
            this.EnsurePageLoaded(SettingsFormPage.Learnings);
            this.EnsurePageLoaded(SettingsFormPage.General);
            this.EnsurePageLoaded(SettingsFormPage.Logging);
            this.EnsurePageLoaded(SettingsFormPage.About);
        }

        /// <summary>
        /// Each branch returns early once its flag is set. The flag is set only after the loader
        /// returns, so a loader that throws leaves the flag false, and the next visit to that page
        /// tries to load it again.
        /// </summary>
        private void EnsurePageLoaded(SettingsFormPage page)
        {
            switch (page)
            {
                case SettingsFormPage.Permissions:
                    if (this.permissionsPageLoaded)
                    {
                        return;
                    }

                    this.LoadPermissionSettings();
                    this.permissionsPageLoaded = true;
                    return;
                case SettingsFormPage.Workflows:
                    if (this.workflowsPageLoaded)
                    {
                        return;
                    }

                    this.LoadWorkflowSettings();
                    this.workflowsPageLoaded = true;
                    return;
                case SettingsFormPage.Learnings:
                    if (this.learningsPageLoaded)
                    {
                        return;
                    }

                    this.LoadLearningsSettings();
                    this.learningsPageLoaded = true;
                    return;
                case SettingsFormPage.General:
                    if (this.generalPageLoaded)
                    {
                        return;
                    }

                    this.LoadGeneralSettings();
                    this.generalPageLoaded = true;
                    return;
                case SettingsFormPage.Logging:
                    if (this.loggingPageLoaded)
                    {
                        return;
                    }

                    this.LoadLoggingSettings();
                    this.loggingPageLoaded = true;
                    return;
                case SettingsFormPage.About:
                    if (this.aboutPageLoaded)
                    {
                        return;
                    }

                    this.InitializeAboutImage();
                    this.aboutPageLoaded = true;
                    return;
                case SettingsFormPage.Connection:
                default:
                    if (this.connectionPageLoaded)
                    {
                        return;
                    }

                    this.LoadConnectionSettings();
                    this.connectionPageLoaded = true;
                    return;
            }
        }

        /// <summary>
        /// Copies the six log-level switches onto their checkboxes, with no cross-checks between
        /// levels.
        /// </summary>
        private void LoadLoggingSettings()
        {
            this.chkTrace.Checked = this.LoggingSettings.TraceEnabled;
            this.chkDebug.Checked = this.LoggingSettings.DebugEnabled;
            this.chkInfo.Checked = this.LoggingSettings.InfoEnabled;
            this.chkWarn.Checked = this.LoggingSettings.WarnEnabled;
            this.chkError.Checked = this.LoggingSettings.ErrorEnabled;
            this.chkFatal.Checked = this.LoggingSettings.FatalEnabled;
        }

        /// <summary>
        /// The event-suppression flag is set before the combo and text writes, so the change
        /// handlers do not store these programmatic values as edits. It is cleared again before
        /// UpdateConnectionPage runs. The API key and the model come from the pending per-provider
        /// state, not straight from ConnectionSettings.
        /// </summary>
        private void LoadConnectionSettings()
        {
            this.suppressConnectionEvents = true;
            this.currentProvider = this.ConnectionSettings.CurrentProvider;
            this.cmbProvider.SelectedIndex = this.ProviderToIndex(this.currentProvider);
            this.SetSelectedReasoningProfile(this.ConnectionSettings.DefaultReasoningProfile);
            this.txtApiKey.Text = this.GetPendingApiKey(this.currentProvider) ?? string.Empty;
            this.LoadModelChoicesAsync(this.currentProvider, this.GetPendingModel(this.currentProvider));
            this.LoadSpeechModelChoices(this.currentProvider);
            this.LoadAdvancedLimitsControls(this.currentProvider);
            this.LoadConnectionUsageGrid();
            this.suppressConnectionEvents = false;
            this.UpdateConnectionPage();
        }

        /// <summary>
        /// The row indices 0 to 4 follow the row order used in InitializePermissionGrid. On every
        /// load the session summary is reset to "none" and the clear button is disabled, whatever
        /// remembered choices a session may hold.
        /// </summary>
        private void LoadPermissionSettings()
        {
            this.cmbPermissionMode.SelectedIndex = this.PermissionSettings.DefaultMode == Agent.Core.PermissionMode.FullAccess ? 1 : 0;
            this.chkProviderBuiltInWebSearch.Checked = this.PermissionSettings.AllowProviderBuiltInWebSearch;
            this.SetPermissionRowBehavior(0, this.PermissionSettings.MoveOutlookItems);
            this.SetPermissionRowBehavior(1, this.PermissionSettings.SendOutlookItems);
            this.SetPermissionRowBehavior(2, this.PermissionSettings.DeleteOutlookItemsOrFolders);
            this.SetPermissionRowBehavior(3, this.PermissionSettings.RunPowerShell);
            this.SetPermissionRowBehavior(4, this.PermissionSettings.RunGeneratedScripts);
            this.labelSessionRemembers.Text = this.GetString("Options.Permissions.SessionSummary.None");
            this.btnClearSessionRemembers.Enabled = false;
            this.UpdatePermissionModeUi();
        }

        private void LoadProfileSettings()
        {
            this.LoadLearningsSettings();
            this.LoadGeneralSettings();
        }

        private void LoadGeneralSettings()
        {
            this.chkStartFreshChatOnOutlookStartup.Checked = this.ProfileSettings.StartEachOutlookSessionWithFreshChat;
        }

        private void LoadLearningsSettings()
        {
            // Turns the saved capture-paused flag around: capture is shown as enabled when it is
            // not paused.
            this.txtManualSelfDescription.Text = NormalizeMultilineTextForEditing(this.ProfileSettings.ManualSelfDescription);
            this.EnsureProfileLearningsList();
            this.ReloadLearningsList();
            this.chkAnalyzeSentItems.Checked = this.ProfileSettings.AnalyzeSentItemsToImproveStyle;
            this.chkAnalyzeMailboxKnowledge.Checked = this.ProfileSettings.AnalyzeMailboxKnowledge;
            this.SetMailboxCaptureEnabledChecked(!this.ProfileSettings.MailMemoryCapturePaused);
            this.cmbSentItemsLookback.SelectedItem = this.GetLookbackDisplayValue(this.ProfileSettings.SentItemsLookbackMonths);
            // The saved count is clamped into the control's range before it is assigned, because
            // assigning a value outside Minimum to Maximum throws. For example, with a maximum of
            // 500 and a saved value of 800, the control shows 500.
            this.numericSentItemsMessageCount.Value = Math.Max(this.numericSentItemsMessageCount.Minimum, Math.Min(this.numericSentItemsMessageCount.Maximum, this.ProfileSettings.SentItemsMaxMessagesForAnalysis));
            // The token budget is stored in tokens and shown in millions, so it goes through
            // ToTokenBudgetMillions, and the estimate label is refreshed from the new value.
            this.numericMailMemoryKnowledgeTokenBudgetMillions.Value = this.ToTokenBudgetMillions(this.ProfileSettings.MailMemoryKnowledgeTokenBudgetTokens);
            this.UpdateMailMemoryKnowledgeBudgetEstimate();
            this.labelLastAnalysisValue.Text = this.FormatAnalysisValue(this.lastSentItemsAnalysisUtc);
            this.labelAnalysisProviderValue.Text = this.FormatValue(this.lastSentItemsAnalysisProvider);
            this.ApplySentItemsLearningImportState(Utils.API.CurrentSentItemsLearningImportState);
            // Shows the paused status only when no sent-items rebuild and no mailbox capture is
            // running, so a running operation keeps its own status text. Setting
            // mailMemoryCaptureStatusOwned marks the status label as being used for mail-capture
            // status.
            if (!this.sentItemsProfileRebuildInProgress && !this.mailMemoryCaptureInProgress && this.ProfileSettings.MailMemoryCapturePaused)
            {
                this.labelLearningsStatus.Text = this.GetString("Options.Learnings.MailboxCapturePausedStatus");
                this.mailMemoryCaptureStatusOwned = true;
            }
        }

        /// <summary>
        /// Rebuilds the workflow list first, then updates the controls that depend on which
        /// workflow is selected.
        /// </summary>
        private void LoadWorkflowSettings()
        {
            this.ReloadWorkflowList();
            this.UpdateWorkflowSelectionUi();
        }

        private void OnOkClicked(object sender, EventArgs e)
        {
            // All pages must be loaded before the snapshots below, or a page that was never opened
            // would be saved from empty controls.
            this.EnsureAllPagesLoaded();
            // A list-only combo (the borrowed speech choice) raises no TextChanged under Mono, so
            // what the connection page shows is taken over here, as the connection test does.
            this.CaptureCurrentConnectionSelections();

            // Logging levels are read straight from the checkboxes. Connection, permission,
            // workflow and profile settings are each rebuilt by their own snapshot method, and
            // each property is replaced by a new object.
            this.LoggingSettings = new Agent.DataAccess.LoggingLevelSettings
            {
                TraceEnabled = chkTrace.Checked,
                DebugEnabled = chkDebug.Checked,
                InfoEnabled = chkInfo.Checked,
                WarnEnabled = chkWarn.Checked,
                ErrorEnabled = chkError.Checked,
                FatalEnabled = chkFatal.Checked
            };

            this.ConnectionSettings = this.CreateConnectionSettingsSnapshot();
            this.PermissionSettings = this.CreatePermissionSettingsSnapshot();
            this.WorkflowDefinitions = this.CreateWorkflowDefinitionsSnapshot();
            this.ProfileSettings = this.CreateProfileSettingsSnapshot();
        }

        /// <summary>
        /// Each button first makes sure its page is loaded and then selects it. A sender that
        /// matches none of the first six buttons falls through to the About page.
        /// </summary>
        private void OnNavigationClicked(object sender, EventArgs e)
        {
            if (sender == this.btnNavConnection)
            {
                this.EnsurePageLoaded(SettingsFormPage.Connection);
                this.SelectPage(this.tabConnection, this.btnNavConnection);
                return;
            }

            if (sender == this.btnNavPermissions)
            {
                this.EnsurePageLoaded(SettingsFormPage.Permissions);
                this.SelectPage(this.tabPermissions, this.btnNavPermissions);
                return;
            }

            if (sender == this.btnNavWorkflows)
            {
                this.EnsurePageLoaded(SettingsFormPage.Workflows);
                this.SelectPage(this.tabWorkflows, this.btnNavWorkflows);
                return;
            }

            if (sender == this.btnNavLearnings)
            {
                this.EnsurePageLoaded(SettingsFormPage.Learnings);
                this.SelectPage(this.tabLearnings, this.btnNavLearnings);
                return;
            }

            if (sender == this.btnNavGeneral)
            {
                this.EnsurePageLoaded(SettingsFormPage.General);
                this.SelectPage(this.tabGeneral, this.btnNavGeneral);
                return;
            }

            if (sender == this.btnNavLogging)
            {
                this.EnsurePageLoaded(SettingsFormPage.Logging);
                this.SelectPage(this.tabLogging, this.btnNavLogging);
                return;
            }

            this.EnsurePageLoaded(SettingsFormPage.About);
            this.SelectPage(this.tabAbout, this.btnNavAbout);
        }

        private void OnProviderSelectionChanged(object sender, EventArgs e)
        {
            if (this.suppressConnectionEvents)
            {
                return;
            }

            // The outgoing provider's edits are saved before currentProvider changes. Its advanced
            // limits are read against its own pending model, so the values on screen are stored
            // under the provider they belong to.
            this.CaptureCurrentConnectionSelections();
            this.pendingAdvancedLimits[this.currentProvider] = this.ReadAdvancedLimitsFromControls(this.currentProvider, this.pendingModelIds[this.currentProvider]);

            this.currentProvider = this.GetSelectedProvider();
            // Fills the controls for the new provider while events are suppressed, so the new
            // provider's values are not written back as edits. After that, the page is refreshed
            // once.
            this.suppressConnectionEvents = true;
            this.txtApiKey.Text = this.GetPendingApiKey(this.currentProvider) ?? string.Empty;
            this.LoadModelChoicesAsync(this.currentProvider, this.GetPendingModel(this.currentProvider));
            this.LoadSpeechModelChoices(this.currentProvider);
            this.LoadAdvancedLimitsControls(this.currentProvider);
            this.suppressConnectionEvents = false;
            this.UpdateConnectionPage();
        }

        private void OnApiKeyTextChanged(object sender, EventArgs e)
        {
            if (this.suppressConnectionEvents)
            {
                return;
            }

            // Each provider keeps its own pending key, so a key typed here stays with the current
            // provider when the user switches providers.
            this.pendingApiKeys[this.currentProvider] = this.GetCurrentEditableApiKey();
            this.UpdateConnectionStatus();
        }

        private void OnModelTextChanged(object sender, EventArgs e)
        {
            if (this.suppressConnectionEvents)
            {
                return;
            }

            // Reads the limits on screen against the model that was selected before this change,
            // because they were shown for that model.
            string previousCatalogModel = this.GetPendingModel(this.currentProvider);
            Agent.DataAccess.ConnectionAdvancedLimits advancedLimitsFromControls = this.ReadAdvancedLimitsFromControls(
                this.currentProvider,
                previousCatalogModel);
            string selectedModel = this.NormalizeModel(this.currentProvider, this.cmbModel.Text);
            this.pendingModelIds[this.currentProvider] = selectedModel;
            // If the limits on screen still equal the previous model's catalog defaults, the new
            // model's catalog defaults replace them. If the user changed them, the custom values
            // are kept. For example, if the previous model's default of X is still shown, the new
            // model's default appears; if the user had typed Y, Y stays.
            this.pendingAdvancedLimits[this.currentProvider] = this.AreAdvancedLimitsEquivalent(
                advancedLimitsFromControls,
                this.GetCatalogAdvancedLimits(this.currentProvider, previousCatalogModel))
                ? this.GetCatalogAdvancedLimits(this.currentProvider, selectedModel)
                : advancedLimitsFromControls;
            this.LoadAdvancedLimitsControls(this.currentProvider);
            this.UpdateConnectionPage();
        }

        private void OnSpeechModelTextChanged(object sender, EventArgs e)
        {
            if (this.suppressConnectionEvents)
            {
                return;
            }

            // A provider with its own speech model stores the typed model id after normalizing it.
            // Otherwise speech is borrowed from another provider, so the selected speech provider
            // and its model are both stored.
            var resolver = Agent.DataAccess.ConnectionProviderMetadataResolver.Resolve(this.currentProvider);
            if (resolver.SupportsSpeechModel())
            {
                this.pendingSpeechModelIds[this.currentProvider] = this.NormalizeSpeechModel(this.currentProvider, this.cmbSpeechModel.Text);
                return;
            }

            this.pendingSpeechProviders[this.currentProvider] = this.GetSelectedBorrowedSpeechProvider();
            this.pendingSpeechModelIds[this.currentProvider] = this.GetSelectedBorrowedSpeechModel();
        }

        private void OnAdvancedLimitsTextChanged(object sender, EventArgs e)
        {
            if (this.suppressConnectionEvents)
            {
                return;
            }

            // Each edit stores the current control values as that provider's pending limits, read
            // against its pending model.
            this.pendingAdvancedLimits[this.currentProvider] = this.ReadAdvancedLimitsFromControls(
                this.currentProvider,
                this.GetPendingModel(this.currentProvider));
        }

        /// <summary>
        /// Flips the section's expanded state and lays out the connection page again. The
        /// usage-statistics toggle below works the same way.
        /// </summary>
        private void OnAdvancedLimitsToggleClicked(object sender, EventArgs e)
        {
            this.advancedLimitsExpanded = !this.advancedLimitsExpanded;
            this.ApplyConnectionSectionLayout();
        }

        /// <summary>
        /// Replaces the single setup-action button with a flow panel in column 1, row 0 of the
        /// API-key row. The old button is removed and hidden, and setup actions are then resolved
        /// from each clicked control's Tag.
        /// </summary>
        private void InitializeProviderSetupActionsPanel()
        {
            this.providerSetupActionsPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Left,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 2, 12, 2),
                Name = "providerSetupActionsPanel"
            };

            this.panelProviderApiKeyRow.Controls.Remove(this.btnProviderSetupAction);
            this.btnProviderSetupAction.Visible = false;

            this.panelProviderApiKeyRow.Controls.Add(this.providerSetupActionsPanel, 1, 0);
        }

        private void OnUsageStatisticsToggleClicked(object sender, EventArgs e)
        {
            this.usageStatisticsExpanded = !this.usageStatisticsExpanded;
            this.ApplyConnectionSectionLayout();
        }

        /// <summary>
        /// After the connection tab is resized, the speech-model header is laid out before the
        /// other sections of the page.
        /// </summary>
        private void OnConnectionTabSizeChanged(object sender, EventArgs e)
        {
            this.UpdateSpeechModelHeaderLayout();
            this.ApplyConnectionSectionLayout();
        }

        /// <summary>
        /// Drops any custom limits and goes back to the catalog defaults for the provider's pending
        /// model, then shows them again.
        /// </summary>
        private void OnResetAdvancedLimitsClicked(object sender, EventArgs e)
        {
            this.pendingAdvancedLimits[this.currentProvider] = this.GetCatalogAdvancedLimits(this.currentProvider, this.GetPendingModel(this.currentProvider));
            this.LoadAdvancedLimitsControls(this.currentProvider);
        }

        private async void OnTestConnectionClicked(object sender, EventArgs e)
        {
            // The current selections are saved first, so the test uses what the page shows,
            // including edits no change event has stored. The last validation is cleared before
            // any early return, so a failed or skipped test never leaves an older success on
            // record.
            this.CaptureCurrentConnectionSelections();
            string apiKey = this.GetPendingApiKey(this.currentProvider);
            Agent.DataAccess.ConnectionSettings pendingSettings = this.CreateConnectionSettingsSnapshotFromPendingState();
            this.successfulConnectionValidation = null;

            var metadata = Agent.DataAccess.ConnectionProviderMetadataResolver.Resolve(this.currentProvider);
            if (!metadata.IsConfigured(pendingSettings))
            {
                this.SetConnectionStatus(this.GetString("Options.Connection.Status.MissingKey"), false);
                return;
            }

            // Uses the cached integration if there is one, otherwise asks the resolver. If no
            // resolver exists, or it returns null, the page reports that the provider is not
            // implemented.
            IConnectionProviderIntegration integration = this.currentProviderIntegration
                ?? this.connectionProviderIntegrationResolver?.Resolve(this.currentProvider);
            if (integration == null)
            {
                this.SetConnectionStatus(this.GetString("Options.Connection.Status.NotImplemented"), false);
                return;
            }

            this.btnTestConnection.Enabled = false;
            this.SetConnectionValidationProgressVisible(true);
            this.SetConnectionStatus(this.GetConnectionTestingStatusText(pendingSettings));

            try
            {
                // ConfigureAwait(true) continues on the UI context, so the status, progress and
                // button updates after the await run on the form's thread.
                var result = await integration
                    .TestConnectionAsync(pendingSettings, System.Threading.CancellationToken.None)
                    .ConfigureAwait(true);
                // The status shows as successful only when there is no failure and no speech
                // warning. A speech warning alone still counts as a working connection below, but
                // the speech part is not recorded.
                this.SetConnectionStatus(
                    this.GetConnectionStatusText(result),
                    result != null && result.FailureKind == Agent.Core.ProviderConnectionFailureKind.None && !result.HasSpeechWarning);
                if (result != null &&
                    result.FailureKind == Agent.Core.ProviderConnectionFailureKind.None)
                {
                    // For the local provider, an empty model list is filled again after a
                    // successful test. The model reported by the result is preferred over the
                    // pending one.
                    if (this.currentProvider == Agent.Core.ConnectionProvider.OpenAiCodexLocal &&
                        this.cmbModel.Items.Count == 0)
                    {
                        this.LoadModelChoicesAsync(this.currentProvider, result.Model ?? this.pendingModelIds[this.currentProvider]);
                    }

                    Agent.DataAccess.ResolvedVoiceInputRoute resolvedSpeech = Agent.DataAccess.ConnectionVoiceInputResolver.Resolve(
                        pendingSettings,
                        this.currentProvider);
                    bool speechValidated = !result.HasSpeechWarning;
                    // Stores fingerprints of the chat and speech API keys rather than the keys
                    // themselves. The speech fields stay null unless speech passed the test and a
                    // speech route was resolved. The timestamp uses the round-trip "O" format with
                    // the invariant culture.
                    this.successfulConnectionValidation = new Agent.DataAccess.ConnectionValidationState
                    {
                        Provider = this.currentProvider,
                        Model = this.pendingModelIds[this.currentProvider],
                        SpeechProvider = speechValidated && resolvedSpeech.IsAvailable ? resolvedSpeech.SpeechProvider : (Agent.Core.ConnectionProvider?)null,
                        SpeechModel = speechValidated && resolvedSpeech.IsAvailable ? resolvedSpeech.SpeechModel : null,
                        SpeechApiKeyFingerprint = speechValidated && resolvedSpeech.IsAvailable
                            ? Agent.DataAccess.ConnectionStateEvaluator.ComputeApiKeyFingerprint(resolvedSpeech.ApiKey)
                            : null,
                        ApiKeyFingerprint = Agent.DataAccess.ConnectionStateEvaluator.ComputeApiKeyFingerprint(apiKey),
                        ValidatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    };
                }
                else
                {
                    this.successfulConnectionValidation = null;
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown as a failed request with its message and clears the
                // validation. The finally block then hides the progress and enables the button
                // again, whatever the outcome.
                this.SetConnectionStatus(this.AppendConnectionStatusDetail(this.GetString("Options.Connection.Status.TestFailedRequest"), ex.Message), false);
                this.successfulConnectionValidation = null;
            }
            finally
            {
                this.SetConnectionValidationProgressVisible(false);
                this.btnTestConnection.Enabled = true;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While a workflow test is running, closing is cancelled and the test is asked to
            // stop. closeAfterWorkflowTestStops records that the form should close once it has
            // stopped.
            if (this.workflowTestInProgress)
            {
                this.closeAfterWorkflowTestStops = true;
                this.RequestWorkflowTestCancellation();
                e.Cancel = true;
            }

            // Cancels any model-list load in progress, even when closing was just cancelled above,
            // and then lets the base class raise FormClosing.
            this.modelChoicesLoadCancellationSource?.Cancel();
            base.OnFormClosing(e);
        }

        private void OnSettingsFormLoad(object sender, EventArgs e)
        {
            // Logs the time since ShowDialog started, using 0 when there is no stopwatch.
            Utils.API.Logger?.Info("Settings dialog Load fired after {0} ms from ShowDialog.", this.showDialogStopwatch?.ElapsedMilliseconds ?? 0L);
        }

        private void OnSettingsFormShown(object sender, EventArgs e)
        {
            Stopwatch initializationStopwatch = Stopwatch.StartNew();
            // Subscribes first and then applies the current states, so a change made before the
            // subscription is still shown.
            Utils.API.SentItemsLearningImportStateChanged += this.OnSentItemsLearningImportStateChanged;
            Utils.API.MailMemoryCaptureStateChanged += this.OnMailMemoryCaptureStateChanged;
            this.ApplySentItemsLearningImportState(Utils.API.CurrentSentItemsLearningImportState);
            this.ApplyMailMemoryCaptureState(Utils.API.CurrentMailMemoryCaptureState);
            this.SelectInitialPage(this.requestedInitialPage);
            Utils.API.Logger?.Info("Settings dialog Shown fired after {0} ms from ShowDialog.", this.showDialogStopwatch?.ElapsedMilliseconds ?? 0L);

            Utils.API.Logger?.Info("Options dialog shown initialization finished in {0} ms before known-facts seeding.", initializationStopwatch.ElapsedMilliseconds);
            // Starts seeding known facts and does not wait for it, so the last log entry measures
            // only the work done before seeding.
            this.BeginSeedKnownFactsFromDirectory(initializationStopwatch);
            Utils.API.Logger?.Info("Options dialog shown workflow finished in {0} ms without waiting for known-facts seeding.", initializationStopwatch.ElapsedMilliseconds);
        }

        private void OnSettingsFormClosed(object sender, FormClosedEventArgs e)
        {
            // These events are reached through the type rather than through an instance, so
            // unsubscribing here stops a closed form from receiving state updates and from being
            // kept reachable by the handlers.
            Utils.API.SentItemsLearningImportStateChanged -= this.OnSentItemsLearningImportStateChanged;
            Utils.API.MailMemoryCaptureStateChanged -= this.OnMailMemoryCaptureStateChanged;
        }

        private void OnSentItemsLearningImportStateChanged(object sender, Utils.SentItemsLearningImportStateChangedEventArgs e)
        {
            // When there are no event arguments, a null state is passed on. The mail-capture
            // handler below does the same.
            this.ApplySentItemsLearningImportState(e?.State);
        }

        private void OnMailMemoryCaptureStateChanged(object sender, Utils.MailMemoryCaptureStateChangedEventArgs e)
        {
            this.ApplyMailMemoryCaptureState(e?.State);
        }

        private void OnLogPathClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the logs folder. The diagnostics link below opens the same folder.
            this.OpenFolder(Agent.Core.SkipperAgentRuntimePaths.LogsDirectoryPath);
        }

        private void OnProviderApiKeyLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // An empty or whitespace address means there is no portal for this provider, and the
            // click does nothing.
            string portalUri = this.GetProviderApiKeyPortalUri(this.currentProvider);
            if (string.IsNullOrWhiteSpace(portalUri))
            {
                return;
            }

            // Shell execution is required so the address is opened by the system's default handler
            // rather than being run as a program file.
            Process.Start(new ProcessStartInfo
            {
                FileName = portalUri,
                UseShellExecute = true
            });
        }

        private void OnProviderSetupActionClicked(object sender, EventArgs e)
        {
            // The action is taken from the clicked control's Tag. If there is none, the first
            // current setup action is used. If there is still no action, nothing happens.
            Utils.IProviderSetupAction action = (sender as Control)?.Tag as Utils.IProviderSetupAction;
            if (action == null &&
                this.currentProviderSetupActions != null &&
                this.currentProviderSetupActions.Count > 0)
            {
                action = this.currentProviderSetupActions[0];
            }

            if (action == null)
            {
                return;
            }

            Utils.ProviderSetupActionResult result = action.Execute();
            // The result may be null. Its detail is passed with the ?. operator and added to the
            // status text when there is one.
            this.SetConnectionStatus(this.AppendConnectionStatusDetail(this.ResolveSetupActionStatusText(result), result?.Detail));
        }

        private void OnProviderPricingLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Works like the API-key link: it does nothing when the provider has no pricing
            // address, and otherwise opens the address through the shell.
            string portalUri = this.GetProviderPricingPortalUri(this.currentProvider);
            if (string.IsNullOrWhiteSpace(portalUri))
            {
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = portalUri,
                UseShellExecute = true
            });
        }

        private void OnWebsiteLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the fixed website address through the shell, with no check for an empty value.
            Process.Start(new ProcessStartInfo
            {
                FileName = SkipperAgentWebsiteUri,
                UseShellExecute = true
            });
        }

        private void OnDiagnosticsClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.OpenFolder(Agent.Core.SkipperAgentRuntimePaths.LogsDirectoryPath);
        }

        private void OnPermissionModeChanged(object sender, EventArgs e)
        {
            // Refreshes the controls that depend on the selected permission mode each time the
            // selection changes.
            this.UpdatePermissionModeUi();
        }
    }
}
