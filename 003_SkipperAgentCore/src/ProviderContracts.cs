/*
 * Holds the request and result shapes that text providers share. A request carries the model,
 * prompts, optional conversation, a token limit, web search and reasoning settings. A result
 * carries the text, token counts, failure details and a success check.
 */
using System;
using System.Collections.Generic;

namespace Skipper.Agent.Core
{
    public sealed class ProviderTextRequest
    {
        public string Model { get; set; }

        public string SystemPrompt { get; set; }

        public string UserPrompt { get; set; }

        public IReadOnlyList<ProviderConversationMessage> Conversation { get; set; }

        /// <summary>
        /// Defaults to 256 when the caller does not set a limit.
        /// </summary>
        public int MaxTokens { get; set; } = 256;

        public bool EnableWebSearch { get; set; }

        public ReasoningProfile ReasoningProfile { get; set; }

        /// <summary>
        /// Throws when the model is blank and otherwise returns it trimmed, for example " gpt "
        /// becomes "gpt".
        /// </summary>
        public string GetValidatedModel()
        {
            if (string.IsNullOrWhiteSpace(this.Model))
            {
                throw new InvalidOperationException("Model is required.");
            }

            return this.Model.Trim();
        }
    }

    public sealed class ProviderTextResult
    {
        public string Model { get; set; }

        public string Text { get; set; }

        public int? PromptTokenCount { get; set; }

        public int? CompletionTokenCount { get; set; }

        public int? TotalTokenCount { get; set; }

        public ProviderFailureKind FailureKind { get; set; }

        public int StatusCode { get; set; }

        public string ResponseContentType { get; set; }

        public string ErrorMessage { get; set; }

        public ProviderErrorInfo ProviderError { get; set; }

        /// <summary>
        /// Both conditions must hold: FailureKind None with a whitespace-only Text still counts as
        /// a failure.
        /// </summary>
        public bool IsSuccess
        {
            get { return this.FailureKind == ProviderFailureKind.None && !string.IsNullOrWhiteSpace(this.Text); }
        }
    }
}
