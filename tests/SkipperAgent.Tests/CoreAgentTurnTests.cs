/*
 * Checks that AgentTurnResponseParser turns raw model text into an assistant response item, or
 * else fails with a message and no response. It also checks that StructuredConversationFormatter
 * output parses back to the same turn. xUnit creates a new class instance per test, so the shared
 * parser field carries no state between tests.
 */
using Skipper.Agent.Core;
using Xunit;

namespace SkipperAgent.Tests
{
    public class CoreAgentTurnTests
    {
        private readonly AgentTurnResponseParser parser = new AgentTurnResponseParser();

        [Fact]
        public void Parse_FinalAnswerInCodeFence_ReadsTextScopeAndActions()
        {
            // The JSON is wrapped in a json code fence that Parse must strip. The visible_text "
            // Two meetings. " comes back trimmed, and the lowercase "item" and "search" map to
            // AgentTurnScope.Item and AgentHostActionIntent.Search.
            var result = parser.Parse("```json\n{\"kind\":\"final_answer\",\"visible_text\":\" Two meetings. \",\"turn_scope\":\"item\",\"host_action_intent\":\"search\",\"suggested_actions\":[{\"id\":\"a1\",\"label\":\"Open\"}]}\n```");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(AgentConversationItemKind.AssistantResponse, result.Response.Kind);
            Assert.Equal(AgentTurnKind.FinalAnswer, result.Response.AssistantKind);
            Assert.Equal("Two meetings.", result.Response.VisibleText);
            Assert.Equal(AgentTurnScope.Item, result.Response.TurnScope);
            Assert.Equal(AgentHostActionIntent.Search, result.Response.HostActionIntent);
            Assert.Equal("Open", Assert.Single(result.Response.SuggestedActions).Label);
        }

        [Fact]
        public void Parse_ToolCalls_ReadsArgumentsAndNumbersMissingCallIds()
        {
            // The first call has its own call_id and object arguments. The second has no call_id
            // and gives its arguments as a JSON-encoded string, so that string must be parsed and
            // the id becomes call_2, from the call's 1-based position in the list.
            var result = parser.Parse("{\"kind\":\"tool_calls\",\"tool_calls\":[{\"call_id\":\"c9\",\"tool\":\"search_emails\",\"arguments\":{\"from\":\"Anna\"},\"purpose\":\"find\"},{\"tool\":\"help\",\"arguments\":\"{\\\"question\\\":\\\"x\\\"}\"}]}");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(2, result.Response.ToolCalls.Count);
            Assert.Equal("c9", result.Response.ToolCalls[0].CallId);
            Assert.Equal("Anna", (string)result.Response.ToolCalls[0].Arguments["from"]);
            Assert.Equal("call_2", result.Response.ToolCalls[1].CallId);
            Assert.Equal("x", (string)result.Response.ToolCalls[1].Arguments["question"]);
        }

        /// <summary>
        /// Cases in order: plain prose, truncated JSON, the unknown kind "reply", an empty
        /// tool_calls list, visible text of only a space, and the unknown selection_mode
        /// "sometimes". Each must fail with no Response and a non-blank ErrorMessage.
        /// </summary>
        [Theory]
        [InlineData("I think the answer is 4.")]
        [InlineData("{\"kind\":\"final_answer\",\"visible_text\":\"a\"")]
        [InlineData("{\"kind\":\"reply\",\"visible_text\":\"a\"}")]
        [InlineData("{\"kind\":\"tool_calls\",\"tool_calls\":[]}")]
        [InlineData("{\"kind\":\"final_answer\",\"visible_text\":\" \"}")]
        [InlineData("{\"kind\":\"ask_user\",\"question\":{\"id\":\"q\",\"text\":\"?\",\"selection_mode\":\"sometimes\"}}")]
        public void Parse_InvalidTurn_FailsWithMessage(string raw)
        {
            var result = parser.Parse(raw);

            Assert.False(result.Success);
            Assert.Null(result.Response);
            Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        }

        [Fact]
        public void ParsePersisted_AcceptsTypeAndMessageWrittenByThePane()
        {
            // Persisted payloads use "type" and "message" where live turns use "kind" and
            // "visible_text", and compact_summary is carried over as well.
            var result = parser.ParsePersistedTranscriptPayload("{\"type\":\"final_answer\",\"message\":\"Done.\",\"compact_summary\":\"done\"}");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(AgentTurnKind.FinalAnswer, result.Response.AssistantKind);
            Assert.Equal("Done.", result.Response.VisibleText);
            Assert.Equal("done", result.Response.CompactSummary);
        }

        [Fact]
        public void SerializedAssistantTurn_ParsesBackToTheSameCallsAndQuestion()
        {
            var item = parser.Parse("{\"kind\":\"ask_user\",\"question\":{\"id\":\"tone\",\"text\":\"Which tone?\",\"selection_mode\":\"multiple\",\"choices\":[{\"id\":\"f\",\"label\":\"Formal\"}]},\"tool_calls\":[{\"call_id\":\"c1\",\"tool\":\"help\",\"arguments\":{}}]}").Response;

            // The item mixes a question with tool calls, so the round trip checks that the
            // serializer keeps both, including the Multiple selection mode.
            var reparsed = parser.Parse(StructuredConversationFormatter.SerializeAssistantResponse(item));

            Assert.True(reparsed.Success, reparsed.ErrorMessage);
            Assert.Equal(AgentQuestionSelectionMode.Multiple, reparsed.Response.UserQuestion.SelectionMode);
            Assert.Equal("Formal", Assert.Single(reparsed.Response.UserQuestion.Choices).Label);
            Assert.Equal("c1", Assert.Single(reparsed.Response.ToolCalls).CallId);
        }
    }
}
