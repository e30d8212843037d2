using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Scripting;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Executes PowerShell tool requests through the permission-gated PowerShell command runner.
    /// </summary>
    internal sealed class RunPowerShellToolExecutor : IAgentToolExecutor
    {
        #region Fields

        /// <summary>
        /// The runner responsible for executing the resolved PowerShell commands.
        /// </summary>
        private readonly PowerShellCommandRunner commandRunner;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialises a new PowerShell tool executor with the default command runner.
        /// </summary>
        public RunPowerShellToolExecutor() : this(new PowerShellCommandRunner())
        {
        }

        /// <summary>
        /// Initialises a new PowerShell tool executor with an injectable command runner for testability.
        /// </summary>
        /// <param name="commandRunner">The PowerShell command runner to use for execution.</param>
        internal RunPowerShellToolExecutor(PowerShellCommandRunner commandRunner)
        {
            // A null runner is rejected so ExecuteAsync can call it unconditionally.
            this.commandRunner = commandRunner ?? throw new ArgumentNullException(nameof(commandRunner));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Executes a PowerShell tool call after permission checks pass, returning the captured stdout, stderr, exit code, and timing.
        /// </summary>
        /// <param name="toolCall">The tool call requesting PowerShell execution.</param>
        /// <param name="executionContext">The turn-scoped execution context.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task that resolves to the tool execution result.</returns>
        public async Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // Cancellation is checked first, so a cancelled turn throws before permissions are
            // loaded.
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            if (!string.Equals(toolCall.Tool, "run_powershell", StringComparison.OrdinalIgnoreCase))
            {
                return CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports run_powershell.");
            }

            if (!TryParseRequest(toolCall.Arguments, out string command, out string requestedWorkingDirectory, out string validationMessage))
            {
                return CreateFailure(toolCall, "PowerShell request was invalid.", validationMessage);
            }

            // Settings are reloaded from the database on every call, so permission changes apply
            // to the next call without a restart.
            PermissionDecision permissionDecision = PermissionPolicyEvaluator.Evaluate(
                    PermissionSettingsStore.Load(API.DatabasePath),
                    API.CurrentPermissionMode,
                    PermissionActionKind.RunPowerShell);

            // An active host approval for this batch overrides the stored policy, including a
            // decision that would otherwise require approval.
            if (ScriptToolApprovalScope.IsGranted(PermissionActionKind.RunPowerShell))
            {
                permissionDecision = new PermissionDecision
                {
                    IsAllowed = true,
                    RequiresApproval = false,
                    ActionKind = PermissionActionKind.RunPowerShell,
                    EffectiveBehavior = PermissionBehavior.Allow,
                    Reason = "Host-approved PowerShell execution is active for this deferred tool batch."
                };
            }

            // A call that still needs approval is refused here; approval must come through
            // GetPreExecutionApprovalRequest before execution.
            if (!permissionDecision.IsAllowed)
            {
                string blockMessage = permissionDecision.RequiresApproval
                    ? "PowerShell execution requires host approval under the current permission settings."
                    : "PowerShell execution is blocked by the current permission settings.";

                return CreateFailure(toolCall, "PowerShell execution was blocked.", blockMessage);
            }

            // Only the command length is logged, not its text.
            API.Logger?.Info(
                "Executing run_powershell. CallId={0}, WorkingDirectory={1}, CommandLength={2}.",
                toolCall.CallId,
                string.IsNullOrWhiteSpace(requestedWorkingDirectory) ? "<default>" : requestedWorkingDirectory,
                command.Length);

            try
            {
                PowerShellCommandResult executionResult = await this.commandRunner.ExecuteAsync(
                    new PowerShellCommandRequest
                    {
                        Command = command,
                        WorkingDirectory = requestedWorkingDirectory
                    },
                    cancellationToken).ConfigureAwait(false);

                // Success mirrors the runner result, so a non-zero exit code or timeout produces a
                // failed tool result that still carries full output.
                return new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = "run_powershell",
                    Success = executionResult.Success,
                    ResultSummary = BuildResultSummary(executionResult),
                    OutputText = JsonSerialization.Serialize(new
                    {
                        success = executionResult.Success,
                        engine = executionResult.EngineFileName,
                        command,
                        requested_working_directory = string.IsNullOrWhiteSpace(requestedWorkingDirectory) ? null : requestedWorkingDirectory,
                        resolved_working_directory = executionResult.WorkingDirectory,
                        exit_code = executionResult.ExitCode,
                        stdout = executionResult.StandardOutput,
                        stderr = executionResult.StandardError,
                        timed_out = executionResult.TimedOut,
                        duration_ms = executionResult.DurationMs,
                        stdout_truncated = executionResult.StdoutTruncated,
                        stderr_truncated = executionResult.StderrTruncated,
                        blocked_commands = Array.Empty<string>()
                    })
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the turn is cancelled rather than reported as a
                // failed command.
                throw;
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "run_powershell execution failed unexpectedly. CallId={0}.", toolCall.CallId);
                return CreateFailure(toolCall, "PowerShell execution failed.", ex.Message);
            }
        }

        /// <summary>
        /// Builds an approval request object for a PowerShell tool call when host approval is required under current settings.
        /// </summary>
        /// <param name="toolCall">The pending PowerShell tool call.</param>
        /// <returns>The approval request if approval is needed; otherwise <c>null</c>.</returns>
        internal AgentToolApprovalRequest GetPreExecutionApprovalRequest(AgentToolCall toolCall)
        {
            if (toolCall == null ||
                !string.Equals(toolCall.Tool, "run_powershell", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // No prompt is built while a host approval is already granted, matching the override
            // in ExecuteAsync.
            if (ScriptToolApprovalScope.IsGranted(PermissionActionKind.RunPowerShell))
            {
                return null;
            }

            // Invalid requests get no prompt; ExecuteAsync later returns the validation failure.
            if (!TryParseRequest(toolCall.Arguments, out string command, out string requestedWorkingDirectory, out _))
            {
                return null;
            }

            PermissionDecision permissionDecision = PermissionPolicyEvaluator.Evaluate(
                PermissionSettingsStore.Load(API.DatabasePath),
                API.CurrentPermissionMode,
                PermissionActionKind.RunPowerShell);

            // Both allowed and outright blocked decisions return null, so only the
            // approval-required case prompts the user.
            if (!permissionDecision.RequiresApproval)
            {
                return null;
            }

            return new AgentToolApprovalRequest
            {
                ApprovalId = "powershell." + Guid.NewGuid().ToString("N"),
                ActionKind = PermissionActionKind.RunPowerShell.ToString(),
                ApproveActionLabel = API.GetLocalizedString("Pane.Approval.ApproveOnce"),
                CancelActionLabel = API.GetLocalizedString("Options.Button.Cancel"),
                PromptMarkdown = BuildApprovalPrompt(toolCall, command, requestedWorkingDirectory),
                PromptFooterHtml = BuildApprovalFooterHtml()
            };
        }

        /// <summary>
        /// Parses and validates the run_powershell request arguments.
        /// </summary>
        /// <param name="arguments">The tool call arguments JSON object.</param>
        /// <param name="command">The extracted PowerShell source text.</param>
        /// <param name="workingDirectory">The optional requested working directory.</param>
        /// <param name="validationMessage">Validation error message when the request is invalid.</param>
        /// <returns><c>true</c> when the request is valid.</returns>
        private static bool TryParseRequest(JObject arguments, out string command, out string workingDirectory, out string validationMessage)
        {
            command = ReadOptionalString(arguments, "command");
            workingDirectory = ReadOptionalString(arguments, "cwd");
            validationMessage = null;

            // An empty working directory is allowed and means the runner's default.
            if (string.IsNullOrWhiteSpace(command))
            {
                validationMessage = "The run_powershell tool requires arguments.command as non-empty PowerShell source text.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads an optional string property from the tool call arguments.
        /// </summary>
        /// <param name="arguments">The tool call arguments JSON object.</param>
        /// <param name="propertyName">The expected property name.</param>
        /// <returns>The normalised string value, or <c>null</c> when the property is absent, null, or empty.</returns>
        private static string ReadOptionalString(JObject arguments, string propertyName)
        {
            JToken token = arguments?[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.String)
            {
                string value = token.Value<string>();
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }

            // Non-string scalars are converted with invariant culture; object or array tokens fail
            // this cast and throw.
            return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture)?.Trim();
        }

        /// <summary>
        /// Builds a human-readable summary from the PowerShell execution result details.
        /// </summary>
        /// <param name="executionResult">The execution result, possibly <c>null</c>.</param>
        /// <returns>A concise result summary string.</returns>
        private static string BuildResultSummary(PowerShellCommandResult executionResult)
        {
            if (executionResult == null)
            {
                return "PowerShell execution returned no result.";
            }

            // Timeout is checked before success, so a timed-out run never reports its partial
            // output as the summary.
            if (executionResult.TimedOut)
            {
                return "PowerShell command timed out.";
            }

            string stderrFirstLine = GetFirstNonEmptyLine(executionResult.StandardError);
            string stdoutFirstLine = GetFirstNonEmptyLine(executionResult.StandardOutput);

            if (!executionResult.Success)
            {
                // Failure summaries prefer the first stderr line and fall back to the exit code.
                if (!string.IsNullOrWhiteSpace(stderrFirstLine))
                {
                    return "PowerShell command failed: " + TruncateLine(stderrFirstLine);
                }

                return "PowerShell command failed with exit code " + executionResult.ExitCode.ToString(CultureInfo.InvariantCulture) + ".";
            }

            if (!string.IsNullOrWhiteSpace(stdoutFirstLine))
            {
                return "PowerShell command completed: " + TruncateLine(stdoutFirstLine);
            }

            return "PowerShell command completed successfully.";
        }

        /// <summary>
        /// Extracts the first non-empty line from a block of text.
        /// </summary>
        /// <param name="text">The source text.</param>
        /// <returns>The first non-empty trimmed line, or <c>null</c> when no non-empty lines exist.</returns>
        private static string GetFirstNonEmptyLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // CRLF and lone CR are folded to LF first so every line ending style splits the same
            // way.
            return text.Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n')
                .Select(line => line?.Trim())
                .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
        }

        /// <summary>
        /// Truncates a short text line to a maximum display length, appending an ellipsis when trimmed.
        /// </summary>
        /// <param name="line">The text line to truncate.</param>
        /// <returns>The original line when within limits; otherwise a truncated version with ellipsis.</returns>
        private static string TruncateLine(string line)
        {
            // Lines of up to 140 characters are kept whole; longer ones are cut to 140, for
            // example 200 characters become 140 plus "...".
            if (string.IsNullOrWhiteSpace(line) || line.Length <= 140)
            {
                return line;
            }

            return line.Substring(0, 140).TrimEnd() + "...";
        }

        /// <summary>
        /// Builds the human-readable approval prompt markdown for a PowerShell tool call.
        /// </summary>
        /// <param name="toolCall">The pending PowerShell tool call.</param>
        /// <param name="command">The PowerShell source text.</param>
        /// <param name="requestedWorkingDirectory">The optional requested working directory.</param>
        /// <returns>The formatted markdown prompt text presented to the user for approval.</returns>
        private static string BuildApprovalPrompt(AgentToolCall toolCall, string command, string requestedWorkingDirectory)
        {
            string humanTitle = string.IsNullOrWhiteSpace(toolCall?.DisplayText) ?
                API.GetLocalizedString("Pane.Approval.PowerShell.Title") :
                toolCall.DisplayText.Trim();

            string purpose = string.IsNullOrWhiteSpace(toolCall?.Purpose) ? null : toolCall.Purpose.Trim();
            string commandPreview = BuildCommandPreview(command);

            return API.GetLocalizedString("Pane.Approval.PowerShell.Title") + "\r\n\r\n" +
                   "**" + API.GetLocalizedString("Pane.Approval.Label.Step") + ":** " + humanTitle + "\r\n\r\n" +
                   (string.IsNullOrWhiteSpace(purpose) ? string.Empty : "**" + API.GetLocalizedString("Pane.Approval.Label.Purpose") + ":** " + purpose + "\r\n\r\n") +
                   (!string.IsNullOrWhiteSpace(requestedWorkingDirectory) ? "**" + API.GetLocalizedString("Pane.Approval.Label.RequestedWorkingDirectory") + ":** `" + requestedWorkingDirectory + "`\r\n\r\n" : string.Empty) +
                   API.GetLocalizedString("Pane.Approval.PowerShell.NonInteractive") + "\r\n" +
                   "\r\n" +
                   "```powershell\r\n" +
                   commandPreview + "\r\n" +
                   "```";
        }

        /// <summary>
        /// Builds the approval footer HTML with an inline link to the Settings → Permissions page.
        /// </summary>
        /// <returns>The approval footer HTML.</returns>
        private static string BuildApprovalFooterHtml()
        {
            string linkText = WebUtility.HtmlEncode(API.GetLocalizedString("Pane.Approval.SettingsPermissionsLinkText"));
            // The link is inserted after HTML-encoding the localized text, so its markup is not
            // escaped.
            string permissionsLink = "<a class=\"settings-inline-link\" href=\"addin://open-settings?page=permissions\">" + linkText + "</a>";
            string message = WebUtility.HtmlEncode(API.GetLocalizedString("Pane.Approval.ChangePermissionBehaviorFormat"));

            // The localized format must contain a literal "{0}"; string.Replace is used instead of
            // string.Format so braces elsewhere cannot throw.
            return "<p class=\"approval-settings-hint\">" + message.Replace("{0}", permissionsLink) + "</p>";
        }

        /// <summary>
        /// Builds a short multi-line command preview capped at a maximum number of lines and characters.
        /// </summary>
        /// <param name="command">The full command text.</param>
        /// <returns>The command preview text, truncated when exceeding limits.</returns>
        private static string BuildCommandPreview(string command)
        {
            string normalised = (command ?? string.Empty).Trim();
            if (normalised.Length == 0)
            {
                return "# Empty command";
            }

            string[] lines = normalised.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // At most 12 lines are shown; for a 20-line command the first 12 appear followed by "#
            // ...".
            int maximumLines = Math.Min(lines.Length, 12);
            string preview = string.Join("\r\n", lines.Take(maximumLines));

            if (lines.Length > maximumLines || preview.Length > 800)
            {
                // The 800-character cap applies after the line cap, so 12 long lines can still be
                // cut mid-line.
                preview = preview.Length > 800 ? preview.Substring(0, 800).TrimEnd() : preview.TrimEnd();
                preview += "\r\n# ...";
            }

            return preview;
        }

        /// <summary>
        /// Builds a failed <see cref="AgentToolResult"/> with structured JSON error detail.
        /// </summary>
        /// <param name="toolCall">The originating tool call, possibly <c>null</c>.</param>
        /// <param name="summary">A short human-readable failure summary.</param>
        /// <param name="outputText">Detailed error text or command output.</param>
        /// <returns>The configured failure result.</returns>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string outputText)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    error = outputText
                })
            };
        }

        #endregion
    }
}
