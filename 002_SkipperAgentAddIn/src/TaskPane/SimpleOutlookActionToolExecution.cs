using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Scripting;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Where an approved Outlook action runs: the pane's surface and window, the rows of the latest
    /// Explorer preview, and the locale.
    /// </summary>
    internal sealed class SimpleOutlookActionToolExecutionContext
    {
        public TranscriptSurfaceKind SurfaceKind { get; set; }

        public object CurrentWindow { get; set; }

        public IReadOnlyList<TranscriptEventRecord> FallbackPreviewRows { get; set; }

        public string Locale { get; set; }
    }

    internal sealed class SimpleOutlookActionToolExecutionResult
    {
        /// <summary>
        /// The tool that ran.
        /// </summary>
        public string Kind { get; set; }

        public string ModelVisibleSummary { get; set; }

        public string ToolResultForModel { get; set; }
    }

    internal sealed class SimpleOutlookActionToolExecutionException : System.Exception
    {
        public SimpleOutlookActionToolExecutionException(string message)
            : base(message)
        {
        }
    }

    internal static class SimpleOutlookActionToolExecutorExtensions
    {
        /// <summary>
        /// Runs an approved call in the pane's window with its permission kind granted. A call
        /// without a target acts on the window's item; when an Explorer has nothing selected, it
        /// falls back to the item of the latest preview row. A failed call throws.
        /// </summary>
        public static SimpleOutlookActionToolExecutionResult Execute(
            this SimpleOutlookActionToolExecutor executor,
            AgentToolCall toolCall,
            SimpleOutlookActionToolExecutionContext context)
        {
            if (toolCall == null)
            {
                throw new SimpleOutlookActionToolExecutionException("No tool call was stored for this approval.");
            }

            var call = ApplyFallbackTarget(toolCall, context);
            var approvalRequest = executor.GetPreExecutionApprovalRequest(call);
            AgentToolResult result;
            using (PaneToolExecutionScope.Enter(OutlookWindowInterop.GetWindowHandle(context?.CurrentWindow), context?.SurfaceKind ?? TranscriptSurfaceKind.Explorer))
            using (approvalRequest != null && Enum.TryParse(approvalRequest.ActionKind, out PermissionActionKind actionKind)
                ? ScriptToolApprovalScope.Enter(actionKind)
                : null)
            {
                // The executor finishes its work on the UI thread before it returns.
                result = executor.ExecuteAsync(call, AgentToolExecutionContext.Empty, CancellationToken.None).GetAwaiter().GetResult();
            }

            if (result == null || !result.Success)
            {
                throw new SimpleOutlookActionToolExecutionException(result?.ResultSummary ?? "The Outlook action failed.");
            }

            return new SimpleOutlookActionToolExecutionResult
            {
                Kind = call.Tool,
                ModelVisibleSummary = result.ResultSummary,
                ToolResultForModel = result.OutputText
            };
        }

        private static AgentToolCall ApplyFallbackTarget(AgentToolCall toolCall, SimpleOutlookActionToolExecutionContext context)
        {
            var fallbackEntryId = context?.FallbackPreviewRows?
                .Select(row => row?.ItemEntryId)
                .FirstOrDefault(entryId => !string.IsNullOrWhiteSpace(entryId));
            if (fallbackEntryId == null ||
                toolCall.Arguments?["target"] != null ||
                !(context.CurrentWindow is Explorer explorer) ||
                explorer.Selection?.Count > 0)
            {
                return toolCall;
            }

            var arguments = toolCall.Arguments == null ? new Newtonsoft.Json.Linq.JObject() : (Newtonsoft.Json.Linq.JObject)toolCall.Arguments.DeepClone();
            arguments["target"] = fallbackEntryId;
            return new AgentToolCall
            {
                CallId = toolCall.CallId,
                Tool = toolCall.Tool,
                DisplayText = toolCall.DisplayText,
                Purpose = toolCall.Purpose,
                Arguments = arguments
            };
        }
    }
}
