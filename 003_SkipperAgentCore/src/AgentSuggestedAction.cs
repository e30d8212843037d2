using Newtonsoft.Json;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// A follow-up the pane shows as a button under an assistant turn.
    /// </summary>
    public sealed class AgentSuggestedAction
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }
}
