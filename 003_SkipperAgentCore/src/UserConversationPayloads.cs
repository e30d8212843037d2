/*
 * Builds and parses the JSON payloads sent when a user answers a choice question or picks an
 * action. Each payload class has a "kind" value set by its property initializer, and the TryParse
 * methods accept only JSON whose kind matches. Blank, malformed or other-kind JSON makes them
 * return false instead of throwing.
 */
using System;
using Newtonsoft.Json;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Opt-in mode means only members marked with JsonProperty are serialized or read.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class UserActionSelectionPayload
    {
        [JsonProperty("kind")]
        public string Kind { get; set; } = "user_action_selection";

        [JsonProperty("action_id")]
        public string ActionId { get; set; }

        [JsonProperty("action_label")]
        public string ActionLabel { get; set; }

        [JsonProperty("agent_instruction")]
        public string AgentInstruction { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class UserChoiceAnswerPayload
    {
        [JsonProperty("kind")]
        public string Kind { get; set; } = "user_choice_answer";

        [JsonProperty("question_id")]
        public string QuestionId { get; set; }

        [JsonProperty("selected_choice_ids")]
        public string[] SelectedChoiceIds { get; set; }

        [JsonProperty("selected_choice_labels")]
        public string[] SelectedChoiceLabels { get; set; }
    }

    public static class UserConversationPayload
    {
        /// <summary>
        /// Builds an id from trimmed parts: (" q1", "yes ") gives "question.choice:q1:yes"; a blank
        /// part leaves an empty segment, as in "question.choice::yes".
        /// </summary>
        public static string CreateChoiceActionId(string questionId, string choiceId)
        {
            return "question.choice:" +
                   (string.IsNullOrWhiteSpace(questionId) ? string.Empty : questionId.Trim()) +
                   ":" +
                   (string.IsNullOrWhiteSpace(choiceId) ? string.Empty : choiceId.Trim());
        }

        /// <summary>
        /// Wraps a single choice in the array fields; a blank id or label becomes an empty array,
        /// not null.
        /// </summary>
        public static string CreateChoiceAnswer(string questionId, string choiceId, string choiceLabel)
        {
            var payload = new UserChoiceAnswerPayload
            {
                QuestionId = string.IsNullOrWhiteSpace(questionId) ? null : questionId.Trim(),
                SelectedChoiceIds = string.IsNullOrWhiteSpace(choiceId) ? Array.Empty<string>() : new[] { choiceId.Trim() },
                SelectedChoiceLabels = string.IsNullOrWhiteSpace(choiceLabel) ? Array.Empty<string>() : new[] { choiceLabel.Trim() }
            };

            return JsonSerialization.Serialize(payload);
        }

        /// <summary>
        /// Blank fields are stored as null and the rest are trimmed before serializing.
        /// </summary>
        public static string CreateActionSelection(string actionId, string actionLabel, string agentInstruction)
        {
            var payload = new UserActionSelectionPayload
            {
                ActionId = string.IsNullOrWhiteSpace(actionId) ? null : actionId.Trim(),
                ActionLabel = string.IsNullOrWhiteSpace(actionLabel) ? null : actionLabel.Trim(),
                AgentInstruction = string.IsNullOrWhiteSpace(agentInstruction) ? null : agentInstruction.Trim()
            };
            return JsonSerialization.Serialize(payload);
        }

        /// <summary>
        /// Returns false for blank input, a null result, a different kind or a JsonException;
        /// payload is assigned only on success.
        /// </summary>
        public static bool TryParseActionSelection(string payloadJson, out UserActionSelectionPayload payload)
        {
            payload = null;
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                return false;
            }

            try
            {
                var parsed = JsonSerialization.Deserialize<UserActionSelectionPayload>(payloadJson);
                // The kind comparison ignores case, so "USER_ACTION_SELECTION" is accepted.
                if (parsed == null || !string.Equals(parsed.Kind, "user_action_selection", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                payload = parsed;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Same rules as TryParseActionSelection, but requiring the "user_choice_answer" kind.
        /// </summary>
        public static bool TryParseChoiceAnswer(string payloadJson, out UserChoiceAnswerPayload payload)
        {
            payload = null;
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                return false;
            }

            try
            {
                var parsed = JsonSerialization.Deserialize<UserChoiceAnswerPayload>(payloadJson);
                if (parsed == null || !string.Equals(parsed.Kind, "user_choice_answer", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                payload = parsed;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
