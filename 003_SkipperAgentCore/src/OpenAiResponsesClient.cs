/*
 * Sends text-generation requests to the OpenAI Responses endpoint through an injected JSON
 * transport, either as one exchange or as a server-sent-event stream. Both paths build the same
 * body from BuildInput and BuildReasoning and attach a bearer header. They return failure results
 * for a missing key, a non-2xx status, an unusable body, a timeout or an exception inside the
 * request. The one exception is a cancellation requested through the caller's token, which
 * propagates. When streaming, processLineAsync buffers data lines and flushPendingEventAsync
 * parses each finished event and forwards it to the caller. The final text and usage come from the
 * completed event's response object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    public sealed class OpenAiResponsesClient : IProviderTextClient, IProviderTextStreamingClient
    {
        private const string RequestUri = "https://api.openai.com/v1/responses";

        /// <summary>
        /// Set once in the constructor; both generation methods send through it.
        /// </summary>
        private readonly IJsonApiTransport transport;

        public OpenAiResponsesClient(IJsonApiTransport transport)
        {
            // Rejecting null here lets every later call use the transport without checking it.
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        public async Task<ProviderTextResult> GenerateTextAsync(
            string apiKey,
            ProviderTextRequest request,
            CancellationToken cancellationToken)
        {
            // No request is sent without a key. The synthetic 401 goes through the same
            // classification as a real provider error, so callers see one failure shape.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return CreateProviderFailure(request, 401, "Missing API key.");
            }

            try
            {
                // The reasoning entry comes from BuildReasoning and is null for models that do not
                // accept it. Tools is an empty array unless web search is enabled.
                JsonApiRequest apiRequest = new JsonApiRequest
                {
                    RequestUri = RequestUri,
                    JsonBody = JsonSerialization.Serialize(new
                    {
                        model = request.GetValidatedModel(),
                        reasoning = BuildReasoning(request),
                        tools = request.EnableWebSearch ? new object[] { new { type = "web_search" } } : new object[0],
                        input = BuildInput(request)
                    })
                };
                // The key is trimmed so stray whitespace from configuration does not corrupt the
                // header.
                apiRequest.Headers["Authorization"] = "Bearer " + apiKey.Trim();

                JsonApiResponse response = await transport.SendAsync(apiRequest, cancellationToken).ConfigureAwait(false);

                // Any status outside 200–299 is classified by CreateProviderFailure. The headers
                // are passed along so the classifier can use them.
                if (response.StatusCode < 200 || response.StatusCode >= 300)
                {
                    return CreateProviderFailure(request, response.StatusCode, response.Body, response.ContentType, response.Headers);
                }

                // A 2xx response whose body is not a JSON object is reported as InvalidResponse
                // with the parser's error, not as a transport failure.
                if (!JsonApiPayloadReader.TryDeserializeExpectedJsonObject(response.Body, response.ContentType, out JObject root, out string parseError))
                {
                    return CreateFailure(
                        request,
                        ProviderFailureKind.InvalidResponse,
                        response.StatusCode,
                        parseError,
                        response.ContentType);
                }

                string outputText = ExtractOutputText(root);
                ProviderUsage usage = ReadUsage(root);

                // Missing output text becomes an empty string and the text is trimmed. The token
                // counts stay null when the response carries no usage object.
                return new ProviderTextResult
                {
                    Model = request.GetValidatedModel(),
                    StatusCode = response.StatusCode,
                    ResponseContentType = response.ContentType,
                    Text = (outputText ?? string.Empty).Trim(),
                    PromptTokenCount = usage?.PromptTokenCount,
                    CompletionTokenCount = usage?.CompletionTokenCount,
                    TotalTokenCount = usage?.TotalTokenCount
                };
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The caller's token was not cancelled, so this cancellation came from elsewhere
                // and is reported as a timeout with status 0.
                return CreateFailure(request, ProviderFailureKind.RequestFailed, 0, "The OpenAI request timed out.");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                // Every other exception becomes RequestFailed with status 0 and the exception
                // message. A cancellation requested by the caller matches neither filter and
                // propagates.
                return CreateFailure(request, ProviderFailureKind.RequestFailed, 0, ex.Message);
            }
        }

        public async Task<ProviderTextResult> GenerateTextStreamingAsync(
            string apiKey,
            ProviderTextRequest request,
            Func<ProviderStreamEvent, CancellationToken, Task> onStreamEventAsync,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                // Same synthetic 401 as the single-request path, returned before any streaming
                // setup.
                return CreateProviderFailure(request, 401, "Missing API key.");
            }

            if (!(transport is IJsonApiStreamingTransport streamingTransport))
            {
                // A transport without streaming support falls back to the single request. In that
                // case the stream callback is never invoked.
                return await GenerateTextAsync(apiKey, request, cancellationToken).ConfigureAwait(false);
            }

            try
            {
                // Shared by emitStatusAsync and emitLifecycleAsync, so consecutive identical texts
                // are suppressed across both kinds of event.
                string lastStatusText = null;
                // Holds the data lines of the event currently being received, until a blank line
                // or the end of the stream flushes it.
                StringBuilder pendingEventData = new StringBuilder();
                // Reasoning deltas are accumulated so each status event carries the whole text so
                // far, not just the latest fragment.
                StringBuilder reasoningSummaryBuilder = new StringBuilder();
                StringBuilder reasoningTextBuilder = new StringBuilder();
                // Set only by a response.completed event; still null after the stream ends means
                // no usable result arrived.
                JObject completedRoot = null;
                // Filled by response.failed or response.incomplete and used as the failure message
                // when no completed event follows.
                string streamFailureMessage = null;

                // Drops null events and lets callers pass a null callback without every emit site
                // checking for it.
                Func<ProviderStreamEvent, CancellationToken, Task> safeStreamCallbackAsync = async (streamEvent, callbackCancellationToken) =>
                {
                    if (streamEvent == null || onStreamEventAsync == null)
                    {
                        return;
                    }

                    await onStreamEventAsync(streamEvent, callbackCancellationToken).ConfigureAwait(false);
                };

                Func<string, ProviderStreamEventSource, CancellationToken, Task> emitStatusAsync = async (text, source, callbackCancellationToken) =>
                {
                    string normalized = NormalizeStatusText(text);
                    // Example: if the previous status was "Working..." and the same text arrives
                    // again, it is not re-sent.
                    if (string.IsNullOrWhiteSpace(normalized) || string.Equals(lastStatusText, normalized, StringComparison.Ordinal))
                    {
                        return;
                    }

                    lastStatusText = normalized;
                    LogStreamingReasoningStatus(source, normalized);
                    await safeStreamCallbackAsync(
                        new ProviderStreamEvent
                        {
                            Kind = ProviderStreamEventKind.StatusText,
                            Source = source,
                            Text = normalized
                        },
                        callbackCancellationToken).ConfigureAwait(false);
                };
                // Lifecycle texts share the duplicate check but are not logged. Example:
                // response.created followed by response.in_progress sends "Working..." only once.
                Func<string, CancellationToken, Task> emitLifecycleAsync = async (text, callbackCancellationToken) =>
                {
                    string normalized = NormalizeStatusText(text);
                    if (string.IsNullOrWhiteSpace(normalized) || string.Equals(lastStatusText, normalized, StringComparison.Ordinal))
                    {
                        return;
                    }

                    lastStatusText = normalized;
                    await safeStreamCallbackAsync(
                        new ProviderStreamEvent
                        {
                            Kind = ProviderStreamEventKind.Lifecycle,
                            Source = ProviderStreamEventSource.Transport,
                            Text = normalized
                        },
                        callbackCancellationToken).ConfigureAwait(false);
                };

                Func<CancellationToken, Task> flushPendingEventAsync = async (callbackCancellationToken) =>
                {
                    if (pendingEventData.Length == 0)
                    {
                        return;
                    }

                    string eventPayload = pendingEventData.ToString();
                    // The buffer is cleared before parsing, so a malformed event cannot leak into
                    // the next one.
                    pendingEventData.Clear();
                    // Whitespace payloads and the "[DONE]" sentinel are ignored rather than
                    // treated as parse errors.
                    if (string.IsNullOrWhiteSpace(eventPayload) || string.Equals(eventPayload.Trim(), "[DONE]", StringComparison.Ordinal))
                    {
                        return;
                    }

                    if (!JsonApiPayloadReader.TryDeserializeExpectedJsonObject(
                        eventPayload,
                        "application/json",
                        out JObject eventRoot,
                        out string parseError))
                    {
                        // A bad event is logged and skipped; the stream keeps going.
                        SkipperAgentLog.Warn("OpenAI streaming event could not be parsed. Error='" + (parseError ?? string.Empty) + "'.");
                        return;
                    }

                    string eventType = JsonApiPayloadReader.GetString(eventRoot, "type");
                    // Event types not listed here are ignored.
                    switch (eventType)
                    {
                        case "response.created":
                        case "response.in_progress":
                            await emitLifecycleAsync("Working...", callbackCancellationToken).ConfigureAwait(false);
                            break;
                        case "response.reasoning_summary_text.delta":
                            // The full accumulated summary is re-emitted after each delta.
                            // NormalizeStatusText caps it at 120 characters, so once it is longer
                            // than that the status text stops changing.
                            AppendIfPresent(reasoningSummaryBuilder, ReadStreamEventText(eventRoot));
                            await emitStatusAsync(
                                reasoningSummaryBuilder.ToString(),
                                ProviderStreamEventSource.ReasoningSummary,
                                callbackCancellationToken).ConfigureAwait(false);
                            break;
                        case "response.reasoning_text.delta":
                            // Raw reasoning text is shown only until any summary text has arrived;
                            // after that, summaries take precedence.
                            if (reasoningSummaryBuilder.Length > 0)
                            {
                                break;
                            }

                            AppendIfPresent(reasoningTextBuilder, ReadStreamEventText(eventRoot));
                            await emitStatusAsync(
                                reasoningTextBuilder.ToString(),
                                ProviderStreamEventSource.ReasoningText,
                                callbackCancellationToken).ConfigureAwait(false);
                            break;
                        case "response.output_text.delta":
                            string deltaText = ReadStreamEventText(eventRoot);
                            // Visible deltas are forwarded as received, without normalising or
                            // accumulating, but whitespace-only deltas are dropped.
                            if (string.IsNullOrWhiteSpace(deltaText))
                            {
                                break;
                            }

                            await safeStreamCallbackAsync(
                                new ProviderStreamEvent
                                {
                                    Kind = ProviderStreamEventKind.VisibleTextDelta,
                                    Source = ProviderStreamEventSource.OutputText,
                                    Text = deltaText
                                },
                                callbackCancellationToken).ConfigureAwait(false);
                            break;
                        case "response.completed":
                            // Only the nested response object is kept. It is read later like a
                            // non-streamed body.
                            completedRoot = JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(eventRoot, "response"));
                            await safeStreamCallbackAsync(
                                new ProviderStreamEvent
                                {
                                    Kind = ProviderStreamEventKind.Completed,
                                    Source = ProviderStreamEventSource.Transport
                                },
                                callbackCancellationToken).ConfigureAwait(false);
                            break;
                        case "response.failed":
                        case "response.incomplete":
                            // The message is extracted from the whole event JSON, with a fallback
                            // when no error message is found.
                            streamFailureMessage = JsonApiPayloadReader.ExtractErrorMessageOrFallback(
                                eventRoot.ToString(),
                                "application/json");
                            await safeStreamCallbackAsync(
                                new ProviderStreamEvent
                                {
                                    Kind = ProviderStreamEventKind.Error,
                                    Source = ProviderStreamEventSource.Transport,
                                    Text = streamFailureMessage
                                },
                                callbackCancellationToken).ConfigureAwait(false);
                            break;
                    }
                };

                // Parses server-sent-event lines. A blank line ends an event, a line starting with
                // a colon is a comment, and data lines are buffered. Other fields such as event or
                // id are ignored.
                Func<string, CancellationToken, Task> processLineAsync = async (line, callbackCancellationToken) =>
                {
                    if (line == null)
                    {
                        return;
                    }

                    if (line.Length == 0)
                    {
                        await flushPendingEventAsync(callbackCancellationToken).ConfigureAwait(false);
                        return;
                    }

                    if (line.StartsWith(":", StringComparison.Ordinal))
                    {
                        return;
                    }

                    if (line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    {
                        if (pendingEventData.Length > 0)
                        {
                            // Several data lines in one event are joined with newlines. Example:
                            // "data: {\"a\":" then "data: 1}" then a blank line yields
                            // "{\"a\":\n1}".
                            pendingEventData.Append('\n');
                        }

                        // Five characters remove the "data:" prefix; TrimStart drops the optional
                        // space after it.
                        pendingEventData.Append(line.Substring(5).TrimStart());
                    }
                };

                // Unlike the single request, this body sets stream and asks for a reasoning
                // summary.
                JsonApiRequest streamingRequest = new JsonApiRequest
                {
                    RequestUri = RequestUri,
                    JsonBody = JsonSerialization.Serialize(new
                    {
                        model = request.GetValidatedModel(),
                        reasoning = BuildReasoning(request, includeSummary: true),
                        tools = request.EnableWebSearch ? new object[] { new { type = "web_search" } } : new object[0],
                        input = BuildInput(request),
                        stream = true
                    })
                };
                streamingRequest.Headers["Authorization"] = "Bearer " + apiKey.Trim();

                // The transport calls processLineAsync for each received line before returning the
                // response.
                JsonApiStreamingResponse response = await streamingTransport.SendStreamingAsync(
                    streamingRequest,
                    processLineAsync,
                    cancellationToken).ConfigureAwait(false);

                // Flushes a final event that was not followed by a blank line.
                await flushPendingEventAsync(cancellationToken).ConfigureAwait(false);

                // The status is checked only after the lines have been processed, so events may
                // already have reached the caller.
                if (response.StatusCode < 200 || response.StatusCode >= 300)
                {
                    return CreateProviderFailure(request, response.StatusCode, response.Body, response.ContentType, response.Headers);
                }

                if (completedRoot == null)
                {
                    // A 2xx stream without a completed event is still a failure. The stream's own
                    // failure message is used when one was seen.
                    return CreateProviderFailure(
                        request,
                        response.StatusCode,
                        string.IsNullOrWhiteSpace(streamFailureMessage)
                            ? "The streamed OpenAI response ended before a completed result arrived."
                            : streamFailureMessage,
                        response.ContentType,
                        response.Headers);
                }

                // Same extraction as the single-request path, applied to the completed event's
                // response object.
                string outputText = ExtractOutputText(completedRoot);
                ProviderUsage usage = ReadUsage(completedRoot);
                return new ProviderTextResult
                {
                    Model = request.GetValidatedModel(),
                    StatusCode = response.StatusCode,
                    ResponseContentType = response.ContentType,
                    Text = (outputText ?? string.Empty).Trim(),
                    PromptTokenCount = usage?.PromptTokenCount,
                    CompletionTokenCount = usage?.CompletionTokenCount,
                    TotalTokenCount = usage?.TotalTokenCount
                };
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Same rule as the single-request path: a cancellation the caller did not request
                // is reported as a timeout.
                return CreateFailure(request, ProviderFailureKind.RequestFailed, 0, "The OpenAI streaming request timed out.");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                // Exceptions from the transport or from the caller's stream callback end up here.
                // A cancellation the caller requested propagates instead.
                return CreateFailure(request, ProviderFailureKind.RequestFailed, 0, ex.Message);
            }
        }

        /// <summary>
        /// Model echoes the request's raw model, null-safe, rather than the validated one. The
        /// provider error's message wins over text extracted from the body.
        /// </summary>
        private static ProviderTextResult CreateFailure(
            ProviderTextRequest request,
            ProviderFailureKind failureKind,
            int statusCode,
            string bodyOrMessage,
            string contentType = null,
            ProviderErrorInfo providerError = null)
        {
            return new ProviderTextResult
            {
                Model = request?.Model,
                FailureKind = failureKind,
                StatusCode = statusCode,
                ResponseContentType = contentType,
                ErrorMessage = providerError?.Message
                    ?? JsonApiPayloadReader.ExtractErrorMessageOrFallback(bodyOrMessage, contentType),
                ProviderError = providerError
            };
        }

        /// <summary>
        /// The ProviderApiException is built only to classify the failure and supply its message
        /// and error details; it is never thrown.
        /// </summary>
        private static ProviderTextResult CreateProviderFailure(
            ProviderTextRequest request,
            int statusCode,
            string bodyOrMessage,
            string contentType = null,
            System.Collections.Generic.IDictionary<string, string> headers = null)
        {
            ProviderApiException exception = ProviderApiException.CreateOpenAi(statusCode, bodyOrMessage, contentType, headers);
            return CreateFailure(request, exception.FailureKind, statusCode, exception.Message, contentType, exception.Error);
        }

        /// <summary>
        /// Example: "gpt-5-mini" with Auto becomes { effort = "medium" }, plus summary = "auto"
        /// when streaming. A model such as "gpt-4o" gets null.
        /// </summary>
        private static object BuildReasoning(ProviderTextRequest request, bool includeSummary = false)
        {
            if (!SupportsReasoningParameter(request?.Model))
            {
                return null;
            }

            string effort = MapEffort(request?.Model, request?.ReasoningProfile ?? ReasoningProfile.Auto);
            if (string.IsNullOrWhiteSpace(effort))
            {
                return null;
            }

            if (includeSummary)
            {
                return new
                {
                    effort,
                    summary = "auto"
                };
            }

            return new
            {
                effort
            };
        }

        /// <summary>
        /// Only reasoning summary and reasoning text statuses are written to the log; lifecycle and
        /// other sources are skipped.
        /// </summary>
        private static void LogStreamingReasoningStatus(ProviderStreamEventSource source, string normalizedText)
        {
            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                return;
            }

            if (source != ProviderStreamEventSource.ReasoningSummary
                && source != ProviderStreamEventSource.ReasoningText)
            {
                return;
            }

            SkipperAgentLog.Info(
                "OpenAI streaming reasoning " +
                (source == ProviderStreamEventSource.ReasoningSummary ? "summary" : "text") +
                ": " + normalizedText);
        }

        /// <summary>
        /// The system prompt comes first when present. A non-empty conversation replaces UserPrompt
        /// entirely, and its null or blank messages are dropped. Without a conversation, UserPrompt
        /// is sent as one user message, or an empty one when it is null.
        /// </summary>
        private static object[] BuildInput(ProviderTextRequest request)
        {
            System.Collections.Generic.List<object> input = new System.Collections.Generic.List<object>();

            if (!string.IsNullOrWhiteSpace(request?.SystemPrompt))
            {
                input.Add(CreateInputMessage("system", request.SystemPrompt));
            }

            if (request?.Conversation != null && request.Conversation.Count > 0)
            {
                input.AddRange(request.Conversation
                    .Where(message => message != null && !string.IsNullOrWhiteSpace(message.Text))
                    .Select(message => CreateInputMessage(MapRole(message.Role), message.Text, message.Phase)));
            }
            else
            {
                input.Add(CreateInputMessage("user", request?.UserPrompt ?? string.Empty));
            }

            return input.ToArray();
        }

        /// <summary>
        /// Assistant turns are replayed as completed output_text messages with empty annotations.
        /// All other roles send input_text. Phase is passed through and may be null.
        /// </summary>
        private static object CreateInputMessage(string role, string text, string phase = null)
        {
            if (string.Equals(role, "assistant", StringComparison.Ordinal))
            {
                return new
                {
                    role,
                    phase,
                    status = "completed",
                    type = "message",
                    content = new object[]
                    {
                        new
                        {
                            type = "output_text",
                            text = text ?? string.Empty,
                            annotations = new object[0]
                        }
                    }
                };
            }

            return new
            {
                role,
                phase,
                type = "message",
                content = new object[]
                {
                    new
                    {
                        type = "input_text",
                        text = text ?? string.Empty
                    }
                }
            };
        }

        /// <summary>
        /// Any role other than Assistant or Developer is sent as "user".
        /// </summary>
        private static string MapRole(ProviderConversationMessageRole role)
        {
            switch (role)
            {
                case ProviderConversationMessageRole.Assistant:
                    return "assistant";
                case ProviderConversationMessageRole.Developer:
                    return "developer";
                default:
                    return "user";
            }
        }

        /// <summary>
        /// Auto is treated as Balanced. Example: Fast gives "none" for "gpt-5.1" but "minimal" for
        /// "gpt-5"; High gives "high"; anything else gives "medium".
        /// </summary>
        private static string MapEffort(string model, ReasoningProfile reasoningProfile)
        {
            ReasoningProfile effectiveProfile = reasoningProfile == ReasoningProfile.Auto
                ? ReasoningProfile.Balanced
                : reasoningProfile;
            bool supportsNone = SupportsReasoningNone(model);
            switch (effectiveProfile)
            {
                case ReasoningProfile.Fast:
                    return supportsNone ? "none" : "minimal";
                case ReasoningProfile.High:
                    return "high";
                case ReasoningProfile.Balanced:
                default:
                    return "medium";
            }
        }

        /// <summary>
        /// Example: "GPT-5.2-pro" is accepted after lowercasing, while "gpt-5.1-chat-latest" is
        /// rejected because it fails SupportsReasoningParameter first.
        /// </summary>
        private static bool SupportsReasoningNone(string model)
        {
            if (!SupportsReasoningParameter(model))
            {
                return false;
            }

            string normalizedModel = (model ?? string.Empty).Trim().ToLowerInvariant();
            return normalizedModel.StartsWith("gpt-5.1", StringComparison.Ordinal)
                || normalizedModel.StartsWith("gpt-5.2", StringComparison.Ordinal)
                || normalizedModel.StartsWith("gpt-5.4", StringComparison.Ordinal);
        }

        /// <summary>
        /// Matching is on the trimmed, lowercased name. Example: " GPT-5 " passes, while "gpt-4o"
        /// and any name ending in "-chat-latest" do not.
        /// </summary>
        private static bool SupportsReasoningParameter(string model)
        {
            string normalizedModel = (model ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalizedModel))
            {
                return false;
            }

            if (normalizedModel.EndsWith("-chat-latest", StringComparison.Ordinal))
            {
                return false;
            }

            return normalizedModel.StartsWith("gpt-5", StringComparison.Ordinal);
        }

        /// <summary>
        /// The top-level output_text is used when it is present. Otherwise the text of every
        /// content item under every output item is collected in order and joined by
        /// JoinNonEmptyText.
        /// </summary>
        private static string ExtractOutputText(JObject root)
        {
            if (root == null)
            {
                return null;
            }

            string outputText = JsonApiPayloadReader.GetString(root, "output_text");
            if (!string.IsNullOrWhiteSpace(outputText))
            {
                return outputText;
            }

            List<string> fragments = new List<string>();
            foreach (JToken output in JsonApiPayloadReader.Enumerate(JsonApiPayloadReader.GetValue(root, "output")))
            {
                foreach (JToken content in JsonApiPayloadReader.Enumerate(JsonApiPayloadReader.GetValue(JsonApiPayloadReader.AsDictionary(output), "content")))
                {
                    string text = JsonApiPayloadReader.GetString(JsonApiPayloadReader.AsDictionary(content), "text");
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        fragments.Add(text);
                    }
                }
            }

            return JsonApiPayloadReader.JoinNonEmptyText(fragments);
        }

        /// <summary>
        /// The text is looked for in three places, in order: a delta string, then a text string,
        /// then a text object's value field.
        /// </summary>
        private static string ReadStreamEventText(JObject eventRoot)
        {
            if (eventRoot == null)
            {
                return null;
            }

            string delta = JsonApiPayloadReader.GetString(eventRoot, "delta");
            if (!string.IsNullOrWhiteSpace(delta))
            {
                return delta;
            }

            string text = JsonApiPayloadReader.GetString(eventRoot, "text");
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            return JsonApiPayloadReader.GetString(
                JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(eventRoot, "text")),
                "value");
        }

        /// <summary>
        /// Blank fragments are skipped so they do not change the accumulated reasoning text.
        /// </summary>
        private static void AppendIfPresent(StringBuilder builder, string value)
        {
            if (builder == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            builder.Append(value);
        }

        /// <summary>
        /// Runs of whitespace, including newlines, become single spaces before trimming. Example:
        /// "a\n\n  b" gives "a b". A 200-character result becomes its first 117 characters plus
        /// "...", exactly 120.
        /// </summary>
        private static string NormalizeStatusText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            StringBuilder builder = new StringBuilder(text.Length);
            bool previousWasWhitespace = false;
            for (int index = 0; index < text.Length; index++)
            {
                char current = text[index];
                if (char.IsWhiteSpace(current))
                {
                    if (!previousWasWhitespace)
                    {
                        builder.Append(' ');
                        previousWasWhitespace = true;
                    }
                    continue;
                }

                builder.Append(current);
                previousWasWhitespace = false;
            }

            string normalized = builder.ToString().Trim();
            if (normalized.Length <= 120)
            {
                return normalized;
            }

            return normalized.Substring(0, 117) + "...";
        }

        /// <summary>
        /// Maps input, output and total tokens onto prompt, completion and total counts. Null means
        /// the body had no usage object.
        /// </summary>
        private static ProviderUsage ReadUsage(JObject root)
        {
            JObject usage = JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(root, "usage"));
            if (usage == null)
            {
                return null;
            }

            return new ProviderUsage
            {
                PromptTokenCount = JsonApiPayloadReader.GetInt32(usage, "input_tokens"),
                CompletionTokenCount = JsonApiPayloadReader.GetInt32(usage, "output_tokens"),
                TotalTokenCount = JsonApiPayloadReader.GetInt32(usage, "total_tokens")
            };
        }

        /// <summary>
        /// A private copy of the three token counts, used only to carry them from ReadUsage into
        /// the result.
        /// </summary>
        private sealed class ProviderUsage
        {
            public int? PromptTokenCount { get; set; }
            public int? CompletionTokenCount { get; set; }
            public int? TotalTokenCount { get; set; }
        }
    }
}
