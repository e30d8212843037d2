/*
 * Watches a set of Outlook folders for received mail and runs each new message through duplicate
 * suppression, mail-memory capture and the enabled received-message workflows on background
 * workers. Folders come from the folder resolver and each one gets an ItemAdd subscription. Newly
 * watched folders also get a startup scan that reads items newer than the earlier of two
 * per-folder watermarks. Live items can be held back by a sync-backoff gate and replayed later by
 * a one-shot timer. All three discovery paths meet in TryDispatchDiscoveredItem, which claims a
 * session deduplication key, reserves a slot in a bounded queue and starts workers up to the
 * preferred count. Progress counters guarded by one lock feed throttled capture-state snapshots;
 * Start must run before anything is watched, and Dispose cancels, unsubscribes and then waits a
 * bounded time for the background tasks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ADODB;
using Microsoft.Office.Interop.Outlook;
using NLog;
using Redemption;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Workflows;
using Exception = System.Exception;
using Items = Microsoft.Office.Interop.Outlook.Items;
using MAPIFolder = Microsoft.Office.Interop.Outlook.MAPIFolder;

namespace Skipper.Agent.AddIn.Workflows
{
    internal sealed partial class ReceivedMessageWorkflowCoordinator : IDisposable
    {
        /// <summary>
        /// Pause a worker takes after each startup-scan item, waited on the shutdown token's wait
        /// handle so shutdown cuts it short. With one worker, a backlog of 1,000 startup items
        /// therefore takes at least 50 seconds beyond the processing time itself.
        /// </summary>
        private static readonly TimeSpan StartupScanThrottleDelay = TimeSpan.FromMilliseconds(50);
        /// <summary>
        /// Minimum gap between unforced progress publishes. PublishMailMemoryCaptureState compares
        /// tick counts, so an unforced call 300 ms after the last publish returns without effect,
        /// while one at 500 ms builds and sends a new snapshot.
        /// </summary>
        private static readonly TimeSpan MailMemoryCaptureStatePublishInterval = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// Upper bound on how long Dispose blocks while it waits for tracked background tasks.
        /// Tasks still running after this are logged and left to finish on their own.
        /// </summary>
        private static readonly TimeSpan BackgroundTaskDrainTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Period of the folder refresh timer. The first tick also comes after one period, because
        /// Start already performs the initial refresh itself.
        /// </summary>
        private static readonly TimeSpan WatchedFolderRefreshInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Floor for worker concurrency. ScheduleWorkers takes the larger of this and
        /// preferredWorkerCount, so a recommendation of zero or less still leaves one worker able
        /// to run.
        /// </summary>
        private const int DefaultWorkerCount = 1;
        /// <summary>
        /// Cap on requests reserved in the pending queue, as tracked by pendingItemCount. At the
        /// cap an enqueue returns QueueFull: a startup scan stops that folder, while a live or
        /// replayed item is dropped and its deduplication key is released.
        /// </summary>
        private const int MaxPendingItems = 1000;
        /// <summary>
        /// Property tag used both as a quoted column name in the startup SQL and as the field key
        /// when reading each row. Its binary value is turned into a hex string by ConvertToHex.
        /// </summary>
        private const string SearchKeyPropertySchemaName = "http://schemas.microsoft.com/mapi/proptag/0x300B0102";
        /// <summary>
        /// Category written onto a suppressed duplicate before it is moved or deleted. It is also
        /// created in the profile category list when missing.
        /// </summary>
        private const string DuplicateCategoryName = "Duplicate";

        /// <summary>
        /// Outlook application that supplies the session used for subscriptions, the default store
        /// that sizes worker concurrency, and the profile category list.
        /// </summary>
        private readonly Application application;
        private readonly Logger logger;
        private readonly WorkflowBatchExecutionService executionService;
        private readonly ReceivedMessageWatermarkStore watermarkStore;
        private readonly MailMemoryWatermarkStore mailMemoryWatermarkStore;
        private readonly MailMemoryRepository mailMemoryRepository;
        private readonly MailMemoryCaptureService mailMemoryCaptureService;
        private readonly ReceivedMessageFolderResolver folderResolver;
        private readonly CancellationTokenSource shutdownCancellationSource;
        /// <summary>
        /// Semaphore with a count of one that serializes RunStartupScans. Scans requested while one
        /// is running wait their turn, and each run opens its own Redemption session.
        /// </summary>
        private readonly SemaphoreSlim startupScanGate;
        /// <summary>
        /// Queue shared by every dispatch path and every worker. Its size is mirrored in
        /// pendingItemCount, which enforces MaxPendingItems without calling Count on the queue.
        /// </summary>
        private readonly ConcurrentQueue<ReceivedMessageExecutionRequest> pendingItems;
        /// <summary>
        /// Keys of items queued during this session. The first source to add a key wins, so a
        /// message found by both ItemAdd and a startup scan is queued once. A key is freed when its
        /// enqueue fails, or when a cancelled startup item saved no mail-memory watermark.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> sessionDeduplicationKeys;
        /// <summary>
        /// Keys of the form store::folder::internet-message-id that belong to the first copy of a
        /// message seen in a folder. A later copy that maps to the same key is treated as a
        /// duplicate and removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> sessionFolderInternetMessageIds;
        /// <summary>
        /// Set of live background tasks that Dispose waits on. Each task removes itself in its own
        /// finally block.
        /// </summary>
        private readonly ConcurrentDictionary<Task, byte> backgroundTasks;
        private readonly IncomingMessageSyncBackoffGate syncBackoffGate;
        /// <summary>
        /// Guards activeWorkers, the disposed check made before a task is created, and the snapshot
        /// of backgroundTasks.
        /// </summary>
        private readonly object backgroundTasksSync;
        /// <summary>
        /// Guards the capture cancellation source, the startup progress fields and the record of
        /// the last published snapshot.
        /// </summary>
        private readonly object mailMemoryCaptureStateSync;
        /// <summary>
        /// Subscriptions keyed by folder entry id, compared case-insensitively. Only
        /// RefreshFolderMonitoring adds or removes entries, and Dispose clears them.
        /// </summary>
        private readonly Dictionary<string, InboxSubscription> subscriptionsByFolderId;
        /// <summary>
        /// One resume registration per gate key (store::folder). A further deferral for the same
        /// folder reschedules the existing timer instead of adding a second one.
        /// </summary>
        private readonly Dictionary<string, SyncBackoffResumeRegistration> syncBackoffResumeTimers;
        private readonly object subscriptionsSync;
        private readonly object syncBackoffTimersSync;
        private Timer watchedFolderRefreshTimer;
        /// <summary>
        /// Cancellation source for the current capture run, linked to the shutdown token. It is
        /// created lazily, shared by every scan and queued startup item in the run, and disposed
        /// and nulled when the run finalizes, so the next run gets a fresh, uncancelled source.
        /// </summary>
        private CancellationTokenSource mailMemoryCaptureCancellationSource;
        /// <summary>
        /// Written with Interlocked.Exchange and read with Volatile.Read, because the UI thread
        /// refreshes it while worker threads read it.
        /// </summary>
        private int preferredWorkerCount;
        /// <summary>
        /// Number of worker tasks that are running or reserved. It is only changed under
        /// backgroundTasksSync.
        /// </summary>
        private int activeWorkers;
        /// <summary>
        /// Reserved queue slots. It is incremented by compare-exchange before an enqueue and
        /// decremented as soon as a worker dequeues.
        /// </summary>
        private int pendingItemCount;
        private int startupScanCapturedMessageCount;
        /// <summary>
        /// Number of RunStartupScans calls currently between BeginMailMemoryCaptureSession and
        /// EndMailMemoryCaptureSession.
        /// </summary>
        private int activeStartupScanCount;
        /// <summary>
        /// Startup-scan items that have been queued but are not yet finished. It is raised on
        /// dispatch and lowered in ExecuteReceivedMessage's finally block; together with
        /// activeStartupScanCount it decides whether a capture run is still Running.
        /// </summary>
        private int startupOutstandingWorkCount;
        private int currentStartupScanFolderIndex;
        private int currentStartupScanTotalFolderCount;
        private int lastPublishedMailMemoryTotalStoredMessageCount;
        private string currentStartupScanFolderPath;
        /// <summary>
        /// UTC tick count of the last snapshot sent. It serves both the throttle and the rule that
        /// drops stale snapshots.
        /// </summary>
        private long lastMailMemoryCaptureStatePublishedTicksUtc;
        private MailMemoryCaptureStateSnapshot lastPublishedMailMemoryCaptureState;
        /// <summary>
        /// Makes a second Start call return early. Neither this flag nor disposed is read under a
        /// lock.
        /// </summary>
        private bool started;
        private bool disposed;

        /// <summary>
        /// Builds the default collaborators. The capture service receives a factory that asks the
        /// add-in for a new Redemption session on each call. The string-keyed dictionaries ignore
        /// case, so ids that differ only in case collide.
        /// </summary>
        public ReceivedMessageWorkflowCoordinator(Application application, Logger logger)
            : this(
                  application,
                  logger,
                  new WorkflowBatchExecutionService(),
                  new ReceivedMessageWatermarkStore(),
                  new MailMemoryWatermarkStore(),
                  new MailMemoryRepository(),
                  new MailMemoryCaptureService(() => Globals.ThisAddIn?.CreateRedemptionSession(), logger),
                  new ReceivedMessageFolderResolver(application, logger),
                  new CancellationTokenSource(),
                  new SemaphoreSlim(1, 1),
                  new ConcurrentQueue<ReceivedMessageExecutionRequest>(),
                  new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase),
                  new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase),
                  new ConcurrentDictionary<Task, byte>(),
                  new IncomingMessageSyncBackoffGate(),
                  new object(),
                  new object(),
                  new Dictionary<string, InboxSubscription>(StringComparer.OrdinalIgnoreCase),
                  new Dictionary<string, SyncBackoffResumeRegistration>(StringComparer.OrdinalIgnoreCase),
                  new object(),
                  new object())
        {
        }

        /// <summary>
        /// Checks every dependency except the logger, which may be null; every log call in the
        /// class goes through logger?. so logging is optional.
        /// </summary>
        private ReceivedMessageWorkflowCoordinator(
            Application application,
            Logger logger,
            WorkflowBatchExecutionService executionService,
            ReceivedMessageWatermarkStore watermarkStore,
            MailMemoryWatermarkStore mailMemoryWatermarkStore,
            MailMemoryRepository mailMemoryRepository,
            MailMemoryCaptureService mailMemoryCaptureService,
            ReceivedMessageFolderResolver folderResolver,
            CancellationTokenSource shutdownCancellationSource,
            SemaphoreSlim startupScanGate,
            ConcurrentQueue<ReceivedMessageExecutionRequest> pendingItems,
            ConcurrentDictionary<string, byte> sessionDeduplicationKeys,
            ConcurrentDictionary<string, byte> sessionFolderInternetMessageIds,
            ConcurrentDictionary<Task, byte> backgroundTasks,
            IncomingMessageSyncBackoffGate syncBackoffGate,
            object backgroundTasksSync,
            object mailMemoryCaptureStateSync,
            Dictionary<string, InboxSubscription> subscriptionsByFolderId,
            Dictionary<string, SyncBackoffResumeRegistration> syncBackoffResumeTimers,
            object subscriptionsSync,
            object syncBackoffTimersSync)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            this.logger = logger;
            this.executionService = executionService ?? throw new ArgumentNullException(nameof(executionService));
            this.watermarkStore = watermarkStore ?? throw new ArgumentNullException(nameof(watermarkStore));
            this.mailMemoryWatermarkStore = mailMemoryWatermarkStore ?? throw new ArgumentNullException(nameof(mailMemoryWatermarkStore));
            this.mailMemoryRepository = mailMemoryRepository ?? throw new ArgumentNullException(nameof(mailMemoryRepository));
            this.mailMemoryCaptureService = mailMemoryCaptureService ?? throw new ArgumentNullException(nameof(mailMemoryCaptureService));
            this.folderResolver = folderResolver ?? throw new ArgumentNullException(nameof(folderResolver));
            this.shutdownCancellationSource = shutdownCancellationSource ?? throw new ArgumentNullException(nameof(shutdownCancellationSource));
            this.startupScanGate = startupScanGate ?? throw new ArgumentNullException(nameof(startupScanGate));
            this.pendingItems = pendingItems ?? throw new ArgumentNullException(nameof(pendingItems));
            this.sessionDeduplicationKeys = sessionDeduplicationKeys ?? throw new ArgumentNullException(nameof(sessionDeduplicationKeys));
            this.sessionFolderInternetMessageIds = sessionFolderInternetMessageIds ?? throw new ArgumentNullException(nameof(sessionFolderInternetMessageIds));
            this.backgroundTasks = backgroundTasks ?? throw new ArgumentNullException(nameof(backgroundTasks));
            this.syncBackoffGate = syncBackoffGate ?? throw new ArgumentNullException(nameof(syncBackoffGate));
            this.backgroundTasksSync = backgroundTasksSync ?? throw new ArgumentNullException(nameof(backgroundTasksSync));
            this.mailMemoryCaptureStateSync = mailMemoryCaptureStateSync ?? throw new ArgumentNullException(nameof(mailMemoryCaptureStateSync));
            this.subscriptionsByFolderId = subscriptionsByFolderId ?? throw new ArgumentNullException(nameof(subscriptionsByFolderId));
            this.syncBackoffResumeTimers = syncBackoffResumeTimers ?? throw new ArgumentNullException(nameof(syncBackoffResumeTimers));
            this.subscriptionsSync = subscriptionsSync ?? throw new ArgumentNullException(nameof(subscriptionsSync));
            this.syncBackoffTimersSync = syncBackoffTimersSync ?? throw new ArgumentNullException(nameof(syncBackoffTimersSync));
            // Worker concurrency starts at the floor until RefreshPreferredWorkerCount reads the
            // default store during the first refresh.
            this.preferredWorkerCount = DefaultWorkerCount;
        }

        /// <summary>
        /// Throws after Dispose and does nothing on a second call. The first refresh runs
        /// synchronously on the caller's thread, subscribes every resolved folder and queues a
        /// startup scan for them before the periodic timer is armed.
        /// </summary>
        public void Start()
        {
            ThrowIfDisposed();

            if (started)
            {
                return;
            }

            started = true;
            RefreshFolderMonitoring("startup", runStartupScanForNewFolders: true);
            // The due time equals the period, so the initial refresh above is not repeated at
            // once.
            watchedFolderRefreshTimer = new Timer(OnWatchedFolderRefreshTimer, null, WatchedFolderRefreshInterval, WatchedFolderRefreshInterval);
        }

        /// <summary>
        /// Cancels only the current capture run. Live ItemAdd processing and the shutdown token are
        /// untouched. Returns false when no run exists, when the run was already cancelled, or when
        /// the source was disposed in the meantime. Unlike Start, it does not throw after Dispose.
        /// </summary>
        public bool CancelMailMemoryCapture()
        {
            CancellationTokenSource cancellationSource;
            lock (mailMemoryCaptureStateSync)
            {
                // The source is read under the lock but cancelled outside it. Cancel runs
                // registered callbacks synchronously, and they must not run while this lock is
                // held.
                cancellationSource = mailMemoryCaptureCancellationSource;
                if (cancellationSource == null || cancellationSource.IsCancellationRequested)
                {
                    return false;
                }
            }

            logger?.Info("Canceling received-message startup mailbox-memory capture.");

            try
            {
                cancellationSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // TryFinalizeMailMemoryCaptureSession may dispose the source between the read
                // above and Cancel. In that case the run has already ended, so nothing was
                // cancelled.
                return false;
            }

            // Forced so the UI sees IsCancellationRequested at once instead of after the publish
            // throttle.
            PublishMailMemoryCaptureState(force: true);
            return true;
        }

        /// <summary>
        /// Starts a new capture run over all watched folders. It refuses while a scan is active or
        /// startup items are still outstanding, so two runs never overlap. Returns false after
        /// shutdown as well.
        /// </summary>
        public bool ResumeMailMemoryCapture()
        {
            ThrowIfDisposed();

            if (shutdownCancellationSource.IsCancellationRequested)
            {
                return false;
            }

            lock (mailMemoryCaptureStateSync)
            {
                if (activeStartupScanCount > 0
                    || Volatile.Read(ref startupOutstandingWorkCount) > 0)
                {
                    return false;
                }
            }

            // With no subscriptions, a refresh both subscribes and scans whatever the resolver now
            // returns. The result then only reports whether any folder is watched; whether the
            // scan was queued (it may be paused) is not part of it.
            var watchedFolders = GetCurrentWatchedFolders();
            if (watchedFolders.Count == 0)
            {
                RefreshFolderMonitoring("manual_resume", runStartupScanForNewFolders: true);
                return GetCurrentWatchedFolders().Count > 0;
            }

            return QueueMailMemoryCaptureScan(watchedFolders, "manual_resume");
        }

        /// <summary>
        /// Teardown runs in dependency order. Shutdown is cancelled first, which also cancels the
        /// linked capture source and stops new tasks and timers from being queued. Then the capture
        /// source, timers and subscriptions are released, background tasks are drained for a
        /// bounded time, Idle is published, and the gate and shutdown source are disposed last
        /// because draining tasks may still use them.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // Set before any teardown, so QueueBackgroundTask, ScheduleWorkers and
            // ScheduleSyncBackoffResume see it under their locks and refuse new work.
            disposed = true;

            try
            {
                shutdownCancellationSource.Cancel();
            }
            catch
            {
                // Ignore shutdown cancellation failures during teardown.
            }

            CancellationTokenSource mailMemoryCaptureSource;
            lock (mailMemoryCaptureStateSync)
            {
                mailMemoryCaptureSource = mailMemoryCaptureCancellationSource;
                // The source is detached under the lock. Whichever of Dispose and
                // TryFinalizeMailMemoryCaptureSession takes it first owns its disposal, so it is
                // disposed by only one of them.
                mailMemoryCaptureCancellationSource = null;
            }

            try
            {
                mailMemoryCaptureSource?.Cancel();
            }
            catch
            {
                // Ignore shutdown cancellation failures during teardown.
            }

            mailMemoryCaptureSource?.Dispose();

            watchedFolderRefreshTimer?.Dispose();
            watchedFolderRefreshTimer = null;

            // Backoff timers are stopped before subscriptions go away, so no resume callback
            // replays deferred items during teardown.
            DisposeSyncBackoffResumeTimers();

            lock (subscriptionsSync)
            {
                foreach (var subscription in subscriptionsByFolderId.Values)
                {
                    subscription?.Dispose();
                }

                subscriptionsByFolderId.Clear();
            }

            Task[] backgroundWorkSnapshot;
            lock (backgroundTasksSync)
            {
                // Taken under the same lock that QueueBackgroundTask uses to add tasks. Because
                // disposed is already set, no task can be added after this snapshot.
                backgroundWorkSnapshot = SnapshotBackgroundTasksUnsafe();
            }

            if (backgroundWorkSnapshot.Length > 0)
            {
                try
                {
                    // WaitAll returns false on timeout. Tasks still running then keep running
                    // unobserved while teardown continues.
                    if (!Task.WaitAll(backgroundWorkSnapshot, BackgroundTaskDrainTimeout))
                    {
                        logger?.Warn(
                            "Received-message background work did not finish before shutdown timeout. OutstandingTasks={0}, TimeoutSeconds={1}.",
                            backgroundWorkSnapshot.Length,
                            BackgroundTaskDrainTimeout.TotalSeconds);
                    }
                }
                catch (AggregateException exception)
                {
                    // Faulted tasks surface here as an AggregateException. They are logged and not
                    // rethrown, so teardown still reaches the Idle publish and the final
                    // disposals.
                    logger?.Warn(exception, "Received-message background task drain observed failures during shutdown.");
                }
            }

            // Sent directly rather than through PublishMailMemoryCaptureState, so neither the
            // throttle nor the equality check can hold back the final Idle state.
            API.SetMailMemoryCaptureState(new MailMemoryCaptureStateSnapshot
            {
                StateKind = MailMemoryCaptureStateKind.Idle
            });
            startupScanGate.Dispose();
            shutdownCancellationSource.Dispose();
        }

        /// <summary>
        /// Reconciles subscriptions with the resolver's current output. Example: subscribed {A, B},
        /// resolved {B, C} gives A removed and disposed, C subscribed and, when asked, scanned, and
        /// B untouched. Timer-driven calls run on the UI thread via PostToUiThread; Start and
        /// ResumeMailMemoryCapture call it on their own thread.
        /// </summary>
        private void RefreshFolderMonitoring(string reason, bool runStartupScanForNewFolders)
        {
            if (shutdownCancellationSource.IsCancellationRequested)
            {
                return;
            }

            // Worker concurrency is refreshed on every pass, so a change in the default store's
            // recommendation takes effect within one refresh period.
            RefreshPreferredWorkerCount(reason);

            var resolvedFolders = folderResolver.Resolve();
            var desiredFolders = new Dictionary<string, ReceivedMessageFolderDescriptor>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < resolvedFolders.Count; index++)
            {
                var descriptor = resolvedFolders[index];
                // Descriptors without an entry id cannot be keyed and are skipped. Repeated ids
                // collapse into one entry, with the last descriptor winning.
                if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.FolderEntryId))
                {
                    continue;
                }

                desiredFolders[descriptor.FolderEntryId] = descriptor;
            }

            var foldersToScan = new List<ReceivedMessageFolderDescriptor>();
            var staleSubscriptions = new List<InboxSubscription>();
            // The subscription map changes under the lock, but stale subscriptions are only
            // collected here and disposed after the lock is released.
            lock (subscriptionsSync)
            {
                var staleFolderIds = new List<string>();
                foreach (var kvp in subscriptionsByFolderId)
                {
                    if (desiredFolders.ContainsKey(kvp.Key))
                    {
                        continue;
                    }

                    staleFolderIds.Add(kvp.Key);
                    staleSubscriptions.Add(kvp.Value);
                }

                for (var index = 0; index < staleFolderIds.Count; index++)
                {
                    subscriptionsByFolderId.Remove(staleFolderIds[index]);
                }

                foreach (var kvp in desiredFolders)
                {
                    if (subscriptionsByFolderId.ContainsKey(kvp.Key))
                    {
                        continue;
                    }

                    // A null result (folder missing or unreadable) is not recorded, so the same
                    // folder is tried again on the next refresh.
                    var subscription = InboxSubscription.TryCreate(
                        application?.Session as NameSpace,
                        kvp.Value,
                        logger,
                        OnInboxItemAdded);
                    if (subscription == null)
                    {
                        continue;
                    }

                    subscriptionsByFolderId[kvp.Key] = subscription;
                    // Only folders subscribed in this pass are scanned. Folders already watched
                    // keep relying on their ItemAdd events.
                    if (runStartupScanForNewFolders)
                    {
                        foldersToScan.Add(subscription.Descriptor);
                    }
                }
            }

            for (var index = 0; index < staleSubscriptions.Count; index++)
            {
                staleSubscriptions[index]?.Dispose();
            }

            logger?.Info(
                "Refreshed received-message watched folders. Reason='{0}', Resolved={1}, ActiveSubscriptions={2}, NewFolders={3}, RemovedFolders={4}.",
                reason ?? "<unknown>",
                desiredFolders.Count,
                subscriptionsByFolderId.Count,
                foldersToScan.Count,
                staleSubscriptions.Count);

            // QueueMailMemoryCaptureScan returns at once for an empty list, so a refresh that
            // added no folders starts no scan.
            if (runStartupScanForNewFolders)
            {
                QueueMailMemoryCaptureScan(foldersToScan, reason);
            }
        }

        /// <summary>
        /// Sets preferredWorkerCount from the policy's recommendation for the default store.
        /// Interlocked.Exchange returns the old value, so a change is logged, and the startup pass
        /// is always logged. On failure the previous count stays, and the store is released in
        /// every case.
        /// </summary>
        private void RefreshPreferredWorkerCount(string reason)
        {
            Store store = null;
            try
            {
                if (application?.Session is NameSpace nameSpace)
                {
                    store = nameSpace.DefaultStore;
                }

                var workerCount = OutlookStoreSubscriptionPolicy.GetRecommendedReceivedWorkerCount(store);
                var previousWorkerCount = Interlocked.Exchange(ref preferredWorkerCount, workerCount);
                if (string.Equals(reason, "startup", StringComparison.OrdinalIgnoreCase)
                    || previousWorkerCount != workerCount)
                {
                    logger?.Info(
                        "Received-message worker concurrency set to {0}. Reason='{1}', Store='{2}'.",
                        workerCount,
                        reason ?? "<unknown>",
                        SafeGetStoreDisplayName(store));
                }
            }
            catch (Exception exception)
            {
                logger?.Warn(exception, "Failed to refresh received-message worker concurrency.");
            }
            finally
            {
                SafeReleaseComObject(store);
            }
        }

        /// <summary>
        /// Queues one background task that scans the given folders in order. The task is bound to
        /// the capture run's token, so CancelMailMemoryCapture stops both the scan and the startup
        /// items it queued. Returns false for an empty list, when capture is paused (publishing
        /// Paused), after shutdown, or when the task could not be queued.
        /// </summary>
        private bool QueueMailMemoryCaptureScan(IReadOnlyList<ReceivedMessageFolderDescriptor> foldersToScan, string reason)
        {
            if (foldersToScan == null || foldersToScan.Count == 0)
            {
                return false;
            }

            if (IsMailMemoryCapturePaused())
            {
                logger?.Info(
                    "Skipping received-message startup mailbox-memory capture because it is paused. Reason='{0}', FolderCount={1}.",
                    reason ?? "<unknown>",
                    foldersToScan.Count);
                API.SetMailMemoryCaptureState(new MailMemoryCaptureStateSnapshot
                {
                    StateKind = MailMemoryCaptureStateKind.Paused
                });

                return false;
            }

            // Within a run this returns the same source. If the run was cancelled but has not
            // finalized yet, its already-cancelled token makes QueueBackgroundTask refuse, so no
            // scan is queued until the run ends.
            var captureCancellationSource = GetOrCreateMailMemoryCaptureCancellationSource();
            if (captureCancellationSource == null)
            {
                return false;
            }

            return QueueBackgroundTask(
                cancellationToken =>
                {
                    RunStartupScans(foldersToScan, cancellationToken);
                    return Task.CompletedTask;
                },
                captureCancellationSource.Token,
                "received-message startup scan");
        }

        /// <summary>
        /// Copies the watched descriptors under the lock, so callers can iterate without holding
        /// subscriptionsSync.
        /// </summary>
        private List<ReceivedMessageFolderDescriptor> GetCurrentWatchedFolders()
        {
            var foldersToScan = new List<ReceivedMessageFolderDescriptor>();
            lock (subscriptionsSync)
            {
                foreach (var subscription in subscriptionsByFolderId.Values)
                {
                    if (subscription?.Descriptor != null)
                    {
                        foldersToScan.Add(subscription.Descriptor);
                    }
                }
            }

            return foldersToScan;
        }

        /// <summary>
        /// Reads the pause flag from profile settings on every call. A missing database path or a
        /// read failure counts as not paused, so capture carries on when the flag cannot be read.
        /// </summary>
        private bool IsMailMemoryCapturePaused()
        {
            if (string.IsNullOrWhiteSpace(API.DatabasePath))
            {
                return false;
            }

            try
            {
                var settings = ProfileSettingsStore.Load(API.DatabasePath);
                return settings?.MailMemoryCapturePaused == true;
            }
            catch (Exception exception)
            {
                logger?.Warn(exception, "Failed to read mailbox-memory capture pause state.");
                return false;
            }
        }

        /// <summary>
        /// Runs on a timer thread and posts the refresh to the UI thread. Shutdown is checked both
        /// before posting and inside the posted delegate, because Dispose can run between the two.
        /// </summary>
        private void OnWatchedFolderRefreshTimer(object state)
        {
            if (shutdownCancellationSource.IsCancellationRequested)
            {
                return;
            }

            Globals.ThisAddIn?.PostToUiThread(() =>
            {
                if (shutdownCancellationSource.IsCancellationRequested)
                {
                    return;
                }

                RefreshFolderMonitoring("periodic_refresh", runStartupScanForNewFolders: true);
            }, "RefreshReceivedMessageWatchedFolders");
        }

        /// <summary>
        /// Scans folders one at a time under startupScanGate, bracketed by Begin and End of the
        /// capture session so progress and finalization follow the run. One Redemption session
        /// serves every folder and is released when the builder is disposed. Cancellation or
        /// disposal ends the scan quietly.
        /// </summary>
        private void RunStartupScans(IReadOnlyList<ReceivedMessageFolderDescriptor> folders, CancellationToken cancellationToken)
        {
            if (folders == null || folders.Count == 0)
            {
                return;
            }

            var lockTaken = false;
            try
            {
                // Throws OperationCanceledException if the capture is cancelled while waiting, or
                // ObjectDisposedException if Dispose has released the gate. Both are caught below.
                startupScanGate.Wait(cancellationToken);
                lockTaken = true;
                BeginMailMemoryCaptureSession(folders.Count);

                using var builder = new ComBuilder();
                // Without a session nothing can be read. The finally block still ends the session
                // and releases the gate.
                var session = Globals.ThisAddIn?.CreateRedemptionSession().WithComCleanup(builder);
                if (session == null)
                {
                    return;
                }

                for (var index = 0; index < folders.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The folder index shown in progress is 1-based: the third of five folders is
                    // shown as 3 of 5. The label falls back to the store display name when the
                    // folder path is missing.
                    SetActiveStartupScanFolder(
                        index + 1,
                        folders.Count,
                        folders[index]?.FolderPath ?? folders[index]?.StoreDisplayName);
                    RunStartupScan(session, folders[index], cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown.
            }
            catch (ObjectDisposedException)
            {
                // Shutdown.
            }
            finally
            {
                EndMailMemoryCaptureSession();
                if (lockTaken)
                {
                    // The gate is only released when Wait succeeded. Releasing it without owning
                    // it would let a second scan run alongside the first.
                    TryReleaseSemaphore(startupScanGate);
                }
            }
        }

        /// <summary>
        /// Called by a subscription for each ItemAdd. It builds a work item from the live Outlook
        /// item, may defer it while the folder appears to be syncing, and otherwise dispatches it
        /// with workflows loaded fresh and the workflow watermark left to policy. Exceptions are
        /// logged so that they do not escape into the ItemAdd handler.
        /// </summary>
        private void OnInboxItemAdded(ReceivedMessageFolderDescriptor folder, object item)
        {
            if (folder == null || item == null || shutdownCancellationSource.IsCancellationRequested)
            {
                return;
            }

            try
            {
                var workItem = BuildLiveWorkItem(folder, item);
                if (TryDeferForSyncBackoff(folder, workItem))
                {
                    return;
                }

                TryDispatchDiscoveredItem(
                    workItem,
                    "item_add",
                    preloadedWorkflows: null,
                    persistWorkflowWatermark: null,
                    persistMailMemoryWatermark: true);
            }
            catch (Exception exception)
            {
                logger?.Warn(
                    exception,
                    "Received-message workflow ItemAdd discovery failed for Folder='{0}'.",
                    folder.FolderPath ?? folder.StoreDisplayName ?? "<unknown>");
            }
        }

        /// <summary>
        /// Returns true when the gate wants this folder paused. The work item is then stored in the
        /// folder's resume registration and the caller must not dispatch it. A missing resume time
        /// from the gate means two minutes from now.
        /// </summary>
        private bool TryDeferForSyncBackoff(
            ReceivedMessageFolderDescriptor folder,
            ReceivedMessageWorkItem workItem)
        {
            var gateKey = GetSyncBackoffGateKey(folder);
            if (string.IsNullOrWhiteSpace(gateKey))
            {
                return false;
            }

            var decision = syncBackoffGate.Observe(gateKey, workItem?.ReceivedTimeUtc, DateTime.UtcNow);
            if (!decision.ShouldDefer)
            {
                return false;
            }

            var resumeAfterUtc = decision.ResumeAfterUtc ?? DateTime.UtcNow.AddMinutes(2);
            logger?.Info(
                "Deferring received-message processing because the watched folder appears to be syncing. Reason='{0}', Folder='{1}', Store='{2}', EntryId='{3}', ReceivedUtc='{4}', EventsInWindow={5}, DeferredCount={6}, ResumeAfterUtc='{7}'.",
                decision.Reason,
                folder?.FolderPath ?? "<unknown>",
                folder?.StoreDisplayName ?? folder?.StoreId ?? "<unknown>",
                workItem?.SourceEntryId ?? "<null>",
                FormatDateForLog(workItem?.ReceivedTimeUtc),
                decision.EventsInWindow,
                decision.DeferredCount,
                FormatDateForLog(resumeAfterUtc));
            ScheduleSyncBackoffResume(gateKey, folder, resumeAfterUtc, workItem);
            return true;
        }

        /// <summary>
        /// Dispatches one folder's unprocessed items. It loads both watermarks, reads every
        /// candidate received at or after the earlier one, and walks them oldest first. Each item
        /// is queued for whichever paths, workflow or mail memory, it is still ahead of. Failures
        /// are logged per folder, so the next folder in RunStartupScans is still scanned.
        /// </summary>
        private void RunStartupScan(RDOSession session, ReceivedMessageFolderDescriptor folder, CancellationToken cancellationToken)
        {
            try
            {
                if (session == null)
                {
                    return;
                }

                // Workflows are loaded once per folder and passed down, so the database is not
                // read for every item. With none enabled, items can still be captured and
                // duplicates suppressed.
                var workflows = LoadEnabledReceivedWorkflows();
                if (!IncomingMessageProcessingPolicy.HasEnabledReceivedWorkflows(workflows))
                {
                    logger?.Info(
                        "Running received-message startup scan in duplicate-suppression-only mode for Folder='{0}' because no enabled received-message workflows were found.",
                        folder?.FolderPath ?? folder?.StoreDisplayName ?? "<unknown>");
                }

                var watermark = watermarkStore.Load(API.DatabasePath, folder.StoreId, folder.FolderEntryId);
                var mailMemoryWatermark = mailMemoryWatermarkStore.Load(API.DatabasePath, folder.StoreId, folder.FolderEntryId);
                // Example: workflow watermark at 10:00 and mail-memory watermark at 09:00 gives a
                // scan from 09:00. An item at 09:30 is then ahead of only the mail-memory
                // watermark and is queued for capture alone.
                var startupScanLowerBoundUtc = GetStartupScanLowerBoundUtc(watermark, mailMemoryWatermark);
                logger?.Info(
                    "Starting received-message startup scan. Folder='{0}', WorkflowWatermarkUtc='{1}', MailMemoryWatermarkUtc='{2}', ScanFromUtc='{3}'.",
                    folder?.FolderPath ?? folder?.StoreDisplayName ?? "<unknown>",
                    FormatDateForLog(watermark?.ReceivedTimeUtc),
                    FormatDateForLog(mailMemoryWatermark?.ReceivedTimeUtc),
                    FormatDateForLog(startupScanLowerBoundUtc));

                var items = ReadStartupCandidates(session, folder, startupScanLowerBoundUtc, cancellationToken);
                logger?.Info(
                    "Loaded received-message startup candidates. Folder='{0}', CandidateCount={1}, NewestUtc='{2}', OldestUtc='{3}'.",
                    folder?.FolderPath ?? folder?.StoreDisplayName ?? "<unknown>",
                    items.Count,
                    items.Count > 0 ? FormatDateForLog(items[0].ReceivedTimeUtc) : "<none>",
                    items.Count > 0 ? FormatDateForLog(items[items.Count - 1].ReceivedTimeUtc) : "<none>");
                // ReadStartupCandidates returns newest first, so walking from the end visits items
                // oldest first and the local watermarks only ever move forward.
                for (var index = items.Count - 1; index >= 0; index--)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var workItem = items[index];
                    var isWorkflowEligible = IsEligibleWorkflowMessage(workItem);
                    var isMailMemoryEligible = IsEligibleMailMemoryMessage(workItem);
                    if (!isWorkflowEligible && !isMailMemoryEligible)
                    {
                        continue;
                    }

                    // The workflow path only counts when the item is unread and eligible, the
                    // policy says the workflow watermark advances, and the item sorts after that
                    // watermark by time and then identity.
                    var newerThanWorkflowWatermark =
                        isWorkflowEligible
                        && IncomingMessageProcessingPolicy.ShouldAdvanceWorkflowWatermark(workflows)
                        && CompareWatermark(workItem, watermark) > 0;
                    var newerThanMailMemoryWatermark =
                        isMailMemoryEligible
                        && CompareWatermark(workItem, mailMemoryWatermark) > 0;
                    if (!newerThanWorkflowWatermark && !newerThanMailMemoryWatermark)
                    {
                        continue;
                    }

                    var dispatchOutcome = TryDispatchDiscoveredItem(
                        workItem,
                        "startup_scan",
                        workflows,
                        newerThanWorkflowWatermark,
                        newerThanMailMemoryWatermark,
                        cancellationToken);
                    // Only a successful dispatch moves the local watermarks. NotDispatched, for
                    // example when ItemAdd already claimed the key, leaves them where they were
                    // and the scan continues with the next item.
                    if (dispatchOutcome == DispatchOutcome.Dispatched)
                    {
                        if (newerThanWorkflowWatermark)
                        {
                            watermark = ReceivedMessageWatermark.From(workItem);
                        }

                        if (newerThanMailMemoryWatermark)
                        {
                            mailMemoryWatermark = ReceivedMessageWatermark.From(workItem);
                        }

                        continue;
                    }

                    // Items newer than the blocked one stay ahead of every persisted watermark, so
                    // a later scan reads them again.
                    if (dispatchOutcome == DispatchOutcome.QueueFull)
                    {
                        logger?.Warn(
                            "Stopping received-message startup scan because the pending queue is full. Folder='{0}', BlockedEntryId='{1}', BlockedReceivedUtc='{2}'.",
                            folder?.FolderPath ?? folder?.StoreDisplayName ?? "<unknown>",
                            workItem?.SourceEntryId ?? "<null>",
                            FormatDateForLog(workItem?.ReceivedTimeUtc));
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown.
            }
            catch (Exception exception)
            {
                logger?.Warn(
                    exception,
                    "Received-message startup scan failed for Folder='{0}'.",
                    folder?.FolderPath ?? folder?.StoreDisplayName ?? "<unknown>");
            }
        }

        /// <summary>
        /// Single entry point for the startup scan, ItemAdd and backoff replay. It filters by
        /// eligibility, claims the session deduplication key, reserves a queue slot, counts startup
        /// work, may persist the workflow watermark at enqueue time, and starts a worker. A failed
        /// enqueue gives the key back, so the same message can be found again.
        /// </summary>
        private DispatchOutcome TryDispatchDiscoveredItem(
            ReceivedMessageWorkItem workItem,
            string discoverySource,
            IReadOnlyList<WorkflowDefinition> preloadedWorkflows = null,
            bool? persistWorkflowWatermark = null,
            bool persistMailMemoryWatermark = true,
            CancellationToken cancellationToken = default)
        {
            // A null list (the live path) reloads workflows from the database. A supplied list is
            // filtered to enabled received-message workflows, so an empty list stays empty and
            // does not trigger a reload.
            var workflows = NormalizeWorkflows(preloadedWorkflows);
            var isWorkflowEligible = IsEligibleWorkflowMessage(workItem);
            var isMailMemoryEligible = IsEligibleMailMemoryMessage(workItem);
            var canDispatchWorkflow = isWorkflowEligible && IncomingMessageProcessingPolicy.ShouldDispatch(workflows);
            if (!canDispatchWorkflow && !isMailMemoryEligible)
            {
                return DispatchOutcome.NotDispatched;
            }

            var deduplicationKey = workItem.GetDeduplicationKey();
            // TryAdd is the claim itself. When two sources find the same message at once, only the
            // one whose add succeeds gets past this point.
            if (string.IsNullOrWhiteSpace(deduplicationKey) || !sessionDeduplicationKeys.TryAdd(deduplicationKey, 0))
            {
                return DispatchOutcome.NotDispatched;
            }

            var queueResult = TryEnqueuePendingItem(new ReceivedMessageExecutionRequest
            {
                // A startup item already behind the workflow watermark is queued for mail memory only.
                Workflows = persistWorkflowWatermark == false ? new List<WorkflowDefinition>() : workflows,
                WorkItem = workItem,
                DiscoverySource = discoverySource,
                CancellationToken = cancellationToken,
                DeduplicationKey = deduplicationKey,
                PersistMailMemoryWatermark = isMailMemoryEligible && persistMailMemoryWatermark
            });
            if (queueResult != PendingItemEnqueueResult.Enqueued)
            {
                sessionDeduplicationKeys.TryRemove(deduplicationKey, out _);
                return queueResult == PendingItemEnqueueResult.QueueFull
                    ? DispatchOutcome.QueueFull
                    : DispatchOutcome.NotDispatched;
            }

            // Startup items are counted so that the capture run stays Running until the worker has
            // finished them, not merely until the scan has finished reading.
            if (string.Equals(discoverySource, "startup_scan", StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Increment(ref startupOutstandingWorkCount);
                PublishMailMemoryCaptureState(force: true);
            }

            // The workflow watermark is written when the item is queued, not after it runs. The
            // startup scan supplies the decision explicitly; the other sources fall back to the
            // policy. It needs a received time plus store and folder ids to build the storage
            // keys.
            var persistIndexedWorkflowWatermark = canDispatchWorkflow
                && (persistWorkflowWatermark ?? IncomingMessageProcessingPolicy.ShouldAdvanceWorkflowWatermark(workflows));
            if (persistIndexedWorkflowWatermark)
            {
                if (workItem.ReceivedTimeUtc.HasValue
                    && !string.IsNullOrWhiteSpace(workItem.SourceStoreId)
                    && !string.IsNullOrWhiteSpace(workItem.SourceFolderId))
                {
                    watermarkStore.Save(
                        API.DatabasePath,
                        workItem.SourceStoreId,
                        workItem.SourceFolderId,
                        ReceivedMessageWatermark.From(workItem));
                }
            }

            ScheduleWorkers();
            return DispatchOutcome.Dispatched;
        }

        /// <summary>
        /// Starts at most one extra worker per call, up to the larger of one and
        /// preferredWorkerCount. Example: preferred 3 with 3 active means nothing starts. The slot
        /// is taken under the lock before the task is queued, so concurrent calls cannot overshoot,
        /// and it is returned if queuing fails.
        /// </summary>
        private void ScheduleWorkers()
        {
            var cancellationToken = shutdownCancellationSource.Token;
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var maximumWorkerCount = Math.Max(DefaultWorkerCount, Volatile.Read(ref preferredWorkerCount));
            lock (backgroundTasksSync)
            {
                if (disposed || cancellationToken.IsCancellationRequested || pendingItems.IsEmpty || activeWorkers >= maximumWorkerCount)
                {
                    return;
                }

                activeWorkers++;
            }

            if (!QueueBackgroundTask(
                    ct =>
                    {
                        ProcessPendingItems(ct);
                        return Task.CompletedTask;
                    },
                    cancellationToken,
                    "received-message worker"))
            {
                lock (backgroundTasksSync)
                {
                    if (activeWorkers > 0)
                    {
                        activeWorkers--;
                    }
                }
            }
        }

        /// <summary>
        /// Reserves a slot with a compare-exchange loop so pendingItemCount never passes
        /// MaxPendingItems. Example: two threads both read 999; one swaps in 1000 and enqueues,
        /// while the other's swap fails, it retries, reads 1000 and returns QueueFull.
        /// </summary>
        private PendingItemEnqueueResult TryEnqueuePendingItem(ReceivedMessageExecutionRequest request)
        {
            if (request?.WorkItem == null)
            {
                return PendingItemEnqueueResult.Invalid;
            }

            while (true)
            {
                var currentCount = Volatile.Read(ref pendingItemCount);
                if (currentCount >= MaxPendingItems)
                {
                    logger?.Warn(
                        "Dropping received-message work item because the pending queue is full. PendingCount={0}, MaxPendingItems={1}, Folder='{2}', Store='{3}', EntryId='{4}', Source='{5}'.",
                        currentCount,
                        MaxPendingItems,
                        request.WorkItem.SourceFolderPath ?? "<unknown>",
                        request.WorkItem.StoreDisplayName ?? request.WorkItem.SourceStoreId ?? "<unknown>",
                        request.WorkItem.SourceEntryId ?? "<null>",
                        request.DiscoverySource ?? "<unknown>");
                    return PendingItemEnqueueResult.QueueFull;
                }

                var reservedCount = currentCount + 1;
                if (Interlocked.CompareExchange(ref pendingItemCount, reservedCount, currentCount) != currentCount)
                {
                    continue;
                }

                try
                {
                    pendingItems.Enqueue(request);
                    return PendingItemEnqueueResult.Enqueued;
                }
                catch
                {
                    // If the enqueue throws, the reservation is handed back so the count keeps
                    // matching the queue.
                    Interlocked.Decrement(ref pendingItemCount);
                    throw;
                }
            }
        }

        /// <summary>
        /// Worker loop. It drains the queue until it is empty or shutdown is requested, using one
        /// Redemption session for the whole loop and a fresh builder per item so each message's COM
        /// objects are released promptly. Each item runs under the shutdown token linked with the
        /// item's own capture token. The finally block releases the worker slot and reschedules if
        /// items arrived after the loop exited.
        /// </summary>
        private void ProcessPendingItems(CancellationToken cancellationToken)
        {
            try
            {
                using var builder = new ComBuilder();
                var session = Globals.ThisAddIn?.CreateRedemptionSession().WithComCleanup(builder);
                if (session == null)
                {
                    return;
                }

                while (!cancellationToken.IsCancellationRequested && pendingItems.TryDequeue(out var request))
                {
                    // Decremented right after the dequeue, so producers can use the freed slot
                    // while this item is still being processed.
                    Interlocked.Decrement(ref pendingItemCount);

                    if (request?.WorkItem != null)
                    {
                        using (var itemBuilder = new ComBuilder())
                        {
                            var mailMemoryWatermarkSaved = false;
                            // Live and replayed items carry the default token, which cannot be
                            // cancelled, so no linked source is needed for them.
                            var requestCancellation = request.CancellationToken.CanBeCanceled
                                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, request.CancellationToken)
                                : null;
                            try
                            {
                                var processingCancellationToken = requestCancellation?.Token ?? cancellationToken;
                                mailMemoryWatermarkSaved = ExecuteReceivedMessage(
                                    request.Workflows,
                                    request.WorkItem,
                                    request.DiscoverySource,
                                    request.PersistMailMemoryWatermark,
                                    session,
                                    itemBuilder,
                                    processingCancellationToken);
                            }
                            finally
                            {
                                requestCancellation?.Dispose();
                            }

                            // Makes a cancelled startup item that never reached its watermark
                            // discoverable again, so a resumed capture run can queue it once more.
                            if (ShouldClearCanceledStartupDeduplicationKey(request, mailMemoryWatermarkSaved))
                            {
                                sessionDeduplicationKeys.TryRemove(request.DeduplicationKey, out _);
                            }
                        }

                        // The throttle applies only to startup items and is skipped once either
                        // token is cancelled, so a cancelled backlog drains without delay.
                        if (string.Equals(request.DiscoverySource, "startup_scan", StringComparison.OrdinalIgnoreCase)
                            && !cancellationToken.IsCancellationRequested
                            && !request.CancellationToken.IsCancellationRequested)
                        {
                            cancellationToken.WaitHandle.WaitOne(StartupScanThrottleDelay);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown.
            }
            catch (ObjectDisposedException)
            {
                // Shutdown.
            }
            catch (Exception exception)
            {
                logger?.Error(exception, "Received-message worker processing failed unexpectedly.");
            }
            finally
            {
                lock (backgroundTasksSync)
                {
                    if (activeWorkers > 0)
                    {
                        activeWorkers--;
                    }
                }

                // Covers an item enqueued while this worker was leaving. That call to
                // ScheduleWorkers still counted this worker as active and may have started no one.
                if (!shutdownCancellationSource.IsCancellationRequested && !pendingItems.IsEmpty)
                {
                    ScheduleWorkers();
                }
            }
        }

        /// <summary>
        /// Processes one queued message. It reopens the message by entry id, fills in the subject,
        /// suppresses duplicates for workflow-eligible items, captures into mail memory and then
        /// runs the workflows synchronously. Returns whether the mail-memory watermark was saved,
        /// which the worker needs to decide on releasing the deduplication key. For startup items
        /// the finally block always settles the outstanding count.
        /// </summary>
        private bool ExecuteReceivedMessage(
            IReadOnlyList<WorkflowDefinition> workflows,
            ReceivedMessageWorkItem workItem,
            string discoverySource,
            bool persistMailMemoryWatermark,
            RDOSession session,
            ComBuilder builder,
            CancellationToken cancellationToken)
        {
            var mailMemoryWatermarkSaved = false;
            string claimedDuplicateSuppressionKey = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var threadId = Thread.CurrentThread.ManagedThreadId;
                var isWorkflowEligible = IsEligibleWorkflowMessage(workItem);
                var isMailMemoryEligible = IsEligibleMailMemoryMessage(workItem);

                // A missing session or builder returns before anything is opened, but the finally
                // block still settles startup accounting.
                if (session == null || builder == null)
                {
                    return mailMemoryWatermarkSaved;
                }

                logger?.Info(
                    "Received-message worker step. Thread={0}, Step='before_getmessage', Source='{1}', Folder='{2}', Store='{3}', EntryId='{4}'.",
                    threadId,
                    discoverySource ?? "<unknown>",
                    workItem?.SourceFolderPath ?? "<unknown>",
                    workItem?.StoreDisplayName ?? workItem?.SourceStoreId ?? "<unknown>",
                    workItem?.SourceEntryId ?? "<null>");
                // The message is reopened by entry id on the worker's own session, and the builder
                // releases it after the item.
                var item = string.IsNullOrWhiteSpace(workItem?.SourceEntryId)
                    ? null
                    : builder.Add(session.GetMessageFromID(workItem.SourceEntryId));
                logger?.Info(
                    "Received-message worker step. Thread={0}, Step='after_getmessage', Source='{1}', Folder='{2}', Store='{3}', EntryId='{4}', ItemResolved={5}.",
                    threadId,
                    discoverySource ?? "<unknown>",
                    workItem?.SourceFolderPath ?? "<unknown>",
                    workItem?.StoreDisplayName ?? workItem?.SourceStoreId ?? "<unknown>",
                    workItem?.SourceEntryId ?? "<null>",
                    item != null);

                // Nothing could be opened, so there is nothing to capture or run. For a startup
                // item the watermark stays unsaved.
                if (item == null)
                {
                    return mailMemoryWatermarkSaved;
                }

                // The subject from discovery is preferred. It is read from the message only when
                // missing and then written back onto the work item, which is what the later log
                // lines show.
                var subject = NormalizeText(workItem?.Subject) ?? OutlookItemIdentityReader.TryGetSubject(item);
                if (string.IsNullOrWhiteSpace(workItem?.Subject))
                {
                    workItem.Subject = subject;
                }

                logger?.Info(
                    "Processing received message. Source='{0}', Folder='{1}', Store='{2}', EntryId='{3}', ReceivedUtc='{4}', Subject='{5}', WorkflowEligible={6}, MailMemoryEligible={7}.",
                    discoverySource ?? "<unknown>",
                    workItem?.SourceFolderPath ?? "<unknown>",
                    workItem?.StoreDisplayName ?? workItem?.SourceStoreId ?? "<unknown>",
                    workItem?.SourceEntryId ?? "<null>",
                    FormatDateForLog(workItem?.ReceivedTimeUtc),
                    subject ?? "<none>",
                    isWorkflowEligible,
                    isMailMemoryEligible);

                // Duplicate suppression runs only for unread, workflow-eligible items and before
                // capture, so a removed copy is neither stored in mail memory nor passed to
                // workflows.
                if (isWorkflowEligible && IncomingMessageProcessingPolicy.ShouldCheckForDuplicates)
                {
                    var duplicateDisposition = TryHandleDuplicateInternetMessage(
                        session,
                        item,
                        workItem,
                        builder);
                    // Recorded even when the item was not a duplicate. The first copy's claim is
                    // the one that the finally block may have to give back.
                    claimedDuplicateSuppressionKey = duplicateDisposition.ClaimedSuppressionKey;
                    if (duplicateDisposition.WasHandled)
                    {
                        logger?.Info(
                            "Suppressed duplicate received message. InternetMessageId='{0}', Folder='{1}', Store='{2}', EntryId='{3}', Subject='{4}', Source='{5}'.",
                            duplicateDisposition.InternetMessageId ?? "<unknown>",
                            workItem?.SourceFolderPath ?? "<unknown>",
                            workItem?.StoreDisplayName ?? workItem?.SourceStoreId ?? "<unknown>",
                            workItem?.SourceEntryId ?? "<null>",
                            subject ?? "<none>",
                            discoverySource ?? "<unknown>");
                        return mailMemoryWatermarkSaved;
                    }
                }

                if (isMailMemoryEligible)
                {
                    logger?.Info(
                        "Received-message worker step. Thread={0}, Step='before_capture_received', Source='{1}', Folder='{2}', Store='{3}', EntryId='{4}'.",
                        threadId,
                        discoverySource ?? "<unknown>",
                        workItem?.SourceFolderPath ?? "<unknown>",
                        workItem?.StoreDisplayName ?? workItem?.SourceStoreId ?? "<unknown>",
                        workItem?.SourceEntryId ?? "<null>");
                    // Capture runs on the worker thread with the item's token. A null record means
                    // nothing was stored, so no watermark is saved.
                    var mailMemoryRecord = mailMemoryCaptureService.CaptureReceived(
                        item,
                        workItem?.SourceStoreId,
                        workItem?.SourceEntryId,
                        workItem?.SourceSearchKey,
                        workItem?.ReceivedTimeUtc,
                        workItem?.MessageClass,
                        builder,
                        cancellationToken);
                    // A search key learned during capture fills the gap left at discovery, so the
                    // workflow request below carries it.
                    if (string.IsNullOrWhiteSpace(workItem?.SourceSearchKey))
                    {
                        workItem.SourceSearchKey = mailMemoryRecord?.SearchKey;
                    }
                    logger?.Info(
                        "Received-message worker step. Thread={0}, Step='after_capture_received', Source='{1}', Folder='{2}', Store='{3}', EntryId='{4}', Captured={5}.",
                        threadId,
                        discoverySource ?? "<unknown>",
                        workItem?.SourceFolderPath ?? "<unknown>",
                        workItem?.StoreDisplayName ?? workItem?.SourceStoreId ?? "<unknown>",
                        workItem?.SourceEntryId ?? "<null>",
                        mailMemoryRecord != null);
                    if (mailMemoryRecord != null)
                    {
                        // The watermark is saved only after a successful capture, so an item that
                        // failed to capture is read again by the next scan.
                        if (persistMailMemoryWatermark)
                        {
                            mailMemoryWatermarkSaved = SaveMailMemoryWatermark(workItem);
                        }

                        if (string.Equals(discoverySource, "startup_scan", StringComparison.OrdinalIgnoreCase))
                        {
                            Interlocked.Increment(ref startupScanCapturedMessageCount);
                            // Unforced, so a burst of captures publishes at most once per throttle
                            // interval.
                            PublishMailMemoryCaptureState();
                        }

                        logger?.Info(
                            "Captured received message into MailMemory. Folder='{0}', Store='{1}', EntryId='{2}', ReceivedUtc='{3}', Subject='{4}', Source='{5}'.",
                            workItem?.SourceFolderPath ?? "<unknown>",
                            workItem?.StoreDisplayName ?? workItem?.SourceStoreId ?? "<unknown>",
                            workItem?.SourceEntryId ?? "<null>",
                            FormatDateForLog(workItem?.ReceivedTimeUtc),
                            subject ?? "<none>",
                            discoverySource ?? "<unknown>");
                    }
                }

                // Mail-memory-only items, and items with no enabled workflows, stop here.
                if (!isWorkflowEligible || !IncomingMessageProcessingPolicy.HasEnabledReceivedWorkflows(workflows))
                {
                    return mailMemoryWatermarkSaved;
                }

                // Blocks the worker thread on the async batch with a single request; only the
                // first result is examined.
                var results = executionService.ExecuteBatchAsync(
                    workflows,
                    new[]
                    {
                        new WorkflowItemExecutionRequest
                        {
                            SourceEntryId = workItem.SourceEntryId,
                            SourceStoreId = workItem.SourceStoreId,
                            SourceSearchKey = workItem.SourceSearchKey,
                            ReceivedTimeUtc = workItem.ReceivedTimeUtc,
                            IsTestExecution = false
                        }
                    },
                    cancellationToken: cancellationToken).GetAwaiter().GetResult();

                var batchResult = results.Count > 0 ? results[0] : null;
                LogExecutionOutcome(workItem, discoverySource, batchResult);
            }
            catch (OperationCanceledException)
            {
                // Shutdown.
            }
            catch (Exception exception)
            {
                logger?.Error(
                    exception,
                    "Received-message workflow execution failed unexpectedly. StoreId={0}, EntryId={1}, Source={2}.",
                    workItem?.SourceStoreId ?? "<null>",
                    workItem?.SourceEntryId ?? "<null>",
                    discoverySource ?? "<unknown>");
            }
            finally
            {
                // A cancelled startup item that did not save its mail-memory watermark gives back
                // its duplicate-suppression claim, so a requeue of the same message is not seen as
                // its own duplicate.
                if (claimedDuplicateSuppressionKey != null
                    && persistMailMemoryWatermark
                    && !mailMemoryWatermarkSaved
                    && cancellationToken.IsCancellationRequested
                    && string.Equals(discoverySource, "startup_scan", StringComparison.OrdinalIgnoreCase))
                {
                    sessionFolderInternetMessageIds.TryRemove(claimedDuplicateSuppressionKey, out _);
                }

                if (string.Equals(discoverySource, "startup_scan", StringComparison.OrdinalIgnoreCase))
                {
                    // A value below zero is reset to zero, so the zero test in
                    // TryFinalizeMailMemoryCaptureSession and the pending count shown in progress
                    // stay meaningful.
                    var remainingOutstandingWork = Interlocked.Decrement(ref startupOutstandingWorkCount);
                    if (remainingOutstandingWork < 0)
                    {
                        Interlocked.Exchange(ref startupOutstandingWorkCount, 0);
                        remainingOutstandingWork = 0;
                    }

                    TryFinalizeMailMemoryCaptureSession();
                    // The last outstanding item forces a publish, so the switch to Idle is not
                    // lost to the throttle.
                    PublishMailMemoryCaptureState(force: remainingOutstandingWork == 0);
                }
            }

            return mailMemoryWatermarkSaved;
        }

        /// <summary>
        /// Persists the item as the folder's mail-memory watermark with no comparison against the
        /// stored one. It returns false without a received time, store id or folder id, because the
        /// storage keys and the stored time come from them.
        /// </summary>
        private bool SaveMailMemoryWatermark(ReceivedMessageWorkItem workItem)
        {
            if (workItem == null
                || !workItem.ReceivedTimeUtc.HasValue
                || string.IsNullOrWhiteSpace(workItem.SourceStoreId)
                || string.IsNullOrWhiteSpace(workItem.SourceFolderId))
            {
                return false;
            }

            mailMemoryWatermarkStore.Save(
                API.DatabasePath,
                workItem.SourceStoreId,
                workItem.SourceFolderId,
                ReceivedMessageWatermark.From(workItem));
            return true;
        }

        /// <summary>
        /// True only for a startup item whose capture token was cancelled, that asked for a
        /// watermark but did not save one, and that has a key to free. Items that completed keep
        /// their key for the rest of the session.
        /// </summary>
        private static bool ShouldClearCanceledStartupDeduplicationKey(
            ReceivedMessageExecutionRequest request,
            bool mailMemoryWatermarkSaved)
        {
            return request != null
                   && request.PersistMailMemoryWatermark
                   && request.CancellationToken.IsCancellationRequested
                   && !mailMemoryWatermarkSaved
                   && string.Equals(request.DiscoverySource, "startup_scan", StringComparison.OrdinalIgnoreCase)
                   && !string.IsNullOrWhiteSpace(request.DeduplicationKey);
        }

        /// <summary>
        /// Reads all workflow definitions and keeps the enabled ones triggered by received
        /// messages. Without a database path it returns an empty list, so processing falls back to
        /// mail-memory-only behaviour.
        /// </summary>
        private static List<WorkflowDefinition> LoadEnabledReceivedWorkflows()
        {
            if (string.IsNullOrWhiteSpace(API.DatabasePath))
            {
                return new List<WorkflowDefinition>();
            }

            var workflows = new List<WorkflowDefinition>();
            var definitions = WorkflowDefinitionStore.Load(API.DatabasePath);
            for (var index = 0; index < definitions.Count; index++)
            {
                var definition = definitions[index];
                if (definition != null
                    && definition.IsEnabled
                    && definition.TriggerKind == WorkflowTriggerKind.ReceivedMessage)
                {
                    workflows.Add(definition);
                }
            }

            return workflows;
        }

        /// <summary>
        /// Null means load from the database. Otherwise it returns a new list with the same filter
        /// applied, so a caller's empty list stays empty.
        /// </summary>
        private static List<WorkflowDefinition> NormalizeWorkflows(IReadOnlyList<WorkflowDefinition> workflows)
        {
            if (workflows == null)
            {
                return LoadEnabledReceivedWorkflows();
            }

            var normalized = new List<WorkflowDefinition>();
            for (var index = 0; index < workflows.Count; index++)
            {
                var workflow = workflows[index];
                if (workflow != null && workflow.IsEnabled && workflow.TriggerKind == WorkflowTriggerKind.ReceivedMessage)
                {
                    normalized.Add(workflow);
                }
            }

            return normalized;
        }

        /// <summary>
        /// The first scan of a run resets the progress fields. A scan that starts while another is
        /// counted only raises the folder total when its own total is larger.
        /// </summary>
        private void BeginMailMemoryCaptureSession(int totalFolderCount)
        {
            lock (mailMemoryCaptureStateSync)
            {
                if (activeStartupScanCount == 0)
                {
                    startupScanCapturedMessageCount = 0;
                    currentStartupScanFolderIndex = 0;
                    currentStartupScanTotalFolderCount = Math.Max(0, totalFolderCount);
                    currentStartupScanFolderPath = null;
                }

                activeStartupScanCount++;
                if (totalFolderCount > currentStartupScanTotalFolderCount)
                {
                    currentStartupScanTotalFolderCount = totalFolderCount;
                }
            }

            PublishMailMemoryCaptureState(force: true);
        }

        /// <summary>
        /// The count never drops below zero. Finalizing here ends the run when the scan queued
        /// nothing, or when all its items have already finished.
        /// </summary>
        private void EndMailMemoryCaptureSession()
        {
            lock (mailMemoryCaptureStateSync)
            {
                if (activeStartupScanCount > 0)
                {
                    activeStartupScanCount--;
                }
            }

            TryFinalizeMailMemoryCaptureSession();
            PublishMailMemoryCaptureState(force: true);
        }

        /// <summary>
        /// Ends the run only when no scan is active and no startup item is outstanding. It clears
        /// the progress fields and disposes the capture source so the next run starts with a fresh
        /// one. It is called after each scan and after each startup item.
        /// </summary>
        private void TryFinalizeMailMemoryCaptureSession()
        {
            lock (mailMemoryCaptureStateSync)
            {
                if (activeStartupScanCount == 0 && Volatile.Read(ref startupOutstandingWorkCount) == 0)
                {
                    startupScanCapturedMessageCount = 0;
                    currentStartupScanFolderIndex = 0;
                    currentStartupScanTotalFolderCount = 0;
                    currentStartupScanFolderPath = null;
                    DisposeMailMemoryCaptureCancellationSourceUnsafe();
                }
            }
        }

        /// <summary>
        /// The folder total never shrinks within a run. The path is trimmed, and a blank path
        /// becomes null.
        /// </summary>
        private void SetActiveStartupScanFolder(int folderIndex, int totalFolderCount, string folderPath)
        {
            lock (mailMemoryCaptureStateSync)
            {
                currentStartupScanFolderIndex = Math.Max(0, folderIndex);
                currentStartupScanTotalFolderCount = Math.Max(currentStartupScanTotalFolderCount, Math.Max(0, totalFolderCount));
                currentStartupScanFolderPath = string.IsNullOrWhiteSpace(folderPath) ? null : folderPath.Trim();
            }

            PublishMailMemoryCaptureState(force: true);
        }

        /// <summary>
        /// Reads the counters under the lock, builds the snapshot outside it because the stored-row
        /// count queries the repository, then locks again to compare and record. Unforced calls are
        /// dropped inside the throttle interval or when nothing changed. The snapshot is Running
        /// while any scan or startup item remains and Idle otherwise.
        /// </summary>
        private void PublishMailMemoryCaptureState(bool force = false)
        {
            long now;
            int activeScanCount;
            int outstandingWorkCount;
            int capturedCount;
            int folderIndex;
            int totalFolderCount;
            bool isCancellationRequested;
            string folderPath;

            now = DateTime.UtcNow.Ticks;
            lock (mailMemoryCaptureStateSync)
            {
                // The time is taken before the first lock, so the stale check further down
                // compares the moments the reads began.
                if (!force && now - lastMailMemoryCaptureStatePublishedTicksUtc < MailMemoryCaptureStatePublishInterval.Ticks)
                {
                    return;
                }

                activeScanCount = activeStartupScanCount;
                outstandingWorkCount = Math.Max(0, Volatile.Read(ref startupOutstandingWorkCount));
                capturedCount = Math.Max(0, Volatile.Read(ref startupScanCapturedMessageCount));
                folderIndex = Math.Max(0, currentStartupScanFolderIndex);
                totalFolderCount = Math.Max(0, currentStartupScanTotalFolderCount);
                isCancellationRequested = mailMemoryCaptureCancellationSource?.IsCancellationRequested == true;
                folderPath = currentStartupScanFolderPath;
            }

            MailMemoryCaptureStateSnapshot state;
            if (activeScanCount > 0 || outstandingWorkCount > 0)
            {
                state = new MailMemoryCaptureStateSnapshot
                {
                    StateKind = MailMemoryCaptureStateKind.Running,
                    TotalStoredMessageCount = ReadTotalStoredMailMemoryCount(),
                    CapturedMessageCount = capturedCount,
                    PendingMessageCount = outstandingWorkCount,
                    ActiveFolderPath = folderPath,
                    ActiveFolderIndex = folderIndex,
                    TotalFolderCount = totalFolderCount,
                    IsCancellationRequested = isCancellationRequested
                };
            }
            else
            {
                state = new MailMemoryCaptureStateSnapshot
                {
                    StateKind = MailMemoryCaptureStateKind.Idle
                };
            }

            lock (mailMemoryCaptureStateSync)
            {
                // Equality covers every field, so a change in captured or stored counts alone is
                // enough to publish.
                if (!force && AreEquivalentMailMemoryCaptureStates(lastPublishedMailMemoryCaptureState, state))
                {
                    return;
                }

                // A snapshot taken before the last published one is stale (the count read above
                // can delay a running snapshot past a later idle one), so it is dropped.
                if (now < lastMailMemoryCaptureStatePublishedTicksUtc)
                {
                    return;
                }

                lastMailMemoryCaptureStatePublishedTicksUtc = now;
                // A copy is stored so the comparison baseline stays independent of the object
                // handed to API.SetMailMemoryCaptureState.
                lastPublishedMailMemoryCaptureState = CloneMailMemoryCaptureState(state);
            }

            API.SetMailMemoryCaptureState(state);
        }

        /// <summary>
        /// Returns the repository's row count and caches it. If the query fails, the last good
        /// count is shown instead of zero.
        /// </summary>
        private int ReadTotalStoredMailMemoryCount()
        {
            try
            {
                var totalCount = Math.Max(0, mailMemoryRepository.CountAll());
                Volatile.Write(ref lastPublishedMailMemoryTotalStoredMessageCount, totalCount);
                return totalCount;
            }
            catch (Exception exception)
            {
                logger?.Warn(exception, "Failed to read total MailMemory row count for progress display.");
                return Math.Max(0, Volatile.Read(ref lastPublishedMailMemoryTotalStoredMessageCount));
            }
        }

        /// <summary>
        /// Returns null after shutdown. Otherwise it reuses the run's source or creates one linked
        /// to shutdown, so Dispose also cancels the capture.
        /// </summary>
        private CancellationTokenSource GetOrCreateMailMemoryCaptureCancellationSource()
        {
            lock (mailMemoryCaptureStateSync)
            {
                if (shutdownCancellationSource.IsCancellationRequested)
                {
                    return null;
                }

                if (mailMemoryCaptureCancellationSource == null)
                {
                    mailMemoryCaptureCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(shutdownCancellationSource.Token);
                }

                return mailMemoryCaptureCancellationSource;
            }
        }

        /// <summary>
        /// The caller must hold mailMemoryCaptureStateSync. Nulling the field before disposing
        /// makes sure the source is handed to only one disposer.
        /// </summary>
        private void DisposeMailMemoryCaptureCancellationSourceUnsafe()
        {
            var source = mailMemoryCaptureCancellationSource;
            mailMemoryCaptureCancellationSource = null;
            source?.Dispose();
        }

        /// <summary>
        /// Field-by-field comparison used to skip unforced publishes that would repeat the last
        /// state. Reference equality and null are handled first.
        /// </summary>
        private static bool AreEquivalentMailMemoryCaptureStates(
            MailMemoryCaptureStateSnapshot left,
            MailMemoryCaptureStateSnapshot right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null)
            {
                return false;
            }

            return left.StateKind == right.StateKind
                   && left.TotalStoredMessageCount == right.TotalStoredMessageCount
                   && left.CapturedMessageCount == right.CapturedMessageCount
                   && left.PendingMessageCount == right.PendingMessageCount
                   && left.ActiveFolderIndex == right.ActiveFolderIndex
                   && left.TotalFolderCount == right.TotalFolderCount
                   && left.IsCancellationRequested == right.IsCancellationRequested
                   && string.Equals(left.ActiveFolderPath, right.ActiveFolderPath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Field-by-field copy of a snapshot.
        /// </summary>
        private static MailMemoryCaptureStateSnapshot CloneMailMemoryCaptureState(MailMemoryCaptureStateSnapshot state)
        {
            if (state == null)
            {
                return null;
            }

            return new MailMemoryCaptureStateSnapshot
            {
                StateKind = state.StateKind,
                TotalStoredMessageCount = state.TotalStoredMessageCount,
                CapturedMessageCount = state.CapturedMessageCount,
                PendingMessageCount = state.PendingMessageCount,
                ActiveFolderPath = state.ActiveFolderPath,
                ActiveFolderIndex = state.ActiveFolderIndex,
                TotalFolderCount = state.TotalFolderCount,
                IsCancellationRequested = state.IsCancellationRequested
            };
        }

        /// <summary>
        /// Requires an entry id and store id to reopen the message, plus a class starting with
        /// IPM.Note or IPM.Schedule.Meeting. Example: IPM.Note.SMIME qualifies and IPM.Appointment
        /// does not.
        /// </summary>
        private static bool IsEligibleMailMemoryMessage(ReceivedMessageWorkItem workItem)
        {
            if (workItem == null
                || string.IsNullOrWhiteSpace(workItem.SourceEntryId)
                || string.IsNullOrWhiteSpace(workItem.SourceStoreId))
            {
                return false;
            }

            return IsEligibleReceivedMessageClass(workItem.MessageClass);
        }

        /// <summary>
        /// Workflow eligibility adds an unread requirement. IsUnread of null or false excludes the
        /// item, which still qualifies for mail memory.
        /// </summary>
        private static bool IsEligibleWorkflowMessage(ReceivedMessageWorkItem workItem)
        {
            if (!IsEligibleMailMemoryMessage(workItem))
            {
                return false;
            }

            return workItem.IsUnread == true;
        }

        /// <summary>
        /// Reads the live item's identity through the identity reader and takes store, folder and
        /// deleted-items ids from the subscription's descriptor.
        /// </summary>
        private static ReceivedMessageWorkItem BuildLiveWorkItem(ReceivedMessageFolderDescriptor folder, object item)
        {
            return new ReceivedMessageWorkItem
            {
                SourceEntryId = OutlookItemIdentityReader.TryGetEntryId(item),
                SourceStoreId = folder.StoreId,
                SourceFolderId = folder.FolderEntryId,
                SourceFolderPath = folder.FolderPath,
                DeletedItemsEntryId = folder.DeletedItemsEntryId,
                ReceivedTimeUtc = OutlookItemIdentityReader.TryGetReceivedTimeUtc(item),
                MessageClass = OutlookItemIdentityReader.TryGetMessageClass(item),
                IsUnread = OutlookItemIdentityReader.TryGetUnread(item),
                Subject = OutlookItemIdentityReader.TryGetSubject(item),
                SourceSearchKey = OutlookItemIdentityReader.TryGetSearchKeyHex(item),
                StoreDisplayName = folder.StoreDisplayName
            };
        }

        /// <summary>
        /// Runs a MAPI table query over the folder and materialises every row into a work item,
        /// newest first. Each row's field objects are released at the end of that row, and the
        /// folder, items, table and recordset are released when the method returns.
        /// </summary>
        private List<ReceivedMessageWorkItem> ReadStartupCandidates(
            RDOSession session,
            ReceivedMessageFolderDescriptor folder,
            DateTime? lowerBoundUtc,
            CancellationToken cancellationToken)
        {
            var results = new List<ReceivedMessageWorkItem>();

            using var builder = new ComBuilder();
            if (session == null)
            {
                return results;
            }

            var outlookFolder = session.GetFolderFromID(folder.FolderEntryId, folder.StoreId).WithComCleanup(builder);
            var folderItems = outlookFolder?.Items.WithComCleanup(builder);
            var table = folderItems?.MAPITable.WithComCleanup(builder);
            // A result that is not an ADO recordset becomes null, and the method then returns an
            // empty list.
            var recordset = table == null ? null : builder.Add(table.ExecSQL(BuildStartupScanSql(lowerBoundUtc)) as _Recordset);
            while (recordset != null && !recordset.EOF)
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var rowBuilder = new ComBuilder())
                {
                    var fields = rowBuilder.Add(recordset.Fields);
                    var entryIdField = fields == null ? null : rowBuilder.Add(fields["EntryID"]);
                    var searchKeyField = fields == null ? null : rowBuilder.Add(fields[SearchKeyPropertySchemaName]);
                    var messageClassField = fields == null ? null : rowBuilder.Add(fields["MessageClass"]);
                    var unreadField = fields == null ? null : rowBuilder.Add(fields["UnRead"]);
                    var receivedTimeField = fields == null ? null : rowBuilder.Add(fields["ReceivedTime"]);
                    var subjectField = fields == null ? null : rowBuilder.Add(fields["Subject"]);

                    results.Add(new ReceivedMessageWorkItem
                    {
                        SourceEntryId = ConvertToString(entryIdField?.Value),
                        SourceStoreId = folder.StoreId,
                        SourceFolderId = folder.FolderEntryId,
                        SourceFolderPath = folder.FolderPath,
                        DeletedItemsEntryId = folder.DeletedItemsEntryId,
                        SourceSearchKey = ConvertToHex(searchKeyField?.Value),
                        MessageClass = ConvertToString(messageClassField?.Value),
                        IsUnread = ToBoolean(unreadField?.Value),
                        ReceivedTimeUtc = ConvertToUtcDateTime(receivedTimeField?.Value),
                        Subject = ConvertToString(subjectField?.Value),
                        StoreDisplayName = folder.StoreDisplayName
                    });
                }

                // MoveNext is outside the row builder, so the row's field objects are already
                // released when the cursor moves.
                recordset.MoveNext();
            }

            return results;
        }

        /// <summary>
        /// Runs an operation as a tracked background task and returns false if shutdown, disposal
        /// or the given token prevents it. The body first awaits startSignal, which is set only
        /// after task has been assigned and registered. The finally block's TryRemove therefore
        /// always sees the task; without the signal, a fast operation could finish first and its
        /// entry would never be removed from the set.
        /// </summary>
        private bool QueueBackgroundTask(
            Func<CancellationToken, Task> operation,
            CancellationToken cancellationToken,
            string operationName)
        {
            if (operation == null || cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // RunContinuationsAsynchronously keeps SetResult from running the task body inline on
            // the calling thread.
            var startSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Task task = null;

            async Task RunAsync()
            {
                try
                {
                    _ = await startSignal.Task.ConfigureAwait(false);
                    await operation(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Shutdown.
                }
                catch (ObjectDisposedException)
                {
                    // Shutdown.
                }
                catch (Exception exception)
                {
                    // Failures end here and are logged, so tasks awaited by Dispose finish
                    // normally and do not fault.
                    logger?.Error(exception, "Unobserved background task failure in {0}.", operationName ?? "<unknown>");
                }
                finally
                {
                    if (task != null)
                    {
                        backgroundTasks.TryRemove(task, out _);
                    }
                }
            }

            lock (backgroundTasksSync)
            {
                if (disposed || shutdownCancellationSource.IsCancellationRequested)
                {
                    return false;
                }

                // CancellationToken.None makes sure the body always starts, so its finally block
                // always removes the entry. Cancellation is left to the operation.
                task = Task.Run(RunAsync, CancellationToken.None);
                backgroundTasks.TryAdd(task, 0);
            }

            startSignal.SetResult(true);

            return true;
        }

        /// <summary>
        /// Arms or re-arms a one-shot timer for a paused folder and adds the deferred item to that
        /// folder's list. The delay is at least one second: a resume time 200 ms away still waits a
        /// full second. The folder and item are cloned, so later changes made by callers do not
        /// alter what is replayed.
        /// </summary>
        private void ScheduleSyncBackoffResume(
            string gateKey,
            ReceivedMessageFolderDescriptor folder,
            DateTime resumeAfterUtc,
            ReceivedMessageWorkItem deferredWorkItem = null)
        {
            if (string.IsNullOrWhiteSpace(gateKey)
                || folder == null
                || shutdownCancellationSource.IsCancellationRequested)
            {
                return;
            }

            var delay = resumeAfterUtc.ToUniversalTime() - DateTime.UtcNow;
            if (delay < TimeSpan.FromSeconds(1))
            {
                delay = TimeSpan.FromSeconds(1);
            }

            var folderSnapshot = CloneFolderDescriptor(folder);
            var deferredWorkItemSnapshot = CloneWorkItem(deferredWorkItem);
            lock (syncBackoffTimersSync)
            {
                if (disposed || shutdownCancellationSource.IsCancellationRequested)
                {
                    return;
                }

                if (syncBackoffResumeTimers.TryGetValue(gateKey, out var existing))
                {
                    existing.Folder = folderSnapshot;
                    AddDeferredSyncBackoffWorkItem(existing, deferredWorkItemSnapshot);
                    // Moving the existing timer's due time postpones resumption to the latest
                    // resume time without losing the items already collected.
                    existing.Timer.Change(delay, Timeout.InfiniteTimeSpan);
                    return;
                }

                var registration = new SyncBackoffResumeRegistration
                {
                    Folder = folderSnapshot,
                    Timer = new Timer(OnSyncBackoffResumeTimer, gateKey, delay, Timeout.InfiniteTimeSpan)
                };
                AddDeferredSyncBackoffWorkItem(registration, deferredWorkItemSnapshot);
                syncBackoffResumeTimers[gateKey] = registration;
            }
        }

        /// <summary>
        /// Timer callback. If the gate still reports a pause with a resume time, it re-arms the
        /// timer and keeps the items. Otherwise it removes the registration and, only when the gate
        /// says to resume, replays the deferred items and then queues a scan of the folder from its
        /// watermarks. Items already queued are filtered out by their deduplication keys.
        /// </summary>
        private void OnSyncBackoffResumeTimer(object state)
        {
            var gateKey = state as string;
            if (string.IsNullOrWhiteSpace(gateKey) || shutdownCancellationSource.IsCancellationRequested)
            {
                return;
            }

            var resume = syncBackoffGate.CheckResume(gateKey, DateTime.UtcNow);
            if (resume.IsPaused && resume.ResumeAfterUtc.HasValue)
            {
                // Returns a clone, or null once Dispose or another resume has removed the
                // registration; in that case nothing is re-armed.
                var folder = GetSyncBackoffResumeFolder(gateKey);
                if (folder != null)
                {
                    ScheduleSyncBackoffResume(gateKey, folder, resume.ResumeAfterUtc.Value);
                }

                return;
            }

            var registration = RemoveSyncBackoffResumeTimer(gateKey);
            // The registration is removed before this test, so when the gate does not call for a
            // resume, its deferred items are discarded.
            if (!resume.ShouldResume || registration?.Folder == null)
            {
                return;
            }

            logger?.Info(
                "Resuming received-message processing after sync backoff. Folder='{0}', Store='{1}', DeferredCount={2}, SnapshotCount={3}.",
                registration.Folder.FolderPath ?? "<unknown>",
                registration.Folder.StoreDisplayName ?? registration.Folder.StoreId ?? "<unknown>",
                resume.DeferredCount,
                registration.DeferredWorkItems.Count);
            DispatchDeferredSyncBackoffItems(registration.DeferredWorkItems);
            QueueMailMemoryCaptureScan(new[] { registration.Folder }, "sync_mode_resume");
        }

        /// <summary>
        /// Replays deferred items through the normal dispatch path with workflows loaded once and
        /// the workflow watermark left to policy. Dispatched, skipped and queue-full outcomes are
        /// counted for one summary log line.
        /// </summary>
        private void DispatchDeferredSyncBackoffItems(IReadOnlyList<ReceivedMessageWorkItem> workItems)
        {
            if (workItems == null || workItems.Count == 0)
            {
                return;
            }

            var workflows = LoadEnabledReceivedWorkflows();
            var dispatched = 0;
            var skipped = 0;
            var queueFull = 0;
            for (var index = 0; index < workItems.Count; index++)
            {
                var workItem = CloneWorkItem(workItems[index]);
                if (workItem == null)
                {
                    skipped++;
                    continue;
                }

                var outcome = TryDispatchDiscoveredItem(
                    workItem,
                    "sync_backoff_deferred",
                    workflows,
                    persistMailMemoryWatermark: true);
                if (outcome == DispatchOutcome.Dispatched)
                {
                    dispatched++;
                }
                else if (outcome == DispatchOutcome.QueueFull)
                {
                    queueFull++;
                }
                else
                {
                    skipped++;
                }
            }

            logger?.Info(
                "Replayed deferred received-message sync-backoff items. SnapshotCount={0}, Dispatched={1}, Skipped={2}, QueueFull={3}.",
                workItems.Count,
                dispatched,
                skipped,
                queueFull);
        }

        /// <summary>
        /// Clones under the lock, so the caller gets a descriptor that later updates to the
        /// registration cannot change.
        /// </summary>
        private ReceivedMessageFolderDescriptor GetSyncBackoffResumeFolder(string gateKey)
        {
            lock (syncBackoffTimersSync)
            {
                return syncBackoffResumeTimers.TryGetValue(gateKey, out var registration)
                    ? CloneFolderDescriptor(registration.Folder)
                    : null;
            }
        }

        /// <summary>
        /// Removes the registration under the lock, copies its folder and items into a detached
        /// batch, and then disposes the timer outside the lock.
        /// </summary>
        private SyncBackoffResumeBatch RemoveSyncBackoffResumeTimer(string gateKey)
        {
            SyncBackoffResumeRegistration removed = null;
            lock (syncBackoffTimersSync)
            {
                if (syncBackoffResumeTimers.TryGetValue(gateKey, out removed))
                {
                    syncBackoffResumeTimers.Remove(gateKey);
                }
            }

            SyncBackoffResumeBatch batch = null;
            if (removed != null)
            {
                batch = new SyncBackoffResumeBatch
                {
                    Folder = CloneFolderDescriptor(removed.Folder),
                    DeferredWorkItems = CloneWorkItems(removed.DeferredWorkItems)
                };
            }

            removed?.Dispose();
            return batch;
        }

        /// <summary>
        /// Copies the registrations under the lock and disposes their timers outside it.
        /// </summary>
        private void DisposeSyncBackoffResumeTimers()
        {
            var registrations = new List<SyncBackoffResumeRegistration>();
            lock (syncBackoffTimersSync)
            {
                foreach (var registration in syncBackoffResumeTimers.Values)
                {
                    registrations.Add(registration);
                }

                syncBackoffResumeTimers.Clear();
            }

            for (var index = 0; index < registrations.Count; index++)
            {
                registrations[index]?.Dispose();
            }
        }

        /// <summary>
        /// Null registrations or items are ignored.
        /// </summary>
        private static void AddDeferredSyncBackoffWorkItem(
            SyncBackoffResumeRegistration registration,
            ReceivedMessageWorkItem workItem)
        {
            if (registration == null || workItem == null)
            {
                return;
            }

            registration.DeferredWorkItems.Add(workItem);
        }

        /// <summary>
        /// Keys the gate and resume timers by store::folder. Example: store S and folder F give
        /// S::F. Null when either id is blank, and the item is then never deferred.
        /// </summary>
        private static string GetSyncBackoffGateKey(ReceivedMessageFolderDescriptor folder)
        {
            if (folder == null
                || string.IsNullOrWhiteSpace(folder.StoreId)
                || string.IsNullOrWhiteSpace(folder.FolderEntryId))
            {
                return null;
            }

            return folder.StoreId + "::" + folder.FolderEntryId;
        }

        /// <summary>
        /// Field-by-field copy of a folder descriptor.
        /// </summary>
        private static ReceivedMessageFolderDescriptor CloneFolderDescriptor(ReceivedMessageFolderDescriptor folder)
        {
            if (folder == null)
            {
                return null;
            }

            return new ReceivedMessageFolderDescriptor
            {
                StoreId = folder.StoreId,
                StoreDisplayName = folder.StoreDisplayName,
                FolderEntryId = folder.FolderEntryId,
                FolderPath = folder.FolderPath,
                DeletedItemsEntryId = folder.DeletedItemsEntryId,
                SourceKind = folder.SourceKind
            };
        }

        /// <summary>
        /// Field-by-field copies of the items; null entries are skipped.
        /// </summary>
        private static List<ReceivedMessageWorkItem> CloneWorkItems(IReadOnlyList<ReceivedMessageWorkItem> workItems)
        {
            var result = new List<ReceivedMessageWorkItem>();
            if (workItems == null)
            {
                return result;
            }

            for (var index = 0; index < workItems.Count; index++)
            {
                var clone = CloneWorkItem(workItems[index]);
                if (clone == null)
                {
                    continue;
                }

                result.Add(clone);
            }

            return result;
        }

        /// <summary>
        /// Field-by-field copy of a work item.
        /// </summary>
        private static ReceivedMessageWorkItem CloneWorkItem(ReceivedMessageWorkItem workItem)
        {
            if (workItem == null)
            {
                return null;
            }

            return new ReceivedMessageWorkItem
            {
                SourceEntryId = workItem.SourceEntryId,
                SourceStoreId = workItem.SourceStoreId,
                SourceFolderId = workItem.SourceFolderId,
                SourceFolderPath = workItem.SourceFolderPath,
                DeletedItemsEntryId = workItem.DeletedItemsEntryId,
                SourceSearchKey = workItem.SourceSearchKey,
                ReceivedTimeUtc = workItem.ReceivedTimeUtc,
                MessageClass = workItem.MessageClass,
                IsUnread = workItem.IsUnread,
                Subject = workItem.Subject,
                StoreDisplayName = workItem.StoreDisplayName
            };
        }

        /// <summary>
        /// Uses the round-trip O format, so logged times keep their full precision and kind.
        /// </summary>
        private static string FormatDateForLog(DateTime? value)
        {
            return value.HasValue
                ? value.Value.ToString("O", CultureInfo.InvariantCulture)
                : "<none>";
        }

        /// <summary>
        /// Swallows ObjectDisposedException, because Dispose disposes the gate after a bounded
        /// drain and a scan may release it later.
        /// </summary>
        private static void TryReleaseSemaphore(SemaphoreSlim semaphore)
        {
            if (semaphore == null)
            {
                return;
            }

            try
            {
                semaphore.Release();
            }
            catch (ObjectDisposedException)
            {
                // Shutdown.
            }
        }

        /// <summary>
        /// The caller must hold backgroundTasksSync. Returns a shared empty array when nothing is
        /// tracked.
        /// </summary>
        private Task[] SnapshotBackgroundTasksUnsafe()
        {
            if (backgroundTasks.Count == 0)
            {
                return Array.Empty<Task>();
            }

            var snapshot = new List<Task>(backgroundTasks.Count);
            foreach (var task in backgroundTasks.Keys)
            {
                if (task != null)
                {
                    snapshot.Add(task);
                }
            }

            return snapshot.ToArray();
        }

        /// <summary>
        /// Logs each workflow's result as success, paused or failure. An empty or missing batch
        /// result gets a single warning.
        /// </summary>
        private void LogExecutionOutcome(ReceivedMessageWorkItem workItem, string discoverySource, WorkflowItemExecutionResult batchResult)
        {
            if (batchResult == null || batchResult.WorkflowResults.Count == 0)
            {
                logger?.Warn(
                    "Received-message workflow execution returned no workflow results. StoreId={0}, EntryId={1}, Source={2}.",
                    workItem?.SourceStoreId ?? "<null>",
                    workItem?.SourceEntryId ?? "<null>",
                    discoverySource ?? "<unknown>");
                return;
            }

            for (var index = 0; index < batchResult.WorkflowResults.Count; index++)
            {
                var workflowResult = batchResult.WorkflowResults[index];
                var execution = workflowResult?.ExecutionResult;
                if (workflowResult == null || execution == null)
                {
                    continue;
                }

                if (execution.Success)
                {
                    logger?.Info(
                        "Received-message workflow executed successfully. Workflow='{0}', Store='{1}', EntryId='{2}', Source='{3}'.",
                        workflowResult.Workflow.DisplayName ?? workflowResult.Workflow.BuiltInDefinitionKey ?? "<unnamed>",
                        workItem?.StoreDisplayName ?? workItem?.SourceStoreId ?? "<unknown>",
                        workItem?.SourceEntryId ?? "<null>",
                        discoverySource ?? "<unknown>");
                    continue;
                }

                if (execution.IsPaused)
                {
                    logger?.Warn(
                        "Received-message workflow paused because approval UI is not available. Workflow='{0}', Store='{1}', EntryId='{2}', Source='{3}'.",
                        workflowResult.Workflow.DisplayName ?? workflowResult.Workflow.BuiltInDefinitionKey ?? "<unnamed>",
                        workItem?.StoreDisplayName ?? workItem?.SourceStoreId ?? "<unknown>",
                        workItem?.SourceEntryId ?? "<null>",
                        discoverySource ?? "<unknown>");
                    continue;
                }

                logger?.Warn(
                    "Received-message workflow failed. Workflow='{0}', Store='{1}', EntryId='{2}', Source='{3}', Error='{4}'.",
                    workflowResult.Workflow.DisplayName ?? workflowResult.Workflow.BuiltInDefinitionKey ?? "<unnamed>",
                    workItem?.StoreDisplayName ?? workItem?.SourceStoreId ?? "<unknown>",
                    workItem?.SourceEntryId ?? "<null>",
                    discoverySource ?? "<unknown>",
                    execution.ErrorMessage ?? "<unknown>");
            }
        }

        /// <summary>
        /// Builds the query for mail and meeting items, ordered newest first. The lower bound is
        /// converted to local time and formatted to whole seconds with an inclusive comparison.
        /// Items in the same second as the watermark, or slightly earlier within it, come back too,
        /// and CompareWatermark filters them out.
        /// </summary>
        private static string BuildStartupScanSql(DateTime? lowerBoundUtc)
        {
            var builder = new StringBuilder();
            builder.AppendFormat(
                CultureInfo.InvariantCulture,
                "SELECT EntryID, \"{0}\", MessageClass, UnRead, ReceivedTime, Subject FROM Folder WHERE ((MessageClass LIKE 'IPM.Note%') OR (MessageClass LIKE 'IPM.Schedule.Meeting%'))",
                SearchKeyPropertySchemaName);

            if (lowerBoundUtc.HasValue)
            {
                builder.AppendFormat(
                    CultureInfo.InvariantCulture,
                    " AND (ReceivedTime >= '{0}')",
                    lowerBoundUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }

            builder.Append(" ORDER BY ReceivedTime DESC");
            return builder.ToString();
        }

        /// <summary>
        /// Scans from the earlier of the two watermarks so both paths see every item they have not
        /// processed yet. One missing watermark defers to the other, and when both are missing
        /// there is no bound, so the whole folder is read. Example: workflow 10:00, mail memory
        /// 09:00 gives 09:00.
        /// </summary>
        private static DateTime? GetStartupScanLowerBoundUtc(ReceivedMessageWatermark workflowWatermark, ReceivedMessageWatermark mailMemoryWatermark)
        {
            if (workflowWatermark == null)
            {
                return mailMemoryWatermark?.ReceivedTimeUtc;
            }

            if (mailMemoryWatermark == null)
            {
                return workflowWatermark.ReceivedTimeUtc;
            }

            return workflowWatermark.ReceivedTimeUtc <= mailMemoryWatermark.ReceivedTimeUtc
                ? workflowWatermark.ReceivedTimeUtc
                : mailMemoryWatermark.ReceivedTimeUtc;
        }

        /// <summary>
        /// Case-insensitive prefix match that mirrors the LIKE filter in the startup query.
        /// </summary>
        private static bool IsEligibleReceivedMessageClass(string messageClass)
        {
            if (string.IsNullOrWhiteSpace(messageClass))
            {
                return false;
            }

            return messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase)
                   || messageClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keys the message by store, folder and internet message id. The first copy claims the key
        /// and comes back as Claimed. A later copy with the same key is stamped with the duplicate
        /// category, saved, and moved to deleted items, or deleted outright when no such folder
        /// resolves. Messages without an id are never suppressed, and copies in different folders
        /// get different keys.
        /// </summary>
        private DuplicateMessageDisposition TryHandleDuplicateInternetMessage(
            RDOSession session,
            RDOMail item,
            ReceivedMessageWorkItem workItem,
            ComBuilder builder)
        {
            if (session == null || item == null || workItem == null || builder == null)
            {
                return DuplicateMessageDisposition.NotHandled();
            }

            var internetMessageId = NormalizeInternetMessageId(OutlookItemIdentityReader.TryGetInternetMessageId(item));
            if (string.IsNullOrWhiteSpace(internetMessageId))
            {
                return DuplicateMessageDisposition.NotHandled();
            }

            var duplicateSuppressionKey = workItem.GetDuplicateSuppressionKey(internetMessageId);
            if (string.IsNullOrWhiteSpace(duplicateSuppressionKey))
            {
                return DuplicateMessageDisposition.NotHandled();
            }

            if (sessionFolderInternetMessageIds.TryAdd(duplicateSuppressionKey, 0))
            {
                return DuplicateMessageDisposition.Claimed(duplicateSuppressionKey);
            }

            try
            {
                // A failure to create the category is logged, and the category name is still
                // written onto the item.
                EnsureProfileCategoryExists(application, DuplicateCategoryName);
            }
            catch (Exception exception)
            {
                logger?.Warn(exception, "Failed to ensure the duplicate category exists before suppressing a duplicate received message.");
            }

            StampCategory(item, DuplicateCategoryName);
            item.Save();

            var deletedItemsFolder = ResolveDeletedItemsFolder(session, workItem).WithComCleanup(builder);
            if (deletedItemsFolder != null)
            {
                // Move returns the moved item, which is added to the builder so it is released
                // too.
                builder.Add(item.Move(deletedItemsFolder));
            }
            else
            {
                item.Delete();
            }

            return DuplicateMessageDisposition.Handled(internetMessageId);
        }

        /// <summary>
        /// Tries the descriptor's deleted-items folder in the source store first. Any failure falls
        /// back to the session's default Deleted Items folder, and null is returned only when both
        /// fail.
        /// </summary>
        private static RDOFolder ResolveDeletedItemsFolder(RDOSession session, ReceivedMessageWorkItem workItem)
        {
            if (session == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(workItem?.DeletedItemsEntryId))
            {
                try
                {
                    return session.GetFolderFromID(workItem.DeletedItemsEntryId, workItem.SourceStoreId);
                }
                catch
                {
                    // Fall back to the session default below.
                }
            }

            try
            {
                return session.GetDefaultFolder(rdoDefaultFolders.olFolderDeletedItems);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// On the UI thread and under the profile mutation lock, adds a red category with the given
        /// name when no case-insensitive match exists. Every COM object it obtains is released.
        /// </summary>
        private static void EnsureProfileCategoryExists(Application application, string categoryName)
        {
            if (application == null || string.IsNullOrWhiteSpace(categoryName))
            {
                return;
            }

            API.PostToUiThread(
                () =>
                {
                    _ = OutlookProfileMutationLock.ExecuteForCurrentProfile<object>(application, () =>
                    {
                        var nameSpace = application.Session as NameSpace;
                        Categories categories = null;
                        Category existing = null;
                        try
                        {
                            categories = nameSpace?.Categories;
                            if (categories == null)
                            {
                                return null;
                            }

                            existing = TryFindCategory(categories, categoryName);
                            if (existing != null)
                            {
                                return null;
                            }

                            Category created = null;
                            try
                            {
                                created = categories.Add(
                                    categoryName,
                                    OlCategoryColor.olCategoryColorRed,
                                    OlCategoryShortcutKey.olCategoryShortcutKeyNone);
                            }
                            finally
                            {
                                SafeReleaseComObject(created);
                            }

                            return null;
                        }
                        finally
                        {
                            SafeReleaseComObject(existing);
                            SafeReleaseComObject(categories);
                        }
                    });
                },
                "ReceivedMessageWorkflowCoordinator.EnsureDuplicateCategory");
        }

        /// <summary>
        /// Walks the 1-based COM collection. A match is handed to the caller by nulling the local
        /// first, so the finally block does not release the object being returned.
        /// </summary>
        private static Category TryFindCategory(Categories categories, string requestedName)
        {
            var count = categories?.Count ?? 0;
            for (var index = 1; index <= count; index++)
            {
                Category category = null;
                try
                {
                    category = categories[index];
                    if (string.Equals(NormalizeText(category?.Name), requestedName, StringComparison.OrdinalIgnoreCase))
                    {
                        var matchedCategory = category;
                        category = null;
                        return matchedCategory;
                    }
                }
                finally
                {
                    SafeReleaseComObject(category);
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the category to the item's comma-separated list through a case-insensitive set, so
        /// stamping twice adds no second entry. Example: Red, duplicate plus Duplicate still holds
        /// two entries.
        /// </summary>
        private static void StampCategory(RDOMail item, string categoryName)
        {
            if (item == null || string.IsNullOrWhiteSpace(categoryName))
            {
                return;
            }

            var categories = ParseCategories(NormalizeText(item.Categories));
            categories.Add(categoryName.Trim());
            item.Categories = categories.Count == 0 ? string.Empty : string.Join(", ", categories);
        }

        /// <summary>
        /// Splits on commas, trims each part and drops blanks into a set that ignores case.
        /// </summary>
        private static HashSet<string> ParseCategories(string categories)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(categories))
            {
                return result;
            }

            foreach (var value in categories.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                var normalized = NormalizeText(value);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    result.Add(normalized);
                }
            }

            return result;
        }

        private static string NormalizeInternetMessageId(string value)
        {
            return NormalizeText(value);
        }

        /// <summary>
        /// Null, DBNull and blank values become null; anything else is converted with the invariant
        /// culture and trimmed.
        /// </summary>
        private static string NormalizeText(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Positive means the candidate is newer than the watermark. A null candidate is older and
        /// a null watermark is older than anything. A missing received time counts as the minimum
        /// value. Equal times fall back to an ordinal, case-insensitive comparison of identity
        /// keys: at the same time, key AB against stored AC is not newer.
        /// </summary>
        private static int CompareWatermark(ReceivedMessageWorkItem candidate, ReceivedMessageWatermark watermark)
        {
            if (candidate == null)
            {
                return -1;
            }

            if (watermark == null)
            {
                return 1;
            }

            var receivedComparison = (candidate.ReceivedTimeUtc ?? DateTime.MinValue).CompareTo(watermark.ReceivedTimeUtc);
            if (receivedComparison != 0)
            {
                return receivedComparison;
            }

            return StringComparer.OrdinalIgnoreCase.Compare(candidate.GetWatermarkIdentityKey(), watermark.SearchKey);
        }

        /// <summary>
        /// Same rules as NormalizeText, applied to recordset field values.
        /// </summary>
        private static string ConvertToString(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Uppercase hex without separators: bytes 0x0A, 0xFF give 0AFF. An empty or non-byte value
        /// becomes null.
        /// </summary>
        private static string ConvertToHex(object value)
        {
            return value is byte[] bytes && bytes.Length > 0
                ? BitConverter.ToString(bytes).Replace("-", string.Empty)
                : null;
        }

        /// <summary>
        /// Reading the display name can throw, so logging falls back to a placeholder.
        /// </summary>
        private static string SafeGetStoreDisplayName(Store store)
        {
            try
            {
                return string.IsNullOrWhiteSpace(store?.DisplayName) ? "<unknown>" : store.DisplayName;
            }
            catch
            {
                return "<unknown>";
            }
        }

        /// <summary>
        /// Values that the Outlook date check rejects become null. An unspecified kind is read as
        /// local time, matching the local-time bound in BuildStartupScanSql, and then converted to
        /// UTC.
        /// </summary>
        private static DateTime? ConvertToUtcDateTime(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            var dateTime = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (!OutlookDateTimeValue.IsValid(dateTime))
            {
                return null;
            }

            return dateTime.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(dateTime, DateTimeKind.Local).ToUniversalTime()
                : dateTime.ToUniversalTime();
        }

        /// <summary>
        /// Null or unconvertible values become false, which makes the item not workflow-eligible.
        /// </summary>
        private static bool ToBoolean(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            try
            {
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Non-COM objects and null are skipped, and release failures are ignored.
        /// </summary>
        private static void SafeReleaseComObject(object value)
        {
            if (value == null || !Marshal.IsComObject(value))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(value);
            }
            catch
            {
                // Best-effort COM release.
            }
        }

        /// <summary>
        /// Only Start and ResumeMailMemoryCapture call this. The other public and callback paths
        /// check shutdown or disposal on their own.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ReceivedMessageWorkflowCoordinator));
            }
        }

        /// <summary>
        /// Mutable snapshot of one message's identity and metadata. The worker fills in Subject and
        /// SourceSearchKey when discovery left them blank.
        /// </summary>
        internal sealed class ReceivedMessageWorkItem
        {
            public string SourceEntryId { get; set; }
            public string SourceStoreId { get; set; }
            public string SourceFolderId { get; set; }
            public string SourceFolderPath { get; set; }
            public string DeletedItemsEntryId { get; set; }
            public string SourceSearchKey { get; set; }
            public DateTime? ReceivedTimeUtc { get; set; }
            public string MessageClass { get; set; }
            public bool? IsUnread { get; set; }
            public string Subject { get; set; }
            public string StoreDisplayName { get; set; }

            /// <summary>
            /// The search key when present, otherwise the entry id. This value is stored as the
            /// watermark identity and compared on equal received times.
            /// </summary>
            public string GetWatermarkIdentityKey()
            {
                return string.IsNullOrWhiteSpace(SourceSearchKey)
                    ? SourceEntryId
                    : SourceSearchKey;
            }

            /// <summary>
            /// The search key on its own, so the same search key gives the same key in any store.
            /// Otherwise it is store::entry. Null when neither can be formed, and the item is then
            /// not dispatched.
            /// </summary>
            public string GetDeduplicationKey()
            {
                if (!string.IsNullOrWhiteSpace(SourceSearchKey))
                {
                    return SourceSearchKey;
                }

                return string.IsNullOrWhiteSpace(SourceStoreId) || string.IsNullOrWhiteSpace(SourceEntryId)
                    ? null
                    : SourceStoreId + "::" + SourceEntryId;
            }

            /// <summary>
            /// store::folder::message-id, so duplicates are only detected within the same folder.
            /// Null when any part is blank.
            /// </summary>
            public string GetDuplicateSuppressionKey(string internetMessageId)
            {
                if (string.IsNullOrWhiteSpace(internetMessageId)
                    || string.IsNullOrWhiteSpace(SourceStoreId)
                    || string.IsNullOrWhiteSpace(SourceFolderId))
                {
                    return null;
                }

                return SourceStoreId + "::" + SourceFolderId + "::" + internetMessageId;
            }
        }

        /// <summary>
        /// Persisted position within a folder: a received time plus an identity key used to order
        /// items that share that time.
        /// </summary>
        internal sealed class ReceivedMessageWatermark
        {
            public DateTime ReceivedTimeUtc { get; set; }
            public string SearchKey { get; set; }

            /// <summary>
            /// Null for items without a received time; the stores then skip the save.
            /// </summary>
            public static ReceivedMessageWatermark From(ReceivedMessageWorkItem item)
            {
                if (item?.ReceivedTimeUtc == null)
                {
                    return null;
                }

                return new ReceivedMessageWatermark
                {
                    ReceivedTimeUtc = item.ReceivedTimeUtc.Value,
                    SearchKey = item.GetWatermarkIdentityKey()
                };
            }
        }

        /// <summary>
        /// Keeps the workflow watermark as two string properties per folder, keyed by hashes of the
        /// store and folder ids. Load returns null when the time property is missing or blank, and
        /// a value that does not parse throws.
        /// </summary>
        internal sealed class ReceivedMessageWatermarkStore
        {
            public ReceivedMessageWatermark Load(string databasePath, string storeId, string folderId)
            {
                if (string.IsNullOrWhiteSpace(databasePath)
                    || string.IsNullOrWhiteSpace(storeId)
                    || string.IsNullOrWhiteSpace(folderId))
                {
                    return null;
                }

                var receivedValue = PropertyStore.GetString(databasePath, BuildPropertyName(storeId, folderId, "received_utc"));
                if (string.IsNullOrWhiteSpace(receivedValue))
                {
                    return null;
                }

                return new ReceivedMessageWatermark
                {
                    ReceivedTimeUtc = DateTime.Parse(receivedValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                    SearchKey = PropertyStore.GetString(databasePath, BuildPropertyName(storeId, folderId, "search_key"))
                };
            }

            public void Save(string databasePath, string storeId, string folderId, ReceivedMessageWatermark watermark)
            {
                if (string.IsNullOrWhiteSpace(databasePath)
                    || string.IsNullOrWhiteSpace(storeId)
                    || string.IsNullOrWhiteSpace(folderId)
                    || watermark == null)
                {
                    return;
                }

                PropertyStore.SetString(
                    databasePath,
                    BuildPropertyName(storeId, folderId, "received_utc"),
                    watermark.ReceivedTimeUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                PropertyStore.SetString(
                    databasePath,
                    BuildPropertyName(storeId, folderId, "search_key"),
                    watermark.SearchKey);
            }

            private static string BuildPropertyName(string storeId, string folderId, string suffix)
            {
                return "workflow.received.watermark." + HashId(storeId) + "." + HashId(folderId) + "." + suffix;
            }

            /// <summary>
            /// Trims, encodes as UTF-8 and hashes with SHA-256, giving 64 uppercase hex characters.
            /// Long binary ids thus become fixed-length key parts.
            /// </summary>
            private static string HashId(string value)
            {
                using var sha256 = SHA256.Create();
                var bytes = Encoding.UTF8.GetBytes(value.Trim());
                return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Same layout as the workflow store but with its own prefix and suffixes, so the two
        /// watermarks advance independently.
        /// </summary>
        internal sealed class MailMemoryWatermarkStore
        {
            public ReceivedMessageWatermark Load(string databasePath, string storeId, string folderId)
            {
                if (string.IsNullOrWhiteSpace(databasePath)
                    || string.IsNullOrWhiteSpace(storeId)
                    || string.IsNullOrWhiteSpace(folderId))
                {
                    return null;
                }

                var receivedValue = PropertyStore.GetString(databasePath, BuildPropertyName(storeId, folderId, "watermark_utc"));
                if (string.IsNullOrWhiteSpace(receivedValue))
                {
                    return null;
                }

                return new ReceivedMessageWatermark
                {
                    ReceivedTimeUtc = DateTime.Parse(receivedValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                    SearchKey = PropertyStore.GetString(databasePath, BuildPropertyName(storeId, folderId, "watermark_search_key"))
                };
            }

            public void Save(string databasePath, string storeId, string folderId, ReceivedMessageWatermark watermark)
            {
                if (string.IsNullOrWhiteSpace(databasePath)
                    || string.IsNullOrWhiteSpace(storeId)
                    || string.IsNullOrWhiteSpace(folderId)
                    || watermark == null)
                {
                    return;
                }

                PropertyStore.SetString(
                    databasePath,
                    BuildPropertyName(storeId, folderId, "watermark_utc"),
                    watermark.ReceivedTimeUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                PropertyStore.SetString(
                    databasePath,
                    BuildPropertyName(storeId, folderId, "watermark_search_key"),
                    watermark.SearchKey);
            }

            private static string BuildPropertyName(string storeId, string folderId, string suffix)
            {
                return "mail_memory.received." + HashId(storeId) + "." + HashId(folderId) + "." + suffix;
            }

            /// <summary>
            /// Same hashing as the workflow store, so a given id maps to the same key part in both.
            /// </summary>
            private static string HashId(string value)
            {
                using var sha256 = SHA256.Create();
                var bytes = Encoding.UTF8.GetBytes(value.Trim());
                return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }

        private sealed partial class InboxSubscription : IDisposable
        {
            private readonly Logger logger;
            /// <summary>
            /// Callback that receives this subscription's descriptor with each added item.
            /// </summary>
            private readonly Action<ReceivedMessageFolderDescriptor, object> itemAdded;
            private readonly MAPIFolder watchedFolder;
            /// <summary>
            /// The folder and its Items collection stay referenced for the life of the
            /// subscription. TryCreate releases both on each failure path.
            /// </summary>
            private readonly Items items;
            private bool disposed;

            public ReceivedMessageFolderDescriptor Descriptor { get; }

            /// <summary>
            /// Returns null for missing inputs, a folder or Items that cannot be obtained, or an
            /// exception the policy classes as a missing default folder. Any other exception is
            /// rethrown after both COM objects are released.
            /// </summary>
            public static InboxSubscription TryCreate(
                NameSpace outlookSession,
                ReceivedMessageFolderDescriptor descriptor,
                Logger logger,
                Action<ReceivedMessageFolderDescriptor, object> itemAdded)
            {
                if (outlookSession == null || descriptor == null || itemAdded == null)
                {
                    return null;
                }

                MAPIFolder watchedFolder = null;
                Items items = null;

                try
                {
                    watchedFolder = outlookSession.GetFolderFromID(descriptor.FolderEntryId, descriptor.StoreId);
                    if (watchedFolder == null)
                    {
                        SafeReleaseComObject(watchedFolder);
                        return null;
                    }

                    items = watchedFolder.Items;
                    if (items == null)
                    {
                        SafeReleaseComObject(watchedFolder);
                        return null;
                    }

                    return new InboxSubscription(descriptor, logger, watchedFolder, items, itemAdded);
                }
                catch (Exception exception) when (OutlookStoreSubscriptionPolicy.IsMissingDefaultFolder(exception))
                {
                    SafeReleaseComObject(items);
                    SafeReleaseComObject(watchedFolder);
                    return null;
                }
                catch
                {
                    SafeReleaseComObject(items);
                    SafeReleaseComObject(watchedFolder);
                    throw;
                }
            }

            /// <summary>
            /// Forwards the added item together with this subscription's descriptor.
            /// </summary>
            private void OnItemAdd(object item)
            {
                itemAdded?.Invoke(Descriptor, item);
            }
        }

        /// <summary>
        /// Result of a duplicate check. NotHandled has nothing claimed; Claimed carries the key of
        /// a first copy so it can be released later; Handled means the copy was removed and
        /// processing must stop.
        /// </summary>
        private sealed class DuplicateMessageDisposition
        {
            public bool WasHandled { get; private set; }

            public string InternetMessageId { get; private set; }

            public string ClaimedSuppressionKey { get; private set; }

            public static DuplicateMessageDisposition NotHandled()
            {
                return new DuplicateMessageDisposition();
            }

            public static DuplicateMessageDisposition Claimed(string suppressionKey)
            {
                return new DuplicateMessageDisposition
                {
                    ClaimedSuppressionKey = suppressionKey
                };
            }

            public static DuplicateMessageDisposition Handled(string internetMessageId)
            {
                return new DuplicateMessageDisposition
                {
                    WasHandled = true,
                    InternetMessageId = internetMessageId
                };
            }
        }

        /// <summary>
        /// Detached copy of a registration taken when it is removed, so the replay does not depend
        /// on the disposed timer or the shared list.
        /// </summary>
        private sealed class SyncBackoffResumeBatch
        {
            public ReceivedMessageFolderDescriptor Folder { get; set; }

            public IReadOnlyList<ReceivedMessageWorkItem> DeferredWorkItems { get; set; } = Array.Empty<ReceivedMessageWorkItem>();
        }

        /// <summary>
        /// Per-folder resume state. Folder is replaced on each deferral, items accumulate until the
        /// resume, and Dispose only stops the timer.
        /// </summary>
        private sealed class SyncBackoffResumeRegistration : IDisposable
        {
            public ReceivedMessageFolderDescriptor Folder { get; set; }

            public Timer Timer { get; set; }

            public List<ReceivedMessageWorkItem> DeferredWorkItems { get; } = new List<ReceivedMessageWorkItem>();

            public void Dispose()
            {
                Timer?.Dispose();
                Timer = null;
            }
        }

        /// <summary>
        /// One queued unit of work. CancellationToken is the capture run's token for startup items
        /// and the default for the other sources.
        /// </summary>
        private sealed class ReceivedMessageExecutionRequest
        {
            public IReadOnlyList<WorkflowDefinition> Workflows { get; set; }
            public ReceivedMessageWorkItem WorkItem { get; set; }
            public string DiscoverySource { get; set; }
            public CancellationToken CancellationToken { get; set; }
            public string DeduplicationKey { get; set; }
            public bool PersistMailMemoryWatermark { get; set; }
        }

        /// <summary>
        /// QueueFull is kept apart from NotDispatched so that a startup scan stops at a full queue
        /// but continues past already-claimed items.
        /// </summary>
        private enum DispatchOutcome
        {
            NotDispatched,
            Dispatched,
            QueueFull
        }

        private enum PendingItemEnqueueResult
        {
            Invalid,
            Enqueued,
            QueueFull
        }
    }
}
