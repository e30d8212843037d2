/*
 * Maps each ConnectionProvider value to one metadata object that is created once in a static field
 * and returned on every call, so repeated lookups for the same provider yield the same instance.
 * Any value outside the five handled members throws ArgumentOutOfRangeException.
 */
using System;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    public static class ConnectionProviderMetadataResolver
    {
        private static readonly IConnectionProviderMetadata OpenAi =
            new OpenAiConnectionProviderMetadata();
        private static readonly IConnectionProviderMetadata OpenAiCodexLocal =
            new OpenAiCodexLocalConnectionProviderMetadata();
        private static readonly IConnectionProviderMetadata Anthropic =
            new AnthropicConnectionProviderMetadata();
        private static readonly IConnectionProviderMetadata Gemini =
            new GeminiConnectionProviderMetadata();
        private static readonly IConnectionProviderMetadata Qwen =
            new QwenConnectionProviderMetadata();

        /// <summary>
        /// Both settings and validation stores call this to normalize model ids and to get default
        /// speech models and limits. For example, Resolve(ConnectionProvider.Gemini) returns the
        /// single Gemini instance.
        /// </summary>
        public static IConnectionProviderMetadata Resolve(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAI:
                    return OpenAi;
                case ConnectionProvider.OpenAiCodexLocal:
                    return OpenAiCodexLocal;
                case ConnectionProvider.Anthropic:
                    return Anthropic;
                case ConnectionProvider.Gemini:
                    return Gemini;
                case ConnectionProvider.Qwen:
                    return Qwen;
                default:
                    throw new ArgumentOutOfRangeException(nameof(provider));
            }
        }
    }
}
