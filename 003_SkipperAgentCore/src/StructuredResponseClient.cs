/*
 * Sends a conversation to the provider and parses each reply, retrying after a parse failure. Each
 * attempt sends the caller's messages plus at most one repair developer message that quotes the
 * previous reply and its parse error. Each attempt runs in this order: estimate tokens, send,
 * notify the caller's result callback, add up the token counts, check for provider success, then
 * parse. The streaming interface is used only when the request has a stream callback and the
 * provider client supports streaming. Token counts and the estimate accumulate over all attempts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Sends a conversation to the provider and parses the reply into T. A reply that does not
    /// parse is answered with a repair message and asked again, up to MaxParseAttempts times in all.
    /// </summary>
    public sealed class StructuredResponseClient
    {
        private readonly IProviderTextClient providerTextClient;
        /// <summary>
        /// One formatter is made per client and is passed to the token estimator on every attempt.
        /// </summary>
        private readonly StructuredConversationFormatter conversationFormatter = new StructuredConversationFormatter();

        public StructuredResponseClient(IProviderTextClient providerTextClient)
        {
            this.providerTextClient = providerTextClient ?? throw new ArgumentNullException(nameof(providerTextClient));
        }

        /// <summary>
        /// A provider failure ends the call at once without a retry. Token counts are summed over
        /// all attempts; Conversation is the caller's messages, without the repair turns.
        /// </summary>
        public async Task<StructuredResponseResult<T>> SendAndParseAsync<T>(
            string apiKey,
            StructuredResponseRequest request,
            Func<string, StructuredResponseParseResult<T>> parse,
            CancellationToken cancellationToken)
            where T : class
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (parse == null)
            {
                throw new ArgumentNullException(nameof(parse));
            }

            IReadOnlyList<AgentConversationItem> messages = request.Messages ?? Array.Empty<AgentConversationItem>();
            // A copy is made so the caller's list is never modified; on each retry it is replaced
            // by a fresh copy plus the repair turn.
            var attemptMessages = new List<AgentConversationItem>(messages);
            // A MaxParseAttempts of 0 or less still gives one attempt.
            int maxAttempts = Math.Max(1, request.MaxParseAttempts);
            // The counts are nullable so that "never reported" stays null instead of becoming 0.
            int? promptTokens = null, completionTokens = null, totalTokens = null, tokenEstimate = null;
            ProviderTextResult providerResult = null;
            string lastError = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                var providerRequest = new ProviderTextRequest
                {
                    Model = request.Model,
                    SystemPrompt = request.SystemPrompt,
                    Conversation = ProviderConversationMessageBuilder.Build(attemptMessages),
                    MaxTokens = request.MaxTokens,
                    EnableWebSearch = request.EnableWebSearch,
                    ReasoningProfile = request.ReasoningProfile
                };
                if (request.TokenEstimator != null)
                {
                    // The estimate includes the repair turn and is summed over attempts: an
                    // estimate of 100 for the first try and 150 for the retry gives 250.
                    tokenEstimate = (tokenEstimate ?? 0) + request.TokenEstimator.EstimateConversationTokens(request.SystemPrompt, attemptMessages, conversationFormatter);
                }

                // If the callback is set but the client cannot stream, the callback is ignored and
                // a plain request is made.
                providerResult = request.OnProviderStreamEventAsync != null && providerTextClient is IProviderTextStreamingClient streamingClient
                    ? await streamingClient.GenerateTextStreamingAsync(apiKey, providerRequest, request.OnProviderStreamEventAsync, cancellationToken).ConfigureAwait(false)
                    : await providerTextClient.GenerateTextAsync(apiKey, providerRequest, cancellationToken).ConfigureAwait(false);
                // This runs before the success check, so the callback also sees failed results and
                // may receive null.
                request.OnProviderResultReceived?.Invoke(providerResult);
                promptTokens = Add(promptTokens, providerResult?.PromptTokenCount);
                completionTokens = Add(completionTokens, providerResult?.CompletionTokenCount);
                totalTokens = Add(totalTokens, providerResult?.TotalTokenCount);

                // A provider failure is returned at once. Only parse failures lead to another
                // attempt.
                if (providerResult == null || !providerResult.IsSuccess)
                {
                    string providerError = string.IsNullOrWhiteSpace(providerResult?.ErrorMessage)
                        ? "The provider returned an empty response."
                        : providerResult.ErrorMessage;
                    return StructuredResponseResult<T>.Failure(providerResult, providerResult?.Text, providerError, attempt, messages, promptTokens, completionTokens, totalTokens, tokenEstimate);
                }

                // The parser gets the raw reply text. A null parse result counts as a failure.
                StructuredResponseParseResult<T> parseResult = parse(providerResult.Text);
                if (parseResult != null && parseResult.Success)
                {
                    return StructuredResponseResult<T>.Success(parseResult.Value, providerResult, providerResult.Text, attempt, messages, promptTokens, completionTokens, totalTokens, tokenEstimate);
                }

                lastError = string.IsNullOrWhiteSpace(parseResult?.ErrorMessage) ? "The response could not be parsed." : parseResult.ErrorMessage;
                SkipperAgentLog.Warn("Structured response parse failed. Attempt=" + attempt + ", MaxAttempts=" + maxAttempts + ", Error=" + lastError);
                // The message list is rebuilt from the caller's messages each time, so only the
                // latest bad reply is quoted and earlier repair turns never pile up.
                attemptMessages = new List<AgentConversationItem>(messages)
                {
                    new AgentConversationItem
                    {
                        Kind = AgentConversationItemKind.DeveloperMessage,
                        UserHiddenInstruction = BuildRepairInstruction(providerResult.Text, lastError, request.RepairInstructions)
                    }
                };
            }

            // This is reached only after every attempt returned a successful reply that would not
            // parse; the result carries the last reply and the last parse error.
            return StructuredResponseResult<T>.Failure(
                providerResult,
                providerResult?.Text,
                "The response could not be parsed after " + maxAttempts + " attempt(s): " + lastError,
                maxAttempts,
                messages,
                promptTokens,
                completionTokens,
                totalTokens,
                tokenEstimate);
        }

        /// <summary>
        /// The repair message puts the parse error first, then the bad reply inside a
        /// previous_reply tagged block, then any extra repair instructions, and ends by asking for
        /// the JSON object alone.
        /// </summary>
        private static string BuildRepairInstruction(string invalidResponse, string parseError, string repairInstructions)
        {
            return "Your previous reply could not be used: " + parseError + "\n\n"
                + ProviderMessageEnvelopeFormatter.WrapTaggedBlock(invalidResponse, "previous_reply") + "\n\n"
                + (string.IsNullOrWhiteSpace(repairInstructions) ? string.Empty : repairInstructions.Trim() + "\n")
                + "Reply again with only the corrected JSON object.";
        }

        private static int? Add(int? total, int? value)
        {
            // A missing value leaves the total as it was: null plus 12 gives 12, 12 plus null
            // gives 12, and 12 plus 30 gives 42.
            return value.HasValue ? (total ?? 0) + value.Value : total;
        }
    }
}
