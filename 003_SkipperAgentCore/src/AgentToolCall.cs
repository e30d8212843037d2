/*
 * Data types for the tool loop: a model-requested tool call mapped from snake_case JSON, an
 * approval prompt with its labels and footer, and a pause record that bundles that approval
 * request with a pending terminal turn and pending tool calls.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// One tool call asked for by the model; the JSON names are the agent-turn wire format.
    /// </summary>
    public sealed class AgentToolCall
    {
        [JsonProperty("call_id")]
        public string CallId { get; set; }

        /// <summary>
        /// The retry policy matches this against run_csharp_script and run_powershell, ignoring
        /// case.
        /// </summary>
        [JsonProperty("tool")]
        public string Tool { get; set; }

        /// <summary>
        /// Kept as an untyped JObject, so no argument shape is fixed at this level.
        /// </summary>
        [JsonProperty("arguments")]
        public JObject Arguments { get; set; }

        [JsonProperty("display_text")]
        public string DisplayText { get; set; }

        [JsonProperty("purpose")]
        public string Purpose { get; set; }
    }

    public sealed class AgentToolApprovalRequest
    {
        public string ApprovalId { get; set; }
        public string ActionKind { get; set; }
        public string PromptMarkdown { get; set; }
        public string PromptFooterHtml { get; set; }
        public string ApproveActionLabel { get; set; }
        public string CancelActionLabel { get; set; }
    }

    public sealed class AgentToolLoopPauseInfo
    {
        public AgentToolApprovalRequest ApprovalRequest { get; set; }
        public AgentConversationItem PendingTerminalAssistantTurn { get; set; }
        /// <summary>
        /// Starts as an empty array so it can be iterated without a null check, unless a caller
        /// sets it to null.
        /// </summary>
        public IReadOnlyList<AgentToolCall> PendingToolCalls { get; set; } = new AgentToolCall[0];
    }
}
