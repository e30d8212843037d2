/*
 * Serializes one chat-completions JSON body with the audio inline as a base64 data URL. It then
 * posts that body to each regional endpoint from QwenApiEndpointCatalog in order. The loop stops
 * at the first success, at an invalid body, or at any error status other than 401, 403 or 404;
 * those three statuses and thrown errors move on to the next endpoint. The transcript is taken
 * from the first choice's message content, and token usage comes from the chat-style usage fields.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Transcribes with Qwen ASR through the compatible-mode chat completions endpoint, sending
    /// the audio inline as a data URL. Regional endpoints are tried in turn, as QwenResponsesClient
    /// does: 401, 403 and 404 move on to the next one.
    /// </summary>
    public sealed class QwenSpeechToTextClient : ISpeechToTextClient
    {
        private const string DefaultModel = "qwen3-asr-flash";

        private readonly IJsonApiTransport transport;

        public QwenSpeechToTextClient(IJsonApiTransport transport)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        public async Task<SpeechToTextResult> TranscribeAsync(string apiKey, SpeechToTextRequest request, CancellationToken cancellationToken)
        {
            string model = request.GetValidatedModel(DefaultModel);
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return SpeechToTextFailure.FromStatus(ProviderApiException.CreateQwen(401, "Missing API key."), model);
            }

            // The body is built once, before the loop, and the same string is sent to every
            // endpoint. Null AudioBytes are encoded as empty data.
            string jsonBody = JsonSerialization.Serialize(new
            {
                model,
                stream = false,
                messages = new object[]
                {
                    new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new
                            {
                                type = "input_audio",
                                input_audio = new { data = "data:" + request.GetValidatedMimeType() + ";base64," + Convert.ToBase64String(request.AudioBytes ?? Array.Empty<byte>()) }
                            }
                        }
                    }
                }
            });

            // The catalog's order is the order the regions are tried in.
            string[] requestUris = QwenApiEndpointCatalog.GetChatCompletionsRequestUris();
            // If the catalog returns no endpoints, the loop never runs and this null is what the
            // method returns.
            SpeechToTextResult lastFailure = null;
            for (int index = 0; index < requestUris.Length; index++)
            {
                try
                {
                    var apiRequest = new JsonApiRequest { RequestUri = requestUris[index], JsonBody = jsonBody };
                    apiRequest.Headers["Authorization"] = "Bearer " + apiKey.Trim();
                    JsonApiResponse response = await transport.SendAsync(apiRequest, cancellationToken).ConfigureAwait(false);
                    if (response.StatusCode < 200 || response.StatusCode >= 300)
                    {
                        lastFailure = SpeechToTextFailure.FromStatus(ProviderApiException.CreateQwen(response.StatusCode, response.Body, response.ContentType, response.Headers), model);
                        // For example, a 403 from the first region followed by a 200 from the
                        // second gives a success. A 429 from the first region is returned at once,
                        // and no other region is tried.
                        if (response.StatusCode == 401 || response.StatusCode == 403 || response.StatusCode == 404)
                        {
                            continue;
                        }

                        return lastFailure;
                    }

                    if (!JsonApiPayloadReader.TryDeserializeExpectedJsonObject(response.Body, response.ContentType, out JObject root, out string invalidBodyMessage))
                    {
                        // A 2xx reply whose body is not a JSON object ends the method here; the
                        // remaining endpoints are not tried.
                        return SpeechToTextFailure.Create(model, ProviderFailureKind.InvalidResponse, response.StatusCode, invalidBodyMessage);
                    }

                    JObject message = null;
                    // Only the first choice is read, so the loop breaks after one pass. When
                    // choices is missing or empty, message stays null.
                    foreach (JToken choice in JsonApiPayloadReader.Enumerate(JsonApiPayloadReader.GetValue(root, "choices")))
                    {
                        message = JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(JsonApiPayloadReader.AsDictionary(choice), "message"));
                        break;
                    }

                    JObject usage = JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(root, "usage"));
                    return new SpeechToTextResult
                    {
                        Model = model,
                        StatusCode = response.StatusCode,
                        ResponseContentType = response.ContentType,
                        Text = JsonApiPayloadReader.GetString(message, "content")?.Trim() ?? string.Empty,
                        PromptTokenCount = JsonApiPayloadReader.GetInt32(usage, "prompt_tokens"),
                        CompletionTokenCount = JsonApiPayloadReader.GetInt32(usage, "completion_tokens"),
                        TotalTokenCount = JsonApiPayloadReader.GetInt32(usage, "total_tokens")
                    };
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
                {
                    // Unlike a status that ends the loop, a thrown error is recorded and the next
                    // endpoint is tried. The filter still lets the caller's own cancellation
                    // propagate.
                    lastFailure = SpeechToTextFailure.Create(model, ProviderFailureKind.RequestFailed, 0, ex.Message);
                }
            }

            // This is the failure from the last endpoint that was tried.
            return lastFailure;
        }
    }
}
