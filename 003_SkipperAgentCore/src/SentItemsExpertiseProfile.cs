using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    public sealed class SentItemsExpertiseProfileAnalysisResult
    {
        public string ExpertiseProfile { get; set; }

        public string ExpertisePromptContextText { get; set; }

        public int ProcessedMessageCount { get; set; }

        public int ChunkCount { get; set; }

        public int? PromptTokenCount { get; set; }

        public int? CompletionTokenCount { get; set; }

        public int? TotalTokenCount { get; set; }
    }

    internal sealed class SentItemsExpertiseProfileChunkRequest
    {
        public string ApiKey { get; set; }

        public string Model { get; set; }

        public string ExistingExpertiseProfile { get; set; }

        public string ExistingExpertisePromptContextText { get; set; }

        public IReadOnlyList<string> Chunk { get; set; }

        public int MessagesProcessedBefore { get; set; }

        public int CurrentChunkIndex { get; set; }

        public int TotalChunkCount { get; set; }

        public int MaxResponseTokens { get; set; }
    }

    internal sealed class SentItemsExpertiseProfileChunkResult
    {
        public string ExpertiseProfile { get; set; }

        public string ExpertisePromptContextText { get; set; }

        public int? PromptTokenCount { get; set; }

        public int? CompletionTokenCount { get; set; }

        public int? TotalTokenCount { get; set; }
    }

    internal sealed class SentItemsLearningUpdateResponse
    {
        public SentItemsLearningUpdateAction Action { get; set; }

        public string Reason { get; set; }

        public string UpdatedMarkdown { get; set; }

        public string UpdatedPromptContextText { get; set; }
    }

    internal sealed class SentItemsLearningUpdateResponseParser
    {
        public StructuredResponseParseResult<SentItemsLearningUpdateResponse> Parse(string rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return StructuredResponseParseResult<SentItemsLearningUpdateResponse>.Failed("The Sent Items learning update response was empty.");
            }

            JObject root;
            try
            {
                root = JObject.Parse(rawText);
            }
            catch (JsonException exception)
            {
                return StructuredResponseParseResult<SentItemsLearningUpdateResponse>.Failed(exception.ToString());
            }

            var actionText = NormalizeText(root.Value<string>("action"));
            var reason = NormalizeText(root.Value<string>("reason"));
            var updatedMarkdown = NormalizeText(root.Value<string>("updated_markdown"));
            // Falls back through two older key names, so a reply that uses updated_summary_text or
            // summary_text still fills the prompt context text.
            var updatedPromptContextText = NormalizeText(root.Value<string>("updated_prompt_context_text")
                ?? root.Value<string>("updated_summary_text")
                ?? root.Value<string>("summary_text"));

            // An action that is missing or unrecognized fails the whole parse, even when the other
            // fields are present.
            if (!TryParseAction(actionText, out var action))
            {
                return StructuredResponseParseResult<SentItemsLearningUpdateResponse>.Failed("The response must include action with value no_change or update.");
            }

            if (string.IsNullOrWhiteSpace(reason))
            {
                return StructuredResponseParseResult<SentItemsLearningUpdateResponse>.Failed("The response must include a non-empty reason.");
            }

            // The markdown is required only for update; a no_change reply may leave it null, and
            // the prompt context text is never required.
            if (action == SentItemsLearningUpdateAction.Update && string.IsNullOrWhiteSpace(updatedMarkdown))
            {
                return StructuredResponseParseResult<SentItemsLearningUpdateResponse>.Failed("The response must include updated_markdown when action is update.");
            }

            return StructuredResponseParseResult<SentItemsLearningUpdateResponse>.Succeeded(new SentItemsLearningUpdateResponse
            {
                Action = action,
                Reason = reason,
                UpdatedMarkdown = updatedMarkdown,
                UpdatedPromptContextText = updatedPromptContextText
            });
        }

        private static bool TryParseAction(string value, out SentItemsLearningUpdateAction action)
        {
            // Matching ignores case and surrounding spaces, so " Update " is accepted and
            // "updated" is rejected.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "no_change":
                    action = SentItemsLearningUpdateAction.NoChange;
                    return true;

                case "update":
                    action = SentItemsLearningUpdateAction.Update;
                    return true;

                default:
                    // The out value is NoChange on failure as well, so callers must check the
                    // return value and not the action.
                    action = SentItemsLearningUpdateAction.NoChange;
                    return false;
            }
        }

        /// <summary>
        /// Whitespace-only values become null, which lets the later checks test for absence in a
        /// single step.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim();
        }
    }
}
