/*
 * Drives a multi-turn exchange with a model provider. Each pass builds a fresh request from a
 * growing conversation list and asks AgentLoopClient for the next turn. It then returns, steers a
 * retry, pauses for approval, or runs the turn's tool calls and appends their results. Attempts
 * and token usage accumulate across all turns, failed ones included, and every outcome carries the
 * conversation so far. Tool calls pass the draft grounding policy and the AllowedToolNames filter,
 * then run as one batch or one at a time, with results mapped back to call order. The
 * onIntermediateItem callback sees each calls item before execution and each results item after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Asks the provider for turns until one is terminal. Tool-call turns are executed and their
    /// results fed back; a call that needs approval pauses the loop with the pending calls, and a
    /// terminal turn with inline tool calls is finalized only when all of them succeed.
    /// </summary>
    public sealed class AgentToolLoopRunner
    {
        private readonly AgentLoopClient loopClient;
        /// <summary>
        /// Besides running calls, the executor is probed for IAgentToolApprovalPlanner,
        /// IAgentToolBatchExecutor and IAgentToolBatchScopeProvider; each interface it lacks simply
        /// turns that feature off.
        /// </summary>
        private readonly IAgentToolExecutor toolExecutor;

        public AgentToolLoopRunner(AgentLoopClient loopClient, IAgentToolExecutor toolExecutor)
        {
            this.loopClient = loopClient ?? throw new ArgumentNullException(nameof(loopClient));
            this.toolExecutor = toolExecutor ?? throw new ArgumentNullException(nameof(toolExecutor));
        }

        /// <summary>
        /// Returns Success with the final turn as Value, Failure with a message, or Paused with the
        /// calls awaiting approval.
        /// </summary>
        public async Task<StructuredResponseResult<AgentConversationItem>> GetTerminalTurnAsync(
            string apiKey,
            AgentLoopRequest request,
            Func<AgentConversationItem, CancellationToken, Task> onIntermediateItem,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The caller's messages are copied into a new list, so appends here never touch
            // request.Messages; a null list starts the conversation empty.
            var conversation = new List<AgentConversationItem>(request.Messages ?? Array.Empty<AgentConversationItem>());
            var totals = new TokenTotals();
            // Tool rounds and steered error retries both count against MaxToolIterations; with a
            // limit of 3, a fourth turn that still asks for tools fails at the check below.
            int toolRounds = 0;
            // Sums AttemptsUsed from every turn, so attempts the client makes within one turn are
            // counted too.
            int attempts = 0;
            StructuredResponseResult<AgentConversationItem> turnResult = null;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The request is rebuilt on every pass so the provider sees the turns, tool
                // results and repair messages appended on earlier passes.
                turnResult = await loopClient.GetNextTurnAsync(apiKey, CreateTurnRequest(request, conversation), cancellationToken).ConfigureAwait(false);
                attempts += turnResult.AttemptsUsed;
                // Usage is added before the success check, so a failed turn's tokens still appear
                // in the Failure result.
                totals.Add(turnResult);
                if (!turnResult.IsSuccess)
                {
                    return StructuredResponseResult<AgentConversationItem>.Failure(
                        turnResult.ProviderResult, turnResult.RawResponseText, turnResult.ErrorMessage ?? "The provider did not return a usable reply.",
                        attempts, conversation, totals.Prompt, totals.Completion, totals.Total, totals.Estimate);
                }

                AgentConversationItem turn = turnResult.Value;
                turn.PromptTokenCount = turn.PromptTokenCount ?? turnResult.AggregatePromptTokenCount;
                turn.CompletionTokenCount = turn.CompletionTokenCount ?? turnResult.AggregateCompletionTokenCount;
                turn.TotalTokenCount = turn.TotalTokenCount ?? turnResult.AggregateTotalTokenCount;
                // Together these flags split four cases: a ToolCalls turn with calls runs them, a
                // ToolCalls turn without calls fails, another kind with inline calls runs them
                // before it may stand, and another kind without calls is final.
                bool hasToolCalls = turn.ToolCalls != null && turn.ToolCalls.Count > 0;
                bool isToolCallTurn = turn.AssistantKind == AgentTurnKind.ToolCalls;

                if (!hasToolCalls)
                {
                    if (isToolCallTurn)
                    {
                        return Fail(turnResult, "The provider asked for tool calls but listed none.", attempts, conversation, totals);
                    }

                    // An Error turn gets one steered retry toward the script or shell fallback.
                    if (AgentErrorSemanticRetryPolicy.ShouldRetry(request, conversation, turn) && toolRounds < request.MaxToolIterations)
                    {
                        // The error turn is kept before the repair instruction so the provider
                        // reads its own reply first; the retry spends a tool round, so repeated
                        // retries end at the limit.
                        conversation.Add(turn);
                        conversation.Add(AgentErrorSemanticRetryPolicy.CreateRepairTurn(request));
                        toolRounds++;
                        continue;
                    }

                    // The final turn goes back as Value and is not appended, so the returned
                    // conversation ends with the item before it.
                    return StructuredResponseResult<AgentConversationItem>.Success(
                        turn, turnResult.ProviderResult, turnResult.RawResponseText, attempts, conversation,
                        totals.Prompt, totals.Completion, totals.Total, totals.Estimate);
                }

                // Checked before the round is counted, so a MaxToolIterations of 0 fails the first
                // turn that carries any tool calls.
                if (toolRounds >= request.MaxToolIterations)
                {
                    return Fail(turnResult, "The tool loop stopped after " + request.MaxToolIterations + " tool iterations without a final answer.", attempts, conversation, totals);
                }

                toolRounds++;
                // The turn is recorded even when its kind is terminal, so a later pass shows the
                // provider the inline calls it made.
                conversation.Add(turn);
                // A terminal turn with inline calls is reported as a plain tool-call item, so the
                // caller records the calls now and the terminal reply only once it stands.
                AgentConversationItem callsItem = isToolCallTurn
                    ? turn
                    : new AgentConversationItem { Kind = turn.Kind, AssistantKind = AgentTurnKind.ToolCalls, ToolCalls = turn.ToolCalls };
                // Runs before the approval check, so the caller has the calls item even when the
                // loop pauses.
                await NotifyAsync(onIntermediateItem, callsItem, cancellationToken).ConfigureAwait(false);

                // Approval is checked before any call in the batch runs; on a pause no results are
                // appended, and a terminal turn is carried in PendingTerminalAssistantTurn, which
                // is null for a plain ToolCalls turn.
                AgentToolApprovalRequest approvalRequest = GetApprovalRequest(request, turn.ToolCalls);
                if (approvalRequest != null)
                {
                    return StructuredResponseResult<AgentConversationItem>.Paused(
                        turnResult.ProviderResult,
                        turnResult.RawResponseText,
                        new AgentToolLoopPauseInfo
                        {
                            ApprovalRequest = approvalRequest,
                            PendingToolCalls = turn.ToolCalls,
                            PendingTerminalAssistantTurn = isToolCallTurn ? null : turn
                        },
                        attempts, conversation, totals.Prompt, totals.Completion, totals.Total, totals.Estimate);
                }

                IReadOnlyList<AgentToolResult> results = await ExecuteToolCallsAsync(request, conversation, turn.ToolCalls, cancellationToken).ConfigureAwait(false);
                var resultsItem = new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.ToolResults,
                    ToolResults = results
                };
                // The results are appended after the turn that asked for them, so the next pass
                // sends the provider both.
                conversation.Add(resultsItem);
                await NotifyAsync(onIntermediateItem, resultsItem, cancellationToken).ConfigureAwait(false);

                // A ToolCalls turn always loops back so the provider can read its results; only a
                // terminal turn with inline calls can end the loop here.
                if (!isToolCallTurn)
                {
                    // A null entry counts as success. Example: with three inline calls where the
                    // second failed, the turn is not finalized; a repair message naming that call
                    // is appended and the loop asks again.
                    if (results.All(result => result == null || result.Success))
                    {
                        return StructuredResponseResult<AgentConversationItem>.Success(
                            turn, turnResult.ProviderResult, turnResult.RawResponseText, attempts, conversation,
                            totals.Prompt, totals.Completion, totals.Total, totals.Estimate);
                    }

                    // The next pass feeds the failure summary back; any tool calls it returns
                    // consume a further round, so repeated failures stop at MaxToolIterations.
                    conversation.Add(CreateTerminalToolFailureRepairTurn(results));
                }
            }
        }

        /// <summary>
        /// Copies every setting of the caller's request but replaces Messages with a snapshot
        /// array, so items appended later do not change a request already sent.
        /// </summary>
        private static AgentLoopRequest CreateTurnRequest(AgentLoopRequest request, IReadOnlyList<AgentConversationItem> conversation)
        {
            return new AgentLoopRequest
            {
                Model = request.Model,
                SystemPrompt = request.SystemPrompt,
                EnableWebSearch = request.EnableWebSearch,
                ReasoningProfile = request.ReasoningProfile,
                OnProviderStreamEventAsync = request.OnProviderStreamEventAsync,
                TokenEstimator = request.TokenEstimator,
                AllowedToolNames = request.AllowedToolNames,
                CanAttemptRunGeneratedScripts = request.CanAttemptRunGeneratedScripts,
                CanAttemptRunPowerShell = request.CanAttemptRunPowerShell,
                Messages = conversation.ToArray(),
                MaxTokens = request.MaxTokens,
                MaxParseAttempts = request.MaxParseAttempts,
                MaxToolIterations = request.MaxToolIterations
            };
        }

        /// <summary>
        /// Returns the first approval request for an allowed call, in call order.
        /// </summary>
        private AgentToolApprovalRequest GetApprovalRequest(AgentLoopRequest request, IReadOnlyList<AgentToolCall> toolCalls)
        {
            // An executor without a planner never pauses the loop for approval.
            if (!(toolExecutor is IAgentToolApprovalPlanner planner))
            {
                return null;
            }

            foreach (AgentToolCall toolCall in toolCalls)
            {
                // Calls outside AllowedToolNames are not offered for approval, since they only
                // receive a failed result.
                AgentToolApprovalRequest approvalRequest = IsAllowed(request, toolCall) ? planner.GetPreExecutionApprovalRequest(toolCall) : null;
                if (approvalRequest != null)
                {
                    return approvalRequest;
                }
            }

            return null;
        }

        /// <summary>
        /// Calls outside AllowedToolNames and draft creation blocked by the grounding policy get
        /// failed results; the rest run as one batch. Result i always matches call i.
        /// </summary>
        private async Task<IReadOnlyList<AgentToolResult>> ExecuteToolCallsAsync(
            AgentLoopRequest request,
            IReadOnlyList<AgentConversationItem> conversation,
            IReadOnlyList<AgentToolCall> toolCalls,
            CancellationToken cancellationToken)
        {
            bool hasGroundingResult = DraftGroundingToolBatchPolicy.ContainsPriorGroundingSearchResult(conversation);
            bool blockDrafts = DraftGroundingToolBatchPolicy.ShouldBlockDraftCreation(toolCalls, hasGroundingResult);
            // When drafts are blocked, only the calls GetExecutableCalls returns go on; the full
            // call list is passed again to the merge at the end.
            IReadOnlyList<AgentToolCall> groundedCalls = blockDrafts
                ? DraftGroundingToolBatchPolicy.GetExecutableCalls(toolCalls, hasGroundingResult)
                : toolCalls;
            // Only allowed calls reach the executor; every other grounded call gets a 'not
            // available' failure in the loop below.
            List<AgentToolCall> executableCalls = groundedCalls.Where(toolCall => IsAllowed(request, toolCall)).ToList();
            var context = new AgentToolExecutionContext
            {
                OnProviderStreamEventAsync = request.OnProviderStreamEventAsync,
                AllowedToolNames = request.AllowedToolNames
            };

            IReadOnlyList<AgentToolResult> executedResults = await ExecuteBatchAsync(executableCalls, context, cancellationToken).ConfigureAwait(false);
            var resultsByCall = new Dictionary<AgentToolCall, AgentToolResult>();
            for (int index = 0; index < executableCalls.Count; index++)
            {
                // Results pair with calls by position. If the executor returns fewer results than
                // calls, the extra calls get 'no result' failures, and surplus results are
                // dropped.
                resultsByCall[executableCalls[index]] = NormalizeResult(executableCalls[index], index < executedResults.Count ? executedResults[index] : null);
            }

            var groundedResults = new List<AgentToolResult>();
            // Walking groundedCalls rather than executableCalls puts the filtered-out calls back
            // in their original positions.
            foreach (AgentToolCall toolCall in groundedCalls)
            {
                groundedResults.Add(resultsByCall.TryGetValue(toolCall, out AgentToolResult result)
                    ? result
                    : CreateFailure(toolCall, "Tool is not available on this turn.", "Tool '" + toolCall?.Tool + "' is not in the available tools for this turn."));
            }

            return blockDrafts
                ? DraftGroundingToolBatchPolicy.MergeResultsWithBlockedDrafts(toolCalls, groundedResults, hasGroundingResult)
                : groundedResults;
        }

        private async Task<IReadOnlyList<AgentToolResult>> ExecuteBatchAsync(
            IReadOnlyList<AgentToolCall> toolCalls,
            AgentToolExecutionContext context,
            CancellationToken cancellationToken)
        {
            // An empty batch returns at once, so the executor sees no call and no batch scope is
            // opened.
            if (toolCalls.Count == 0)
            {
                return Array.Empty<AgentToolResult>();
            }

            if (toolExecutor is IAgentToolBatchExecutor batchExecutor)
            {
                // A null reply from a batch executor is treated as empty, which the caller turns
                // into one 'no result' failure per call; exceptions from it are not caught here.
                return await batchExecutor.ExecuteBatchAsync(toolCalls, context, cancellationToken).ConfigureAwait(false)
                    ?? Array.Empty<AgentToolResult>();
            }

            var results = new List<AgentToolResult>();
            // A using statement over null is allowed, so an executor without a scope provider runs
            // the calls with no scope around them.
            using ((toolExecutor as IAgentToolBatchScopeProvider)?.BeginToolBatch(toolCalls))
            {
                foreach (AgentToolCall toolCall in toolCalls)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        results.Add(await toolExecutor.ExecuteAsync(toolCall, context, cancellationToken).ConfigureAwait(false));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation propagates instead of becoming a failed result; any other
                        // exception becomes a failure and the next call still runs.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        results.Add(CreateFailure(toolCall, "Tool execution failed.", exception.Message));
                    }
                }
            }

            return results;
        }

        private static bool IsAllowed(AgentLoopRequest request, AgentToolCall toolCall)
        {
            // A null AllowedToolNames allows every tool. Names compare ignoring case, and a null
            // tool name is compared as an empty string.
            return toolCall != null
                && (request.AllowedToolNames == null
                    || request.AllowedToolNames.Contains(toolCall.Tool ?? string.Empty, StringComparer.OrdinalIgnoreCase));
        }

        private static AgentToolResult NormalizeResult(AgentToolCall toolCall, AgentToolResult result)
        {
            if (result == null)
            {
                return CreateFailure(toolCall, "Tool returned no result.", "The tool executor returned no result.");
            }

            // Fills only what the executor left blank, so each result can still be tied to its
            // call; the executor's object is changed in place.
            result.CallId = result.CallId ?? toolCall.CallId;
            result.Tool = result.Tool ?? toolCall.Tool;
            return result;
        }

        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string message)
        {
            // A null call yields a null CallId and Tool; the message is wrapped as JSON under an
            // error key.
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new { error = message })
            };
        }

        private static AgentConversationItem CreateTerminalToolFailureRepairTurn(IReadOnlyList<AgentToolResult> results)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Your previous reply chose a terminal branch with inline tool calls, and one or more of them failed, so it was not finalized.");
            builder.AppendLine("Review the tool results and return corrected tool_calls, or a new final_answer, ask_user or error that matches the actual outcome.");
            // Only failed, non-null results are listed, one line each; a missing summary falls
            // back to a generic text.
            foreach (AgentToolResult result in results.Where(result => result != null && !result.Success))
            {
                builder.AppendLine("- Tool `" + result.Tool + "` (call_id `" + result.CallId + "`): " + (result.ResultSummary ?? "Tool execution failed."));
            }

            // The text goes out as a developer message in UserHiddenInstruction, and TrimEnd drops
            // the newline left by the last AppendLine.
            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.DeveloperMessage,
                UserHiddenInstruction = builder.ToString().TrimEnd()
            };
        }

        private static StructuredResponseResult<AgentConversationItem> Fail(
            StructuredResponseResult<AgentConversationItem> turnResult,
            string message,
            int attempts,
            IReadOnlyList<AgentConversationItem> conversation,
            TokenTotals totals)
        {
            return StructuredResponseResult<AgentConversationItem>.Failure(
                turnResult.ProviderResult, turnResult.RawResponseText, message, attempts, conversation,
                totals.Prompt, totals.Completion, totals.Total, totals.Estimate);
        }

        private static Task NotifyAsync(Func<AgentConversationItem, CancellationToken, Task> onIntermediateItem, AgentConversationItem item, CancellationToken cancellationToken)
        {
            // A null callback is skipped with a completed task; an exception from the callback
            // propagates out of the loop.
            return onIntermediateItem == null ? Task.CompletedTask : onIntermediateItem(item, cancellationToken);
        }

        /// <summary>
        /// Sums the per-turn counts; a total stays null until some turn reports it.
        /// </summary>
        private sealed class TokenTotals
        {
            public int? Prompt;
            public int? Completion;
            public int? Total;
            public int? Estimate;

            public void Add(StructuredResponseResult<AgentConversationItem> result)
            {
                Prompt = Sum(Prompt, result.AggregatePromptTokenCount);
                Completion = Sum(Completion, result.AggregateCompletionTokenCount);
                Total = Sum(Total, result.AggregateTotalTokenCount);
                Estimate = Sum(Estimate, result.AggregateTokenCountEstimate);
            }

            private static int? Sum(int? left, int? right)
            {
                // A missing value counts as 0 once either side has one. Example: null+null stays
                // null, null+120 is 120, and 80+120 is 200.
                return left.HasValue || right.HasValue ? left.GetValueOrDefault() + right.GetValueOrDefault() : (int?)null;
            }
        }
    }
}
