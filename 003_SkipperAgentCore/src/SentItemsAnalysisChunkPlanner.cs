/*
 * Splits message records, in their original order, into consecutive chunks whose estimated token
 * totals stay within a per-chunk budget.
 */
namespace Skipper.Agent.Core
{
    using System;
    using System.Collections.Generic;

    internal static class SentItemsAnalysisChunkPlanner
    {
        public static List<List<string>> CreateChunks(
            IReadOnlyList<string> messageRecords,
            int maxEvidenceTokensPerChunk,
            PromptTokenEstimator tokenEstimator)
        {
            var chunks = new List<List<string>>();
            var currentChunk = new List<string>();
            var currentChunkTokens = 0;

            for (var i = 0; i < messageRecords.Count; i++)
            {
                var record = messageRecords[i];
                // Each record counts as at least one token, so even an empty record adds to the
                // running total.
                var recordTokens = Math.Max(1, tokenEstimator.EstimateTextTokens(record));

                // Records are never split and a chunk is never empty, so a record over the budget
                // sits alone in its own chunk. With budget 100 and records of 60, 50 and 150
                // tokens, the result is [60], [50], [150].
                if (currentChunk.Count > 0 && currentChunkTokens + recordTokens > maxEvidenceTokensPerChunk)
                {
                    chunks.Add(currentChunk);
                    currentChunk = new List<string>();
                    currentChunkTokens = 0;
                }

                currentChunk.Add(record);
                currentChunkTokens += recordTokens;
            }

            if (currentChunk.Count > 0)
            {
                chunks.Add(currentChunk);
            }

            return chunks;
        }
    }
}
