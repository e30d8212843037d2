/*
 * Lists six conversation item kinds; UserMessage is the default value, and reordering members
 * changes their numeric values.
 */
using Newtonsoft.Json;

namespace Skipper.Agent.Core
{
    public enum AgentConversationItemKind
    {
        UserMessage,
        DeveloperMessage,
        AssistantResponse,
        ToolResults,
        Error,
        Boundary
    }
}
