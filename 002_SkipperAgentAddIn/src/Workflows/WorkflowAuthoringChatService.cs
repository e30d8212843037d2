/*
 * Runs one turn of the workflow-authoring chat. It checks the user's message and the stored
 * connection settings, then builds a system prompt and a two-item conversation: a hidden
 * host-context instruction followed by the user's message. That conversation goes through a
 * structured-response client, which parses the reply into a WorkflowAuthoringAgentResponse. A
 * plain-text prompt snapshot is stored through API.SetLastWorkflowPromptSnapshot before the
 * request and replaced with an outcome-annotated copy afterwards. A hidden transcript row is
 * appended after every request that returns a result, whether it succeeded or failed. The service
 * keeps no per-turn state in its fields, so each call stands alone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Workflows;

namespace Skipper.Agent.AddIn.Workflows
{
    /// <summary>
    /// Collaborators are fixed at construction. The parameterless constructor wires default
    /// implementations, and the internal one lets callers supply their own.
    /// </summary>
    internal sealed class WorkflowAuthoringChatService
    {
        /// <summary>
        /// Handed to ProviderTextClientFactory on every request to build the provider-specific text
        /// client.
        /// </summary>
        private readonly IJsonApiTransport jsonTransport;
        /// <summary>
        /// Turns the provider's advanced limits into a plan whose ResponseMaxTokens caps the reply
        /// and appears in the snapshot and log.
        /// </summary>
        private readonly PromptBudgetPlanner promptBudgetPlanner;
        /// <summary>
        /// Shared by the token estimator, which counts the outbound conversation, and by
        /// BuildPromptSnapshot, which renders it for display.
        /// </summary>
        private readonly StructuredConversationFormatter conversationFormatter;
        /// <summary>
        /// Its Parse method is passed as the callback that turns raw provider text into a
        /// WorkflowAuthoringAgentResponse.
        /// </summary>
        private readonly Skipper.Agent.Workflows.WorkflowAuthoringResponseParser responseParser;
        /// <summary>
        /// Receives one hidden transcript row per completed request, written through
        /// TryAppendWorkflowAuthoringTranscript.
        /// </summary>
        private readonly TranscriptEventRepository transcriptEventRepository;

        public WorkflowAuthoringChatService()
            : this(
                new HttpJsonApiTransport(),
                new PromptBudgetPlanner(),
                new StructuredConversationFormatter(),
                new Skipper.Agent.Workflows.WorkflowAuthoringResponseParser(),
                new TranscriptEventRepository())
        {
        }

        internal WorkflowAuthoringChatService(
            IJsonApiTransport jsonTransport,
            PromptBudgetPlanner promptBudgetPlanner,
            StructuredConversationFormatter conversationFormatter,
            Skipper.Agent.Workflows.WorkflowAuthoringResponseParser responseParser,
            TranscriptEventRepository transcriptEventRepository)
        {
            // Null checks fail at construction so a missing collaborator cannot surface as a null
            // reference halfway through a request.
            this.jsonTransport = jsonTransport ?? throw new ArgumentNullException(nameof(jsonTransport));
            this.promptBudgetPlanner = promptBudgetPlanner ?? throw new ArgumentNullException(nameof(promptBudgetPlanner));
            this.conversationFormatter = conversationFormatter ?? throw new ArgumentNullException(nameof(conversationFormatter));
            this.responseParser = responseParser ?? throw new ArgumentNullException(nameof(responseParser));
            this.transcriptEventRepository = transcriptEventRepository ?? throw new ArgumentNullException(nameof(transcriptEventRepository));
        }

        /// <summary>
        /// The guard checks run in order: non-blank message, database path, configured provider.
        /// Each returns a localized failure before any network call, snapshot or transcript row. A
        /// null definition is tolerated: history becomes empty and the trigger falls back to
        /// ReceivedMessage. If SendAndParseAsync throws, for example on cancellation, the exception
        /// propagates, no transcript row is written, and the snapshot stays at its pre-request
        /// form.
        /// </summary>
        public async Task<WorkflowAuthoringChatTurnResult> SendMessageAsync(
            WorkflowDefinition definition,
            WorkflowEditorCompilation currentCompilation,
            string latestUserMessage,
            CancellationToken cancellationToken)
        {
            // Trims the message and maps blank input to null. For example, "  add a step \n"
            // becomes "add a step", and "   " becomes null, which the next check rejects.
            string normalizedLatestUserMessage = NormalizeText(latestUserMessage);
            if (string.IsNullOrWhiteSpace(normalizedLatestUserMessage))
            {
                return WorkflowAuthoringChatTurnResult.CreateFailure(
                    API.GetLocalizedString("Options.Workflows.Editor.EmptyInstructionError"));
            }

            if (string.IsNullOrWhiteSpace(API.DatabasePath))
            {
                return WorkflowAuthoringChatTurnResult.CreateFailure(
                    API.GetLocalizedString("Options.Workflows.Editor.DatabaseUnavailableError"));
            }

            // Settings are reloaded from the database on every turn, so a provider, key or model
            // change applies to the next message.
            ConnectionSettings settings = ConnectionSettingsStore.Load(API.DatabasePath);
            ConnectionProvider provider = settings.CurrentProvider;
            string apiKey = settings.GetApiKey(provider);
            string model = settings.GetModel(provider);
            // The configuration check is delegated to the provider's metadata, so what counts as
            // configured can differ by provider. The key and model read above are only used once
            // this check passes.
            if (!ConnectionProviderMetadataResolver
                .Resolve(provider)
                .IsConfigured(settings))
            {
                return WorkflowAuthoringChatTurnResult.CreateFailure(
                    API.GetLocalizedString("Options.Workflows.Editor.MissingApiKeyError"));
            }

            ConnectionAdvancedLimits advancedLimits = settings.GetAdvancedLimits(provider);
            PromptBudgetPlan budgetPlan = promptBudgetPlanner.CreatePlan(advancedLimits);
            // The earlier conversation is passed only into the host-context instruction. It is
            // never sent as separate messages.
            IReadOnlyList<WorkflowAuthoringConversationEntry> visibleHistory = GetVisibleHistory(
                definition?.AuthoringState);

            // The tool-contract text depends on the trigger kind and defaults to ReceivedMessage
            // when there is no definition.
            string hostExecutionContractText = WorkflowRuntimeToolCatalog.GetPrompt(
                definition?.TriggerKind ?? WorkflowTriggerKind.ReceivedMessage);
            string systemPrompt = WorkflowAuthoringPromptBuilder.BuildSystemPrompt();
            string workflowHostContext = WorkflowAuthoringPromptBuilder.BuildHostContextInstruction(
                definition,
                currentCompilation,
                visibleHistory,
                hostExecutionContractText);

            // The conversation always has exactly two items: the hidden developer instruction
            // first, then the visible user message.
            List<AgentConversationItem> outboundItems = new List<AgentConversationItem>
            {
                new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.DeveloperMessage,
                    UserHiddenInstruction = workflowHostContext
                },
                new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.UserMessage,
                    VisibleText = normalizedLatestUserMessage
                }
            };

            // This local estimate is the fallback token count for the transcript when the result
            // carries no AggregateTokenCountEstimate.
            PromptTokenEstimator tokenEstimator = CreateTokenEstimator(provider);
            int estimatedTokenCount = tokenEstimator.EstimateConversationTokensDetailed(
                systemPrompt,
                outboundItems,
                conversationFormatter).FinalEstimate;

            // The snapshot is stored before sending, so it reflects this prompt even if the
            // request throws or is cancelled.
            string promptSnapshot = BuildPromptSnapshot(
                provider,
                model,
                systemPrompt,
                outboundItems,
                budgetPlan.ResponseMaxTokens);
            API.SetLastWorkflowPromptSnapshot(promptSnapshot);
            API.Logger?.Info(
                "Sending workflow-authoring request. Provider={0}, Model={1}, HistoryCount={2}, Trigger={3}, MaxTokens={4}.",
                provider,
                string.IsNullOrWhiteSpace(model) ? "<null>" : model,
                visibleHistory?.Count ?? 0,
                definition?.TriggerKind ?? WorkflowTriggerKind.ReceivedMessage,
                budgetPlan.ResponseMaxTokens);

            // A new client is built for each call around the provider-specific text client. Web
            // search is off, and the reply is capped by the budget plan's ResponseMaxTokens.
            StructuredResponseResult<WorkflowAuthoringAgentResponse> result =
                await new StructuredResponseClient(
                    ProviderTextClientFactory.Create(provider, jsonTransport))
                    .SendAndParseAsync(
                        apiKey,
                        new StructuredResponseRequest
                        {
                            Model = model,
                            SystemPrompt = systemPrompt,
                            Messages = outboundItems,
                            EnableWebSearch = false,
                            ReasoningProfile = ReasoningProfilePolicy.GetWorkflowAuthoringProfile(),
                            MaxTokens = budgetPlan.ResponseMaxTokens,
                            TokenEstimator = tokenEstimator
                        },
                        responseParser.Parse,
                        cancellationToken)
                    .ConfigureAwait(false);

            API.Logger?.Info(
                "Workflow-authoring request completed. Success={0}, Attempts={1}, RawResponseLength={2}.",
                result.IsSuccess,
                result.AttemptsUsed,
                result.RawResponseText?.Length ?? 0);

            if (!result.IsSuccess)
            {
                // Uses the provider's error text when it is non-blank, otherwise the localized
                // generic request-failed message.
                string failureText = NormalizeText(result.ErrorMessage)
                    ?? API.GetLocalizedString("Options.Workflows.Editor.RequestFailedError");
                // The snapshot is rebuilt with outcome "provider_failure" and any raw text, with
                // no parsed-reply section.
                API.SetLastWorkflowPromptSnapshot(BuildPromptSnapshotWithResponse(
                    promptSnapshot,
                    result.RawResponseText,
                    null,
                    "provider_failure"));
                // The row is written with isSuccess false, so the payload's Success flag is false
                // and a blank failure text shows as "Workflow authoring failed.".
                TryAppendWorkflowAuthoringTranscript(
                    definition,
                    normalizedLatestUserMessage,
                    failureText,
                    result.RawResponseText,
                    result.AggregateTokenCountEstimate ?? estimatedTokenCount,
                    result.AggregatePromptTokenCount,
                    result.AggregateCompletionTokenCount,
                    result.AggregateTotalTokenCount,
                    false);
                return WorkflowAuthoringChatTurnResult.CreateFailure(
                    failureText,
                    result.RawResponseText);
            }

            // Can be null when the parsed value or its reply is missing or blank. The transcript
            // then shows "Workflow authoring completed." and the snapshot omits the parsed-reply
            // section.
            string replyMarkdown = NormalizeText(result.Value?.AssistantReplyMarkdown);
            API.SetLastWorkflowPromptSnapshot(BuildPromptSnapshotWithResponse(
                promptSnapshot,
                result.RawResponseText,
                replyMarkdown,
                "success"));
            TryAppendWorkflowAuthoringTranscript(
                definition,
                normalizedLatestUserMessage,
                replyMarkdown,
                result.RawResponseText,
                result.AggregateTokenCountEstimate ?? estimatedTokenCount,
                result.AggregatePromptTokenCount,
                result.AggregateCompletionTokenCount,
                result.AggregateTotalTokenCount,
                true);
            // Returns the parsed value as received; the trimmed replyMarkdown is used only for the
            // snapshot and transcript.
            return WorkflowAuthoringChatTurnResult.CreateSuccess(
                result.Value,
                result.RawResponseText);
        }

        /// <summary>
        /// Any exception from building or appending the row is logged as a warning and swallowed,
        /// so a storage problem never changes the result returned for the turn. Rows are always
        /// Assistant events on the Workflow surface with Visibility "Hidden".
        /// </summary>
        private void TryAppendWorkflowAuthoringTranscript(
            WorkflowDefinition definition,
            string latestUserMessage,
            string displayedText,
            string rawResponseText,
            int? tokenCountEstimate,
            int? promptTokenCount,
            int? completionTokenCount,
            int? totalTokenCount,
            bool isSuccess)
        {
            try
            {
                // DisplayText falls back to a fixed success or failure sentence when blank.
                // PayloadJson records the workflow identity, the trimmed instruction and the
                // outcome flag.
                transcriptEventRepository.Append(new TranscriptEventRecord
                {
                    EventKind = TranscriptEventKind.Assistant,
                    Visibility = "Hidden",
                    SurfaceKind = TranscriptSurfaceKind.Workflow,
                    DisplayText = NormalizeText(displayedText)
                        ?? (isSuccess
                            ? "Workflow authoring completed."
                            : "Workflow authoring failed."),
                    ContentText = BuildTranscriptContentText(displayedText, rawResponseText),
                    PayloadJson = JsonSerialization.Serialize(new
                    {
                        MessageKind = "workflow_authoring",
                        WorkflowId = definition?.WorkflowId,
                        TriggerKind = definition?.TriggerKind.ToString(),
                        DisplayName = NormalizeText(definition?.DisplayName),
                        BuiltInDefinitionKey = NormalizeText(definition?.BuiltInDefinitionKey),
                        UserInstruction = NormalizeText(latestUserMessage),
                        Success = isSuccess
                    }),
                    TokenCountEstimate = tokenCountEstimate,
                    PromptTokenCount = promptTokenCount,
                    CompletionTokenCount = completionTokenCount,
                    TotalTokenCount = totalTokenCount
                });
            }
            catch (Exception exception)
            {
                API.Logger?.Warn(exception, "Failed to append workflow-authoring transcript row.");
            }
        }

        /// <summary>
        /// The layout is a header with provider, model ("&lt;null&gt;" when blank) and MaxTokens,
        /// then the system prompt, then the formatter's display form of the messages.
        /// </summary>
        private string BuildPromptSnapshot(
            ConnectionProvider provider,
            string model,
            string systemPrompt,
            IReadOnlyList<AgentConversationItem> messages,
            int maxTokens)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Provider: " + provider);
            builder.AppendLine("Model: " + (string.IsNullOrWhiteSpace(model) ? "<null>" : model));
            builder.AppendLine("MaxTokens: " + maxTokens);
            builder.AppendLine();
            builder.AppendLine("=== System Prompt ===");
            builder.AppendLine(systemPrompt ?? string.Empty);
            builder.AppendLine();
            builder.AppendLine("=== User Prompt ===");
            builder.Append(conversationFormatter.FormatForDisplay(messages));
            // Trailing whitespace is trimmed so BuildPromptSnapshotWithResponse can append its
            // sections after a predictable ending.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Appends an Outcome section, using "&lt;unknown&gt;" when the label is blank. The Raw
        /// Response and Parsed Assistant Reply sections are added only when their text is
        /// non-blank.
        /// </summary>
        private static string BuildPromptSnapshotWithResponse(
            string promptSnapshot,
            string rawResponseText,
            string renderedMarkdown,
            string outcomeLabel)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(string.IsNullOrWhiteSpace(promptSnapshot)
                ? string.Empty
                : promptSnapshot.TrimEnd());
            // Two line breaks after the trimmed snapshot leave one blank line before the Outcome
            // heading.
            builder.AppendLine();
            builder.AppendLine();
            builder.AppendLine("=== Outcome ===");
            builder.AppendLine(string.IsNullOrWhiteSpace(outcomeLabel)
                ? "<unknown>"
                : outcomeLabel);
            if (!string.IsNullOrWhiteSpace(rawResponseText))
            {
                builder.AppendLine();
                builder.AppendLine("=== Raw Response ===");
                builder.AppendLine(rawResponseText);
            }

            if (!string.IsNullOrWhiteSpace(renderedMarkdown))
            {
                builder.AppendLine();
                builder.AppendLine("=== Parsed Assistant Reply ===");
                builder.AppendLine(renderedMarkdown);
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns an empty array instead of null, so callers can read Count and iterate without
        /// null checks.
        /// </summary>
        private static IReadOnlyList<WorkflowAuthoringConversationEntry> GetVisibleHistory(WorkflowAuthoringState authoringState)
        {
            return authoringState?.ConversationEntries != null && authoringState.ConversationEntries.Count > 0
                ? authoringState.ConversationEntries
                : Array.Empty<WorkflowAuthoringConversationEntry>();
        }

        /// <summary>
        /// Trims the value and maps null, empty or whitespace-only strings to null, which lets
        /// callers use ?? for fallbacks.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Joins the trimmed reply and raw response with a blank line. For example, "Done" and "{
        /// }" give "Done", an empty line, then "{ }". If one is blank the other is returned alone,
        /// and if both are blank the result is null.
        /// </summary>
        private static string BuildTranscriptContentText(
            string primaryText,
            string rawResponseText)
        {
            string normalizedPrimaryText = NormalizeText(primaryText);
            string normalizedRawResponseText = NormalizeText(rawResponseText);
            if (string.IsNullOrWhiteSpace(normalizedPrimaryText))
            {
                return normalizedRawResponseText;
            }

            if (string.IsNullOrWhiteSpace(normalizedRawResponseText))
            {
                return normalizedPrimaryText;
            }

            return normalizedPrimaryText
                + Environment.NewLine
                + Environment.NewLine
                + normalizedRawResponseText;
        }

        /// <summary>
        /// Anthropic and OpenAI use the "cl100k_base" encoding; every other provider gets the
        /// estimator's parameterless default.
        /// </summary>
        private static PromptTokenEstimator CreateTokenEstimator(ConnectionProvider provider)
        {
            if (provider == ConnectionProvider.Anthropic
                || provider == ConnectionProvider.OpenAI)
            {
                return new PromptTokenEstimator("cl100k_base");
            }

            return new PromptTokenEstimator();
        }
    }

    /// <summary>
    /// On success, ErrorMarkdown stays null. On failure, Response stays null. RawResponseText is
    /// set whenever a provider reply exists.
    /// </summary>
    internal sealed class WorkflowAuthoringChatTurnResult
    {
        public bool IsSuccess { get; set; }

        public WorkflowAuthoringAgentResponse Response { get; set; }

        public string ErrorMarkdown { get; set; }

        public string RawResponseText { get; set; }

        public static WorkflowAuthoringChatTurnResult CreateSuccess(
            WorkflowAuthoringAgentResponse response,
            string rawResponseText)
        {
            return new WorkflowAuthoringChatTurnResult
            {
                IsSuccess = true,
                Response = response,
                RawResponseText = rawResponseText
            };
        }

        /// <summary>
        /// rawResponseText defaults to null for the guard failures that return before any request
        /// is made.
        /// </summary>
        public static WorkflowAuthoringChatTurnResult CreateFailure(
            string errorMarkdown,
            string rawResponseText = null)
        {
            return new WorkflowAuthoringChatTurnResult
            {
                IsSuccess = false,
                ErrorMarkdown = errorMarkdown,
                RawResponseText = rawResponseText
            };
        }
    }
}
