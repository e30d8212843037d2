/*
 * Serves the read_tool_definitions tool call and returns the rendered definitions for the
 * requested tool names. It collects names from the "names" array, or from a single "name" value
 * when the array yields nothing. It then drops names not allowed in the execution context and
 * renders the rest through ToolPromptCatalog. Every rejection comes back as a failed
 * AgentToolResult with a JSON detail message instead of an exception. The only exception is a null
 * toolCall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    public sealed class ToolDefinitionToolExecutor : IAgentToolExecutor
    {
        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // The tool name is matched without regard to case, so "Read_Tool_Definitions" is
            // accepted.
            if (!string.Equals(toolCall.Tool, "read_tool_definitions", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(
                    CreateFailure(
                        toolCall,
                        "Unsupported tool request.",
                        "This executor only handles `read_tool_definitions`."));
            }

            JObject arguments = toolCall.Arguments;
            if (arguments == null)
            {
                return Task.FromResult(
                    CreateFailure(
                        toolCall,
                        "Tool arguments were invalid.",
                        "The `read_tool_definitions` tool requires a JSON object with `names`."));
            }

            var requestedNames = new List<string>();
            // Each array element is turned into a string with ToString, so numbers or nested
            // values are kept in their string form. Blank entries are skipped and the rest are
            // trimmed.
            JArray names = JsonApiPayloadReader.GetValue(arguments, "names") as JArray;
            if (names != null)
            {
                for (int index = 0; index < names.Count; index++)
                {
                    string value = names[index]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        requestedNames.Add(value.Trim());
                    }
                }
            }

            // The single "name" field is read only when the array gave no usable names. When both
            // are present, the array wins.
            if (requestedNames.Count == 0)
            {
                string singleName = JsonApiPayloadReader.GetValue(arguments, "name")?.ToString();
                if (!string.IsNullOrWhiteSpace(singleName))
                {
                    requestedNames.Add(singleName.Trim());
                }
            }

            if (requestedNames.Count == 0)
            {
                return Task.FromResult(
                    CreateFailure(
                        toolCall,
                        "No tool names were supplied.",
                        "Pass `names` as a non-empty array such as `{ \"names\": [\"search_emails\", \"run_csharp_script\"] }`."));
            }

            // A null set means no restriction was given, and every requested name is kept.
            HashSet<string> allowedNames = CreateAllowedToolNameSet(executionContext);
            var resolvedNames = new List<string>(requestedNames.Count);
            for (int index = 0; index < requestedNames.Count; index++)
            {
                string name = requestedNames[index];
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Names not on the allowed list are dropped silently. The call fails only if no
                // name at all is left. Duplicates in the request stay as they are.
                if (allowedNames != null && !allowedNames.Contains(name))
                {
                    continue;
                }

                resolvedNames.Add(name);
            }

            if (resolvedNames.Count == 0)
            {
                return Task.FromResult(
                    CreateFailure(
                        toolCall,
                        "Requested tool definitions are unavailable on this surface.",
                        "Only request definitions for tools that are listed in `Available Tools` for this turn."));
            }

            // resolvedNames keeps the caller's order and spelling. Names pass the allowed-set
            // check regardless of case but keep the case they were requested in.
            string outputText = ToolPromptCatalog.RenderDefinitions(resolvedNames);
            return Task.FromResult(
                new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = true,
                    ResultSummary = resolvedNames.Count == 1
                        ? "Loaded 1 tool definition."
                        : "Loaded " + resolvedNames.Count.ToString() + " tool definitions.",
                    OutputText = outputText,
                });
        }

        /// <summary>
        /// A missing context, a null list or an empty list all return null, which means no
        /// restriction. The set ignores blank entries and compares names without regard to case.
        /// </summary>
        private static HashSet<string> CreateAllowedToolNameSet(AgentToolExecutionContext executionContext)
        {
            IReadOnlyCollection<string> allowedToolNames = executionContext?.AllowedToolNames;
            if (allowedToolNames == null || allowedToolNames.Count == 0)
            {
                return null;
            }

            return new HashSet<string>(
                allowedToolNames.Where(name => !string.IsNullOrWhiteSpace(name)),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Failures carry the call id and tool name so the caller can pair each result with its
        /// call. The detail is serialized as a JSON object with one "detail" field.
        /// </summary>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string detail)
        {
            return new AgentToolResult
            {
                CallId = toolCall.CallId,
                Tool = toolCall.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    detail = detail,
                }),
            };
        }
    }
}
