/*
 * Plain data holders for one command-line model call: the executable, model and prompt that go in,
 * and the exit code, captured output streams, last message and timeout flag that come out.
 */
namespace Skipper.Agent.Core
{
    public sealed class CodexCliInvocationRequest
    {
        public string ExecutablePath { get; set; }
        public string Model { get; set; }
        public string Prompt { get; set; }
    }

    public sealed class CodexCliInvocationResult
    {
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; }
        public string StandardError { get; set; }
        public string LastMessage { get; set; }
        public bool TimedOut { get; set; }
    }

    internal sealed class CodexCliUsage
    {
        /// <summary>
        /// Nullable, so a count that was never set reads as null rather than zero.
        /// </summary>
        public int? PromptTokenCount { get; set; }
        public int? CompletionTokenCount { get; set; }
        public int? TotalTokenCount { get; set; }
    }
}
