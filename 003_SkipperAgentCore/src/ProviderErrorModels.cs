/*
 * Describes provider failures at three levels: a coarse failure kind, a detailed error category,
 * and the categories that have a remediation in the pane.
 */
namespace Skipper.Agent.Core
{
    /// <summary>
    /// Shared names carry different numbers than in ProviderErrorCategory, e.g. RateLimited is 3
    /// here and 4 there, so a numeric cast between them changes meaning.
    /// </summary>
    public enum PaneProviderFailureRemediationKind
    {
        None = 0,
        Unauthorized = 1,
        BillingRequired = 2,
        RateLimited = 3,
        QuotaExceeded = 4,
        ContextBudgetExceeded = 5
    }

    public enum ProviderErrorCategory
    {
        None = 0,
        Unauthorized = 1,
        PermissionDenied = 2,
        BillingRequired = 3,
        RateLimited = 4,
        QuotaExceeded = 5,
        ContextBudgetExceeded = 6,
        ProviderOverloaded = 7,
        Timeout = 8,
        InvalidRequest = 9,
        NotFound = 10,
        Unknown = 11
    }

    public enum ProviderFailureKind
    {
        None = 0,
        Unauthorized = 1,
        RequestFailed = 2,
        InvalidResponse = 3
    }
}
