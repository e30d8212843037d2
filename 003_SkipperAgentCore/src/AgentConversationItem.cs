/*
 * Holds one entry of an agent conversation as a mutable set of optional fields, and which fields
 * carry data depends on Kind: the retry policy reads VisibleText on user messages,
 * UserHiddenInstruction on developer messages, and AssistantKind and ToolCalls on assistant
 * responses.
 */
using System.Collections.Generic;

namespace Skipper.Agent.Core
{
    public sealed class AgentConversationItem
    {
        public long? TranscriptEventId { get; set; }
        public AgentConversationItemKind Kind { get; set; }
        public string VisibleText { get; set; }
        public string PaneFooterHtml { get; set; }
        public string ApprovalState { get; set; }
        public string CompactSummary { get; set; }
        public string UserTurnSummary { get; set; }
        public string AssistantTurnSummary { get; set; }
        public AgentTurnScope? TurnScope { get; set; }
        public string UserHiddenInstruction { get; set; }
        /// <summary>
        /// AgentErrorSemanticRetryPolicy checks this for Error to decide whether a repair turn is
        /// needed.
        /// </summary>
        public AgentTurnKind? AssistantKind { get; set; }
        public AgentHostActionIntent? HostActionIntent { get; set; }
        public IReadOnlyList<AgentToolCall> ToolCalls { get; set; }
        public AgentUserQuestion UserQuestion { get; set; }
        public IReadOnlyList<AgentSuggestedAction> SuggestedActions { get; set; }
        public IReadOnlyList<AgentToolResult> ToolResults { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// The counts are nullable, so an item without usage data differs from one that used zero
        /// tokens.
        /// </summary>
        public int? PromptTokenCount { get; set; }
        public int? CompletionTokenCount { get; set; }
        public int? TotalTokenCount { get; set; }
    }
}
