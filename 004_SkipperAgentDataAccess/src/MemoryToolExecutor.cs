/*
 * Runs the memory lookup tools against local repositories for mail, transcript events and
 * learnings, and answers synchronously through Task.FromResult. ExecuteAsync matches the tool name
 * case-insensitively. read_mail_memory loads one mail row by id. search_memory takes an optional
 * mode argument and uses the legacy JSON key names. search_memory_text, search_memory_semantic and
 * search_memory_hybrid take their mode from the tool name and reject a mode argument. A search
 * collects hits from each source the kind allows and gives each source its own score band. It then
 * sorts, keeps the top K and inlines mail bodies under one character budget per call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Executes agent-visible memory and transcript lookup tools against the local agent store.
    /// </summary>
    public sealed class MemoryToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// DefaultTopK applies when top_k is absent or cannot be parsed, and MaximumTopK is the
        /// upper clamp for any requested value.
        /// </summary>
        private const int DefaultTopK = 10;
        private const int MaximumTopK = 20;
        /// <summary>
        /// Each mail body is capped at 5000 characters and the whole response at 20000, so at most
        /// four full-length bodies can be inlined per search.
        /// </summary>
        private const int InlineMailBodyCharacterLimit = 5000;
        private const int InlineMailBodyTotalCharacterLimit = InlineMailBodyCharacterLimit * 4;
        private readonly MailMemoryRepository _mailMemoryRepository;
        private readonly TranscriptEventRepository _transcriptEventRepository;
        private readonly LearningRepository _learningRepository;

        /// <summary>
        /// Creates a new memory tool executor.
        /// </summary>
        public MemoryToolExecutor()
            : this(new MailMemoryRepository(), new TranscriptEventRepository(), new LearningRepository())
        {
        }

        /// <summary>
        /// Creates a new memory tool executor with explicit repositories.
        /// </summary>
        /// <param name="mailMemoryRepository">Mail memory repository.</param>
        /// <param name="transcriptEventRepository">Transcript repository.</param>
        /// <param name="learningRepository">Learning repository.</param>
        public MemoryToolExecutor(
            MailMemoryRepository mailMemoryRepository,
            TranscriptEventRepository transcriptEventRepository,
            LearningRepository learningRepository)
        {
            // All three repositories are required. The parameterless constructor supplies default
            // instances, and this constructor lets callers inject their own.
            _mailMemoryRepository = mailMemoryRepository ?? throw new ArgumentNullException(nameof(mailMemoryRepository));
            _transcriptEventRepository = transcriptEventRepository ?? throw new ArgumentNullException(nameof(transcriptEventRepository));
            _learningRepository = learningRepository ?? throw new ArgumentNullException(nameof(learningRepository));
        }

        /// <inheritdoc />
        public Task<AgentToolResult> ExecuteAsync(
            AgentToolCall toolCall,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked only here at entry. The repository calls that follow run
            // synchronously and never see the token.
            cancellationToken.ThrowIfCancellationRequested();

            // A null call throws instead of producing a failure result. Every later problem comes
            // back as a result with Success set to false.
            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            if (string.Equals(toolCall.Tool, "read_mail_memory", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(ExecuteReadMailMemory(toolCall));
            }

            if (string.Equals(toolCall.Tool, "search_memory", StringComparison.OrdinalIgnoreCase))
            {
                // The generic tool starts in keyword mode but lets the caller override it. Its
                // output uses the query/kind/mode key names.
                return Task.FromResult(ExecuteSearchMemory(toolCall, defaultMode: "keyword", allowModeArgument: true, useLegacyOutput: true));
            }

            if (IsExplicitMemorySearchTool(toolCall.Tool))
            {
                // The explicit tools fix the mode from their name and emit the
                // scope/output_kind/output_mode key names instead.
                return Task.FromResult(ExecuteSearchMemory(toolCall, ResolveSearchMode(toolCall.Tool), allowModeArgument: false, useLegacyOutput: false));
            }

            // An unknown tool name is reported as a failure result, not an exception, so the agent
            // loop can keep going.
            return Task.FromResult(CreateFailure(
                toolCall,
                "Unsupported memory tool request.",
                "This executor only supports read_mail_memory, search_memory_text, search_memory_semantic, and search_memory_hybrid."));
        }

        private AgentToolResult ExecuteReadMailMemory(AgentToolCall toolCall)
        {
            // The id may also arrive under the generic "id" key. It must be a positive whole
            // number, given either as a JSON integer or as a numeric string.
            if (!TryGetPositiveInt64(toolCall.Arguments, "mail_memory_id", out long mailMemoryId, out string validationMessage))
            {
                return CreateFailure(toolCall, "Mail memory lookup request was invalid.", validationMessage);
            }

            // A null return means no row has this id, and that case is turned into a failure
            // result instead of an empty success.
            MailMemoryRecord mailMemoryRecord = _mailMemoryRepository.ReadById(mailMemoryId);
            if (mailMemoryRecord == null)
            {
                return CreateFailure(
                    toolCall,
                    "Mail memory row was not found.",
                    "No mail-memory row exists for mail_memory_id=" + mailMemoryId.ToString(CultureInfo.InvariantCulture) + ".");
            }

            // All timestamps are written in the round-trip "O" format with the invariant culture,
            // so the output does not depend on the host locale.
            return new AgentToolResult
            {
                CallId = toolCall.CallId,
                Tool = toolCall.Tool,
                Success = true,
                ResultSummary = "Loaded mail memory " + mailMemoryId.ToString(CultureInfo.InvariantCulture) + ".",
                OutputText = JsonSerialization.Serialize(new
                {
                    mail_memory_id = mailMemoryRecord.MailMemoryId,
                    origin = mailMemoryRecord.Origin,
                    store_id = mailMemoryRecord.StoreId,
                    folder_id = mailMemoryRecord.FolderId,
                    folder_path = mailMemoryRecord.FolderPath,
                    entry_id = mailMemoryRecord.EntryId,
                    search_key = mailMemoryRecord.SearchKey,
                    conversation_id = mailMemoryRecord.ConversationId,
                    conversation_index = mailMemoryRecord.ConversationIndex,
                    message_class = mailMemoryRecord.MessageClass,
                    message_date_utc = mailMemoryRecord.MessageDateUtc.ToString("O", CultureInfo.InvariantCulture),
                    internet_message_id = mailMemoryRecord.InternetMessageId,
                    sender = mailMemoryRecord.Sender,
                    recipients = mailMemoryRecord.Recipients,
                    subject = mailMemoryRecord.Subject,
                    body = mailMemoryRecord.Body,
                    has_attachments = mailMemoryRecord.HasAttachments,
                    created_utc = mailMemoryRecord.CreatedUtc.ToString("O", CultureInfo.InvariantCulture),
                    updated_utc = mailMemoryRecord.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture),
                }),
            };
        }

        private AgentToolResult ExecuteSearchMemory(
            AgentToolCall toolCall,
            string defaultMode,
            bool allowModeArgument,
            bool useLegacyOutput)
        {
            // A query made only of whitespace counts as missing, because the required-string check
            // rejects blank values.
            if (!TryGetRequiredString(toolCall.Arguments, "query", out string query, out string validationMessage))
            {
                return CreateFailure(toolCall, "Memory search request was invalid.", validationMessage);
            }

            string mode = defaultMode;
            // Passing a mode to an explicit tool is rejected, not ignored. The error message
            // points the caller to the tool that matches the mode it wanted.
            if (toolCall.Arguments?["mode"] != null)
            {
                if (!allowModeArgument)
                {
                    return CreateFailure(
                        toolCall,
                        "Memory search request was invalid.",
                        "Do not pass mode. Use search_memory_text, search_memory_semantic, or search_memory_hybrid.");
                }

                try
                {
                    // A blank mode falls back to the default. An unknown mode makes NormalizeMode
                    // throw InvalidOperationException, which is turned into a validation failure
                    // just below.
                    mode = NormalizeMode(ReadOptionalString(toolCall.Arguments, "mode")) ?? defaultMode;
                }
                catch (InvalidOperationException ex)
                {
                    return CreateFailure(toolCall, "Memory search request was invalid.", ex.Message);
                }
            }

            string kind;
            try
            {
                // When kind is absent it becomes "any", which searches knowledge, both mail
                // origins and chat.
                kind = NormalizeKind(ReadOptionalString(toolCall.Arguments, "kind")) ?? "any";
            }
            catch (InvalidOperationException ex)
            {
                return CreateFailure(toolCall, "Memory search request was invalid.", ex.Message);
            }
            // The clamp keeps topK between 1 and 20. For example, top_k=50 gives 20, top_k=0 or -3
            // gives 1, and top_k="abc" gives the default 10.
            int topK = Math.Max(1, Math.Min(ReadOptionalInt32(toolCall.Arguments, "top_k") ?? DefaultTopK, MaximumTopK));
            var hits = new List<SearchMemoryHit>();

            // Each source over-fetches candidates, because the merged list is cut back to topK
            // after sorting. Knowledge scores start at 400 and drop by one per rank. If each
            // repository returns no more than it was asked for, knowledge hits (at least 361)
            // always outrank mail (at most 301), and mail (at least 241) always outrank chat (at
            // most 200).
            if (string.Equals(kind, "knowledge", StringComparison.OrdinalIgnoreCase) || string.Equals(kind, "any", StringComparison.OrdinalIgnoreCase))
            {
                IReadOnlyList<LearningRecord> learningRecords = _learningRepository.SearchActive(query, topK * 2);
                for (int index = 0; index < learningRecords.Count; index++)
                {
                    LearningRecord learningRecord = learningRecords[index];
                    hits.Add(new SearchMemoryHit
                    {
                        SourceKind = "knowledge",
                        Score = 400 - index,
                        Title = string.IsNullOrWhiteSpace(learningRecord.DisplayName) ? learningRecord.Name : learningRecord.DisplayName,
                        Snippet = BuildLearningSnippet(learningRecord),
                        OccurredUtc = learningRecord.UpdatedAtUtc,
                        FollowUp = "read_learning(\"" + learningRecord.Name + "\")",
                        Payload = new
                        {
                            learning_id = learningRecord.LearningId,
                            name = learningRecord.Name,
                            display_name = learningRecord.DisplayName,
                            learning_kind = learningRecord.LearningKind,
                        },
                    });
                }
            }

            if (string.Equals(kind, "sent", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "received", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "any", StringComparison.OrdinalIgnoreCase))
            {
                // A null origin leaves the mail search unfiltered. Otherwise "sent" or "received"
                // is passed through as the filter.
                string mailOrigin = string.Equals(kind, "any", StringComparison.OrdinalIgnoreCase) ? null : kind;
                // Mail is the only source that receives the retrieval mode, so the knowledge and
                // chat searches behave the same whatever mode was chosen.
                IReadOnlyList<MailMemoryRecord> mailRecords = _mailMemoryRepository.Search(
                    query,
                    mailOrigin,
                    topK * 3,
                    retrievalMode: mode);
                for (int index = 0; index < mailRecords.Count; index++)
                {
                    MailMemoryRecord mailRecord = mailRecords[index];
                    hits.Add(new SearchMemoryHit
                    {
                        SourceKind = string.Equals(mailRecord.Origin, "sent", StringComparison.OrdinalIgnoreCase) ? "mail_sent" : "mail_received",
                        Score = 300 - index + CalculateRecencyBonus(mailRecord.MessageDateUtc),
                        Title = BuildMailTitle(mailRecord),
                        Snippet = BuildMailSnippet(mailRecord),
                        MailBody = mailRecord.Body,
                        OccurredUtc = mailRecord.MessageDateUtc,
                        FollowUp = "read_mail_memory(" + mailRecord.MailMemoryId.ToString(CultureInfo.InvariantCulture) + ")",
                        Payload = new
                        {
                            mail_memory_id = mailRecord.MailMemoryId,
                            origin = mailRecord.Origin,
                            subject = mailRecord.Subject,
                            sender = mailRecord.Sender,
                            folder_path = mailRecord.FolderPath,
                        },
                    });
                }
            }

            if (string.Equals(kind, "chat", StringComparison.OrdinalIgnoreCase) || string.Equals(kind, "any", StringComparison.OrdinalIgnoreCase))
            {
                // Chat hits take the lowest band, 200 minus their rank, below every mail and
                // knowledge hit.
                IReadOnlyList<TranscriptEventRecord> transcriptRecords = _transcriptEventRepository.Search(query, topK * 2);
                for (int index = 0; index < transcriptRecords.Count; index++)
                {
                    TranscriptEventRecord transcriptRecord = transcriptRecords[index];
                    hits.Add(new SearchMemoryHit
                    {
                        SourceKind = "chat",
                        Score = 200 - index,
                        Title = BuildTranscriptTitle(transcriptRecord),
                        Snippet = BuildTranscriptSnippet(transcriptRecord),
                        OccurredUtc = transcriptRecord.CreatedAtUtc,
                        FollowUp = "read_transcript_event(" + transcriptRecord.TranscriptEventId.ToString(CultureInfo.InvariantCulture) + ")",
                        Payload = new
                        {
                            transcript_event_id = transcriptRecord.TranscriptEventId,
                            event_kind = transcriptRecord.EventKind.ToString(),
                            subject = transcriptRecord.Subject,
                        },
                    });
                }
            }

            // Equal scores are ordered newest first. A hit with no timestamp counts as
            // DateTime.MinValue and sorts last among its ties.
            List<SearchMemoryHit> boundedHits = hits
                .OrderByDescending(hit => hit.Score)
                .ThenByDescending(hit => hit.OccurredUtc ?? DateTime.MinValue)
                .Take(topK)
                .ToList();

            // The budget is shared across results in rank order, so higher-ranked mail hits use it
            // up first and later ones may get only metadata.
            int remainingInlineBodyCharacters = InlineMailBodyTotalCharacterLimit;
            var results = new List<object>();
            for (int index = 0; index < boundedHits.Count; index++)
            {
                SearchMemoryHit hit = boundedHits[index];
                // Non-mail hits get a null inlineBody, so all five body fields for them come out
                // null.
                InlineMailBody inlineBody = BuildInlineMailBody(hit, ref remainingInlineBodyCharacters);
                results.Add(new
                {
                    source_kind = hit.SourceKind,
                    score = Math.Round(hit.Score, 3),
                    title = hit.Title,
                    snippet = hit.Snippet,
                    body = inlineBody?.Body,
                    body_character_count = inlineBody?.BodyCharacterCount,
                    returned_body_character_count = inlineBody?.ReturnedCharacterCount,
                    body_truncated = inlineBody?.Truncated,
                    body_omitted_reason = inlineBody?.OmittedReason,
                    occurred_utc = hit.OccurredUtc?.ToString("O", CultureInfo.InvariantCulture),
                    follow_up = hit.FollowUp,
                    payload = hit.Payload,
                });
            }

            // Both shapes carry the same data. Only the top-level key names differ between the
            // generic tool and the explicit ones.
            string outputText = useLegacyOutput
                ? JsonSerialization.Serialize(new
                {
                    query,
                    kind,
                    mode,
                    results,
                })
                : JsonSerialization.Serialize(new
                {
                    scope = query,
                    output_kind = kind,
                    output_mode = mode,
                    results,
                });

            return new AgentToolResult
            {
                CallId = toolCall.CallId,
                Tool = toolCall.Tool,
                Success = true,
                ResultSummary = "Found " + boundedHits.Count.ToString(CultureInfo.InvariantCulture) + " memory result(s).",
                OutputText = outputText,
            };
        }

        /// <summary>
        /// A date whose Kind is not Utc is converted with ToUniversalTime, which treats Unspecified
        /// as local time. The bonus falls in a straight line from 1 today to 0 at 90 days old. For
        /// example, 45 days old gives (90-45)/90 = 0.5. A future date counts as 0 days old and gets
        /// the full 1.
        /// </summary>
        private static double CalculateRecencyBonus(DateTime occurredUtc)
        {
            DateTime utcValue = occurredUtc.Kind == DateTimeKind.Utc ? occurredUtc : occurredUtc.ToUniversalTime();
            double elapsedDays = Math.Max(0, (DateTime.UtcNow - utcValue).TotalDays);
            double cappedDays = Math.Min(elapsedDays, 90);
            return Math.Max(0, 90 - cappedDays) / 90;
        }

        /// <summary>
        /// This returns null for non-mail hits and empty bodies, and reduces the shared budget
        /// through ref. For example, with four 8000-character bodies each takes 5000 and the budget
        /// reaches 0, so a fifth mail hit gets only metadata with the reason
        /// "inline_body_budget_exhausted".
        /// </summary>
        private static InlineMailBody BuildInlineMailBody(SearchMemoryHit hit, ref int remainingInlineBodyCharacters)
        {
            if (hit == null || !IsMailSourceKind(hit.SourceKind) || string.IsNullOrEmpty(hit.MailBody))
            {
                return null;
            }

            int bodyCharacterCount = hit.MailBody.Length;
            if (remainingInlineBodyCharacters <= 0)
            {
                return new InlineMailBody
                {
                    BodyCharacterCount = bodyCharacterCount,
                    ReturnedCharacterCount = 0,
                    Truncated = true,
                    OmittedReason = "inline_body_budget_exhausted",
                };
            }

            // The amount taken is the smallest of the body length, the per-body cap and what
            // remains of the budget. With 1200 left and a 3000-character body, 1200 characters are
            // returned and Truncated is true.
            int returnedCharacterCount = Math.Min(
                bodyCharacterCount,
                Math.Min(InlineMailBodyCharacterLimit, remainingInlineBodyCharacters));
            // The budget is charged for characters taken from the source, not counting the "..."
            // suffix added below.
            remainingInlineBodyCharacters -= returnedCharacterCount;

            // A cut body has its trailing whitespace trimmed and "..." appended, so the returned
            // text length can differ from ReturnedCharacterCount.
            string body = returnedCharacterCount == bodyCharacterCount
                ? hit.MailBody
                : hit.MailBody.Substring(0, returnedCharacterCount).TrimEnd() + "...";

            return new InlineMailBody
            {
                Body = body,
                BodyCharacterCount = bodyCharacterCount,
                ReturnedCharacterCount = returnedCharacterCount,
                Truncated = returnedCharacterCount < bodyCharacterCount,
            };
        }

        /// <summary>
        /// This check decides which hits are eligible for an inline body. It has to match the
        /// SourceKind values assigned when mail hits are built.
        /// </summary>
        private static bool IsMailSourceKind(string sourceKind)
        {
            return string.Equals(sourceKind, "mail_sent", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sourceKind, "mail_received", StringComparison.OrdinalIgnoreCase);
        }

        private static string BuildMailTitle(MailMemoryRecord record)
        {
            // A missing or blank subject becomes "(no subject)", and a null origin shows as
            // "mail", for example "[mail] (no subject)".
            string subject = string.IsNullOrWhiteSpace(record?.Subject) ? "(no subject)" : record.Subject.Trim();
            return "[" + (record?.Origin ?? "mail") + "] " + subject;
        }

        private static string BuildMailSnippet(MailMemoryRecord record)
        {
            // The sender is put before the first non-blank of body, recipients, folder path and
            // subject. The combined text is flattened and capped at 280 characters.
            string sender = record?.Sender;
            string text = FirstNonEmpty(
                record?.Body,
                record?.Recipients,
                record?.FolderPath,
                record?.Subject);
            return TrimSnippet((sender == null ? string.Empty : sender + " | ") + text, 280);
        }

        private static string BuildLearningSnippet(LearningRecord record)
        {
            // The learning snippet prefers the summary, then the prompt context text, then the
            // detail text, capped at 260 characters.
            return TrimSnippet(
                FirstNonEmpty(
                    record?.SummaryText,
                    record?.PromptContextText,
                    record?.DetailText),
                260);
        }

        private static string BuildTranscriptTitle(TranscriptEventRecord record)
        {
            // A null record gives "event". A blank subject drops the ": subject" part, so the
            // title reads "[chat] " followed by the event kind alone.
            string eventKind = record?.EventKind.ToString() ?? "event";
            string subject = string.IsNullOrWhiteSpace(record?.Subject) ? null : record.Subject.Trim();
            return subject == null
                ? "[chat] " + eventKind
                : "[chat] " + eventKind + ": " + subject;
        }

        private static string BuildTranscriptSnippet(TranscriptEventRecord record)
        {
            // The transcript snippet prefers the memory summary, then the display text, then the
            // raw content, capped at 240 characters.
            return TrimSnippet(
                FirstNonEmpty(
                    record?.MemorySummaryText,
                    record?.DisplayText,
                    record?.ContentText),
                240);
        }

        /// <summary>
        /// The result is the first value that is not null or whitespace, trimmed. If there is none
        /// the result is the empty string, never null, so callers can concatenate it safely.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            for (int index = 0; index < values.Length; index++)
            {
                string value = values[index];
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        private static string TrimSnippet(string value, int maxLength)
        {
            // CRLF pairs are replaced before single newlines so that each line break becomes one
            // space, not two.
            string normalized = string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Replace("\r\n", "\n").Replace('\n', ' ').Trim();
            if (normalized.Length <= maxLength)
            {
                return normalized;
            }

            // A cut keeps maxLength minus 3 characters, trims them and appends "...", so the
            // result never exceeds maxLength. For 280, the first 277 characters are kept.
            return normalized.Substring(0, Math.Max(0, maxLength - 3)).TrimEnd() + "...";
        }

        /// <summary>
        /// The value is trimmed by ReadOptionalString. Null, empty and whitespace-only values all
        /// fail with the same "is required" message.
        /// </summary>
        private static bool TryGetRequiredString(JObject arguments, string propertyName, out string value, out string validationMessage)
        {
            value = ReadOptionalString(arguments, propertyName);
            validationMessage = null;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            validationMessage = "The " + propertyName + " argument is required.";
            return false;
        }

        private static bool TryGetPositiveInt64(JObject arguments, string propertyName, out long value, out string validationMessage)
        {
            value = 0;
            validationMessage = null;
            // When the named property is absent, the generic "id" key is used instead, so either
            // spelling works.
            JToken token = arguments?[propertyName] ?? arguments?["id"];
            if (token == null || token.Type == JTokenType.Null)
            {
                validationMessage = "The " + propertyName + " argument is required.";
                return false;
            }

            // Only JSON integers and numeric strings parsed with the invariant culture are
            // accepted. Floats, booleans and other token types are rejected as not whole numbers.
            switch (token.Type)
            {
                case JTokenType.Integer:
                    value = token.Value<long>();
                    break;
                case JTokenType.String:
                    if (!long.TryParse(token.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    {
                        validationMessage = "The " + propertyName + " value must be a whole number.";
                        return false;
                    }

                    break;
                default:
                    validationMessage = "The " + propertyName + " value must be a whole number.";
                    return false;
            }

            // Zero and negative ids are rejected after parsing, so a string like "0" fails here
            // and not in the parse step.
            if (value <= 0)
            {
                validationMessage = "The " + propertyName + " value must be greater than zero.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Blank strings become null so they count as absent. Non-string scalars are converted with
        /// the invariant culture, for example 5 becomes "5".
        /// </summary>
        private static string ReadOptionalString(JObject arguments, string propertyName)
        {
            JToken token = arguments?[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.String)
            {
                string stringValue = token.Value<string>();
                return string.IsNullOrWhiteSpace(stringValue) ? null : stringValue.Trim();
            }

            return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture)?.Trim();
        }

        /// <summary>
        /// Any value that cannot be read as an int, including floats and non-numeric strings,
        /// returns null. The caller then falls back to DefaultTopK instead of failing.
        /// </summary>
        private static int? ReadOptionalInt32(JObject arguments, string propertyName)
        {
            JToken token = arguments?[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            switch (token.Type)
            {
                case JTokenType.Integer:
                    return token.Value<int>();
                case JTokenType.String:
                    return int.TryParse(token.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedValue)
                        ? parsedValue
                        : (int?)null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The value is lowercased before the check, so "Sent" is accepted as "sent". Null passes
        /// through so the caller can substitute "any", and an unknown kind throws
        /// InvalidOperationException, which the search method catches.
        /// </summary>
        private static string NormalizeKind(string value)
        {
            string normalizedValue = string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
            return normalizedValue == null
                || normalizedValue == "knowledge"
                || normalizedValue == "sent"
                || normalizedValue == "received"
                || normalizedValue == "chat"
                || normalizedValue == "any"
                    ? normalizedValue
                    : throw new InvalidOperationException("Unsupported memory search kind: " + normalizedValue + ".");
        }

        private static bool IsExplicitMemorySearchTool(string toolName)
        {
            return string.Equals(toolName, "search_memory_text", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "search_memory_semantic", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "search_memory_hybrid", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every name other than the text and semantic tools maps to "hybrid". This is correct only
        /// because the method is called after IsExplicitMemorySearchTool has matched the name.
        /// </summary>
        private static string ResolveSearchMode(string toolName)
        {
            if (string.Equals(toolName, "search_memory_text", StringComparison.OrdinalIgnoreCase))
            {
                return "keyword";
            }

            if (string.Equals(toolName, "search_memory_semantic", StringComparison.OrdinalIgnoreCase))
            {
                return "semantic";
            }

            return "hybrid";
        }

        /// <summary>
        /// Mode follows the same rules as kind: it is lowercased, null passes through, and an
        /// unknown value throws for the caller to turn into a validation failure.
        /// </summary>
        private static string NormalizeMode(string value)
        {
            string normalizedValue = string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
            return normalizedValue == null
                || normalizedValue == "keyword"
                || normalizedValue == "semantic"
                || normalizedValue == "hybrid"
                    ? normalizedValue
                    : throw new InvalidOperationException("Unsupported memory search mode: " + normalizedValue + ".");
        }

        /// <summary>
        /// A null tool call is tolerated here, leaving CallId and Tool null. The message is wrapped
        /// as a JSON object with a single "error" key.
        /// </summary>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string outputText)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new { error = outputText }),
            };
        }

        /// <summary>
        /// A source-neutral hit used only while merging and ranking. Payload holds an anonymous
        /// object, specific to each source, that is serialized unchanged into the result.
        /// </summary>
        private sealed class SearchMemoryHit
        {
            public string SourceKind { get; set; }

            public double Score { get; set; }

            public string Title { get; set; }

            public string Snippet { get; set; }

            public string MailBody { get; set; }

            public DateTime? OccurredUtc { get; set; }

            public string FollowUp { get; set; }

            public object Payload { get; set; }
        }

        /// <summary>
        /// Describes the body text inlined for one mail hit, or why it was left out. OmittedReason
        /// is set only when the shared budget was already used up.
        /// </summary>
        private sealed class InlineMailBody
        {
            public string Body { get; set; }

            public int BodyCharacterCount { get; set; }

            public int ReturnedCharacterCount { get; set; }

            public bool Truncated { get; set; }

            public string OmittedReason { get; set; }
        }
    }
}
