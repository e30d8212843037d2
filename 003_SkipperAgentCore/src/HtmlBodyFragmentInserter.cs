/*
 * Puts an HTML fragment, followed by a separator, at the start of an existing document's body,
 * treating null arguments as empty.
 */
using System;

namespace Skipper.Agent.Core
{
    public static class HtmlBodyFragmentInserter
    {
        /// <summary>
        /// A blank document gives the fragment alone inside html and body tags, with no separator.
        /// With no "&lt;body", or no '&gt;' after it, fragment and separator go in front of the
        /// whole text. Otherwise they go right after the first '&gt;' following "&lt;body", so
        /// "&lt;body class=x&gt;Hi" becomes "&lt;body class=x&gt;" + fragment + separator + "Hi".
        /// </summary>
        public static string PrependInsideBody(string existingHtmlDocument, string fragmentHtml, string separatorHtml = "<div><br></div>")
        {
            var safeFragmentHtml = fragmentHtml ?? string.Empty;
            var safeSeparatorHtml = separatorHtml ?? string.Empty;
            var safeExistingHtmlDocument = existingHtmlDocument ?? string.Empty;

            if (string.IsNullOrWhiteSpace(safeExistingHtmlDocument))
            {
                return "<html><body>" + safeFragmentHtml + "</body></html>";
            }

            var bodyIndex = safeExistingHtmlDocument.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            if (bodyIndex < 0)
            {
                return safeFragmentHtml + safeSeparatorHtml + safeExistingHtmlDocument;
            }

            var bodyTagEndIndex = safeExistingHtmlDocument.IndexOf('>', bodyIndex);
            if (bodyTagEndIndex < 0)
            {
                return safeFragmentHtml + safeSeparatorHtml + safeExistingHtmlDocument;
            }

            return safeExistingHtmlDocument.Insert(bodyTagEndIndex + 1, safeFragmentHtml + safeSeparatorHtml);
        }
    }
}
