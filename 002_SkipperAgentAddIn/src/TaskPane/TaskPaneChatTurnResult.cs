using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Immutable outcome of one chat turn: setters are private, so the three factory methods are
    /// the only way to build one. Exactly one shape applies per result: success with text, failure
    /// with text, or a pending approval.
    /// </summary>
    internal sealed class TaskPaneChatTurnResult
    {
        /// <summary>
        /// Gets a value indicating whether the chat turn completed successfully.
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// Gets the Markdown content of the chat turn.
        /// </summary>
        public string Markdown { get; private set; }

        /// <summary>
        /// Gets the persisted assistant conversation item, when present.
        /// </summary>
        public AgentConversationItem AssistantConversationItem { get; private set; }

        /// <summary>
        /// Gets the pending script-tool approval, when present.
        /// </summary>
        public PendingScriptToolApproval PendingApproval { get; private set; }

        /// <summary>
        /// Gets the prompt token count reported by the model.
        /// </summary>
        public int? PromptTokenCount { get; private set; }

        /// <summary>
        /// Gets the completion token count reported by the model.
        /// </summary>
        public int? CompletionTokenCount { get; private set; }

        /// <summary>
        /// Gets the total token count reported by the model.
        /// </summary>
        public int? TotalTokenCount { get; private set; }

        /// <summary>
        /// Creates a successful result.
        /// </summary>
        /// <param name="markdown">The Markdown response.</param>
        /// <param name="assistantConversationItem">The persisted assistant item.</param>
        /// <param name="promptTokenCount">The prompt token count.</param>
        /// <param name="completionTokenCount">The completion token count.</param>
        /// <param name="totalTokenCount">The total token count.</param>
        /// <returns>The successful result.</returns>
        public static TaskPaneChatTurnResult CreateSuccess(string markdown, AgentConversationItem assistantConversationItem, int? promptTokenCount, int? completionTokenCount, int? totalTokenCount)
        {
            // PendingApproval is left null, which marks this as a finished turn with no script
            // action waiting on approval.
            return new TaskPaneChatTurnResult
            {
                Success = true,
                Markdown = markdown,
                AssistantConversationItem = assistantConversationItem,
                PromptTokenCount = promptTokenCount,
                CompletionTokenCount = completionTokenCount,
                TotalTokenCount = totalTokenCount
            };
        }

        /// <summary>
        /// Creates a failed result.
        /// </summary>
        /// <param name="markdown">The failure Markdown.</param>
        /// <returns>The failed result.</returns>
        public static TaskPaneChatTurnResult CreateFailure(string markdown)
        {
            // Shorthand for a failure with nothing saved and no usage; every optional field comes
            // out null.
            return CreateFailure(markdown, assistantConversationItem: null, promptTokenCount: null, completionTokenCount: null, totalTokenCount: null);
        }

        /// <summary>
        /// Creates a failed result with optional persisted content and token metadata.
        /// </summary>
        /// <param name="markdown">The failure Markdown.</param>
        /// <param name="assistantConversationItem">The persisted assistant item, if any.</param>
        /// <param name="promptTokenCount">The prompt token count, if available.</param>
        /// <param name="completionTokenCount">The completion token count, if available.</param>
        /// <param name="totalTokenCount">The total token count, if available.</param>
        /// <returns>The failed result.</returns>
        public static TaskPaneChatTurnResult CreateFailure(string markdown, AgentConversationItem assistantConversationItem, int? promptTokenCount, int? completionTokenCount, int? totalTokenCount)
        {
            // A failure can still carry a saved assistant item and token counts, so the item may
            // be non-null even when Success is false and usage reported before the failure is
            // kept.
            return new TaskPaneChatTurnResult
            {
                Success = false,
                Markdown = markdown,
                AssistantConversationItem = assistantConversationItem,
                PromptTokenCount = promptTokenCount,
                CompletionTokenCount = completionTokenCount,
                TotalTokenCount = totalTokenCount
            };
        }

        /// <summary>
        /// Creates a successful result that ended at a pending approval checkpoint.
        /// </summary>
        /// <param name="assistantConversationItem">The persisted assistant item, if any.</param>
        /// <param name="pendingApproval">The pending approval state.</param>
        /// <param name="promptTokenCount">The prompt token count.</param>
        /// <param name="completionTokenCount">The completion token count.</param>
        /// <param name="totalTokenCount">The total token count.</param>
        /// <returns>The pending approval result.</returns>
        public static TaskPaneChatTurnResult CreatePendingApproval(AgentConversationItem assistantConversationItem, PendingScriptToolApproval pendingApproval, int? promptTokenCount, int? completionTokenCount, int? totalTokenCount)
        {
            // Markdown is never set here, so it stays null; the turn ended waiting on the user
            // rather than with a reply. Success is still true, so callers must check
            // PendingApproval before treating Markdown as the reply to show.
            return new TaskPaneChatTurnResult
            {
                Success = true,
                AssistantConversationItem = assistantConversationItem,
                PendingApproval = pendingApproval,
                PromptTokenCount = promptTokenCount,
                CompletionTokenCount = completionTokenCount,
                TotalTokenCount = totalTokenCount
            };
        }
    }
}
