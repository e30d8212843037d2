/*
 * Handles an agent tool call named replace_email_draft by replacing exact literal occurrences of
 * old_text with new_text in the active Outlook compose draft. ExecuteAsync checks the tool name,
 * parses both arguments with TryParseRequest and hands ExecuteCore to API.InvokeOnUiThread.
 * ExecuteCore resolves the active compose context, refuses a missing or sent draft, and calls
 * DraftBodyEditor.ReplaceTextInGeneratedContent, which returns how many replacements it made.
 * Results come back as already completed tasks whose OutputText is JSON with a success flag, and
 * the context's COM references are released in a finally block whatever the outcome.
 */
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace Skipper.Agent.AddIn.Outlook
{
    internal sealed class ReplaceMailDraftToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// The work runs synchronously despite the Task signature. Cancellation is checked once on
        /// entry, and a null toolCall throws rather than returning a failure result.
        /// </summary>
        public Task<AgentToolResult> ExecuteAsync(
            AgentToolCall toolCall,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken
        )
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // The name comparison ignores case, and the caller's own spelling is echoed back in
            // Tool.
            if (!string.Equals(toolCall.Tool, "replace_email_draft", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(
                    CreateFailure(
                        toolCall,
                        "Unsupported tool request.",
                        "This executor only supports replace_email_draft."
                    )
                );
            }

            // TryParseRequest's message becomes the error of a failure result, returned before any
            // Outlook object is touched.
            if (
                !TryParseRequest(
                    toolCall.Arguments,
                    out string oldText,
                    out string newText,
                    out string validationMessage
                )
            )
            {
                return Task.FromResult(
                    CreateFailure(toolCall, "Draft replace request was invalid.", validationMessage)
                );
            }

            try
            {
                // ExecuteCore runs through API.InvokeOnUiThread under the label
                // "ReplaceMailDraft", and its returned result feeds the success payload.
                ReplaceMailDraftExecutionResult executionResult = API.InvokeOnUiThread(
                    () => ExecuteCore(oldText, newText),
                    "ReplaceMailDraft"
                );

                // The success JSON echoes oldText and newText as parsed, so a JSON null new_text
                // shows up here as an empty string.
                return Task.FromResult(
                    new AgentToolResult
                    {
                        CallId = toolCall.CallId,
                        Tool = toolCall.Tool,
                        Success = true,
                        ResultSummary = executionResult.ResultSummary,
                        OutputText = JsonSerialization.Serialize(
                            new
                            {
                                success = true,
                                subject = executionResult.Subject,
                                oldText,
                                newText,
                                replacementCount = executionResult.ReplacementCount,
                                windowHandle = executionResult.WindowHandle,
                            }
                        ),
                    }
                );
            }
            catch (Exception exception)
            {
                // Any exception reaching here, such as the InvalidOperationException cases from
                // ExecuteCore, is logged when a logger exists. The exception message then becomes
                // both the summary suffix and the error detail.
                API.Logger?.Error(exception, "Replacing exact text in the active Outlook draft failed.");
                return Task.FromResult(
                    CreateFailure(
                        toolCall,
                        "Draft text replacement failed: " + exception.Message,
                        exception.Message
                    )
                );
            }
        }

        /// <summary>
        /// Returns the replacement count with the subject, window handle and summary. Which text
        /// counts as a match is left to DraftBodyEditor.ReplaceTextInGeneratedContent.
        /// </summary>
        private static ReplaceMailDraftExecutionResult ExecuteCore(string oldText, string newText)
        {
            ActiveComposeContext context = null;

            try
            {
                context = ActiveComposeContextResolver.Resolve();
                // The mail item and its Word editor document are both required, and a null context
                // from Resolve is treated as no open editor.
                if (context?.Draft == null || context.WordDocument == null)
                {
                    throw new InvalidOperationException("No active compose editor is open.");
                }

                // A sent item is refused before any replacement is attempted.
                if (context.Draft.Sent)
                {
                    throw new InvalidOperationException("The active compose item is not an unsent mail draft.");
                }

                int replacementCount = DraftBodyEditor.ReplaceTextInGeneratedContent(
                    context.WordDocument,
                    oldText,
                    newText
                );

                // Subject is read before the finally block releases the draft. Exactly one
                // replacement uses the singular sentence and any other count uses the plural form;
                // for example, 3 in a non-inline draft gives "Replaced 3 exact text matches in the
                // active Outlook draft."
                return new ReplaceMailDraftExecutionResult
                {
                    Subject = context.Draft.Subject,
                    WindowHandle = context.WindowHandle,
                    ReplacementCount = replacementCount,
                    ResultSummary = replacementCount == 1
                        ? context.IsInlineResponse
                            ? "Replaced 1 exact text match in the active Outlook inline draft."
                            : "Replaced 1 exact text match in the active Outlook draft."
                        : context.IsInlineResponse
                            ? $"Replaced {replacementCount} exact text matches in the active Outlook inline draft."
                            : $"Replaced {replacementCount} exact text matches in the active Outlook draft.",
                };
            }
            finally
            {
                // Runs after success or failure. If Resolve threw, context is null and every call
                // here receives null and does nothing.
                ReleaseComObject(context?.WordDocument);
                ReleaseComObject(context?.Draft);
                ReleaseComObject(context?.Explorer);
                ReleaseComObject(context?.Inspector);
            }
        }

        /// <summary>
        /// Checks old_text first, then new_text, and the first problem found sets
        /// validationMessage. Null arguments fail at the old_text presence check.
        /// </summary>
        private static bool TryParseRequest(
            JObject arguments,
            out string oldText,
            out string newText,
            out string validationMessage
        )
        {
            oldText = null;
            newText = null;
            validationMessage = null;

            JToken oldTextToken = arguments?["old_text"];
            if (oldTextToken == null)
            {
                validationMessage = "Provide old_text with the exact literal text to replace.";
                return false;
            }

            // An explicit JSON null is kept as null so the emptiness check rejects it, while other
            // values go through ToString, so 7 becomes "7". Whitespace such as " " passes, because
            // only null or empty is refused.
            oldText = oldTextToken.Type == JTokenType.Null ? null : oldTextToken.ToString();
            if (string.IsNullOrEmpty(oldText))
            {
                validationMessage = "old_text must be a non-empty string.";
                return false;
            }

            JToken newTextToken = arguments?["new_text"];
            if (newTextToken == null)
            {
                validationMessage = "Provide new_text with the replacement text.";
                return false;
            }

            // A null new_text is allowed and becomes an empty string, so
            // {"old_text":"Hi","new_text":null} asks for each "Hi" to be replaced with nothing.
            newText = newTextToken.Type == JTokenType.Null ? string.Empty : newTextToken.ToString();
            return true;
        }

        /// <summary>
        /// A null toolCall leaves CallId and Tool null. The summary becomes ResultSummary and
        /// details becomes the JSON error field.
        /// </summary>
        private static AgentToolResult CreateFailure(
            AgentToolCall toolCall,
            string summary,
            string details
        )
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(
                    new
                    {
                        success = false,
                        error = details,
                    }
                ),
            };
        }

        /// <summary>
        /// Null values and objects that are not COM wrappers are skipped, so unset context members
        /// never reach Marshal.ReleaseComObject.
        /// </summary>
        private static void ReleaseComObject(object instance)
        {
            if (instance != null && Marshal.IsComObject(instance))
            {
                Marshal.ReleaseComObject(instance);
            }
        }

        /// <summary>
        /// Carries what ExecuteCore gathers out of the InvokeOnUiThread delegate and back to
        /// ExecuteAsync for the success payload.
        /// </summary>
        private sealed class ReplaceMailDraftExecutionResult
        {
            public string Subject { get; set; }

            public long? WindowHandle { get; set; }

            public int ReplacementCount { get; set; }

            public string ResultSummary { get; set; }
        }
    }
}
