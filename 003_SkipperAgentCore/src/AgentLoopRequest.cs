/*
 * Settings for one agent-loop step: model and prompt options forwarded to the provider, the
 * conversation so far, and the tool permissions that the retry policy reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public sealed class AgentLoopRequest
    {
        public string Model { get; set; }
        public string SystemPrompt { get; set; }
        public bool EnableWebSearch { get; set; }
        public ReasoningProfile ReasoningProfile { get; set; }
        public Func<ProviderStreamEvent, CancellationToken, Task> OnProviderStreamEventAsync { get; set; }
        public PromptTokenEstimator TokenEstimator { get; set; }
        public IReadOnlyCollection<string> AllowedToolNames { get; set; }
        /// <summary>
        /// Either flag allows AgentErrorSemanticRetryPolicy to add a repair turn, and the script
        /// flag also selects the fuller instruction text.
        /// </summary>
        public bool CanAttemptRunGeneratedScripts { get; set; }
        public bool CanAttemptRunPowerShell { get; set; }
        /// <summary>
        /// Defaults to an empty array rather than null, so a request that never sets it sends no
        /// prior messages.
        /// </summary>
        public IReadOnlyList<AgentConversationItem> Messages { get; set; } = Array.Empty<AgentConversationItem>();
        /// <summary>
        /// Defaults are 1024 output tokens, 3 parse attempts and 7 tool iterations.
        /// </summary>
        public int MaxTokens { get; set; } = 1024;
        public int MaxParseAttempts { get; set; } = 3;
        public int MaxToolIterations { get; set; } = 7;
    }
}
