/*
 * Tests for the structured-response client, the agent loop and the sent-items learnings analyzer,
 * run against in-memory provider clients. FakeTextClient replays a queue of canned replies in
 * order and records each request, so a test can inspect the conversation sent on each attempt. It
 * also serves streaming calls by sending the whole reply as one visible-text delta.
 * PromptTextClient computes each reply from the request, which lets a test fail a chosen call.
 * CreateRequest supplies a one-message request, and ParseNothing is a parser that always fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;
using Xunit;

namespace SkipperAgent.Tests
{
    public class CoreStructuredResponseTests
    {
        [Fact]
        public async Task InvalidReply_IsRepairedOnce_AndTokensAreSummed()
        {
            // The first reply cannot be parsed and the second is a valid final answer, so exactly
            // two attempts are used. Each canned reply reports 10 prompt tokens, which gives the
            // aggregate of 20 checked below.
            var client = new FakeTextClient("not json", "{\"kind\":\"final_answer\",\"visible_text\":\"4\"}");
            var request = new AgentLoopRequest { Model = "m", Messages = CreateRequest().Messages };

            var result = await new AgentLoopClient(client).GetNextTurnAsync("key", request, CancellationToken.None);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal("4", result.Value.VisibleText);
            Assert.Equal(2, result.AttemptsUsed);
            Assert.Equal(20, result.AggregatePromptTokenCount);
            Assert.Equal(1, result.Conversation.Count);
            // The second request ends with a Developer repair message quoting the unparsable
            // reply, while the first request still holds only the user's message.
            ProviderConversationMessage repair = client.Requests[1].Conversation.Last();
            Assert.Equal(ProviderConversationMessageRole.Developer, repair.Role);
            Assert.Contains("not json", repair.Text);
            Assert.Equal(1, client.Requests[0].Conversation.Count);
        }

        [Fact]
        public async Task RepairInstructions_AreSentAndAttemptsAreBounded()
        {
            // Three replies are queued, but MaxParseAttempts of 2 stops after two requests, so the
            // third reply is never dequeued.
            var client = new FakeTextClient("x", "y", "z");
            var request = CreateRequest();
            request.RepairInstructions = "Return {\"n\":1}.";
            request.MaxParseAttempts = 2;

            var result = await new StructuredResponseClient(client).SendAndParseAsync("key", request, ParseNothing, CancellationToken.None);

            Assert.False(result.IsSuccess);
            Assert.Equal(2, client.Requests.Count);
            Assert.Equal(2, result.AttemptsUsed);
            // The custom repair instructions travel in the last message of the retry, and the
            // final error is the parser's own "bad " plus the reply.
            Assert.Contains("Return {\"n\":1}.", client.Requests[1].Conversation.Last().Text);
            Assert.Contains("bad", result.ErrorMessage);
        }

        [Fact]
        public async Task ProviderFailure_IsReturnedWithoutRetry()
        {
            // A result carrying a FailureKind is returned as it is, with one request made and one
            // received-callback call, and no parse or repair attempt.
            var client = new FakeTextClient(new ProviderTextResult { FailureKind = ProviderFailureKind.RequestFailed, ErrorMessage = "offline" });
            int received = 0;
            var request = CreateRequest();
            request.OnProviderResultReceived = _ => received++;

            var result = await new StructuredResponseClient(client).SendAndParseAsync("key", request, ParseNothing, CancellationToken.None);

            Assert.False(result.IsSuccess);
            Assert.Equal("offline", result.ErrorMessage);
            Assert.Single(client.Requests);
            Assert.Equal(1, received);
        }

        [Fact]
        public async Task StreamCallback_UsesTheStreamingClient()
        {
            // FakeTextClient also implements the streaming interface, so setting
            // OnProviderStreamEventAsync routes the call there, and its single delta carries the
            // whole reply "{}".
            var client = new FakeTextClient("{}");
            var events = new List<ProviderStreamEvent>();
            var request = CreateRequest();
            request.OnProviderStreamEventAsync = (e, ct) => { events.Add(e); return Task.CompletedTask; };

            var result = await new StructuredResponseClient(client).SendAndParseAsync("key", request, text => StructuredResponseParseResult<string>.Succeeded(text), CancellationToken.None);

            Assert.True(result.IsSuccess);
            Assert.Equal("{}", Assert.Single(events).Text);
        }

        [Fact]
        public async Task SentItemsAnalysis_CountsAChunkWhoseOwnRequestTimedOutAsFailed_AndGoesOn()
        {
            // The first expertise request times out inside the client while the caller's token
            // stays live; the other analyzer's result for that chunk and the next chunk still count.
            int expertiseRequests = 0;
            var client = new PromptTextClient(request =>
            {
                // Interlocked counts only the expertise-profile requests, so just the first of
                // them throws; writing-profile requests always get the update reply.
                if (request.SystemPrompt.Contains("expertise profile") && Interlocked.Increment(ref expertiseRequests) == 1)
                {
                    throw new TaskCanceledException();
                }
                return "{\"action\":\"update\",\"reason\":\"r\",\"updated_markdown\":\"Profile\",\"updated_prompt_context_text\":\"Context\"}";
            });
            // The record repeats one sentence 150 times, and two copies are passed under a
            // 1024-token chunk limit, which the assertions below show yields two chunks.
            string record = string.Join(" ", Enumerable.Repeat("The Atlas budget review is due.", 150));

            SentItemsLearningsAnalysisResult result = await new SentItemsLearningsAnalyzer(
                    new SentItemsWritingProfileAnalyzer(client),
                    new SentItemsExpertiseProfileAnalyzer(client))
                .AnalyzeAsync(
                    new SentItemsLearningsAnalysisRequest { Model = "m", MessageRecords = new[] { record, record }, MaxEvidenceTokensPerChunk = 1024 },
                    CancellationToken.None);

            Assert.Equal(2, result.ChunkCount);
            Assert.Equal("Profile", result.WritingProfile);
            Assert.Equal("Profile", result.ExpertiseProfile);
            // Two expertise requests for two chunks means the timed-out chunk was not retried and
            // the second chunk was still analysed.
            Assert.Equal(2, expertiseRequests);
        }

        private static StructuredResponseRequest CreateRequest()
        {
            return new StructuredResponseRequest
            {
                Model = "m",
                Messages = new[] { new AgentConversationItem { Kind = AgentConversationItemKind.UserMessage, VisibleText = "2+2?" } }
            };
        }

        private static StructuredResponseParseResult<string> ParseNothing(string text)
        {
            // Putting the reply text into the failure message lets tests match the error to the
            // reply that caused it.
            return StructuredResponseParseResult<string>.Failed("bad " + text);
        }

        private sealed class PromptTextClient : IProviderTextClient
        {
            private readonly Func<ProviderTextRequest, string> answer;

            public PromptTextClient(Func<ProviderTextRequest, string> answer)
            {
                this.answer = answer;
            }

            public Task<ProviderTextResult> GenerateTextAsync(string apiKey, ProviderTextRequest request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new ProviderTextResult { Text = answer(request) });
            }
        }

        private sealed class FakeTextClient : IProviderTextClient, IProviderTextStreamingClient
        {
            private readonly Queue<ProviderTextResult> replies;

            /// <summary>
            /// Each string becomes a successful reply reporting 10 prompt tokens; token sums in the
            /// tests are multiples of this.
            /// </summary>
            public FakeTextClient(params string[] replies)
                : this(replies.Select(text => new ProviderTextResult { Text = text, PromptTokenCount = 10 }).ToArray())
            {
            }

            public FakeTextClient(params ProviderTextResult[] replies)
            {
                this.replies = new Queue<ProviderTextResult>(replies);
            }

            public List<ProviderTextRequest> Requests { get; } = new List<ProviderTextRequest>();

            public Task<ProviderTextResult> GenerateTextAsync(string apiKey, ProviderTextRequest request, CancellationToken cancellationToken)
            {
                Requests.Add(request);
                // Dequeue throws InvalidOperationException once more requests arrive than replies
                // were queued, so extra attempts make the test fail.
                return Task.FromResult(replies.Dequeue());
            }

            public async Task<ProviderTextResult> GenerateTextStreamingAsync(string apiKey, ProviderTextRequest request, Func<ProviderStreamEvent, CancellationToken, Task> onStreamEventAsync, CancellationToken cancellationToken)
            {
                ProviderTextResult result = await GenerateTextAsync(apiKey, request, cancellationToken);
                // The streaming path first goes through GenerateTextAsync, so the request is
                // recorded and a reply consumed just as in the non-streaming path.
                await onStreamEventAsync(new ProviderStreamEvent { Kind = ProviderStreamEventKind.VisibleTextDelta, Text = result.Text }, cancellationToken);
                return result;
            }
        }
    }
}
