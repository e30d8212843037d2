/*
 * Sends a multipart/form-data POST built from a MultipartApiRequest. It returns status, content
 * type, body and all response headers as a JsonApiResponse. Each form field becomes a string part
 * and the file becomes one binary part; defaults fill a missing field name, file name or content
 * type. The URI is resolved through HttpJsonApiTransport.ResolveRequestUri, and request headers
 * are copied onto the message before sending.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// A multipart/form-data POST: plain form fields plus one file part.
    /// </summary>
    public sealed class MultipartApiRequest
    {
        public string RequestUri { get; set; }
        /// <summary>
        /// Header names match case-insensitively, but form field names match exactly, so "Model"
        /// and "model" are two separate fields.
        /// </summary>
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public IDictionary<string, string> Fields { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public string FileFieldName { get; set; }
        public string FileName { get; set; }
        public string FileContentType { get; set; }
        public byte[] FileBytes { get; set; }
    }

    /// <summary>
    /// Like HttpJsonApiTransport, a non-success status is returned, not thrown, and a failure is
    /// logged and rethrown.
    /// </summary>
    public sealed class HttpMultipartApiTransport : IMultipartApiTransport
    {
        /// <summary>
        /// One HttpClient is shared by every instance and request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public async Task<JsonApiResponse> SendAsync(MultipartApiRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            using (var message = new HttpRequestMessage(HttpMethod.Post, HttpJsonApiTransport.ResolveRequestUri(request.RequestUri)))
            using (var content = new MultipartFormDataContent())
            {
                foreach (var field in request.Fields)
                {
                    // A null value is sent as an empty field rather than skipped.
                    content.Add(new StringContent(field.Value ?? string.Empty), field.Key);
                }

                var filePart = new ByteArrayContent(request.FileBytes ?? Array.Empty<byte>());
                // Parse throws on a malformed content type. That happens before the try, so the
                // exception propagates without being logged.
                filePart.Headers.ContentType = MediaTypeHeaderValue.Parse(string.IsNullOrWhiteSpace(request.FileContentType) ? "application/octet-stream" : request.FileContentType);
                // With no names given, the part is sent under field name "file" with file name
                // "file".
                content.Add(filePart, request.FileFieldName ?? "file", request.FileName ?? "file");
                message.Content = content;
                foreach (var header in request.Headers)
                {
                    // TryAddWithoutValidation skips format checks and returns false instead of
                    // throwing for a name it cannot place on the request.
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                try
                {
                    using (var response = await Client.SendAsync(message, cancellationToken).ConfigureAwait(false))
                    {
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var header in response.Headers)
                        {
                            headers[header.Key] = string.Join(", ", header.Value);
                        }

                        // Content headers are copied second, so on a shared name they overwrite
                        // the response header's value.
                        foreach (var header in response.Content.Headers)
                        {
                            headers[header.Key] = string.Join(", ", header.Value);
                        }

                        return new JsonApiResponse
                        {
                            StatusCode = (int)response.StatusCode,
                            ContentType = response.Content.Headers.ContentType?.ToString(),
                            Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false),
                            Headers = headers
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Only the send and body read are covered here; they are logged with the URI
                    // and rethrown.
                    SkipperAgentLog.Error("HTTP multipart API request failed for '" + (request.RequestUri ?? "<null>") + "'.", ex);
                    throw;
                }
            }
        }
    }
}
