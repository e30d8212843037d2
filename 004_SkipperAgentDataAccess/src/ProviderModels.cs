/*
 * Describes a provider model's token limits and its pricing. ProviderModelDescriptor checks its
 * limits on construction and turns them into default ConnectionAdvancedLimits, deriving a
 * single-request limit when no suggestion is given. ProviderModelPricingInfo checks and holds
 * per-million-token prices as trimmed strings, optionally with a second tier above a token
 * threshold. Both expose only get-only properties set in their constructors.
 */
using System;

namespace Skipper.Agent.DataAccess
{
    public sealed class ProviderModelDescriptor
    {
        public ProviderModelDescriptor(
            ConnectionProvider provider,
            string modelId,
            int contextWindowTokens,
            int maxOutputTokens,
            int? suggestedSingleRequestTokens = null,
            int? defaultTokensPerMinute = null,
            int? defaultRequestsPerMinute = null)
        {
            // A blank model id throws ArgumentNullException. A zero or negative context or output
            // size throws ArgumentOutOfRangeException.
            if (string.IsNullOrWhiteSpace(modelId))
            {
                throw new ArgumentNullException(nameof(modelId));
            }

            if (contextWindowTokens <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(contextWindowTokens));
            }

            if (maxOutputTokens <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxOutputTokens));
            }

            Provider = provider;
            // Only the model id is trimmed. The optional limits are stored as given, without range
            // checks.
            ModelId = modelId.Trim();
            ContextWindowTokens = contextWindowTokens;
            MaxOutputTokens = maxOutputTokens;
            SuggestedSingleRequestTokens = suggestedSingleRequestTokens;
            DefaultTokensPerMinute = defaultTokensPerMinute;
            DefaultRequestsPerMinute = defaultRequestsPerMinute;
        }

        public ConnectionProvider Provider { get; }

        public string ModelId { get; }

        public int ContextWindowTokens { get; }

        public int MaxOutputTokens { get; }

        public int? SuggestedSingleRequestTokens { get; }

        public int? DefaultTokensPerMinute { get; }

        public int? DefaultRequestsPerMinute { get; }

        /// <summary>
        /// The full max output becomes the reserved output. The per-minute limits stay null when
        /// the descriptor has none.
        /// </summary>
        public ConnectionAdvancedLimits CreateDefaultAdvancedLimits()
        {
            ConnectionAdvancedLimits limits = new ConnectionAdvancedLimits
            {
                ContextWindowTokens = ContextWindowTokens,
                ReservedOutputTokens = MaxOutputTokens,
                MaxSingleRequestTokens = SuggestedSingleRequestTokens ?? CalculateConservativeSingleRequestLimit(),
                TokensPerMinute = DefaultTokensPerMinute,
                RequestsPerMinute = DefaultRequestsPerMinute
            };

            return limits;
        }

        /// <summary>
        /// Subtracts two amounts from the context window: the output share, which is half the
        /// window capped at max output, and the same framing reserve PromptBudgetPlanner uses. The
        /// result has a floor of 4096. For 200000 context and 64000 output: 200000 - 64000 - 4096 =
        /// 131904. For 8192 and 4096: 8192 - 4096 - 1024 = 3072, raised to 4096.
        /// </summary>
        private int CalculateConservativeSingleRequestLimit()
        {
            int halfContextLimit = Math.Min(ContextWindowTokens / 2, MaxOutputTokens);
            int framingReserve = Math.Min(4096, Math.Max(1024, ContextWindowTokens / 20));
            int singleRequestLimit = ContextWindowTokens - halfContextLimit - framingReserve;
            return Math.Max(4096, singleRequestLimit);
        }
    }

    public sealed class ProviderModelPricingInfo
    {
        /// <summary>
        /// Prices stay strings and are never parsed, so no numeric format is checked. A blank base
        /// price throws ArgumentNullException.
        /// </summary>
        public ProviderModelPricingInfo(
            string inputPricePerMillionTokens,
            string outputPricePerMillionTokens,
            int? higherContextThresholdTokens = null,
            string higherContextInputPricePerMillionTokens = null,
            string higherContextOutputPricePerMillionTokens = null)
        {
            if (string.IsNullOrWhiteSpace(inputPricePerMillionTokens))
            {
                throw new ArgumentNullException(nameof(inputPricePerMillionTokens));
            }

            if (string.IsNullOrWhiteSpace(outputPricePerMillionTokens))
            {
                throw new ArgumentNullException(nameof(outputPricePerMillionTokens));
            }

            // A threshold requires both higher-context prices. Without a threshold, any
            // higher-context prices given are still stored, but HasTieredPricing stays false.
            if (higherContextThresholdTokens.HasValue)
            {
                if (string.IsNullOrWhiteSpace(higherContextInputPricePerMillionTokens) ||
                    string.IsNullOrWhiteSpace(higherContextOutputPricePerMillionTokens))
                {
                    throw new ArgumentException("Tiered pricing requires both higher-context input and output prices.");
                }
            }

            InputPricePerMillionTokens = inputPricePerMillionTokens.Trim();
            OutputPricePerMillionTokens = outputPricePerMillionTokens.Trim();
            HigherContextThresholdTokens = higherContextThresholdTokens;
            HigherContextInputPricePerMillionTokens = string.IsNullOrWhiteSpace(higherContextInputPricePerMillionTokens)
                ? null
                : higherContextInputPricePerMillionTokens.Trim();
            HigherContextOutputPricePerMillionTokens = string.IsNullOrWhiteSpace(higherContextOutputPricePerMillionTokens)
                ? null
                : higherContextOutputPricePerMillionTokens.Trim();
        }

        public string InputPricePerMillionTokens { get; }

        public string OutputPricePerMillionTokens { get; }

        public int? HigherContextThresholdTokens { get; }

        public string HigherContextInputPricePerMillionTokens { get; }

        public string HigherContextOutputPricePerMillionTokens { get; }

        public bool HasTieredPricing => HigherContextThresholdTokens.HasValue;
    }
}
