/*
 * Routes each tool call from the agent loop to one of a fixed set of per-tool executors by
 * comparing the tool name, ignoring case, against known names. It also decides whether a call
 * needs approval before it runs, and how a batch of calls is executed. Every delegate is created
 * once and held in a readonly field, so every call through one instance shares the same executor
 * objects. The simple Outlook action executor is treated differently: it is asked by predicate
 * rather than by name, it owns the batch scope, and it may take a whole batch at once. Otherwise a
 * batch falls back to running calls one at a time through ExecuteAsync inside that scope. Unknown
 * tools do not throw; they yield a failed result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Scripting;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Implements the four agent interfaces on one object, so routing, approval, batch scoping and
    /// batch execution all use the same delegate instances.
    /// </summary>
    internal sealed class PaneAgentToolExecutor : IAgentToolExecutor, IAgentToolApprovalPlanner, IAgentToolBatchScopeProvider, IAgentToolBatchExecutor
    {
        /// <summary>
        /// One delegate per tool family, each set once by the constructor and shared by every call
        /// and batch, so any state a delegate keeps carries over between calls.
        /// </summary>
        private readonly HelpToolExecutor helpToolExecutor;
        private readonly TranscriptEventToolExecutor transcriptEventToolExecutor;
        private readonly MemoryToolExecutor memoryToolExecutor;
        private readonly LearningToolExecutor learningToolExecutor;
        private readonly ToolDefinitionToolExecutor toolDefinitionToolExecutor;
        private readonly ResolveNameToolExecutor resolveNameToolExecutor;
        private readonly SearchEmailsToolExecutor searchEmailsToolExecutor;
        private readonly ListCalendarEventsToolExecutor listCalendarEventsToolExecutor;
        private readonly GetFreeBusyToolExecutor getFreeBusyToolExecutor;
        private readonly ListProfileCategoriesToolExecutor listProfileCategoriesToolExecutor;
        private readonly AddProfileCategoryToolExecutor addProfileCategoryToolExecutor;
        private readonly RunOutlookUiCommandToolExecutor runOutlookUiCommandToolExecutor;
        private readonly CreateContactFromMessageToolExecutor createContactFromMessageToolExecutor;
        private readonly CreateAppointmentFromMessageToolExecutor createAppointmentFromMessageToolExecutor;
        private readonly CreateTaskFromMessageToolExecutor createTaskFromMessageToolExecutor;
        private readonly SetSuggestedMessageActionsToolExecutor setSuggestedMessageActionsToolExecutor;
        private readonly GetAttachmentTextToolExecutor getAttachmentTextToolExecutor;
        private readonly ComposeMailDraftToolExecutor composeMailDraftToolExecutor;
        private readonly CreateInlineReplyDraftToolExecutor createInlineReplyDraftToolExecutor;
        private readonly EditMailDraftToolExecutor editMailDraftToolExecutor;
        private readonly GetEmailSelectionContextToolExecutor getEmailSelectionContextToolExecutor;
        private readonly ReplaceMailDraftToolExecutor replaceMailDraftToolExecutor;
        private readonly ReplaceEmailSelectionToolExecutor replaceEmailSelectionToolExecutor;
        /// <summary>
        /// The only delegate matched by a predicate instead of a fixed name; it is also the sole
        /// provider of batch scopes and the only one that can take a batch whole.
        /// </summary>
        private readonly SimpleOutlookActionToolExecutor simpleOutlookActionToolExecutor;
        private readonly GetFileTextToolExecutor getFileTextToolExecutor;
        private readonly OpenExternalLinkToolExecutor openExternalLinkToolExecutor;
        /// <summary>
        /// The PowerShell and C# script delegates both run calls and supply approval requests for
        /// them.
        /// </summary>
        private readonly RunPowerShellToolExecutor runPowerShellToolExecutor;
        private readonly RunCSharpScriptToolExecutor runCSharpScriptToolExecutor;

        /// <summary>
        /// Builds each delegate with its parameterless constructor and passes them all to the
        /// checking constructor below, so both paths end with the same fully populated field set.
        /// </summary>
        public PaneAgentToolExecutor()
            : this(new HelpToolExecutor(),
                   new TranscriptEventToolExecutor(),
                   new MemoryToolExecutor(),
                   new LearningToolExecutor(),
                   new ToolDefinitionToolExecutor(),
                   new ResolveNameToolExecutor(),
                   new SearchEmailsToolExecutor(),
                   new ListCalendarEventsToolExecutor(),
                   new GetFreeBusyToolExecutor(),
                   new ListProfileCategoriesToolExecutor(),
                   new AddProfileCategoryToolExecutor(),
                   new RunOutlookUiCommandToolExecutor(),
                   new CreateContactFromMessageToolExecutor(),
                   new CreateAppointmentFromMessageToolExecutor(),
                   new CreateTaskFromMessageToolExecutor(),
                   new SetSuggestedMessageActionsToolExecutor(),
                   new GetAttachmentTextToolExecutor(),
                   new ComposeMailDraftToolExecutor(),
                   new CreateInlineReplyDraftToolExecutor(),
                   new EditMailDraftToolExecutor(),
                   new GetEmailSelectionContextToolExecutor(),
                   new ReplaceMailDraftToolExecutor(),
                   new ReplaceEmailSelectionToolExecutor(),
                   new SimpleOutlookActionToolExecutor(),
                   new GetFileTextToolExecutor(),
                   new OpenExternalLinkToolExecutor(),
                   new RunPowerShellToolExecutor(),
                   new RunCSharpScriptToolExecutor())
        {
        }

        /// <summary>
        /// Takes every delegate explicitly so a preconfigured instance can be supplied for any of
        /// them; none of the arguments is optional.
        /// </summary>
        internal PaneAgentToolExecutor(
            HelpToolExecutor helpToolExecutor,
            TranscriptEventToolExecutor transcriptEventToolExecutor,
            MemoryToolExecutor memoryToolExecutor,
            LearningToolExecutor learningToolExecutor,
            ToolDefinitionToolExecutor toolDefinitionToolExecutor,
            ResolveNameToolExecutor resolveNameToolExecutor,
            SearchEmailsToolExecutor searchEmailsToolExecutor,
            ListCalendarEventsToolExecutor listCalendarEventsToolExecutor,
            GetFreeBusyToolExecutor getFreeBusyToolExecutor,
            ListProfileCategoriesToolExecutor listProfileCategoriesToolExecutor,
            AddProfileCategoryToolExecutor addProfileCategoryToolExecutor,
            RunOutlookUiCommandToolExecutor runOutlookUiCommandToolExecutor,
            CreateContactFromMessageToolExecutor createContactFromMessageToolExecutor,
            CreateAppointmentFromMessageToolExecutor createAppointmentFromMessageToolExecutor,
            CreateTaskFromMessageToolExecutor createTaskFromMessageToolExecutor,
            SetSuggestedMessageActionsToolExecutor setSuggestedMessageActionsToolExecutor,
            GetAttachmentTextToolExecutor getAttachmentTextToolExecutor,
            ComposeMailDraftToolExecutor composeMailDraftToolExecutor,
            CreateInlineReplyDraftToolExecutor createInlineReplyDraftToolExecutor,
            EditMailDraftToolExecutor editMailDraftToolExecutor,
            GetEmailSelectionContextToolExecutor getEmailSelectionContextToolExecutor,
            ReplaceMailDraftToolExecutor replaceMailDraftToolExecutor,
            ReplaceEmailSelectionToolExecutor replaceEmailSelectionToolExecutor,
            SimpleOutlookActionToolExecutor simpleOutlookActionToolExecutor,
            GetFileTextToolExecutor getFileTextToolExecutor,
            OpenExternalLinkToolExecutor openExternalLinkToolExecutor,
            RunPowerShellToolExecutor runPowerShellToolExecutor,
            RunCSharpScriptToolExecutor runCSharpScriptToolExecutor)
        {
            // Each assignment throws ArgumentNullException for a null argument. That guarantee
            // lets ExecuteAsync, the approval method and the batch methods call the fields without
            // null checks.
            this.helpToolExecutor = helpToolExecutor
                ?? throw new ArgumentNullException(nameof(helpToolExecutor));
            this.transcriptEventToolExecutor = transcriptEventToolExecutor
                ?? throw new ArgumentNullException(nameof(transcriptEventToolExecutor));
            this.memoryToolExecutor = memoryToolExecutor
                ?? throw new ArgumentNullException(nameof(memoryToolExecutor));
            this.learningToolExecutor = learningToolExecutor
                ?? throw new ArgumentNullException(nameof(learningToolExecutor));
            this.toolDefinitionToolExecutor = toolDefinitionToolExecutor
                ?? throw new ArgumentNullException(nameof(toolDefinitionToolExecutor));
            this.resolveNameToolExecutor = resolveNameToolExecutor
                ?? throw new ArgumentNullException(nameof(resolveNameToolExecutor));
            this.searchEmailsToolExecutor = searchEmailsToolExecutor
                ?? throw new ArgumentNullException(nameof(searchEmailsToolExecutor));
            this.listCalendarEventsToolExecutor = listCalendarEventsToolExecutor
                ?? throw new ArgumentNullException(nameof(listCalendarEventsToolExecutor));
            this.getFreeBusyToolExecutor = getFreeBusyToolExecutor
                ?? throw new ArgumentNullException(nameof(getFreeBusyToolExecutor));
            this.listProfileCategoriesToolExecutor = listProfileCategoriesToolExecutor
                ?? throw new ArgumentNullException(nameof(listProfileCategoriesToolExecutor));
            this.addProfileCategoryToolExecutor = addProfileCategoryToolExecutor
                ?? throw new ArgumentNullException(nameof(addProfileCategoryToolExecutor));
            this.runOutlookUiCommandToolExecutor = runOutlookUiCommandToolExecutor
                ?? throw new ArgumentNullException(nameof(runOutlookUiCommandToolExecutor));
            this.createContactFromMessageToolExecutor = createContactFromMessageToolExecutor
                ?? throw new ArgumentNullException(nameof(createContactFromMessageToolExecutor));
            this.createAppointmentFromMessageToolExecutor = createAppointmentFromMessageToolExecutor
                ?? throw new ArgumentNullException(nameof(createAppointmentFromMessageToolExecutor));
            this.createTaskFromMessageToolExecutor = createTaskFromMessageToolExecutor
                ?? throw new ArgumentNullException(nameof(createTaskFromMessageToolExecutor));
            this.setSuggestedMessageActionsToolExecutor = setSuggestedMessageActionsToolExecutor
                ?? throw new ArgumentNullException(nameof(setSuggestedMessageActionsToolExecutor));
            this.getAttachmentTextToolExecutor = getAttachmentTextToolExecutor
                ?? throw new ArgumentNullException(nameof(getAttachmentTextToolExecutor));
            this.composeMailDraftToolExecutor = composeMailDraftToolExecutor
                ?? throw new ArgumentNullException(nameof(composeMailDraftToolExecutor));
            this.createInlineReplyDraftToolExecutor = createInlineReplyDraftToolExecutor
                ?? throw new ArgumentNullException(nameof(createInlineReplyDraftToolExecutor));
            this.editMailDraftToolExecutor = editMailDraftToolExecutor
                ?? throw new ArgumentNullException(nameof(editMailDraftToolExecutor));
            this.getEmailSelectionContextToolExecutor = getEmailSelectionContextToolExecutor
                ?? throw new ArgumentNullException(nameof(getEmailSelectionContextToolExecutor));
            this.replaceMailDraftToolExecutor = replaceMailDraftToolExecutor
                ?? throw new ArgumentNullException(nameof(replaceMailDraftToolExecutor));
            this.replaceEmailSelectionToolExecutor = replaceEmailSelectionToolExecutor
                ?? throw new ArgumentNullException(nameof(replaceEmailSelectionToolExecutor));
            this.simpleOutlookActionToolExecutor = simpleOutlookActionToolExecutor
                ?? throw new ArgumentNullException(nameof(simpleOutlookActionToolExecutor));
            this.getFileTextToolExecutor = getFileTextToolExecutor
                ?? throw new ArgumentNullException(nameof(getFileTextToolExecutor));
            this.openExternalLinkToolExecutor = openExternalLinkToolExecutor
                ?? throw new ArgumentNullException(nameof(openExternalLinkToolExecutor));
            this.runPowerShellToolExecutor = runPowerShellToolExecutor
                ?? throw new ArgumentNullException(nameof(runPowerShellToolExecutor));
            this.runCSharpScriptToolExecutor = runCSharpScriptToolExecutor
                ?? throw new ArgumentNullException(nameof(runCSharpScriptToolExecutor));
        }

        /// <summary>
        /// Dispatches through a chain of name checks in which the first match wins. The chosen
        /// executor's Task is returned as is, not awaited here, so its completion, faults and
        /// cancellation reach the caller unchanged.
        /// </summary>
        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // A null call is treated as a caller error and throws here, whereas
            // GetPreExecutionApprovalRequest returns null for it.
            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // Substitutes the shared empty context so that no delegate receives a null context
            // from this path.
            executionContext = executionContext ?? AgentToolExecutionContext.Empty;

            // Names are compared with OrdinalIgnoreCase, so "Read_Transcript_Event" routes the
            // same as the lower-case form; a null Tool matches none of these literal checks.
            if (string.Equals(toolCall.Tool, "read_transcript_event", StringComparison.OrdinalIgnoreCase))
            {
                return transcriptEventToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "read_tool_definitions", StringComparison.OrdinalIgnoreCase))
            {
                return toolDefinitionToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            // Five memory tool names share one executor, which receives the whole call and can
            // tell them apart by toolCall.Tool.
            if (string.Equals(toolCall.Tool, "read_mail_memory", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "search_memory", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "search_memory_text", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "search_memory_semantic", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "search_memory_hybrid", StringComparison.OrdinalIgnoreCase))
            {
                return memoryToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "help", StringComparison.OrdinalIgnoreCase))
            {
                return helpToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            // Reading, upserting and deleting learning entries all go to the same executor.
            if (string.Equals(toolCall.Tool, "read_learning", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "upsert_learning", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "delete_learning", StringComparison.OrdinalIgnoreCase))
            {
                return learningToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "resolve_name", StringComparison.OrdinalIgnoreCase))
            {
                return resolveNameToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            // Both search names reach one executor, so any difference between them is decided
            // there, not here.
            if (string.Equals(toolCall.Tool, "search_emails", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "show_email_search", StringComparison.OrdinalIgnoreCase))
            {
                return searchEmailsToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "list_calendar_events", StringComparison.OrdinalIgnoreCase))
            {
                return listCalendarEventsToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "get_free_busy", StringComparison.OrdinalIgnoreCase))
            {
                return getFreeBusyToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            // The profile and global category names are interchangeable at this level: both list
            // names reach one executor, and both add names reach another below.
            if (string.Equals(toolCall.Tool, "list_profile_categories", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "list_global_categories", StringComparison.OrdinalIgnoreCase))
            {
                return listProfileCategoriesToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "add_profile_category", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "add_global_category", StringComparison.OrdinalIgnoreCase))
            {
                return addProfileCategoryToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "run_outlook_ui_command", StringComparison.OrdinalIgnoreCase))
            {
                return runOutlookUiCommandToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "create_contact_from_message", StringComparison.OrdinalIgnoreCase))
            {
                return createContactFromMessageToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "create_appointment_from_message", StringComparison.OrdinalIgnoreCase))
            {
                return createAppointmentFromMessageToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "create_task_from_message", StringComparison.OrdinalIgnoreCase))
            {
                return createTaskFromMessageToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "set_suggested_message_actions", StringComparison.OrdinalIgnoreCase))
            {
                return setSuggestedMessageActionsToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "get_attachment_text", StringComparison.OrdinalIgnoreCase))
            {
                return getAttachmentTextToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            // All four new-draft variants, plain, reply, reply-all and forward, share the compose
            // executor; the inline reply draft has its own branch below.
            if (string.Equals(toolCall.Tool, "create_email_draft", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "create_reply_draft", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "create_reply_all_draft", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolCall.Tool, "create_forward_draft", StringComparison.OrdinalIgnoreCase))
            {
                return composeMailDraftToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "create_inline_reply_draft", StringComparison.OrdinalIgnoreCase))
            {
                return createInlineReplyDraftToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "edit_email_draft", StringComparison.OrdinalIgnoreCase))
            {
                return editMailDraftToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "get_email_selection_context", StringComparison.OrdinalIgnoreCase))
            {
                return getEmailSelectionContextToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "replace_email_draft", StringComparison.OrdinalIgnoreCase))
            {
                return replaceMailDraftToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "replace_email_selection", StringComparison.OrdinalIgnoreCase))
            {
                return replaceEmailSelectionToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            // This predicate check comes after every exact-name branch above, so a name matched
            // earlier never reaches the simple action executor even if it would claim it. The four
            // names below are reached only when it declines them.
            if (simpleOutlookActionToolExecutor.SupportsTool(toolCall.Tool))
            {
                return simpleOutlookActionToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "get_file_text", StringComparison.OrdinalIgnoreCase))
            {
                return getFileTextToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "open_external_link", StringComparison.OrdinalIgnoreCase))
            {
                return openExternalLinkToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "run_powershell", StringComparison.OrdinalIgnoreCase))
            {
                return runPowerShellToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            if (string.Equals(toolCall.Tool, "run_csharp_script", StringComparison.OrdinalIgnoreCase))
            {
                return runCSharpScriptToolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken);
            }

            // Unknown names end here with a completed, failed result instead of an exception. For
            // tool "foo", OutputText is the serialized object whose Error reads No pane host
            // executor is registered for tool 'foo'. CallId and Tool are copied so the caller can
            // pair the result with its call.
            return Task.FromResult(new AgentToolResult
            {
                CallId = toolCall.CallId,
                Tool = toolCall.Tool,
                Success = false,
                ResultSummary = "Unsupported tool request.",
                OutputText = JsonSerialization.Serialize(new
                {
                    Error = "No pane host executor is registered for tool '" + toolCall.Tool + "'."
                })
            });
        }

        /// <summary>
        /// Only script, PowerShell, simple Outlook action and file-text calls can produce an
        /// approval request. Every other name, and a null call, returns null.
        /// </summary>
        public AgentToolApprovalRequest GetPreExecutionApprovalRequest(AgentToolCall toolCall)
        {
            if (toolCall == null)
            {
                return null;
            }

            // Here the two script names are tested before SupportsTool, so they always reach their
            // own executors' approval logic. get_file_text is tested after SupportsTool, as in
            // ExecuteAsync.
            if (string.Equals(toolCall.Tool, "run_csharp_script", StringComparison.OrdinalIgnoreCase))
            {
                return runCSharpScriptToolExecutor.GetPreExecutionApprovalRequest(toolCall);
            }

            if (string.Equals(toolCall.Tool, "run_powershell", StringComparison.OrdinalIgnoreCase))
            {
                return runPowerShellToolExecutor.GetPreExecutionApprovalRequest(toolCall);
            }

            // A simple Outlook action gets its approval request from the same executor that later
            // runs it.
            if (simpleOutlookActionToolExecutor.SupportsTool(toolCall.Tool))
            {
                return simpleOutlookActionToolExecutor.GetPreExecutionApprovalRequest(toolCall);
            }

            if (string.Equals(toolCall.Tool, "get_file_text", StringComparison.OrdinalIgnoreCase))
            {
                return getFileTextToolExecutor.GetPreExecutionApprovalRequest(toolCall);
            }

            return null;
        }

        /// <summary>
        /// Scope creation is delegated wholly to the simple action executor for every batch,
        /// whatever tools it holds. The sequential path disposes the returned object when its loop
        /// ends.
        /// </summary>
        public IDisposable BeginToolBatch(IReadOnlyList<AgentToolCall> toolCalls)
        {
            return simpleOutlookActionToolExecutor.BeginToolBatch(toolCalls);
        }

        /// <summary>
        /// A batch goes whole to the simple action executor only when its CanExecuteBatch accepts
        /// the list; otherwise the fallback below runs each call in order.
        /// </summary>
        public Task<IReadOnlyList<AgentToolResult>> ExecuteBatchAsync(
            IReadOnlyList<AgentToolCall> toolCalls,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            if (simpleOutlookActionToolExecutor.CanExecuteBatch(toolCalls))
            {
                return simpleOutlookActionToolExecutor.ExecuteBatchAsync(toolCalls, executionContext, cancellationToken);
            }

            return ExecuteBatchSequentiallyAsync(toolCalls, executionContext, cancellationToken);
        }

        /// <summary>
        /// Runs the calls strictly one after another, awaiting each before starting the next, so
        /// results keep the input order and count: three calls give three results at indexes 0, 1
        /// and 2.
        /// </summary>
        private async Task<IReadOnlyList<AgentToolResult>> ExecuteBatchSequentiallyAsync(
            IReadOnlyList<AgentToolCall> toolCalls,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            List<AgentToolResult> results = new List<AgentToolResult>();
            // Null or empty input returns an empty list without opening a batch scope.
            if (toolCalls == null || toolCalls.Count == 0)
            {
                return results;
            }

            // The scope is held for the whole loop and disposed even when a call throws or
            // cancellation is raised. In those cases the results gathered so far are lost, because
            // the exception leaves the method.
            using (BeginToolBatch(toolCalls))
            {
                for (int index = 0; index < toolCalls.Count; index++)
                {
                    var toolCall = toolCalls[index];
                    // Cancellation is checked before each call, so a token cancelled mid-batch
                    // stops the next call from starting but does not undo calls already finished.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each call goes through ExecuteAsync, so routing, null-context substitution
                    // and the unsupported-tool result work as for single calls.
                    // ConfigureAwait(false) lets later iterations continue off the caller's
                    // synchronization context.
                    results.Add(await ExecuteAsync(toolCall, executionContext, cancellationToken).ConfigureAwait(false));
                }
            }

            return results;
        }
    }
}
