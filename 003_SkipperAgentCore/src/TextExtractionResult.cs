/*
 * Holds one window of extracted text and the paging data needed to read the rest. CreateTextResult
 * normalizes line endings, clamps the start position and window size, cuts the substring, and
 * fills HasMore, NextStartChar and a follow-up hint. A caller reads a whole file by passing each
 * NextStartChar back as the next start position until HasMore is false. Every character position
 * refers to the text after line-ending normalization, not to the raw bytes.
 */
using System;
using System.Collections.Generic;

namespace Skipper.Agent.Core
{
    public sealed class TextExtractionResult
    {
        public bool Success { get; set; }
        public bool Unsupported { get; set; }
        public string ResultKind { get; set; }
        public string SourceName { get; set; }
        public string ResolvedName { get; set; }
        public string DetectedType { get; set; }
        public int StartChar { get; set; }
        /// <summary>
        /// Exclusive end, so EndCharExclusive minus StartChar equals ReturnedCharacterCount for
        /// text results.
        /// </summary>
        public int EndCharExclusive { get; set; }
        public int ReturnedCharacterCount { get; set; }
        public int MaxCharactersApplied { get; set; }
        public string TextContent { get; set; }
        public bool TextTruncated { get; set; }
        public bool HasMore { get; set; }
        /// <summary>
        /// Null when the window reaches the end of the text; otherwise equal to EndCharExclusive.
        /// </summary>
        public int? NextStartChar { get; set; }
        public int TotalCharacterCount { get; set; }
        public string FollowUpHint { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Getter-only and created empty; callers fill it with AddRange, and it stays empty for
        /// text results.
        /// </summary>
        public List<string> ArchiveEntries { get; } = new List<string>();
    }

    public static class TextExtractionResultFactory
    {
        public static TextExtractionResult CreateTextResult(
            string sourceName,
            string resolvedName,
            string detectedType,
            string decodedText,
            int startChar,
            int maxCharacters)
        {
            // Normalizing first means positions and counts measure "\n" line breaks only, so a
            // CRLF counts as one character.
            var normalizedTextContent = NormalizeLineEndings(decodedText ?? string.Empty);
            // Clamps into [0, length]: with 50 characters, -5 becomes 0 and 80 becomes 50, so
            // Substring below cannot go out of range.
            var normalizedStartChar = Math.Min(Math.Max(0, startChar), normalizedTextContent.Length);
            var normalizedMaxCharacters = NormalizeRequestedMaxCharacters(maxCharacters);
            // Example: 25000 characters, start 12000, max 10000 gives min(13000, 10000) = 10000,
            // an end of 22000, HasMore true and NextStartChar 22000.
            var returnedCharacterCount = Math.Min(
                normalizedTextContent.Length - normalizedStartChar,
                normalizedMaxCharacters);
            // A start at the very end, or empty text, yields zero characters and an empty string
            // instead of calling Substring.
            var textContent = returnedCharacterCount > 0
                ? normalizedTextContent.Substring(normalizedStartChar, returnedCharacterCount)
                : string.Empty;
            var endCharExclusive = normalizedStartChar + returnedCharacterCount;
            var hasMore = endCharExclusive < normalizedTextContent.Length;
            var result = new TextExtractionResult
            {
                Success = true,
                ResultKind = "text",
                SourceName = sourceName,
                ResolvedName = resolvedName,
                DetectedType = detectedType,
                StartChar = normalizedStartChar,
                EndCharExclusive = endCharExclusive,
                ReturnedCharacterCount = returnedCharacterCount,
                MaxCharactersApplied = NormalizeRequestedMaxCharacters(maxCharacters),
                TotalCharacterCount = normalizedTextContent.Length,
                TextContent = textContent,
                HasMore = hasMore,
                NextStartChar = hasMore ? endCharExclusive : (int?)null,
                TextTruncated = normalizedStartChar > 0 || hasMore
            };
            // A whole file read from position 0 gets no hint, so FollowUpHint stays null.
            if (normalizedStartChar > 0 && !hasMore)
            {
                result.FollowUpHint = "Reached the end of the file. Earlier text starts at character " + normalizedStartChar + ".";
            }
            else if (hasMore)
            {
                result.FollowUpHint = "Call again with start_char = " + endCharExclusive + " to continue reading.";
            }

            return result;
        }

        /// <summary>
        /// Values below 1 mean the default, and anything larger is capped: 0 gives 10000, 500 stays
        /// 500, 25000 becomes 10000.
        /// </summary>
        private static int NormalizeRequestedMaxCharacters(int maxCharacters)
        {
            if (maxCharacters < 1)
            {
                return 10000;
            }

            return Math.Min(maxCharacters, 10000);
        }

        private static string NormalizeLineEndings(string text)
        {
            // "\r\n" is replaced before lone '\r' so a CRLF becomes one '\n', not two: "a\r\nb\rc"
            // becomes "a\nb\nc", five characters.
            return string.IsNullOrEmpty(text)
                ? string.Empty
                : text.Replace("\r\n", "\n").Replace('\r', '\n');
        }
    }
}
