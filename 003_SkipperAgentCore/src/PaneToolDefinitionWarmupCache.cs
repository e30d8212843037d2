/*
 * Keeps, per conversation, a countdown of how many more turns each tool whose catalog entry
 * requires a definition should have that definition preloaded. UpdateFromConversation scans a
 * turn's tool trace for such tools, sizes each countdown as the current prompt size divided by the
 * estimated definition size, and stores it. GetPreloadedToolStates reports the warm tools for the
 * next turn and spends one turn from each countdown, removing entries that run out. Both work on
 * one static map keyed by trimmed conversation key, ignoring case, whose values map tool names to
 * remaining turns; both drop a conversation once its tool map is empty, and Clear drops it
 * outright.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Skipper.Agent.Core
{
    public static class PaneToolDefinitionWarmupCache
    {
        /// <summary>
        /// Upper bound on any stored countdown, however small a definition is compared with the
        /// prompt.
        /// </summary>
        public const int MaxWarmTurnCount = 100;
        /// <summary>
        /// Added to every raw token estimate of a rendered definition, which also keeps the divisor
        /// in UpdateFromConversation positive whenever the raw estimate is not negative.
        /// </summary>
        public const int DefinitionPaddingTokens = 12;
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, int>> RemainingTurnsByConversationKey =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, int>>(StringComparer.OrdinalIgnoreCase);

        public static void Clear(string conversationKey)
        {
            if (string.IsNullOrWhiteSpace(conversationKey))
            {
                return;
            }

            ConcurrentDictionary<string, int> ignored;
            // The key is trimmed to match how entries are stored; a blank key is ignored rather
            // than looked up.
            RemainingTurnsByConversationKey.TryRemove(conversationKey.Trim(), out ignored);
        }

        public static IReadOnlyList<PaneToolDefinitionWarmState> GetPreloadedToolStates(
            string conversationKey,
            IReadOnlyCollection<string> allowedToolNames)
        {
            ConcurrentDictionary<string, int> warmTools;
            if (string.IsNullOrWhiteSpace(conversationKey) ||
                !RemainingTurnsByConversationKey.TryGetValue(conversationKey.Trim(), out warmTools) ||
                warmTools == null ||
                warmTools.IsEmpty)
            {
                return Array.Empty<PaneToolDefinitionWarmState>();
            }

            // A null set means no filter, so every warm tool is reported. Countdowns are still
            // spent for tools the filter leaves out of the result.
            HashSet<string> allowedNames = CreateAllowedToolNameSet(allowedToolNames);
            List<PaneToolDefinitionWarmState> states = new List<PaneToolDefinitionWarmState>();
            // The loop works on a snapshot so entries can be removed or rewritten while it runs;
            // changes made by other callers after the snapshot is taken are not seen in this pass.
            KeyValuePair<string, int>[] snapshot = warmTools.ToArray();
            for (int index = 0; index < snapshot.Length; index++)
            {
                string toolName = NormalizeToolName(snapshot[index].Key);
                int remaining = snapshot[index].Value;
                int ignored;
                // Blank names, spent counts and tools that no longer require a definition in the
                // catalog are removed without being reported.
                if (string.IsNullOrWhiteSpace(toolName) ||
                    remaining <= 0 ||
                    ToolPromptCatalog.Find(toolName)?.RequiresDefinition != true)
                {
                    warmTools.TryRemove(snapshot[index].Key, out ignored);
                    continue;
                }

                if (allowedNames == null || allowedNames.Contains(toolName))
                {
                    // Example: a stored count of 3 is reported as 3 before use and 2 after, and 2
                    // is written back below; a count of 1 is reported as 1 and 0, then removed.
                    states.Add(new PaneToolDefinitionWarmState
                    {
                        ToolName = toolName,
                        RemainingTurnsBeforeUse = remaining,
                        RemainingTurnsAfterUse = remaining <= 1 ? 0 : remaining - 1
                    });
                }

                if (remaining <= 1)
                {
                    warmTools.TryRemove(snapshot[index].Key, out ignored);
                    continue;
                }

                warmTools[toolName] = remaining - 1;
            }

            // Removing the emptied tool map makes later calls for this conversation return early
            // until UpdateFromConversation adds tools again.
            if (warmTools.IsEmpty)
            {
                ConcurrentDictionary<string, int> ignored;
                RemainingTurnsByConversationKey.TryRemove(conversationKey.Trim(), out ignored);
            }

            // Sorted by tool name ignoring case, so the order does not depend on how the map
            // enumerates.
            states.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left?.ToolName, right?.ToolName));
            return states;
        }

        public static IReadOnlyList<PaneToolDefinitionWarmDecision> UpdateFromConversation(
            string conversationKey,
            IReadOnlyList<AgentConversationItem> toolTrace,
            int currentPromptTokenCount,
            PromptTokenEstimator tokenEstimator)
        {
            // A non-positive prompt size returns no decisions and leaves stored countdowns
            // untouched. Tools warmed on earlier turns that are absent from this trace also keep
            // their current counts.
            if (string.IsNullOrWhiteSpace(conversationKey) || currentPromptTokenCount <= 0)
            {
                return Array.Empty<PaneToolDefinitionWarmDecision>();
            }

            List<string> complexToolNames = CollectComplexToolNames(toolTrace);
            if (complexToolNames.Count == 0)
            {
                return Array.Empty<PaneToolDefinitionWarmDecision>();
            }

            List<PaneToolDefinitionWarmDecision> decisions = new List<PaneToolDefinitionWarmDecision>(complexToolNames.Count);
            ConcurrentDictionary<string, int> warmTools = RemainingTurnsByConversationKey.GetOrAdd(
                conversationKey.Trim(),
                _ => new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase));

            for (int index = 0; index < complexToolNames.Count; index++)
            {
                string toolName = complexToolNames[index];
                int definitionTokenCount = EstimateDefinitionTokenCount(toolName, tokenEstimator);
                // Example: a 6000-token prompt and a definition estimated at 288 raw plus 12
                // padding gives 6000 / 300 = 20 turns. A 50000-token prompt against a 100-token
                // definition gives 500, stored as 100 with WasCapped set. Integer division gives 0
                // when the definition is larger than the prompt.
                int computedWarmTurnCount = definitionTokenCount <= 0
                    ? 0
                    : currentPromptTokenCount / definitionTokenCount;
                int warmTurnCount = Math.Min(MaxWarmTurnCount, computedWarmTurnCount);
                // A decision is recorded for every collected tool, including those whose count
                // comes out as zero.
                decisions.Add(new PaneToolDefinitionWarmDecision
                {
                    ToolName = toolName,
                    PromptTokenCount = currentPromptTokenCount,
                    DefinitionTokenCount = definitionTokenCount,
                    ComputedWarmTurnCount = warmTurnCount,
                    WasCapped = computedWarmTurnCount > MaxWarmTurnCount
                });

                // A zero count removes any countdown the tool kept from an earlier turn instead of
                // storing zero.
                if (warmTurnCount <= 0)
                {
                    int ignored;
                    warmTools.TryRemove(toolName, out ignored);
                    continue;
                }

                // The new count replaces, rather than adds to, whatever was left of an earlier
                // countdown.
                warmTools[toolName] = warmTurnCount;
            }

            if (warmTools.IsEmpty)
            {
                ConcurrentDictionary<string, int> ignored;
                RemainingTurnsByConversationKey.TryRemove(conversationKey.Trim(), out ignored);
            }

            return decisions;
        }

        /// <summary>
        /// Returns trimmed names in the order first seen, with case-insensitive duplicates dropped;
        /// each name must require a definition in the catalog.
        /// </summary>
        private static List<string> CollectComplexToolNames(IReadOnlyList<AgentConversationItem> toolTrace)
        {
            List<string> names = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (toolTrace == null)
            {
                return names;
            }

            for (int itemIndex = 0; itemIndex < toolTrace.Count; itemIndex++)
            {
                IReadOnlyList<AgentToolCall> toolCalls = toolTrace[itemIndex]?.ToolCalls;
                if (toolCalls == null)
                {
                    continue;
                }

                for (int callIndex = 0; callIndex < toolCalls.Count; callIndex++)
                {
                    AgentToolCall toolCall = toolCalls[callIndex];
                    string toolName = NormalizeToolName(toolCall?.Tool);
                    if (string.IsNullOrWhiteSpace(toolName))
                    {
                        continue;
                    }

                    // A read_tool_definitions call is not collected itself; the tools named in its
                    // arguments are.
                    if (string.Equals(toolName, "read_tool_definitions", StringComparison.OrdinalIgnoreCase))
                    {
                        AddDefinitionReadTargets(names, seen, toolCall);
                        continue;
                    }

                    if (ToolPromptCatalog.Find(toolName)?.RequiresDefinition == true && seen.Add(toolName))
                    {
                        names.Add(toolName);
                    }
                }
            }

            return names;
        }

        private static void AddDefinitionReadTargets(List<string> names, HashSet<string> seen, AgentToolCall toolCall)
        {
            Newtonsoft.Json.Linq.JObject arguments = toolCall?.Arguments;
            if (arguments == null)
            {
                return;
            }

            // A names array takes precedence, and the single name argument is read only when names
            // is absent or not an array. Array elements go through ToString, so non-string values
            // are looked up by their text form.
            Newtonsoft.Json.Linq.JArray namesArray = arguments["names"] as Newtonsoft.Json.Linq.JArray;
            if (namesArray != null)
            {
                for (int index = 0; index < namesArray.Count; index++)
                {
                    TryAddComplexToolName(names, seen, namesArray[index]?.ToString());
                }

                return;
            }

            TryAddComplexToolName(names, seen, arguments["name"]?.ToString());
        }

        private static void TryAddComplexToolName(List<string> names, HashSet<string> seen, string toolName)
        {
            string normalized = NormalizeToolName(toolName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (ToolPromptCatalog.Find(normalized)?.RequiresDefinition == true && seen.Add(normalized))
            {
                names.Add(normalized);
            }
        }

        /// <summary>
        /// Returns null for a null, empty or all-blank collection, which GetPreloadedToolStates
        /// treats as no filter.
        /// </summary>
        private static HashSet<string> CreateAllowedToolNameSet(IReadOnlyCollection<string> allowedToolNames)
        {
            if (allowedToolNames == null || allowedToolNames.Count == 0)
            {
                return null;
            }

            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string toolName in allowedToolNames)
            {
                string normalized = NormalizeToolName(toolName);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    names.Add(normalized);
                }
            }

            return names.Count == 0 ? null : names;
        }

        private static string NormalizeToolName(string toolName)
        {
            // Trimming here keeps stored keys, lookups and comparisons in agreement; blank names
            // become null.
            return string.IsNullOrWhiteSpace(toolName) ? null : toolName.Trim();
        }

        private static int EstimateDefinitionTokenCount(string toolName, PromptTokenEstimator tokenEstimator)
        {
            string normalizedToolName = NormalizeToolName(toolName);
            if (string.IsNullOrWhiteSpace(normalizedToolName))
            {
                return 0;
            }

            // The estimate covers the text rendered for this one tool only, and a null estimator
            // is replaced by a new default PromptTokenEstimator.
            string definitionText = ToolPromptCatalog.RenderDefinitions(new[] { normalizedToolName });
            int rawTokenCount = (tokenEstimator ?? new PromptTokenEstimator()).EstimateTextTokens(definitionText);
            return rawTokenCount + DefinitionPaddingTokens;
        }
    }
}
