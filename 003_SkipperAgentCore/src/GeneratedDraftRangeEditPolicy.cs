/*
 * Chooses how a generated draft range is edited: insert new content when no existing range is
 * required, otherwise replace only if both start and end bookmarks exist, and repair if either is
 * missing.
 */
namespace Skipper.Agent.Core
{
    public static class GeneratedDraftRangeEditPolicy
    {
        public static GeneratedDraftRangeEditAction Resolve(
            bool hasStartBookmark,
            bool hasEndBookmark,
            bool requireExistingRange)
        {
            if (requireExistingRange == false)
            {
                return GeneratedDraftRangeEditAction.InsertNewContent;
            }

            return hasStartBookmark && hasEndBookmark
                ? GeneratedDraftRangeEditAction.ReplaceExistingContent
                : GeneratedDraftRangeEditAction.RepairExistingContent;
        }
    }
}
