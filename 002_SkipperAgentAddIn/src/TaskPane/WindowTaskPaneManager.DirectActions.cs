/*
 * Handles pane commands that act on the current Outlook item directly instead of through an agent
 * turn: cancelling an approval, stopping a run, refreshing and mapping suggested message actions,
 * and running the direct ones. A suggested-action click goes from
 * TryHandleDirectSuggestedActionAsync to RunExclusivePaneOperationAsync, which holds the wrapper's
 * ActiveChatRun slot and switches the pane button between stop and send. It then reaches
 * ExecuteDirectSuggestedActionAsync, which either queues an approval entry or runs the tool.
 * Per-item actions live in three places that clearing and restoring keep in step: the item's
 * stored property, suggestedMessageActionStateCache keyed by entry id and search key, and the
 * pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Scripting;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;

namespace Skipper.Agent.AddIn.TaskPane
{
    internal sealed partial class WindowTaskPaneManager : IDisposable
    {
        /// <summary>
        /// Null arguments or a blank id are ignored without logging. The entry is removed before it
        /// is marked cancelled, so a second cancel for the same id finds nothing and only logs a
        /// warning.
        /// </summary>
        private async Task HandleCancelPendingScriptAsync(BrowserTaskPaneControl source, WindowTaskPaneWrapper wrapper, string approvalId)
        {
            if (source == null || wrapper == null || string.IsNullOrWhiteSpace(approvalId))
            {
                return;
            }
            PendingScriptToolApproval pendingApproval;
            if (!wrapper.PendingScriptApprovals.TryGetValue(approvalId, out pendingApproval) || pendingApproval == null)
            {
                API.Logger?.Warn("Ignoring script approval cancel because no pending approval state was found. ApprovalId={0}.", approvalId);
                return;
            }
            wrapper.PendingScriptApprovals.Remove(approvalId);
            await MarkPendingApprovalConversationResolvedAsync(source, wrapper, pendingApproval, ApprovalStateCancelled).ConfigureAwait(false);
        }

        /// <summary>
        /// The state is applied first, so the persisted transcript payload and the reloaded pane
        /// both carry it. The pane is reloaded from the whole ConversationHistory rather than
        /// patched, so the changed approval item is re-rendered where it already sits. Approvals
        /// without a conversation item are skipped entirely.
        /// </summary>
        private async Task MarkPendingApprovalConversationResolvedAsync(BrowserTaskPaneControl source, WindowTaskPaneWrapper wrapper, PendingScriptToolApproval pendingApproval, string approvalState)
        {
            if (source == null || wrapper == null || pendingApproval?.ApprovalConversationItem == null)
            {
                return;
            }
            AgentConversationItem approvalConversationItem = pendingApproval.ApprovalConversationItem;
            ApplyApprovalConversationState(approvalConversationItem, approvalState);
            TryPersistApprovalConversationItem(wrapper, approvalConversationItem);
            await TryAppendInspectorTranscriptIdsAsync(wrapper, approvalConversationItem).ConfigureAwait(false);
            await source.LoadConversationAsync(wrapper.ConversationHistory).ConfigureAwait(false);
        }

        /// <summary>
        /// The state is trimmed and lower-cased, so " Cancelled " and "cancelled" are stored the
        /// same way. A null or blank state leaves the item's previous state unchanged.
        /// </summary>
        private static void ApplyApprovalConversationState(AgentConversationItem approvalConversationItem, string approvalState)
        {
            if (approvalConversationItem == null || string.IsNullOrWhiteSpace(approvalState))
            {
                return;
            }
            approvalConversationItem.ApprovalState = approvalState.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// An item that already has a TranscriptEventId was persisted earlier and is skipped.
        /// Resolving the same approval twice therefore does not append a second transcript event.
        /// </summary>
        private void TryPersistApprovalConversationItem(WindowTaskPaneWrapper wrapper, AgentConversationItem approvalConversationItem)
        {
            if (wrapper == null || approvalConversationItem == null || approvalConversationItem.TranscriptEventId.HasValue)
            {
                return;
            }
            try
            {
                TranscriptEventRecord transcriptEvent = new TranscriptEventRecord();
                transcriptEvent.EventKind = TranscriptEventKind.Assistant;
                transcriptEvent.SurfaceKind = wrapper.SurfaceKind;
                transcriptEvent.Visibility = "Visible";
                transcriptEvent.DisplayText = approvalConversationItem.VisibleText;
                transcriptEvent.ContentText = TaskPaneChatService.RenderConversationItemMarkdown(approvalConversationItem);
                transcriptEvent.PayloadJson = SerializeApprovalConversationPayload(approvalConversationItem);
                // The id returned by Append is kept on the item, and that is what the guard above
                // checks on later calls.
                approvalConversationItem.TranscriptEventId = this.transcriptEventRepository.Append(transcriptEvent);
            }
            catch (Exception ex)
            {
                // Persistence failures are logged and swallowed, so the caller still reloads the
                // pane with the new state.
                API.Logger?.Error(ex, "Persisting resolved approval conversation item failed.");
            }
        }

        /// <summary>
        /// The payload is tagged final_answer and carries the approval state, which
        /// ApplyApprovalConversationState has already normalized. A null item yields a null
        /// payload.
        /// </summary>
        private static string SerializeApprovalConversationPayload(AgentConversationItem conversationItem)
        {
            if (conversationItem == null)
            {
                return null;
            }
            return JsonSerialization.Serialize(new { kind = "final_answer", visibleText = conversationItem.VisibleText, suggestedActions = conversationItem.SuggestedActions, paneFooterHtml = conversationItem.PaneFooterHtml, approvalState = conversationItem.ApprovalState });
        }

        /// <summary>
        /// Stopping only signals cancellation. The running operation observes its token, and
        /// RunExclusivePaneOperationAsync appends the cancel message and releases the slot. When
        /// TryCancel reports no active run, nothing is shown.
        /// </summary>
        private void HandleStopRunCommand(BrowserTaskPaneControl source)
        {
            WindowTaskPaneWrapper wrapper = FindWrapper(source);
            if (wrapper == null)
            {
                API.Logger?.Warn("Ignoring task-pane stop-run because the pane wrapper could not be resolved.");
                return;
            }
            if (!wrapper.ActiveChatRun.TryCancel())
            {
                API.Logger?.Info("Ignoring task-pane stop-run because no active pane run was found.");
                return;
            }
            API.Logger?.Info("Task-pane stop-run requested. Cancellation was signaled for the active pane run.");
            string locale = addin.ResolveCurrentLocale();
            // The status call is not awaited, and its task is dropped.
            source.ShowTransientStatusAsync(localizationCatalog.GetString(locale, "Pane.Status.StoppingTitle"), localizationCatalog.GetString(locale, "Pane.Status.StoppingBody"), allowThinkingFallback: true);
        }

        /// <summary>
        /// Adds a faulted-only continuation on the default scheduler, so an exception from a
        /// fire-and-forget task is logged instead of going unobserved. The aggregate is unwrapped
        /// to its base exception. Tasks that succeed or are cancelled log nothing, and
        /// CancellationToken.None keeps the continuation from being skipped.
        /// </summary>
        private static void ObserveBackgroundTask(Task task, string operationName)
        {
            if (task == null)
            {
                return;
            }
            task.ContinueWith(delegate (Task continuation)
            {
                Exception baseException = continuation.Exception?.GetBaseException();
                if (baseException != null)
                {
                    API.Logger?.Error(baseException, "Background task-pane operation failed. Operation={0}.", new object[1] { string.IsNullOrWhiteSpace(operationName) ? "<null>" : operationName });
                }
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        /// <summary>
        /// Only one pane run per wrapper is allowed. TryBegin returns null while another run is
        /// active, and the new operation is dropped with a warning rather than queued. The
        /// operation receives the token of the source TryBegin handed out, and the same source is
        /// passed back to Complete.
        /// </summary>
        private async Task RunExclusivePaneOperationAsync(BrowserTaskPaneControl source, WindowTaskPaneWrapper wrapper, string operationName, Func<CancellationToken, Task> operationAsync)
        {
            if (source == null || wrapper == null || operationAsync == null)
            {
                return;
            }
            CancellationTokenSource cancellationSource = wrapper.ActiveChatRun.TryBegin();
            if (cancellationSource == null)
            {
                API.Logger?.Warn("Ignoring task-pane operation because another pane run is already active. Operation={0}.", string.IsNullOrWhiteSpace(operationName) ? "<null>" : operationName);
                return;
            }
            // The button switch is fire-and-forget. ObserveBackgroundTask only logs the task if it
            // faults.
            ObserveBackgroundTask(source.SetActionModeAsync("stop"), "SetPaneActionModeStop");
            try
            {
                await operationAsync.Invoke(cancellationSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationSource.IsCancellationRequested)
            {
                API.Logger?.Info("Task-pane operation canceled. Operation={0}.", string.IsNullOrWhiteSpace(operationName) ? "<null>" : operationName);
                AgentConversationItem cancellationItem = new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.AssistantResponse,
                    AssistantKind = AgentTurnKind.FinalAnswer,
                    VisibleText = "Cancelled."
                };
                // The "Cancelled." answer goes both into history, so a later full reload still
                // shows it, and onto the pane directly.
                wrapper.ConversationHistory.Add(cancellationItem);
                await AppendConversationItemToPaneAsync(source, cancellationItem).ConfigureAwait(false);
            }
            finally
            {
                // Runs on success, stop and failure alike. It frees the slot so the next operation
                // can begin, and it returns the button to send.
                wrapper.ActiveChatRun.Complete(cancellationSource);
                ObserveBackgroundTask(source.SetActionModeAsync("send"), "SetPaneActionModeSend");
            }
        }

        /// <summary>
        /// When the window now shows a different item than last time, its pending approvals are
        /// expired first. The last-known ids are then updated, including to null when nothing is
        /// selected. Host fallbacks are applied after the cache lookup on both paths. The cache
        /// therefore holds only the raw stored actions, and the message class and suppression flag
        /// are read fresh on every refresh.
        /// </summary>
        private async Task RefreshSuggestedMessageActionsAsync(WindowTaskPaneWrapper wrapper)
        {
            if (wrapper == null)
            {
                return;
            }
            CurrentWindowMessageIdentity currentIdentity = ReadCurrentWindowMessageIdentity(wrapper.Window);
            if (HasWindowIdentityChanged(wrapper, currentIdentity))
            {
                await ExpirePendingApprovalsAsync(wrapper).ConfigureAwait(false);
            }
            wrapper.LastKnownItemEntryId = currentIdentity?.EntryId;
            wrapper.LastKnownItemSearchKeyHex = currentIdentity?.SearchKeyHex;

            IReadOnlyList<SuggestedMessageActionDescriptor> currentActions;
            if (currentIdentity != null
                && this.suggestedMessageActionStateCache.TryGet(currentIdentity.EntryId, currentIdentity.SearchKeyHex, out currentActions))
            {
                // Cache hit: the Outlook item property is not read again.
                IReadOnlyList<SuggestedMessageActionDescriptor> effectiveActions = ResolveEffectiveSuggestedMessageActionDescriptors(wrapper.Window, currentActions);
                API.Logger?.Info("Refreshing suggested-message-actions from cache. WindowHandle={0}, EntryIdPresent={1}, SearchKeyPresent={2}, DescriptorCount={3}.", new object[4] { wrapper.WindowHandle, !string.IsNullOrWhiteSpace(currentIdentity.EntryId), !string.IsNullOrWhiteSpace(currentIdentity.SearchKeyHex), effectiveActions?.Count ?? 0 });
                await wrapper.TaskPaneControl.SetSuggestedMessageActionsAsync(MapSuggestedMessageActions(effectiveActions)).ConfigureAwait(false);
                return;
            }

            // Cache miss: the stored property is read and cached. It is cached only when an
            // identity exists, because without one there is no key.
            currentActions = ReadCurrentSuggestedMessageActionDescriptors(wrapper.Window);
            if (currentIdentity != null)
            {
                this.suggestedMessageActionStateCache.Set(currentIdentity.EntryId, currentIdentity.SearchKeyHex, currentActions);
            }
            IReadOnlyList<SuggestedMessageActionDescriptor> resolvedActions = ResolveEffectiveSuggestedMessageActionDescriptors(wrapper.Window, currentActions);
            API.Logger?.Info("Refreshing suggested-message-actions from Outlook item state. WindowHandle={0}, EntryIdPresent={1}, SearchKeyPresent={2}, DescriptorCount={3}.", new object[4] { wrapper.WindowHandle, !string.IsNullOrWhiteSpace(currentIdentity?.EntryId), !string.IsNullOrWhiteSpace(currentIdentity?.SearchKeyHex), resolvedActions?.Count ?? 0 });
            await wrapper.TaskPaneControl.SetSuggestedMessageActionsAsync(MapSuggestedMessageActions(resolvedActions)).ConfigureAwait(false);
        }

        /// <summary>
        /// Every approval that has a conversation item is marked expired. The dictionary is then
        /// cleared, so a later approve or cancel for those ids is ignored. Entries without an item
        /// are dropped, and in that case no pane reload happens.
        /// </summary>
        private async Task ExpirePendingApprovalsAsync(WindowTaskPaneWrapper wrapper)
        {
            if (wrapper?.PendingScriptApprovals == null || wrapper.PendingScriptApprovals.Count == 0)
            {
                return;
            }
            List<PendingScriptToolApproval> pendingApprovals = wrapper.PendingScriptApprovals.Values.Where((PendingScriptToolApproval approval) => approval?.ApprovalConversationItem != null).ToList();
            if (pendingApprovals.Count == 0)
            {
                wrapper.PendingScriptApprovals.Clear();
                return;
            }
            for (int index = 0; index < pendingApprovals.Count; index++)
            {
                ApplyApprovalConversationState(pendingApprovals[index].ApprovalConversationItem, ApprovalStateExpired);
            }
            wrapper.PendingScriptApprovals.Clear();
            await wrapper.TaskPaneControl.LoadConversationAsync(wrapper.ConversationHistory).ConfigureAwait(false);
        }

        /// <summary>
        /// Entry ids are compared first, case-insensitively and null-tolerant; if they differ, the
        /// identity has changed. If they match, only a search-key difference counts. Example: last
        /// "AB12"/null against current "ab12"/null is unchanged. Last "AB12" against a null current
        /// identity, because nothing is selected, is changed. Two nulls are unchanged. A null
        /// wrapper returns false.
        /// </summary>
        private static bool HasWindowIdentityChanged(WindowTaskPaneWrapper wrapper, CurrentWindowMessageIdentity currentIdentity)
        {
            if (wrapper == null)
            {
                return false;
            }
            if (string.Equals(wrapper.LastKnownItemEntryId, currentIdentity?.EntryId, StringComparison.OrdinalIgnoreCase))
            {
                return !string.Equals(wrapper.LastKnownItemSearchKeyHex, currentIdentity?.SearchKeyHex, StringComparison.OrdinalIgnoreCase);
            }
            return true;
        }

        /// <summary>
        /// Each known descriptor becomes a button with id "suggested_message_action.&lt;kind&gt;"
        /// and an instruction holding that kind's selection payload JSON.
        /// TryHandleDirectSuggestedActionAsync parses that payload back when the button is clicked.
        /// Kinds that NormalizeKind rejects, and kinds without a localized label, are dropped, so
        /// the result can be shorter than the input. Null or empty input returns the shared empty
        /// array.
        /// </summary>
        private IReadOnlyList<PaneConversationSuggestedAction> MapSuggestedMessageActions(IReadOnlyList<SuggestedMessageActionDescriptor> descriptors)
        {
            if (descriptors == null || descriptors.Count == 0)
            {
                return Array.Empty<PaneConversationSuggestedAction>();
            }
            string locale = addin.ResolveCurrentLocale();
            List<PaneConversationSuggestedAction> actions = new List<PaneConversationSuggestedAction>();
            for (int index = 0; index < descriptors.Count; index++)
            {
                SuggestedMessageActionDescriptor descriptor = descriptors[index];
                string normalizedKind = SuggestedMessageActionCatalog.NormalizeKind(descriptor?.Kind);
                if (normalizedKind != null)
                {
                    string label = SuggestedMessageActionLocalization.GetLabel(localizationCatalog, locale, normalizedKind);
                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        actions.Add(new PaneConversationSuggestedAction
                        {
                            Id = "suggested_message_action." + normalizedKind,
                            Label = label,
                            AgentInstruction = SuggestedMessageActionCatalog.CreateSelectionPayloadJson(normalizedKind)
                        });
                    }
                }
            }
            return actions;
        }

        /// <summary>
        /// Returns true only when it takes the click. That needs three things: the instruction
        /// parses as a selection payload, the catalog marks the kind for direct execution, and the
        /// normalized kind is in the list below. In every other case it returns false and leaves
        /// the click unhandled here.
        /// </summary>
        private async Task<bool> TryHandleDirectSuggestedActionAsync(BrowserTaskPaneControl source, WindowTaskPaneWrapper wrapper, string actionLabel, string agentInstruction)
        {
            if (source == null || wrapper == null || string.IsNullOrWhiteSpace(agentInstruction) || !TryParseSuggestedMessageActionSelectionPayload(agentInstruction, out SuggestedMessageActionSelectionPayload payload) || !SuggestedMessageActionCatalog.IsDirectExecutionKind(payload.ActionKind))
            {
                return false;
            }
            string normalizedActionKind = SuggestedMessageActionCatalog.NormalizeKind(payload.ActionKind);
            // The explicit list narrows IsDirectExecutionKind further. A kind the catalog treats
            // as direct but that is not listed here returns false.
            if (normalizedActionKind == "delete" || normalizedActionKind == "accept_meeting" || normalizedActionKind == "tentatively_accept_meeting" || normalizedActionKind == "decline_meeting" || normalizedActionKind == "decline_meeting_without_response" || normalizedActionKind == "remove_meeting_from_calendar")
            {
                API.Logger?.Info<string, string>("Task-pane direct suggested action requested. ActionKind={0}, Label={1}.", payload.ActionKind, (!string.IsNullOrWhiteSpace(actionLabel)) ? actionLabel : "<null>");
                // The tool call is built from the raw payload.ActionKind, not the normalized one.
                // True is returned even when the operation is dropped because another run is
                // active.
                await RunExclusivePaneOperationAsync(source, wrapper, "run-direct-suggested-action", (CancellationToken cancellationToken) => ExecuteDirectSuggestedActionAsync(source, wrapper, CreateDirectSuggestedActionToolCall(payload.ActionKind, actionLabel), cancellationToken)).ConfigureAwait(false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The token is checked first, so a stop that arrives before the action starts skips both
        /// paths. If the executor asks for approval, the call is only queued and the item is not
        /// touched. Otherwise it runs at once without a permission override.
        /// </summary>
        private async Task ExecuteDirectSuggestedActionAsync(BrowserTaskPaneControl source, WindowTaskPaneWrapper wrapper, AgentToolCall toolCall, CancellationToken cancellationToken)
        {
            if (source == null || wrapper == null || toolCall == null)
            {
                return;
            }
            cancellationToken.ThrowIfCancellationRequested();
            AgentToolApprovalRequest approvalRequest = this.simpleOutlookActionToolExecutor.GetPreExecutionApprovalRequest(toolCall);
            if (approvalRequest != null)
            {
                await QueueDirectSuggestedActionApprovalAsync(source, wrapper, toolCall, approvalRequest).ConfigureAwait(false);
                return;
            }
            await ExecuteApprovedDirectSuggestedActionAsync(source, wrapper, toolCall, grantPermissionOverride: false, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Approvals are keyed by ApprovalId, so a request reusing an id replaces the earlier
        /// entry. The conversation item stored here is the one that the cancel and expire paths
        /// later restate and reload.
        /// </summary>
        private async Task QueueDirectSuggestedActionApprovalAsync(BrowserTaskPaneControl source, WindowTaskPaneWrapper wrapper, AgentToolCall toolCall, AgentToolApprovalRequest approvalRequest)
        {
            if (source == null || wrapper == null || toolCall == null || approvalRequest == null)
            {
                return;
            }
            AgentConversationItem approvalConversationItem = BuildApprovalConversationItem(approvalRequest);
            PendingScriptToolApproval pendingApproval = new PendingScriptToolApproval
            {
                ApprovalId = approvalRequest.ApprovalId,
                PendingToolCalls = new AgentToolCall[1] { toolCall },
                ApprovalConversationItem = approvalConversationItem,
                RequestedActionKind = approvalRequest.ActionKind
            };
            wrapper.PendingScriptApprovals[approvalRequest.ApprovalId] = pendingApproval;
            wrapper.ConversationHistory.Add(approvalConversationItem);
            await AppendConversationItemToPaneAsync(source, approvalConversationItem).ConfigureAwait(false);
        }

        /// <summary>
        /// Clears the item's suggested actions before running the action, so the buttons disappear
        /// while it runs and a second click cannot repeat it. On failure the earlier actions are
        /// written back and a failure message is appended; a stop or an exception before the tool
        /// returns writes them back too before it propagates. On success they stay cleared. When
        /// grantPermissionOverride is true, the tool runs inside an approval scope for its
        /// permission kind.
        /// </summary>
        private async Task ExecuteApprovedDirectSuggestedActionAsync(BrowserTaskPaneControl source, WindowTaskPaneWrapper wrapper, AgentToolCall toolCall, bool grantPermissionOverride, CancellationToken cancellationToken)
        {
            Microsoft.Office.Interop.Outlook.Selection selection = null;
            object item = null;
            bool releaseItem = false;
            IReadOnlyList<SuggestedMessageActionDescriptor> existingActions = Array.Empty<SuggestedMessageActionDescriptor>();
            CurrentWindowMessageIdentity identity = null;
            bool actionsCleared = false;
            AgentToolResult executionResult = null;
            try
            {
                // When no item resolves, the method returns before anything is cleared. The
                // finally block still releases a selection that was obtained.
                if (!TryResolveCurrentWindowItem(wrapper, out selection, out item, out releaseItem))
                {
                    return;
                }
                identity = CreateCurrentWindowMessageIdentity(item);
                existingActions = SuggestedMessageActionsPropertyStore.ReadSuggestedActions(item);
                // The flag is set before the clear call, so an exception thrown during the
                // clearing itself also triggers a restore.
                actionsCleared = true;
                await ClearDirectSuggestedActionsAsync(source, item, identity).ConfigureAwait(false);
                if (grantPermissionOverride)
                {
                    // The approval scope is disposed as soon as the executor returns, so the
                    // override covers only this one call.
                    using (ScriptToolApprovalScope.Enter(GetPermissionActionKind(toolCall.Tool)))
                    {
                        executionResult = await this.simpleOutlookActionToolExecutor.ExecuteAsync(toolCall, AgentToolExecutionContext.Empty, cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    executionResult = await this.simpleOutlookActionToolExecutor.ExecuteAsync(toolCall, AgentToolExecutionContext.Empty, cancellationToken).ConfigureAwait(false);
                }
                if (executionResult != null && executionResult.Success)
                {
                    // For the tools this check selects, the item is flagged so that later
                    // refreshes pass suppressed=true to ApplyHostFallbacks.
                    if (ShouldSuppressMeetingFallbackAfterDirectAction(toolCall.Tool))
                    {
                        SuggestedMessageActionsPropertyStore.WriteMeetingFallbackSuppressed(item, suppressed: true);
                    }
                    return;
                }
                // A null result counts as a failure here, as does Success=false.
                await RestoreDirectSuggestedActionsAsync(source, item, identity, existingActions).ConfigureAwait(false);
                await AppendDirectSuggestedActionFailureAsync(wrapper, source, executionResult).ConfigureAwait(false);
            }
            catch when (actionsCleared && executionResult == null)
            {
                await RestoreDirectSuggestedActionsAsync(source, item, identity, existingActions).ConfigureAwait(false);
                throw;
            }
            finally
            {
                // Only the item taken from an Explorer selection is released here. An Inspector's
                // CurrentItem is left alone, and selection is null on that path.
                if (releaseItem)
                {
                    ReleaseComObject(item);
                }
                ReleaseComObject(selection);
            }
        }

        /// <summary>
        /// Returns the raw stored actions of the first selected item in an Explorer, or of the
        /// Inspector's current item. No selection, an unsupported window type, or any exception all
        /// yield an empty list.
        /// </summary>
        private static IReadOnlyList<SuggestedMessageActionDescriptor> ReadCurrentSuggestedMessageActionDescriptors(object window)
        {
            Microsoft.Office.Interop.Outlook.Explorer explorer = window as Microsoft.Office.Interop.Outlook.Explorer;
            if (explorer != null)
            {
                Microsoft.Office.Interop.Outlook.Selection selection = null;
                object selectedItem = null;
                try
                {
                    selection = explorer.Selection;
                    if (selection == null || selection.Count <= 0)
                    {
                        return Array.Empty<SuggestedMessageActionDescriptor>();
                    }
                    // Outlook Selection indexes are 1-based, so this is the first selected item.
                    selectedItem = selection[1];
                    return SuggestedMessageActionsPropertyStore.ReadSuggestedActions(selectedItem);
                }
                catch
                {
                    return Array.Empty<SuggestedMessageActionDescriptor>();
                }
                finally
                {
                    ReleaseComObject(selectedItem);
                    ReleaseComObject(selection);
                }
            }
            Microsoft.Office.Interop.Outlook.Inspector inspector = window as Microsoft.Office.Interop.Outlook.Inspector;
            if (inspector != null)
            {
                try
                {
                    return SuggestedMessageActionsPropertyStore.ReadSuggestedActions(inspector.CurrentItem);
                }
                catch
                {
                    return Array.Empty<SuggestedMessageActionDescriptor>();
                }
            }
            return Array.Empty<SuggestedMessageActionDescriptor>();
        }

        /// <summary>
        /// Adds the host fallbacks by passing the window's current message class and suppression
        /// flag to the catalog. Each of the two reads takes its own look at the selection.
        /// </summary>
        private static IReadOnlyList<SuggestedMessageActionDescriptor> ResolveEffectiveSuggestedMessageActionDescriptors(object window, IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            return SuggestedMessageActionCatalog.ApplyHostFallbacks(actions, ReadCurrentWindowMessageClass(window), ReadCurrentWindowMeetingFallbackSuppressed(window));
        }

        /// <summary>
        /// Does the same as the window variant but reads the message class and flag from an item
        /// the caller already holds. This is used after a restore, when the item is known.
        /// </summary>
        private static IReadOnlyList<SuggestedMessageActionDescriptor> ResolveEffectiveSuggestedMessageActionDescriptorsForItem(object item, IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            return SuggestedMessageActionCatalog.ApplyHostFallbacks(actions, OutlookItemIdentityReader.TryGetMessageClass(item), SuggestedMessageActionsPropertyStore.ReadMeetingFallbackSuppressed(item));
        }

        /// <summary>
        /// Follows the same Explorer-first, Inspector-second pattern. It yields null when nothing
        /// is selected or any read fails.
        /// </summary>
        private static string ReadCurrentWindowMessageClass(object window)
        {
            Microsoft.Office.Interop.Outlook.Explorer explorer = window as Microsoft.Office.Interop.Outlook.Explorer;
            if (explorer != null)
            {
                Microsoft.Office.Interop.Outlook.Selection selection = null;
                object selectedItem = null;
                try
                {
                    selection = explorer.Selection;
                    if (selection == null || selection.Count <= 0)
                    {
                        return null;
                    }
                    selectedItem = selection[1];
                    return OutlookItemIdentityReader.TryGetMessageClass(selectedItem);
                }
                catch
                {
                    return null;
                }
                finally
                {
                    ReleaseComObject(selectedItem);
                    ReleaseComObject(selection);
                }
            }
            Microsoft.Office.Interop.Outlook.Inspector inspector = window as Microsoft.Office.Interop.Outlook.Inspector;
            if (inspector != null)
            {
                try
                {
                    return OutlookItemIdentityReader.TryGetMessageClass(inspector.CurrentItem);
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Defaults to false, meaning not suppressed, when nothing is selected or the read fails.
        /// </summary>
        private static bool ReadCurrentWindowMeetingFallbackSuppressed(object window)
        {
            Microsoft.Office.Interop.Outlook.Explorer explorer = window as Microsoft.Office.Interop.Outlook.Explorer;
            if (explorer != null)
            {
                Microsoft.Office.Interop.Outlook.Selection selection = null;
                object selectedItem = null;
                try
                {
                    selection = explorer.Selection;
                    if (selection == null || selection.Count <= 0)
                    {
                        return false;
                    }
                    selectedItem = selection[1];
                    return SuggestedMessageActionsPropertyStore.ReadMeetingFallbackSuppressed(selectedItem);
                }
                catch
                {
                    return false;
                }
                finally
                {
                    ReleaseComObject(selectedItem);
                    ReleaseComObject(selection);
                }
            }
            Microsoft.Office.Interop.Outlook.Inspector inspector = window as Microsoft.Office.Interop.Outlook.Inspector;
            if (inspector != null)
            {
                try
                {
                    return SuggestedMessageActionsPropertyStore.ReadMeetingFallbackSuppressed(inspector.CurrentItem);
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// An event with neither id applies to every window. Otherwise a search-key match wins
        /// first, then an entry-id match, and both sides must be non-blank and compare
        /// case-insensitively. Example: event SearchKeyHex "0A1B" with current "0a1b" returns true
        /// whatever the entry ids are. A window with no readable identity returns false.
        /// </summary>
        private static bool CurrentWindowMatchesSuggestedMessageActionChange(object window, SuggestedMessageActionsChangedEventArgs e)
        {
            if (e == null || (string.IsNullOrWhiteSpace(e.EntryId) && string.IsNullOrWhiteSpace(e.SearchKeyHex)))
            {
                return true;
            }
            CurrentWindowMessageIdentity currentIdentity = ReadCurrentWindowMessageIdentity(window);
            if (currentIdentity == null)
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(e.SearchKeyHex) && !string.IsNullOrWhiteSpace(currentIdentity.SearchKeyHex) && string.Equals(currentIdentity.SearchKeyHex, e.SearchKeyHex, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return !string.IsNullOrWhiteSpace(e.EntryId) && !string.IsNullOrWhiteSpace(currentIdentity.EntryId) && string.Equals(currentIdentity.EntryId, e.EntryId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any COM failure yields null. HasWindowIdentityChanged then compares that null the same
        /// way as an empty selection.
        /// </summary>
        private static CurrentWindowMessageIdentity ReadCurrentWindowMessageIdentity(object window)
        {
            Microsoft.Office.Interop.Outlook.Explorer explorer = window as Microsoft.Office.Interop.Outlook.Explorer;
            if (explorer != null)
            {
                Microsoft.Office.Interop.Outlook.Selection selection = null;
                object selectedItem = null;
                try
                {
                    selection = explorer.Selection;
                    if (selection == null || selection.Count <= 0)
                    {
                        return null;
                    }
                    selectedItem = selection[1];
                    return CreateCurrentWindowMessageIdentity(selectedItem);
                }
                catch
                {
                    return null;
                }
                finally
                {
                    ReleaseComObject(selectedItem);
                    ReleaseComObject(selection);
                }
            }
            Microsoft.Office.Interop.Outlook.Inspector inspector = window as Microsoft.Office.Interop.Outlook.Inspector;
            if (inspector != null)
            {
                try
                {
                    return CreateCurrentWindowMessageIdentity(inspector.CurrentItem);
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// A non-null item always yields an identity object, even if both id readers return null.
        /// </summary>
        private static CurrentWindowMessageIdentity CreateCurrentWindowMessageIdentity(object item)
        {
            if (item == null)
            {
                return null;
            }
            return new CurrentWindowMessageIdentity
            {
                EntryId = OutlookItemIdentityReader.TryGetEntryId(item),
                SearchKeyHex = OutlookItemIdentityReader.TryGetSearchKeyHex(item)
            };
        }

        /// <summary>
        /// Unlike the read helpers, this method catches nothing, so COM failures reach the caller's
        /// try block. releaseItem is true only for an Explorer item. The selection is returned even
        /// when it is empty, so the caller's finally can release it.
        /// </summary>
        private static bool TryResolveCurrentWindowItem(WindowTaskPaneWrapper wrapper, out Microsoft.Office.Interop.Outlook.Selection selection, out object item, out bool releaseItem)
        {
            selection = null;
            item = null;
            releaseItem = false;
            if (wrapper?.Window is Microsoft.Office.Interop.Outlook.Explorer explorer)
            {
                selection = explorer.Selection;
                if (selection == null || selection.Count <= 0)
                {
                    return false;
                }
                item = selection[1];
                releaseItem = true;
                return item != null;
            }
            if (wrapper?.Window is Microsoft.Office.Interop.Outlook.Inspector inspector)
            {
                item = inspector.CurrentItem;
                return item != null;
            }
            return false;
        }

        /// <summary>
        /// Null is stored in the cache for this identity, the item's stored action list is emptied,
        /// and the pane's buttons are cleared.
        /// </summary>
        private async Task ClearDirectSuggestedActionsAsync(BrowserTaskPaneControl source, object item, CurrentWindowMessageIdentity identity)
        {
            if (item == null)
            {
                return;
            }
            string entryId = identity?.EntryId;
            string searchKeyHex = identity?.SearchKeyHex;
            this.suggestedMessageActionStateCache.Set(entryId, searchKeyHex, (IReadOnlyList<SuggestedMessageActionDescriptor>)null);
            SuggestedMessageActionsPropertyStore.ReplaceSuggestedActions(item, Array.Empty<SuggestedMessageActionDescriptor>());
            if (source != null)
            {
                await source.SetSuggestedMessageActionsAsync(Array.Empty<PaneConversationSuggestedAction>()).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The original list is written back to the item, and the meeting-fallback suppression is
        /// reset to false. The raw list is re-cached, and a change notification is raised with the
        /// item's ids. The item property and the notification get an empty array in place of null,
        /// while the cache gets the value as passed. The pane is sent the list with host fallbacks
        /// applied from the item itself.
        /// </summary>
        private async Task RestoreDirectSuggestedActionsAsync(BrowserTaskPaneControl source, object item, CurrentWindowMessageIdentity identity, IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            if (item == null)
            {
                return;
            }
            SuggestedMessageActionsPropertyStore.ReplaceSuggestedActions(item, actions ?? Array.Empty<SuggestedMessageActionDescriptor>());
            SuggestedMessageActionsPropertyStore.WriteMeetingFallbackSuppressed(item, suppressed: false);
            string entryId = identity?.EntryId;
            string searchKeyHex = identity?.SearchKeyHex;
            this.suggestedMessageActionStateCache.Set(entryId, searchKeyHex, actions);
            API.NotifySuggestedMessageActionsChanged(entryId, searchKeyHex, actions ?? Array.Empty<SuggestedMessageActionDescriptor>());
            if (source != null)
            {
                IReadOnlyList<SuggestedMessageActionDescriptor> effectiveActions = ResolveEffectiveSuggestedMessageActionDescriptorsForItem(item, actions);
                await source.SetSuggestedMessageActionsAsync(MapSuggestedMessageActions(effectiveActions)).ConfigureAwait(false);
            }
        }
    }
}
