/*
 * Declares plain enums without attributes, so each serializes by default as its zero-based ordinal
 * unless a converter is configured elsewhere; the first members (Item, Unsupported, None, Morning,
 * Unknown, Resolved) are the default(T) values.
 */
using System;

namespace Skipper.Agent.Core
{
    public enum AgentTurnScope
    {
        Item,
        Global,
        Mixed
    }

    public enum DraftExactReplaceRangeMode
    {
        Unsupported,
        GeneratedRange,
        LeadingComposeBlockBeforeQuotedContent
    }

    public enum AppointmentTimingPrecision
    {
        None,
        DateOnly,
        PartOfDay,
        ExactTime
    }

    public enum AppointmentPartOfDay
    {
        Morning,
        Afternoon,
        Evening
    }

    public enum AppointmentTimeFlexibility
    {
        Unknown,
        Fixed,
        Preferred,
        Flexible
    }

    public enum CreateContactTargetResolutionStatus
    {
        Resolved,
        Ambiguous,
        NoMatch
    }
}
