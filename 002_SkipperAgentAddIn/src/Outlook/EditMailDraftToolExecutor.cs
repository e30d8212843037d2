/*
 * Replaces the generated body content of the draft open in Outlook, whether in a popup compose
 * window or an inline response. The request is validated on the calling thread, then ExecuteCore
 * runs synchronously on the UI thread through API.InvokeOnUiThread, and the outcome is returned as
 * an already-completed Task. Any exception from that call, including one raised while editing the
 * document, becomes a failed result with updated=false.
 */
using Skipper.Agent.Core;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Utils;

namespace Skipper.Agent.AddIn.Outlook
{
	internal sealed class EditMailDraftToolExecutor : IAgentToolExecutor
	{
		public Task<AgentToolResult> ExecuteAsync (AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested ();

			if (toolCall == null)
				throw new ArgumentNullException (nameof (toolCall));

			if (!string.Equals (toolCall.Tool, "edit_email_draft", StringComparison.OrdinalIgnoreCase))
				return Task.FromResult (CreateFailure (toolCall, "Unsupported tool request.", "This executor only supports edit_email_draft."));

			if (!TryParseRequest (toolCall.Arguments, out var bodyMarkdown, out var validationMessage))
				return Task.FromResult (CreateFailure (toolCall, "Draft edit request was invalid.", validationMessage));

			try
			{
				// Blocks until the UI thread finishes; the cancellation token is checked only at
				// the start of ExecuteAsync.
				var executionResult = API.InvokeOnUiThread (
					() => ExecuteCore (bodyMarkdown),
					"EditMailDraft");

				// The JSON echoes the submitted Markdown alongside the subject and the compose
				// window handle.
				return Task.FromResult (new AgentToolResult
				{
					CallId = toolCall.CallId,
					Tool = toolCall.Tool,
					Success = true,
					ResultSummary = executionResult.ResultSummary,
					OutputText = JsonSerialization.Serialize (new
					{
						updated = true,
						subject = executionResult.Subject,
						body_markdown = bodyMarkdown,
						window_handle = executionResult.WindowHandle
					})
				});
			}
			catch (Exception ex)
			{
				API.Logger?.Error (ex, "Editing the active Outlook draft failed.");
				return Task.FromResult (CreateFailure (toolCall, "Draft edit failed: " + ex.Message, ex.Message));
			}
		}

		private static EditMailDraftExecutionResult ExecuteCore (string bodyMarkdown)
		{
			ActiveComposeContext activeCompose = null;
			try
			{
				activeCompose = ActiveComposeContextResolver.Resolve ();
				// Resolve returns null when there is no Outlook application or no compose item,
				// which ends up here as no active editor.
				if (activeCompose?.Draft == null || activeCompose.WordDocument == null)
					throw new InvalidOperationException ("No active compose editor is open.");

				if (activeCompose.Draft.Sent)
					throw new InvalidOperationException ("The active compose item is not an unsent mail draft.");

				DraftBodyEditor.ReplaceGeneratedContent (activeCompose.WordDocument, bodyMarkdown);

				// Subject and WindowHandle are copied into the result before the finally block
				// releases the COM objects.
				return new EditMailDraftExecutionResult
				{
					Subject = activeCompose.Draft.Subject,
					WindowHandle = activeCompose.WindowHandle,
					ResultSummary = activeCompose.IsInlineResponse
						? "Updated the active Outlook inline draft."
						: "Updated the active Outlook draft."
				};
			}
			finally
			{
				// The resolver handed ownership of the context objects to this method, so they are
				// released here on success and failure alike; any that are null are skipped.
				ReleaseComObject (activeCompose?.WordDocument);
				ReleaseComObject (activeCompose?.Draft);
				ReleaseComObject (activeCompose?.Explorer);
				ReleaseComObject (activeCompose?.Inspector);
			}
		}

		private static bool TryParseRequest (Newtonsoft.Json.Linq.JObject arguments, out string bodyMarkdown, out string validationMessage)
		{
			bodyMarkdown = null;
			validationMessage = null;

			// Any token type is accepted and stringified; missing, null or whitespace-only text
			// fails validation.
			var candidateBodyMarkdown = arguments?["body_markdown"]?.ToString ();
			if (string.IsNullOrWhiteSpace (candidateBodyMarkdown))
			{
				validationMessage = "Provide body_markdown with the replacement draft text.";
				return false;
			}

			bodyMarkdown = candidateBodyMarkdown;
			return true;
		}

		private static AgentToolResult CreateFailure (AgentToolCall toolCall, string summary, string details)
		{
			return new AgentToolResult
			{
				CallId = toolCall?.CallId,
				Tool = toolCall?.Tool,
				Success = false,
				ResultSummary = summary,
				OutputText = JsonSerialization.Serialize (new
				{
					updated = false,
					error = details
				})
			};
		}

		private static void ReleaseComObject (object instance)
		{
			if (instance != null && Marshal.IsComObject (instance))
				Marshal.ReleaseComObject (instance);
		}

		private sealed class EditMailDraftExecutionResult
		{
			public string Subject { get; set; }
			public long? WindowHandle { get; set; }
			public string ResultSummary { get; set; }
		}
	}
}
