/*
 * Holds a fixed, read-only catalog of five built-in profile learning definitions, keyed by their
 * names and looked up without regard to case. Callers use IsBuiltIn to test a name and
 * GetDefinition to fetch its display name, summary, scope type and kind. Both lookups trim the
 * name first and treat null or whitespace input as not found, so they never throw on bad input.
 */
using System;
using System.Collections.Generic;

namespace Skipper.Agent.DataAccess
{
    public static class BuiltInLearningCatalog
    {
        /// <summary>
        /// Each constant is used twice: as a dictionary key and as the Name of its definition, so
        /// renaming one keeps the key and the Name in step.
        /// </summary>
        public const string SelfDescriptionName = "self-description/profile";
        public const string KnownFactsName = "known-facts/profile";
        public const string CommunicationPreferencesName = "communication-preferences/profile";
        public const string WritingStyleName = "writing-style/profile";
        public const string ExpertiseProfileName = "expertise-profile/profile";

        /// <summary>
        /// Built once, when the class is first used, and never changed afterwards.
        /// OrdinalIgnoreCase means "Known-Facts/Profile" finds the same entry as KnownFactsName.
        /// Each entry shares the scope type "profile" and differs by its learning kind.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, BuiltInLearningDefinition> Definitions =
            new Dictionary<string, BuiltInLearningDefinition>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    SelfDescriptionName,
                    new BuiltInLearningDefinition(
                        SelfDescriptionName,
                        "Tell Skipper About Yourself",
                        "Reserved for explicit user-authored guidance that is promoted inline into every turn when present.",
                        "profile",
                        "self_description")
                },
                {
                    KnownFactsName,
                    new BuiltInLearningDefinition(
                        KnownFactsName,
                        "Known Facts",
                        "Use when you need the user's identity or profile details such as name, title, phone number, address, manager, or organization facts.",
                        "profile",
                        "known_facts")
                },
                {
                    CommunicationPreferencesName,
                    new BuiltInLearningDefinition(
                        CommunicationPreferencesName,
                        "Learned Preferences",
                        "Use when drafting or rewriting text on the user's behalf and you need preferences about tone, structure, formatting, or communication habits.",
                        "profile",
                        "communication_preferences")
                },
                {
                    WritingStyleName,
                    new BuiltInLearningDefinition(
                        WritingStyleName,
                        "Writing Profile",
                        "Use when composing emails, replies, or forwards on the user's behalf and you need voice, greeting, closing, or phrasing guidance.",
                        "profile",
                        "writing_style")
                },
                {
                    ExpertiseProfileName,
                    new BuiltInLearningDefinition(
                        ExpertiseProfileName,
                        "Expertise Profile",
                        "Use when chat, drafting, or workflow reasoning needs the user's likely domains, topics, or responsibilities.",
                        "profile",
                        "expertise_profile")
                }
            };

        /// <summary>
        /// Returns false for null, empty or whitespace names before touching the dictionary, which
        /// keeps a null key away from ContainsKey. Surrounding spaces are trimmed, so "
        /// writing-style/profile " counts as built in.
        /// </summary>
        public static bool IsBuiltIn(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && Definitions.ContainsKey(name.Trim());
        }

        /// <summary>
        /// Uses the same trimming and case rules as IsBuiltIn. It returns null both for blank input
        /// and for unknown names, so callers cannot tell these two cases apart from the result.
        /// </summary>
        public static BuiltInLearningDefinition GetDefinition(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // On a miss, TryGetValue sets definition to null, and that null is what the method
            // returns.
            Definitions.TryGetValue(name.Trim(), out BuiltInLearningDefinition definition);
            return definition;
        }
    }

    /// <summary>
    /// Immutable value holder: the constructor assigns each property once, and there are no
    /// setters. It stores its arguments without any checking.
    /// </summary>
    public sealed class BuiltInLearningDefinition
    {
        public BuiltInLearningDefinition(string name, string displayName, string summaryText, string scopeType, string learningKind)
        {
            Name = name;
            DisplayName = displayName;
            SummaryText = summaryText;
            ScopeType = scopeType;
            LearningKind = learningKind;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string SummaryText { get; }
        public string ScopeType { get; }
        public string LearningKind { get; }
    }
}
