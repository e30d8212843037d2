/*
 * Turns a ProviderTextRequest into one run of codex exec, and that run back into a
 * ProviderTextResult. GenerateTextAsync resolves the launcher through CodexCliProbe, creates a
 * fresh temp working directory, flattens the request with BuildPrompt and builds the command line.
 * RunAsync writes the prompt to standard input and collects both output streams. The answer comes
 * from the last-message file, the token counts come from the JSON lines via ReadUsage, and the
 * directory is deleted whatever the outcome. A missing launcher, a timeout, a non-zero exit or an
 * empty answer returns a RequestFailed result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Utils
{
    /// <summary>
    /// Answers through the locally installed Codex CLI (<c>codex exec</c>), which signs in on its
    /// own, so the API key is not used. The prompt goes in on standard input; the answer is the
    /// CLI's last message and the token usage comes from its JSON event stream.
    /// </summary>
    internal sealed class CodexCliTextClient : IProviderTextClient
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(10);

        public async Task<ProviderTextResult> GenerateTextAsync(string apiKey, ProviderTextRequest request, CancellationToken cancellationToken)
        {
            string model = string.IsNullOrWhiteSpace(request?.Model) ? null : request.Model.Trim();
            string executablePath = CodexCliProbe.ResolveExecutablePath();
            if (executablePath == null)
            {
                return CreateFailure(model, "The Codex CLI (codex) was not found. Install it with: npm install -g @openai/codex");
            }

            // A new GUID-named folder per call keeps concurrent requests from sharing one
            // last-message file. The N format gives 32 hex digits without hyphens.
            string workingDirectory = Path.Combine(Path.GetTempPath(), "Skipper.Agent", "Codex", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingDirectory);
            try
            {
                var invocation = new CodexCliInvocationRequest
                {
                    ExecutablePath = executablePath,
                    Model = model,
                    Prompt = BuildPrompt(request)
                };
                string lastMessagePath = Path.Combine(workingDirectory, "last-message.txt");
                // The trailing - pairs with the prompt that RunAsync writes to standard input.
                // --json puts the event lines on standard output for ReadUsage. The path and the
                // model are quoted so that spaces survive.
                string arguments = "exec --skip-git-repo-check --sandbox read-only --color never --json"
                    + " --output-last-message " + Quote(lastMessagePath)
                    + (invocation.Model == null ? string.Empty : " --model " + Quote(invocation.Model))
                    + BuildReasoningArgument(request?.ReasoningProfile ?? ReasoningProfile.Auto)
                    + " -";
                CodexCliInvocationResult result = await RunAsync(
                    invocation.ExecutablePath,
                    arguments,
                    invocation.Prompt,
                    workingDirectory,
                    RequestTimeout,
                    cancellationToken).ConfigureAwait(false);
                // Read before the status checks, but only a successful run uses it. A missing file
                // leaves LastMessage unset, which counts as a failure below.
                if (File.Exists(lastMessagePath))
                {
                    result.LastMessage = File.ReadAllText(lastMessagePath, Encoding.UTF8);
                }

                if (result.TimedOut)
                {
                    return CreateFailure(model, "The Codex CLI did not answer within " + RequestTimeout.TotalMinutes + " minutes.");
                }

                // Exit code 0 with a blank answer is also a failure, so a successful result never
                // carries empty text.
                if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.LastMessage))
                {
                    return CreateFailure(model, "The Codex CLI failed (exit code " + result.ExitCode + "): " + ReadErrorText(result));
                }

                var providerResult = new ProviderTextResult
                {
                    Model = model,
                    StatusCode = 200,
                    Text = result.LastMessage.Trim()
                };
                ReadUsage(result.StandardOutput, providerResult);
                return providerResult;
            }
            finally
            {
                try
                {
                    // The recursive delete runs after success, failure and exceptions alike. IO
                    // and access errors are swallowed, so cleanup cannot replace the real result
                    // or exception.
                    Directory.Delete(workingDirectory, true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Runs a program to completion, feeding it standard input. A timeout kills it and sets
        /// TimedOut; cancellation kills it and throws.
        /// </summary>
        internal static async Task<CodexCliInvocationResult> RunAsync(
            string fileName,
            string arguments,
            string standardInput,
            string workingDirectory,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = workingDirectory ?? Path.GetTempPath()
            };

            // EnableRaisingEvents must be set for Exited to fire. Its handler completes the task
            // that the wait below races against the timer.
            using (var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true })
            {
                var exited = new TaskCompletionSource<bool>();
                process.Exited += (sender, e) => exited.TrySetResult(true);
                process.Start();
                // Both output streams are drained before the input is written. A child that fills
                // a pipe while still reading its input therefore cannot stall against this method.
                Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                // Disposing the writer closes standard input, which ends the program's input. The
                // encoding writes UTF-8 without a byte-order mark, and null input sends nothing.
                using (var writer = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
                {
                    await writer.WriteAsync(standardInput ?? string.Empty).ConfigureAwait(false);
                }

                bool timedOut;
                using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeoutSource.CancelAfter(timeout);
                    // The delay never ends by itself. It finishes only when the linked token is
                    // cancelled, by the timeout or by the caller, and WhenAny returns that
                    // cancelled task without throwing.
                    Task finished = await Task.WhenAny(exited.Task, Task.Delay(Timeout.Infinite, timeoutSource.Token)).ConfigureAwait(false);
                    // The HasExited check covers a process that ended just as the timer fired;
                    // that still counts as a normal exit.
                    timedOut = finished != exited.Task && !process.HasExited;
                }

                if (timedOut)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }

                    // A caller cancellation throws OperationCanceledException only after the kill.
                    // A pure timeout falls through and is reported with ExitCode -1 and TimedOut
                    // set.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                process.WaitForExit();
                return new CodexCliInvocationResult
                {
                    ExitCode = timedOut ? -1 : process.ExitCode,
                    StandardOutput = await outputTask.ConfigureAwait(false),
                    StandardError = await errorTask.ConfigureAwait(false),
                    TimedOut = timedOut
                };
            }
        }

        /// <summary>
        /// Flattens the request into markdown sections and skips blank parts. Example: system
        /// prompt "Be brief", one message "Hi" and user prompt "Sum it" give "# Instructions", then
        /// "# Conversation so far" with a "##" heading of the lowercased role, then "# Request".
        /// Each text is trimmed.
        /// </summary>
        private static string BuildPrompt(ProviderTextRequest request)
        {
            var prompt = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(request?.SystemPrompt))
            {
                prompt.Append("# Instructions\n\n").Append(request.SystemPrompt.Trim()).Append("\n\n");
            }

            if (request?.Conversation != null && request.Conversation.Count > 0)
            {
                prompt.Append("# Conversation so far\n\n");
                foreach (ProviderConversationMessage message in request.Conversation)
                {
                    if (message != null && !string.IsNullOrWhiteSpace(message.Text))
                    {
                        prompt.Append("## ").Append(message.Role.ToString().ToLowerInvariant()).Append("\n\n").Append(message.Text.Trim()).Append("\n\n");
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(request?.UserPrompt))
            {
                prompt.Append("# Request\n\n").Append(request.UserPrompt.Trim()).Append('\n');
            }

            return prompt.ToString();
        }

        private static string BuildReasoningArgument(ReasoningProfile reasoningProfile)
        {
            switch (reasoningProfile)
            {
                case ReasoningProfile.Fast:
                    return " -c model_reasoning_effort=low";
                case ReasoningProfile.Balanced:
                    return " -c model_reasoning_effort=medium";
                case ReasoningProfile.High:
                    return " -c model_reasoning_effort=high";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Sums the "usage" objects of the JSON events (input_tokens, output_tokens).
        /// </summary>
        private static void ReadUsage(string jsonLines, ProviderTextResult result)
        {
            // Totals stay null until a usage object is seen, so a run that reports none leaves all
            // three counts null rather than zero.
            int? input = null;
            int? output = null;
            foreach (string line in (jsonLines ?? string.Empty).Split('\n'))
            {
                string trimmed = line.Trim();
                if (!trimmed.StartsWith("{", StringComparison.Ordinal))
                {
                    continue;
                }

                JObject usage;
                try
                {
                    // Lines that start with { but are not valid JSON are skipped. A missing or
                    // non-object usage property gives null.
                    usage = JObject.Parse(trimmed)["usage"] as JObject;
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    continue;
                }

                if (usage != null)
                {
                    // Example: usage lines {input_tokens: 10, output_tokens: 3} and {input_tokens:
                    // 5} give 15 prompt, 3 completion and 18 total tokens. A missing field adds 0.
                    input = (input ?? 0) + ((int?)usage["input_tokens"] ?? 0);
                    output = (output ?? 0) + ((int?)usage["output_tokens"] ?? 0);
                }
            }

            result.PromptTokenCount = input;
            result.CompletionTokenCount = output;
            result.TotalTokenCount = input.HasValue || output.HasValue ? (input ?? 0) + (output ?? 0) : (int?)null;
        }

        private static string ReadErrorText(CodexCliInvocationResult result)
        {
            string text = string.IsNullOrWhiteSpace(result.StandardError) ? result.StandardOutput : result.StandardError;
            text = (text ?? string.Empty).Trim();
            // Standard error is preferred and standard output is the fallback. Only the last 2000
            // characters are kept, so a 2500-character text keeps characters 500 to 2499.
            return text.Length > 2000 ? text.Substring(text.Length - 2000) : text;
        }

        private static ProviderTextResult CreateFailure(string model, string message)
        {
            return new ProviderTextResult
            {
                Model = model,
                FailureKind = ProviderFailureKind.RequestFailed,
                ErrorMessage = message
            };
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
