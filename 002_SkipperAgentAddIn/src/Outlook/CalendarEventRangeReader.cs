/*
 * Reads the appointments in the user's default Outlook calendar that overlap a time range and
 * copies each into a plain snapshot object that can outlive the COM items it came from. Read gets
 * the calendar folder, prepares its Items collection to expand recurring meetings, and narrows it
 * with a text filter. CreateSnapshot then rechecks each candidate against the exact range. Every
 * Outlook object obtained along the way is released in finally blocks, so nothing stays referenced
 * once Read returns. In this document Read is reached only through
 * ListCalendarEventsToolExecutor.ExecuteCore, which the caller runs via API.InvokeOnUiThread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using API = Skipper.Agent.AddIn.Utils.API;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Stateless helper. All state lives in locals of Read, and the result types below carry copied
    /// values only.
    /// </summary>
    internal static class CalendarEventRangeReader
    {
        /// <summary>
        /// Returns at most maxResults snapshots in the order of the collection sorted by start
        /// time. It throws InvalidOperationException when Outlook or the default calendar is
        /// missing. Per-item read failures do not throw; they only blank fields or drop that item.
        /// </summary>
        public static CalendarEventRangeReadResult Read(DateTimeOffset start, DateTimeOffset end, int maxResults)
        {
            // The Application object comes from API and is shared, so it is read here but never
            // released.
            Outlook.Application application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.MAPIFolder calendarFolder = null;
            Outlook.Items items = null;
            Outlook.Items filteredItems = null;

            try
            {
                // If Session is null the folder stays null and the next check throws. The finally
                // block still runs and skips the null references.
                calendarFolder = application.Session?.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
                if (calendarFolder == null)
                {
                    throw new InvalidOperationException("The default Outlook calendar is not available.");
                }

                items = calendarFolder.Items;
                // Outlook expands recurring meetings into individual occurrences only when the
                // collection is sorted by [Start] before IncludeRecurrences is set. Swapping these
                // two lines would return series masters instead of occurrences.
                items.Sort("[Start]");
                items.IncludeRecurrences = true;
                // The filter is built from local wall-clock times because Restrict compares
                // against Outlook's local Start and End values.
                filteredItems = items.Restrict(BuildRangeFilter(start.LocalDateTime, end.LocalDateTime));

                // Header fields are read through SafeGet, so a failing property leaves null
                // instead of aborting the whole read.
                CalendarEventRangeReadResult result = new CalendarEventRangeReadResult
                {
                    ProfileName = SafeGet(() => application.Session?.CurrentProfileName),
                    CalendarName = SafeGet(() => calendarFolder.Name),
                    CalendarFolderPath = SafeGet(() => calendarFolder.FolderPath)
                };

                foreach (object item in filteredItems)
                {
                    Outlook.AppointmentItem appointment = null;

                    try
                    {
                        appointment = item as Outlook.AppointmentItem;
                        if (appointment == null)
                        {
                            continue;
                        }

                        CalendarEventSnapshot snapshot = CreateSnapshot(appointment, start, end);
                        if (snapshot == null)
                        {
                            continue;
                        }

                        result.Events.Add(snapshot);
                        // The cap is checked after adding. With maxResults 3 and exactly three
                        // matching events, IsTruncated is still true, so it means the cap was
                        // reached, not that more items remain.
                        if (result.Events.Count >= maxResults)
                        {
                            result.IsTruncated = true;
                            break;
                        }
                    }
                    finally
                    {
                        // When the cast succeeds, appointment and item refer to the same runtime
                        // wrapper, so only one of them is released. A non-appointment item is
                        // released as is.
                        ReleaseComObject(appointment ?? item);
                    }
                }

                return result;
            }
            finally
            {
                // Release runs in reverse order of acquisition: the filtered view, then the source
                // collection, then the folder.
                ReleaseComObject(filteredItems);
                ReleaseComObject(items);
                ReleaseComObject(calendarFolder);
            }
        }

        /// <summary>
        /// Returns null to make Read skip an item, either when its start or end cannot be read as a
        /// valid Outlook date or when it does not overlap the range.
        /// </summary>
        private static CalendarEventSnapshot CreateSnapshot(Outlook.AppointmentItem appointment, DateTimeOffset rangeStart, DateTimeOffset rangeEnd)
        {
            DateTime rawStart = SafeGet(() => appointment.Start);
            DateTime rawEnd = SafeGet(() => appointment.End);
            if (!OutlookDateTimeValue.IsValid(rawStart) || !OutlookDateTimeValue.IsValid(rawEnd))
            {
                return null;
            }

            DateTimeOffset itemStart = CreateLocalDateTimeOffset(rawStart);
            DateTimeOffset itemEnd = CreateLocalDateTimeOffset(rawEnd);
            // This exact recheck uses half-open overlap. For a range of 09:00 to 10:00, an item
            // ending at 09:00 or starting at 10:00 is dropped. It also catches items the
            // minute-resolution text filter let through.
            if (itemEnd <= rangeStart || itemStart >= rangeEnd)
            {
                return null;
            }

            // Every field is copied into managed values here, so the snapshot stays usable after
            // the appointment is released. A failed read yields the type's default, which for
            // meeting status is olNonMeeting and makes IsMeeting false.
            return new CalendarEventSnapshot
            {
                EntryId = SafeGet(() => appointment.EntryID),
                GlobalAppointmentId = SafeGet(() => appointment.GlobalAppointmentID),
                Subject = SafeGet(() => appointment.Subject),
                Location = SafeGet(() => appointment.Location),
                Organizer = SafeGet(() => appointment.Organizer),
                RequiredAttendees = SafeGet(() => appointment.RequiredAttendees),
                OptionalAttendees = SafeGet(() => appointment.OptionalAttendees),
                Start = itemStart,
                End = itemEnd,
                IsAllDay = SafeGet(() => appointment.AllDayEvent),
                IsMeeting = SafeGet(() => appointment.MeetingStatus) != Outlook.OlMeetingStatus.olNonMeeting,
                BusyStatus = FormatBusyStatus(SafeGet(() => appointment.BusyStatus)),
                ResponseStatus = FormatResponseStatus(SafeGet(() => appointment.ResponseStatus)),
                ReminderSet = SafeGet(() => appointment.ReminderSet),
                ReminderMinutesBeforeStart = SafeGet(() => appointment.ReminderMinutesBeforeStart),
                IsRecurring = SafeGet(() => appointment.IsRecurring),
                RecurrenceState = FormatRecurrenceState(SafeGet(() => appointment.RecurrenceState))
            };
        }

        private static string BuildRangeFilter(DateTime start, DateTime end)
        {
            // The "g" format yields a short date and time with no seconds, written in the current
            // culture, which is the form the Restrict string is given. A start of 09:00:45 is
            // written as 09:00.
            string startText = start.ToString("g", CultureInfo.CurrentCulture);
            string endText = end.ToString("g", CultureInfo.CurrentCulture);
            // Keeps items that end after the range start and start before the range end, so items
            // that only partly overlap are included too.
            return "[End] > '" + startText + "' AND [Start] < '" + endText + "'";
        }

        private static DateTimeOffset CreateLocalDateTimeOffset(DateTime value)
        {
            // Unspecified values are taken as local wall-clock time. Utc or Local values are
            // converted to local. The offset is therefore always the machine's local offset for
            // that instant.
            return new DateTimeOffset(value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(value, DateTimeKind.Local)
                : value.ToLocalTime());
        }

        /// <summary>
        /// Maps busy status to lowercase tokens, with "unknown" for any value not listed.
        /// </summary>
        private static string FormatBusyStatus(Outlook.OlBusyStatus status)
        {
            switch (status)
            {
                case Outlook.OlBusyStatus.olFree:
                    return "free";
                case Outlook.OlBusyStatus.olTentative:
                    return "tentative";
                case Outlook.OlBusyStatus.olBusy:
                    return "busy";
                case Outlook.OlBusyStatus.olOutOfOffice:
                    return "out_of_office";
                case Outlook.OlBusyStatus.olWorkingElsewhere:
                    return "working_elsewhere";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Values without a case, including olResponseNone, become "none".
        /// </summary>
        private static string FormatResponseStatus(Outlook.OlResponseStatus status)
        {
            switch (status)
            {
                case Outlook.OlResponseStatus.olResponseAccepted:
                    return "accepted";
                case Outlook.OlResponseStatus.olResponseDeclined:
                    return "declined";
                case Outlook.OlResponseStatus.olResponseOrganized:
                    return "organized";
                case Outlook.OlResponseStatus.olResponseTentative:
                    return "tentative";
                case Outlook.OlResponseStatus.olResponseNotResponded:
                    return "not_responded";
                default:
                    return "none";
            }
        }

        /// <summary>
        /// Anything other than master, occurrence or exception becomes "not_recurring".
        /// </summary>
        private static string FormatRecurrenceState(Outlook.OlRecurrenceState state)
        {
            switch (state)
            {
                case Outlook.OlRecurrenceState.olApptMaster:
                    return "series_master";
                case Outlook.OlRecurrenceState.olApptOccurrence:
                    return "occurrence";
                case Outlook.OlRecurrenceState.olApptException:
                    return "exception";
                default:
                    return "not_recurring";
            }
        }

        /// <summary>
        /// Swallows every exception from the getter, including COM errors, and returns default(T):
        /// null, false, 0 or the enum's zero value.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter == null ? default : getter();
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Skips null and non-COM objects and ignores errors while releasing, so it can be called
        /// unconditionally from finally blocks.
        /// </summary>
        private static void ReleaseComObject(object target)
        {
            if (target != null && Marshal.IsComObject(target))
            {
                try
                {
                    Marshal.ReleaseComObject(target);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Output of Read. The name fields may be null when their reads fail.
    /// </summary>
    internal sealed class CalendarEventRangeReadResult
    {
        public string ProfileName { get; set; }
        public string CalendarName { get; set; }
        public string CalendarFolderPath { get; set; }
        public bool IsTruncated { get; set; }
        /// <summary>
        /// The list is created once and exposed read-only as a reference, so Read fills it in
        /// place.
        /// </summary>
        public List<CalendarEventSnapshot> Events { get; } = new List<CalendarEventSnapshot>();
    }

    /// <summary>
    /// Detached copy of one appointment. Start and End carry the local offset from
    /// CreateLocalDateTimeOffset.
    /// </summary>
    internal sealed class CalendarEventSnapshot
    {
        public string EntryId { get; set; }
        public string GlobalAppointmentId { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string Organizer { get; set; }
        public string RequiredAttendees { get; set; }
        public string OptionalAttendees { get; set; }
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public bool IsAllDay { get; set; }
        public bool IsMeeting { get; set; }
        public string BusyStatus { get; set; }
        public string ResponseStatus { get; set; }
        public bool ReminderSet { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public bool IsRecurring { get; set; }
        public string RecurrenceState { get; set; }
    }
}
