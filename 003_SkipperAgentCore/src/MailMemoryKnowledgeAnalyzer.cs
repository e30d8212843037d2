/*
 * Runs a two-pass model exchange that turns mailbox email into named learnings. PlanAsync sends
 * the learning catalog plus a chunk of email records and parses back a plan: an action, a reason,
 * learning names to read and an evidence digest. UpdateAsync sends chosen learnings and a digest
 * and parses back an action plus learning upserts. Both passes splice a processing-mode section
 * into a PromptCatalog system prompt and hand the request, a parser and repair text to
 * StructuredResponseClient, allowing three parse attempts. No state is kept between calls, so the
 * caller carries the digest and learnings from one pass to the next.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Input for the planning pass. MaxResponseTokens defaults to 2048 and is raised to at least
    /// 512 when sent, so a value of 100 becomes 512.
    /// </summary>
    internal sealed class MailMemoryKnowledgePlanRequest
    {
        public string ApiKey { get; set; }
        public string Model { get; set; }
        public string LearningCatalogText { get; set; }
        public IReadOnlyList<string> MessageRecords { get; set; }
        public int MaxResponseTokens { get; set; } = 2048;
        public MailMemoryKnowledgeProcessingMode ProcessingMode { get; set; }
        public PromptTokenEstimator TokenEstimator { get; set; }
        public Action<ProviderTextResult> OnProviderResultReceived { get; set; }
    }

    /// <summary>
    /// Input for the update pass. The 4096 token default is raised to at least 1024 when sent.
    /// </summary>
    internal sealed class MailMemoryKnowledgeUpdateRequest
    {
        public string ApiKey { get; set; }
        public string Model { get; set; }
        public string EvidenceDigest { get; set; }
        public IReadOnlyList<MailMemoryKnowledgeLoadedLearning> LoadedLearnings { get; set; }
        public IReadOnlyList<MailMemoryKnowledgeLoadedLearning> PreloadedLearnings { get; set; }
        public int MaxResponseTokens { get; set; } = 4096;
        public MailMemoryKnowledgeProcessingMode ProcessingMode { get; set; }
        public PromptTokenEstimator TokenEstimator { get; set; }
        public Action<ProviderTextResult> OnProviderResultReceived { get; set; }
    }

    /// <summary>
    /// One learning as shown to the model; a learning with a blank Name is left out of the request
    /// entirely.
    /// </summary>
    internal sealed class MailMemoryKnowledgeLoadedLearning
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string SummaryText { get; set; }
        public string PromptContextText { get; set; }
        public string DetailText { get; set; }
    }

    /// <summary>
    /// Parsed plan; ReadLearningNames starts as an empty array rather than null.
    /// </summary>
    internal sealed class MailMemoryKnowledgePlanResponse
    {
        public MailMemoryKnowledgePlanAction Action { get; set; }
        public string Reason { get; set; }
        public IReadOnlyList<string> ReadLearningNames { get; set; } = Array.Empty<string>();
        public string EvidenceDigest { get; set; }
    }

    /// <summary>
    /// Parsed update result; both lists start as empty arrays rather than null.
    /// </summary>
    internal sealed class MailMemoryKnowledgeUpdateResponse
    {
        public MailMemoryKnowledgeUpdateAction Action { get; set; }
        public string Reason { get; set; }
        public IReadOnlyList<string> ReadLearningNames { get; set; } = Array.Empty<string>();
        public IReadOnlyList<MailMemoryKnowledgeLearningUpsert> LearningUpserts { get; set; } = Array.Empty<MailMemoryKnowledgeLearningUpsert>();
    }

    /// <summary>
    /// One learning entry returned by the model, with the same five fields the update repair text
    /// requires.
    /// </summary>
    internal sealed class MailMemoryKnowledgeLearningUpsert
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string SummaryText { get; set; }
        public string PromptContextText { get; set; }
        public string DetailText { get; set; }
    }

    internal sealed class MailMemoryKnowledgeAnalyzer
    {
        /// <summary>
        /// Repair texts for the two passes. Each is passed as RepairInstructions with its own pass
        /// and restates the exact top-level shape and the allowed action values.
        /// </summary>
        private const string PlanRepairInstructions = "Return a mailbox knowledge planning JSON object with top-level properties: action, reason, read_learning_names, evidence_digest.\r\nThe top-level action must be \"continue\" or \"no_change\".\r\nDo not wrap the object in final_answer, kind, tool_calls, ask_user, error, markdown, or any other envelope.";
        private const string UpdateRepairInstructions = "Return a mailbox knowledge update JSON object with top-level properties: action, reason, read_learning_names, learning_upserts.\r\nThe top-level action must be \"continue\", \"finalize\", or \"no_change\".\r\nEach learning_upserts entry must include name, display_name, summary_text, prompt_context_text, and detail_text.\r\nDo not wrap the object in final_answer, kind, tool_calls, ask_user, error, markdown, or any other envelope.";
        private readonly PromptCatalog promptCatalog;
        private readonly StructuredResponseClient structuredResponseClient;
        private readonly MailMemoryKnowledgePlanResponseParser planResponseParser;
        private readonly MailMemoryKnowledgeUpdateResponseParser updateResponseParser;

        /// <summary>
        /// The public constructor uses a fresh default PromptCatalog; the internal overload lets a
        /// catalog be supplied.
        /// </summary>
        public MailMemoryKnowledgeAnalyzer(IProviderTextClient providerTextClient)
            : this(new PromptCatalog(), providerTextClient)
        {
        }

        internal MailMemoryKnowledgeAnalyzer(PromptCatalog promptCatalog, IProviderTextClient providerTextClient)
        {
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
            structuredResponseClient = new StructuredResponseClient(providerTextClient ?? throw new ArgumentNullException(nameof(providerTextClient)));
            planResponseParser = new MailMemoryKnowledgePlanResponseParser();
            updateResponseParser = new MailMemoryKnowledgeUpdateResponseParser();
        }

        /// <summary>
        /// Throws on a null request or a blank model before anything is built or sent. Missing
        /// records or catalog text are allowed and show as (none) in the prompt.
        /// </summary>
        public Task<StructuredResponseResult<MailMemoryKnowledgePlanResponse>> PlanAsync(MailMemoryKnowledgePlanRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.Model))
            {
                throw new InvalidOperationException("A model is required to analyze mailbox memory.");
            }

            var userPrompt = BuildPlanUserPrompt(request);
            // Only counts and lengths are logged, never the prompt text, the records or the API
            // key.
            SkipperAgentLog.Info(
                "Sending mailbox knowledge planning request. Messages="
                + (request.MessageRecords?.Count ?? 0)
                + ", CatalogLength="
                + (request.LearningCatalogText?.Length ?? 0)
                + ", UserPromptLength="
                + userPrompt.Length
                + ".");

            // A blank API key is sent as null and a padded key is trimmed; the model name is
            // trimmed too.
            return structuredResponseClient.SendAndParseAsync(
                NormalizeSecret(request.ApiKey),
                new StructuredResponseRequest
                {
                    Model = request.Model.Trim(),
                    SystemPrompt = BuildSystemPrompt(request.ProcessingMode, isPlanningPass: true),
                    Messages = new[]
                    {
                        new AgentConversationItem
                        {
                            Kind = AgentConversationItemKind.UserMessage,
                            VisibleText = userPrompt
                        }
                    },
                    EnableWebSearch = false,
                    ReasoningProfile = ReasoningProfilePolicy.GetProfileAnalysisProfile(),
                    MaxTokens = Math.Max(512, request.MaxResponseTokens),
                    MaxParseAttempts = 3,
                    RepairInstructions = PlanRepairInstructions,
                    TokenEstimator = request.TokenEstimator,
                    OnProviderResultReceived = request.OnProviderResultReceived
                },
                planResponseParser.Parse,
                cancellationToken);
        }

        /// <summary>
        /// Runs the same checks as PlanAsync, but the conversation holds one user message per named
        /// learning ahead of the digest message, so each learning reaches the model as its own
        /// turn.
        /// </summary>
        public Task<StructuredResponseResult<MailMemoryKnowledgeUpdateResponse>> UpdateAsync(MailMemoryKnowledgeUpdateRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.Model))
            {
                throw new InvalidOperationException("A model is required to update mailbox memory learnings.");
            }

            var userPrompt = BuildUpdateUserPrompt(request);
            // userPrompt becomes the last message, so it has to be built before the message list.
            var messages = BuildUpdateMessages(request, userPrompt);
            SkipperAgentLog.Info(
                "Sending mailbox knowledge update request. LoadedLearnings="
                + (request.LoadedLearnings?.Count ?? 0)
                + ", PreloadedLearnings="
                + (request.PreloadedLearnings?.Count ?? 0)
                + ", DigestLength="
                + (request.EvidenceDigest?.Length ?? 0)
                + ", UserPromptLength="
                + userPrompt.Length
                + ".");

            return structuredResponseClient.SendAndParseAsync(
                NormalizeSecret(request.ApiKey),
                new StructuredResponseRequest
                {
                    Model = request.Model.Trim(),
                    SystemPrompt = BuildSystemPrompt(request.ProcessingMode, isPlanningPass: false),
                    Messages = messages,
                    EnableWebSearch = false,
                    ReasoningProfile = ReasoningProfilePolicy.GetProfileAnalysisProfile(),
                    MaxTokens = Math.Max(1024, request.MaxResponseTokens),
                    MaxParseAttempts = 3,
                    RepairInstructions = UpdateRepairInstructions,
                    TokenEstimator = request.TokenEstimator,
                    OnProviderResultReceived = request.OnProviderResultReceived
                },
                updateResponseParser.Parse,
                cancellationToken);
        }

        /// <summary>
        /// The common prompt has its {{processing_mode}} placeholder replaced by the mode block,
        /// followed by a blank line and then the initial prompt for planning or the incremental
        /// prompt for updates. If the common text lacks the placeholder, Replace leaves it
        /// unchanged and no mode section appears.
        /// </summary>
        private string BuildSystemPrompt(MailMemoryKnowledgeProcessingMode processingMode, bool isPlanningPass)
        {
            var builder = new StringBuilder();
            builder.AppendLine(promptCatalog.GetMailMemoryKnowledgeAnalysisCommonPrompt().Replace("{{processing_mode}}", BuildProcessingModeSection(processingMode)).Trim());
            builder.AppendLine();
            builder.Append((isPlanningPass
                ? promptCatalog.GetMailMemoryKnowledgeAnalysisInitialPrompt()
                : promptCatalog.GetMailMemoryKnowledgeAnalysisIncrementalPrompt()).Trim());
            return builder.ToString();
        }

        /// <summary>
        /// AutomaticIncrementalNewMail treats the chunk as newer than the loaded learnings, while
        /// the resume case and the default treat it as older evidence. The default branch also
        /// catches any value not listed, including out-of-range enum numbers.
        /// </summary>
        private static string BuildProcessingModeSection(MailMemoryKnowledgeProcessingMode processingMode)
        {
            switch (processingMode)
            {
                case MailMemoryKnowledgeProcessingMode.AutomaticIncrementalNewMail:
                    return "<processing_mode>\n"
                        + "mode: automatic_incremental_new_mail\n"
                        + "The supplied chunk contains newly captured mailbox rows above the automatic mailbox-learning high watermark. Treat this chunk as newer than existing loaded learnings when the message dates support that.\n"
                        + "When new evidence clearly contradicts an existing learning, update the current fact to the newer evidence unless the new message is weak, ambiguous, or explicitly historical.\n"
                        + "Every email is still dated evidence: if a newly captured row is itself old or historical, preserve it as date-scoped background rather than treating it as current.\n"
                        + "</processing_mode>";
                case MailMemoryKnowledgeProcessingMode.ResumeHistoricalRebuild:
                    return "<processing_mode>\n"
                        + "mode: resume_historical_rebuild\n"
                        + "This is a resumed historical rebuild. Chunks are processed from newest to oldest, and already-loaded learnings may contain facts from newer chunks completed before this chunk.\n"
                        + "When this older evidence contradicts an existing learning or a newer chunk, preserve the newer fact unless the older evidence is explicitly needed as historical context or clearly corrects the newer fact.\n"
                        + "Older evidence may add date-scoped or historical detail, but must not wipe out, weaken, or replace a current fact from newer evidence.\n"
                        + "</processing_mode>";
                default:
                    return "<processing_mode>\n"
                        + "mode: manual_full_rebuild_newest_to_oldest\n"
                        + "Email chunks are processed from newest to oldest. The first chunk contains the newest cached evidence selected for this run; later chunks contain older evidence.\n"
                        + "Existing loaded learnings may already contain facts from newer chunks or newer prior analysis. When older evidence contradicts an existing learning or a newer chunk, preserve the newer fact unless the older evidence is explicitly needed as historical context.\n"
                        + "When processing older evidence, you may add date-scoped or historical detail, but do not wipe out, weaken, or replace a current fact from newer evidence. Treat older contradictions as stale unless there is clear evidence that the older message is correcting the newer fact.\n"
                        + "</processing_mode>";
            }
        }

        /// <summary>
        /// Puts the catalog and then the email chunk, each in its own tag, and a blank catalog
        /// prints (none). The final Trim drops the trailing line break.
        /// </summary>
        private static string BuildPlanUserPrompt(MailMemoryKnowledgePlanRequest request)
        {
            var builder = new StringBuilder();
            builder.AppendLine("<learning_catalog>");
            builder.AppendLine(string.IsNullOrWhiteSpace(request.LearningCatalogText) ? "(none)" : request.LearningCatalogText.Trim());
            builder.AppendLine("</learning_catalog>");
            builder.AppendLine();
            builder.AppendLine("<mailbox_email_chunk>");
            AppendMessageRecords(builder, request.MessageRecords);
            builder.AppendLine("</mailbox_email_chunk>");
            return builder.ToString().Trim();
        }

        /// <summary>
        /// The order is preloaded learnings, then loaded learnings, then the digest message last.
        /// </summary>
        private static IReadOnlyList<AgentConversationItem> BuildUpdateMessages(MailMemoryKnowledgeUpdateRequest request, string userPrompt)
        {
            var messages = new List<AgentConversationItem>();
            AppendLearningMessages(messages, request.PreloadedLearnings, "preloaded_learning");
            AppendLearningMessages(messages, request.LoadedLearnings, "loaded_learning");

            messages.Add(new AgentConversationItem
            {
                Kind = AgentConversationItemKind.UserMessage,
                VisibleText = userPrompt
            });

            return messages;
        }

        /// <summary>
        /// Skips null learnings and learnings with blank names. This filter is what lets
        /// AppendLearning call Name.Trim without a null check. A null or empty list adds nothing.
        /// </summary>
        private static void AppendLearningMessages(List<AgentConversationItem> messages, IReadOnlyList<MailMemoryKnowledgeLoadedLearning> learnings, string tagName)
        {
            if (messages == null || learnings == null || learnings.Count == 0)
            {
                return;
            }

            for (var index = 0; index < learnings.Count; index++)
            {
                var learning = learnings[index];
                if (learning == null || string.IsNullOrWhiteSpace(learning.Name))
                {
                    continue;
                }

                messages.Add(new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.UserMessage,
                    VisibleText = BuildLearningMessage(learning, tagName)
                });
            }
        }

        private static string BuildLearningMessage(MailMemoryKnowledgeLoadedLearning learning, string tagName)
        {
            // A blank tag name falls back to loaded_learning.
            var tag = string.IsNullOrWhiteSpace(tagName) ? "loaded_learning" : tagName.Trim();
            var builder = new StringBuilder();
            builder.Append('<').Append(tag).AppendLine(">");
            AppendLearning(builder, learning);
            builder.Append("</").Append(tag).Append('>');
            return builder.ToString();
        }

        /// <summary>
        /// A blank digest is sent as (none) inside the evidence_digest tag.
        /// </summary>
        private static string BuildUpdateUserPrompt(MailMemoryKnowledgeUpdateRequest request)
        {
            var builder = new StringBuilder();
            builder.AppendLine("<evidence_digest>");
            builder.AppendLine(string.IsNullOrWhiteSpace(request.EvidenceDigest) ? "(none)" : request.EvidenceDigest.Trim());
            builder.AppendLine("</evidence_digest>");
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Name, display name and summary are forced onto one line each. The two long fields keep
        /// their line breaks and start on the line after their labels. Blank fields print (empty).
        /// </summary>
        private static void AppendLearning(StringBuilder builder, MailMemoryKnowledgeLoadedLearning learning)
        {
            builder.AppendLine("name: " + learning.Name.Trim());
            builder.AppendLine("display_name: " + NormalizeForLine(learning.DisplayName));
            builder.AppendLine("summary_text: " + NormalizeForLine(learning.SummaryText));
            builder.AppendLine("prompt_context_text:");
            builder.AppendLine(string.IsNullOrWhiteSpace(learning.PromptContextText) ? "(empty)" : learning.PromptContextText.Trim());
            builder.AppendLine("detail_text:");
            builder.AppendLine(string.IsNullOrWhiteSpace(learning.DetailText) ? "(empty)" : learning.DetailText.Trim());
        }

        private static void AppendMessageRecords(StringBuilder builder, IReadOnlyList<string> records)
        {
            // A null or empty list prints (none). A list whose records are all blank prints
            // nothing between the tags, because this check runs only before the loop.
            if (records == null || records.Count == 0)
            {
                builder.AppendLine("(none)");
                return;
            }

            for (var index = 0; index < records.Count; index++)
            {
                var record = records[index];
                if (string.IsNullOrWhiteSpace(record))
                {
                    continue;
                }

                // Each record is trimmed and followed by a blank line, which keeps records visibly
                // apart in the chunk.
                builder.AppendLine(record.Trim());
                builder.AppendLine();
            }
        }

        /// <summary>
        /// Blank keys become null, so the client receives a missing key rather than whitespace.
        /// </summary>
        private static string NormalizeSecret(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Flattens a value to one line: "Team\r\nlead\nupdate" becomes "Team lead update", and a
        /// blank value prints (empty).
        /// </summary>
        private static string NormalizeForLine(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? "(empty)"
                : value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }

    /// <summary>
    /// Plain holder for one stored email, with no behaviour or validation of its own.
    /// </summary>
    internal sealed class MailMemoryKnowledgeEmail
    {
        public long MailMemoryId { get; set; }
        public string Origin { get; set; }
        public string FolderPath { get; set; }
        public DateTime MessageDateUtc { get; set; }
        public string Sender { get; set; }
        public string Recipients { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
