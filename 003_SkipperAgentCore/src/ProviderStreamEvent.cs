/*
 * Describes one event from a provider's streaming response: its kind and source, any text, and
 * nullable prompt, completion and total token counts.
 */
namespace Skipper.Agent.Core
{
    public sealed class ProviderStreamEvent
    {
        public ProviderStreamEventKind Kind { get; set; }

        public ProviderStreamEventSource Source { get; set; }

        public string Text { get; set; }

        public int? PromptTokenCount { get; set; }

        public int? CompletionTokenCount { get; set; }

        public int? TotalTokenCount { get; set; }
    }
}
