namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Defines reusable presentation rules for the Outlook dialog's empty state.
    /// </summary>
    public static class PaneEmptyStatePolicy
    {
        /// <summary>
        /// Determines whether the welcome banner should be displayed.
        /// </summary>
        /// <param name="connectionStateKind">The current bridge connection state kind.</param>
        /// <param name="visibleMessageCount">The number of visible transcript or pending entries.</param>
        /// <returns><see langword="true" /> when the banner should be shown; otherwise, <see langword="false" />.</returns>
        public static bool ShouldShowWelcomeBanner(ConnectionStateKind connectionStateKind, int visibleMessageCount)
        {
            // The banner shows only when nothing is visible and the bridge is not Ready. A
            // negative count is treated as empty.
            return visibleMessageCount <= 0 && connectionStateKind != ConnectionStateKind.Ready;
        }
    }
}
