/*
 * Transcribes audio with Gemini in two network steps. The bytes are uploaded through
 * IGeminiFileUploadTransport, then a generateContent request pairs the returned file URI with a
 * fixed transcription instruction. It borrows URI building, usage reading and text extraction from
 * GeminiGenerateContentClient, so a transcript is read exactly like a chat reply. Failures come
 * back as results built by SpeechToTextFailure: a missing key, a rejected or URI-less upload, an
 * HTTP error, or an unreadable body. Inside the try, only caller cancellation propagates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Uploads the audio through the Files API, then asks generateContent for a transcript of it.
    /// </summary>
    public sealed class GeminiSpeechToTextClient : ISpeechToTextClient
    {
        /// <summary>
        /// Passed to GetValidatedModel as the fallback model.
        /// </summary>
        private const string DefaultModel = "gemini-2.5-flash";
        private const string TranscriptionInstruction = "Transcribe the speech in this audio verbatim. Reply with the transcript text only.";

        private readonly IJsonApiTransport transport;
        private readonly IGeminiFileUploadTransport uploadTransport;

        public GeminiSpeechToTextClient(IJsonApiTransport transport, IGeminiFileUploadTransport uploadTransport)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            this.uploadTransport = uploadTransport ?? throw new ArgumentNullException(nameof(uploadTransport));
        }

        public async Task<SpeechToTextResult> TranscribeAsync(string apiKey, SpeechToTextRequest request, CancellationToken cancellationToken)
        {
            // The model is resolved before the key check, so even the missing-key failure reports
            // which model it was for.
            string model = request.GetValidatedModel(DefaultModel);
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return SpeechToTextFailure.FromStatus(ProviderApiException.CreateGemini(401, "Missing API key."), model);
            }

            try
            {
                // The key is trimmed for the upload and again for the generateContent header,
                // because each of the two calls authenticates on its own.
                GeminiFileUploadResponse upload = await uploadTransport.UploadAsync(
                    new GeminiFileUploadRequest
                    {
                        ApiKey = apiKey.Trim(),
                        FileName = request.GetValidatedFileName(),
                        MimeType = request.GetValidatedMimeType(),
                        FileBytes = request.AudioBytes
                    },
                    cancellationToken).ConfigureAwait(false);
                // A rejected upload is classified by CreateGemini from its status, body and
                // headers. Returning here means no generateContent call is made.
                if (upload.StatusCode < 200 || upload.StatusCode >= 300)
                {
                    return SpeechToTextFailure.FromStatus(ProviderApiException.CreateGemini(upload.StatusCode, upload.Body, upload.ContentType, upload.Headers), model);
                }

                // A 2xx upload can still lack a URI. This happens when the start step answered 2xx
                // without an X-Goog-Upload-URL header and HttpGeminiFileUploadTransport returned
                // that start response unchanged.
                if (string.IsNullOrWhiteSpace(upload.FileUri))
                {
                    return SpeechToTextFailure.Create(model, ProviderFailureKind.InvalidResponse, upload.StatusCode, "The Gemini file upload returned no file URI.");
                }

                var apiRequest = new JsonApiRequest
                {
                    RequestUri = GeminiGenerateContentClient.BuildGenerateContentUri(model),
                    JsonBody = JsonSerialization.Serialize(new
                    {
                        contents = new object[]
                        {
                            new
                            {
                                // The instruction part comes before the file_data part in a single
                                // user turn. The MIME type is the one Gemini reported for the
                                // uploaded file, falling back to the request's validated type. No
                                // system instruction or thinking config is sent.
                                role = "user",
                                parts = new object[]
                                {
                                    new { text = TranscriptionInstruction },
                                    new { file_data = new { mime_type = upload.MimeType ?? request.GetValidatedMimeType(), file_uri = upload.FileUri } }
                                }
                            }
                        }
                    })
                };
                apiRequest.Headers["x-goog-api-key"] = apiKey.Trim();

                JsonApiResponse response = await transport.SendAsync(apiRequest, cancellationToken).ConfigureAwait(false);
                if (response.StatusCode < 200 || response.StatusCode >= 300)
                {
                    return SpeechToTextFailure.FromStatus(ProviderApiException.CreateGemini(response.StatusCode, response.Body, response.ContentType, response.Headers), model);
                }

                if (!JsonApiPayloadReader.TryDeserializeExpectedJsonObject(response.Body, response.ContentType, out JObject root, out string invalidBodyMessage))
                {
                    return SpeechToTextFailure.Create(model, ProviderFailureKind.InvalidResponse, response.StatusCode, invalidBodyMessage);
                }

                // Usage and text are read with the same helpers as chat replies. Only the first
                // candidate's non-thought text becomes the transcript.
                GeminiGenerateContentClient.ReadUsage(root, out int? promptTokens, out int? completionTokens, out int? totalTokens);
                return new SpeechToTextResult
                {
                    Model = model,
                    StatusCode = response.StatusCode,
                    ResponseContentType = response.ContentType,
                    Text = GeminiGenerateContentClient.ExtractCandidateText(root)?.Trim() ?? string.Empty,
                    PromptTokenCount = promptTokens,
                    CompletionTokenCount = completionTokens,
                    TotalTokenCount = totalTokens
                };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                // Upload and transport exceptions become RequestFailed with status 0 and the
                // exception message. That includes an OperationCanceledException when the caller
                // did not cancel; unlike GeminiGenerateContentClient, it gets no separate timeout
                // message.
                return SpeechToTextFailure.Create(model, ProviderFailureKind.RequestFailed, 0, ex.Message);
            }
        }
    }
}
