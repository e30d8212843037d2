/*
 * Starts and stops the add-in and hosts the services the rest of the code calls through it.
 * Startup runs in a fixed order: profile paths, logging with default levels, the database, stored
 * log levels, the WinForms exception mode and UI synchronization context, cached connection state,
 * the Redemption session, an optional clear boundary, the pane manager, the Outlook event tracker,
 * the workflow coordinator and, if the policy allows, an automatic Sent Items import. Shutdown
 * cancels the import and disposes the services roughly in reverse, using null checks so a startup
 * that stopped partway can still shut down. The settings dialog saves every store and refreshes
 * cached state at once, the import runs at most once at a time under a lock, and dictation moves
 * Idle, Recording, Transcribing and back to Idle, keeping the last recording for an attachment
 * offer tied to a token and a window.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NLog;
using NLog.Config;
using NLog.Targets;
using Redemption;
using Skipper.Agent.AddIn.Forms;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.TaskPane;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Voice;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;
using Skipper.Agent.Workflows;
using MSOutlook = Microsoft.Office.Interop.Outlook;

namespace Skipper.Agent.AddIn
{
    /// <summary>
    /// The add-in's start and end: at startup it creates the runtime services and wires them to
    /// Outlook's windows; at shutdown it releases them in reverse order.
    /// </summary>
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// Used when DisplayNotification receives zero or a negative number; the default argument 0
        /// gives 3 × 1000 = 3000 ms.
        /// </summary>
        private const int DefaultNotificationSeconds = 3;
        private const string NotificationCaptionKey = "Pane.Title";
        /// <summary>
        /// Also serves as the notification icon's tooltip text and as the caption of error dialogs.
        /// </summary>
        private const string ErrorCaption = "Skipper Agent";

        /// <summary>
        /// Guards sentItemsImportCancellationSource, which RunSentItemsImportAsync sets and clears
        /// and CancelSentItemsLearningImport reads.
        /// </summary>
        private readonly object sentItemsImportSync = new object();
        private LogFactory logFactory;
        private LocalizationCatalog localizationCatalog;
        private MainPaneHtmlProvider mainPaneHtmlProvider;
        private WindowTaskPaneManager taskPaneManager;
        private OutlookEventTracker outlookEventTracker;
        private ReceivedMessageWorkflowCoordinator workflowCoordinator;
        private SentItemsLearningImporter sentItemsLearningImporter;
        /// <summary>
        /// Non-null exactly while an import runs; it doubles as the busy flag that keeps a second
        /// import from starting.
        /// </summary>
        private CancellationTokenSource sentItemsImportCancellationSource;
        private ProviderConnectionTestService providerConnectionTestService;
        private SkipperRibbon ribbon;
        private NotifyIcon notificationIcon;
        private IVoiceCaptureService voiceCaptureService;
        /// <summary>
        /// Route and target window are stored by StartDictationAsync and read back by
        /// StopDictationAsync.
        /// </summary>
        private ResolvedVoiceInputRoute dictationRoute;
        private IntPtr dictationTargetWindowHandle;
        /// <summary>
        /// The last offerable recording, the token that identifies its offer and the window the
        /// offer belongs to; ForgetVoiceCaptureForWindow clears all three together.
        /// </summary>
        private VoiceCaptureResult lastVoiceCaptureResult;
        private string lastVoiceCaptureToken;
        private IntPtr lastVoiceCaptureWindowHandle;

        /// <summary>
        /// Null until InitializeLogging runs, which is why most calls here use a null-conditional
        /// Logger.
        /// </summary>
        public Logger Logger { get; private set; }

        /// <summary>
        /// The Outlook session's MAPI object, read once on the UI thread so background sessions can
        /// log on to the same mailbox.
        /// </summary>
        public object MAPISession { get; private set; }

        /// <summary>
        /// The Redemption session for the UI thread.
        /// </summary>
        public RDOSession RDOSession { get; private set; }

        /// <summary>
        /// Called from the generated constructor; it only registers the startup and shutdown
        /// handlers.
        /// </summary>
        private void InternalStartup()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            MSOutlook.NameSpace session = Application.Session;
            // Paths depend on the profile name, so they are set before logging reads the log file
            // path and before the database path is read.
            SkipperAgentRuntimePaths.Initialize(session.CurrentProfileName);
            // Logging starts with default levels before the database exists, so messages from
            // database creation are still written; the stored levels replace the defaults right
            // after.
            InitializeLogging();
            string databasePath = SkipperAgentRuntimePaths.DatabasePath;
            DatabaseBootstrapper.EnsureDatabase(databasePath);
            ApplyLoggingLevels(LoggingLevelSettingsStore.Load(databasePath));
            Logger.Info("Starting add-in for profile '{0}'.", SkipperAgentRuntimePaths.ProfileName);

            // The exception mode can only be set before the first window handle exists, so this
            // runs before the UI synchronization context (which creates one) is installed.
            WinFormsExceptionModePolicy.TrySetCatchExceptionMode(
                () => System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException),
                ex => Logger.Warn(ex, "WinForms unhandled-exception mode could not be set because controls already exist."));
            // Exceptions on the UI thread are logged and shown in a details dialog by
            // OnUiThreadException; shutdown removes this handler again.
            System.Windows.Forms.Application.ThreadException += OnUiThreadException;
            // A WinForms context is installed only when the current one is of another kind;
            // whichever is current is then handed to API for posting work to the UI thread.
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            }

            API.SetUiSynchronizationContext(SynchronizationContext.Current);

            // Reconciled with no validation result, as no dialog has tested a connection at this
            // point.
            ConnectionValidationStateStore.Reconcile(databasePath, ConnectionSettingsStore.Load(databasePath), null);
            localizationCatalog = LocalizationCatalog.CreateDefault();
            providerConnectionTestService = ProviderConnectionTestService.CreateDefault();
            // Read before CreateRedemptionSession, which copies this object onto the new session.
            MAPISession = session.MAPIOBJECT;
            RDOSession = CreateRedemptionSession();
            // Cached connection, permission and reasoning state are refreshed after the stored
            // settings have been reconciled.
            API.RefreshConnectionState();
            API.RefreshPermissionMode();
            API.RefreshReasoningProfile();

            // With "Start each Outlook session fresh", a chat left by the last session is closed
            // by a clear boundary, as the pane's Clear command writes one, before any pane loads it.
            var transcriptEvents = new TranscriptEventRepository();
            // Reads only the single most recent visible Explorer event.
            var lastChatEvent = transcriptEvents.ListRecentVisibleConversation(TranscriptSurfaceKind.Explorer, 1);
            // A boundary is appended only when the setting is on, at least one event exists and
            // that event is not already a Clear; so a restart after a cleared or empty chat adds
            // nothing.
            if (ProfileSettingsStore.Load(databasePath).StartEachOutlookSessionWithFreshChat
                && lastChatEvent.Count > 0 && lastChatEvent[0].EventKind != TranscriptEventKind.Clear)
            {
                transcriptEvents.Append(new TranscriptEventRecord
                {
                    EventKind = TranscriptEventKind.Clear,
                    SurfaceKind = TranscriptSurfaceKind.Explorer,
                    Visibility = "Visible",
                    DisplayText = localizationCatalog.GetString(ResolveCurrentLocale(), "Pane.ClearBoundary.Title"),
                    ContentText = localizationCatalog.GetString(ResolveCurrentLocale(), "Pane.ClearBoundary.Body")
                });
            }

            // The locale is passed as a delegate, so the provider reads the current Office UI
            // language each time it asks.
            mainPaneHtmlProvider = new MainPaneHtmlProvider(localizationCatalog, ResolveCurrentLocale);
            taskPaneManager = new WindowTaskPaneManager(this, localizationCatalog, mainPaneHtmlProvider);
            // Created after the pane manager because its handlers call taskPaneManager.
            outlookEventTracker = new OutlookEventTracker(Application, Logger);
            outlookEventTracker.NewExplorer += OnNewExplorer;
            outlookEventTracker.NewInspector += OnNewInspector;
            outlookEventTracker.SelectionChange += OnExplorerContextChanged;
            outlookEventTracker.FolderSwitch += OnExplorerContextChanged;
            outlookEventTracker.ExplorerClose += OnExplorerClose;
            outlookEventTracker.InspectorClose += OnInspectorClose;
            outlookEventTracker.OnReply += OnMailResponseCreated;
            outlookEventTracker.OnReplyAll += OnMailResponseCreated;
            outlookEventTracker.OnForward += OnMailResponseCreated;
            // Called after every handler above is attached, so replayed events reach them.
            outlookEventTracker.ReplayExistingWindowEvents();

            workflowCoordinator = new ReceivedMessageWorkflowCoordinator(Application, Logger);
            workflowCoordinator.Start();
            new IncomingClassificationCurrentViewBootstrapper(Logger).EnsureCategoriesColumnIfNeeded();

            sentItemsLearningImporter = new SentItemsLearningImporter(Application, Logger);
            // Startup import depends on the stored connection settings, the profile settings and
            // the count of messages still pending.
            if (SentItemsImportPolicy.ShouldStartImportOnStartup(
                    ConnectionSettingsStore.Load(databasePath),
                    ProfileSettingsStore.Load(databasePath),
                    sentItemsLearningImporter.CountPendingMailboxKnowledgeMessages()))
            {
                StartAutomaticSentItemsImport();
            }

            Logger.Info("Add-in started.");
        }

        /// <summary>
        /// Each service is checked for null and then set to null, so a startup that failed partway
        /// or a repeated shutdown does not throw here.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            Logger?.Info("Shutting down add-in.");
            // Cancelled first, before the services it uses are disposed.
            CancelSentItemsLearningImport();
            voiceCaptureService?.Dispose();
            voiceCaptureService = null;
            workflowCoordinator?.Dispose();
            workflowCoordinator = null;
            outlookEventTracker?.Dispose();
            outlookEventTracker = null;
            taskPaneManager?.Dispose();
            taskPaneManager = null;
            notificationIcon?.Dispose();
            notificationIcon = null;
            System.Windows.Forms.Application.ThreadException -= OnUiThreadException;
            API.ClearConnectionState();
            API.ClearPermissionMode();
            API.ClearReasoningProfile();
            API.ClearDictationState();
            // Cleared only after the services that post to the UI thread are disposed.
            API.SetUiSynchronizationContext(null);
            RDOSession = null;
            MAPISession = null;
            // The library sink is detached before the factory shuts down, so library messages stop
            // reaching a logger that is being closed.
            SkipperAgentLog.Sink = null;
            logFactory?.Shutdown();
            logFactory = null;
            // The global is cleared only while it still points at this instance.
            if (Globals.ThisAddIn == this)
            {
                Globals.ThisAddIn = null;
            }
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // Kept so InvalidateRibbon can reach the ribbon's UI.
            ribbon = new SkipperRibbon();
            return ribbon;
        }

        /// <summary>
        /// A new session over the same mailbox; each background thread takes its own.
        /// </summary>
        public RDOSession CreateRedemptionSession()
        {
            RDOSession redemptionSession = new RDOSession();
            // Every session shares the mailbox by reusing the Outlook MAPI object; before startup
            // sets MAPISession this copies null.
            redemptionSession.MAPIOBJECT = MAPISession;
            return redemptionSession;
        }

        #region Localization and UI helpers

        public string ResolveCurrentLocale()
        {
            return OfficeUiLanguageSource.ResolvePreferredLocale(Application);
        }

        public string GetLocalizedString(string key)
        {
            // Falls back to a new default catalog when called before startup has created one.
            return (localizationCatalog ?? LocalizationCatalog.CreateDefault()).GetString(ResolveCurrentLocale(), key);
        }

        public void PostToUiThread(Action action, string operationName)
        {
            API.PostToUiThread(action, operationName);
        }

        /// <summary>
        /// For callers that start async work: a failure of the returned task is logged instead of
        /// being lost.
        /// </summary>
        public void PostToUiThread(Func<Task> work, string operationName)
        {
            // The work is started on the UI thread; null work or a null task does nothing, and a
            // faulted task logs its base exception with the operation name.
            API.PostToUiThread(() =>
            {
                Task task = work?.Invoke();
                task?.ContinueWith(
                    failed => Logger?.Error(failed.Exception?.GetBaseException(), $"UI operation failed: {operationName}."),
                    TaskContinuationOptions.OnlyOnFaulted);
            }, operationName);
        }

        public void InvalidateRibbon()
        {
            // Does nothing until the ribbon and its RibbonUI exist.
            ribbon?.RibbonUI?.Invalidate();
        }

        internal void SetPaneVisibleForContext(object context, bool visible)
        {
            taskPaneManager?.SetVisibleForContext(context, visible);
        }

        internal bool IsPaneVisible(object context)
        {
            // The comparison with true turns a missing manager into false.
            return taskPaneManager?.IsPaneVisible(context) == true;
        }

        /// <summary>
        /// A balloon from the notification area; it closes by itself after the given seconds.
        /// </summary>
        public void DisplayNotification(string text, int seconds = default)
        {
            // Blank text returns before anything is posted to the UI thread.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            PostToUiThread(() =>
            {
                try
                {
                    // Created lazily on the UI thread, reused for later balloons and disposed at
                    // shutdown.
                    if (notificationIcon == null)
                    {
                        notificationIcon = new NotifyIcon { Icon = SystemIcons.Information, Text = ErrorCaption, Visible = true };
                    }

                    // Seconds become milliseconds: 5 gives 5000, while 0 or less falls back to
                    // 3000.
                    notificationIcon.ShowBalloonTip(
                        (seconds > 0 ? seconds : DefaultNotificationSeconds) * 1000,
                        GetLocalizedString(NotificationCaptionKey),
                        text,
                        ToolTipIcon.Info);
                }
                catch (Exception ex)
                {
                    Logger?.Warn(ex, "Failed to show notification: {0}", text);
                }
            }, "DisplayNotification");
        }

        private void OnUiThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Logger?.Error(e.Exception, "Unhandled exception on the UI thread.");
            // Shown without an owner window, as the handler has no window context.
            ExceptionDetailsForm.ShowExceptionDetails(null, e.Exception, ErrorCaption, null);
        }

        /// <summary>
        /// An IWin32Window is used directly; other contexts are asked for a window handle, and a
        /// zero handle gives null so dialogs open without an owner.
        /// </summary>
        private static IWin32Window ResolveOwnerWindow(object context)
        {
            if (context is IWin32Window window)
            {
                return window;
            }

            IntPtr handle = context.GetWindowHandle();
            return handle == IntPtr.Zero ? null : new OwnerWindow(handle);
        }

        /// <summary>
        /// Minimal wrapper that lets a raw window handle serve as a dialog owner.
        /// </summary>
        private sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        #endregion Localization and UI helpers

        #region Logging

        /// <summary>
        /// The add-in's own log factory writes to the profile's log folder; the libraries' log goes
        /// to the same logger. Until the stored levels are read, the defaults apply.
        /// </summary>
        private void InitializeLogging()
        {
            // A dedicated LogFactory keeps this add-in's logging configuration apart from any
            // global NLog configuration.
            logFactory = new LogFactory();
            Logger = logFactory.GetLogger("Skipper.Agent");
            ApplyLoggingLevels(LoggingLevelSettings.CreateDefault());
            // Library messages carry their level as a string, which is turned into an NLog level
            // and logged through the add-in's logger.
            SkipperAgentLog.Sink = (level, message, exception) =>
                Logger?.Log(LogLevel.FromString(level), exception, message);
        }

        private void ApplyLoggingLevels(LoggingLevelSettings settings)
        {
            // Each call builds a whole new configuration and replaces the old one, which is how
            // saved levels take effect without a restart.
            LoggingConfiguration configuration = new LoggingConfiguration(logFactory);
            // The file rolls over above 5 × 1024 × 1024 = 5,242,880 bytes, and at most 5 archive
            // files are kept.
            FileTarget logFileTarget = new FileTarget("file")
            {
                FileName = SkipperAgentRuntimePaths.LogFilePath,
                ArchiveFileName = SkipperAgentRuntimePaths.ArchiveLogFilePattern,
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
                ArchiveAboveSize = 5 * 1024 * 1024,
                MaxArchiveFiles = 5,
                Layout = "${longdate}|${level:uppercase=true}|${threadid}|${message}${onexception:${newline}${exception:format=tostring}}"
            };
            // One rule per level, from that level to the same level, so each level is switched on
            // or off by itself; with Trace on and Debug off, trace lines are written and debug
            // lines are not.
            AddLoggingRule(configuration, LogLevel.Trace, settings.TraceEnabled, logFileTarget);
            AddLoggingRule(configuration, LogLevel.Debug, settings.DebugEnabled, logFileTarget);
            AddLoggingRule(configuration, LogLevel.Info, settings.InfoEnabled, logFileTarget);
            AddLoggingRule(configuration, LogLevel.Warn, settings.WarnEnabled, logFileTarget);
            AddLoggingRule(configuration, LogLevel.Error, settings.ErrorEnabled, logFileTarget);
            AddLoggingRule(configuration, LogLevel.Fatal, settings.FatalEnabled, logFileTarget);
            logFactory.Configuration = configuration;
        }

        private static void AddLoggingRule(LoggingConfiguration configuration, LogLevel level, bool enabled, Target target)
        {
            if (enabled)
            {
                configuration.AddRule(level, level, target);
            }
        }

        #endregion Logging

        #region Windows

        /// <summary>
        /// New windows get their pane visibility restored, and the ribbon is redrawn so its state
        /// follows the window.
        /// </summary>
        private void OnNewExplorer(MSOutlook.Explorer explorer)
        {
            taskPaneManager?.RestorePaneVisibility(explorer);
            InvalidateRibbon();
        }

        private void OnNewInspector(MSOutlook.Inspector inspector)
        {
            taskPaneManager?.RestorePaneVisibility(inspector);
            InvalidateRibbon();
        }

        /// <summary>
        /// Selection change and folder switch share this handler, as both change the item the
        /// suggested actions are built from.
        /// </summary>
        private void OnExplorerContextChanged(MSOutlook.Explorer explorer)
        {
            taskPaneManager?.RefreshSuggestedMessageActions(explorer);
            InvalidateRibbon();
        }

        /// <summary>
        /// Closing a window drops the voice offer only when that window holds the last recording.
        /// </summary>
        private void OnExplorerClose(MSOutlook.Explorer explorer)
        {
            ForgetVoiceCaptureForWindow(explorer.GetWindowHandle());
        }

        private void OnInspectorClose(MSOutlook.Inspector inspector)
        {
            ForgetVoiceCaptureForWindow(inspector.GetWindowHandle());
        }

        /// <summary>
        /// A reply or forward changes what the active explorer shows (an inline response or a new
        /// draft), so its suggested actions are read again.
        /// </summary>
        private void OnMailResponseCreated(object originalItem, object newItem)
        {
            // Posted to the UI thread and run against the active explorer, not the window of the
            // original item.
            PostToUiThread(() => taskPaneManager?.RefreshSuggestedMessageActions(Application.ActiveExplorer()), "RefreshSuggestedActionsAfterResponse");
        }

        #endregion Windows

        #region Settings

        internal void ShowSettingsDialog(object context, SettingsFormPage page)
        {
            try
            {
                string databasePath = SkipperAgentRuntimePaths.DatabasePath;
                // Connection state and profile settings are captured before the dialog, so the
                // import policy can compare them with the saved values.
                ConnectionStateSnapshot previousConnectionState = API.CurrentConnectionState;
                ProfileSettings originalProfileSettings = ProfileSettingsStore.Load(databasePath);
                // The form receives a clone, so edits in the dialog leave originalProfileSettings
                // unchanged for the comparisons below.
                using (SettingsForm form = new SettingsForm(
                    localizationCatalog,
                    ResolveCurrentLocale(),
                    new ConnectionProviderIntegrationResolver(providerConnectionTestService),
                    LoggingLevelSettingsStore.Load(databasePath),
                    ConnectionSettingsStore.Load(databasePath),
                    PermissionSettingsStore.Load(databasePath),
                    WorkflowDefinitionStore.Load(databasePath),
                    originalProfileSettings.Clone(),
                    new TranscriptUsageSummaryService().Build(DateTime.Now, TimeZoneInfo.Local),
                    () => new OutlookPromptContextService().GetAutomaticUserFactsAsync(CancellationToken.None),
                    RunSentItemsImportFromSettingsAsync))
                {
                    // Any result other than OK returns without saving or redrawing the ribbon; the
                    // using block still disposes the form.
                    if (form.ShowDialog(ResolveOwnerWindow(context), page) != DialogResult.OK)
                    {
                        return;
                    }

                    LoggingLevelSettingsStore.Save(databasePath, form.LoggingSettings);
                    ConnectionSettingsStore.Save(databasePath, form.ConnectionSettings);
                    // Reconciled with the validation result from the dialog, unlike the null
                    // passed at startup.
                    ConnectionValidationStateStore.Reconcile(databasePath, form.ConnectionSettings, form.SuccessfulConnectionValidation);
                    PermissionSettingsStore.Save(databasePath, form.PermissionSettings);
                    WorkflowDefinitionStore.Save(databasePath, form.WorkflowDefinitions);
                    ProfileSettingsStore.Save(databasePath, form.ProfileSettings);
                    // Log levels are applied at once, replacing the running configuration.
                    ApplyLoggingLevels(form.LoggingSettings);
                    API.RefreshConnectionState();
                    API.RefreshPermissionMode();
                    API.RefreshReasoningProfile();
                    Logger.Info("Saved settings from the settings dialog.");

                    // Capture resumes when it was paused before or stopped in the dialog and the
                    // saved settings are not paused; if it was neither paused nor stopped, nothing
                    // happens.
                    if ((originalProfileSettings.MailMemoryCapturePaused || form.MailMemoryCaptureStopped) && !form.ProfileSettings.MailMemoryCapturePaused)
                    {
                        workflowCoordinator?.ResumeMailMemoryCapture();
                    }

                    // A missing importer counts as zero pending messages.
                    if (SentItemsImportPolicy.ShouldStartImportAfterSettingsSave(
                            previousConnectionState,
                            API.CurrentConnectionState,
                            form.ConnectionSettings,
                            originalProfileSettings,
                            form.ProfileSettings,
                            sentItemsLearningImporter?.CountPendingMailboxKnowledgeMessages() ?? 0))
                    {
                        StartAutomaticSentItemsImport();
                    }
                }

                InvalidateRibbon();
            }
            catch (Exception ex)
            {
                // Any failure while showing the dialog or saving is logged and shown over the same
                // owner window.
                Logger?.Error(ex, "The settings dialog failed.");
                ExceptionDetailsForm.ShowExceptionDetails(ResolveOwnerWindow(context), ex, ErrorCaption, null);
            }
        }

        #endregion Settings

        #region Sent items learning import

        /// <summary>
        /// Not awaited: a fault is logged by the continuation, and with no caller token only
        /// CancelSentItemsLearningImport can stop this run.
        /// </summary>
        private void StartAutomaticSentItemsImport()
        {
            string databasePath = SkipperAgentRuntimePaths.DatabasePath;
            Task import = RunSentItemsImportAsync(
                ConnectionSettingsStore.Load(databasePath),
                ProfileSettingsStore.Load(databasePath),
                SentItemsLearningImportMode.Automatic,
                null,
                CancellationToken.None);
            import.ContinueWith(
                failed => Logger?.Error(failed.Exception?.GetBaseException(), "Automatic Sent Items learning import failed."),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Passed to the settings form as its import callback, so imports started from the dialog
        /// share the same one-at-a-time guard.
        /// </summary>
        private Task<SentItemsLearningImportResult> RunSentItemsImportFromSettingsAsync(
            ConnectionSettings connectionSettings,
            ProfileSettings profileSettings,
            SentItemsLearningImportMode mode,
            IProgress<SentItemsLearningImportProgress> progress,
            CancellationToken cancellationToken)
        {
            return RunSentItemsImportAsync(connectionSettings, profileSettings, mode, progress, cancellationToken);
        }

        /// <summary>
        /// One import at a time: a run already in progress is returned as a null result. The run
        /// can be cancelled from the caller's token or through CancelSentItemsLearningImport.
        /// </summary>
        private async Task<SentItemsLearningImportResult> RunSentItemsImportAsync(
            ConnectionSettings connectionSettings,
            ProfileSettings profileSettings,
            SentItemsLearningImportMode mode,
            IProgress<SentItemsLearningImportProgress> progress,
            CancellationToken cancellationToken)
        {
            CancellationTokenSource cancellationSource;
            lock (sentItemsImportSync)
            {
                // Under the lock, a non-null source means a run is in progress; a missing importer
                // also returns null.
                if (sentItemsImportCancellationSource != null || sentItemsLearningImporter == null)
                {
                    Logger?.Info("Sent Items learning import not started because another import is running.");
                    return null;
                }

                // Linked, so either the caller's token or CancelSentItemsLearningImport ends the
                // run.
                cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                sentItemsImportCancellationSource = cancellationSource;
            }

            try
            {
                // Resumes on the captured context, so the finally block runs there.
                return await sentItemsLearningImporter
                    .RunAsync(connectionSettings, profileSettings, mode, progress, cancellationSource.Token)
                    .ConfigureAwait(true);
            }
            finally
            {
                // Cleared under the lock before the source is disposed, so a new import may start
                // once this one has finished.
                lock (sentItemsImportSync)
                {
                    sentItemsImportCancellationSource = null;
                }

                cancellationSource.Dispose();
            }
        }

        public bool CancelSentItemsLearningImport()
        {
            CancellationTokenSource cancellationSource;
            lock (sentItemsImportSync)
            {
                cancellationSource = sentItemsImportCancellationSource;
            }

            // False when nothing is running or cancellation was already requested.
            if (cancellationSource == null || cancellationSource.IsCancellationRequested)
            {
                return false;
            }

            try
            {
                cancellationSource.Cancel();
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public bool CancelMailMemoryCapture()
        {
            // The comparison with true turns a missing coordinator into false.
            return workflowCoordinator?.CancelMailMemoryCapture() == true;
        }

        public bool ResumeMailMemoryCapture()
        {
            return workflowCoordinator?.ResumeMailMemoryCapture() == true;
        }

        #endregion Sent items learning import

        #region Dictation

        /// <summary>
        /// Starts recording for the given window (a pane's or the workflow editor's). Only one
        /// recording runs at a time; a request while one runs is ignored.
        /// </summary>
        public async Task StartDictationAsync(IntPtr targetHwnd)
        {
            // Any state other than Idle, recording or transcribing, makes a new request return
            // without effect.
            if (API.CurrentDictationState != DictationStateKind.Idle)
            {
                return;
            }

            ConnectionSettings settings = ConnectionSettingsStore.Load(SkipperAgentRuntimePaths.DatabasePath);
            ResolvedVoiceInputRoute route = ConnectionVoiceInputResolver.Resolve(settings, settings.CurrentProvider);
            // An unavailable route or a speech provider with no client ends here; Anthropic gets
            // its own message, every other provider the generic one.
            if (!route.IsAvailable || ResolveSpeechClient(route) == null)
            {
                await PublishDictationErrorAsync(targetHwnd, GetLocalizedString(settings.CurrentProvider == ConnectionProvider.Anthropic
                    ? "Options.Connection.VoiceUnavailableAnthropic"
                    : "Pane.Send.ProviderNotConfiguredError")).ConfigureAwait(true);
                return;
            }

            // Drops the previous offer for the window that held it and clears offers shown in the
            // panes before a new recording starts.
            ForgetVoiceCaptureForWindow(lastVoiceCaptureWindowHandle);
            await taskPaneManager.ClearVoiceCaptureOffersAsync().ConfigureAwait(true);
            dictationRoute = route;
            dictationTargetWindowHandle = targetHwnd;
            try
            {
                // Any leftover capture service is disposed before a fresh one is created.
                voiceCaptureService?.Dispose();
                voiceCaptureService = new WinMmVoiceCaptureService();
                await voiceCaptureService.StartAsync().ConfigureAwait(true);
                // The state becomes Recording only after StartAsync succeeds.
                API.SetDictationState(DictationStateKind.Recording, targetHwnd);
            }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "Dictation could not start.");
                voiceCaptureService?.Dispose();
                voiceCaptureService = null;
                // On failure the state goes back to Idle with no window, so a later request can
                // start.
                API.SetDictationState(DictationStateKind.Idle, IntPtr.Zero);
                await PublishDictationErrorAsync(targetHwnd, ex.Message).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Stops recording, transcribes it and delivers the text to the window that started it.
        /// A non-empty recording is then offered as a voice message for the reply.
        /// </summary>
        public async Task StopDictationAsync()
        {
            // Snapshots are taken before the checks, as the field is cleared below.
            IVoiceCaptureService captureService = voiceCaptureService;
            IntPtr targetHwnd = dictationTargetWindowHandle;
            if (captureService == null || API.CurrentDictationState != DictationStateKind.Recording)
            {
                return;
            }

            // Cleared before the first await, so a second stop finds no service and returns; a
            // start sees Transcribing and returns too.
            voiceCaptureService = null;
            API.SetDictationState(DictationStateKind.Transcribing, targetHwnd);
            try
            {
                VoiceCaptureResult capture = await captureService.StopAsync().ConfigureAwait(true);
                // The client is resolved again from the route stored at start; a missing duration
                // is sent as zero.
                SpeechToTextResult transcription = await ResolveSpeechClient(dictationRoute).TranscribeAsync(
                    dictationRoute.ApiKey,
                    new SpeechToTextRequest
                    {
                        Model = dictationRoute.SpeechModel,
                        FileName = "dictation.wav",
                        MimeType = capture.MimeType,
                        AudioBytes = capture.AudioBytes,
                        Duration = capture.Duration ?? TimeSpan.Zero
                    },
                    CancellationToken.None).ConfigureAwait(true);
                // A null result or any error message is published as an error, and the finally
                // block still disposes the service and resets the state.
                if (transcription == null || !string.IsNullOrWhiteSpace(transcription.ErrorMessage))
                {
                    await PublishDictationErrorAsync(targetHwnd, transcription?.ErrorMessage).ConfigureAwait(true);
                    return;
                }

                // Null text becomes empty and is trimmed before it is published and placed in the
                // composer.
                string text = (transcription.Text ?? string.Empty).Trim();
                API.PublishDictationText(targetHwnd, text, false);
                await taskPaneManager.SetComposerTextAsync(targetHwnd, text).ConfigureAwait(true);
                // Only offerable captures are kept; a fresh GUID in N format, 32 hex digits,
                // becomes the token the attachment request must present.
                if (VoiceMessageAttachmentPolicy.CanOffer(capture))
                {
                    lastVoiceCaptureResult = capture;
                    lastVoiceCaptureToken = Guid.NewGuid().ToString("N");
                    lastVoiceCaptureWindowHandle = targetHwnd;
                    await taskPaneManager.ShowVoiceCaptureOfferAsync(targetHwnd, lastVoiceCaptureToken).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "Dictation failed.");
                await PublishDictationErrorAsync(targetHwnd, ex.Message).ConfigureAwait(true);
            }
            finally
            {
                // Runs on every path: the captured service is disposed and the state returns to
                // Idle.
                captureService.Dispose();
                API.SetDictationState(DictationStateKind.Idle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Sending from a window ends its offer to attach the last recording.
        /// </summary>
        public void DismissCurrentDictationNotice(IntPtr hwnd)
        {
            ForgetVoiceCaptureForWindow(hwnd);
        }

        /// <summary>
        /// The stored recording is returned only when the token matches; otherwise the result is
        /// null.
        /// </summary>
        public VoiceCaptureResult GetLastVoiceCaptureResult(string captureToken)
        {
            return VoiceMessageAttachmentPolicy.MatchesCaptureToken(lastVoiceCaptureToken, captureToken)
                ? lastVoiceCaptureResult
                : null;
        }

        private void ForgetVoiceCaptureForWindow(IntPtr hwnd)
        {
            // A zero handle or any window other than the one holding the offer leaves the offer in
            // place.
            if (hwnd == IntPtr.Zero || hwnd != lastVoiceCaptureWindowHandle)
            {
                return;
            }

            lastVoiceCaptureResult = null;
            lastVoiceCaptureToken = null;
            lastVoiceCaptureWindowHandle = IntPtr.Zero;
        }

        private Task PublishDictationErrorAsync(IntPtr targetHwnd, string message)
        {
            // A blank message is replaced by a fixed text; others are trimmed.
            string text = string.IsNullOrWhiteSpace(message) ? "Dictation failed." : message.Trim();
            API.PublishDictationText(targetHwnd, text, true);
            // The error is also appended to the pane as assistant text; with no manager a
            // completed task is returned.
            return taskPaneManager?.AppendAssistantMarkdownAsync(targetHwnd, text) ?? Task.CompletedTask;
        }

        private ISpeechToTextClient ResolveSpeechClient(ResolvedVoiceInputRoute route)
        {
            // A null route switches on null and, like any provider not listed, gives no client.
            switch (route?.SpeechProvider)
            {
                case ConnectionProvider.OpenAI:
                    return providerConnectionTestService.OpenAiSpeechClient;
                case ConnectionProvider.Gemini:
                    return providerConnectionTestService.GeminiSpeechClient;
                case ConnectionProvider.Qwen:
                    return providerConnectionTestService.QwenSpeechClient;
                default:
                    return null;
            }
        }

        #endregion Dictation
    }
}
