/*
 * Records per workflow id which tools that need full definitions the last run touched, so the next
 * run can preload them. UpdateFromConversation scans a run's tool trace. It collects direct calls
 * to tools whose ToolPromptCatalog entry has RequiresDefinition set, plus names requested through
 * read_tool_definitions. GetPreloadedToolNames returns the stored list. The state is a static
 * concurrent dictionary shared by every caller in the process and keyed only by positive workflow
 * ids. A run that touched no such tool removes its entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.Workflows
{
    public static class WorkflowToolDefinitionWarmupCache
    {
        /// <summary>
        /// Each update stores a fresh array in one assignment, and a missing entry means there is
        /// nothing to preload.
        /// </summary>
        private static readonly ConcurrentDictionary<int, string[]> LastComplexToolNamesByWorkflowId =
            new ConcurrentDictionary<int, string[]>();

        public static IReadOnlyList<string> GetPreloadedToolNames(WorkflowDefinition definition)
        {
            // A null definition or a workflow id of zero or below never reads or writes the cache.
            if (!TryGetWorkflowCacheKey(definition, out int workflowId))
            {
                return Array.Empty<string>();
            }

            // A missing entry or a null value both give an empty array, so this never returns
            // null.
            return LastComplexToolNamesByWorkflowId.TryGetValue(workflowId, out string[] toolNames) && toolNames != null
                ? toolNames
                : Array.Empty<string>();
        }

        public static void UpdateFromConversation(
            WorkflowDefinition definition,
            IReadOnlyList<AgentConversationItem> toolTrace)
        {
            if (!TryGetWorkflowCacheKey(definition, out int workflowId))
            {
                return;
            }

            List<string> complexToolNames = CollectComplexToolNames(toolTrace);
            if (complexToolNames.Count == 0)
            {
                // Removing the entry stops a list from an earlier run from being preloaded after a
                // run that needed none.
                LastComplexToolNamesByWorkflowId.TryRemove(workflowId, out _);
                return;
            }

            LastComplexToolNamesByWorkflowId[workflowId] = complexToolNames.ToArray();
        }

        private static List<string> CollectComplexToolNames(IReadOnlyList<AgentConversationItem> toolTrace)
        {
            List<string> names = new List<string>();
            // Names are de-duplicated ignoring case, and the first spelling seen is kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (toolTrace == null)
            {
                return names;
            }

            for (int i = 0; i < toolTrace.Count; i++)
            {
                // A null trace item or a null ToolCalls list counts as zero calls and is skipped.
                for (int j = 0; j < (toolTrace[i]?.ToolCalls?.Count ?? 0); j++)
                {
                    var toolCall = toolTrace[i].ToolCalls[j];
                    string toolName = NormalizeToolName(toolCall?.Tool);
                    if (string.IsNullOrWhiteSpace(toolName))
                    {
                        continue;
                    }

                    // The read_tool_definitions call is not recorded itself. The names it asked
                    // for are recorded instead.
                    if (string.Equals(toolName, "read_tool_definitions", StringComparison.OrdinalIgnoreCase))
                    {
                        AddDefinitionReadTargets(names, seen, toolCall);
                        continue;
                    }

                    // Names the catalog does not know, where Find returns null, and tools without
                    // RequiresDefinition are dropped.
                    if (ToolPromptCatalog.Find(toolName)?.RequiresDefinition == true
                        && seen.Add(toolName))
                    {
                        names.Add(toolName);
                    }
                }
            }

            return names;
        }

        private static void AddDefinitionReadTargets(
            List<string> names,
            HashSet<string> seen,
            AgentToolCall toolCall)
        {
            JObject arguments = toolCall?.Arguments;
            if (arguments == null)
            {
                return;
            }

            // When a "names" array is present it is used on its own, even if empty, and "name" is
            // ignored.
            if (arguments["names"] is JArray jsonNames)
            {
                for (int i = 0; i < jsonNames.Count; i++)
                {
                    // Non-string elements are turned into strings with ToString before the catalog
                    // lookup.
                    TryAddComplexToolName(names, seen, jsonNames[i]?.ToString());
                }

                return;
            }

            // A missing "name" gives null, which TryAddComplexToolName ignores.
            TryAddComplexToolName(names, seen, arguments["name"]?.ToString());
        }

        private static void TryAddComplexToolName(
            List<string> names,
            HashSet<string> seen,
            string toolName)
        {
            // Trimming lets " run_powershell " match its catalog entry and de-duplicate with the
            // plain spelling.
            string normalized = NormalizeToolName(toolName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (ToolPromptCatalog.Find(normalized)?.RequiresDefinition == true
                && seen.Add(normalized))
            {
                names.Add(normalized);
            }
        }

        private static string NormalizeToolName(string toolName)
        {
            return string.IsNullOrWhiteSpace(toolName)
                ? null
                : toolName.Trim();
        }

        private static bool TryGetWorkflowCacheKey(WorkflowDefinition definition, out int workflowId)
        {
            // A null definition becomes 0 and so fails the positive-id check.
            workflowId = definition?.WorkflowId ?? 0;
            return workflowId > 0;
        }
    }
}
