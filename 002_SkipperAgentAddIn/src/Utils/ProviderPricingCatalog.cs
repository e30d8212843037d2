/*
 * Maps each connection provider to the pricing page the settings open, with the default case
 * serving every value not listed.
 */
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Utils
{
    /// <summary>
    /// The public pricing page of each provider, opened from the connection settings.
    /// </summary>
    internal static class ProviderPricingCatalog
    {
        public static string GetPricingPageUrl(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAiCodexLocal:
                    return "https://developers.openai.com/codex/pricing";
                case ConnectionProvider.Anthropic:
                    return "https://www.anthropic.com/pricing#api";
                case ConnectionProvider.Gemini:
                    return "https://ai.google.dev/gemini-api/docs/pricing";
                case ConnectionProvider.Qwen:
                    return "https://www.alibabacloud.com/help/en/model-studio/models";
                // Covers the plain OpenAI connection and any other enum value not matched above.
                default:
                    return "https://openai.com/api/pricing/";
            }
        }
    }
}
