namespace Skipper.Agent.AddIn.Outlook;

using System;

/// <summary>
/// Normalizes Outlook's date-only empty marker before callers project mail
/// timestamps into UTC.
/// </summary>
internal static class OutlookDateTimeValue
{
  private const int OutlookEmptyDateYearThreshold = 4501;

  /// <summary>
  /// Returns false for an unset .NET value and the year-4501 sentinel used by
  /// Outlook for absent dates.
  /// </summary>
  public static bool IsValid(DateTime value)
  {
    // Values at or after the threshold year are treated as empty; for example, 1 Jan 4501 is
    // invalid and 31 Dec 4500 is valid.
    return value != default && value.Year < OutlookEmptyDateYearThreshold;
  }
}
