/*
 * Sends JSON bodies to a provider as HTTP POST requests and turns the replies into plain response
 * objects, either buffered whole or read line by line as the body arrives. Both send methods share
 * one process-wide HttpClient. Each one passes the target through ResolveRequestUri so an
 * environment variable can redirect it, copies the caller's headers onto the message, and flattens
 * the reply headers with ReadHeaders. Neither method checks the status code, so an HTTP error
 * reply is returned like any other. Exceptions from the send, the read or a callback are logged
 * and then rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public sealed class JsonApiRequest
    {
        public JsonApiRequest()
        {
            // Keys compare case-insensitively, so setting "Authorization" and later
            // "authorization" leaves one entry holding the last value written.
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string RequestUri { get; set; }
        public IDictionary<string, string> Headers { get; }
        /// <summary>
        /// A null body is sent as an empty string rather than as a request with no content.
        /// </summary>
        public string JsonBody { get; set; }
    }

    public sealed class JsonApiResponse
    {
        /// <summary>
        /// StatusCode is the raw numeric code, and 4xx and 5xx codes arrive here too because
        /// SendAsync does not treat them as failures.
        /// </summary>
        public int StatusCode { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }
        public IDictionary<string, string> Headers { get; set; }
    }

    /// <summary>
    /// Same shape as JsonApiResponse, but Body holds the streamed lines rejoined after reading
    /// ends, and it stays null when the reply has no content.
    /// </summary>
    public sealed class JsonApiStreamingResponse
    {
        public int StatusCode { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }
        public IDictionary<string, string> Headers { get; set; }
    }

    public sealed class HttpJsonApiTransport : IJsonApiTransport, IJsonApiStreamingTransport
    {
        /// <summary>
        /// One client serves the whole process so connections are reused; per-request settings go
        /// on each HttpRequestMessage and never on the shared client.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// When SKIPPER_AGENT_PROVIDER_ENDPOINT is set (e.g. http://127.0.0.1:5000), it replaces the
        /// scheme, host and port of every provider request; unset, the URI is sent as the caller built it.
        /// </summary>
        internal static string ResolveRequestUri(string requestUri)
        {
            var endpoint = Environment.GetEnvironmentVariable("SKIPPER_AGENT_PROVIDER_ENDPOINT");
            // Only the path, query and fragment of requestUri survive the override, so a request
            // to any host's /v1/chat path keeps /v1/chat but takes the endpoint's scheme, host and
            // port.
            if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrEmpty(requestUri))
            {
                return requestUri;
            }

            var target = new Uri(endpoint);
            return new UriBuilder(requestUri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.AbsoluteUri;
        }

        public async Task<JsonApiResponse> SendAsync(JsonApiRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            using (var message = new HttpRequestMessage(HttpMethod.Post, ResolveRequestUri(request.RequestUri)))
            {
                // StringContent sets Content-Type to application/json with a UTF-8 charset.
                message.Content = new StringContent(request.JsonBody ?? string.Empty, Encoding.UTF8, "application/json");
                // Headers are added without format checks. A content header such as Content-Type
                // is refused by the request header collection, and the false result is ignored, so
                // it cannot replace the JSON content type.
                foreach (var header in request.Headers)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                try
                {
                    using (var response = await Client.SendAsync(message, cancellationToken).ConfigureAwait(false))
                    {
                        // The whole body is buffered as one string before returning; with no
                        // content it becomes an empty string rather than null.
                        var responseBody = response.Content == null
                            ? string.Empty
                            : await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        return new JsonApiResponse
                        {
                            StatusCode = (int)response.StatusCode,
                            ContentType = response.Content?.Headers?.ContentType?.ToString(),
                            Body = responseBody,
                            Headers = ReadHeaders(response)
                        };
                    }
                }
                catch (Exception ex)
                {
                    // The log shows the URI as the caller supplied it, before any endpoint
                    // override; the bare throw keeps the original stack trace.
                    SkipperAgentLog.Error("HTTP JSON API request failed for '" + (request.RequestUri ?? "<null>") + "'.", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Works like SendAsync, but it hands each line to onResponseLineAsync before reading the
        /// next one, so a slow callback also slows the read. A null callback is allowed, and the
        /// lines are then only collected into Body.
        /// </summary>
        public async Task<JsonApiStreamingResponse> SendStreamingAsync(JsonApiRequest request, Func<string, CancellationToken, Task> onResponseLineAsync, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            using (var message = new HttpRequestMessage(HttpMethod.Post, ResolveRequestUri(request.RequestUri)))
            {
                message.Content = new StringContent(request.JsonBody ?? string.Empty, Encoding.UTF8, "application/json");
                foreach (var header in request.Headers)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                try
                {
                    // ResponseHeadersRead returns once the headers arrive and leaves the body
                    // unread until the loop below pulls it, which lets lines reach the callback
                    // while the server is still sending.
                    using (var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                    {
                        var streamingResponse = new JsonApiStreamingResponse
                        {
                            StatusCode = (int)response.StatusCode,
                            ContentType = response.Content?.Headers?.ContentType?.ToString(),
                            Headers = ReadHeaders(response)
                        };

                        // With no content the result keeps a null Body and the callback is never
                        // called.
                        if (response.Content == null)
                        {
                            return streamingResponse;
                        }

                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            var bodyBuilder = new StringBuilder();
                            while (true)
                            {
                                // Cancellation is checked between lines; a cancel request stops
                                // before the next read and surfaces as OperationCanceledException
                                // through the log-and-rethrow path.
                                cancellationToken.ThrowIfCancellationRequested();
                                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                                if (line == null)
                                {
                                    break;
                                }

                                // The separator is added only once the builder holds text, so
                                // lines "a" and "b" give "a", Environment.NewLine, "b", and
                                // leading empty lines leave nothing behind.
                                if (bodyBuilder.Length > 0)
                                {
                                    bodyBuilder.AppendLine();
                                }

                                bodyBuilder.Append(line);
                                if (onResponseLineAsync != null)
                                {
                                    // An exception from the callback ends the read and takes the
                                    // same log-and-rethrow path as a network failure.
                                    await onResponseLineAsync(line, cancellationToken).ConfigureAwait(false);
                                }
                            }

                            streamingResponse.Body = bodyBuilder.ToString();
                        }

                        return streamingResponse;
                    }
                }
                catch (Exception ex)
                {
                    SkipperAgentLog.Error("HTTP JSON API streaming request failed for '" + (request.RequestUri ?? "<null>") + "'.", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Copies response headers first and then content headers into one case-insensitive map, so
        /// a name present in both keeps the content value because it is written second. Multiple
        /// values join with a comma and space, so values x and y become "x, y".
        /// </summary>
        private static IDictionary<string, string> ReadHeaders(HttpResponseMessage response)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (response == null)
            {
                return headers;
            }

            foreach (var header in response.Headers)
            {
                headers[header.Key] = string.Join(", ", header.Value ?? Array.Empty<string>());
            }

            if (response.Content != null)
            {
                foreach (var header in response.Content.Headers)
                {
                    headers[header.Key] = string.Join(", ", header.Value ?? Array.Empty<string>());
                }
            }

            return headers;
        }
    }
}
