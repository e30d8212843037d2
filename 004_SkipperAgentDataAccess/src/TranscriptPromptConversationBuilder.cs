/*
 * Turns an ordered list of transcript event records into the conversation items for one model
 * prompt. Build wraps each user, assistant and context-update record in a candidate. The latest
 * context and latest user candidates are pinned, and item-scoped turns recorded under a different
 * item than the latest context are flagged for exclusion. It then adds an index of archived
 * contexts and an optional local-time note, and trims unpinned candidates newest-first against a
 * token limit. Next it adds a memory block of summaries for events not kept as raw turns, dropping
 * the oldest raw turns until the estimate fits. Last, it moves non-conversation messages ahead of
 * the memory block and the raw turns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Its only instance state is the parser; all other working data lives in locals of a Build
    /// call, so calls do not affect each other through this class.
    /// </summary>
    public sealed class TranscriptPromptConversationBuilder
    {
        /// <summary>
        /// Measured in characters of an assistant reply's VisibleText, not in tokens;
        /// ShouldCompactAssistantRecord compares against it with &gt;=.
        /// </summary>
        private const int AssistantReplyCompactionThreshold = 1200;
        /// <summary>
        /// Used when the options give no positive ConversationMemoryTokenBudget, including when the
        /// options are null.
        /// </summary>
        private const int DefaultConversationMemoryTokenBudget = 900;
        /// <summary>
        /// Caps the number of distinct archived contexts listed, counted after de-duplication.
        /// </summary>
        private const int RecentArchivedReferenceLimit = 10;
        private readonly AgentTurnResponseParser parser;

        public TranscriptPromptConversationBuilder()
            : this(new AgentTurnResponseParser())
        {
        }

        /// <summary>
        /// Lets a caller supply the parser that decodes persisted assistant payloads; a null parser
        /// throws immediately rather than failing later inside MapAssistantRecord.
        /// </summary>
        internal TranscriptPromptConversationBuilder(AgentTurnResponseParser parser)
        {
            this.parser = parser ?? throw new ArgumentNullException(nameof(parser));
        }

        /// <summary>
        /// Returns an empty array for null or empty input; otherwise every later step works on
        /// PromptMessageCandidate wrappers, and only the final ExtractMessages call strips them.
        /// Options may be null, which disables token trimming, the local-time note, and custom
        /// estimators.
        /// </summary>
        public AgentConversationItem[] Build(
            IReadOnlyList<TranscriptEventRecord> transcriptEvents,
            TranscriptPromptBuildOptions options = null)
        {
            if (transcriptEvents == null || transcriptEvents.Count == 0)
            {
                return Array.Empty<AgentConversationItem>();
            }

            List<PromptMessageCandidate> messages = new List<PromptMessageCandidate>();
            // These four scans run once up front because later steps compare each record's id
            // against them; each returns 0 or null when no matching record exists.
            long latestContextId = FindLatestContextTranscriptEventId(transcriptEvents);
            long latestAssistantId = FindLatestAssistantTranscriptEventId(transcriptEvents);
            long latestUserId = FindLatestUserTranscriptEventId(transcriptEvents);
            string latestCurrentItemKey = FindLatestCurrentItemIdentityKey(transcriptEvents);
            // Running key of the most recent context update seen so far in transcript order; each
            // user or assistant record is judged against the key in force when it was recorded.
            string effectiveCurrentItemKey = null;
            for (int i = 0; i < transcriptEvents.Count; i++)
            {
                TranscriptEventRecord record = transcriptEvents[i];
                if (record == null)
                {
                    continue;
                }

                // The key is updated before mapping, so a context-update record counts as
                // belonging to its own item.
                if (record.EventKind == TranscriptEventKind.ContextUpdate)
                {
                    effectiveCurrentItemKey = NormalizeItemIdentityKey(record.ItemIdentityKey);
                }

                // Records of other kinds, and user or assistant records with nothing to show, map
                // to null and produce no candidate.
                AgentConversationItem message = MapRecord(record, latestContextId, latestAssistantId);
                if (message == null)
                {
                    continue;
                }

                // Copies the id onto the item itself, which otherwise would not carry it; the
                // candidate keeps its own copy for the lookups done by insertion, exclusion and
                // memory.
                message.TranscriptEventId = record.TranscriptEventId;
                messages.Add(new PromptMessageCandidate
                {
                    TranscriptEventId = record.TranscriptEventId,
                    EventKind = record.EventKind,
                    IsLatestContext = record.TranscriptEventId == latestContextId,
                    IsLatestUser = record.TranscriptEventId == latestUserId,
                    EffectiveItemIdentityKey = effectiveCurrentItemKey,
                    TurnScope = NormalizeTurnScope(record.TurnScope),
                    ExcludeFromPrompt = ShouldExcludeRawConversationTurn(record, latestCurrentItemKey, effectiveCurrentItemKey),
                    Message = message
                });
            }

            // The reference index is inserted before the latest context, and the local-time note
            // before the latest user message. Both happen before budgeting so that, being pinned,
            // they survive trimming.
            InsertRecentArchivedReferenceMessage(messages, transcriptEvents, latestContextId, latestUserId);
            InsertCurrentLocalTimeMessage(messages, latestUserId, options);

            // Budget trimming runs first so the memory block can summarize exactly the user and
            // assistant events that trimming or exclusion left out.
            List<PromptMessageCandidate> selectedMessages = AddConversationMemoryWithoutOverlap(
                SelectCandidatesForBudget(messages, options),
                transcriptEvents,
                latestContextId,
                latestUserId,
                options,
                latestCurrentItemKey);
            // Runs on the final list, after the memory loop has already estimated tokens in this
            // same order on copies.
            ReorderForConversationContinuity(selectedMessages);
            return ExtractMessages(selectedMessages);
        }

        /// <summary>
        /// The latest context update keeps its full text; every earlier one is reduced to a
        /// placeholder naming its event id. This keeps prompt size from growing with each context
        /// change.
        /// </summary>
        private AgentConversationItem MapRecord(
            TranscriptEventRecord record,
            long latestContextTranscriptEventId,
            long latestAssistantTranscriptEventId)
        {
            switch (record.EventKind)
            {
                case TranscriptEventKind.User:
                    return MapUserRecord(record);
                case TranscriptEventKind.Assistant:
                    return MapAssistantRecord(record, latestAssistantTranscriptEventId);
                case TranscriptEventKind.ContextUpdate:
                    return new AgentConversationItem
                    {
                        Kind = AgentConversationItemKind.DeveloperMessage,
                        UserHiddenInstruction = record.TranscriptEventId == latestContextTranscriptEventId
                            ? BuildCurrentContextInstruction(record)
                            : BuildArchivedContextInstruction(record)
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Visible text prefers DisplayText and falls back to ContentText. A payload that parses as
        /// an action selection replaces the text with its label and is also kept whole as the
        /// hidden instruction.
        /// </summary>
        private static AgentConversationItem MapUserRecord(TranscriptEventRecord record)
        {
            if (record == null)
            {
                return null;
            }

            string visibleText = string.IsNullOrWhiteSpace(record.DisplayText) ? record.ContentText : record.DisplayText;
            string storedPayloadJson = null;
            if (UserConversationPayload.TryParseActionSelection(record.PayloadJson, out UserActionSelectionPayload actionSelection))
            {
                if (!string.IsNullOrWhiteSpace(actionSelection.ActionLabel))
                {
                    visibleText = actionSelection.ActionLabel;
                }

                storedPayloadJson = record.PayloadJson;
            }

            // Returns null only when both the text and the stored payload are blank, so an action
            // selection with no label and no text still yields a message.
            if (string.IsNullOrWhiteSpace(visibleText) && string.IsNullOrWhiteSpace(storedPayloadJson))
            {
                return null;
            }

            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.UserMessage,
                VisibleText = visibleText,
                UserHiddenInstruction = storedPayloadJson
            };
        }

        /// <summary>
        /// A successfully parsed payload is returned as the parser's own item, or as a compacted
        /// copy. The plain-text fallback covers a missing payload, a payload that fails to parse,
        /// and a payload that parses without a response.
        /// </summary>
        private AgentConversationItem MapAssistantRecord(
            TranscriptEventRecord record,
            long latestAssistantTranscriptEventId)
        {
            if (!string.IsNullOrWhiteSpace(record.PayloadJson))
            {
                AgentTurnParseResult parsed = parser.ParsePersistedTranscriptPayload(record.PayloadJson);
                if (parsed != null && parsed.Success && parsed.Response != null)
                {
                    if (!ShouldCompactAssistantRecord(record, parsed.Response, latestAssistantTranscriptEventId))
                    {
                        return parsed.Response;
                    }

                    return BuildCompactedAssistantReply(record, parsed.Response);
                }
            }

            // The fallback always becomes a FinalAnswer, since no turn kind can be recovered
            // without a parsed payload.
            string assistantText = string.IsNullOrWhiteSpace(record.DisplayText)
                ? record.ContentText
                : record.DisplayText;
            if (string.IsNullOrWhiteSpace(assistantText))
            {
                return null;
            }

            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.AssistantResponse,
                AssistantKind = AgentTurnKind.FinalAnswer,
                VisibleText = assistantText
            };
        }

        /// <summary>
        /// "Latest" means last in list order, not highest id. These scans skip null entries and
        /// return 0 when no record of the kind exists.
        /// </summary>
        private static long FindLatestContextTranscriptEventId(IReadOnlyList<TranscriptEventRecord> transcriptEvents)
        {
            for (int i = transcriptEvents.Count - 1; i >= 0; i--)
            {
                TranscriptEventRecord record = transcriptEvents[i];
                if (record != null && record.EventKind == TranscriptEventKind.ContextUpdate)
                {
                    return record.TranscriptEventId;
                }
            }

            return 0;
        }

        private static long FindLatestAssistantTranscriptEventId(IReadOnlyList<TranscriptEventRecord> transcriptEvents)
        {
            for (int i = transcriptEvents.Count - 1; i >= 0; i--)
            {
                TranscriptEventRecord record = transcriptEvents[i];
                if (record != null && record.EventKind == TranscriptEventKind.Assistant)
                {
                    return record.TranscriptEventId;
                }
            }

            return 0;
        }

        private static long FindLatestUserTranscriptEventId(IReadOnlyList<TranscriptEventRecord> transcriptEvents)
        {
            for (int i = transcriptEvents.Count - 1; i >= 0; i--)
            {
                TranscriptEventRecord record = transcriptEvents[i];
                if (record != null && record.EventKind == TranscriptEventKind.User)
                {
                    return record.TranscriptEventId;
                }
            }

            return 0;
        }

        /// <summary>
        /// Reads the key of the last context update, even if it is blank. A blank key becomes null,
        /// and a null key turns off cross-item exclusion in ShouldExcludeCrossItemScopedRecord.
        /// </summary>
        private static string FindLatestCurrentItemIdentityKey(IReadOnlyList<TranscriptEventRecord> transcriptEvents)
        {
            for (int i = transcriptEvents.Count - 1; i >= 0; i--)
            {
                TranscriptEventRecord record = transcriptEvents[i];
                if (record != null && record.EventKind == TranscriptEventKind.ContextUpdate)
                {
                    return NormalizeItemIdentityKey(record.ItemIdentityKey);
                }
            }

            return null;
        }

        /// <summary>
        /// Output is a header line, a blank line, and the trimmed content, wrapped in a tagged
        /// block; when the content is blank only the header is wrapped.
        /// </summary>
        private static string BuildCurrentContextInstruction(TranscriptEventRecord record)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("This host-captured Outlook context applies until another context update appears.");
            if (!string.IsNullOrWhiteSpace(record.ContentText))
            {
                builder.AppendLine();
                builder.Append(record.ContentText.Trim());
            }

            return ProviderMessageEnvelopeFormatter.WrapTaggedBlock(builder.ToString().TrimEnd(), "current_outlook_context");
        }

        /// <summary>
        /// Not wrapped in a tagged block, unlike the current context. For example, event 42 with
        /// subject "Budget" gives the placeholder sentence naming 42, then "Subject: Budget." on
        /// the next line.
        /// </summary>
        private static string BuildArchivedContextInstruction(TranscriptEventRecord record)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<Archived Outlook Context omitted. Use read_transcript_event(")
                .Append(record.TranscriptEventId)
                .Append(") tool call if exact body or wording is needed.>");
            if (!string.IsNullOrWhiteSpace(record.Subject))
            {
                builder.AppendLine();
                builder.Append("Subject: ").Append(record.Subject.Trim()).Append('.');
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Adds nothing when there has been no user message yet, or when no archived context
        /// exists, which includes a transcript whose only context update is the latest one.
        /// </summary>
        private static void InsertRecentArchivedReferenceMessage(
            List<PromptMessageCandidate> messages,
            IReadOnlyList<TranscriptEventRecord> transcriptEvents,
            long latestContextTranscriptEventId,
            long latestUserTranscriptEventId)
        {
            if (messages == null || transcriptEvents == null || transcriptEvents.Count == 0 || latestUserTranscriptEventId <= 0)
            {
                return;
            }

            string referenceInstruction = BuildRecentArchivedReferenceInstruction(
                transcriptEvents,
                latestContextTranscriptEventId);
            if (string.IsNullOrWhiteSpace(referenceInstruction))
            {
                return;
            }

            PromptMessageCandidate referenceMessage = new PromptMessageCandidate
            {
                EventKind = TranscriptEventKind.System,
                IsRecentArchivedReferenceIndex = true,
                Message = new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.DeveloperMessage,
                    UserHiddenInstruction = referenceInstruction
                }
            };

            // Placed just before the latest context, or before the latest user message if there is
            // no context, or at the end otherwise. ReorderForConversationContinuity later keeps it
            // among the non-conversation messages.
            messages.Insert(
                FindPreCurrentContextInsertionIndex(messages, latestContextTranscriptEventId, latestUserTranscriptEventId),
                referenceMessage);
        }

        /// <summary>
        /// Each pass rebuilds the memory block from scratch, because removing a raw turn makes that
        /// event's summary eligible for memory. Each pass over budget removes one raw turn, so the
        /// loop runs at most once more than there are removable raw turns.
        /// </summary>
        private static List<PromptMessageCandidate> AddConversationMemoryWithoutOverlap(
            List<PromptMessageCandidate> messages,
            IReadOnlyList<TranscriptEventRecord> transcriptEvents,
            long latestContextTranscriptEventId,
            long latestUserTranscriptEventId,
            TranscriptPromptBuildOptions options,
            string latestCurrentItemIdentityKey)
        {
            if (messages == null || transcriptEvents == null || transcriptEvents.Count == 0)
            {
                return messages ?? new List<PromptMessageCandidate>();
            }

            PromptTokenEstimator estimator = options?.TokenEstimator ?? new PromptTokenEstimator();
            // The comparison on a possibly null options object is false when options is null,
            // which selects the default budget.
            int tokenBudget = options?.ConversationMemoryTokenBudget > 0
                ? options.ConversationMemoryTokenBudget
                : DefaultConversationMemoryTokenBudget;
            // Works on a copy, so the list returned by SelectCandidatesForBudget is not modified.
            List<PromptMessageCandidate> selectedMessages = new List<PromptMessageCandidate>(messages);

            while (true)
            {
                // Clears the memory block inserted by the previous pass, so at most one is ever
                // present.
                RemoveConversationMemoryCandidates(selectedMessages);
                string conversationMemoryInstruction = BuildConversationMemoryInstruction(
                    transcriptEvents,
                    estimator,
                    tokenBudget,
                    latestCurrentItemIdentityKey,
                    CollectRawConversationTranscriptEventIds(selectedMessages));
                // With no eligible summaries, the current selection is returned without a memory
                // block, whatever its size.
                if (string.IsNullOrWhiteSpace(conversationMemoryInstruction))
                {
                    return selectedMessages;
                }

                selectedMessages.Insert(
                    FindPreCurrentContextInsertionIndex(selectedMessages, latestContextTranscriptEventId, latestUserTranscriptEventId),
                    new PromptMessageCandidate
                    {
                        EventKind = TranscriptEventKind.System,
                        IsConversationMemory = true,
                        Message = new AgentConversationItem
                        {
                            Kind = AgentConversationItemKind.DeveloperMessage,
                            UserHiddenInstruction = conversationMemoryInstruction
                        }
                    });
                // Without a positive MaxInputTokens and a non-blank system prompt there is nothing
                // to fit, so one memory block is added and returned.
                if (!HasFinitePromptBudget(options))
                {
                    return selectedMessages;
                }

                // Measured on a reordered copy, so the check sees the same order the caller will
                // receive.
                if (EstimateConversationTokens(selectedMessages, options, estimator) <= options.MaxInputTokens.Value)
                {
                    return selectedMessages;
                }

                // Pinned items cannot be removed, so if only pinned turns remain the result may
                // still exceed the limit and is returned as is.
                int removableRawIndex = FindOldestRemovableRawConversationIndex(selectedMessages);
                if (removableRawIndex < 0)
                {
                    return selectedMessages;
                }

                selectedMessages.RemoveAt(removableRawIndex);
            }
        }

        /// <summary>
        /// Needs a non-empty list and non-blank CurrentLocalTimeText in the options; otherwise
        /// nothing is inserted.
        /// </summary>
        private static void InsertCurrentLocalTimeMessage(
            List<PromptMessageCandidate> messages,
            long latestUserTranscriptEventId,
            TranscriptPromptBuildOptions options)
        {
            if (messages == null || messages.Count == 0 || string.IsNullOrWhiteSpace(options?.CurrentLocalTimeText))
            {
                return;
            }

            PromptMessageCandidate currentTimeMessage = new PromptMessageCandidate
            {
                EventKind = TranscriptEventKind.System,
                IsCurrentLocalTime = true,
                Message = new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.DeveloperMessage,
                    UserHiddenInstruction = BuildCurrentLocalTimeInstruction(options.CurrentLocalTimeText)
                }
            };

            // Inserts before the latest user message, so the note precedes the question it
            // informs; with no user message it is appended.
            int insertionIndex = FindLatestUserInsertionIndex(messages, latestUserTranscriptEventId);

            messages.Insert(insertionIndex, currentTimeMessage);
        }

        /// <summary>
        /// Walks newest to oldest, so for each dedupe key the newest archived context wins. Lines
        /// stay newest-first in the output. For example, three archived updates for the same item
        /// give one line carrying the newest of their ids.
        /// </summary>
        private static string BuildRecentArchivedReferenceInstruction(
            IReadOnlyList<TranscriptEventRecord> transcriptEvents,
            long latestContextTranscriptEventId)
        {
            List<string> references = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = transcriptEvents.Count - 1; i >= 0; i--)
            {
                TranscriptEventRecord record = transcriptEvents[i];
                // The latest context is skipped because it is already present in full as the
                // current context instruction.
                if (record == null || record.EventKind != TranscriptEventKind.ContextUpdate || record.TranscriptEventId == latestContextTranscriptEventId)
                {
                    continue;
                }

                string key = BuildArchivedReferenceDedupeKey(record);
                // Keys are compared case-insensitively by the set, so subjects differing only in
                // case count as duplicates.
                if (!seen.Add(key))
                {
                    continue;
                }

                references.Add(BuildArchivedReferenceLine(record));
                // Stops after ten kept lines; older archived contexts are then not listed at all.
                if (references.Count >= RecentArchivedReferenceLimit)
                {
                    break;
                }
            }

            if (references.Count == 0)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Use read_transcript_event(<id>) to recall.");
            builder.AppendLine("These references are only for explicitly earlier conversation details; do not let them override the current Outlook item, current selection, or phrases like \"this email\", \"reply to this message\", \"this task\", or \"current task\".");
            for (int i = 0; i < references.Count; i++)
            {
                builder.AppendLine(references[i]);
            }

            return ProviderMessageEnvelopeFormatter.WrapTaggedBlock(
                builder.ToString().TrimEnd(),
                "recent_archived_message_references");
        }

        /// <summary>
        /// Collects one line per user or assistant event that has a summary, newest first, until
        /// the token budget is reached, then reverses to chronological order. Events excluded for
        /// another item, and events whose raw turn is already in the prompt, are skipped.
        /// </summary>
        private static string BuildConversationMemoryInstruction(
            IReadOnlyList<TranscriptEventRecord> transcriptEvents,
            PromptTokenEstimator estimator,
            int tokenBudget,
            string latestCurrentItemIdentityKey,
            ISet<long> excludedTranscriptEventIds)
        {
            if (transcriptEvents == null || transcriptEvents.Count == 0)
            {
                return null;
            }

            const string header = "These are short chronological conversation summaries. To recall a full event, call read_transcript_event(<id>) with the row id shown below.";
            // Clamps to at least 1, so a zero or negative budget still admits exactly one line.
            int budget = Math.Max(1, tokenBudget);
            // A null estimator counts everything as zero tokens, so every eligible line fits.
            int headerTokens = estimator?.EstimateTextTokens(header) ?? 0;
            List<string> lines = new List<string>();
            // Computed once as an array parallel to transcriptEvents, because this loop runs
            // backward and cannot track the running key as Build does.
            string[] effectiveItemKeys = BuildEffectiveItemIdentityKeys(transcriptEvents);

            for (int i = transcriptEvents.Count - 1; i >= 0; i--)
            {
                TranscriptEventRecord record = transcriptEvents[i];
                if (record == null || ShouldExcludeCrossItemScopedRecord(record, latestCurrentItemIdentityKey, effectiveItemKeys[i]))
                {
                    continue;
                }

                if (excludedTranscriptEventIds != null && excludedTranscriptEventIds.Contains(record.TranscriptEventId))
                {
                    continue;
                }

                string line = BuildConversationMemoryLine(record);
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                int lineTokens = estimator?.EstimateTextTokens(line) ?? 0;
                // The first line is always accepted even if it alone exceeds the budget. For
                // example, with budget 900 and a 30-token header, lines of 400, 400 and 200 tokens
                // give 430, then 830, and the third would reach 1030, so the walk stops there.
                if (lines.Count > 0 && headerTokens + lineTokens > budget)
                {
                    break;
                }

                lines.Add(line);
                headerTokens += lineTokens;
            }

            if (lines.Count == 0)
            {
                return null;
            }

            // Restores chronological order after the newest-first walk.
            lines.Reverse();
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(header);
            for (int i = 0; i < lines.Count; i++)
            {
                builder.AppendLine(lines[i]);
            }

            return ProviderMessageEnvelopeFormatter.WrapTaggedBlock(
                builder.ToString().TrimEnd(),
                "conversation_memory");
        }

        /// <summary>
        /// The prefixes keep different kinds of keys apart, so an identity key and a subject with
        /// the same text never collide. When every descriptive field is blank, the event id keeps
        /// the record distinct.
        /// </summary>
        private static string BuildArchivedReferenceDedupeKey(TranscriptEventRecord record)
        {
            if (!string.IsNullOrWhiteSpace(record?.ItemIdentityKey))
            {
                return "identity:" + record.ItemIdentityKey.Trim();
            }

            if (!string.IsNullOrWhiteSpace(record?.ItemEntryId))
            {
                return "entry:" + record.ItemEntryId.Trim();
            }

            if (!string.IsNullOrWhiteSpace(record?.Subject))
            {
                return "subject:" + record.Subject.Trim();
            }

            return "id:" + (record?.TranscriptEventId ?? 0).ToString();
        }

        /// <summary>
        /// Produces lines such as "- 42 | Sender | Subject", leaving out the sender part when it is
        /// blank.
        /// </summary>
        private static string BuildArchivedReferenceLine(TranscriptEventRecord record)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("- ").Append(record?.TranscriptEventId ?? 0).Append(" | ");
            if (!string.IsNullOrWhiteSpace(record?.SenderDisplayName))
            {
                builder.Append(record.SenderDisplayName.Trim()).Append(" | ");
            }

            builder.Append(GetArchivedReferenceSubject(record));
            return builder.ToString();
        }

        /// <summary>
        /// Only user and assistant events with a non-blank summary produce a line, formatted as
        /// "17; (user) summary text".
        /// </summary>
        private static string BuildConversationMemoryLine(TranscriptEventRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.MemorySummaryText) ||
                (record.EventKind != TranscriptEventKind.User && record.EventKind != TranscriptEventKind.Assistant))
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            builder.Append(record.TranscriptEventId)
                .Append("; (")
                .Append(record.EventKind == TranscriptEventKind.User ? "user" : "assistant")
                .Append(") ")
                .Append(RenderConversationMemorySummaryText(record.MemorySummaryText));
            return builder.ToString();
        }

        private static string RenderConversationMemorySummaryText(string memorySummaryText)
        {
            if (memorySummaryText == null)
            {
                return string.Empty;
            }

            // CRLF is replaced first so it becomes one escaped \n instead of two. This keeps each
            // event on a single line of the memory block.
            return memorySummaryText
                .Replace("\r\n", "\\n")
                .Replace("\r", "\\n")
                .Replace("\n", "\\n");
        }

        private static string BuildCurrentLocalTimeInstruction(string currentLocalTimeText)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Use this host-captured local time for recency-sensitive drafting decisions on this turn.");
            builder.Append(currentLocalTimeText);
            return ProviderMessageEnvelopeFormatter.WrapTaggedBlock(builder.ToString().TrimEnd(), "current_local_time");
        }

        /// <summary>
        /// Finds the position just before the latest context candidate. Without a latest context,
        /// or if it is not in the list, it falls back to the latest user message, then to the end.
        /// </summary>
        private static int FindPreCurrentContextInsertionIndex(
            List<PromptMessageCandidate> messages,
            long latestContextTranscriptEventId,
            long latestUserTranscriptEventId)
        {
            if (messages == null || messages.Count == 0)
            {
                return 0;
            }

            if (latestContextTranscriptEventId > 0)
            {
                for (int i = 0; i < messages.Count; i++)
                {
                    if (messages[i].TranscriptEventId == latestContextTranscriptEventId)
                    {
                        return i;
                    }
                }
            }

            return FindLatestUserInsertionIndex(messages, latestUserTranscriptEventId);
        }

        /// <summary>
        /// Returns the latest user message's index so an insert lands before it, or Count to append
        /// when that message is absent or there is none.
        /// </summary>
        private static int FindLatestUserInsertionIndex(
            List<PromptMessageCandidate> messages,
            long latestUserTranscriptEventId)
        {
            if (messages == null || messages.Count == 0)
            {
                return 0;
            }

            if (latestUserTranscriptEventId > 0)
            {
                for (int i = 0; i < messages.Count; i++)
                {
                    if (messages[i].TranscriptEventId == latestUserTranscriptEventId)
                    {
                        return i;
                    }
                }
            }

            return messages.Count;
        }

        private static string GetArchivedReferenceSubject(TranscriptEventRecord record)
        {
            if (!string.IsNullOrWhiteSpace(record?.Subject))
            {
                return record.Subject.Trim();
            }

            return "[No subject]";
        }

        /// <summary>
        /// Compaction applies only to an earlier FinalAnswer that has a non-blank CompactSummary
        /// and at least 1200 characters of visible text. The newest assistant reply is never
        /// compacted. For example, a 1500-character earlier answer with a summary is compacted; a
        /// 1199-character one is kept whole.
        /// </summary>
        private static bool ShouldCompactAssistantRecord(
            TranscriptEventRecord record,
            AgentConversationItem response,
            long latestAssistantTranscriptEventId)
        {
            if (record == null || response == null)
            {
                return false;
            }

            if (record.TranscriptEventId == latestAssistantTranscriptEventId)
            {
                return false;
            }

            if (response.AssistantKind != AgentTurnKind.FinalAnswer)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(response.CompactSummary))
            {
                return false;
            }

            return (response.VisibleText?.Length ?? 0) >= AssistantReplyCompactionThreshold;
        }

        /// <summary>
        /// Keeps the summary in CompactSummary and replaces the visible text with that summary plus
        /// a note naming the event id for recall.
        /// </summary>
        private static AgentConversationItem BuildCompactedAssistantReply(
            TranscriptEventRecord record,
            AgentConversationItem response)
        {
            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.AssistantResponse,
                AssistantKind = AgentTurnKind.FinalAnswer,
                CompactSummary = response.CompactSummary,
                VisibleText =
                    "[Compacted earlier assistant reply]\n" +
                    response.CompactSummary.Trim() +
                    "\n\nThis earlier assistant reply was compacted to save tokens.\n" +
                    "If needed, call `read_transcript_event(" + record.TranscriptEventId + ")`."
            };
        }

        /// <summary>
        /// Drops candidates flagged ExcludeFromPrompt, then fits the rest under MaxInputTokens when
        /// a finite budget exists.
        /// </summary>
        private static List<PromptMessageCandidate> SelectCandidatesForBudget(
            IReadOnlyList<PromptMessageCandidate> candidates,
            TranscriptPromptBuildOptions options)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return new List<PromptMessageCandidate>();
            }

            List<PromptMessageCandidate> promptableCandidates = new List<PromptMessageCandidate>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++)
            {
                PromptMessageCandidate candidate = candidates[i];
                if (candidate != null && !candidate.ExcludeFromPrompt)
                {
                    promptableCandidates.Add(candidate);
                }
            }

            // Without a positive token limit and a non-blank system prompt, every promptable
            // candidate is kept.
            if (options == null ||
                !options.MaxInputTokens.HasValue ||
                options.MaxInputTokens.Value <= 0 ||
                string.IsNullOrWhiteSpace(options.SystemPrompt))
            {
                return promptableCandidates;
            }

            PromptTokenEstimator estimator = options.TokenEstimator ?? new PromptTokenEstimator();
            StructuredConversationFormatter formatter = options.ConversationFormatter ?? new StructuredConversationFormatter();
            List<PromptMessageCandidate> selected = new List<PromptMessageCandidate>();

            // Walks newest to oldest so the most recent turns are the ones kept; the first
            // unpinned candidate that pushes the estimate over MaxInputTokens is dropped, and
            // every older unpinned candidate is dropped even if it would fit.
            bool budgetExceeded = false;
            for (int i = promptableCandidates.Count - 1; i >= 0; i--)
            {
                PromptMessageCandidate candidate = promptableCandidates[i];
                if (budgetExceeded && !candidate.IsPinned)
                {
                    continue;
                }

                // The whole selection is re-estimated after each insert. A pinned candidate is
                // kept even when it pushes the estimate over the limit, so the result can exceed
                // MaxInputTokens.
                selected.Insert(0, candidate);
                if (estimator.EstimateConversationTokens(
                        options.SystemPrompt,
                        ExtractMessages(selected),
                        formatter) > options.MaxInputTokens.Value && !candidate.IsPinned)
                {
                    selected.RemoveAt(0);
                    budgetExceeded = true;
                }
            }

            return selected;
        }

        /// <summary>
        /// Same condition SelectCandidatesForBudget uses to decide whether to trim; callers rely on
        /// it to guarantee options and MaxInputTokens are non-null afterwards.
        /// </summary>
        private static bool HasFinitePromptBudget(TranscriptPromptBuildOptions options)
        {
            return options?.MaxInputTokens.HasValue == true &&
                   options.MaxInputTokens.Value > 0 &&
                   !string.IsNullOrWhiteSpace(options.SystemPrompt);
        }

        /// <summary>
        /// Estimates a reordered copy so the caller's list keeps its order; options must be
        /// non-null because SystemPrompt is read without a check.
        /// </summary>
        private static int EstimateConversationTokens(
            IReadOnlyList<PromptMessageCandidate> candidates,
            TranscriptPromptBuildOptions options,
            PromptTokenEstimator estimator)
        {
            List<PromptMessageCandidate> orderedCandidates = new List<PromptMessageCandidate>(candidates ?? Array.Empty<PromptMessageCandidate>());
            ReorderForConversationContinuity(orderedCandidates);
            return (estimator ?? new PromptTokenEstimator()).EstimateConversationTokens(
                options.SystemPrompt,
                ExtractMessages(orderedCandidates),
                options.ConversationFormatter ?? new StructuredConversationFormatter());
        }

        /// <summary>
        /// Only user and assistant candidates with a positive id count; these are the events whose
        /// summaries would duplicate a raw turn.
        /// </summary>
        private static HashSet<long> CollectRawConversationTranscriptEventIds(
            IReadOnlyList<PromptMessageCandidate> messages)
        {
            HashSet<long> ids = new HashSet<long>();
            if (messages == null)
            {
                return ids;
            }

            for (int i = 0; i < messages.Count; i++)
            {
                PromptMessageCandidate candidate = messages[i];
                if (IsRawConversationTurn(candidate) && candidate.TranscriptEventId > 0)
                {
                    ids.Add(candidate.TranscriptEventId);
                }
            }

            return ids;
        }

        private static void RemoveConversationMemoryCandidates(List<PromptMessageCandidate> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return;
            }

            messages.RemoveAll(candidate => candidate != null && candidate.IsConversationMemory);
        }

        /// <summary>
        /// List order follows transcript order, so the first unpinned user or assistant candidate
        /// is the oldest removable one. The latest user message is pinned and never chosen.
        /// </summary>
        private static int FindOldestRemovableRawConversationIndex(
            IReadOnlyList<PromptMessageCandidate> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return -1;
            }

            for (int i = 0; i < messages.Count; i++)
            {
                PromptMessageCandidate candidate = messages[i];
                if (candidate != null && IsRawConversationTurn(candidate) && !candidate.IsPinned)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Only user and assistant turns can be excluded as raw messages; context updates are
        /// always kept as candidates.
        /// </summary>
        private static bool ShouldExcludeRawConversationTurn(
            TranscriptEventRecord record,
            string latestCurrentItemIdentityKey,
            string effectiveItemIdentityKey)
        {
            if (record == null || (record.EventKind != TranscriptEventKind.User && record.EventKind != TranscriptEventKind.Assistant))
            {
                return false;
            }

            return ShouldExcludeCrossItemScopedRecord(
                record,
                latestCurrentItemIdentityKey,
                effectiveItemIdentityKey);
        }

        /// <summary>
        /// Global turns are never excluded, and no record is excluded when the latest context has
        /// no key. Otherwise a record with no effective key is excluded, and any other is excluded
        /// when its key differs from the latest one, ignoring case. For example, with latest key
        /// "A", a record under "a" is kept and one under "B" is dropped.
        /// </summary>
        private static bool ShouldExcludeCrossItemScopedRecord(
            TranscriptEventRecord record,
            string latestCurrentItemIdentityKey,
            string effectiveItemIdentityKey)
        {
            if (record == null)
            {
                return false;
            }

            AgentTurnScope turnScope = NormalizeTurnScope(record.TurnScope);
            if (turnScope == AgentTurnScope.Global)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(latestCurrentItemIdentityKey))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(effectiveItemIdentityKey))
            {
                return true;
            }

            return !string.Equals(
                latestCurrentItemIdentityKey,
                effectiveItemIdentityKey,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing or unrecognized scope is treated as Item. Mixed is preserved, but exclusion
        /// treats it like Item since only Global bypasses it.
        /// </summary>
        private static AgentTurnScope NormalizeTurnScope(AgentTurnScope? turnScope)
        {
            if (!turnScope.HasValue)
            {
                return AgentTurnScope.Item;
            }

            switch (turnScope.Value)
            {
                case AgentTurnScope.Global:
                    return AgentTurnScope.Global;
                case AgentTurnScope.Mixed:
                    return AgentTurnScope.Mixed;
                default:
                    return AgentTurnScope.Item;
            }
        }

        private static string NormalizeItemIdentityKey(string itemIdentityKey)
        {
            return string.IsNullOrWhiteSpace(itemIdentityKey)
                ? null
                : itemIdentityKey.Trim();
        }

        /// <summary>
        /// Each entry holds the normalized key of the nearest context update at or before that
        /// index, or null if none precedes it. Null records inherit the running key.
        /// </summary>
        private static string[] BuildEffectiveItemIdentityKeys(IReadOnlyList<TranscriptEventRecord> transcriptEvents)
        {
            string[] keys = new string[transcriptEvents?.Count ?? 0];
            string currentItemKey = null;
            if (transcriptEvents == null)
            {
                return keys;
            }

            for (int i = 0; i < transcriptEvents.Count; i++)
            {
                TranscriptEventRecord record = transcriptEvents[i];
                if (record?.EventKind == TranscriptEventKind.ContextUpdate)
                {
                    currentItemKey = NormalizeItemIdentityKey(record.ItemIdentityKey);
                }

                keys[i] = currentItemKey;
            }

            return keys;
        }

        /// <summary>
        /// Stable three-way split: other messages, then the memory block, then raw user and
        /// assistant turns, each group keeping its relative order. For example, [ctx1, user1, ref,
        /// ctx2, time, user2] plus memory becomes [ctx1, ref, ctx2, time, memory, user1, user2].
        /// </summary>
        private static void ReorderForConversationContinuity(List<PromptMessageCandidate> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return;
            }

            List<PromptMessageCandidate> ordered = new List<PromptMessageCandidate>(messages.Count);
            List<PromptMessageCandidate> conversationMemory = new List<PromptMessageCandidate>(1);
            List<PromptMessageCandidate> latestRawMessages = new List<PromptMessageCandidate>(messages.Count);

            for (int i = 0; i < messages.Count; i++)
            {
                PromptMessageCandidate candidate = messages[i];
                if (candidate == null)
                {
                    continue;
                }

                if (IsRawConversationTurn(candidate))
                {
                    latestRawMessages.Add(candidate);
                }
                else if (candidate.IsConversationMemory)
                {
                    conversationMemory.Add(candidate);
                }
                else
                {
                    ordered.Add(candidate);
                }
            }

            // If either the leading group or the raw turns are empty, the list is left untouched,
            // including where the memory block sits.
            if (ordered.Count == 0 || latestRawMessages.Count == 0)
            {
                return;
            }

            // The list is rewritten in place, so callers see the new order without a return value.
            messages.Clear();
            messages.AddRange(ordered);
            messages.AddRange(conversationMemory);
            messages.AddRange(latestRawMessages);
        }

        private static bool IsRawConversationTurn(PromptMessageCandidate candidate)
        {
            return candidate != null &&
                   (candidate.EventKind == TranscriptEventKind.User ||
                    candidate.EventKind == TranscriptEventKind.Assistant);
        }

        /// <summary>
        /// Null candidates and candidates without a message are skipped, so the array can be
        /// shorter than the input.
        /// </summary>
        private static AgentConversationItem[] ExtractMessages(IReadOnlyList<PromptMessageCandidate> candidates)
        {
            List<AgentConversationItem> messages = new List<AgentConversationItem>(candidates?.Count ?? 0);
            if (candidates == null)
            {
                return messages.ToArray();
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                AgentConversationItem message = candidates[i]?.Message;
                if (message != null)
                {
                    messages.Add(message);
                }
            }

            return messages.ToArray();
        }

        /// <summary>
        /// Wrapper that carries the flags used for placement, exclusion and budgeting alongside the
        /// item that will actually be sent.
        /// </summary>
        private sealed class PromptMessageCandidate
        {
            public long TranscriptEventId { get; set; }
            public TranscriptEventKind EventKind { get; set; }
            public bool IsLatestContext { get; set; }
            public bool IsLatestUser { get; set; }
            public bool IsRecentArchivedReferenceIndex { get; set; }
            public bool IsConversationMemory { get; set; }
            public bool IsCurrentLocalTime { get; set; }
            public string EffectiveItemIdentityKey { get; set; }
            public AgentTurnScope TurnScope { get; set; }
            public bool ExcludeFromPrompt { get; set; }
            public AgentConversationItem Message { get; set; }
            /// <summary>
            /// Pinned candidates survive budget trimming and are never chosen for removal in the
            /// memory loop.
            /// </summary>
            public bool IsPinned => this.IsLatestContext || this.IsLatestUser || this.IsRecentArchivedReferenceIndex || this.IsConversationMemory || this.IsCurrentLocalTime;
        }
    }
}
