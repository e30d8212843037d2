/*
 * Hosts the task pane's embedded browser page and keeps it in step with add-in state. Each public
 * Set/Append method updates a cached field and then posts a typed JSON message to the page through
 * SendHostMessageAsync. The constructor subscribes to API change events that route into those same
 * methods, and Dispose unsubscribes them. The cached fields feed GetInitialHtml for the first
 * render and CreateReplayPayload when the base class asks for a replay, so the page can be rebuilt
 * from this object alone. Mail-memory capture updates are coalesced under a lock, so only the
 * newest snapshot is sent and unchanged statuses are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

using Skipper.Agent.Core;
using Skipper.Agent.AddIn.Browser;
using Skipper.Agent.DataAccess;
using Skipper.Agent.AddIn.Utils;

namespace Skipper.Agent.AddIn.TaskPane
{
	internal sealed class BrowserTaskPaneControl : EmbeddedBrowserHostControl
	{
		/// <summary>
		/// Builds the first HTML document from the cached state in GetInitialHtml.
		/// </summary>
		private readonly MainPaneHtmlProvider htmlProvider;

		/// <summary>
		/// Guards the pending snapshot, the in-flight flag and the last-sent key, which are touched
		/// by overlapping event-driven calls and by the drain loop.
		/// </summary>
		private readonly object mailMemoryCaptureUpdateSync;

		/// <summary>
		/// Set once a message has been appended or a conversation loaded; replay resends the thread
		/// and forces scrolling only while this is true.
		/// </summary>
		private bool hasConversationSnapshot;

		private ConnectionStateSnapshot currentConnectionState;

		private PermissionMode currentPermissionMode;

		private ReasoningProfile currentReasoningProfile;

		private int currentComposerHeight;

		private DictationStateKind currentDictationState;

		private MailMemoryCaptureStateSnapshot currentMailMemoryCaptureState;

		/// <summary>
		/// Newest snapshot that has not been sent yet; null when nothing is waiting.
		/// </summary>
		private MailMemoryCaptureStateSnapshot pendingMailMemoryCaptureState;

		/// <summary>
		/// True while a drain loop is running; later callers only replace the pending snapshot and
		/// leave the sending to that loop.
		/// </summary>
		private bool mailMemoryCaptureUpdateInFlight;

		/// <summary>
		/// Key of the last status actually posted; starts null, so the first status is always sent,
		/// even an empty one.
		/// </summary>
		private string lastSentMailMemoryCaptureStatusKey;

		/// <summary>
		/// Holds only "send" or "stop", as normalized by SetActionModeAsync.
		/// </summary>
		private string currentActionMode;

		/// <summary>
		/// Mirror of the thread as the page should show it, kept so that a replay can send it
		/// again.
		/// </summary>
		private readonly List<PaneConversationMessage> currentConversationMessages;

		/// <summary>
		/// Filtered copies of the actions last sent, reused by replay and exposed as a snapshot.
		/// </summary>
		private readonly List<PaneConversationSuggestedAction> currentSuggestedMessageActions;

		public BrowserTaskPaneControl(MainPaneHtmlProvider htmlProvider, IntPtr hostWindowHandle)
			: base(hostWindowHandle)
		{
			// A null provider fails fast here, because GetInitialHtml depends on it.
			this.htmlProvider = htmlProvider ?? throw new System.ArgumentNullException(nameof(htmlProvider));
			mailMemoryCaptureUpdateSync = new object();
			currentConnectionState = API.CurrentConnectionState;
			currentPermissionMode = API.CurrentPermissionMode;
			currentReasoningProfile = API.CurrentReasoningProfile;
			// Reads the stored composer height once and clamps it to the 68–320 range.
			currentComposerHeight = ReadComposerHeight();
			currentDictationState = API.GetDictationStateForWindow(hostWindowHandle);
			currentMailMemoryCaptureState = API.CurrentMailMemoryCaptureState;
			// New panes start in send mode until SetActionModeAsync says otherwise.
			currentActionMode = "send";
			currentConversationMessages = new List<PaneConversationMessage>();
			currentSuggestedMessageActions = new List<PaneConversationSuggestedAction>();
			// Each of these subscriptions is undone in Dispose.
			API.ConnectionStateChanged += OnConnectionStateChanged;
			API.PermissionModeChanged += OnPermissionModeChanged;
			API.ReasoningProfileChanged += OnReasoningProfileChanged;
			API.DictationStateChanged += OnDictationStateChanged;
			API.MailMemoryCaptureStateChanged += OnMailMemoryCaptureStateChanged;
		}

		/// <summary>
		/// Raised through OnCommandRequested, both for commands from the base control and for the
		/// Ctrl+Alt+P host shortcut.
		/// </summary>
		public event Action<BrowserTaskPaneControl, AddinCommand> CommandRequested;

		/// <summary>
		/// A copy of the suggested message actions last sent to the page.
		/// </summary>
		public IReadOnlyList<PaneConversationSuggestedAction> CurrentSuggestedMessageActions
		{
			get { return currentSuggestedMessageActions.ToArray(); }
		}

		public async Task SetConnectionStateAsync(ConnectionStateSnapshot connectionState)
		{
			// A null snapshot keeps the previous one, so an event that carries no state resends
			// the last known state; with no state at all, the provider defaults to OpenAI and the
			// model to empty.
			currentConnectionState = connectionState ?? currentConnectionState;

			await SendHostMessageAsync(new
			{
				type = "set-state",
				payload = new
				{
					stateKey = ToStateKey(currentConnectionState),
					canSend = ConnectionStateEvaluator.CanSend(currentConnectionState),
					supportsMicrophone = currentConnectionState?.SupportsMicrophone == true,
					dictationBusyElsewhere = API.IsDictationActiveElsewhere(HostWindowHandle),
					provider = ToClientProvider(currentConnectionState?.Provider ?? ConnectionProvider.OpenAI),
					model = currentConnectionState?.Model ?? string.Empty
				}
			});
		}

		public async Task SetAssistantMarkdownAsync(string markdown)
		{
			// Markdown is converted once, and the same HTML goes into the cache and to the page,
			// so a replay shows identical content.
			string html = MarkdownHtmlFragmentConverter.Convert(markdown);
			currentConversationMessages.Add(new PaneConversationMessage
			{
				Role = "assistant",
				Html = html
			});
			hasConversationSnapshot = true;

			await SendHostMessageAsync(new
			{
				type = "append-message",
				payload = new PaneConversationMessage
				{
					Role = "assistant",
					Html = html
				}
			});
		}

		public async Task AppendStatusMarkdownAsync(string markdown)
		{
			string html = MarkdownHtmlFragmentConverter.Convert(markdown);
			// Status messages share the assistant role and differ only by the "status" variant.
			currentConversationMessages.Add(new PaneConversationMessage
			{
				Role = "assistant",
				Variant = "status",
				Html = html
			});
			hasConversationSnapshot = true;

			await SendHostMessageAsync(new
			{
				type = "append-message",
				payload = new PaneConversationMessage
				{
					Role = "assistant",
					Variant = "status",
					Html = html
				}
			});
		}

		public async Task AppendUserMessageAsync(string userMessage)
		{
			// User text is kept as plain text rather than HTML, and null becomes empty in both the
			// cache and the message.
			currentConversationMessages.Add(new PaneConversationMessage
			{
				Role = "user",
				Text = userMessage ?? string.Empty
			});
			hasConversationSnapshot = true;

			await SendHostMessageAsync(new
			{
				type = "append-message",
				payload = new PaneConversationMessage
				{
					Role = "user",
					Text = userMessage ?? string.Empty
				}
			});
		}

		public async Task AppendConversationItemAsync(AgentConversationItem conversationItem)
		{
			// When the mapper returns null, the item is dropped without touching the cache or the
			// snapshot flag.
			PaneConversationMessage message = PaneConversationMessageMapper.Map(conversationItem);
			if (message == null)
			{
				return;
			}

			currentConversationMessages.Add(message);
			hasConversationSnapshot = true;

			await SendHostMessageAsync(new
			{
				type = string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase)
					? "append-message"
					: "append-message",
				payload = message
			});
		}

		public async Task LoadConversationAsync(IReadOnlyList<AgentConversationItem> conversation)
		{
			// The cache is cleared first, so a null conversation leaves the thread empty.
			currentConversationMessages.Clear();
			if (conversation != null)
			{
				for (int index = 0; index < conversation.Count; index++)
				{
					PaneConversationMessage message = PaneConversationMessageMapper.Map(conversation[index]);
					if (message != null)
					{
						currentConversationMessages.Add(message);
					}
				}
			}

			// A conversation that maps to no messages, arriving before any thread was shown while
			// the policy wants the welcome banner, sends nothing, so the page keeps its banner.
			if (conversation != null
				&& currentConversationMessages.Count == 0
				&& !hasConversationSnapshot
				&& PaneEmptyStatePolicy.ShouldShowWelcomeBanner(
					currentConnectionState?.StateKind ?? ConnectionStateKind.NotConfigured,
					currentConversationMessages.Count))
			{
				hasConversationSnapshot = false;
				return;
			}

			// A null conversation still sends an empty replace-thread-messages, but it clears the
			// flag, so a later replay does not resend the thread or force scrolling.
			hasConversationSnapshot = conversation != null;

			await SendHostMessageAsync(new
			{
				type = "replace-thread-messages",
				payload = currentConversationMessages.ToArray()
			});
		}

		public async Task SetSuggestedMessageActionsAsync(IReadOnlyList<PaneConversationSuggestedAction> actions)
		{
			// Null entries and entries with a blank label are dropped, and the rest are copied so
			// the caller's objects can change without affecting the cache.
			currentSuggestedMessageActions.Clear();
			if (actions != null)
			{
				for (int index = 0; index < actions.Count; index++)
				{
					PaneConversationSuggestedAction action = actions[index];
					if (action == null || string.IsNullOrWhiteSpace(action.Label))
					{
						continue;
					}

					currentSuggestedMessageActions.Add(new PaneConversationSuggestedAction
					{
						Id = action.Id,
						Label = action.Label,
						Description = action.Description,
						AgentInstruction = action.AgentInstruction
					});
				}
			}

			// The logged count is the one after filtering, matching what the page receives.
			API.Logger?.Info(
				"Sending suggested-message-actions payload to task pane. WindowHandle={0}, ActionCount={1}.",
				HostWindowHandle,
				currentSuggestedMessageActions.Count);
			await SendHostMessageAsync(new
			{
				type = "set-suggested-message-actions",
				payload = currentSuggestedMessageActions.ToArray()
			});
		}

		public async Task ShowTransientStatusAsync(string title, string body, bool allowThinkingFallback = true)
		{
			// Null title and body become empty strings; allowThinkingFallback is passed through to
			// the page unchanged.
			await SendHostMessageAsync(new
			{
				type = "show-transient-status",
				payload = new
				{
					title = title ?? string.Empty,
					body = body ?? string.Empty,
					allowThinkingFallback = allowThinkingFallback
				}
			});
		}

		public async Task ShowVoiceCaptureOfferAsync(string text, string actionLabel, string actionTitle, string captureToken)
		{
			await SendHostMessageAsync(new
			{
				type = "set-voice-capture-offer",
				payload = new
				{
					visible = true,
					text = text ?? string.Empty,
					actionLabel = actionLabel ?? string.Empty,
					actionTitle = actionTitle ?? string.Empty,
					captureToken = captureToken ?? string.Empty
				}
			});
		}

		public async Task ClearVoiceCaptureOfferAsync()
		{
			// Hiding the offer sends only visible=false; the page is left to handle the text
			// fields.
			await SendHostMessageAsync(new
			{
				type = "set-voice-capture-offer",
				payload = new
				{
					visible = false
				}
			});
		}

		public async Task<string> GetComposerTextAsync()
		{
			// The page helper returns Base64 of UTF-8 text. If the helper is missing, the script
			// yields '' and the result decodes to an empty string.
			return DecodeBase64Utf8ScriptResult(await ExecuteBrowserScriptWithResultAsync(
				"window.skipperHost && window.skipperHost.getComposerText ? window.skipperHost.getComposerText() : ''"));
		}

		public async Task SetPermissionModeAsync(PermissionMode permissionMode)
		{
			currentPermissionMode = permissionMode;

			await SendHostMessageAsync(new
			{
				type = "set-permission-mode",
				payload = ToClientPermissionMode(permissionMode)
			});
		}

		public async Task SetReasoningProfileAsync(ReasoningProfile reasoningProfile)
		{
			currentReasoningProfile = reasoningProfile;

			await SendHostMessageAsync(new
			{
				type = "set-reasoning-profile",
				payload = ToClientReasoningProfile(reasoningProfile)
			});
		}

		public async Task SetComposerHeightAsync(int composerHeight, bool preserveThreadBottom = false)
		{
			// Clamped before caching and sending, so 500 becomes 320 and 10 becomes 68.
			currentComposerHeight = ClampComposerHeight(composerHeight);

			await SendHostMessageAsync(new
			{
				type = "set-composer-height",
				payload = new
				{
					height = currentComposerHeight,
					preserveThreadBottom = preserveThreadBottom
				}
			});
		}

		public async Task SetComposerTextAsync(string composerText)
		{
			await SendHostMessageAsync(new
			{
				type = "set-composer-text",
				payload = composerText ?? string.Empty
			});
		}

		public async Task ClearComposerAsync()
		{
			await SendHostMessageAsync(new
			{
				type = "clear-composer",
				payload = true
			});
		}

		public async Task SetActionModeAsync(string actionMode)
		{
			// Any value other than "stop" (in any letter case), including null, becomes "send".
			currentActionMode = string.Equals(actionMode, "stop", StringComparison.OrdinalIgnoreCase)
				? "stop"
				: "send";
			await SendHostMessageAsync(new
			{
				type = "set-action-mode",
				payload = currentActionMode
			});
		}

		public async Task ForceScrollToBottomAsync(int settleDurationMs = 1400)
		{
			await SendHostMessageAsync(new
			{
				type = "force-scroll-bottom",
				payload = new
				{
					settleDurationMs = Math.Max(0, settleDurationMs)
				}
			});
		}

		public async Task<bool> CopyMessageToClipboardAsync(string messageId)
		{
			if (string.IsNullOrWhiteSpace(messageId))
			{
				return false;
			}

			// Serializing the id to JSON turns it into a valid JavaScript string literal before it
			// is placed in the script.
			string messageIdLiteral = JsonSerialization.Serialize(messageId);
			// The page returns Base64 of a UTF-8 JSON object holding Text and Html; each failed
			// step below returns false instead of throwing.
			string payloadValue = DecodeBase64Utf8ScriptResult(await ExecuteBrowserScriptWithResultAsync(
				"window.skipperHost && window.skipperHost.getMessageCopyPayload ? window.skipperHost.getMessageCopyPayload(" + messageIdLiteral + ") : ''"));
			if (string.IsNullOrWhiteSpace(payloadValue))
			{
				return false;
			}

			BrowserCopyPayload payload = JsonSerialization.Deserialize<BrowserCopyPayload>(payloadValue);
			if (payload == null || string.IsNullOrWhiteSpace(payload.Text))
			{
				return false;
			}

			// The clipboard is set from the UI thread; any exception is logged and reported as
			// false.
			return await this.RunOnUiThreadAsync(() =>
			{
				try
				{
					DataObject dataObject = new DataObject();
					// Both text formats get the same text, so targets that read either one receive
					// it.
					dataObject.SetData(DataFormats.UnicodeText, payload.Text);
					dataObject.SetData(DataFormats.Text, payload.Text);
					if (!string.IsNullOrWhiteSpace(payload.Html))
					{
						// HTML is added only when present, wrapped in the CF_HTML header format by
						// BuildClipboardHtml.
						dataObject.SetData(DataFormats.Html, BuildClipboardHtml(payload.Html));
					}

					// Passing true asks Windows to keep the data after the application exits.
					Clipboard.SetDataObject(dataObject, true);
					return Task.FromResult(true);
				}
				catch (Exception exception)
				{
					API.Logger?.Error(exception, "Failed to copy task-pane message content to the Windows clipboard.");
					return Task.FromResult(false);
				}
			});
		}

		public async Task SetDictationStateAsync(DictationStateKind dictationState)
		{
			currentDictationState = dictationState;

			// busyElsewhere is read fresh on each call rather than cached.
			await SendHostMessageAsync(new
			{
				type = "set-dictation-state",
				payload = new
				{
					state = ToClientDictationState(dictationState),
					busyElsewhere = API.IsDictationActiveElsewhere(HostWindowHandle)
				}
			});
		}

		public async Task SetMailMemoryCaptureStateAsync(MailMemoryCaptureStateSnapshot state)
		{
			// The state is cloned under the lock. If a drain is already running, this call returns
			// at once and that loop sends the newest state; otherwise this caller becomes the
			// drainer.
			lock (mailMemoryCaptureUpdateSync)
			{
				pendingMailMemoryCaptureState = CloneMailMemoryCaptureState(state);
				if (mailMemoryCaptureUpdateInFlight)
				{
					return;
				}

				mailMemoryCaptureUpdateInFlight = true;
			}

			await DrainMailMemoryCaptureStateUpdatesAsync();
		}

		private void OnConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
		{
			// Handlers discard the returned tasks, so a failure in the update does not reach the
			// event source.
			_ = SetConnectionStateAsync(e?.ConnectionState);
		}

		private void OnPermissionModeChanged(object sender, PermissionModeChangedEventArgs e)
		{
			// Null event args fall back to default permissions, and to Auto for the reasoning
			// profile in the next handler.
			_ = SetPermissionModeAsync(e?.PermissionMode ?? PermissionMode.DefaultPermissions);
		}

		private void OnReasoningProfileChanged(object sender, ReasoningProfileChangedEventArgs e)
		{
			_ = SetReasoningProfileAsync(e?.ReasoningProfile ?? ReasoningProfile.Auto);
		}

		private void OnDictationStateChanged(object sender, DictationStateChangedEventArgs e)
		{
			// The event args are ignored; the state is read again for this pane's own window.
			_ = SetDictationStateAsync(API.GetDictationStateForWindow(HostWindowHandle));
		}

		private void OnMailMemoryCaptureStateChanged(object sender, MailMemoryCaptureStateChangedEventArgs e)
		{
			_ = SetMailMemoryCaptureStateAsync(e?.State);
		}

		protected override string GetInitialHtml()
		{
			// The first render is built from the cached fields, so changes received before the
			// page loads are not lost.
			return htmlProvider.GetHtml(
				currentConnectionState,
				currentPermissionMode,
				currentReasoningProfile,
				currentComposerHeight,
				currentDictationState,
				API.IsDictationActiveElsewhere(HostWindowHandle),
				CreateMailMemoryCaptureStatus(currentMailMemoryCaptureState));
		}

		protected override async Task ReplayViewStateAsync()
		{
			// One combined payload restores the whole view at once, in place of the separate set
			// messages.
			await SendHostMessageAsync(CreateReplayPayload());
		}

		protected override void OnCommandRequested(AddinCommand command)
		{
			CommandRequested?.Invoke(this, command);
		}

		protected override bool TryHandleHostShortcut(CoreWebView2AcceleratorKeyPressedEventArgs e, out AddinCommand command)
		{
			command = null;
			if (e == null)
			{
				return false;
			}

			// Only key-down events count, so the shortcut fires once per press and not again on
			// key-up.
			if (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown
				&& e.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown)
			{
				return false;
			}

			// Modifier state is read from WinForms' current keyboard state, not from the event
			// args.
			bool controlDown = ModifierKeys.HasFlag(Keys.Control);
			bool shiftDown = ModifierKeys.HasFlag(Keys.Shift);
			bool altDown = ModifierKeys.HasFlag(Keys.Alt);
			Keys virtualKey = (Keys)(int)e.VirtualKey;

			// Exactly Ctrl+Alt+P, without Shift, maps to the show-last-prompt command; every other
			// key goes on to the page.
			if (controlDown
				&& altDown
				&& !shiftDown
				&& virtualKey == Keys.P)
			{
				API.Logger?.Info("Handling task-pane host shortcut Ctrl+Alt+P.");
				command = new AddinCommand(
					"show-last-prompt",
					new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase),
					"addin://show-last-prompt");
				return true;
			}

			return false;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				API.ConnectionStateChanged -= OnConnectionStateChanged;
				API.PermissionModeChanged -= OnPermissionModeChanged;
				API.ReasoningProfileChanged -= OnReasoningProfileChanged;
				API.DictationStateChanged -= OnDictationStateChanged;
				API.MailMemoryCaptureStateChanged -= OnMailMemoryCaptureStateChanged;
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// A quoted script result is unquoted and then Base64-decoded as UTF-8. An empty result
		/// returns empty without decoding, and malformed Base64 makes Convert.FromBase64String
		/// throw a FormatException.
		/// </summary>
		private static string DecodeBase64Utf8ScriptResult(string encodedValue)
		{
			string decodedValue = DecodeScriptStringResult(encodedValue);
			if (decodedValue.Length == 0)
			{
				return string.Empty;
			}

			byte[] utf8Bytes = Convert.FromBase64String(decodedValue);
			return Encoding.UTF8.GetString(utf8Bytes);
		}

		private static string DecodeScriptStringResult(string encodedValue)
		{
			// Null, blank and the literal null all count as no result.
			if (string.IsNullOrWhiteSpace(encodedValue)
				|| string.Equals(encodedValue, "null", StringComparison.OrdinalIgnoreCase))
			{
				return string.Empty;
			}

			string trimmed = encodedValue.Trim();
			// Removes only one surrounding pair of quotes and does not unescape JSON, which Base64
			// text never needs.
			if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
			{
				trimmed = trimmed.Substring(1, trimmed.Length - 2);
			}

			return trimmed;
		}

		/// <summary>
		/// Builds the Windows CF_HTML clipboard format: a header holding byte offsets, followed by
		/// the HTML with fragment markers.
		/// </summary>
		private static string BuildClipboardHtml(string html)
		{
			string fragmentHtml = html ?? string.Empty;
			const string startFragment = "<!--StartFragment-->";
			const string endFragment = "<!--EndFragment-->";

			// If either marker is missing, the HTML is wrapped in html/body with both markers
			// around it.
			if (fragmentHtml.IndexOf(startFragment, StringComparison.Ordinal) < 0
				|| fragmentHtml.IndexOf(endFragment, StringComparison.Ordinal) < 0)
			{
				fragmentHtml = "<html><body>" + startFragment + fragmentHtml + endFragment + "</body></html>";
			}

			int startFragmentIndex = fragmentHtml.IndexOf(startFragment, StringComparison.Ordinal);
			int endFragmentIndex = fragmentHtml.IndexOf(endFragment, StringComparison.Ordinal);
			const string headerTemplate = "Version:0.9\r\n" +
				"StartHTML:{0:D10}\r\n" +
				"EndHTML:{1:D10}\r\n" +
				"StartFragment:{2:D10}\r\n" +
				"EndFragment:{3:D10}\r\n";
			// The offsets are padded to ten digits, so a header of zeros has the same length as
			// the real one, which makes its byte count the offset where the HTML starts.
			string dummyHeader = string.Format(
				CultureInfo.InvariantCulture,
				headerTemplate,
				0,
				0,
				0,
				0);
			// The header is 105 bytes. For wrapped HTML, StartHTML is 105 and StartFragment is 105
			// + 12 for html/body + 20 for the marker = 137.
			int headerLength = Encoding.UTF8.GetByteCount(dummyHeader);
			int startHtmlIndex = headerLength;
			// Offsets count UTF-8 bytes, not characters; StartFragment points just past the start
			// marker, and EndFragment points at the start of the end marker.
			int startFragmentByteIndex = headerLength + Encoding.UTF8.GetByteCount(
				fragmentHtml.Substring(0, startFragmentIndex + startFragment.Length));
			int endFragmentByteIndex = headerLength + Encoding.UTF8.GetByteCount(
				fragmentHtml.Substring(0, endFragmentIndex));
			int endHtmlIndex = headerLength + Encoding.UTF8.GetByteCount(fragmentHtml);

			string header = string.Format(
				CultureInfo.InvariantCulture,
				headerTemplate,
				startHtmlIndex,
				endHtmlIndex,
				startFragmentByteIndex,
				endFragmentByteIndex);

			return header + fragmentHtml;
		}

		private string ToClientPermissionMode(PermissionMode permissionMode)
		{
			// Every mode other than FullAccess maps to default_permissions.
			return permissionMode == PermissionMode.FullAccess
				? "full_access"
				: "default_permissions";
		}

		private string ToClientReasoningProfile(ReasoningProfile reasoningProfile)
		{
			// Unknown profiles fall back to "auto", like Auto itself.
			switch (reasoningProfile)
			{
				case ReasoningProfile.Fast:
					return "fast";
				case ReasoningProfile.Balanced:
					return "balanced";
				case ReasoningProfile.High:
					return "high";
				case ReasoningProfile.Auto:
				default:
					return "auto";
			}
		}

		private string ToStateKey(ConnectionStateSnapshot connectionState)
		{
			// A null snapshot or an unknown state kind maps to the NotConfigured key.
			switch (connectionState?.StateKind ?? ConnectionStateKind.NotConfigured)
			{
				case ConnectionStateKind.Ready:
					return "Pane.State.Ready";
				case ConnectionStateKind.Configured:
					return "Pane.State.Configured";
				case ConnectionStateKind.NotConfigured:
				default:
					return "Pane.State.NotConfigured";
			}
		}

		private string ToClientProvider(ConnectionProvider provider)
		{
			// Unknown providers fall back to "openai".
			switch (provider)
			{
				case ConnectionProvider.OpenAiCodexLocal:
					return "openai_codex_local";
				case ConnectionProvider.Anthropic:
					return "anthropic";
				case ConnectionProvider.Gemini:
					return "gemini";
				case ConnectionProvider.Qwen:
					return "qwen";
				case ConnectionProvider.OpenAI:
				default:
					return "openai";
			}
		}

		private PaneReplayPayload CreateReplayPayload()
		{
			// Mirrors the values sent by the separate set methods, so a replay matches what live
			// updates would have produced.
			return new PaneReplayPayload
			{
				StateKey = ToStateKey(currentConnectionState),
				CanSend = ConnectionStateEvaluator.CanSend(currentConnectionState),
				SupportsMicrophone = currentConnectionState?.SupportsMicrophone == true,
				DictationBusyElsewhere = API.IsDictationActiveElsewhere(HostWindowHandle),
				Provider = ToClientProvider(currentConnectionState?.Provider ?? ConnectionProvider.OpenAI),
				Model = currentConnectionState?.Model ?? string.Empty,
				PermissionMode = ToClientPermissionMode(currentPermissionMode),
				ReasoningProfile = ToClientReasoningProfile(currentReasoningProfile),
				ComposerHeight = currentComposerHeight,
				PreserveThreadBottom = true,
				DictationState = ToClientDictationState(currentDictationState),
				ActionMode = currentActionMode,
				SuggestedMessageActions = currentSuggestedMessageActions.ToArray(),
				MailMemoryCapture = CreateMailMemoryCaptureStatus(currentMailMemoryCaptureState),
				ReplaceThreadMessages = hasConversationSnapshot ? currentConversationMessages.ToArray() : null,
				ForceScrollToBottom = hasConversationSnapshot,
				ScrollSettleDurationMs = hasConversationSnapshot ? 2800 : 0
			};
		}

		private PaneMailMemoryCaptureStatus CreateMailMemoryCaptureStatus(MailMemoryCaptureStateSnapshot state)
		{
			// A null or non-running state yields a default status object, which the page treats as
			// no capture in progress.
			if (state == null || state.StateKind != MailMemoryCaptureStateKind.Running)
			{
				return new PaneMailMemoryCaptureStatus();
			}

			// A blank folder path is shown with a localized fallback name.
			string activeFolderPath = string.IsNullOrWhiteSpace(state.ActiveFolderPath)
				? API.GetLocalizedString("Options.Learnings.MailboxCaptureFolderFallback")
				: state.ActiveFolderPath;
			// Counts are clamped to zero or more before formatting.
			string statusText = API.FormatLocalizedString(
				"Options.Learnings.MailboxCaptureStatus",
				Math.Max(0, state.TotalStoredMessageCount),
				Math.Max(0, state.CapturedMessageCount),
				Math.Max(0, state.PendingMessageCount),
				Math.Max(0, state.ActiveFolderIndex),
				Math.Max(0, state.TotalFolderCount),
				activeFolderPath);

			// While cancellation is pending, the progress text is replaced by a stopping message.
			if (state.IsCancellationRequested)
			{
				statusText = API.GetLocalizedString("Options.Learnings.MailboxCaptureStoppingStatus");
			}

			return new PaneMailMemoryCaptureStatus
			{
				IsRunning = true,
				IsCancellationRequested = state.IsCancellationRequested,
				Text = statusText,
				LinkText = API.GetLocalizedString("Options.Learnings.ListLabel")
			};
		}

		private async Task DrainMailMemoryCaptureStateUpdatesAsync()
		{
			// Each pass takes the pending snapshot, makes it current, and sends its status only if
			// the key changed. It then re-checks pending under the lock before clearing the
			// in-flight flag, so a state that arrives during the await is still sent.
			while (true)
			{
				MailMemoryCaptureStateSnapshot snapshot;
				lock (mailMemoryCaptureUpdateSync)
				{
					// A null pending value becomes an empty snapshot, which is not Running and
					// therefore clears the status on the page.
					snapshot = pendingMailMemoryCaptureState ?? new MailMemoryCaptureStateSnapshot();
					pendingMailMemoryCaptureState = null;
					currentMailMemoryCaptureState = snapshot;
				}

				PaneMailMemoryCaptureStatus status = CreateMailMemoryCaptureStatus(snapshot);
				string statusKey = CreateMailMemoryCaptureStatusKey(status);
				bool shouldSendStatus;
				lock (mailMemoryCaptureUpdateSync)
				{
					// Updates that change only fields the status ignores produce the same key and
					// are not resent. For example, three updates that arrive during one send
					// collapse, and only the last one is sent.
					shouldSendStatus = !string.Equals(lastSentMailMemoryCaptureStatusKey, statusKey, StringComparison.Ordinal);
					if (shouldSendStatus)
					{
						lastSentMailMemoryCaptureStatusKey = statusKey;
					}
				}

				if (shouldSendStatus)
				{
					await SendHostMessageAsync(new
					{
						type = "set-mail-memory-capture-status",
						payload = status
					});
				}

				lock (mailMemoryCaptureUpdateSync)
				{
					if (pendingMailMemoryCaptureState == null)
					{
						mailMemoryCaptureUpdateInFlight = false;
						break;
					}
				}
			}
		}

		private static string CreateMailMemoryCaptureStatusKey(PaneMailMemoryCaptureStatus status)
		{
			if (status == null)
			{
				return string.Empty;
			}

			// Statuses that match in all four fields produce the same key.
			return (status.IsRunning ? "1" : "0")
				+ "|"
				+ (status.IsCancellationRequested ? "1" : "0")
				+ "|"
				+ (status.Text ?? string.Empty)
				+ "|"
				+ (status.LinkText ?? string.Empty);
		}

		private static MailMemoryCaptureStateSnapshot CloneMailMemoryCaptureState(MailMemoryCaptureStateSnapshot state)
		{
			// Null becomes an empty snapshot. Otherwise the fields are copied, so later changes to
			// the caller's object cannot change the pending state.
			if (state == null)
			{
				return new MailMemoryCaptureStateSnapshot();
			}

			return new MailMemoryCaptureStateSnapshot
			{
				StateKind = state.StateKind,
				TotalStoredMessageCount = state.TotalStoredMessageCount,
				CapturedMessageCount = state.CapturedMessageCount,
				PendingMessageCount = state.PendingMessageCount,
				ActiveFolderPath = state.ActiveFolderPath,
				ActiveFolderIndex = state.ActiveFolderIndex,
				TotalFolderCount = state.TotalFolderCount,
				IsCancellationRequested = state.IsCancellationRequested
			};
		}

		private static int ClampComposerHeight(int composerHeight)
		{
			// Keeps heights within 68–320, for example 40 becomes 68.
			return Math.Max(68, Math.Min(320, composerHeight));
		}

		private static int ReadComposerHeight()
		{
			// A missing stored value falls back to the 68 minimum.
			return ClampComposerHeight(PropertyStore.GetInt32(API.DatabasePath, "Ui.ComposerHeight") ?? 68);
		}

		private string ToClientDictationState(DictationStateKind dictationState)
		{
			// Unknown dictation states are shown as "idle".
			switch (dictationState)
			{
				case DictationStateKind.Recording:
					return "recording";
				case DictationStateKind.Transcribing:
					return "transcribing";
				case DictationStateKind.Idle:
				default:
					return "idle";
			}
		}

		/// <summary>
		/// Shape of the JSON returned by the page's getMessageCopyPayload helper.
		/// </summary>
		private sealed class BrowserCopyPayload
		{
			public string Text
			{
				get;
				set;
			}

			public string Html
			{
				get;
				set;
			}
		}
	}
}
