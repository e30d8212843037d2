/*
 * Finds the codex launcher and reports whether it is usable, as a CodexCliProbeResult with an
 * English status and detail. ResolveExecutablePath scans the PATH directories, plus npm's global
 * folder on Windows. CodexCliSignInAction and CodexCliTextClient also call it. ProbeAvailability
 * runs the launcher it finds with --version through CodexCliTextClient.RunAsync, and
 * ProbeRequestAsync builds on that by sending a real prompt. No state is kept between calls, so
 * each probe searches the PATH again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Utils
{
    /// <summary>
    /// Keys are localization keys; StatusMessage and Detail are ready-made text.
    /// </summary>
    internal sealed class CodexCliProbeResult
    {
        /// <summary>
        /// True only when the launcher was found, ran --version within the timeout and exited with
        /// code 0; a launcher that exists but fails leaves it false.
        /// </summary>
        public bool IsInstalled { get; set; }

        public string StatusMessageKey { get; set; }

        public string StatusMessage { get; set; }

        public string DetailKey { get; set; }

        public string Detail { get; set; }
    }

    /// <summary>
    /// Finds the Codex CLI on the PATH (and in npm's global folder on Windows) and checks that it
    /// runs.
    /// </summary>
    internal sealed class CodexCliProbe : ICodexCliProbe
    {
        internal const string NotInstalledMessage = "The Codex CLI is not installed.";
        private const string InstalledMessage = "The Codex CLI is installed.";
        private static readonly TimeSpan VersionTimeout = TimeSpan.FromSeconds(15);

        public CodexCliProbeResult ProbeAvailability()
        {
            string executablePath = ResolveExecutablePath();
            if (executablePath == null)
            {
                return new CodexCliProbeResult
                {
                    StatusMessage = NotInstalledMessage,
                    Detail = "codex was not found on the PATH. Install it with: npm install -g @openai/codex"
                };
            }

            try
            {
                // RunAsync is asynchronous but this method is not, so the call runs on the thread
                // pool and is blocked on. GetAwaiter().GetResult() rethrows the original exception
                // rather than an AggregateException, and the catch below handles it. A null
                // working directory makes RunAsync use the temp folder.
                CodexCliInvocationResult result = Task.Run(() => CodexCliTextClient.RunAsync(
                    executablePath,
                    "--version",
                    string.Empty,
                    null,
                    VersionTimeout,
                    CancellationToken.None)).GetAwaiter().GetResult();
                // On failure the detail is the launcher path followed by its trimmed standard
                // error.
                bool runs = !result.TimedOut && result.ExitCode == 0;
                return new CodexCliProbeResult
                {
                    IsInstalled = runs,
                    StatusMessage = runs ? InstalledMessage : NotInstalledMessage,
                    Detail = (runs ? result.StandardOutput : executablePath + ": " + result.StandardError)?.Trim()
                };
            }
            catch (Exception exception)
            {
                // A launch failure is logged and turned into a not-installed result that carries
                // the exception text, instead of being thrown to the caller.
                API.Logger?.Warn(exception, "Codex CLI probe failed to start {0}.", executablePath);
                return new CodexCliProbeResult
                {
                    StatusMessage = NotInstalledMessage,
                    Detail = executablePath + ": " + exception.Message
                };
            }
        }

        /// <summary>
        /// Sends a one-word request through the CLI to see whether it can answer (signed in,
        /// model available).
        /// </summary>
        public async Task<CodexCliProbeResult> ProbeRequestAsync(string model, CancellationToken cancellationToken)
        {
            CodexCliProbeResult availability = ProbeAvailability();
            if (!availability.IsInstalled)
            {
                return availability;
            }

            // Only reached when --version succeeded. The request goes out with a null API key and
            // the caller's model. IsInstalled stays true even when it fails. On success the detail
            // keeps the version text from the availability check.
            ProviderTextResult result = await new CodexCliTextClient().GenerateTextAsync(
                null,
                new ProviderTextRequest { Model = model, UserPrompt = "Reply with the single word OK." },
                cancellationToken).ConfigureAwait(false);
            return new CodexCliProbeResult
            {
                IsInstalled = true,
                StatusMessage = result.IsSuccess ? InstalledMessage : "The Codex CLI could not answer.",
                Detail = result.IsSuccess ? availability.Detail : result.ErrorMessage
            };
        }

        /// <summary>
        /// Returns the full path of the codex launcher, or null when it is not installed.
        /// </summary>
        internal static string ResolveExecutablePath()
        {
            // Windows is detected by its backslash separator. There both the codex.cmd shim and
            // codex.exe are tried, codex.cmd first within each directory.
            bool isWindows = Path.DirectorySeparatorChar == '\\';
            string[] names = isWindows ? new[] { "codex.cmd", "codex.exe" } : new[] { "codex" };
            var directories = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator)
                .Where(directory => !string.IsNullOrWhiteSpace(directory))
                .ToList();
            if (isWindows)
            {
                // Added after the PATH entries, so a launcher on the PATH is preferred over the
                // one in npm's folder.
                directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"));
            }

            foreach (string directory in directories)
            {
                foreach (string name in names)
                {
                    try
                    {
                        // Entries may be wrapped in quotes. Example on Windows: PATH entries C:\a
                        // and "C:\b" give the candidates C:\a\codex.cmd, C:\a\codex.exe,
                        // C:\b\codex.cmd and C:\b\codex.exe, then the npm folder; the first
                        // existing file wins.
                        string candidate = Path.Combine(directory.Trim().Trim('"'), name);
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // A PATH entry with invalid characters is skipped.
                    }
                }
            }

            return null;
        }
    }
}
