namespace Skipper.Agent.Core
{
    public sealed class DraftExactReplaceRangePlan
    {
        public DraftExactReplaceRangeMode Mode { get; set; }

        /// <summary>
        /// End of the leading compose block; only meaningful in that mode, else -1.
        /// </summary>
        public int FallbackEnd { get; set; } = -1;
    }

    public static class DraftExactReplaceRangePolicy
    {
        /// <summary>
        /// Both generated-content bookmarks win; otherwise a positive quoted-reply boundary limits
        /// the search to the text before it; otherwise no safe range exists.
        /// </summary>
        public static DraftExactReplaceRangePlan Resolve(bool hasStartBookmark, bool hasEndBookmark, int quotedReplyBoundary)
        {
            if (hasStartBookmark && hasEndBookmark)
            {
                return new DraftExactReplaceRangePlan { Mode = DraftExactReplaceRangeMode.GeneratedRange };
            }

            return quotedReplyBoundary > 0
                ? new DraftExactReplaceRangePlan { Mode = DraftExactReplaceRangeMode.LeadingComposeBlockBeforeQuotedContent, FallbackEnd = quotedReplyBoundary }
                : new DraftExactReplaceRangePlan { Mode = DraftExactReplaceRangeMode.Unsupported };
        }
    }

    public static class DraftEditFallbackBoundarySelector
    {
        /// <summary>
        /// Picks the earliest known boundary (a negative value means not found), so the signature
        /// above the quoted reply stays outside the editable block. Returns -1 when none is known.
        /// </summary>
        public static int Select(int signatureBoundary, int originalBoundary, int textBoundary)
        {
            int selected = -1;
            foreach (int candidate in new[] { signatureBoundary, originalBoundary, textBoundary })
            {
                if (candidate >= 0 && (selected < 0 || candidate < selected))
                {
                    selected = candidate;
                }
            }

            return selected;
        }
    }
}
