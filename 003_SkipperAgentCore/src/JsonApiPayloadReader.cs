/*
 * Reads JSON object responses from model providers and turns responses that are not JSON, or that
 * report an error, into readable text. TryDeserializeRoot strips a wrapping Markdown code fence,
 * requires a leading '{', and parses with Newtonsoft, adding an excerpt around the failure
 * position when a reader error occurs. The content-type helpers decide whether a body should be
 * parsed at all. Error extraction reads error.message, then details, then type, and otherwise
 * falls back to the body, condensed to headings or text when it looks like HTML. The small
 * accessors return null instead of throwing for missing keys, wrong token types and bad numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    internal static class JsonApiPayloadReader
    {
        /// <summary>
        /// Convenience form that discards the error message; any failure simply returns null.
        /// </summary>
        public static JObject DeserializeRoot(string body)
        {
            JObject root;
            string errorMessage;
            TryDeserializeRoot(body, out root, out errorMessage);
            return root;
        }

        public static bool TryDeserializeRoot(string body, out JObject root, out string errorMessage)
        {
            root = null;
            errorMessage = null;

            if (String.IsNullOrWhiteSpace(body))
            {
                errorMessage = "The model response was empty.";
                return false;
            }

            // The fence is removed before the '{' check, so "```json\n{...}\n```" parses, while a
            // JSON array or a bare value is rejected even though it is valid JSON.
            var normalized = StripWrappingMarkdownCodeFence(body).TrimStart();
            if (normalized.StartsWith("{", StringComparison.Ordinal) == false)
            {
                errorMessage = "The model response must be a single JSON object that starts with '{'.";
                return false;
            }

            try
            {
                root = JObject.Parse(normalized);
                return true;
            }
            catch (JsonReaderException exception)
            {
                errorMessage = BuildJsonReaderErrorMessage(normalized, exception);
                return false;
            }
            catch (JsonSerializationException exception)
            {
                // For serialization errors the full exception text, stack trace included, becomes
                // the message, with no excerpt.
                errorMessage = exception.ToString();
                return false;
            }
        }

        /// <summary>
        /// Only a fence at the very start counts as wrapping. The first line, including any
        /// language tag, is dropped, and everything from the last "```" onward is cut. A fence with
        /// no newline after it is returned trimmed but still fenced. Unfenced input is trimmed, and
        /// null or whitespace input comes back unchanged.
        /// </summary>
        internal static string StripWrappingMarkdownCodeFence(string body)
        {
            if (String.IsNullOrWhiteSpace(body))
            {
                return body;
            }

            var trimmed = body.Trim();
            if (trimmed.StartsWith("```", StringComparison.Ordinal) == false)
            {
                return trimmed;
            }

            var firstLineBreak = trimmed.IndexOf('\n');
            if (firstLineBreak < 0)
            {
                return trimmed;
            }

            var withoutOpeningFence = trimmed.Substring(firstLineBreak + 1);
            var closingFenceIndex = withoutOpeningFence.LastIndexOf("```", StringComparison.Ordinal);
            if (closingFenceIndex >= 0)
            {
                withoutOpeningFence = withoutOpeningFence.Substring(0, closingFenceIndex);
            }

            return withoutOpeningFence.Trim();
        }

        /// <summary>
        /// Yields nothing for null or non-array tokens, so callers can loop over optional arrays
        /// without type checks.
        /// </summary>
        public static IEnumerable<JToken> Enumerate(JToken value)
        {
            var array = value as JArray;
            if (array == null)
            {
                yield break;
            }

            foreach (var item in array)
            {
                yield return item;
            }
        }

        public static JObject AsDictionary(JToken value)
        {
            return value as JObject;
        }

        /// <summary>
        /// String tokens are returned as they are, and other token types go through
        /// Convert.ToString, so the number 42 returns "42"; a missing key or a JSON null gives
        /// null.
        /// </summary>
        public static string GetString(JObject dictionary, string key)
        {
            if (dictionary == null || String.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            var value = dictionary[key];
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            if (value.Type == JTokenType.String)
            {
                return value.Value<string>();
            }

            return Convert.ToString(value);
        }

        public static JToken GetValue(JObject dictionary, string key)
        {
            if (dictionary == null || String.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            return dictionary[key];
        }

        /// <summary>
        /// Value&lt;int&gt; also converts numeric strings such as "12"; unparsable text,
        /// out-of-range numbers and non-convertible tokens return null instead of throwing.
        /// </summary>
        public static int? GetInt32(JObject dictionary, string key)
        {
            var token = GetValue(dictionary, key);
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            try
            {
                return token.Value<int>();
            }
            catch (FormatException)
            {
                return null;
            }
            catch (InvalidCastException)
            {
                return null;
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        /// <summary>
        /// Drops blank entries, trims the rest and joins them with Environment.NewLine; an empty
        /// sequence gives an empty string.
        /// </summary>
        public static string JoinNonEmptyText(IEnumerable<string> values)
        {
            return String.Join(
                Environment.NewLine,
                values
                    .Where(value => String.IsNullOrWhiteSpace(value) == false)
                    .Select(value => value.Trim()));
        }

        /// <summary>
        /// Needs an "error" object; message takes priority over details, and details over type. It
        /// returns null when "error" is absent or is not an object.
        /// </summary>
        public static string ExtractErrorMessage(JObject root)
        {
            var error = AsDictionary(GetValue(root, "error"));
            if (error == null)
            {
                return null;
            }

            var message = GetString(error, "message");
            if (String.IsNullOrWhiteSpace(message) == false)
            {
                return message;
            }

            var details = GetString(error, "details");
            if (String.IsNullOrWhiteSpace(details) == false)
            {
                return details;
            }

            return GetString(error, "type");
        }

        /// <summary>
        /// Parameters after ';' are ignored, so "application/json; charset=utf-8" matches, and so
        /// does any "+json" suffix type such as "application/problem+json".
        /// </summary>
        public static bool HasJsonContentType(string contentType)
        {
            var normalized = GetNormalizedContentType(contentType);
            return String.Equals(normalized, "application/json", StringComparison.OrdinalIgnoreCase)
                || String.Equals(normalized, "text/json", StringComparison.OrdinalIgnoreCase)
                || (String.IsNullOrWhiteSpace(normalized) == false && normalized.EndsWith("+json", StringComparison.OrdinalIgnoreCase));
        }

        public static bool TryDeserializeExpectedJsonObject(
            string body,
            string contentType,
            out JObject root,
            out string errorMessage)
        {
            // A body whose declared content type is not JSON is rejected without parsing, and the
            // message is built from the content type and a summary of the body.
            if (ShouldTreatResponseAsJson(contentType, body) == false)
            {
                root = null;
                errorMessage = BuildUnexpectedJsonResponseMessage(contentType, body);
                return false;
            }

            return TryDeserializeRoot(body, out root, out errorMessage);
        }

        /// <summary>
        /// Parses only when ShouldTreatResponseAsJson agrees. If no error field can be read,
        /// including when parsing fails, the body itself is returned normalized: an HTML summary,
        /// the trimmed text, or null when blank.
        /// </summary>
        public static string ExtractErrorMessageOrFallback(string bodyOrMessage, string contentType = null)
        {
            var errorMessage = ExtractErrorMessage(ShouldTreatResponseAsJson(contentType, bodyOrMessage)
                ? DeserializeRoot(bodyOrMessage)
                : null);

            if (errorMessage != null)
            {
                return errorMessage;
            }

            return NormalizeNonJsonErrorBody(bodyOrMessage);
        }

        public static string BuildUnexpectedJsonResponseMessage(string contentType, string body)
        {
            var normalizedBody = NormalizeNonJsonErrorBody(body);
            // Example: "text/html; charset=utf-8" produces "The provider returned 'text/html'
            // instead of JSON.", followed by the body summary.
            var prefix = String.IsNullOrWhiteSpace(contentType)
                ? "The provider returned a non-JSON response."
                : "The provider returned '" + (GetNormalizedContentType(contentType) ?? contentType.Trim()) + "' instead of JSON.";

            if (String.IsNullOrWhiteSpace(normalizedBody))
            {
                return prefix;
            }

            return prefix + " " + normalizedBody;
        }

        private static string BuildJsonReaderErrorMessage(string body, JsonReaderException exception)
        {
            if (exception == null)
            {
                return "The response could not be parsed.";
            }

            var exceptionMessage = exception.ToString();
            // The excerpt covers up to 20 characters on each side of the reported failure
            // position.
            var excerpt = BuildErrorExcerpt(body, exception.LineNumber, exception.LinePosition, 20);
            if (String.IsNullOrWhiteSpace(excerpt))
            {
                return exceptionMessage;
            }

            var builder = new StringBuilder(exceptionMessage.Length + excerpt.Length + 64);
            builder.AppendLine(exceptionMessage);
            builder.Append("Error excerpt: ");
            builder.Append(excerpt);
            return builder.ToString();
        }

        /// <summary>
        /// Example: an offset of 50 in a 200-character body gives characters 30 to 69, with "..."
        /// on both sides. Line breaks are written as \r and \n escapes so the excerpt stays on one
        /// line.
        /// </summary>
        private static string BuildErrorExcerpt(string body, int lineNumber, int linePosition, int radius)
        {
            if (String.IsNullOrEmpty(body) || lineNumber < 1 || linePosition < 1 || radius < 0)
            {
                return null;
            }

            var characterOffset = GetCharacterOffset(body, lineNumber, linePosition);
            if (characterOffset < 0)
            {
                return null;
            }

            // An offset at or past the end is pulled back to the last character, so the excerpt
            // still shows the tail of the body.
            var anchorIndex = Math.Min(characterOffset, body.Length - 1);
            var startIndex = Math.Max(0, anchorIndex - radius);
            var endIndex = Math.Min(body.Length, anchorIndex + radius);
            if (endIndex <= startIndex)
            {
                return null;
            }

            var snippet = body.Substring(startIndex, endIndex - startIndex)
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
            var prefix = startIndex > 0 ? "..." : String.Empty;
            var suffix = endIndex < body.Length ? "..." : String.Empty;
            return prefix + snippet + suffix;
        }

        private static int GetCharacterOffset(string body, int lineNumber, int linePosition)
        {
            var currentLine = 1;
            var index = 0;

            while (currentLine < lineNumber && index < body.Length)
            {
                var ch = body[index++];
                if (ch == '\r')
                {
                    if (index < body.Length && body[index] == '\n')
                    {
                        index++;
                    }

                    currentLine++;
                    continue;
                }

                if (ch == '\n')
                {
                    currentLine++;
                }
            }

            if (currentLine != lineNumber)
            {
                return -1;
            }

            return Math.Min(index + linePosition - 1, body.Length);
        }

        private static string NormalizeNonJsonErrorBody(string bodyOrMessage)
        {
            if (String.IsNullOrWhiteSpace(bodyOrMessage))
            {
                return null;
            }

            var trimmed = bodyOrMessage.Trim();
            if (LooksLikeHtml(trimmed) == false)
            {
                return trimmed;
            }

            var htmlSummary = ExtractHtmlErrorSummary(trimmed);
            if (String.IsNullOrWhiteSpace(htmlSummary) == false)
            {
                return htmlSummary;
            }

            return trimmed;
        }

        /// <summary>
        /// A declared JSON type always wins and any other declared type blocks parsing; only when
        /// no content type is given does a leading '{' in the body decide.
        /// </summary>
        private static bool ShouldTreatResponseAsJson(string contentType, string body)
        {
            if (HasJsonContentType(contentType))
            {
                return true;
            }

            if (String.IsNullOrWhiteSpace(contentType) == false)
            {
                return false;
            }

            var normalizedBody = body?.TrimStart();
            return String.IsNullOrWhiteSpace(normalizedBody) == false
                && normalizedBody.StartsWith("{", StringComparison.Ordinal);
        }

        /// <summary>
        /// Besides a doctype or html prefix, any body that starts with '&lt;' and contains a
        /// closing tag counts, so an XML body is summarized the same way.
        /// </summary>
        private static bool LooksLikeHtml(string body)
        {
            if (String.IsNullOrWhiteSpace(body))
            {
                return false;
            }

            var normalizedBody = body.TrimStart();
            if (normalizedBody.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
                || normalizedBody.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return normalizedBody.StartsWith("<", StringComparison.Ordinal)
                && normalizedBody.IndexOf("</", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Removes script, style, noscript and comment nodes first, so their text cannot leak into
        /// the summary. From h1, h2, p and li text it keeps up to three unique segments, skipping
        /// any shorter than four characters, joins them and truncates to 320 characters. Title text
        /// is used only when none of those remain, and the whole document's text is used when
        /// nothing at all remains.
        /// </summary>
        private static string ExtractHtmlErrorSummary(string html)
        {
            if (String.IsNullOrWhiteSpace(html))
            {
                return null;
            }

            var document = new HtmlDocument
            {
                OptionFixNestedTags = true
            };
            document.LoadHtml(html);

            RemoveNodes(document, "//script|//style|//noscript|//comment()");

            var headingSegments = new List<string>();
            var titleSegments = new List<string>();

            foreach (var node in document.DocumentNode.SelectNodes("//title|//h1|//h2|//p|//li")
                ?? Enumerable.Empty<HtmlNode>())
            {
                var nodeName = node.Name;
                var text = NormalizeHtmlText(node.InnerText);
                if (String.IsNullOrWhiteSpace(text) || text.Length < 4)
                {
                    continue;
                }

                if (String.Equals(nodeName, "title", StringComparison.OrdinalIgnoreCase))
                {
                    AddUniqueSegment(titleSegments, text);
                    continue;
                }

                AddUniqueSegment(headingSegments, text);
            }

            var chosenSegments = headingSegments.Count > 0 ? headingSegments : titleSegments;
            if (chosenSegments.Count > 0)
            {
                return TruncateText(String.Join(" ", chosenSegments.Take(3)), 320);
            }

            return TruncateText(NormalizeHtmlText(document.DocumentNode.InnerText), 320);
        }

        /// <summary>
        /// The case-insensitive duplicate check keeps text repeated across headings or paragraphs
        /// from appearing twice in the summary.
        /// </summary>
        private static void AddUniqueSegment(List<string> segments, string segment)
        {
            if (segments == null || String.IsNullOrWhiteSpace(segment))
            {
                return;
            }

            if (segments.Any(existing => String.Equals(existing, segment, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            segments.Add(segment);
        }

        /// <summary>
        /// Decodes HTML entities and collapses each whitespace run to one space; a blank result
        /// becomes null.
        /// </summary>
        private static string NormalizeHtmlText(string html)
        {
            if (String.IsNullOrWhiteSpace(html))
            {
                return null;
            }

            var decoded = WebUtility.HtmlDecode(html);
            var collapsed = WhitespaceRegex.Replace(decoded ?? String.Empty, " ").Trim();
            return String.IsNullOrWhiteSpace(collapsed) ? null : collapsed;
        }

        private static void RemoveNodes(HtmlDocument document, string xpath)
        {
            var nodes = document?.DocumentNode.SelectNodes(xpath);
            foreach (var node in nodes ?? Enumerable.Empty<HtmlNode>())
            {
                node.Remove();
            }
        }

        /// <summary>
        /// Drops parameters after the first ';' and trims; returns null when nothing remains, as
        /// with ";charset=utf-8".
        /// </summary>
        private static string GetNormalizedContentType(string contentType)
        {
            if (String.IsNullOrWhiteSpace(contentType))
            {
                return null;
            }

            var semicolonIndex = contentType.IndexOf(';');
            var withoutParameters = semicolonIndex >= 0
                ? contentType.Substring(0, semicolonIndex)
                : contentType;

            var normalized = withoutParameters.Trim();
            return String.IsNullOrWhiteSpace(normalized) ? null : normalized;
        }

        /// <summary>
        /// Cuts at the last space at or before maxLength when that space lies beyond the halfway
        /// point, otherwise cuts hard at maxLength, then appends "...". Example: with a limit of
        /// 320 and the last space at 100, which is below 160, the text is cut at 320. The ellipsis
        /// makes the result three characters longer than the limit.
        /// </summary>
        private static string TruncateText(string value, int maxLength)
        {
            if (String.IsNullOrWhiteSpace(value) || maxLength < 1 || value.Length <= maxLength)
            {
                return value;
            }

            // Here value.Length is greater than maxLength, so the backward search starts at index
            // maxLength.
            var lastSpaceIndex = value.LastIndexOf(' ', Math.Min(maxLength, value.Length - 1));
            if (lastSpaceIndex < maxLength / 2)
            {
                lastSpaceIndex = maxLength;
            }

            return value.Substring(0, lastSpaceIndex).TrimEnd() + "...";
        }

        private static readonly Regex WhitespaceRegex = new Regex("\\s+", RegexOptions.Compiled);
    }
}
