/*
 * Turns one AgentConversationItem into trimmed markdown: text blocks separated by blank lines,
 * followed by bullet lists. The item kind picks which parts are written. The two flags add the
 * question choices and suggested actions, and a tool summary. Kinds not handled in the switch
 * produce an empty string. IsStatusConversationItem marks assistant turns whose kind is ToolCalls.
 */
using System.Collections.Generic;
using System.Text;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Utils
{
    /// <summary>
    /// Renders a conversation item as markdown: the visible text (or the error) and a question; on
    /// request the question's choices and the suggested actions (the pane shows those as buttons)
    /// and a summary of the tool calls and results. Developer messages render empty.
    /// </summary>
    internal static class ConversationMarkdownRenderer
    {
        public static string RenderConversationItemMarkdown(
            AgentConversationItem item,
            bool includeSuggestedActions = false,
            bool includeActionSummary = false)
        {
            if (item == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            switch (item.Kind)
            {
                case AgentConversationItemKind.UserMessage:
                case AgentConversationItemKind.Boundary:
                    AppendBlock(builder, item.VisibleText);
                    break;

                case AgentConversationItemKind.AssistantResponse:
                case AgentConversationItemKind.Error:
                    // The error text replaces the visible text only when the item is an error and
                    // ErrorMessage is non-blank; otherwise the visible text is shown.
                    bool isError = item.Kind == AgentConversationItemKind.Error || item.AssistantKind == AgentTurnKind.Error;
                    AppendBlock(builder, isError && !string.IsNullOrWhiteSpace(item.ErrorMessage) ? item.ErrorMessage : item.VisibleText);
                    if (item.UserQuestion != null)
                    {
                        AppendBlock(builder, item.UserQuestion.Text);
                        if (includeSuggestedActions)
                        {
                            AppendList(builder, item.UserQuestion.Choices, choice => choice?.Label);
                        }
                    }

                    // Without the summary flag, tool calls are listed only when nothing else was
                    // written, so a turn that only calls tools is not rendered blank.
                    if (item.ToolCalls != null && (includeActionSummary || builder.Length == 0))
                    {
                        // Example: Tool "search", DisplayText blank and Purpose "find x" give "-
                        // `search`: find x" in summary mode and "- find x" otherwise. With both
                        // texts blank, the fallback line is the bare tool name.
                        AppendList(builder, item.ToolCalls, call => call == null
                            ? null
                            : includeActionSummary
                                ? "`" + call.Tool + "`" + Suffix(FirstNonBlank(call.DisplayText, call.Purpose))
                                : FirstNonBlank(call.DisplayText, call.Purpose, call.Tool));
                    }

                    if (includeSuggestedActions)
                    {
                        AppendList(builder, item.SuggestedActions, action => action?.Label);
                    }

                    break;

                case AgentConversationItemKind.ToolResults:
                    if (includeActionSummary)
                    {
                        // Tool results appear only in summary mode, as in "- `read` failed: not
                        // found"; otherwise the item renders empty.
                        AppendList(builder, item.ToolResults, result => result == null
                            ? null
                            : "`" + result.Tool + "` " + (result.Success ? "succeeded" : "failed") + Suffix(result.ResultSummary));
                    }

                    break;
            }

            // Trim removes the trailing blank line left by the last block or list.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// An intermediate assistant turn that only announces tool calls is shown as status.
        /// </summary>
        public static bool IsStatusConversationItem(AgentConversationItem item)
        {
            return item != null
                && item.Kind == AgentConversationItemKind.AssistantResponse
                && item.AssistantKind == AgentTurnKind.ToolCalls;
        }

        private static void AppendBlock(StringBuilder builder, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                builder.Append(text.Trim()).Append("\n\n");
            }
        }

        /// <summary>
        /// A null element or a blank description produces no bullet. The closing blank line is
        /// added only when at least one bullet was written.
        /// </summary>
        private static void AppendList<T>(StringBuilder builder, IEnumerable<T> items, System.Func<T, string> describe)
        {
            if (items == null)
            {
                return;
            }

            int count = 0;
            foreach (T item in items)
            {
                string line = describe(item);
                if (!string.IsNullOrWhiteSpace(line))
                {
                    builder.Append("- ").Append(line.Trim()).Append('\n');
                    count++;
                }
            }

            if (count > 0)
            {
                builder.Append('\n');
            }
        }

        /// <summary>
        /// Gives ": text" or nothing, so a blank detail leaves no dangling colon.
        /// </summary>
        private static string Suffix(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? string.Empty : ": " + text.Trim();
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, untrimmed, or null when all
        /// are blank.
        /// </summary>
        private static string FirstNonBlank(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }
    }
}
