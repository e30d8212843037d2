/*
 * Renders one mail-memory email as a tagged plain-text block: an id header, one "key: value" line
 * per metadata field, then the body. Field values are flattened to one line, while the body keeps
 * its line breaks but is capped. Missing or whitespace-only values print as "(empty)".
 */
using System;
using System.Globalization;
using System.Text;

namespace Skipper.Agent.Core
{
    internal static class MailMemoryKnowledgeEmailFormatter
    {
        public const int DefaultBodyCharacterCap = 12000;
        public const int DefaultBodyTailCharacterCap = 2000;

        public static string Format(MailMemoryKnowledgeEmail email)
        {
            // Defaults allow 12000 body characters, of which up to 2000 come from the end.
            return Format(email, DefaultBodyCharacterCap, DefaultBodyTailCharacterCap);
        }

        public static string Format(MailMemoryKnowledgeEmail email, int bodyCharacterCap, int bodyTailCharacterCap)
        {
            if (email == null)
            {
                throw new ArgumentNullException("email");
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<email id=\"mail-memory-" + email.MailMemoryId.ToString(CultureInfo.InvariantCulture) + "\">");
            sb.AppendLine("origin: " + NormalizeForLine(email.Origin));
            sb.AppendLine("date_utc: " + email.MessageDateUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            sb.AppendLine("folder: " + NormalizeForLine(email.FolderPath));
            sb.AppendLine("from: " + NormalizeForLine(email.Sender));
            sb.AppendLine("to: " + NormalizeForLine(email.Recipients));
            sb.AppendLine("subject: " + NormalizeForLine(email.Subject));
            sb.AppendLine("body:");
            sb.AppendLine(TrimBody(email.Body, bodyCharacterCap, bodyTailCharacterCap));
            sb.AppendLine("</email>");
            // Trim drops the trailing newline left by the last AppendLine.
            return sb.ToString().Trim();
        }

        private static string TrimBody(string body, int characterCap, int tailCharacterCap)
        {
            string value = string.IsNullOrWhiteSpace(body)
                ? "(empty)"
                : body.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            // Caps below 100 are raised to 100.
            int cap = Math.Max(100, characterCap);
            if (value.Length <= cap)
            {
                return value;
            }

            // The tail never exceeds half the cap, and a negative tail cap gives no tail. Example:
            // with cap 12000 and tail cap 2000, a 15000-character body keeps its first 10000 and
            // last 2000 characters around a marker. The marker and newlines are added on top, so
            // the output can exceed the cap.
            int tailLength = Math.Max(0, Math.Min(tailCharacterCap, cap / 2));
            int leadLength = cap - tailLength;
            string lead = value.Substring(0, leadLength).TrimEnd();
            string tail = tailLength == 0
                ? string.Empty
                : value.Substring(value.Length - tailLength).TrimStart();
            return lead +
                Environment.NewLine +
                "[... body truncated; " + value.Length.ToString(CultureInfo.InvariantCulture) + " characters total ...]" +
                (tail.Length == 0 ? string.Empty : Environment.NewLine + tail);
        }

        private static string NormalizeForLine(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? "(empty)"
                : value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }
}
