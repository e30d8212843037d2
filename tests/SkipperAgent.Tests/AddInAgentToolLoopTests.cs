/*
 * Tests for AgentToolLoopRunner, run against scripted model replies and a fake tool executor.
 * RunAsync gives each run a model name and one user message, feeds the replies in order through
 * QueueTextClient, and gathers each intermediate conversation item the runner reports.
 * FakeExecutor records every tool it runs. It can fail one named tool or ask approval for one.
 * Each test follows one path of the loop: a tool call and then an answer, the iteration limit, a
 * pause for approval, a tool outside the allowed names, a terminal turn whose inline tool failed,
 * and repair of an error turn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;
using Xunit;

namespace SkipperAgent.Tests
{
    public class AddInAgentToolLoopTests
    {
        /// <summary>
        /// One tool call (call id c1, tool help, no arguments), and a final answer whose visible
        /// text is "Done.".
        /// </summary>
        private const string HelpCall = "{\"kind\":\"tool_calls\",\"tool_calls\":[{\"call_id\":\"c1\",\"tool\":\"help\",\"arguments\":{}}]}";
        private const string Done = "{\"kind\":\"final_answer\",\"visible_text\":\"Done.\"}";

        [Fact]
        public async Task ToolCallThenAnswer_RunsTheToolAndReturnsTheFinalTurn()
        {
            var executor = new FakeExecutor();
            var intermediate = new List<AgentConversationItem>();

            // The replies are dequeued in order: HelpCall makes the runner run help, then Done
            // ends the loop.
            var result = await RunAsync(executor, new AgentLoopRequest(), intermediate, HelpCall, Done);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal("Done.", result.Value.VisibleText);
            Assert.Equal(new[] { "help" }, executor.Executed);
            // The reported items should be the assistant turn with the call and then its results,
            // so intermediate[1] holds the results.
            Assert.Equal(AgentToolCallsThenResults, intermediate.Select(item => item.Kind).ToArray());
            Assert.True(intermediate[1].ToolResults.Single().Success);
        }

        [Fact]
        public async Task EndlessToolCalls_StopAtTheIterationLimit()
        {
            var executor = new FakeExecutor();

            // Three HelpCall replies are queued so the model does not run dry before the limit of
            // 2 is hit; a fourth request would make Dequeue throw.
            var result = await RunAsync(executor, new AgentLoopRequest { MaxToolIterations = 2 }, null, HelpCall, HelpCall, HelpCall);

            Assert.False(result.IsSuccess);
            Assert.Contains("2 tool iterations", result.ErrorMessage);
            Assert.Equal(2, executor.Executed.Count);
        }

        [Fact]
        public async Task ToolNeedingApproval_PausesWithThePendingCallsUnrun()
        {
            // The planner answers the help call with approval-1, so the call should be held back
            // unrun.
            var executor = new FakeExecutor { ApprovalFor = "help" };

            var result = await RunAsync(executor, new AgentLoopRequest(), null, HelpCall);

            Assert.True(result.IsPaused);
            Assert.Equal("approval-1", result.PauseInfo.ApprovalRequest.ApprovalId);
            Assert.Equal("c1", result.PauseInfo.PendingToolCalls.Single().CallId);
            // Null because the paused turn is a tool-calls turn, not a terminal one.
            Assert.Null(result.PauseInfo.PendingTerminalAssistantTurn);
            Assert.Empty(executor.Executed);
            Assert.Equal(AgentTurnKind.ToolCalls, result.Conversation.Last().AssistantKind);
        }

        [Fact]
        public async Task ToolOutsideAllowedNames_GetsAFailedResultWithoutRunning()
        {
            var executor = new FakeExecutor();
            var intermediate = new List<AgentConversationItem>();

            // help is not in the allowed names, so its call should get a failed result without
            // running, and the next reply, Done, finishes the run.
            var result = await RunAsync(executor, new AgentLoopRequest { AllowedToolNames = new[] { "read_learning" } }, intermediate, HelpCall, Done);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Empty(executor.Executed);
            Assert.False(intermediate[1].ToolResults.Single().Success);
        }

        [Fact]
        public async Task TerminalTurnWithFailedInlineTool_IsAskedAgainBeforeFinishing()
        {
            var executor = new FakeExecutor { FailingTool = "help" };
            // A final answer that also carries an inline help call, which FailingTool makes fail;
            // the runner should add a developer message saying the answer is not finalized, then
            // ask again and get Done.
            const string answerWithCall = "{\"kind\":\"final_answer\",\"visible_text\":\"First.\",\"tool_calls\":[{\"call_id\":\"c1\",\"tool\":\"help\",\"arguments\":{}}]}";

            var result = await RunAsync(executor, new AgentLoopRequest(), null, answerWithCall, Done);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal("Done.", result.Value.VisibleText);
            Assert.Contains(result.Conversation, item => item.Kind == AgentConversationItemKind.DeveloperMessage && item.UserHiddenInstruction.Contains("not finalized"));
        }

        [Fact]
        public async Task ErrorTurn_GetsOneRepairTurn_AndASecondErrorIsFinal()
        {
            const string error = "{\"kind\":\"error\",\"message\":\"Cannot do that.\"}";

            // Two error turns and then Done. The first error should get the single repair message,
            // and the second should end the run as a success whose turn is the Error itself, so
            // Done is never read.
            var result = await RunAsync(new FakeExecutor(), new AgentLoopRequest { CanAttemptRunGeneratedScripts = true }, null, error, error, Done);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(AgentTurnKind.Error, result.Value.AssistantKind);
            Assert.Single(result.Conversation, item => item.Kind == AgentConversationItemKind.DeveloperMessage);
        }

        /// <summary>
        /// Expected kinds of the reported items, in order, for one tool round.
        /// </summary>
        private static readonly AgentConversationItemKind[] AgentToolCallsThenResults =
        {
            AgentConversationItemKind.AssistantResponse,
            AgentConversationItemKind.ToolResults
        };

        private static Task<StructuredResponseResult<AgentConversationItem>> RunAsync(
            FakeExecutor executor,
            AgentLoopRequest request,
            List<AgentConversationItem> intermediate,
            params string[] replies)
        {
            // Model and Messages are overwritten here, so each test sets only the loop options on
            // its request.
            request.Model = "test-model";
            request.Messages = new[] { new AgentConversationItem { Kind = AgentConversationItemKind.UserMessage, VisibleText = "Help me." } };
            var runner = new AgentToolLoopRunner(new AgentLoopClient(new QueueTextClient(replies)), executor);
            // The callback adds each reported item to intermediate when a list is given; a null
            // list drops them.
            return runner.GetTerminalTurnAsync("key", request, (item, token) =>
            {
                intermediate?.Add(item);
                return Task.CompletedTask;
            }, CancellationToken.None);
        }

        private sealed class QueueTextClient : IProviderTextClient
        {
            private readonly Queue<string> replies;

            public QueueTextClient(string[] replies)
            {
                this.replies = new Queue<string>(replies);
            }

            public Task<ProviderTextResult> GenerateTextAsync(string apiKey, ProviderTextRequest request, CancellationToken cancellationToken)
            {
                // Each request takes the next queued reply; a request after the last reply throws
                // InvalidOperationException and fails the test.
                return Task.FromResult(new ProviderTextResult { Text = replies.Dequeue() });
            }
        }

        private sealed class FakeExecutor : IAgentToolExecutor, IAgentToolApprovalPlanner
        {
            public string ApprovalFor { get; set; }

            public string FailingTool { get; set; }

            public List<string> Executed { get; } = new List<string>();

            public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
            {
                Executed.Add(toolCall.Tool);
                // Success is false only for the tool named by FailingTool; with FailingTool null,
                // every call succeeds.
                return Task.FromResult(new AgentToolResult { CallId = toolCall.CallId, Tool = toolCall.Tool, Success = toolCall.Tool != FailingTool, OutputText = "{}" });
            }

            public AgentToolApprovalRequest GetPreExecutionApprovalRequest(AgentToolCall toolCall)
            {
                // Null means the call needs no approval; only a call to the tool named by
                // ApprovalFor gets one.
                return toolCall.Tool == ApprovalFor ? new AgentToolApprovalRequest { ApprovalId = "approval-1", ActionKind = "RunPowerShell" } : null;
            }
        }
    }
}
