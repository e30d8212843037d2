/*
 * Carries out single-step Outlook tool calls. Each call's permission is checked on the calling
 * thread, and the work then runs on the UI thread. There a folder tool is handled directly; any
 * other tool resolves its target items and applies itself to each one through late-bound property
 * and method calls. A batch installs an AsyncLocal cache, so the items resolved for an omitted
 * target stay fixed for the whole batch. As tools act on them, entries are replaced by their moved
 * copies or by null. Failures during the UI-thread work become unsuccessful results; a null call
 * or a cancellation throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Scripting;
using Skipper.Agent.AddIn.TaskPane;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Runs the small item and folder tools (read state, subject, categories, flags, tasks,
    /// meeting replies, move, archive, delete, drafts, folders). An omitted target means the
    /// workflow trigger item, else the pane window's item or selection; any other target is an
    /// entry id. Move, send and delete honour the permission settings.
    /// </summary>
    internal sealed class SimpleOutlookActionToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// Matched case-insensitively here, while ExecuteAsync lowercases the name first, so the
        /// switch statements only ever see lowercase names.
        /// </summary>
        private static readonly HashSet<string> ToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "get_subject", "set_subject", "mark_as_read", "mark_as_unread", "set_item_categories", "add_item_category",
            "remove_item_category", "clear_item_categories", "delete_item", "archive_item", "move_item", "flag_item",
            "clear_flag", "set_due_date", "complete_task", "accept_meeting", "tentatively_accept_meeting", "decline_meeting",
            "decline_meeting_without_response", "remove_meeting_from_calendar", "send_current_draft", "discard_current_draft",
            "open_item", "list_folders", "resolve_folder", "go_to_folder"
        };

        /// <summary>
        /// ResolveFolder turns spaces into underscores before looking up a key, so "Sent Items"
        /// matches "sent_items". There is no "archive" key, so archive_item looks for a store or
        /// top-level folder with that name.
        /// </summary>
        private static readonly Dictionary<string, Outlook.OlDefaultFolders> FolderAliases = new Dictionary<string, Outlook.OlDefaultFolders>(StringComparer.OrdinalIgnoreCase)
        {
            { "inbox", Outlook.OlDefaultFolders.olFolderInbox },
            { "sent_items", Outlook.OlDefaultFolders.olFolderSentMail },
            { "sent", Outlook.OlDefaultFolders.olFolderSentMail },
            { "drafts", Outlook.OlDefaultFolders.olFolderDrafts },
            { "deleted_items", Outlook.OlDefaultFolders.olFolderDeletedItems },
            { "outbox", Outlook.OlDefaultFolders.olFolderOutbox },
            { "calendar", Outlook.OlDefaultFolders.olFolderCalendar },
            { "contacts", Outlook.OlDefaultFolders.olFolderContacts },
            { "tasks", Outlook.OlDefaultFolders.olFolderTasks }
        };

        /// <summary>
        /// Items resolved for an omitted target during a tool batch, so every call of the batch acts
        /// on the same items even after an earlier call moved them out of the selection.
        /// </summary>
        private static readonly AsyncLocal<BatchTargetCache> CurrentBatch = new AsyncLocal<BatchTargetCache>();

        /// <summary>
        /// Numeric values of the Outlook mark-interval and meeting-response enumerations, passed
        /// through InvokeWithEnumArgument; MarkNoDate is also ParseMarkInterval's fallback.
        /// </summary>
        private const int MarkNoDate = 4;
        private const int MeetingTentative = 2;
        private const int MeetingAccepted = 3;
        private const int MeetingDeclined = 4;

        /// <summary>
        /// Called again for each execution, so the application is never held between calls.
        /// </summary>
        private readonly Func<Outlook.Application> applicationProvider;

        public SimpleOutlookActionToolExecutor()
            : this(() => API.Application)
        {
        }

        internal SimpleOutlookActionToolExecutor(Func<Outlook.Application> applicationProvider)
        {
            this.applicationProvider = applicationProvider ?? throw new ArgumentNullException(nameof(applicationProvider));
        }

        public bool SupportsTool(string toolName)
        {
            return !string.IsNullOrWhiteSpace(toolName) && ToolNames.Contains(toolName.Trim());
        }

        /// <summary>
        /// A null or empty list is not a batch, and one unsupported call rejects the whole batch.
        /// </summary>
        public bool CanExecuteBatch(IReadOnlyList<AgentToolCall> toolCalls)
        {
            return toolCalls != null && toolCalls.Count > 0 && toolCalls.All(toolCall => SupportsTool(toolCall?.Tool));
        }

        /// <summary>
        /// Creating the cache makes it the current AsyncLocal value, and disposing it restores the
        /// previous one; the calls themselves are not examined.
        /// </summary>
        public IDisposable BeginToolBatch(IReadOnlyList<AgentToolCall> toolCalls)
        {
            return new BatchTargetCache();
        }

        public async Task<IReadOnlyList<AgentToolResult>> ExecuteBatchAsync(IReadOnlyList<AgentToolCall> toolCalls, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            var results = new List<AgentToolResult>();
            // Calls run one after another inside the using block, so each sees this cache and the
            // changes made by the calls before it.
            using (BeginToolBatch(toolCalls))
            {
                foreach (AgentToolCall toolCall in toolCalls ?? Array.Empty<AgentToolCall>())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    results.Add(await ExecuteAsync(toolCall, executionContext, cancellationToken).ConfigureAwait(false));
                }
            }

            return results;
        }

        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // The normalised name drives lookups and switches, while the original toolCall.Tool
            // text appears in messages and results.
            string toolName = (toolCall.Tool ?? string.Empty).Trim().ToLowerInvariant();
            if (!ToolNames.Contains(toolName))
            {
                return Task.FromResult(CreateResult(toolCall, false, "Unsupported tool request.", new { error = "This executor does not support '" + toolCall.Tool + "'." }));
            }

            // Permissions are checked here, before the UI-thread hop. A grant in the current
            // approval scope skips evaluation, and tools without a permission kind are never
            // checked.
            PermissionActionKind? permissionKind = GetPermissionKind(toolName);
            if (permissionKind.HasValue && !ScriptToolApprovalScope.IsGranted(permissionKind.Value))
            {
                PermissionDecision decision = EvaluatePermission(permissionKind.Value);
                if (!decision.IsAllowed)
                {
                    return Task.FromResult(CreateResult(toolCall, false, "The action was blocked by the permission settings.", new { error = decision.Reason }));
                }
            }

            // The batch is read here, before the hop to the UI thread.
            BatchTargetCache batch = CurrentBatch.Value;
            try
            {
                // InvokeOnUiThread hands back the result directly, so the returned task is already
                // complete. Any exception, such as a missing item or folder, becomes an
                // unsuccessful result.
                AgentToolResult result = API.InvokeOnUiThread(() => ExecuteOnUiThread(toolCall, toolName, batch), "SimpleOutlookAction." + toolName);
                return Task.FromResult(result);
            }
            catch (Exception exception)
            {
                API.Logger?.Error(exception, "Outlook action {0} failed.", toolName);
                return Task.FromResult(CreateResult(toolCall, false, "The Outlook action failed: " + exception.Message, new { error = exception.Message }));
            }
        }

        /// <summary>
        /// Returns a prompt only for move, send and delete tools whose permission is set to Prompt
        /// and not already granted in the current approval scope.
        /// </summary>
        public AgentToolApprovalRequest GetPreExecutionApprovalRequest(AgentToolCall toolCall)
        {
            // A null call gives an empty name and no permission kind, so the dereferences of
            // toolCall further down only happen for a real call.
            PermissionActionKind? permissionKind = GetPermissionKind((toolCall?.Tool ?? string.Empty).Trim().ToLowerInvariant());
            if (!permissionKind.HasValue || ScriptToolApprovalScope.IsGranted(permissionKind.Value))
            {
                return null;
            }

            // Settings that allow or deny outright return no prompt; a denial is enforced later by
            // ExecuteAsync.
            if (!EvaluatePermission(permissionKind.Value).RequiresApproval)
            {
                return null;
            }

            string description = string.IsNullOrWhiteSpace(toolCall.DisplayText) ? toolCall.Tool : toolCall.DisplayText.Trim();
            return new AgentToolApprovalRequest
            {
                ApprovalId = "outlook-action." + Guid.NewGuid().ToString("N"),
                ActionKind = permissionKind.Value.ToString(),
                ApproveActionLabel = API.GetLocalizedString("Pane.Approval.ApproveOnce"),
                CancelActionLabel = API.GetLocalizedString("Options.Button.Cancel"),
                PromptMarkdown = "Skipper wants to run `" + toolCall.Tool + "`: " + description + "." + Environment.NewLine + Environment.NewLine
                    + "Your permission settings ask for approval before this action. Approve it once?"
            };
        }

        /// <summary>
        /// Accepting, tentatively accepting and declining count as sending, because ApplyToItem
        /// sends the meeting response. Declining without a response, removing a meeting and
        /// discarding a draft delete items instead.
        /// </summary>
        private static PermissionActionKind? GetPermissionKind(string toolName)
        {
            switch (toolName)
            {
                case "move_item":
                case "archive_item":
                    return PermissionActionKind.MoveOutlookItems;
                case "send_current_draft":
                case "accept_meeting":
                case "tentatively_accept_meeting":
                case "decline_meeting":
                    return PermissionActionKind.SendOutlookItems;
                case "delete_item":
                case "decline_meeting_without_response":
                case "remove_meeting_from_calendar":
                case "discard_current_draft":
                    return PermissionActionKind.DeleteOutlookItemsOrFolders;
                default:
                    return null;
            }
        }

        private static PermissionDecision EvaluatePermission(PermissionActionKind actionKind)
        {
            return PermissionPolicyEvaluator.Evaluate(PermissionSettingsStore.Load(API.DatabasePath), API.CurrentPermissionMode, actionKind);
        }

        private AgentToolResult ExecuteOnUiThread(AgentToolCall toolCall, string toolName, BatchTargetCache batch)
        {
            Outlook.Application application = applicationProvider() ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.NameSpace session = application.Session;
            // Missing arguments are treated as an empty object; ReadString turns an absent, null
            // or blank value into null.
            JObject arguments = toolCall.Arguments ?? new JObject();
            string value = ReadString(arguments, "value");

            // Folder tools return before any target is resolved, so they work with nothing
            // selected.
            switch (toolName)
            {
                case "open_item":
                    object openedItem = session.GetItemFromID(RequireValue(value, toolName));
                    InvokeMethod(openedItem, "Display", false);
                    return CreateResult(toolCall, true, "Opened the item.", new { entry_id = value, subject = GetProperty(openedItem, "Subject") });
                case "list_folders":
                    // With no value, the folders listed are the top-level folders of the default
                    // store.
                    Outlook.MAPIFolder parent = value == null ? session.DefaultStore.GetRootFolder() : ResolveFolder(session, value);
                    var folders = parent.Folders.Cast<Outlook.MAPIFolder>().Select(DescribeFolder).ToArray();
                    return CreateResult(toolCall, true, "Listed " + folders.Length + " folders under " + parent.FolderPath + ".", new { parent = DescribeFolder(parent), folders });
                case "resolve_folder":
                    Outlook.MAPIFolder resolved = ResolveFolder(session, RequireValue(value, toolName));
                    return CreateResult(toolCall, true, "Resolved folder " + resolved.FolderPath + ".", DescribeFolder(resolved));
                case "go_to_folder":
                    Outlook.MAPIFolder destination = ResolveFolder(session, RequireValue(value, toolName));
                    Outlook.Explorer explorer = application.ActiveExplorer() ?? throw new InvalidOperationException("No Outlook explorer window is open.");
                    explorer.CurrentFolder = destination;
                    return CreateResult(toolCall, true, "Showing folder " + destination.FolderPath + ".", DescribeFolder(destination));
            }

            List<object> items = ResolveTargetItems(application, ReadString(arguments, "target"), batch);
            // The destination is resolved once, before the loop, so an unknown folder fails before
            // any item has been changed.
            Outlook.MAPIFolder moveTarget = toolName == "move_item" ? ResolveFolder(session, RequireValue(value, toolName))
                : toolName == "archive_item" ? ResolveFolder(session, "archive")
                : null;
            var outcomes = new List<object>();
            for (int index = 0; index < items.Count; index++)
            {
                object item = items[index];
                // Entry id and subject are read before the action, so the outcome describes each
                // item as it was before a move or delete.
                string entryId = GetProperty(item, "EntryID") as string;
                string subject = GetProperty(item, "Subject") as string;
                object replacement = ApplyToItem(application, toolName, arguments, value, item, moveTarget);
                // Writing the replacement back means later calls in the batch act on the moved
                // copy. A deleted item becomes null and is dropped at resolution; if all were
                // deleted, the next call fails with "No current Outlook item is selected."
                batch?.Replace(item, replacement);
                outcomes.Add(new { entry_id = entryId, subject, value = toolName == "get_subject" ? subject : null });
            }

            return CreateResult(
                toolCall,
                true,
                toolName == "get_subject" && items.Count == 1
                    ? "Subject: " + (GetProperty(items[0], "Subject") as string)
                    : "Ran " + toolName + " on " + items.Count + " item(s).",
                new { tool = toolName, items = outcomes });
        }

        /// <summary>
        /// Returns the object that now stands for the item: the moved copy after a move, null after a
        /// delete, else the item itself.
        /// </summary>
        private static object ApplyToItem(Outlook.Application application, string toolName, JObject arguments, string value, object item, Outlook.MAPIFolder moveTarget)
        {
            // Cases that return skip the Save at the end; cases that break fall through to it.
            switch (toolName)
            {
                case "get_subject":
                    return item;
                case "set_subject":
                    SetProperty(item, "Subject", value ?? string.Empty);
                    break;
                case "mark_as_read":
                case "mark_as_unread":
                    // UnRead is true only for mark_as_unread.
                    SetProperty(item, "UnRead", toolName == "mark_as_unread");
                    break;
                case "set_item_categories":
                    // Values may be a JSON array or a comma- or semicolon-separated string; no
                    // values gives an empty string, which clears the categories.
                    SetProperty(item, "Categories", string.Join(", ", ReadList(arguments, "values")));
                    break;
                case "add_item_category":
                case "remove_item_category":
                    string name = RequireValue(ReadString(arguments, "name"), toolName);
                    List<string> categories = SplitCategories(GetProperty(item, "Categories") as string);
                    // Removing the name first avoids duplicates and moves it to the end: adding
                    // "red" to "Red, Blue" gives "Blue, red".
                    categories.RemoveAll(category => string.Equals(category, name, StringComparison.OrdinalIgnoreCase));
                    if (toolName == "add_item_category")
                    {
                        categories.Add(name);
                        // Only a JSON boolean true creates the profile-wide category; the string
                        // "true" does not.
                        if (arguments["also_add_global"]?.Type == JTokenType.Boolean && (bool)arguments["also_add_global"])
                        {
                            OutlookProfileCategoryUtilities.EnsureCurrentProfileCategory(application, name, ReadString(arguments, "color"), ReadString(arguments, "shortcut_key"));
                        }
                    }

                    SetProperty(item, "Categories", string.Join(", ", categories));
                    break;
                case "clear_item_categories":
                    SetProperty(item, "Categories", string.Empty);
                    break;
                case "flag_item":
                    // A date value marks the item with no interval and then sets its due date; any
                    // other value is read as an interval keyword.
                    if (TryParseDate(value, out DateTime flagDueDate))
                    {
                        InvokeWithEnumArgument(item, "MarkAsTask", MarkNoDate);
                        SetProperty(item, "TaskDueDate", flagDueDate);
                    }
                    else
                    {
                        InvokeWithEnumArgument(item, "MarkAsTask", ParseMarkInterval(value));
                    }

                    break;
                case "clear_flag":
                    InvokeMethod(item, "ClearTaskFlag");
                    break;
                case "set_due_date":
                    if (!TryParseDate(RequireValue(value, toolName), out DateTime dueDate))
                    {
                        throw new InvalidOperationException("The value '" + value + "' is not a date.");
                    }

                    SetProperty(item, "DueDate", dueDate);
                    break;
                case "complete_task":
                    SetProperty(item, "Complete", true);
                    break;
                case "accept_meeting":
                case "tentatively_accept_meeting":
                case "decline_meeting":
                case "decline_meeting_without_response":
                    object appointment = GetMeetingAppointment(item);
                    int response = toolName == "accept_meeting" ? MeetingAccepted
                        : toolName == "tentatively_accept_meeting" ? MeetingTentative
                        : MeetingDeclined;
                    // Respond gets the numeric response, no UI and no extra-text dialog. The reply
                    // it returns is sent only for the three tools that answer the organiser.
                    object reply = InvokeWithEnumArgument(appointment, "Respond", response, true, false);
                    // The calendar entry is deleted, and so is the request message when the target
                    // was a message and not the appointment itself.
                    if (toolName == "decline_meeting_without_response")
                    {
                        InvokeMethod(appointment, "Delete");
                        if (!(item is Outlook.AppointmentItem))
                        {
                            InvokeMethod(item, "Delete");
                        }

                        return null;
                    }

                    if (reply != null)
                    {
                        InvokeMethod(reply, "Send");
                    }

                    return item;
                case "remove_meeting_from_calendar":
                    InvokeMethod(GetMeetingAppointment(item), "Delete");
                    if (!(item is Outlook.AppointmentItem))
                    {
                        InvokeMethod(item, "Delete");
                    }

                    return null;
                case "delete_item":
                    InvokeMethod(item, "Delete");
                    return null;
                case "move_item":
                case "archive_item":
                    return InvokeMethod(item, "Move", moveTarget);
                case "send_current_draft":
                    Outlook.MailItem draft = item as Outlook.MailItem;
                    string blockingReason = SendCurrentDraftEligibilityPolicy.GetBlockingReason(draft != null, draft != null && draft.Sent);
                    if (blockingReason != null)
                    {
                        throw new InvalidOperationException(blockingReason);
                    }

                    draft.Send();
                    return null;
                case "discard_current_draft":
                    Outlook.MailItem discarded = item as Outlook.MailItem;
                    if (discarded == null || discarded.Sent)
                    {
                        throw new InvalidOperationException("The current item is not an unsent mail draft.");
                    }

                    // A draft that was never saved has no EntryID, so closing with discard removes
                    // it; a saved draft must also be deleted from its folder.
                    bool saved = !string.IsNullOrEmpty(discarded.EntryID);
                    discarded.Close(Outlook.OlInspectorClose.olDiscard);
                    if (saved)
                    {
                        discarded.Delete();
                    }

                    return null;
            }

            // Reached after property edits, category, flag and task changes, which only persist
            // once the item is saved.
            InvokeMethod(item, "Save");
            return item;
        }

        /// <summary>
        /// An appointment stands for itself; a meeting request or cancellation leads to its
        /// calendar entry.
        /// </summary>
        private static object GetMeetingAppointment(object item)
        {
            if (item is Outlook.AppointmentItem)
            {
                return item;
            }

            // Any message class starting with IPM.Schedule.Meeting is accepted.
            // GetAssociatedAppointment is called with false, so no new calendar entry is created.
            string messageClass = OutlookItemIdentityReader.TryGetMessageClass(item) ?? string.Empty;
            if (!messageClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The target item is not a meeting.");
            }

            return InvokeMethod(item, "GetAssociatedAppointment", false) ?? throw new InvalidOperationException("The meeting has no calendar entry.");
        }

        /// <summary>
        /// An omitted target, "current" or "selection" reads the workflow trigger item, else the
        /// pane window's item, else the active inspector's item or the active explorer's inline
        /// reply or selection.
        /// </summary>
        private static List<object> ResolveTargetItems(Outlook.Application application, string target, BatchTargetCache batch)
        {
            // Any other target text is taken as an entry id in the session's default lookup.
            bool isCurrent = target == null
                || string.Equals(target, "current", StringComparison.OrdinalIgnoreCase)
                || string.Equals(target, "selection", StringComparison.OrdinalIgnoreCase);
            if (!isCurrent)
            {
                return new List<object> { application.Session.GetItemFromID(target) };
            }

            var items = new List<object>();
            WorkflowExecutionContext workflowContext = WorkflowExecutionScope.Current;
            // Cached batch items take precedence over the workflow and window sources, so later
            // calls in a batch keep the first resolution.
            if (batch?.Items != null)
            {
                items.AddRange(batch.Items);
            }
            else if (workflowContext != null)
            {
                // The trigger's store id is passed with its entry id.
                items.Add(application.Session.GetItemFromID(
                    workflowContext.SourceEntryId ?? throw new InvalidOperationException("The workflow has no trigger item."),
                    workflowContext.SourceStoreId));
            }
            else
            {
                // The pane's own window comes first, then the active inspector, then the explorer.
                // In an explorer, an inline reply takes precedence over the selection.
                object window = FindPaneWindow(application) ?? (object)application.ActiveInspector() ?? application.ActiveExplorer();
                if (window is Outlook.Inspector inspector)
                {
                    items.Add(inspector.CurrentItem);
                }
                else if (window is Outlook.Explorer explorer)
                {
                    object inlineResponse = explorer.ActiveInlineResponse;
                    items.AddRange(inlineResponse != null ? new[] { inlineResponse } : explorer.Selection.Cast<object>());
                }
            }

            // Null entries, from earlier deletions or an empty inspector, are dropped; an empty
            // list is an error.
            items.RemoveAll(item => item == null);
            if (items.Count == 0)
            {
                throw new InvalidOperationException("No current Outlook item is selected.");
            }

            // Only the first resolution in a batch fills the cache. It stores a copy, so Replace
            // edits the cache and not the list returned here.
            if (batch != null && batch.Items == null)
            {
                batch.Items = new List<object>(items);
            }

            return items;
        }

        private static object FindPaneWindow(Outlook.Application application)
        {
            // Outside a pane scope, or with a zero handle, the search falls back to the active
            // windows.
            IntPtr windowHandle = PaneToolExecutionScope.Current?.WindowHandle ?? IntPtr.Zero;
            if (windowHandle == IntPtr.Zero)
            {
                return null;
            }

            // Inspectors are searched before explorers, each matched by its window handle.
            return application.Inspectors.Cast<object>().FirstOrDefault(window => window.GetWindowHandle() == windowHandle)
                ?? application.Explorers.Cast<object>().FirstOrDefault(window => window.GetWindowHandle() == windowHandle);
        }

        /// <summary>
        /// Accepts a folder alias (inbox, sent_items, archive...), a folder path such as
        /// "Inbox/Projects" or "\\Mailbox\Inbox\Projects", or a folder entry id.
        /// </summary>
        private static Outlook.MAPIFolder ResolveFolder(Outlook.NameSpace session, string value)
        {
            // Both separators split the value and empty segments are dropped, so
            // "\\Mailbox\Inbox\Projects" gives Mailbox, Inbox, Projects.
            string[] segments = value.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Select(segment => segment.Trim()).ToArray();
            if (segments.Length == 0)
            {
                throw new InvalidOperationException("A folder name or path is required.");
            }

            Outlook.MAPIFolder folder;
            int index = 1;
            // An alias first segment starts from the default folder: "Inbox/Projects" opens the
            // default inbox and then its child Projects.
            if (FolderAliases.TryGetValue(segments[0].Replace(' ', '_'), out Outlook.OlDefaultFolders defaultFolder))
            {
                folder = session.GetDefaultFolder(defaultFolder);
            }
            else
            {
                // Otherwise the first segment is matched against store root names, then against
                // top-level folders of the default store.
                Outlook.MAPIFolder storeRoot = session.Folders.Cast<Outlook.MAPIFolder>()
                    .FirstOrDefault(root => string.Equals(root.Name, segments[0], StringComparison.OrdinalIgnoreCase));
                folder = storeRoot ?? FindChild(session.DefaultStore.GetRootFolder(), segments[0]);
                // Only a single-segment value made up entirely of hex digits is tried as a folder
                // entry id, and only after both name lookups fail.
                if (folder == null && segments.Length == 1 && value.Trim().All(Uri.IsHexDigit))
                {
                    folder = session.GetFolderFromID(value.Trim());
                }
            }

            // Each remaining segment must name a child; the first miss leaves folder null, and the
            // throw below reports the whole value.
            for (; folder != null && index < segments.Length; index++)
            {
                folder = FindChild(folder, segments[index]);
            }

            return folder ?? throw new InvalidOperationException("No Outlook folder matches '" + value + "'.");
        }

        private static Outlook.MAPIFolder FindChild(Outlook.MAPIFolder parent, string name)
        {
            return parent?.Folders.Cast<Outlook.MAPIFolder>()
                .FirstOrDefault(child => string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static object DescribeFolder(Outlook.MAPIFolder folder)
        {
            return new { name = folder.Name, folder_path = folder.FolderPath, entry_id = folder.EntryID, store_id = folder.StoreID };
        }

        private static int ParseMarkInterval(string value)
        {
            // Spaces become underscores, so "this week" matches; unknown or empty text falls back
            // to MarkNoDate.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_'))
            {
                case "today":
                    return 0;
                case "tomorrow":
                    return 1;
                case "this_week":
                    return 2;
                case "next_week":
                    return 3;
                case "complete":
                case "completed":
                    return 5;
                default:
                    return MarkNoDate;
            }
        }

        private static bool TryParseDate(string value, out DateTime date)
        {
            // Parsed with the invariant culture, so the field order does not depend on the user's
            // locale.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
        }

        private static List<string> SplitCategories(string categories)
        {
            // Commas and semicolons both split; callers join the result again with ", ".
            return (categories ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(category => category.Trim())
                .Where(category => category.Length > 0)
                .ToList();
        }

        private static IEnumerable<string> ReadList(JObject arguments, string propertyName)
        {
            JToken token = arguments[propertyName];
            // Array entries are trimmed and blanks removed; any other token is read as text and
            // split like a category string, and null gives an empty list.
            return token is JArray array
                ? array.Select(entry => entry.ToString().Trim()).Where(entry => entry.Length > 0)
                : SplitCategories(token?.Type == JTokenType.Null ? null : token?.ToString());
        }

        private static string ReadString(JObject arguments, string propertyName)
        {
            JToken token = arguments[propertyName];
            string value = token == null || token.Type == JTokenType.Null ? null : token.ToString().Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static string RequireValue(string value, string toolName)
        {
            return value ?? throw new InvalidOperationException("The " + toolName + " tool requires a value.");
        }

        private static object GetProperty(object target, string name)
        {
            // Late binding reaches COM items and managed objects alike. Reading from null returns
            // null, while setting and invoking need a non-null target.
            return target?.GetType().InvokeMember(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, target, null);
        }

        private static void SetProperty(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty, null, target, new[] { value });
        }

        private static object InvokeMethod(object target, string name, params object[] arguments)
        {
            return target.GetType().InvokeMember(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, target, arguments);
        }

        /// <summary>
        /// Calls a method whose first parameter is an Outlook enumeration (OlMarkInterval,
        /// OlMeetingResponse) by its numeric value: COM objects take the number directly, managed
        /// objects get it converted to the parameter's enum type.
        /// </summary>
        private static object InvokeWithEnumArgument(object target, string name, int enumValue, params object[] rest)
        {
            // COM targets get the plain number through InvokeMember. Managed targets have it
            // converted to the enum type of the method's first parameter, and the argument list is
            // cut to the method's parameter count.
            MethodInfo method = Marshal.IsComObject(target) ? null : target.GetType().GetMethod(name);
            object first = method == null ? (object)enumValue : Enum.ToObject(method.GetParameters()[0].ParameterType, enumValue);
            // For example, Respond on a COM item with rest (true, false) receives the response
            // number, true, false.
            object[] arguments = new[] { first }.Concat(rest).Take(method?.GetParameters().Length ?? rest.Length + 1).ToArray();
            return method == null ? InvokeMethod(target, name, arguments) : method.Invoke(target, arguments);
        }

        private static AgentToolResult CreateResult(AgentToolCall toolCall, bool success, string summary, object output)
        {
            return new AgentToolResult
            {
                CallId = toolCall.CallId,
                Tool = toolCall.Tool,
                Success = success,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(output)
            };
        }

        private sealed class BatchTargetCache : IDisposable
        {
            /// <summary>
            /// The previous value is restored on dispose, so nested batches unwind in order.
            /// </summary>
            private readonly BatchTargetCache previous;

            public BatchTargetCache()
            {
                previous = CurrentBatch.Value;
                CurrentBatch.Value = this;
            }

            public List<object> Items { get; set; }

            public void Replace(object item, object replacement)
            {
                // Items are found by reference; items that are not cached, such as explicit
                // entry-id targets, are left unchanged.
                int index = Items?.IndexOf(item) ?? -1;
                if (index >= 0)
                {
                    Items[index] = replacement;
                }
            }

            public void Dispose()
            {
                CurrentBatch.Value = previous;
            }
        }
    }
}
