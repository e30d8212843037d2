/*
 * Builds one self-contained HTML string for a conversation export: a head with an embedded
 * stylesheet, the encoded title and export time, then one styled div per conversation item that
 * the pane mapper turns into a message. User text is HTML-encoded, while other messages are
 * inserted as the mapper's ready-made HTML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Renders the pane conversation as a standalone, printable HTML document: the same bubbles the
    /// pane shows, without its buttons.
    /// </summary>
    internal static class ChatExportHtmlRenderer
    {
        /// <summary>
        /// The selectors match the role and variant classes written below; a role or variant
        /// without a rule gets only the base message styling.
        /// </summary>
        private const string Style =
            "body{font-family:'Segoe UI',Arial,sans-serif;font-size:14px;color:#1f1f1f;margin:32px;}" +
            "h1{font-size:20px;margin:0 0 4px;}.exported{color:#666;font-size:12px;margin-bottom:24px;}" +
            ".message{margin:0 0 14px;padding:10px 14px;border-radius:8px;page-break-inside:avoid;}" +
            ".user{background:#e8f0fe;margin-left:15%;white-space:pre-wrap;}.assistant{background:#f4f4f4;margin-right:15%;}" +
            ".status,.boundary{background:none;color:#666;font-style:italic;}.error{background:#fdecea;}" +
            ".role{font-size:11px;font-weight:600;color:#555;margin-bottom:4px;text-transform:uppercase;}" +
            "pre{background:#fff;border:1px solid #ddd;padding:8px;overflow-x:auto;}code{font-family:Consolas,monospace;}";

        public static string Render(IReadOnlyList<AgentConversationItem> conversation, string title, DateTime exportedAt)
        {
            // A null title becomes empty and is encoded once for both the title element and the
            // heading.
            string encodedTitle = WebUtility.HtmlEncode(title ?? string.Empty);
            var html = new StringBuilder();
            // The "f" format gives the long date with short time in the current culture.
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(encodedTitle)
                .Append("</title><style>").Append(Style).Append("</style></head><body>")
                .Append("<h1>").Append(encodedTitle).Append("</h1>")
                .Append("<div class=\"exported\">").Append(WebUtility.HtmlEncode(exportedAt.ToString("f", CultureInfo.CurrentCulture))).Append("</div>");

            // A null conversation yields a document with only the heading and timestamp.
            foreach (AgentConversationItem item in conversation ?? Array.Empty<AgentConversationItem>())
            {
                PaneConversationMessage message = PaneConversationMessageMapper.Map(item);
                // Items the mapper cannot turn into a message are left out.
                if (message == null)
                {
                    continue;
                }

                bool isUser = message.Role == "user";
                // For example, role "assistant" with variant "error" gives class "message
                // assistant error".
                html.Append("<div class=\"message ").Append(message.Role);
                if (!string.IsNullOrEmpty(message.Variant))
                {
                    html.Append(' ').Append(message.Variant);
                }

                // Any role other than "user" is labeled Assistant; encoded user text keeps its
                // line breaks through pre-wrap.
                html.Append("\"><div class=\"role\">").Append(isUser ? "You" : "Assistant").Append("</div>")
                    .Append(isUser ? WebUtility.HtmlEncode(message.Text) : message.Html)
                    .Append("</div>");
            }

            return html.Append("</body></html>").ToString();
        }
    }
}
