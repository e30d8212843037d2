/*
 * Answers the list_calendar_events agent tool by returning events from the default Outlook
 * calendar for a requested range. ExecuteAsync checks the tool name and parses the arguments, then
 * runs ExecuteCore on the UI thread through API.InvokeOnUiThread. ExecuteCore calls
 * CalendarEventRangeReader.Read and converts each snapshot into a serialization-friendly record
 * with string timestamps. It also composes a human-readable summary. Success and failure both come
 * back as AgentToolResult objects whose OutputText is JSON. A null call and cancellation are the
 * exceptions and throw instead.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;
using API = Skipper.Agent.AddIn.Utils.API;

namespace Skipper.Agent.AddIn.Outlook
{
    internal sealed class ListCalendarEventsToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// Matched case-insensitively against the incoming tool name and echoed verbatim in every
        /// result.
        /// </summary>
        private const string ToolName = "list_calendar_events";

        /// <summary>
        /// Synchronous work returned as a completed task. Argument and name problems produce
        /// failure results rather than exceptions.
        /// </summary>
        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            if (!string.Equals(toolCall.Tool, ToolName, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports list_calendar_events."));
            }

            // Parsing is anchored to the current time, and it supplies Start, End and MaxResults
            // for the reader.
            if (!CalendarToolRequestParser.TryParseListCalendarEventsRequest(toolCall.Arguments, DateTimeOffset.Now, out ListCalendarEventsRequest request, out string requestError))
            {
                return Task.FromResult(CreateFailure(toolCall, "Calendar event request was invalid.", requestError));
            }

            API.Logger?.Info(
                "ListCalendarEvents starting. CallId={0}, Start={1}, End={2}, MaxResults={3}.",
                toolCall.CallId ?? string.Empty,
                request.Start.ToString("O"),
                request.End.ToString("O"),
                request.MaxResults);

            try
            {
                // The reader touches Outlook COM objects, so the whole ExecuteCore call is
                // marshalled to the UI thread.
                CalendarEventListExecutionResult execution = API.InvokeOnUiThread(() => ExecuteCore(request), "ListCalendarEvents");
                // eventCount equals the length of events. isTruncated passes on the reader's cap
                // flag.
                AgentToolResult result = new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = ToolName,
                    Success = true,
                    ResultSummary = execution.ResultSummary,
                    OutputText = JsonSerialization.Serialize(new
                    {
                        success = true,
                        profileName = execution.ProfileName,
                        calendarName = execution.CalendarName,
                        calendarFolderPath = execution.CalendarFolderPath,
                        rangeStart = request.Start.ToString("O"),
                        rangeEnd = request.End.ToString("O"),
                        eventCount = execution.Events.Count,
                        isTruncated = execution.IsTruncated,
                        events = execution.Events
                    })
                };

                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                // Reader exceptions, such as a missing Outlook or calendar, arrive here and are
                // returned as failures with their message.
                API.Logger?.Error(ex, "list_calendar_events failed unexpectedly. CallId={0}.", toolCall.CallId);
                return Task.FromResult(CreateFailure(toolCall, "Listing calendar events failed.", ex.Message));
            }
        }

        /// <summary>
        /// Pure mapping over the reader's result. Event order and the truncation flag are passed
        /// through unchanged.
        /// </summary>
        private static CalendarEventListExecutionResult ExecuteCore(ListCalendarEventsRequest request)
        {
            CalendarEventRangeReadResult readResult = CalendarEventRangeReader.Read(request.Start, request.End, request.MaxResults);
            CalendarEventListExecutionResult executionResult = new CalendarEventListExecutionResult
            {
                ProfileName = readResult.ProfileName,
                CalendarName = readResult.CalendarName,
                CalendarFolderPath = readResult.CalendarFolderPath,
                IsTruncated = readResult.IsTruncated
            };

            for (int i = 0; i < readResult.Events.Count; i++)
            {
                CalendarEventSnapshot item = readResult.Events[i];
                // Start and End are formatted with "O", so each JSON value carries the full local
                // offset rather than depending on how the serializer handles DateTimeOffset.
                executionResult.Events.Add(new CalendarEventInfo
                {
                    EntryId = item.EntryId,
                    GlobalAppointmentId = item.GlobalAppointmentId,
                    Subject = item.Subject,
                    Location = item.Location,
                    Organizer = item.Organizer,
                    RequiredAttendees = item.RequiredAttendees,
                    OptionalAttendees = item.OptionalAttendees,
                    Start = item.Start.ToString("O"),
                    End = item.End.ToString("O"),
                    IsAllDay = item.IsAllDay,
                    IsMeeting = item.IsMeeting,
                    BusyStatus = item.BusyStatus,
                    ResponseStatus = item.ResponseStatus,
                    ReminderSet = item.ReminderSet,
                    ReminderMinutesBeforeStart = item.ReminderMinutesBeforeStart,
                    IsRecurring = item.IsRecurring,
                    RecurrenceState = item.RecurrenceState
                });
            }

            // One event gives "Loaded 1 calendar event for the requested range." Three events with
            // truncation give "Loaded 3 calendar events for the requested range. Results were
            // truncated."
            executionResult.ResultSummary = executionResult.Events.Count == 0
                ? "No calendar events were found in the requested range."
                : "Loaded " + executionResult.Events.Count + " calendar event" + (executionResult.Events.Count == 1 ? string.Empty : "s") +
                  " for the requested range." + (executionResult.IsTruncated ? " Results were truncated." : string.Empty);

            return executionResult;
        }

        /// <summary>
        /// Builds a result with Success false. The short summary and the JSON error detail are kept
        /// separate, and a null call leaves CallId null.
        /// </summary>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string detail)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = ToolName,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    success = false,
                    error = detail
                })
            };
        }

        /// <summary>
        /// Holds everything ExecuteAsync needs after the UI-thread call. ResultSummary is set last,
        /// once the event list is complete.
        /// </summary>
        private sealed class CalendarEventListExecutionResult
        {
            public string ProfileName { get; set; }
            public string CalendarName { get; set; }
            public string CalendarFolderPath { get; set; }
            public string ResultSummary { get; set; }
            public bool IsTruncated { get; set; }
            /// <summary>
            /// Read-only reference, filled in place by the mapping loop.
            /// </summary>
            public List<CalendarEventInfo> Events { get; } = new List<CalendarEventInfo>();
        }

        /// <summary>
        /// Field-for-field copy of CalendarEventSnapshot, except that Start and End are strings.
        /// </summary>
        private sealed class CalendarEventInfo
        {
            public string EntryId { get; set; }
            public string GlobalAppointmentId { get; set; }
            public string Subject { get; set; }
            public string Location { get; set; }
            public string Organizer { get; set; }
            public string RequiredAttendees { get; set; }
            public string OptionalAttendees { get; set; }
            public string Start { get; set; }
            public string End { get; set; }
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
}
