/*
 * Keeps per-subscriber state for the writing-style and expertise profiles: how many recent sent
 * messages fill the analysis window, the oldest date in it, and how many newer messages have
 * pushed it forward since the last profile refresh. ObserveCapturedRecord runs for a captured
 * record and MarkProfilesRefreshed after profiles are rebuilt. Both load each subscriber's state
 * from the store, rebuild the window from the repository and save it back, with the same window
 * size for both subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skipper.Agent.DataAccess
{
    public sealed class MailMemoryProfileSubscriberTracker
    {
        public const string WritingStyleSubscriberName = "writing_style";
        public const string ExpertiseSubscriberName = "expertise";

        private readonly MailMemoryRepository _mailMemoryRepository;
        private readonly MailMemorySubscriberStateStore _stateStore;

        public MailMemoryProfileSubscriberTracker()
            : this(new MailMemoryRepository(), new MailMemorySubscriberStateStore())
        {
        }

        internal MailMemoryProfileSubscriberTracker(
            MailMemoryRepository mailMemoryRepository,
            MailMemorySubscriberStateStore stateStore)
        {
            _mailMemoryRepository = mailMemoryRepository ?? throw new ArgumentNullException(nameof(mailMemoryRepository));
            _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        }

        public void ObserveCapturedRecord(ProfileSettings profileSettings, MailMemoryRecord record)
        {
            if (profileSettings == null || record == null || !IsEligibleSentRecord(record))
                return;

            // A zero or negative setting still yields a window of one message, so 0 becomes 1.
            int targetCount = Math.Max(1, profileSettings.SentItemsMaxMessagesForAnalysis);
            ObserveSubscriber(WritingStyleSubscriberName, targetCount, record);
            ObserveSubscriber(ExpertiseSubscriberName, targetCount, record);
        }

        public void MarkProfilesRefreshed(ProfileSettings profileSettings, DateTime refreshUtc)
        {
            if (profileSettings == null)
                return;

            int targetCount = Math.Max(1, profileSettings.SentItemsMaxMessagesForAnalysis);
            ResetSubscriberAfterRefresh(WritingStyleSubscriberName, targetCount, refreshUtc);
            ResetSubscriberAfterRefresh(ExpertiseSubscriberName, targetCount, refreshUtc);
        }

        private void ObserveSubscriber(string subscriberName, int targetCount, MailMemoryRecord record)
        {
            MailMemorySubscriberState state = _stateStore.Load(subscriberName);
            // Once the window is full, a record dated no later than its oldest member cannot enter
            // it, so the repository query and the save are skipped.
            if (state.AcceptedMessageCount >= targetCount &&
                state.OldestAcceptedMessageDateUtc.HasValue &&
                record.MessageDateUtc <= state.OldestAcceptedMessageDateUtc.Value)
            {
                return;
            }

            DateTime? previousOldestDateUtc = state.OldestAcceptedMessageDateUtc;
            int previousCount = state.AcceptedMessageCount;
            RecomputeAcceptedWindow(state, targetCount);

            // Counts only after a refresh has happened and a full window's oldest date moved
            // later. For example, with a full window of 50 whose oldest date moves forward after
            // this record, the pending count goes from 0 to 1.
            if (state.LastProfileRefreshUtc.HasValue &&
                previousCount >= targetCount &&
                previousOldestDateUtc.HasValue &&
                state.OldestAcceptedMessageDateUtc.HasValue &&
                state.OldestAcceptedMessageDateUtc.Value > previousOldestDateUtc.Value)
            {
                state.PendingNewerMessageCount += 1;
            }

            _stateStore.Save(state);
        }

        private void ResetSubscriberAfterRefresh(string subscriberName, int targetCount, DateTime refreshUtc)
        {
            MailMemorySubscriberState state = _stateStore.Load(subscriberName);
            RecomputeAcceptedWindow(state, targetCount);
            // Stored as UTC so later comparisons use one time basis.
            state.LastProfileRefreshUtc = refreshUtc.ToUniversalTime();
            // Pending counts restart so they measure only messages newer than this refresh.
            state.PendingNewerMessageCount = 0;
            _stateStore.Save(state);
        }

        private void RecomputeAcceptedWindow(MailMemorySubscriberState state, int targetCount)
        {
            // The last element is taken as the oldest accepted message. An empty result clears the
            // oldest date to null and the count to 0.
            IReadOnlyList<MailMemoryRecord> window = _mailMemoryRepository.ListRecentByOrigin("sent", targetCount);
            state.AcceptedMessageCount = window.Count;
            state.OldestAcceptedMessageDateUtc = window.Count == 0 ? (DateTime?)null : window[window.Count - 1].MessageDateUtc;
        }

        private static bool IsEligibleSentRecord(MailMemoryRecord record)
        {
            // Origin matching ignores case, so "Sent" also qualifies.
            return record != null &&
                   string.Equals(record.Origin, "sent", StringComparison.OrdinalIgnoreCase);
        }
    }
}
