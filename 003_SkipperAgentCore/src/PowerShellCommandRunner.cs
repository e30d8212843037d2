/*
 * Runs a caller-supplied PowerShell command in a new powershell.exe process and returns its exit
 * code and captured output. ExecuteAsync validates the request, resolves the working directory,
 * writes the command into a temporary wrapper script and starts the engine on that file with
 * stdout and stderr redirected into size-limited buffers. It then waits for the first of process
 * exit, timeout or cancellation, kills the process tree on timeout or cancellation, waits a
 * bounded time for both output streams to close, and builds a PowerShellCommandResult. The process
 * is disposed and the temporary script deleted on every path out of the try block, exceptions
 * included.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public sealed class PowerShellCommandRequest
    {
        public string Command { get; set; }
        public string WorkingDirectory { get; set; }
        /// <summary>
        /// Non-positive values for this and MaxOutputChars are replaced by the defaults when the
        /// request runs.
        /// </summary>
        public int TimeoutMs { get; set; } = PowerShellCommandRunner.DefaultTimeoutMs;
        /// <summary>
        /// Applies to stdout and stderr separately, counted in characters including the newline
        /// added after each line.
        /// </summary>
        public int MaxOutputChars { get; set; } = PowerShellCommandRunner.DefaultMaxOutputChars;
    }

    public sealed class PowerShellCommandResult
    {
        /// <summary>
        /// True only when the run did not time out and the exit code is 0.
        /// </summary>
        public bool Success { get; set; }
        public string EngineFileName { get; set; }
        public string WorkingDirectory { get; set; }
        /// <summary>
        /// When the process's code cannot be read, this is -1 after a timeout and 0 otherwise.
        /// </summary>
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; }
        public string StandardError { get; set; }
        public bool TimedOut { get; set; }
        public int DurationMs { get; set; }
        public bool StdoutTruncated { get; set; }
        public bool StderrTruncated { get; set; }
    }

    public sealed class PowerShellCommandRunner
    {
        public const int DefaultTimeoutMs = 30000;
        public const int DefaultMaxOutputChars = 64000;
        private const string EngineFileName = "powershell.exe";

        public async Task<PowerShellCommandResult> ExecuteAsync(PowerShellCommandRequest request, CancellationToken cancellationToken)
        {
            // Cancellation is checked before validation, so an already-cancelled token throws even
            // for an invalid request.
            cancellationToken.ThrowIfCancellationRequested();
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            string command = request.Command?.Trim();
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException("PowerShell execution requires a non-empty command.", nameof(request));
            }

            int timeoutMs = request.TimeoutMs <= 0 ? DefaultTimeoutMs : request.TimeoutMs;
            int maxOutputChars = request.MaxOutputChars <= 0 ? DefaultMaxOutputChars : request.MaxOutputChars;
            // The directory is resolved before the script is written, so a missing directory
            // throws before any temp file exists.
            string workingDirectory = ResolveWorkingDirectory(request.WorkingDirectory);
            string tempScriptPath = CreateWrapperScript(command);
            Stopwatch stopwatch = Stopwatch.StartNew();
            Process process = null;

            try
            {
                BoundedTextAccumulator stdout = new BoundedTextAccumulator(maxOutputChars);
                BoundedTextAccumulator stderr = new BoundedTextAccumulator(maxOutputChars);
                // Each stream source completes when its event delivers null data, which marks the
                // end of that stream. RunContinuationsAsynchronously keeps the code awaiting these
                // sources from running inside the process event handlers that complete them.
                TaskCompletionSource<bool> stdoutClosed = CreateCompletionSource();
                TaskCompletionSource<bool> stderrClosed = CreateCompletionSource();
                TaskCompletionSource<int> processExited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

                process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = EngineFileName,
                        Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + tempScriptPath + "\"",
                        WorkingDirectory = workingDirectory,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    },
                    EnableRaisingEvents = true
                };

                process.OutputDataReceived += (sender, eventArgs) =>
                {
                    if (eventArgs.Data == null)
                    {
                        stdoutClosed.TrySetResult(true);
                        return;
                    }

                    stdout.AppendLine(eventArgs.Data);
                };

                process.ErrorDataReceived += (sender, eventArgs) =>
                {
                    if (eventArgs.Data == null)
                    {
                        stderrClosed.TrySetResult(true);
                        return;
                    }

                    stderr.AppendLine(eventArgs.Data);
                };

                // Exited is raised only because EnableRaisingEvents is set; if the exit code
                // cannot be read here, -1 is used.
                process.Exited += (sender, eventArgs) =>
                {
                    try
                    {
                        processExited.TrySetResult(process.ExitCode);
                    }
                    catch (InvalidOperationException)
                    {
                        processExited.TrySetResult(-1);
                    }
                };

                if (!process.Start())
                {
                    throw new InvalidOperationException("PowerShell failed to start.");
                }

                // Asynchronous line reading must begin after Start, and it is what raises the data
                // events wired above.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // The timeout delay ignores the caller's token, so it measures only elapsed time;
                // the cancellation delay never ends on its own and completes only when the token
                // is cancelled. The same timeout task later bounds the output drain, so the drain
                // gets only what remains of the original budget.
                Task timeoutTask = Task.Delay(timeoutMs, CancellationToken.None);
                Task cancellationTask = Task.Delay(Timeout.Infinite, cancellationToken);
                Task completed = await Task.WhenAny(processExited.Task, timeoutTask, cancellationTask).ConfigureAwait(false);
                // On cancellation the process tree is killed and OperationCanceledException is
                // thrown; the finally block still disposes the process and deletes the script.
                if (ReferenceEquals(completed, cancellationTask))
                {
                    TryTerminateProcessTree(process);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                bool timedOut = ReferenceEquals(completed, timeoutTask);
                if (timedOut)
                {
                    // After a timeout the tree is killed and the process gets up to five seconds
                    // to finish exiting.
                    TryTerminateProcessTree(process);
                    TryWaitForExit(process, 5000);
                }
                else
                {
                    await processExited.Task.ConfigureAwait(false);
                    // The timed overload does not wait for redirected output to drain; the stream
                    // wait below covers that, bounded by the timeout and cancellation.
                    TryWaitForExit(process, 5000);
                }

                if (timedOut)
                {
                    // After a timeout the streams get up to five more seconds to close; output
                    // still unread after that is not included.
                    Task streamsClosed = Task.WhenAll(stdoutClosed.Task, stderrClosed.Task);
                    await Task.WhenAny(streamsClosed, Task.Delay(5000, CancellationToken.None)).ConfigureAwait(false);
                }
                else
                {
                    Task streamsClosed = Task.WhenAll(stdoutClosed.Task, stderrClosed.Task);
                    // If the original timeout elapses first here, the result is built from the
                    // output gathered so far and TimedOut stays false; only cancellation aborts at
                    // this point.
                    Task drained = await Task.WhenAny(streamsClosed, timeoutTask, cancellationTask).ConfigureAwait(false);
                    if (ReferenceEquals(drained, cancellationTask))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }

                stopwatch.Stop();

                // The fallback applies only when the exit code cannot be read: -1 after a timeout,
                // 0 otherwise.
                int exitCode = SafeGetExitCode(process, timedOut ? -1 : 0);
                return new PowerShellCommandResult
                {
                    Success = !timedOut && exitCode == 0,
                    EngineFileName = EngineFileName,
                    WorkingDirectory = workingDirectory,
                    ExitCode = exitCode,
                    StandardOutput = stdout.ToString(),
                    StandardError = stderr.ToString(),
                    TimedOut = timedOut,
                    DurationMs = Convert.ToInt32(Math.Min(stopwatch.ElapsedMilliseconds, int.MaxValue)),
                    StdoutTruncated = stdout.WasTruncated,
                    StderrTruncated = stderr.WasTruncated
                };
            }
            finally
            {
                process?.Dispose();
                TryDeleteTempScript(tempScriptPath);
            }
        }

        private static string ResolveWorkingDirectory(string workingDirectory)
        {
            // A blank directory means the user profile folder, and GetFullPath resolves a relative
            // path against the current process directory.
            string resolved = Path.GetFullPath(string.IsNullOrWhiteSpace(workingDirectory)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : workingDirectory.Trim());
            if (!Directory.Exists(resolved))
            {
                throw new DirectoryNotFoundException("PowerShell working directory does not exist: " + resolved);
            }

            return resolved;
        }

        private static string CreateWrapperScript(string command)
        {
            // A new GUID in the name gives every run its own file in the temp folder.
            string tempScriptPath = Path.Combine(Path.GetTempPath(), "Skipper.Agent.PowerShell." + Guid.NewGuid().ToString("N") + ".ps1");
            // ErrorActionPreference Stop turns non-terminating errors into exceptions for the
            // catch block, and the other preferences silence progress, verbose and debug output
            // and suppress confirmation prompts. After the command, a set $LASTEXITCODE from a
            // native program becomes the script's exit code, otherwise it exits 0; a caught error
            // is written to stderr and exits with 1.
            string content =
                "$ErrorActionPreference = 'Stop'" + Environment.NewLine +
                "$ProgressPreference = 'SilentlyContinue'" + Environment.NewLine +
                "$VerbosePreference = 'SilentlyContinue'" + Environment.NewLine +
                "$DebugPreference = 'SilentlyContinue'" + Environment.NewLine +
                "$ConfirmPreference = 'None'" + Environment.NewLine +
                Environment.NewLine +
                "try {" + Environment.NewLine +
                command + Environment.NewLine +
                Environment.NewLine +
                "    if ($global:LASTEXITCODE -ne $null) {" + Environment.NewLine +
                "        exit $global:LASTEXITCODE" + Environment.NewLine +
                "    }" + Environment.NewLine +
                Environment.NewLine +
                "    exit 0" + Environment.NewLine +
                "}" + Environment.NewLine +
                "catch {" + Environment.NewLine +
                "    Write-Error $_" + Environment.NewLine +
                "    exit 1" + Environment.NewLine +
                "}" + Environment.NewLine;

            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(tempScriptPath, content, new UTF8Encoding(false));
            return tempScriptPath;
        }

        private static TaskCompletionSource<bool> CreateCompletionSource()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private static void TryTerminateProcessTree(Process process)
        {
            if (process == null)
            {
                return;
            }

            try
            {
                // A process that has already exited, or whose state cannot be read, is left alone.
                if (process.HasExited)
                {
                    return;
                }
            }
            catch (InvalidOperationException)
            {
                return;
            }

            try
            {
                // taskkill with /T and /F ends the process together with the child processes it
                // started, which the parameterless Process.Kill would not reach; the wait for
                // taskkill is capped at five seconds.
                using (Process killer = new Process())
                {
                    killer.StartInfo = new ProcessStartInfo
                    {
                        FileName = "taskkill.exe",
                        Arguments = "/PID " + process.Id + " /T /F",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    if (killer.Start())
                    {
                        killer.WaitForExit(5000);
                    }
                }
            }
            catch
            {
                // Only when starting taskkill throws does this fall back to killing the PowerShell
                // process alone, and any failure there is ignored.
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch
                {
                }
            }
        }

        private static void TryWaitForExit(Process process, int timeoutMs)
        {
            if (process == null)
            {
                return;
            }

            try
            {
                // InvalidOperationException, raised when no process is associated, is ignored so
                // the caller continues either way.
                process.WaitForExit(timeoutMs);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static int SafeGetExitCode(Process process, int fallback)
        {
            if (process == null)
            {
                return fallback;
            }

            try
            {
                return process.ExitCode;
            }
            catch (InvalidOperationException)
            {
                return fallback;
            }
        }

        private static void TryDeleteTempScript(string tempScriptPath)
        {
            if (string.IsNullOrWhiteSpace(tempScriptPath))
            {
                return;
            }

            try
            {
                // Deletion errors are ignored so cleanup never replaces the result or exception of
                // the run.
                if (File.Exists(tempScriptPath))
                {
                    File.Delete(tempScriptPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects lines up to a character limit and records whether anything was cut or dropped.
        /// </summary>
        private sealed class BoundedTextAccumulator
        {
            private readonly int maxChars;
            private readonly StringBuilder builder = new StringBuilder();

            public BoundedTextAccumulator(int maxChars)
            {
                // A non-positive limit becomes 1.
                this.maxChars = Math.Max(1, maxChars);
            }

            public bool WasTruncated { get; private set; }

            public void AppendLine(string line)
            {
                if (line == null)
                {
                    return;
                }

                // Once truncated, every later line is dropped.
                if (this.WasTruncated)
                {
                    return;
                }

                // Example with a limit of 10 and a two-character newline: "abcdef" takes 8,
                // leaving 2; the next line "xyz" becomes a 5-character chunk, only "xy" is kept
                // and WasTruncated is set. A buffer filled exactly is marked truncated only when a
                // further line arrives.
                int remaining = this.maxChars - this.builder.Length;
                if (remaining <= 0)
                {
                    this.WasTruncated = true;
                    return;
                }

                string chunk = line + Environment.NewLine;
                if (chunk.Length <= remaining)
                {
                    this.builder.Append(chunk);
                    return;
                }

                this.builder.Append(chunk, 0, remaining);
                this.WasTruncated = true;
            }

            public override string ToString()
            {
                return this.builder.ToString();
            }
        }
    }
}
