/*
 * Uploads a file to the Gemini Files API with the two-step resumable protocol. The start request
 * declares the byte count and MIME type and names the file. Its X-Goog-Upload-URL response header
 * is the target of the second request, which sends every byte and finalizes in one go. Both
 * requests go through SendAsync, which copies status, content type, body and headers off the HTTP
 * response before it is disposed. Non-success statuses are returned, not thrown; exceptions are
 * logged with the file name and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Uploads through the Gemini Files API resumable protocol: a start request returns the upload
    /// URL, then one request sends the bytes and finalizes. A failed start is returned as the
    /// response, without a FileUri.
    /// </summary>
    public sealed class HttpGeminiFileUploadTransport : IGeminiFileUploadTransport
    {
        private const string StartUploadUri = "https://generativelanguage.googleapis.com/upload/v1beta/files";

        /// <summary>
        /// One HttpClient is shared by every instance and upload.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public async Task<GeminiFileUploadResponse> UploadAsync(GeminiFileUploadRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Null bytes upload as an empty file, and a blank MIME type becomes
            // application/octet-stream. The values declared in the start headers therefore match
            // what the second request sends.
            byte[] fileBytes = request.FileBytes ?? Array.Empty<byte>();
            string mimeType = string.IsNullOrWhiteSpace(request.MimeType) ? "application/octet-stream" : request.MimeType.Trim();
            try
            {
                GeminiFileUploadResponse startResponse;
                using (var start = new HttpRequestMessage(HttpMethod.Post, HttpJsonApiTransport.ResolveRequestUri(StartUploadUri)))
                {
                    start.Headers.TryAddWithoutValidation("x-goog-api-key", request.ApiKey?.Trim());
                    start.Headers.TryAddWithoutValidation("X-Goog-Upload-Protocol", "resumable");
                    start.Headers.TryAddWithoutValidation("X-Goog-Upload-Command", "start");
                    // These headers declare the size and type of the bytes that follow; the JSON
                    // body carries only display_name.
                    start.Headers.TryAddWithoutValidation("X-Goog-Upload-Header-Content-Length", fileBytes.Length.ToString());
                    start.Headers.TryAddWithoutValidation("X-Goog-Upload-Header-Content-Type", mimeType);
                    start.Content = new StringContent(
                        JsonSerialization.Serialize(new { file = new { display_name = request.FileName } }),
                        Encoding.UTF8,
                        "application/json");
                    startResponse = await SendAsync(start, cancellationToken).ConfigureAwait(false);
                }

                string uploadUrl = null;
                // The map from SendAsync ignores case, so the header is found whatever casing the
                // server uses. Null Headers leave uploadUrl null.
                startResponse.Headers?.TryGetValue("X-Goog-Upload-URL", out uploadUrl);
                // Without a 2xx status and an upload URL there is nothing to send to. The start
                // response is returned with FileUri unset, and the caller decides from its status.
                if (startResponse.StatusCode < 200 || startResponse.StatusCode >= 300 || string.IsNullOrWhiteSpace(uploadUrl))
                {
                    return startResponse;
                }

                using (var upload = new HttpRequestMessage(HttpMethod.Post, HttpJsonApiTransport.ResolveRequestUri(uploadUrl)))
                {
                    upload.Headers.TryAddWithoutValidation("X-Goog-Upload-Offset", "0");
                    // Offset 0 together with "upload, finalize" sends the whole file in this one
                    // request and closes the upload.
                    upload.Headers.TryAddWithoutValidation("X-Goog-Upload-Command", "upload, finalize");
                    upload.Content = new ByteArrayContent(fileBytes);
                    upload.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
                    GeminiFileUploadResponse response = await SendAsync(upload, cancellationToken).ConfigureAwait(false);
                    // The URI and MIME type are read from the body's file object regardless of
                    // status. The MIME type tries mimeType, then mime_type, then the type that was
                    // sent.
                    JObject file = JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(JsonApiPayloadReader.DeserializeRoot(response.Body), "file"));
                    response.FileUri = JsonApiPayloadReader.GetString(file, "uri");
                    response.MimeType = JsonApiPayloadReader.GetString(file, "mimeType") ?? JsonApiPayloadReader.GetString(file, "mime_type") ?? mimeType;
                    return response;
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error("Gemini file upload failed for '" + (request.FileName ?? "<null>") + "'.", ex);
                throw;
            }
        }

        private static async Task<GeminiFileUploadResponse> SendAsync(HttpRequestMessage message, CancellationToken cancellationToken)
        {
            // Response and content headers merge into one case-insensitive map. A name present in
            // both keeps the content header's value, and multiple values are joined with ", ". The
            // body is read inside the using, before disposal.
            using (var response = await Client.SendAsync(message, cancellationToken).ConfigureAwait(false))
            {
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                {
                    headers[header.Key] = string.Join(", ", header.Value);
                }

                return new GeminiFileUploadResponse
                {
                    StatusCode = (int)response.StatusCode,
                    ContentType = response.Content.Headers.ContentType?.ToString(),
                    Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false),
                    Headers = headers
                };
            }
        }
    }
}
