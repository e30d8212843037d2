/*
 * A shared base for tool executors that return extracted text. It reads the target, start_char and
 * max_chars from the JSON tool arguments, with max_chars defaulting to 10000, and validates them
 * in a fixed order. It then turns a TextExtractionResult into an AgentToolResult. That result
 * carries a one-line summary and an output made of "key: value" header lines, a blank line, then
 * the text. Subclasses supply labels and delegates that build follow-up call strings, usually
 * through BuildPagedNextCall or BuildArchiveEntryNextCall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn
{
    internal abstract class TextExtractionToolExecutorBase
    {
        /// <summary>
        /// The outputs get their defaults (0, 10000) before any check runs. Checks run in this
        /// order: target, path syntax, start_char, max_chars. The first failure sets
        /// validationMessage and returns false. When it returns false, the remaining outputs should
        /// be ignored.
        /// </summary>
        protected static bool TryParseTextExtractionRequest(
            JObject arguments,
            string requiredPropertyName,
            string requiredPropertyDescription,
            out string requestedTarget,
            out TextExtractionRequestPath parsedPath,
            out int startChar,
            out int maxCharacters,
            out string validationMessage)
        {
            requestedTarget = ReadOptionalString(arguments, requiredPropertyName);
            parsedPath = null;
            startChar = 0;
            maxCharacters = 10000;
            validationMessage = null;

            if (string.IsNullOrWhiteSpace(requestedTarget))
            {
                // The description is spliced into a sentence, so it must read as a full clause.
                // For example, "path argument is required" gives "The path argument is required.".
                validationMessage = "The " + requiredPropertyDescription + ".";
                return false;
            }

            if (!TextExtractionRequestPathParser.TryParse(requestedTarget, out parsedPath, out validationMessage))
            {
                return false;
            }

            if (!TryReadOptionalNonNegativeInt(arguments, "start_char", out startChar, out validationMessage))
            {
                return false;
            }

            if (!TryReadOptionalPositiveInt(arguments, "max_chars", 10000, out maxCharacters, out validationMessage))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// toolCall must be non-null here. Headers go in this order: the primary target, then
        /// either the range or the unsupported and error fields, then next_call and
        /// read_entry_call. Blank values are dropped. For a success, the delegates may return null
        /// to leave their line out.
        /// </summary>
        protected AgentToolResult CreateTextExtractionToolResult(
            AgentToolCall toolCall,
            TextExtractionResult extraction,
            string unsupportedSummary,
            string primaryTargetLabel,
            string primaryTargetValue,
            Func<TextExtractionResult, string> buildNextCall,
            Func<TextExtractionResult, string> buildReadEntryCall = null)
        {
            if (extraction == null)
            {
                return CreateFailure(
                    toolCall,
                    "Text extraction returned no result.",
                    "The shared text-extraction service returned no result.");
            }

            List<KeyValuePair<string, string>> headerFields = new List<KeyValuePair<string, string>>();
            AddFieldIfPresent(headerFields, primaryTargetLabel, primaryTargetValue);

            if (extraction.Success)
            {
                // Uses N0 with invariant grouping. For example, start 0, end 10000 and total 25300
                // give "0...10,000 / 25,300".
                AddFieldIfPresent(headerFields, "range", extraction.StartChar.ToString("N0", CultureInfo.InvariantCulture) + "..." + extraction.EndCharExclusive.ToString("N0", CultureInfo.InvariantCulture) + " / " + extraction.TotalCharacterCount.ToString("N0", CultureInfo.InvariantCulture));
            }
            else
            {
                // Written only when true, because AddFieldIfPresent drops null.
                AddFieldIfPresent(headerFields, "unsupported", extraction.Unsupported ? "true" : null);
                AddFieldIfPresent(headerFields, "error", extraction.ErrorMessage);
            }

            AddFieldIfPresent(headerFields, "next_call", buildNextCall != null ? buildNextCall(extraction) : null);
            AddFieldIfPresent(headerFields, "read_entry_call", buildReadEntryCall != null ? buildReadEntryCall(extraction) : null);

            return new AgentToolResult
            {
                CallId = toolCall.CallId,
                Tool = toolCall.Tool,
                Success = extraction.Success,
                ResultSummary = BuildResultSummary(extraction, unsupportedSummary, primaryTargetLabel),
                OutputText = BuildPlainTextOutput(headerFields, extraction)
            };
        }

        /// <summary>
        /// Accepts a null toolCall. The output is prefixed with "error: ", so it stays non-empty
        /// even when the text is null.
        /// </summary>
        protected static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string outputText)
        {
            string output = "error: " + (outputText ?? string.Empty);

            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = output
            };
        }

        /// <summary>
        /// Failures use the caller's summary only when the extraction is unsupported. The
        /// archive_listing kind is matched case-insensitively. Otherwise the numbers have no
        /// grouping. For example, the label "file" gives "Loaded chars 0-10000 of 25300 from file
        /// a.txt.".
        /// </summary>
        private static string BuildResultSummary(TextExtractionResult extraction, string unsupportedSummary, string textSourcePrefix)
        {
            if (!extraction.Success)
            {
                if (!extraction.Unsupported)
                {
                    return "Text extraction failed: " + (extraction.ErrorMessage ?? "unknown error");
                }

                return unsupportedSummary;
            }

            if (string.Equals(extraction.ResultKind, "archive_listing", StringComparison.OrdinalIgnoreCase))
            {
                return "Listed archive entries from " + extraction.SourceName + ".";
            }

            string summary = "Loaded chars " +
                             extraction.StartChar.ToString(CultureInfo.InvariantCulture) +
                             "-" +
                             extraction.EndCharExclusive.ToString(CultureInfo.InvariantCulture) +
                             " of " +
                             extraction.TotalCharacterCount.ToString(CultureInfo.InvariantCulture) +
                             " from " +
                             (string.IsNullOrWhiteSpace(textSourcePrefix) ? string.Empty : textSourcePrefix + " ") +
                             extraction.ResolvedName +
                             ".";

            if (extraction.TextTruncated)
            {
                summary += " More text is available.";
            }

            return summary;
        }

        private static string BuildPlainTextOutput(List<KeyValuePair<string, string>> headerFields, TextExtractionResult extraction)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < headerFields.Count; i++)
            {
                builder.Append(headerFields[i].Key);
                builder.Append(": ");
                builder.Append(headerFields[i].Value ?? string.Empty);
                builder.Append(Environment.NewLine);
            }

            // The blank line always separates the header from the text, even when there is no
            // text.
            builder.Append(Environment.NewLine);
            if (extraction != null && !string.IsNullOrEmpty(extraction.TextContent))
            {
                builder.Append(extraction.TextContent);
            }

            return builder.ToString();
        }

        /// <summary>
        /// JsonConvert.ToString quotes and escapes the target, so a path such as C:\a"b stays valid
        /// JSON inside the generated call.
        /// </summary>
        protected static string BuildPagedNextCall(string toolName, string argumentName, string target, int nextStartChar, int maxCharacters)
        {
            return toolName + "({ \"" + argumentName + "\": " + JsonConvert.ToString(target) + ", \"start_char\": " + nextStartChar.ToString(CultureInfo.InvariantCulture) + ", \"max_chars\": " + maxCharacters.ToString(CultureInfo.InvariantCulture) + " })";
        }

        protected static string BuildArchiveEntryNextCall(string toolName, string argumentName, string target)
        {
            return toolName + "({ \"" + argumentName + "\": " + JsonConvert.ToString(target) + " })";
        }

        private static void AddFieldIfPresent(
            List<KeyValuePair<string, string>> headerFields,
            string key,
            string value)
        {
            if (headerFields == null || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            headerFields.Add(new KeyValuePair<string, string>(key, value));
        }

        /// <summary>
        /// A string is trimmed, and a blank one becomes null. Other scalars, such as numbers or
        /// booleans, are converted with the invariant culture. Objects and arrays give null.
        /// </summary>
        private static string ReadOptionalString(JObject arguments, string propertyName)
        {
            JToken value = arguments?[propertyName];
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            if (value.Type == JTokenType.String)
            {
                string stringValue = value.Value<string>();
                return string.IsNullOrWhiteSpace(stringValue) ? null : stringValue.Trim();
            }

            JValue scalar = value as JValue;
            return scalar == null ? null : Convert.ToString(scalar.Value, CultureInfo.InvariantCulture)?.Trim();
        }

        private static bool TryReadOptionalNonNegativeInt(JObject arguments, string propertyName, out int value, out string validationMessage)
        {
            value = 0;
            validationMessage = null;

            JToken token = arguments?[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return true;
            }

            // Going through token.ToString() means a JSON number or a numeric string both parse. A
            // missing or null token keeps 0 and succeeds.
            if (!int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0)
            {
                validationMessage = "The " + propertyName + " argument must be a non-negative integer when provided.";
                return false;
            }

            return true;
        }

        private static bool TryReadOptionalPositiveInt(JObject arguments, string propertyName, int defaultValue, out int value, out string validationMessage)
        {
            value = defaultValue;
            validationMessage = null;

            JToken token = arguments?[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return true;
            }

            // Zero is rejected as well as negatives. A missing or null token keeps the default and
            // succeeds.
            if (!int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value <= 0)
            {
                validationMessage = "The " + propertyName + " argument must be a positive integer when provided.";
                return false;
            }

            return true;
        }
    }
}
