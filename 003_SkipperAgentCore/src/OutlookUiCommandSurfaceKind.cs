/*
 * Lists the Outlook windows a UI command can target, numbered from zero with no Unknown member.
 */
namespace Skipper.Agent.Core
{
    public enum OutlookUiCommandSurfaceKind
    {
        Explorer = 0,
        MailComposeInlineExplorer = 1,
        MailReadInspector = 2,
        MailComposeInspector = 3,
        ContactInspector = 4,
        AppointmentInspector = 5,
        TaskInspector = 6
    }
}
