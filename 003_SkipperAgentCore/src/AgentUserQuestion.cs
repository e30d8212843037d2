using System.Collections.Generic;
using Newtonsoft.Json;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// The question of an ask_user turn. The user's answer comes back as a UserChoiceAnswerPayload
    /// carrying the question id and the chosen choice ids and labels.
    /// </summary>
    public sealed class AgentUserQuestion
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("selection_mode")]
        public AgentQuestionSelectionMode SelectionMode { get; set; }

        [JsonProperty("choices")]
        public List<AgentUserQuestionChoice> Choices { get; set; }
    }

    public sealed class AgentUserQuestionChoice
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }
}
