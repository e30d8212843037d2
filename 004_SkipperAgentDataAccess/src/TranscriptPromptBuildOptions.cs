/*
 * Options for building a transcript prompt, with optional system prompt, token cap, local time
 * text, estimator and formatter; conversation memory defaults to 900 tokens.
 */
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess;

public sealed class TranscriptPromptBuildOptions
{
    public string? SystemPrompt { get; set; }
    public int? MaxInputTokens { get; set; }
    public int ConversationMemoryTokenBudget { get; set; } = 900;
    public string? CurrentLocalTimeText { get; set; }
    public PromptTokenEstimator? TokenEstimator { get; set; }
    public StructuredConversationFormatter? ConversationFormatter { get; set; }
}
