/*
 * An immutable record for one tool's prompt entry: its name, compact signature, summary and a flag
 * marking whether its full definition must be requested. The three strings are checked for null
 * when the object is built and cannot change afterward.
 */
using System;

namespace Skipper.Agent.Core
{
    public sealed class ToolPromptDefinition
    {
        /// <summary>
        /// A null string argument throws ArgumentNullException. Empty strings are accepted.
        /// </summary>
        public ToolPromptDefinition(string name, string compactSignature, string summary, bool requiresDefinition)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            CompactSignature = compactSignature ?? throw new ArgumentNullException(nameof(compactSignature));
            Summary = summary ?? throw new ArgumentNullException(nameof(summary));
            RequiresDefinition = requiresDefinition;
        }

        public string Name { get; }

        public string CompactSignature { get; }

        public string Summary { get; }

        public bool RequiresDefinition { get; }
    }
}
