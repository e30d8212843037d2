/*
 * Keeps the user's connection choices as flat per-provider properties and maps a
 * ConnectionProvider value to the matching property through switch-based getters, so the metadata,
 * state and voice code can work with whichever provider is asked about without naming properties.
 * Every getter covers the same five providers except GetApiKey, which has no case for the local
 * Codex provider. GetApiKey returns null for that provider and for any unlisted value, while the
 * other getters throw ArgumentOutOfRangeException for an unlisted value. ConnectionAdvancedLimits
 * is a plain holder of one provider's token limits that can be copied.
 */
using System;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Token limits for one provider; the per-minute limits are optional.
    /// </summary>
    public sealed class ConnectionAdvancedLimits
    {
        public int ContextWindowTokens { get; set; }
        public int ReservedOutputTokens { get; set; }
        public int MaxSingleRequestTokens { get; set; }
        /// <summary>
        /// Nullable, unlike the three limits above, which read as 0 when never set.
        /// </summary>
        public int? TokensPerMinute { get; set; }
        public int? RequestsPerMinute { get; set; }

        public ConnectionAdvancedLimits Clone()
        {
            // A shallow copy is already a full copy here, because every property is an int or a
            // nullable int; changing the clone leaves the original alone.
            return (ConnectionAdvancedLimits)MemberwiseClone();
        }
    }

    /// <summary>
    /// Provider choice plus the key, models and limits kept for each provider. The local Codex
    /// provider has no API key.
    /// </summary>
    public sealed class ConnectionSettings
    {
        /// <summary>
        /// Decides which per-provider values the state evaluator reads; a new instance holds the
        /// enum's default value.
        /// </summary>
        public ConnectionProvider CurrentProvider { get; set; }
        public ReasoningProfile DefaultReasoningProfile { get; set; }

        /// <summary>
        /// Stored exactly as given; callers ignore blank keys through IsNullOrWhiteSpace, and the
        /// fingerprint trims before hashing.
        /// </summary>
        public string OpenAiApiKey { get; set; }
        public string AnthropicApiKey { get; set; }
        public string GeminiApiKey { get; set; }
        public string QwenApiKey { get; set; }

        /// <summary>
        /// May be null or blank; readers pass these through NormalizeModelId, which turns that into
        /// the provider's first catalog model.
        /// </summary>
        public string OpenAiModel { get; set; }
        public string OpenAiCodexLocalModel { get; set; }
        public string AnthropicModel { get; set; }
        public string GeminiModel { get; set; }
        public string QwenModel { get; set; }

        /// <summary>
        /// Stored under the chat provider but naming a model of whichever provider transcribes for
        /// it, which may be a borrowed one; a blank value becomes that provider's default speech
        /// model in the voice resolver.
        /// </summary>
        public string OpenAiSpeechModel { get; set; }
        public string OpenAiCodexLocalSpeechModel { get; set; }
        public string AnthropicSpeechModel { get; set; }
        public string GeminiSpeechModel { get; set; }
        public string QwenSpeechModel { get; set; }

        /// <summary>
        /// The provider whose speech model is borrowed; null when none is chosen.
        /// </summary>
        public ConnectionProvider? OpenAiSpeechProvider { get; set; }
        public ConnectionProvider? OpenAiCodexLocalSpeechProvider { get; set; }
        public ConnectionProvider? AnthropicSpeechProvider { get; set; }
        public ConnectionProvider? GeminiSpeechProvider { get; set; }
        public ConnectionProvider? QwenSpeechProvider { get; set; }

        /// <summary>
        /// Null until assigned.
        /// </summary>
        public ConnectionAdvancedLimits OpenAiAdvancedLimits { get; set; }
        public ConnectionAdvancedLimits OpenAiCodexLocalAdvancedLimits { get; set; }
        public ConnectionAdvancedLimits AnthropicAdvancedLimits { get; set; }
        public ConnectionAdvancedLimits GeminiAdvancedLimits { get; set; }
        public ConnectionAdvancedLimits QwenAdvancedLimits { get; set; }

        public string GetApiKey(ConnectionProvider provider)
        {
            // OpenAiCodexLocal falls to the default branch and gets null, which is why the base
            // IsConfigured check cannot serve that provider.
            switch (provider)
            {
                case ConnectionProvider.OpenAI:
                    return OpenAiApiKey;
                case ConnectionProvider.Anthropic:
                    return AnthropicApiKey;
                case ConnectionProvider.Gemini:
                    return GeminiApiKey;
                case ConnectionProvider.Qwen:
                    return QwenApiKey;
                default:
                    return null;
            }
        }

        public string GetModel(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAI:
                    return OpenAiModel;
                case ConnectionProvider.OpenAiCodexLocal:
                    return OpenAiCodexLocalModel;
                case ConnectionProvider.Anthropic:
                    return AnthropicModel;
                case ConnectionProvider.Gemini:
                    return GeminiModel;
                case ConnectionProvider.Qwen:
                    return QwenModel;
                default:
                    // Unlike GetApiKey, an unlisted provider value throws here instead of giving
                    // null.
                    throw new ArgumentOutOfRangeException(nameof(provider));
            }
        }

        public string GetSpeechModel(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAI:
                    return OpenAiSpeechModel;
                case ConnectionProvider.OpenAiCodexLocal:
                    return OpenAiCodexLocalSpeechModel;
                case ConnectionProvider.Anthropic:
                    return AnthropicSpeechModel;
                case ConnectionProvider.Gemini:
                    return GeminiSpeechModel;
                case ConnectionProvider.Qwen:
                    return QwenSpeechModel;
                default:
                    throw new ArgumentOutOfRangeException(nameof(provider));
            }
        }

        /// <summary>
        /// Returns the stored choice unchecked; the voice resolver decides whether that provider
        /// can still be borrowed.
        /// </summary>
        public ConnectionProvider? GetSpeechProvider(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAI:
                    return OpenAiSpeechProvider;
                case ConnectionProvider.OpenAiCodexLocal:
                    return OpenAiCodexLocalSpeechProvider;
                case ConnectionProvider.Anthropic:
                    return AnthropicSpeechProvider;
                case ConnectionProvider.Gemini:
                    return GeminiSpeechProvider;
                case ConnectionProvider.Qwen:
                    return QwenSpeechProvider;
                default:
                    throw new ArgumentOutOfRangeException(nameof(provider));
            }
        }

        /// <summary>
        /// Returns the stored instance itself, so changes made through it change these settings;
        /// use Clone for a separate copy.
        /// </summary>
        public ConnectionAdvancedLimits GetAdvancedLimits(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAI:
                    return OpenAiAdvancedLimits;
                case ConnectionProvider.OpenAiCodexLocal:
                    return OpenAiCodexLocalAdvancedLimits;
                case ConnectionProvider.Anthropic:
                    return AnthropicAdvancedLimits;
                case ConnectionProvider.Gemini:
                    return GeminiAdvancedLimits;
                case ConnectionProvider.Qwen:
                    return QwenAdvancedLimits;
                default:
                    throw new ArgumentOutOfRangeException(nameof(provider));
            }
        }
    }
}
