/*
 * Manages compose-inspector conversations for the task pane manager, along with helpers for direct
 * suggested actions. When a conversation item carries inspector handles, the current turn is
 * captured as the seed of a per-handle session in composeInspectorSessions. Later items are then
 * mirrored into those sessions and into any open inspector panes. Transcript event ids are written
 * to and read from the draft item through DraftTranscriptPropertyStore on the UI thread, so an
 * inspector pane can rebuild its history from a pending session or from ids stored on the draft,
 * and can be reset to its seed. Explorer panes instead replay recent rows from the transcript
 * repository.
 */
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Skipper.Agent.AddIn.TaskPane
{
    internal sealed partial class WindowTaskPaneManager : IDisposable
    {
        /// <summary>
        /// Records a failed direct suggested action as an assistant final answer. The item is added
        /// to the wrapper's history before it is rendered in the pane that raised the action, which
        /// keeps history and pane in step. A null wrapper or source records nothing.
        /// </summary>
        private async Task AppendDirectSuggestedActionFailureAsync(
            WindowTaskPaneWrapper wrapper,
            BrowserTaskPaneControl source,
            AgentToolResult result)
        {
            if (wrapper == null || source == null)
            {
                return;
            }

            var failureItem = new AgentConversationItem
            {
                Kind = AgentConversationItemKind.AssistantResponse,
                AssistantKind = AgentTurnKind.FinalAnswer,
                VisibleText = ReadDirectSuggestedActionFailureText(result)
            };
            wrapper.ConversationHistory.Add(failureItem);
            await AppendConversationItemToPaneAsync(source, failureItem).ConfigureAwait(false);
        }

        /// <summary>
        /// Picks the failure text in three steps: the "error" string from the JSON output, then the
        /// result summary, then a fixed message. For example, OutputText {"error":" Item not found
        /// "} gives "Item not found". Output that is not a JSON object, such as "oops", makes Parse
        /// throw; the catch swallows that, and the summary is used if it is not blank.
        /// </summary>
        private static string ReadDirectSuggestedActionFailureText(AgentToolResult result)
        {
            string error = null;
            if (!string.IsNullOrWhiteSpace(result?.OutputText))
            {
                try
                {
                    // A missing "error" key yields null here, which leaves the summary and
                    // fixed-text fallbacks in play.
                    error = JObject.Parse(result.OutputText).Value<string>("error");
                }
                catch
                {
                    // Ignore malformed payloads and fall back to the tool summary.
                }
            }

            if (!string.IsNullOrWhiteSpace(error))
            {
                return error.Trim();
            }

            if (!string.IsNullOrWhiteSpace(result?.ResultSummary))
            {
                return result.ResultSummary.Trim();
            }

            return "The suggested action could not be completed.";
        }

        /// <summary>
        /// True only for accept, tentative accept and remove-from-calendar. The name is compared
        /// after trimming and lower-casing, so " Accept_Meeting " matches. A null name becomes
        /// empty and yields false, and both decline tools also yield false.
        /// </summary>
        private static bool ShouldSuppressMeetingFallbackAfterDirectAction(string toolName)
        {
            var normalizedToolName = (toolName ?? string.Empty).Trim().ToLowerInvariant();
            return normalizedToolName == "accept_meeting" ||
                normalizedToolName == "tentatively_accept_meeting" ||
                normalizedToolName == "remove_meeting_from_calendar";
        }

        /// <summary>
        /// Recognises an approval raised by a direct suggested action: there is no Request object,
        /// exactly one pending tool call, and that call names a tool. A null PendingToolCalls makes
        /// the Count comparison false, so the [0] index is never reached.
        /// </summary>
        private static bool IsDirectSuggestedActionApproval(PendingScriptToolApproval pendingApproval)
        {
            return pendingApproval != null &&
                pendingApproval.Request == null &&
                pendingApproval.PendingToolCalls?.Count == 1 &&
                !string.IsNullOrWhiteSpace(pendingApproval.PendingToolCalls[0]?.Tool);
        }

        /// <summary>
        /// Turns an approval request into an assistant message with two actions. Their ids are
        /// built from ApprovalId through PendingScriptToolApproval, so a click can be matched back
        /// to this request. Blank labels fall back to the localized approve-once and cancel
        /// strings. A null request returns null.
        /// </summary>
        private static AgentConversationItem BuildApprovalConversationItem(AgentToolApprovalRequest approvalRequest)
        {
            if (approvalRequest == null)
            {
                return null;
            }

            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.AssistantResponse,
                AssistantKind = AgentTurnKind.FinalAnswer,
                VisibleText = approvalRequest.PromptMarkdown,
                PaneFooterHtml = approvalRequest.PromptFooterHtml,
                SuggestedActions = new[]
                {
                    new AgentSuggestedAction
                    {
                        Id = PendingScriptToolApproval.CreateApproveActionId(approvalRequest.ApprovalId),
                        Label = string.IsNullOrWhiteSpace(approvalRequest.ApproveActionLabel)
                            ? API.GetLocalizedString("Pane.Approval.ApproveOnce")
                            : approvalRequest.ApproveActionLabel
                    },
                    new AgentSuggestedAction
                    {
                        Id = PendingScriptToolApproval.CreateCancelActionId(approvalRequest.ApprovalId),
                        Label = string.IsNullOrWhiteSpace(approvalRequest.CancelActionLabel)
                            ? API.GetLocalizedString("Options.Button.Cancel")
                            : approvalRequest.CancelActionLabel
                    }
                }
            };
        }

        /// <summary>
        /// Builds the single tool call for a direct suggested action. The call id is
        /// "suggested_message_action." plus the normalized kind, so kind "delete" gives id
        /// "suggested_message_action.delete" and tool "delete_item". The display text is the
        /// trimmed label, or the normalized kind when the label is blank. Unsupported kinds throw
        /// from the tool-name mapping.
        /// </summary>
        private static AgentToolCall CreateDirectSuggestedActionToolCall(string actionKind, string actionLabel)
        {
            var normalizedActionKind = SuggestedMessageActionCatalog.NormalizeKind(actionKind);
            return new AgentToolCall
            {
                CallId = "suggested_message_action." + normalizedActionKind,
                Tool = MapDirectSuggestedActionToToolName(normalizedActionKind),
                DisplayText = string.IsNullOrWhiteSpace(actionLabel)
                    ? normalizedActionKind
                    : actionLabel.Trim(),
                Purpose = "Run the workflow-owned direct suggested message action on the current Outlook item.",
                Arguments = new JObject()
            };
        }

        /// <summary>
        /// Normalizes the kind again, so callers may pass raw kinds. Only "delete" is renamed, to
        /// "delete_item"; the five meeting kinds map to tools with the same name. Any other kind
        /// throws InvalidOperationException.
        /// </summary>
        private static string MapDirectSuggestedActionToToolName(string actionKind)
        {
            switch (SuggestedMessageActionCatalog.NormalizeKind(actionKind))
            {
                case "delete":
                    return "delete_item";
                case "accept_meeting":
                    return "accept_meeting";
                case "tentatively_accept_meeting":
                    return "tentatively_accept_meeting";
                case "decline_meeting":
                    return "decline_meeting";
                case "decline_meeting_without_response":
                    return "decline_meeting_without_response";
                case "remove_meeting_from_calendar":
                    return "remove_meeting_from_calendar";
                default:
                    throw new InvalidOperationException("Unsupported direct suggested message action.");
            }
        }

        /// <summary>
        /// Chooses the permission kind for a tool after trimming and lower-casing its name. Accept,
        /// tentative accept and decline map to SendOutlookItems. Delete, decline without response
        /// and calendar removal map to DeleteOutlookItemsOrFolders. Unknown or null names also get
        /// SendOutlookItems.
        /// </summary>
        private static PermissionActionKind GetPermissionActionKind(string toolName)
        {
            switch ((toolName ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "accept_meeting":
                case "tentatively_accept_meeting":
                case "decline_meeting":
                    return PermissionActionKind.SendOutlookItems;
                case "delete_item":
                case "decline_meeting_without_response":
                case "remove_meeting_from_calendar":
                    return PermissionActionKind.DeleteOutlookItemsOrFolders;
                default:
                    return PermissionActionKind.SendOutlookItems;
            }
        }

        /// <summary>
        /// Accepts pane JSON only when it deserializes, its Kind equals "suggested_message_action"
        /// ignoring case, and ActionKind normalizes to a non-blank value. Blank input or a
        /// deserializer exception returns false with payload null. When the kind checks fail after
        /// deserialization, false is returned while payload still holds the parsed object.
        /// </summary>
        private static bool TryParseSuggestedMessageActionSelectionPayload(
            string json,
            out SuggestedMessageActionSelectionPayload payload)
        {
            payload = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                payload = JsonSerialization.Deserialize<SuggestedMessageActionSelectionPayload>(json);
            }
            catch
            {
                return false;
            }

            return payload != null &&
                string.Equals(payload.Kind, "suggested_message_action", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(SuggestedMessageActionCatalog.NormalizeKind(payload.ActionKind));
        }

        /// <summary>
        /// Shows a transient status line in the pane for a provider stream event. Events that
        /// produce no text are ignored, so the pane keeps its current status.
        /// </summary>
        private async Task ShowProviderStreamStatusAsync(
            BrowserTaskPaneControl source,
            ProviderStreamEvent streamEvent)
        {
            if (source == null || streamEvent == null)
            {
                return;
            }

            var statusText = NormalizeProviderStreamStatusText(streamEvent);
            if (string.IsNullOrWhiteSpace(statusText))
            {
                return;
            }

            await source.ShowTransientStatusAsync(statusText, string.Empty, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Lifecycle events map to the localized "thinking" title in the current locale, whatever
        /// text they carry. StatusText events pass their own text through when it is not blank.
        /// Every other case returns null, which the caller treats as nothing to show.
        /// </summary>
        private string NormalizeProviderStreamStatusText(ProviderStreamEvent streamEvent)
        {
            if (streamEvent == null)
            {
                return null;
            }

            if (streamEvent.Kind == ProviderStreamEventKind.Lifecycle)
            {
                return localizationCatalog.GetString(
                    addin.ResolveCurrentLocale(),
                    "Pane.Status.ThinkingTitle");
            }

            if (!string.IsNullOrWhiteSpace(streamEvent.Text) &&
                streamEvent.Kind == ProviderStreamEventKind.StatusText)
            {
                return streamEvent.Text;
            }

            return null;
        }

        /// <summary>
        /// For each inspector handle carried by the item, registers or reuses a session seeded with
        /// the current turn and its transcript ids, adds it to activeComposeSessions, then shows
        /// that inspector's pane. The seed slice and id list are built once and shared by every
        /// handle. Nothing happens when the item carries no handles.
        /// </summary>
        private async Task CaptureComposeInspectorSessionsAsync(
            WindowTaskPaneWrapper sourceWrapper,
            AgentConversationItem conversationItem,
            List<ComposeInspectorSessionState> activeComposeSessions)
        {
            if (sourceWrapper == null || conversationItem == null || activeComposeSessions == null)
            {
                return;
            }

            var inspectorHandles = GetComposeInspectorHandles(conversationItem);
            if (inspectorHandles.Count == 0)
            {
                return;
            }

            // The seed runs from the latest user message to the end of the source history, so it
            // includes the exchange that produced the handoff.
            var seedConversation = BuildCurrentTurnSlice(sourceWrapper.ConversationHistory);
            var seedTranscriptEventIds = ExtractTranscriptEventIds(seedConversation);
            for (var index = 0; index < inspectorHandles.Count; index++)
            {
                var session = RegisterComposeInspectorSession(
                    inspectorHandles[index],
                    seedConversation,
                    seedTranscriptEventIds);
                // The Contains check stops the same session from being listed twice, whether a
                // handle repeats or the session was captured earlier in the turn.
                if (session != null && !activeComposeSessions.Contains(session))
                {
                    activeComposeSessions.Add(session);
                }

                await EnsureComposeInspectorPaneVisibleAsync(inspectorHandles[index]).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Mirrors one new item into each active session that does not hold it yet, and records the
        /// item's transcript id in that session. If the inspector already has a wrapper, the item
        /// is also added to that wrapper's history, its id is persisted on the draft, and it is
        /// rendered in the pane. Sessions without a wrapper still collect the item, so it is
        /// present when that pane later hydrates from the session.
        /// </summary>
        private async Task SyncComposeInspectorSessionsAsync(
            IReadOnlyList<ComposeInspectorSessionState> activeComposeSessions,
            AgentConversationItem conversationItem)
        {
            if (activeComposeSessions == null || conversationItem == null)
            {
                return;
            }

            for (var index = 0; index < activeComposeSessions.Count; index++)
            {
                var session = activeComposeSessions[index];
                if (session == null || session.Contains(conversationItem))
                {
                    continue;
                }

                session.Add(conversationItem);
                if (conversationItem.TranscriptEventId.HasValue)
                {
                    session.AddTranscriptEventId(conversationItem.TranscriptEventId.Value);
                }

                // The history Contains check stops an item that is already in the inspector's
                // history from being persisted or rendered a second time.
                if (wrappers.TryGetValue(session.InspectorHandle, out var inspectorWrapper) &&
                    !inspectorWrapper.ConversationHistory.Contains(conversationItem))
                {
                    inspectorWrapper.ConversationHistory.Add(conversationItem);
                    await PersistInspectorTranscriptIdAsync(inspectorWrapper, conversationItem).ConfigureAwait(false);
                    await AppendConversationItemToPaneAsync(
                        inspectorWrapper.TaskPaneControl,
                        conversationItem).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns the items from the last user message to the end, skipping nulls. For example,
        /// [user A, reply, user B, tool, reply] gives [user B, tool, reply]. With no user message,
        /// turnStartIndex stays 0 and the whole history is returned.
        /// </summary>
        private static List<AgentConversationItem> BuildCurrentTurnSlice(
            IReadOnlyList<AgentConversationItem> conversationHistory)
        {
            var slice = new List<AgentConversationItem>();
            if (conversationHistory == null || conversationHistory.Count == 0)
            {
                return slice;
            }

            var turnStartIndex = 0;
            // Scanning backwards finds the latest user message, not the first.
            for (var index = conversationHistory.Count - 1; index >= 0; index--)
            {
                var item = conversationHistory[index];
                if (item != null && item.Kind == AgentConversationItemKind.UserMessage)
                {
                    turnStartIndex = index;
                    break;
                }
            }

            for (var index = turnStartIndex; index < conversationHistory.Count; index++)
            {
                var item = conversationHistory[index];
                if (item != null)
                {
                    slice.Add(item);
                }
            }

            return slice;
        }

        /// <summary>
        /// Collects distinct transcript ids in the order first seen, skipping items without an id.
        /// For example, ids 5, 7, 5 give [5, 7]. A null list gives an empty result.
        /// </summary>
        private static List<long> ExtractTranscriptEventIds(
            IReadOnlyList<AgentConversationItem> conversationItems)
        {
            var result = new List<long>();
            if (conversationItems == null)
            {
                return result;
            }

            foreach (var item in conversationItems)
            {
                if (item?.TranscriptEventId != null && !result.Contains(item.TranscriptEventId.Value))
                {
                    result.Add(item.TranscriptEventId.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets or creates the session keyed by the inspector handle, then calls EnsureSeed with
        /// the slice and ids. If the inspector already has a wrapper, its HasHydratedConversation
        /// flag is cleared, marking its history as not yet hydrated from the session. A zero handle
        /// returns null, which callers skip.
        /// </summary>
        private ComposeInspectorSessionState RegisterComposeInspectorSession(
            IntPtr inspectorHandle,
            IReadOnlyList<AgentConversationItem> seedConversation,
            IReadOnlyList<long> transcriptEventIds)
        {
            if (inspectorHandle == IntPtr.Zero)
            {
                return null;
            }

            if (!composeInspectorSessions.TryGetValue(inspectorHandle, out var session))
            {
                session = new ComposeInspectorSessionState(inspectorHandle);
                composeInspectorSessions[inspectorHandle] = session;
            }

            session.EnsureSeed(seedConversation, transcriptEventIds);
            if (wrappers.TryGetValue(inspectorHandle, out var existingWrapper))
            {
                existingWrapper.HasHydratedConversation = false;
            }

            return session;
        }

        /// <summary>
        /// Hands the job of showing the pane to PostToUiThread. The inspector is looked up again
        /// inside that callback and skipped if it is no longer found. When a wrapper exists for the
        /// handle, the returned task is its history load; otherwise a completed task is returned.
        /// </summary>
        private Task EnsureComposeInspectorPaneVisibleAsync(IntPtr inspectorHandle)
        {
            if (inspectorHandle == IntPtr.Zero)
            {
                return Task.CompletedTask;
            }

            API.PostToUiThread(() =>
            {
                var inspector = FindInspectorByHandle(inspectorHandle);
                if (inspector == null)
                {
                    return;
                }

                SetVisibleForContext(inspector, true);
            }, "ShowComposeInspectorPane");

            if (wrappers.TryGetValue(inspectorHandle, out var wrapper))
            {
                return EnsureConversationHistoryLoadedAsync(wrapper);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds an inspector pane's history in one of two ways. With a pending session, the
        /// pane's current items are merged into the session, the history is replaced by the
        /// session's items, the draft's seed ids are appended, and its transcript ids are replaced.
        /// Without a session, ids stored on the draft are read and the repository records are
        /// mapped in stored order. Returns true when anything was loaded.
        /// </summary>
        private bool TryHydrateInspectorConversation(WindowTaskPaneWrapper wrapper)
        {
            if (wrapper == null || wrapper.SurfaceKind != TranscriptSurfaceKind.Inspector)
            {
                return false;
            }

            if (composeInspectorSessions.TryGetValue(wrapper.WindowHandle, out var session))
            {
                // The merge happens before Clear, so items already in the pane are kept in the
                // session when the history is replaced.
                session.AddRange(wrapper.ConversationHistory);
                wrapper.ConversationHistory.Clear();
                wrapper.ConversationHistory.AddRange(session.ConversationItems);
                PersistInspectorSeedTranscriptIds(wrapper, session.SeedTranscriptEventIds);
                ReplaceInspectorTranscriptIds(wrapper, session.TranscriptEventIds);
                API.Logger?.Info(
                    "Hydrated inspector pane from pending compose session seed. WindowHandle={0}, ConversationItems={1}.",
                    wrapper.WindowHandle,
                    wrapper.ConversationHistory.Count);
                return true;
            }

            var transcriptEventIds = ReadInspectorDraftTranscriptIds(wrapper);
            if (transcriptEventIds.Count == 0)
            {
                return false;
            }

            // Keying the records by id lets the loop below keep the order stored on the draft,
            // whatever order the repository returns. Ids with no record, and records that do not
            // map to an item, are skipped.
            var records = transcriptEventRepository.ReadByIds(transcriptEventIds)
                .ToDictionary(record => record.TranscriptEventId);
            for (var index = 0; index < transcriptEventIds.Count; index++)
            {
                if (records.TryGetValue(transcriptEventIds[index], out var record))
                {
                    var conversationItem = MapTranscriptRecordToConversationItem(record);
                    if (conversationItem != null)
                    {
                        wrapper.ConversationHistory.Add(conversationItem);
                    }
                }
            }

            API.Logger?.Info(
                "Hydrated inspector pane from draft transcript ids. WindowHandle={0}, TranscriptIds={1}, ConversationItems={2}.",
                wrapper.WindowHandle,
                transcriptEventIds.Count,
                wrapper.ConversationHistory.Count);
            return wrapper.ConversationHistory.Count > 0;
        }

        /// <summary>
        /// Appends ids to the draft item's stored transcript list on the UI thread. Wrappers that
        /// are not inspectors, and null or empty id lists, do nothing. CurrentItem is released in
        /// finally even if the append throws.
        /// </summary>
        private void PersistInspectorTranscriptIds(
            WindowTaskPaneWrapper wrapper,
            IReadOnlyList<long> transcriptEventIds)
        {
            if (wrapper == null || wrapper.SurfaceKind != TranscriptSurfaceKind.Inspector)
            {
                return;
            }

            if (transcriptEventIds == null || transcriptEventIds.Count == 0)
            {
                return;
            }

            API.InvokeOnUiThread(() =>
            {
                var inspector = wrapper.Window as Inspector;
                object currentItem = null;
                try
                {
                    currentItem = inspector?.CurrentItem;
                    DraftTranscriptPropertyStore.AppendTranscriptEventIds(currentItem, transcriptEventIds);
                }
                finally
                {
                    ReleaseComObject(currentItem);
                }

                return true;
            }, "PersistInspectorDraftTranscriptIds");
        }

        /// <summary>
        /// Runs the synchronous replace on a thread-pool thread, which then marshals onto the UI
        /// thread, so the calling async method awaits instead of blocking. Wrappers that are not
        /// inspectors return at once.
        /// </summary>
        private async Task ReplaceInspectorTranscriptIdsAsync(
            WindowTaskPaneWrapper wrapper,
            IReadOnlyList<long> transcriptEventIds)
        {
            if (wrapper == null || wrapper.SurfaceKind != TranscriptSurfaceKind.Inspector)
            {
                return;
            }

            await Task.Run(() => ReplaceInspectorTranscriptIds(wrapper, transcriptEventIds)).ConfigureAwait(false);
        }

        /// <summary>
        /// Overwrites the draft's stored transcript id list on the UI thread. Unlike the append
        /// methods, it has no empty check, so null or empty lists are passed to the store as well.
        /// </summary>
        private void ReplaceInspectorTranscriptIds(
            WindowTaskPaneWrapper wrapper,
            IReadOnlyList<long> transcriptEventIds)
        {
            if (wrapper == null || wrapper.SurfaceKind != TranscriptSurfaceKind.Inspector)
            {
                return;
            }

            API.InvokeOnUiThread(() =>
            {
                var inspector = wrapper.Window as Inspector;
                object currentItem = null;
                try
                {
                    currentItem = inspector?.CurrentItem;
                    DraftTranscriptPropertyStore.ReplaceTranscriptEventIds(currentItem, transcriptEventIds);
                }
                finally
                {
                    ReleaseComObject(currentItem);
                }

                return true;
            }, "ReplaceInspectorDraftTranscriptIds");
        }

        /// <summary>
        /// Appends to the draft's separate seed id list, which
        /// ResetInspectorConversationToSeedAsync reads back when no session is pending. Null or
        /// empty lists are skipped.
        /// </summary>
        private void PersistInspectorSeedTranscriptIds(
            WindowTaskPaneWrapper wrapper,
            IReadOnlyList<long> transcriptEventIds)
        {
            if (wrapper == null || wrapper.SurfaceKind != TranscriptSurfaceKind.Inspector)
            {
                return;
            }

            if (transcriptEventIds == null || transcriptEventIds.Count == 0)
            {
                return;
            }

            API.InvokeOnUiThread(() =>
            {
                var inspector = wrapper.Window as Inspector;
                object currentItem = null;
                try
                {
                    currentItem = inspector?.CurrentItem;
                    DraftTranscriptPropertyStore.AppendSeedTranscriptEventIds(currentItem, transcriptEventIds);
                }
                finally
                {
                    ReleaseComObject(currentItem);
                }

                return true;
            }, "PersistInspectorDraftSeedTranscriptIds");
        }

        /// <summary>
        /// Reads the draft's stored transcript ids on the UI thread into a new list. A wrapper that
        /// is not an inspector, or a null result, gives an empty list, so callers can test Count
        /// without a null check.
        /// </summary>
        private List<long> ReadInspectorDraftTranscriptIds(WindowTaskPaneWrapper wrapper)
        {
            if (wrapper == null || wrapper.SurfaceKind != TranscriptSurfaceKind.Inspector)
            {
                return new List<long>();
            }

            return API.InvokeOnUiThread(() =>
            {
                var inspector = wrapper.Window as Inspector;
                object currentItem = null;
                try
                {
                    currentItem = inspector?.CurrentItem;
                    return new List<long>(DraftTranscriptPropertyStore.ReadTranscriptEventIds(currentItem));
                }
                finally
                {
                    ReleaseComObject(currentItem);
                }
            }, "ReadInspectorDraftTranscriptIds") ?? new List<long>();
        }

        /// <summary>
        /// Same as the transcript id read, but for the seed id list.
        /// </summary>
        private List<long> ReadInspectorDraftSeedTranscriptIds(WindowTaskPaneWrapper wrapper)
        {
            if (wrapper == null || wrapper.SurfaceKind != TranscriptSurfaceKind.Inspector)
            {
                return new List<long>();
            }

            return API.InvokeOnUiThread(() =>
            {
                var inspector = wrapper.Window as Inspector;
                object currentItem = null;
                try
                {
                    currentItem = inspector?.CurrentItem;
                    return new List<long>(DraftTranscriptPropertyStore.ReadSeedTranscriptEventIds(currentItem));
                }
                finally
                {
                    ReleaseComObject(currentItem);
                }
            }, "ReadInspectorDraftSeedTranscriptIds") ?? new List<long>();
        }

        /// <summary>
        /// Resets an inspector conversation to its seed, taking the first source that applies: the
        /// pending session, reset in place; seed ids stored on the draft, mapped through the
        /// repository; or the first user exchange in the pane's own history. The history is then
        /// replaced, the draft's transcript ids are rewritten to match, and the pane reloads.
        /// </summary>
        private async Task ResetInspectorConversationToSeedAsync(
            BrowserTaskPaneControl source,
            WindowTaskPaneWrapper wrapper)
        {
            if (source == null || wrapper == null || wrapper.SurfaceKind != TranscriptSurfaceKind.Inspector)
            {
                return;
            }

            var resetConversation = new List<AgentConversationItem>();
            var resetTranscriptEventIds = new List<long>();

            if (composeInspectorSessions.TryGetValue(wrapper.WindowHandle, out var session))
            {
                // ResetToSeed changes the session itself, so later syncs into this session start
                // from the seed.
                session.ResetToSeed();
                resetConversation.AddRange(session.ConversationItems);
                resetTranscriptEventIds.AddRange(session.TranscriptEventIds);
            }
            else
            {
                var seedTranscriptEventIds = ReadInspectorDraftSeedTranscriptIds(wrapper);
                if (seedTranscriptEventIds.Count > 0)
                {
                    var records = transcriptEventRepository.ReadByIds(seedTranscriptEventIds)
                        .ToDictionary(record => record.TranscriptEventId);
                    for (var index = 0; index < seedTranscriptEventIds.Count; index++)
                    {
                        if (records.TryGetValue(seedTranscriptEventIds[index], out var record))
                        {
                            var conversationItem = MapTranscriptRecordToConversationItem(record);
                            if (conversationItem != null)
                            {
                                resetConversation.Add(conversationItem);
                            }
                        }
                    }

                    // Every stored seed id is kept, even one whose record was missing or
                    // unmappable, so the draft keeps the full seed list.
                    resetTranscriptEventIds.AddRange(seedTranscriptEventIds);
                }
                else
                {
                    // In the fallback, ids are taken from the items actually kept, so the draft
                    // ids match the reset history.
                    resetConversation.AddRange(BuildInspectorSeedFallback(wrapper.ConversationHistory));
                    resetTranscriptEventIds.AddRange(ExtractTranscriptEventIds(resetConversation));
                }
            }

            wrapper.ConversationHistory.Clear();
            wrapper.ConversationHistory.AddRange(resetConversation);
            // The draft ids are rewritten before the pane reloads, so stored ids and displayed
            // history agree once the pane shows the reset.
            await ReplaceInspectorTranscriptIdsAsync(wrapper, resetTranscriptEventIds).ConfigureAwait(false);
            await source.LoadConversationAsync(wrapper.ConversationHistory).ConfigureAwait(false);

            API.Logger?.Info(
                "Reset inspector compose conversation to its draft-scoped seed. WindowHandle={0}, ConversationItems={1}, TranscriptIds={2}.",
                wrapper.WindowHandle,
                wrapper.ConversationHistory.Count,
                resetTranscriptEventIds.Count);
        }

        /// <summary>
        /// Returns the first user message and everything after it, up to but not including the
        /// second user message, skipping nulls. For example, [reply0, user A, reply1, user B,
        /// reply2] gives [user A, reply1]. With no user message the whole history is returned; with
        /// only one, everything from it to the end.
        /// </summary>
        private static List<AgentConversationItem> BuildInspectorSeedFallback(
            IReadOnlyList<AgentConversationItem> conversationHistory)
        {
            var result = new List<AgentConversationItem>();
            if (conversationHistory == null || conversationHistory.Count == 0)
            {
                return result;
            }

            var firstSeedIndex = -1;
            var followingUserIndex = -1;
            for (var index = 0; index < conversationHistory.Count; index++)
            {
                var item = conversationHistory[index];
                if (item == null || item.Kind != AgentConversationItemKind.UserMessage)
                {
                    continue;
                }

                if (firstSeedIndex < 0)
                {
                    firstSeedIndex = index;
                    continue;
                }

                followingUserIndex = index;
                break;
            }

            var startIndex = firstSeedIndex >= 0 ? firstSeedIndex : 0;
            var endExclusive = followingUserIndex >= 0 ? followingUserIndex : conversationHistory.Count;
            for (var index = startIndex; index < endExclusive; index++)
            {
                var item = conversationHistory[index];
                if (item != null)
                {
                    result.Add(item);
                }
            }

            return result;
        }

        private static IReadOnlyList<IntPtr> GetComposeInspectorHandles(AgentConversationItem conversationItem)
        {
            return InspectorHandoffToolResultReader.ReadInspectorHandles(conversationItem);
        }

        /// <summary>
        /// Walks Application.Inspectors and compares each window handle with the one requested,
        /// returning the first match or null. The collection is released in finally, and the
        /// returned inspector is left for the caller to use.
        /// </summary>
        private static Inspector FindInspectorByHandle(IntPtr inspectorHandle)
        {
            Inspectors inspectors = null;
            try
            {
                inspectors = API.Application?.Inspectors;
                if (inspectors == null)
                {
                    return null;
                }

                foreach (Inspector inspector in inspectors)
                {
                    if (inspector != null &&
                        OutlookWindowInterop.GetWindowHandle(inspector) == inspectorHandle)
                    {
                        return inspector;
                    }
                }

                return null;
            }
            finally
            {
                ReleaseComObject(inspectors);
            }
        }

        /// <summary>
        /// True when a pending session exists for the inspector's window handle, or when the draft
        /// item carries stored transcript ids. The session check comes first, so CurrentItem is
        /// read only when no session matches. The item is released in finally.
        /// </summary>
        private bool HasInspectorComposeHistory(Inspector inspector)
        {
            if (inspector == null)
            {
                return false;
            }

            var handle = OutlookWindowInterop.GetWindowHandle(inspector);
            if (handle != IntPtr.Zero && composeInspectorSessions.ContainsKey(handle))
            {
                return true;
            }

            object currentItem = null;
            try
            {
                currentItem = inspector.CurrentItem;
                return DraftTranscriptPropertyStore.ReadTranscriptEventIds(currentItem).Count > 0;
            }
            finally
            {
                ReleaseComObject(currentItem);
            }
        }

        /// <summary>
        /// Clears the wrapper's history and refills it. Inspector panes load only from a pending
        /// session or from draft ids, and otherwise stay empty after logging. Any other surface
        /// takes the Explorer path.
        /// </summary>
        private void HydrateConversationHistory(WindowTaskPaneWrapper wrapper)
        {
            if (wrapper == null)
            {
                return;
            }

            wrapper.ConversationHistory.Clear();
            if (wrapper.SurfaceKind == TranscriptSurfaceKind.Inspector)
            {
                if (TryHydrateInspectorConversation(wrapper))
                {
                    return;
                }

                API.Logger?.Info("No persisted or pending Skipper compose session was found for inspector pane replay.");
                return;
            }

            // Loads up to ExplorerTranscriptReplayLimit recent visible Explorer rows. Rows that do
            // not map to an item are dropped, so the logged item count can be lower than the row
            // count.
            var rows = transcriptEventRepository.ListRecentVisibleConversation(
                TranscriptSurfaceKind.Explorer,
                ExplorerTranscriptReplayLimit);
            for (var index = 0; index < rows.Count; index++)
            {
                var item = MapTranscriptRecordToConversationItem(rows[index]);
                if (item != null)
                {
                    wrapper.ConversationHistory.Add(item);
                }
            }

            API.Logger?.Info(
                "Loaded persisted Explorer transcript rows for pane replay. Rows={0}, ConversationItems={1}.",
                rows.Count,
                wrapper.ConversationHistory.Count);
        }
    }
}
