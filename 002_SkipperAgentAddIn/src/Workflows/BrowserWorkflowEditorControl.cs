/*
 * Hosts the browser-based workflow editor on top of EmbeddedBrowserHostControl. Callers push
 * editor state with SetEditorStateAsync, which is also kept so ReplayViewStateAsync can send it
 * again when the base class asks. Browser commands and the Ctrl+Alt+P shortcut come back through
 * CommandRequested. Field values are read by running a script in the page and decoding its quoted
 * base64 UTF-8 result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Skipper.Agent.AddIn.Browser;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Workflows
{
	/// <summary>
	/// Hosts the browser-based Workflow Editor UI inside a Windows Forms control.
	/// </summary>
	internal sealed class BrowserWorkflowEditorControl : EmbeddedBrowserHostControl
	{
		private readonly WorkflowEditorHtmlProvider htmlProvider;
		/// <summary>
		/// Null until SetEditorStateAsync first runs, so nothing is replayed before a state has
		/// been set.
		/// </summary>
		private WorkflowEditorViewState currentState;

		/// <summary>
		/// Initializes this workflow editor browser host.
		/// </summary>
		public BrowserWorkflowEditorControl(WorkflowEditorHtmlProvider htmlProvider, IntPtr hostWindowHandle)
			: base(hostWindowHandle)
		{
			this.htmlProvider = htmlProvider ?? throw new ArgumentNullException(nameof(htmlProvider));
		}

		/// <summary>
		/// Occurs when the command is requested.
		/// </summary>
		public event Action<BrowserWorkflowEditorControl, AddinCommand> CommandRequested;

		/// <summary>
		/// Sets the editor view state.
		/// </summary>
		public async Task SetEditorStateAsync(WorkflowEditorViewState state)
		{
			// A null argument becomes an empty view state, so later replays still have a state to
			// send.
			this.currentState = state ?? new WorkflowEditorViewState();
			await this.SendHostMessageAsync(new HostStateMessage<WorkflowEditorViewState>(this.currentState));
		}

		/// <summary>
		/// Gets the pending edited instruction text from the browser.
		/// </summary>
		public async Task<string> GetPendingInstructionAsync()
		{
			// The script yields '' when the page lacks skipperHost or the getter. The result
			// arrives as a JSON string literal, for example "\"aGk=\"", which decodes to "hi".
			string encoded = await this.ExecuteBrowserScriptWithResultAsync(
				"window.skipperHost && window.skipperHost.getPendingInstruction ? window.skipperHost.getPendingInstruction() : ''");
			return DecodeBase64Utf8ScriptResult(encoded);
		}

		/// <summary>
		/// Gets the current workflow-name field value from the browser.
		/// </summary>
		public async Task<string> GetWorkflowNameAsync()
		{
			string encoded = await this.ExecuteBrowserScriptWithResultAsync(
				"window.skipperHost && window.skipperHost.getWorkflowName ? window.skipperHost.getWorkflowName() : ''");
			return DecodeBase64Utf8ScriptResult(encoded);
		}

		/// <inheritdoc />
		protected override string GetInitialHtml()
		{
			return this.htmlProvider.GetHtml();
		}

		/// <inheritdoc />
		protected override async Task ReplayViewStateAsync()
		{
			if (this.currentState != null)
			{
				await this.SendHostMessageAsync(new HostStateMessage<WorkflowEditorViewState>(this.currentState));
			}
		}

		/// <inheritdoc />
		protected override void OnCommandRequested(AddinCommand command)
		{
			this.CommandRequested?.Invoke(this, command);
		}

		/// <inheritdoc />
		protected override bool TryHandleHostShortcut(CoreWebView2AcceleratorKeyPressedEventArgs e, out AddinCommand command)
		{
			command = null;
			if (e == null)
			{
				return false;
			}

			// Only key-down and system key-down events are considered; other event kinds are not
			// handled here. Holding Alt typically turns a key press into a system key-down.
			if (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown
				&& e.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown)
			{
				return false;
			}

			// Modifier state is read from Control.ModifierKeys rather than from the event
			// arguments.
			bool ctrl = Control.ModifierKeys.HasFlag(Keys.Control);
			bool shift = Control.ModifierKeys.HasFlag(Keys.Shift);
			bool alt = Control.ModifierKeys.HasFlag(Keys.Alt);
			Keys virtualKey = (Keys)e.VirtualKey;

			// The match is exact: Ctrl+Alt+Shift+P does not count because Shift must be up.
			if (ctrl && alt && !shift && virtualKey == Keys.P)
			{
				API.Logger?.Info("Handling workflow-editor host shortcut Ctrl+Alt+P.");
				command = new AddinCommand(
					"show-last-prompt",
					new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
					"addin://show-last-prompt");
				return true;
			}

			return false;
		}

		/// <summary>
		/// Decodes a base64 UTF-8 scriptResult string.
		/// </summary>
		private static string DecodeBase64Utf8ScriptResult(string encodedValue)
		{
			string base64Value = DecodeScriptStringResult(encodedValue);
			// Empty or "null" script results skip base64 decoding and yield an empty string.
			if (base64Value.Length == 0)
			{
				return string.Empty;
			}

			// Convert.FromBase64String throws FormatException on malformed input, and it is not
			// caught in this method.
			byte[] raw = Convert.FromBase64String(base64Value);
			return System.Text.Encoding.UTF8.GetString(raw);
		}

		/// <summary>
		/// Decodes a JSON scriptResult string.
		/// </summary>
		private static string DecodeScriptStringResult(string encodedValue)
		{
			if (string.IsNullOrWhiteSpace(encodedValue) || string.Equals(encodedValue, "null", StringComparison.OrdinalIgnoreCase))
			{
				return string.Empty;
			}

			string decoded = encodedValue.Trim();
			// Only one pair of outer quotes is removed, and JSON escapes are not processed. Base64
			// text contains no characters that need escaping.
			if (decoded.Length >= 2 && decoded[0] == '"' && decoded[decoded.Length - 1] == '"')
			{
				decoded = decoded.Substring(1, decoded.Length - 2);
			}

			return decoded;
		}
	}
}
