/*
 * Turns audio bytes into a transcript with one multipart POST through the injected transport, then
 * maps the reply onto a SpeechToTextResult. Failures that happen inside TranscribeAsync come back
 * as results built by SpeechToTextFailure: a missing key gives a 401 result before anything is
 * sent, a non-2xx status is mapped through ProviderApiException, a body that is not a JSON object
 * gives InvalidResponse, and a thrown error gives RequestFailed. The Qwen client builds its
 * failures with the same SpeechToTextFailure helper.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Transcribes audio with the OpenAI transcriptions endpoint (one multipart POST).
    /// </summary>
    public sealed class OpenAiAudioTranscriptionsClient : ISpeechToTextClient
    {
        private const string RequestUri = "https://api.openai.com/v1/audio/transcriptions";
        private const string DefaultModel = "gpt-4o-mini-transcribe";

        private readonly IMultipartApiTransport transport;

        public OpenAiAudioTranscriptionsClient(IMultipartApiTransport transport)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        public async Task<SpeechToTextResult> TranscribeAsync(string apiKey, SpeechToTextRequest request, CancellationToken cancellationToken)
        {
            // The model is resolved before the key check, so even the missing-key result records
            // which model was meant.
            string model = request.GetValidatedModel(DefaultModel);
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                // No request is sent here; the 401 is made up locally, so callers handle a missing
                // key the same way as a key the provider rejected.
                return SpeechToTextFailure.FromStatus(ProviderApiException.CreateOpenAi(401, "Missing API key."), model);
            }

            try
            {
                var apiRequest = new MultipartApiRequest
                {
                    RequestUri = RequestUri,
                    FileFieldName = "file",
                    FileName = request.GetValidatedFileName(),
                    FileContentType = request.GetValidatedMimeType(),
                    FileBytes = request.AudioBytes
                };
                apiRequest.Fields["model"] = model;
                // Asking for JSON is what makes the body an object whose "text" and "usage"
                // members are read below.
                apiRequest.Fields["response_format"] = "json";
                // The key is trimmed so that whitespace around a pasted key is not sent in the
                // header.
                apiRequest.Headers["Authorization"] = "Bearer " + apiKey.Trim();

                JsonApiResponse response = await transport.SendAsync(apiRequest, cancellationToken).ConfigureAwait(false);
                // Any status outside 200 to 299, such as 429 or 500, becomes a failure; the body,
                // content type and headers are passed on for ProviderApiException to interpret.
                if (response.StatusCode < 200 || response.StatusCode >= 300)
                {
                    return SpeechToTextFailure.FromStatus(ProviderApiException.CreateOpenAi(response.StatusCode, response.Body, response.ContentType, response.Headers), model);
                }

                if (!JsonApiPayloadReader.TryDeserializeExpectedJsonObject(response.Body, response.ContentType, out JObject root, out string invalidBodyMessage))
                {
                    return SpeechToTextFailure.Create(model, ProviderFailureKind.InvalidResponse, response.StatusCode, invalidBodyMessage);
                }

                // This endpoint reports input_tokens and output_tokens, which are stored as the
                // prompt and completion counts so that results from both speech clients have the
                // same shape.
                JObject usage = JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(root, "usage"));
                return new SpeechToTextResult
                {
                    Model = model,
                    StatusCode = response.StatusCode,
                    ResponseContentType = response.ContentType,
                    Text = JsonApiPayloadReader.GetString(root, "text")?.Trim() ?? string.Empty,
                    PromptTokenCount = JsonApiPayloadReader.GetInt32(usage, "input_tokens"),
                    CompletionTokenCount = JsonApiPayloadReader.GetInt32(usage, "output_tokens"),
                    TotalTokenCount = JsonApiPayloadReader.GetInt32(usage, "total_tokens")
                };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                // The filter lets an OperationCanceledException escape only when the caller's own
                // token was cancelled. A cancellation from any other source is caught here, and
                // status 0 marks that no HTTP status was obtained.
                return SpeechToTextFailure.Create(model, ProviderFailureKind.RequestFailed, 0, ex.Message);
            }
        }
    }

    /// <summary>
    /// FromStatus copies the fields of a ProviderApiException into a result without throwing it;
    /// Create covers failures that have no provider error object.
    /// </summary>
    internal static class SpeechToTextFailure
    {
        public static SpeechToTextResult FromStatus(ProviderApiException exception, string model)
        {
            return new SpeechToTextResult
            {
                Model = model,
                FailureKind = exception.FailureKind,
                StatusCode = exception.StatusCode,
                ResponseContentType = exception.ContentType,
                ErrorMessage = exception.Message,
                ProviderError = exception.Error
            };
        }

        public static SpeechToTextResult Create(string model, ProviderFailureKind failureKind, int statusCode, string message)
        {
            return new SpeechToTextResult
            {
                Model = model,
                FailureKind = failureKind,
                StatusCode = statusCode,
                ErrorMessage = message
            };
        }
    }
}
