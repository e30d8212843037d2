/*
 * Turns the Outlook message the user is currently viewing into an unsent appointment draft that is
 * opened on screen. ExecuteAsync first reads the message on the UI thread and sends it to the
 * configured language-model provider, which returns structured appointment data. It then settles a
 * start and end time by checking the user's calendar, and creates, fills and displays the
 * appointment on the UI thread. It returns a JSON description of what it did. Every Outlook access
 * goes through API.InvokeOnUiThread, while the provider request runs off that thread. Errors other
 * than cancellation are logged and returned as a failure result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Holds no per-call state, only the two read-only dependencies set in the constructor.
    /// Settings, the provider client and the Outlook objects are all created fresh inside each
    /// ExecuteAsync call.
    /// </summary>
    internal sealed class CreateAppointmentFromMessageToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// ExecuteAsync compares this name with the incoming call's tool name, ignoring case. Any
        /// other name produces a failure result rather than an exception.
        /// </summary>
        private const string ToolName = "create_appointment_from_message";
        /// <summary>
        /// Cap on the number of events read from the calendar window. When the reader reports that
        /// it stopped early, the truncation flag is copied onto the scheduling decision and shows
        /// up in the JSON output.
        /// </summary>
        private const int ScheduleInspectionMaxResults = 500;

        private readonly PromptCatalog promptCatalog;
        private readonly IJsonApiTransport jsonTransport;

        /// <summary>
        /// Uses the default prompt catalog and HTTP transport. The internal overload accepts other
        /// implementations of both.
        /// </summary>
        public CreateAppointmentFromMessageToolExecutor()
            : this(new PromptCatalog(), new HttpJsonApiTransport())
        {
        }

        internal CreateAppointmentFromMessageToolExecutor(
            PromptCatalog promptCatalog,
            IJsonApiTransport jsonTransport)
        {
            // Both dependencies are required, so a null argument fails at construction rather than
            // on the first tool call.
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
            this.jsonTransport = jsonTransport ?? throw new ArgumentNullException(nameof(jsonTransport));
        }

        public async Task<AgentToolResult> ExecuteAsync(
            AgentToolCall toolCall,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            // Runs before the null check, so a token that is already cancelled throws even when
            // toolCall is null.
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // A name mismatch is reported through the normal failure shape, with an error text the
            // caller can read.
            if (!string.Equals(toolCall.Tool, ToolName, StringComparison.OrdinalIgnoreCase))
            {
                return CreateFailure(
                    toolCall,
                    API.GetLocalizedString("CreateAppointment.ResultSummary.Failed"),
                    "This executor only supports create_appointment_from_message.");
            }

            // Cancellation is rethrown so it reaches the caller unchanged. Every other exception
            // from extraction, scheduling or Outlook becomes a failure result whose error text is
            // the exception message.
            try
            {
                // Taken once, before extraction, and embedded in the user prompt, so the whole run
                // works from a single notion of "now".
                var currentLocalTime = DateTimeOffset.Now;
                // Reading the current message touches Outlook objects, so it is marshalled to the
                // UI thread like every other Outlook access in this class.
                var messageContext = API.InvokeOnUiThread(
                    CurrentMessageContextReader.CaptureCurrentMessageContext,
                    "CreateAppointmentFromMessage.CaptureCurrentMessageContext");

                // ConfigureAwait(false) lets the code after this await continue on any thread.
                // That is why the later calendar read and item creation are wrapped in
                // InvokeOnUiThread again.
                var extraction = await ExtractAppointmentDraftAsync(
                    messageContext,
                    currentLocalTime,
                    executionContext,
                    cancellationToken).ConfigureAwait(false);

                var draftData = extraction.DraftData;
                // The decision is resolved before the item is created, so the times written to the
                // draft and the times reported in the JSON come from the same decision object.
                var schedulingDecision = ResolveSchedulingDecision(draftData);
                // Loaded once per call and passed both into draft creation and into the scheduling
                // summary below.
                var schedulingStrings = CreateLocalizedSchedulingStrings();
                var displayResult = API.InvokeOnUiThread(() => CreateAndDisplayDraftAppointment(
                        messageContext,
                        draftData,
                        schedulingDecision,
                        schedulingStrings),
                    "CreateAppointmentFromMessage.CreateAndDisplayDraftAppointment");

                var schedulingSummary = AppointmentDraftBodyComposer.BuildSchedulingSummary(
                    schedulingDecision,
                    schedulingStrings);
                // Anonymous object serialized as OutputText; its property names become the JSON
                // keys. Times use the round-trip "O" format and the reference day uses yyyy-MM-dd.
                // Nullable values that are missing stay null rather than becoming empty strings.
                var appointmentDraftData = new
                {
                    status = "draft_displayed",
                    sourceEntryId = messageContext.SourceEntryId,
                    appointment = new
                    {
                        entryId = displayResult.EntryId,
                        inspectorHandle = displayResult.InspectorHandle,
                        subject = displayResult.Subject
                    },
                    draft = draftData,
                    scheduling = new
                    {
                        timingPrecision = FormatTimingPrecision(schedulingDecision.TimingPrecision),
                        partOfDay = FormatPartOfDay(schedulingDecision.PartOfDay),
                        timeFlexibility = FormatTimeFlexibility(schedulingDecision.TimeFlexibility),
                        durationMinutes = schedulingDecision.DurationMinutes,
                        resolution = schedulingDecision.Resolution,
                        shouldApplyScheduledTime = schedulingDecision.ShouldApplyScheduledTime,
                        wasAutoScheduled = schedulingDecision.WasAutoScheduled,
                        wasMovedToDifferentDay = schedulingDecision.WasMovedToDifferentDay,
                        calendarQueryTruncated = schedulingDecision.CalendarQueryWasTruncated,
                        referenceDayLocal = schedulingDecision.ReferenceDay?.ToString("yyyy-MM-dd"),
                        scheduledStartLocal = schedulingDecision.ScheduledStart?.ToString("O"),
                        scheduledEndLocal = schedulingDecision.ScheduledEnd?.ToString("O"),
                        summary = schedulingSummary,
                        conflicts = schedulingDecision.Conflicts.Select(CreateCalendarEventOutput).ToArray(),
                        reviewedEvents = schedulingDecision.ReviewedDayEvents.Select(CreateCalendarEventOutput).ToArray()
                    }
                };

                // The token counts are the aggregates over all parse attempts made during
                // extraction, not just the last attempt.
                return new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = true,
                    ResultSummary = BuildResultSummary(schedulingSummary),
                    OutputText = JsonSerialization.Serialize(appointmentDraftData),
                    PromptTokenCount = extraction.PromptTokenCount,
                    CompletionTokenCount = extraction.CompletionTokenCount,
                    TotalTokenCount = extraction.TotalTokenCount
                };
            }
            catch (OperationCanceledException)
            {
                // A bare throw keeps the original stack, so cancellation is never turned into a
                // failure result by the general catch below.
                throw;
            }
            catch (Exception exception)
            {
                // The logger may be null, in which case nothing is logged. Only the exception
                // message, not the stack, goes into the result.
                API.Logger?.Error(exception, "CreateAppointmentFromMessage failed.");
                return CreateFailure(
                    toolCall,
                    API.GetLocalizedString("CreateAppointment.ResultSummary.Failed"),
                    exception.Message);
            }
        }

        /// <summary>
        /// Loads connection settings for the current provider and rejects an unconfigured provider
        /// before any request is made. It then sends the composed user prompt with the extractor
        /// system prompt and parses the reply with AppointmentDraftParser.Parse. The request is
        /// limited to 900 output tokens and two parse attempts, with web search off. Provider
        /// stream events are forwarded to the caller when an execution context is given.
        /// </summary>
        private async Task<AppointmentDraftExtractionResult> ExtractAppointmentDraftAsync(
            CreateContactMessageContext messageContext,
            DateTimeOffset currentLocalTime,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            // Read from the database on every call, so a change of provider, key or model applies
            // to the next call without rebuilding the executor.
            var settings = ConnectionSettingsStore.Load(API.DatabasePath);
            var provider = settings.CurrentProvider;
            var apiKey = settings.GetApiKey(provider);
            var model = settings.GetModel(provider);
            // The API key and model are already read at this point, but the configuration check
            // runs before any network traffic.
            if (!ConnectionProviderMetadataResolver.Resolve(provider).IsConfigured(settings))
            {
                throw new InvalidOperationException("The current provider must be configured to extract appointment details from the message.");
            }

            // A new structured client is built per call around a provider-specific text client.
            // Only the transport is shared across calls.
            var structuredResponseClient = new StructuredResponseClient(
                ProviderTextClientFactory.Create(provider, jsonTransport));
            var extractionResult = await structuredResponseClient.SendAndParseAsync(
                apiKey,
                new StructuredResponseRequest
                {
                    Model = model,
                    SystemPrompt = promptCatalog.GetCreateAppointmentFromMessageExtractorPrompt(),
                    Messages = new[]
                    {
                        new AgentConversationItem
                        {
                            // The conversation holds only this single user message; the message
                            // content and the current time travel inside its text.
                            Kind = AgentConversationItemKind.UserMessage,
                            VisibleText = CreateAppointmentFromMessagePromptComposer.ComposeUserPrompt(
                                messageContext,
                                currentLocalTime)
                        }
                    },
                    EnableWebSearch = false,
                    MaxTokens = 900,
                    MaxParseAttempts = 2,
                    OnProviderStreamEventAsync = executionContext?.OnProviderStreamEventAsync
                },
                AppointmentDraftParser.Parse,
                cancellationToken).ConfigureAwait(false);

            // A result reported as successful but carrying a null value is treated as a failure
            // too. The provider's own error message is preferred over the generic text.
            if (!extractionResult.IsSuccess || extractionResult.Value == null)
            {
                throw new InvalidOperationException(
                    extractionResult.ErrorMessage
                    ?? "The appointment extractor did not return usable appointment data.");
            }

            // Bundles the parsed draft with the token usage so ExecuteAsync can report both.
            return new AppointmentDraftExtractionResult
            {
                DraftData = extractionResult.Value,
                PromptTokenCount = extractionResult.AggregatePromptTokenCount,
                CompletionTokenCount = extractionResult.AggregateCompletionTokenCount,
                TotalTokenCount = extractionResult.AggregateTotalTokenCount
            };
        }

        /// <summary>
        /// Runs on the UI thread because ExecuteAsync calls it through InvokeOnUiThread. It creates
        /// an appointment item, fills it and shows it without blocking. It then reads back the
        /// entry ID, the inspector window handle and the subject. The COM references it holds are
        /// released in the finally block whether it succeeds or throws.
        /// </summary>
        private static AppointmentDraftDisplayResult CreateAndDisplayDraftAppointment(
            CreateContactMessageContext messageContext,
            AppointmentDraftData draftData,
            AppointmentDraftSchedulingDecision schedulingDecision,
            AppointmentDraftSchedulingStrings schedulingStrings)
        {
            var application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            // createdItem holds the raw item only until the cast succeeds and is then cleared. The
            // finally block therefore releases exactly one reference: the appointment when the
            // cast worked, the raw item when it did not.
            object createdItem = null;
            Microsoft.Office.Interop.Outlook.AppointmentItem appointment = null;

            try
            {
                createdItem = application.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olAppointmentItem);
                appointment = createdItem as Microsoft.Office.Interop.Outlook.AppointmentItem;
                if (appointment != null)
                {
                    createdItem = null;
                }

                if (appointment == null)
                {
                    throw new InvalidOperationException("Outlook did not create an appointment item.");
                }

                ApplyDraftData(appointment, messageContext, draftData, schedulingDecision, schedulingStrings);
                // Passing false opens the window without blocking, so the call returns while the
                // draft stays open for the user to edit and send.
                appointment.Display(false);

                // The entry ID and subject are read through SafeGet, so a failing property yields
                // null instead of failing a draft that is already on screen.
                return new AppointmentDraftDisplayResult
                {
                    EntryId = SafeGet(() => appointment.EntryID),
                    InspectorHandle = SafeGetInspectorHandle(appointment),
                    Subject = SafeGet(() => appointment.Subject)
                };
            }
            finally
            {
                ReleaseComObject(appointment);
                ReleaseComObject(createdItem);
            }
        }

        /// <summary>
        /// Writes the subject, time, location, attendees and body onto the item. Every field except
        /// the body is set only when a usable value exists; the body is always overwritten.
        /// </summary>
        private static void ApplyDraftData(
            Microsoft.Office.Interop.Outlook.AppointmentItem appointment,
            CreateContactMessageContext messageContext,
            AppointmentDraftData draftData,
            AppointmentDraftSchedulingDecision schedulingDecision,
            AppointmentDraftSchedulingStrings schedulingStrings)
        {
            if (appointment == null)
            {
                return;
            }

            // Picks the subject by the fallback order in ChooseSubject. The result is assigned
            // only when it is not blank.
            var subject = ChooseSubject(draftData?.Subject, messageContext?.Subject, draftData?.Summary);
            if (!string.IsNullOrWhiteSpace(subject))
            {
                appointment.Subject = subject;
            }

            // Times are applied only when the decision asks for it and has a start. Otherwise the
            // item keeps the start and end it was created with.
            if (schedulingDecision != null
                && schedulingDecision.ShouldApplyScheduledTime
                && schedulingDecision.ScheduledStart.HasValue)
            {
                appointment.Start = schedulingDecision.ScheduledStart.Value.LocalDateTime;
                // A missing end defaults to 30 minutes after the start, so a 14:00 start gives a
                // 14:30 end. LocalDateTime converts the offset value to machine-local time for
                // Outlook's DateTime properties.
                appointment.End = (schedulingDecision.ScheduledEnd
                    ?? schedulingDecision.ScheduledStart.Value.AddMinutes(30)).LocalDateTime;
            }

            if (!string.IsNullOrWhiteSpace(draftData?.Location))
            {
                appointment.Location = draftData.Location.Trim();
            }

            // The user's own address is passed down so they are never added as an invitee to their
            // own draft.
            var currentUserEmail = CurrentMessageContextReader.GetCurrentUserPrimarySmtpAddress();
            var attendeeEmailAddresses = BuildAttendeeEmailAddresses(messageContext, draftData, currentUserEmail);
            if (attendeeEmailAddresses.Count > 0)
            {
                // The item is switched to a meeting only when at least one attendee remains, so a
                // draft with no attendees stays a plain appointment.
                appointment.MeetingStatus = Microsoft.Office.Interop.Outlook.OlMeetingStatus.olMeeting;
                AddRecipients(appointment.Recipients, attendeeEmailAddresses);
            }

            // Combines the extracted summary with the original message body, replacing any body
            // Outlook created.
            appointment.Body = AppointmentDraftBodyComposer.Build(
                draftData?.Summary,
                messageContext?.BodyText);
        }

        /// <summary>
        /// First resolves a fallback decision against an empty calendar. If the draft has a timing
        /// precision other than None and a parseable start, it reads the calendar on the UI thread
        /// and resolves again with the real events. If the calendar step fails, the fallback
        /// decision is returned, so scheduling problems never fail the tool.
        /// </summary>
        private static AppointmentDraftSchedulingDecision ResolveSchedulingDecision(
            AppointmentDraftData draftData)
        {
            var decision = AppointmentDraftSchedulingPolicy.Resolve(
                draftData,
                Array.Empty<AppointmentScheduleCalendarEvent>());

            // Returns the calendar-free decision without touching Outlook when there is no draft,
            // no timing, or a start string that does not parse.
            if (draftData == null
                || draftData.TimingPrecision == AppointmentTimingPrecision.None
                || !TryParseDateTimeOffset(draftData.StartDateTimeOffset, out var parsedStart))
            {
                return decision;
            }

            try
            {
                // An exact time checks only the start's own day; every other precision looks ahead
                // 14 days. For example, a part-of-day request starting on day D reads from
                // midnight of D to midnight of D+14.
                var inspectionDays = draftData.TimingPrecision == AppointmentTimingPrecision.ExactTime ? 1 : 14;
                // The window is built from the start's local calendar date, so an offset in the
                // extracted string can move it onto a different local day. For example, 23:30 at
                // +00:00 falls on the next day for a machine east of UTC.
                var rangeStart = CreateLocalDateTimeOffset(parsedStart.LocalDateTime.Date);
                var rangeEnd = CreateLocalDateTimeOffset(parsedStart.LocalDateTime.Date.AddDays(inspectionDays));
                var calendarRead = API.InvokeOnUiThread(
                    () => CalendarEventRangeReader.Read(rangeStart, rangeEnd, ScheduleInspectionMaxResults),
                    "CreateAppointmentFromMessage.ReadCalendarRange");

                decision = AppointmentDraftSchedulingPolicy.Resolve(
                    draftData,
                    calendarRead.Events.Select(CreateScheduleCalendarEvent).ToArray());
                // The policy only receives the events, so the truncation flag is copied onto the
                // decision separately after it resolves.
                decision.CalendarQueryWasTruncated = calendarRead.IsTruncated;

                API.Logger?.Info(
                    "CreateAppointmentFromMessage scheduling resolved. Precision={0}, Resolution={1}, Start={2}, End={3}, ConflictCount={4}, CalendarTruncated={5}.",
                    draftData.TimingPrecision,
                    decision.Resolution ?? string.Empty,
                    decision.ScheduledStart?.ToString("O") ?? string.Empty,
                    decision.ScheduledEnd?.ToString("O") ?? string.Empty,
                    decision.Conflicts.Count,
                    decision.CalendarQueryWasTruncated);

                return decision;
            }
            catch (Exception exception)
            {
                // Logged as a warning, and the first decision, computed with no calendar events,
                // is returned unchanged.
                API.Logger?.Warn(exception, "CreateAppointmentFromMessage scheduling fallback applied after calendar inspection failed.");
                return decision;
            }
        }

        /// <summary>
        /// A null snapshot becomes an event with default start and end times, IsAllDay false and
        /// null text, instead of throwing.
        /// </summary>
        private static AppointmentScheduleCalendarEvent CreateScheduleCalendarEvent(
            CalendarEventSnapshot snapshot)
        {
            return new AppointmentScheduleCalendarEvent
            {
                Subject = snapshot?.Subject,
                Start = snapshot?.Start ?? default,
                End = snapshot?.End ?? default,
                BusyStatus = snapshot?.BusyStatus,
                IsAllDay = snapshot?.IsAllDay ?? false,
                Location = snapshot?.Location
            };
        }

        /// <summary>
        /// Projects an event into its JSON shape. The null-conditional chain makes a null event
        /// produce null strings and isAllDay false.
        /// </summary>
        private static object CreateCalendarEventOutput(AppointmentScheduleCalendarEvent calendarEvent)
        {
            return new
            {
                subject = calendarEvent?.Subject,
                startLocal = calendarEvent?.Start.ToString("O"),
                endLocal = calendarEvent?.End.ToString("O"),
                isAllDay = calendarEvent?.IsAllDay ?? false,
                busyStatus = calendarEvent?.BusyStatus,
                location = calendarEvent?.Location
            };
        }

        /// <summary>
        /// Maps the enum to the snake_case strings used in the JSON output; any value not listed
        /// here maps to "none".
        /// </summary>
        private static string FormatTimingPrecision(AppointmentTimingPrecision precision)
        {
            switch (precision)
            {
                case AppointmentTimingPrecision.DateOnly:
                    return "date_only";
                case AppointmentTimingPrecision.PartOfDay:
                    return "part_of_day";
                case AppointmentTimingPrecision.ExactTime:
                    return "exact_time";
                default:
                    return "none";
            }
        }

        /// <summary>
        /// A null or unlisted part of day returns null, so the JSON field is null rather than a
        /// placeholder word.
        /// </summary>
        private static string FormatPartOfDay(AppointmentPartOfDay? partOfDay)
        {
            switch (partOfDay)
            {
                case AppointmentPartOfDay.Morning:
                    return "morning";
                case AppointmentPartOfDay.Afternoon:
                    return "afternoon";
                case AppointmentPartOfDay.Evening:
                    return "evening";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Any value not listed here, including an unset one, is reported as "unknown".
        /// </summary>
        private static string FormatTimeFlexibility(AppointmentTimeFlexibility flexibility)
        {
            switch (flexibility)
            {
                case AppointmentTimeFlexibility.Fixed:
                    return "fixed";
                case AppointmentTimeFlexibility.Preferred:
                    return "preferred";
                case AppointmentTimeFlexibility.Flexible:
                    return "flexible";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// A blank scheduling summary yields only the "draft opened" text. Otherwise both are
        /// joined through a localized format, with the summary trimmed first.
        /// </summary>
        private static string BuildResultSummary(string schedulingSummary)
        {
            var draftOpenedSummary = API.GetLocalizedString("CreateAppointment.ResultSummary.DraftOpened");
            if (string.IsNullOrWhiteSpace(schedulingSummary))
            {
                return draftOpenedSummary;
            }

            return API.FormatLocalizedString(
                "CreateAppointment.ResultSummary.WithSchedulingFormat",
                draftOpenedSummary,
                schedulingSummary.Trim());
        }

        /// <summary>
        /// Every template is read from the localized resources on each call; nothing is cached
        /// between calls.
        /// </summary>
        private static AppointmentDraftSchedulingStrings CreateLocalizedSchedulingStrings()
        {
            return new AppointmentDraftSchedulingStrings
            {
                AdditionalConflictFormat = API.GetLocalizedString("CreateAppointment.SchedulingSummary.AdditionalConflictFormat"),
                AdditionalConflictsFormat = API.GetLocalizedString("CreateAppointment.SchedulingSummary.AdditionalConflictsFormat"),
                ReviewBeforeSending = API.GetLocalizedString("CreateAppointment.SchedulingSummary.ReviewBeforeSending"),
                ConflictSummaryRequestedTimeFormat = API.GetLocalizedString("CreateAppointment.SchedulingSummary.ConflictRequestedTimeFormat"),
                ConflictSummaryUnknownTimeFormat = API.GetLocalizedString("CreateAppointment.SchedulingSummary.ConflictUnknownTimeFormat"),
                AutoScheduledFormat = API.GetLocalizedString("CreateAppointment.SchedulingSummary.AutoScheduledFormat"),
                AutoScheduledLaterDayFormat = API.GetLocalizedString("CreateAppointment.SchedulingSummary.AutoScheduledLaterDayFormat"),
                Unscheduled = API.GetLocalizedString("CreateAppointment.SchedulingSummary.Unscheduled")
            };
        }

        /// <summary>
        /// Builds a lowercase list of addresses with duplicates removed and the user's own address
        /// left out. The sender is added unless the draft explicitly says not to. Addresses
        /// extracted by the model are always added. The message's To and Cc recipients are added
        /// only when no addresses were extracted and the draft does not opt out.
        /// </summary>
        private static IReadOnlyCollection<string> BuildAttendeeEmailAddresses(
            CreateContactMessageContext messageContext,
            AppointmentDraftData draftData,
            string currentUserEmail)
        {
            var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // On a nullable bool, "!= false" is true for both true and null, so a missing flag or
            // a null draft still includes the sender.
            if (draftData?.IncludeSenderAsAttendee != false)
            {
                AddEmail(normalized, messageContext?.Sender?.EmailAddress, currentUserEmail);
            }

            if (draftData?.AttendeeEmailAddresses != null)
            {
                for (var index = 0; index < draftData.AttendeeEmailAddresses.Count; index++)
                {
                    AddEmail(normalized, draftData.AttendeeEmailAddresses[index], currentUserEmail);
                }
            }

            // For example, with the flag unset and one extracted address, the To and Cc
            // participants are skipped. With no extracted addresses they are added, and any
            // participant whose role is not "to" or "cc" is ignored.
            if (draftData?.UseAllCurrentRecipients != false
                && (draftData?.AttendeeEmailAddresses == null || draftData.AttendeeEmailAddresses.Count == 0))
            {
                if (messageContext?.Participants != null)
                {
                    for (var index = 0; index < messageContext.Participants.Count; index++)
                    {
                        var participant = messageContext.Participants[index];
                        if (participant == null)
                        {
                            continue;
                        }

                        if (string.Equals(participant.Role, "to", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(participant.Role, "cc", StringComparison.OrdinalIgnoreCase))
                        {
                            AddEmail(normalized, participant.EmailAddress, currentUserEmail);
                        }
                    }
                }
            }

            // A HashSet does not guarantee enumeration order, so recipient order on the draft need
            // not follow the order of the input.
            return normalized.ToList();
        }

        /// <summary>
        /// Adds each non-blank address as a required attendee and releases the recipient's COM
        /// reference right away. The release still happens when Add or the Type assignment throws;
        /// the exception then propagates to the caller.
        /// </summary>
        private static void AddRecipients(
            Microsoft.Office.Interop.Outlook.Recipients recipients,
            IReadOnlyCollection<string> attendees)
        {
            if (recipients == null || attendees == null)
            {
                return;
            }

            foreach (var attendee in attendees)
            {
                if (string.IsNullOrWhiteSpace(attendee))
                {
                    continue;
                }

                Microsoft.Office.Interop.Outlook.Recipient recipient = null;
                try
                {
                    recipient = recipients.Add(attendee.Trim());
                    if (recipient != null)
                    {
                        recipient.Type = (int)Microsoft.Office.Interop.Outlook.OlMeetingRecipientType.olRequired;
                    }
                }
                finally
                {
                    ReleaseComObject(recipient);
                }
            }
        }

        /// <summary>
        /// Tries the extracted subject, then the message subject, then the first sentence of the
        /// summary. Each candidate is skipped when it is blank or generic after reply and forward
        /// prefixes are removed. For example, an extracted "Meeting" with the message subject "RE:
        /// Budget review" gives "Budget review".
        /// </summary>
        private static string ChooseSubject(string extractedSubject, string fallbackSubject, string summary)
        {
            var normalizedExtractedSubject = NormalizeSubject(extractedSubject);
            if (!string.IsNullOrWhiteSpace(normalizedExtractedSubject)
                && !IsGenericMeetingSubject(normalizedExtractedSubject))
            {
                return normalizedExtractedSubject;
            }

            var normalizedFallbackSubject = NormalizeSubject(fallbackSubject);
            if (!string.IsNullOrWhiteSpace(normalizedFallbackSubject)
                && !IsGenericMeetingSubject(normalizedFallbackSubject))
            {
                return normalizedFallbackSubject;
            }

            var summarySubject = DeriveSubjectFromSummary(summary);
            if (!string.IsNullOrWhiteSpace(summarySubject))
            {
                return summarySubject;
            }

            // Reached only when no candidate is specific enough. A generic but non-blank subject
            // such as "call" is still preferred over the literal "Meeting".
            return string.IsNullOrWhiteSpace(normalizedExtractedSubject)
                ? (string.IsNullOrWhiteSpace(normalizedFallbackSubject) ? "Meeting" : normalizedFallbackSubject)
                : normalizedExtractedSubject;
        }

        /// <summary>
        /// Removes repeated RE:, FW: and FWD: prefixes, ignoring case, so "RE: FW: Plan" becomes
        /// "Plan". A value that is blank after stripping returns null.
        /// </summary>
        private static string NormalizeSubject(string value)
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            while (!string.IsNullOrWhiteSpace(normalized)
                && (normalized.StartsWith("RE:", StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith("FW:", StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith("FWD:", StringComparison.OrdinalIgnoreCase)))
            {
                var colonIndex = normalized.IndexOf(':');
                normalized = colonIndex < 0 ? normalized.Trim() : normalized.Substring(colonIndex + 1).Trim();
            }

            return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
        }

        /// <summary>
        /// A blank value counts as generic. Otherwise the lowercased text must equal one of the
        /// listed words, or be "meeting" or "appointment" followed by a space and an integer. For
        /// example, "Meeting 2" is generic but "Meeting with team" is not.
        /// </summary>
        private static bool IsGenericMeetingSubject(string value)
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return true;
            }

            // The "is ... or" pattern binds first and && binds before ||, giving three
            // alternatives: the whole-word list, "meeting N" and "appointment N".
            return normalized is "meeting"
                or "appointment"
                or "call"
                or "sync"
                or "question"
                or "follow up"
                or "follow-up"
                || normalized.StartsWith("meeting ", StringComparison.Ordinal)
                    && int.TryParse(normalized.Substring("meeting ".Length), out _)
                || normalized.StartsWith("appointment ", StringComparison.Ordinal)
                    && int.TryParse(normalized.Substring("appointment ".Length), out _);
        }

        /// <summary>
        /// Takes the text before the first '.', '!', '?' or line break and caps it at 80
        /// characters. A break at position 0 is ignored and the whole trimmed text is used. For
        /// example, "Review budget with finance. Bring slides." gives "Review budget with finance".
        /// A generic result returns null.
        /// </summary>
        private static string DeriveSubjectFromSummary(string summary)
        {
            if (string.IsNullOrWhiteSpace(summary))
            {
                return null;
            }

            var normalized = summary.Trim();
            var sentenceBreakIndex = normalized.IndexOfAny(new[] { '.', '!', '?', '\r', '\n' });
            var candidate = sentenceBreakIndex > 0
                ? normalized.Substring(0, sentenceBreakIndex).Trim()
                : normalized;

            if (candidate.Length > 80)
            {
                candidate = candidate.Substring(0, 80).TrimEnd();
            }

            return string.IsNullOrWhiteSpace(candidate) || IsGenericMeetingSubject(candidate)
                ? null
                : candidate;
        }

        /// <summary>
        /// Lowercases and trims the candidate, then drops it when it is blank or equals the user's
        /// own address. The set's case-insensitive comparer removes repeats.
        /// </summary>
        private static void AddEmail(HashSet<string> target, string candidate, string currentUserEmail)
        {
            var normalized = NormalizeEmail(candidate);
            if (string.IsNullOrWhiteSpace(normalized)
                || string.Equals(normalized, NormalizeEmail(currentUserEmail), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            target.Add(normalized);
        }

        private static string NormalizeEmail(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Invariant culture is tried first, so ISO-style strings parse the same on every machine;
        /// the current culture gets a second try for local formats. A null or unparseable value
        /// returns false.
        /// </summary>
        private static bool TryParseDateTimeOffset(string value, out DateTimeOffset parsed)
        {
            if (DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out parsed))
            {
                return true;
            }

            return DateTimeOffset.TryParse(
                value,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out parsed);
        }

        /// <summary>
        /// A DateTime with no kind is treated as already local; a UTC or local one is converted to
        /// local time. The result carries the machine's local offset for that date, so
        /// daylight-saving changes follow the day being read.
        /// </summary>
        private static DateTimeOffset CreateLocalDateTimeOffset(DateTime localDateTime)
        {
            return new DateTimeOffset(localDateTime.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(localDateTime, DateTimeKind.Local)
                : localDateTime.ToLocalTime());
        }

        /// <summary>
        /// Returns the draft's inspector window handle as a number, or null when there is no
        /// inspector or the handle is zero. The inspector reference is released in every case.
        /// </summary>
        private static long? SafeGetInspectorHandle(Microsoft.Office.Interop.Outlook.AppointmentItem draft)
        {
            Microsoft.Office.Interop.Outlook.Inspector inspector = null;
            try
            {
                inspector = draft?.GetInspector;
                if (inspector == null)
                {
                    return null;
                }

                var handle = OutlookWindowInterop.GetWindowHandle(inspector);
                return handle == IntPtr.Zero ? null : handle.ToInt64();
            }
            finally
            {
                ReleaseComObject(inspector);
            }
        }

        /// <summary>
        /// Returns the type's default value when the getter is null or throws. This keeps a failing
        /// Outlook property read from aborting the caller.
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
        /// Only real COM objects are released, and errors during release are swallowed. This keeps
        /// cleanup in finally blocks from hiding the exception that is already on its way out.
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

        /// <summary>
        /// Works when toolCall is null, leaving the ID and tool name null. The error text is
        /// wrapped as an object with a single "error" property.
        /// </summary>
        private static AgentToolResult CreateFailure(
            AgentToolCall toolCall,
            string summary,
            string outputText)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    error = outputText
                })
            };
        }

        /// <summary>
        /// Carries the parsed draft and the aggregate token usage from ExtractAppointmentDraftAsync
        /// back to ExecuteAsync. The counts are nullable and passed through unchanged.
        /// </summary>
        private sealed class AppointmentDraftExtractionResult
        {
            public AppointmentDraftData DraftData { get; set; }

            public int? PromptTokenCount { get; set; }

            public int? CompletionTokenCount { get; set; }

            public int? TotalTokenCount { get; set; }
        }

        /// <summary>
        /// Values read back from the displayed item for the JSON output; any of them may be null
        /// when reading fails.
        /// </summary>
        private sealed class AppointmentDraftDisplayResult
        {
            public string EntryId { get; set; }

            public long? InspectorHandle { get; set; }

            public string Subject { get; set; }
        }
    }
}
