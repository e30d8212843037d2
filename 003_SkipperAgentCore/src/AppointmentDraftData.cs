/*
 * Carries the fields of a proposed appointment: times kept as date-time-offset text, timing
 * precision, flexibility and attendee choices.
 */
namespace Skipper.Agent.Core;
using System.Collections.Generic;

public sealed class AppointmentDraftData
{
    public string Subject { get; set; }

    public string StartDateTimeOffset { get; set; }

    public string EndDateTimeOffset { get; set; }

    public string Location { get; set; }

    public string Summary { get; set; }

    public int? DurationMinutes { get; set; }

    public AppointmentTimingPrecision TimingPrecision { get; set; }

    public AppointmentPartOfDay? PartOfDay { get; set; }

    public AppointmentTimeFlexibility TimeFlexibility { get; set; }

    /// <summary>
    /// Nullable flags let a missing choice be told apart from an explicit false.
    /// </summary>
    public bool? IncludeSenderAsAttendee { get; set; }

    public bool? UseAllCurrentRecipients { get; set; }

    /// <summary>
    /// The list is created with the object and can't be replaced, only filled.
    /// </summary>
    public List<string> AttendeeEmailAddresses { get; } = new List<string>();
}
