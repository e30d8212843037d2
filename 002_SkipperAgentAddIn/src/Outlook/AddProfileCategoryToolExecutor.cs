/*
 * Handles an agent tool call that adds an Outlook category. It reads name, color and shortcut_key
 * from the call's JSON arguments. On the UI thread, and while holding the per-profile mutation
 * lock, it asks the category utilities to ensure that the category exists. The outcome becomes an
 * AgentToolResult whose OutputText is a JSON object with created, name, color and shortcut_key.
 * Any exception inside the try becomes a failed result carrying the exception message instead of
 * propagating.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Answers add_profile_category and add_global_category(name, color?, shortcut_key?) by
    /// creating the category in the current profile unless it already exists.
    /// </summary>
    internal sealed class AddProfileCategoryToolExecutor : IAgentToolExecutor
    {
        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // Cancellation and a null call are the only errors thrown to the caller; everything
            // after this point is turned into a result.
            cancellationToken.ThrowIfCancellationRequested();
            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            try
            {
                // When Arguments is null, all three values are null; a missing key also gives null
                // through the JToken string conversion.
                string name = (string)toolCall.Arguments?["name"];
                string color = (string)toolCall.Arguments?["color"];
                string shortcutKey = (string)toolCall.Arguments?["shortcut_key"];
                // The lock is taken inside the UI-thread delegate, so the category mutation runs
                // on that thread while the lock is held.
                OutlookProfileCategoryMutationResult result = API.InvokeOnUiThread(
                    () => OutlookProfileMutationLock.ExecuteForCurrentProfile(
                        API.Application,
                        () => OutlookProfileCategoryUtilities.EnsureCurrentProfileCategory(API.Application, name, color, shortcutKey)),
                    "AddProfileCategory");
                // Success is reported whether the category was new or already present; created
                // tells the two apart. The Category reads are null-conditional, so a result
                // without a category still serializes.
                return Task.FromResult(new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = true,
                    ResultSummary = result.ResultSummary,
                    OutputText = JsonSerialization.Serialize(new
                    {
                        created = result.Created,
                        name = result.Category?.Name,
                        color = result.Category?.Color,
                        shortcut_key = result.Category?.ShortcutKey
                    })
                });
            }
            catch (Exception exception)
            {
                API.Logger?.Error(exception, "Adding an Outlook category failed.");
                return Task.FromResult(new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = false,
                    ResultSummary = "Adding the Outlook category failed: " + exception.Message,
                    OutputText = JsonSerialization.Serialize(new { error = exception.Message })
                });
            }
        }
    }
}
