/*
 * Turns a list of learning records into one of two prompt texts. The first is an index of names,
 * summaries and update times, headed by instructions to fetch full detail with `read_learning`.
 * The second is a `<durable_learnings>` block that carries the full detail text. Both methods skip
 * null records, inactive records, and records with a blank name or blank detail. Both write their
 * header only when the first record passes that filter, and both return null instead of an empty
 * string when no record qualifies. The block form builds each element through private helpers that
 * trim, escape and indent the values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Skipper.Agent.DataAccess
{
    public static class LearningCatalogFormatter
    {
        /// <summary>
        /// Each entry is a bullet of four indented lines. DisplayName falls back to the trimmed
        /// Name, and a missing summary gives an empty `Summary:` line. The update time uses the
        /// round-trip "O" format in invariant culture.
        /// </summary>
        public static string Format(IReadOnlyList<LearningRecord> learnings)
        {
            if (learnings == null || learnings.Count == 0)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            bool hasEntry = false;
            for (int index = 0; index < learnings.Count; index++)
            {
                LearningRecord learning = learnings[index];
                // Detail text is never printed in the index, but it is still required. This
                // matches the repository's active-only lookups, so every listed name is one that
                // `read_learning` can resolve.
                if (learning == null
                    || !learning.IsActive
                    || string.IsNullOrWhiteSpace(learning.Name)
                    || string.IsNullOrWhiteSpace(learning.DetailText))
                {
                    continue;
                }

                // The instruction header is written once, just before the first qualifying entry.
                // If every record is skipped, no header is written and the method returns null.
                if (!hasEntry)
                {
                    builder.AppendLine("The Learning Catalog is an index only.");
                    builder.AppendLine("When you need a learning's full detail, call `read_learning` with `{\"name\":\"<Name>\"}` using the exact `Name` value shown below.");
                    builder.AppendLine("If you need several learnings, return multiple `read_learning` tool calls in the same turn.");
                    hasEntry = true;
                }

                // The header has already made the builder non-empty, so a blank line goes before
                // every entry, including the first, which separates it from the header.
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }

                builder.Append("- Name: ");
                builder.AppendLine(learning.Name.Trim());
                builder.Append("  DisplayName: ");
                builder.AppendLine(string.IsNullOrWhiteSpace(learning.DisplayName) ? learning.Name.Trim() : learning.DisplayName.Trim());
                builder.Append("  Summary: ");
                builder.AppendLine((learning.SummaryText ?? string.Empty).Trim());
                builder.Append("  UpdatedAtUtc: ");
                builder.AppendLine(learning.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            }

            // Trim drops the newline left by the last AppendLine.
            return hasEntry
                ? builder.ToString().Trim()
                : null;
        }

        /// <summary>
        /// Builds the same filtered set as Format, but as nested tags with the detail text
        /// included. The summary and SMTP address elements are left out when blank. learning_kind
        /// defaults to "general", the same default the repository applies when it reads rows.
        /// </summary>
        public static string FormatDurableLearnings(IReadOnlyList<LearningRecord> learnings)
        {
            if (learnings == null || learnings.Count == 0)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            bool hasEntry = false;
            for (int index = 0; index < learnings.Count; index++)
            {
                LearningRecord learning = learnings[index];
                if (learning == null
                    || !learning.IsActive
                    || string.IsNullOrWhiteSpace(learning.Name)
                    || string.IsNullOrWhiteSpace(learning.DetailText))
                {
                    continue;
                }

                if (!hasEntry)
                {
                    builder.AppendLine("<durable_learnings>");
                    hasEntry = true;
                }

                builder.AppendLine("  <learning>");
                // Name is passed untrimmed here because AppendXmlElement trims every value itself.
                AppendXmlElement(builder, "name", learning.Name, 4);
                AppendXmlElement(builder, "display_name", string.IsNullOrWhiteSpace(learning.DisplayName) ? learning.Name.Trim() : learning.DisplayName.Trim(), 4);
                AppendXmlElement(builder, "learning_kind", string.IsNullOrWhiteSpace(learning.LearningKind) ? "general" : learning.LearningKind.Trim(), 4);
                if (!string.IsNullOrWhiteSpace(learning.SummaryText))
                {
                    AppendXmlElement(builder, "summary", learning.SummaryText, 4);
                }

                if (!string.IsNullOrWhiteSpace(learning.IdentitySmtpAddress))
                {
                    AppendXmlElement(builder, "identity_smtp_address", learning.IdentitySmtpAddress, 4);
                }

                // The detail tags sit on lines of their own, and every detail line is indented six
                // spaces beneath them.
                builder.AppendLine("    <detail_text>");
                AppendEscapedIndentedMultiline(builder, learning.DetailText, 6);
                builder.AppendLine("    </detail_text>");
                builder.AppendLine("  </learning>");
            }

            if (!hasEntry)
            {
                return null;
            }

            // The closing tag is appended without a newline, so the final Trim only removes
            // leading whitespace.
            builder.Append("</durable_learnings>");
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Writes `&lt;name&gt;value&lt;/name&gt;` on one indented line, with the value trimmed and
        /// escaped. When the value is blank, the whole element is left out, not written empty.
        /// </summary>
        private static void AppendXmlElement(StringBuilder builder, string elementName, string value, int indentSpaces)
        {
            if (builder == null || string.IsNullOrWhiteSpace(elementName) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            string indent = new string(' ', indentSpaces);
            builder.Append(indent);
            builder.Append('<');
            builder.Append(elementName);
            builder.Append('>');
            builder.Append(EscapeXml(value.Trim()));
            builder.Append("</");
            builder.Append(elementName);
            builder.AppendLine(">");
        }

        /// <summary>
        /// Converts CRLF and lone CR to LF, trims the whole text, then writes each line indented
        /// and escaped. For example, "  a\r\n\r\nb " becomes three lines: "a", an empty line and
        /// "b", each after six spaces. Blank lines inside the text are kept.
        /// </summary>
        private static void AppendEscapedIndentedMultiline(StringBuilder builder, string value, int indentSpaces)
        {
            if (builder == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            string indent = new string(' ', indentSpaces);
            string[] lines = value
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Trim()
                .Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                builder.Append(indent);
                builder.AppendLine(EscapeXml(lines[index]));
            }
        }

        /// <summary>
        /// Only &amp;, &lt; and &gt; are replaced, which covers element text. The &amp; replacement
        /// has to run first; otherwise the &amp; inside "&amp;lt;" would be escaped again. For
        /// example, "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
        /// </summary>
        private static string EscapeXml(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }
    }
}
