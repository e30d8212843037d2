/*
 * Handles the set_suggested_message_actions agent tool by replacing the suggested actions stored
 * on the current workflow's Outlook item. ExecuteAsync first checks the tool name and that a
 * workflow scope is active. It then parses and normalizes the actions array, writes it through the
 * property store, and notifies listeners through API. Work runs synchronously and is returned as
 * completed tasks. Bad input and exceptions thrown during the write become failure results with
 * JSON error text, while cancellation and a null call still throw.
 */
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using outlook = Microsoft.Office.Interop.Outlook;

namespace Skipper.Agent.AddIn.Outlook
{
    internal sealed class SetSuggestedMessageActionsToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// Carries the item's identities and a copy of the applied actions, which ExecuteAsync
        /// turns into the success JSON.
        /// </summary>
        private sealed class SuggestedMessageActionsExecutionResult
        {
            public string EntryId { get; set; }
            public string SearchKeyHex { get; set; }
            public string ResultSummary { get; set; }
            public List<SuggestedMessageActionDescriptor> Actions { get; set; } = new List<SuggestedMessageActionDescriptor>();
        }
        private const string ToolName = "set_suggested_message_actions";

        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (toolCall == null)
                throw new ArgumentNullException(nameof(toolCall));

            // The name match ignores case, so "Set_Suggested_Message_Actions" is accepted too.
            if (!string.Equals(toolCall.Tool, ToolName, StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports " + ToolName + "."));

            // The scope is checked before the arguments are parsed, so outside a workflow the
            // caller gets this message rather than a validation error.
            if (WorkflowExecutionScope.Current == null)
                return Task.FromResult(CreateFailure(toolCall, "Suggested message action tool is unavailable here.", ToolName + " is available only during workflow execution."));

            // An empty actions array passes this check and later clears the stored actions.
            if (!TryParseActions(toolCall.Arguments, out var actions, out var validationMessage))
                return Task.FromResult(CreateFailure(toolCall, "Suggested message action request was invalid.", validationMessage));

            try
            {
                var execution = ExecuteAgainstWorkflowCurrentItem(actions);
                return Task.FromResult(new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = ToolName,
                    Success = true,
                    ResultSummary = execution.ResultSummary,
                    OutputText = JsonSerialization.Serialize(new
                    {
                        success = true,
                        actionCount = execution.Actions.Count,
                        actions = execution.Actions,
                        entryId = execution.EntryId,
                        searchKeyHex = execution.SearchKeyHex
                    })
                });
            }
            catch (Exception ex)
            {
                // Exceptions from opening, storing or notifying are logged here and returned as a
                // failure whose error text is the exception message.
                API.Logger?.Error(ex, ToolName + " failed unexpectedly. CallId={0}.", toolCall.CallId);
                return Task.FromResult(CreateFailure(toolCall, "Setting suggested message actions failed.", ex.Message));
            }
        }

        private static SuggestedMessageActionsExecutionResult ExecuteAgainstWorkflowCurrentItem(IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            // If the scope is gone by now, this throws into the catch in ExecuteAsync rather than
            // reaching the item.
            var context = WorkflowExecutionScope.Current ?? throw new InvalidOperationException("Workflow execution context is not available.");
            // The using block releases the scoped item after the write, the identity reads and the
            // notification have all run on it.
            using (var scopedItem = context.OpenCurrentItem())
            {
                // The store is written before listeners are notified, so the notification
                // describes actions that are already saved.
                SuggestedMessageActionsPropertyStore.ReplaceSuggestedActions(scopedItem.Item, actions);

                var entryID = OutlookItemIdentityReader.TryGetEntryId(scopedItem.Item);
                var searchKeyHex = OutlookItemIdentityReader.TryGetSearchKeyHex(scopedItem.Item);
                API.NotifySuggestedMessageActionsChanged(entryID, searchKeyHex, actions);

                return new SuggestedMessageActionsExecutionResult
                {
                    EntryId = entryID,
                    SearchKeyHex = searchKeyHex,
                    Actions = actions == null ? new List<SuggestedMessageActionDescriptor>() : new List<SuggestedMessageActionDescriptor>(actions),
                    ResultSummary = actions == null || actions.Count == 0
                        ? "Cleared suggested message actions on the current message."
                        : "Updated suggested message actions on the current message."
                };
            }
        }

        private static bool TryParseActions(JObject arguments, out IReadOnlyList<SuggestedMessageActionDescriptor> actions, out string validationMessage)
        {
            // Both out values get defaults first, so every early return leaves them assigned.
            actions = Array.Empty<SuggestedMessageActionDescriptor>();
            validationMessage = null;

            // A null arguments object gives a null token and takes the same "requires an actions
            // array" path as a missing key.
            var actionsToken = arguments?["actions"];
            if (actionsToken == null || actionsToken.Type == JTokenType.Null)
            {
                validationMessage = ToolName + " requires an actions array, which may be empty.";
                return false;
            }

            if (actionsToken.Type != JTokenType.Array)
            {
                validationMessage = ToolName + " requires arguments.actions to be an array.";
                return false;
            }

            // Each array element is converted to a descriptor; a null result falls back to an
            // empty list.
            var rawActions = actionsToken.ToObject<List<SuggestedMessageActionDescriptor>>() ?? new List<SuggestedMessageActionDescriptor>();
            // The catalog may reject or rewrite entries, and when it rejects them it supplies the
            // validation message returned to the caller.
            if (!SuggestedMessageActionCatalog.TryNormalizeActions(rawActions, out actions, out validationMessage))
                return false;

            return true;
        }

        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string detail)
        {
            // CallId is read null-safely, so the failure result can still be built without a call.
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = ToolName,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    success = false,
                    error = detail
                })
            };
        }
    }
}
