/*
 * Outcome of a workflow run whose setters are private, so callers fix its state through three
 * factories: success, paused (Success false, IsPaused true) or failure (both false, with
 * ErrorMessage set). Each factory trims its message text, turns blank text into null and replaces
 * a null tool trace with an empty array, while RawResponseText is stored exactly as passed.
 * ErrorMessage stays null on success or pause, and ReplyMarkdown stays null on failure.
 */
using System;
using System.Collections.Generic;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Workflows
{
    internal sealed class WorkflowExecutionResult
    {
        public bool Success { get; private set; }

        public bool IsPaused { get; private set; }

        public string ReplyMarkdown { get; private set; }

        public string ErrorMessage { get; private set; }

        public string RawResponseText { get; private set; }

        public IReadOnlyList<AgentConversationItem> ToolTrace { get; private set; }

        public static WorkflowExecutionResult CreateSuccess(string replyMarkdown, IReadOnlyList<AgentConversationItem> toolTrace, string rawResponseText)
        {
            return new WorkflowExecutionResult
            {
                Success = true,
                ReplyMarkdown = NormalizeText(replyMarkdown),
                RawResponseText = rawResponseText,
                ToolTrace = toolTrace ?? Array.Empty<AgentConversationItem>()
            };
        }

        public static WorkflowExecutionResult CreatePaused(string replyMarkdown, IReadOnlyList<AgentConversationItem> toolTrace, string rawResponseText)
        {
            return new WorkflowExecutionResult
            {
                Success = false,
                IsPaused = true,
                ReplyMarkdown = NormalizeText(replyMarkdown),
                RawResponseText = rawResponseText,
                ToolTrace = toolTrace ?? Array.Empty<AgentConversationItem>()
            };
        }

        public static WorkflowExecutionResult CreateFailure(string errorMessage, IReadOnlyList<AgentConversationItem> toolTrace = null, string rawResponseText = null)
        {
            return new WorkflowExecutionResult
            {
                Success = false,
                ErrorMessage = NormalizeText(errorMessage) ?? "Workflow execution failed.",
                RawResponseText = rawResponseText,
                ToolTrace = toolTrace ?? Array.Empty<AgentConversationItem>()
            };
        }

        /// <summary>
        /// For example, "  done \n" yields "done", while "   " or null yield null, so a blank reply
        /// on success or pause leaves ReplyMarkdown null.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : null;
        }
    }
}
