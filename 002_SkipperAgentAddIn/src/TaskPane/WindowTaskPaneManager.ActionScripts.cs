using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Scripting;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.TaskPane
{
    internal sealed partial class WindowTaskPaneManager : IDisposable
    {
        private const string SuggestedMessageActionIdPrefix = "suggested_message_action.";
        private const string ChoiceActionIdPrefix = "question.choice:";

        /// <summary>
        /// The opening lines shared by the meeting scripts: a meeting request leads to its calendar
        /// entry, an appointment stands for itself.
        /// </summary>
        private const string MeetingScriptPreamble =
            "var meeting = CurrentItem as Outlook.MeetingItem;\n" +
            "var appointment = CurrentItem as Outlook.AppointmentItem ?? meeting?.GetAssociatedAppointment(false);\n";

        private const string RequireMeetingScriptLine =
            "if (appointment == null) throw new InvalidOperationException(\"The current item is not a meeting.\");\n";

        /// <summary>
        /// Suggested-action scripts run through the run_csharp_script executor, which validates,
        /// compiles and runs them like the model's scripts.
        /// </summary>
        private readonly RunCSharpScriptToolExecutor suggestedActionScriptExecutor = new RunCSharpScriptToolExecutor();

        /// <summary>
        /// The delete and meeting-reply message actions ("suggested_message_action.&lt;kind&gt;" with a
        /// direct-execution kind) are built in: each has a fixed script that acts on the pane's
        /// current item. Any other id has none.
        /// </summary>
        private static bool TryBuildBuiltInSuggestedMessageActionText(string actionId, out string actionText)
        {
            var kind = actionId != null && actionId.StartsWith(SuggestedMessageActionIdPrefix, StringComparison.Ordinal)
                ? SuggestedMessageActionCatalog.NormalizeKind(actionId.Substring(SuggestedMessageActionIdPrefix.Length))
                : null;
            switch (kind)
            {
                case SuggestedMessageActionCatalog.Delete:
                    actionText =
                        "if (CurrentItem == null) throw new InvalidOperationException(\"There is no current item.\");\n" +
                        "CurrentItem.GuardedDelete();\n" +
                        "Log(\"Deleted the current item.\");";
                    return true;
                case SuggestedMessageActionCatalog.AcceptMeeting:
                case SuggestedMessageActionCatalog.TentativelyAcceptMeeting:
                case SuggestedMessageActionCatalog.DeclineMeeting:
                    var response = kind == SuggestedMessageActionCatalog.AcceptMeeting ? "olMeetingAccepted"
                        : kind == SuggestedMessageActionCatalog.TentativelyAcceptMeeting ? "olMeetingTentative"
                        : "olMeetingDeclined";
                    actionText = MeetingScriptPreamble + RequireMeetingScriptLine +
                        "var reply = appointment.Respond(Outlook.OlMeetingResponse." + response + ", true, false);\n" +
                        "reply.Send();\n" +
                        "Log(\"Answered the meeting: " + response.Substring("olMeeting".Length) + ".\");";
                    return true;
                case SuggestedMessageActionCatalog.DeclineMeetingWithoutResponse:
                    actionText = MeetingScriptPreamble + RequireMeetingScriptLine +
                        "appointment.Respond(Outlook.OlMeetingResponse.olMeetingDeclined, true, false);\n" +
                        "appointment.Delete();\n" +
                        "meeting?.Delete();\n" +
                        "Log(\"Declined the meeting without sending a response.\");";
                    return true;
                case SuggestedMessageActionCatalog.RemoveMeetingFromCalendar:
                    actionText = MeetingScriptPreamble +
                        "if (appointment == null && meeting == null) throw new InvalidOperationException(\"The current item is not a meeting.\");\n" +
                        "appointment?.Delete();\n" +
                        "meeting?.Delete();\n" +
                        "Log(\"Removed the meeting from the calendar.\");";
                    return true;
                default:
                    actionText = null;
                    return false;
            }
        }

        /// <summary>
        /// Runs a suggested action's C# script on the pane's current item. When the permission
        /// settings ask for approval before generated scripts run and escalation is allowed, the
        /// script is queued as a pending approval in the pane instead; the approved rerun passes
        /// allowExecutionEscalation false and runs with that approval granted. Deletes and sends
        /// inside the script are still checked by the script host's own guards.
        /// </summary>
        private async Task ExecuteSuggestedActionScriptAsync(
            BrowserTaskPaneControl source,
            WindowTaskPaneWrapper wrapper,
            object button,
            string actionName,
            string scriptText,
            string instructionText,
            CancellationToken cancellationToken,
            bool hideBubbleWhileExecuting,
            bool allowExecutionEscalation = true)
        {
            if (source == null || wrapper == null)
            {
                return;
            }

            var toolCall = new AgentToolCall
            {
                CallId = "suggested_action." + Guid.NewGuid().ToString("N"),
                Tool = "run_csharp_script",
                DisplayText = actionName,
                Purpose = "Run the suggested action on the current Outlook item.",
                Arguments = new JObject { ["code"] = scriptText, ["background_thread_safe"] = false }
            };
            var approvalRequest = allowExecutionEscalation
                ? suggestedActionScriptExecutor.GetPreExecutionApprovalRequest(toolCall)
                : null;
            if (approvalRequest != null)
            {
                // No model request is stored, so the approval is recognized as a direct suggested
                // action and approving it reruns this script.
                var approvalConversationItem = BuildApprovalConversationItem(approvalRequest);
                wrapper.PendingScriptApprovals[approvalRequest.ApprovalId] = new PendingScriptToolApproval
                {
                    ApprovalId = approvalRequest.ApprovalId,
                    PendingToolCalls = new[] { toolCall },
                    ApprovalConversationItem = approvalConversationItem,
                    RequestedActionKind = approvalRequest.ActionKind,
                    ActionName = actionName,
                    ScriptText = scriptText,
                    InstructionText = instructionText
                };
                wrapper.ConversationHistory.Add(approvalConversationItem);
                await AppendConversationItemToPaneAsync(source, approvalConversationItem).ConfigureAwait(false);
                return;
            }

            if (hideBubbleWhileExecuting)
            {
                await source.SetSuggestedMessageActionsAsync(Array.Empty<PaneConversationSuggestedAction>()).ConfigureAwait(false);
            }

            AgentToolResult result;
            using (PaneToolExecutionScope.Enter(wrapper.WindowHandle, wrapper.SurfaceKind))
            using (allowExecutionEscalation ? null : ScriptToolApprovalScope.Enter(PermissionActionKind.RunGeneratedScripts))
            {
                result = await suggestedActionScriptExecutor.ExecuteAsync(toolCall, AgentToolExecutionContext.Empty, cancellationToken).ConfigureAwait(false);
            }

            API.Logger?.Info(
                "Suggested action script finished. Action={0}, Success={1}, Summary={2}.",
                JsonlDebugSanitizer.DescribeValue(actionName),
                result.Success,
                JsonlDebugSanitizer.DescribeValue(result.ResultSummary));
            await source.ShowTransientStatusAsync(
                result.Success
                    ? result.ResultSummary
                    : localizationCatalog.GetString(addin.ResolveCurrentLocale(), "Pane.ClassifyTriage.ScriptExecutionFailedTitle"),
                result.Success ? string.Empty : result.ResultSummary,
                false).ConfigureAwait(false);
            // The action may have changed or removed the item, so its buttons are read again.
            await RefreshSuggestedMessageActionsAsync(wrapper).ConfigureAwait(false);
        }

        /// <summary>
        /// The instructions an action carries itself: its agent instruction, or for an answer to a
        /// question the model asked, the answer payload rebuilt from the choice id
        /// ("question.choice:&lt;question&gt;:&lt;choice&gt;") and label. Null when it has neither.
        /// </summary>
        private static string ResolveLocalSuggestedMessageActionInstructions(PaneConversationSuggestedAction suggestedAction)
        {
            if (!string.IsNullOrWhiteSpace(suggestedAction?.AgentInstruction))
            {
                return suggestedAction.AgentInstruction;
            }

            var id = suggestedAction?.Id ?? string.Empty;
            if (!id.StartsWith(ChoiceActionIdPrefix, StringComparison.Ordinal))
            {
                return null;
            }

            var parts = id.Substring(ChoiceActionIdPrefix.Length).Split(new[] { ':' }, 2);
            return UserConversationPayload.CreateChoiceAnswer(parts[0], parts.Length > 1 ? parts[1] : null, suggestedAction.Label);
        }

        /// <summary>
        /// Asks the model for the script of an action that has no instructions of its own, from the
        /// action's label and the snapshot the provider returns. Null when the model gives none.
        /// </summary>
        private async Task<string> RunSuggestedActionGenerationAsync(
            BrowserTaskPaneControl source,
            WindowTaskPaneWrapper wrapper,
            PaneConversationSuggestedAction suggestedAction,
            Func<Task<ScriptExecutionResult>> snapshotProvider,
            CancellationToken cancellationToken)
        {
            ObserveBackgroundTask(
                source.ShowTransientStatusAsync(
                    localizationCatalog.GetString(addin.ResolveCurrentLocale(), "Pane.Status.ThinkingTitle"),
                    string.Empty,
                    allowThinkingFallback: true),
                "ShowSuggestedActionGenerationStatus");
            var snapshot = await snapshotProvider().ConfigureAwait(false);
            return await chatService.SuggestedMessageActionGenerator.GenerateInstructionsAsync(
                suggestedAction?.Label,
                snapshot?.LogEntries,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The selected item of the active Explorer as a script result whose log holds the item's
        /// prompt context text. Without a selected item the result is unsuccessful and empty.
        /// </summary>
        private static ScriptExecutionResult BuildSelectedMailItemSnapshotScriptResult()
        {
            var contextText = new OutlookPromptContextService()
                .CaptureWindowPromptContext(API.InvokeOnUiThread(() => API.Application?.ActiveExplorer(), "ReadActiveExplorer"))
                ?.ContextText;
            return new ScriptExecutionResult
            {
                Success = !string.IsNullOrWhiteSpace(contextText),
                LogEntries = string.IsNullOrWhiteSpace(contextText) ? Array.Empty<string>() : new[] { contextText }
            };
        }

        /// <summary>
        /// Hands a suggested action to the agent as a user turn: the turn is shown in the pane and
        /// then run like a typed message, with the instruction text, when given, as its hidden
        /// instruction.
        /// </summary>
        private async Task SendUserCommandAndExecuteAgentToolCallsAsync(
            BrowserTaskPaneControl source,
            WindowTaskPaneWrapper wrapper,
            object button,
            string actionName,
            AgentConversationItem userTurn,
            string instructionText,
            CancellationToken cancellationToken,
            bool hideBubbleWhileExecuting)
        {
            if (source == null || wrapper == null || userTurn == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(instructionText))
            {
                userTurn.UserHiddenInstruction = instructionText;
            }

            API.Logger?.Info("Sending suggested action to the agent. Action={0}.", JsonlDebugSanitizer.DescribeValue(actionName));
            await AppendConversationItemToPaneAsync(source, userTurn).ConfigureAwait(false);
            await ExecuteUserTurnAsync(source, wrapper, userTurn, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The effective suggested actions of the window's current item: the cached list, else the
        /// one stored on the item, with the host meeting fallbacks applied.
        /// </summary>
        internal static IReadOnlyList<SuggestedMessageActionDescriptor> ReadEffectiveSuggestedMessageActions(
            SuggestedMessageActionStateCache cache,
            object window)
        {
            var identity = ReadCurrentWindowMessageIdentity(window);
            if (identity == null || !cache.TryGet(identity.EntryId, identity.SearchKeyHex, out var actions))
            {
                actions = ReadCurrentSuggestedMessageActionDescriptors(window);
            }

            return ResolveEffectiveSuggestedMessageActionDescriptors(window, actions);
        }

        /// <summary>
        /// The transcript row behind a pane message is the item's transcript event id; an item that
        /// was never stored has none.
        /// </summary>
        private static long? TryExtractMessageId(long? transcriptEventId)
        {
            return transcriptEventId > 0 ? transcriptEventId : null;
        }

        /// <summary>
        /// Registers the compose session of the inspector a transcript row was written in, seeded
        /// with that pane's latest turn, and shows its pane. The session joins the list only when
        /// it is not in it yet.
        /// </summary>
        private async Task TrySyncComposeInspectorSessionAsync(
            object window,
            string messageContextKey,
            long inspectorHandle,
            List<ComposeInspectorSessionState> activeComposeSessions)
        {
            var handle = new IntPtr(inspectorHandle);
            var seedConversation = wrappers.TryGetValue(handle, out var inspectorWrapper)
                ? BuildCurrentTurnSlice(inspectorWrapper.ConversationHistory)
                : new List<AgentConversationItem>();
            var session = RegisterComposeInspectorSession(handle, seedConversation, ExtractTranscriptEventIds(seedConversation));
            if (session != null && !activeComposeSessions.Contains(session))
            {
                activeComposeSessions.Add(session);
            }

            await EnsureComposeInspectorPaneVisibleAsync(handle).ConfigureAwait(false);
        }

        /// <summary>
        /// The tool-results item for an approved call that ran; it carries the output the model is
        /// shown.
        /// </summary>
        private static AgentConversationItem BuildPendingApprovalResultConversationItem(
            PendingScriptToolApproval pendingApproval,
            string toolResultForModel)
        {
            var toolCall = pendingApproval?.PendingToolCalls?.FirstOrDefault();
            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.ToolResults,
                ToolResults = new[]
                {
                    new AgentToolResult
                    {
                        CallId = toolCall?.CallId,
                        Tool = toolCall?.Tool,
                        Success = true,
                        OutputText = toolResultForModel
                    }
                }
            };
        }

        /// <summary>
        /// Marks the approval approved and continues the paused tool loop; its items and answer
        /// reach the pane as in a normal turn, and a further pause waits for approval again.
        /// </summary>
        private async Task ResumePendingToolLoopAsync(
            BrowserTaskPaneControl source,
            WindowTaskPaneWrapper wrapper,
            PendingScriptToolApproval pendingApproval,
            CancellationToken cancellationToken)
        {
            await MarkPendingApprovalConversationResolvedAsync(source, wrapper, pendingApproval, ApprovalStateApproved).ConfigureAwait(false);
            var result = await chatService.ResumePendingApprovalAsync(
                pendingApproval,
                wrapper.SurfaceKind,
                wrapper.Window,
                async (conversationItem, callbackCancellationToken) =>
                {
                    wrapper.ConversationHistory.Add(conversationItem);
                    await AppendConversationItemToPaneAsync(source, conversationItem).ConfigureAwait(false);
                },
                (streamEvent, callbackCancellationToken) =>
                {
                    ObserveBackgroundTask(ShowProviderStreamStatusAsync(source, streamEvent), nameof(ShowProviderStreamStatusAsync));
                    return Task.CompletedTask;
                },
                cancellationToken).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(result.PendingApproval?.ApprovalId))
            {
                wrapper.PendingScriptApprovals[result.PendingApproval.ApprovalId] = result.PendingApproval;
            }

            if (result.AssistantConversationItem != null)
            {
                wrapper.ConversationHistory.Add(result.AssistantConversationItem);
                await AppendConversationItemToPaneAsync(source, result.AssistantConversationItem).ConfigureAwait(false);
            }
            else if (!string.IsNullOrWhiteSpace(result.Markdown))
            {
                await source.SetAssistantMarkdownAsync(result.Markdown).ConfigureAwait(false);
            }
        }

        private static string BuildPendingApprovalFollowUpUserTurnText(
            PendingScriptToolApproval pendingApproval,
            string modelVisibleSummary,
            string toolResultForModel)
        {
            return "I approved the pending step " + DescribePendingApprovalStep(pendingApproval) + " and it ran." +
                   Environment.NewLine + Environment.NewLine +
                   "Summary: " + (modelVisibleSummary ?? string.Empty) + Environment.NewLine +
                   "Result: " + (toolResultForModel ?? string.Empty) + Environment.NewLine + Environment.NewLine +
                   "Continue from here.";
        }

        private static string BuildPendingApprovalOutcomeText(
            PendingScriptToolApproval pendingApproval,
            string outcome,
            string detail)
        {
            return "The step " + DescribePendingApprovalStep(pendingApproval) + " ended as " + outcome + ": " +
                   (string.IsNullOrWhiteSpace(detail) ? "no detail." : detail.Trim());
        }

        private static string DescribePendingApprovalStep(PendingScriptToolApproval pendingApproval)
        {
            var toolCall = pendingApproval?.PendingToolCalls?.FirstOrDefault();
            return "`" + (string.IsNullOrWhiteSpace(toolCall?.DisplayText) ? toolCall?.Tool : toolCall.DisplayText.Trim()) + "`";
        }
    }
}
