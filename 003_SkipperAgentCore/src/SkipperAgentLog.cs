using System;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// The log the libraries write to. The host sets Sink to its own logger; until then entries
    /// are dropped.
    /// </summary>
    public static class SkipperAgentLog
    {
        /// <summary>
        /// Receives the level ("INFO", "WARN" or "ERROR"), the message and an optional exception.
        /// </summary>
        public static Action<string, string, Exception> Sink { get; set; }

        public static void Info(string message)
        {
            Sink?.Invoke("INFO", message, null);
        }

        public static void Warn(string message)
        {
            Sink?.Invoke("WARN", message, null);
        }

        public static void Warn(string message, Exception exception)
        {
            Sink?.Invoke("WARN", message, exception);
        }

        public static void Error(string message, Exception exception)
        {
            Sink?.Invoke("ERROR", message, exception);
        }
    }
}
