/*
 * Turns a list of conversation items into one text transcript where each item gets a bracketed
 * role label followed by its body. Items are separated by blank lines, or by dashed rules in the
 * display form. Consecutive non-developer items are enclosed in conversation_history tags, while
 * developer items stay outside them. Each body is chosen by the item's kind: plain text, a wrapped
 * hidden instruction, or a JSON object built from the assistant turn or the tool results. The rest
 * of the file holds the result types for parsing a structured reply, the request settings, and a
 * plain task draft record.
 */
using System;
using System.Linq;

namespace Skipper.Agent.Core
{
    public sealed class StructuredConversationFormatter
    {
        /// <summary>
        /// Used between items only when formatting for display; the plain form uses a blank line
        /// instead.
        /// </summary>
        private const string DisplayMessageSeparator = "----------------------------------------";
        private const string ConversationHistoryStartTag = "<conversation_history oldest_first=\"true\">";
        private const string ConversationHistoryEndTag = "</conversation_history>";
        /// <summary>
        /// Written only in display output, ahead of each history block, when no item carries a
        /// conversation_memory hidden instruction. The note already holds its own status tags and
        /// is wrapped again in hidden_host_instruction tags.
        /// </summary>
        private const string FullyInlineConversationMemoryNote = "<conversation_memory_status>\nConversation memory omitted; covered inline.\n</conversation_memory_status>";

        /// <summary>
        /// Model-facing form: items are separated by blank lines, with no dashed rules and no
        /// memory note.
        /// </summary>
        public string Format(System.Collections.Generic.IReadOnlyList<AgentConversationItem> messages)
        {
            return this.Format(messages, includeDisplaySeparators: false);
        }

        /// <summary>
        /// Same transcript with dashed rules between items, plus the memory-status note before
        /// history when no memory instruction is present.
        /// </summary>
        public string FormatForDisplay(System.Collections.Generic.IReadOnlyList<AgentConversationItem> messages)
        {
            return this.Format(messages, includeDisplaySeparators: true);
        }

        /// <summary>
        /// Example in plain mode with developer, user and assistant items: the developer label and
        /// text, a blank line, the start tag, a blank separator, the user label and text, a blank
        /// separator, the assistant label and text, a blank line, then the end tag.
        /// </summary>
        private string Format(System.Collections.Generic.IReadOnlyList<AgentConversationItem> messages, bool includeDisplaySeparators)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // Null and empty lists both give a fixed block: the start tag, No prior conversation.,
            // and the end tag, with no trailing newline.
            if (messages == null || messages.Count == 0)
            {
                builder.Append(ConversationHistoryStartTag).AppendLine();
                builder.AppendLine("No prior conversation.");
                builder.Append(ConversationHistoryEndTag);
                return builder.ToString();
            }

            // True between a written start tag and its end tag; each change of this flag writes
            // exactly one tag.
            bool inConversationHistory = false;
            // Computed once, before the loop, because the memory note has to be decided before any
            // history item is written.
            bool hasConversationMemory = HasConversationMemoryMessage(messages);
            for (int i = 0; i < messages.Count; i++)
            {
                // A null entry is formatted as a fresh default item rather than skipped, so it
                // still gets a label in its position.
                AgentConversationItem message = messages[i] ?? new AgentConversationItem();
                bool isConversationHistoryMessage = IsConversationHistoryMessage(message);
                // Opening a history run: a blank line separates it from earlier developer output,
                // then the optional note and the start tag follow.
                if (isConversationHistoryMessage && !inConversationHistory)
                {
                    if (builder.Length > 0)
                    {
                        builder.AppendLine();
                    }

                    if (includeDisplaySeparators && !hasConversationMemory)
                    {
                        builder.AppendLine("[developer]");
                        builder.AppendLine(ProviderMessageEnvelopeFormatter.WrapTaggedBlock(FullyInlineConversationMemoryNote, "hidden_host_instruction"));
                        builder.AppendLine(DisplayMessageSeparator);
                    }

                    builder.AppendLine(ConversationHistoryStartTag);
                    inConversationHistory = true;
                }
                else if (!isConversationHistoryMessage && inConversationHistory)
                {
                    if (builder.Length > 0)
                    {
                        builder.AppendLine();
                    }

                    // A developer item after history items closes the run; a later non-developer
                    // item opens a new run with another start tag.
                    builder.AppendLine(ConversationHistoryEndTag);
                    inConversationHistory = false;
                }

                // The separator goes before every item except the first, so it can land directly
                // after a start or end tag written just above.
                if (i > 0)
                {
                    if (includeDisplaySeparators)
                    {
                        builder.AppendLine(DisplayMessageSeparator);
                    }
                    else
                    {
                        builder.AppendLine();
                    }
                }

                // The label is the role name in brackets, and the body goes on the next line; an
                // empty body still leaves an empty line.
                builder
                    .Append('[')
                    .Append(GetRoleName(message))
                    .AppendLine("]");
                builder.AppendLine(GetMessageText(message));
            }

            // A run still open after the last item is closed here, because the loop closes runs
            // only when it meets a developer item.
            if (inConversationHistory)
            {
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }

                builder.Append(ConversationHistoryEndTag);
            }

            // TrimEnd drops the trailing newline left by the final AppendLine.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// History covers every non-null item whose kind is not developer, including boundary, tool
        /// and error items.
        /// </summary>
        private static bool IsConversationHistoryMessage(AgentConversationItem message)
        {
            return message != null
                && message.Kind != AgentConversationItemKind.DeveloperMessage;
        }

        /// <summary>
        /// Checks the UserHiddenInstruction of every item, whatever its kind, for the literal
        /// conversation_memory opening tag using an ordinal, case-sensitive match. Null items and
        /// blank instructions are skipped.
        /// </summary>
        private static bool HasConversationMemoryMessage(System.Collections.Generic.IReadOnlyList<AgentConversationItem> messages)
        {
            if (messages == null)
            {
                return false;
            }

            for (int i = 0; i < messages.Count; i++)
            {
                string hiddenInstruction = messages[i]?.UserHiddenInstruction;
                if (!string.IsNullOrWhiteSpace(hiddenInstruction)
                    && hiddenInstruction.IndexOf("<conversation_memory>", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the role label shown in brackets; a null item and any unlisted kind fall back to
        /// user.
        /// </summary>
        private static string GetRoleName(AgentConversationItem message)
        {
            if (message == null)
            {
                return "user";
            }

            switch (message.Kind)
            {
                case AgentConversationItemKind.Boundary:
                    return "boundary";
                case AgentConversationItemKind.DeveloperMessage:
                    return "developer";
                case AgentConversationItemKind.AssistantResponse:
                    return "assistant";
                case AgentConversationItemKind.ToolResults:
                    return "tool";
                case AgentConversationItemKind.Error:
                    return "error";
                case AgentConversationItemKind.UserMessage:
                default:
                    return "user";
            }
        }

        /// <summary>
        /// Chooses the body by kind. Unlike GetRoleName, it reads message.Kind without a null
        /// check, so the item must be non-null; Format guarantees this by replacing null entries.
        /// </summary>
        internal static string GetMessageText(AgentConversationItem message)
        {
            switch (message.Kind)
            {
                case AgentConversationItemKind.Boundary:
                    return message.VisibleText ?? string.Empty;
                case AgentConversationItemKind.DeveloperMessage:
                    return FormatDeveloperMessage(message);
                case AgentConversationItemKind.AssistantResponse:
                    return SerializeAssistantResponse(message);
                case AgentConversationItemKind.ToolResults:
                    return SerializeToolResults(message.ToolResults);
                case AgentConversationItemKind.Error:
                    return message.ErrorMessage ?? string.Empty;
                case AgentConversationItemKind.UserMessage:
                default:
                    return FormatUserMessage(message);
            }
        }

        /// <summary>
        /// Builds up to two parts: a Visible user message heading with the trimmed text, then the
        /// hidden instruction in hidden_host_instruction tags. When both are present they are
        /// separated by a blank line. With neither, the result is empty.
        /// </summary>
        private static string FormatUserMessage(AgentConversationItem message)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(message?.VisibleText))
            {
                builder.AppendLine("Visible user message:");
                builder.AppendLine(message.VisibleText.Trim());
            }

            if (!string.IsNullOrWhiteSpace(message?.UserHiddenInstruction))
            {
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                    builder.Append(ProviderMessageEnvelopeFormatter.WrapTaggedBlock(
                        message.UserHiddenInstruction,
                        "hidden_host_instruction"));
                }
                else
                {
                    builder.Append(ProviderMessageEnvelopeFormatter.WrapTaggedBlock(
                        message.UserHiddenInstruction,
                        "hidden_host_instruction"));
                }
            }

            // TrimEnd removes the newline left after the visible text when there is no hidden
            // part.
            return builder.Length == 0
                ? string.Empty
                : builder.ToString().TrimEnd();
        }

        /// <summary>
        /// A hidden instruction takes precedence: when present, the visible text is dropped
        /// entirely. Otherwise the trimmed visible text is returned, or an empty string.
        /// </summary>
        private static string FormatDeveloperMessage(AgentConversationItem message)
        {
            if (!string.IsNullOrWhiteSpace(message?.UserHiddenInstruction))
            {
                return ProviderMessageEnvelopeFormatter.WrapTaggedBlock(
                    message.UserHiddenInstruction,
                    "hidden_host_instruction");
            }

            return string.IsNullOrWhiteSpace(message?.VisibleText)
                ? string.Empty
                : message.VisibleText.Trim();
        }

        /// <summary>
        /// Maps an assistant item to a JSON object tagged with a kind field. An item with no
        /// AssistantKind, or with an unlisted kind, gives an empty string.
        /// </summary>
        internal static string SerializeAssistantResponse(AgentConversationItem message)
        {
            if (message == null || !message.AssistantKind.HasValue)
            {
                return string.Empty;
            }

            switch (message.AssistantKind.Value)
            {
                case AgentTurnKind.FinalAnswer:
                    // Only final answers carry visible_text and compact_summary.
                    return JsonSerialization.Serialize(new
                    {
                        kind = "final_answer",
                        visible_text = message.VisibleText,
                        compact_summary = message.CompactSummary,
                        user_turn_summary = message.UserTurnSummary,
                        assistant_turn_summary = message.AssistantTurnSummary,
                        turn_scope = ToWireTurnScope(message.TurnScope),
                        host_action_intent = ToWireHostActionIntent(message.HostActionIntent),
                        tool_calls = message.ToolCalls,
                        suggested_actions = message.SuggestedActions,
                        pane_footer_html = message.PaneFooterHtml,
                        approval_state = message.ApprovalState
                    });
                // Tool-call turns omit visible text and suggested actions; the calls themselves go
                // under tool_calls.
                case AgentTurnKind.ToolCalls:
                    return JsonSerialization.Serialize(new
                    {
                        kind = "tool_calls",
                        user_turn_summary = message.UserTurnSummary,
                        assistant_turn_summary = message.AssistantTurnSummary,
                        turn_scope = ToWireTurnScope(message.TurnScope),
                        host_action_intent = ToWireHostActionIntent(message.HostActionIntent),
                        tool_calls = message.ToolCalls,
                        pane_footer_html = message.PaneFooterHtml,
                        approval_state = message.ApprovalState
                    });
                // Ask-user turns put UserQuestion under question and keep the suggested actions.
                case AgentTurnKind.AskUser:
                    return JsonSerialization.Serialize(new
                    {
                        kind = "ask_user",
                        user_turn_summary = message.UserTurnSummary,
                        assistant_turn_summary = message.AssistantTurnSummary,
                        turn_scope = ToWireTurnScope(message.TurnScope),
                        host_action_intent = ToWireHostActionIntent(message.HostActionIntent),
                        tool_calls = message.ToolCalls,
                        question = message.UserQuestion,
                        suggested_actions = message.SuggestedActions,
                        pane_footer_html = message.PaneFooterHtml,
                        approval_state = message.ApprovalState
                    });
                // Error turns put ErrorMessage under message and omit suggested actions.
                case AgentTurnKind.Error:
                    return JsonSerialization.Serialize(new
                    {
                        kind = "error",
                        user_turn_summary = message.UserTurnSummary,
                        assistant_turn_summary = message.AssistantTurnSummary,
                        turn_scope = ToWireTurnScope(message.TurnScope),
                        host_action_intent = ToWireHostActionIntent(message.HostActionIntent),
                        tool_calls = message.ToolCalls,
                        message = message.ErrorMessage,
                        pane_footer_html = message.PaneFooterHtml,
                        approval_state = message.ApprovalState
                    });
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Converts the scope to its lowercase wire name; null or an unlisted value becomes null.
        /// </summary>
        private static string ToWireTurnScope(AgentTurnScope? turnScope)
        {
            if (turnScope == null)
            {
                return null;
            }

            switch (turnScope.Value)
            {
                case AgentTurnScope.Item:
                    return "item";
                case AgentTurnScope.Global:
                    return "global";
                case AgentTurnScope.Mixed:
                    return "mixed";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts the intent to its snake-case wire name; null or an unlisted value becomes null.
        /// </summary>
        private static string ToWireHostActionIntent(AgentHostActionIntent? hostActionIntent)
        {
            if (hostActionIntent == null)
            {
                return null;
            }

            switch (hostActionIntent.Value)
            {
                case AgentHostActionIntent.AnswerOnly:
                    return "answer_only";
                case AgentHostActionIntent.Search:
                    return "search";
                case AgentHostActionIntent.CreateResponse:
                    return "create_response";
                default:
                    return null;
            }
        }

        /// <summary>
        /// A null or empty list gives an empty string, not an empty results array. Otherwise each
        /// result is projected, in order, to five fields, with OutputText placed under output.
        /// </summary>
        internal static string SerializeToolResults(System.Collections.Generic.IReadOnlyList<AgentToolResult> toolResults)
        {
            if (toolResults == null || toolResults.Count == 0)
            {
                return string.Empty;
            }

            return JsonSerialization.Serialize(new
            {
                results = toolResults.Select(toolResult => new
                {
                    call_id = toolResult.CallId,
                    tool = toolResult.Tool,
                    success = toolResult.Success,
                    result_summary = toolResult.ResultSummary,
                    output = toolResult.OutputText
                }).ToArray()
            });
        }
    }

    /// <summary>
    /// Outcome of a single parse. Success needs both a non-null Value and a blank ErrorMessage, so
    /// Succeeded(null) still reads as a failure, and Failed leaves Value null.
    /// </summary>
    public sealed class StructuredResponseParseResult<T> where T : class
    {
        public T Value { get; set; }

        public string ErrorMessage { get; set; }

        public bool Success => this.Value != null && string.IsNullOrWhiteSpace(this.ErrorMessage);

        public static StructuredResponseParseResult<T> Succeeded(T value)
        {
            return new StructuredResponseParseResult<T> { Value = value };
        }

        public static StructuredResponseParseResult<T> Failed(string errorMessage)
        {
            return new StructuredResponseParseResult<T> { ErrorMessage = errorMessage };
        }
    }

    /// <summary>
    /// Settings for one structured request. Messages defaults to an empty array rather than null,
    /// MaxTokens to 1024 and MaxParseAttempts to 3.
    /// </summary>
    public sealed class StructuredResponseRequest
    {
        public string Model { get; set; }

        public string SystemPrompt { get; set; }

        public System.Collections.Generic.IReadOnlyList<AgentConversationItem> Messages { get; set; } = Array.Empty<AgentConversationItem>();

        public bool EnableWebSearch { get; set; }

        public ReasoningProfile ReasoningProfile { get; set; }

        public string RepairInstructions { get; set; }

        public int MaxTokens { get; set; } = 1024;

        public int MaxParseAttempts { get; set; } = 3;

        /// <summary>
        /// Optional callbacks; both default to null.
        /// </summary>
        public System.Func<ProviderStreamEvent, System.Threading.CancellationToken, System.Threading.Tasks.Task> OnProviderStreamEventAsync { get; set; }

        public System.Action<ProviderTextResult> OnProviderResultReceived { get; set; }

        public PromptTokenEstimator TokenEstimator { get; set; }
    }

    /// <summary>
    /// Outcome of a structured request. Each factory fills just one of Value, ErrorMessage or
    /// PauseInfo, and the aggregate token counts stay null unless they are passed in.
    /// </summary>
    public sealed class StructuredResponseResult<T> where T : class
    {
        public T Value { get; private set; }

        public ProviderTextResult ProviderResult { get; private set; }

        public string RawResponseText { get; private set; }

        public string ErrorMessage { get; private set; }

        public int AttemptsUsed { get; private set; }

        public AgentToolLoopPauseInfo PauseInfo { get; private set; }

        public System.Collections.Generic.IReadOnlyList<AgentConversationItem> Conversation { get; private set; } = Array.Empty<AgentConversationItem>();

        public int? AggregatePromptTokenCount { get; private set; }

        public int? AggregateCompletionTokenCount { get; private set; }

        public int? AggregateTotalTokenCount { get; private set; }

        public int? AggregateTokenCountEstimate { get; private set; }

        /// <summary>
        /// Reports paused only while no error is recorded, so pause info alongside an error reads
        /// as neither paused nor successful.
        /// </summary>
        public bool IsPaused => this.PauseInfo != null && string.IsNullOrWhiteSpace(this.ErrorMessage);

        /// <summary>
        /// Requires a non-null value, a blank error and no pause info, so Success called with a
        /// null value still reports false.
        /// </summary>
        public bool IsSuccess => this.Value != null && string.IsNullOrWhiteSpace(this.ErrorMessage) && this.PauseInfo == null;

        public static StructuredResponseResult<T> Success(
            T value,
            ProviderTextResult providerResult,
            string rawResponseText,
            int attemptsUsed,
            System.Collections.Generic.IReadOnlyList<AgentConversationItem> conversation,
            int? aggregatePromptTokenCount = null,
            int? aggregateCompletionTokenCount = null,
            int? aggregateTotalTokenCount = null,
            int? aggregateTokenCountEstimate = null)
        {
            // A null conversation is stored as an empty array, so Conversation is never null after
            // any factory.
            return new StructuredResponseResult<T>
            {
                Value = value,
                ProviderResult = providerResult,
                RawResponseText = rawResponseText,
                AttemptsUsed = attemptsUsed,
                Conversation = conversation ?? Array.Empty<AgentConversationItem>(),
                AggregatePromptTokenCount = aggregatePromptTokenCount,
                AggregateCompletionTokenCount = aggregateCompletionTokenCount,
                AggregateTotalTokenCount = aggregateTotalTokenCount,
                AggregateTokenCountEstimate = aggregateTokenCountEstimate
            };
        }

        public static StructuredResponseResult<T> Failure(
            ProviderTextResult providerResult,
            string rawResponseText,
            string errorMessage,
            int attemptsUsed,
            System.Collections.Generic.IReadOnlyList<AgentConversationItem> conversation,
            int? aggregatePromptTokenCount = null,
            int? aggregateCompletionTokenCount = null,
            int? aggregateTotalTokenCount = null,
            int? aggregateTokenCountEstimate = null)
        {
            return new StructuredResponseResult<T>
            {
                ProviderResult = providerResult,
                RawResponseText = rawResponseText,
                ErrorMessage = errorMessage,
                AttemptsUsed = attemptsUsed,
                Conversation = conversation ?? Array.Empty<AgentConversationItem>(),
                AggregatePromptTokenCount = aggregatePromptTokenCount,
                AggregateCompletionTokenCount = aggregateCompletionTokenCount,
                AggregateTotalTokenCount = aggregateTotalTokenCount,
                AggregateTokenCountEstimate = aggregateTokenCountEstimate
            };
        }

        /// <summary>
        /// Pause results carry no Value, so IsSuccess is false and IsPaused depends on pauseInfo
        /// being non-null.
        /// </summary>
        public static StructuredResponseResult<T> Paused(
            ProviderTextResult providerResult,
            string rawResponseText,
            AgentToolLoopPauseInfo pauseInfo,
            int attemptsUsed,
            System.Collections.Generic.IReadOnlyList<AgentConversationItem> conversation,
            int? aggregatePromptTokenCount = null,
            int? aggregateCompletionTokenCount = null,
            int? aggregateTotalTokenCount = null,
            int? aggregateTokenCountEstimate = null)
        {
            return new StructuredResponseResult<T>
            {
                ProviderResult = providerResult,
                RawResponseText = rawResponseText,
                PauseInfo = pauseInfo,
                AttemptsUsed = attemptsUsed,
                Conversation = conversation ?? Array.Empty<AgentConversationItem>(),
                AggregatePromptTokenCount = aggregatePromptTokenCount,
                AggregateCompletionTokenCount = aggregateCompletionTokenCount,
                AggregateTotalTokenCount = aggregateTotalTokenCount,
                AggregateTokenCountEstimate = aggregateTokenCountEstimate
            };
        }
    }

    /// <summary>
    /// Plain record of a task draft, with every field held as a string.
    /// </summary>
    public sealed class TaskDraftData
    {
        public string Subject { get; set; }

        /// <summary>
        /// The due date is kept as text and is not parsed or checked here.
        /// </summary>
        public string DueDateTimeOffset { get; set; }

        public string Summary { get; set; }

        public string Importance { get; set; }
    }
}
