/*
 * Answers the read_transcript_event tool call. It checks the tool name, takes a positive id from
 * the call's JSON arguments, loads that row through the transcript event repository and returns
 * its stored columns as one JSON object. A wrong tool name, a bad id or a missing row comes back
 * as a failed result rather than as an exception. Such a result's output is a JSON object with a
 * single message field. The work runs synchronously and the method hands back an already completed
 * task. A missing row is logged as a warning and a hit as an informational line.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    public sealed class TranscriptEventToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// Set once by a constructor and never null; the parameterless constructor creates its own
        /// repository.
        /// </summary>
        private readonly TranscriptEventRepository transcriptEventRepository;

        public TranscriptEventToolExecutor()
            : this(new TranscriptEventRepository())
        {
        }

        public TranscriptEventToolExecutor(TranscriptEventRepository transcriptEventRepository)
        {
            this.transcriptEventRepository = transcriptEventRepository ?? throw new ArgumentNullException(nameof(transcriptEventRepository));
        }

        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // Cancellation is checked only on entry; once past this point the lookup runs to
            // completion regardless of the token.
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // The comparison ignores case, so READ_TRANSCRIPT_EVENT is accepted. A success result
            // reports the lowercase name, while a failure echoes the name as the caller sent it.
            if (!string.Equals(toolCall.Tool, "read_transcript_event", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(CreateFailure(
                    toolCall,
                    "Unsupported tool request.",
                    "This executor only supports read_transcript_event."));
            }

            // The parser's validation message becomes the failure's output text, so the caller
            // learns which rule the id broke.
            if (!TryParseTranscriptEventId(toolCall.Arguments, out var transcriptEventId, out var validationMessage))
            {
                return Task.FromResult(CreateFailure(
                    toolCall,
                    "Transcript recall request was invalid.",
                    validationMessage));
            }

            // A null return means no row has that id; it is reported as a failure result instead
            // of an exception.
            var transcriptEvent = transcriptEventRepository.ReadById(transcriptEventId);
            if (transcriptEvent == null)
            {
                SkipperAgentLog.Warn(
                    "Transcript recall returned no row. " +
                    "TranscriptEventId=" + transcriptEventId.ToString(CultureInfo.InvariantCulture) + ".");
                return Task.FromResult(CreateFailure(
                    toolCall,
                    "Transcript event was not found.",
                    "No transcript row exists for transcript_event_id=" + transcriptEventId.ToString(CultureInfo.InvariantCulture) + "."));
            }

            SkipperAgentLog.Info(
                "Transcript recall succeeded. " +
                "TranscriptEventId=" + transcriptEventId.ToString(CultureInfo.InvariantCulture) + ", " +
                "EventKind=" + transcriptEvent.EventKind + ".");
            // Field names are snake_case. event_kind goes through ToStorageValue, while
            // surface_kind uses the enum's own name (Explorer, not explorer) and is null when the
            // event has none. created_at_utc uses the round-trip O format with invariant culture.
            var result = new AgentToolResult
            {
                CallId = toolCall.CallId,
                Tool = "read_transcript_event",
                Success = true,
                ResultSummary = "Loaded transcript event " + transcriptEventId.ToString(CultureInfo.InvariantCulture) + ".",
                OutputText = JsonSerialization.Serialize(new
                {
                    transcript_event_id = transcriptEvent.TranscriptEventId,
                    event_kind = ToStorageValue(transcriptEvent.EventKind),
                    visibility = transcriptEvent.Visibility,
                    surface_kind = transcriptEvent.SurfaceKind?.ToString(),
                    window_handle = transcriptEvent.WindowHandle,
                    item_identity_key = transcriptEvent.ItemIdentityKey,
                    item_entry_id = transcriptEvent.ItemEntryId,
                    subject = transcriptEvent.Subject,
                    sender_display_name = transcriptEvent.SenderDisplayName,
                    display_text = transcriptEvent.DisplayText,
                    content_text = transcriptEvent.ContentText,
                    payload_json = transcriptEvent.PayloadJson,
                    outlook_context_json = transcriptEvent.OutlookContextJson,
                    token_count_estimate = transcriptEvent.TokenCountEstimate,
                    prompt_token_count = transcriptEvent.PromptTokenCount,
                    completion_token_count = transcriptEvent.CompletionTokenCount,
                    total_token_count = transcriptEvent.TotalTokenCount,
                    created_at_utc = transcriptEvent.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture)
                })
            };

            return Task.FromResult(result);
        }

        /// <summary>
        /// transcript_event_id is looked up first, and id only when that key is absent. A
        /// transcript_event_id holding JSON null is a Null-typed token, not a C# null, so it does
        /// not fall back to id and is rejected. Null arguments make both lookups null and fail the
        /// same way.
        /// </summary>
        private static bool TryParseTranscriptEventId(JObject arguments, out long transcriptEventId, out string validationMessage)
        {
            transcriptEventId = 0;
            validationMessage = null;

            var argumentToken =
                arguments?["transcript_event_id"] ??
                arguments?["id"];

            if (argumentToken == null || argumentToken.Type == JTokenType.Null)
            {
                validationMessage = "The read_transcript_event tool requires arguments.transcript_event_id as a positive integer.";
                return false;
            }

            switch (argumentToken.Type)
            {
                // Only integer tokens and strings are accepted; a float such as 12.0 or a boolean
                // reaches the default branch and fails.
                case JTokenType.Integer:
                    transcriptEventId = argumentToken.Value<long>();
                    break;

                case JTokenType.String:
                    // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "
                    // 42 " parses to 42, and "-5" parses and is then rejected below.
                    if (!long.TryParse(argumentToken.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out transcriptEventId))
                    {
                        validationMessage = "The transcript_event_id value must be a whole number.";
                        return false;
                    }
                    break;

                default:
                    validationMessage = "The transcript_event_id value must be a whole number.";
                    return false;
            }

            // Zero and negatives are rejected after parsing, e.g. 0 or "-3".
            if (transcriptEventId <= 0)
            {
                validationMessage = "The transcript_event_id value must be greater than zero.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tolerates a null call by leaving CallId and Tool null. The summary is the short text,
        /// and the detail goes into OutputText as {"message": ...}.
        /// </summary>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string outputText)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    message = outputText
                })
            };
        }

        /// <summary>
        /// Maps each kind to its lowercase storage spelling. A value outside the enum falls back to
        /// its number, e.g. (TranscriptEventKind)9 gives "9".
        /// </summary>
        private static string ToStorageValue(TranscriptEventKind value)
        {
            switch (value)
            {
                case TranscriptEventKind.System:
                    return "system";
                case TranscriptEventKind.User:
                    return "user";
                case TranscriptEventKind.Assistant:
                    return "assistant";
                case TranscriptEventKind.Tool:
                    return "tool";
                case TranscriptEventKind.Clear:
                    return "clear";
                case TranscriptEventKind.ContextUpdate:
                    return "context_update";
                default:
                    return value.ToString();
            }
        }
    }
}
