/*
 * Collects distinct non-zero inspector handles as IntPtr values from the JSON outputs of the
 * successful tool results in one conversation item, keeping the order in which they were first
 * seen.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    internal static class InspectorHandoffToolResultReader
    {
        public static IReadOnlyList<IntPtr> ReadInspectorHandles(AgentConversationItem conversationItem)
        {
            var handles = new List<IntPtr>();
            // An item that is not a tool-results item, or that has no results list, yields an
            // empty list rather than null.
            if (conversationItem?.Kind != AgentConversationItemKind.ToolResults
                || conversationItem.ToolResults == null)
            {
                return handles;
            }

            foreach (var toolResult in conversationItem.ToolResults)
            {
                if (toolResult == null
                    || !toolResult.Success
                    || string.IsNullOrWhiteSpace(toolResult.OutputText))
                {
                    continue;
                }

                try
                {
                    // Output that is not a JSON object, such as an array or plain text, makes
                    // JObject.Parse throw and is skipped by the catch below. A value too large for
                    // IntPtr in a 32-bit process is skipped the same way.
                    var root = JObject.Parse(toolResult.OutputText);
                    var value = ReadInspectorHandle(root);
                    if (!value.HasValue)
                    {
                        continue;
                    }

                    var handle = new IntPtr(value.Value);
                    // Zero is dropped and repeats are filtered with a linear Contains, so outputs
                    // reporting 7, 0, 7 give [7].
                    if (handle != IntPtr.Zero && !handles.Contains(handle))
                    {
                        handles.Add(handle);
                    }
                }
                catch
                {
                    // Ignore malformed tool payloads.
                }
            }

            return handles;
        }

        /// <summary>
        /// A top-level integer inspector_handle wins. Otherwise the method uses the first property
        /// whose name starts with displayed_ (case ignored) and whose value is an object holding an
        /// integer inspector_handle. A handle written as a string is not an Integer token, so "12"
        /// gives null while 12 gives 12.
        /// </summary>
        private static long? ReadInspectorHandle(JObject root)
        {
            if (root == null)
            {
                return null;
            }

            var direct = root["inspector_handle"];
            if (direct?.Type == JTokenType.Integer)
            {
                return (long)direct;
            }

            foreach (var property in root.Properties())
            {
                if (!property.Name.StartsWith("displayed_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var nested = (property.Value as JObject)?["inspector_handle"];
                if (nested?.Type == JTokenType.Integer)
                {
                    return (long)nested;
                }
            }

            return null;
        }
    }
}
