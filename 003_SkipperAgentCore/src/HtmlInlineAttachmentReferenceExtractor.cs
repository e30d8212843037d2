/*
 * Collects the content IDs of inline images that an HTML body references through "cid:" values and
 * returns them in a case-insensitive set. Every attribute of every img element is checked, not
 * only src. Each value is normalized by removing entities, the scheme, angle brackets and quotes,
 * so differently written references to one ID count once.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;

namespace Skipper.Agent.Core
{
    public static class HtmlInlineAttachmentReferenceExtractor
    {
        public static HashSet<string> ExtractContentIds(string htmlBody)
        {
            var contentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (String.IsNullOrWhiteSpace(htmlBody))
            {
                return contentIds;
            }

            var document = new HtmlDocument
            {
                OptionWriteEmptyNodes = false
            };
            document.LoadHtml(htmlBody);

            var imageNodes = document.DocumentNode.SelectNodes("//img");
            if (imageNodes == null)
            {
                return contentIds;
            }

            foreach (var imageNode in imageNodes)
            {
                if (imageNode?.Attributes == null)
                {
                    continue;
                }

                // Any attribute whose value contains "cid:" anywhere qualifies, so custom data
                // attributes are picked up as well.
                foreach (var attribute in imageNode.Attributes)
                {
                    var normalized = NormalizeContentId(attribute?.Value);
                    if (String.IsNullOrWhiteSpace(normalized) == false)
                    {
                        contentIds.Add(normalized);
                    }
                }
            }

            return contentIds;
        }

        /// <summary>
        /// Decodes entities, drops everything up to and including the first "cid:"
        /// (case-insensitive), then trims spaces, angle brackets and quotes. Example:
        /// "cid:&lt;logo.png&gt;" becomes "logo.png". Values without the prefix, or with nothing
        /// left after it, give null.
        /// </summary>
        public static string NormalizeContentId(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var decoded = HtmlEntity.DeEntitize(value).Trim();
            const string prefix = "cid:";
            var index = decoded.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return null;
            }

            decoded = decoded.Substring(index + prefix.Length)
                .Trim()
                .Trim('<', '>', '"', '\'');

            return String.IsNullOrWhiteSpace(decoded) ? null : decoded;
        }
    }
}
