/*
 * Gives each enum member a snake_case wire name through EnumMember; AgentTurnKind and
 * AgentQuestionSelectionMode also carry StringEnumConverter, so Newtonsoft.Json writes and reads
 * them as those names, while AgentHostActionIntent relies on whatever converter the serializer
 * settings supply.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Skipper.Agent.Core
{
    public enum AgentHostActionIntent
    {
        [EnumMember(Value = "answer_only")]
        AnswerOnly,
        [EnumMember(Value = "search")]
        Search,
        [EnumMember(Value = "create_response")]
        CreateResponse
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum AgentTurnKind
    {
        [EnumMember(Value = "final_answer")]
        FinalAnswer,
        [EnumMember(Value = "tool_calls")]
        ToolCalls,
        [EnumMember(Value = "ask_user")]
        AskUser,
        [EnumMember(Value = "error")]
        Error
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum AgentQuestionSelectionMode
    {
        [EnumMember(Value = "single")]
        Single,
        [EnumMember(Value = "multiple")]
        Multiple
    }
}
