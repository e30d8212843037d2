/*
 * Serves the get_attachment_text tool by finding the named attachment on the current Outlook item
 * and returning its text one page at a time. The attachment is first captured into a snapshot. A
 * snapshot holds either embedded-message data or a copy saved to a unique temp folder. One of
 * three extractors then reads it: the embedded-message extractor, the path-based extractor from
 * RedemptionMessageTextExtractor, or the stream-based TextExtractionService. Late-bound COM
 * objects are released as soon as each lookup finishes, and the temp copy is removed in a finally
 * block whatever the outcome. Results can carry suggested follow-up calls for the next page or the
 * first archive entry.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Holds no per-call state beyond its two extractors; each ExecuteAsync call builds and cleans
    /// up its own snapshot.
    /// </summary>
    internal sealed class GetAttachmentTextToolExecutor : TextExtractionToolExecutorBase, IAgentToolExecutor
    {
        private readonly TextExtractionService textExtractionService;
        private readonly RedemptionMessageTextExtractor redemptionMessageTextExtractor;

        /// <summary>
        /// Builds fresh extractors; the internal overload below accepts supplied ones and rejects
        /// null for either.
        /// </summary>
        public GetAttachmentTextToolExecutor()
            : this(new TextExtractionService(), new RedemptionMessageTextExtractor())
        {
        }

        internal GetAttachmentTextToolExecutor(TextExtractionService textExtractionService, RedemptionMessageTextExtractor redemptionMessageTextExtractor)
        {
            this.textExtractionService = textExtractionService ?? throw new ArgumentNullException(nameof(textExtractionService));
            this.redemptionMessageTextExtractor = redemptionMessageTextExtractor ?? throw new ArgumentNullException(nameof(redemptionMessageTextExtractor));
        }

        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // Cancellation is checked once here; after capture starts, an
            // OperationCanceledException is rethrown rather than turned into a failure result.
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // The name match ignores case, so "GET_ATTACHMENT_TEXT" is accepted; any other tool
            // name yields a failure result instead of an exception.
            if (!string.Equals(toolCall.Tool, "get_attachment_text", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports get_attachment_text."));
            }

            string requestedAttachment;
            int startChar;
            int maxCharacters;
            TextExtractionRequestPath parsedPath;
            string errorMessage;
            // The base parser fills parsedPath: OuterPath names the attachment used for the
            // lookup, and ArchiveEntryPath is handed to the extractors for content inside it.
            if (!TryParseTextExtractionRequest(
                toolCall.Arguments,
                "attachment",
                "get_attachment_text tool requires arguments.attachment as a non-empty attachment name",
                out requestedAttachment,
                out parsedPath,
                out startChar,
                out maxCharacters,
                out errorMessage))
            {
                return Task.FromResult(CreateFailure(toolCall, "Attachment text request was invalid.", errorMessage));
            }

            AttachmentReadSnapshot snapshot = null;
            try
            {
                // Inside a workflow scope the item comes from that scope on the calling thread;
                // otherwise Outlook is reached through API.InvokeOnUiThread. Only capture is
                // marshalled, and extraction then works on the snapshot data or the saved file.
                snapshot = WorkflowExecutionScope.Current != null
                    ? CaptureCurrentAttachmentSnapshot(parsedPath)
                    : API.InvokeOnUiThread(
                        () => CaptureCurrentAttachmentSnapshot(parsedPath),
                        "GetAttachmentText.CaptureAttachment");

                // An embedded message is turned into text straight from the captured data, with
                // the attachment name passed for both name arguments; no temp file exists on this
                // path.
                if (snapshot?.EmbeddedMessage != null)
                {
                    var embeddedResult = this.redemptionMessageTextExtractor.CreateTextResult(
                        snapshot.AttachmentName,
                        snapshot.AttachmentName,
                        snapshot.EmbeddedMessage,
                        startChar,
                        maxCharacters);
                    return Task.FromResult(this.CreateToolResult(toolCall, requestedAttachment, parsedPath, embeddedResult));
                }

                // Message files the Redemption extractor accepts, judged by name and entry path,
                // are read from the saved temp copy instead of the general service.
                if (this.redemptionMessageTextExtractor.CanExtract(snapshot.AttachmentName, parsedPath.ArchiveEntryPath))
                {
                    var redemptionResult = this.redemptionMessageTextExtractor.ExtractFromPath(
                        snapshot.AttachmentName,
                        snapshot.TempPath,
                        parsedPath.ArchiveEntryPath,
                        startChar,
                        maxCharacters);
                    return Task.FromResult(this.CreateToolResult(toolCall, requestedAttachment, parsedPath, redemptionResult));
                }

                // FileShare.ReadWrite allows the read even if another handle still has the saved
                // file open; the stream is disposed before the finally block deletes the file.
                using (var stream = File.Open(snapshot.TempPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var extraction = this.textExtractionService.Extract(
                        stream,
                        snapshot.AttachmentName,
                        parsedPath.ArchiveEntryPath,
                        startChar,
                        maxCharacters);
                    return Task.FromResult(this.CreateToolResult(toolCall, requestedAttachment, parsedPath, extraction));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller; every other exception is logged with the call
                // id and returned as a failure carrying the exception message.
                throw;
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "get_attachment_text failed unexpectedly. CallId={0}.", new object[] { toolCall.CallId });
                return Task.FromResult(CreateFailure(toolCall, "Attachment text extraction failed.", ex.Message));
            }
            finally
            {
                // Runs after success, failure and cancellation; snapshot stays null if capture
                // threw before returning, and cleanup returns early in that case.
                CleanupAttachmentSnapshot(snapshot);
            }
        }

        private AttachmentReadSnapshot CaptureCurrentAttachmentSnapshot(TextExtractionRequestPath parsedPath)
        {
            // The scoped item is disposed once capture returns, which is fine because the snapshot
            // keeps only strings and the embedded message data, not the item.
            var workflowExecutionContext = WorkflowExecutionScope.Current;
            if (workflowExecutionContext != null)
            {
                using (var scopedItem = workflowExecutionContext.OpenCurrentItem())
                {
                    return this.CaptureAttachmentSnapshotFromItem(scopedItem.Item, parsedPath);
                }
            }

            // Lookup order is the active inspector's item, then the explorer's inline response,
            // then the first selected item; Outlook collections start at 1, hence selection[1].
            Outlook.Inspector activeInspector = null;
            Outlook.Explorer activeExplorer = null;
            Outlook.Selection selection = null;
            object currentItem = null;

            try
            {
                var outlookApp = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
                activeInspector = outlookApp.ActiveInspector();
                if (activeInspector != null)
                {
                    currentItem = activeInspector.CurrentItem;
                }

                if (currentItem == null)
                {
                    activeExplorer = outlookApp.ActiveExplorer() ?? throw new InvalidOperationException("No active Outlook Explorer is available.");
                    currentItem = activeExplorer.ActiveInlineResponse;

                    if (currentItem == null)
                    {
                        selection = activeExplorer.Selection;
                        if (selection == null || selection.Count == 0)
                        {
                            throw new InvalidOperationException("No current Outlook item is available.");
                        }

                        currentItem = selection[1];
                    }
                }

                return this.CaptureAttachmentSnapshotFromItem(currentItem, parsedPath);
            }
            finally
            {
                // Selection and explorer are released even when a lookup throws.
                ReleaseComObject(selection);
                ReleaseComObject(activeExplorer);
            }
        }

        /// <summary>
        /// Uses late binding to read Attachments, so the item need not be cast to a specific
        /// Outlook item type.
        /// </summary>
        private AttachmentReadSnapshot CaptureAttachmentSnapshotFromItem(object currentItem, TextExtractionRequestPath parsedPath)
        {
            object attachments = null;
            object attachment = null;

            try
            {
                attachments = GetAttachments(currentItem);
                var attachmentCount = TryGetCount(attachments);
                // TryGetCount returns 0 when Count cannot be read, so an unreadable collection
                // also ends here as "no attachments".
                if (attachments == null || attachmentCount <= 0)
                {
                    throw new InvalidOperationException("The current Outlook item has no attachments.");
                }

                attachment = FindAttachmentByName(attachments, parsedPath.OuterPath);

                if (attachment == null)
                {
                    throw new InvalidOperationException("The current Outlook item does not have an attachment named '" + parsedPath.OuterPath + "'.");
                }

                var attachmentName = TryGetStringProperty(attachment, "FileName");
                // A blank FileName falls back to the requested outer path; otherwise the trimmed
                // FileName is used for the extractor and the temp file name.
                attachmentName = string.IsNullOrWhiteSpace(attachmentName) ? parsedPath.OuterPath : attachmentName.Trim();

                // Only a typed Outlook.Attachment is offered to the embedded-message capture;
                // other objects go straight to the file path.
                var embeddedMessage = attachment is Outlook.Attachment typedAttachment
                    ? this.TryCaptureEmbeddedMessageSnapshot(typedAttachment)
                    : null;
                if (embeddedMessage != null)
                {
                    return new AttachmentReadSnapshot
                    {
                        AttachmentName = attachmentName,
                        EmbeddedMessage = embeddedMessage,
                    };
                }

                // A new GUID folder per capture ("N" gives 32 hex digits, no hyphens) keeps
                // same-named attachments from colliding and lets cleanup delete the whole folder.
                var tempDirectory = Path.Combine(Path.GetTempPath(), "Skipper.Agent", "AttachmentText", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDirectory);
                // Path.GetFileName drops any directory parts of the name, so the saved file stays
                // inside the new folder.
                var tempPath = Path.Combine(tempDirectory, Path.GetFileName(attachmentName));
                // Unlike the Try helpers, a failed SaveAsFile throws, and ExecuteAsync's catch
                // turns it into a failure result.
                InvokeVoid(attachment, "SaveAsFile", tempPath);

                return new AttachmentReadSnapshot
                {
                    AttachmentName = attachmentName,
                    TempDirectory = tempDirectory,
                    TempPath = tempPath,
                };
            }
            finally
            {
                // FindAttachmentByName hands over the matched attachment, so it is released here
                // along with the collection.
                ReleaseComObject(attachment);
                ReleaseComObject(attachments);
            }
        }

        private OutlookPromptMessageData TryCaptureEmbeddedMessageSnapshot(Outlook.Attachment attachment)
        {
            return this.redemptionMessageTextExtractor.TryCaptureEmbeddedMessageSnapshot(attachment);
        }

        /// <summary>
        /// Returns null when the item is null or has no readable Attachments property, and the
        /// caller treats that as no attachments.
        /// </summary>
        private static object GetAttachments(object item)
        {
            if (item == null)
            {
                return null;
            }

            try
            {
                return item.GetType().InvokeMember("Attachments", BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, item, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans indexes 1 through Count, comparing trimmed FileName values without regard to case;
        /// the first match wins, so with duplicates the lowest index is returned.
        /// </summary>
        private static object FindAttachmentByName(object attachments, string attachmentName)
        {
            if (attachments == null || string.IsNullOrWhiteSpace(attachmentName))
            {
                return null;
            }

            var count = TryGetCount(attachments);
            for (var index = 1; index <= count; index++)
            {
                object candidate = null;

                try
                {
                    candidate = TryGetIndexedValue(attachments, index);
                    var candidateName = TryGetStringProperty(candidate, "FileName");
                    if (string.Equals(candidateName?.Trim(), attachmentName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Nulling candidate before the finally runs keeps the match from being
                        // released and passes it to the caller; non-matches are released each
                        // round.
                        var match = candidate;
                        candidate = null;
                        return match;
                    }
                }
                finally
                {
                    ReleaseComObject(candidate);
                }
            }

            return null;
        }

        /// <summary>
        /// A non-int result or any exception gives 0, which makes the scan loop run zero times.
        /// </summary>
        private static int TryGetCount(object target)
        {
            if (target == null)
            {
                return 0;
            }

            try
            {
                var result = target.GetType().InvokeMember("Count", BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, target, null);
                return result is int count ? count : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads Item as an indexed property getter; on failure it returns null, and the name check
        /// then sees no match and moves on.
        /// </summary>
        private static object TryGetIndexedValue(object target, int index)
        {
            if (target == null)
            {
                return null;
            }

            try
            {
                return target.GetType().InvokeMember("Item", BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, target, new object[] { index });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The `as` cast returns null for non-string values, just as a failed read does.
        /// </summary>
        private static string TryGetStringProperty(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                return target.GetType().InvokeMember(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, target, null) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null target does nothing; exceptions from the invoked method are not caught here.
        /// </summary>
        private static void InvokeVoid(object target, string methodName, params object[] arguments)
        {
            target?.GetType().InvokeMember(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, target, arguments);
        }

        /// <summary>
        /// Supplies the unsupported-type message and two callbacks the base class uses to suggest
        /// follow-up calls.
        /// </summary>
        private AgentToolResult CreateToolResult(AgentToolCall toolCall, string requestedAttachment, TextExtractionRequestPath parsedPath, TextExtractionResult extraction)
        {
            return CreateTextExtractionToolResult(
                toolCall,
                extraction,
                "That attachment type is not supported yet.",
                "attachment",
                requestedAttachment,
                result => BuildNextCall(result, requestedAttachment),
                result => BuildReadEntryCall(result, parsedPath?.OuterPath));
        }

        /// <summary>
        /// Suggests the next page only after a successful extraction with HasMore set and a next
        /// offset. For example, NextStartChar 4000 with MaxCharactersApplied 4000 suggests a call
        /// starting at 4000 for up to 4000 characters.
        /// </summary>
        private static string BuildNextCall(TextExtractionResult extraction, string requestedAttachment)
        {
            if (extraction == null || !extraction.Success)
            {
                return null;
            }

            if (string.Equals(extraction.ResultKind, "archive_listing", StringComparison.OrdinalIgnoreCase))
            {
                if (!extraction.HasMore || !extraction.NextStartChar.HasValue)
                {
                    return null;
                }

                return BuildPagedNextCall("get_attachment_text", "attachment", requestedAttachment, extraction.NextStartChar.Value, extraction.MaxCharactersApplied);
            }

            if (!extraction.HasMore || !extraction.NextStartChar.HasValue)
            {
                return null;
            }

            return BuildPagedNextCall("get_attachment_text", "attachment", requestedAttachment, extraction.NextStartChar.Value, extraction.MaxCharactersApplied);
        }

        /// <summary>
        /// Only a successful archive listing with at least one entry yields a suggestion, which
        /// points at the first listed entry.
        /// </summary>
        private static string BuildReadEntryCall(TextExtractionResult extraction, string outerAttachmentName)
        {
            if (extraction == null || !extraction.Success
                || !string.Equals(extraction.ResultKind, "archive_listing", StringComparison.OrdinalIgnoreCase)
                || extraction.ArchiveEntries == null || extraction.ArchiveEntries.Count == 0)
            {
                return null;
            }

            // Trimming avoids doubled separators: outer "reports.zip/" with entry "/q1.csv"
            // becomes "reports.zip/q1.csv".
            return BuildArchiveEntryNextCall("get_attachment_text", "attachment", outerAttachmentName?.TrimEnd('/', '\\') + "/" + extraction.ArchiveEntries[0].TrimStart('/'));
        }

        /// <summary>
        /// Each deletion has its own try, so a locked file does not stop the folder removal. The
        /// recursive delete clears anything left in the folder, and all failures are ignored.
        /// </summary>
        private static void CleanupAttachmentSnapshot(AttachmentReadSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(snapshot.TempPath) && File.Exists(snapshot.TempPath))
                {
                    File.Delete(snapshot.TempPath);
                }
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(snapshot.TempDirectory) && Directory.Exists(snapshot.TempDirectory))
                {
                    Directory.Delete(snapshot.TempDirectory, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips null and non-COM objects and swallows any exception from the release, so cleanup
        /// in finally blocks never throws.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch (InvalidComObjectException)
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Either EmbeddedMessage is set with no temp paths, or TempDirectory and TempPath point at
        /// the saved copy; AttachmentName is set in both cases.
        /// </summary>
        private sealed class AttachmentReadSnapshot
        {
            public string AttachmentName { get; set; }

            public string TempDirectory { get; set; }

            public string TempPath { get; set; }

            public OutlookPromptMessageData EmbeddedMessage { get; set; }
        }
    }
}
