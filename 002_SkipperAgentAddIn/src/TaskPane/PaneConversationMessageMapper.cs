/*
 * Converts an agent conversation item into the message the task pane renders, or into null when
 * the item has nothing to show. Map switches on the item kind. User messages keep their plain
 * text. Boundary, assistant and error items are rendered from markdown to HTML. For assistant and
 * error items, MapActions adds buttons built from the item's suggested actions and from the
 * choices of its question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Turns a conversation item into the bubble the pane shows. Items the user never sees
    /// (developer messages, tool results, empty turns) map to null.
    /// </summary>
    internal static class PaneConversationMessageMapper
    {
        public static PaneConversationMessage Map(AgentConversationItem item)
        {
            if (item == null)
            {
                return null;
            }

            switch (item.Kind)
            {
                case AgentConversationItemKind.UserMessage:
                    // A user bubble carries raw text rather than HTML, and text that is only
                    // whitespace yields null instead of an empty bubble.
                    return string.IsNullOrWhiteSpace(item.VisibleText)
                        ? null
                        : new PaneConversationMessage { Id = item.TranscriptEventId, Role = "user", Text = item.VisibleText };

                case AgentConversationItemKind.Boundary:
                    // A boundary is shown as an assistant bubble marked with the "boundary"
                    // variant, and its visible text is converted to HTML.
                    return string.IsNullOrWhiteSpace(item.VisibleText)
                        ? null
                        : new PaneConversationMessage
                        {
                            Id = item.TranscriptEventId,
                            Role = "assistant",
                            Variant = "boundary",
                            Html = MarkdownHtmlFragmentConverter.Convert(item.VisibleText)
                        };

                case AgentConversationItemKind.AssistantResponse:
                case AgentConversationItemKind.Error:
                    // Suggested actions and question choices become buttons, not markdown.
                    string html = MarkdownHtmlFragmentConverter.Convert(ConversationMarkdownRenderer.RenderConversationItemMarkdown(item));
                    // A response whose body renders blank is still shown when it has footer HTML;
                    // null is returned only when both are blank.
                    if (string.IsNullOrWhiteSpace(html) && string.IsNullOrWhiteSpace(item.PaneFooterHtml))
                    {
                        return null;
                    }

                    // The error variant takes precedence, status items get "status", and an
                    // ordinary response leaves Variant null.
                    return new PaneConversationMessage
                    {
                        Id = item.TranscriptEventId,
                        Role = "assistant",
                        Html = html,
                        Variant = item.Kind == AgentConversationItemKind.Error
                            ? "error"
                            : ConversationMarkdownRenderer.IsStatusConversationItem(item) ? "status" : null,
                        FooterHtml = item.PaneFooterHtml,
                        ApprovalState = item.ApprovalState,
                        SuggestedActions = MapActions(item)
                    };

                default:
                    return null;
            }
        }

        /// <summary>
        /// The item's suggested actions, then one button per choice of its question; a choice
        /// answers the question when pressed.
        /// </summary>
        private static PaneConversationSuggestedAction[] MapActions(AgentConversationItem item)
        {
            // Null entries and actions with a blank label are dropped, and the remaining suggested
            // actions keep their order ahead of the question choices.
            var actions = (item.SuggestedActions ?? Array.Empty<AgentSuggestedAction>())
                .Where(action => action != null && !string.IsNullOrWhiteSpace(action.Label))
                .Select(action => new PaneConversationSuggestedAction { Id = action.Id, Label = action.Label })
                .ToList();
            AgentUserQuestion question = item.UserQuestion;
            // A null question or choice list adds no buttons; question.Id is read only inside the
            // loop, where the question is known to be non-null.
            foreach (AgentUserQuestionChoice choice in question?.Choices ?? new List<AgentUserQuestionChoice>())
            {
                if (choice != null && !string.IsNullOrWhiteSpace(choice.Label))
                {
                    // The button id encodes both the question id and the choice id, and its agent
                    // instruction is the ready-made answer payload for that choice.
                    actions.Add(new PaneConversationSuggestedAction
                    {
                        Id = UserConversationPayload.CreateChoiceActionId(question.Id, choice.Id),
                        Label = choice.Label,
                        AgentInstruction = UserConversationPayload.CreateChoiceAnswer(question.Id, choice.Id, choice.Label)
                    });
                }
            }

            // An empty list becomes null rather than an empty array, so the message carries no
            // SuggestedActions at all.
            return actions.Count == 0 ? null : actions.ToArray();
        }
    }
}
