/*
 * Carries the details of what started a workflow run and makes them reachable from any code on the
 * same asynchronous flow. A WorkflowExecutionContext is built with normalized IDs and installed
 * through WorkflowExecutionScope.Enter. Code reads it back through WorkflowExecutionScope.Current,
 * and it can open the source message through a new Redemption session handed over in a
 * WorkflowScopedCurrentItem. Disposing a scope restores the context that was current before Enter,
 * so nested scopes must be disposed in reverse order of entry.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Redemption;
using Skipper.Agent.Workflows;

namespace Skipper.Agent.AddIn.Workflows
{
    internal sealed class WorkflowExecutionContext
    {
        public WorkflowExecutionContext(
            WorkflowTriggerKind triggerKind,
            string? sourceEntryId,
            string? sourceStoreId,
            bool isTestExecution)
        {
            TriggerKind = triggerKind;
            // Blank or whitespace-only IDs become null and others lose surrounding spaces, so "  "
            // yields null and " AB " yields "AB"; OpenCurrentItem relies on this to reject a
            // missing ID.
            SourceEntryId = string.IsNullOrWhiteSpace(sourceEntryId) ? null : sourceEntryId.Trim();
            SourceStoreId = string.IsNullOrWhiteSpace(sourceStoreId) ? null : sourceStoreId.Trim();
            IsTestExecution = isTestExecution;
        }

        public WorkflowTriggerKind TriggerKind { get; }

        public string? SourceEntryId { get; }

        public string? SourceStoreId { get; }

        public bool IsTestExecution { get; }

        /// <summary>
        /// On success the caller owns the returned wrapper and must dispose it to release both the
        /// item and the session. On any failure, including the checks below, whatever was acquired
        /// is released before the exception is rethrown.
        /// </summary>
        public WorkflowScopedCurrentItem OpenCurrentItem()
        {
            if (string.IsNullOrWhiteSpace(SourceEntryId))
            {
                throw new InvalidOperationException(
                    "The workflow execution context does not have a current Outlook item Entry ID.");
            }

            RDOSession? session = null;
            object? item = null;

            try
            {
                session = Globals.ThisAddIn?.CreateRedemptionSession();
                if (session == null)
                {
                    throw new InvalidOperationException("Redemption is not available.");
                }

                item = session.GetMessageFromID(SourceEntryId, Type.Missing, Type.Missing);
                if (item == null)
                {
                    throw new InvalidOperationException(
                        "The workflow current Outlook item could not be resolved from its Entry ID.");
                }

                return new WorkflowScopedCurrentItem(session, item);
            }
            catch
            {
                ReleaseComObject(item);
                ReleaseComObject(session);
                throw;
            }
        }

        private static void ReleaseComObject(object? target)
        {
            // Null and non-COM values are ignored, and errors from the release are swallowed so
            // cleanup inside a catch block does not replace the exception being rethrown.
            if (target == null || !Marshal.IsComObject(target))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(target);
            }
            catch
            {
            }
        }
    }

    internal sealed class WorkflowExecutionScope : IDisposable
    {
        /// <summary>
        /// AsyncLocal makes the value follow the logical call flow, so awaited continuations see
        /// it, while a value set inside a child async flow does not leak back to the caller.
        /// </summary>
        private static readonly AsyncLocal<WorkflowExecutionContext?> CurrentContext = new AsyncLocal<WorkflowExecutionContext?>();
        private readonly WorkflowExecutionContext? previousContext;

        private WorkflowExecutionScope(WorkflowExecutionContext? previousContext)
        {
            this.previousContext = previousContext;
        }

        public static WorkflowExecutionContext? Current
        {
            get
            {
                return CurrentContext.Value;
            }
        }

        public static WorkflowExecutionScope Enter(WorkflowExecutionContext context)
        {
            var previousContext = CurrentContext.Value;
            CurrentContext.Value = context;
            return new WorkflowExecutionScope(previousContext);
        }

        public void Dispose()
        {
            CurrentContext.Value = previousContext;
        }
    }
}
