/*
 * Turns a provider call result into display instructions for a chat pane. Provider error
 * categories are mapped to a remediation kind, and only when one applies does Create return a
 * presentation that asks for a synthetic assistant error and a connection-settings suggestion.
 * Anything else, including a null result, gets the shared None instance with every flag false.
 */
namespace Skipper.Agent.Core
{
    public static class PaneProviderFailurePresentationPolicy
    {
        public static PaneProviderFailurePresentation Create(ProviderTextResult providerResult)
        {
            if (providerResult == null)
            {
                return PaneProviderFailurePresentation.None;
            }

            // GetRemediationKind treats a missing ProviderError as category None, so such a result
            // can still reach Unauthorized through its FailureKind.
            PaneProviderFailureRemediationKind remediationKind = GetRemediationKind(providerResult);
            if (remediationKind == PaneProviderFailureRemediationKind.None)
            {
                return PaneProviderFailurePresentation.None;
            }

            // Markdown is left null here, and both flags are set together, so no result of Create
            // has one flag without the other.
            return new PaneProviderFailurePresentation
            {
                UseSyntheticAssistantError = true,
                SuggestConnectionSettings = true,
                RemediationKind = remediationKind
            };
        }

        private static PaneProviderFailureRemediationKind GetRemediationKind(ProviderTextResult providerResult)
        {
            ProviderErrorCategory category = providerResult.ProviderError?.Category ?? ProviderErrorCategory.None;
            switch (category)
            {
                // PermissionDenied shares the Unauthorized remediation; every other listed
                // category maps to the kind of the same name.
                case ProviderErrorCategory.Unauthorized:
                case ProviderErrorCategory.PermissionDenied:
                    return PaneProviderFailureRemediationKind.Unauthorized;
                case ProviderErrorCategory.BillingRequired:
                    return PaneProviderFailureRemediationKind.BillingRequired;
                case ProviderErrorCategory.RateLimited:
                    return PaneProviderFailureRemediationKind.RateLimited;
                case ProviderErrorCategory.QuotaExceeded:
                    return PaneProviderFailureRemediationKind.QuotaExceeded;
                case ProviderErrorCategory.ContextBudgetExceeded:
                    return PaneProviderFailureRemediationKind.ContextBudgetExceeded;
                // Any category not listed above, including None, falls back to FailureKind. A
                // result with an unrecognised category but an Unauthorized failure kind therefore
                // still gets Unauthorized remediation.
                default:
                    return providerResult.FailureKind == ProviderFailureKind.Unauthorized
                        ? PaneProviderFailureRemediationKind.Unauthorized
                        : PaneProviderFailureRemediationKind.None;
            }
        }
    }

    public sealed class PaneProviderFailurePresentation
    {
        /// <summary>
        /// The same instance is returned to every caller in the no-remediation case, and its
        /// properties have public setters, so a change made through it is seen by all of those
        /// callers.
        /// </summary>
        public static PaneProviderFailurePresentation None { get; } = new PaneProviderFailurePresentation();

        public bool UseSyntheticAssistantError { get; set; }

        public bool SuggestConnectionSettings { get; set; }

        public string Markdown { get; set; }

        public PaneProviderFailureRemediationKind RemediationKind { get; set; }
    }
}
