/*
 * Serves the get_file_text agent tool by reading text from a local file, or from an entry inside
 * it, after a permission check. ExecuteAsync validates the tool name and arguments, evaluates
 * permission, resolves the outer path to a full path, and passes the file either to the message
 * extractor, when that extractor accepts the name, or to the general extraction service over a
 * read-only stream. The extraction result becomes a tool result with suggested follow-up calls for
 * the next page or the first archive entry. GetPreExecutionApprovalRequest repeats the parsing and
 * permission steps before execution and builds an approval prompt when host approval is required.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Scripting;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.TaskPane
{
	/// <summary>
	/// Executes controlled local-file text extraction requests.
	/// </summary>
	internal sealed class GetFileTextToolExecutor : TextExtractionToolExecutorBase, IAgentToolExecutor
	{
		/// <summary>
		/// Both extractors are set once by the constructors and never replaced, so every call on
		/// one instance uses the same pair.
		/// </summary>
		private readonly TextExtractionService textExtractionService;
		private readonly RedemptionMessageTextExtractor redemptionMessageTextExtractor;

		public GetFileTextToolExecutor()
			: this(new TextExtractionService(), new RedemptionMessageTextExtractor())
		{
		}

		/// <summary>
		/// Lets callers supply their own extractors; a null for either one throws immediately
		/// rather than failing later inside ExecuteAsync.
		/// </summary>
		internal GetFileTextToolExecutor(
			TextExtractionService textExtractionService,
			RedemptionMessageTextExtractor redemptionMessageTextExtractor)
		{
			this.textExtractionService = textExtractionService ?? throw new ArgumentNullException(nameof(textExtractionService));
			this.redemptionMessageTextExtractor = redemptionMessageTextExtractor ?? throw new ArgumentNullException(nameof(redemptionMessageTextExtractor));
		}

		public Task<AgentToolResult> ExecuteAsync(
			AgentToolCall toolCall,
			AgentToolExecutionContext executionContext,
			CancellationToken cancellationToken)
		{
			// Cancellation is checked only once, here; the rest of the method runs synchronously,
			// and every outcome is wrapped with Task.FromResult.
			cancellationToken.ThrowIfCancellationRequested();
			if (toolCall == null)
			{
				throw new ArgumentNullException(nameof(toolCall));
			}

			if (!string.Equals(toolCall.Tool, "get_file_text", StringComparison.OrdinalIgnoreCase))
			{
				return Task.FromResult(CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports get_file_text."));
			}

			// Parsing splits the argument into an outer file path and an optional archive entry
			// path, and it reads the paging window, which is the start character and the maximum
			// character count.
			if (!TryParseTextExtractionRequest(toolCall.Arguments, "path", "get_file_text tool requires arguments.path as a non-empty local path",
				out string requestedPath,
				out TextExtractionRequestPath parsedPath,
				out int requestedStartChar,
				out int requestedMaxChars,
				out string failureDetails))
			{
				return Task.FromResult(CreateFailure(toolCall, "File text request was invalid.", failureDetails));
			}

			// An outright block and a pending approval both stop execution here, and the details
			// text tells the model which of the two cases applied.
			PermissionDecision permissionDecision = EvaluateFileAccessPermission();
			if (!permissionDecision.IsAllowed)
			{
				string blockedDetails = permissionDecision.RequiresApproval
					? "Reading local file text requires host approval under the current permission settings."
					: "Reading local file text is blocked by the current permission settings.";
				return Task.FromResult(CreateFailure(toolCall, "Local file access was blocked.", blockedDetails));
			}

			try
			{
				// Relative paths resolve against the process's current directory, and the
				// resulting full path is the one shown in all messages and follow-up calls.
				string fullOuterPath = Path.GetFullPath(parsedPath.OuterPath);
				if (!File.Exists(fullOuterPath))
				{
					return Task.FromResult(CreateFailure(toolCall, "The requested file was not found.", $"The file '{fullOuterPath}' does not exist."));
				}

				// The message extractor takes precedence and works from the path itself, so no
				// stream is opened for files it accepts.
				if (redemptionMessageTextExtractor.CanExtract(Path.GetFileName(fullOuterPath), parsedPath.ArchiveEntryPath))
				{
					TextExtractionResult messageExtraction = redemptionMessageTextExtractor.ExtractFromPath(
						Path.GetFileName(fullOuterPath),
						fullOuterPath,
						parsedPath.ArchiveEntryPath,
						requestedStartChar,
						requestedMaxChars);
					return Task.FromResult(CreateToolResult(toolCall, requestedPath, fullOuterPath, parsedPath, messageExtraction));
				}

				// FileShare.ReadWrite lets the file be read while another process still has it
				// open for writing.
				using (FileStream fileStream = File.Open(fullOuterPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					TextExtractionResult extraction = textExtractionService.Extract(
						fileStream,
						Path.GetFileName(fullOuterPath),
						parsedPath.ArchiveEntryPath,
						requestedStartChar,
						requestedMaxChars);
					return Task.FromResult(CreateToolResult(toolCall, requestedPath, fullOuterPath, parsedPath, extraction));
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Any other error is logged with the call id and returned to the model as a
				// failure that carries the exception message.
				API.Logger?.Error(ex, "get_file_text failed unexpectedly. CallId={0}.", toolCall.CallId);
				return Task.FromResult(CreateFailure(toolCall, "File text extraction failed.", ex.Message));
			}
		}

		private AgentToolResult CreateToolResult(
			AgentToolCall toolCall,
			string requestedPath,
			string fullOuterPath,
			TextExtractionRequestPath parsedPath,
			TextExtractionResult extraction)
		{
			// The displayed path includes the entry when one was requested, for example
			// "C:\docs\a.zip" with entry "x.txt" becomes "C:\docs\a.zip/x.txt".
			string displayPath = CombineDisplayPath(fullOuterPath, parsedPath?.ArchiveEntryPath);
			return CreateTextExtractionToolResult(
				toolCall,
				extraction,
				"That file type is not supported yet.",
				"path",
				displayPath,
				result => BuildNextCall(result, fullOuterPath),
				result => BuildReadEntryCall(result, fullOuterPath));
		}

		private static string BuildNextCall(TextExtractionResult extraction, string fullOuterPath)
		{
			if (extraction == null || !extraction.Success)
			{
				return null;
			}

			// Archive listings are paged against the outer path alone, so the next call continues
			// the listing rather than opening an entry.
			if (string.Equals(extraction.ResultKind, "archive_listing", StringComparison.OrdinalIgnoreCase))
			{
				if (!extraction.HasMore || !extraction.NextStartChar.HasValue)
				{
					return null;
				}

				return BuildPagedNextCall("get_file_text", "path", fullOuterPath, extraction.NextStartChar.Value, extraction.MaxCharactersApplied);
			}

			if (!extraction.HasMore || !extraction.NextStartChar.HasValue)
			{
				return null;
			}

			// When the resolved name differs from the source name, the resolved name is appended
			// as an entry path so that the next page reads the same inner item again.
			string pathArgument = extraction.ResolvedName == extraction.SourceName
				? fullOuterPath
				: CombineDisplayPath(fullOuterPath, extraction.ResolvedName);

			return BuildPagedNextCall("get_file_text", "path", pathArgument, extraction.NextStartChar.Value, extraction.MaxCharactersApplied);
		}

		private static string BuildReadEntryCall(TextExtractionResult extraction, string fullOuterPath)
		{
			// A read-entry suggestion is built only for a successful, non-empty archive listing,
			// and it always points at the first listed entry.
			if (extraction == null ||
				!extraction.Success ||
				!string.Equals(extraction.ResultKind, "archive_listing", StringComparison.OrdinalIgnoreCase) ||
				extraction.ArchiveEntries == null ||
				extraction.ArchiveEntries.Count == 0)
			{
				return null;
			}

			return BuildArchiveEntryNextCall("get_file_text", "path", CombineDisplayPath(fullOuterPath, extraction.ArchiveEntries[0]));
		}

		private static string CombineDisplayPath(string outerPath, string archiveEntryPath)
		{
			if (string.IsNullOrWhiteSpace(archiveEntryPath))
			{
				return outerPath;
			}

			// Trailing slashes and backslashes on the outer path and leading slashes on the entry
			// are trimmed, so "C:\a.zip\" with "/b/c.txt" gives "C:\a.zip/b/c.txt" with exactly
			// one separator.
			return (outerPath ?? string.Empty).TrimEnd('\\', '/') + "/" + archiveEntryPath.TrimStart('/');
		}

		private static string BuildApprovalPrompt(AgentToolCall toolCall, string requestedPath, TextExtractionRequestPath parsedPath)
		{
			// A blank display text falls back to a generic step label, and a blank purpose line is
			// left out of the prompt entirely.
			string displayText = string.IsNullOrWhiteSpace(toolCall?.DisplayText) ? "Reading local file text" : toolCall.DisplayText.Trim();
			string purpose = string.IsNullOrWhiteSpace(toolCall?.Purpose) ? null : toolCall.Purpose.Trim();

			return
				"Read local file text\r\n\r\n" +
				"**" + API.GetLocalizedString("Pane.Approval.Label.Step") + ":** " + displayText + "\r\n\r\n" +
				(string.IsNullOrWhiteSpace(purpose) ? string.Empty : "**" + API.GetLocalizedString("Pane.Approval.Label.Purpose") + ":** " + purpose + "\r\n\r\n") +
				"**Requested path:** `" + requestedPath + "`\r\n\r\n" +
				(!string.IsNullOrWhiteSpace(parsedPath?.ArchiveEntryPath) ? "**ZIP entry:** `" + parsedPath.ArchiveEntryPath + "`\r\n\r\n" : string.Empty) +
				"This reads local file contents without running a shell command.";
		}

		private static PermissionDecision EvaluateFileAccessPermission()
		{
			PermissionSettings settings = PermissionSettingsStore.Load(API.DatabasePath);
			// File reads are evaluated under the RunGeneratedScripts action kind, so they follow
			// the same settings as generated scripts.
			PermissionDecision decision = PermissionPolicyEvaluator.Evaluate(settings, API.CurrentPermissionMode, PermissionActionKind.RunGeneratedScripts);
			// An approval already granted for the current deferred batch overrides the stored
			// decision and allows the read without asking again.
			if (ScriptToolApprovalScope.IsGranted(PermissionActionKind.RunGeneratedScripts))
			{
				decision = new PermissionDecision
				{
					IsAllowed = true,
					RequiresApproval = false,
					ActionKind = PermissionActionKind.RunGeneratedScripts,
					EffectiveBehavior = PermissionBehavior.Allow,
					Reason = "Host-approved local file access is active for this deferred tool batch."
				};
			}

			return decision;
		}

		internal AgentToolApprovalRequest GetPreExecutionApprovalRequest(AgentToolCall toolCall)
		{
			if (toolCall == null ||
				!string.Equals(toolCall.Tool, "get_file_text", StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			if (!TryParseTextExtractionRequest(toolCall.Arguments, "path", "get_file_text tool requires arguments.path as a non-empty local path",
				out string requestedPath,
				out TextExtractionRequestPath parsedPath,
				out _,
				out _,
				out _))
			{
				return null;
			}

			PermissionDecision permissionDecision = EvaluateFileAccessPermission();
			// A blocked decision that does not ask for approval also returns null here, and
			// ExecuteAsync then reports it as blocked.
			if (!permissionDecision.RequiresApproval)
			{
				return null;
			}

			return new AgentToolApprovalRequest
			{
				ApprovalId = "file-text." + Guid.NewGuid().ToString("N"),
				ActionKind = PermissionActionKind.RunGeneratedScripts.ToString(),
				ApproveActionLabel = API.GetLocalizedString("Pane.Approval.ApproveOnce"),
				CancelActionLabel = API.GetLocalizedString("Options.Button.Cancel"),
				PromptMarkdown = BuildApprovalPrompt(toolCall, requestedPath, parsedPath),
				PromptFooterHtml = BuildApprovalFooterHtml()
			};
		}

		private static string BuildApprovalFooterHtml()
		{
			string settingsLinkText = WebUtility.HtmlEncode(API.GetLocalizedString("Pane.Approval.SettingsPermissionsLinkText"));
			string settingsLink = "<a class=\"settings-inline-link\" href=\"addin://open-settings?page=permissions\">" + settingsLinkText + "</a>";
			// The localized template is HTML-encoded before the link is inserted, so its text is
			// escaped while the anchor markup stays intact; braces and digits are not encoded, so
			// the "{0}" placeholder survives.
			string footerTemplate = WebUtility.HtmlEncode(API.GetLocalizedString("Pane.Approval.ChangePermissionBehaviorFormat"));
			return "<p class=\"approval-settings-hint\">" + footerTemplate.Replace("{0}", settingsLink) + "</p>";
		}
	}
}
