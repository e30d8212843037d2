/*
 * Turns a scheduling decision into a short line of text and joins that line with a message body to
 * form an appointment draft body. BuildSchedulingSummary picks one case in order: listed
 * conflicts, an auto-scheduled start time, or one of two "unscheduled" resolution codes. Any other
 * case gives null. Build then trims both parts and places the summary above the body, with a
 * dashed separator between them. All wording comes from an AppointmentDraftSchedulingStrings
 * instance, so callers can supply their own text in place of the defaults.
 */
namespace Skipper.Agent.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

internal static class AppointmentDraftBodyComposer
{
    public static string BuildSchedulingSummary(AppointmentDraftSchedulingDecision schedulingDecision, AppointmentDraftSchedulingStrings strings = null)
    {
        // Default strings are resolved before the null check, so a caller passing null for both
        // arguments still gets null back.
        AppointmentDraftSchedulingStrings resolvedStrings = strings ?? AppointmentDraftSchedulingStrings.CreateDefault();

        if (schedulingDecision == null)
        {
            return null;
        }

        // Conflicts are checked first, so a decision that has conflicts and is also marked
        // auto-scheduled is reported as a conflict.
        if (schedulingDecision.Conflicts.Count > 0)
        {
            return BuildConflictSummary(schedulingDecision, resolvedStrings);
        }

        if (schedulingDecision.WasAutoScheduled && schedulingDecision.ScheduledStart.HasValue)
        {
            // Only the auto-scheduled case shows the weekday and date, because the chosen slot may
            // fall on another day. Conflict summaries show just the time of day.
            string suggestedTime = schedulingDecision.ScheduledStart.Value.ToString("dddd, MMM d 'at' h:mm tt", CultureInfo.CurrentCulture);
            return schedulingDecision.WasMovedToDifferentDay
                ? string.Format(CultureInfo.CurrentCulture, resolvedStrings.AutoScheduledLaterDayFormat, suggestedTime)
                : string.Format(CultureInfo.CurrentCulture, resolvedStrings.AutoScheduledFormat, suggestedTime);
        }

        // The resolution codes are compared without regard to case. Any other code, or a null
        // code, falls through to the null return.
        if (string.Equals(schedulingDecision.Resolution, "unscheduled_no_usable_date", StringComparison.OrdinalIgnoreCase)
            || string.Equals(schedulingDecision.Resolution, "unscheduled_no_conflict_free_slot", StringComparison.OrdinalIgnoreCase))
        {
            return resolvedStrings.Unscheduled;
        }

        return null;
    }

    /// <summary>
    /// Either part may be null or blank. With only a summary you get the trimmed summary; with only
    /// a body you get the body with no separator; with neither you get an empty string rather than
    /// null.
    /// </summary>
    public static string Build(string summary, string messageBody)
    {
        string normalizedSummary = Normalize(summary);
        string normalizedMessageBody = Normalize(messageBody);

        StringBuilder builder = new StringBuilder();
        AppendSection(builder, normalizedSummary);

        if (!string.IsNullOrWhiteSpace(normalizedMessageBody))
        {
            // The separator is written only when a summary was appended, so a body-only draft does
            // not start with dashes.
            if (builder.Length > 0)
            {
                builder.AppendLine();
                builder.AppendLine("----------------------------------------");
                builder.AppendLine();
            }

            builder.Append(normalizedMessageBody);
        }

        return builder.Length == 0 ? string.Empty : builder.ToString();
    }

    /// <summary>
    /// Lists at most three conflicts by name and folds the rest into a count. For example, five
    /// conflicts give three labels followed by "2 more conflicts", all joined with "; ".
    /// </summary>
    private static string BuildConflictSummary(AppointmentDraftSchedulingDecision schedulingDecision, AppointmentDraftSchedulingStrings strings)
    {
        List<string> conflictLabels = new List<string>();
        int labelCount = Math.Min(3, schedulingDecision.Conflicts.Count);

        for (int i = 0; i < labelCount; i++)
        {
            conflictLabels.Add(FormatConflictSummary(schedulingDecision.Conflicts[i]));
        }

        int remaining = schedulingDecision.Conflicts.Count - labelCount;
        if (remaining > 0)
        {
            conflictLabels.Add(FormatAdditionalConflicts(remaining, strings));
        }

        string joinedConflicts = string.Join("; ", conflictLabels.ToArray());

        // The requested-time format takes the time as {0}, the joined conflicts as {1} and the
        // review prompt as {2}. The unknown-time format moves the last two down to {0} and {1}.
        return schedulingDecision.ScheduledStart.HasValue
            ? string.Format(
                CultureInfo.CurrentCulture,
                strings.ConflictSummaryRequestedTimeFormat,
                schedulingDecision.ScheduledStart.Value.ToString("h:mm tt", CultureInfo.CurrentCulture),
                joinedConflicts,
                strings.ReviewBeforeSending)
            : string.Format(
                CultureInfo.CurrentCulture,
                strings.ConflictSummaryUnknownTimeFormat,
                joinedConflicts,
                strings.ReviewBeforeSending);
    }

    private static string FormatConflictSummary(AppointmentScheduleCalendarEvent conflict)
    {
        if (conflict == null)
        {
            // A null entry or a blank subject becomes the same generic label, so one bad event
            // does not break the summary.
            return "another calendar event";
        }

        string subject = string.IsNullOrWhiteSpace(conflict.Subject) ? "another calendar event" : conflict.Subject.Trim();
        string startTime = conflict.Start.ToString("h:mm tt", CultureInfo.CurrentCulture);
        string endTime = conflict.End.ToString("h:mm tt", CultureInfo.CurrentCulture);
        return subject + " (" + startTime + " - " + endTime + ")";
    }

    private static void AppendSection(StringBuilder builder, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Two line breaks put a blank line between sections. Build only calls this method on an
        // empty builder, so this branch does not run there.
        if (builder.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine();
        }

        builder.Append(text.Trim());
    }

    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    private static string FormatAdditionalConflicts(int remaining, AppointmentDraftSchedulingStrings strings)
    {
        // Chooses the singular or plural format from the count alone: 1 uses the singular form,
        // and 2 or more use the plural form.
        string format = remaining == 1
            ? strings.AdditionalConflictFormat
            : strings.AdditionalConflictsFormat;

        return string.Format(
            CultureInfo.CurrentCulture,
            format,
            remaining);
    }
}

/// <summary>
/// Holds the composite format strings used by the composer. Each property's placeholders must match
/// the arguments that the composer passes for it.
/// </summary>
internal sealed class AppointmentDraftSchedulingStrings
{
    public string AdditionalConflictFormat { get; set; }

    public string AdditionalConflictsFormat { get; set; }

    public string ReviewBeforeSending { get; set; }

    public string ConflictSummaryRequestedTimeFormat { get; set; }

    public string ConflictSummaryUnknownTimeFormat { get; set; }

    public string AutoScheduledFormat { get; set; }

    public string AutoScheduledLaterDayFormat { get; set; }

    public string Unscheduled { get; set; }

    /// <summary>
    /// Returns a new instance on every call, so a caller that changes the result does not affect
    /// later defaults.
    /// </summary>
    public static AppointmentDraftSchedulingStrings CreateDefault()
    {
        return new AppointmentDraftSchedulingStrings
        {
            AdditionalConflictFormat = "{0} more conflict",
            AdditionalConflictsFormat = "{0} more conflicts",
            ReviewBeforeSending = "Please review the meeting time before sending.",
            ConflictSummaryRequestedTimeFormat = "The requested {0} time conflicts with: {1} {2}",
            ConflictSummaryUnknownTimeFormat = "The requested time conflicts with: {0} {1}",
            AutoScheduledFormat = "Skipper chose a conflict-free time: {0}.",
            AutoScheduledLaterDayFormat = "Skipper chose a conflict-free time on a later day: {0}.",
            Unscheduled = "Please choose the final meeting date and time in Outlook."
        };
    }
}
