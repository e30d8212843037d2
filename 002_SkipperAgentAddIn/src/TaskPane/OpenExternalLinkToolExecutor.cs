using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Executes open_external_link requests by opening them in the user's default system browser after validating the target is an absolute HTTP or HTTPS URL.
    /// </summary>
    internal sealed class OpenExternalLinkToolExecutor : IAgentToolExecutor
    {
        #region Fields

        /// <summary>
        /// Delegate that performs the actual external browser launch. Mockable in unit tests.
        /// </summary>
        private readonly Action<string> openUrl;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new executor using the platform default URL handler.
        /// </summary>
        public OpenExternalLinkToolExecutor() : this(url =>
        {
            // UseShellExecute hands the URL to the shell so the registered default browser opens
            // it; without it the URL would be treated as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        })
        {
        }

        /// <summary>
        /// Initializes a new executor with an injectable URL opener for testability.
        /// </summary>
        /// <param name="openUrl">Action that launches the validated URL.</param>
        internal OpenExternalLinkToolExecutor(Action<string> openUrl)
        {
            // A null opener is rejected here so ExecuteAsync never has to check it.
            this.openUrl = openUrl ?? throw new ArgumentNullException(nameof(openUrl));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Executes an open_external_link tool call by validating the URL and delegating to the configured opener.
        /// </summary>
        /// <param name="toolCall">The tool call requesting the link to be opened.</param>
        /// <param name="executionContext">The turn-scoped execution context.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task that resolves to the tool execution result.</returns>
        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // Cancellation is checked before any validation, so a cancelled turn throws rather
            // than returning a failure result.
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // The tool name is matched case-insensitively; any other name yields a failure result,
            // not an exception.
            if (!string.Equals(toolCall.Tool, "open_external_link", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports open_external_link."));
            }

            if (!TryParseRequest(toolCall.Arguments, out string validatedUrl, out string validationMessage))
            {
                return Task.FromResult(CreateFailure(toolCall, "External link request was invalid.", validationMessage));
            }

            try
            {
                // Only the normalised AbsoluteUri reaches the opener, never the raw argument text.
                openUrl(validatedUrl);

                return Task.FromResult(new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = "open_external_link",
                    Success = true,
                    ResultSummary = "Opened the external link in the system browser.",
                    OutputText = JsonSerialization.Serialize(new
                    {
                        success = true,
                        url = validatedUrl,
                        opened = true
                    })
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it as cancellation rather than as a
                // failed tool result.
                throw;
            }
            catch (Exception ex)
            {
                // Any other launch error is logged and returned as a failure whose detail is the
                // exception message.
                API.Logger?.Error(ex, "open_external_link failed unexpectedly. CallId={0}.", toolCall.CallId);
                return Task.FromResult(CreateFailure(toolCall, "Opening the external link failed.", ex.Message));
            }
        }

        /// <summary>
        /// Parses and validates the open_external_link request arguments.
        /// </summary>
        /// <param name="arguments">The tool call arguments JSON object.</param>
        /// <param name="url">The validated absolute HTTP or HTTPS URL.</param>
        /// <param name="validationMessage">Validation error message when the request is invalid.</param>
        /// <returns><c>true</c> when the request is valid.</returns>
        private static bool TryParseRequest(JObject arguments, out string url, out string validationMessage)
        {
            url = ReadOptionalString(arguments, "url");
            validationMessage = null;

            if (string.IsNullOrWhiteSpace(url))
            {
                validationMessage = "The open_external_link tool requires arguments.url as a non-empty absolute http or https URL.";
                return false;
            }

            // Only http and https schemes pass; schemes such as file or mailto are refused even
            // when they parse as absolute.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri parsedUri) ||
                parsedUri == null ||
                (!string.Equals(parsedUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(parsedUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
            {
                validationMessage = "The requested URL must be an absolute http or https address.";
                return false;
            }

            url = parsedUri.AbsoluteUri;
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
            // Null arguments and a missing property both give null.
            JToken token = arguments?[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.String)
            {
                string value = token.Value<string>();
                // Whitespace-only strings count as absent so callers need only one emptiness
                // check.
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }

            // Non-string scalars such as numbers or booleans are converted with invariant culture;
            // an object or array token fails this cast and throws.
            return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture)?.Trim();
        }

        /// <summary>
        /// Builds a failed <see cref="AgentToolResult"/> with structured JSON error detail.
        /// </summary>
        /// <param name="toolCall">The originating tool call, possibly <c>null</c>.</param>
        /// <param name="summary">A short human-readable failure summary.</param>
        /// <param name="detail">Detailed error text.</param>
        /// <returns>The configured failure result.</returns>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string detail)
        {
            // The tool name is fixed here, so even an unsupported-tool failure reports
            // open_external_link.
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = "open_external_link",
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    success = false,
                    error = detail
                })
            };
        }

        #endregion
    }
}
