/*
 * Converts stored agent conversation items into the flat, role-tagged message list sent to
 * providers. Each item kind maps to one or two messages. User and developer items may emit a
 * hidden developer instruction before their visible text. Assistant responses and tool results are
 * serialized through StructuredConversationFormatter, and errors become developer messages. Blank
 * text never produces a message, and all text is trimmed.
 */
namespace Skipper.Agent.Core
{
    using System;
    using System.Collections.Generic;

    internal static class ProviderConversationMessageBuilder
    {
        public static ProviderConversationMessage[] Build(IReadOnlyList<AgentConversationItem> conversation)
        {
            // Null or empty input returns the shared empty array.
            if (conversation == null || conversation.Count == 0)
            {
                return Array.Empty<ProviderConversationMessage>();
            }

            List<ProviderConversationMessage> messages = new List<ProviderConversationMessage>(conversation.Count);
            for (int index = 0; index < conversation.Count; index++)
            {
                AgentConversationItem item = conversation[index];
                // Null entries are skipped without leaving a gap.
                if (item == null)
                {
                    continue;
                }

                // Kinds not listed here add nothing, since the switch has no default branch.
                switch (item.Kind)
                {
                    case AgentConversationItemKind.UserMessage:
                        AppendUserMessage(messages, item);
                        break;
                    case AgentConversationItemKind.DeveloperMessage:
                        AppendDeveloperMessage(messages, item);
                        break;
                    case AgentConversationItemKind.AssistantResponse:
                        AppendMessage(
                            messages,
                            ProviderConversationMessageRole.Assistant,
                            StructuredConversationFormatter.SerializeAssistantResponse(item));
                        break;
                    case AgentConversationItemKind.ToolResults:
                        // Tool results go back as developer messages, not under a separate tool
                        // role.
                        AppendMessage(
                            messages,
                            ProviderConversationMessageRole.Developer,
                            StructuredConversationFormatter.SerializeToolResults(item.ToolResults));
                        break;
                    case AgentConversationItemKind.Error:
                        AppendMessage(
                            messages,
                            ProviderConversationMessageRole.Developer,
                            item.ErrorMessage);
                        break;
                }
            }

            return messages.ToArray();
        }

        /// <summary>
        /// The hidden instruction is sent first, as a developer message, so the model reads it
        /// before the user's visible text. Either part is dropped if it is blank.
        /// </summary>
        private static void AppendUserMessage(List<ProviderConversationMessage> messages, AgentConversationItem item)
        {
            if (messages == null || item == null)
            {
                return;
            }

            AppendMessage(messages, ProviderConversationMessageRole.Developer, item.UserHiddenInstruction);
            AppendMessage(messages, ProviderConversationMessageRole.User, item.VisibleText);
        }

        /// <summary>
        /// Both parts go out as developer messages, with the hidden instruction first.
        /// </summary>
        private static void AppendDeveloperMessage(List<ProviderConversationMessage> messages, AgentConversationItem item)
        {
            if (messages == null || item == null)
            {
                return;
            }

            AppendMessage(messages, ProviderConversationMessageRole.Developer, item.UserHiddenInstruction);
            AppendMessage(messages, ProviderConversationMessageRole.Developer, item.VisibleText);
        }

        private static void AppendMessage(
            List<ProviderConversationMessage> messages,
            ProviderConversationMessageRole role,
            string text)
        {
            // Blank text is dropped here, so an item whose texts are all blank leaves no message
            // at all.
            if (messages == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            messages.Add(new ProviderConversationMessage
            {
                Role = role,
                Text = text.Trim()
            });
        }
    }
}
