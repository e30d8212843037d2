/*
 * Carries a user's profile: self-description, summaries, writing and expertise profiles,
 * sent-items analysis options, a mail memory token budget and a list of learnings. Clone produces
 * a separate copy. It copies each scalar property and rebuilds the learnings list through
 * CloneLearnings, so edits to the copy's records do not reach the original.
 */
using System.Collections.Generic;

namespace Skipper.Agent.DataAccess
{
    public sealed class ProfileSettings
    {
        /// <summary>
        /// One million tokens, used as the initial value of MailMemoryKnowledgeTokenBudgetTokens.
        /// </summary>
        public const int DefaultMailMemoryKnowledgeTokenBudgetTokens = 1000000;

        public string ManualSelfDescription { get; set; }

        public bool StartEachOutlookSessionWithFreshChat { get; set; } = true;

        public string KnownFactsSummary { get; set; }

        public string LearnedPreferencesSummary { get; set; }

        public string WritingProfile { get; set; }

        public string ExpertiseProfile { get; set; }

        public bool AnalyzeMailboxKnowledge { get; set; }

        public bool UseWritingProfileWhenDrafting { get; set; } = true;

        public bool AnalyzeSentItemsToImproveStyle { get; set; } = true;

        /// <summary>
        /// The initial sent-items analysis window looks six months back and takes at most 120
        /// messages, per the two initializers.
        /// </summary>
        public int SentItemsLookbackMonths { get; set; } = 6;

        public int SentItemsMaxMessagesForAnalysis { get; set; } = 120;

        public int MailMemoryKnowledgeTokenBudgetTokens { get; set; } = DefaultMailMemoryKnowledgeTokenBudgetTokens;

        public bool MailMemoryCapturePaused { get; set; }

        public string LastSentItemsAnalysisUtc { get; set; }

        public string SentItemsAnalysisProvider { get; set; }

        /// <summary>
        /// Starts as an empty list. A setter can still assign null, which Clone turns into an empty
        /// list.
        /// </summary>
        public List<LearningRecord> Learnings { get; set; } = new List<LearningRecord>();

        /// <summary>
        /// Every property must be listed in this initializer. A property added to the class but not
        /// listed here keeps its default value in the copy.
        /// </summary>
        public ProfileSettings Clone()
        {
            return new ProfileSettings
            {
                ManualSelfDescription = ManualSelfDescription,
                StartEachOutlookSessionWithFreshChat = StartEachOutlookSessionWithFreshChat,
                KnownFactsSummary = KnownFactsSummary,
                LearnedPreferencesSummary = LearnedPreferencesSummary,
                WritingProfile = WritingProfile,
                ExpertiseProfile = ExpertiseProfile,
                AnalyzeMailboxKnowledge = AnalyzeMailboxKnowledge,
                UseWritingProfileWhenDrafting = UseWritingProfileWhenDrafting,
                AnalyzeSentItemsToImproveStyle = AnalyzeSentItemsToImproveStyle,
                SentItemsLookbackMonths = SentItemsLookbackMonths,
                SentItemsMaxMessagesForAnalysis = SentItemsMaxMessagesForAnalysis,
                MailMemoryKnowledgeTokenBudgetTokens = MailMemoryKnowledgeTokenBudgetTokens,
                MailMemoryCapturePaused = MailMemoryCapturePaused,
                LastSentItemsAnalysisUtc = LastSentItemsAnalysisUtc,
                SentItemsAnalysisProvider = SentItemsAnalysisProvider,
                Learnings = CloneLearnings(Learnings)
            };
        }

        /// <summary>
        /// A null list yields an empty list, and null entries stay null at the same index. Every
        /// other record becomes a new LearningRecord with each listed field copied, so count and
        /// order are preserved. A field added to LearningRecord must also be added here, or clones
        /// lose it.
        /// </summary>
        private static List<LearningRecord> CloneLearnings(List<LearningRecord> learnings)
        {
            if (learnings == null)
            {
                return new List<LearningRecord>();
            }

            List<LearningRecord> clonedLearnings = new List<LearningRecord>(learnings.Count);
            for (int index = 0; index < learnings.Count; index++)
            {
                LearningRecord learning = learnings[index];
                if (learning == null)
                {
                    clonedLearnings.Add(null);
                    continue;
                }

                clonedLearnings.Add(new LearningRecord
                {
                    LearningId = learning.LearningId,
                    ScopeType = learning.ScopeType,
                    Source = learning.Source,
                    IdentitySmtpAddress = learning.IdentitySmtpAddress,
                    LearningKind = learning.LearningKind,
                    Name = learning.Name,
                    DisplayName = learning.DisplayName,
                    SummaryText = learning.SummaryText,
                    PromptContextText = learning.PromptContextText,
                    DetailText = learning.DetailText,
                    EvidenceJson = learning.EvidenceJson,
                    Confidence = learning.Confidence,
                    IsActive = learning.IsActive,
                    CreatedAtUtc = learning.CreatedAtUtc,
                    UpdatedAtUtc = learning.UpdatedAtUtc,
                    LastUsedAtUtc = learning.LastUsedAtUtc
                });
            }

            return clonedLearnings;
        }
    }
}
