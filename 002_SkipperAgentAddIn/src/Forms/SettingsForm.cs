/*
 * A settings dialog that is handed logging, connection, permission, workflow and profile settings
 * and exposes them again through its public properties. Per-provider edits are held in pending
 * dictionaries, and the form tracks which page and connection sections are attached. The
 * constructor builds the designer controls, then keeps only the Connection tab attached and
 * detaches the collapsible connection panels. It primes choices and values inside one layout
 * suspension and hooks lifecycle events last. The ShowDialog overload that takes a page reattaches
 * and loads that page before showing. EnsureTabPageAttached later reinserts detached pages in
 * their fixed order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Skipper.Agent.AddIn.Images;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;
using Skipper.Agent.Workflows;

namespace Skipper.Agent.AddIn.Forms
{
    internal partial class SettingsForm : Form
    {
        private const string SkipperAgentWebsiteUri = "https://vendor-site.example/Skipper.Agent/";
        private const string WorkflowTestButtonText = "▶";
        private const string WorkflowTestCancelButtonText = "■";
        private const string ConnectionTestPassedGlyph = "✓";
        private const string ConnectionTestFailedGlyph = "✕";
        /// <summary>
        /// One million, the factor between a token count and the same count expressed in millions.
        /// </summary>
        private const int TokensPerMillion = 1000000;
        private const int MailMemoryKnowledgeEstimateSampleSize = 500;
        private const int MailMemoryKnowledgeEstimateBodyCharacterCap = 12000;
        private const int MailMemoryKnowledgeEstimateBodyTailCharacterCap = 2000;
        private readonly LocalizationCatalog localizationCatalog;
        private readonly string locale;
        private readonly string resolvedLocale;
        private readonly IConnectionProviderIntegrationResolver connectionProviderIntegrationResolver;
        /// <summary>
        /// Keyed by provider and seeded in the constructor with the same five providers as the
        /// other pending dictionaries. OpenAiCodexLocal starts with a null key because no stored
        /// key is read for it.
        /// </summary>
        private readonly Dictionary<ConnectionProvider, string> pendingApiKeys;
        private readonly Dictionary<ConnectionProvider, string> pendingModelIds;
        private readonly Dictionary<ConnectionProvider, string> pendingSpeechModelIds;
        /// <summary>
        /// The value is nullable, so a provider's entry may hold no separate speech provider. It is
        /// seeded from ConnectionSettings.GetSpeechProvider for each of the five providers.
        /// </summary>
        private readonly Dictionary<ConnectionProvider, ConnectionProvider?> pendingSpeechProviders;
        private readonly Dictionary<ConnectionProvider, ConnectionAdvancedLimits>
            pendingAdvancedLimits;
        /// <summary>
        /// Replaced with an empty summary in the constructor when null is passed, so it is not null
        /// after construction.
        /// </summary>
        private TranscriptTokenUsageSummary connectionUsageSummary;
        private readonly Func<System.Threading.Tasks.Task<string>> automaticKnownFactsLoader;
        private readonly Func<ConnectionSettings, ProfileSettings, SentItemsLearningImportMode, IProgress<SentItemsLearningImportProgress>, System.Threading.CancellationToken, System.Threading.Tasks.Task<SentItemsLearningImportResult>> sentItemsProfileRebuildRunner;
        private readonly TabPage[] orderedTabPages;
        private readonly string productVersion;
        private readonly string productCopyright;
        private readonly bool isDesignEnvironment;
        private bool knownFactsLoadInProgress;
        private bool learningRebuildInProgress;
        private bool sentItemsProfileRebuildInProgress;
        private bool mailboxKnowledgeRebuildInProgress;
        private bool mailMemoryCaptureInProgress;
        private bool mailMemoryCaptureCancellationRequested;
        private bool mailMemoryCaptureStatusOwned;
        private bool advancedLimitsExpanded;
        private bool usageStatisticsExpanded;
        /// <summary>
        /// Starts true because the designer places the content panel inside its group box.
        /// PrepareCollapsedConnectionSections sets it to false only when it actually removes the
        /// panel.
        /// </summary>
        private bool advancedLimitsContentAttached = true;
        private bool usageStatisticsContentAttached = true;
        private bool suppressConnectionEvents;
        private bool suppressWorkflowListEvents;
        private bool suppressLearningEvents;
        /// <summary>
        /// Index 3 is the fourth column; the sort direction flag starts false.
        /// </summary>
        private int _learningsSortColumn = 3;
        private bool _learningsSortAscending;
        private ConnectionProvider currentProvider;
        private SettingsFormPage requestedInitialPage;
        private string lastSentItemsAnalysisUtc;
        private string lastSentItemsAnalysisProvider;
        private ConnectionValidationState successfulConnectionValidation;
        /// <summary>
        /// These per-page flags start false; the constructor sets none of them, so page loading is
        /// left to EnsurePageLoaded and the code that calls it.
        /// </summary>
        private bool connectionPageLoaded;
        private bool permissionsPageLoaded;
        private bool workflowsPageLoaded;
        private bool learningsPageLoaded;
        private bool generalPageLoaded;
        private bool loggingPageLoaded;
        private bool aboutPageLoaded;
        private bool workflowTestInProgress;
        private int workflowTestBusyStateDepth;
        private bool closeAfterWorkflowTestStops;
        private string _workflowTestLogBody;
        private IConnectionProviderIntegration currentProviderIntegration;
        private IReadOnlyList<IProviderSetupAction> currentProviderSetupActions;
        private FlowLayoutPanel providerSetupActionsPanel;
        private System.Threading.CancellationTokenSource workflowTestCancellationSource;
        private System.Threading.CancellationTokenSource modelChoicesLoadCancellationSource;
        private Stopwatch showDialogStopwatch;
        private MailMemoryKnowledgeBudgetEstimateStats _mailMemoryKnowledgeBudgetEstimateStats;
        private System.Threading.Tasks.Task<MailMemoryKnowledgeBudgetEstimateStats> _mailMemoryKnowledgeBudgetEstimateTask;
        private int nextTemporaryWorkflowId = -1;
        private IContainer components;
        private Panel panelNavigation;
        private Button btnNavAbout;
        private Button btnNavLogging;
        private Button btnNavGeneral;
        private Button btnNavLearnings;
        private Button btnNavWorkflows;
        private Button btnNavPermissions;
        private Button btnNavConnection;
        private TabControl tabControlMain;
        private TabPage tabConnection;
        private TabPage tabPermissions;
        private TabPage tabWorkflows;
        private TabPage tabLearnings;
        private TabPage tabGeneral;
        private TabPage tabLogging;
        private TabPage tabAbout;
        private Label labelConnectionSummary;
        private Label labelProviderCaption;
        private ComboBox cmbProvider;
        private Label labelReasoningCaption;
        private ComboBox cmbReasoningProfile;
        private Label labelModelCaption;
        private ComboBox cmbModel;
        private FlowLayoutPanel panelSpeechModelHeader;
        private Label labelSpeechModelCaption;
        private ComboBox cmbSpeechModel;
        private TableLayoutPanel panelProviderApiKeyRow;
        private Button btnProviderSetupAction;
        private LinkLabel linkProviderApiKey;
        private Label labelProviderApiKeyCaption;
        private TableLayoutPanel panelProviderPricingRow;
        private LinkLabel linkProviderPricing;
        private Label labelProviderPricingCaption;
        private Label labelApiKeyCaption;
        private TextBox txtApiKey;
        private Button btnTestConnection;
        private Label labelConnectionTestResult;
        private GroupBox groupConnectionValidation;
        private GroupBox groupAdvancedLimits;
        private Label labelAdvancedLimitsChevron;
        private Label labelAdvancedLimitsHeader;
        private Panel panelAdvancedLimitsContent;
        private TableLayoutPanel tableAdvancedLimits;
        private TextBox labelConnectionStatus;
        private ProgressBar progressConnectionValidation;
        private Label labelVoiceNote;
        private Label labelAdvancedLimitsHelp;
        private Label labelContextWindowTokensCaption;
        private TextBox txtContextWindowTokens;
        private Label labelReservedOutputTokensCaption;
        private TextBox txtReservedOutputTokens;
        private Label labelMaxSingleRequestTokensCaption;
        private TextBox txtMaxSingleRequestTokens;
        private Label labelTokensPerMinuteCaption;
        private TextBox txtTokensPerMinute;
        private Label labelRequestsPerMinuteCaption;
        private TextBox txtRequestsPerMinute;
        private Button btnResetAdvancedLimits;
        private GroupBox groupUsageStatistics;
        private Label labelUsageStatisticsChevron;
        private Label labelUsageStatisticsHeader;
        private Panel panelUsageStatisticsContent;
        private DataGridView gridConnectionUsage;
        private Label labelPermissionsSummary;
        private Label labelPermissionModeCaption;
        private ComboBox cmbPermissionMode;
        private CheckBox chkProviderBuiltInWebSearch;
        private Label labelFullAccessHelp;
        private DataGridView gridPermissionRules;
        private Label labelSessionRemembers;
        private Button btnClearSessionRemembers;
        private Label labelLearningsSummary;
        private Label labelManualSelfDescriptionCaption;
        private TextBox txtManualSelfDescription;
        private Button btnEditManualSelfDescription;
        private Label labelLearningsListCaption;
        private ListView listViewLearnings;
        private ColumnHeader columnHeaderLearningName;
        private ColumnHeader columnHeaderLearningSummary;
        private ColumnHeader columnHeaderLearningSource;
        private ColumnHeader columnHeaderLearningUpdated;
        private CheckBox chkShowAutomaticMailboxLearnings;
        private Button btnEditLearning;
        private Button btnDeleteLearning;
        private Button btnRefreshKnownFacts;
        private CheckBox chkMailboxCaptureEnabled;
        private CheckBox chkAnalyzeSentItems;
        private CheckBox chkAnalyzeMailboxKnowledge;
        private GroupBox groupMailboxCapture;
        private Label labelMailboxCaptureHelp;
        private GroupBox groupSentItemsLearning;
        private Label labelSentItemsLearningHelp;
        private GroupBox groupMailboxLearning;
        private Label labelMailboxLearningHelp;
        private FlowLayoutPanel panelSentItemsAnalysisControls;
        private Label labelSentItemsLookbackCaption;
        private ComboBox cmbSentItemsLookback;
        private Label labelSentItemsMessageCountCaption;
        private NumericUpDown numericSentItemsMessageCount;
        private FlowLayoutPanel panelMailMemoryKnowledgeBudgetControls;
        private Label labelMailMemoryKnowledgeTokenBudgetCaption;
        private NumericUpDown numericMailMemoryKnowledgeTokenBudgetMillions;
        private Label labelMailMemoryKnowledgeTokenBudgetEstimate;
        private Button btnRebuildProfile;
        private Button btnRebuildMailboxKnowledge;
        private Label labelLastAnalysisCaption;
        private Label labelLastAnalysisValue;
        private Label labelAnalysisProviderCaption;
        private Label labelAnalysisProviderValue;
        private FlowLayoutPanel panelLearningsAnalysisSummaryRow;
        private FlowLayoutPanel panelLastAnalysisSummary;
        private FlowLayoutPanel panelAnalysisProviderSummary;
        private Label labelLearningsStatus;
        private ProgressBar progressLearningsRebuild;
        private Label labelWorkflowsSummary;
        private Label labelWorkflowsListCaption;
        private DataGridView gridWorkflows;
        private DataGridViewCheckBoxColumn columnWorkflowEnabled;
        private DataGridViewTextBoxColumn columnWorkflowTrigger;
        private DataGridViewTextBoxColumn columnWorkflowName;
        private Button btnAddWorkflow;
        private Button btnEditWorkflow;
        private Button btnRestoreWorkflow;
        private Button btnDeleteWorkflow;
        private Button btnTestWorkflow;
        private Label labelWorkflowEditorNote;
        private Label labelWorkflowTestLogCaption;
        private Panel panelWorkflowTestLogHost;
        private TextBox txtWorkflowTestLog;
        private Label labelWorkflowsSafetyNote;
        private ProgressBar progressWorkflowTest;
        private Label labelGeneralSummary;
        private Label labelProfileCaption;
        private Label labelProfileValue;
        private Label labelLocaleCaption;
        private Label labelLocaleValue;
        private CheckBox chkStartFreshChatOnOutlookStartup;
        private Label labelLoggingSummary;
        private GroupBox groupLoggingLevels;
        private CheckBox chkTrace;
        private CheckBox chkDebug;
        private CheckBox chkInfo;
        private CheckBox chkWarn;
        private CheckBox chkError;
        private CheckBox chkFatal;
        private GroupBox groupLoggingPath;
        private LinkLabel linkLogPath;
        private Label labelAboutSummary;
        private Label labelAboutProductName;
        private Label labelAboutVersionCaption;
        private Label labelAboutVersionValue;
        private Label labelAboutCopyrightCaption;
        private Label labelAboutCopyrightValue;
        private Label labelDiagnosticsCaption;
        private LinkLabel linkDiagnostics;
        private PictureBox pictureAboutLogo;
        private LinkLabel linkWebsite;
        private Label labelWebsiteCaption;
        private Label labelOutlookVersionCaption;
        private Label labelOutlookVersionValue;
        private Label labelWindowsVersionCaption;
        private Label labelWindowsVersionValue;
        private Button btnOk;
        private Button btnCancel;
        private ToolTip toolTipButtons;

        /// <summary>
        /// Parameterless constructor that chains to the full one with an empty or default value for
        /// every setting, the "en" locale, no provider resolver and no loader or rebuild delegates.
        /// </summary>
        public SettingsForm()
            : this(
                LocalizationCatalog.CreateDefault(),
                "en",
                null,
                LoggingLevelSettings.CreateDefault(),
                new ConnectionSettings(),
                new PermissionSettings(),
                new List<WorkflowDefinition>(),
                new ProfileSettings(),
                new TranscriptTokenUsageSummary(),
                null,
                null)
        {
            // This runs after the chained constructor body, which initializes the paths only at
            // design time. Here the paths are filled in for any use where nothing has initialized
            // them yet.
            if (!SkipperAgentRuntimePaths.IsInitialized)
            {
                SkipperAgentRuntimePaths.Initialize("Design Profile");
            }
        }

        public SettingsForm(
            LocalizationCatalog localizationCatalog,
            string locale,
            IConnectionProviderIntegrationResolver connectionProviderIntegrationResolver,
            LoggingLevelSettings loggingSettings,
            ConnectionSettings connectionSettings,
            PermissionSettings permissionSettings,
            List<WorkflowDefinition> workflowDefinitions,
            ProfileSettings profileSettings,
            TranscriptTokenUsageSummary connectionUsageSummary,
            Func<System.Threading.Tasks.Task<string>> automaticKnownFactsLoader,
            Func<ConnectionSettings, ProfileSettings, SentItemsLearningImportMode, IProgress<SentItemsLearningImportProgress>, System.Threading.CancellationToken, System.Threading.Tasks.Task<SentItemsLearningImportResult>> sentItemsProfileRebuildRunner)
        {
            // In the full constructor the fallback profile is applied only when the designer hosts
            // the form, so a runtime caller must initialize the paths itself.
            if (!SkipperAgentRuntimePaths.IsInitialized
                && LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                SkipperAgentRuntimePaths.Initialize("Design Profile");
            }

            // The catalog is the only argument that throws on null. The other settings fall back
            // to defaults, while the resolver and the two delegates are stored as given, even if
            // null.
            this.localizationCatalog = localizationCatalog
                ?? throw new ArgumentNullException("localizationCatalog");
            this.locale = locale;
            // The raw locale is kept as passed. The resolved copy falls back to "en" when
            // normalization yields null, for example for a null or unrecognized locale.
            resolvedLocale =
                LanguageResolver.NormalizeCandidate(locale) ?? "en";
            this.connectionProviderIntegrationResolver = connectionProviderIntegrationResolver;
            LoggingSettings = loggingSettings ?? LoggingLevelSettings.CreateDefault();
            ConnectionSettings = connectionSettings ?? new ConnectionSettings();
            PermissionSettings = permissionSettings ?? new PermissionSettings();
            // A null list is replaced by the store's default definitions before it goes through
            // CloneWorkflowDefinitions, so the property is set from that call's result and not
            // from the argument itself.
            WorkflowDefinitions = CloneWorkflowDefinitions(
                workflowDefinitions ?? WorkflowDefinitionStore.CreateDefaultDefinitions());
            ProfileSettings = profileSettings ?? new ProfileSettings();
            this.connectionUsageSummary = connectionUsageSummary ?? new TranscriptTokenUsageSummary();
            this.automaticKnownFactsLoader = automaticKnownFactsLoader;
            this.sentItemsProfileRebuildRunner = sentItemsProfileRebuildRunner;
            pendingApiKeys = new Dictionary<ConnectionProvider, string>
            {
                { ConnectionProvider.OpenAI, ConnectionSettings.OpenAiApiKey },
                { ConnectionProvider.OpenAiCodexLocal, null },
                { ConnectionProvider.Anthropic, ConnectionSettings.AnthropicApiKey },
                { ConnectionProvider.Gemini, ConnectionSettings.GeminiApiKey },
                { ConnectionProvider.Qwen, ConnectionSettings.QwenApiKey }
            };
            // Seeded with each provider's model from ConnectionSettings. Switching providers in
            // the dialog can then show and keep a separate pending model for each, before anything
            // is written back.
            pendingModelIds = new Dictionary<ConnectionProvider, string>
            {
                { ConnectionProvider.OpenAI, ConnectionSettings.GetModel(ConnectionProvider.OpenAI) },
                {
                    ConnectionProvider.OpenAiCodexLocal,
                    ConnectionSettings.GetModel(ConnectionProvider.OpenAiCodexLocal)
                },
                {
                    ConnectionProvider.Anthropic,
                    ConnectionSettings.GetModel(ConnectionProvider.Anthropic)
                },
                {
                    ConnectionProvider.Gemini,
                    ConnectionSettings.GetModel(ConnectionProvider.Gemini)
                },
                { ConnectionProvider.Qwen, ConnectionSettings.GetModel(ConnectionProvider.Qwen) }
            };
            pendingSpeechModelIds = new Dictionary<ConnectionProvider, string>
            {
                {
                    ConnectionProvider.OpenAI,
                    ConnectionSettings.GetSpeechModel(ConnectionProvider.OpenAI)
                },
                {
                    ConnectionProvider.OpenAiCodexLocal,
                    ConnectionSettings.GetSpeechModel(ConnectionProvider.OpenAiCodexLocal)
                },
                {
                    ConnectionProvider.Anthropic,
                    ConnectionSettings.GetSpeechModel(ConnectionProvider.Anthropic)
                },
                {
                    ConnectionProvider.Gemini,
                    ConnectionSettings.GetSpeechModel(ConnectionProvider.Gemini)
                },
                {
                    ConnectionProvider.Qwen,
                    ConnectionSettings.GetSpeechModel(ConnectionProvider.Qwen)
                }
            };
            // Seeded by asking ConnectionSettings for each provider's speech provider. A null
            // entry is possible because the dictionary value type is nullable.
            pendingSpeechProviders = new Dictionary<ConnectionProvider, ConnectionProvider?>
            {
                {
                    ConnectionProvider.OpenAI,
                    ConnectionSettings.GetSpeechProvider(ConnectionProvider.OpenAI)
                },
                {
                    ConnectionProvider.OpenAiCodexLocal,
                    ConnectionSettings.GetSpeechProvider(ConnectionProvider.OpenAiCodexLocal)
                },
                {
                    ConnectionProvider.Anthropic,
                    ConnectionSettings.GetSpeechProvider(ConnectionProvider.Anthropic)
                },
                {
                    ConnectionProvider.Gemini,
                    ConnectionSettings.GetSpeechProvider(ConnectionProvider.Gemini)
                },
                {
                    ConnectionProvider.Qwen,
                    ConnectionSettings.GetSpeechProvider(ConnectionProvider.Qwen)
                }
            };
            // Each provider gets its own advanced-limits entry read from ConnectionSettings,
            // parallel to the other pending dictionaries.
            pendingAdvancedLimits = new Dictionary<ConnectionProvider, ConnectionAdvancedLimits>
            {
                {
                    ConnectionProvider.OpenAI,
                    ConnectionSettings.GetAdvancedLimits(ConnectionProvider.OpenAI)
                },
                {
                    ConnectionProvider.OpenAiCodexLocal,
                    ConnectionSettings.GetAdvancedLimits(ConnectionProvider.OpenAiCodexLocal)
                },
                {
                    ConnectionProvider.Anthropic,
                    ConnectionSettings.GetAdvancedLimits(ConnectionProvider.Anthropic)
                },
                {
                    ConnectionProvider.Gemini,
                    ConnectionSettings.GetAdvancedLimits(ConnectionProvider.Gemini)
                },
                {
                    ConnectionProvider.Qwen,
                    ConnectionSettings.GetAdvancedLimits(ConnectionProvider.Qwen)
                }
            };
            // The provider selection and the last sent-items analysis details are copied into
            // fields. These are read after ProfileSettings and ConnectionSettings have been
            // defaulted, so the copies cannot be taken from a null object.
            currentProvider = ConnectionSettings.CurrentProvider;
            lastSentItemsAnalysisUtc = ProfileSettings.LastSentItemsAnalysisUtc;
            lastSentItemsAnalysisProvider = ProfileSettings.SentItemsAnalysisProvider;
            productVersion = ResolveProductVersion();
            productCopyright = ResolveCopyright();
            // Captured once, so later code checks this field instead of querying LicenseManager
            // again.
            isDesignEnvironment = LicenseManager.UsageMode == LicenseUsageMode.Designtime;

            // One stopwatch times each constructor phase. It is logged and restarted after each
            // phase; the logger is optional, so the null-conditional call skips logging when it is
            // absent.
            Stopwatch stopwatch = Stopwatch.StartNew();
            // InitializeComponent must come first, because every call below reads controls it
            // creates; before it runs, the tab page fields are still null.
            InitializeComponent();
            InitializeProviderSetupActionsPanel();
            AddInImageCatalog.ApplyWindowIcon(this);
            API.Logger?.Info(
                "Settings dialog constructor InitializeComponent finished in {0} ms.",
                stopwatch.ElapsedMilliseconds);
            stopwatch.Restart();
            // Fixed tab order. PrepareAttachedPages walks it to detach pages, and
            // EnsureTabPageAttached uses it to work out where a detached page is reinserted.
            orderedTabPages = new[]
            {
                tabConnection,
                tabPermissions,
                tabWorkflows,
                tabLearnings,
                tabGeneral,
                tabLogging,
                tabAbout
            };
            // Leaves only the Connection tab attached during construction. ShowDialog runs the
            // same step again with the page the caller asks for.
            PrepareAttachedPages(SettingsFormPage.Connection);
            PrepareCollapsedConnectionSections();
            // Layout of the form and tab control stays suspended through navigation, localization
            // and control priming. It is resumed with false, so no immediate layout pass is
            // forced.
            SuspendLayout();
            tabControlMain.SuspendLayout();
            InitializeNavigation();
            API.Logger?.Info(
                "Settings dialog constructor navigation setup finished in {0} ms.",
                stopwatch.ElapsedMilliseconds);
            stopwatch.Restart();
            InitializeNavigationImages();
            API.Logger?.Info(
                "Settings dialog constructor image setup finished in {0} ms.",
                stopwatch.ElapsedMilliseconds);
            stopwatch.Restart();
            ApplyLocalization();
            API.Logger?.Info(
                "Settings dialog constructor localization finished in {0} ms.",
                stopwatch.ElapsedMilliseconds);
            stopwatch.Restart();
            // Choice lists and grids are primed here, before ApplyValues runs below.
            InitializeConnectionChoices();
            InitializeConnectionUsageGrid();
            InitializePermissionChoices();
            InitializePermissionGrid();
            InitializeLookbackChoices();
            API.Logger?.Info(
                "Settings dialog constructor control priming finished in {0} ms.",
                stopwatch.ElapsedMilliseconds);
            stopwatch.Restart();
            ApplyValues();
            API.Logger?.Info(
                "Settings dialog constructor value priming finished in {0} ms.",
                stopwatch.ElapsedMilliseconds);
            // Resumed in reverse order of suspension: the inner tab control first, then the form.
            tabControlMain.ResumeLayout(false);
            ResumeLayout(false);
            // These handlers are attached only after all priming is done. Size or load changes
            // made by the constructor's own setup therefore do not reach them.
            tabConnection.SizeChanged += OnConnectionTabSizeChanged;
            Load += OnSettingsFormLoad;
            Shown += OnSettingsFormShown;
            FormClosed += OnSettingsFormClosed;
        }

        public LoggingLevelSettings LoggingSettings { get; private set; }

        public ConnectionSettings ConnectionSettings { get; private set; }

        public PermissionSettings PermissionSettings { get; private set; }

        public List<WorkflowDefinition> WorkflowDefinitions { get; private set; }

        public ProfileSettings ProfileSettings { get; private set; }

        /// <summary>True once unticking the capture box stopped a running capture.</summary>
        public bool MailMemoryCaptureStopped { get; private set; }

        /// <summary>
        /// Exposes the backing field read-only; nothing shown assigns it, so it keeps its default
        /// until other form code sets it.
        /// </summary>
        public ConnectionValidationState SuccessfulConnectionValidation
        {
            get { return successfulConnectionValidation; }
        }

        /// <summary>
        /// The requested page is stored before preparation. The target tab is then attached on its
        /// own, loaded and selected, all before the modal loop begins. showDialogStopwatch is
        /// started just before showing, so it times from that point on.
        /// </summary>
        internal DialogResult ShowDialog(IWin32Window owner, SettingsFormPage initialPage)
        {
            requestedInitialPage = initialPage;

            Stopwatch stopwatch = Stopwatch.StartNew();
            PrepareAttachedPages(initialPage);
            EnsurePageLoaded(initialPage);
            SelectInitialPage(requestedInitialPage);
            API.Logger?.Info(
                "Prepared settings dialog initial page '{0}' in {1} ms before ShowDialog.",
                initialPage,
                stopwatch.ElapsedMilliseconds);
            showDialogStopwatch = Stopwatch.StartNew();
            // The owner is used only when it is non-null and has a non-zero window handle.
            // Otherwise the dialog is shown without an owner.
            return owner != null && owner.Handle != IntPtr.Zero
                ? ShowDialog(owner)
                : ShowDialog();
        }

        /// <summary>
        /// Leaves exactly one page in the tab control: the page mapped from the argument, or the
        /// Connection tab when GetTabPage returns null. Every other page in orderedTabPages that is
        /// attached gets removed. For example, with Workflows requested, the constructor's lone
        /// Connection tab is removed and Workflows is added.
        /// </summary>
        private void PrepareAttachedPages(SettingsFormPage initialPage)
        {
            TabPage selectedPage = GetTabPage(initialPage) ?? tabConnection;
            tabControlMain.SuspendLayout();
            try
            {
                // The loop indexes orderedTabPages, not TabPages, so removing a page does not
                // shift the positions still to be visited.
                for (int index = orderedTabPages.Length - 1; index >= 0; index--)
                {
                    TabPage page = orderedTabPages[index];
                    if (page != null
                        && !ReferenceEquals(page, selectedPage)
                        && tabControlMain.TabPages.Contains(page))
                    {
                        tabControlMain.TabPages.Remove(page);
                    }
                }

                // Add is safe here without an index, because every other ordered page has just
                // been removed and position does not matter.
                if (selectedPage != null && !tabControlMain.TabPages.Contains(selectedPage))
                {
                    tabControlMain.TabPages.Add(selectedPage);
                }
            }
            finally
            {
                // Layout is resumed in a finally block, so the tab control leaves suspension even
                // if a removal or add throws.
                tabControlMain.ResumeLayout(false);
            }
        }

        /// <summary>
        /// Takes the advanced-limits and usage-statistics content panels out of their group boxes,
        /// so both sections start collapsed with their contents detached. Each flag changes only
        /// when its panel was actually present, so a second call leaves the flags as they are.
        /// </summary>
        private void PrepareCollapsedConnectionSections()
        {
            if (groupAdvancedLimits.Controls.Contains(panelAdvancedLimitsContent))
            {
                groupAdvancedLimits.Controls.Remove(panelAdvancedLimitsContent);
                advancedLimitsContentAttached = false;
            }

            if (groupUsageStatistics.Controls.Contains(panelUsageStatisticsContent))
            {
                groupUsageStatistics.Controls.Remove(panelUsageStatisticsContent);
                usageStatisticsContentAttached = false;
            }
        }

        /// <summary>
        /// Returns without change for null or for a page that is already attached, so repeated
        /// calls are harmless.
        /// </summary>
        private void EnsureTabPageAttached(TabPage page)
        {
            if (page == null || tabControlMain.TabPages.Contains(page))
            {
                return;
            }

            // The insert position is the number of pages that come before this one in
            // orderedTabPages and are attached now. For example, with Connection and Learnings
            // attached, attaching Workflows counts Connection (1), skips the detached Permissions,
            // and stops at Workflows. It is inserted at index 1, between Connection and Learnings.
            int insertIndex = 0;
            // If the page is not in orderedTabPages, the loop runs to the end and the page goes
            // after every attached ordered page.
            for (int index = 0; index < orderedTabPages.Length; index++)
            {
                TabPage currentPage = orderedTabPages[index];
                if (ReferenceEquals(currentPage, page))
                {
                    break;
                }

                if (currentPage != null && tabControlMain.TabPages.Contains(currentPage))
                {
                    insertIndex++;
                }
            }

            tabControlMain.TabPages.Insert(insertIndex, page);
        }
    }
}
