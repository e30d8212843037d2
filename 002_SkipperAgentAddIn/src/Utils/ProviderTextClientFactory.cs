/*
 * Maps a connection provider to the text client that speaks its API. Every client except the local
 * Codex one is built on the given transport, yet the transport is required for all providers.
 */
using System;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Utils
{
    internal static class ProviderTextClientFactory
    {
        public static IProviderTextClient Create(ConnectionProvider provider, IJsonApiTransport transport)
        {
            if (transport == null)
            {
                throw new ArgumentNullException(nameof(transport));
            }

            switch (provider)
            {
                case ConnectionProvider.OpenAiCodexLocal:
                    return new CodexCliTextClient();

                case ConnectionProvider.Anthropic:
                    return new AnthropicMessagesClient(transport);

                case ConnectionProvider.Gemini:
                    return new GeminiGenerateContentClient(transport);

                case ConnectionProvider.Qwen:
                    return new QwenResponsesClient(transport);

                // Any provider value not listed above, including undefined enum values, gets the
                // OpenAI client.
                case ConnectionProvider.OpenAI:
                default:
                    return new OpenAiResponsesClient(transport);
            }
        }
    }
}
