/*
 * Turns one agent reply, or a stored transcript payload, into an AssistantResponse conversation
 * item. Both public entry points call ParseCore, which differ only in the persisted flag.
 * ParseCore deserializes the root object, resolves the kind, and fills string fields by trying
 * several alias names through ReadString. It then reads the tool calls, question and suggested
 * actions, and validates the required field for the kind unless persisted is set. Bad input is
 * reported as an AgentTurnParseResult with Success false and an ErrorMessage, for the failures
 * caught here.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Response is set only when Success is true, and ErrorMessage only when it is false.
    /// </summary>
    public sealed class AgentTurnParseResult
    {
        public bool Success { get; set; }
        public AgentConversationItem Response { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Reads one agent turn, a JSON object whose kind is final_answer, tool_calls, ask_user or
    /// error, into an AssistantResponse item.
    /// </summary>
    public sealed class AgentTurnResponseParser
    {
        /// <summary>
        /// Parses a model reply. Each kind must carry what it needs: final_answer its visible_text,
        /// tool_calls at least one call with a tool name, ask_user a question, error a message.
        /// </summary>
        public AgentTurnParseResult Parse(string rawText)
        {
            return ParseCore(rawText, persisted: false);
        }

        /// <summary>
        /// Parses a payload stored in the transcript. Stored payloads were written by more than
        /// one serializer, so "type" stands in for "kind", "message" or camelCase names for the
        /// snake_case ones, and the per-kind checks are skipped.
        /// </summary>
        public AgentTurnParseResult ParsePersistedTranscriptPayload(string payloadJson)
        {
            return ParseCore(payloadJson, persisted: true);
        }

        private static AgentTurnParseResult ParseCore(string rawText, bool persisted)
        {
            if (!JsonApiPayloadReader.TryDeserializeRoot(rawText, out JObject root, out string errorMessage))
            {
                return Fail(errorMessage);
            }

            // kind is read first, and type only when kind is blank. These and the other alias
            // names below are read by both entry points. Matching is case-insensitive, so
            // "Tool_Calls" is accepted.
            AgentTurnKind? kind = ParseKind(ReadString(root, "kind", "type"));
            if (!kind.HasValue)
            {
                return Fail("The response must include kind with value final_answer, tool_calls, ask_user, or error.");
            }

            var item = new AgentConversationItem
            {
                Kind = AgentConversationItemKind.AssistantResponse,
                AssistantKind = kind,
                VisibleText = ReadString(root, "visible_text", "visibleText", kind == AgentTurnKind.Error ? null : "message"),
                CompactSummary = ReadString(root, "compact_summary", "compactSummary"),
                UserTurnSummary = ReadString(root, "user_turn_summary", "userTurnSummary"),
                AssistantTurnSummary = ReadString(root, "assistant_turn_summary", "assistantTurnSummary"),
                TurnScope = ParseTurnScope(ReadString(root, "turn_scope", "turnScope")),
                HostActionIntent = ParseHostActionIntent(ReadString(root, "host_action_intent", "hostActionIntent")),
                PaneFooterHtml = ReadString(root, "pane_footer_html", "paneFooterHtml"),
                ApprovalState = ReadString(root, "approval_state", "approvalState"),
                ErrorMessage = kind == AgentTurnKind.Error ? ReadString(root, "message", "error_message") : null
            };

            // Conversion errors in the three structured fields become a failed result; exception
            // types other than the three listed still propagate.
            try
            {
                item.ToolCalls = ReadToolCalls(root["tool_calls"] ?? root["toolCalls"]);
                // A question that is not an object reads as null, which then fails validation for
                // ask_user.
                item.UserQuestion = (root["question"] as JObject)?.ToObject<AgentUserQuestion>();
                // When suggested actions are absent, the list stays null rather than empty.
                item.SuggestedActions = (root["suggested_actions"] ?? root["suggestedActions"])?.ToObject<List<AgentSuggestedAction>>();
            }
            catch (Exception exception) when (exception is JsonException || exception is ArgumentException || exception is InvalidCastException)
            {
                return Fail("The response has a malformed tool_calls, question or suggested_actions value: " + exception.Message);
            }

            // Persisted payloads skip Validate, so a stored turn loads even when it lacks its
            // kind's required field.
            string validationError = persisted ? null : Validate(item);
            return validationError != null
                ? Fail(validationError)
                : new AgentTurnParseResult { Success = true, Response = item };
        }

        private static string Validate(AgentConversationItem item)
        {
            // Value is safe here because ParseCore returns earlier when the kind is missing. The
            // default branch handles the error kind.
            switch (item.AssistantKind.Value)
            {
                case AgentTurnKind.FinalAnswer:
                    return string.IsNullOrWhiteSpace(item.VisibleText) ? "A final_answer must include a non-empty visible_text." : null;
                case AgentTurnKind.ToolCalls:
                    // ReadToolCalls always returns a list, so Count is safe. Absent tool_calls
                    // gives an empty list and fails here.
                    if (item.ToolCalls.Count == 0)
                    {
                        return "A tool_calls response must include at least one entry in tool_calls.";
                    }

                    foreach (AgentToolCall toolCall in item.ToolCalls)
                    {
                        if (string.IsNullOrWhiteSpace(toolCall.Tool))
                        {
                            return "Every tool_calls entry must include a tool name.";
                        }
                    }

                    return null;
                case AgentTurnKind.AskUser:
                    return item.UserQuestion == null ? "An ask_user response must include a question object." : null;
                default:
                    return string.IsNullOrWhiteSpace(item.ErrorMessage) ? "An error response must include a non-empty message." : null;
            }
        }

        /// <summary>
        /// Arguments given as a JSON string are parsed; missing arguments become an empty object.
        /// A blank call_id gets "call_N" from the entry's position, so results can still be
        /// matched to calls.
        /// </summary>
        private static IReadOnlyList<AgentToolCall> ReadToolCalls(JToken value)
        {
            var toolCalls = new List<AgentToolCall>();
            foreach (JToken entry in JsonApiPayloadReader.Enumerate(value))
            {
                if (!(entry is JObject callObject))
                {
                    // JsonSerializationException is a JsonException, so ParseCore reports this as
                    // a malformed value.
                    throw new JsonSerializationException("A tool_calls entry is not an object.");
                }

                JToken arguments = callObject["arguments"];
                string callId = ReadString(callObject, "call_id", "callId", "id");
                toolCalls.Add(new AgentToolCall
                {
                    CallId = string.IsNullOrWhiteSpace(callId) ? "call_" + (toolCalls.Count + 1) : callId,
                    Tool = ReadString(callObject, "tool", "name"),
                    Arguments = arguments?.Type == JTokenType.String ? JObject.Parse((string)arguments) : (arguments as JObject ?? new JObject()),
                    DisplayText = ReadString(callObject, "display_text", "displayText"),
                    Purpose = ReadString(callObject, "purpose")
                });
            }

            return toolCalls;
        }

        /// <summary>
        /// Returns the first non-blank value among the given names, trimmed.
        /// </summary>
        private static string ReadString(JObject root, params string[] names)
        {
            // Example: kind "  " with type "ask_user" returns "ask_user". When every name is blank
            // or absent, the result is null.
            foreach (string name in names)
            {
                string value = JsonApiPayloadReader.GetString(root, name);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        private static AgentTurnKind? ParseKind(string value)
        {
            // Null reads as empty and falls to the default, so an unknown or missing kind gives
            // null.
            switch ((value ?? string.Empty).ToLowerInvariant())
            {
                case "final_answer":
                    return AgentTurnKind.FinalAnswer;
                case "tool_calls":
                    return AgentTurnKind.ToolCalls;
                case "ask_user":
                    return AgentTurnKind.AskUser;
                case "error":
                    return AgentTurnKind.Error;
                default:
                    return null;
            }
        }

        private static AgentTurnScope? ParseTurnScope(string value)
        {
            // An unknown scope gives null rather than failing the parse.
            switch ((value ?? string.Empty).ToLowerInvariant())
            {
                case "item":
                    return AgentTurnScope.Item;
                case "global":
                    return AgentTurnScope.Global;
                case "mixed":
                    return AgentTurnScope.Mixed;
                default:
                    return null;
            }
        }

        private static AgentHostActionIntent? ParseHostActionIntent(string value)
        {
            // An unknown intent is likewise null and does not fail the parse.
            switch ((value ?? string.Empty).ToLowerInvariant())
            {
                case "answer_only":
                    return AgentHostActionIntent.AnswerOnly;
                case "search":
                    return AgentHostActionIntent.Search;
                case "create_response":
                    return AgentHostActionIntent.CreateResponse;
                default:
                    return null;
            }
        }

        private static AgentTurnParseResult Fail(string errorMessage)
        {
            return new AgentTurnParseResult { Success = false, ErrorMessage = errorMessage };
        }
    }
}
