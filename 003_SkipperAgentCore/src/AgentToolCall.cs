using System.Collections.Generic;
using System.Net.Http;

namespace Skipper.Agent.Core
{
    public sealed class AgentToolApprovalRequest
    {
        public string ApprovalId { get; set; }
        public string ActionKind { get; set; }
        public string PromptMarkdown { get; set; }
        public string PromptFooterHtml { get; set; }
        public string ApproveActionLabel { get; set; }
        public string CancelActionLabel { get; set; }
    }

    /// <summary>
    /// Holds what the loop needs to resume after the user answers an approval prompt.
    /// </summary>
    public sealed class AgentToolLoopPauseInfo
    {
        public AgentToolApprovalRequest ApprovalRequest { get; set; }
        public AgentConversationItem PendingTerminalAssistantTurn { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null, so readers can enumerate pending calls
        /// without a null check.
        /// </summary>
        public IReadOnlyList<AgentToolCall> PendingToolCalls { get; set; } = new AgentToolCall[0];
    }
}
