/*
 * Holds what is needed to resume a paused agent turn once a pending script tool call is approved
 * or cancelled: connection, request, conversation so far, calls still to run and token counts.
 */
using System.Collections.Generic;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.TaskPane
{
    internal sealed class PendingScriptToolApproval
    {
        /// <summary>
        /// An action id is one of these prefixes followed by ApprovalId, so removing the prefix
        /// recovers the id.
        /// </summary>
        public const string ApproveActionPrefix = "host.script-approval.approve:";
        public const string CancelActionPrefix = "host.script-approval.cancel:";

        public string ApprovalId { get; set; }

        public string ApiKey { get; set; }

        public Skipper.Agent.Core.ConnectionProvider Provider { get; set; }

        public AgentLoopRequest Request { get; set; }

        public IReadOnlyList<AgentConversationItem> Conversation { get; set; }

        public IReadOnlyList<AgentToolCall> PendingToolCalls { get; set; }

        public AgentConversationItem PendingTerminalAssistantTurn { get; set; }

        public AgentConversationItem ApprovalConversationItem { get; set; }

        public string RequestedActionKind { get; set; }

        /// <summary>
        /// Defaults to an empty array, so it stays non-null unless null is assigned.
        /// </summary>
        public IReadOnlyList<string> GrantedActionKinds { get; set; } = new string[0];

        public string RawResponseText { get; set; }

        public int? PromptTokenCount { get; set; }

        public int? CompletionTokenCount { get; set; }

        public int? TotalTokenCount { get; set; }

        public string ToolDefinitionWarmupKey { get; set; }

        /// <summary>
        /// Set for a suggested action's script that waits for approval: the action, the script
        /// that reruns once approved, and the instructions it was generated from.
        /// </summary>
        public string ActionName { get; set; }

        public string ScriptText { get; set; }

        public string InstructionText { get; set; }

        /// <summary>
        /// For approval id "a1" this gives host.script-approval.approve:a1; a null id gives just
        /// the prefix.
        /// </summary>
        public static string CreateApproveActionId(string approvalId)
        {
            return ApproveActionPrefix + (approvalId ?? string.Empty);
        }

        public static string CreateCancelActionId(string approvalId)
        {
            return CancelActionPrefix + (approvalId ?? string.Empty);
        }
    }
}
