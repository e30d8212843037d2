using System;
using System.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.TaskPane
{
    internal static class SuggestedMessageActionStateCacheExtensions
    {
        /// <summary>
        /// A message action may run while its kind is still among the effective suggested actions
        /// of the window's current item; the item may have changed since its button was shown. An
        /// action without a category is always allowed. A blocked action gets no message of its
        /// own, so the caller shows the generic one.
        /// </summary>
        public static bool IsActionAllowed(
            this SuggestedMessageActionStateCache cache,
            string categoryKey,
            IntPtr windowHandle,
            object window,
            out string availabilityMessage)
        {
            availabilityMessage = null;
            if (string.IsNullOrWhiteSpace(categoryKey))
            {
                return true;
            }

            return WindowTaskPaneManager.ReadEffectiveSuggestedMessageActions(cache, window)
                .Any(action => string.Equals(SuggestedMessageActionCatalog.NormalizeKind(action?.Kind), categoryKey, StringComparison.Ordinal));
        }
    }
}
