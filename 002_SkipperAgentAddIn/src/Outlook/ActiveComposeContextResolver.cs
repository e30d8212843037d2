/*
 * Finds the mail draft the user is composing in Outlook and packages its COM objects with the Word
 * document that edits its body. Resolve tries the active Inspector window first and falls back to
 * the active Explorer's inline response only when that path returns null; an exception from either
 * path propagates to the caller. Each path releases the COM objects it acquired unless it handed
 * them to the returned ActiveComposeContext, whose caller then owns and must release them.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Word;
using Skipper.Agent.AddIn.Utils;

namespace Skipper.Agent.AddIn.Outlook
{
	internal static class ActiveComposeContextResolver
	{
		public static ActiveComposeContext Resolve ()
		{
			var application = API.Application;
			if (application == null)
				return null;

			// The ?? fallback triggers only on null, so a popup window holding a sent item or no
			// mail item moves on to the inline response, while a popup with no Word editor throws
			// instead.
			return TryResolveFromInspector (application)
				?? TryResolveFromInlineResponse (application);
		}

		private static ActiveComposeContext TryResolveFromInspector (Microsoft.Office.Interop.Outlook.Application application)
		{
			Inspector inspector = null;
			MailItem draft = null;
			Document document = null;

			try
			{
				inspector = application.ActiveInspector ();
				if (inspector == null)
					return null;

				draft = inspector.CurrentItem as MailItem;
				if (draft == null || draft.Sent)
					return null;

				document = inspector.WordEditor as Document;
				if (document == null)
					throw new InvalidOperationException ("Outlook did not expose a Word editor for the active compose window.");

				var result = new ActiveComposeContext
				{
					Inspector = inspector,
					Draft = draft,
					WordDocument = document,
					IsInlineResponse = false,
					WindowHandle = OutlookWindowInterop.GetWindowHandle (inspector).ToInt64 ()
				};

				// Clearing the locals hands ownership to the result; without this the finally
				// block would release the very objects the caller is about to use.
				inspector = null;
				draft = null;
				document = null;
				return result;
			}
			finally
			{
				ReleaseComObject (document);
				ReleaseComObject (draft);
				ReleaseComObject (inspector);
			}
		}

		private static ActiveComposeContext TryResolveFromInlineResponse (Microsoft.Office.Interop.Outlook.Application application)
		{
			Explorer explorer = null;
			object inlineResponseObject = null;
			object inlineResponseEditorObject = null;
			MailItem draft = null;
			Document document = null;

			try
			{
				explorer = application.ActiveExplorer ();
				if (explorer == null)
					return null;

				inlineResponseObject = explorer.ActiveInlineResponse;
				if (inlineResponseObject == null)
					return null;

				draft = inlineResponseObject as MailItem;
				if (draft == null || draft.Sent)
					return null;

				inlineResponseEditorObject = explorer.ActiveInlineResponseWordEditor;
				document = inlineResponseEditorObject as Document;
				if (document == null)
					throw new InvalidOperationException ("Outlook did not expose a Word editor for the active inline response.");

				var result = new ActiveComposeContext
				{
					Explorer = explorer,
					Draft = draft,
					WordDocument = document,
					IsInlineResponse = true,
					WindowHandle = OutlookWindowInterop.GetWindowHandle (explorer).ToInt64 ()
				};

				explorer = null;
				inlineResponseObject = null;
				inlineResponseEditorObject = null;
				draft = null;
				document = null;
				return result;
			}
			finally
			{
				ReleaseComObject (document);
				ReleaseComObject (inlineResponseEditorObject);
				ReleaseComObject (draft);
				ReleaseComObject (inlineResponseObject);
				ReleaseComObject (explorer);
			}
		}

		/// <summary>
		/// Swallows every exception so that cleanup in a finally block cannot replace the result or
		/// the exception already in flight.
		/// </summary>
		private static void ReleaseComObject (object instance)
		{
			try
			{
				if (instance != null && Marshal.IsComObject (instance))
					Marshal.ReleaseComObject (instance);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// The resolver sets Inspector or Explorer to match IsInlineResponse and leaves the other one
	/// null.
	/// </summary>
	internal sealed class ActiveComposeContext
	{
		public Inspector Inspector { get; set; }
		public Explorer Explorer { get; set; }
		public MailItem Draft { get; set; }
		public Document WordDocument { get; set; }
		public bool IsInlineResponse { get; set; }
		public long? WindowHandle { get; set; }
	}
}
