/*
 * Reports what is selected, or where the caret sits, in the body of the draft being composed in
 * Outlook, with a bounded amount of text on each side. TryParseRequest fixes how many surrounding
 * characters to read, ExecuteCore resolves the active compose context on the UI thread and asks
 * DraftBodyEditor for a DraftSelectionContext, and ExecuteAsync flattens that context into JSON.
 * Failures come back as read=false results rather than exceptions, except for a null tool call or
 * a token already cancelled on entry.
 */
using Skipper.Agent.Core;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Utils;

namespace Skipper.Agent.AddIn.Outlook
{
	internal sealed class GetEmailSelectionContextToolExecutor : IAgentToolExecutor
	{
		/// <summary>
		/// Used when surrounding_character_count is absent or JSON null; explicit values must lie
		/// between 0 and MaximumSurroundingCharacterCount inclusive.
		/// </summary>
		private const int DefaultSurroundingCharacterCount = 120;
		private const int MaximumSurroundingCharacterCount = 500;

		public Task<AgentToolResult> ExecuteAsync (AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested ();

			if (toolCall == null)
				throw new ArgumentNullException (nameof (toolCall));

			if (!string.Equals (toolCall.Tool, "get_email_selection_context", StringComparison.OrdinalIgnoreCase))
				return Task.FromResult (CreateFailure (toolCall, "Unsupported tool request.", "This executor only supports get_email_selection_context."));

			if (!TryParseRequest (toolCall.Arguments, out var surroundingCharacterCount, out var validationMessage))
				return Task.FromResult (CreateFailure (toolCall, "Selection-context request was invalid.", validationMessage));

			try
			{
				// ExecuteCore runs on the UI thread and this call blocks until it completes, so
				// the Task returned below is already finished.
				var executionResult = API.InvokeOnUiThread (
					() => ExecuteCore (surroundingCharacterCount),
					"GetEmailSelectionContext");

				return Task.FromResult (new AgentToolResult
				{
					CallId = toolCall.CallId,
					Tool = toolCall.Tool,
					Success = true,
					ResultSummary = executionResult.ResultSummary,
					OutputText = JsonSerialization.Serialize (new
					{
						read = true,
						subject = executionResult.Subject,
						is_collapsed = executionResult.Context.IsCollapsed,
						selection_start = executionResult.Context.SelectionStart,
						selection_end = executionResult.Context.SelectionEnd,
						selected_text = executionResult.Context.SelectedText,
						selected_text_length = executionResult.Context.SelectedTextLength,
						selected_text_is_whitespace_only = executionResult.Context.SelectedTextIsWhitespaceOnly,
						before_text = executionResult.Context.BeforeText,
						after_text = executionResult.Context.AfterText,
						window_handle = executionResult.WindowHandle
					})
				});
			}
			catch (Exception ex)
			{
				API.Logger?.Error (ex, "Reading the active Outlook draft selection context failed.");
				return Task.FromResult (CreateFailure (toolCall, "Selection-context read failed: " + ex.Message, ex.Message));
			}
		}

		private static SelectionContextExecutionResult ExecuteCore (int surroundingCharacterCount)
		{
			ActiveComposeContext activeCompose = null;
			try
			{
				activeCompose = ActiveComposeContextResolver.Resolve ();
				if (activeCompose?.Draft == null || activeCompose.WordDocument == null)
					throw new InvalidOperationException ("No active compose editor is open.");

				if (activeCompose.Draft.Sent)
					throw new InvalidOperationException ("The active compose item is not an unsent mail draft.");

				// The Word document and the validated count go to DraftBodyEditor, whose result
				// carries the offsets, selected text and before/after text serialized by
				// ExecuteAsync.
				var context = DraftBodyEditor.ReadSelectionContext (activeCompose.WordDocument, surroundingCharacterCount);
				// ResultSummary picks one of four messages: a collapsed selection is described as
				// caret context, otherwise as selection context, each worded for an inline or a
				// popup draft; a collapsed caret in an inline reply, for example, gives the
				// inline-draft caret message.
				return new SelectionContextExecutionResult
				{
					Subject = activeCompose.Draft.Subject,
					WindowHandle = activeCompose.WindowHandle,
					Context = context,
					ResultSummary = context.IsCollapsed
						? activeCompose.IsInlineResponse
							? "Read the current inline-draft caret context."
							: "Read the current draft caret context."
						: activeCompose.IsInlineResponse
							? "Read the current inline-draft selection context."
							: "Read the current draft selection context."
				};
			}
			finally
			{
				// Releases the context objects the resolver handed over, after the result has
				// already copied the subject and window handle.
				ReleaseComObject (activeCompose?.WordDocument);
				ReleaseComObject (activeCompose?.Draft);
				ReleaseComObject (activeCompose?.Explorer);
				ReleaseComObject (activeCompose?.Inspector);
			}
		}

		private static bool TryParseRequest (JObject arguments, out int surroundingCharacterCount, out string validationMessage)
		{
			surroundingCharacterCount = DefaultSurroundingCharacterCount;
			validationMessage = null;

			var valueToken = arguments?["surrounding_character_count"];
			// A missing or JSON null token keeps the default of 120 and succeeds.
			if (valueToken == null || valueToken.Type == JTokenType.Null)
				return true;

			// Only an integer token is accepted, so 50.0 or the string "50" is rejected rather
			// than converted.
			if (valueToken.Type != JTokenType.Integer)
			{
				validationMessage = "surrounding_character_count must be an integer when it is provided.";
				return false;
			}

			surroundingCharacterCount = valueToken.Value<int> ();
			// The range is inclusive: 0 and 500 pass, while -1 and 501 fail with the limit named
			// in the message.
			if (surroundingCharacterCount < 0 || surroundingCharacterCount > MaximumSurroundingCharacterCount)
			{
				validationMessage = "surrounding_character_count must be between 0 and " + MaximumSurroundingCharacterCount + ".";
				return false;
			}

			return true;
		}

		/// <summary>
		/// Echoes the caller's tool string and call ID, and sends the detail as read=false JSON.
		/// </summary>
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
					read = false,
					error = details
				})
			};
		}

		private static void ReleaseComObject (object instance)
		{
			if (instance != null && Marshal.IsComObject (instance))
				Marshal.ReleaseComObject (instance);
		}

		private sealed class SelectionContextExecutionResult
		{
			public string Subject { get; set; }
			public long? WindowHandle { get; set; }
			public DraftSelectionContext Context { get; set; }
			public string ResultSummary { get; set; }
		}
	}
}
