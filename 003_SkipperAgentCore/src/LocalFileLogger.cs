/*
 * Appends timestamped log lines to one file, opening and closing the file on every write under a
 * per-instance lock. The file is therefore not held open between calls, and Dispose has nothing to
 * release. Each entry is the UTC time in round-trip format, the level in brackets and the message,
 * followed by the exception's full text when one is given.
 */
using System;
using System.IO;

namespace Skipper.Agent.Core
{
    public sealed class LocalFileLogger : IDisposable
    {
        private readonly string logFilePath;
        private readonly object syncRoot = new object();

        public LocalFileLogger(string logFilePath)
        {
            if (string.IsNullOrWhiteSpace(logFilePath))
            {
                throw new ArgumentException("Log file path is required.", nameof(logFilePath));
            }

            // A bare file name has an empty directory part, so no folder is created and the path
            // resolves against the current directory.
            var directory = Path.GetDirectoryName(logFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            this.logFilePath = logFilePath;
        }

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        public void Dispose()
        {
        }

        private void Write(string level, string message, Exception exception)
        {
            lock (syncRoot)
            {
                using (var writer = new StreamWriter(logFilePath, true))
                {
                    writer.Write(DateTime.UtcNow.ToString("O"));
                    writer.Write(" [");
                    writer.Write(level);
                    writer.Write("] ");
                    writer.WriteLine(message ?? string.Empty);

                    if (exception != null)
                    {
                        writer.WriteLine(exception);
                    }
                }
            }
        }
    }
}
