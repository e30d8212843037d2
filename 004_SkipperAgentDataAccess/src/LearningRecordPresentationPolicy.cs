/*
 * Chooses the secondary caption for a learning in an editor: the first non-blank value among
 * summary, display name, name and the caller's fallback, trimmed. A null learning goes straight to
 * the fallback, and the result is null when every value is blank.
 */
using System;

namespace Skipper.Agent.DataAccess
{
    public static class LearningRecordPresentationPolicy
    {
        public static string GetEditorSecondaryCaption(LearningRecord learning, string fallbackText = null)
        {
            string summary = Normalize(learning?.SummaryText);
            if (summary != null)
            {
                return summary;
            }

            string displayName = Normalize(learning?.DisplayName);
            if (displayName != null)
            {
                return displayName;
            }

            string name = Normalize(learning?.Name);
            if (name != null)
            {
                return name;
            }

            return Normalize(fallbackText);
        }

        /// <summary>
        /// Turns blank text into null, so a whitespace-only summary falls through to the next
        /// candidate.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim();
        }
    }
}
