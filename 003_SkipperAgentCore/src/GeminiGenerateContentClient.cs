/*
 * Sends one generateContent request to Gemini and turns the reply into a ProviderTextResult;
 * inside the try, every exception except caller cancellation also becomes a result. BuildContents
 * maps the conversation onto Gemini's two roles, and BuildThinkingConfig picks a thinking budget
 * from the reasoning profile. A successful body is read by ExtractCandidateText and ReadUsage.
 * These two helpers and BuildGenerateContentUri are internal and static, so
 * GeminiSpeechToTextClient reuses them. Failure paths end in CreateFailure; HTTP errors and the
 * missing key first go through CreateProviderFailure, which classifies them with
 * ProviderApiException.CreateGemini.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Sends one request to the Gemini generateContent API and, like AnthropicMessagesClient,
    /// reports every outcome as a ProviderTextResult instead of throwing.
    /// </summary>
    public sealed class GeminiGenerateContentClient : IProviderTextClient
    {
        /// <summary>
        /// BuildGenerateContentUri appends the escaped model id and ":generateContent" to this
        /// base.
        /// </summary>
        private const string ModelsUri = "https://generativelanguage.googleapis.com/v1beta/models/";

        private readonly IJsonApiTransport transport;

        public GeminiGenerateContentClient(IJsonApiTransport transport)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        public async Task<ProviderTextResult> GenerateTextAsync(
            string apiKey,
            ProviderTextRequest request,
            CancellationToken cancellationToken)
        {
            // A blank key is rejected before any request is built. It is classified by
            // CreateGemini as a 401, like a key the server refused.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return CreateProviderFailure(request, 401, "Missing API key.");
            }

            try
            {
                // GetValidatedModel runs inside the try, so if it throws, the caller gets a
                // RequestFailed result carrying the exception message.
                string model = request.GetValidatedModel();
                // systemInstruction is null for a blank SystemPrompt. tools carries the
                // google_search tool only when EnableWebSearch is set. thinkingConfig is null for
                // every profile other than Fast and High.
                var apiRequest = new JsonApiRequest
                {
                    RequestUri = BuildGenerateContentUri(model),
                    JsonBody = JsonSerialization.Serialize(new
                    {
                        systemInstruction = string.IsNullOrWhiteSpace(request.SystemPrompt)
                            ? null
                            : new { parts = new[] { new { text = request.SystemPrompt } } },
                        contents = BuildContents(request),
                        tools = request.EnableWebSearch ? new object[] { new { google_search = new { } } } : null,
                        generationConfig = new
                        {
                            maxOutputTokens = request.MaxTokens,
                            thinkingConfig = BuildThinkingConfig(model, request.ReasoningProfile)
                        }
                    })
                };
                // The key is trimmed, so whitespace around a stored key is not sent in the header.
                apiRequest.Headers["x-goog-api-key"] = apiKey.Trim();

                JsonApiResponse response = await transport.SendAsync(apiRequest, cancellationToken).ConfigureAwait(false);
                // A status outside 200–299 is classified from the body, content type and headers,
                // not thrown, so the caller gets FailureKind and ProviderError.
                if (response.StatusCode < 200 || response.StatusCode >= 300)
                {
                    return CreateProviderFailure(request, response.StatusCode, response.Body, response.ContentType, response.Headers);
                }

                // A 2xx reply whose body is not a JSON object becomes InvalidResponse and keeps
                // the real status code.
                if (!JsonApiPayloadReader.TryDeserializeExpectedJsonObject(response.Body, response.ContentType, out JObject root, out string invalidBodyMessage))
                {
                    return CreateFailure(request, ProviderFailureKind.InvalidResponse, response.StatusCode, invalidBodyMessage, response.ContentType);
                }

                ReadUsage(root, out int? promptTokens, out int? completionTokens, out int? totalTokens);
                // Text is trimmed and falls back to an empty string, so a successful result never
                // carries null Text, even when the first candidate had no text.
                return new ProviderTextResult
                {
                    Model = model,
                    StatusCode = response.StatusCode,
                    ResponseContentType = response.ContentType,
                    Text = ExtractCandidateText(root)?.Trim() ?? string.Empty,
                    PromptTokenCount = promptTokens,
                    CompletionTokenCount = completionTokens,
                    TotalTokenCount = totalTokens
                };
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // An OperationCanceledException while the caller's token is not cancelled is
                // treated as a timeout. When the caller did cancel, neither filter matches and the
                // exception propagates.
                return CreateFailure(request, ProviderFailureKind.RequestFailed, 0, "The Gemini request timed out.");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                // This filter admits everything except an OperationCanceledException on a
                // cancelled caller token.
                return CreateFailure(request, ProviderFailureKind.RequestFailed, 0, ex.Message);
            }
        }

        /// <summary>
        /// Example: "gemini-2.5-flash" passes through EscapeDataString unchanged and gives
        /// ".../v1beta/models/gemini-2.5-flash:generateContent". A "/" inside a model id would be
        /// sent as "%2F" instead of adding a path segment.
        /// </summary>
        internal static string BuildGenerateContentUri(string model)
        {
            return ModelsUri + Uri.EscapeDataString(model) + ":generateContent";
        }

        /// <summary>
        /// Reads the text parts of the first candidate, skipping thought summaries.
        /// </summary>
        internal static string ExtractCandidateText(JObject root)
        {
            // Only the first element of candidates is read. The break at the end of the loop body
            // stops after it, whether or not it held any text.
            var values = new List<string>();
            foreach (JToken candidate in JsonApiPayloadReader.Enumerate(JsonApiPayloadReader.GetValue(root, "candidates")))
            {
                JObject content = JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(JsonApiPayloadReader.AsDictionary(candidate), "content"));
                foreach (JToken part in JsonApiPayloadReader.Enumerate(JsonApiPayloadReader.GetValue(content, "parts")))
                {
                    JObject partObject = JsonApiPayloadReader.AsDictionary(part);
                    // Parts flagged thought: true are skipped. A part whose flag is missing or
                    // false counts as answer text.
                    if (partObject?.Value<bool?>("thought") != true)
                    {
                        values.Add(JsonApiPayloadReader.GetString(partObject, "text"));
                    }
                }

                break;
            }

            // Example: for parts [{text:"A"},{text:"plan",thought:true},{text:"B"}] the list holds
            // "A" and "B", which JoinNonEmptyText combines into the result.
            return JsonApiPayloadReader.JoinNonEmptyText(values);
        }

        internal static void ReadUsage(JObject root, out int? promptTokens, out int? completionTokens, out int? totalTokens)
        {
            // Gemini reports generated output as candidatesTokenCount, so that value fills the
            // completion count. All three counts are nullable ints.
            JObject usage = JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(root, "usageMetadata"));
            promptTokens = JsonApiPayloadReader.GetInt32(usage, "promptTokenCount");
            completionTokens = JsonApiPayloadReader.GetInt32(usage, "candidatesTokenCount");
            totalTokens = JsonApiPayloadReader.GetInt32(usage, "totalTokenCount");
        }

        /// <summary>
        /// Gemini knows only the user and model roles, so developer messages go as user turns
        /// wrapped as hidden host instructions. With no conversation, UserPrompt is the one turn.
        /// </summary>
        private static object[] BuildContents(ProviderTextRequest request)
        {
            // UserPrompt is used only when Conversation is null or empty. A conversation whose
            // messages are all blank yields an empty contents array instead.
            if (request.Conversation == null || request.Conversation.Count == 0)
            {
                return new object[] { new { role = "user", parts = new[] { new { text = request.UserPrompt ?? string.Empty } } } };
            }

            var contents = new List<object>();
            foreach (ProviderConversationMessage message in request.Conversation)
            {
                // Null and whitespace-only messages are dropped rather than sent as empty parts.
                if (message == null || string.IsNullOrWhiteSpace(message.Text))
                {
                    continue;
                }

                // Developer text is wrapped by WrapTaggedBlock under the hidden_host_instruction
                // tag. All other text is only trimmed.
                string text = message.Role == ProviderConversationMessageRole.Developer
                    ? ProviderMessageEnvelopeFormatter.WrapTaggedBlock(message.Text, "hidden_host_instruction")
                    : message.Text.Trim();
                // Only Assistant maps to "model"; User, Developer and any other role become
                // "user". Consecutive user turns stay separate entries, one per message.
                contents.Add(new
                {
                    role = message.Role == ProviderConversationMessageRole.Assistant ? "model" : "user",
                    parts = new[] { new { text } }
                });
            }

            return contents.ToArray();
        }

        /// <summary>
        /// Auto and Balanced leave the model's own thinking budget. Fast turns thinking off where
        /// the model allows it (Flash) and uses the smallest budget elsewhere; High asks for a
        /// large budget.
        /// </summary>
        private static object BuildThinkingConfig(string model, ReasoningProfile reasoningProfile)
        {
            switch (reasoningProfile)
            {
                case ReasoningProfile.Fast:
                    // The check is a case-insensitive substring test. So "gemini-2.5-flash" and
                    // "gemini-2.5-flash-lite" get a budget of 0, while "gemini-2.5-pro" gets 128.
                    return new { thinkingBudget = model.IndexOf("flash", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 128 };
                case ReasoningProfile.High:
                    return new { thinkingBudget = 24576 };
                // Returning null leaves thinkingConfig null in the request body.
                default:
                    return null;
            }
        }

        private static ProviderTextResult CreateFailure(
            ProviderTextRequest request,
            ProviderFailureKind failureKind,
            int statusCode,
            string bodyOrMessage,
            string contentType = null,
            ProviderErrorInfo providerError = null)
        {
            // Model is the request's raw Model, not the validated one, and is null when request is
            // null. ErrorMessage prefers the classified provider message; otherwise it comes from
            // ExtractErrorMessageOrFallback applied to the body or message.
            return new ProviderTextResult
            {
                Model = request?.Model,
                FailureKind = failureKind,
                StatusCode = statusCode,
                ResponseContentType = contentType,
                ErrorMessage = providerError?.Message ?? JsonApiPayloadReader.ExtractErrorMessageOrFallback(bodyOrMessage, contentType),
                ProviderError = providerError
            };
        }

        private static ProviderTextResult CreateProviderFailure(
            ProviderTextRequest request,
            int statusCode,
            string bodyOrMessage,
            string contentType = null,
            IDictionary<string, string> headers = null)
        {
            // The exception is only built, never thrown. It supplies the failure kind, message and
            // structured error for the result.
            ProviderApiException exception = ProviderApiException.CreateGemini(statusCode, bodyOrMessage, contentType, headers);
            return CreateFailure(request, exception.FailureKind, statusCode, exception.Message, contentType, exception.Error);
        }
    }
}
