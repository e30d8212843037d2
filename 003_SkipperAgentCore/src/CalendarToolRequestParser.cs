/*
 * Validates the JSON arguments for two calendar tools, listing events and checking free/busy, and
 * turns them into typed request objects. Each public parser resolves the shared date range first
 * and stops at the first error, returning false with a readable validationMessage. It then applies
 * its own limits. Missing dates default to a range that starts now and lasts seven days. Numbers
 * and dates may arrive either as typed JSON tokens or as strings.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
  internal static class CalendarToolRequestParser
  {
    /// <summary>
    /// Free/busy only accepts these interval lengths in minutes. Any other positive value, such as
    /// 20, is rejected.
    /// </summary>
    private static readonly int[] SupportedFreeBusyIntervals =
      { 5, 6, 10, 15, 30, 60 };

    internal const int DefaultRangeDays = 7;
    internal const int DefaultListCalendarEventsMaxResults = 50;
    internal const int MaximumListCalendarEventsMaxResults = 200;
    internal const int DefaultFreeBusyIntervalMinutes = 30;
    internal const int MaximumFreeBusyRangeDays = 31;

    public static bool TryParseListCalendarEventsRequest(
      JObject arguments,
      DateTimeOffset currentLocalTime,
      out ListCalendarEventsRequest request,
      out string validationMessage)
    {
      request = null;
      validationMessage = null;

      if (!TryParseCommonRange(arguments, currentLocalTime, DefaultRangeDays, out DateTimeOffset start, out DateTimeOffset end, out validationMessage))
      {
        return false;
      }

      // A null result means either that the value is absent or that it is invalid. The message is
      // checked separately, so that invalid input fails instead of silently falling back to 50.
      int maxResults = ReadOptionalPositiveInt(arguments, "max_results", out validationMessage)
        ?? DefaultListCalendarEventsMaxResults;
      if (!string.IsNullOrWhiteSpace(validationMessage))
      {
        return false;
      }

      request = new ListCalendarEventsRequest
      {
        Start = start,
        End = end,
        MaxResults = Math.Min(maxResults, MaximumListCalendarEventsMaxResults)
      };
      return true;
    }

    public static bool TryParseGetFreeBusyRequest(
      JObject arguments,
      DateTimeOffset currentLocalTime,
      out GetFreeBusyRequest request,
      out string validationMessage)
    {
      request = null;
      validationMessage = null;

      if (!TryParseCommonRange(arguments, currentLocalTime, DefaultRangeDays, out DateTimeOffset start, out DateTimeOffset end, out validationMessage))
      {
        return false;
      }

      // A range of exactly 31 days passes, while anything longer fails.
      if (end - start > TimeSpan.FromDays(MaximumFreeBusyRangeDays))
      {
        validationMessage = $"The get_free_busy tool currently supports at most {MaximumFreeBusyRangeDays} days per request.";
        return false;
      }

      int intervalMinutes = ReadOptionalPositiveInt(arguments, "interval_minutes", out validationMessage)
        ?? DefaultFreeBusyIntervalMinutes;
      if (!string.IsNullOrWhiteSpace(validationMessage))
      {
        return false;
      }

      if (Array.IndexOf(SupportedFreeBusyIntervals, intervalMinutes) < 0)
      {
        validationMessage = "The get_free_busy tool supports interval_minutes values of 5, 6, 10, 15, 30, or 60.";
        return false;
      }

      request = new GetFreeBusyRequest
      {
        Start = start,
        End = end,
        IntervalMinutes = intervalMinutes
      };
      return true;
    }

    private static bool TryParseCommonRange(
      JObject arguments,
      DateTimeOffset currentLocalTime,
      int defaultRangeDays,
      out DateTimeOffset start,
      out DateTimeOffset end,
      out string validationMessage)
    {
      start = default(DateTimeOffset);
      end = default(DateTimeOffset);
      validationMessage = null;

      if (!TryReadOptionalDateTimeOffset(arguments, "start", "range_start", out DateTimeOffset? explicitStart, out validationMessage)
        || !TryReadOptionalDateTimeOffset(arguments, "end", "range_end", out DateTimeOffset? explicitEnd, out validationMessage))
      {
        return false;
      }

      // With no explicit start, the range begins at currentLocalTime. With no explicit end, it
      // ends seven days after the resolved start. An end equal to the start is rejected.
      start = explicitStart ?? currentLocalTime;
      end = explicitEnd ?? start.AddDays(defaultRangeDays);
      if (end <= start)
      {
        validationMessage = "Calendar tool requests require end to be later than start.";
        return false;
      }

      return true;
    }

    private static bool TryReadOptionalDateTimeOffset(
      JObject arguments,
      string primaryPropertyName,
      string aliasPropertyName,
      out DateTimeOffset? value,
      out string validationMessage)
    {
      value = null;
      validationMessage = null;

      // The alias is only consulted when the primary key is missing. If the primary key is present
      // with a JSON null value, that token is returned and the value is treated as absent.
      JToken token = arguments?[primaryPropertyName] ?? arguments?[aliasPropertyName];
      if (token == null || token.Type == JTokenType.Null)
      {
        return true;
      }

      // Date tokens produced by the JSON reader skip string parsing and are converted by
      // NormalizeDateTime.
      if (token.Type == JTokenType.Date)
      {
        value = NormalizeDateTime(token.Value<DateTime>());
        return true;
      }

      string rawValue = token.Type == JTokenType.String ? token.Value<string>() : token.ToString();
      if (string.IsNullOrWhiteSpace(rawValue))
      {
        return true;
      }

      // Invariant culture is tried before the current culture. With AssumeLocal, a string that has
      // no offset gets the local offset.
      if (DateTimeOffset.TryParse(
        rawValue,
        CultureInfo.InvariantCulture,
        DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
        out DateTimeOffset parsedValue)
        || DateTimeOffset.TryParse(
        rawValue,
        CultureInfo.CurrentCulture,
        DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
        out parsedValue))
      {
        value = parsedValue;
        return true;
      }

      validationMessage = $"The {primaryPropertyName} value must be a valid date/time string.";
      return false;
    }

    /// <summary>
    /// JSON integers are read directly, and other tokens are parsed from their text, so "15" is
    /// accepted but "15.0" and "abc" are not. Zero and negative values set the same message and
    /// return null.
    /// </summary>
    private static int? ReadOptionalPositiveInt(JObject arguments, string propertyName, out string validationMessage)
    {
      validationMessage = null;

      JToken token = arguments?[propertyName];
      if (token == null || token.Type == JTokenType.Null)
      {
        return null;
      }

      int value;
      if (token.Type == JTokenType.Integer)
      {
        value = token.Value<int>();
      }
      else if (!int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
      {
        validationMessage = $"The {propertyName} value must be a positive integer.";
        return null;
      }

      if (value <= 0)
      {
        validationMessage = $"The {propertyName} value must be a positive integer.";
        return null;
      }

      return value;
    }

    /// <summary>
    /// A UTC value keeps offset zero. Unspecified values are treated as local, and local values
    /// stay local, so both get the machine's local offset.
    /// </summary>
    private static DateTimeOffset NormalizeDateTime(DateTime value)
    {
      if (value.Kind == DateTimeKind.Utc)
      {
        return new DateTimeOffset(value);
      }

      return new DateTimeOffset(
        value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Local) : value.ToLocalTime());
    }
  }

  internal sealed class ListCalendarEventsRequest
  {
    public DateTimeOffset Start { get; set; }

    public DateTimeOffset End { get; set; }

    public int MaxResults { get; set; }
  }

  internal sealed class GetFreeBusyRequest
  {
    public DateTimeOffset Start { get; set; }

    public DateTimeOffset End { get; set; }

    public int IntervalMinutes { get; set; }
  }
}
