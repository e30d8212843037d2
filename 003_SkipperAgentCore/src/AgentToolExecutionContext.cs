/*
 * Context passed to tool execution: an optional stream-event callback and the set of allowed tool
 * names.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public sealed class AgentToolExecutionContext
    {
        public Func<ProviderStreamEvent, CancellationToken, Task> OnProviderStreamEventAsync { get; set; }
        public IReadOnlyCollection<string> AllowedToolNames { get; set; }

        /// <summary>
        /// A shared instance with both properties null; because the setters are public, changing it
        /// affects every user of Empty.
        /// </summary>
        public static AgentToolExecutionContext Empty { get; } = new AgentToolExecutionContext();
    }
}
