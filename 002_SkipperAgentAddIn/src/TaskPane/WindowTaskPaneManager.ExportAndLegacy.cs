using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;
using Forms = System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Skipper.Agent.AddIn.TaskPane
{
    internal sealed partial class WindowTaskPaneManager : IDisposable
    {
        /// <summary>
        /// Only inspector surfaces with a transcript event id are persisted. Every other call
        /// returns without doing anything.
        /// </summary>
        private async Task PersistInspectorTranscriptIdAsync(WindowTaskPaneWrapper wrapper, AgentConversationItem conversationItem)
        {
            if (wrapper == null
                || wrapper.SurfaceKind != TranscriptSurfaceKind.Inspector
                || conversationItem?.TranscriptEventId == null)
            {
                return;
            }

            // The write runs on a worker thread, and the continuation does not come back to the
            // caller's context.
            await Task.Run(() => PersistInspectorTranscriptIds(
                wrapper,
                new[] { conversationItem.TranscriptEventId.Value })).ConfigureAwait(false);
        }

        private async Task ExportConversationAsync(BrowserTaskPaneControl source)
        {
            var wrapper = FindWrapper(source);
            if (wrapper == null)
            {
                API.Logger?.Warn("Ignoring export-chat because the pane wrapper could not be resolved.");
                return;
            }

            var locale = addin.ResolveCurrentLocale();
            var title = localizationCatalog.GetString(locale, "Pane.Export.Title");
            // The default file name is built from the localized title and the current local time.
            var fileNameBase = BuildExportFileNameBase(title, DateTime.Now);

            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.AddExtension = true;
                saveFileDialog.DefaultExt = "pdf";
                saveFileDialog.FileName = fileNameBase;
                saveFileDialog.Filter = localizationCatalog.GetString(locale, "Pane.Export.Filter");
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.Title = title;

                // A null owner is handled. A using block on a null reference skips Dispose, and
                // ShowDialog without an owner leaves the dialog unowned.
                var owner = CreateOwner(wrapper);

                using (owner)
                {
                    var result = owner == null
                        ? saveFileDialog.ShowDialog()
                        : saveFileDialog.ShowDialog(owner);

                    // A cancelled dialog or a blank file name writes nothing.
                    if (result != DialogResult.OK || string.IsNullOrWhiteSpace(saveFileDialog.FileName))
                    {
                        API.Logger?.Info("Pane chat export was cancelled before writing a file.");
                        return;
                    }

                    try
                    {
                        // The extension is settled from the chosen filter before the format is
                        // decided, so the format check sees the final path.
                        var targetPath = EnsureExportExtension(saveFileDialog.FileName, saveFileDialog.FilterIndex);
                        var shouldWritePdf = ShouldExportPdf(targetPath, saveFileDialog.FilterIndex);
                        // The HTML is rendered once and used either as the PDF source or written
                        // out directly.
                        var html = ChatExportHtmlRenderer.Render(wrapper.ConversationHistory, title, DateTime.Now);

                        if (shouldWritePdf)
                        {
                            var pdfWriter = new ChatExportPdfWriter();
                            // The continuation resumes on the captured context because the owner
                            // window and the message box below are used after this point.
                            await pdfWriter.WriteAsync(html, targetPath, owner).ConfigureAwait(true);
                        }
                        else
                        {
                            // UTF-8 is written without a byte-order mark.
                            File.WriteAllText(targetPath, html, new System.Text.UTF8Encoding(false));
                        }

                        API.Logger?.Info(
                            "Pane chat exported. Path={0}, Format={1}, ConversationCount={2}, SurfaceKind={3}.",
                            targetPath,
                            shouldWritePdf ? "pdf" : "html",
                            wrapper.ConversationHistory.Count,
                            wrapper.SurfaceKind);

                        var message = string.Format(
                            CultureInfo.CurrentCulture,
                            localizationCatalog.GetString(locale, "Pane.Export.SuccessFormat"),
                            targetPath);
                        ShowExportMessage(wrapper, message, title, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        API.Logger?.Error(ex, "Pane chat export failed.");
                        // The exception message falls back to a fixed text, so the format string
                        // always gets an argument.
                        var message = string.Format(
                            CultureInfo.CurrentCulture,
                            localizationCatalog.GetString(locale, "Pane.Export.FailureFormat"),
                            ex.Message ?? "Unknown error.");
                        ShowExportMessage(wrapper, message, title, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private async Task CopyMessageAsync(BrowserTaskPaneControl source, AddinCommand command)
        {
            if (source == null || command == null)
            {
                return;
            }

            try
            {
                // Copying requires a non-blank "id" parameter. A missing or blank id is logged and
                // ignored.
                if (!command.Parameters.TryGetValue("id", out var id) || string.IsNullOrWhiteSpace(id))
                {
                    API.Logger?.Warn("Ignoring copy-message because the message id was missing.");
                    return;
                }

                var didCopy = await source.CopyMessageToClipboardAsync(id).ConfigureAwait(true);
                // When the copy did not happen, the page callback is not invoked.
                if (!didCopy)
                {
                    return;
                }

                await source.InvokeCallbackScriptAsync("onMessageCopied", id).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Task-pane copy-message failed.");
            }
        }

#if LEGACY_PANE_PIPELINE
        // Not built: RunSuggestedActionAsync and SendMessageAsync (never called) run the older
        // screen-capture ("camvas") pipeline through ThisAddIn.ProcessUserMessage, which nothing
        // defines, with about 45 other members no file has (CamvasPane, attachment staging,
        // freeform action previews, ApplyPaneResultAsync, FinalizeHandledTurnAsync and more).
        private async Task RunSuggestedActionAsync(BrowserTaskPaneControl source, AddinCommand command)
        {
            if (source == null || command == null)
            {
                return;
            }

            try
            {
                var wrapper = FindWrapper(source);
                if (wrapper == null)
                {
                    API.Logger?.Warn("Ignoring run-suggested-action because the pane wrapper could not be resolved.");
                    return;
                }

                // The conversation is initialized on every suggested action, while sending a
                // message only initializes it when it has not been hydrated yet.
                await InitializePaneConversationAsync(wrapper).ConfigureAwait(true);

                var actionId = GetCommandParameter(command, "actionId");
                var visibleText = GetCommandParameter(command, "label");
                var hiddenInstruction = GetCommandParameter(command, "agentInstruction");
                // Pending script approvals are checked before the label and instruction are
                // validated, so an approval action needs neither. When it is handled, nothing else
                // runs for this command.
                var handled = await TryHandlePendingScriptApprovalActionAsync(source, wrapper, actionId).ConfigureAwait(false);
                if (handled)
                {
                    return;
                }

                // A label and an agent instruction are both required from here on. Approval
                // actions were already handled above without them.
                if (string.IsNullOrWhiteSpace(visibleText) || string.IsNullOrWhiteSpace(hiddenInstruction))
                {
                    API.Logger?.Warn("Ignoring run-suggested-action because the label or agent instruction was missing.");
                    return;
                }

                // A direct action that was staged ends the command here, before any user turn is
                // created.
                var didStageDirectAction = await TryHandleDirectSuggestedActionAsync(
                    source,
                    wrapper,
                    visibleText,
                    hiddenInstruction).ConfigureAwait(false);
                if (didStageDirectAction)
                {
                    return;
                }

                // A hidden instruction that parses as a structured choice answer is finalized as a
                // user turn without calling the provider. The raw instruction is stored as-is
                // rather than wrapped as an action selection.
                if (UserConversationPayload.TryParseChoiceAnswer(hiddenInstruction, out var choiceAnswer))
                {
                    var choiceTurn = new AgentConversationItem
                    {
                        Kind = AgentConversationItemKind.UserMessage,
                        VisibleText = visibleText.Trim(),
                        UserHiddenInstruction = hiddenInstruction
                    };

                    API.Logger?.Info(
                        "Task-pane structured user choice requested. QuestionId={0}, Label={1}.",
                        string.IsNullOrWhiteSpace(choiceAnswer?.QuestionId) ? "<null>" : choiceAnswer.QuestionId,
                        choiceTurn.VisibleText);

                    await RunExclusivePaneOperationAsync(
                        source,
                        wrapper,
                        "run-suggested-action.choice",
                        async cancellationToken =>
                        {
                            await FinalizeHandledTurnAsync(
                                source,
                                wrapper,
                                choiceTurn,
                                camvasInterruptedMessage: null,
                                approvedActionPreview: null,
                                logContext: actionId ?? "choice",
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                        }).ConfigureAwait(false);

                    return;
                }

                var userTurn = new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.UserMessage,
                    VisibleText = visibleText.Trim(),
                    UserHiddenInstruction = UserConversationPayload.CreateActionSelection(actionId, visibleText, hiddenInstruction)
                };

                API.Logger?.Info(
                    "Task-pane suggested action requested. ActionId={0}, Label={1}.",
                    string.IsNullOrWhiteSpace(actionId) ? "<null>" : actionId,
                    userTurn.VisibleText);

                await RunExclusivePaneOperationAsync(
                    source,
                    wrapper,
                    "run-suggested-action",
                    async cancellationToken =>
                    {
                        // Internal actions are finalized inside the exclusive operation without
                        // any provider call.
                        if (TryHandleInternalAction(source, wrapper, actionId))
                        {
                            await FinalizeHandledTurnAsync(
                                source,
                                wrapper,
                                userTurn,
                                camvasInterruptedMessage: null,
                                approvedActionPreview: null,
                                logContext: actionId ?? "action",
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                            return;
                        }

                        // The result starts as the owner-timeout result, so if the pipeline
                        // throws, the pane still receives a result to render instead of nothing.
                        var result = GetOwnerTimeoutResult();
                        try
                        {
                            var runtimeCache = GetCurrentRuntimeCache();
                            // ToDictionary builds a new dictionary, so the background call works
                            // on its own copy of the settings taken at this moment.
                            var settings = runtimeCache.Settings.Values.ToDictionary(entry => entry.Key, entry => entry.Value);
                            var locale = addin.ResolveCurrentLocale();

                            result = await Task.Run(() => addin.ProcessUserMessage(userTurn.UserHiddenInstruction, locale, settings)).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // A pipeline failure is logged and the owner-timeout result is
                            // applied, so the failure shows in the pane rather than reaching the
                            // outer catch.
                            API.Logger?.Warn(ex, "The shared task-pane suggested-action pipeline failed and will be reported in-pane.");
                        }

                        await ApplyPaneResultAsync(source, wrapper, userTurn, result).ConfigureAwait(false);
                    }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                API.Logger?.Info("Task-pane run-suggested-action was canceled before completion.");
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Task-pane run-suggested-action failed.");
                // Other failures replace the assistant output with a short explanation, with the
                // exception message in a code span.
                await source.SetAssistantMarkdownAsync(
                    $"I couldn't complete that follow-up action because the provider call failed.{Environment.NewLine}{Environment.NewLine}`{ex.Message ?? "Unknown error."}`").ConfigureAwait(true);
            }
        }

        private async Task SendMessageAsync(BrowserTaskPaneControl source)
        {
            if (source == null)
            {
                return;
            }

            try
            {
                var wrapper = FindWrapper(source);
                if (wrapper == null)
                {
                    API.Logger?.Warn("Ignoring task-pane send-message because the pane wrapper could not be resolved.");
                    return;
                }

                // The conversation is hydrated only once per wrapper, before the composer text is
                // read.
                if (!wrapper.HasHydratedConversation)
                {
                    await InitializePaneConversationAsync(wrapper).ConfigureAwait(false);
                }

                var text = await source.GetComposerTextAsync().ConfigureAwait(true);
                // Blank or whitespace-only composer text sends nothing.
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                API.Logger?.Info("Task-pane send-message requested. Characters={0}.", text.Length);

                // The visible text is first set to the trimmed input and is rebuilt later once the
                // snapshot state is known.
                var userTurn = new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.UserMessage,
                    VisibleText = text.Trim()
                };

                await RunExclusivePaneOperationAsync(
                    source,
                    wrapper,
                    "send-message",
                    async cancellationToken =>
                    {
                        // The result starts as the owner-timeout result, so when the provider call
                        // fails or throws, the code below still has a result to show in the pane.
                        var result = GetOwnerTimeoutResult();
                        FreeformActionPreview approvedActionPreview = null;
                        PendingResource[] pendingResources = null;
                        var clipboardResourcesAppended = false;
                        CamvasPane.CamvasAction camvasAction = null;
                        try
                        {
                            CamvasPane.CamvasCaptureResult camvasCapture = null;
                            // A prewarmed snapshot is only drained when the wrapper has none yet
                            // and the prewarm toggle is on. A failure in the prewarm task is
                            // logged and swallowed so the send continues.
                            if (!wrapper.HasCamvasSnapshot && CamvasPane.CamvasAutoCaptureConfig.IsEventToggleOn("CamvasPrewarm"))
                            {
                                if (PendingCamvasPrewarm != null)
                                {
                                    try
                                    {
                                        await PendingCamvasPrewarm.ConfigureAwait(false);
                                    }
                                    catch (Exception ex)
                                    {
                                        API.Logger?.Info("Camvas prewarm awaited failure swallowed: {0}", ex.Message);
                                    }
                                }
                                camvasCapture = TryDrainCamvasSnapshotForSend(wrapper);
                            }
                            // When no prewarmed snapshot was drained, a live capture is tried
                            // instead. It may still return null, and every use below handles that.
                            if (camvasCapture == null)
                            {
                                camvasCapture = await TryCaptureCamvasForSendAsync(source, wrapper).ConfigureAwait(false);
                            }

                            userTurn.ViewportContext = camvasCapture?.ViewportContext;
                            userTurn.ActivityTreeText = camvasCapture?.ActivityTreeText;
                            userTurn.ActivityLogText = camvasCapture?.ActivityLogText;
                            // The snapshot counts as attached when any text section is meaningful
                            // or the screenshot has at least one byte. For example, an empty
                            // viewport with a non-empty activity log still counts.
                            var hasCamvasSnapshot = camvasCapture != null && (
                                CamvasPane.CamvasSectionGuard.IsMeaningful(camvasCapture.ViewportContext) ||
                                CamvasPane.CamvasSectionGuard.IsMeaningful(camvasCapture.ActivityTreeText) ||
                                CamvasPane.CamvasSectionGuard.IsMeaningful(camvasCapture.ActivityLogText) ||
                                (camvasCapture.ScreenshotBytes != null && camvasCapture.ScreenshotBytes.Length > 0));
                            userTurn.HiddenCamvasAttached = hasCamvasSnapshot;
                            // Unlike the flag above, this is set only by a non-empty screenshot;
                            // meaningful text sections alone leave it false.
                            userTurn.HiddenScreenshotAttached = camvasCapture != null &&
                                camvasCapture.ScreenshotBytes != null &&
                                camvasCapture.ScreenshotBytes.Length > 0;

                            if (hasCamvasSnapshot)
                            {
                                try
                                {
                                    // A failed database save is logged and the turn is still sent,
                                    // just without persistence. The pane is only notified after
                                    // the save succeeds.
                                    await Task.Run(() => UpsertCamvasForConversationTurn(wrapper, userTurn), cancellationToken).ConfigureAwait(false);
                                    API.Logger?.Info(
                                        "Camvas snapshot persisted to DB. ConversationId={0}, Provider={1}.",
                                        wrapper.ConversationId,
                                        userTurn.ViewportContext == null ? "unknown" : userTurn.ViewportContext.ProviderName);
                                    await source.NotifyCamvasPersistedAsync(userTurn.ViewportContext).ConfigureAwait(false);
                                }
                                catch (Exception ex)
                                {
                                    API.Logger?.Warn(ex, "Task-pane camvas DB save failed. Turn will be sent without DB persistence.");
                                }
                            }
                            ScreenshotCaptureResult screenshotCapture = null;
                            // The screenshot result is only built when a capture exists and the
                            // screenshot toggle is on. Otherwise it stays null, and the provider
                            // call and the log treat that as "no capture".
                            if (camvasCapture != null && CamvasPane.CamvasAutoCaptureConfig.IsEventToggleOn("CamvasScreenshot"))
                            {
                                try
                                {
                                    screenshotCapture = new ScreenshotCaptureResult();
                                    var bytes = camvasCapture.ScreenshotBytes;
                                    if (bytes != null && bytes.Length > 0)
                                    {
                                        screenshotCapture.CaptureSucceeded = true;
                                        screenshotCapture.ImageWidth = camvasCapture.ScreenshotWidth;
                                        screenshotCapture.ImageHeight = camvasCapture.ScreenshotHeight;
                                        screenshotCapture.Bytes = bytes;
                                    }
                                    else
                                    {
                                        // With the toggle on but no bitmap, a result with a skip
                                        // reason is still produced, so CaptureSucceeded stays
                                        // false and the reason reaches the log.
                                        screenshotCapture.CaptureSkipReason = "No bitmap in camvas snapshot.";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    API.Logger?.Warn(ex, "Failed to wire camvas screenshot into USER turn.");
                                }
                            }
                            userTurn.PreferredModelId = GetPreferredModelIdOrNull();
                            // The visible text is rebuilt from the raw composer text together with
                            // the snapshot flag. A null result becomes an empty string so the turn
                            // never holds null visible text.
                            userTurn.VisibleText = BuildVisibleUserText(text, hasCamvasSnapshot) ?? string.Empty;

                            // Typed messages carry an empty hidden instruction, unlike suggested
                            // actions, which carry a structured payload.
                            userTurn.UserHiddenInstruction = string.Empty;

                            try
                            {
                                pendingResources = PromotePendingConversationResources(wrapper, userTurn);
                                API.Logger?.Info(
                                    "Staged {0} attached resource(s) for the upcoming USER turn.",
                                    pendingResources.Length);
                            }
                            catch (Exception ex)
                            {
                                // If staging fails, an empty array is used, so the readiness wait
                                // below is skipped and the send continues without attachments.
                                pendingResources = Array.Empty<PendingResource>();
                                API.Logger?.Warn(ex, "Failed to stage pending attached resources before provider execution.");
                            }

                            try
                            {
                                if (pendingResources != null && pendingResources.Length > 0)
                                {
                                    var outcome = await WaitForPendingResourcesReadyAsync(
                                            source,
                                            wrapper,
                                            pendingResources,
                                            cancellationToken)
                                        .ConfigureAwait(false);
                                    if (outcome.Cancelled)
                                    {
                                        API.Logger?.Info(
                                            "Send aborted during attachment readiness wait. {0} resource(s) dropped.",
                                            pendingResources.Length);
                                        // Cancelling during the attachment wait ends the operation
                                        // here. The turn is neither sent to the provider nor
                                        // finalized.
                                        return;
                                    }
                                    if (outcome.PayloadJson != null)
                                    {
                                        userTurn.PendingResourcesPayload = outcome.PayloadJson;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                API.Logger?.Warn(ex, "Failed to apply attachment readiness outcome to the USER turn.");
                            }

                            try
                            {
                                await ApplyScreenshotToComposerConversationTurnAsync(
                                        wrapper,
                                        userTurn,
                                        screenshotCapture,
                                        cancellationToken)
                                    .ConfigureAwait(false);
                                // The screenshot consent flag is cleared only when staging the
                                // screenshot succeeds.
                                needsScreenshotConsent = false;
                            }
                            catch (Exception ex)
                            {
                                API.Logger?.Warn(ex, "Failed to stage screenshot metadata for the Task Pane preview after pane adoption.");
                            }

                            // The approved preview is read once, and the same instance is used for
                            // the context injection, the attachment rules and every handler below.
                            approvedActionPreview = wrapper.ApprovedActionPreview;
                            await InjectActivityLogContextForFreeformTurnAsync(
                                    wrapper,
                                    userTurn,
                                    approvedActionPreview,
                                    cancellationToken)
                                .ConfigureAwait(false);

                            try
                            {
                                // The array may be replaced here. The flag records whether any
                                // resources were present after appending, and the CRUD preview
                                // handlers below receive it.
                                pendingResources = AppendPendingResourcesForNextTurn(wrapper, userTurn, pendingResources);
                                clipboardResourcesAppended = pendingResources != null && pendingResources.Length > 0;
                            }
                            catch (Exception ex)
                            {
                                API.Logger?.Warn(ex, "Failed to append clipboard resources before provider execution.");
                            }

                            API.Logger?.Info(
                                "Persisted USER turn with content. Conversation ID={0}, TurnPublicId={1}, Text={2}, " +
                                "ScreenshotCaptureOk={3}, ScreenshotProvider={4}, PayloadMimeType={5}, " +
                                "PayloadDataPresent={6}, PayloadDataLength={7}, PayloadSkipReason={8}, " +
                                "EventPayloadHasScreenshot={9}.",
                                wrapper.ConversationId,
                                userTurn.PublicId,
                                userTurn.VisibleText ?? string.Empty,
                                hasCamvasSnapshot,
                                screenshotCapture != null ? (screenshotCapture.ProviderName ?? string.Empty) : "(no capture)",
                                screenshotCapture != null ? (screenshotCapture.MimeType ?? string.Empty) : "(no capture)",
                                screenshotCapture != null ? (screenshotCapture.Bytes != null && screenshotCapture.Bytes.Length > 0) : false,
                                screenshotCapture != null && screenshotCapture.Bytes != null ? screenshotCapture.Bytes.Length : 0,
                                screenshotCapture != null ? (screenshotCapture.CaptureSkipReason ?? string.Empty) : "(no capture)",
                                screenshotCapture != null && screenshotCapture.Bytes != null && screenshotCapture.Bytes.Length > 0);

                            var runtimeCache = GetCurrentRuntimeCache();
                            var settings = runtimeCache.Settings.Values.ToDictionary(entry => entry.Key, entry => entry.Value);
                            var locale = addin.ResolveCurrentLocale();

                            // The conversation id is formatted with the invariant culture so the
                            // provider receives the same text whatever the user's locale.
                            var providerTask = Task.Run(() => addin.ProcessUserMessage(
                                userTurn.UserHiddenInstruction,
                                locale,
                                settings,
                                userTurn.PreferredModelId,
                                screenshotCapture,
                                wrapper.ConversationId.ToString(CultureInfo.InvariantCulture),
                                wrapper.EditorToken));
                            result = await AwaitProviderTaskWithTimeoutAsync(providerTask, cancellationToken).ConfigureAwait(false);
                        }
                        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            throw new OperationCanceledException(cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            API.Logger?.Warn(ex, "The shared task-pane pipeline failed and will be reported in-pane.");
                        }

                        // The attachment rules are checked against the preferred model. The log
                        // entry below is written only when a local-file attachment was stripped.
                        var enforcedActionPreview = EnforceActiveMailItemAttachment(
                            userTurn.PreferredModelId,
                            approvedActionPreview,
                            out var ignoredLocalFileAttachment);

                        if (ignoredLocalFileAttachment)
                        {
                            var payloadForLog = MailItemPayloadFactory.CreateFromSuggestedAction(enforcedActionPreview);
                            API.Logger?.Info(
                                "LocalFileAttachment action was proposed by model '{0}' but the target model is no longer 'mailitem'. " +
                                "Attachment stripped from payload. ActionText='{1}', RecipientCount={2}, AttachmentCount={3}, " +
                                "AttachmentSource={4}, ResourceCount={5}.",
                                userTurn.PreferredModelId ?? "(none)",
                                enforcedActionPreview.ActionText ?? "(none)",
                                enforcedActionPreview.Recipients?.Count ?? 0,
                                (enforcedActionPreview.Attachment != null ? 1 : 0) + (enforcedActionPreview.Attachments?.Count ?? 0),
                                payloadForLog.Attachment?.Source ?? "(none)",
                                payloadForLog.Resources?.Count ?? 0);
                        }

                        // A true return means the preview type was recognized. Only the out flag
                        // finalizes and ends the turn; otherwise control falls through to the next
                        // handler. The handlers are tried in order, and the first one that handles
                        // the result wins.
                        if (TryHandleFreeformMailboxCrudPreview(
                                source,
                                wrapper,
                                userTurn,
                                result,
                                approvedActionPreview,
                                clipboardResourcesAppended,
                                out var mailboxCrudHandled))
                        {
                            if (mailboxCrudHandled)
                            {
                                await FinalizeHandledTurnAsync(
                                    source,
                                    wrapper,
                                    userTurn,
                                    camvasInterruptedMessage: null,
                                    approvedActionPreview,
                                    logContext: result?.Action ?? "action-preview",
                                    cancellationToken: cancellationToken).ConfigureAwait(false);
                                return;
                            }
                        }

                        if (TryHandleFreeformCrudPreview(
                                source,
                                wrapper,
                                userTurn,
                                result,
                                approvedActionPreview,
                                clipboardResourcesAppended,
                                out var crudHandled))
                        {
                            if (crudHandled)
                            {
                                await FinalizeHandledTurnAsync(
                                    source,
                                    wrapper,
                                    userTurn,
                                    camvasInterruptedMessage: null,
                                    approvedActionPreview,
                                    logContext: result?.Action ?? "action-preview",
                                    cancellationToken: cancellationToken).ConfigureAwait(false);
                                return;
                            }
                        }

                        // The || short-circuits, so the signature preview is not tried once the
                        // rule-insert preview has handled the result.
                        var composerActionHandled = TryHandleFreeformRuleInsertPreview(
                                source,
                                wrapper,
                                result,
                                approvedActionPreview)
                            || TryHandleFreeformSignatureAddPreview(
                                source,
                                wrapper,
                                result,
                                approvedActionPreview);
                        if (composerActionHandled)
                        {
                            await FinalizeHandledTurnAsync(
                                source,
                                wrapper,
                                userTurn,
                                camvasInterruptedMessage: null,
                                approvedActionPreview,
                                logContext: result?.Action ?? "action-preview",
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                            return;
                        }

                        if (TryHandleFreeformNavigateMailboxPreview(
                                source,
                                wrapper,
                                userTurn,
                                result,
                                approvedActionPreview))
                        {
                            await FinalizeHandledTurnAsync(
                                source,
                                wrapper,
                                userTurn,
                                camvasInterruptedMessage: null,
                                approvedActionPreview,
                                logContext: result?.Action ?? "action-preview",
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                            return;
                        }

                        if (TryHandleFreeformPolicyCrudPreview(
                                source,
                                wrapper,
                                userTurn,
                                result,
                                approvedActionPreview))
                        {
                            await FinalizeHandledTurnAsync(
                                source,
                                wrapper,
                                userTurn,
                                camvasInterruptedMessage: null,
                                approvedActionPreview,
                                logContext: result?.Action ?? "action-preview",
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                            return;
                        }

                        // This is the fallback when no preview handler took the result. The camvas
                        // action is applied after the pane result, and its interrupted message is
                        // passed on to finalization.
                        await ApplyPaneResultAsync(source, wrapper, userTurn, result).ConfigureAwait(false);
                        camvasAction = ApplyInstructableCamvas(source, wrapper, result);
                        await FinalizeHandledTurnAsync(
                            source,
                            wrapper,
                            userTurn,
                            camvasInterruptedMessage: camvasAction?.InterruptedMessage,
                            approvedActionPreview,
                            logContext: result?.Action ?? camvasAction?.Operation ?? "send",
                            cancellationToken: cancellationToken).ConfigureAwait(false);
                    }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged, and the pane output is left as it is.
                API.Logger?.Info("Task-pane send-message was canceled before completion.");
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Task-pane send-message failed.");
                // Other failures replace the assistant output with a short explanation, with the
                // exception message in a code span.
                await source.SetAssistantMarkdownAsync(
                    $"I couldn't complete that request because the provider call failed.{Environment.NewLine}{Environment.NewLine}`{ex.Message ?? "Unknown error."}`").ConfigureAwait(true);
            }
        }
#endif
    }
}
