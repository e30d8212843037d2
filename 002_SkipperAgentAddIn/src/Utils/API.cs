/*
 * Holds the add-in's shared runtime state behind one static facade: connection, permission mode,
 * reasoning profile, dictation, sent-items learning import, mail memory capture and the last
 * prompt texts, each group under its own lock. Refresh methods load persisted settings from the
 * database at DatabasePath and hand them to the matching Set method. Set methods compare with the
 * stored value, store it, copy the event delegate while holding the lock, and raise the event
 * after the lock is released. Dictation, import, capture and suggested-action events go through
 * RaiseUiEvent, which posts to the context registered by SetUiSynchronizationContext. Clear
 * methods reset a value without raising anything.
 */
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using NLog;
using Redemption;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Skipper.Agent.AddIn.Utils
{
    /// <summary>
    /// Single exit point für Zugriffe auf die Frameworks.
    /// </summary>
    internal static class API
    {
        /// <summary>
        /// Each state group has its own lock, so a reader of one group never waits on a writer of
        /// another; LastPromptSnapshotLock guards all three prompt strings together so they are
        /// updated as one unit.
        /// </summary>
        private static readonly object ConnectionStateLock = new object();
        private static readonly object PermissionModeLock = new object();
        private static readonly object ReasoningProfileLock = new object();
        private static readonly object DictationStateLock = new object();
        private static readonly object SentItemsLearningImportStateLock = new object();
        private static readonly object MailMemoryCaptureStateLock = new object();
        private static readonly object UiSynchronizationContextLock = new object();
        private static readonly object LastPromptSnapshotLock = new object();
        /// <summary>
        /// A null value, or a nullable value with no value set, means "not set yet". The public
        /// getters substitute a default in that case instead of returning null.
        /// </summary>
        private static ConnectionStateSnapshot currentConnectionState;
        private static PermissionMode? currentPermissionMode;
        private static ReasoningProfile? currentReasoningProfile;
        private static DictationStateKind? currentDictationState;
        /// <summary>
        /// Holds the window that dictation is bound to. SetDictationState forces this to
        /// IntPtr.Zero whenever the state is Idle.
        /// </summary>
        private static IntPtr currentDictationTargetWindowHandle;
        private static SentItemsLearningImportStateSnapshot currentSentItemsLearningImportState;
        /// <summary>
        /// Received-mail and sent-mail capture progress are stored separately. Only their merge,
        /// kept in currentMailMemoryCaptureState, is exposed and compared for change events.
        /// </summary>
        private static MailMemoryCaptureStateSnapshot currentReceivedMailMemoryCaptureState;
        private static MailMemoryCaptureStateSnapshot currentSentMailMemoryCaptureState;
        private static MailMemoryCaptureStateSnapshot currentMailMemoryCaptureState;
        /// <summary>
        /// Set together by SetUiSynchronizationContext. A thread id of 0 means no UI context is
        /// registered.
        /// </summary>
        private static SynchronizationContext uiSynchronizationContext;
        private static int _uiThreadManagedThreadId;
        /// <summary>
        /// The general snapshot holds whichever prompt text was written last. The pane-chat and
        /// workflow snapshots hold only their own kind.
        /// </summary>
        private static string currentLastPromptSnapshot;
        private static string currentLastPaneChatPromptSnapshot;
        private static string currentLastWorkflowPromptSnapshot;

        /// <summary>
        /// These handles come from Globals.ThisAddIn through null-conditional access, so each one
        /// is null while the add-in instance is not available.
        /// </summary>
        public static Microsoft.Office.Interop.Outlook.Application Application => Globals.ThisAddIn?.Application;
        public static object MAPISession => Globals.ThisAddIn?.MAPISession;
        public static RDOSession MainThreadRDOSession => Globals.ThisAddIn?.RDOSession;
        public static Logger Logger => Globals.ThisAddIn?.Logger;
        /// <summary>
        /// Path values are read through to SkipperAgentRuntimePaths on every access and are not
        /// cached here.
        /// </summary>
        public static string CurrentProfileName => SkipperAgentRuntimePaths.ProfileName;
        public static string DatabasePath => SkipperAgentRuntimePaths.DatabasePath;
        public static string LogsDirectoryPath => SkipperAgentRuntimePaths.LogsDirectoryPath;
        public static string LogFilePath => SkipperAgentRuntimePaths.LogFilePath;
        public static string ArchiveLogFilePattern => SkipperAgentRuntimePaths.ArchiveLogFilePattern;
        /// <summary>
        /// Returns the text most recently passed to any of the three SetLast…PromptSnapshot
        /// methods, because each of them writes this field.
        /// </summary>
        public static string CurrentLastPromptSnapshot
        {
            get
            {
                lock (LastPromptSnapshotLock)
                {
                    return currentLastPromptSnapshot;
                }
            }
        }

        /// <summary>
        /// A null or whitespace key returns an empty string. If the add-in is missing or its lookup
        /// returns null, the key itself is returned, so callers always receive a non-null string.
        /// </summary>
        public static string GetLocalizedString(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            return Globals.ThisAddIn?.GetLocalizedString(key) ?? key;
        }

        /// <summary>
        /// string.Format runs only when at least one argument is supplied. A text with literal
        /// braces therefore survives unchanged when args is null or empty:
        /// FormatLocalizedString("k") returns the looked-up value as-is, even if it contains "{0}".
        /// </summary>
        public static string FormatLocalizedString(string key, params object[] args)
        {
            string value = GetLocalizedString(key);
            return args?.Length > 0
                ? string.Format(CultureInfo.CurrentCulture, value, args)
                : value;
        }

        /// <summary>
        /// All events are raised with a null sender because the class is static. Handlers must read
        /// the new value from the event args.
        /// </summary>
        public static event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        public static event EventHandler<PermissionModeChangedEventArgs> PermissionModeChanged;
        public static event EventHandler<ReasoningProfileChangedEventArgs> ReasoningProfileChanged;
        public static event EventHandler<DictationStateChangedEventArgs> DictationStateChanged;
        public static event EventHandler<DictationTextAvailableEventArgs> DictationTextAvailable;
        public static event EventHandler<SentItemsLearningImportStateChangedEventArgs> SentItemsLearningImportStateChanged;
        public static event EventHandler<MailMemoryCaptureStateChangedEventArgs> MailMemoryCaptureStateChanged;
        public static event EventHandler<SuggestedMessageActionsChangedEventArgs> SuggestedMessageActionsChanged;

        /// <summary>
        /// While nothing has been stored, each read builds a fresh default snapshot
        /// (NotConfigured). Otherwise the stored instance itself is returned.
        /// </summary>
        public static ConnectionStateSnapshot CurrentConnectionState
        {
            get
            {
                lock (ConnectionStateLock)
                {
                    return currentConnectionState ?? CreateDefaultConnectionState();
                }
            }
        }

        /// <summary>
        /// Falls back to DefaultPermissions until a mode has been set, and again after
        /// ClearPermissionMode.
        /// </summary>
        public static PermissionMode CurrentPermissionMode
        {
            get
            {
                lock (PermissionModeLock)
                {
                    return currentPermissionMode ?? PermissionMode.DefaultPermissions;
                }
            }
        }

        /// <summary>
        /// Falls back to Idle when no dictation state has been set or after ClearDictationState.
        /// </summary>
        public static DictationStateKind CurrentDictationState
        {
            get
            {
                lock (DictationStateLock)
                {
                    return currentDictationState ?? DictationStateKind.Idle;
                }
            }
        }

        public static IntPtr CurrentDictationTargetWindowHandle
        {
            get
            {
                lock (DictationStateLock)
                {
                    return currentDictationTargetWindowHandle;
                }
            }
        }

        /// <summary>
        /// Returns a clone, so a caller that edits the result cannot change the stored state. With
        /// nothing stored, the result is a new Idle snapshot.
        /// </summary>
        public static SentItemsLearningImportStateSnapshot CurrentSentItemsLearningImportState
        {
            get
            {
                lock (SentItemsLearningImportStateLock)
                {
                    return CloneSentItemsLearningImportState(
                        currentSentItemsLearningImportState ?? new SentItemsLearningImportStateSnapshot
                        {
                            StateKind = SentItemsLearningImportStateKind.Idle
                        });
                }
            }
        }

        public static string CurrentLastPaneChatPromptSnapshot
        {
            get
            {
                lock (LastPromptSnapshotLock)
                {
                    return currentLastPaneChatPromptSnapshot;
                }
            }
        }

        public static string CurrentLastWorkflowPromptSnapshot
        {
            get
            {
                lock (LastPromptSnapshotLock)
                {
                    return currentLastWorkflowPromptSnapshot;
                }
            }
        }

        /// <summary>
        /// Returns a clone of the merged received/sent capture state, or an Idle snapshot if no
        /// capture state has been set yet.
        /// </summary>
        public static MailMemoryCaptureStateSnapshot CurrentMailMemoryCaptureState
        {
            get
            {
                lock (MailMemoryCaptureStateLock)
                {
                    return CloneMailMemoryCaptureState(
                        currentMailMemoryCaptureState ?? new MailMemoryCaptureStateSnapshot
                        {
                            StateKind = MailMemoryCaptureStateKind.Idle
                        });
                }
            }
        }

        /// <summary>
        /// Each of these derived properties takes the connection lock separately. Two consecutive
        /// reads, such as CurrentProvider then CurrentModel, can therefore come from different
        /// snapshots if the state changes in between.
        /// </summary>
        public static ConnectionProvider CurrentProvider => CurrentConnectionState.Provider;

        public static ReasoningProfile CurrentReasoningProfile
        {
            get
            {
                lock (ReasoningProfileLock)
                {
                    return currentReasoningProfile ?? ReasoningProfile.Auto;
                }
            }
        }

        public static string CurrentModel => CurrentConnectionState.Model;

        public static ConnectionStateKind CurrentConnectionStateKind => CurrentConnectionState.StateKind;

        public static bool HasConfiguredApiKey => CurrentConnectionState.HasApiKey;

        public static bool IsConnectionValidated => CurrentConnectionState.IsValidated;

        /// <summary>
        /// True only for the Ready state kind. A validated connection in any other state kind does
        /// not count as ready.
        /// </summary>
        public static bool IsConnectionReady => CurrentConnectionState.StateKind == ConnectionStateKind.Ready;

        public static bool SupportsMicrophone => CurrentConnectionState.SupportsMicrophone;

        public static bool IsDictationRecording => CurrentDictationState == DictationStateKind.Recording;

        /// <summary>
        /// Answers whether dictation is running for some window other than the given one. Idle
        /// dictation, or dictation with no bound window, gives false. A Zero argument with a bound
        /// window gives true. Example: state Recording bound to handle 42 gives true for handle 7
        /// or Zero and false for 42.
        /// </summary>
        public static bool IsDictationActiveElsewhere(IntPtr windowHandle)
        {
            lock (DictationStateLock)
            {
                if ((currentDictationState ?? DictationStateKind.Idle) == DictationStateKind.Idle)
                {
                    return false;
                }

                if (currentDictationTargetWindowHandle == IntPtr.Zero)
                {
                    return false;
                }

                return windowHandle == IntPtr.Zero || windowHandle != currentDictationTargetWindowHandle;
            }
        }

        /// <summary>
        /// Reports the live state only to the window dictation is bound to. All other windows,
        /// including a Zero handle, see Idle. Example: Recording bound to 42 returns Recording for
        /// 42 and Idle for 7.
        /// </summary>
        public static DictationStateKind GetDictationStateForWindow(IntPtr windowHandle)
        {
            lock (DictationStateLock)
            {
                DictationStateKind current = currentDictationState ?? DictationStateKind.Idle;
                if (current == DictationStateKind.Idle)
                {
                    return DictationStateKind.Idle;
                }

                if (windowHandle == IntPtr.Zero || currentDictationTargetWindowHandle == IntPtr.Zero)
                {
                    return DictationStateKind.Idle;
                }

                return windowHandle == currentDictationTargetWindowHandle
                    ? current
                    : DictationStateKind.Idle;
            }
        }

        /// <summary>
        /// Records the calling thread's managed id as the UI thread, so this must be called on the
        /// thread that owns the context. Passing null unregisters the context and resets the id to
        /// 0.
        /// </summary>
        public static void SetUiSynchronizationContext(SynchronizationContext synchronizationContext)
        {
            lock (UiSynchronizationContextLock)
            {
                uiSynchronizationContext = synchronizationContext;
                _uiThreadManagedThreadId = synchronizationContext != null ? Thread.CurrentThread.ManagedThreadId : 0;
            }
        }

        /// <summary>
        /// When a UI thread id is known, the check compares thread ids. Otherwise it falls back to
        /// comparing contexts, and with no context registered every thread counts as the UI thread.
        /// </summary>
        public static bool IsOnUiThread
        {
            get
            {
                lock (UiSynchronizationContextLock)
                {
                    if (_uiThreadManagedThreadId != 0)
                    {
                        return Thread.CurrentThread.ManagedThreadId == _uiThreadManagedThreadId;
                    }

                    return uiSynchronizationContext == null ||
                           ReferenceEquals(SynchronizationContext.Current, uiSynchronizationContext);
                }
            }
        }

        /// <summary>
        /// A null action is ignored. Without a registered context the action runs synchronously on
        /// the caller's thread and its exceptions reach the caller. With a context the action is
        /// queued asynchronously, and any exception it throws is logged and swallowed.
        /// </summary>
        public static void PostToUiThread(Action action, string operationName)
        {
            if (action == null)
            {
                return;
            }

            SynchronizationContext synchronizationContext;
            lock (UiSynchronizationContextLock)
            {
                synchronizationContext = uiSynchronizationContext;
            }

            if (synchronizationContext == null)
            {
                Logger?.Warn("No UI SynchronizationContext is available for operation '{0}'. Executing inline.", operationName);
                action();
                return;
            }

            // Post returns at once, so the caller must not rely on the action having run or on
            // state it changes.
            synchronizationContext.Post(_ =>
            {
                try
                {
                    Logger?.Info("Executing posted UI operation '{0}' on ManagedThreadId={1}.",
                        operationName,
                        Thread.CurrentThread.ManagedThreadId);
                    action();
                }
                catch (Exception ex)
                {
                    Logger?.Error(ex, $"Posted UI operation failed: {operationName}.");
                }
            }, null);
        }

        /// <summary>
        /// Runs the work directly when no context is registered or the caller is already on that
        /// context. Otherwise Send blocks the caller until the UI thread has run the work. A null
        /// work delegate yields default(T).
        /// </summary>
        public static T InvokeOnUiThread<T>(Func<T> work, string operationName)
        {
            if (work == null)
            {
                return default(T);
            }

            SynchronizationContext synchronizationContext;
            lock (UiSynchronizationContextLock)
            {
                synchronizationContext = uiSynchronizationContext;
            }

            if (synchronizationContext == null || ReferenceEquals(SynchronizationContext.Current, synchronizationContext))
            {
                return work();
            }

            T result = default(T);
            Exception capturedException = null;

            synchronizationContext.Send(_ =>
            {
                try
                {
                    Logger?.Info("Executing synchronous UI operation '{0}' on ManagedThreadId={1}.",
                        operationName,
                        Thread.CurrentThread.ManagedThreadId);
                    result = work();
                }
                catch (Exception ex)
                {
                    // The exception is captured inside the Send callback so it is thrown on the
                    // calling thread rather than escaping on the UI thread.
                    capturedException = ex;
                }
            }, null);

            if (capturedException != null)
            {
                throw capturedException;
            }

            return result;
        }

        /// <summary>
        /// With no database path, empty settings and a null validation state are evaluated. Any
        /// load or evaluation failure is logged, and the previously stored state stays in place.
        /// </summary>
        public static void RefreshConnectionState()
        {
            try
            {
                string databasePath = DatabasePath;
                ConnectionSettings connectionSettings = string.IsNullOrWhiteSpace(databasePath)
                    ? new ConnectionSettings()
                    : ConnectionSettingsStore.Load(databasePath);
                ConnectionValidationState validationState = string.IsNullOrWhiteSpace(databasePath)
                    ? null
                    : ConnectionValidationStateStore.Load(databasePath);

                SetConnectionState(ConnectionStateEvaluator.Evaluate(connectionSettings, validationState));
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Failed to refresh persisted connection state.");
            }
        }

        /// <summary>
        /// A null argument is replaced by the default snapshot. When the new state equals the
        /// stored one field by field, nothing is stored and no event fires. The event runs
        /// synchronously on the caller's thread and does not use RaiseUiEvent.
        /// </summary>
        public static void SetConnectionState(ConnectionStateSnapshot connectionState)
        {
            ConnectionStateSnapshot normalizedState = connectionState ?? CreateDefaultConnectionState();

            EventHandler<ConnectionStateChangedEventArgs> handler = null;
            lock (ConnectionStateLock)
            {
                if (AreEqual(currentConnectionState, normalizedState))
                {
                    return;
                }

                currentConnectionState = normalizedState;
                // The delegate is copied under the lock and invoked after the lock is released, so
                // a handler that reads CurrentConnectionState does not deadlock.
                handler = ConnectionStateChanged;
            }

            handler?.Invoke(null, new ConnectionStateChangedEventArgs(normalizedState));
        }

        /// <summary>
        /// Resets without raising ConnectionStateChanged. Because AreEqual(null, x) is false, the
        /// next SetConnectionState always stores its value and fires, even when that value matches
        /// the default.
        /// </summary>
        public static void ClearConnectionState()
        {
            lock (ConnectionStateLock)
            {
                currentConnectionState = null;
            }
        }

        /// <summary>
        /// With no database path, DefaultPermissions is used. Only the stored DefaultMode is read.
        /// Failures are logged and the current mode is kept.
        /// </summary>
        public static void RefreshPermissionMode()
        {
            try
            {
                string databasePath = DatabasePath;
                PermissionMode permissionMode = string.IsNullOrWhiteSpace(databasePath)
                    ? PermissionMode.DefaultPermissions
                    : PermissionSettingsStore.Load(databasePath).DefaultMode;

                SetPermissionMode(permissionMode);
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Failed to refresh persisted permission mode.");
            }
        }

        /// <summary>
        /// While no mode has been set, the first call always stores its value and fires, even for
        /// DefaultPermissions. Later calls fire only on a real change, synchronously on the
        /// caller's thread.
        /// </summary>
        public static void SetPermissionMode(PermissionMode permissionMode)
        {
            EventHandler<PermissionModeChangedEventArgs> handler = null;
            lock (PermissionModeLock)
            {
                if (currentPermissionMode.HasValue && currentPermissionMode.Value == permissionMode)
                {
                    return;
                }

                currentPermissionMode = permissionMode;
                handler = PermissionModeChanged;
            }

            handler?.Invoke(null, new PermissionModeChangedEventArgs(permissionMode));
        }

        /// <summary>
        /// Reads DefaultReasoningProfile from the connection settings store, or uses Auto when
        /// there is no database path. Failures are logged and the current profile is kept.
        /// </summary>
        public static void RefreshReasoningProfile()
        {
            try
            {
                string databasePath = DatabasePath;
                ReasoningProfile reasoningProfile = string.IsNullOrWhiteSpace(databasePath)
                    ? ReasoningProfile.Auto
                    : ConnectionSettingsStore.Load(databasePath).DefaultReasoningProfile;

                SetReasoningProfile(reasoningProfile);
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Failed to refresh persisted reasoning profile.");
            }
        }

        /// <summary>
        /// Follows the same change-only rule as SetPermissionMode: the first set always fires, and
        /// later sets fire only when the profile differs.
        /// </summary>
        public static void SetReasoningProfile(ReasoningProfile reasoningProfile)
        {
            EventHandler<ReasoningProfileChangedEventArgs> handler = null;
            lock (ReasoningProfileLock)
            {
                if (currentReasoningProfile.HasValue && currentReasoningProfile.Value == reasoningProfile)
                {
                    return;
                }

                currentReasoningProfile = reasoningProfile;
                handler = ReasoningProfileChanged;
            }

            handler?.Invoke(null, new ReasoningProfileChangedEventArgs(reasoningProfile));
        }

        /// <summary>
        /// Neither Clear method raises an event. The getters fall back to their defaults until the
        /// next Set call, which then always fires.
        /// </summary>
        public static void ClearPermissionMode()
        {
            lock (PermissionModeLock)
            {
                currentPermissionMode = null;
            }
        }

        public static void ClearReasoningProfile()
        {
            lock (ReasoningProfileLock)
            {
                currentReasoningProfile = null;
            }
        }

        /// <summary>
        /// Uses no target window, which makes dictation unbound. IsDictationActiveElsewhere and
        /// GetDictationStateForWindow then treat it as Idle for every window.
        /// </summary>
        public static void SetDictationState(DictationStateKind dictationState)
        {
            SetDictationState(dictationState, IntPtr.Zero);
        }

        /// <summary>
        /// A repeated call with the same state and the same normalized handle is ignored. Any
        /// change is raised through RaiseUiEvent, so handlers run on the UI context when one is
        /// registered.
        /// </summary>
        public static void SetDictationState(DictationStateKind dictationState, IntPtr targetWindowHandle)
        {
            EventHandler<DictationStateChangedEventArgs> handler = null;
            DictationStateChangedEventArgs eventArgs = null;

            lock (DictationStateLock)
            {
                // For Idle the stored handle is forced to Zero, so a later Idle call with a
                // different handle still compares as unchanged.
                IntPtr normalizedTargetWindowHandle = dictationState == DictationStateKind.Idle
                    ? IntPtr.Zero
                    : targetWindowHandle;
                if (currentDictationState.HasValue &&
                    currentDictationState.Value == dictationState &&
                    currentDictationTargetWindowHandle == normalizedTargetWindowHandle)
                {
                    return;
                }

                currentDictationState = dictationState;
                currentDictationTargetWindowHandle = normalizedTargetWindowHandle;
                handler = DictationStateChanged;
                eventArgs = new DictationStateChangedEventArgs(dictationState, targetWindowHandle);
            }

            RaiseUiEvent(delegate
            {
                handler?.Invoke(null, eventArgs);
            }, "RaiseDictationStateChanged");
        }

        /// <summary>
        /// Resets both the state and the bound window without notifying subscribers.
        /// </summary>
        public static void ClearDictationState()
        {
            lock (DictationStateLock)
            {
                currentDictationState = null;
                currentDictationTargetWindowHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Has no deduplication, so every call raises DictationTextAvailable. The delegate is
        /// copied before the raise may be posted to the UI context.
        /// </summary>
        public static void PublishDictationText(IntPtr targetWindowHandle, string text, bool isError)
        {
            EventHandler<DictationTextAvailableEventArgs> handler = DictationTextAvailable;
            var eventArgs = new DictationTextAvailableEventArgs(targetWindowHandle, text, isError);
            RaiseUiEvent(delegate
            {
                handler?.Invoke(null, eventArgs);
            }, "RaiseDictationTextAvailable");
        }

        /// <summary>
        /// Every call stores its value and raises an event; there is no equality check. The input
        /// is cloned on entry, and subscribers receive a second clone, so neither the caller nor a
        /// handler can modify the stored snapshot.
        /// </summary>
        public static void SetSentItemsLearningImportState(SentItemsLearningImportStateSnapshot state)
        {
            EventHandler<SentItemsLearningImportStateChangedEventArgs> handler;
            SentItemsLearningImportStateChangedEventArgs eventArgs;
            SentItemsLearningImportStateSnapshot normalizedState = CloneSentItemsLearningImportState(
                state ?? new SentItemsLearningImportStateSnapshot
                {
                    StateKind = SentItemsLearningImportStateKind.Idle
                });

            lock (SentItemsLearningImportStateLock)
            {
                currentSentItemsLearningImportState = normalizedState;
                handler = SentItemsLearningImportStateChanged;
                eventArgs = new SentItemsLearningImportStateChangedEventArgs(
                    CloneSentItemsLearningImportState(normalizedState));
            }

            RaiseUiEvent(delegate
            {
                handler?.Invoke(null, eventArgs);
            }, "RaiseSentItemsLearningImportStateChanged");
        }

        public static void SetMailMemoryCaptureState(MailMemoryCaptureStateSnapshot state)
        {
            SetMailMemoryCaptureState(state, sentBackfill: false);
        }

        public static void SetSentMailMemoryCaptureState(MailMemoryCaptureStateSnapshot state)
        {
            SetMailMemoryCaptureState(state, sentBackfill: true);
        }

        /// <summary>
        /// Replaces only the state for the given scope (received or sent) and then re-merges both
        /// scopes. An event is raised only when the merged result differs from the last merged
        /// value, so a change in one scope that does not alter the merge produces no event.
        /// </summary>
        private static void SetMailMemoryCaptureState(MailMemoryCaptureStateSnapshot state, bool sentBackfill)
        {
            EventHandler<MailMemoryCaptureStateChangedEventArgs> handler;
            MailMemoryCaptureStateChangedEventArgs eventArgs;
            MailMemoryCaptureStateSnapshot normalizedScopeState = CloneMailMemoryCaptureState(
                state ?? CreateIdleMailMemoryCaptureState());

            lock (MailMemoryCaptureStateLock)
            {
                if (sentBackfill)
                {
                    currentSentMailMemoryCaptureState = normalizedScopeState;
                }
                else
                {
                    currentReceivedMailMemoryCaptureState = normalizedScopeState;
                }

                MailMemoryCaptureStateSnapshot mergedState = MergeMailMemoryCaptureStates(
                    currentReceivedMailMemoryCaptureState,
                    currentSentMailMemoryCaptureState);
                if (AreEqual(currentMailMemoryCaptureState, mergedState))
                {
                    return;
                }

                currentMailMemoryCaptureState = mergedState;
                handler = MailMemoryCaptureStateChanged;
                eventArgs = new MailMemoryCaptureStateChangedEventArgs(
                    CloneMailMemoryCaptureState(mergedState));
            }

            RaiseUiEvent(delegate
            {
                handler?.Invoke(null, eventArgs);
            }, "RaiseMailMemoryCaptureStateChanged");
        }

        /// <summary>
        /// Returns before building args when nobody is subscribed. Blank ids become null and others
        /// are trimmed. The actions list is passed through as given.
        /// </summary>
        public static void NotifySuggestedMessageActionsChanged(
            string entryId,
            string searchKeyHex,
            IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            EventHandler<SuggestedMessageActionsChangedEventArgs> handler = SuggestedMessageActionsChanged;
            if (handler == null)
            {
                return;
            }

            var eventArgs = new SuggestedMessageActionsChangedEventArgs(
                string.IsNullOrWhiteSpace(entryId) ? null : entryId.Trim(),
                string.IsNullOrWhiteSpace(searchKeyHex) ? null : searchKeyHex.Trim(),
                actions);
            RaiseUiEvent(delegate
            {
                handler?.Invoke(null, eventArgs);
            }, "RaiseSuggestedMessageActionsChanged");
        }

        /// <summary>
        /// Gives true only when the add-in exists and its own cancel call returns true. A missing
        /// add-in gives false.
        /// </summary>
        public static bool CancelSentItemsLearningImport()
        {
            return Globals.ThisAddIn?.CancelSentItemsLearningImport() == true;
        }

        public static bool CancelMailMemoryCapture()
        {
            return Globals.ThisAddIn?.CancelMailMemoryCapture() == true;
        }

        public static bool ResumeMailMemoryCapture()
        {
            return Globals.ThisAddIn?.ResumeMailMemoryCapture() == true;
        }

        public static void SetLastPromptSnapshot(string snapshotText)
        {
            lock (LastPromptSnapshotLock)
            {
                currentLastPromptSnapshot = snapshotText;
            }
        }

        /// <summary>
        /// Also overwrites the general snapshot, so CurrentLastPromptSnapshot always matches
        /// whichever kind was written last.
        /// </summary>
        public static void SetLastPaneChatPromptSnapshot(string snapshotText)
        {
            lock (LastPromptSnapshotLock)
            {
                currentLastPromptSnapshot = snapshotText;
                currentLastPaneChatPromptSnapshot = snapshotText;
            }
        }

        /// <summary>
        /// Same pairing as the pane-chat setter: the workflow and general snapshots receive the
        /// same text under one lock.
        /// </summary>
        public static void SetLastWorkflowPromptSnapshot(string snapshotText)
        {
            lock (LastPromptSnapshotLock)
            {
                currentLastPromptSnapshot = snapshotText;
                currentLastWorkflowPromptSnapshot = snapshotText;
            }
        }

        /// <summary>
        /// Builds a NotConfigured snapshot for the Gemini provider with that provider's default
        /// model. Microphone support is computed from that provider and model rather than fixed.
        /// </summary>
        private static ConnectionStateSnapshot CreateDefaultConnectionState()
        {
            ConnectionProvider provider = ConnectionProvider.Gemini;
            string model = ConnectionProviderMetadataResolver.Resolve(provider).GetDefaultModel();

            return new ConnectionStateSnapshot
            {
                Provider = provider,
                Model = model,
                HasApiKey = false,
                IsValidated = false,
                SupportsMicrophone = ConnectionStateEvaluator.SupportsMicrophone(provider, model),
                StateKind = ConnectionStateKind.NotConfigured
            };
        }

        /// <summary>
        /// Raises inline when no context is registered or the caller is already on it. Otherwise it
        /// posts asynchronously, so a handler may run after later state changes and should read
        /// current values if it needs them.
        /// </summary>
        private static void RaiseUiEvent(Action raiseAction, string operationName)
        {
            if (raiseAction == null)
            {
                return;
            }

            SynchronizationContext synchronizationContext;
            lock (UiSynchronizationContextLock)
            {
                synchronizationContext = uiSynchronizationContext;
            }

            if (synchronizationContext == null ||
                ReferenceEquals(SynchronizationContext.Current, synchronizationContext))
            {
                raiseAction();
                return;
            }

            PostToUiThread(raiseAction, operationName);
        }

        /// <summary>
        /// Compares every field, with Model compared ordinally and so case-sensitively. Two nulls,
        /// or the same instance, count as equal.
        /// </summary>
        private static bool AreEqual(ConnectionStateSnapshot left, ConnectionStateSnapshot right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null)
            {
                return false;
            }

            return left.Provider == right.Provider &&
                   string.Equals(left.Model, right.Model, StringComparison.Ordinal) &&
                   left.HasApiKey == right.HasApiKey &&
                   left.IsValidated == right.IsValidated &&
                   left.SupportsMicrophone == right.SupportsMicrophone &&
                   left.StateKind == right.StateKind;
        }

        /// <summary>
        /// Creates a new snapshot, and the nested Progress and Result objects get their own clones.
        /// A null input returns null.
        /// </summary>
        private static SentItemsLearningImportStateSnapshot CloneSentItemsLearningImportState(SentItemsLearningImportStateSnapshot state)
        {
            if (state == null)
            {
                return null;
            }

            return new SentItemsLearningImportStateSnapshot
            {
                StateKind = state.StateKind,
                Mode = state.Mode,
                Progress = CloneSentItemsLearningImportProgress(state.Progress),
                Result = CloneSentItemsLearningImportResult(state.Result),
                FailureMessage = state.FailureMessage
            };
        }

        /// <summary>
        /// Copies every progress counter and the oldest/newest selected timestamps into a new
        /// object. A null input gives null.
        /// </summary>
        private static SentItemsLearningImportProgress CloneSentItemsLearningImportProgress(SentItemsLearningImportProgress progress)
        {
            if (progress == null)
            {
                return null;
            }

            return new SentItemsLearningImportProgress
            {
                Source = progress.Source,
                CompletedMessageCount = progress.CompletedMessageCount,
                TotalMessageCount = progress.TotalMessageCount,
                CurrentChunkIndex = progress.CurrentChunkIndex,
                TotalChunkCount = progress.TotalChunkCount,
                CurrentChunkStartMessageIndex = progress.CurrentChunkStartMessageIndex,
                CurrentChunkEndMessageIndex = progress.CurrentChunkEndMessageIndex,
                CreatedLearningCount = progress.CreatedLearningCount,
                UpdatedLearningCount = progress.UpdatedLearningCount,
                OldestSelectedMessageUtc = progress.OldestSelectedMessageUtc,
                NewestSelectedMessageUtc = progress.NewestSelectedMessageUtc
            };
        }

        /// <summary>
        /// Copies the result fields and clones the nested mailbox knowledge result through
        /// CloneMailMemoryKnowledgeLearningResult. A null input gives null.
        /// </summary>
        private static SentItemsLearningImportResult CloneSentItemsLearningImportResult(SentItemsLearningImportResult result)
        {
            if (result == null)
            {
                return null;
            }

            return new SentItemsLearningImportResult
            {
                WritingProfile = result.WritingProfile,
                ExpertiseProfile = result.ExpertiseProfile,
                ExpertisePromptContextText = result.ExpertisePromptContextText,
                LastSentItemsAnalysisUtc = result.LastSentItemsAnalysisUtc,
                SentItemsAnalysisProvider = result.SentItemsAnalysisProvider,
                ProcessedMessageCount = result.ProcessedMessageCount,
                WasPersisted = result.WasPersisted,
                WritingProfileChanged = result.WritingProfileChanged,
                ExpertiseProfileChanged = result.ExpertiseProfileChanged,
                ExpertisePromptContextTextChanged = result.ExpertisePromptContextTextChanged,
                MailboxKnowledgeResult = CloneMailMemoryKnowledgeLearningResult(result.MailboxKnowledgeResult)
            };
        }

        /// <summary>
        /// Copies the learning counts, token counts and timestamps into a new object. A null input
        /// gives null.
        /// </summary>
        private static MailMemoryKnowledgeLearningResult CloneMailMemoryKnowledgeLearningResult(MailMemoryKnowledgeLearningResult result)
        {
            if (result == null)
            {
                return null;
            }

            return new MailMemoryKnowledgeLearningResult
            {
                AvailableMessageCount = result.AvailableMessageCount,
                ProcessedMessageCount = result.ProcessedMessageCount,
                ChunkCount = result.ChunkCount,
                CreatedLearningCount = result.CreatedLearningCount,
                UpdatedLearningCount = result.UpdatedLearningCount,
                NoChangeChunkCount = result.NoChangeChunkCount,
                SkippedOldestMessageCount = result.SkippedOldestMessageCount,
                EstimatedRunTokenCount = result.EstimatedRunTokenCount,
                MaxRunTokenBudget = result.MaxRunTokenBudget,
                PromptTokenCount = result.PromptTokenCount,
                CompletionTokenCount = result.CompletionTokenCount,
                TotalTokenCount = result.TotalTokenCount,
                OldestProcessedMessageUtc = result.OldestProcessedMessageUtc,
                NewestProcessedMessageUtc = result.NewestProcessedMessageUtc
            };
        }

        /// <summary>
        /// Copies every field that the capture AreEqual compares, so a clone compares equal to its
        /// source.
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

        private static MailMemoryCaptureStateSnapshot CreateIdleMailMemoryCaptureState()
        {
            return new MailMemoryCaptureStateSnapshot
            {
                StateKind = MailMemoryCaptureStateKind.Idle
            };
        }

        /// <summary>
        /// A running scope wins: the total stored count takes the larger scope value, captured and
        /// pending counts are summed, and negatives are clamped to 0. Example: received Running
        /// {total 100, captured 10, pending 5} and sent Idle {total 40, captured 3, pending 2}
        /// merge to Running {100, 13, 7}.
        /// </summary>
        private static MailMemoryCaptureStateSnapshot MergeMailMemoryCaptureStates(
            MailMemoryCaptureStateSnapshot receivedState,
            MailMemoryCaptureStateSnapshot sentState)
        {
            if (IsRunningMailMemoryCaptureState(receivedState) || IsRunningMailMemoryCaptureState(sentState))
            {
                // When both scopes are running, folder position comes from the sent scope;
                // otherwise it comes from whichever scope is running.
                MailMemoryCaptureStateSnapshot activeState = IsRunningMailMemoryCaptureState(sentState)
                    ? sentState
                    : receivedState;
                return new MailMemoryCaptureStateSnapshot
                {
                    StateKind = MailMemoryCaptureStateKind.Running,
                    TotalStoredMessageCount = Math.Max(
                        Math.Max(0, receivedState?.TotalStoredMessageCount ?? 0),
                        Math.Max(0, sentState?.TotalStoredMessageCount ?? 0)),
                    CapturedMessageCount = Math.Max(0, receivedState?.CapturedMessageCount ?? 0)
                        + Math.Max(0, sentState?.CapturedMessageCount ?? 0),
                    PendingMessageCount = Math.Max(0, receivedState?.PendingMessageCount ?? 0)
                        + Math.Max(0, sentState?.PendingMessageCount ?? 0),
                    ActiveFolderPath = string.IsNullOrWhiteSpace(activeState?.ActiveFolderPath)
                        ? receivedState?.ActiveFolderPath ?? sentState?.ActiveFolderPath
                        : activeState.ActiveFolderPath,
                    ActiveFolderIndex = Math.Max(0, activeState?.ActiveFolderIndex ?? 0),
                    TotalFolderCount = Math.Max(0, activeState?.TotalFolderCount ?? 0),
                    IsCancellationRequested = receivedState?.IsCancellationRequested == true
                        || sentState?.IsCancellationRequested == true
                };
            }

            // Paused applies only when neither scope is running. The merged Paused snapshot keeps
            // no counts or folder data, and any other combination becomes Idle.
            if (receivedState?.StateKind == MailMemoryCaptureStateKind.Paused
                || sentState?.StateKind == MailMemoryCaptureStateKind.Paused)
            {
                return new MailMemoryCaptureStateSnapshot
                {
                    StateKind = MailMemoryCaptureStateKind.Paused
                };
            }

            return CreateIdleMailMemoryCaptureState();
        }

        private static bool IsRunningMailMemoryCaptureState(MailMemoryCaptureStateSnapshot state)
        {
            return state?.StateKind == MailMemoryCaptureStateKind.Running;
        }

        /// <summary>
        /// Compares all eight fields, with the folder path compared ordinally. Only a difference in
        /// at least one field triggers MailMemoryCaptureStateChanged.
        /// </summary>
        private static bool AreEqual(MailMemoryCaptureStateSnapshot left, MailMemoryCaptureStateSnapshot right)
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
                && string.Equals(left.ActiveFolderPath, right.ActiveFolderPath, StringComparison.Ordinal)
                && left.ActiveFolderIndex == right.ActiveFolderIndex
                && left.TotalFolderCount == right.TotalFolderCount
                && left.IsCancellationRequested == right.IsCancellationRequested;
        }
    }

    /// <summary>
    /// SetConnectionState passes the same instance it stores as current, so handlers receive the
    /// live stored snapshot rather than a copy.
    /// </summary>
    internal sealed class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ConnectionStateSnapshot connectionState)
        {
            ConnectionState = connectionState;
        }

        public ConnectionStateSnapshot ConnectionState { get; }
    }

    /// <summary>
    /// Carries the new permission mode. It is raised only when the mode actually changes, or on the
    /// first set after startup or after ClearPermissionMode.
    /// </summary>
    internal sealed class PermissionModeChangedEventArgs : EventArgs
    {
        public PermissionModeChangedEventArgs(PermissionMode permissionMode)
        {
            PermissionMode = permissionMode;
        }

        public PermissionMode PermissionMode { get; }
    }
}
