/*
 * Hosts one browser-based task pane per Outlook explorer or inspector window, keyed by the
 * window's native handle, and routes commands from those panes to the add-in and the chat service.
 * A wrapper is built only when a pane is first shown. Its close callback removes it and the
 * matching compose-inspector state, and Dispose tears down whatever remains. Commands reach
 * OnCommandRequested from each control and are matched by verb. Chat turns and suggested actions
 * run through RunExclusivePaneOperationAsync and read and append the per-wrapper conversation
 * history. Pending script approvals are stored per wrapper by approval ID and resolved by approve
 * and cancel action IDs, while suggested-action changes raised by the API are cached and pushed to
 * matching visible panes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Skipper.Agent.AddIn.Forms;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;
using Microsoft.Office.Interop.Outlook;
using OutlookApp = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;

namespace Skipper.Agent.AddIn.TaskPane;

internal sealed partial class WindowTaskPaneManager : IDisposable
{
    /// <summary>
    /// Property names under which UI state is stored. Explorer and inspector pane visibility have
    /// separate keys, so the two kinds of window are remembered independently.
    /// </summary>
    private const string ExplorerVisibilityProperty = "Ui.ExplorerPaneVisible";
    private const string InspectorVisibilityProperty = "Ui.InspectorPaneVisible";
    private const string ComposerHeightProperty = "Ui.ComposerHeight";
    private const string TaskPaneWidthProperty = "Ui.TaskPaneWidth";
    /// <summary>
    /// Bounds for the composer height. The default, 68, equals the minimum, so a composer with no
    /// stored height starts at its smallest size.
    /// </summary>
    private const int MinComposerHeight = 68;
    private const int MaxComposerHeight = 320;
    private const int DefaultComposerHeight = 68;
    /// <summary>
    /// Bounds for the task pane width. The default of 340 lies inside the 280 to 720 range.
    /// </summary>
    private const int MinTaskPaneWidth = 280;
    private const int MaxTaskPaneWidth = 720;
    private const int DefaultTaskPaneWidth = 340;
    private const int ExplorerTranscriptReplayLimit = 100;
    /// <summary>
    /// Resolution states for a pending approval. HandleApprovePendingScriptAsync passes the
    /// approved value to MarkPendingApprovalConversationResolvedAsync.
    /// </summary>
    private const string ApprovalStateApproved = "approved";
    private const string ApprovalStateCancelled = "cancelled";
    private const string ApprovalStateExpired = "expired";
    private readonly ThisAddIn addin;
    private readonly LocalizationCatalog localizationCatalog;
    private readonly MainPaneHtmlProvider htmlProvider;
    private readonly TaskPaneChatService chatService;
    private readonly SimpleOutlookActionToolExecutor simpleOutlookActionToolExecutor;
    private readonly VoiceMessageAttachmentService voiceMessageAttachmentService;
    private readonly TranscriptEventRepository transcriptEventRepository;
    private readonly AgentTurnResponseParser agentTurnResponseParser;
    /// <summary>
    /// One wrapper per native window handle. An entry is added only after a wrapper has been built
    /// successfully, and it is removed by the wrapper's close callback or by Dispose.
    /// </summary>
    private readonly Dictionary<nint, WindowTaskPaneWrapper> wrappers;
    /// <summary>
    /// Compose-inspector state keyed by the same window handle as wrappers. The close callback and
    /// Dispose clear both maps together so they stay in step.
    /// </summary>
    private readonly Dictionary<nint, ComposeInspectorSessionState> composeInspectorSessions;
    /// <summary>
    /// Holds the latest suggested actions from the API event, including those for windows whose
    /// pane is hidden. IsActionAllowed consults it when a suggested action is clicked.
    /// </summary>
    private readonly SuggestedMessageActionStateCache suggestedMessageActionStateCache;

    /// <summary>
    /// Each manager creates its own chat service, executor, repository and parser and shares them
    /// across all the windows it hosts. The subscription to the static API event must be matched by
    /// the unsubscribe in Dispose. Without it, the event keeps this manager reachable and keeps
    /// calling it.
    /// </summary>
    public WindowTaskPaneManager(
        ThisAddIn addin,
        LocalizationCatalog localizationCatalog,
        MainPaneHtmlProvider htmlProvider)
    {
        // Null dependencies fail at construction rather than on first use.
        this.addin = addin ?? throw new ArgumentNullException(nameof(addin));
        this.localizationCatalog = localizationCatalog ?? throw new ArgumentNullException(nameof(localizationCatalog));
        this.htmlProvider = htmlProvider ?? throw new ArgumentNullException(nameof(htmlProvider));
        chatService = new TaskPaneChatService();
        simpleOutlookActionToolExecutor = new SimpleOutlookActionToolExecutor();
        voiceMessageAttachmentService = new VoiceMessageAttachmentService();
        transcriptEventRepository = new TranscriptEventRepository();
        agentTurnResponseParser = new AgentTurnResponseParser();
        wrappers = new Dictionary<nint, WindowTaskPaneWrapper>();
        composeInspectorSessions = new Dictionary<nint, ComposeInspectorSessionState>();
        suggestedMessageActionStateCache = new SuggestedMessageActionStateCache();
        API.SuggestedMessageActionsChanged += OnSuggestedMessageActionsChanged;
    }

    /// <summary>
    /// Only ever shows a pane and never hides one. An inspector with compose history always gets
    /// its pane back, while every other window follows its stored visibility flag.
    /// </summary>
    public void RestorePaneVisibility(object? context)
    {
        var window = ResolveWindow(context);
        if (window is null)
        {
            return;
        }

        if (window is Inspector inspector && HasInspectorComposeHistory(inspector))
        {
            SetVisibleForContext(window, true);
            return;
        }

        if (!ReadPaneVisibility(window))
        {
            return;
        }

        SetVisibleForContext(window, true);
    }

    /// <summary>
    /// Hiding a window that has no wrapper is a no-op and creates nothing, while showing one builds
    /// the wrapper first. Each show repeats the same steps, even for a pane that is already
    /// visible: it loads content if needed, warms the prompt context, loads history and starts a
    /// suggested-action refresh.
    /// </summary>
    public void SetVisibleForContext(object? context, bool visible)
    {
        var window = ResolveWindow(context);
        if (window is null)
        {
            return;
        }

        // A zero handle cannot key the wrapper map, so a window without a native handle gets no
        // pane.
        var windowHandle = GetWindowHandle(window);
        if (windowHandle == IntPtr.Zero)
        {
            return;
        }

        if (!wrappers.TryGetValue(windowHandle, out var wrapper))
        {
            if (!visible)
            {
                return;
            }

            // CreateWrapper returns null when Outlook refuses the host window, and the request
            // then ends quietly.
            wrapper = CreateWrapper(window, windowHandle);
            if (wrapper is null)
            {
                return;
            }
        }

        // Visibility is set before any loading starts. A request to hide an existing wrapper stops
        // here.
        wrapper.CustomTaskPane.Visible = visible;

        if (visible)
        {
            wrapper.TaskPaneControl.EnsureContentLoaded();
            chatService.WarmPromptContext();
            EnsureConversationHistoryLoadedAsync(wrapper);
            // The refresh task is handed to ObserveBackgroundTask, so this method does not wait
            // for it.
            ObserveBackgroundTask(
                RefreshSuggestedMessageActionsAsync(wrapper),
                nameof(RefreshSuggestedMessageActions));
        }
    }

    /// <summary>
    /// Returns false for an unresolved window, a zero handle, or a window whose pane was never
    /// created or has been closed.
    /// </summary>
    public bool IsPaneVisible(object? context)
    {
        var window = ResolveWindow(context);
        if (window is null)
        {
            return false;
        }

        var windowHandle = GetWindowHandle(window);
        return windowHandle != IntPtr.Zero &&
               wrappers.TryGetValue(windowHandle, out var wrapper) &&
               wrapper.CustomTaskPane.Visible;
    }

    /// <summary>
    /// Handle-scoped update called from elsewhere in the add-in. A zero handle is ignored silently.
    /// A handle with no wrapper (pane never shown or already closed) logs a warning instead. Both
    /// cases return a completed task.
    /// </summary>
    public Task SetComposerTextAsync(nint windowHandle, string composerText)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return Task.CompletedTask;
        }

        if (!wrappers.TryGetValue(windowHandle, out var wrapper))
        {
            API.Logger?.Warn(
                "Skipping scoped composer-text update because no task pane wrapper exists for window handle {0}.",
                windowHandle);
            return Task.CompletedTask;
        }

        return wrapper.TaskPaneControl.SetComposerTextAsync(composerText);
    }

    /// <summary>
    /// Follows the same handle rules as SetComposerTextAsync. The markdown reaches the pane through
    /// SetAssistantMarkdownAsync.
    /// </summary>
    public Task AppendAssistantMarkdownAsync(nint windowHandle, string markdown)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return Task.CompletedTask;
        }

        if (!wrappers.TryGetValue(windowHandle, out var wrapper))
        {
            API.Logger?.Warn(
                "Skipping scoped assistant-message append because no task pane wrapper exists for window handle {0}.",
                windowHandle);
            return Task.CompletedTask;
        }

        return wrapper.TaskPaneControl.SetAssistantMarkdownAsync(markdown);
    }

    /// <summary>
    /// Follows the same handle rules. The three offer strings are looked up in the current locale
    /// at call time, so a locale change shows up on the next offer.
    /// </summary>
    public Task ShowVoiceCaptureOfferAsync(nint windowHandle, string captureToken)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return Task.CompletedTask;
        }

        if (!wrappers.TryGetValue(windowHandle, out var wrapper))
        {
            API.Logger?.Warn(
                "Skipping scoped voice-capture offer because no task pane wrapper exists for window handle {0}.",
                windowHandle);
            return Task.CompletedTask;
        }

        var locale = addin.ResolveCurrentLocale();
        return wrapper.TaskPaneControl.ShowVoiceCaptureOfferAsync(
            localizationCatalog.GetString(locale, "Pane.Dictation.VoiceCaptured"),
            localizationCatalog.GetString(locale, "Pane.Dictation.AttachToReply"),
            localizationCatalog.GetString(locale, "Pane.Dictation.AttachToReplyTitle"),
            captureToken);
    }

    /// <summary>
    /// Unlike the other scoped calls, a missing wrapper is not logged here.
    /// </summary>
    public Task ClearVoiceCaptureOfferAsync(nint windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return Task.CompletedTask;
        }

        if (!wrappers.TryGetValue(windowHandle, out var wrapper))
        {
            return Task.CompletedTask;
        }

        return wrapper.TaskPaneControl.ClearVoiceCaptureOfferAsync();
    }

    /// <summary>
    /// Clears the offer in every pane at once. Task.WhenAll waits for all of them and faults if any
    /// single clear fails.
    /// </summary>
    public Task ClearVoiceCaptureOffersAsync()
    {
        var tasks = wrappers.Values
            .Select(wrapper => wrapper.TaskPaneControl.ClearVoiceCaptureOfferAsync())
            .ToArray();

        return tasks.Length == 0
            ? Task.CompletedTask
            : Task.WhenAll(tasks);
    }

    public void Dispose()
    {
        // Unsubscribing first stops change events from reaching panes that are being torn down.
        API.SuggestedMessageActionsChanged -= OnSuggestedMessageActionsChanged;

        // Iterates a copy because a wrapper's Dispose may run the close callback from
        // CreateWrapper, which removes entries from wrappers. The Clear calls below then drop
        // whatever remains.
        foreach (var wrapper in new List<WindowTaskPaneWrapper>(wrappers.Values))
        {
            wrapper.Dispose();
        }

        wrappers.Clear();
        composeInspectorSessions.Clear();
    }

    /// <summary>
    /// Each early return logs its reason. Only visible panes are refreshed here. A hidden pane is
    /// refreshed again when SetVisibleForContext shows it.
    /// </summary>
    public void RefreshSuggestedMessageActions(object? context)
    {
        var window = ResolveWindow(context);
        if (window is null)
        {
            API.Logger?.Info("Skipping suggested-message-actions refresh because no Outlook window could be resolved.");
            return;
        }

        var windowHandle = GetWindowHandle(window);
        if (windowHandle == IntPtr.Zero)
        {
            API.Logger?.Info(
                "Skipping suggested-message-actions refresh because the Outlook window handle was unavailable. WindowType={0}.",
                window.GetType().FullName ?? "<unknown>");
            return;
        }

        if (!wrappers.TryGetValue(windowHandle, out var wrapper))
        {
            API.Logger?.Info(
                "Skipping suggested-message-actions refresh because no task-pane wrapper exists for window handle {0}.",
                windowHandle);
            return;
        }

        if (wrapper?.CustomTaskPane is null)
        {
            API.Logger?.Info(
                "Skipping suggested-message-actions refresh because the task pane host is missing for window handle {0}.",
                windowHandle);
            return;
        }

        if (!wrapper.CustomTaskPane.Visible)
        {
            API.Logger?.Info(
                "Skipping suggested-message-actions refresh because the task pane is hidden for window handle {0}.",
                windowHandle);
            return;
        }

        API.Logger?.Info(
            "Scheduling suggested-message-actions refresh. WindowHandle={0}, SurfaceKind={1}.",
            windowHandle,
            wrapper.SurfaceKind);
        ObserveBackgroundTask(
            RefreshSuggestedMessageActionsAsync(wrapper),
            nameof(RefreshSuggestedMessageActions));
    }

    /// <summary>
    /// The control is created and subscribed before the wrapper because WindowTaskPaneWrapper is
    /// given the control. If the wrapper cannot be built, the finally block undoes both steps.
    /// </summary>
    private WindowTaskPaneWrapper? CreateWrapper(object window, nint windowHandle)
    {
        var taskPaneControl = new BrowserTaskPaneControl(htmlProvider, windowHandle);
        taskPaneControl.CommandRequested += OnCommandRequested;

        try
        {
            // The title uses the locale that is current when the wrapper is built.
            var title = localizationCatalog.GetString(addin.ResolveCurrentLocale(), "Pane.Title");
            var wrapper = new WindowTaskPaneWrapper(
                addin,
                window,
                taskPaneControl,
                title,
                visible =>
                {
                    OnPaneVisibilityChanged(window, visible);
                },
                OnPaneWidthChanged,
                ReadTaskPaneWidth(),
                () =>
                {
                    wrappers.Remove(windowHandle);
                    composeInspectorSessions.Remove(windowHandle);
                });

            // Registering the wrapper is what the finally block checks, so reaching this line
            // marks success.
            wrappers[windowHandle] = wrapper;
            return wrapper;
        }
        catch (ArgumentNullException exception) when (string.Equals(exception.ParamName, "o", StringComparison.Ordinal))
        {
            // Only an ArgumentNullException for the parameter named o is treated as Outlook
            // returning a null COM target. Other ArgumentNullExceptions, and any exception type
            // not caught here, propagate to the caller after the finally block has run.
            API.Logger?.Warn(
                exception,
                "Skipping task pane creation because Outlook returned a null COM target for window handle {0} ({1}).",
                windowHandle,
                window?.GetType().FullName ?? "<null>");
        }
        catch (InvalidComObjectException exception)
        {
            API.Logger?.Warn(
                exception,
                "Skipping task pane creation because the Outlook window COM object became invalid for window handle {0} ({1}).",
                windowHandle,
                window?.GetType().FullName ?? "<null>");
        }
        catch (COMException exception)
        {
            API.Logger?.Warn(
                exception,
                "Skipping task pane creation because Outlook rejected the task pane host window for handle {0} ({1}).",
                windowHandle,
                window?.GetType().FullName ?? "<null>");
        }
        finally
        {
            // Runs on success and failure alike. When no wrapper was registered, including while
            // an uncaught exception is leaving, the control is unsubscribed and disposed so an
            // orphaned control cannot raise commands. On success the entry exists and the control
            // is kept.
            if (!wrappers.ContainsKey(windowHandle))
            {
                taskPaneControl.CommandRequested -= OnCommandRequested;
                taskPaneControl.Dispose();
            }
        }

        return null;
    }

    /// <summary>
    /// Verbs are matched case-insensitively, and the first match handles the command and returns.
    /// Settings and dictation work is posted to the UI thread. The async handlers are started with
    /// their tasks discarded, so this method returns without waiting for them. An unknown verb is
    /// only logged.
    /// </summary>
    private void OnCommandRequested(BrowserTaskPaneControl source, AddinCommand command)
    {
        if (string.Equals(command.Verb, "open-settings", StringComparison.OrdinalIgnoreCase))
        {
            API.Logger?.Info("Scheduling settings dialog open from the task pane command bridge.");
            // The page parameter may be absent and is passed to ParseSettingsFormPage as found.
            // The wrapper is null if the pane was closed, and the dialog then receives a null
            // window.
            var initialPage = ParseSettingsFormPage(GetCommandParameter(command, "page"));
            var wrapper = FindWrapper(source);
            addin.PostToUiThread(
                () => addin.ShowSettingsDialog(wrapper?.Window, initialPage),
                "OpenSettingsDialogFromTaskPane");
            return;
        }

        if (string.Equals(command.Verb, "set-permission-mode", StringComparison.OrdinalIgnoreCase))
        {
            HandlePermissionModeCommand(command);
            return;
        }

        if (string.Equals(command.Verb, "set-reasoning-profile", StringComparison.OrdinalIgnoreCase))
        {
            HandleReasoningProfileCommand(command);
            return;
        }

        if (string.Equals(command.Verb, "set-composer-height", StringComparison.OrdinalIgnoreCase))
        {
            HandleComposerHeightCommand(command);
            return;
        }

        if (string.Equals(command.Verb, "start-dictation", StringComparison.OrdinalIgnoreCase))
        {
            var wrapper = FindWrapper(source);
            // A closed pane yields IntPtr.Zero, so dictation starts without a target window
            // handle.
            var targetWindowHandle = wrapper?.WindowHandle ?? IntPtr.Zero;
            addin.PostToUiThread(
                () => addin.StartDictationAsync(targetWindowHandle),
                "StartDictationFromTaskPane");
            return;
        }

        if (string.Equals(command.Verb, "stop-dictation", StringComparison.OrdinalIgnoreCase))
        {
            addin.PostToUiThread(
                () => addin.StopDictationAsync(),
                "StopDictationFromTaskPane");
            return;
        }

        if (string.Equals(command.Verb, "attach-voice-message-to-reply", StringComparison.OrdinalIgnoreCase))
        {
            _ = HandleAttachVoiceMessageToReplyAsync(source, command);
            return;
        }

        if (string.Equals(command.Verb, "send-message", StringComparison.OrdinalIgnoreCase))
        {
            _ = HandleSendMessageAsync(source);
            return;
        }

        if (string.Equals(command.Verb, "run-suggested-action", StringComparison.OrdinalIgnoreCase))
        {
            _ = HandleRunSuggestedActionAsync(source, command);
            return;
        }

        if (string.Equals(command.Verb, "show-prompt", StringComparison.OrdinalIgnoreCase))
        {
            HandleShowPromptCommand(source, command);
            return;
        }

        if (string.Equals(command.Verb, "show-last-prompt", StringComparison.OrdinalIgnoreCase))
        {
            HandleShowLastPromptCommand(source);
            return;
        }

        if (string.Equals(command.Verb, "export-chat", StringComparison.OrdinalIgnoreCase))
        {
            HandleExportChatCommand(source);
            return;
        }

        if (string.Equals(command.Verb, "append-transcript-marker", StringComparison.OrdinalIgnoreCase))
        {
            HandleAppendTranscriptMarkerCommand(source, command);
            return;
        }

        if (string.Equals(command.Verb, "copy-message", StringComparison.OrdinalIgnoreCase))
        {
            _ = HandleCopyMessageAsync(source, command);
            return;
        }

        if (string.Equals(command.Verb, "stop-run", StringComparison.OrdinalIgnoreCase))
        {
            HandleStopRunCommand(source);
            return;
        }

        API.Logger?.Info("Unhandled task-pane command: " + command.Verb);
    }

    /// <summary>
    /// The cache is updated before any pane is checked, so hidden panes and later clicks still see
    /// the new state. The event arguments may be null, which is why every access is
    /// null-conditional. Only visible panes whose current window matches the changed item receive
    /// the new list.
    /// </summary>
    private void OnSuggestedMessageActionsChanged(object? sender, SuggestedMessageActionsChangedEventArgs e)
    {
        suggestedMessageActionStateCache.Set(e?.EntryId, e?.SearchKeyHex, e?.Actions);
        API.Logger?.Info(
            "Received suggested-message-actions change. EntryIdPresent={0}, SearchKeyPresent={1}, ActionCount={2}.",
            !string.IsNullOrWhiteSpace(e?.EntryId),
            !string.IsNullOrWhiteSpace(e?.SearchKeyHex),
            e?.Actions?.Count ?? 0);
        foreach (var wrapper in wrappers.Values)
        {
            if (wrapper?.CustomTaskPane is null || !wrapper.CustomTaskPane.Visible)
            {
                continue;
            }

            if (!CurrentWindowMatchesSuggestedMessageActionChange(wrapper.Window, e))
            {
                continue;
            }

            API.Logger?.Info(
                "Pushing suggested-message-actions change to visible pane. WindowHandle={0}, ActionCount={1}.",
                wrapper.WindowHandle,
                e?.Actions?.Count ?? 0);
            // The effective descriptors for the window are mapped to pane actions and pushed
            // without waiting. The second argument names the operation for ObserveBackgroundTask.
            ObserveBackgroundTask(
                wrapper.TaskPaneControl.SetSuggestedMessageActionsAsync(
                    MapSuggestedMessageActions(
                        ResolveEffectiveSuggestedMessageActionDescriptors(wrapper.Window, e?.Actions))),
                nameof(RefreshSuggestedMessageActionsAsync));
        }
    }

    /// <summary>
    /// Returns without acting when the control has no wrapper or the trimmed composer text is
    /// empty. In that case the composer keeps its text.
    /// </summary>
    private async Task HandleSendMessageAsync(BrowserTaskPaneControl? source)
    {
        if (source is null)
        {
            return;
        }

        var wrapper = FindWrapper(source);
        if (wrapper is null)
        {
            return;
        }

        var userText = (source.CurrentComposerText ?? string.Empty).Trim();
        API.Logger?.Info("Pane send-message handler entered. UserTextLength={0}.", userText.Length);
        if (string.IsNullOrWhiteSpace(userText))
        {
            return;
        }

        // Committing before clearing keeps the composer text available to the commit. After
        // ConfigureAwait(false), the rest of the method may continue on a thread-pool thread.
        await source.CommitComposerHistoryAsync().ConfigureAwait(false);
        source.CurrentComposerText = string.Empty;
        addin.DismissCurrentDictationNotice(wrapper.WindowHandle);
        await source.ClearVoiceCaptureOfferAsync().ConfigureAwait(false);

        // The composer is cleared and the turn is built before RunExclusivePaneOperationAsync is
        // reached, whatever then happens inside it.
        var userTurn = TaskPaneChatService.BuildUserConversationItem(userText);
        await RunExclusivePaneOperationAsync(
            source,
            wrapper,
            "send",
            cancellationToken => ExecuteUserTurnAsync(source, wrapper, userTurn, cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Approval actions are tried first. Every other ID runs inside one exclusive operation
    /// labelled suggested-action.
    /// </summary>
    private async Task HandleRunSuggestedActionAsync(BrowserTaskPaneControl? source, AddinCommand command)
    {
        if (source is null)
        {
            return;
        }

        var wrapper = FindWrapper(source);
        if (wrapper is null)
        {
            return;
        }

        var actionId = GetCommandParameter(command, "actionId");
        API.Logger?.Info(
            "Pane run-suggested-action command received. ActionId={0}.",
            string.IsNullOrWhiteSpace(actionId) ? "<empty>" : actionId);
        // The approve and cancel IDs that carry an approval ID, and the bare approve ID, are
        // handled outside the exclusive operation. An approval can therefore be answered while
        // the pane lock state is in any condition; the handlers take the lock themselves where
        // they run work.
        if (await TryHandlePendingScriptApprovalActionAsync(source, wrapper, actionId).ConfigureAwait(false))
        {
            return;
        }

        await RunExclusivePaneOperationAsync(
            source,
            wrapper,
            "suggested-action",
            async cancellationToken =>
            {
                // Built-in actions bypass the model. Their text runs directly as a script, with no
                // instruction text.
                if (TryBuildBuiltInSuggestedMessageActionText(actionId, out var directActionText))
                {
                    API.Logger?.Info(
                        "Executing direct suggested action without LLM. Action={0}.",
                        JsonlDebugSanitizer.DescribeValue(actionId));
                    await ExecuteSuggestedActionScriptAsync(
                        source,
                        wrapper,
                        button: null,
                        actionName: actionId,
                        scriptText: directActionText,
                        instructionText: null,
                        cancellationToken,
                        hideBubbleWhileExecuting: false).ConfigureAwait(false);
                    return;
                }

                // The bare cancel ID carries no approval ID. It acts on the most recent pending
                // approval in the dictionary's enumeration order. When none is pending, the null
                // ID makes the handler return without doing anything.
                if (string.Equals(actionId, "host.script-approval.cancel", StringComparison.Ordinal))
                {
                    var fallbackPendingApproval = wrapper.PendingScriptApprovals.Values.LastOrDefault();
                    await HandleCancelPendingScriptAsync(
                        source,
                        wrapper,
                        fallbackPendingApproval?.ApprovalId).ConfigureAwait(false);
                    return;
                }

                // Resolves the clicked action from the pane's current list by exact ID. If it is
                // not there, for example because the list was replaced after the button was drawn,
                // a non-empty label parameter yields an ad-hoc action with that ID and label. With
                // neither, the click is ignored.
                var suggestedAction = (wrapper.CurrentSuggestedMessageActions ?? Array.Empty<PaneConversationSuggestedAction>())
                    .FirstOrDefault(action => string.Equals(action?.Id, actionId, StringComparison.Ordinal))
                    ?? (command.Parameters.TryGetValue("label", out var parsedActionLabel) &&
                        !string.IsNullOrWhiteSpace(parsedActionLabel)
                            ? new PaneConversationSuggestedAction
                              {
                                  Id = actionId ?? string.Empty,
                                  Label = parsedActionLabel
                              }
                            : null);
                if (suggestedAction is null)
                {
                    API.Logger?.Warn(
                        "Could not resolve suggested action from UI. ActionId={0}. Ignoring click.",
                        JsonlDebugSanitizer.DescribeValue(actionId));
                    return;
                }

                var localeForSuggestedAction = addin.ResolveCurrentLocale();
                // Local instructions take precedence. Only when they are empty does the model
                // generate instructions, given a snapshot of the selected mail item.
                var resolvedInstructions = ResolveLocalSuggestedMessageActionInstructions(suggestedAction);
                var instructionText = string.IsNullOrWhiteSpace(resolvedInstructions)
                    ? await RunSuggestedActionGenerationAsync(
                        source,
                        wrapper,
                        suggestedAction,
                        () => Task.FromResult(BuildSelectedMailItemSnapshotScriptResult()),
                        cancellationToken).ConfigureAwait(false)
                    : resolvedInstructions.Trim();

                // Missing instructions raise an exception rather than running an empty script, and
                // the exception leaves this delegate into RunExclusivePaneOperationAsync.
                if (string.IsNullOrWhiteSpace(instructionText))
                {
                    throw new InvalidOperationException(
                        localizationCatalog.GetString(localeForSuggestedAction, "Pane.ClassifyTriage.MissingInstructions"));
                }

                // Availability is checked at click time, after instructions exist, because the
                // item's allowed categories may have changed since the button appeared. A blocked
                // action shows a status message and runs nothing.
                if (!suggestedMessageActionStateCache.IsActionAllowed(
                    suggestedAction.CategoryKey,
                    wrapper.WindowHandle,
                    wrapper.Window,
                    out var availabilityMessage))
                {
                    var blockedMessage = string.IsNullOrWhiteSpace(availabilityMessage)
                        ? localizationCatalog.GetString(localeForSuggestedAction, "Pane.ClassifyTriage.ActionDisabledGeneric")
                        : availabilityMessage.Trim();
                    API.Logger?.Warn(
                        "Blocking suggested action because its category is no longer allowed for the current mail item. ActionId={0}, CategoryKey={1}, Reason={2}.",
                        JsonlDebugSanitizer.DescribeValue(actionId),
                        JsonlDebugSanitizer.DescribeValue(suggestedAction.CategoryKey),
                        JsonlDebugSanitizer.DescribeValue(blockedMessage));
                    await source.ShowTransientStatusAsync(
                        localizationCatalog.GetString(localeForSuggestedAction, "Pane.ClassifyTriage.ActionDisabledTitle"),
                        blockedMessage,
                        false).ConfigureAwait(false);
                    return;
                }

                var scriptText = chatService.SuggestedMessageActionGenerator.GenerateScript(
                    suggestedAction,
                    instructionText);

                // When a task-coordination command exists, it is sent as a user turn and the
                // agent's tool calls are executed. Otherwise the generated script runs together
                // with the instruction text.
                var taskCoordinationCommand = SkipperTaskCommandSyntax.BuildSuggestedActionCategoryCommand(suggestedAction);
                if (taskCoordinationCommand is not null)
                {
                    await SendUserCommandAndExecuteAgentToolCallsAsync(
                        source,
                        wrapper,
                        button: null,
                        actionName: suggestedAction.Label,
                        userTurn: TaskPaneChatService.BuildUserConversationItem(taskCoordinationCommand),
                        instructionText: null,
                        cancellationToken,
                        hideBubbleWhileExecuting: false).ConfigureAwait(false);
                    return;
                }

                await ExecuteSuggestedActionScriptAsync(
                    source,
                    wrapper,
                    button: null,
                    actionName: suggestedAction.Label,
                    scriptText: scriptText,
                    instructionText: instructionText,
                    cancellationToken,
                    hideBubbleWhileExecuting: false).ConfigureAwait(false);
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// messageId must parse, in invariant culture, as a positive integer. For example, "42" is
    /// copied, while "0", "-3" or "abc" return without any notice. The original text, not the
    /// parsed value, is passed to the page.
    /// </summary>
    private async Task HandleCopyMessageAsync(BrowserTaskPaneControl? source, AddinCommand command)
    {
        if (source is null)
        {
            return;
        }

        if (!command.Parameters.TryGetValue("messageId", out var messageIdText) ||
            string.IsNullOrWhiteSpace(messageIdText) ||
            !long.TryParse(messageIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var messageId) ||
            messageId <= 0)
        {
            return;
        }

        try
        {
            // The page supplies the bubble's text and HTML; both go to the clipboard.
            if (!await source.CopyMessageToClipboardAsync(messageIdText).ConfigureAwait(false))
            {
                // A false result from the page and a thrown exception both show the failure
                // notice, but only the exception is logged.
                addin.DisplayNotification(
                    localizationCatalog.GetString(addin.ResolveCurrentLocale(), "Pane.Bubble.CopyFailed"));
                return;
            }

            addin.DisplayNotification(
                localizationCatalog.GetString(addin.ResolveCurrentLocale(), "Pane.Bubble.CopyConfirmed"));
        }
        catch (Exception exception)
        {
            API.Logger?.Error(exception, "Failed to copy task-pane message {0}.", messageId);
            addin.DisplayNotification(
                localizationCatalog.GetString(addin.ResolveCurrentLocale(), "Pane.Bubble.CopyFailed"), 4);
        }
    }

    /// <summary>
    /// Linear scan by reference. It returns null once the pane's wrapper has been removed, and
    /// callers either stop or fall back to having no window.
    /// </summary>
    private WindowTaskPaneWrapper? FindWrapper(BrowserTaskPaneControl source)
    {
        foreach (var wrapper in wrappers.Values)
        {
            if (ReferenceEquals(wrapper.TaskPaneControl, source))
            {
                return wrapper;
            }
        }

        return null;
    }

    /// <summary>
    /// An unknown control still gets a failure status, using the missing-message text.
    /// </summary>
    private async Task HandleAttachVoiceMessageToReplyAsync(BrowserTaskPaneControl? source, AddinCommand command)
    {
        if (source is null)
        {
            return;
        }

        var locale = addin.ResolveCurrentLocale();
        var wrapper = FindWrapper(source);
        if (wrapper is null)
        {
            API.Logger?.Warn("Ignoring voice-message attachment command because the pane wrapper could not be resolved.");
            await source.ShowTransientStatusAsync(
                localizationCatalog.GetString(locale, "Pane.Dictation.Attach.FailureTitle"),
                localizationCatalog.GetString(locale, "Pane.Dictation.Attach.MissingMessage"),
                false).ConfigureAwait(false);
            return;
        }

        try
        {
            // An absent captureToken leaves the value null, and it is passed to
            // GetLastVoiceCaptureResult as is.
            command.Parameters.TryGetValue("captureToken", out var captureToken);
            var fileNamePrefix = localizationCatalog.GetString(locale, "Pane.Dictation.Attach.FileNamePrefix");
            // The attachment is made inside InvokeOnUiThread, and its result is returned to this
            // method for the success message.
            var result = API.InvokeOnUiThread(
                () => voiceMessageAttachmentService.AttachLatestToReply(
                    wrapper.Window,
                    addin.GetLastVoiceCaptureResult(captureToken),
                    fileNamePrefix),
                "AttachVoiceMessageToReply");

            // The offer is cleared only after a successful attach, so after a failure the same
            // offer stays in the pane.
            await source.ClearVoiceCaptureOfferAsync().ConfigureAwait(false);
            await source.ShowTransientStatusAsync(
                string.Format(
                    CultureInfo.CurrentCulture,
                    localizationCatalog.GetString(locale, "Pane.Dictation.Attach.SuccessFormat"),
                    result.FileName ?? string.Empty),
                string.Empty,
                false).ConfigureAwait(false);
        }
        catch (VoiceMessageAttachmentException exception)
        {
            // Known attachment failures log a warning and show a message for their kind. Any other
            // exception logs an error and shows the title with an empty message.
            API.Logger?.Warn(
                exception,
                "Voice-message attachment command could not be completed. FailureKind={0}.",
                exception.Kind);
            await source.ShowTransientStatusAsync(
                localizationCatalog.GetString(locale, "Pane.Dictation.Attach.FailureTitle"),
                GetVoiceMessageAttachmentFailureText(locale, exception.Kind),
                false).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            API.Logger?.Error(exception, "Voice-message attachment command failed.");
            await source.ShowTransientStatusAsync(
                localizationCatalog.GetString(locale, "Pane.Dictation.Attach.FailureTitle"),
                string.Empty,
                false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// NoCapture has its own text. Every other kind falls back to the missing-message text.
    /// </summary>
    private string GetVoiceMessageAttachmentFailureText(
        string locale,
        VoiceMessageAttachmentFailureKind failureKind)
    {
        return failureKind switch
        {
            VoiceMessageAttachmentFailureKind.NoCapture =>
                localizationCatalog.GetString(locale, "Pane.Dictation.Attach.NoCapture"),
            _ => localizationCatalog.GetString(locale, "Pane.Dictation.Attach.MissingMessage")
        };
    }

    /// <summary>
    /// Appends the user turn to history before sending, then lets the chat service return items
    /// through the callback. Each item is added to history, passed to
    /// CaptureInspectorPersistedItemAsync and rendered, in that order. activeComposeSessions is
    /// shared by every callback call and by the final item, so compose sessions found during the
    /// turn collect in one list.
    /// </summary>
    private async Task ExecuteUserTurnAsync(
        BrowserTaskPaneControl source,
        WindowTaskPaneWrapper wrapper,
        AgentConversationItem userTurn,
        CancellationToken cancellationToken)
    {
        if (source is null || wrapper is null || userTurn is null)
        {
            return;
        }

        // The thinking status is not awaited, so the request starts at once.
        ObserveBackgroundTask(
            source.ShowTransientStatusAsync(
                localizationCatalog.GetString(addin.ResolveCurrentLocale(), "Pane.Status.ThinkingTitle"),
                string.Empty,
                allowThinkingFallback: true),
            "ShowPaneThinkingStatus");

        wrapper.ConversationHistory.Add(userTurn);
        await TryAppendInspectorTranscriptIdsAsync(wrapper, userTurn).ConfigureAwait(false);
        var activeComposeSessions = new List<ComposeInspectorSessionState>();
        var result = await chatService.SendMessageAsync(
            userTurn,
            wrapper.ConversationHistory,
            wrapper.SurfaceKind,
            wrapper.Window,
            async (conversationItem, callbackCancellationToken) =>
            {
                if (conversationItem is null)
                {
                    return;
                }

                wrapper.ConversationHistory.Add(conversationItem);
                await CaptureInspectorPersistedItemAsync(wrapper, conversationItem, activeComposeSessions).ConfigureAwait(false);
                await AppendConversationItemToPaneAsync(source, conversationItem).ConfigureAwait(false);
            },
            (streamEvent, callbackCancellationToken) =>
            {
                // Stream status updates run in the background, and the callback returns a
                // completed task so it does not wait on the pane.
                ObserveBackgroundTask(
                    ShowProviderStreamStatusAsync(source, streamEvent),
                    "ShowProviderStreamStatus");
                return Task.CompletedTask;
            },
            cancellationToken).ConfigureAwait(false);

        // A pending approval is stored under its ID, and a repeated ID replaces the earlier entry.
        // The bare approve and cancel actions later take the last entry in enumeration order.
        if (result.PendingApproval is not null &&
            !string.IsNullOrWhiteSpace(result.PendingApproval.ApprovalId))
        {
            wrapper.PendingScriptApprovals[result.PendingApproval.ApprovalId] = result.PendingApproval;
        }

        // A final item is added to history and rendered. If there is none, bare markdown is shown
        // in the pane but not added to history.
        if (result.AssistantConversationItem is not null)
        {
            wrapper.ConversationHistory.Add(result.AssistantConversationItem);
            await CaptureInspectorPersistedItemAsync(wrapper, result.AssistantConversationItem, activeComposeSessions).ConfigureAwait(false);
            await AppendConversationItemToPaneAsync(source, result.AssistantConversationItem);
        }
        else if (!string.IsNullOrWhiteSpace(result.Markdown))
        {
            await source.SetAssistantMarkdownAsync(result.Markdown);
        }

        // Token counts may be null and are logged as <null>.
        API.Logger?.Info(
            "Pane chat turn completed. Success={0}, PromptTokens={1}, CompletionTokens={2}, TotalTokens={3}.",
            result.Success,
            result.PromptTokenCount?.ToString() ?? "<null>",
            result.CompletionTokenCount?.ToString() ?? "<null>",
            result.TotalTokenCount?.ToString() ?? "<null>");
    }

    /// <summary>
    /// Returns true whenever the ID is one of the approval forms handled here, even if the handler
    /// then finds nothing to do, so the caller does not fall through to the suggested-action path.
    /// For example, host.script-approval.approve:abc approves the ID abc. The bare cancel ID
    /// returns false here and is handled inside the exclusive operation.
    /// </summary>
    private async Task<bool> TryHandlePendingScriptApprovalActionAsync(
        BrowserTaskPaneControl source,
        WindowTaskPaneWrapper wrapper,
        string? actionId)
    {
        if (source is null || wrapper is null || string.IsNullOrWhiteSpace(actionId))
        {
            return false;
        }

        if (actionId.StartsWith("host.script-approval.approve:", StringComparison.Ordinal))
        {
            var approvalId = actionId.Substring("host.script-approval.approve:".Length);
            await HandleApprovePendingScriptAsync(source, wrapper, approvalId).ConfigureAwait(false);
            return true;
        }

        // The bare approve ID approves the most recent pending approval. Like the IDs above it
        // runs outside the suggested-action run, because its handler takes the pane run itself.
        if (string.Equals(actionId, "host.script-approval.approve", StringComparison.Ordinal))
        {
            await HandleApprovePendingScriptAsync(source, wrapper, wrapper.PendingScriptApprovals.Values.LastOrDefault()?.ApprovalId).ConfigureAwait(false);
            return true;
        }

        if (actionId.StartsWith("host.script-approval.cancel:", StringComparison.Ordinal))
        {
            var approvalId = actionId.Substring("host.script-approval.cancel:".Length);
            await HandleCancelPendingScriptAsync(source, wrapper, approvalId).ConfigureAwait(false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unknown or already resolved IDs are logged and ignored. The approval is removed from the map
    /// before any work runs. A second click for the same ID therefore finds nothing, and a failed
    /// run cannot be retried with that ID.
    /// </summary>
    private async Task HandleApprovePendingScriptAsync(
        BrowserTaskPaneControl source,
        WindowTaskPaneWrapper wrapper,
        string? approvalId)
    {
        if (source is null || wrapper is null || string.IsNullOrWhiteSpace(approvalId))
        {
            return;
        }

        if (!wrapper.PendingScriptApprovals.TryGetValue(approvalId, out var pendingApproval) || pendingApproval is null)
        {
            API.Logger?.Warn("Ignoring script approval because no pending approval state was found. ApprovalId={0}.", approvalId);
            return;
        }

        var locale = addin.ResolveCurrentLocale();
        // A direct suggested-action approval marks its conversation item as approved and reruns
        // the stored script, passing allowExecutionEscalation as false.
        if (IsDirectSuggestedActionApproval(pendingApproval))
        {
            wrapper.PendingScriptApprovals.Remove(approvalId);
            await MarkPendingApprovalConversationResolvedAsync(source, wrapper, pendingApproval, ApprovalStateApproved).ConfigureAwait(false);

            await RunExclusivePaneOperationAsync(
                source,
                wrapper,
                "approve-direct-suggested-action",
                async cancellationToken => await ExecuteSuggestedActionScriptAsync(
                    source,
                    wrapper,
                    button: null,
                    actionName: pendingApproval.ActionName,
                    scriptText: pendingApproval.ScriptText,
                    instructionText: pendingApproval.InstructionText,
                    cancellationToken,
                    hideBubbleWhileExecuting: false,
                    allowExecutionEscalation: false).ConfigureAwait(false)).ConfigureAwait(false);
            return;
        }

        // Tool approvals follow. A stored loop request resumes the agent loop. Otherwise the first
        // stored tool call runs here and the model is given a follow-up turn.
        wrapper.PendingScriptApprovals.Remove(approvalId);
        await RunExclusivePaneOperationAsync(
            source,
            wrapper,
            "approve-pending-tool",
            async cancellationToken =>
            {
                try
                {
                    // A pause of the agent's tool loop stores the loop request: the loop goes on
                    // from there with the approval granted and runs every deferred call.
                    if (pendingApproval.Request is not null)
                    {
                        await ResumePendingToolLoopAsync(source, wrapper, pendingApproval, cancellationToken).ConfigureAwait(false);
                        return;
                    }

                    // Only the first pending tool call is executed. When the list is empty or
                    // null, the executor receives null.
                    var executionResult = simpleOutlookActionToolExecutor.Execute(
                        pendingApproval.PendingToolCalls?.FirstOrDefault(),
                        new SimpleOutlookActionToolExecutionContext
                        {
                            SurfaceKind = wrapper.SurfaceKind,
                            CurrentWindow = wrapper.Window,
                            FallbackPreviewRows = chatService.GetLatestExplorerPreviewRows(),
                            Locale = locale
                        });
                    // The tool result becomes a conversation item in history and in the pane
                    // before the follow-up, so the follow-up history contains it.
                    var toolResultConversationItem = BuildPendingApprovalResultConversationItem(
                        pendingApproval,
                        executionResult.ToolResultForModel);
                    wrapper.ConversationHistory.Add(toolResultConversationItem);
                    await AppendConversationItemToPaneAsync(source, toolResultConversationItem).ConfigureAwait(false);

                    // When the approval item's transcript event ID yields a message ID, the stored
                    // content JSON for that row is rewritten from the current item.
                    var pendingApprovalItemId = TryExtractMessageId(pendingApproval.ApprovalConversationItem?.TranscriptEventId);
                    if (pendingApprovalItemId.HasValue)
                    {
                        await transcriptEventRepository.UpsertContentJsonAsync(
                            pendingApprovalItemId.Value,
                            chatService.BuildConversationContentJson(pendingApproval.ApprovalConversationItem!)).ConfigureAwait(false);
                    }

                    // The follow-up is a synthetic user turn built from the tool's summary and
                    // result, and it is sent with suppressUserMessagePersistence set to true.
                    var followUpTurn = TaskPaneChatService.BuildSyntheticUserConversationItem(
                        BuildPendingApprovalFollowUpUserTurnText(
                            pendingApproval,
                            executionResult.ModelVisibleSummary,
                            executionResult.ToolResultForModel));
                    var followUpResult = await chatService.SendMessageAsync(
                        followUpTurn,
                        wrapper.ConversationHistory,
                        wrapper.SurfaceKind,
                        wrapper.Window,
                        async (conversationItem, callbackCancellationToken) =>
                        {
                            wrapper.ConversationHistory.Add(conversationItem);
                            await AppendConversationItemToPaneAsync(source, conversationItem).ConfigureAwait(false);
                        },
                        (streamEvent, callbackCancellationToken) =>
                        {
                            ObserveBackgroundTask(
                                ShowProviderStreamStatusAsync(source, streamEvent),
                                nameof(ShowProviderStreamStatusAsync));
                            return Task.CompletedTask;
                        },
                        cancellationToken,
                        suppressUserMessagePersistence: true).ConfigureAwait(false);

                    // A follow-up may itself request approval, and that request is stored like any
                    // other.
                    if (followUpResult.PendingApproval is not null &&
                        !string.IsNullOrWhiteSpace(followUpResult.PendingApproval.ApprovalId))
                    {
                        wrapper.PendingScriptApprovals[followUpResult.PendingApproval.ApprovalId] =
                            followUpResult.PendingApproval;
                    }

                    if (followUpResult.AssistantConversationItem is not null)
                    {
                        wrapper.ConversationHistory.Add(followUpResult.AssistantConversationItem);
                        await AppendConversationItemToPaneAsync(
                            source,
                            followUpResult.AssistantConversationItem).ConfigureAwait(false);
                    }
                    else if (!string.IsNullOrWhiteSpace(followUpResult.Markdown))
                    {
                        await source.SetAssistantMarkdownAsync(followUpResult.Markdown).ConfigureAwait(false);
                    }

                    API.Logger?.Info(
                        "Executed approved model-proposed meta action. Kind={0}.",
                        JsonlDebugSanitizer.DescribeValue(executionResult.Kind.ToString()));
                }
                catch (SimpleOutlookActionToolExecutionException exception)
                {
                    // Both failure paths record an approved-but-failed outcome in history and in
                    // the pane and show the exception message. The typed exception is logged as a
                    // warning, and any other exception as an error.
                    API.Logger?.Warn(exception, "Approved data-access tool call could not be executed.");
                    var outcomeItem = new AgentConversationItem
                    {
                        Kind = AgentConversationItemKind.AssistantResponse,
                        VisibleText = BuildPendingApprovalOutcomeText(pendingApproval, "approved-but-failed", exception.Message)
                    };
                    wrapper.ConversationHistory.Add(outcomeItem);
                    await AppendConversationItemToPaneAsync(source, outcomeItem).ConfigureAwait(false);
                    await source.ShowTransientStatusAsync(
                        localizationCatalog.GetString(locale, "Pane.ClassifyTriage.ScriptExecutionFailedTitle"),
                        exception.Message.Trim(),
                        false).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    API.Logger?.Error(exception, "Failed to execute approved data-access tool call.");
                    var outcomeItem = new AgentConversationItem
                    {
                        Kind = AgentConversationItemKind.AssistantResponse,
                        VisibleText = BuildPendingApprovalOutcomeText(pendingApproval, "approved-but-failed", exception.Message)
                    };
                    wrapper.ConversationHistory.Add(outcomeItem);
                    await AppendConversationItemToPaneAsync(source, outcomeItem).ConfigureAwait(false);
                    await source.ShowTransientStatusAsync(
                        localizationCatalog.GetString(locale, "Pane.ClassifyTriage.ScriptExecutionFailedTitle"),
                        exception.Message.Trim(),
                        false).ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Only assistant responses that carry a transcript message ID are considered. The stored row
    /// must be an inspector row with an identity key and a positive window handle before the
    /// session sync runs. A longer list afterwards means a compose session was added, which is
    /// logged. Any exception is logged as a warning and does not reach the caller.
    /// </summary>
    private async Task TrySyncComposeInspectorSessionsAsync(
        WindowTaskPaneWrapper wrapper,
        List<ComposeInspectorSessionState> activeComposeSessions,
        AgentConversationItem conversationItem)
    {
        if (wrapper is null ||
            activeComposeSessions is null ||
            conversationItem?.Kind != AgentConversationItemKind.AssistantResponse)
        {
            return;
        }

        var messageId = TryExtractMessageId(conversationItem.TranscriptEventId);
        if (messageId == null)
        {
            return;
        }

        try
        {
            var transcriptRow = await transcriptEventRepository.GetOrLoadByIdAsync(messageId.Value).ConfigureAwait(false);
            if (transcriptRow?.ItemIdentityKey is null ||
                transcriptRow.SurfaceKind != TranscriptSurfaceKind.Inspector ||
                transcriptRow.WindowHandle is not > 0)
            {
                return;
            }

            var countBefore = activeComposeSessions.Count;
            await TrySyncComposeInspectorSessionAsync(
                wrapper.Window,
                transcriptRow.ItemIdentityKey,
                transcriptRow.WindowHandle.Value,
                activeComposeSessions).ConfigureAwait(false);
            var countAfter = activeComposeSessions.Count;
            if (countAfter > countBefore)
            {
                API.Logger?.Info(
                    "Synced compose inspector session during chat (new inspector opened). MessageId={0}, SessionId={1}.",
                    messageId.Value,
                    transcriptRow.WindowHandle.Value);
            }
        }
        catch (Exception exception)
        {
            API.Logger?.Warn(
                exception,
                "Failed to sync compose inspector session during chat. MessageId={0}.",
                messageId.Value);
        }
    }
}
