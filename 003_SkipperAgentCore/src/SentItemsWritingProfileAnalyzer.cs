/*
 * Builds a cumulative writing profile from sent-mail message records by sending them to a language
 * model in token-bounded chunks. Each chunk gets one request that carries the profile produced so
 * far. AnalyzeAsync cleans the records, has SentItemsAnalysisChunkPlanner split them, and loops
 * over the chunks through AnalyzeChunkAsync, so each successful result becomes the next chunk's
 * input. AnalyzeChunkAsync builds the prompts, sends them through StructuredResponseClient with
 * the parser's Parse, and checks the reply with ResolveUpdatedMarkdown. On a later chunk a
 * rejected update is retried once with the error as feedback, then the previous profile is kept.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public sealed class SentItemsWritingProfileAnalyzer
    {
        /// <summary>
        /// Fraction of the prior profile length that an incremental update must keep. For example,
        /// a 1,000-character profile needs an update of at least 900 characters.
        /// </summary>
        private const double SuspiciousShrinkRatio = 0.90;

        /// <summary>
        /// Supplies the common, initial and incremental prompt texts that BuildSystemPrompt
        /// combines.
        /// </summary>
        private readonly PromptCatalog promptCatalog;
        /// <summary>
        /// Created in the constructor around the provider client. It sends each chunk request and
        /// turns the reply into a typed update through responseParser.Parse.
        /// </summary>
        private readonly StructuredResponseClient structuredResponseClient;
        private readonly SentItemsLearningUpdateResponseParser responseParser;

        /// <summary>
        /// Uses a new PromptCatalog; the internal overload lets a caller supply the catalog.
        /// </summary>
        public SentItemsWritingProfileAnalyzer(IProviderTextClient providerTextClient)
            : this(new PromptCatalog(), providerTextClient)
        {
        }

        internal SentItemsWritingProfileAnalyzer(
            PromptCatalog promptCatalog,
            IProviderTextClient providerTextClient)
        {
            // Both arguments are required. The provider client is not stored; it is only handed to
            // the StructuredResponseClient built below.
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
            if (providerTextClient == null)
            {
                throw new ArgumentNullException(nameof(providerTextClient));
            }

            structuredResponseClient = new StructuredResponseClient(providerTextClient);
            responseParser = new SentItemsLearningUpdateResponseParser();
        }

        /// <summary>
        /// Runs the chunk loop and returns the final profile with summed token counts. It throws if
        /// no chunk succeeded, rethrowing the last chunk's exception when there is one.
        /// Cancellation ends the run at once instead of counting as a chunk failure.
        /// </summary>
        public async Task<SentItemsWritingProfileAnalysisResult> AnalyzeAsync(
            SentItemsWritingProfileAnalysisRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Checked up front because RequestLearningUpdateAsync calls Trim on the model for
            // every request.
            if (string.IsNullOrWhiteSpace(request.Model))
            {
                throw new InvalidOperationException("A model is required to analyze Sent Items.");
            }

            // Null or blank records are dropped and the rest are trimmed, so ["  hi ", "", null]
            // becomes ["hi"]. Only this cleaned list counts toward TotalMessageCount and the
            // chunks.
            var messageRecords = new List<string>();
            if (request.MessageRecords != null)
            {
                for (var index = 0; index < request.MessageRecords.Count; index++)
                {
                    if (string.IsNullOrWhiteSpace(request.MessageRecords[index]))
                    {
                        continue;
                    }

                    messageRecords.Add(request.MessageRecords[index].Trim());
                }
            }

            if (messageRecords.Count == 0)
            {
                throw new InvalidOperationException("At least one Sent Items message record is required.");
            }

            var tokenEstimator = request.TokenEstimator ?? new PromptTokenEstimator();
            // Math.Max sets a floor on the per-chunk evidence budget, so a zero or negative
            // setting becomes 1024 tokens.
            var chunks = SentItemsAnalysisChunkPlanner.CreateChunks(
                messageRecords,
                Math.Max(1024, request.MaxEvidenceTokensPerChunk),
                tokenEstimator);

            // A blank profile becomes null, so AnalyzeChunkAsync treats the first chunk as initial
            // and uses the initial prompt.
            var currentWritingProfile = string.IsNullOrWhiteSpace(request.ExistingWritingProfile)
                ? null
                : request.ExistingWritingProfile.Trim();
            // Running totals. Token counts add only what the provider reported; a missing count
            // adds zero.
            var promptTokens = 0;
            var completionTokens = 0;
            var totalTokens = 0;
            var processedMessageCount = 0;
            var successfulChunkCount = 0;
            // Kept so that when every chunk fails, the real error is thrown instead of a generic
            // one.
            Exception lastChunkFailure = null;

            for (var chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
            {
                // Checked before each chunk, so cancellation stops the run between requests as
                // well as inside them.
                cancellationToken.ThrowIfCancellationRequested();
                var chunk = chunks[chunkIndex];
                // Reported before the request, with the count so far and the 1-based chunk index.
                // A second report after success carries the new count, so progress moves in two
                // steps per chunk.
                request.Progress?.Report(new SentItemsArtifactAnalysisProgress
                {
                    ProcessedMessageCount = processedMessageCount,
                    TotalMessageCount = messageRecords.Count,
                    CurrentChunkIndex = chunkIndex + 1,
                    TotalChunkCount = chunks.Count
                });

                try
                {
                    var chunkResult = await AnalyzeChunkAsync(
                        new SentItemsWritingProfileChunkRequest
                        {
                            ApiKey = request.ApiKey,
                            Model = request.Model,
                            ExistingWritingProfile = currentWritingProfile,
                            Chunk = chunk,
                            MessagesProcessedBefore = processedMessageCount,
                            CurrentChunkIndex = chunkIndex + 1,
                            TotalChunkCount = chunks.Count,
                            MaxResponseTokens = request.MaxResponseTokens
                        },
                        cancellationToken).ConfigureAwait(false);

                    // The returned profile replaces the running one and feeds the next chunk. The
                    // count grows only on success. If chunks of 40, 35 and 25 messages run and the
                    // second fails, the third is told 40 came before, and the result reports 65.
                    currentWritingProfile = chunkResult.WritingProfile;
                    processedMessageCount = processedMessageCount + chunk.Count;
                    request.Progress?.Report(new SentItemsArtifactAnalysisProgress
                    {
                        ProcessedMessageCount = processedMessageCount,
                        TotalMessageCount = messageRecords.Count,
                        CurrentChunkIndex = chunkIndex + 1,
                        TotalChunkCount = chunks.Count
                    });
                    promptTokens = promptTokens + (chunkResult.PromptTokenCount ?? 0);
                    completionTokens = completionTokens + (chunkResult.CompletionTokenCount ?? 0);
                    totalTokens = totalTokens + (chunkResult.TotalTokenCount ?? 0);
                    successfulChunkCount = successfulChunkCount + 1;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the catch-all below does not log cancellation as a chunk failure
                    // and carry on.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed chunk is logged and skipped. currentWritingProfile is left as it
                    // was, so the next chunk builds on the last successful result.
                    lastChunkFailure = ex;
                    SkipperAgentLog.Warn(
                        "Sent Items writing-profile analysis chunk " + (chunkIndex + 1).ToString() +
                        " of " + chunks.Count.ToString() +
                        " failed after processing " + processedMessageCount.ToString() + " messages. Continuing with the remaining chunks.",
                        ex);
                }
            }

            // lastChunkFailure is thrown as is, so the caller sees the exception from the final
            // failing chunk, such as a provider error message.
            if (successfulChunkCount == 0 || string.IsNullOrWhiteSpace(currentWritingProfile))
            {
                throw lastChunkFailure ?? new InvalidOperationException(
                    "The Sent Items writing-profile analysis did not produce a writing profile.");
            }

            // Partial success still returns a result, with a warning. The result's ChunkCount is
            // the number of successful chunks, not the number planned.
            if (successfulChunkCount < chunks.Count)
            {
                SkipperAgentLog.Warn(
                    "Sent Items writing-profile analysis completed with partial chunk success. SuccessfulChunks=" +
                    successfulChunkCount.ToString() + ", AttemptedChunks=" + chunks.Count.ToString() +
                    ", ProcessedMessages=" + processedMessageCount.ToString() + ".",
                    lastChunkFailure);
            }

            // A token total of zero is returned as null, as it is when no chunk reported usage.
            return new SentItemsWritingProfileAnalysisResult
            {
                WritingProfile = currentWritingProfile,
                ChunkCount = successfulChunkCount,
                ProcessedMessageCount = processedMessageCount,
                PromptTokenCount = promptTokens != 0 ? promptTokens : new int?(),
                CompletionTokenCount = completionTokens != 0 ? completionTokens : new int?(),
                TotalTokenCount = totalTokens != 0 ? totalTokens : new int?()
            };
        }

        /// <summary>
        /// Joins the common text, a blank line, and then either the initial or the incremental
        /// text, each trimmed. The initial text is chosen when there is no existing profile yet.
        /// </summary>
        private string BuildSystemPrompt(bool isInitialChunk)
        {
            var builder = new StringBuilder();
            builder.AppendLine(promptCatalog.GetSentItemsWritingAnalysisCommonPrompt().Trim());
            builder.AppendLine();
            builder.Append((isInitialChunk
                ? promptCatalog.GetSentItemsWritingAnalysisInitialPrompt()
                : promptCatalog.GetSentItemsWritingAnalysisIncrementalPrompt()).Trim());
            return builder.ToString();
        }

        /// <summary>
        /// Lists the existing profile if there is one, then three count lines, then each message
        /// under a separator numbered from 1 within the chunk. With 40 processed before and 35 in
        /// this chunk, it shows before 40, in 35, after 75. A null chunk counts as zero messages.
        /// </summary>
        private static string BuildUserPrompt(
            string existingWritingProfile,
            IReadOnlyList<string> chunk,
            int messagesProcessedBefore)
        {
            var builder = new StringBuilder();
            var messageCountInChunk = chunk == null ? 0 : chunk.Count;
            if (!string.IsNullOrWhiteSpace(existingWritingProfile))
            {
                builder.AppendLine("Existing writing profile:");
                builder.AppendLine(existingWritingProfile.Trim());
                builder.AppendLine();
            }

            builder.AppendLine("messages_processed_before_this_chunk: " + messagesProcessedBefore.ToString());
            builder.AppendLine("messages_in_this_chunk: " + messageCountInChunk.ToString());
            builder.AppendLine("messages_processed_after_this_chunk: " + (messagesProcessedBefore + messageCountInChunk).ToString());
            builder.AppendLine();
            builder.AppendLine("Sent Items chunk:");
            if (chunk != null)
            {
                for (var index = 0; index < chunk.Count; index++)
                {
                    builder.AppendLine();
                    builder.AppendLine("----- Message " + (index + 1).ToString() + " -----");
                    builder.AppendLine(chunk[index] ?? string.Empty);
                }
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Sends one chunk and returns the validated profile with the token usage of every call
        /// made. It throws if the provider returns nothing or reports failure. A validation error
        /// fails the initial chunk, but a later chunk gets one retry.
        /// </summary>
        internal async Task<SentItemsWritingProfileChunkResult> AnalyzeChunkAsync(
            SentItemsWritingProfileChunkRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Same rule as in AnalyzeAsync: with no prior profile, the initial prompt is used.
            var isInitialChunk = string.IsNullOrWhiteSpace(request.ExistingWritingProfile);
            var systemPrompt = BuildSystemPrompt(isInitialChunk);
            var userPrompt = BuildUserPrompt(
                request.ExistingWritingProfile,
                request.Chunk,
                request.MessagesProcessedBefore);

            SkipperAgentLog.Info(
                "Sending Sent Items writing-profile analysis chunk " +
                request.CurrentChunkIndex.ToString() + " of " + request.TotalChunkCount.ToString() +
                ". MessagesInChunk=" + (request.Chunk?.Count ?? 0).ToString() +
                ", MessagesProcessedBefore=" + request.MessagesProcessedBefore.ToString() +
                ", SystemPromptLength=" + systemPrompt.Length.ToString() +
                ", UserPromptLength=" + userPrompt.Length.ToString() + ".");

            // The first attempt carries no validation feedback.
            var structured = await RequestLearningUpdateAsync(
                request,
                systemPrompt,
                userPrompt,
                null,
                cancellationToken).ConfigureAwait(false);
            if (structured == null)
            {
                throw new InvalidOperationException("The Sent Items writing-profile analysis returned no provider result.");
            }

            if (!structured.IsSuccess)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(structured.ErrorMessage)
                        ? "The Sent Items writing-profile analysis request failed."
                        : structured.ErrorMessage.Trim());
            }

            // The existing profile is trimmed so that the shrink threshold is measured against its
            // trimmed length.
            var existingWritingProfile = NormalizeText(request.ExistingWritingProfile);
            isInitialChunk = string.IsNullOrWhiteSpace(existingWritingProfile);
            // Usage from the first attempt. A retry's usage is added on top, so the chunk reports
            // both calls.
            var promptTokens = structured.ProviderResult?.PromptTokenCount ?? 0;
            var completionTokens = structured.ProviderResult?.CompletionTokenCount ?? 0;
            var totalTokens = structured.ProviderResult?.TotalTokenCount ?? 0;

            string validationError;
            var resolvedMarkdown = ResolveUpdatedMarkdown(
                structured.Value,
                existingWritingProfile,
                isInitialChunk,
                out validationError);
            // The first chunk has no earlier profile to fall back on, so any rejection fails the
            // chunk. AnalyzeAsync then logs the failure and moves on.
            if (!string.IsNullOrWhiteSpace(validationError) && isInitialChunk)
            {
                throw new InvalidOperationException(validationError);
            }

            if (!string.IsNullOrWhiteSpace(validationError) && !isInitialChunk)
            {
                // Resends the same prompts plus the validation error as a developer message. For
                // example, the shrink message tells the model it may return no_change. Only one
                // retry is made.
                var retried = await RequestLearningUpdateAsync(
                    request,
                    systemPrompt,
                    userPrompt,
                    validationError,
                    cancellationToken).ConfigureAwait(false);
                if (!retried.IsSuccess)
                {
                    throw new InvalidOperationException(
                        string.IsNullOrWhiteSpace(retried.ErrorMessage)
                            ? "The Sent Items writing-profile analysis retry failed."
                            : retried.ErrorMessage.Trim());
                }

                promptTokens = promptTokens + (retried.ProviderResult?.PromptTokenCount ?? 0);
                completionTokens = completionTokens + (retried.ProviderResult?.CompletionTokenCount ?? 0);
                totalTokens = totalTokens + (retried.ProviderResult?.TotalTokenCount ?? 0);

                // The retry is checked against the same existing profile. A second rejection keeps
                // that profile unchanged, so an accepted update is never below the shrink
                // threshold.
                resolvedMarkdown = ResolveUpdatedMarkdown(
                    retried.Value,
                    existingWritingProfile,
                    isInitialChunk,
                    out validationError);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    SkipperAgentLog.Warn(
                        "Sent Items writing-profile update was rejected after one destructive-update retry. Keeping the existing profile." +
                        " ChunkIndex=" + request.CurrentChunkIndex.ToString() +
                        ", TotalChunks=" + request.TotalChunkCount.ToString() + ". " +
                        validationError,
                        null);
                    resolvedMarkdown = existingWritingProfile;
                }
            }

            // Final guard, so the chunk never hands a blank profile back to the loop.
            if (string.IsNullOrWhiteSpace(resolvedMarkdown))
            {
                throw new InvalidOperationException("The Sent Items writing-profile analysis returned no usable writing profile.");
            }

            return new SentItemsWritingProfileChunkResult
            {
                WritingProfile = resolvedMarkdown,
                PromptTokenCount = promptTokens != 0 ? promptTokens : new int?(),
                CompletionTokenCount = completionTokens != 0 ? completionTokens : new int?(),
                TotalTokenCount = totalTokens != 0 ? totalTokens : new int?()
            };
        }

        /// <summary>
        /// Always sends the user prompt, and adds a developer message with the feedback only on a
        /// retry. A blank API key becomes null and the model name is trimmed. Web search is off and
        /// the response cap is at least 256 tokens.
        /// </summary>
        private Task<StructuredResponseResult<SentItemsLearningUpdateResponse>> RequestLearningUpdateAsync(
            SentItemsWritingProfileChunkRequest request,
            string systemPrompt,
            string userPrompt,
            string validationFeedback,
            CancellationToken cancellationToken)
        {
            var conversationItems = new List<AgentConversationItem>
            {
                new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.UserMessage,
                    VisibleText = userPrompt
                }
            };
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
        /// Returns the profile to keep, or null with validationError set. Three cases are rejected:
        /// no payload, no_change when there is nothing to keep, and an empty or too-short update.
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
                validationError = "The Sent Items writing-profile analysis returned no structured update payload.";
                return null;
            }

            switch (response.Action)
            {
                case SentItemsLearningUpdateAction.NoChange:
                    if (isInitialChunk || string.IsNullOrWhiteSpace(existingMarkdown))
                    {
                        validationError = "The first writing-profile chunk cannot return no_change because no existing profile is available yet.";
                        return null;
                    }

                    return existingMarkdown;
                // Every action other than NoChange is treated as an update and must carry
                // updated_markdown.
                default:
                    var updatedMarkdown = NormalizeText(response.UpdatedMarkdown);
                    if (string.IsNullOrWhiteSpace(updatedMarkdown))
                    {
                        validationError = "The Sent Items writing-profile update did not include updated_markdown.";
                        return null;
                    }

                    if (!isInitialChunk && !string.IsNullOrWhiteSpace(existingMarkdown))
                    {
                        // The threshold applies only when there is a prior profile; an initial
                        // chunk accepts any non-empty markdown. For example, with 1,001
                        // characters, 1001 × 0.9 = 900.9, which rounds up to 901, so an update of
                        // 900 characters is rejected.
                        var minimumAllowedLength = (int)Math.Ceiling(existingMarkdown.Length * SuspiciousShrinkRatio);
                        if (updatedMarkdown.Length < minimumAllowedLength)
                        {
                            validationError =
                                "The updated writing profile shrank from " + existingMarkdown.Length.ToString() +
                                " characters to " + updatedMarkdown.Length.ToString() +
                                " characters, which is below the 90% safety threshold. Preserve the cumulative profile shape and prior durable findings unless the new evidence strongly justifies removing them. If this chunk adds no durable new signal, return {\"action\":\"no_change\",\"reason\":\"...\"}.";
                            return null;
                        }
                    }

                    return updatedMarkdown;
            }
        }

        /// <summary>
        /// Turns null or whitespace into null and trims anything else.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Same rule as NormalizeText, applied to the API key so a blank key is sent as null.
        /// </summary>
        private static string NormalizeSecret(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    /// <summary>
    /// Caller settings for one run. Null MessageRecords count as no records, which AnalyzeAsync
    /// rejects. A null TokenEstimator is replaced with a new PromptTokenEstimator, and Progress is
    /// optional.
    /// </summary>
    public sealed class SentItemsWritingProfileAnalysisRequest
    {
        public string ApiKey { get; set; }
        public string Model { get; set; }
        public string ExistingWritingProfile { get; set; }
        public IReadOnlyList<string> MessageRecords { get; set; }
        /// <summary>
        /// Values below 1024 are raised to 1024 before chunk planning.
        /// </summary>
        public int MaxEvidenceTokensPerChunk { get; set; } = 90000;
        /// <summary>
        /// Raised to at least 256 when each request is built.
        /// </summary>
        public int MaxResponseTokens { get; set; } = 2048;
        public PromptTokenEstimator TokenEstimator { get; set; }
        public IProgress<SentItemsArtifactAnalysisProgress> Progress { get; set; }
    }

    /// <summary>
    /// ChunkCount counts successful chunks, and ProcessedMessageCount leaves out the messages of
    /// failed chunks. Token counts are null when their total is zero.
    /// </summary>
    public sealed class SentItemsWritingProfileAnalysisResult
    {
        public string WritingProfile { get; set; }
        public int ProcessedMessageCount { get; set; }
        public int ChunkCount { get; set; }
        public int? PromptTokenCount { get; set; }
        public int? CompletionTokenCount { get; set; }
        public int? TotalTokenCount { get; set; }
    }

    /// <summary>
    /// Per-chunk input built by AnalyzeAsync. CurrentChunkIndex and TotalChunkCount feed only the
    /// log lines. MessagesProcessedBefore feeds the count lines in the user prompt.
    /// </summary>
    internal sealed class SentItemsWritingProfileChunkRequest
    {
        public string ApiKey { get; set; }
        public string Model { get; set; }
        public string ExistingWritingProfile { get; set; }
        public IReadOnlyList<string> Chunk { get; set; }
        public int MessagesProcessedBefore { get; set; }
        public int CurrentChunkIndex { get; set; }
        public int TotalChunkCount { get; set; }
        public int MaxResponseTokens { get; set; }
    }

    /// <summary>
    /// The validated profile for one chunk, with usage summed over the first attempt and any retry.
    /// A zero total is stored as null.
    /// </summary>
    internal sealed class SentItemsWritingProfileChunkResult
    {
        public string WritingProfile { get; set; }
        public int? PromptTokenCount { get; set; }
        public int? CompletionTokenCount { get; set; }
        public int? TotalTokenCount { get; set; }
    }

    /// <summary>
    /// CurrentChunkIndex is 1-based. ProcessedMessageCount covers only successful chunks, so it can
    /// end below TotalMessageCount.
    /// </summary>
    public sealed class SentItemsArtifactAnalysisProgress
    {
        public int ProcessedMessageCount { get; set; }
        public int TotalMessageCount { get; set; }
        public int CurrentChunkIndex { get; set; }
        public int TotalChunkCount { get; set; }
    }
}
