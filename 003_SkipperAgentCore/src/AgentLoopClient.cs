/*
 * Requests the model's next agent turn. It copies the loop request's model, prompt, message, token
 * and streaming settings into a StructuredResponseRequest and passes it to
 * StructuredResponseClient with ParseAgentTurn as the parser callback. It returns the parsed
 * conversation item inside the client's result. AllowedToolNames, the fallback flags and
 * MaxToolIterations are not copied here, so they affect nothing in this call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public sealed class AgentLoopClient
    {
        private readonly StructuredResponseClient structuredResponseClient;
        private readonly AgentTurnResponseParser parser;

        /// <summary>
        /// The public constructor wires the default parser. The internal one accepts another client
        /// and parser, and it throws on null for either.
        /// </summary>
        public AgentLoopClient(IProviderTextClient providerTextClient)
            : this(new StructuredResponseClient(providerTextClient), new AgentTurnResponseParser())
        {
        }

        internal AgentLoopClient(
            StructuredResponseClient structuredResponseClient,
            AgentTurnResponseParser parser)
        {
            this.structuredResponseClient = structuredResponseClient ?? throw new ArgumentNullException(nameof(structuredResponseClient));
            this.parser = parser ?? throw new ArgumentNullException(nameof(parser));
        }

        public Task<StructuredResponseResult<AgentConversationItem>> GetNextTurnAsync(
            string apiKey,
            AgentLoopRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // MaxParseAttempts and TokenEstimator are passed through unchanged for
            // StructuredResponseClient to use. The request is checked for null before anything is
            // built.
            return structuredResponseClient.SendAndParseAsync(
                apiKey,
                new StructuredResponseRequest
                {
                    Model = request.Model,
                    SystemPrompt = request.SystemPrompt,
                    Messages = request.Messages,
                    EnableWebSearch = request.EnableWebSearch,
                    ReasoningProfile = request.ReasoningProfile,
                    MaxTokens = request.MaxTokens,
                    MaxParseAttempts = request.MaxParseAttempts,
                    OnProviderStreamEventAsync = request.OnProviderStreamEventAsync,
                    TokenEstimator = request.TokenEstimator
                },
                ParseAgentTurn,
                cancellationToken);
        }

        /// <summary>
        /// Converts the parser's own result into the generic parse result: a success carries the
        /// parsed item, and a failure carries only the error message.
        /// </summary>
        private StructuredResponseParseResult<AgentConversationItem> ParseAgentTurn(string rawText)
        {
            var parseResult = parser.Parse(rawText);
            return parseResult.Success
                ? StructuredResponseParseResult<AgentConversationItem>.Succeeded(parseResult.Response)
                : StructuredResponseParseResult<AgentConversationItem>.Failed(parseResult.ErrorMessage);
        }
    }
}
