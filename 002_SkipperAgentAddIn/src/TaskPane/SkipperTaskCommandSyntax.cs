using System;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// The user turn that hands a suggested action to the agent instead of running its script.
    /// </summary>
    internal static class SkipperTaskCommandSyntax
    {
        /// <summary>
        /// The agent carries out the reply, meeting, task and contact message actions with its own
        /// tools, and takes the answer to a question it asked: for these the command is the
        /// action's label, as if the user had typed it. Built-in actions and the model's other
        /// follow-ups have no command and run their script.
        /// </summary>
        public static string BuildSuggestedActionCategoryCommand(PaneConversationSuggestedAction suggestedAction)
        {
            if (string.IsNullOrWhiteSpace(suggestedAction?.Label))
            {
                return null;
            }

            var categoryKey = suggestedAction.CategoryKey;
            var coordinated = categoryKey != null
                ? !SuggestedMessageActionCatalog.IsDirectExecutionKind(categoryKey)
                : (suggestedAction.Id ?? string.Empty).StartsWith("question.choice:", StringComparison.Ordinal);
            return coordinated ? suggestedAction.Label.Trim() : null;
        }
    }
}
