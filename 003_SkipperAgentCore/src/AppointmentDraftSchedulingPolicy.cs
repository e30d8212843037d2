/*
 * Decides whether and when an appointment draft is placed on the calendar. Resolve parses the
 * draft's start, settles a duration, then filters and sorts the given calendar events before
 * branching on timing precision. None leaves the draft unscheduled, and an exact time is kept as
 * requested with overlapping busy events listed as conflicts. Any other precision searches day by
 * day for the first gap long enough inside a daily window. All day and clock arithmetic uses the
 * machine's local time zone, and the outcome comes back as a decision with a Resolution code
 * string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Skipper.Agent.Core
{
    internal static class AppointmentDraftSchedulingPolicy
    {
        internal const int DefaultDurationMinutes = 30;
        /// <summary>
        /// The requested day counts as the first, so the search covers that day and the following
        /// 13.
        /// </summary>
        internal const int AutoScheduleSearchDays = 14;

        /// <summary>
        /// A null draft or an unparsable start returns early with ShouldApplyScheduledTime false,
        /// but DurationMinutes is already set. Example: ExactTime with start 10:00, no end or
        /// duration, and one busy event 10:15–11:00. The end becomes 10:30, the event overlaps, and
        /// the result is exact_time_conflict with the time still applied.
        /// </summary>
        public static AppointmentDraftSchedulingDecision Resolve(AppointmentDraftData draftData, IReadOnlyList<AppointmentScheduleCalendarEvent> calendarEvents)
        {
            var decision = new AppointmentDraftSchedulingDecision
            {
                TimingPrecision = draftData?.TimingPrecision ?? AppointmentTimingPrecision.None,
                PartOfDay = draftData?.PartOfDay,
                TimeFlexibility = draftData?.TimeFlexibility ?? AppointmentTimeFlexibility.Unknown
            };

            var durationMinutes = ResolveDurationMinutes(draftData);
            decision.DurationMinutes = durationMinutes;
            if (draftData == null ||
                !TryParseLocalDateTimeOffset(draftData.StartDateTimeOffset, out var requestedStart))
            {
                decision.Resolution = "unscheduled_no_usable_date";
                decision.ShouldApplyScheduledTime = false;
                return decision;
            }

            // ReferenceDay and ReviewedDayEvents describe the requested day and are filled before
            // the precision checks, so even the None and exact-time returns carry them.
            // Auto-scheduling replaces both with the day it picks.
            decision.ReferenceDay = CreateLocalDateTimeOffset(requestedStart.LocalDateTime.Date);
            var requestedEnd = ResolveRequestedEnd(draftData, requestedStart, durationMinutes);
            var orderedEvents = OrderEvents(calendarEvents);
            decision.ReviewedDayEvents.AddRange(GetEventsForDay(orderedEvents, requestedStart.LocalDateTime.Date));

            if (decision.TimingPrecision == AppointmentTimingPrecision.None)
            {
                decision.Resolution = "unscheduled_no_usable_date";
                decision.ShouldApplyScheduledTime = false;
                return decision;
            }

            // Exact times are never moved: conflicts are only reported, and
            // ShouldApplyScheduledTime stays true either way.
            if (decision.TimingPrecision == AppointmentTimingPrecision.ExactTime)
            {
                decision.ShouldApplyScheduledTime = true;
                decision.ScheduledStart = requestedStart;
                decision.ScheduledEnd = requestedEnd;
                decision.Conflicts.AddRange(GetConflicts(orderedEvents, requestedStart, requestedEnd));
                decision.Resolution = decision.Conflicts.Count > 0 ? "exact_time_conflict" : "exact_time_clear";
                return decision;
            }

            // This loop runs for PartOfDay and any other precision besides None and ExactTime.
            // Each day gets its own window and preferred start, and the first day with a fitting
            // gap wins. Only durationMinutes sizes the slot here, not the draft's end.
            for (var dayOffset = 0; dayOffset < AutoScheduleSearchDays; dayOffset++)
            {
                var currentDay = requestedStart.LocalDateTime.Date.AddDays(dayOffset);
                BuildWindow(decision.TimingPrecision, decision.PartOfDay, requestedStart, currentDay, dayOffset, out var windowStart, out var preferredStart, out var windowEnd);
                var selectedSlot = TryFindOpenSlot(orderedEvents, preferredStart, windowStart, windowEnd, durationMinutes);
                if (!selectedSlot.HasValue)
                {
                    continue;
                }

                decision.ShouldApplyScheduledTime = true;
                decision.ScheduledStart = selectedSlot.Value;
                decision.ScheduledEnd = selectedSlot.Value.AddMinutes(durationMinutes);
                decision.ReviewedDayEvents.Clear();
                decision.ReviewedDayEvents.AddRange(GetEventsForDay(orderedEvents, currentDay));
                decision.ReferenceDay = CreateLocalDateTimeOffset(currentDay);
                decision.WasAutoScheduled = true;
                decision.WasMovedToDifferentDay = dayOffset > 0;
                decision.Resolution = dayOffset == 0 ? "auto_selected_conflict_free_slot" : "auto_selected_next_day_conflict_free_slot";
                return decision;
            }

            decision.ShouldApplyScheduledTime = false;
            decision.Resolution = "unscheduled_no_conflict_free_slot";
            return decision;
        }

        /// <summary>
        /// The order is: a positive DurationMinutes, then the span from the parsed start to a later
        /// end if it is at least five minutes, then 30. Example: 10:00 to 10:44:30 is 44.5 minutes,
        /// rounded away from zero to 45, while 10:00 to 10:03 falls back to 30.
        /// </summary>
        private static int ResolveDurationMinutes(AppointmentDraftData draftData)
        {
            if (draftData != null && draftData.DurationMinutes.HasValue && draftData.DurationMinutes.Value > 0)
            {
                return draftData.DurationMinutes.Value;
            }

            if (draftData != null &&
                TryParseLocalDateTimeOffset(draftData.StartDateTimeOffset, out var start) &&
                TryParseLocalDateTimeOffset(draftData.EndDateTimeOffset, out var end) &&
                end > start)
            {
                var inferredMinutes = (end - start).TotalMinutes;
                if (inferredMinutes >= 5)
                {
                    return (int)Math.Round(inferredMinutes, MidpointRounding.AwayFromZero);
                }
            }

            return DefaultDurationMinutes;
        }

        /// <summary>
        /// An end that parses and falls after the start wins over the duration. So DurationMinutes
        /// 60 with an end 30 minutes after the start gives a 30-minute exact-time booking, while
        /// DurationMinutes still reports 60.
        /// </summary>
        private static DateTimeOffset ResolveRequestedEnd(AppointmentDraftData draftData, DateTimeOffset start, int durationMinutes)
        {
            if (draftData != null &&
                TryParseLocalDateTimeOffset(draftData.EndDateTimeOffset, out var parsedEnd) &&
                parsedEnd > start)
            {
                return parsedEnd;
            }

            return start.AddMinutes(durationMinutes);
        }

        /// <summary>
        /// PartOfDay precision uses that part's window, inferring the part from the requested clock
        /// time when none was given. Every other precision uses an 08:00–17:00 window. On the first
        /// day the requested time is clamped into the window; on later days PartOfDay starts at the
        /// window start and the others at 09:00. Example: an afternoon request at 10:00 clamps to
        /// 12:00, and a date-only start read as midnight clamps to 08:00.
        /// </summary>
        private static void BuildWindow(
            AppointmentTimingPrecision precision,
            AppointmentPartOfDay? partOfDay,
            DateTimeOffset requestedStart,
            DateTime currentDay,
            int dayOffset,
            out DateTimeOffset windowStart,
            out DateTimeOffset preferredStart,
            out DateTimeOffset windowEnd)
        {
            if (precision == AppointmentTimingPrecision.PartOfDay)
            {
                var effectivePartOfDay = partOfDay ?? InferPartOfDay(requestedStart);
                GetPartOfDayWindow(currentDay, effectivePartOfDay, out windowStart, out windowEnd);
                preferredStart = dayOffset == 0
                    ? ClampToWindow(CreateLocalDateTimeOffset(currentDay.Add(requestedStart.LocalDateTime.TimeOfDay)), windowStart, windowEnd)
                    : windowStart;
                return;
            }

            windowStart = CreateLocalDateTimeOffset(currentDay.AddHours(8));
            windowEnd = CreateLocalDateTimeOffset(currentDay.AddHours(17));
            var dayPreferredStart = CreateLocalDateTimeOffset(currentDay.Add(requestedStart.LocalDateTime.TimeOfDay));
            var dateOnlyDefaultStart = CreateLocalDateTimeOffset(currentDay.AddHours(9));
            preferredStart = dayOffset == 0
                ? ClampToWindow(dayPreferredStart, windowStart, windowEnd)
                : ClampToWindow(dateOnlyDefaultStart, windowStart, windowEnd);
        }

        /// <summary>
        /// The bounds at 12:00 and 17:00 belong to the later part: 11:59 is morning, 12:00
        /// afternoon, 17:00 evening.
        /// </summary>
        private static AppointmentPartOfDay InferPartOfDay(DateTimeOffset requestedStart)
        {
            var timeOfDay = requestedStart.LocalDateTime.TimeOfDay;
            if (timeOfDay < TimeSpan.FromHours(12))
            {
                return AppointmentPartOfDay.Morning;
            }

            if (timeOfDay < TimeSpan.FromHours(17))
            {
                return AppointmentPartOfDay.Afternoon;
            }

            return AppointmentPartOfDay.Evening;
        }

        /// <summary>
        /// Morning is the default case, so any value other than Afternoon or Evening gets
        /// 08:00–12:00.
        /// </summary>
        private static void GetPartOfDayWindow(DateTime currentDay, AppointmentPartOfDay partOfDay, out DateTimeOffset windowStart, out DateTimeOffset windowEnd)
        {
            switch (partOfDay)
            {
                case AppointmentPartOfDay.Afternoon:
                    windowStart = CreateLocalDateTimeOffset(currentDay.AddHours(12));
                    windowEnd = CreateLocalDateTimeOffset(currentDay.AddHours(17));
                    break;
                case AppointmentPartOfDay.Evening:
                    windowStart = CreateLocalDateTimeOffset(currentDay.AddHours(17));
                    windowEnd = CreateLocalDateTimeOffset(currentDay.AddHours(20));
                    break;
                default:
                    windowStart = CreateLocalDateTimeOffset(currentDay.AddHours(8));
                    windowEnd = CreateLocalDateTimeOffset(currentDay.AddHours(12));
                    break;
            }
        }

        /// <summary>
        /// Walks the blocking events that touch the window, in start order. Each event overlapping
        /// the candidate slot pushes the candidate to that event's end. The candidate is returned
        /// as soon as an event starts late enough to leave the full gap. Times before the preferred
        /// start are never tried. Example: window 08:00–17:00, preferred 09:00, 30 minutes, events
        /// 09:00–10:00 and 10:15–11:00. The candidate moves to 10:00, then to 11:00, and 11:00 is
        /// returned because 11:30 is before 17:00.
        /// </summary>
        private static DateTimeOffset? TryFindOpenSlot(IReadOnlyList<AppointmentScheduleCalendarEvent> orderedEvents, DateTimeOffset preferredStart, DateTimeOffset windowStart, DateTimeOffset windowEnd, int durationMinutes)
        {
            var candidateStart = preferredStart < windowStart ? windowStart : preferredStart;
            var relevantEvents = orderedEvents.Where(candidate => IsBlocking(candidate) && candidate.End > windowStart && candidate.Start < windowEnd).ToList();
            for (var index = 0; index < relevantEvents.Count; index++)
            {
                var calendarEvent = relevantEvents[index];
                // Events ending at or before the candidate no longer matter, including ones inside
                // an earlier, longer event, so the candidate never moves backwards.
                if (calendarEvent.End <= candidateStart)
                {
                    continue;
                }

                if (calendarEvent.Start >= candidateStart.AddMinutes(durationMinutes))
                {
                    return candidateStart;
                }

                if (calendarEvent.Start <= candidateStart)
                {
                    candidateStart = calendarEvent.End;
                    if (candidateStart.AddMinutes(durationMinutes) > windowEnd)
                    {
                        return null;
                    }

                    continue;
                }

                candidateStart = calendarEvent.End;
                if (candidateStart.AddMinutes(durationMinutes) > windowEnd)
                {
                    return null;
                }
            }

            return candidateStart.AddMinutes(durationMinutes) <= windowEnd ? candidateStart : (DateTimeOffset?)null;
        }

        /// <summary>
        /// Compares local calendar dates. Multi-day events count on every day they span, and free
        /// events are included. An event ending exactly at midnight also counts on the following
        /// day.
        /// </summary>
        private static List<AppointmentScheduleCalendarEvent> GetEventsForDay(IReadOnlyList<AppointmentScheduleCalendarEvent> orderedEvents, DateTime localDay)
        {
            return orderedEvents
                .Where(candidate => candidate.Start.LocalDateTime.Date <= localDay && candidate.End.LocalDateTime.Date >= localDay)
                .ToList();
        }

        /// <summary>
        /// Uses a half-open overlap test, so an event ending at 10:00 does not conflict with a
        /// booking that starts at 10:00.
        /// </summary>
        private static List<AppointmentScheduleCalendarEvent> GetConflicts(IReadOnlyList<AppointmentScheduleCalendarEvent> orderedEvents, DateTimeOffset start, DateTimeOffset end)
        {
            return orderedEvents
                .Where(candidate => IsBlocking(candidate) && candidate.End > start && candidate.Start < end)
                .ToList();
        }

        /// <summary>
        /// Only a BusyStatus equal to "free", in any case, is ignored; tentative, unknown or
        /// missing statuses all block.
        /// </summary>
        private static bool IsBlocking(AppointmentScheduleCalendarEvent calendarEvent)
        {
            if (calendarEvent == null)
            {
                return false;
            }

            return !string.Equals(calendarEvent.BusyStatus, "free", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops nulls and events whose end is not after their start, so zero-length entries never
        /// block. The forward walk in TryFindOpenSlot relies on this start-then-end order.
        /// </summary>
        private static List<AppointmentScheduleCalendarEvent> OrderEvents(IReadOnlyList<AppointmentScheduleCalendarEvent> calendarEvents)
        {
            if (calendarEvents == null)
            {
                return new List<AppointmentScheduleCalendarEvent>();
            }

            return calendarEvents
                .Where(candidate => candidate != null && candidate.End > candidate.Start)
                .OrderBy(candidate => candidate.Start)
                .ThenBy(candidate => candidate.End)
                .ToList();
        }

        /// <summary>
        /// Tries the invariant culture first, then the current one. Text without an offset is read
        /// as local time.
        /// </summary>
        private static bool TryParseLocalDateTimeOffset(string value, out DateTimeOffset parsed)
        {
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed) ||
                   DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out parsed);
        }

        /// <summary>
        /// An Unspecified kind is taken as already local, and a Utc value is converted to local.
        /// The offset is the local zone's offset at that moment.
        /// </summary>
        private static DateTimeOffset CreateLocalDateTimeOffset(DateTime localDateTime)
        {
            return new DateTimeOffset(localDateTime.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(localDateTime, DateTimeKind.Local)
                : localDateTime.ToLocalTime());
        }

        /// <summary>
        /// A candidate at or past the window end goes back to the window start, not the end, so a
        /// requested 18:30 in an 08:00–17:00 window becomes 08:00.
        /// </summary>
        private static DateTimeOffset ClampToWindow(DateTimeOffset candidate, DateTimeOffset windowStart, DateTimeOffset windowEnd)
        {
            if (candidate < windowStart)
            {
                return windowStart;
            }

            return candidate >= windowEnd ? windowStart : candidate;
        }
    }

    /// <summary>
    /// When ShouldApplyScheduledTime is false, ScheduledStart and ScheduledEnd are left null;
    /// Conflicts is filled only on the exact-time path.
    /// </summary>
    internal sealed class AppointmentDraftSchedulingDecision
    {
        public List<AppointmentScheduleCalendarEvent> Conflicts { get; } = new List<AppointmentScheduleCalendarEvent>();

        public List<AppointmentScheduleCalendarEvent> ReviewedDayEvents { get; } = new List<AppointmentScheduleCalendarEvent>();

        public AppointmentTimingPrecision TimingPrecision { get; set; }

        public AppointmentPartOfDay? PartOfDay { get; set; }

        public AppointmentTimeFlexibility TimeFlexibility { get; set; }

        public int DurationMinutes { get; set; }

        public bool ShouldApplyScheduledTime { get; set; }

        public bool WasAutoScheduled { get; set; }

        public bool WasMovedToDifferentDay { get; set; }

        public bool CalendarQueryWasTruncated { get; set; }

        public string Resolution { get; set; }

        public DateTimeOffset? ScheduledStart { get; set; }

        public DateTimeOffset? ScheduledEnd { get; set; }

        public DateTimeOffset? ReferenceDay { get; set; }
    }

    internal sealed class AppointmentScheduleCalendarEvent
    {
        public string Subject { get; set; }

        public DateTimeOffset Start { get; set; }

        public DateTimeOffset End { get; set; }

        public bool IsAllDay { get; set; }

        public string BusyStatus { get; set; }

        public string Location { get; set; }
    }
}
