using Newtonsoft.Json;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// The outcome of one tool call. The JSON names match the "results" entries that
    /// StructuredConversationFormatter writes for the model.
    /// </summary>
    public sealed class AgentToolResult
    {
        [JsonProperty("call_id")]
        public string CallId { get; set; }

        [JsonProperty("tool")]
        public string Tool { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("result_summary")]
        public string ResultSummary { get; set; }

        [JsonProperty("output")]
        public string OutputText { get; set; }

        [JsonProperty("prompt_token_count")]
        public int? PromptTokenCount { get; set; }

        [JsonProperty("completion_token_count")]
        public int? CompletionTokenCount { get; set; }

        [JsonProperty("total_token_count")]
        public int? TotalTokenCount { get; set; }
    }
}
