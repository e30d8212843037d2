/*
 * Holds one provider-bound chat message: its role, its text and a phase string.
 */
namespace Skipper.Agent.Core
{
    public sealed class ProviderConversationMessage
    {
        public ProviderConversationMessageRole Role { get; set; }

        public string Text { get; set; }

        public string Phase { get; set; }
    }
}
