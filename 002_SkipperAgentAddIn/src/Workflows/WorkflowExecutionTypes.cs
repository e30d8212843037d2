/*
 * Runs a list of workflows against a batch of items with bounded parallelism. Workflows are
 * null-filtered, cloned and sorted, and items without a usable entry id are dropped while the rest
 * are rebuilt with trimmed text. Each item runs through every workflow in order, one after
 * another. Up to the parallelism limit, separate items run at the same time, with a semaphore
 * acquired by the launcher and released by the item task. Results are written into an array slot
 * per item, so the output order follows the filtered input order rather than the order of
 * completion. The progress sink is passed down to each workflow run and also receives an
 * ItemCompleted update per item.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;
using Skipper.Agent.Workflows;

namespace Skipper.Agent.AddIn.Workflows
{
    internal sealed class WorkflowBatchExecutionService
    {
        /// <summary>
        /// Without an explicit limit, at most two items run concurrently.
        /// </summary>
        private const int DefaultMaxParallelItems = 2;

        private readonly WorkflowExecutionService workflowExecutionService;

        public WorkflowBatchExecutionService()
            : this(new WorkflowExecutionService())
        {
        }

        internal WorkflowBatchExecutionService(WorkflowExecutionService workflowExecutionService)
        {
            this.workflowExecutionService = workflowExecutionService
                ?? throw new ArgumentNullException(nameof(workflowExecutionService));
        }

        /// <summary>
        /// Returns one result per normalized item, not per input item. For example, five items of
        /// which two have blank SourceEntryId yield three results. If either list is empty after
        /// normalization, it returns an empty array at once.
        /// </summary>
        public async Task<IReadOnlyList<WorkflowItemExecutionResult>> ExecuteBatchAsync(
            IReadOnlyList<WorkflowDefinition> workflows,
            IReadOnlyList<WorkflowItemExecutionRequest> items,
            CancellationToken cancellationToken,
            IProgress<WorkflowExecutionProgressUpdate> progress = null,
            int maxParallelItems = DefaultMaxParallelItems)
        {
            List<WorkflowDefinition> orderedWorkflows = NormalizeWorkflows(workflows);
            List<WorkflowItemExecutionRequest> normalizedItems = NormalizeItems(items);
            if (orderedWorkflows.Count == 0 || normalizedItems.Count == 0)
            {
                return Array.Empty<WorkflowItemExecutionResult>();
            }

            // Clamps the limit to at least 1 and at most the item count. For example, 10 items
            // with maxParallelItems 0 gives 1, and 1 item with the default 2 also gives 1.
            int parallelism = Math.Min(normalizedItems.Count, Math.Max(1, maxParallelItems));
            WorkflowItemExecutionResult[] results = new WorkflowItemExecutionResult[normalizedItems.Count];

            using (SemaphoreSlim gate = new SemaphoreSlim(parallelism, parallelism))
            {
                List<Task> tasks = new List<Task>(normalizedItems.Count);
                for (int itemIndex = 0; itemIndex < normalizedItems.Count; itemIndex++)
                {
                    // Checked before each slot is acquired, so cancellation stops new items from
                    // starting.
                    cancellationToken.ThrowIfCancellationRequested();
                    // A slot is taken here and released in RunItemAsync's finally block, which
                    // keeps at most `parallelism` items in flight.
                    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    int resultIndex = itemIndex;
                    tasks.Add(RunItemAsync(
                        results,
                        resultIndex,
                        orderedWorkflows,
                        normalizedItems[resultIndex],
                        progress,
                        gate,
                        cancellationToken));
                }

                // Waits for every launched item. A task that ended by cancellation makes this
                // await throw instead of returning partial results.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }

            return results;
        }

        /// <summary>
        /// Writes only to its own results slot, so the array needs no locking. It always releases
        /// the gate slot it was started with.
        /// </summary>
        private async Task RunItemAsync(
            WorkflowItemExecutionResult[] results,
            int resultIndex,
            IReadOnlyList<WorkflowDefinition> orderedWorkflows,
            WorkflowItemExecutionRequest item,
            IProgress<WorkflowExecutionProgressUpdate> progress,
            SemaphoreSlim gate,
            CancellationToken cancellationToken)
        {
            List<WorkflowRunExecutionResult> workflowResults = new List<WorkflowRunExecutionResult>(orderedWorkflows.Count);
            // Tracks the workflow currently running so an exception can be attributed to it.
            WorkflowDefinition currentWorkflow = null;
            try
            {
                for (int workflowIndex = 0; workflowIndex < orderedWorkflows.Count; workflowIndex++)
                {
                    // Checked between workflows, so cancellation can stop an item partway through
                    // its workflow list.
                    cancellationToken.ThrowIfCancellationRequested();

                    WorkflowDefinition workflow = orderedWorkflows[workflowIndex];
                    currentWorkflow = workflow;
                    WorkflowExecutionResult executionResult = await workflowExecutionService.ExecuteAsync(
                        workflow,
                        item,
                        cancellationToken,
                        progress).ConfigureAwait(false);
                    workflowResults.Add(new WorkflowRunExecutionResult(workflow, executionResult));
                }

                WorkflowItemExecutionResult itemResult = new WorkflowItemExecutionResult(item, workflowResults);
                results[resultIndex] = itemResult;
                progress?.Report(WorkflowExecutionProgressUpdate.CreateItemCompleted(itemResult));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than recorded, so the batch ends cancelled
                // instead of reporting a failed item.
                throw;
            }
            catch (Exception exception)
            {
                // The failure goes to the workflow that was running, with the first workflow or an
                // empty definition as fallbacks. Results already collected are kept and the
                // remaining workflows are skipped. For example, with three workflows where the
                // second throws, the item ends with the first result, a failure for the second,
                // and nothing for the third.
                WorkflowDefinition fallbackWorkflow = currentWorkflow
                    ?? (orderedWorkflows.Count > 0 ? orderedWorkflows[0] : new WorkflowDefinition());
                workflowResults.Add(new WorkflowRunExecutionResult(
                    fallbackWorkflow,
                    WorkflowExecutionResult.CreateFailure(exception.Message)));
                WorkflowItemExecutionResult itemResult = new WorkflowItemExecutionResult(item, workflowResults);
                results[resultIndex] = itemResult;
                progress?.Report(WorkflowExecutionProgressUpdate.CreateItemCompleted(itemResult));
            }
            finally
            {
                // Released on success, failure and cancellation alike, so the launching loop can
                // always acquire the next slot.
                gate.Release();
            }
        }

        /// <summary>
        /// Skips null entries and sorts Clone() results by SortOrder, then WorkflowId, then
        /// DisplayName ignoring case. For example, two workflows with SortOrder 1 and WorkflowIds 5
        /// and 3 run with id 3 first.
        /// </summary>
        private static List<WorkflowDefinition> NormalizeWorkflows(IReadOnlyList<WorkflowDefinition> workflows)
        {
            List<WorkflowDefinition> result = new List<WorkflowDefinition>();
            if (workflows == null)
            {
                return result;
            }

            for (int index = 0; index < workflows.Count; index++)
            {
                WorkflowDefinition workflow = workflows[index];
                if (workflow != null)
                {
                    result.Add(workflow.Clone());
                }
            }

            result.Sort((left, right) =>
            {
                int comparison = left.SortOrder.CompareTo(right.SortOrder);
                if (comparison != 0)
                {
                    return comparison;
                }

                comparison = left.WorkflowId.CompareTo(right.WorkflowId);
                if (comparison != 0)
                {
                    return comparison;
                }

                return StringComparer.OrdinalIgnoreCase.Compare(left.DisplayName, right.DisplayName);
            });
            return result;
        }

        /// <summary>
        /// Skips null items and items whose SourceEntryId is blank. The rest are rebuilt with
        /// trimmed id, store and search-key text, and duplicates are kept.
        /// </summary>
        private static List<WorkflowItemExecutionRequest> NormalizeItems(
            IReadOnlyList<WorkflowItemExecutionRequest> items)
        {
            List<WorkflowItemExecutionRequest> result = new List<WorkflowItemExecutionRequest>();
            if (items == null)
            {
                return result;
            }

            for (int index = 0; index < items.Count; index++)
            {
                WorkflowItemExecutionRequest item = items[index];
                string sourceEntryId = NormalizeText(item?.SourceEntryId);
                if (sourceEntryId == null)
                {
                    continue;
                }

                result.Add(new WorkflowItemExecutionRequest
                {
                    SourceEntryId = sourceEntryId,
                    SourceStoreId = NormalizeText(item.SourceStoreId),
                    SourceSearchKey = NormalizeText(item.SourceSearchKey),
                    IsTestExecution = item.IsTestExecution,
                    ReceivedTimeUtc = item.ReceivedTimeUtc
                });
            }

            return result;
        }

        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    internal sealed class WorkflowItemExecutionRequest
    {
        public string SourceEntryId { get; set; }

        public string SourceStoreId { get; set; }

        public string SourceSearchKey { get; set; }

        public DateTime? ReceivedTimeUtc { get; set; }

        public bool IsTestExecution { get; set; }
    }

    /// <summary>
    /// WorkflowResults is never null; a null list becomes an empty array.
    /// </summary>
    internal sealed class WorkflowItemExecutionResult
    {
        public WorkflowItemExecutionResult(
            WorkflowItemExecutionRequest item,
            IReadOnlyList<WorkflowRunExecutionResult> workflowResults)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
            WorkflowResults = workflowResults ?? Array.Empty<WorkflowRunExecutionResult>();
        }

        public WorkflowItemExecutionRequest Item { get; }

        public IReadOnlyList<WorkflowRunExecutionResult> WorkflowResults { get; }
    }

    internal sealed class WorkflowRunExecutionResult
    {
        public WorkflowRunExecutionResult(WorkflowDefinition workflow, WorkflowExecutionResult executionResult)
        {
            Workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
            // A null execution result becomes an explicit failure, so consumers can always read
            // ExecutionResult.
            ExecutionResult = executionResult
                ?? WorkflowExecutionResult.CreateFailure("Workflow execution returned no result.");
        }

        public WorkflowDefinition Workflow { get; }

        public WorkflowExecutionResult ExecutionResult { get; }
    }

    /// <summary>
    /// ToolTrace updates carry the item, workflow and conversation item. ItemCompleted updates
    /// carry the item result and its item, leaving the other properties null.
    /// </summary>
    internal sealed class WorkflowExecutionProgressUpdate
    {
        public WorkflowExecutionProgressKind Kind { get; private set; }

        public WorkflowItemExecutionRequest Item { get; private set; }

        public WorkflowDefinition Workflow { get; private set; }

        public AgentConversationItem ConversationItem { get; private set; }

        public WorkflowItemExecutionResult ItemResult { get; private set; }

        public static WorkflowExecutionProgressUpdate CreateToolTrace(
            WorkflowItemExecutionRequest item,
            WorkflowDefinition workflow,
            AgentConversationItem conversationItem)
        {
            return new WorkflowExecutionProgressUpdate
            {
                Kind = WorkflowExecutionProgressKind.ToolTrace,
                Item = item,
                Workflow = workflow,
                ConversationItem = conversationItem
            };
        }

        public static WorkflowExecutionProgressUpdate CreateItemCompleted(WorkflowItemExecutionResult itemResult)
        {
            return new WorkflowExecutionProgressUpdate
            {
                Kind = WorkflowExecutionProgressKind.ItemCompleted,
                Item = itemResult?.Item,
                ItemResult = itemResult
            };
        }
    }
}
