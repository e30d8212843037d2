/*
 * Returns the user-facing reason the current item can't be sent as a draft, or null when nothing
 * blocks it. A non-mail item is reported before the sent state is checked.
 */
namespace Skipper.Agent.Core
{
    public static class SendCurrentDraftEligibilityPolicy
    {
        public static string GetBlockingReason(bool isMailItem, bool isSent)
        {
            if (!isMailItem)
            {
                return "The current item is not an Outlook mail draft.";
            }

            if (isSent)
            {
                return "The current item has already been sent or received and cannot be sent as a draft.";
            }

            return null;
        }
    }
}
