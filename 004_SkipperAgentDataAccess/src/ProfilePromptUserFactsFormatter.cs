/*
 * Builds a plain-text block of user facts for a prompt from ProfileSettings. Format collects up to
 * three sections: the manual self-description, the normalised known facts summary and the prompt
 * context of an active learning named expertise-profile/profile. AppendBlock writes each non-blank
 * section as a titled paragraph. A null profile, or one where every section is blank, yields null
 * rather than an empty string.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Skipper.Agent.DataAccess
{
    public static class ProfilePromptUserFactsFormatter
    {
        public static string Format(ProfileSettings profileSettings)
        {
            if (profileSettings == null)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            AppendBlock(builder, "Manual self-description", Normalize(profileSettings.ManualSelfDescription));
            AppendBlock(builder, "Known facts", KnownFactsSummaryResolver.NormalizeForPrompt(profileSettings.KnownFactsSummary));
            AppendBlock(builder, "Expertise context", GetPromptContextText(profileSettings.Learnings, "expertise-profile/profile"));
            return builder.Length > 0 ? builder.ToString().Trim() : null;
        }

        private static string GetPromptContextText(IReadOnlyList<LearningRecord> learnings, string learningName)
        {
            if (learnings == null || string.IsNullOrWhiteSpace(learningName))
            {
                return null;
            }

            // The first active learning whose name matches, ignoring case, is used. If its prompt
            // text is blank the method returns null without checking later matches.
            for (int index = 0; index < learnings.Count; index++)
            {
                LearningRecord learning = learnings[index];
                if (learning == null ||
                    !learning.IsActive ||
                    !string.Equals(learning.Name, learningName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return Normalize(learning.PromptContextText);
            }

            return null;
        }

        private static void AppendBlock(StringBuilder builder, string title, string value)
        {
            if (builder == null || string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // A blank line separates blocks, as in "Manual self-description:\nI lead
            // sales\n\nKnown facts:\n...". The last value has no trailing newline.
            if (builder.Length > 0)
            {
                builder.AppendLine();
                builder.AppendLine();
            }

            builder.AppendLine(title.Trim() + ":");
            builder.Append(value.Trim());
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
