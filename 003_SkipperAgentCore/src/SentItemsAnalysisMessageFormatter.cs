/*
 * Renders one sent message as plain text for Sent Items analysis. The output has the fixed header
 * lines From, Sent, To, Cc and Subject, then conversation lines that appear only when a value
 * exists, then a blank line and the body. A long body is cut to a character budget by keeping its
 * start and end, with a marker between them. SentItemsAnalysisMessage is the plain holder the
 * formatter reads.
 */
namespace Skipper.Agent.Core
{
    using System;
    using System.Text;

    public static class SentItemsAnalysisMessageFormatter
    {
        public const string DefaultTruncationMarker = "[... body truncated for Sent Items analysis ...]";

        public static string Format(SentItemsAnalysisMessage message, int maxBodyCharacters, int tailBodyCharacters)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            var builder = new StringBuilder();
            builder.AppendLine("From: " + NormalizeHeaderValue(message.From));
            // The round-trip "O" format keeps the offset. A missing send time still emits the
            // label, with an empty value.
            builder.AppendLine("Sent: " + (message.SentOn.HasValue ? message.SentOn.Value.ToString("O") : string.Empty));
            builder.AppendLine("To: " + NormalizeHeaderValue(message.To));
            builder.AppendLine("Cc: " + NormalizeHeaderValue(message.Cc));
            builder.AppendLine("Subject: " + NormalizeHeaderValue(message.Subject));
            // The invariant culture keeps the numbers the same whatever the machine's locale.
            AppendOptionalLine(builder, "Conversation depth", message.ConversationDepth.HasValue
                ? message.ConversationDepth.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null);
            AppendOptionalLine(builder, "Prior sent in conversation", message.PriorSentInConversationUtc.HasValue
                ? message.PriorSentInConversationUtc.Value.ToString("O")
                : null);
            AppendOptionalLine(builder, "Minutes since prior sent in conversation", message.MinutesSincePriorSentInConversation.HasValue
                ? message.MinutesSincePriorSentInConversation.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null);
            builder.AppendLine();
            builder.Append(TruncateBody(message.Body, maxBodyCharacters, tailBodyCharacters));
            return builder.ToString();
        }

        private static string NormalizeHeaderValue(string value)
        {
            // Null or whitespace values become empty strings, so every required header line is
            // always written.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private static void AppendOptionalLine(StringBuilder builder, string label, string value)
        {
            // Unlike the required headers, an optional line is left out entirely when its value is
            // null or whitespace.
            if (builder == null || string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            builder.AppendLine(label.Trim() + ": " + value.Trim());
        }

        private static string TruncateBody(string body, int maxBodyCharacters, int tailBodyCharacters)
        {
            if (body == null)
            {
                body = string.Empty;
            }

            // A budget of zero or less turns truncation off.
            if (maxBodyCharacters <= 0 || body.Length <= maxBodyCharacters)
            {
                return body;
            }

            var safeTailCharacters = Math.Max(0, tailBodyCharacters);
            var dividerLength = Environment.NewLine.Length;
            var markerLength = DefaultTruncationMarker.Length;
            // Reserves room for the marker and four newlines, two on each side of it. With budget
            // 200, the 48-character marker and two-character newlines, 200 - 48 - 8 = 144
            // characters remain for the head and tail.
            var availableNonHeadCharacters = maxBodyCharacters - markerLength - (4 * dividerLength);
            // When even the marker doesn't fit, the body is just cut to the budget with no marker.
            if (availableNonHeadCharacters <= 0)
            {
                return body.Substring(0, Math.Max(0, maxBodyCharacters));
            }

            // The tail gets at most half of the remaining room. Continuing the example with a
            // requested tail of 100, the tail gets 72 and the head 144 - 72 = 72.
            var effectiveTailCharacters = Math.Min(
                safeTailCharacters,
                availableNonHeadCharacters / 2);
            // With no tail, only the two newlines before the marker are needed, so the room is
            // recomputed and the head gains the difference.
            if (effectiveTailCharacters == 0)
            {
                availableNonHeadCharacters = maxBodyCharacters - markerLength - (2 * dividerLength);
                if (availableNonHeadCharacters <= 0)
                {
                    return body.Substring(0, Math.Max(0, maxBodyCharacters));
                }
            }

            // The head always keeps at least one character.
            var headCharacters = Math.Max(1, availableNonHeadCharacters - effectiveTailCharacters);
            // If the head and tail together would reach the body's length, the whole body is
            // returned instead.
            if (headCharacters + effectiveTailCharacters > body.Length)
            {
                return body;
            }

            var head = body.Substring(0, headCharacters);
            var tail = effectiveTailCharacters == 0
                ? string.Empty
                : body.Substring(body.Length - effectiveTailCharacters, effectiveTailCharacters);
            // Without a tail, the text ends with the marker.
            if (tail.Length == 0)
            {
                return head + Environment.NewLine + Environment.NewLine + DefaultTruncationMarker;
            }

            return head + Environment.NewLine + Environment.NewLine +
                   DefaultTruncationMarker + Environment.NewLine + Environment.NewLine +
                   tail;
        }
    }

    /// <summary>
    /// Every member is optional: Format turns null strings into empty text and leaves out the
    /// missing optional numbers and times.
    /// </summary>
    public sealed class SentItemsAnalysisMessage
    {
        public string From { get; set; }

        public DateTimeOffset? SentOn { get; set; }

        public string To { get; set; }

        public string Cc { get; set; }

        public string Subject { get; set; }

        public int? ConversationDepth { get; set; }

        public DateTimeOffset? PriorSentInConversationUtc { get; set; }

        public int? MinutesSincePriorSentInConversation { get; set; }

        public string Body { get; set; }
    }
}
