/*
 * Enumerations for resolving an Outlook UI command: the confidence of a match, the window the
 * command was invoked from, the outcome of resolution and the command's risk level.
 */
namespace Skipper.Agent.Core
{
    public enum OutlookUiCommandConfidenceLevel
    {
        Low = 0,
        Medium = 1,
        High = 2
    }

    /// <summary>
    /// Unknown takes zero here, so each window is one higher than in OutlookUiCommandSurfaceKind,
    /// e.g. Explorer is 1 here and 0 there.
    /// </summary>
    public enum OutlookUiCommandInvocationWindowKind
    {
        Unknown = 0,
        Explorer = 1,
        MailComposeInlineExplorer = 2,
        MailReadInspector = 3,
        MailComposeInspector = 4,
        ContactInspector = 5,
        AppointmentInspector = 6,
        TaskInspector = 7
    }

    public enum OutlookUiCommandResolutionKind
    {
        InvalidRequest = 0,
        UnsupportedSurface = 1,
        NoMatch = 2,
        Ambiguous = 3,
        Resolved = 4
    }

    public enum OutlookUiCommandRiskLevel
    {
        HarmlessUi = 0,
        LowRisk = 1,
        Elevated = 2
    }
}
