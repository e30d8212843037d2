/*
 * Classifies why a provider connection check failed, with None as the zero default.
 */
namespace Skipper.Agent.Core
{
    public enum ProviderConnectionFailureKind
    {
        None = 0,
        Unauthorized = 1,
        RequestFailed = 2,
        InvalidResponse = 3,
        IncorrectSum = 4,
        SpeechTestFailed = 5
    }
}
