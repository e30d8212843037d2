/*
 * Finds where quoted earlier mail starts inside a draft body and returns the character offset of
 * that line, or -1 if there is none. The text is split into lines that keep their start offsets,
 * then scanned from top to bottom. The first line that qualifies decides the result: an
 * "-----Original Message-----" marker, a horizontal rule followed within 12 lines by a marker or
 * header block, or the first line of a block of From/Sent/To/Cc/Subject headers. A header block is
 * judged by which names appear in a short window, so a lone "To:" line in prose does not count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skipper.Agent.Core
{
    public static class DraftQuotedReplyHeaderDetector
    {
        /// <summary>
        /// Returns an offset into the original string, not a line index, so the result can be used
        /// directly as a cut point; null or empty input returns -1.
        /// </summary>
        public static int TryFindBoundary(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return -1;
            }

            var lines = ReadLines(text);

            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // Trimming lets indented markers and lines with trailing spaces still match, while
                // StartIndex still points at the raw line start, before any indentation.
                var trimmedLine = line.Text.Trim();
                if (trimmedLine.Length == 0)
                {
                    continue;
                }

                if (String.Equals(trimmedLine, "-----Original Message-----", StringComparison.OrdinalIgnoreCase))
                {
                    return line.StartIndex;
                }

                // A rule alone is not enough: a decorative line of dashes that has no marker or
                // header block soon after it is skipped and the scan goes on.
                if (IsHorizontalSeparatorLine(trimmedLine)
                    && LooksLikeQuotedSectionAfterSeparator(lines, i))
                {
                    return line.StartIndex;
                }

                string firstHeader;
                if (IsReplyHeaderLine(trimmedLine, out firstHeader) == false)
                {
                    continue;
                }

                // Example: "From: A" followed by "Sent: Monday" gives From plus Sent and returns
                // the From line's offset, while "To: team" followed by prose passes none of the
                // block rules.
                if (LooksLikeReplyHeaderBlock(lines, i, firstHeader))
                {
                    return line.StartIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Collects header names from the line at startIndex and the following lines until the
        /// first non-blank line that is not a header. The block is accepted if it has From and
        /// Sent, or From with To or Subject, or Sent and To with at least three non-blank lines
        /// counted.
        /// </summary>
        private static bool LooksLikeReplyHeaderBlock(
            IReadOnlyList<LineInfo> lines,
            int startIndex,
            string firstHeader)
        {
            // The set compares names case-insensitively, so "FROM:" satisfies the Contains("From")
            // checks, and a repeated header collapses to one entry.
            var headers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                firstHeader
            };
            var nonBlankCount = 1;
            // The loop condition is i <= startIndex + 7, so up to seven lines after the first are
            // examined; blank lines use up this window without being counted.
            var maximumLinesExclusive = startIndex + 7;

            for (var i = startIndex + 1; i < lines.Count && i <= maximumLinesExclusive; i++)
            {
                var trimmedLine = lines[i].Text.Trim();
                if (trimmedLine.Length == 0)
                {
                    continue;
                }

                // The non-header line that stops the scan is counted before the break, so "Sent:"
                // then "To:" then one body line reaches a count of three.
                nonBlankCount++;

                string headerName;
                if (IsReplyHeaderLine(trimmedLine, out headerName) == false)
                {
                    break;
                }

                headers.Add(headerName);
            }

            if (headers.Contains("From") && headers.Contains("Sent"))
            {
                return true;
            }

            if (headers.Contains("From") && (headers.Contains("To") || headers.Contains("Subject")))
            {
                return true;
            }

            if (headers.Contains("Sent") && headers.Contains("To") && nonBlankCount >= 3)
            {
                return true;
            }

            return false;
        }

        private static bool LooksLikeQuotedSectionAfterSeparator(
            IReadOnlyList<LineInfo> lines,
            int separatorIndex)
        {
            // Examines up to 12 lines after the separator, skipping blanks, and succeeds on the
            // first marker or header block; unlike the header scan, other non-blank lines do not
            // end the search.
            const int maximumLinesAfterSeparator = 12;

            for (var i = separatorIndex + 1; i < lines.Count && i <= separatorIndex + maximumLinesAfterSeparator; i++)
            {
                var trimmedLine = lines[i].Text.Trim();
                if (trimmedLine.Length == 0)
                {
                    continue;
                }

                if (String.Equals(trimmedLine, "-----Original Message-----", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                string firstHeader;
                if (IsReplyHeaderLine(trimmedLine, out firstHeader)
                    && LooksLikeReplyHeaderBlock(lines, i, firstHeader))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsHorizontalSeparatorLine(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Whitespace is removed before measuring, so "- - - - - - - -" counts as eight
            // separator characters.
            var compact = new String(text.Where(c => !Char.IsWhiteSpace(c)).ToArray());
            // Runs shorter than eight characters, such as "---" used inside text, are not treated
            // as rules.
            if (compact.Length < 8)
            {
                return false;
            }

            foreach (var character in compact)
            {
                if (IsSeparatorCharacter(character) == false)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsSeparatorCharacter(char character)
        {
            switch (character)
            {
                case '-':
                case '–':
                case '—':
                case '─':
                case '━':
                case '_':
                case '=':
                case '~':
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts text of at least four characters whose part before the first colon, once
        /// trimmed, is one of five names compared case-insensitively; headerName keeps that part
        /// with its original casing.
        /// </summary>
        private static bool IsReplyHeaderLine(string text, out string headerName)
        {
            headerName = null;
            if (text.Length < 4)
            {
                return false;
            }

            var colonIndex = text.IndexOf(':');
            // A colon at index 0, or no colon at all, means there is no header name.
            if (colonIndex <= 0)
            {
                return false;
            }

            var name = text.Substring(0, colonIndex).Trim();
            var normalized = name.ToLowerInvariant();
            if (normalized != "from" && normalized != "sent" && normalized != "to" && normalized != "cc" && normalized != "subject")
            {
                return false;
            }

            headerName = name;
            return true;
        }

        /// <summary>
        /// Splits on \r\n, \r or \n and records each line's offset in the original string, so a
        /// matched line maps straight back to a position in the text.
        /// </summary>
        private static List<LineInfo> ReadLines(string text)
        {
            var lines = new List<LineInfo>();
            var position = 0;
            while (position < text.Length)
            {
                var lineStart = position;
                while (position < text.Length && text[position] != '\r' && text[position] != '\n')
                {
                    position++;
                }

                var lineText = text.Substring(lineStart, position - lineStart);
                lines.Add(new LineInfo(lineStart, lineText));

                if (position < text.Length && text[position] == '\r')
                {
                    position++;
                }

                if (position < text.Length && text[position] == '\n')
                {
                    position++;
                }
            }

            // When the text ends with a line break, an extra empty line starting at text.Length is
            // added to represent the empty final line.
            if (text.Length == 0 || text[text.Length - 1] == '\r' || text[text.Length - 1] == '\n')
            {
                lines.Add(new LineInfo(text.Length, String.Empty));
            }

            return lines;
        }

        /// <summary>
        /// Pairs a line's text with its offset; null text is stored as empty so the Trim calls
        /// elsewhere never meet null.
        /// </summary>
        private readonly struct LineInfo
        {
            public LineInfo(int startIndex, string text)
            {
                StartIndex = startIndex;
                Text = text ?? String.Empty;
            }

            public int StartIndex { get; }

            public string Text { get; }
        }
    }
}
