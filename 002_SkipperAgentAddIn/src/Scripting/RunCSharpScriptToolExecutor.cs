/*
 * Handles agent tool calls that run a C# script. It checks the tool name and parses the JSON
 * arguments into code, a background-thread hint and a run mode. Action-mode requests are passed to
 * CSharpScriptHost, and its result is serialized into a JSON payload plus a one-line summary.
 * GetPreExecutionApprovalRequest uses the same parsing to decide, before execution, whether the
 * permission policy wants user approval, and builds a markdown prompt with a shortened code
 * preview. Problems found before the host runs come back as unsuccessful results carrying a JSON
 * message; only a null call or a cancelled token throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.CodeAnalysis.Scripting;

using Newtonsoft.Json.Linq;

using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Scripting
{
  internal sealed class RunCSharpScriptToolExecutor : IAgentToolExecutor
  {
    /// <summary>
    /// Does the actual compile and run. The public constructor creates its own host, and the
    /// internal one lets a caller supply one.
    /// </summary>
    private readonly CSharpScriptHost scriptHost;

    public RunCSharpScriptToolExecutor()
      : this(new CSharpScriptHost())
    {
    }

    internal RunCSharpScriptToolExecutor(CSharpScriptHost scriptHost)
    {
      this.scriptHost = scriptHost ?? throw new ArgumentNullException(nameof(scriptHost));
    }

    public async Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
    {
      // Cancellation is checked before any validation, so a cancelled token throws even when the
      // call itself is invalid.
      cancellationToken.ThrowIfCancellationRequested();

      if (toolCall == null)
        throw new ArgumentNullException(nameof(toolCall));

      // The tool name is compared case-insensitively, so "Run_CSharp_Script" is accepted. Any
      // other tool gets a failure result rather than an exception.
      if (!string.Equals(toolCall.Tool, "run_csharp_script", StringComparison.OrdinalIgnoreCase))
        return CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports run_csharp_script.");

      // The parser's validation message becomes the JSON "message" of the failure output.
      if (!TryParseRequest(toolCall.Arguments, out var code, out var backgroundThreadSafe, out var mode, out var validationMessage))
        return CreateFailure(toolCall, "C# script request was invalid.", validationMessage);

      // "triggered" parses as valid but is refused here, so only Action mode ever reaches the
      // host.
      if (mode != ScriptRunMode.Action)
        return CreateFailure(
          toolCall,
          "Triggered script execution is not available yet.",
          "The current pane script tool only supports mode='action' until host-managed trigger execution is implemented.");

      // Only the code length is logged, not the script text.
      API.Logger?.Info(
        "Executing run_csharp_script. CallId={0}, RequestedBackgroundThreadSafe={1}, Mode={2}, CodeLength={3}.",
        toolCall.CallId,
        backgroundThreadSafe,
        mode,
        code?.Length ?? 0);

      // ConfigureAwait(false) means the rest of this method may continue on a thread-pool thread
      // instead of the caller's context.
      var executionResult = await scriptHost.ExecuteAsync(code, backgroundThreadSafe, mode, cancellationToken).ConfigureAwait(false);
      // The anonymous object's property names become the JSON keys. Thread affinity is mapped to a
      // snake_case string, and the return value is reduced to a JSON scalar or a string.
      var outputText = JsonSerialization.Serialize(new
      {
        success = executionResult.Success,
        contractVersion = executionResult.ContractVersion,
        threadAffinity = ToStorageValue(executionResult.ThreadAffinity),
        log = executionResult.LogEntries,
        progress = executionResult.ProgressEntries,
        diagnostics = executionResult.Diagnostics,
        sideEffects = executionResult.SideEffects,
        returnValue = ConvertReturnValue(executionResult.ReturnValue),
        rewrittenCode = executionResult.RewrittenCode
      });

      // Tool is always the lowercase canonical name here, whatever casing the request used.
      // CreateFailure echoes the request's own name instead.
      return new AgentToolResult
      {
        CallId = toolCall.CallId,
        Tool = "run_csharp_script",
        Success = executionResult.Success,
        ResultSummary = BuildResultSummary(executionResult),
        OutputText = outputText
      };
    }

    internal string RenderPromptAppendix()
    {
      return this.scriptHost.RenderPromptAppendix();
    }

    /// <summary>
    /// Returns null to mean that no prompt is needed. That covers other tools, an active scope
    /// grant, unparsable arguments, triggered mode, and a policy that does not require approval.
    /// Invalid requests therefore get no prompt here and are reported as failures later by
    /// ExecuteAsync.
    /// </summary>
    internal AgentToolApprovalRequest GetPreExecutionApprovalRequest(AgentToolCall toolCall)
    {
      if (toolCall == null || !string.Equals(toolCall.Tool, "run_csharp_script", StringComparison.OrdinalIgnoreCase))
        return null;

      // An active scope grant short-circuits before settings are loaded from the database.
      if (ScriptToolApprovalScope.IsGranted(PermissionActionKind.RunGeneratedScripts))
        return null;

      if (!TryParseRequest(toolCall.Arguments, out var code, out var backgroundThreadSafe, out var mode, out _))
        return null;

      if (mode != ScriptRunMode.Action)
        return null;

      // Settings are reloaded on every call, so a permissions change applies to the next script
      // request.
      var settings = PermissionSettingsStore.Load(API.DatabasePath);
      var decision = PermissionPolicyEvaluator.Evaluate(settings, API.CurrentPermissionMode, PermissionActionKind.RunGeneratedScripts);
      if (!decision.RequiresApproval)
        return null;

      // The id is "script." followed by the GUID's 32 hex digits (the "N" format has no dashes),
      // giving each request its own id.
      return new AgentToolApprovalRequest
      {
        ApprovalId = "script." + Guid.NewGuid().ToString("N"),
        ActionKind = PermissionActionKind.RunGeneratedScripts.ToString(),
        ApproveActionLabel = API.GetLocalizedString("Pane.Approval.ApproveOnce"),
        CancelActionLabel = API.GetLocalizedString("Options.Button.Cancel"),
        PromptMarkdown = BuildApprovalPrompt(toolCall, code, backgroundThreadSafe),
        PromptFooterHtml = BuildApprovalFooterHtml()
      };
    }

    /// <summary>
    /// All out values are assigned before any check, and a null arguments object behaves like an
    /// empty one. The code must contain non-whitespace text. A missing or blank mode defaults to
    /// Action. Otherwise the mode is trimmed and matched case-insensitively, so " Triggered "
    /// becomes Triggered, while "loop" fails with a validation message.
    /// </summary>
    private static bool TryParseRequest(JObject arguments, out string code, out bool backgroundThreadSafe, out ScriptRunMode mode, out string validationMessage)
    {
      code = (string)arguments?["code"];
      // The background flag is read leniently: an unreadable value becomes false and never makes
      // the request invalid.
      backgroundThreadSafe = TryGetBoolean(arguments?["background_thread_safe"]);
      mode = ScriptRunMode.Action;
      validationMessage = null;

      if (string.IsNullOrWhiteSpace(code))
      {
        validationMessage = "The run_csharp_script tool requires arguments.code as raw C# script text.";
        return false;
      }

      if (!string.IsNullOrWhiteSpace((string)arguments?["mode"]))
      {
        switch (((string)arguments["mode"]).Trim().ToLowerInvariant())
        {
          case "action":
            mode = ScriptRunMode.Action;
            break;
          case "triggered":
            mode = ScriptRunMode.Triggered;
            break;
          default:
            validationMessage = "The run_csharp_script tool only supports mode values of 'action' or 'triggered'.";
            return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Accepts a JSON boolean, or a string that bool.TryParse understands such as "True" or
    /// "false". Null, numbers like 1, and other strings all give false.
    /// </summary>
    private static bool TryGetBoolean(JToken token)
    {
      if (token == null || token.Type == JTokenType.Null)
        return false;

      if (token.Type == JTokenType.Boolean)
        return token.Value<bool>();

      if (token.Type == JTokenType.String && bool.TryParse(token.Value<string>(), out var parsed))
        return parsed;

      return false;
    }

    /// <summary>
    /// On failure, the summary is the first diagnostic whose severity is "error", formatted. On
    /// success, it is the first side effect, then the first log entry, then generic text. For
    /// example, a successful run with side effect "Sent ..." and some log lines is summarized as
    /// "Sent ...".
    /// </summary>
    private static string BuildResultSummary(ScriptExecutionResult executionResult)
    {
      if (executionResult == null)
        return "Script execution returned no result.";

      if (!executionResult.Success)
      {
        var diagnostic = executionResult.Diagnostics?.FirstOrDefault(d => string.Equals(d.Severity, "error", StringComparison.OrdinalIgnoreCase));
        if (diagnostic == null)
          return "Script execution failed.";

        return "Script execution failed: " + FormatDiagnosticSummary(diagnostic);
      }

      if (executionResult.SideEffects != null && executionResult.SideEffects.Count > 0)
        return executionResult.SideEffects[0];

      if (executionResult.LogEntries != null && executionResult.LogEntries.Count > 0)
        return executionResult.LogEntries[0];

      return "Script execution completed successfully.";
    }

    private static string FormatDiagnosticSummary(ScriptDiagnosticInfo diagnostic)
    {
      if (diagnostic == null)
        return "Unknown error.";

      var message = diagnostic.Message ?? "Unknown error.";
      var hasId = !string.IsNullOrWhiteSpace(diagnostic.Id);
      var hasLine = diagnostic.Line.HasValue && diagnostic.Line.Value > 0;
      var hasColumn = diagnostic.Column.HasValue && diagnostic.Column.Value > 0;

      if (hasId && hasLine && hasColumn)
        return diagnostic.Id + " at line " + diagnostic.Line + ", column " + diagnostic.Column + ": " + message;

      if (hasId && hasLine)
        return diagnostic.Id + " at line " + diagnostic.Line + ": " + message;

      if (hasId)
        return diagnostic.Id + ": " + message;

      if (hasLine && hasColumn)
        return "line " + diagnostic.Line + ", column " + diagnostic.Column + ": " + message;

      if (hasLine)
        return "line " + diagnostic.Line + ": " + message;

      return message;
    }

    /// <summary>
    /// The step text falls back to the localized title when DisplayText is blank, and the purpose
    /// paragraph is left out when blank. Paragraphs are separated by blank CRLF lines, and the code
    /// preview sits in a csharp fenced block.
    /// </summary>
    private static string BuildApprovalPrompt(AgentToolCall toolCall, string code, bool backgroundThreadSafe)
    {
      var summary = string.IsNullOrWhiteSpace(toolCall?.DisplayText)
        ? API.GetLocalizedString("Pane.Approval.Script.Title")
        : toolCall.DisplayText.Trim();
      var purpose = string.IsNullOrWhiteSpace(toolCall?.Purpose)
        ? null
        : toolCall.Purpose.Trim();
      var codePreview = BuildCodePreview(code);
      var pendingText = API.GetLocalizedString("Pane.Approval.Script.NotStarted");

      return API.GetLocalizedString("Pane.Approval.Script.Title") + "\r\n\r\n" +
             "**" + API.GetLocalizedString("Pane.Approval.Label.Step") + ":** " + summary + "\r\n\r\n" +
             (string.IsNullOrWhiteSpace(purpose) ? string.Empty : "**" + API.GetLocalizedString("Pane.Approval.Label.Purpose") + ":** " + purpose + "\r\n\r\n") +
             "**" + API.GetLocalizedString("Pane.Approval.Label.BackgroundThreadHint") + ":** `" + (backgroundThreadSafe ? "true" : "false") + "`\r\n\r\n" +
             pendingText + "\r\n\r\n" +
             "```csharp\r\n" + codePreview + "\r\n```";
    }

    /// <summary>
    /// Both localized texts are HTML-encoded first. The "{0}" in the hint is then replaced by the
    /// anchor, so the anchor's own markup is not escaped. The link targets the permissions page of
    /// the settings.
    /// </summary>
    private static string BuildApprovalFooterHtml()
    {
      var linkText = System.Net.WebUtility.HtmlEncode(API.GetLocalizedString("Pane.Approval.SettingsPermissionsLinkText"));
      var hint = System.Net.WebUtility.HtmlEncode(API.GetLocalizedString("Pane.Approval.ChangePermissionBehaviorFormat"));
      var link = "<a class=\"settings-inline-link\" href=\"addin://open-settings?page=permissions\">" + linkText + "</a>";
      return "<p class=\"approval-settings-hint\">" + hint.Replace("{0}", link) + "</p>";
    }

    /// <summary>
    /// The preview keeps at most 12 lines and 800 characters, and appends a "// ..." line when
    /// anything was cut. CR, LF and CRLF all count as line breaks, and the whole script is trimmed
    /// first, so leading blank lines are not counted. For example, a 20-line script shows its first
    /// 12 lines plus the marker. A 5-line script of 1000 characters is cut to its first 800
    /// characters plus the marker.
    /// </summary>
    private static string BuildCodePreview(string code)
    {
      var normalized = (code ?? string.Empty).Trim();
      if (normalized.Length == 0)
        return "// Empty script";

      var lines = normalized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
      var textLines = Math.Min(lines.Length, 12);
      var preview = string.Join("\r\n", lines, 0, textLines);
      if (lines.Length > textLines || preview.Length > 800)
      {
        preview = preview.Length > 800
          ? preview.Substring(0, 800).TrimEnd()
          : preview.TrimEnd();
        preview += "\r\n// ...";
      }

      return preview;
    }

    /// <summary>
    /// string, bool, int, long, double and decimal pass through as JSON scalars. Any other value
    /// becomes its invariant-culture string, so a float 1.5f becomes "1.5" whatever the user's
    /// locale.
    /// </summary>
    private static object ConvertReturnValue(object returnValue)
    {
      if (returnValue == null)
        return null;

      if (returnValue is string || returnValue is bool || returnValue is int || returnValue is long || returnValue is double || returnValue is decimal)
        return returnValue;

      return Convert.ToString(returnValue, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any value other than BackgroundAllowed, including unknown enum values, is reported as
    /// main_thread_required.
    /// </summary>
    private static string ToStorageValue(ScriptThreadAffinity affinity)
    {
      switch (affinity)
      {
        case ScriptThreadAffinity.BackgroundAllowed:
          return "background_allowed";
        case ScriptThreadAffinity.MainThreadRequired:
        default:
          return "main_thread_required";
      }
    }

    /// <summary>
    /// A null toolCall is tolerated. The detail text is wrapped as {"message": ...} so failure
    /// output is always JSON.
    /// </summary>
    private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string outputText)
    {
      return new AgentToolResult
      {
        CallId = toolCall?.CallId,
        Tool = toolCall?.Tool,
        Success = false,
        ResultSummary = summary,
        OutputText = JsonSerialization.Serialize(new { message = outputText })
      };
    }
  }
}
