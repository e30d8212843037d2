/*
 * Maps a suggested message action kind to the catalog key of its label, and looks that label up
 * for a locale. The kind first passes through SuggestedMessageActionCatalog.NormalizeKind, and
 * only the ten listed kinds have a key. Any other kind gives a null key and a null label, and the
 * catalog is never consulted.
 */
using System;
using Skipper.Agent.Core;

namespace Skipper.Agent.Localization
{
    public static class SuggestedMessageActionLocalization
    {
        public static string GetLabel(LocalizationCatalog catalog, string locale, string actionKind)
        {
            if (catalog == null)
            {
                throw new ArgumentNullException("catalog");
            }

            var key = GetLabelKey(actionKind);
            // A known kind whose key is missing from the English table makes GetString throw
            // KeyNotFoundException instead of returning null.
            return key == null ? null : catalog.GetString(locale, key);
        }

        public static string GetLabelKey(string actionKind)
        {
            // A new action kind needs both a case here and a matching key in the English string
            // table, or GetLabel throws for it.
            switch (SuggestedMessageActionCatalog.NormalizeKind(actionKind))
            {
                case "reply":
                    return "Pane.SuggestedMessageAction.Reply";
                case "create_meeting":
                    return "Pane.SuggestedMessageAction.CreateMeeting";
                case "create_task":
                    return "Pane.SuggestedMessageAction.CreateTask";
                case "create_contact":
                    return "Pane.SuggestedMessageAction.CreateContact";
                case "accept_meeting":
                    return "Pane.SuggestedMessageAction.AcceptMeeting";
                case "tentatively_accept_meeting":
                    return "Pane.SuggestedMessageAction.TentativelyAcceptMeeting";
                case "decline_meeting":
                    return "Pane.SuggestedMessageAction.DeclineMeeting";
                case "decline_meeting_without_response":
                    return "Pane.SuggestedMessageAction.DeclineMeetingWithoutResponse";
                case "remove_meeting_from_calendar":
                    return "Pane.SuggestedMessageAction.RemoveMeetingFromCalendar";
                case "delete":
                    return "Pane.SuggestedMessageAction.Delete";
                default:
                    return null;
            }
        }
    }
}
