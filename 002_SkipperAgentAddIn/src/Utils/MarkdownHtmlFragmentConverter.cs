/*
 * Converts markdown into an HTML fragment in one pass over its lines. Convert walks a line index.
 * Fenced code, lists and block quotes use up their own lines and jump ahead with continue, while
 * headings, rules, blank lines and plain text move on by one line. Plain lines collect in a
 * paragraph buffer that FlushParagraph writes out as a <p> before every block element and at the
 * end. Every piece of visible text except fenced code goes through ConvertInline, which parks code
 * spans behind numbered placeholders, HTML-encodes the rest, applies links, bold, italic and
 * strikethrough, and then puts the code spans back.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Skipper.Agent.AddIn.Utils
{
    /// <summary>
    /// Turns the markdown the model writes into an HTML fragment: headings, paragraphs (single line
    /// breaks kept as &lt;br&gt;), bullet and numbered lists, block quotes, rules, fenced code,
    /// inline code, bold, italic, strikethrough and links. All text is HTML-encoded; links keep
    /// only http, https, mailto and addin targets.
    /// </summary>
    internal static class MarkdownHtmlFragmentConverter
    {
        /// <summary>
        /// A heading is one to six hashes plus whitespace; the lazy text group lets trailing hashes
        /// and spaces fall away, so "## Title ##" gives level 2 and "Title". "#Title" has no space
        /// and stays paragraph text.
        /// </summary>
        private static readonly Regex HeadingPattern = new Regex(@"^(#{1,6})\s+(.*?)\s*#*\s*$");
        private static readonly Regex BulletPattern = new Regex(@"^\s*[-*+]\s+(.*)$");
        private static readonly Regex NumberPattern = new Regex(@"^\s*\d+[.)]\s+(.*)$");
        /// <summary>
        /// Three or more of the same marker, with spaces allowed between them. The backreference
        /// makes "- - -" a rule but not "-*-". Convert tests this before the list patterns, since
        /// "* * *" would otherwise match as a bullet.
        /// </summary>
        private static readonly Regex RulePattern = new Regex(@"^\s*([-*_])(\s*\1){2,}\s*$");
        private static readonly Regex CodeSpanPattern = new Regex(@"`([^`]+)`");
        private static readonly Regex LinkPattern = new Regex(@"\[([^\]]+)\]\(([^)\s]+)\)");
        /// <summary>
        /// Only one alternative captures per match, so the other group is empty and the replacement
        /// in ConvertInline can simply join both groups.
        /// </summary>
        private static readonly Regex BoldPattern = new Regex(@"\*\*(.+?)\*\*|__(.+?)__");
        /// <summary>
        /// Runs after bold, so "**" pairs are already gone. The star form needs non-space text just
        /// inside the markers. The underscore form also refuses word characters on either side, so
        /// snake_case_name stays literal.
        /// </summary>
        private static readonly Regex ItalicPattern = new Regex(@"(?<![\*\w])\*(?!\s)(.+?)(?<!\s)\*(?!\*)|(?<![_\w])_(?!\s)(.+?)(?<!\s)_(?![_\w])");
        private static readonly Regex StrikePattern = new Regex(@"~~(.+?)~~");
        /// <summary>
        /// Matches the markers ConvertInline leaves where code spans were; the digits index its
        /// list of converted spans.
        /// </summary>
        private static readonly Regex PlaceholderPattern = new Regex("\u0001(\\d+)\u0001");

        public static string Convert(string markdown)
        {
            if (string.IsNullOrWhiteSpace(markdown))
            {
                return string.Empty;
            }

            // CRLF and lone CR both become LF, so Split yields one entry per line whatever line
            // endings the text used.
            string[] lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var html = new StringBuilder();
            var paragraph = new List<string>();
            int index = 0;
            while (index < lines.Length)
            {
                string line = lines[index];
                string trimmed = line.Trim();
                Match match;

                // Fences are found on the trimmed line, so indented fences count and anything
                // after the backticks on the opening line is dropped. Code lines keep their own
                // indentation.
                if (trimmed.StartsWith("```", StringComparison.Ordinal))
                {
                    FlushParagraph(html, paragraph);
                    var code = new List<string>();
                    index++;
                    // With no closing fence, the block runs to the end of the input.
                    while (index < lines.Length && !lines[index].Trim().StartsWith("```", StringComparison.Ordinal))
                    {
                        code.Add(lines[index]);
                        index++;
                    }

                    // Code is only HTML-encoded and never passed to ConvertInline, so markdown
                    // inside it stays literal.
                    html.Append("<pre><code>").Append(WebUtility.HtmlEncode(string.Join("\n", code))).Append("</code></pre>");
                    // Skips the closing fence; when the fence was unclosed, this just moves past
                    // the end and ends the outer loop.
                    index++;
                    continue;
                }

                if (trimmed.Length == 0)
                {
                    FlushParagraph(html, paragraph);
                }
                else if ((match = HeadingPattern.Match(trimmed)).Success)
                {
                    FlushParagraph(html, paragraph);
                    int level = match.Groups[1].Value.Length;
                    html.Append("<h").Append(level).Append('>').Append(ConvertInline(match.Groups[2].Value)).Append("</h").Append(level).Append('>');
                }
                else if (RulePattern.IsMatch(trimmed))
                {
                    FlushParagraph(html, paragraph);
                    html.Append("<hr/>");
                }
                else if (BulletPattern.IsMatch(line) || NumberPattern.IsMatch(line))
                {
                    FlushParagraph(html, paragraph);
                    // The first item fixes the list type. The loop below stops at the first line
                    // that does not match that same pattern, so a blank line, a paragraph line or
                    // a switch from "-" to "1." ends this list. Item numbers are dropped, so "3.
                    // a" and "7. b" get the ordered list's default numbering.
                    Regex itemPattern = BulletPattern.IsMatch(line) ? BulletPattern : NumberPattern;
                    string tag = itemPattern == BulletPattern ? "ul" : "ol";
                    html.Append('<').Append(tag).Append('>');
                    while (index < lines.Length && (match = itemPattern.Match(lines[index])).Success)
                    {
                        html.Append("<li>").Append(ConvertInline(match.Groups[1].Value.Trim())).Append("</li>");
                        index++;
                    }

                    html.Append("</").Append(tag).Append('>');
                    // index already points past the last item, so the shared increment at the
                    // bottom of the loop is skipped.
                    continue;
                }
                else if (trimmed.StartsWith(">", StringComparison.Ordinal))
                {
                    FlushParagraph(html, paragraph);
                    var quote = new List<string>();
                    while (index < lines.Length && lines[index].Trim().StartsWith(">", StringComparison.Ordinal))
                    {
                        // Only the first '>' and the spaces around it are removed, so ">> a"
                        // becomes "> a" and the recursive Convert renders it as a nested quote.
                        quote.Add(lines[index].Trim().Substring(1).Trim());
                        index++;
                    }

                    // The quote body is converted as markdown of its own, so headings, lists and
                    // paragraphs work inside it.
                    html.Append("<blockquote>").Append(Convert(string.Join("\n", quote))).Append("</blockquote>");
                    continue;
                }
                else
                {
                    // Paragraph lines are stored trimmed, so leading indentation is lost.
                    paragraph.Add(trimmed);
                }

                index++;
            }

            FlushParagraph(html, paragraph);
            return html.ToString();
        }

        private static void FlushParagraph(StringBuilder html, List<string> paragraph)
        {
            if (paragraph.Count == 0)
            {
                return;
            }

            // Lines are joined with LF and turned into <br/> only after inline conversion. Because
            // '.' in the inline patterns does not match LF, bold, italic and strikethrough cannot
            // span two lines.
            html.Append("<p>").Append(ConvertInline(string.Join("\n", paragraph)).Replace("\n", "<br/>")).Append("</p>");
            paragraph.Clear();
        }

        private static string ConvertInline(string text)
        {
            // Code spans are set aside first so nothing inside them is formatted.
            var codeSpans = new List<string>();
            string result = CodeSpanPattern.Replace(text, match =>
            {
                codeSpans.Add("<code>" + WebUtility.HtmlEncode(match.Groups[1].Value) + "</code>");
                return "\u0001" + (codeSpans.Count - 1) + "\u0001";
            });

            // Encoding comes after the code spans are removed, so their already encoded text is
            // not encoded twice. It also comes before the markup below is added, so the tags
            // inserted afterwards stay real tags.
            result = WebUtility.HtmlEncode(result);
            // The link pattern sees encoded text, so an '&' in a target is already "&amp;" when it
            // is placed in the href.
            result = LinkPattern.Replace(result, match =>
            {
                string target = match.Groups[2].Value;
                return IsAllowedLinkTarget(target)
                    ? "<a href=\"" + target + "\">" + match.Groups[1].Value + "</a>"
                    : match.Groups[1].Value;
            });
            result = BoldPattern.Replace(result, match => "<strong>" + match.Groups[1].Value + match.Groups[2].Value + "</strong>");
            result = ItalicPattern.Replace(result, match => "<em>" + match.Groups[1].Value + match.Groups[2].Value + "</em>");
            // $1 is the text between the tildes.
            result = StrikePattern.Replace(result, "<del>$1</del>");
            // Placeholders are swapped back last, so no formatting pass ever saw the code span
            // contents.
            return PlaceholderPattern.Replace(result, match => codeSpans[int.Parse(match.Groups[1].Value)]);
        }

        private static bool IsAllowedLinkTarget(string target)
        {
            return target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                || target.StartsWith("addin://", StringComparison.OrdinalIgnoreCase);
        }
    }
}
