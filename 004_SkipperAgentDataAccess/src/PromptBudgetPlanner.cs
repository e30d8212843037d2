/*
 * Derives prompt token budgets from a connection's advanced limits. CreatePlan raises the limits
 * to fixed minimums and sizes a framing reserve and an estimator safety margin from the context
 * window. It then takes the smaller of the input room left in the context window and the room left
 * in a single request. The figures are returned as a PromptBudgetPlan.
 */
using System;

namespace Skipper.Agent.DataAccess
{
    public sealed class PromptBudgetPlan
    {
        public int InputTokenBudget { get; set; }

        public int ReservedOutputTokens { get; set; }

        public int FramingReserveTokens { get; set; }

        public int EstimatorSafetyMarginTokens { get; set; }

        public int MaxSingleRequestTokens { get; set; }

        public int ResponseMaxTokens { get; set; }
    }

    public sealed class PromptBudgetPlanner
    {
        private const int DefaultResponseMaxTokens = 8192;

        public PromptBudgetPlan CreatePlan(ConnectionAdvancedLimits limits)
        {
            if (limits == null)
            {
                throw new ArgumentNullException(nameof(limits));
            }

            int contextWindowTokens = Math.Max(4096, limits.ContextWindowTokens);
            int reservedOutputTokens = Math.Max(256, limits.ReservedOutputTokens);
            int maxSingleRequestTokens = Math.Max(1024, limits.MaxSingleRequestTokens);

            // The framing reserve is 5% of the context window, kept within 1024 to 4096. The
            // safety margin is 2%, kept within 512 to 4096.
            int framingReserveTokens = Math.Min(4096, Math.Max(1024, contextWindowTokens / 20));
            int estimatorSafetyMarginTokens = Math.Min(4096, Math.Max(512, contextWindowTokens / 50));

            int contextWindowInputBudget = contextWindowTokens - reservedOutputTokens - framingReserveTokens - estimatorSafetyMarginTokens;
            int requestWindowInputBudget = maxSingleRequestTokens - reservedOutputTokens - estimatorSafetyMarginTokens;
            // With context 128000, reserved output 4096 and single request 100000, framing is 4096
            // and the margin 2560. Context room is then 117248 and request room 93344, so the
            // input budget is 93344. The request room does not subtract the framing reserve.
            int inputTokenBudget = Math.Min(contextWindowInputBudget, requestWindowInputBudget);

            // The input budget never drops below 1024, even when the reserves exceed the window.
            // The response cap is the reserved output, limited to 8192.
            return new PromptBudgetPlan
            {
                InputTokenBudget = Math.Max(1024, inputTokenBudget),
                ReservedOutputTokens = reservedOutputTokens,
                FramingReserveTokens = framingReserveTokens,
                EstimatorSafetyMarginTokens = estimatorSafetyMarginTokens,
                MaxSingleRequestTokens = maxSingleRequestTokens,
                ResponseMaxTokens = Math.Min(DefaultResponseMaxTokens, reservedOutputTokens)
            };
        }
    }
}
