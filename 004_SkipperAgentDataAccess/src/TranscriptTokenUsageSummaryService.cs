/*
 * Builds token usage totals for seven calendar windows, from today to lifetime. It finds each
 * window's local-midnight boundaries in the given time zone, converts them to UTC instants and
 * asks the transcript event repository for the totals between a start and an optional end. A null
 * end leaves a window open toward the present, and Lifetime passes no bounds at all. The result
 * holds one totals object per window, and each window costs its own repository query.
 */
using System;

namespace Skipper.Agent.DataAccess
{
    public sealed class TranscriptUsageSummaryService
    {
        private readonly TranscriptEventRepository repository;

        public TranscriptUsageSummaryService()
            : this(new TranscriptEventRepository())
        {
        }

        public TranscriptUsageSummaryService(TranscriptEventRepository repository)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        /// <summary>
        /// Example: a local now of the 10th at 15:00 gives Today from the 10th at midnight and
        /// Yesterday from the 9th up to the 10th. Last7Days starts on the 4th, six days back, so
        /// today counts as the seventh day. ThisMonth runs from the 1st, and LastMonth from the
        /// first of the previous month up to the 1st. In January, AddMonths(-1) moves to December
        /// of the prior year.
        /// </summary>
        public TranscriptTokenUsageSummary Build(DateTime localNow, TimeZoneInfo localTimeZone)
        {
            if (localTimeZone == null)
            {
                throw new ArgumentNullException(nameof(localTimeZone));
            }

            var normalizedLocalNow = NormalizeLocalNow(localNow, localTimeZone);
            var localToday = normalizedLocalNow.Date;
            var localYesterday = localToday.AddDays(-1);
            var localLast7Days = localToday.AddDays(-6);
            var localThisMonth = new DateTime(normalizedLocalNow.Year, normalizedLocalNow.Month, 1);
            var localLastMonth = localThisMonth.AddMonths(-1);
            var localThisYear = new DateTime(normalizedLocalNow.Year, 1, 1);

            return new TranscriptTokenUsageSummary
            {
                Today = repository.GetProviderTokenUsageTotals(ToUtc(localToday, localTimeZone), null),
                Yesterday = repository.GetProviderTokenUsageTotals(ToUtc(localYesterday, localTimeZone), ToUtc(localToday, localTimeZone)),
                Last7Days = repository.GetProviderTokenUsageTotals(ToUtc(localLast7Days, localTimeZone), null),
                ThisMonth = repository.GetProviderTokenUsageTotals(ToUtc(localThisMonth, localTimeZone), null),
                LastMonth = repository.GetProviderTokenUsageTotals(ToUtc(localLastMonth, localTimeZone), ToUtc(localThisMonth, localTimeZone)),
                ThisYear = repository.GetProviderTokenUsageTotals(ToUtc(localThisYear, localTimeZone), null),
                Lifetime = repository.GetProviderTokenUsageTotals(null, null)
            };
        }

        private static DateTime NormalizeLocalNow(DateTime value, TimeZoneInfo localTimeZone)
        {
            // Utc values are shifted into the target zone and Local values are converted from the
            // machine's zone. An Unspecified value is taken to be local time in the target zone
            // already and is returned unchanged.
            switch (value.Kind)
            {
                case DateTimeKind.Utc:
                    return TimeZoneInfo.ConvertTimeFromUtc(value, localTimeZone);
                case DateTimeKind.Local:
                    return TimeZoneInfo.ConvertTime(value, localTimeZone);
                default:
                    return value;
            }
        }

        private static DateTime ToUtc(DateTime localValue, TimeZoneInfo localTimeZone)
        {
            // The kind is forced to Unspecified so ConvertTimeToUtc reads the value as a time in
            // the given zone, which it refuses for a Local value when the zone differs.
            var unspecifiedValue = DateTime.SpecifyKind(localValue, DateTimeKind.Unspecified);
            // A skipped time would make ConvertTimeToUtc throw. Example: where clocks jump from
            // 00:00 to 01:00 and the earlier offset is -3 hours, local midnight becomes 03:00 UTC.
            if (localTimeZone.IsInvalidTime(unspecifiedValue))
            {
                // A skipped local time maps to the transition instant, using the offset in force
                // just before it.
                return DateTime.SpecifyKind(unspecifiedValue - localTimeZone.GetUtcOffset(unspecifiedValue.AddTicks(-1)), DateTimeKind.Utc);
            }

            return TimeZoneInfo.ConvertTimeToUtc(unspecifiedValue, localTimeZone);
        }
    }

    public sealed class TranscriptTokenUsageSummary
    {
        /// <summary>
        /// Every window starts as an empty totals object, so a window the builder does not set
        /// reads as zero tokens instead of null.
        /// </summary>
        public TranscriptTokenUsageTotals Today { get; set; } = new TranscriptTokenUsageTotals();

        public TranscriptTokenUsageTotals Yesterday { get; set; } = new TranscriptTokenUsageTotals();

        public TranscriptTokenUsageTotals Last7Days { get; set; } = new TranscriptTokenUsageTotals();

        public TranscriptTokenUsageTotals ThisMonth { get; set; } = new TranscriptTokenUsageTotals();

        public TranscriptTokenUsageTotals LastMonth { get; set; } = new TranscriptTokenUsageTotals();

        public TranscriptTokenUsageTotals ThisYear { get; set; } = new TranscriptTokenUsageTotals();

        public TranscriptTokenUsageTotals Lifetime { get; set; } = new TranscriptTokenUsageTotals();
    }

    public sealed class TranscriptTokenUsageTotals
    {
        public static readonly TranscriptTokenUsageTotals Zero = new TranscriptTokenUsageTotals();

        public long PromptTokens { get; set; }

        public long CompletionTokens { get; set; }

        public long TotalTokens { get; set; }
    }
}
