/*
 * Contracts for running agent tool calls, one at a time or as a batch, asking before a call
 * whether it needs approval, and opening a disposable scope around a batch; also lists edit
 * actions for a generated draft range.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public enum GeneratedDraftRangeEditAction
    {
        InsertNewContent = 0,
        ReplaceExistingContent = 1,
        RepairExistingContent = 2
    }

    public interface IAgentToolBatchExecutor
    {
        Task<IReadOnlyList<AgentToolResult>> ExecuteBatchAsync(IReadOnlyList<AgentToolCall> toolCalls, AgentToolExecutionContext executionContext, CancellationToken cancellationToken);
    }

    public interface IAgentToolExecutor
    {
        Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken);
    }

    public interface IAgentToolApprovalPlanner
    {
        AgentToolApprovalRequest GetPreExecutionApprovalRequest(AgentToolCall toolCall);
    }

    public interface IAgentToolBatchScopeProvider
    {
        /// <summary>
        /// Disposing the returned object ends the scope, so it can sit in a using block around the
        /// batch.
        /// </summary>
        IDisposable BeginToolBatch(IReadOnlyList<AgentToolCall> toolCalls);
    }
}
