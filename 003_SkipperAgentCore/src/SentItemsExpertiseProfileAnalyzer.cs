/*
 * Builds a cumulative expertise profile, a markdown text plus a separate prompt-context text, from
 * sent-message records by sending them to a model in token-bounded chunks, one after another.
 * AnalyzeAsync cleans the records, has SentItemsAnalysisChunkPlanner split them, and hands each
 * chunk to AnalyzeChunkAsync with the profile and context produced so far, so each chunk builds on
 * the last successful one. AnalyzeChunkAsync builds the prompts, sends them through
 * StructuredResponseClient and validates the parsed update. A later chunk that fails validation
 * gets one retry with the error as feedback, while the first chunk fails outright. A failing chunk
 * is logged and skipped, and the run throws only when no chunk produced a profile.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public sealed class SentItemsExpertiseProfileAnalysisRequest
    {
        public string ApiKey { get; set; }
        public string Model { get; set; }
        /// <summary>
        /// A blank value means the run starts from scratch, and its first chunk is treated as
        /// initial.
        /// </summary>
        public string ExistingExpertiseProfile { get; set; }
        public string ExistingExpertisePromptContextText { get; set; }
        public IReadOnlyList<string> MessageRecords { get; set; }
        /// <summary>
        /// Null falls back to a new PromptTokenEstimator.
        /// </summary>
        public PromptTokenEstimator TokenEstimator { get; set; }
        /// <summary>
        /// AnalyzeAsync raises any value below 1024 to 1024 before planning chunks.
        /// </summary>
        public int MaxEvidenceTokensPerChunk { get; set; } = 90000;
        /// <summary>
        /// Raised to at least 256 when the provider request is built.
        /// </summary>
        public int MaxResponseTokens { get; set; } = 2048;
        /// <summary>
        /// Optional; when null, no progress is reported.
        /// </summary>
        public IProgress<SentItemsArtifactAnalysisProgress> Progress { get; set; }
    }

    public sealed class SentItemsExpertiseProfileAnalyzer
    {
        /// <summary>
        /// A later chunk's profile shorter than this fraction of the existing one, rounded up, is
        /// rejected. Example: a 1001-character profile needs at least ceiling(900.9) = 901
        /// characters, so 900 fails.
        /// </summary>
        private const double SuspiciousShrinkRatio = 0.90d;

        private readonly PromptCatalog promptCatalog;
        /// <summary>
        /// Built once per analyzer around the provider client and used for both the first attempt
        /// and any retry.
        /// </summary>
        private readonly StructuredResponseClient structuredResponseClient;
        /// <summary>
        /// Its Parse method is passed as the delegate that turns the provider reply into a
        /// learning-update response.
        /// </summary>
        private readonly SentItemsLearningUpdateResponseParser responseParser;

        /// <summary>
        /// Uses a new default PromptCatalog for the system prompt texts.
        /// </summary>
        public SentItemsExpertiseProfileAnalyzer(IProviderTextClient providerTextClient)
            : this(new PromptCatalog(), providerTextClient)
        {
        }

        /// <summary>
        /// Lets callers supply the PromptCatalog; both arguments are required.
        /// </summary>
        internal SentItemsExpertiseProfileAnalyzer(PromptCatalog promptCatalog, IProviderTextClient providerTextClient)
        {
            if (promptCatalog == null)
            {
                throw new ArgumentNullException("promptCatalog");
            }
            if (providerTextClient == null)
            {
                throw new ArgumentNullException("providerTextClient");
            }

            this.promptCatalog = promptCatalog;
            this.structuredResponseClient = new StructuredResponseClient(providerTextClient);
            this.responseParser = new SentItemsLearningUpdateResponseParser();
        }

        /// <summary>
        /// Throws when Model is blank or no record is left after trimming. Chunks run strictly in
        /// order because each one uses the profile and context returned by the last successful
        /// chunk. A failed chunk leaves both unchanged and does not advance the processed count, so
        /// the next chunk's counters leave out its messages. ChunkCount in the result counts
        /// successful chunks only, and each token total is null when it summed to 0.
        /// </summary>
        public async Task<SentItemsExpertiseProfileAnalysisResult> AnalyzeAsync(
            SentItemsExpertiseProfileAnalysisRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (string.IsNullOrWhiteSpace(request.Model))
            {
                throw new InvalidOperationException("A model is required to analyze Sent Items expertise.");
            }

            // Blank records are dropped and the rest trimmed; progress totals use this cleaned
            // count.
            List<string> messageRecords = new List<string>();
            if (request.MessageRecords != null)
            {
                for (int i = 0; i < request.MessageRecords.Count; i++)
                {
                    if (!string.IsNullOrWhiteSpace(request.MessageRecords[i]))
                    {
                        messageRecords.Add(request.MessageRecords[i].Trim());
                    }
                }
            }

            if (messageRecords.Count == 0)
            {
                throw new InvalidOperationException("At least one Sent Items message record is required.");
            }

            PromptTokenEstimator tokenEstimator = request.TokenEstimator ?? new PromptTokenEstimator();
            List<List<string>> chunks = SentItemsAnalysisChunkPlanner.CreateChunks(
                messageRecords,
                Math.Max(1024, request.MaxEvidenceTokensPerChunk),
                tokenEstimator);

            // A blank existing profile becomes null, which makes the first chunk initial in
            // AnalyzeChunkAsync. If that chunk fails, the next one is still initial.
            string currentExpertiseProfile = string.IsNullOrWhiteSpace(request.ExistingExpertiseProfile)
                ? null
                : request.ExistingExpertiseProfile.Trim();
            string currentExpertisePromptContextText = NormalizeText(request.ExistingExpertisePromptContextText);
            int promptTokens = 0;
            int completionTokens = 0;
            int totalTokens = 0;
            int processedMessageCount = 0;
            int successfulChunkCount = 0;
            Exception lastChunkFailure = null;

            for (int chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
            {
                // Checked once before each chunk; a chunk already running depends on the token
                // passed into it.
                cancellationToken.ThrowIfCancellationRequested();

                List<string> chunk = chunks[chunkIndex];

                // Reported before the call with the count done so far, and again after a
                // successful chunk with its messages included. Example: with three chunks of 40
                // records, chunk 2 first reports 40 processed and then 80.
                if (request.Progress != null)
                {
                    request.Progress.Report(new SentItemsArtifactAnalysisProgress
                    {
                        ProcessedMessageCount = processedMessageCount,
                        TotalMessageCount = messageRecords.Count,
                        CurrentChunkIndex = chunkIndex + 1,
                        TotalChunkCount = chunks.Count
                    });
                }

                try
                {
                    SentItemsExpertiseProfileChunkResult chunkResult = await AnalyzeChunkAsync(
                        new SentItemsExpertiseProfileChunkRequest
                        {
                            ApiKey = request.ApiKey,
                            Model = request.Model,
                            ExistingExpertiseProfile = currentExpertiseProfile,
                            ExistingExpertisePromptContextText = currentExpertisePromptContextText,
                            Chunk = chunk,
                            MessagesProcessedBefore = processedMessageCount,
                            CurrentChunkIndex = chunkIndex + 1,
                            TotalChunkCount = chunks.Count,
                            MaxResponseTokens = request.MaxResponseTokens
                        },
                        cancellationToken).ConfigureAwait(false);

                    currentExpertiseProfile = chunkResult.ExpertiseProfile;
                    currentExpertisePromptContextText = chunkResult.ExpertisePromptContextText;
                    processedMessageCount += chunk.Count;
                    if (request.Progress != null)
                    {
                        request.Progress.Report(new SentItemsArtifactAnalysisProgress
                        {
                            ProcessedMessageCount = processedMessageCount,
                            TotalMessageCount = messageRecords.Count,
                            CurrentChunkIndex = chunkIndex + 1,
                            TotalChunkCount = chunks.Count
                        });
                    }
                    promptTokens += chunkResult.PromptTokenCount ?? 0;
                    completionTokens += chunkResult.CompletionTokenCount ?? 0;
                    totalTokens += chunkResult.TotalTokenCount ?? 0;
                    successfulChunkCount++;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // The last failure is kept as the exception to throw if no chunk succeeds, or
                    // to attach to the partial-success warning.
                    lastChunkFailure = ex;
                    SkipperAgentLog.Warn(
                        "Sent Items expertise-profile analysis chunk " + (chunkIndex + 1).ToString() +
                        " of " + chunks.Count.ToString() +
                        " failed after processing " + processedMessageCount.ToString() +
                        " messages. Continuing with the remaining chunks.",
                        ex);
                }
            }

            // A blank profile also counts as no result even if a chunk reported success.
            if (successfulChunkCount == 0
                || string.IsNullOrWhiteSpace(currentExpertiseProfile))
            {
                // The last chunk's exception is rethrown when one exists; otherwise a generic
                // error explains that no profile came back.
                throw lastChunkFailure ?? new InvalidOperationException(
                    "The Sent Items expertise-profile analysis did not produce an expertise profile.");
            }

            // Some chunks failed; the run still returns what the successful ones built, with a
            // warning.
            if (successfulChunkCount < chunks.Count)
            {
                SkipperAgentLog.Warn(
                    "Sent Items expertise-profile analysis completed with partial chunk success. " +
                    "SuccessfulChunks=" + successfulChunkCount.ToString() +
                    ", AttemptedChunks=" + chunks.Count.ToString() +
                    ", ProcessedMessages=" + processedMessageCount.ToString() + ".",
                    lastChunkFailure);
            }

            return new SentItemsExpertiseProfileAnalysisResult
            {
                ExpertiseProfile = currentExpertiseProfile,
                ExpertisePromptContextText = currentExpertisePromptContextText,
                ChunkCount = successfulChunkCount,
                ProcessedMessageCount = processedMessageCount,
                PromptTokenCount = promptTokens == 0 ? (int?)null : promptTokens,
                CompletionTokenCount = completionTokens == 0 ? (int?)null : completionTokens,
                TotalTokenCount = totalTokens == 0 ? (int?)null : totalTokens
            };
        }

        /// <summary>
        /// The common prompt, a blank line, then the initial or the incremental prompt, each
        /// trimmed.
        /// </summary>
        private string BuildSystemPrompt(bool isInitialChunk)
        {
            StringBuilder systemPrompt = new StringBuilder();
            systemPrompt.AppendLine(promptCatalog.GetSentItemsExpertiseAnalysisCommonPrompt().Trim());
            systemPrompt.AppendLine();
            systemPrompt.Append((isInitialChunk
                ? promptCatalog.GetSentItemsExpertiseAnalysisInitialPrompt()
                : promptCatalog.GetSentItemsExpertiseAnalysisIncrementalPrompt()).Trim());
            return systemPrompt.ToString();
        }

        /// <summary>
        /// Prior profile and context sections appear only when non-blank. They are followed by
        /// three counters, then the chunk's records, numbered from 1 within the chunk. Example: 40
        /// processed before and 25 in the chunk give 65 after. A null record is written as an empty
        /// line.
        /// </summary>
        private static string BuildUserPrompt(
            string existingExpertiseProfile,
            string existingExpertisePromptContextText,
            IReadOnlyList<string> chunk,
            int messagesProcessedBefore)
        {
            StringBuilder userPrompt = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(existingExpertiseProfile))
            {
                userPrompt.AppendLine("Existing expertise profile:");
                userPrompt.AppendLine(existingExpertiseProfile.Trim());
                userPrompt.AppendLine();
            }
            if (!string.IsNullOrWhiteSpace(existingExpertisePromptContextText))
            {
                userPrompt.AppendLine("Existing expertise prompt context:");
                userPrompt.AppendLine(existingExpertisePromptContextText.Trim());
                userPrompt.AppendLine();
            }

            int messagesInChunk = chunk == null ? 0 : chunk.Count;
            userPrompt.AppendLine("messages_processed_before_this_chunk: " + messagesProcessedBefore.ToString());
            userPrompt.AppendLine("messages_in_this_chunk: " + messagesInChunk.ToString());
            userPrompt.AppendLine("messages_processed_after_this_chunk: " + (messagesProcessedBefore + messagesInChunk).ToString());
            userPrompt.AppendLine();
            userPrompt.AppendLine("Sent Items chunk:");
            if (chunk != null)
            {
                for (int i = 0; i < chunk.Count; i++)
                {
                    userPrompt.AppendLine();
                    userPrompt.AppendLine("----- Message " + (i + 1).ToString() + " -----");
                    userPrompt.AppendLine(chunk[i] ?? string.Empty);
                }
            }

            // The final trim removes the trailing newline, so the prompt ends with the last
            // record.
            return userPrompt.ToString().Trim();
        }

        /// <summary>
        /// A chunk is initial when there is no existing profile; the context alone does not decide
        /// it. Returns the updated profile and context, or throws when a provider call fails, when
        /// the initial chunk's update is invalid, or when either text ends up blank. Token counts
        /// from the first call and any retry are summed.
        /// </summary>
        internal async Task<SentItemsExpertiseProfileChunkResult> AnalyzeChunkAsync(
            SentItemsExpertiseProfileChunkRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            bool isInitialChunk = string.IsNullOrWhiteSpace(request.ExistingExpertiseProfile);
            string systemPrompt = BuildSystemPrompt(isInitialChunk);
            string userPrompt = BuildUserPrompt(
                request.ExistingExpertiseProfile,
                request.ExistingExpertisePromptContextText,
                request.Chunk,
                request.MessagesProcessedBefore);

            SkipperAgentLog.Info(
                "Sending Sent Items expertise-profile analysis chunk " +
                request.CurrentChunkIndex.ToString() + " of " +
                request.TotalChunkCount.ToString() +
                ". MessagesInChunk=" + (request.Chunk == null ? 0 : request.Chunk.Count).ToString() +
                ", MessagesProcessedBefore=" + request.MessagesProcessedBefore.ToString() +
                ", SystemPromptLength=" + systemPrompt.Length.ToString() +
                ", UserPromptLength=" + userPrompt.Length.ToString() + ".");

            // The first attempt goes out without validation feedback.
            StructuredResponseResult<SentItemsLearningUpdateResponse> structuredResult =
                await RequestLearningUpdateAsync(request, systemPrompt, userPrompt, null, cancellationToken)
                    .ConfigureAwait(false);

            if (structuredResult == null)
            {
                throw new InvalidOperationException("The Sent Items expertise-profile analysis returned no provider result.");
            }
            if (!structuredResult.IsSuccess)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(structuredResult.ErrorMessage)
                        ? "The Sent Items expertise-profile analysis request failed."
                        : structuredResult.ErrorMessage.Trim());
            }

            // Normalized copies are used both for validation and as the fallbacks when the model
            // answers no_change.
            string existingExpertiseProfile = NormalizeText(request.ExistingExpertiseProfile);
            string existingExpertisePromptContextText = NormalizeText(request.ExistingExpertisePromptContextText);
            bool isInitialPersonalizationChunk = string.IsNullOrWhiteSpace(existingExpertiseProfile);
            int promptTokens = structuredResult.ProviderResult?.PromptTokenCount ?? 0;
            int completionTokens = structuredResult.ProviderResult?.CompletionTokenCount ?? 0;
            int totalTokens = structuredResult.ProviderResult?.TotalTokenCount ?? 0;
            string validationError;
            string updatedExpertiseProfile = ResolveUpdatedMarkdown(
                structuredResult.Value,
                existingExpertiseProfile,
                isInitialPersonalizationChunk,
                out validationError);
            string updatedExpertisePromptContextText = ResolveUpdatedPromptContextText(
                structuredResult.Value,
                existingExpertisePromptContextText,
                isInitialPersonalizationChunk,
                out var promptContextValidationError);
            // Both validation messages are joined so that a single retry can report every problem.
            validationError = CombineValidationErrors(validationError, promptContextValidationError);

            // An initial chunk has no previous profile to fall back to, so an invalid update fails
            // the chunk without a retry.
            if (!string.IsNullOrWhiteSpace(validationError) && isInitialPersonalizationChunk)
            {
                throw new InvalidOperationException(validationError);
            }

            // The retry resends the same prompts and adds the validation message as a developer
            // instruction.
            if (!string.IsNullOrWhiteSpace(validationError) && !isInitialPersonalizationChunk)
            {
                StructuredResponseResult<SentItemsLearningUpdateResponse> retryResult =
                    await RequestLearningUpdateAsync(request, systemPrompt, userPrompt, validationError, cancellationToken)
                        .ConfigureAwait(false);
                if (!retryResult.IsSuccess)
                {
                    throw new InvalidOperationException(
                        string.IsNullOrWhiteSpace(retryResult.ErrorMessage)
                            ? "The Sent Items expertise-profile analysis retry failed."
                            : retryResult.ErrorMessage.Trim());
                }

                // Retry tokens are added to the first attempt's, so the chunk reports the cost of
                // both calls.
                promptTokens += retryResult.ProviderResult?.PromptTokenCount ?? 0;
                completionTokens += retryResult.ProviderResult?.CompletionTokenCount ?? 0;
                totalTokens += retryResult.ProviderResult?.TotalTokenCount ?? 0;
                updatedExpertiseProfile = ResolveUpdatedMarkdown(
                    retryResult.Value,
                    existingExpertiseProfile,
                    isInitialPersonalizationChunk,
                    out validationError);
                updatedExpertisePromptContextText = ResolveUpdatedPromptContextText(
                    retryResult.Value,
                    existingExpertisePromptContextText,
                    isInitialPersonalizationChunk,
                    out promptContextValidationError);
                validationError = CombineValidationErrors(validationError, promptContextValidationError);

                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    SkipperAgentLog.Warn(
                        "Sent Items expertise-profile update was rejected after one destructive-update retry. Keeping the existing profile. " +
                        "ChunkIndex=" + request.CurrentChunkIndex.ToString() +
                        ", TotalChunks=" + request.TotalChunkCount.ToString() +
                        ". " + validationError,
                        null);
                    // Only the profile is restored. The prompt context keeps whatever the retry
                    // resolved, so a missing context still fails the check below.
                    updatedExpertiseProfile = existingExpertiseProfile;
                }
            }

            // Both texts must be non-blank here, whichever path produced them.
            if (string.IsNullOrWhiteSpace(updatedExpertiseProfile))
            {
                throw new InvalidOperationException("The Sent Items expertise-profile analysis returned no usable expertise profile.");
            }
            if (string.IsNullOrWhiteSpace(updatedExpertisePromptContextText))
            {
                throw new InvalidOperationException("The Sent Items expertise-profile analysis returned no usable expertise prompt context.");
            }

            return new SentItemsExpertiseProfileChunkResult
            {
                ExpertiseProfile = updatedExpertiseProfile,
                ExpertisePromptContextText = updatedExpertisePromptContextText,
                PromptTokenCount = promptTokens == 0 ? (int?)null : promptTokens,
                CompletionTokenCount = completionTokens == 0 ? (int?)null : completionTokens,
                TotalTokenCount = totalTokens == 0 ? (int?)null : totalTokens
            };
        }

        /// <summary>
        /// Sends the prompt as one user message and, on a retry, a developer message holding the
        /// validation feedback; the system prompt travels separately. Web search is off, the
        /// reasoning profile is the profile-analysis one, and at least 256 response tokens are
        /// requested. A blank API key is passed as null, and the model name is trimmed.
        /// </summary>
        private Task<StructuredResponseResult<SentItemsLearningUpdateResponse>> RequestLearningUpdateAsync(
            SentItemsExpertiseProfileChunkRequest request,
            string systemPrompt,
            string userPrompt,
            string validationFeedback,
            CancellationToken cancellationToken)
        {
            List<AgentConversationItem> conversationItems = new List<AgentConversationItem>();
            conversationItems.Add(new AgentConversationItem
            {
                Kind = AgentConversationItemKind.UserMessage,
                VisibleText = userPrompt
            });

            if (!string.IsNullOrWhiteSpace(validationFeedback))
            {
                conversationItems.Add(new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.DeveloperMessage,
                    UserHiddenInstruction = validationFeedback
                });
            }

            return structuredResponseClient.SendAndParseAsync(
                NormalizeSecret(request.ApiKey),
                new StructuredResponseRequest
                {
                    Model = request.Model.Trim(),
                    SystemPrompt = systemPrompt,
                    Messages = conversationItems,
                    EnableWebSearch = false,
                    ReasoningProfile = ReasoningProfilePolicy.GetProfileAnalysisProfile(),
                    MaxTokens = Math.Max(256, request.MaxResponseTokens)
                },
                responseParser.Parse,
                cancellationToken);
        }

        /// <summary>
        /// Returns the profile to use, or null with validationError set. Checks run in order: a
        /// missing payload; no_change, accepted only when a profile exists; a missing
        /// updated_markdown; and, for later chunks only, a shrink below the 90% floor.
        /// </summary>
        private static string ResolveUpdatedMarkdown(
            SentItemsLearningUpdateResponse response,
            string existingMarkdown,
            bool isInitialChunk,
            out string validationError)
        {
            validationError = null;

            if (response == null)
            {
                validationError = "The Sent Items expertise-profile analysis returned no structured update payload.";
                return null;
            }

            // no_change keeps the existing profile unchanged, and so cannot apply before one
            // exists.
            if (response.Action == SentItemsLearningUpdateAction.NoChange)
            {
                if (isInitialChunk || string.IsNullOrWhiteSpace(existingMarkdown))
                {
                    validationError = "The first expertise-profile chunk cannot return no_change because no existing profile is available yet.";
                    return null;
                }

                return existingMarkdown;
            }

            string updatedMarkdown = NormalizeText(response.UpdatedMarkdown);
            if (string.IsNullOrWhiteSpace(updatedMarkdown))
            {
                validationError = "The Sent Items expertise-profile update did not include updated_markdown.";
                return null;
            }

            // The shrink check compares trimmed lengths and is skipped for the initial chunk,
            // which has nothing to compare against.
            if (!isInitialChunk && !string.IsNullOrWhiteSpace(existingMarkdown))
            {
                int minimumLength = (int)Math.Ceiling(existingMarkdown.Length * SuspiciousShrinkRatio);
                if (updatedMarkdown.Length < minimumLength)
                {
                    validationError =
                        "The updated expertise profile shrank from " +
                        existingMarkdown.Length.ToString() + " characters to " +
                        updatedMarkdown.Length.ToString() +
                        " characters, which is below the 90% safety threshold. Preserve the cumulative profile shape and prior durable findings unless the new evidence strongly justifies removing them. If this chunk adds no durable new signal, return {\"action\":\"no_change\",\"reason\":\"...\"}.";
                    return null;
                }
            }

            return updatedMarkdown;
        }

        /// <summary>
        /// Follows the same rules as ResolveUpdatedMarkdown for the prompt context, without a
        /// shrink check.
        /// </summary>
        private static string ResolveUpdatedPromptContextText(
            SentItemsLearningUpdateResponse response,
            string existingPromptContextText,
            bool isInitialChunk,
            out string validationError)
        {
            validationError = null;

            if (response == null)
            {
                validationError = "The Sent Items expertise-profile analysis returned no structured update payload.";
                return null;
            }

            if (response.Action == SentItemsLearningUpdateAction.NoChange)
            {
                if (isInitialChunk || string.IsNullOrWhiteSpace(existingPromptContextText))
                {
                    validationError = "The first expertise-profile chunk cannot return no_change because no existing expertise prompt context is available yet.";
                    return null;
                }

                return existingPromptContextText;
            }

            string updatedPromptContextText = NormalizeText(response.UpdatedPromptContextText);
            if (string.IsNullOrWhiteSpace(updatedPromptContextText))
            {
                validationError = "The Sent Items expertise-profile update did not include updated_prompt_context_text.";
                return null;
            }

            return updatedPromptContextText;
        }

        /// <summary>
        /// Each side is trimmed. The result is null when both are blank, one side alone when only
        /// it has text, and otherwise both joined by a space.
        /// </summary>
        private static string CombineValidationErrors(string left, string right)
        {
            left = NormalizeText(left);
            right = NormalizeText(right);
            if (left == null)
            {
                return right;
            }
            if (right == null)
            {
                return left;
            }

            return left + " " + right;
        }

        /// <summary>
        /// Blank input becomes null, and any other input is trimmed.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// A blank key becomes null, and any other key is trimmed.
        /// </summary>
        private static string NormalizeSecret(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
