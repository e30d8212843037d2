/*
 * Marks who wrote a provider conversation message: user, assistant or developer.
 */
namespace Skipper.Agent.Core
{
    public enum ProviderConversationMessageRole
    {
        User = 0,
        Assistant = 1,
        Developer = 2
    }
}
