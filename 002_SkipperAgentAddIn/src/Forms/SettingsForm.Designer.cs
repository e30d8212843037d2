using System;
using System.Drawing;
using Newtonsoft.Json.Linq;
using Skipper.Agent.Localization;
using Skipper.Agent.AddIn.Workflows;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;
using System.Threading;
using Svg;
using System.Diagnostics;
using Microsoft.Win32;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Skipper.Agent.AddIn.Forms
{
    internal partial class SettingsForm : Form
    {
        /// <summary>
        /// Builds the dialog's controls and layout. The tab strip is hidden by a one-pixel fixed
        /// item size, so only the left button panel switches pages. Those buttons dock to the top,
        /// so the last one added appears first.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panelNavigation = new System.Windows.Forms.Panel();
            this.btnNavAbout = new System.Windows.Forms.Button();
            this.btnNavLogging = new System.Windows.Forms.Button();
            this.btnNavLearnings = new System.Windows.Forms.Button();
            this.btnNavWorkflows = new System.Windows.Forms.Button();
            this.btnNavPermissions = new System.Windows.Forms.Button();
            this.btnNavConnection = new System.Windows.Forms.Button();
            this.btnNavGeneral = new System.Windows.Forms.Button();
            this.tabControlMain = new System.Windows.Forms.TabControl();
            this.tabConnection = new System.Windows.Forms.TabPage();
            this.groupAdvancedLimits = new System.Windows.Forms.GroupBox();
            this.labelAdvancedLimitsChevron = new System.Windows.Forms.Label();
            this.labelAdvancedLimitsHeader = new System.Windows.Forms.Label();
            this.panelAdvancedLimitsContent = new System.Windows.Forms.Panel();
            this.labelAdvancedLimitsHelp = new System.Windows.Forms.Label();
            this.btnResetAdvancedLimits = new System.Windows.Forms.Button();
            this.tableAdvancedLimits = new System.Windows.Forms.TableLayoutPanel();
            this.labelContextWindowTokensCaption = new System.Windows.Forms.Label();
            this.labelReservedOutputTokensCaption = new System.Windows.Forms.Label();
            this.labelMaxSingleRequestTokensCaption = new System.Windows.Forms.Label();
            this.labelTokensPerMinuteCaption = new System.Windows.Forms.Label();
            this.labelRequestsPerMinuteCaption = new System.Windows.Forms.Label();
            this.txtContextWindowTokens = new System.Windows.Forms.TextBox();
            this.txtReservedOutputTokens = new System.Windows.Forms.TextBox();
            this.txtMaxSingleRequestTokens = new System.Windows.Forms.TextBox();
            this.txtTokensPerMinute = new System.Windows.Forms.TextBox();
            this.txtRequestsPerMinute = new System.Windows.Forms.TextBox();
            this.groupUsageStatistics = new System.Windows.Forms.GroupBox();
            this.labelUsageStatisticsChevron = new System.Windows.Forms.Label();
            this.labelUsageStatisticsHeader = new System.Windows.Forms.Label();
            this.panelUsageStatisticsContent = new System.Windows.Forms.Panel();
            this.gridConnectionUsage = new System.Windows.Forms.DataGridView();
            this.labelVoiceNote = new System.Windows.Forms.Label();
            this.groupConnectionValidation = new System.Windows.Forms.GroupBox();
            this.progressConnectionValidation = new System.Windows.Forms.ProgressBar();
            this.labelConnectionStatus = new System.Windows.Forms.TextBox();
            this.btnTestConnection = new System.Windows.Forms.Button();
            this.labelConnectionTestResult = new System.Windows.Forms.Label();
            this.txtApiKey = new System.Windows.Forms.TextBox();
            this.labelApiKeyCaption = new System.Windows.Forms.Label();
            this.panelProviderApiKeyRow = new System.Windows.Forms.TableLayoutPanel();
            this.labelProviderApiKeyCaption = new System.Windows.Forms.Label();
            this.btnProviderSetupAction = new System.Windows.Forms.Button();
            this.linkProviderApiKey = new System.Windows.Forms.LinkLabel();
            this.panelSpeechModelHeader = new System.Windows.Forms.FlowLayoutPanel();
            this.cmbSpeechModel = new System.Windows.Forms.ComboBox();
            this.labelSpeechModelCaption = new System.Windows.Forms.Label();
            this.cmbModel = new System.Windows.Forms.ComboBox();
            this.labelModelCaption = new System.Windows.Forms.Label();
            this.cmbReasoningProfile = new System.Windows.Forms.ComboBox();
            this.labelReasoningCaption = new System.Windows.Forms.Label();
            this.panelProviderPricingRow = new System.Windows.Forms.TableLayoutPanel();
            this.labelProviderPricingCaption = new System.Windows.Forms.Label();
            this.linkProviderPricing = new System.Windows.Forms.LinkLabel();
            this.cmbProvider = new System.Windows.Forms.ComboBox();
            this.labelProviderCaption = new System.Windows.Forms.Label();
            this.labelConnectionSummary = new System.Windows.Forms.Label();
            this.tabPermissions = new System.Windows.Forms.TabPage();
            this.btnClearSessionRemembers = new System.Windows.Forms.Button();
            this.labelSessionRemembers = new System.Windows.Forms.Label();
            this.gridPermissionRules = new System.Windows.Forms.DataGridView();
            this.labelFullAccessHelp = new System.Windows.Forms.Label();
            this.chkProviderBuiltInWebSearch = new System.Windows.Forms.CheckBox();
            this.cmbPermissionMode = new System.Windows.Forms.ComboBox();
            this.labelPermissionModeCaption = new System.Windows.Forms.Label();
            this.labelPermissionsSummary = new System.Windows.Forms.Label();
            this.tabWorkflows = new System.Windows.Forms.TabPage();
            this.labelWorkflowEditorNote = new System.Windows.Forms.Label();
            this.labelWorkflowTestLogCaption = new System.Windows.Forms.Label();
            this.panelWorkflowTestLogHost = new System.Windows.Forms.Panel();
            this.txtWorkflowTestLog = new System.Windows.Forms.TextBox();
            this.btnTestWorkflow = new System.Windows.Forms.Button();
            this.btnDeleteWorkflow = new System.Windows.Forms.Button();
            this.btnRestoreWorkflow = new System.Windows.Forms.Button();
            this.btnEditWorkflow = new System.Windows.Forms.Button();
            this.btnAddWorkflow = new System.Windows.Forms.Button();
            this.gridWorkflows = new System.Windows.Forms.DataGridView();
            this.columnWorkflowEnabled = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.columnWorkflowTrigger = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.columnWorkflowName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.labelWorkflowsListCaption = new System.Windows.Forms.Label();
            this.labelWorkflowsSafetyNote = new System.Windows.Forms.Label();
            this.progressWorkflowTest = new System.Windows.Forms.ProgressBar();
            this.labelWorkflowsSummary = new System.Windows.Forms.Label();
            this.tabLearnings = new System.Windows.Forms.TabPage();
            this.labelLearningsStatus = new System.Windows.Forms.Label();
            this.labelAnalysisProviderValue = new System.Windows.Forms.Label();
            this.labelAnalysisProviderCaption = new System.Windows.Forms.Label();
            this.labelLastAnalysisValue = new System.Windows.Forms.Label();
            this.labelLastAnalysisCaption = new System.Windows.Forms.Label();
            this.panelLearningsAnalysisSummaryRow = new System.Windows.Forms.FlowLayoutPanel();
            this.panelLastAnalysisSummary = new System.Windows.Forms.FlowLayoutPanel();
            this.panelAnalysisProviderSummary = new System.Windows.Forms.FlowLayoutPanel();
            this.groupMailboxCapture = new System.Windows.Forms.GroupBox();
            this.labelMailboxCaptureHelp = new System.Windows.Forms.Label();
            this.groupSentItemsLearning = new System.Windows.Forms.GroupBox();
            this.labelSentItemsLearningHelp = new System.Windows.Forms.Label();
            this.groupMailboxLearning = new System.Windows.Forms.GroupBox();
            this.labelMailboxLearningHelp = new System.Windows.Forms.Label();
            this.panelSentItemsAnalysisControls = new System.Windows.Forms.FlowLayoutPanel();
            this.btnRebuildProfile = new System.Windows.Forms.Button();
            this.btnRebuildMailboxKnowledge = new System.Windows.Forms.Button();
            this.cmbSentItemsLookback = new System.Windows.Forms.ComboBox();
            this.labelSentItemsLookbackCaption = new System.Windows.Forms.Label();
            this.labelSentItemsMessageCountCaption = new System.Windows.Forms.Label();
            this.numericSentItemsMessageCount = new System.Windows.Forms.NumericUpDown();
            this.panelMailMemoryKnowledgeBudgetControls = new System.Windows.Forms.FlowLayoutPanel();
            this.labelMailMemoryKnowledgeTokenBudgetCaption = new System.Windows.Forms.Label();
            this.numericMailMemoryKnowledgeTokenBudgetMillions = new System.Windows.Forms.NumericUpDown();
            this.labelMailMemoryKnowledgeTokenBudgetEstimate = new System.Windows.Forms.Label();
            this.chkMailboxCaptureEnabled = new System.Windows.Forms.CheckBox();
            this.chkAnalyzeSentItems = new System.Windows.Forms.CheckBox();
            this.chkAnalyzeMailboxKnowledge = new System.Windows.Forms.CheckBox();
            this.btnRefreshKnownFacts = new System.Windows.Forms.Button();
            this.btnDeleteLearning = new System.Windows.Forms.Button();
            this.btnEditLearning = new System.Windows.Forms.Button();
            this.listViewLearnings = new System.Windows.Forms.ListView();
            this.columnHeaderLearningName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderLearningSummary = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderLearningSource = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderLearningUpdated = new System.Windows.Forms.ColumnHeader();
            this.chkShowAutomaticMailboxLearnings = new System.Windows.Forms.CheckBox();
            this.labelLearningsListCaption = new System.Windows.Forms.Label();
            this.btnEditManualSelfDescription = new System.Windows.Forms.Button();
            this.txtManualSelfDescription = new System.Windows.Forms.TextBox();
            this.labelManualSelfDescriptionCaption = new System.Windows.Forms.Label();
            this.labelLearningsSummary = new System.Windows.Forms.Label();
            this.progressLearningsRebuild = new System.Windows.Forms.ProgressBar();
            this.tabLogging = new System.Windows.Forms.TabPage();
            this.groupLoggingPath = new System.Windows.Forms.GroupBox();
            this.linkLogPath = new System.Windows.Forms.LinkLabel();
            this.groupLoggingLevels = new System.Windows.Forms.GroupBox();
            this.chkFatal = new System.Windows.Forms.CheckBox();
            this.chkError = new System.Windows.Forms.CheckBox();
            this.chkWarn = new System.Windows.Forms.CheckBox();
            this.chkInfo = new System.Windows.Forms.CheckBox();
            this.chkDebug = new System.Windows.Forms.CheckBox();
            this.chkTrace = new System.Windows.Forms.CheckBox();
            this.labelLoggingSummary = new System.Windows.Forms.Label();
            this.tabAbout = new System.Windows.Forms.TabPage();
            this.labelWindowsVersionValue = new System.Windows.Forms.Label();
            this.labelWindowsVersionCaption = new System.Windows.Forms.Label();
            this.labelOutlookVersionValue = new System.Windows.Forms.Label();
            this.labelOutlookVersionCaption = new System.Windows.Forms.Label();
            this.pictureAboutLogo = new System.Windows.Forms.PictureBox();
            this.linkWebsite = new System.Windows.Forms.LinkLabel();
            this.labelWebsiteCaption = new System.Windows.Forms.Label();
            this.linkDiagnostics = new System.Windows.Forms.LinkLabel();
            this.labelDiagnosticsCaption = new System.Windows.Forms.Label();
            this.labelAboutCopyrightValue = new System.Windows.Forms.Label();
            this.labelAboutCopyrightCaption = new System.Windows.Forms.Label();
            this.labelAboutVersionValue = new System.Windows.Forms.Label();
            this.labelAboutVersionCaption = new System.Windows.Forms.Label();
            this.labelAboutProductName = new System.Windows.Forms.Label();
            this.labelAboutSummary = new System.Windows.Forms.Label();
            this.labelLocaleValue = new System.Windows.Forms.Label();
            this.labelLocaleCaption = new System.Windows.Forms.Label();
            this.labelProfileValue = new System.Windows.Forms.Label();
            this.labelProfileCaption = new System.Windows.Forms.Label();
            this.tabGeneral = new System.Windows.Forms.TabPage();
            this.chkStartFreshChatOnOutlookStartup = new System.Windows.Forms.CheckBox();
            this.labelGeneralSummary = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.toolTipButtons = new System.Windows.Forms.ToolTip(this.components);
            this.panelNavigation.SuspendLayout();
            this.tabControlMain.SuspendLayout();
            this.tabConnection.SuspendLayout();
            this.groupAdvancedLimits.SuspendLayout();
            this.panelAdvancedLimitsContent.SuspendLayout();
            this.tableAdvancedLimits.SuspendLayout();
            this.groupUsageStatistics.SuspendLayout();
            this.panelUsageStatisticsContent.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridConnectionUsage)).BeginInit();
            this.groupConnectionValidation.SuspendLayout();
            this.tabPermissions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridPermissionRules)).BeginInit();
            this.tabWorkflows.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridWorkflows)).BeginInit();
            this.tabLearnings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericSentItemsMessageCount)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericMailMemoryKnowledgeTokenBudgetMillions)).BeginInit();
            this.tabLogging.SuspendLayout();
            this.groupLoggingPath.SuspendLayout();
            this.groupLoggingLevels.SuspendLayout();
            this.tabAbout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureAboutLogo)).BeginInit();
            this.tabGeneral.SuspendLayout();
            this.SuspendLayout();
            //
            // panelNavigation
            //
            this.panelNavigation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.panelNavigation.BackColor = System.Drawing.Color.FromArgb(241, 244, 248);
            this.panelNavigation.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelNavigation.Controls.Add(this.btnNavAbout);
            this.panelNavigation.Controls.Add(this.btnNavLogging);
            this.panelNavigation.Controls.Add(this.btnNavGeneral);
            this.panelNavigation.Controls.Add(this.btnNavLearnings);
            this.panelNavigation.Controls.Add(this.btnNavWorkflows);
            this.panelNavigation.Controls.Add(this.btnNavPermissions);
            this.panelNavigation.Controls.Add(this.btnNavConnection);
            this.panelNavigation.Location = new System.Drawing.Point(12, 12);
            this.panelNavigation.Name = "panelNavigation";
            this.panelNavigation.Size = new System.Drawing.Size(188, 818);
            this.panelNavigation.TabIndex = 3;
            //
            // btnNavAbout
            //
            this.btnNavAbout.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnNavAbout.Location = new System.Drawing.Point(0, 192);
            this.btnNavAbout.Name = "btnNavAbout";
            this.btnNavAbout.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.btnNavAbout.Size = new System.Drawing.Size(186, 48);
            this.btnNavAbout.TabIndex = 0;
            this.btnNavAbout.Text = "About";
            this.btnNavAbout.Click += new System.EventHandler(this.OnNavigationClicked);
            //
            // btnNavLogging
            //
            this.btnNavLogging.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnNavLogging.Location = new System.Drawing.Point(0, 144);
            this.btnNavLogging.Name = "btnNavLogging";
            this.btnNavLogging.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.btnNavLogging.Size = new System.Drawing.Size(186, 48);
            this.btnNavLogging.TabIndex = 1;
            this.btnNavLogging.Text = "Logging";
            this.btnNavLogging.Click += new System.EventHandler(this.OnNavigationClicked);
            //
            // btnNavLearnings
            //
            this.btnNavLearnings.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnNavLearnings.Location = new System.Drawing.Point(0, 96);
            this.btnNavLearnings.Name = "btnNavLearnings";
            this.btnNavLearnings.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.btnNavLearnings.Size = new System.Drawing.Size(186, 48);
            this.btnNavLearnings.TabIndex = 3;
            this.btnNavLearnings.Text = "Learnings";
            this.btnNavLearnings.Click += new System.EventHandler(this.OnNavigationClicked);
            //
            // btnNavWorkflows
            //
            this.btnNavWorkflows.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnNavWorkflows.Location = new System.Drawing.Point(0, 96);
            this.btnNavWorkflows.Name = "btnNavWorkflows";
            this.btnNavWorkflows.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.btnNavWorkflows.Size = new System.Drawing.Size(186, 48);
            this.btnNavWorkflows.TabIndex = 6;
            this.btnNavWorkflows.Text = "Workflows";
            this.btnNavWorkflows.Click += new System.EventHandler(this.OnNavigationClicked);
            //
            // btnNavPermissions
            //
            this.btnNavPermissions.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnNavPermissions.Location = new System.Drawing.Point(0, 48);
            this.btnNavPermissions.Name = "btnNavPermissions";
            this.btnNavPermissions.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.btnNavPermissions.Size = new System.Drawing.Size(186, 48);
            this.btnNavPermissions.TabIndex = 4;
            this.btnNavPermissions.Text = "Permissions";
            this.btnNavPermissions.Click += new System.EventHandler(this.OnNavigationClicked);
            //
            // btnNavConnection
            //
            this.btnNavConnection.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnNavConnection.Location = new System.Drawing.Point(0, 0);
            this.btnNavConnection.Name = "btnNavConnection";
            this.btnNavConnection.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.btnNavConnection.Size = new System.Drawing.Size(186, 48);
            this.btnNavConnection.TabIndex = 5;
            this.btnNavConnection.Text = "Connection";
            this.btnNavConnection.Click += new System.EventHandler(this.OnNavigationClicked);
            //
            // btnNavGeneral
            //
            this.btnNavGeneral.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnNavGeneral.Location = new System.Drawing.Point(0, 162);
            this.btnNavGeneral.Name = "btnNavGeneral";
            this.btnNavGeneral.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.btnNavGeneral.Size = new System.Drawing.Size(188, 48);
            this.btnNavGeneral.TabIndex = 2;
            this.btnNavGeneral.Text = "General";
            this.btnNavGeneral.Click += new System.EventHandler(this.OnNavigationClicked);
            //
            // tabControlMain
            //
            this.tabControlMain.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControlMain.Appearance = System.Windows.Forms.TabAppearance.FlatButtons;
            this.tabControlMain.Controls.Add(this.tabConnection);
            this.tabControlMain.Controls.Add(this.tabPermissions);
            this.tabControlMain.Controls.Add(this.tabWorkflows);
            this.tabControlMain.Controls.Add(this.tabLearnings);
            this.tabControlMain.Controls.Add(this.tabGeneral);
            this.tabControlMain.Controls.Add(this.tabLogging);
            this.tabControlMain.Controls.Add(this.tabAbout);
            this.tabControlMain.ItemSize = new System.Drawing.Size(0, 1);
            this.tabControlMain.Location = new System.Drawing.Point(208, 12);
            this.tabControlMain.Multiline = true;
            this.tabControlMain.Name = "tabControlMain";
            this.tabControlMain.SelectedIndex = 0;
            this.tabControlMain.Size = new System.Drawing.Size(960, 818);
            this.tabControlMain.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.tabControlMain.TabIndex = 2;
            //
            // tabConnection
            //
            this.tabConnection.AutoScroll = true;
            this.tabConnection.Controls.Add(this.groupUsageStatistics);
            this.tabConnection.Controls.Add(this.groupAdvancedLimits);
            this.tabConnection.Controls.Add(this.groupConnectionValidation);
            this.tabConnection.Controls.Add(this.labelConnectionTestResult);
            this.tabConnection.Controls.Add(this.btnTestConnection);
            this.tabConnection.Controls.Add(this.panelProviderPricingRow);
            this.tabConnection.Controls.Add(this.txtApiKey);
            this.tabConnection.Controls.Add(this.labelApiKeyCaption);
            this.tabConnection.Controls.Add(this.panelProviderApiKeyRow);
            this.tabConnection.Controls.Add(this.cmbSpeechModel);
            this.tabConnection.Controls.Add(this.panelSpeechModelHeader);
            this.tabConnection.Controls.Add(this.cmbModel);
            this.tabConnection.Controls.Add(this.labelModelCaption);
            this.tabConnection.Controls.Add(this.cmbReasoningProfile);
            this.tabConnection.Controls.Add(this.labelReasoningCaption);
            this.tabConnection.Controls.Add(this.cmbProvider);
            this.tabConnection.Controls.Add(this.labelProviderCaption);
            this.tabConnection.Controls.Add(this.labelConnectionSummary);
            this.tabConnection.Location = new System.Drawing.Point(4, 5);
            this.tabConnection.Name = "tabConnection";
            this.tabConnection.Padding = new System.Windows.Forms.Padding(12);
            this.tabConnection.Size = new System.Drawing.Size(952, 809);
            this.tabConnection.TabIndex = 0;
            this.tabConnection.Text = "Connection";
            // groupAdvancedLimits
            this.groupAdvancedLimits.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupAdvancedLimits.Controls.Add(this.labelAdvancedLimitsChevron);
            this.groupAdvancedLimits.Controls.Add(this.labelAdvancedLimitsHeader);
            this.groupAdvancedLimits.Controls.Add(this.panelAdvancedLimitsContent);
            this.groupAdvancedLimits.Location = new System.Drawing.Point(24, 404);
            this.groupAdvancedLimits.Name = "groupAdvancedLimits";
            this.groupAdvancedLimits.Size = new System.Drawing.Size(900, 56);
            this.groupAdvancedLimits.TabIndex = 1;
            this.groupAdvancedLimits.TabStop = false;
            this.groupAdvancedLimits.Text = " ";
            this.groupAdvancedLimits.Click += new System.EventHandler(this.OnAdvancedLimitsToggleClicked);
            // labelAdvancedLimitsChevron
            this.labelAdvancedLimitsChevron.AutoSize = true;
            this.labelAdvancedLimitsChevron.Cursor = System.Windows.Forms.Cursors.Hand;
            this.labelAdvancedLimitsChevron.Location = new System.Drawing.Point(18, 0);
            this.labelAdvancedLimitsChevron.Name = "labelAdvancedLimitsChevron";
            this.labelAdvancedLimitsChevron.Size = new System.Drawing.Size(24, 21);
            this.labelAdvancedLimitsChevron.TabIndex = 0;
            this.labelAdvancedLimitsChevron.Text = "▸";
            this.labelAdvancedLimitsChevron.Click += new System.EventHandler(this.OnAdvancedLimitsToggleClicked);
            // labelAdvancedLimitsHeader
            this.labelAdvancedLimitsHeader.AutoSize = true;
            this.labelAdvancedLimitsHeader.Cursor = System.Windows.Forms.Cursors.Hand;
            this.labelAdvancedLimitsHeader.Location = new System.Drawing.Point(40, 0);
            this.labelAdvancedLimitsHeader.Name = "labelAdvancedLimitsHeader";
            this.labelAdvancedLimitsHeader.Size = new System.Drawing.Size(124, 21);
            this.labelAdvancedLimitsHeader.TabIndex = 1;
            this.labelAdvancedLimitsHeader.Text = "Advanced Limits";
            this.labelAdvancedLimitsHeader.Click += new System.EventHandler(this.OnAdvancedLimitsToggleClicked);
            // panelAdvancedLimitsContent
            this.panelAdvancedLimitsContent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panelAdvancedLimitsContent.Controls.Add(this.labelAdvancedLimitsHelp);
            this.panelAdvancedLimitsContent.Controls.Add(this.btnResetAdvancedLimits);
            this.panelAdvancedLimitsContent.Controls.Add(this.tableAdvancedLimits);
            this.panelAdvancedLimitsContent.Location = new System.Drawing.Point(18, 30);
            this.panelAdvancedLimitsContent.Name = "panelAdvancedLimitsContent";
            this.panelAdvancedLimitsContent.Size = new System.Drawing.Size(860, 154);
            this.panelAdvancedLimitsContent.TabIndex = 2;
            this.panelAdvancedLimitsContent.Visible = false;
            // labelAdvancedLimitsHelp
            this.labelAdvancedLimitsHelp.Location = new System.Drawing.Point(0, 0);
            this.labelAdvancedLimitsHelp.Name = "labelAdvancedLimitsHelp";
            this.labelAdvancedLimitsHelp.Size = new System.Drawing.Size(610, 56);
            this.labelAdvancedLimitsHelp.TabIndex = 0;
            this.labelAdvancedLimitsHelp.Text = "Model defaults are seeded from the built-in catalog. Edit these values only when your account limits or provider behavior differ from the defaults.";
            // btnResetAdvancedLimits
            this.btnResetAdvancedLimits.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnResetAdvancedLimits.Location = new System.Drawing.Point(720, 6);
            this.btnResetAdvancedLimits.Name = "btnResetAdvancedLimits";
            this.btnResetAdvancedLimits.Size = new System.Drawing.Size(140, 30);
            this.btnResetAdvancedLimits.TabIndex = 11;
            this.btnResetAdvancedLimits.Text = "Reset";
            this.btnResetAdvancedLimits.UseVisualStyleBackColor = true;
            this.btnResetAdvancedLimits.Click += new System.EventHandler(this.OnResetAdvancedLimitsClicked);
            // tableAdvancedLimits
            this.tableAdvancedLimits.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tableAdvancedLimits.ColumnCount = 5;
            this.tableAdvancedLimits.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tableAdvancedLimits.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tableAdvancedLimits.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tableAdvancedLimits.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tableAdvancedLimits.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tableAdvancedLimits.Controls.Add(this.labelContextWindowTokensCaption, 0, 0);
            this.tableAdvancedLimits.Controls.Add(this.labelReservedOutputTokensCaption, 1, 0);
            this.tableAdvancedLimits.Controls.Add(this.labelMaxSingleRequestTokensCaption, 2, 0);
            this.tableAdvancedLimits.Controls.Add(this.labelTokensPerMinuteCaption, 3, 0);
            this.tableAdvancedLimits.Controls.Add(this.labelRequestsPerMinuteCaption, 4, 0);
            this.tableAdvancedLimits.Controls.Add(this.txtContextWindowTokens, 0, 1);
            this.tableAdvancedLimits.Controls.Add(this.txtReservedOutputTokens, 1, 1);
            this.tableAdvancedLimits.Controls.Add(this.txtMaxSingleRequestTokens, 2, 1);
            this.tableAdvancedLimits.Controls.Add(this.txtTokensPerMinute, 3, 1);
            this.tableAdvancedLimits.Controls.Add(this.txtRequestsPerMinute, 4, 1);
            this.tableAdvancedLimits.Location = new System.Drawing.Point(0, 84);
            this.tableAdvancedLimits.Name = "tableAdvancedLimits";
            this.tableAdvancedLimits.RowCount = 2;
            this.tableAdvancedLimits.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableAdvancedLimits.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableAdvancedLimits.Size = new System.Drawing.Size(860, 70);
            this.tableAdvancedLimits.TabIndex = 2;
            // labelContextWindowTokensCaption
            this.labelContextWindowTokensCaption.AutoSize = true;
            this.labelContextWindowTokensCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelContextWindowTokensCaption.Location = new System.Drawing.Point(0, 0);
            this.labelContextWindowTokensCaption.Margin = new System.Windows.Forms.Padding(0, 0, 8, 8);
            this.labelContextWindowTokensCaption.Name = "labelContextWindowTokensCaption";
            this.labelContextWindowTokensCaption.Size = new System.Drawing.Size(164, 21);
            this.labelContextWindowTokensCaption.TabIndex = 1;
            this.labelContextWindowTokensCaption.Text = "Context window";
            // labelReservedOutputTokensCaption
            this.labelReservedOutputTokensCaption.AutoSize = true;
            this.labelReservedOutputTokensCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelReservedOutputTokensCaption.Location = new System.Drawing.Point(172, 0);
            this.labelReservedOutputTokensCaption.Margin = new System.Windows.Forms.Padding(0, 0, 8, 8);
            this.labelReservedOutputTokensCaption.Name = "labelReservedOutputTokensCaption";
            this.labelReservedOutputTokensCaption.Size = new System.Drawing.Size(164, 21);
            this.labelReservedOutputTokensCaption.TabIndex = 3;
            this.labelReservedOutputTokensCaption.Text = "Reserved output";
            // labelMaxSingleRequestTokensCaption
            this.labelMaxSingleRequestTokensCaption.AutoSize = true;
            this.labelMaxSingleRequestTokensCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelMaxSingleRequestTokensCaption.Location = new System.Drawing.Point(344, 0);
            this.labelMaxSingleRequestTokensCaption.Margin = new System.Windows.Forms.Padding(0, 0, 8, 8);
            this.labelMaxSingleRequestTokensCaption.Name = "labelMaxSingleRequestTokensCaption";
            this.labelMaxSingleRequestTokensCaption.Size = new System.Drawing.Size(164, 21);
            this.labelMaxSingleRequestTokensCaption.TabIndex = 5;
            this.labelMaxSingleRequestTokensCaption.Text = "Request cap";
            // labelTokensPerMinuteCaption
            this.labelTokensPerMinuteCaption.AutoSize = true;
            this.labelTokensPerMinuteCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelTokensPerMinuteCaption.Location = new System.Drawing.Point(516, 0);
            this.labelTokensPerMinuteCaption.Margin = new System.Windows.Forms.Padding(0, 0, 8, 8);
            this.labelTokensPerMinuteCaption.Name = "labelTokensPerMinuteCaption";
            this.labelTokensPerMinuteCaption.Size = new System.Drawing.Size(164, 21);
            this.labelTokensPerMinuteCaption.TabIndex = 7;
            this.labelTokensPerMinuteCaption.Text = "Tokens/min";
            // labelRequestsPerMinuteCaption
            this.labelRequestsPerMinuteCaption.AutoSize = true;
            this.labelRequestsPerMinuteCaption.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelRequestsPerMinuteCaption.Location = new System.Drawing.Point(688, 0);
            this.labelRequestsPerMinuteCaption.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            this.labelRequestsPerMinuteCaption.Name = "labelRequestsPerMinuteCaption";
            this.labelRequestsPerMinuteCaption.Size = new System.Drawing.Size(172, 21);
            this.labelRequestsPerMinuteCaption.TabIndex = 9;
            this.labelRequestsPerMinuteCaption.Text = "Requests/min";
            // txtContextWindowTokens
            this.txtContextWindowTokens.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtContextWindowTokens.Location = new System.Drawing.Point(0, 29);
            this.txtContextWindowTokens.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.txtContextWindowTokens.Name = "txtContextWindowTokens";
            this.txtContextWindowTokens.Size = new System.Drawing.Size(164, 29);
            this.txtContextWindowTokens.TabIndex = 2;
            this.txtContextWindowTokens.TextChanged += new System.EventHandler(this.OnAdvancedLimitsTextChanged);
            // txtReservedOutputTokens
            this.txtReservedOutputTokens.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtReservedOutputTokens.Location = new System.Drawing.Point(172, 29);
            this.txtReservedOutputTokens.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.txtReservedOutputTokens.Name = "txtReservedOutputTokens";
            this.txtReservedOutputTokens.Size = new System.Drawing.Size(164, 29);
            this.txtReservedOutputTokens.TabIndex = 4;
            this.txtReservedOutputTokens.TextChanged += new System.EventHandler(this.OnAdvancedLimitsTextChanged);
            // txtMaxSingleRequestTokens
            this.txtMaxSingleRequestTokens.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtMaxSingleRequestTokens.Location = new System.Drawing.Point(344, 29);
            this.txtMaxSingleRequestTokens.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.txtMaxSingleRequestTokens.Name = "txtMaxSingleRequestTokens";
            this.txtMaxSingleRequestTokens.Size = new System.Drawing.Size(164, 29);
            this.txtMaxSingleRequestTokens.TabIndex = 6;
            this.txtMaxSingleRequestTokens.TextChanged += new System.EventHandler(this.OnAdvancedLimitsTextChanged);
            // txtTokensPerMinute
            this.txtTokensPerMinute.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtTokensPerMinute.Location = new System.Drawing.Point(516, 29);
            this.txtTokensPerMinute.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.txtTokensPerMinute.Name = "txtTokensPerMinute";
            this.txtTokensPerMinute.Size = new System.Drawing.Size(164, 29);
            this.txtTokensPerMinute.TabIndex = 8;
            this.txtTokensPerMinute.TextChanged += new System.EventHandler(this.OnAdvancedLimitsTextChanged);
            // txtRequestsPerMinute
            this.txtRequestsPerMinute.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtRequestsPerMinute.Location = new System.Drawing.Point(688, 29);
            this.txtRequestsPerMinute.Margin = new System.Windows.Forms.Padding(0);
            this.txtRequestsPerMinute.Name = "txtRequestsPerMinute";
            this.txtRequestsPerMinute.Size = new System.Drawing.Size(172, 29);
            this.txtRequestsPerMinute.TabIndex = 10;
            this.txtRequestsPerMinute.TextChanged += new System.EventHandler(this.OnAdvancedLimitsTextChanged);
            // groupUsageStatistics
            this.groupUsageStatistics.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupUsageStatistics.Controls.Add(this.labelUsageStatisticsChevron);
            this.groupUsageStatistics.Controls.Add(this.labelUsageStatisticsHeader);
            this.groupUsageStatistics.Controls.Add(this.panelUsageStatisticsContent);
            this.groupUsageStatistics.Location = new System.Drawing.Point(24, 472);
            this.groupUsageStatistics.Name = "groupUsageStatistics";
            this.groupUsageStatistics.Size = new System.Drawing.Size(900, 56);
            this.groupUsageStatistics.TabIndex = 2;
            this.groupUsageStatistics.TabStop = false;
            this.groupUsageStatistics.Text = " ";
            this.groupUsageStatistics.Click += new System.EventHandler(this.OnUsageStatisticsToggleClicked);
            // labelUsageStatisticsChevron
            this.labelUsageStatisticsChevron.AutoSize = true;
            this.labelUsageStatisticsChevron.Cursor = System.Windows.Forms.Cursors.Hand;
            this.labelUsageStatisticsChevron.Location = new System.Drawing.Point(18, 0);
            this.labelUsageStatisticsChevron.Name = "labelUsageStatisticsChevron";
            this.labelUsageStatisticsChevron.Size = new System.Drawing.Size(24, 21);
            this.labelUsageStatisticsChevron.TabIndex = 0;
            this.labelUsageStatisticsChevron.Text = "▸";
            this.labelUsageStatisticsChevron.Click += new System.EventHandler(this.OnUsageStatisticsToggleClicked);
            // labelUsageStatisticsHeader
            this.labelUsageStatisticsHeader.AutoSize = true;
            this.labelUsageStatisticsHeader.Cursor = System.Windows.Forms.Cursors.Hand;
            this.labelUsageStatisticsHeader.Location = new System.Drawing.Point(40, 0);
            this.labelUsageStatisticsHeader.Name = "labelUsageStatisticsHeader";
            this.labelUsageStatisticsHeader.Size = new System.Drawing.Size(120, 21);
            this.labelUsageStatisticsHeader.TabIndex = 1;
            this.labelUsageStatisticsHeader.Text = "Usage statistics";
            this.labelUsageStatisticsHeader.Click += new System.EventHandler(this.OnUsageStatisticsToggleClicked);
            // panelUsageStatisticsContent
            this.panelUsageStatisticsContent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panelUsageStatisticsContent.Controls.Add(this.gridConnectionUsage);
            this.panelUsageStatisticsContent.Location = new System.Drawing.Point(18, 30);
            this.panelUsageStatisticsContent.Name = "panelUsageStatisticsContent";
            this.panelUsageStatisticsContent.Size = new System.Drawing.Size(860, 176);
            this.panelUsageStatisticsContent.TabIndex = 2;
            this.panelUsageStatisticsContent.Visible = false;
            // gridConnectionUsage
            this.gridConnectionUsage.AllowUserToAddRows = false;
            this.gridConnectionUsage.AllowUserToDeleteRows = false;
            this.gridConnectionUsage.AllowUserToResizeColumns = false;
            this.gridConnectionUsage.AllowUserToResizeRows = false;
            this.gridConnectionUsage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.gridConnectionUsage.ColumnHeadersHeight = 34;
            this.gridConnectionUsage.Location = new System.Drawing.Point(0, 0);
            this.gridConnectionUsage.MultiSelect = false;
            this.gridConnectionUsage.Name = "gridConnectionUsage";
            this.gridConnectionUsage.ReadOnly = true;
            this.gridConnectionUsage.RowHeadersVisible = false;
            this.gridConnectionUsage.RowHeadersWidth = 62;
            this.gridConnectionUsage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.gridConnectionUsage.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridConnectionUsage.Size = new System.Drawing.Size(860, 170);
            this.gridConnectionUsage.TabIndex = 0;
            this.gridConnectionUsage.TabStop = false;
            //
            // labelVoiceNote
            //
            this.labelVoiceNote.AutoSize = true;
            this.labelVoiceNote.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this.labelVoiceNote.Name = "labelVoiceNote";
            this.labelVoiceNote.Size = new System.Drawing.Size(226, 21);
            this.labelVoiceNote.TabIndex = 0;
            this.labelVoiceNote.Text = "(Use another configured provider)";
            //
            // groupConnectionValidation
            //
            this.groupConnectionValidation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupConnectionValidation.Controls.Add(this.progressConnectionValidation);
            this.groupConnectionValidation.Controls.Add(this.labelConnectionStatus);
            this.groupConnectionValidation.Location = new System.Drawing.Point(24, 592);
            this.groupConnectionValidation.Name = "groupConnectionValidation";
            this.groupConnectionValidation.Size = new System.Drawing.Size(900, 138);
            this.groupConnectionValidation.TabIndex = 3;
            this.groupConnectionValidation.TabStop = false;
            this.groupConnectionValidation.Text = "Validation status";
            //
            // progressConnectionValidation
            //
            this.progressConnectionValidation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.progressConnectionValidation.Location = new System.Drawing.Point(18, 122);
            this.progressConnectionValidation.MarqueeAnimationSpeed = 24;
            this.progressConnectionValidation.Name = "progressConnectionValidation";
            this.progressConnectionValidation.Size = new System.Drawing.Size(860, 4);
            this.progressConnectionValidation.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressConnectionValidation.TabIndex = 1;
            this.progressConnectionValidation.Visible = false;
            //
            // labelConnectionStatus
            //
            this.labelConnectionStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelConnectionStatus.BackColor = System.Drawing.SystemColors.Control;
            this.labelConnectionStatus.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.labelConnectionStatus.Location = new System.Drawing.Point(18, 34);
            this.labelConnectionStatus.Multiline = true;
            this.labelConnectionStatus.Name = "labelConnectionStatus";
            this.labelConnectionStatus.ReadOnly = true;
            this.labelConnectionStatus.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.labelConnectionStatus.Size = new System.Drawing.Size(860, 80);
            this.labelConnectionStatus.TabIndex = 0;
            this.labelConnectionStatus.TabStop = false;
            this.labelConnectionStatus.Text = "No API key is saved for the selected provider.";
            //
            // btnTestConnection
            //
            this.btnTestConnection.Location = new System.Drawing.Point(24, 388);
            this.btnTestConnection.Name = "btnTestConnection";
            this.btnTestConnection.Size = new System.Drawing.Size(156, 34);
            this.btnTestConnection.TabIndex = 2;
            this.btnTestConnection.Text = "Test Connection";
            this.btnTestConnection.Click += new System.EventHandler(this.OnTestConnectionClicked);
            //
            // labelConnectionTestResult
            //
            this.labelConnectionTestResult.Font = new System.Drawing.Font("Segoe UI Symbol", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelConnectionTestResult.Location = new System.Drawing.Point(192, 388);
            this.labelConnectionTestResult.Name = "labelConnectionTestResult";
            this.labelConnectionTestResult.Size = new System.Drawing.Size(28, 34);
            this.labelConnectionTestResult.TabIndex = 18;
            this.labelConnectionTestResult.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelConnectionTestResult.Visible = false;
            //
            // txtApiKey
            //
            this.txtApiKey.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtApiKey.Location = new System.Drawing.Point(24, 276);
            this.txtApiKey.Name = "txtApiKey";
            this.txtApiKey.Size = new System.Drawing.Size(900, 29);
            this.txtApiKey.TabIndex = 3;
            this.txtApiKey.UseSystemPasswordChar = true;
            this.txtApiKey.TextChanged += new System.EventHandler(this.OnApiKeyTextChanged);
            //
            // labelApiKeyCaption
            //
            this.labelApiKeyCaption.AutoSize = true;
            this.labelApiKeyCaption.Location = new System.Drawing.Point(24, 246);
            this.labelApiKeyCaption.Name = "labelApiKeyCaption";
            this.labelApiKeyCaption.Size = new System.Drawing.Size(61, 21);
            this.labelApiKeyCaption.TabIndex = 4;
            this.labelApiKeyCaption.Text = "API key";
            //
            // panelProviderApiKeyRow
            //
            this.panelProviderApiKeyRow.AutoSize = true;
            this.panelProviderApiKeyRow.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelProviderApiKeyRow.ColumnCount = 3;
            this.panelProviderApiKeyRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.panelProviderApiKeyRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.panelProviderApiKeyRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.panelProviderApiKeyRow.Controls.Add(this.labelProviderApiKeyCaption);
            this.panelProviderApiKeyRow.Controls.Add(this.btnProviderSetupAction, 1, 0);
            this.panelProviderApiKeyRow.Controls.Add(this.linkProviderApiKey, 2, 0);
            this.panelProviderApiKeyRow.Location = new System.Drawing.Point(24, 320);
            this.panelProviderApiKeyRow.Margin = new System.Windows.Forms.Padding(0);
            this.panelProviderApiKeyRow.Name = "panelProviderApiKeyRow";
            this.panelProviderApiKeyRow.RowCount = 1;
            this.panelProviderApiKeyRow.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.panelProviderApiKeyRow.Size = new System.Drawing.Size(511, 38);
            this.panelProviderApiKeyRow.TabIndex = 5;
            //
            // labelProviderApiKeyCaption
            //
            this.labelProviderApiKeyCaption.AutoSize = true;
            this.labelProviderApiKeyCaption.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelProviderApiKeyCaption.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            this.labelProviderApiKeyCaption.Name = "labelProviderApiKeyCaption";
            this.labelProviderApiKeyCaption.Size = new System.Drawing.Size(96, 21);
            this.labelProviderApiKeyCaption.TabIndex = 0;
            this.labelProviderApiKeyCaption.Text = "Get an API key:";
            //
            // btnProviderSetupAction
            //
            this.btnProviderSetupAction.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnProviderSetupAction.AutoSize = true;
            this.btnProviderSetupAction.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnProviderSetupAction.Margin = new System.Windows.Forms.Padding(0, 2, 12, 2);
            this.btnProviderSetupAction.MinimumSize = new System.Drawing.Size(96, 0);
            this.btnProviderSetupAction.Name = "btnProviderSetupAction";
            this.btnProviderSetupAction.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);
            this.btnProviderSetupAction.Size = new System.Drawing.Size(96, 38);
            this.btnProviderSetupAction.TabIndex = 1;
            this.btnProviderSetupAction.Text = "Install CLI";
            this.btnProviderSetupAction.UseVisualStyleBackColor = true;
            this.btnProviderSetupAction.Visible = false;
            this.btnProviderSetupAction.Click += new System.EventHandler(this.OnProviderSetupActionClicked);
            //
            // linkProviderApiKey
            //
            this.linkProviderApiKey.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.linkProviderApiKey.AutoSize = true;
            this.linkProviderApiKey.Margin = new System.Windows.Forms.Padding(0);
            this.linkProviderApiKey.Name = "linkProviderApiKey";
            this.linkProviderApiKey.Size = new System.Drawing.Size(267, 21);
            this.linkProviderApiKey.TabIndex = 2;
            this.linkProviderApiKey.TabStop = true;
            this.linkProviderApiKey.Text = "https://platform.openai.com/api-keys";
            this.linkProviderApiKey.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnProviderApiKeyLinkClicked);
            //
            // panelProviderPricingRow
            //
            this.panelProviderPricingRow.AutoSize = true;
            this.panelProviderPricingRow.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelProviderPricingRow.ColumnCount = 2;
            this.panelProviderPricingRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.panelProviderPricingRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.panelProviderPricingRow.Controls.Add(this.labelProviderPricingCaption);
            this.panelProviderPricingRow.Controls.Add(this.linkProviderPricing);
            this.panelProviderPricingRow.Location = new System.Drawing.Point(24, 348);
            this.panelProviderPricingRow.Margin = new System.Windows.Forms.Padding(0);
            this.panelProviderPricingRow.Name = "panelProviderPricingRow";
            this.panelProviderPricingRow.RowCount = 1;
            this.panelProviderPricingRow.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.panelProviderPricingRow.Size = new System.Drawing.Size(360, 21);
            this.panelProviderPricingRow.TabIndex = 8;
            //
            // labelProviderPricingCaption
            //
            this.labelProviderPricingCaption.AutoSize = true;
            this.labelProviderPricingCaption.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            this.labelProviderPricingCaption.Name = "labelProviderPricingCaption";
            this.labelProviderPricingCaption.Size = new System.Drawing.Size(84, 21);
            this.labelProviderPricingCaption.TabIndex = 0;
            this.labelProviderPricingCaption.Text = "See pricing:";
            //
            // linkProviderPricing
            //
            this.linkProviderPricing.AutoSize = true;
            this.linkProviderPricing.Margin = new System.Windows.Forms.Padding(0);
            this.linkProviderPricing.Name = "linkProviderPricing";
            this.linkProviderPricing.Size = new System.Drawing.Size(219, 21);
            this.linkProviderPricing.TabIndex = 1;
            this.linkProviderPricing.TabStop = true;
            this.linkProviderPricing.Text = "https://openai.com/api/pricing/";
            this.linkProviderPricing.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnProviderPricingLinkClicked);
            //
            // panelSpeechModelHeader
            //
            this.panelSpeechModelHeader.AutoSize = false;
            this.panelSpeechModelHeader.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panelSpeechModelHeader.Controls.Add(this.labelSpeechModelCaption);
            this.panelSpeechModelHeader.Controls.Add(this.labelVoiceNote);
            this.panelSpeechModelHeader.Location = new System.Drawing.Point(420, 168);
            this.panelSpeechModelHeader.Margin = new System.Windows.Forms.Padding(0);
            this.panelSpeechModelHeader.Name = "panelSpeechModelHeader";
            this.panelSpeechModelHeader.Size = new System.Drawing.Size(342, 21);
            this.panelSpeechModelHeader.TabIndex = 6;
            this.panelSpeechModelHeader.WrapContents = false;
            //
            // cmbSpeechModel
            //
            this.cmbSpeechModel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbSpeechModel.Location = new System.Drawing.Point(420, 198);
            this.cmbSpeechModel.Name = "cmbSpeechModel";
            this.cmbSpeechModel.Size = new System.Drawing.Size(300, 29);
            this.cmbSpeechModel.TabIndex = 7;
            this.cmbSpeechModel.TextChanged += new System.EventHandler(this.OnSpeechModelTextChanged);
            //
            // labelSpeechModelCaption
            //
            this.labelSpeechModelCaption.AutoSize = true;
            this.labelSpeechModelCaption.Name = "labelSpeechModelCaption";
            this.labelSpeechModelCaption.Size = new System.Drawing.Size(108, 21);
            this.labelSpeechModelCaption.TabIndex = 0;
            this.labelSpeechModelCaption.Text = "Speech model";
            //
            // cmbModel
            //
            this.cmbModel.Location = new System.Drawing.Point(24, 198);
            this.cmbModel.Name = "cmbModel";
            this.cmbModel.Size = new System.Drawing.Size(360, 29);
            this.cmbModel.TabIndex = 8;
            this.cmbModel.TextChanged += new System.EventHandler(this.OnModelTextChanged);
            //
            // labelModelCaption
            //
            this.labelModelCaption.AutoSize = true;
            this.labelModelCaption.Location = new System.Drawing.Point(24, 168);
            this.labelModelCaption.Name = "labelModelCaption";
            this.labelModelCaption.Size = new System.Drawing.Size(54, 21);
            this.labelModelCaption.TabIndex = 9;
            this.labelModelCaption.Text = "Model";
            //
            // cmbReasoningProfile
            //
            this.cmbReasoningProfile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbReasoningProfile.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbReasoningProfile.FormattingEnabled = true;
            this.cmbReasoningProfile.Location = new System.Drawing.Point(420, 114);
            this.cmbReasoningProfile.Name = "cmbReasoningProfile";
            this.cmbReasoningProfile.Size = new System.Drawing.Size(300, 29);
            this.cmbReasoningProfile.TabIndex = 10;
            //
            // labelReasoningCaption
            //
            this.labelReasoningCaption.AutoSize = true;
            this.labelReasoningCaption.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelReasoningCaption.Location = new System.Drawing.Point(420, 84);
            this.labelReasoningCaption.Name = "labelReasoningCaption";
            this.labelReasoningCaption.Size = new System.Drawing.Size(86, 21);
            this.labelReasoningCaption.TabIndex = 11;
            this.labelReasoningCaption.Text = "Reasoning";
            //
            // cmbProvider
            //
            this.cmbProvider.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbProvider.Location = new System.Drawing.Point(24, 114);
            this.cmbProvider.Name = "cmbProvider";
            this.cmbProvider.Size = new System.Drawing.Size(360, 29);
            this.cmbProvider.TabIndex = 12;
            this.cmbProvider.SelectedIndexChanged += new System.EventHandler(this.OnProviderSelectionChanged);
            //
            // labelProviderCaption
            //
            this.labelProviderCaption.AutoSize = true;
            this.labelProviderCaption.Location = new System.Drawing.Point(24, 84);
            this.labelProviderCaption.Name = "labelProviderCaption";
            this.labelProviderCaption.Size = new System.Drawing.Size(69, 21);
            this.labelProviderCaption.TabIndex = 13;
            this.labelProviderCaption.Text = "Provider";
            //
            // labelConnectionSummary
            //
            this.labelConnectionSummary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelConnectionSummary.Location = new System.Drawing.Point(24, 20);
            this.labelConnectionSummary.Name = "labelConnectionSummary";
            this.labelConnectionSummary.Size = new System.Drawing.Size(900, 52);
            this.labelConnectionSummary.TabIndex = 14;
            this.labelConnectionSummary.Text = "Configure the provider and API key used for chat and voice features.";
            //
            // tabPermissions
            //
            this.tabPermissions.AutoScroll = true;
            this.tabPermissions.Controls.Add(this.btnClearSessionRemembers);
            this.tabPermissions.Controls.Add(this.labelSessionRemembers);
            this.tabPermissions.Controls.Add(this.gridPermissionRules);
            this.tabPermissions.Controls.Add(this.labelFullAccessHelp);
            this.tabPermissions.Controls.Add(this.chkProviderBuiltInWebSearch);
            this.tabPermissions.Controls.Add(this.cmbPermissionMode);
            this.tabPermissions.Controls.Add(this.labelPermissionModeCaption);
            this.tabPermissions.Controls.Add(this.labelPermissionsSummary);
            this.tabPermissions.Location = new System.Drawing.Point(4, 5);
            this.tabPermissions.Name = "tabPermissions";
            this.tabPermissions.Padding = new System.Windows.Forms.Padding(12);
            this.tabPermissions.Size = new System.Drawing.Size(952, 809);
            this.tabPermissions.TabIndex = 1;
            this.tabPermissions.Text = "Permissions";
            //
            // btnClearSessionRemembers
            //
            this.btnClearSessionRemembers.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClearSessionRemembers.Location = new System.Drawing.Point(584, 688);
            this.btnClearSessionRemembers.Name = "btnClearSessionRemembers";
            this.btnClearSessionRemembers.Size = new System.Drawing.Size(300, 34);
            this.btnClearSessionRemembers.TabIndex = 0;
            this.btnClearSessionRemembers.Text = "Clear Session Remembers";
            this.btnClearSessionRemembers.Click += new System.EventHandler(this.OnClearSessionRemembersClicked);
            //
            // labelSessionRemembers
            //
            this.labelSessionRemembers.AutoSize = true;
            this.labelSessionRemembers.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelSessionRemembers.Location = new System.Drawing.Point(24, 694);
            this.labelSessionRemembers.Name = "labelSessionRemembers";
            this.labelSessionRemembers.Size = new System.Drawing.Size(217, 21);
            this.labelSessionRemembers.TabIndex = 1;
            this.labelSessionRemembers.Text = "No active session remembers.";
            //
            // gridPermissionRules
            //
            this.gridPermissionRules.AllowUserToAddRows = false;
            this.gridPermissionRules.AllowUserToDeleteRows = false;
            this.gridPermissionRules.AllowUserToResizeColumns = false;
            this.gridPermissionRules.AllowUserToResizeRows = false;
            this.gridPermissionRules.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.gridPermissionRules.ColumnHeadersHeight = 34;
            this.gridPermissionRules.Location = new System.Drawing.Point(24, 278);
            this.gridPermissionRules.Name = "gridPermissionRules";
            this.gridPermissionRules.RowHeadersVisible = false;
            this.gridPermissionRules.RowHeadersWidth = 62;
            this.gridPermissionRules.Size = new System.Drawing.Size(860, 396);
            this.gridPermissionRules.TabIndex = 2;
            //
            // labelFullAccessHelp
            //
            this.labelFullAccessHelp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelFullAccessHelp.Location = new System.Drawing.Point(24, 222);
            this.labelFullAccessHelp.Name = "labelFullAccessHelp";
            this.labelFullAccessHelp.Size = new System.Drawing.Size(860, 48);
            this.labelFullAccessHelp.TabIndex = 3;
            this.labelFullAccessHelp.Text = "Full access still does not bypass unsupported features, edition limits, or future admin policy.";
            //
            // chkProviderBuiltInWebSearch
            //
            this.chkProviderBuiltInWebSearch.AutoSize = true;
            this.chkProviderBuiltInWebSearch.Location = new System.Drawing.Point(24, 92);
            this.chkProviderBuiltInWebSearch.Name = "chkProviderBuiltInWebSearch";
            this.chkProviderBuiltInWebSearch.Size = new System.Drawing.Size(274, 25);
            this.chkProviderBuiltInWebSearch.TabIndex = 4;
            this.chkProviderBuiltInWebSearch.Text = "Allow LLM provider built-in web search";
            //
            // cmbPermissionMode
            //
            this.cmbPermissionMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPermissionMode.Location = new System.Drawing.Point(24, 170);
            this.cmbPermissionMode.Name = "cmbPermissionMode";
            this.cmbPermissionMode.Size = new System.Drawing.Size(280, 29);
            this.cmbPermissionMode.TabIndex = 5;
            this.cmbPermissionMode.SelectedIndexChanged += new System.EventHandler(this.OnPermissionModeChanged);
            //
            // labelPermissionModeCaption
            //
            this.labelPermissionModeCaption.AutoSize = true;
            this.labelPermissionModeCaption.Location = new System.Drawing.Point(24, 140);
            this.labelPermissionModeCaption.Name = "labelPermissionModeCaption";
            this.labelPermissionModeCaption.Size = new System.Drawing.Size(130, 21);
            this.labelPermissionModeCaption.TabIndex = 6;
            this.labelPermissionModeCaption.Text = "Permission mode";
            //
            // labelPermissionsSummary
            //
            this.labelPermissionsSummary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelPermissionsSummary.Location = new System.Drawing.Point(24, 20);
            this.labelPermissionsSummary.Name = "labelPermissionsSummary";
            this.labelPermissionsSummary.Size = new System.Drawing.Size(860, 64);
            this.labelPermissionsSummary.TabIndex = 7;
            this.labelPermissionsSummary.Text = "Set the default trust posture for agent actions and built-in provider search.";
            //
            // tabWorkflows
            //
            this.tabWorkflows.AutoScroll = true;
            this.tabWorkflows.Controls.Add(this.labelWorkflowEditorNote);
            this.tabWorkflows.Controls.Add(this.btnTestWorkflow);
            this.tabWorkflows.Controls.Add(this.btnDeleteWorkflow);
            this.tabWorkflows.Controls.Add(this.btnRestoreWorkflow);
            this.tabWorkflows.Controls.Add(this.btnEditWorkflow);
            this.tabWorkflows.Controls.Add(this.btnAddWorkflow);
            this.tabWorkflows.Controls.Add(this.gridWorkflows);
            this.tabWorkflows.Controls.Add(this.labelWorkflowsListCaption);
            this.tabWorkflows.Controls.Add(this.panelWorkflowTestLogHost);
            this.tabWorkflows.Controls.Add(this.labelWorkflowTestLogCaption);
            this.tabWorkflows.Controls.Add(this.labelWorkflowsSafetyNote);
            this.tabWorkflows.Controls.Add(this.progressWorkflowTest);
            this.tabWorkflows.Controls.Add(this.labelWorkflowsSummary);
            this.tabWorkflows.Location = new System.Drawing.Point(4, 5);
            this.tabWorkflows.Name = "tabWorkflows";
            this.tabWorkflows.Padding = new System.Windows.Forms.Padding(12);
            this.tabWorkflows.Size = new System.Drawing.Size(952, 809);
            this.tabWorkflows.TabIndex = 2;
            this.tabWorkflows.Text = "Workflows";
            //
            // labelWorkflowEditorNote
            //
            this.labelWorkflowEditorNote.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelWorkflowEditorNote.Location = new System.Drawing.Point(24, 404);
            this.labelWorkflowEditorNote.Name = "labelWorkflowEditorNote";
            this.labelWorkflowEditorNote.Size = new System.Drawing.Size(860, 21);
            this.labelWorkflowEditorNote.TabIndex = 9;
            this.labelWorkflowEditorNote.Text = "Double-click a workflow to edit it. The dedicated workflow editor is the next step.";
            //
            // labelWorkflowTestLogCaption
            //
            this.labelWorkflowTestLogCaption.Location = new System.Drawing.Point(24, 460);
            this.labelWorkflowTestLogCaption.Name = "labelWorkflowTestLogCaption";
            this.labelWorkflowTestLogCaption.Size = new System.Drawing.Size(860, 32);
            this.labelWorkflowTestLogCaption.TabIndex = 7;
            this.labelWorkflowTestLogCaption.Text = "Workflow test log";
            //
            // panelWorkflowTestLogHost
            //
            this.panelWorkflowTestLogHost.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panelWorkflowTestLogHost.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelWorkflowTestLogHost.Controls.Add(this.txtWorkflowTestLog);
            this.panelWorkflowTestLogHost.Location = new System.Drawing.Point(24, MailMemoryKnowledgeEstimateSampleSize);
            this.panelWorkflowTestLogHost.Name = "panelWorkflowTestLogHost";
            this.panelWorkflowTestLogHost.Size = new System.Drawing.Size(852, 196);
            this.panelWorkflowTestLogHost.TabIndex = 8;
            this.panelWorkflowTestLogHost.Visible = false;
            //
            // txtWorkflowTestLog
            //
            this.txtWorkflowTestLog.AcceptsReturn = true;
            this.txtWorkflowTestLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtWorkflowTestLog.BackColor = System.Drawing.SystemColors.Control;
            this.txtWorkflowTestLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtWorkflowTestLog.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.txtWorkflowTestLog.Location = new System.Drawing.Point(2, 2);
            this.txtWorkflowTestLog.Multiline = true;
            this.txtWorkflowTestLog.Name = "txtWorkflowTestLog";
            this.txtWorkflowTestLog.ReadOnly = true;
            this.txtWorkflowTestLog.ShortcutsEnabled = false;
            this.txtWorkflowTestLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtWorkflowTestLog.Size = new System.Drawing.Size(844, 188);
            this.txtWorkflowTestLog.TabIndex = 0;
            //
            // btnDeleteWorkflow
            //
            this.btnDeleteWorkflow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDeleteWorkflow.Font = new System.Drawing.Font("Segoe UI Symbol", 10F);
            this.btnDeleteWorkflow.Location = new System.Drawing.Point(884, 252);
            this.btnDeleteWorkflow.Name = "btnDeleteWorkflow";
            this.btnDeleteWorkflow.Size = new System.Drawing.Size(40, 34);
            this.btnDeleteWorkflow.TabIndex = 6;
            this.btnDeleteWorkflow.Text = "✖";
            this.toolTipButtons.SetToolTip(this.btnDeleteWorkflow, "Delete");
            this.btnDeleteWorkflow.UseVisualStyleBackColor = true;
            this.btnDeleteWorkflow.Click += new System.EventHandler(this.OnWorkflowDeleteClicked);
            //
            // btnRestoreWorkflow
            //
            this.btnRestoreWorkflow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRestoreWorkflow.Font = new System.Drawing.Font("Segoe UI Symbol", 10F);
            this.btnRestoreWorkflow.Location = new System.Drawing.Point(884, 212);
            this.btnRestoreWorkflow.Name = "btnRestoreWorkflow";
            this.btnRestoreWorkflow.Size = new System.Drawing.Size(40, 34);
            this.btnRestoreWorkflow.TabIndex = 5;
            this.btnRestoreWorkflow.Text = "↺";
            this.toolTipButtons.SetToolTip(this.btnRestoreWorkflow, "Restore");
            this.btnRestoreWorkflow.UseVisualStyleBackColor = true;
            this.btnRestoreWorkflow.Click += new System.EventHandler(this.OnWorkflowRestoreClicked);
            //
            // btnEditWorkflow
            //
            this.btnEditWorkflow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEditWorkflow.Font = new System.Drawing.Font("Segoe UI Symbol", 10F);
            this.btnEditWorkflow.Location = new System.Drawing.Point(884, 172);
            this.btnEditWorkflow.Name = "btnEditWorkflow";
            this.btnEditWorkflow.Size = new System.Drawing.Size(40, 34);
            this.btnEditWorkflow.TabIndex = 4;
            this.btnEditWorkflow.Text = "✎";
            this.toolTipButtons.SetToolTip(this.btnEditWorkflow, "Edit");
            this.btnEditWorkflow.UseVisualStyleBackColor = true;
            this.btnEditWorkflow.Click += new System.EventHandler(this.OnWorkflowEditClicked);
            //
            // btnAddWorkflow
            //
            this.btnAddWorkflow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAddWorkflow.Font = new System.Drawing.Font("Segoe UI Symbol", 10F);
            this.btnAddWorkflow.Location = new System.Drawing.Point(884, 132);
            this.btnAddWorkflow.Name = "btnAddWorkflow";
            this.btnAddWorkflow.Size = new System.Drawing.Size(40, 34);
            this.btnAddWorkflow.TabIndex = 3;
            this.btnAddWorkflow.Text = "+";
            this.toolTipButtons.SetToolTip(this.btnAddWorkflow, "Add");
            this.btnAddWorkflow.UseVisualStyleBackColor = true;
            this.btnAddWorkflow.Click += new System.EventHandler(this.OnWorkflowAddClicked);
            //
            // btnTestWorkflow
            //
            this.btnTestWorkflow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnTestWorkflow.Font = new System.Drawing.Font("Segoe UI Symbol", 10F);
            this.btnTestWorkflow.Location = new System.Drawing.Point(884, 292);
            this.btnTestWorkflow.Name = "btnTestWorkflow";
            this.btnTestWorkflow.Size = new System.Drawing.Size(40, 34);
            this.btnTestWorkflow.TabIndex = 7;
            this.btnTestWorkflow.Text = "▶";
            this.toolTipButtons.SetToolTip(this.btnTestWorkflow, "Test");
            this.btnTestWorkflow.UseVisualStyleBackColor = true;
            this.btnTestWorkflow.Click += new System.EventHandler(this.OnWorkflowTestClicked);
            //
            // gridWorkflows
            //
            this.gridWorkflows.AllowUserToAddRows = false;
            this.gridWorkflows.AllowUserToDeleteRows = false;
            this.gridWorkflows.AllowUserToResizeRows = false;
            this.gridWorkflows.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.gridWorkflows.BackgroundColor = System.Drawing.SystemColors.Window;
            this.gridWorkflows.ColumnHeadersHeight = 34;
            this.gridWorkflows.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.columnWorkflowEnabled,
            this.columnWorkflowTrigger,
            this.columnWorkflowName});
            this.gridWorkflows.Location = new System.Drawing.Point(24, 112);
            this.gridWorkflows.MultiSelect = false;
            this.gridWorkflows.Name = "gridWorkflows";
            this.gridWorkflows.RowHeadersVisible = false;
            this.gridWorkflows.RowHeadersWidth = 62;
            this.gridWorkflows.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridWorkflows.Size = new System.Drawing.Size(852, 276);
            this.gridWorkflows.TabIndex = 2;
            this.gridWorkflows.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.OnWorkflowGridCellContentClick);
            this.gridWorkflows.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.OnWorkflowGridCellDoubleClick);
            this.gridWorkflows.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.OnWorkflowGridCellValueChanged);
            this.gridWorkflows.CurrentCellDirtyStateChanged += new System.EventHandler(this.OnWorkflowGridCurrentCellDirtyStateChanged);
            this.gridWorkflows.SelectionChanged += new System.EventHandler(this.OnWorkflowsSelectedIndexChanged);
            //
            // columnWorkflowEnabled
            //
            this.columnWorkflowEnabled.HeaderText = "";
            this.columnWorkflowEnabled.MinimumWidth = 8;
            this.columnWorkflowEnabled.Name = "columnWorkflowEnabled";
            this.columnWorkflowEnabled.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.columnWorkflowEnabled.Width = 36;
            //
            // columnWorkflowTrigger
            //
            this.columnWorkflowTrigger.HeaderText = "Trigger";
            this.columnWorkflowTrigger.MinimumWidth = 8;
            this.columnWorkflowTrigger.Name = "columnWorkflowTrigger";
            this.columnWorkflowTrigger.ReadOnly = true;
            this.columnWorkflowTrigger.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.columnWorkflowTrigger.Width = 110;
            //
            // columnWorkflowName
            //
            this.columnWorkflowName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.columnWorkflowName.HeaderText = "Workflow";
            this.columnWorkflowName.MinimumWidth = 8;
            this.columnWorkflowName.Name = "columnWorkflowName";
            this.columnWorkflowName.ReadOnly = true;
            this.columnWorkflowName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            //
            // labelWorkflowsListCaption
            //
            this.labelWorkflowsListCaption.AutoSize = true;
            this.labelWorkflowsListCaption.Location = new System.Drawing.Point(24, 80);
            this.labelWorkflowsListCaption.Name = "labelWorkflowsListCaption";
            this.labelWorkflowsListCaption.Size = new System.Drawing.Size(78, 21);
            this.labelWorkflowsListCaption.TabIndex = 1;
            this.labelWorkflowsListCaption.Text = "Workflows";
            //
            // labelWorkflowsSafetyNote
            //
            this.labelWorkflowsSafetyNote.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelWorkflowsSafetyNote.Location = new System.Drawing.Point(24, 428);
            this.labelWorkflowsSafetyNote.Name = "labelWorkflowsSafetyNote";
            this.labelWorkflowsSafetyNote.Size = new System.Drawing.Size(860, 21);
            this.labelWorkflowsSafetyNote.TabIndex = 10;
            this.labelWorkflowsSafetyNote.Text = "Skipper does not send messages or move mail out of Inbox through this workflow.";
            //
            // progressWorkflowTest
            //
            this.progressWorkflowTest.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.progressWorkflowTest.Location = new System.Drawing.Point(24, 732);
            this.progressWorkflowTest.MarqueeAnimationSpeed = 24;
            this.progressWorkflowTest.Name = "progressWorkflowTest";
            this.progressWorkflowTest.Size = new System.Drawing.Size(900, 4);
            this.progressWorkflowTest.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressWorkflowTest.TabIndex = 11;
            this.progressWorkflowTest.Visible = false;
            //
            // labelWorkflowsSummary
            //
            this.labelWorkflowsSummary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelWorkflowsSummary.Location = new System.Drawing.Point(24, 20);
            this.labelWorkflowsSummary.Name = "labelWorkflowsSummary";
            this.labelWorkflowsSummary.Size = new System.Drawing.Size(860, 56);
            this.labelWorkflowsSummary.TabIndex = 0;
            this.labelWorkflowsSummary.Text = "Configure opt-in background workflows that prepare visible Outlook actions for newly received Inbox messages.";
            //
            // tabLearnings
            //
            this.tabLearnings.AutoScroll = true;
            this.tabLearnings.Controls.Add(this.labelLearningsStatus);
            this.tabLearnings.Controls.Add(this.groupSentItemsLearning);
            this.tabLearnings.Controls.Add(this.groupMailboxLearning);
            this.tabLearnings.Controls.Add(this.groupMailboxCapture);
            this.tabLearnings.Controls.Add(this.btnRefreshKnownFacts);
            this.tabLearnings.Controls.Add(this.btnDeleteLearning);
            this.tabLearnings.Controls.Add(this.btnEditLearning);
            this.tabLearnings.Controls.Add(this.chkShowAutomaticMailboxLearnings);
            this.tabLearnings.Controls.Add(this.listViewLearnings);
            this.tabLearnings.Controls.Add(this.labelLearningsListCaption);
            this.tabLearnings.Controls.Add(this.btnEditManualSelfDescription);
            this.tabLearnings.Controls.Add(this.txtManualSelfDescription);
            this.tabLearnings.Controls.Add(this.labelManualSelfDescriptionCaption);
            this.tabLearnings.Controls.Add(this.labelLearningsSummary);
            this.tabLearnings.Controls.Add(this.progressLearningsRebuild);
            this.tabLearnings.Location = new System.Drawing.Point(4, 5);
            this.tabLearnings.Name = "tabLearnings";
            this.tabLearnings.Padding = new System.Windows.Forms.Padding(12);
            this.tabLearnings.Size = new System.Drawing.Size(952, 809);
            this.tabLearnings.TabIndex = 2;
            this.tabLearnings.Text = "Learnings";
            //
            // labelLearningsStatus
            //
            this.labelLearningsStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelLearningsStatus.Location = new System.Drawing.Point(24, 740);
            this.labelLearningsStatus.Name = "labelLearningsStatus";
            this.labelLearningsStatus.Size = new System.Drawing.Size(900, 42);
            this.labelLearningsStatus.TabIndex = 0;
            //
            // labelAnalysisProviderValue
            //
            this.labelAnalysisProviderValue.AutoSize = true;
            this.labelAnalysisProviderValue.Location = new System.Drawing.Point(201, 0);
            this.labelAnalysisProviderValue.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this.labelAnalysisProviderValue.Name = "labelAnalysisProviderValue";
            this.labelAnalysisProviderValue.Size = new System.Drawing.Size(101, 21);
            this.labelAnalysisProviderValue.TabIndex = 1;
            this.labelAnalysisProviderValue.Text = "Not available";
            //
            // labelAnalysisProviderCaption
            //
            this.labelAnalysisProviderCaption.AutoSize = true;
            this.labelAnalysisProviderCaption.Location = new System.Drawing.Point(0, 0);
            this.labelAnalysisProviderCaption.Margin = new System.Windows.Forms.Padding(0);
            this.labelAnalysisProviderCaption.Name = "labelAnalysisProviderCaption";
            this.labelAnalysisProviderCaption.Size = new System.Drawing.Size(189, 21);
            this.labelAnalysisProviderCaption.TabIndex = 2;
            this.labelAnalysisProviderCaption.Text = "Provider used for analysis";
            //
            // labelLastAnalysisValue
            //
            this.labelLastAnalysisValue.AutoSize = true;
            this.labelLastAnalysisValue.Location = new System.Drawing.Point(186, 0);
            this.labelLastAnalysisValue.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this.labelLastAnalysisValue.Name = "labelLastAnalysisValue";
            this.labelLastAnalysisValue.Size = new System.Drawing.Size(126, 21);
            this.labelLastAnalysisValue.TabIndex = 3;
            this.labelLastAnalysisValue.Text = "Not yet analyzed";
            //
            // labelLastAnalysisCaption
            //
            this.labelLastAnalysisCaption.AutoSize = true;
            this.labelLastAnalysisCaption.Location = new System.Drawing.Point(0, 0);
            this.labelLastAnalysisCaption.Margin = new System.Windows.Forms.Padding(0);
            this.labelLastAnalysisCaption.Name = "labelLastAnalysisCaption";
            this.labelLastAnalysisCaption.Size = new System.Drawing.Size(174, 21);
            this.labelLastAnalysisCaption.TabIndex = 4;
            this.labelLastAnalysisCaption.Text = "Last Sent Items analysis";
            //
            // panelLearningsAnalysisSummaryRow
            //
            this.panelLearningsAnalysisSummaryRow.AutoSize = true;
            this.panelLearningsAnalysisSummaryRow.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelLearningsAnalysisSummaryRow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.panelLearningsAnalysisSummaryRow.Controls.Add(this.panelLastAnalysisSummary);
            this.panelLearningsAnalysisSummaryRow.Controls.Add(this.panelAnalysisProviderSummary);
            this.panelLearningsAnalysisSummaryRow.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.panelLearningsAnalysisSummaryRow.Location = new System.Drawing.Point(12, 104);
            this.panelLearningsAnalysisSummaryRow.Name = "panelLearningsAnalysisSummaryRow";
            this.panelLearningsAnalysisSummaryRow.Size = new System.Drawing.Size(645, 21);
            this.panelLearningsAnalysisSummaryRow.TabIndex = 26;
            this.panelLearningsAnalysisSummaryRow.WrapContents = false;
            //
            // groupMailboxCapture
            //
            this.groupMailboxCapture.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupMailboxCapture.Controls.Add(this.chkMailboxCaptureEnabled);
            this.groupMailboxCapture.Controls.Add(this.labelMailboxCaptureHelp);
            this.groupMailboxCapture.Location = new System.Drawing.Point(24, 420);
            this.groupMailboxCapture.Name = "groupMailboxCapture";
            this.groupMailboxCapture.Size = new System.Drawing.Size(900, 76);
            this.groupMailboxCapture.TabIndex = 29;
            this.groupMailboxCapture.TabStop = false;
            this.groupMailboxCapture.Text = "Mailbox message scan";
            //
            // labelMailboxCaptureHelp
            //
            this.labelMailboxCaptureHelp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelMailboxCaptureHelp.Location = new System.Drawing.Point(32, 48);
            this.labelMailboxCaptureHelp.Name = "labelMailboxCaptureHelp";
            this.labelMailboxCaptureHelp.Size = new System.Drawing.Size(850, 21);
            this.labelMailboxCaptureHelp.TabIndex = 1;
            this.labelMailboxCaptureHelp.Text = "Caches received and sent mailbox messages locally for writing profile and automatic mailbox learnings.";
            //
            // panelLastAnalysisSummary
            //
            this.panelLastAnalysisSummary.AutoSize = true;
            this.panelLastAnalysisSummary.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelLastAnalysisSummary.Controls.Add(this.labelLastAnalysisCaption);
            this.panelLastAnalysisSummary.Controls.Add(this.labelLastAnalysisValue);
            this.panelLastAnalysisSummary.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.panelLastAnalysisSummary.Location = new System.Drawing.Point(0, 0);
            this.panelLastAnalysisSummary.Margin = new System.Windows.Forms.Padding(0);
            this.panelLastAnalysisSummary.Name = "panelLastAnalysisSummary";
            this.panelLastAnalysisSummary.Size = new System.Drawing.Size(312, 21);
            this.panelLastAnalysisSummary.TabIndex = 0;
            this.panelLastAnalysisSummary.WrapContents = false;
            //
            // panelAnalysisProviderSummary
            //
            this.panelAnalysisProviderSummary.AutoSize = true;
            this.panelAnalysisProviderSummary.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelAnalysisProviderSummary.Controls.Add(this.labelAnalysisProviderCaption);
            this.panelAnalysisProviderSummary.Controls.Add(this.labelAnalysisProviderValue);
            this.panelAnalysisProviderSummary.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.panelAnalysisProviderSummary.Location = new System.Drawing.Point(352, 0);
            this.panelAnalysisProviderSummary.Margin = new System.Windows.Forms.Padding(40, 0, 0, 0);
            this.panelAnalysisProviderSummary.Name = "panelAnalysisProviderSummary";
            this.panelAnalysisProviderSummary.Size = new System.Drawing.Size(302, 21);
            this.panelAnalysisProviderSummary.TabIndex = 1;
            this.panelAnalysisProviderSummary.WrapContents = false;
            //
            // groupSentItemsLearning
            //
            this.groupSentItemsLearning.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupSentItemsLearning.Controls.Add(this.chkAnalyzeSentItems);
            this.groupSentItemsLearning.Controls.Add(this.panelSentItemsAnalysisControls);
            this.groupSentItemsLearning.Controls.Add(this.btnRebuildProfile);
            this.groupSentItemsLearning.Controls.Add(this.panelLearningsAnalysisSummaryRow);
            this.groupSentItemsLearning.Location = new System.Drawing.Point(48, 604);
            this.groupSentItemsLearning.Name = "groupSentItemsLearning";
            this.groupSentItemsLearning.Size = new System.Drawing.Size(876, 128);
            this.groupSentItemsLearning.TabIndex = 27;
            this.groupSentItemsLearning.TabStop = false;
            this.groupSentItemsLearning.Text = "Writing and expertise profile";
            //
            // labelSentItemsLearningHelp
            //
            this.labelSentItemsLearningHelp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelSentItemsLearningHelp.Location = new System.Drawing.Point(12, 24);
            this.labelSentItemsLearningHelp.Name = "labelSentItemsLearningHelp";
            this.labelSentItemsLearningHelp.Size = new System.Drawing.Size(846, 21);
            this.labelSentItemsLearningHelp.TabIndex = 0;
            this.labelSentItemsLearningHelp.Text = "Uses cached sent mail to update writing style, language preferences, and expertise profile.";
            //
            // groupMailboxLearning
            //
            this.groupMailboxLearning.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupMailboxLearning.Controls.Add(this.chkAnalyzeMailboxKnowledge);
            this.groupMailboxLearning.Controls.Add(this.panelMailMemoryKnowledgeBudgetControls);
            this.groupMailboxLearning.Controls.Add(this.btnRebuildMailboxKnowledge);
            this.groupMailboxLearning.Location = new System.Drawing.Point(48, 502);
            this.groupMailboxLearning.Name = "groupMailboxLearning";
            this.groupMailboxLearning.Size = new System.Drawing.Size(876, 96);
            this.groupMailboxLearning.TabIndex = 28;
            this.groupMailboxLearning.TabStop = false;
            this.groupMailboxLearning.Text = "Automatic mailbox learnings";
            //
            // labelMailboxLearningHelp
            //
            this.labelMailboxLearningHelp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelMailboxLearningHelp.Location = new System.Drawing.Point(12, 24);
            this.labelMailboxLearningHelp.Name = "labelMailboxLearningHelp";
            this.labelMailboxLearningHelp.Size = new System.Drawing.Size(846, 21);
            this.labelMailboxLearningHelp.TabIndex = 0;
            this.labelMailboxLearningHelp.Text = "Uses cached sent and received mail to build generated durable learnings.";
            //
            // panelSentItemsAnalysisControls
            //
            this.panelSentItemsAnalysisControls.AutoSize = true;
            this.panelSentItemsAnalysisControls.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelSentItemsAnalysisControls.Controls.Add(this.labelSentItemsLookbackCaption);
            this.panelSentItemsAnalysisControls.Controls.Add(this.cmbSentItemsLookback);
            this.panelSentItemsAnalysisControls.Controls.Add(this.labelSentItemsMessageCountCaption);
            this.panelSentItemsAnalysisControls.Controls.Add(this.numericSentItemsMessageCount);
            this.panelSentItemsAnalysisControls.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.panelSentItemsAnalysisControls.Location = new System.Drawing.Point(12, 64);
            this.panelSentItemsAnalysisControls.Name = "panelSentItemsAnalysisControls";
            this.panelSentItemsAnalysisControls.Size = new System.Drawing.Size(640, 32);
            this.panelSentItemsAnalysisControls.TabIndex = 25;
            this.panelSentItemsAnalysisControls.WrapContents = false;
            //
            // btnRebuildProfile
            //
            this.btnRebuildProfile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRebuildProfile.Location = new System.Drawing.Point(502, 24);
            this.btnRebuildProfile.Name = "btnRebuildProfile";
            this.btnRebuildProfile.Size = new System.Drawing.Size(362, 32);
            this.btnRebuildProfile.TabIndex = 5;
            this.btnRebuildProfile.Text = "Rebuild Learnings";
            this.btnRebuildProfile.Click += new System.EventHandler(this.OnRebuildProfileClicked);
            //
            // cmbSentItemsLookback
            //
            this.cmbSentItemsLookback.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSentItemsLookback.Location = new System.Drawing.Point(162, 0);
            this.cmbSentItemsLookback.Margin = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.cmbSentItemsLookback.Name = "cmbSentItemsLookback";
            this.cmbSentItemsLookback.Size = new System.Drawing.Size(150, 29);
            this.cmbSentItemsLookback.TabIndex = 7;
            //
            // labelSentItemsLookbackCaption
            //
            this.labelSentItemsLookbackCaption.AutoSize = true;
            this.labelSentItemsLookbackCaption.Location = new System.Drawing.Point(0, 5);
            this.labelSentItemsLookbackCaption.Margin = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.labelSentItemsLookbackCaption.Name = "labelSentItemsLookbackCaption";
            this.labelSentItemsLookbackCaption.Size = new System.Drawing.Size(149, 21);
            this.labelSentItemsLookbackCaption.TabIndex = 8;
            this.labelSentItemsLookbackCaption.Text = "Writing profile lookback";
            //
            // labelSentItemsMessageCountCaption
            //
            this.labelSentItemsMessageCountCaption.AutoSize = true;
            this.labelSentItemsMessageCountCaption.Location = new System.Drawing.Point(324, 5);
            this.labelSentItemsMessageCountCaption.Margin = new System.Windows.Forms.Padding(20, 5, 0, 0);
            this.labelSentItemsMessageCountCaption.Name = "labelSentItemsMessageCountCaption";
            this.labelSentItemsMessageCountCaption.Size = new System.Drawing.Size(154, 21);
            this.labelSentItemsMessageCountCaption.TabIndex = 24;
            this.labelSentItemsMessageCountCaption.Text = "Messages to analyze";
            //
            // numericSentItemsMessageCount
            //
            this.numericSentItemsMessageCount.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numericSentItemsMessageCount.Location = new System.Drawing.Point(490, 0);
            this.numericSentItemsMessageCount.Margin = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.numericSentItemsMessageCount.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
            this.numericSentItemsMessageCount.Minimum = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.numericSentItemsMessageCount.Name = "numericSentItemsMessageCount";
            this.numericSentItemsMessageCount.Size = new System.Drawing.Size(92, 29);
            this.numericSentItemsMessageCount.TabIndex = 6;
            this.numericSentItemsMessageCount.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericSentItemsMessageCount.Value = new decimal(new int[] {
            120,
            0,
            0,
            0});
            //
            // panelMailMemoryKnowledgeBudgetControls
            //
            this.panelMailMemoryKnowledgeBudgetControls.Controls.Add(this.labelMailMemoryKnowledgeTokenBudgetCaption);
            this.panelMailMemoryKnowledgeBudgetControls.Controls.Add(this.numericMailMemoryKnowledgeTokenBudgetMillions);
            this.panelMailMemoryKnowledgeBudgetControls.Controls.Add(this.labelMailMemoryKnowledgeTokenBudgetEstimate);
            this.panelMailMemoryKnowledgeBudgetControls.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.panelMailMemoryKnowledgeBudgetControls.Location = new System.Drawing.Point(12, 56);
            this.panelMailMemoryKnowledgeBudgetControls.Name = "panelMailMemoryKnowledgeBudgetControls";
            this.panelMailMemoryKnowledgeBudgetControls.Size = new System.Drawing.Size(650, 32);
            this.panelMailMemoryKnowledgeBudgetControls.TabIndex = 26;
            this.panelMailMemoryKnowledgeBudgetControls.WrapContents = false;
            //
            // labelMailMemoryKnowledgeTokenBudgetCaption
            //
            this.labelMailMemoryKnowledgeTokenBudgetCaption.AutoSize = true;
            this.labelMailMemoryKnowledgeTokenBudgetCaption.Location = new System.Drawing.Point(0, 5);
            this.labelMailMemoryKnowledgeTokenBudgetCaption.Margin = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.labelMailMemoryKnowledgeTokenBudgetCaption.Name = "labelMailMemoryKnowledgeTokenBudgetCaption";
            this.labelMailMemoryKnowledgeTokenBudgetCaption.Size = new System.Drawing.Size(210, 21);
            this.labelMailMemoryKnowledgeTokenBudgetCaption.TabIndex = 0;
            this.labelMailMemoryKnowledgeTokenBudgetCaption.Text = "Weekly token budget (M)";
            //
            // numericMailMemoryKnowledgeTokenBudgetMillions
            //
            this.numericMailMemoryKnowledgeTokenBudgetMillions.Location = new System.Drawing.Point(222, 0);
            this.numericMailMemoryKnowledgeTokenBudgetMillions.Margin = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.numericMailMemoryKnowledgeTokenBudgetMillions.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.numericMailMemoryKnowledgeTokenBudgetMillions.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericMailMemoryKnowledgeTokenBudgetMillions.Name = "numericMailMemoryKnowledgeTokenBudgetMillions";
            this.numericMailMemoryKnowledgeTokenBudgetMillions.Size = new System.Drawing.Size(92, 29);
            this.numericMailMemoryKnowledgeTokenBudgetMillions.TabIndex = 1;
            this.numericMailMemoryKnowledgeTokenBudgetMillions.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericMailMemoryKnowledgeTokenBudgetMillions.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numericMailMemoryKnowledgeTokenBudgetMillions.ValueChanged += new System.EventHandler(this.OnMailMemoryKnowledgeTokenBudgetChanged);
            //
            // labelMailMemoryKnowledgeTokenBudgetEstimate
            //
            this.labelMailMemoryKnowledgeTokenBudgetEstimate.Location = new System.Drawing.Point(334, 5);
            this.labelMailMemoryKnowledgeTokenBudgetEstimate.Margin = new System.Windows.Forms.Padding(20, 5, 0, 0);
            this.labelMailMemoryKnowledgeTokenBudgetEstimate.Name = "labelMailMemoryKnowledgeTokenBudgetEstimate";
            this.labelMailMemoryKnowledgeTokenBudgetEstimate.Size = new System.Drawing.Size(330, 21);
            this.labelMailMemoryKnowledgeTokenBudgetEstimate.TabIndex = 2;
            //
            // btnRebuildMailboxKnowledge
            //
            this.btnRebuildMailboxKnowledge.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRebuildMailboxKnowledge.Location = new System.Drawing.Point(502, 24);
            this.btnRebuildMailboxKnowledge.Name = "btnRebuildMailboxKnowledge";
            this.btnRebuildMailboxKnowledge.Size = new System.Drawing.Size(362, 32);
            this.btnRebuildMailboxKnowledge.TabIndex = 3;
            this.btnRebuildMailboxKnowledge.Text = "";
            this.btnRebuildMailboxKnowledge.Click += new System.EventHandler(this.OnRebuildMailboxKnowledgeClicked);
            //
            // chkMailboxCaptureEnabled
            //
            this.chkMailboxCaptureEnabled.AutoSize = true;
            this.chkMailboxCaptureEnabled.Location = new System.Drawing.Point(12, 22);
            this.chkMailboxCaptureEnabled.Name = "chkMailboxCaptureEnabled";
            this.chkMailboxCaptureEnabled.Size = new System.Drawing.Size(232, 25);
            this.chkMailboxCaptureEnabled.TabIndex = 30;
            this.chkMailboxCaptureEnabled.Text = "Enable mailbox message scan";
            this.chkMailboxCaptureEnabled.CheckedChanged += new System.EventHandler(this.OnMailboxCaptureEnabledCheckedChanged);
            //
            // chkAnalyzeSentItems
            //
            this.chkAnalyzeSentItems.AutoSize = true;
            this.chkAnalyzeSentItems.Location = new System.Drawing.Point(12, 30);
            this.chkAnalyzeSentItems.Name = "chkAnalyzeSentItems";
            this.chkAnalyzeSentItems.Size = new System.Drawing.Size(257, 25);
            this.chkAnalyzeSentItems.TabIndex = 9;
            this.chkAnalyzeSentItems.Text = "Build writing and expertise profile";
            this.chkAnalyzeSentItems.CheckedChanged += new System.EventHandler(this.OnAnalyzeSentItemsCheckedChanged);
            //
            // chkAnalyzeMailboxKnowledge
            //
            this.chkAnalyzeMailboxKnowledge.AutoSize = true;
            this.chkAnalyzeMailboxKnowledge.Location = new System.Drawing.Point(12, 24);
            this.chkAnalyzeMailboxKnowledge.Name = "chkAnalyzeMailboxKnowledge";
            this.chkAnalyzeMailboxKnowledge.Size = new System.Drawing.Size(285, 25);
            this.chkAnalyzeMailboxKnowledge.TabIndex = 10;
            this.chkAnalyzeMailboxKnowledge.Text = "Build automatic mailbox learnings";
            this.chkAnalyzeMailboxKnowledge.CheckedChanged += new System.EventHandler(this.OnAnalyzeMailboxKnowledgeCheckedChanged);
            //
            // btnRefreshKnownFacts
            //
            this.btnRefreshKnownFacts.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRefreshKnownFacts.Location = new System.Drawing.Point(516, 238);
            this.btnRefreshKnownFacts.Name = "btnRefreshKnownFacts";
            this.btnRefreshKnownFacts.Size = new System.Drawing.Size(360, 32);
            this.btnRefreshKnownFacts.TabIndex = 18;
            this.btnRefreshKnownFacts.Text = "Refresh Known Facts from GAL";
            this.btnRefreshKnownFacts.UseVisualStyleBackColor = true;
            this.btnRefreshKnownFacts.Click += new System.EventHandler(this.OnRefreshKnownFactsClicked);
            //
            // btnDeleteLearning
            //
            this.btnDeleteLearning.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDeleteLearning.Font = new System.Drawing.Font("Segoe UI Symbol", 10F);
            this.btnDeleteLearning.Location = new System.Drawing.Point(884, 320);
            this.btnDeleteLearning.Name = "btnDeleteLearning";
            this.btnDeleteLearning.Size = new System.Drawing.Size(40, 34);
            this.btnDeleteLearning.TabIndex = 17;
            this.btnDeleteLearning.Text = "✖";
            this.btnDeleteLearning.UseVisualStyleBackColor = true;
            this.btnDeleteLearning.Click += new System.EventHandler(this.OnLearningDeleteClicked);
            //
            // btnEditLearning
            //
            this.btnEditLearning.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEditLearning.Font = new System.Drawing.Font("Segoe UI Symbol", 10F);
            this.btnEditLearning.Location = new System.Drawing.Point(884, 276);
            this.btnEditLearning.Name = "btnEditLearning";
            this.btnEditLearning.Size = new System.Drawing.Size(40, 34);
            this.btnEditLearning.TabIndex = 17;
            this.btnEditLearning.Text = "✎";
            this.btnEditLearning.UseVisualStyleBackColor = true;
            this.btnEditLearning.Click += new System.EventHandler(this.OnLearningEditClicked);
            //
            // listViewLearnings
            //
            this.listViewLearnings.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderLearningName,
            this.columnHeaderLearningSummary,
            this.columnHeaderLearningSource,
            this.columnHeaderLearningUpdated});
            this.listViewLearnings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewLearnings.FullRowSelect = true;
            this.listViewLearnings.GridLines = true;
            this.listViewLearnings.HideSelection = false;
            this.listViewLearnings.Location = new System.Drawing.Point(24, 276);
            this.listViewLearnings.MultiSelect = false;
            this.listViewLearnings.Name = "listViewLearnings";
            this.listViewLearnings.Size = new System.Drawing.Size(852, 132);
            this.listViewLearnings.TabIndex = 19;
            this.listViewLearnings.UseCompatibleStateImageBehavior = false;
            this.listViewLearnings.View = System.Windows.Forms.View.Details;
            this.listViewLearnings.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.OnLearningsColumnClick);
            this.listViewLearnings.DoubleClick += new System.EventHandler(this.OnLearningsListDoubleClick);
            this.listViewLearnings.SelectedIndexChanged += new System.EventHandler(this.OnLearningsSelectedIndexChanged);
            //
            // columnHeaderLearningName
            //
            this.columnHeaderLearningName.Text = "Name";
            this.columnHeaderLearningName.Width = 340;
            //
            // columnHeaderLearningSummary
            //
            this.columnHeaderLearningSummary.Text = "Summary";
            this.columnHeaderLearningSummary.Width = 335;
            //
            // columnHeaderLearningSource
            //
            this.columnHeaderLearningSource.Text = "Source";
            this.columnHeaderLearningSource.Width = 120;
            //
            // columnHeaderLearningUpdated
            //
            this.columnHeaderLearningUpdated.Text = "Updated";
            this.columnHeaderLearningUpdated.Width = 120;
            //
            // chkShowAutomaticMailboxLearnings
            //
            this.chkShowAutomaticMailboxLearnings.AutoSize = true;
            this.chkShowAutomaticMailboxLearnings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.chkShowAutomaticMailboxLearnings.Location = new System.Drawing.Point(260, 242);
            this.chkShowAutomaticMailboxLearnings.Name = "chkShowAutomaticMailboxLearnings";
            this.chkShowAutomaticMailboxLearnings.Size = new System.Drawing.Size(226, 25);
            this.chkShowAutomaticMailboxLearnings.TabIndex = 21;
            this.chkShowAutomaticMailboxLearnings.Text = "Show automatic learnings";
            this.chkShowAutomaticMailboxLearnings.CheckedChanged += new System.EventHandler(this.OnShowAutomaticMailboxLearningsCheckedChanged);
            //
            // labelLearningsListCaption
            //
            this.labelLearningsListCaption.AutoSize = true;
            this.labelLearningsListCaption.Location = new System.Drawing.Point(24, 244);
            this.labelLearningsListCaption.Name = "labelLearningsListCaption";
            this.labelLearningsListCaption.Size = new System.Drawing.Size(80, 21);
            this.labelLearningsListCaption.TabIndex = 20;
            this.labelLearningsListCaption.Text = "Learnings";
            //
            // btnEditManualSelfDescription
            //
            this.btnEditManualSelfDescription.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEditManualSelfDescription.Font = new System.Drawing.Font("Segoe UI Symbol", 10F);
            this.btnEditManualSelfDescription.Location = new System.Drawing.Point(884, 112);
            this.btnEditManualSelfDescription.Name = "btnEditManualSelfDescription";
            this.btnEditManualSelfDescription.Size = new System.Drawing.Size(40, 34);
            this.btnEditManualSelfDescription.TabIndex = 20;
            this.btnEditManualSelfDescription.Text = "✎";
            this.btnEditManualSelfDescription.UseVisualStyleBackColor = true;
            this.btnEditManualSelfDescription.Click += new System.EventHandler(this.OnManualSelfDescriptionEditClicked);
            //
            // txtManualSelfDescription
            //
            this.txtManualSelfDescription.AcceptsReturn = true;
            this.txtManualSelfDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtManualSelfDescription.Location = new System.Drawing.Point(24, 112);
            this.txtManualSelfDescription.Multiline = true;
            this.txtManualSelfDescription.Name = "txtManualSelfDescription";
            this.txtManualSelfDescription.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtManualSelfDescription.Size = new System.Drawing.Size(852, 116);
            this.txtManualSelfDescription.TabIndex = 21;
            this.txtManualSelfDescription.DoubleClick += new System.EventHandler(this.OnManualSelfDescriptionEditClicked);
            //
            // labelManualSelfDescriptionCaption
            //
            this.labelManualSelfDescriptionCaption.AutoSize = true;
            this.labelManualSelfDescriptionCaption.Location = new System.Drawing.Point(24, 80);
            this.labelManualSelfDescriptionCaption.Name = "labelManualSelfDescriptionCaption";
            this.labelManualSelfDescriptionCaption.Size = new System.Drawing.Size(395, 21);
            this.labelManualSelfDescriptionCaption.TabIndex = 22;
            this.labelManualSelfDescriptionCaption.Text = "Tell Skipper about yourself and how you want it to work";
            //
            // labelLearningsSummary
            //
            this.labelLearningsSummary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelLearningsSummary.Location = new System.Drawing.Point(24, 20);
            this.labelLearningsSummary.Name = "labelLearningsSummary";
            this.labelLearningsSummary.Size = new System.Drawing.Size(900, 52);
            this.labelLearningsSummary.TabIndex = 19;
            this.labelLearningsSummary.Text = "Store local profile guidance and durable learnings used when Skipper drafts on your behalf.";
            //
            // progressLearningsRebuild
            //
            this.progressLearningsRebuild.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.progressLearningsRebuild.Location = new System.Drawing.Point(24, 788);
            this.progressLearningsRebuild.MarqueeAnimationSpeed = 24;
            this.progressLearningsRebuild.Name = "progressLearningsRebuild";
            this.progressLearningsRebuild.Size = new System.Drawing.Size(900, 4);
            this.progressLearningsRebuild.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressLearningsRebuild.TabIndex = 23;
            this.progressLearningsRebuild.Visible = false;
            //
            // tabLogging
            //
            this.tabLogging.AutoScroll = true;
            this.tabLogging.Controls.Add(this.groupLoggingPath);
            this.tabLogging.Controls.Add(this.groupLoggingLevels);
            this.tabLogging.Controls.Add(this.labelLoggingSummary);
            this.tabLogging.Location = new System.Drawing.Point(4, 5);
            this.tabLogging.Name = "tabLogging";
            this.tabLogging.Padding = new System.Windows.Forms.Padding(12);
            this.tabLogging.Size = new System.Drawing.Size(952, 809);
            this.tabLogging.TabIndex = 4;
            this.tabLogging.Text = "Logging";
            //
            // groupLoggingPath
            //
            this.groupLoggingPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupLoggingPath.Controls.Add(this.linkLogPath);
            this.groupLoggingPath.Location = new System.Drawing.Point(24, 276);
            this.groupLoggingPath.Name = "groupLoggingPath";
            this.groupLoggingPath.Size = new System.Drawing.Size(860, 110);
            this.groupLoggingPath.TabIndex = 0;
            this.groupLoggingPath.TabStop = false;
            this.groupLoggingPath.Text = "Log files";
            //
            // linkLogPath
            //
            this.linkLogPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.linkLogPath.Location = new System.Drawing.Point(18, 34);
            this.linkLogPath.Name = "linkLogPath";
            this.linkLogPath.Size = new System.Drawing.Size(820, 40);
            this.linkLogPath.TabIndex = 0;
            this.linkLogPath.TabStop = true;
            this.linkLogPath.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnLogPathClicked);
            //
            // groupLoggingLevels
            //
            this.groupLoggingLevels.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupLoggingLevels.Controls.Add(this.chkFatal);
            this.groupLoggingLevels.Controls.Add(this.chkError);
            this.groupLoggingLevels.Controls.Add(this.chkWarn);
            this.groupLoggingLevels.Controls.Add(this.chkInfo);
            this.groupLoggingLevels.Controls.Add(this.chkDebug);
            this.groupLoggingLevels.Controls.Add(this.chkTrace);
            this.groupLoggingLevels.Location = new System.Drawing.Point(24, 92);
            this.groupLoggingLevels.Name = "groupLoggingLevels";
            this.groupLoggingLevels.Size = new System.Drawing.Size(860, 160);
            this.groupLoggingLevels.TabIndex = 1;
            this.groupLoggingLevels.TabStop = false;
            this.groupLoggingLevels.Text = "Enabled levels";
            //
            // chkFatal
            //
            this.chkFatal.AutoSize = true;
            this.chkFatal.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.chkFatal.Location = new System.Drawing.Point(420, 110);
            this.chkFatal.Name = "chkFatal";
            this.chkFatal.Size = new System.Drawing.Size(68, 25);
            this.chkFatal.TabIndex = 0;
            this.chkFatal.Text = "Fatal";
            //
            // chkError
            //
            this.chkError.AutoSize = true;
            this.chkError.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.chkError.Location = new System.Drawing.Point(420, 74);
            this.chkError.Name = "chkError";
            this.chkError.Size = new System.Drawing.Size(71, 25);
            this.chkError.TabIndex = 1;
            this.chkError.Text = "Error";
            //
            // chkWarn
            //
            this.chkWarn.AutoSize = true;
            this.chkWarn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.chkWarn.Location = new System.Drawing.Point(420, 38);
            this.chkWarn.Name = "chkWarn";
            this.chkWarn.Size = new System.Drawing.Size(95, 25);
            this.chkWarn.TabIndex = 2;
            this.chkWarn.Text = "Warning";
            //
            // chkInfo
            //
            this.chkInfo.AutoSize = true;
            this.chkInfo.Location = new System.Drawing.Point(24, 110);
            this.chkInfo.Name = "chkInfo";
            this.chkInfo.Size = new System.Drawing.Size(118, 25);
            this.chkInfo.TabIndex = 3;
            this.chkInfo.Text = "Information";
            //
            // chkDebug
            //
            this.chkDebug.AutoSize = true;
            this.chkDebug.Location = new System.Drawing.Point(24, 74);
            this.chkDebug.Name = "chkDebug";
            this.chkDebug.Size = new System.Drawing.Size(82, 25);
            this.chkDebug.TabIndex = 4;
            this.chkDebug.Text = "Debug";
            //
            // chkTrace
            //
            this.chkTrace.AutoSize = true;
            this.chkTrace.Location = new System.Drawing.Point(24, 38);
            this.chkTrace.Name = "chkTrace";
            this.chkTrace.Size = new System.Drawing.Size(72, 25);
            this.chkTrace.TabIndex = 5;
            this.chkTrace.Text = "Trace";
            //
            // labelLoggingSummary
            //
            this.labelLoggingSummary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelLoggingSummary.Location = new System.Drawing.Point(24, 20);
            this.labelLoggingSummary.Name = "labelLoggingSummary";
            this.labelLoggingSummary.Size = new System.Drawing.Size(860, 56);
            this.labelLoggingSummary.TabIndex = 2;
            this.labelLoggingSummary.Text = "Choose which NLog levels are written for this Outlook profile.";
            //
            // tabAbout
            //
            this.tabAbout.AutoScroll = true;
            this.tabAbout.Controls.Add(this.labelLocaleValue);
            this.tabAbout.Controls.Add(this.labelLocaleCaption);
            this.tabAbout.Controls.Add(this.labelProfileValue);
            this.tabAbout.Controls.Add(this.labelProfileCaption);
            this.tabAbout.Controls.Add(this.labelWindowsVersionValue);
            this.tabAbout.Controls.Add(this.labelWindowsVersionCaption);
            this.tabAbout.Controls.Add(this.labelOutlookVersionValue);
            this.tabAbout.Controls.Add(this.labelOutlookVersionCaption);
            this.tabAbout.Controls.Add(this.linkWebsite);
            this.tabAbout.Controls.Add(this.labelWebsiteCaption);
            this.tabAbout.Controls.Add(this.pictureAboutLogo);
            this.tabAbout.Controls.Add(this.linkDiagnostics);
            this.tabAbout.Controls.Add(this.labelDiagnosticsCaption);
            this.tabAbout.Controls.Add(this.labelAboutCopyrightValue);
            this.tabAbout.Controls.Add(this.labelAboutCopyrightCaption);
            this.tabAbout.Controls.Add(this.labelAboutVersionValue);
            this.tabAbout.Controls.Add(this.labelAboutVersionCaption);
            this.tabAbout.Controls.Add(this.labelAboutProductName);
            this.tabAbout.Controls.Add(this.labelAboutSummary);
            this.tabAbout.Location = new System.Drawing.Point(4, 5);
            this.tabAbout.Name = "tabAbout";
            this.tabAbout.Padding = new System.Windows.Forms.Padding(12);
            this.tabAbout.Size = new System.Drawing.Size(952, 809);
            this.tabAbout.TabIndex = 5;
            this.tabAbout.Text = "About";
            //
            // labelWindowsVersionValue
            //
            this.labelWindowsVersionValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelWindowsVersionValue.Location = new System.Drawing.Point(360, 532);
            this.labelWindowsVersionValue.Name = "labelWindowsVersionValue";
            this.labelWindowsVersionValue.Size = new System.Drawing.Size(MailMemoryKnowledgeEstimateSampleSize, 40);
            this.labelWindowsVersionValue.TabIndex = 0;
            this.labelWindowsVersionValue.Text = "Not available";
            //
            // labelWindowsVersionCaption
            //
            this.labelWindowsVersionCaption.AutoSize = true;
            this.labelWindowsVersionCaption.Location = new System.Drawing.Point(140, 532);
            this.labelWindowsVersionCaption.Name = "labelWindowsVersionCaption";
            this.labelWindowsVersionCaption.Size = new System.Drawing.Size(201, 21);
            this.labelWindowsVersionCaption.TabIndex = 1;
            this.labelWindowsVersionCaption.Text = "Microsoft Windows Version";
            //
            // labelOutlookVersionValue
            //
            this.labelOutlookVersionValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelOutlookVersionValue.Location = new System.Drawing.Point(360, 488);
            this.labelOutlookVersionValue.Name = "labelOutlookVersionValue";
            this.labelOutlookVersionValue.Size = new System.Drawing.Size(MailMemoryKnowledgeEstimateSampleSize, 40);
            this.labelOutlookVersionValue.TabIndex = 2;
            this.labelOutlookVersionValue.Text = "Not available";
            //
            // labelOutlookVersionCaption
            //
            this.labelOutlookVersionCaption.AutoSize = true;
            this.labelOutlookVersionCaption.Location = new System.Drawing.Point(140, 488);
            this.labelOutlookVersionCaption.Name = "labelOutlookVersionCaption";
            this.labelOutlookVersionCaption.Size = new System.Drawing.Size(192, 21);
            this.labelOutlookVersionCaption.TabIndex = 3;
            this.labelOutlookVersionCaption.Text = "Microsoft Outlook Version";
            //
            // pictureAboutLogo
            //
            this.pictureAboutLogo.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top));
            this.pictureAboutLogo.Location = new System.Drawing.Point(356, 86);
            this.pictureAboutLogo.Name = "pictureAboutLogo";
            this.pictureAboutLogo.Size = new System.Drawing.Size(240, 240);
            this.pictureAboutLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureAboutLogo.TabIndex = 4;
            this.pictureAboutLogo.TabStop = false;
            //
            // linkWebsite
            //
            this.linkWebsite.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.linkWebsite.Location = new System.Drawing.Point(360, 664);
            this.linkWebsite.Name = "linkWebsite";
            this.linkWebsite.Size = new System.Drawing.Size(MailMemoryKnowledgeEstimateSampleSize, 40);
            this.linkWebsite.TabIndex = 5;
            this.linkWebsite.TabStop = true;
            this.linkWebsite.Text = "product-site.example";
            this.linkWebsite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnWebsiteLinkClicked);
            //
            // labelWebsiteCaption
            //
            this.labelWebsiteCaption.AutoSize = true;
            this.labelWebsiteCaption.Location = new System.Drawing.Point(140, 664);
            this.labelWebsiteCaption.Name = "labelWebsiteCaption";
            this.labelWebsiteCaption.Size = new System.Drawing.Size(62, 21);
            this.labelWebsiteCaption.TabIndex = 6;
            this.labelWebsiteCaption.Text = "Website";
            //
            // linkDiagnostics
            //
            this.linkDiagnostics.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.linkDiagnostics.Location = new System.Drawing.Point(360, 708);
            this.linkDiagnostics.Name = "linkDiagnostics";
            this.linkDiagnostics.Size = new System.Drawing.Size(MailMemoryKnowledgeEstimateSampleSize, 64);
            this.linkDiagnostics.TabIndex = 7;
            this.linkDiagnostics.TabStop = true;
            this.linkDiagnostics.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnDiagnosticsClicked);
            //
            // labelDiagnosticsCaption
            //
            this.labelDiagnosticsCaption.AutoSize = true;
            this.labelDiagnosticsCaption.Location = new System.Drawing.Point(140, 708);
            this.labelDiagnosticsCaption.Name = "labelDiagnosticsCaption";
            this.labelDiagnosticsCaption.Size = new System.Drawing.Size(90, 21);
            this.labelDiagnosticsCaption.TabIndex = 8;
            this.labelDiagnosticsCaption.Text = "Diagnostics";
            //
            // labelAboutCopyrightValue
            //
            this.labelAboutCopyrightValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelAboutCopyrightValue.Location = new System.Drawing.Point(360, 444);
            this.labelAboutCopyrightValue.Name = "labelAboutCopyrightValue";
            this.labelAboutCopyrightValue.Size = new System.Drawing.Size(MailMemoryKnowledgeEstimateSampleSize, 40);
            this.labelAboutCopyrightValue.TabIndex = 9;
            this.labelAboutCopyrightValue.Text = "Not available";
            //
            // labelAboutCopyrightCaption
            //
            this.labelAboutCopyrightCaption.AutoSize = true;
            this.labelAboutCopyrightCaption.Location = new System.Drawing.Point(140, 444);
            this.labelAboutCopyrightCaption.Name = "labelAboutCopyrightCaption";
            this.labelAboutCopyrightCaption.Size = new System.Drawing.Size(79, 21);
            this.labelAboutCopyrightCaption.TabIndex = 10;
            this.labelAboutCopyrightCaption.Text = "Copyright";
            //
            // labelAboutVersionValue
            //
            this.labelAboutVersionValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelAboutVersionValue.Location = new System.Drawing.Point(360, 400);
            this.labelAboutVersionValue.Name = "labelAboutVersionValue";
            this.labelAboutVersionValue.Size = new System.Drawing.Size(MailMemoryKnowledgeEstimateSampleSize, 40);
            this.labelAboutVersionValue.TabIndex = 11;
            this.labelAboutVersionValue.Text = "1.0.0.0";
            //
            // labelAboutVersionCaption
            //
            this.labelAboutVersionCaption.AutoSize = true;
            this.labelAboutVersionCaption.Location = new System.Drawing.Point(140, 400);
            this.labelAboutVersionCaption.Name = "labelAboutVersionCaption";
            this.labelAboutVersionCaption.Size = new System.Drawing.Size(62, 21);
            this.labelAboutVersionCaption.TabIndex = 12;
            this.labelAboutVersionCaption.Text = "Version";
            //
            // labelAboutProductName
            //
            this.labelAboutProductName.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold);
            this.labelAboutProductName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelAboutProductName.Location = new System.Drawing.Point(24, 24);
            this.labelAboutProductName.Name = "labelAboutProductName";
            this.labelAboutProductName.Size = new System.Drawing.Size(860, 40);
            this.labelAboutProductName.TabIndex = 13;
            this.labelAboutProductName.Text = "Skipper Agent";
            this.labelAboutProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // labelAboutSummary
            //
            this.labelAboutSummary.Location = new System.Drawing.Point(24, 24);
            this.labelAboutSummary.Name = "labelAboutSummary";
            this.labelAboutSummary.Size = new System.Drawing.Size(0, 0);
            this.labelAboutSummary.TabIndex = 14;
            this.labelAboutSummary.Text = "Product information and local diagnostics.";
            this.labelAboutSummary.Visible = false;
            //
            // labelLocaleValue
            //
            this.labelLocaleValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelLocaleValue.Location = new System.Drawing.Point(360, 620);
            this.labelLocaleValue.Name = "labelLocaleValue";
            this.labelLocaleValue.Size = new System.Drawing.Size(MailMemoryKnowledgeEstimateSampleSize, 40);
            this.labelLocaleValue.TabIndex = 0;
            this.labelLocaleValue.Text = "Not available";
            //
            // labelLocaleCaption
            //
            this.labelLocaleCaption.AutoSize = true;
            this.labelLocaleCaption.Location = new System.Drawing.Point(140, 620);
            this.labelLocaleCaption.Name = "labelLocaleCaption";
            this.labelLocaleCaption.Size = new System.Drawing.Size(65, 13);
            this.labelLocaleCaption.TabIndex = 1;
            this.labelLocaleCaption.Text = "UI language";
            //
            // labelProfileValue
            //
            this.labelProfileValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelProfileValue.Location = new System.Drawing.Point(360, 576);
            this.labelProfileValue.Name = "labelProfileValue";
            this.labelProfileValue.Size = new System.Drawing.Size(MailMemoryKnowledgeEstimateSampleSize, 40);
            this.labelProfileValue.TabIndex = 2;
            this.labelProfileValue.Text = "Not available";
            //
            // labelProfileCaption
            //
            this.labelProfileCaption.AutoSize = true;
            this.labelProfileCaption.Location = new System.Drawing.Point(140, 576);
            this.labelProfileCaption.Name = "labelProfileCaption";
            this.labelProfileCaption.Size = new System.Drawing.Size(75, 13);
            this.labelProfileCaption.TabIndex = 3;
            this.labelProfileCaption.Text = "Outlook profile";
            //
            // tabGeneral
            //
            this.tabGeneral.AutoScroll = true;
            this.tabGeneral.Controls.Add(this.chkStartFreshChatOnOutlookStartup);
            this.tabGeneral.Controls.Add(this.labelGeneralSummary);
            this.tabGeneral.Location = new System.Drawing.Point(4, 5);
            this.tabGeneral.Name = "tabGeneral";
            this.tabGeneral.Padding = new System.Windows.Forms.Padding(12);
            this.tabGeneral.Size = new System.Drawing.Size(952, 809);
            this.tabGeneral.TabIndex = 3;
            this.tabGeneral.Text = "General";
            //
            // chkStartFreshChatOnOutlookStartup
            //
            this.chkStartFreshChatOnOutlookStartup.AutoSize = true;
            this.chkStartFreshChatOnOutlookStartup.Location = new System.Drawing.Point(24, 104);
            this.chkStartFreshChatOnOutlookStartup.Name = "chkStartFreshChatOnOutlookStartup";
            this.chkStartFreshChatOnOutlookStartup.Size = new System.Drawing.Size(264, 25);
            this.chkStartFreshChatOnOutlookStartup.TabIndex = 5;
            this.chkStartFreshChatOnOutlookStartup.Text = "Start each Outlook session fresh";
            this.chkStartFreshChatOnOutlookStartup.UseVisualStyleBackColor = true;
            //
            // labelGeneralSummary
            //
            this.labelGeneralSummary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelGeneralSummary.Location = new System.Drawing.Point(24, 20);
            this.labelGeneralSummary.Name = "labelGeneralSummary";
            this.labelGeneralSummary.Size = new System.Drawing.Size(860, 56);
            this.labelGeneralSummary.TabIndex = 4;
            this.labelGeneralSummary.Text = "Choose how Skipper handles chat history when Outlook starts.";
            //
            // btnOk
            //
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(978, 852);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(90, 36);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "OK";
            this.btnOk.Click += new System.EventHandler(this.OnOkClicked);
            //
            // btnCancel
            //
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(1078, 852);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(90, 36);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            //
            // SettingsForm
            //
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 21F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(1180, 900);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.tabControlMain);
            this.Controls.Add(this.panelNavigation);
            this.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(1196, 939);
            this.Name = "SettingsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Skipper Agent Settings";
            this.panelNavigation.ResumeLayout(false);
            this.tabControlMain.ResumeLayout(false);
            this.tabConnection.ResumeLayout(false);
            this.tabConnection.PerformLayout();
            this.groupAdvancedLimits.ResumeLayout(false);
            this.groupAdvancedLimits.PerformLayout();
            this.panelAdvancedLimitsContent.ResumeLayout(false);
            this.tableAdvancedLimits.ResumeLayout(false);
            this.tableAdvancedLimits.PerformLayout();
            this.groupUsageStatistics.ResumeLayout(false);
            this.groupUsageStatistics.PerformLayout();
            this.panelUsageStatisticsContent.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridConnectionUsage)).EndInit();
            this.groupConnectionValidation.ResumeLayout(false);
            this.groupConnectionValidation.PerformLayout();
            this.tabPermissions.ResumeLayout(false);
            this.tabPermissions.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridPermissionRules)).EndInit();
            this.tabWorkflows.ResumeLayout(false);
            this.tabWorkflows.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridWorkflows)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericSentItemsMessageCount)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericMailMemoryKnowledgeTokenBudgetMillions)).EndInit();
            this.tabLearnings.ResumeLayout(false);
            this.tabLearnings.PerformLayout();
            this.tabLogging.ResumeLayout(false);
            this.groupLoggingPath.ResumeLayout(false);
            this.groupLoggingLevels.ResumeLayout(false);
            this.groupLoggingLevels.PerformLayout();
            this.tabAbout.ResumeLayout(false);
            this.tabAbout.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureAboutLogo)).EndInit();
            this.tabGeneral.ResumeLayout(false);
            this.tabGeneral.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
