/*
 * Turns the JSON replies of the mail-memory knowledge planning and update passes into typed
 * responses. An unusable reply becomes a failed parse result whose message names what was missing.
 * Both parsers deserialize the root, map the action text through a fixed switch, and read strings
 * and name lists through MailMemoryKnowledgeResponseReader, which trims values and treats blank
 * ones as absent. The planning parser also requires evidence_digest when continuing. The update
 * parser checks every learning upsert and rejects the whole reply on the first incomplete one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Reads the planning reply: action continue or no_change, reason, read_learning_names and
    /// evidence_digest. The property names and actions match PlanRepairInstructions.
    /// </summary>
    internal sealed class MailMemoryKnowledgePlanResponseParser
    {
        public StructuredResponseParseResult<MailMemoryKnowledgePlanResponse> Parse(string rawText)
        {
            // Malformed JSON yields a failed result with the deserializer's message rather than an
            // exception.
            if (!JsonApiPayloadReader.TryDeserializeRoot(rawText, out JObject root, out string errorMessage))
            {
                return StructuredResponseParseResult<MailMemoryKnowledgePlanResponse>.Failed(errorMessage);
            }

            MailMemoryKnowledgePlanAction action;
            // ReadAction trims and lowercases, so " Continue " matches. A missing or blank action
            // becomes "" and falls to the default failure.
            switch (MailMemoryKnowledgeResponseReader.ReadAction(root))
            {
                case "continue":
                    action = MailMemoryKnowledgePlanAction.Continue;
                    break;
                case "no_change":
                    action = MailMemoryKnowledgePlanAction.NoChange;
                    break;
                default:
                    return StructuredResponseParseResult<MailMemoryKnowledgePlanResponse>.Failed("The response must include action with value continue or no_change.");
            }

            // A digest of only whitespace reads as null and so counts as missing.
            string evidenceDigest = MailMemoryKnowledgeResponseReader.ReadText(root, "evidence_digest");
            // Continuing without a digest would leave the update pass nothing to work from.
            if (action == MailMemoryKnowledgePlanAction.Continue && evidenceDigest == null)
            {
                return StructuredResponseParseResult<MailMemoryKnowledgePlanResponse>.Failed("The response must include evidence_digest when action is continue.");
            }

            // A no_change reply succeeds with or without a digest.
            return StructuredResponseParseResult<MailMemoryKnowledgePlanResponse>.Succeeded(new MailMemoryKnowledgePlanResponse
            {
                Action = action,
                Reason = MailMemoryKnowledgeResponseReader.ReadText(root, "reason"),
                ReadLearningNames = MailMemoryKnowledgeResponseReader.ReadNames(root),
                EvidenceDigest = evidenceDigest
            });
        }
    }

    /// <summary>
    /// Reads the update reply: action continue, finalize or no_change, reason,
    /// read_learning_names and learning_upserts, each upsert with all five fields.
    /// </summary>
    internal sealed class MailMemoryKnowledgeUpdateResponseParser
    {
        public StructuredResponseParseResult<MailMemoryKnowledgeUpdateResponse> Parse(string rawText)
        {
            if (!JsonApiPayloadReader.TryDeserializeRoot(rawText, out JObject root, out string errorMessage))
            {
                return StructuredResponseParseResult<MailMemoryKnowledgeUpdateResponse>.Failed(errorMessage);
            }

            MailMemoryKnowledgeUpdateAction action;
            switch (MailMemoryKnowledgeResponseReader.ReadAction(root))
            {
                case "continue":
                    action = MailMemoryKnowledgeUpdateAction.Continue;
                    break;
                case "finalize":
                    action = MailMemoryKnowledgeUpdateAction.Finalize;
                    break;
                case "no_change":
                    action = MailMemoryKnowledgeUpdateAction.NoChange;
                    break;
                default:
                    return StructuredResponseParseResult<MailMemoryKnowledgeUpdateResponse>.Failed("The response must include action with value continue, finalize, or no_change.");
            }

            var upserts = new List<MailMemoryKnowledgeLearningUpsert>();
            // An empty learning_upserts array leaves the list empty. The action is not checked
            // against whether any upserts exist.
            foreach (JToken entry in JsonApiPayloadReader.Enumerate(root["learning_upserts"]))
            {
                JObject upsertObject = entry as JObject;
                var upsert = new MailMemoryKnowledgeLearningUpsert
                {
                    Name = MailMemoryKnowledgeResponseReader.ReadText(upsertObject, "name"),
                    DisplayName = MailMemoryKnowledgeResponseReader.ReadText(upsertObject, "display_name"),
                    SummaryText = MailMemoryKnowledgeResponseReader.ReadText(upsertObject, "summary_text"),
                    PromptContextText = MailMemoryKnowledgeResponseReader.ReadText(upsertObject, "prompt_context_text"),
                    DetailText = MailMemoryKnowledgeResponseReader.ReadText(upsertObject, "detail_text")
                };
                // A field holding only whitespace counts as missing. One incomplete entry rejects
                // the whole reply and discards upserts already read.
                if (upsert.Name == null || upsert.DisplayName == null || upsert.SummaryText == null || upsert.PromptContextText == null || upsert.DetailText == null)
                {
                    return StructuredResponseParseResult<MailMemoryKnowledgeUpdateResponse>.Failed("Each learning_upserts entry must include name, display_name, summary_text, prompt_context_text, and detail_text.");
                }

                upserts.Add(upsert);
            }

            return StructuredResponseParseResult<MailMemoryKnowledgeUpdateResponse>.Succeeded(new MailMemoryKnowledgeUpdateResponse
            {
                Action = action,
                Reason = MailMemoryKnowledgeResponseReader.ReadText(root, "reason"),
                ReadLearningNames = MailMemoryKnowledgeResponseReader.ReadNames(root),
                LearningUpserts = upserts
            });
        }
    }

    internal static class MailMemoryKnowledgeResponseReader
    {
        public static string ReadAction(JObject root)
        {
            // Example: " NO_CHANGE " becomes "no_change"; null or blank becomes "".
            return (ReadText(root, "action") ?? string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Blank values become null, and the rest are trimmed.
        /// </summary>
        public static string ReadText(JObject root, string name)
        {
            string value = JsonApiPayloadReader.GetString(root, name);
            // Example: "  travel  " gives "travel", and "   " gives null.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        public static IReadOnlyList<string> ReadNames(JObject root)
        {
            // Non-string entries become null and are dropped along with empty names. Duplicates
            // are removed ignoring case, keeping the first. Example: ["Travel", "travel ", 5, ""]
            // gives ["Travel"].
            return JsonApiPayloadReader.Enumerate(root["read_learning_names"])
                .Select(token => token.Type == JTokenType.String ? ((string)token).Trim() : null)
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
