/*
 * Handles an agent tool call that lists the Outlook categories of the current profile. The
 * categories are read on the UI thread, then returned as JSON with the profile name, the count,
 * and compact rows produced by the category utilities. Unlike the add executor, this read takes no
 * profile mutation lock and ignores the call's arguments. Failures are logged and turned into an
 * unsuccessful result: the exception message goes into OutputText, while the summary stays
 * generic.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Answers list_profile_categories and list_global_categories with the current profile's
    /// categories as compact rows.
    /// </summary>
    internal sealed class ListProfileCategoriesToolExecutor : IAgentToolExecutor
    {
        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // Cancellation and a null call are thrown before any Outlook access; any later error
            // becomes a failed result.
            cancellationToken.ThrowIfCancellationRequested();
            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            try
            {
                // Categories.Count is read for the summary and the output, so a null list ends in
                // the catch block as a failed result.
                OutlookProfileCategoryListResult categories = API.InvokeOnUiThread(
                    () => OutlookProfileCategoryUtilities.ReadCurrentProfileCategories(API.Application),
                    "ListProfileCategories");
                return Task.FromResult(new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = true,
                    ResultSummary = "Listed " + categories.Categories.Count + " Outlook categories.",
                    OutputText = JsonSerialization.Serialize(new
                    {
                        profile = categories.ProfileName,
                        count = categories.Categories.Count,
                        categories = OutlookProfileCategoryUtilities.FormatCompactRows(categories.Categories)
                    })
                });
            }
            catch (Exception exception)
            {
                API.Logger?.Error(exception, "Listing Outlook categories failed.");
                return Task.FromResult(new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = false,
                    ResultSummary = "Listing Outlook categories failed.",
                    OutputText = JsonSerialization.Serialize(new { error = exception.Message })
                });
            }
        }
    }
}
