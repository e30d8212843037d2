/*
 * Maps a ribbon identifier to the name of the embedded XML resource that holds its customization.
 * Four identifiers are recognized, and any other value, null included, yields false with a null
 * name.
 */
namespace Skipper.Agent.Core
{
    public static class RibbonCustomizationCatalog
    {
        public static bool TryGetResourceName(string ribbonId, out string resourceName)
        {
            // Matching is exact and case-sensitive, so an identifier that differs only in case
            // falls to the default branch.
            switch (ribbonId)
            {
                case "Microsoft.Outlook.Explorer":
                    resourceName = "Skipper.Agent.AddIn.Ribbon.Microsoft.Outlook.Explorer.xml";
                    return true;
                case "Microsoft.Outlook.Mail.Read":
                    resourceName = "Skipper.Agent.AddIn.Ribbon.Microsoft.Outlook.Mail.Read.xml";
                    return true;
                case "Microsoft.Outlook.Mail.Compose":
                    resourceName = "Skipper.Agent.AddIn.Ribbon.Microsoft.Outlook.Mail.Compose.xml";
                    return true;
                case "Microsoft.Outlook.Appointment":
                    resourceName = "Skipper.Agent.AddIn.Ribbon.Microsoft.Outlook.Appointment.xml";
                    return true;
                default:
                    resourceName = null;
                    return false;
            }
        }
    }
}
