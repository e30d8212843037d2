/*
 * Tags each provider stream event with the kind of data it carries and the part of the response it
 * came from, such as reasoning or output text.
 */
namespace Skipper.Agent.Core
{
    public enum ProviderStreamEventKind
    {
        Lifecycle = 0,
        StatusText = 1,
        VisibleTextDelta = 2,
        Usage = 3,
        Completed = 4,
        Error = 5
    }

    public enum ProviderStreamEventSource
    {
        Unknown = 0,
        ReasoningSummary = 1,
        ReasoningText = 2,
        OutputText = 3,
        Transport = 4
    }
}
