/*
 * Maps the kind of Outlook window a command was invoked from to the command surfaces to search. It
 * also converts surface kinds to and from their snake_case wire names and display names. Explorer
 * gets no fallback; each other listed window kind uses its own surface as primary with Explorer as
 * fallback. An unlisted kind yields the shared None selection with both surfaces null. The strings
 * ToWireValue writes are the same ones TryParseWireValue accepts back.
 */
namespace Skipper.Agent.Core
{
  public static class OutlookUiCommandScopePolicy
  {
    /// <summary>
    /// Callers must check PrimarySurface for null, since the default branch returns None. For
    /// example, MailReadInspector gives primary MailReadInspector with fallback Explorer.
    /// </summary>
    public static OutlookUiCommandSurfaceSelection SelectSurfaces(OutlookUiCommandInvocationWindowKind windowKind)
    {
      switch (windowKind)
      {
        case OutlookUiCommandInvocationWindowKind.Explorer:
          return new OutlookUiCommandSurfaceSelection(OutlookUiCommandSurfaceKind.Explorer, null);
        case OutlookUiCommandInvocationWindowKind.MailComposeInlineExplorer:
          return new OutlookUiCommandSurfaceSelection(
            OutlookUiCommandSurfaceKind.MailComposeInlineExplorer,
            OutlookUiCommandSurfaceKind.Explorer);
        case OutlookUiCommandInvocationWindowKind.MailReadInspector:
          return new OutlookUiCommandSurfaceSelection(
            OutlookUiCommandSurfaceKind.MailReadInspector,
            OutlookUiCommandSurfaceKind.Explorer);
        case OutlookUiCommandInvocationWindowKind.MailComposeInspector:
          return new OutlookUiCommandSurfaceSelection(
            OutlookUiCommandSurfaceKind.MailComposeInspector,
            OutlookUiCommandSurfaceKind.Explorer);
        case OutlookUiCommandInvocationWindowKind.ContactInspector:
          return new OutlookUiCommandSurfaceSelection(
            OutlookUiCommandSurfaceKind.ContactInspector,
            OutlookUiCommandSurfaceKind.Explorer);
        case OutlookUiCommandInvocationWindowKind.AppointmentInspector:
          return new OutlookUiCommandSurfaceSelection(
            OutlookUiCommandSurfaceKind.AppointmentInspector,
            OutlookUiCommandSurfaceKind.Explorer);
        case OutlookUiCommandInvocationWindowKind.TaskInspector:
          return new OutlookUiCommandSurfaceSelection(
            OutlookUiCommandSurfaceKind.TaskInspector,
            OutlookUiCommandSurfaceKind.Explorer);
        default:
          return OutlookUiCommandSurfaceSelection.None;
      }
    }
  }

  public sealed class OutlookUiCommandSurfaceSelection
  {
    /// <summary>
    /// One shared instance with both surfaces null; the type has only getters, so callers cannot
    /// change it.
    /// </summary>
    public static OutlookUiCommandSurfaceSelection None { get; }
      = new OutlookUiCommandSurfaceSelection(null, null);

    public OutlookUiCommandSurfaceSelection(
      OutlookUiCommandSurfaceKind? primarySurface,
      OutlookUiCommandSurfaceKind? fallbackSurface)
    {
      PrimarySurface = primarySurface;
      FallbackSurface = fallbackSurface;
    }

    public OutlookUiCommandSurfaceKind? PrimarySurface { get; }

    public OutlookUiCommandSurfaceKind? FallbackSurface { get; }
  }

  public static class OutlookUiCommandSurfaceKindExtensions
  {
    /// <summary>
    /// Produces the strings used in prompts. A value outside the seven listed surfaces throws
    /// ArgumentOutOfRangeException instead of returning a placeholder.
    /// </summary>
    public static string ToWireValue(this OutlookUiCommandSurfaceKind surface)
    {
      switch (surface)
      {
        case OutlookUiCommandSurfaceKind.Explorer:
          return "explorer";
        case OutlookUiCommandSurfaceKind.MailComposeInlineExplorer:
          return "mail_compose_inline_explorer";
        case OutlookUiCommandSurfaceKind.MailReadInspector:
          return "mail_read_inspector";
        case OutlookUiCommandSurfaceKind.MailComposeInspector:
          return "mail_compose_inspector";
        case OutlookUiCommandSurfaceKind.ContactInspector:
          return "contact_inspector";
        case OutlookUiCommandSurfaceKind.AppointmentInspector:
          return "appointment_inspector";
        case OutlookUiCommandSurfaceKind.TaskInspector:
          return "task_inspector";
        default:
          throw new System.ArgumentOutOfRangeException("surface");
      }
    }

    /// <summary>
    /// Human-readable names for the same seven surfaces; only the two Explorer names are
    /// capitalized, and unlisted values also throw.
    /// </summary>
    public static string ToDisplayName(this OutlookUiCommandSurfaceKind surface)
    {
      switch (surface)
      {
        case OutlookUiCommandSurfaceKind.Explorer:
          return "Explorer";
        case OutlookUiCommandSurfaceKind.MailComposeInlineExplorer:
          return "Explorer inline compose";
        case OutlookUiCommandSurfaceKind.MailReadInspector:
          return "mail read inspector";
        case OutlookUiCommandSurfaceKind.MailComposeInspector:
          return "mail compose inspector";
        case OutlookUiCommandSurfaceKind.ContactInspector:
          return "contact inspector";
        case OutlookUiCommandSurfaceKind.AppointmentInspector:
          return "appointment inspector";
        case OutlookUiCommandSurfaceKind.TaskInspector:
          return "task inspector";
        default:
          throw new System.ArgumentOutOfRangeException("surface");
      }
    }

    public static bool TryParseWireValue(string value, out OutlookUiCommandSurfaceKind surface)
    {
      // Matching ignores surrounding whitespace and letter case, so " Explorer " parses as
      // Explorer. Null or blank input becomes the empty string and falls through to the default
      // case.
      switch (string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant())
      {
        case "explorer":
          surface = OutlookUiCommandSurfaceKind.Explorer;
          return true;
        case "mail_compose_inline_explorer":
          surface = OutlookUiCommandSurfaceKind.MailComposeInlineExplorer;
          return true;
        case "mail_read_inspector":
          surface = OutlookUiCommandSurfaceKind.MailReadInspector;
          return true;
        case "mail_compose_inspector":
          surface = OutlookUiCommandSurfaceKind.MailComposeInspector;
          return true;
        case "contact_inspector":
          surface = OutlookUiCommandSurfaceKind.ContactInspector;
          return true;
        case "appointment_inspector":
          surface = OutlookUiCommandSurfaceKind.AppointmentInspector;
          return true;
        case "task_inspector":
          surface = OutlookUiCommandSurfaceKind.TaskInspector;
          return true;
        default:
          // On failure the out value is still set to Explorer, so callers must rely on the return
          // value rather than the out value.
          surface = OutlookUiCommandSurfaceKind.Explorer;
          return false;
      }
    }
  }
}
