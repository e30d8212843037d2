/*
 * Creates and saves a reply draft to an existing Outlook message through Redemption, putting HTML
 * generated from Markdown above the quoted content. ExecuteAsync validates the tool name and
 * arguments, resolves which message to reply to, then runs ExecuteCore on a thread-pool thread and
 * turns its result, or any exception other than cancellation, into an AgentToolResult whose
 * OutputText is JSON. The Redemption session comes from an injected factory, and the default
 * constructor binds it to the running add-in.
 */
using Skipper.Agent.Core;
using System;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;
using Redemption;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;

namespace Skipper.Agent.AddIn.Outlook
{
	internal sealed class CreateInlineReplyDraftToolExecutor : IAgentToolExecutor
	{
		private const string ToolName = "create_inline_reply_draft";

		/// <summary>
		/// Called once per ExecuteCore; it may return null, which ExecuteCore reports as Redemption
		/// being unavailable.
		/// </summary>
		private readonly Func<RDOSession> createRedemptionSession;

		public CreateInlineReplyDraftToolExecutor ()
			: this (() => Globals.ThisAddIn?.CreateRedemptionSession ())
		{
		}

		internal CreateInlineReplyDraftToolExecutor (Func<RDOSession> createRedemptionSession)
		{
			this.createRedemptionSession = createRedemptionSession ?? throw new ArgumentNullException (nameof (createRedemptionSession));
		}

		public async Task<AgentToolResult> ExecuteAsync (AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested ();

			if (toolCall == null)
				throw new ArgumentNullException (nameof (toolCall));

			if (!string.Equals (toolCall.Tool, ToolName, StringComparison.OrdinalIgnoreCase))
				return CreateFailure (toolCall, "Unsupported tool request.", "This executor only supports create_inline_reply_draft.");

			if (!TryParseRequest (toolCall.Arguments, out var request, out var validationMessage))
				return CreateFailure (toolCall, "Inline reply draft request was invalid.", validationMessage);

			try
			{
				// Resolved on the calling thread before the work moves to the thread pool; its
				// last fallback marshals to the UI thread itself.
				var sourceEntryId = ResolveSourceEntryId (request.SourceEntryId);
				var executionResult = await Task.Run (
					() => ExecuteCore (sourceEntryId, request.BodyMarkdown, cancellationToken),
					cancellationToken).ConfigureAwait (false);

				return new AgentToolResult
				{
					CallId = toolCall.CallId,
					Tool = ToolName,
					Success = true,
					ResultSummary = executionResult.ResultSummary,
					OutputText = JsonSerialization.Serialize (new
					{
						saved = true,
						entry_id = executionResult.EntryId,
						source_entry_id = executionResult.SourceEntryId,
						subject = executionResult.Subject,
						inline_response = true
					})
				};
			}
			catch (OperationCanceledException)
			{
				// Cancellation is rethrown rather than reported as a failed tool result, so the
				// caller sees the cancellation itself.
				throw;
			}
			catch (Exception ex)
			{
				API.Logger?.Error (
					ex,
					"Inline reply draft creation failed. CallId={0}.",
					toolCall.CallId);

				return CreateFailure (toolCall, "Inline reply draft creation failed: " + ex.Message, ex.Message);
			}
		}

		/// <summary>
		/// Precedence: an explicit source_entry_id (trimmed), then the SourceEntryId of the current
		/// workflow scope (used as is), then the entry ID of the mail currently shown in Outlook,
		/// read on the UI thread.
		/// </summary>
		private string ResolveSourceEntryId (string requestedSourceEntryId)
		{
			if (!string.IsNullOrWhiteSpace (requestedSourceEntryId))
				return requestedSourceEntryId.Trim ();

			WorkflowExecutionContext workflowContext = WorkflowExecutionScope.Current;
			if (workflowContext != null && !string.IsNullOrWhiteSpace (workflowContext.SourceEntryId))
				return workflowContext.SourceEntryId;

			return API.InvokeOnUiThread (
				CurrentMessageContextReader.CaptureCurrentMailEntryId,
				"CreateInlineReplyDraft.ResolveCurrentSource");
		}

		private CreateInlineReplyDraftExecutionResult ExecuteCore (string sourceEntryId, string bodyMarkdown, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested ();

			using (var com = new ComBuilder ())
			{
				var session = createRedemptionSession ().WithComCleanup (com);
				if (session == null)
					throw new InvalidOperationException ("Redemption is not available.");

				var source = session.GetMessageFromID (sourceEntryId, Type.Missing, Type.Missing).WithComCleanup (com);
				if (source == null)
					throw new InvalidOperationException ("The requested source Outlook message could not be resolved through Redemption.");

				// SafeGet yields false when Sent cannot be read, so such a source is rejected as
				// if it were an unsent draft.
				if (!SafeGet (() => source.Sent))
					throw new InvalidOperationException ("Cannot create an inline reply draft from an unsent draft item.");

				var reply = source.Reply ().WithComCleanup (com);
				if (reply == null)
					throw new InvalidOperationException ("Redemption did not return a reply draft.");

				var generatedFragmentHtml = BuildGeneratedFragmentHtml (bodyMarkdown);
				var originalHtmlBody = SafeGet (() => reply.HTMLBody);
				API.Logger?.Info (
					"Inline reply draft raw HTML after Redemption Reply. SourceEntryId={0}, ReplyEntryId={1}, Subject='{2}', HtmlBody='{3}'.",
					sourceEntryId,
					SafeGet (() => reply.EntryID) ?? string.Empty,
					SafeGet (() => reply.Subject) ?? string.Empty,
					originalHtmlBody ?? string.Empty);

				// The generated fragment is prepended inside the reply's existing body HTML, with
				// an empty-line div passed as the third argument.
				var mergedHtml = HtmlBodyFragmentInserter.PrependInsideBody (
					originalHtmlBody,
					generatedFragmentHtml,
					"<div><br></div>");

				// Switching to HTML is best effort: a failure here is ignored and the HTMLBody
				// assignment below still runs.
				try
				{
					reply.BodyFormat = (int) Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML;
				}
				catch
				{
				}

				reply.HTMLBody = mergedHtml;
				reply.Save ();

				// EntryID is read after Save; SafeGet turns an unreadable value into null in the
				// JSON output.
				return new CreateInlineReplyDraftExecutionResult
				{
					EntryId = SafeGet (() => reply.EntryID),
					SourceEntryId = sourceEntryId,
					Subject = SafeGet (() => reply.Subject),
					ResultSummary = "Created and saved an Outlook inline reply draft."
				};
			}
		}

		private static string BuildGeneratedFragmentHtml (string bodyMarkdown)
		{
			var bodyFragmentHtml = MarkdownHtmlFragmentConverter.Convert (bodyMarkdown);
			// The data-skipper-generated attribute marks the inserted block inside the saved HTML.
			return "<div data-skipper-generated=\"inline-reply\">" + bodyFragmentHtml + "</div>";
		}

		private static bool TryParseRequest (JObject arguments, out CreateInlineReplyDraftRequest request, out string validationMessage)
		{
			request = null;
			validationMessage = null;

			// A string token is taken verbatim; any other token type is converted with ToString,
			// so a number such as 42 becomes "42"; a missing or null token leaves null and fails
			// the whitespace check below.
			var bodyMarkdown = arguments?["body_markdown"]?.Type == JTokenType.String
				? arguments["body_markdown"].Value<string> ()
				: arguments?["body_markdown"]?.ToString ();

			if (string.IsNullOrWhiteSpace (bodyMarkdown))
			{
				validationMessage = "The inline reply draft tool requires arguments.body_markdown as Markdown text to insert above the quoted reply content.";
				return false;
			}

			// source_entry_id is optional and parsed the same way; when it ends up null or blank,
			// ResolveSourceEntryId falls back to its other sources.
			request = new CreateInlineReplyDraftRequest
			{
				BodyMarkdown = bodyMarkdown,
				SourceEntryId = arguments?["source_entry_id"]?.Type == JTokenType.String
					? arguments["source_entry_id"].Value<string> ()
					: arguments?["source_entry_id"]?.ToString ()
			};
			return true;
		}

		/// <summary>
		/// Reports ToolName rather than the caller's tool string, and carries the detail as
		/// saved=false JSON.
		/// </summary>
		private static AgentToolResult CreateFailure (AgentToolCall toolCall, string summary, string detail)
		{
			return new AgentToolResult
			{
				CallId = toolCall?.CallId,
				Tool = ToolName,
				Success = false,
				ResultSummary = summary,
				OutputText = JsonSerialization.Serialize (new
				{
					saved = false,
					error = detail
				})
			};
		}

		/// <summary>
		/// Returns default (null for strings, false for bool) when the getter is null or throws.
		/// </summary>
		private static T SafeGet<T> (Func<T> getter)
		{
			try
			{
				return getter != null ? getter () : default;
			}
			catch
			{
				return default;
			}
		}
		private sealed class CreateInlineReplyDraftRequest
		{
			public string BodyMarkdown { get; set; }
			public string SourceEntryId { get; set; }
		}

		private sealed class CreateInlineReplyDraftExecutionResult
		{
			public string EntryId { get; set; }
			public string SourceEntryId { get; set; }
			public string Subject { get; set; }
			public string ResultSummary { get; set; }
		}
	}
}
