/*
 * Turns an agent tool call into an Outlook mail draft, which is either a new message or a reply,
 * reply-all or forward of a source mail. The draft is displayed, filled with generated Markdown
 * content, given extra recipients and reported back as JSON. ExecuteAsync maps the tool name to a
 * compose kind and parses the arguments, then hands ExecuteCore to API.InvokeOnUiThread and turns
 * any exception into a failure result. ExecuteCore finds the source mail by entry ID or from the
 * active window or selection, creates and shows the draft, and then edits it in a fixed order:
 * Sent Items recipient corrections, body insertion, subject override, added recipients,
 * resolution. Most COM objects are released in finally blocks, and mail items returned by the
 * lookup helpers become the caller's to release.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn
{
    namespace Outlook
    {
        using Outlook = Microsoft.Office.Interop.Outlook;

        /// <summary>
        /// Holds no fields. Every helper is static, and all per-call state lives in the request and
        /// result objects built for each call.
        /// </summary>
        internal sealed class ComposeMailDraftToolExecutor : IAgentToolExecutor
        {
            /// <summary>
            /// Every path that returns gives an already completed task. A cancelled token and a
            /// null tool call are thrown rather than returned as failure results.
            /// </summary>
            public Task<AgentToolResult> ExecuteAsync(
                AgentToolCall toolCall,
                AgentToolExecutionContext executionContext,
                CancellationToken cancellationToken)
            {
                // Cancellation is checked only here, before any work, so a cancellation requested
                // after this point does not stop the draft from being created.
                cancellationToken.ThrowIfCancellationRequested();

                if (toolCall == null)
                    throw new ArgumentNullException(nameof(toolCall));

                ComposeMailDraftKind composeKind;
                // Unknown tool names are rejected before any argument parsing or Outlook access.
                if (!TryGetComposeKind(toolCall.Tool, out composeKind))
                    return Task.FromResult(CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports Outlook draft composition tools."));

                ComposeMailDraftRequest request;
                string validationMessage;
                // A validation failure returns the specific message from TryParseRequest as the
                // error output, while the summary stays generic.
                if (!TryParseRequest(composeKind, toolCall.Arguments, out request, out validationMessage))
                    return Task.FromResult(CreateFailure(toolCall, "Draft creation request was invalid.", validationMessage));

                try
                {
                    // ExecuteCore is passed to API.InvokeOnUiThread under the label
                    // "ComposeMailDraft", and its return value becomes the success payload.
                    ComposeMailDraftExecutionResult execution = API.InvokeOnUiThread(
                        () => ExecuteCore(composeKind, request),
                        "ComposeMailDraft");
                    // The success payload is snake_case JSON. compose_kind is the lower-cased enum
                    // name, so ReplyAll yields "replyall", and entry_id or inspector_handle are
                    // null when Outlook did not expose them.
                    return Task.FromResult(new AgentToolResult
                    {
                        CallId = toolCall.CallId,
                        Tool = toolCall.Tool,
                        Success = true,
                        ResultSummary = execution.ResultSummary,
                        OutputText = JsonSerialization.Serialize(new
                        {
                            ok = true,
                            compose_kind = composeKind.ToString().ToLowerInvariant(),
                            subject = execution.Subject,
                            entry_id = execution.EntryId,
                            inspector_handle = execution.InspectorHandle,
                            source_entry_id = execution.SourceEntryId,
                            ignored_arguments = execution.IgnoredArguments,
                            notes = execution.Notes
                        })
                    });
                }
                catch (Exception ex)
                {
                    // Any exception from the Outlook work, including the InvalidOperationException
                    // messages raised by the helpers, is logged and returned as a failure whose
                    // summary and error text both carry the exception message.
                    API.Logger?.Error(ex, "Outlook draft composition failed for tool '{0}'.", toolCall.Tool);
                    return Task.FromResult(CreateFailure(toolCall, "Draft creation failed: " + ex.Message, ex.Message));
                }
            }

            /// <summary>
            /// Does the Outlook work for one call and returns the facts reported back to the agent.
            /// It throws on any blocking problem, and ExecuteAsync converts that into a failure
            /// result.
            /// </summary>
            private static ComposeMailDraftExecutionResult ExecuteCore(
                ComposeMailDraftKind composeKind,
                ComposeMailDraftRequest request)
            {
                // Both mail items are declared outside the try so the finally block can release
                // whatever was obtained, even when a later step throws.
                Outlook.MailItem sourceMail = null;
                Outlook.MailItem draft = null;

                try
                {
                    Outlook.Application application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
                    // SourceEntryId is echoed exactly as the caller sent it, untrimmed. This holds
                    // even when the value is ignored or treated as a placeholder.
                    ComposeMailDraftExecutionResult execution = new ComposeMailDraftExecutionResult
                    {
                        SourceEntryId = request.SourceEntryId
                    };

                    if (composeKind == ComposeMailDraftKind.NewEmail)
                    {
                        // A new message has no source, so a supplied source_entry_id is not an
                        // error. It is recorded in ignored_arguments and notes so the agent can
                        // see it had no effect.
                        if (!string.IsNullOrWhiteSpace(request.SourceEntryId))
                        {
                            string ignoredReason = "source_entry_id was ignored for create_email_draft.";
                            execution.IgnoredArguments.Add("source_entry_id");
                            execution.Notes.Add(ignoredReason);
                            API.Logger?.Info(ignoredReason + " Value={0}.", request.SourceEntryId);
                        }
                    }
                    else
                    {
                        API.Logger?.Info(
                            "ComposeMailDraft resolving source item. ComposeKind={0}, SourceEntryIdPresent={1}.",
                            composeKind,
                            !string.IsNullOrWhiteSpace(request.SourceEntryId));
                        // Resolves the source by entry ID, or from the active window or selection
                        // when no ID or only a placeholder was given. Throws if nothing suitable
                        // is found.
                        sourceMail = GetSourceMailItem(application, request.SourceEntryId);
                        // Refuses to reply to or forward an item that is itself an unsent draft,
                        // and does so before any new draft is created.
                        EnsureSourceSupportsFreshCompose(composeKind, sourceMail, request.SourceEntryId);
                    }

                    API.Logger?.Info(
                        "ComposeMailDraft creating draft. ComposeKind={0}.",
                        composeKind);
                    // A null draft becomes an exception here so the later steps can dereference it
                    // without further checks.
                    draft = CreateDraft(application, composeKind, sourceMail);
                    if (draft == null)
                        throw new InvalidOperationException("Outlook did not return a draft item.");

                    // The format is read through SafeGet so a failing property read affects only
                    // the log line, not the draft.
                    Outlook.OlBodyFormat initialBodyFormat = SafeGet(() => draft.BodyFormat);
                    API.Logger?.Info(
                        "ComposeMailDraft draft created. ComposeKind={0}, InitialBodyFormat={1}, Subject='{2}'.",
                        composeKind,
                        initialBodyFormat,
                        SafeGet(() => draft.Subject) ?? string.Empty);

                    // Only new messages are switched from plain text to HTML, and only before
                    // Display. Reply and forward drafts keep whatever format Outlook gave them.
                    if (composeKind == ComposeMailDraftKind.NewEmail &&
                        draft.BodyFormat == Outlook.OlBodyFormat.olFormatPlain)
                    {
                        API.Logger?.Info("ComposeMailDraft converting new draft body format from Plain to HTML before display.");
                        draft.BodyFormat = Outlook.OlBodyFormat.olFormatHTML;
                    }

                    API.Logger?.Info(
                        "ComposeMailDraft displaying draft window. ComposeKind={0}.",
                        composeKind);
                    // Display(false) opens the draft in a non-modal window. Every later edit
                    // (recipient corrections, body, subject, added recipients) is applied to a
                    // draft that is already on screen.
                    draft.Display(false);
                    API.Logger?.Info(
                        "ComposeMailDraft displayed draft window. ComposeKind={0}, PostDisplayBodyFormat={1}.",
                        composeKind,
                        SafeGet(() => draft.BodyFormat));

                    API.Logger?.Info(
                        "ComposeMailDraft applying Sent Items recipient corrections if needed. ComposeKind={0}.",
                        composeKind);
                    // Acts only for Reply drafts whose source sits in the default Sent Items
                    // folder; otherwise it returns without touching the draft.
                    ApplySentItemsRecipientCorrections(application, composeKind, sourceMail, draft, execution);

                    // The body is optional only for new messages, because TryParseRequest already
                    // rejected reply, reply-all and forward calls without body_markdown.
                    if (!string.IsNullOrWhiteSpace(request.BodyMarkdown))
                    {
                        API.Logger?.Info(
                            "ComposeMailDraft inserting generated content. ComposeKind={0}, BodyMarkdownLength={1}.",
                            composeKind,
                            request.BodyMarkdown?.Length ?? 0);
                        // Hands the raw Markdown text to DraftBodyEditor, which does all body
                        // editing.
                        InsertGeneratedContent(draft, request.BodyMarkdown);
                        API.Logger?.Info(
                            "ComposeMailDraft inserted generated content. ComposeKind={0}.",
                            composeKind);
                    }
                    else
                    {
                        API.Logger?.Info(
                            "ComposeMailDraft skipped generated content insertion because no body_markdown was provided. ComposeKind={0}.",
                            composeKind);
                    }

                    // Applied after body insertion, so an explicit subject replaces the one
                    // Outlook generated for the draft. A whitespace-only subject leaves the
                    // draft's subject unchanged.
                    if (!string.IsNullOrWhiteSpace(request.Subject))
                    {
                        API.Logger?.Info(
                            "ComposeMailDraft applying explicit subject override. ComposeKind={0}.",
                            composeKind);
                        draft.Subject = request.Subject.Trim();
                    }

                    API.Logger?.Info(
                        "ComposeMailDraft adding recipients. To={0}, Cc={1}, Bcc={2}.",
                        request.ToAdd?.Count ?? 0,
                        request.CcAdd?.Count ?? 0,
                        request.BccAdd?.Count ?? 0);
                    // Requested recipients are added to those the draft already has, including any
                    // Outlook filled in for replies and any Sent Items corrections. Nothing here
                    // removes or de-duplicates them.
                    AddRecipients(draft, request.ToAdd, Outlook.OlMailRecipientType.olTo);
                    AddRecipients(draft, request.CcAdd, Outlook.OlMailRecipientType.olCC);
                    AddRecipients(draft, request.BccAdd, Outlook.OlMailRecipientType.olBCC);
                    // ResolveAll runs once, after all three lists are added. Its result is not
                    // checked, so unresolved names stay in the draft without failing the call.
                    draft.Recipients.ResolveAll();
                    API.Logger?.Info("ComposeMailDraft recipients resolved.");

                    // EntryID is read through SafeGet, so a draft without one reports null rather
                    // than failing.
                    execution.EntryId = SafeGet(() => draft.EntryID);
                    // Activation also returns the window handle. If it returns null, the handle is
                    // read again without activating the window.
                    execution.InspectorHandle = ActivateDisplayedInspector(draft, composeKind) ?? SafeGetInspectorHandle(draft);
                    execution.Subject = SafeGet(() => draft.Subject);
                    execution.ResultSummary = BuildResultSummary(composeKind);
                    return execution;
                }
                finally
                {
                    // Both wrappers are released whether the method returns or throws.
                    ReleaseComObject(draft);
                    ReleaseComObject(sourceMail);
                }
            }

            /// <summary>
            /// For a reply to the user's own sent message, replaces the draft's recipients with the
            /// original message's other recipients. Example: a sent mail To self, A and B, CC C
            /// gives a reply draft addressed To A and B only.
            /// </summary>
            private static void ApplySentItemsRecipientCorrections(
                Outlook.Application application,
                ComposeMailDraftKind composeKind,
                Outlook.MailItem source,
                Outlook.MailItem draft,
                ComposeMailDraftExecutionResult execution)
            {
                // Null inputs and non-Reply kinds are silent no-ops, so ReplyAll and Forward
                // drafts are never adjusted here.
                if (application == null || source == null || draft == null)
                    return;

                if (composeKind != ComposeMailDraftKind.Reply)
                    return;

                Outlook.NameSpace session = null;
                try
                {
                    session = application.Session;
                    // The folder check comes first so the recipient scan runs only for Sent Items
                    // sources.
                    if (!IsInDefaultSentItemsFolder(session, source))
                        return;

                    IReadOnlyList<string> originalRecipients = GetSentItemsReplyRecipients(session, source);
                    // When no other recipient can be identified, the draft keeps Outlook's own
                    // recipients instead of being left empty.
                    if (originalRecipients.Count == 0)
                        return;

                    // Clearing before adding replaces the recipients rather than merging them.
                    // Every recipient is added as To, whatever type it had originally.
                    ClearRecipients(draft);
                    AddRecipients(draft, originalRecipients, Outlook.OlMailRecipientType.olTo);
                    execution?.Notes.Add("Detected a Sent Items reply and replaced the default self-recipient with the original recipient list.");
                    API.Logger?.Info("Adjusted reply draft recipients for a Sent Items source message.");
                }
                finally
                {
                    ReleaseComObject(session);
                }
            }

            /// <summary>
            /// Maps the compose kind to the matching Outlook call. The reply and forward kinds
            /// return null without a source, which ExecuteCore turns into an error.
            /// </summary>
            private static Outlook.MailItem CreateDraft(
                Outlook.Application application,
                ComposeMailDraftKind composeKind,
                Outlook.MailItem source)
            {
                switch (composeKind)
                {
                    case ComposeMailDraftKind.NewEmail:
                        // The CreateItem result is cast with as, so an unexpected item type also
                        // yields null.
                        return application.CreateItem(Outlook.OlItemType.olMailItem) as Outlook.MailItem;

                    case ComposeMailDraftKind.Reply:
                        if (source == null)
                            return null;
                        return source.Reply();

                    case ComposeMailDraftKind.ReplyAll:
                        if (source == null)
                            return null;
                        return source.ReplyAll();

                    case ComposeMailDraftKind.Forward:
                        if (source == null)
                            return null;
                        return source.Forward();

                    default:
                        throw new InvalidOperationException("Unsupported compose draft kind.");
                }
            }

            /// <summary>
            /// Lets a reply or forward proceed only when the source has been sent. Because Sent is
            /// read through SafeGet, a failed read counts as unsent and the call is refused.
            /// Example: replying to an open unsent draft throws with the "reply" wording, and with
            /// no source_entry_id the message names the current Outlook item.
            /// </summary>
            private static void EnsureSourceSupportsFreshCompose(
                ComposeMailDraftKind composeKind,
                Outlook.MailItem source,
                string sourceEntryId)
            {
                // New messages have no source, and a null source is left for CreateDraft to
                // report.
                if (composeKind == ComposeMailDraftKind.NewEmail || source == null)
                    return;

                bool isSentMessage = SafeGet(() => source.Sent);
                if (isSentMessage)
                    return;

                string sentenceVerb;
                switch (composeKind)
                {
                    case ComposeMailDraftKind.Reply:
                        sentenceVerb = "reply";
                        break;
                    case ComposeMailDraftKind.ReplyAll:
                        sentenceVerb = "reply-all";
                        break;
                    case ComposeMailDraftKind.Forward:
                        sentenceVerb = "forward";
                        break;
                    default:
                        sentenceVerb = "compose";
                        break;
                }

                // The wording depends on whether the source came from an explicit entry ID or from
                // the current window or selection.
                string sourceDescription = string.IsNullOrWhiteSpace(sourceEntryId)
                    ? "the current Outlook item"
                    : "the requested source Outlook item";

                throw new InvalidOperationException(
                    "Cannot create a fresh " + sentenceVerb + " draft because " + sourceDescription +
                    " is already an unsent draft. Use edit_email_draft or replace_email_draft to revise the active draft instead.");
            }

            /// <summary>
            /// Passes the draft and the Markdown straight to
            /// DraftBodyEditor.InsertGeneratedContent; no formatting happens in this class.
            /// </summary>
            private static void InsertGeneratedContent(Outlook.MailItem draft, string bodyMarkdown)
            {
                DraftBodyEditor.InsertGeneratedContent(draft, bodyMarkdown);
            }

            /// <summary>
            /// Fallback handle lookup used when activation gave no handle. Returns null when there
            /// is no inspector or the handle is zero. Errors from GetWindowHandle are not caught
            /// here, so they reach ExecuteCore's caller.
            /// </summary>
            private static long? SafeGetInspectorHandle(Outlook.MailItem draft)
            {
                Outlook.Inspector inspector = draft?.GetInspector;
                if (inspector == null)
                    return null;

                System.IntPtr handle = OutlookWindowInterop.GetWindowHandle(inspector);
                // A zero handle means no window was found and is reported as null.
                return handle != System.IntPtr.Zero ? handle.ToInt64() : (long?)null;
            }

            /// <summary>
            /// Brings the draft's window to the front and returns its handle as a long. Handle
            /// lookup errors are swallowed so activation is still tried. If Activate itself throws,
            /// null is returned even when a handle was already read.
            /// </summary>
            private static long? ActivateDisplayedInspector(
                Outlook.MailItem draft,
                ComposeMailDraftKind composeKind)
            {
                // No inspector means nothing to activate. The null return makes ExecuteCore try
                // SafeGetInspectorHandle, which also finds no inspector.
                Outlook.Inspector inspector = draft?.GetInspector;
                if (inspector == null)
                {
                    API.Logger?.Warn(
                        "ComposeMailDraft could not activate the displayed inspector because Outlook did not expose one. ComposeKind={0}.",
                        composeKind);
                    return null;
                }

                try
                {
                    long? inspectorHandle = null;
                    try
                    {
                        System.IntPtr handle = OutlookWindowInterop.GetWindowHandle(inspector);
                        if (handle != System.IntPtr.Zero)
                            inspectorHandle = handle.ToInt64();
                    }
                    catch
                    {
                    }

                    inspector.Activate();
                    API.Logger?.Info(
                        "ComposeMailDraft activated displayed inspector. ComposeKind={0}, InspectorHandle={1}.",
                        composeKind,
                        inspectorHandle?.ToString() ?? string.Empty);
                    return inspectorHandle;
                }
                catch (Exception ex)
                {
                    API.Logger?.Warn(
                        ex,
                        "ComposeMailDraft failed to activate the displayed inspector. ComposeKind={0}.",
                        composeKind);
                    return null;
                }
            }

            /// <summary>
            /// Chooses the source mail. A trimmed, non-placeholder entry ID is looked up directly,
            /// and a failed lookup throws rather than falling back. A missing, blank or placeholder
            /// ID falls back to the current item.
            /// </summary>
            private static Outlook.MailItem GetSourceMailItem(
                Outlook.Application application,
                string sourceEntryId)
            {
                if (!string.IsNullOrWhiteSpace(sourceEntryId))
                {
                    string normalizedSourceEntryId = sourceEntryId.Trim();
                    if (!IsPlaceholderSourceEntryId(normalizedSourceEntryId))
                        return GetMailItemByEntryId(application, normalizedSourceEntryId);

                    API.Logger?.Warn(
                        "Ignoring placeholder source_entry_id on draft request and falling back to the current item. SourceEntryId={0}.",
                        normalizedSourceEntryId);
                }

                return GetCurrentMailItem(application);
            }

            /// <summary>
            /// Treats two shapes as placeholders: the fixed literal, compared case-insensitively,
            /// and a string made only of '0' characters. Example: "0000" is a placeholder, "00A0"
            /// is not, and a blank string returns false.
            /// </summary>
            private static bool IsPlaceholderSourceEntryId(string sourceEntryId)
            {
                if (string.IsNullOrWhiteSpace(sourceEntryId))
                    return false;

                string normalized = sourceEntryId.Trim();
                if (string.Equals(normalized, "00000000ABCDEF", StringComparison.OrdinalIgnoreCase))
                    return true;

                // Any character other than '0' ends the scan with false.
                for (int i = 0; i < normalized.Length; i++)
                {
                    if (normalized[i] != '0')
                        return false;
                }

                return normalized.Length > 0;
            }

            /// <summary>
            /// Looks the entry ID up in the current session and returns the item only if it is a
            /// mail item. The returned item is not released here, so the caller owns it. Lookup
            /// failures from COM or reflection are rewrapped with a message naming source_entry_id.
            /// </summary>
            private static Outlook.MailItem GetMailItemByEntryId(
                Outlook.Application application,
                string sourceEntryId)
            {
                Outlook.NameSpace session = null;
                object rawSourceItem = null;
                try
                {
                    session = application?.Session;
                    if (session == null)
                        throw new InvalidOperationException("Outlook session is not available.");

                    rawSourceItem = session.GetItemFromID(sourceEntryId);
                    // An item of another kind, such as an appointment or contact, is released in
                    // finally and reported as an error.
                    if (rawSourceItem is Outlook.MailItem mailItem)
                        return mailItem;

                    throw new InvalidOperationException("The supplied source_entry_id did not resolve to a mail item.");
                }
                catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
                {
                    throw new InvalidOperationException(
                        "The supplied source_entry_id could not be resolved in the current Outlook session.",
                        ex.InnerException);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    throw new InvalidOperationException(
                        "The supplied source_entry_id could not be resolved in the current Outlook session.",
                        ex);
                }
                finally
                {
                    // The session wrapper is released on every path. The raw item is released only
                    // when it is not being returned as a mail item.
                    ReleaseComObject(session);
                    if (!(rawSourceItem is Outlook.MailItem))
                        ReleaseComObject(rawSourceItem);
                }
            }

            /// <summary>
            /// Prefers the mail open in the active inspector window; otherwise it uses the active
            /// explorer's selection. Throws when nothing is selected or the chosen item is not
            /// mail. A returned mail item is left for the caller to release.
            /// </summary>
            private static Outlook.MailItem GetCurrentMailItem(Outlook.Application application)
            {
                Outlook.Explorer explorer = null;
                Outlook.Selection selection = null;
                object rawSelectedItem = null;

                try
                {
                    Outlook.Inspector activeInspector = application.ActiveInspector();
                    if (activeInspector?.CurrentItem is Outlook.MailItem inspectorMail)
                        return inspectorMail;

                    explorer = application.ActiveExplorer();
                    selection = explorer?.Selection;
                    if (selection == null || selection.Count <= 0)
                        throw new InvalidOperationException("No selected mail item is available.");

                    // Outlook collections are 1-based, so index 1 is the first selected item; any
                    // further selected items are ignored.
                    rawSelectedItem = selection[1];
                    if (rawSelectedItem is Outlook.MailItem selectedMail)
                        return selectedMail;

                    throw new InvalidOperationException("The current Outlook item is not a mail item.");
                }
                finally
                {
                    ReleaseComObject(selection);
                    ReleaseComObject(explorer);
                    if (!(rawSelectedItem is Outlook.MailItem))
                        ReleaseComObject(rawSelectedItem);
                }
            }

            /// <summary>
            /// Adds each non-blank, trimmed entry as a recipient of the given type, and does
            /// nothing for a null or empty list. Each Recipient wrapper is released right after its
            /// Type is set. Entries are not resolved or de-duplicated here.
            /// </summary>
            private static void AddRecipients(
                Outlook.MailItem draft,
                IReadOnlyList<string> recipients,
                Outlook.OlMailRecipientType type)
            {
                if (draft == null || recipients == null || recipients.Count == 0)
                    return;

                for (int i = 0; i < recipients.Count; i++)
                {
                    string recipient = recipients[i];
                    if (string.IsNullOrWhiteSpace(recipient))
                        continue;

                    Outlook.Recipient outlookRecipient = null;
                    try
                    {
                        outlookRecipient = draft.Recipients.Add(recipient.Trim());
                        if (outlookRecipient != null)
                            outlookRecipient.Type = (int)type;
                    }
                    finally
                    {
                        ReleaseComObject(outlookRecipient);
                    }
                }
            }

            /// <summary>
            /// Compares the source's parent folder with the default Sent Items folder by entry ID,
            /// using CompareEntryIDs rather than string equality. Any missing ID or thrown error
            /// yields false, so a doubtful case leaves the reply draft unchanged.
            /// </summary>
            private static bool IsInDefaultSentItemsFolder(Outlook.NameSpace session, Outlook.MailItem source)
            {
                Outlook.MAPIFolder sourceParent = null;
                Outlook.MAPIFolder sentItemsFolder = null;
                try
                {
                    if (session == null || source == null)
                        return false;

                    // Parent is cast with as. A non-folder parent becomes null, its EntryID read
                    // fails inside SafeGet, and the check returns false.
                    sourceParent = source.Parent as Outlook.MAPIFolder;
                    sentItemsFolder = session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail);

                    string sourceParentEntryId = SafeGet(() => sourceParent.EntryID);
                    string sentItemsEntryId = SafeGet(() => sentItemsFolder.EntryID);

                    if (string.IsNullOrWhiteSpace(sourceParentEntryId) || string.IsNullOrWhiteSpace(sentItemsEntryId))
                        return false;

                    return session.CompareEntryIDs(sourceParentEntryId, sentItemsEntryId);
                }
                catch
                {
                    return false;
                }
                finally
                {
                    ReleaseComObject(sentItemsFolder);
                    ReleaseComObject(sourceParent);
                }
            }

            /// <summary>
            /// Collects identifiers of the source's recipients other than the current user into two
            /// case-insensitive sets. To recipients win: if any exist, only they are returned;
            /// otherwise every remaining recipient, whether CC or BCC. Example: To self and A, CC B
            /// gives [A], while To self, CC B gives [B].
            /// </summary>
            private static IReadOnlyList<string> GetSentItemsReplyRecipients(
                Outlook.NameSpace session,
                Outlook.MailItem source)
            {
                HashSet<string> toRecipients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> allRecipients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Outlook.Recipients outlookRecipients = null;

                try
                {
                    outlookRecipients = source?.Recipients;
                    int count = outlookRecipients?.Count ?? 0;
                    // Outlook's Recipients collection is 1-based, so the loop runs from 1 to Count
                    // inclusive.
                    for (int i = 1; i <= count; i++)
                    {
                        Outlook.Recipient recipient = null;
                        try
                        {
                            recipient = outlookRecipients[i];
                            if (recipient == null)
                                continue;

                            if (IsCurrentUserRecipient(session, recipient))
                                continue;

                            string identifier = GetBestRecipientIdentifier(recipient);
                            if (string.IsNullOrWhiteSpace(identifier))
                                continue;

                            // The identifier is added to the all set before the type check, so CC
                            // and BCC entries are available for the fallback.
                            allRecipients.Add(identifier);

                            // A failed Type read gives 0, which is not olTo, so such a recipient
                            // counts only toward the fallback list.
                            int recipientType = SafeGet(() => recipient.Type);
                            if (recipientType == (int)Outlook.OlMailRecipientType.olTo)
                                toRecipients.Add(identifier);
                        }
                        finally
                        {
                            ReleaseComObject(recipient);
                        }
                    }
                }
                finally
                {
                    ReleaseComObject(outlookRecipients);
                }

                // Both sets are hash sets, so the order of the returned list is not defined.
                if (toRecipients.Count > 0)
                    return new List<string>(toRecipients);

                return new List<string>(allRecipients);
            }

            /// <summary>
            /// Deletes every recipient from the draft, releasing each wrapper and then the
            /// collection.
            /// </summary>
            private static void ClearRecipients(Outlook.MailItem draft)
            {
                Outlook.Recipients recipients = null;
                try
                {
                    recipients = draft?.Recipients;
                    // Walks from Count down to 1 because each Delete shifts the later items down;
                    // a forward loop would skip every second recipient.
                    for (int i = recipients?.Count ?? 0; i >= 1; i--)
                    {
                        Outlook.Recipient recipient = null;
                        try
                        {
                            recipient = recipients[i];
                            if (recipient == null)
                                continue;

                            recipient.Delete();
                        }
                        finally
                        {
                            ReleaseComObject(recipient);
                        }
                    }
                }
                finally
                {
                    ReleaseComObject(recipients);
                }
            }

            /// <summary>
            /// Decides whether a recipient is the mailbox owner. Address-entry IDs are compared
            /// through CompareEntryIDs when both are readable; otherwise the best identifiers
            /// (SMTP, then address, then name) are compared ignoring case. Any exception yields
            /// false, which keeps the recipient in the list.
            /// </summary>
            private static bool IsCurrentUserRecipient(Outlook.NameSpace session, Outlook.Recipient recipient)
            {
                Outlook.Recipient currentUser = null;
                Outlook.AddressEntry currentUserAddressEntry = null;
                Outlook.AddressEntry recipientAddressEntry = null;

                try
                {
                    if (session == null || recipient == null)
                        return false;

                    currentUser = session.CurrentUser;
                    currentUserAddressEntry = currentUser?.AddressEntry;
                    recipientAddressEntry = recipient.AddressEntry;

                    string currentUserEntryId = SafeGet(() => currentUserAddressEntry.ID);
                    string recipientEntryId = SafeGet(() => recipientAddressEntry.ID);

                    if (!string.IsNullOrWhiteSpace(currentUserEntryId) && !string.IsNullOrWhiteSpace(recipientEntryId))
                        return session.CompareEntryIDs(currentUserEntryId, recipientEntryId);

                    // On this fallback path both identifiers must be non-blank, so two unknown
                    // identities never count as a match.
                    string currentUserIdentifier = GetBestCurrentUserIdentifier(currentUser, currentUserAddressEntry);
                    string recipientIdentifier = GetBestRecipientIdentifier(recipient);
                    return !string.IsNullOrWhiteSpace(currentUserIdentifier) &&
                           !string.IsNullOrWhiteSpace(recipientIdentifier) &&
                           string.Equals(currentUserIdentifier, recipientIdentifier, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
                finally
                {
                    ReleaseComObject(recipientAddressEntry);
                    ReleaseComObject(currentUserAddressEntry);
                    ReleaseComObject(currentUser);
                }
            }

            /// <summary>
            /// Returns the first non-blank value among primary SMTP address, address and display
            /// name, trimmed, or null when all are missing.
            /// </summary>
            private static string GetBestCurrentUserIdentifier(Outlook.Recipient currentUser, Outlook.AddressEntry currentUserAddressEntry)
            {
                string smtp = GetPrimarySmtpAddress(currentUserAddressEntry);
                if (!string.IsNullOrWhiteSpace(smtp))
                    return smtp;

                string address = SafeGet(() => currentUser.Address);
                if (!string.IsNullOrWhiteSpace(address))
                    return address.Trim();

                return SafeGet(() => currentUser.Name)?.Trim();
            }

            /// <summary>
            /// Uses the same preference order as for the current user, reading from the recipient
            /// and releasing its AddressEntry afterwards.
            /// </summary>
            private static string GetBestRecipientIdentifier(Outlook.Recipient recipient)
            {
                Outlook.AddressEntry addressEntry = null;
                try
                {
                    if (recipient == null)
                        return null;

                    addressEntry = recipient.AddressEntry;
                    string smtp = GetPrimarySmtpAddress(addressEntry);
                    if (!string.IsNullOrWhiteSpace(smtp))
                        return smtp;

                    string address = SafeGet(() => recipient.Address);
                    if (!string.IsNullOrWhiteSpace(address))
                        return address.Trim();

                    return SafeGet(() => recipient.Name)?.Trim();
                }
                finally
                {
                    ReleaseComObject(addressEntry);
                }
            }

            /// <summary>
            /// Returns the trimmed Exchange primary SMTP address. Returns null when the entry has
            /// no Exchange user, the value is blank, or any call fails.
            /// </summary>
            private static string GetPrimarySmtpAddress(Outlook.AddressEntry addressEntry)
            {
                Outlook.ExchangeUser exchangeUser = null;
                try
                {
                    if (addressEntry == null)
                        return null;

                    exchangeUser = addressEntry.GetExchangeUser();
                    string smtp = SafeGet(() => exchangeUser?.PrimarySmtpAddress);
                    return string.IsNullOrWhiteSpace(smtp) ? null : smtp.Trim();
                }
                catch
                {
                    return null;
                }
                finally
                {
                    ReleaseComObject(exchangeUser);
                }
            }

            /// <summary>
            /// Maps the four supported tool names, trimmed and matched case-sensitively, to a
            /// compose kind. Any other name, including null, returns false and leaves NewEmail as
            /// the out value.
            /// </summary>
            private static bool TryGetComposeKind(string toolName, out ComposeMailDraftKind composeKind)
            {
                composeKind = ComposeMailDraftKind.NewEmail;

                switch ((toolName ?? string.Empty).Trim())
                {
                    case "create_email_draft":
                        composeKind = ComposeMailDraftKind.NewEmail;
                        return true;
                    case "create_reply_draft":
                        composeKind = ComposeMailDraftKind.Reply;
                        return true;
                    case "create_reply_all_draft":
                        composeKind = ComposeMailDraftKind.ReplyAll;
                        return true;
                    case "create_forward_draft":
                        composeKind = ComposeMailDraftKind.Forward;
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Builds the request from the JSON arguments. String tokens are read as they are, and
            /// other token types fall back to their JSON text, so the number 5 becomes "5". Only
            /// reply, reply-all and forward require body_markdown, so a null arguments object for a
            /// new email gives an empty request.
            /// </summary>
            private static bool TryParseRequest(
                ComposeMailDraftKind composeKind,
                JObject arguments,
                out ComposeMailDraftRequest request,
                out string validationMessage)
            {
                request = null;
                validationMessage = null;

                string bodyMarkdown = arguments?["body_markdown"]?.Type == JTokenType.String ? arguments["body_markdown"].Value<string>() : arguments?["body_markdown"]?.ToString();
                if (composeKind != ComposeMailDraftKind.NewEmail && string.IsNullOrWhiteSpace(bodyMarkdown))
                {
                    validationMessage = "The draft creation tools require arguments.body_markdown as Markdown text to insert above the Outlook-generated content.";
                    return false;
                }

                request = new ComposeMailDraftRequest
                {
                    BodyMarkdown = bodyMarkdown,
                    Subject = arguments?["subject"]?.Type == JTokenType.String ? arguments["subject"].Value<string>() : arguments?["subject"]?.ToString(),
                    SourceEntryId = arguments?["source_entry_id"]?.Type == JTokenType.String ? arguments["source_entry_id"].Value<string>() : arguments?["source_entry_id"]?.ToString(),
                    ToAdd = ParseRecipientList(arguments?["to_add"]),
                    CcAdd = ParseRecipientList(arguments?["cc_add"]),
                    BccAdd = ParseRecipientList(arguments?["bcc_add"])
                };

                return true;
            }

            /// <summary>
            /// Accepts null, an array or a single value. Array items are taken whole, while a
            /// string is split on semicolons and line breaks of any style. Example: "A; B\r\nC"
            /// gives ["A", "B", "C"], but a comma-separated string stays one entry.
            /// </summary>
            private static List<string> ParseRecipientList(JToken token)
            {
                var recipients = new List<string>();
                if (token == null || token.Type == JTokenType.Null)
                    return recipients;

                if (token.Type == JTokenType.Array)
                {
                    // Each array element is added without further splitting, so ["A; B"] stays a
                    // single entry.
                    foreach (JToken item in token.Children())
                        AddRecipientValue(recipients, item?.ToString());

                    return recipients;
                }

                string raw = token.Type == JTokenType.String
                    ? token.Value<string>()
                    : token.ToString();
                if (string.IsNullOrWhiteSpace(raw))
                    return recipients;

                // CRLF and lone CR are first normalised to LF so one Split call handles every
                // line-break style.
                string[] parts = raw.Replace("\r\n", "\n").Replace('\r', '\n')
                    .Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                    AddRecipientValue(recipients, parts[i]);

                return recipients;
            }

            /// <summary>
            /// Skips blank values and trims the rest before adding them.
            /// </summary>
            private static void AddRecipientValue(List<string> recipients, string value)
            {
                if (recipients == null || string.IsNullOrWhiteSpace(value))
                    return;

                recipients.Add(value.Trim());
            }

            /// <summary>
            /// Builds the human-readable summary for a success result; the default branch is
            /// unreachable with the four current kinds.
            /// </summary>
            private static string BuildResultSummary(ComposeMailDraftKind composeKind)
            {
                switch (composeKind)
                {
                    case ComposeMailDraftKind.NewEmail:
                        return "Created and displayed a new Outlook draft.";
                    case ComposeMailDraftKind.Reply:
                        return "Created and displayed an Outlook reply draft.";
                    case ComposeMailDraftKind.ReplyAll:
                        return "Created and displayed an Outlook reply-all draft.";
                    case ComposeMailDraftKind.Forward:
                        return "Created and displayed an Outlook forward draft.";
                    default:
                        return "Created and displayed an Outlook draft.";
                }
            }

            /// <summary>
            /// Runs the getter and returns default(T) for a null getter or on any exception: null
            /// for strings, false for bool, and zero for int and enum values. Callers rely on this
            /// to treat failed reads as missing values.
            /// </summary>
            private static T SafeGet<T>(Func<T> getter)
            {
                try
                {
                    return getter == null ? default : getter();
                }
                catch
                {
                    return default;
                }
            }

            /// <summary>
            /// Releases one runtime-callable-wrapper reference on a COM object. Null and non-COM
            /// values are ignored and release errors are swallowed, so the method can be called
            /// from any finally block.
            /// </summary>
            private static void ReleaseComObject(object target)
            {
                if (target == null)
                    return;

                if (!System.Runtime.InteropServices.Marshal.IsComObject(target))
                    return;

                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(target);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Builds a failed result whose output is JSON with a single error field; toolCall may
            /// be null.
            /// </summary>
            private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string outputText)
            {
                return new AgentToolResult
                {
                    CallId = toolCall?.CallId,
                    Tool = toolCall?.Tool,
                    Success = false,
                    ResultSummary = summary,
                    OutputText = JsonSerialization.Serialize(new { error = outputText })
                };
            }

            /// <summary>
            /// Holds the parsed arguments for one call. After TryParseRequest the recipient lists
            /// are never null, while the strings may be null.
            /// </summary>
            private sealed class ComposeMailDraftRequest
            {
                public string BodyMarkdown { get; set; }

                public string Subject { get; set; }

                public IReadOnlyList<string> ToAdd { get; set; }

                public IReadOnlyList<string> CcAdd { get; set; }

                public IReadOnlyList<string> BccAdd { get; set; }

                public string SourceEntryId { get; set; }
            }

            /// <summary>
            /// Holds the values reported back in the success JSON. The two lists start empty and
            /// are only ever appended to.
            /// </summary>
            private sealed class ComposeMailDraftExecutionResult
            {
                public string EntryId { get; set; }

                public long? InspectorHandle { get; set; }

                public string Subject { get; set; }

                public string ResultSummary { get; set; }

                public string SourceEntryId { get; set; }

                public List<string> IgnoredArguments { get; } = new List<string>();

                public List<string> Notes { get; } = new List<string>();
            }

            /// <summary>
            /// NewEmail is declared first, so it is the enum's zero value and the out value
            /// TryGetComposeKind assigns before matching.
            /// </summary>
            private enum ComposeMailDraftKind
            {
                NewEmail,
                Reply,
                ReplyAll,
                Forward
            }
        }
    }
}
