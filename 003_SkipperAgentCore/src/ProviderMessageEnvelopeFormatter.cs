/*
 * Wraps trimmed text in an open and close tag pair, using context when the tag name is blank.
 */
using System;

namespace Skipper.Agent.Core
{
    public static class ProviderMessageEnvelopeFormatter
    {
        public static string WrapTaggedBlock(string text, string tagName = "context")
        {
            string normalizedTagName = NormalizeTagName(tagName);
            // Null or blank text yields an empty body line, not a missing block.
            string content = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();

            return "<" + normalizedTagName + ">\n"
                + content + "\n"
                + "</" + normalizedTagName + ">";
        }

        private static string NormalizeTagName(string tagName)
        {
            return string.IsNullOrWhiteSpace(tagName) ? "context" : tagName.Trim();
        }
    }
}
