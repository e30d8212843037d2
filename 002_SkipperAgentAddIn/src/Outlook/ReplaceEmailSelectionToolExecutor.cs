/*
 * Handles an agent tool call named replace_email_selection by writing the caller's body_markdown
 * into the current selection of the active Outlook compose window. ExecuteAsync checks the tool
 * name and parses the arguments with TryParseRequest. It then hands ExecuteCore to
 * API.InvokeOnUiThread. ExecuteCore resolves the active compose context, refuses a missing or sent
 * draft, and leaves the write to DraftBodyEditor.ReplaceSelectionContent. Each outcome after the
 * null check comes back as an already completed task whose AgentToolResult carries JSON with a
 * success flag, and failures are built by CreateFailure.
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
    internal sealed class ReplaceEmailSelectionToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// The work runs synchronously despite the Task signature. Cancellation is checked once on
        /// entry, and a null toolCall throws instead of producing a failure result.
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

            // The name comparison ignores case, so "Replace_Email_Selection" is accepted and the
            // caller's spelling is echoed back in Tool.
            if (
                !string.Equals(
                    toolCall.Tool,
                    "replace_email_selection",
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                return Task.FromResult(
                    CreateFailure(
                        toolCall,
                        "Unsupported tool request.",
                        "This executor only supports replace_email_selection."
                    )
                );
            }

            // An invalid request returns a failure before any Outlook object is touched, with the
            // parser's message as the error text.
            if (
                !TryParseRequest(
                    toolCall.Arguments,
                    out string bodyMarkdown,
                    out string validationMessage
                )
            )
            {
                return Task.FromResult(
                    CreateFailure(
                        toolCall,
                        "Selection replace request was invalid.",
                        validationMessage
                    )
                );
            }

            try
            {
                // ExecuteCore runs through API.InvokeOnUiThread under the label
                // "ReplaceEmailSelection", and its returned result is turned into the success
                // payload below.
                ReplaceSelectionExecutionResult executionResult = API.InvokeOnUiThread(
                    () => ExecuteCore(bodyMarkdown),
                    "ReplaceEmailSelection"
                );

                // The success JSON echoes the requested markdown next to the write details, so the
                // agent can tell whether text went in at a caret or replaced a selected range, and
                // where the caret ended.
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
                                bodyMarkdown,
                                selectionCollapsed = executionResult.WriteResult.SelectionWasCollapsed,
                                replacedText = executionResult.WriteResult.ReplacedText,
                                replacedTextLength = executionResult.WriteResult.ReplacedTextLength,
                                insertedTextLength = executionResult.WriteResult.InsertedTextLength,
                                selectionStart = executionResult.WriteResult.SelectionStart,
                                caretPosition = executionResult.WriteResult.CaretPosition,
                                windowHandle = executionResult.WindowHandle,
                            }
                        ),
                    }
                );
            }
            catch (Exception exception)
            {
                // Any exception reaching here, including the InvalidOperationException cases from
                // ExecuteCore, is logged when a logger is set. It is then reported as a failure
                // whose summary and error both carry the exception message.
                API.Logger?.Error(
                    exception,
                    "Replacing the active Outlook draft selection failed."
                );
                return Task.FromResult(
                    CreateFailure(
                        toolCall,
                        "Selection replace failed: " + exception.Message,
                        exception.Message
                    )
                );
            }
        }

        /// <summary>
        /// Resolves the active compose editor, writes the markdown at its selection and builds the
        /// summary text. ExecuteAsync calls it only through API.InvokeOnUiThread.
        /// </summary>
        private static ReplaceSelectionExecutionResult ExecuteCore(string bodyMarkdown)
        {
            ActiveComposeContext context = null;

            try
            {
                context = ActiveComposeContextResolver.Resolve();
                // Both the mail item and its Word editor document are required, and a null context
                // from Resolve is handled the same as a missing draft.
                if (context?.Draft == null || context.WordDocument == null)
                {
                    throw new InvalidOperationException("No active compose editor is open.");
                }

                // A sent item is refused before any text is written to it.
                if (context.Draft.Sent)
                {
                    throw new InvalidOperationException(
                        "The active compose item is not an unsent mail draft."
                    );
                }

                DraftSelectionWriteResult writeResult = DraftBodyEditor.ReplaceSelectionContent(
                    context.WordDocument,
                    bodyMarkdown
                );

                // Subject is read here, before the finally block releases the draft. The summary
                // is one of four sentences chosen by whether the selection was collapsed and
                // whether the draft is inline; for example, a collapsed selection in an inline
                // draft gives the inline caret-insert sentence.
                return new ReplaceSelectionExecutionResult
                {
                    Subject = context.Draft.Subject,
                    WindowHandle = context.WindowHandle,
                    WriteResult = writeResult,
                    ResultSummary = writeResult.SelectionWasCollapsed
                        ? context.IsInlineResponse
                            ? "Inserted content at the current caret position in the active Outlook inline draft."
                            : "Inserted content at the current caret position in the active Outlook draft."
                        : context.IsInlineResponse
                            ? "Replaced the selected text in the active Outlook inline draft."
                            : "Replaced the selected text in the active Outlook draft.",
                };
            }
            finally
            {
                // Runs whether the write succeeded or threw. If Resolve threw, context is still
                // null, so each call receives null and does nothing.
                ReleaseComObject(context?.WordDocument);
                ReleaseComObject(context?.Draft);
                ReleaseComObject(context?.Explorer);
                ReleaseComObject(context?.Inspector);
            }
        }

        /// <summary>
        /// Succeeds only when body_markdown is present and not empty or whitespace. Null arguments,
        /// a missing key and a value like "   " all produce the same message. A non-string value is
        /// turned into text with ToString, so 42 becomes "42".
        /// </summary>
        private static bool TryParseRequest(
            JObject arguments,
            out string bodyMarkdown,
            out string validationMessage
        )
        {
            bodyMarkdown = null;
            validationMessage = null;

            string parsedBodyMarkdown = arguments?["body_markdown"]?.ToString();
            if (string.IsNullOrWhiteSpace(parsedBodyMarkdown))
            {
                validationMessage = "Provide body_markdown with the text to write at the current selection.";
                return false;
            }

            bodyMarkdown = parsedBodyMarkdown;
            return true;
        }

        /// <summary>
        /// A null toolCall leaves CallId and Tool null. The summary becomes ResultSummary, and
        /// details becomes the error field of the JSON output.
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
        /// Null values and objects that are not COM wrappers are ignored, so context members that
        /// were never set cause no call to Marshal.
        /// </summary>
        private static void ReleaseComObject(object instance)
        {
            if (instance != null && Marshal.IsComObject(instance))
            {
                Marshal.ReleaseComObject(instance);
            }
        }

        /// <summary>
        /// Carries the values that ExecuteCore gathers out of the InvokeOnUiThread delegate and
        /// back to ExecuteAsync.
        /// </summary>
        private sealed class ReplaceSelectionExecutionResult
        {
            public string Subject { get; set; }

            public long? WindowHandle { get; set; }

            public DraftSelectionWriteResult WriteResult { get; set; }

            public string ResultSummary { get; set; }
        }
    }
}
