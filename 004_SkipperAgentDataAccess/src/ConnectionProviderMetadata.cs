/*
 * Describes each chat provider's fixed model catalog and answers what the rest of the agent asks
 * about it: whether settings hold what the provider needs, which model ids to offer, how a typed
 * id maps to a descriptor with token limits, and which speech models exist. The abstract base
 * holds the arrays and does all the work. Each sealed subclass passes its provider, its ordered
 * model list and optional speech model names to the constructor, and the local Codex one also
 * relaxes the configuration check. The first element of each array is used as the default, so a
 * model list must never be empty.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Metadata from a fixed model catalog: the first chat model and the first speech model are
    /// the defaults, and a provider without speech models has no voice input of its own.
    /// </summary>
    internal abstract class CatalogConnectionProviderMetadata : IConnectionProviderMetadata
    {
        /// <summary>
        /// Used both to fetch the API key from the settings and as the provider stamped on
        /// descriptors built for ids outside the catalog.
        /// </summary>
        private readonly ConnectionProvider provider;
        /// <summary>
        /// Ordered catalog: index 0 is the default chat model and lends its limits to unknown ids,
        /// so it needs at least one entry.
        /// </summary>
        private readonly ProviderModelDescriptor[] models;
        /// <summary>
        /// Empty when a subclass passes no speech names (params then yields a zero-length array),
        /// which is how a provider reports that it has no speech support.
        /// </summary>
        private readonly string[] speechModels;

        protected CatalogConnectionProviderMetadata(
            ConnectionProvider provider,
            ProviderModelDescriptor[] models,
            params string[] speechModels)
        {
            this.provider = provider;
            this.models = models;
            // Both arrays are kept as passed, not copied; the methods below hand out a new array
            // from Select or a clone, so callers never get the stored ones.
            this.speechModels = speechModels;
        }

        public virtual bool IsConfigured(ConnectionSettings settings)
        {
            // A key of only whitespace counts as missing. GetApiKey gives null for a provider it
            // has no case for, so such a provider must override this check.
            return settings != null && !string.IsNullOrWhiteSpace(settings.GetApiKey(provider));
        }

        public string GetDefaultModel()
        {
            // Throws IndexOutOfRangeException if the catalog is empty.
            return models[0].ModelId;
        }

        public string[] GetSuggestedModels()
        {
            return models.Select(model => model.ModelId).ToArray();
        }

        public Task<string[]> GetAvailableModelsAsync(CancellationToken cancellationToken)
        {
            // The catalog is fixed, so no lookup happens: the returned task is already complete,
            // and the token is checked only once, before returning.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(GetSuggestedModels());
        }

        /// <summary>
        /// A blank id becomes the default model; any other id is only trimmed.
        /// </summary>
        public string NormalizeModelId(string modelId)
        {
            return string.IsNullOrWhiteSpace(modelId) ? GetDefaultModel() : modelId.Trim();
        }

        /// <summary>
        /// A model outside the catalog gets the default model's limits under its own id.
        /// </summary>
        public ProviderModelDescriptor GetModelDescriptor(string modelId)
        {
            // Normalizing first makes null or blank resolve to the default model's own descriptor,
            // and surrounding spaces don't block a match.
            string normalizedModelId = NormalizeModelId(modelId);
            // Matching ignores case, so "GPT-5" finds the OpenAI "gpt-5" entry and returns that
            // stored descriptor with its catalog spelling.
            ProviderModelDescriptor known = models.FirstOrDefault(model =>
                string.Equals(model.ModelId, normalizedModelId, StringComparison.OrdinalIgnoreCase));
            if (known != null)
            {
                return known;
            }

            // Example: OpenAI with " my-model " normalizes to "my-model", matches nothing, and
            // gets a new descriptor named "my-model" with the limits of the first entry,
            // "gpt-5.2": 400000 context tokens, 128000 output tokens and the rest of that entry's
            // limits.
            ProviderModelDescriptor fallback = models[0];
            return new ProviderModelDescriptor(
                provider,
                normalizedModelId,
                fallback.ContextWindowTokens,
                fallback.MaxOutputTokens,
                fallback.SuggestedSingleRequestTokens,
                fallback.DefaultTokensPerMinute,
                fallback.DefaultRequestsPerMinute);
        }

        public bool SupportsSpeechModel()
        {
            return speechModels.Length > 0;
        }

        public string GetDefaultSpeechModel()
        {
            // Null rather than an exception for a provider with no speech models.
            return speechModels.Length > 0 ? speechModels[0] : null;
        }

        public string[] GetSuggestedSpeechModels()
        {
            // Cloned so a caller cannot alter the stored list; an empty list clones to another
            // empty array.
            return (string[])speechModels.Clone();
        }
    }

    internal sealed class OpenAiConnectionProviderMetadata : CatalogConnectionProviderMetadata
    {
        /// <summary>
        /// By position, gpt-5.2 is the default chat model and gpt-4o-mini-transcribe the default
        /// speech model.
        /// </summary>
        public OpenAiConnectionProviderMetadata()
            : base(
                ConnectionProvider.OpenAI,
                new[]
                {
                    new ProviderModelDescriptor(ConnectionProvider.OpenAI, "gpt-5.2", 400000, 128000),
                    new ProviderModelDescriptor(ConnectionProvider.OpenAI, "gpt-5.1", 400000, 128000),
                    new ProviderModelDescriptor(ConnectionProvider.OpenAI, "gpt-5", 400000, 128000),
                    new ProviderModelDescriptor(ConnectionProvider.OpenAI, "gpt-5-mini", 400000, 128000),
                    new ProviderModelDescriptor(ConnectionProvider.OpenAI, "gpt-5-nano", 400000, 128000),
                    new ProviderModelDescriptor(ConnectionProvider.OpenAI, "gpt-4.1", 1047576, 32768)
                },
                "gpt-4o-mini-transcribe",
                "gpt-4o-transcribe",
                "whisper-1")
        {
        }
    }

    /// <summary>
    /// The local Codex command line signs in on its own, so it needs no API key and has no speech
    /// model; voice input borrows another provider.
    /// </summary>
    internal sealed class OpenAiCodexLocalConnectionProviderMetadata : CatalogConnectionProviderMetadata
    {
        public OpenAiCodexLocalConnectionProviderMetadata()
            : base(
                ConnectionProvider.OpenAiCodexLocal,
                new[]
                {
                    new ProviderModelDescriptor(ConnectionProvider.OpenAiCodexLocal, "gpt-5.1-codex", 400000, 128000),
                    new ProviderModelDescriptor(ConnectionProvider.OpenAiCodexLocal, "gpt-5.1-codex-mini", 400000, 128000),
                    new ProviderModelDescriptor(ConnectionProvider.OpenAiCodexLocal, "gpt-5-codex", 400000, 128000)
                })
        {
        }

        /// <summary>
        /// Only requires settings to exist: the base check would always fail here, because
        /// GetApiKey has no case for this provider and returns null.
        /// </summary>
        public override bool IsConfigured(ConnectionSettings settings)
        {
            return settings != null;
        }
    }

    internal sealed class AnthropicConnectionProviderMetadata : CatalogConnectionProviderMetadata
    {
        /// <summary>
        /// No speech names are passed, so Anthropic cannot transcribe by itself, although its key
        /// still decides IsConfigured.
        /// </summary>
        public AnthropicConnectionProviderMetadata()
            : base(
                ConnectionProvider.Anthropic,
                new[]
                {
                    new ProviderModelDescriptor(ConnectionProvider.Anthropic, "claude-sonnet-4-6", 200000, 64000),
                    new ProviderModelDescriptor(ConnectionProvider.Anthropic, "claude-opus-4-6", 200000, 64000),
                    new ProviderModelDescriptor(ConnectionProvider.Anthropic, "claude-opus-4-5-20251101", 200000, 64000),
                    new ProviderModelDescriptor(ConnectionProvider.Anthropic, "claude-haiku-4-5-20251001", 200000, 64000)
                })
        {
        }
    }

    internal sealed class GeminiConnectionProviderMetadata : CatalogConnectionProviderMetadata
    {
        /// <summary>
        /// The speech list reuses two chat model ids, so gemini-2.5-flash is the default for both
        /// chat and speech.
        /// </summary>
        public GeminiConnectionProviderMetadata()
            : base(
                ConnectionProvider.Gemini,
                new[]
                {
                    new ProviderModelDescriptor(ConnectionProvider.Gemini, "gemini-2.5-flash", 1048576, 65536),
                    new ProviderModelDescriptor(ConnectionProvider.Gemini, "gemini-2.5-pro", 1048576, 65536),
                    new ProviderModelDescriptor(ConnectionProvider.Gemini, "gemini-2.5-flash-lite", 1048576, 65536)
                },
                "gemini-2.5-flash",
                "gemini-2.5-flash-lite")
        {
        }
    }

    internal sealed class QwenConnectionProviderMetadata : CatalogConnectionProviderMetadata
    {
        /// <summary>
        /// The entries differ in limits, so an unknown Qwen id inherits qwen-plus's 131072 context
        /// and 16384 output tokens, not the larger limits of later entries.
        /// </summary>
        public QwenConnectionProviderMetadata()
            : base(
                ConnectionProvider.Qwen,
                new[]
                {
                    new ProviderModelDescriptor(ConnectionProvider.Qwen, "qwen-plus", 131072, 16384),
                    new ProviderModelDescriptor(ConnectionProvider.Qwen, "qwen3-max", 262144, 65536),
                    new ProviderModelDescriptor(ConnectionProvider.Qwen, "qwen-flash", 1000000, 32768)
                },
                "qwen3-asr-flash")
        {
        }
    }
}
