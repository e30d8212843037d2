/*
 * Handles commands from a browser task pane hosted in Outlook explorer and inspector windows, and
 * keeps the pane's UI settings in the property store at Utils.API.DatabasePath. Width and composer
 * height are clamped on both read and write, and saved only when the clamped value differs from
 * what is stored. Permission mode and reasoning profile come from the command's "value" parameter
 * and are saved to their settings store before being applied to the running add-in. Prompts, the
 * last-prompt viewer and chat export are posted to the UI thread. Persisted transcript records are
 * mapped back into conversation items for replay, and a "clear" marker adds a boundary event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using MSOutlook = Microsoft.Office.Interop.Outlook;
namespace Skipper.Agent.AddIn.TaskPane
{
	internal sealed partial class WindowTaskPaneManager : IDisposable
	{
		/// <summary>
		/// Stores visibility under an inspector key or an explorer key; any window that is not an
		/// Inspector, null included, uses the explorer key. The value is written before the ribbon
		/// is invalidated, so a ribbon callback that reads this key afterwards sees the new state.
		/// When the pane becomes visible, the pane whose window handle matches is scrolled to the
		/// bottom.
		/// </summary>
		private void OnPaneVisibilityChanged(global::System.Object window, global::System.Boolean visible)
		{
			string key = ((window is MSOutlook.Inspector) ? "Ui.InspectorPaneVisible" : "Ui.ExplorerPaneVisible");
			global::Skipper.Agent.DataAccess.PropertyStore.SetBoolean(global::Skipper.Agent.AddIn.Utils.API.DatabasePath, key, visible);
			addin.InvalidateRibbon();
			if (visible)
			{
				if (window != null)
				{
					global::System.IntPtr windowHandle = GetWindowHandle(window);
					// A zero handle or an unknown handle skips the scroll instead of failing.
					if (windowHandle != global::System.IntPtr.Zero && wrappers.TryGetValue(windowHandle, out var wrapper))
					{
						wrapper.TaskPaneControl.ForceScrollToBottomAsync(1400);
					}
				}
			}
		}

		/// <summary>
		/// Uses the same key choice as OnPaneVisibilityChanged. A value that was never stored
		/// (null) counts as visible, so panes are shown by default until the user hides one.
		/// </summary>
		private bool ReadPaneVisibility(global::System.Object window)
		{
			string key = ((window is MSOutlook.Inspector) ? "Ui.InspectorPaneVisible" : "Ui.ExplorerPaneVisible");
			global::System.Boolean? storedVisible = global::Skipper.Agent.DataAccess.PropertyStore.GetBoolean(global::Skipper.Agent.AddIn.Utils.API.DatabasePath, key);
			return storedVisible == null || storedVisible.Value;
		}

		/// <summary>
		/// Compares against ReadTaskPaneWidth, which clamps the stored value too, so repeated
		/// resize events that land on the same clamped width cause no writes and no log lines.
		/// </summary>
		private void OnPaneWidthChanged(int width)
		{
			int clampedWidth = ClampTaskPaneWidth(width);
			if (ReadTaskPaneWidth() != clampedWidth)
			{
				global::Skipper.Agent.DataAccess.PropertyStore.SetInt32(global::Skipper.Agent.AddIn.Utils.API.DatabasePath, "Ui.TaskPaneWidth", clampedWidth, false);
				global::Skipper.Agent.AddIn.Utils.API.Logger?.Info("Saved task-pane width: " + clampedWidth.ToString() + ".");
			}
		}

		/// <summary>
		/// An Explorer or Inspector passed in is used as is. Any other context falls back to the
		/// application's active window. A missing Application or a COM failure gives null, and the
		/// failure is logged.
		/// </summary>
		private object ResolveWindow(global::System.Object context)
		{
			if (context is MSOutlook.Explorer || context is MSOutlook.Inspector)
			{
				return context;
			}
			try
			{
				MSOutlook.Application application = addin.Application;
				return (application != null) ? application.ActiveWindow() : null;
			}
			catch (global::System.Exception ex)
			{
				global::Skipper.Agent.AddIn.Utils.API.Logger?.Error(ex, "Failed to resolve the active Outlook window for the task pane.");
				return null;
			}
		}

		private static IntPtr GetWindowHandle(object window)
		{
			return Outlook.OutlookWindowInterop.GetWindowHandle(window);
		}

		/// <summary>
		/// A null command, a missing "value" parameter or an unrecognised mode logs a warning and
		/// changes nothing. Settings are saved only when the mode differs from the current one. The
		/// stored record is loaded, changed and saved back so its other fields keep their values.
		/// Saving comes before SetPermissionMode, so if Save throws, the runtime mode stays
		/// unchanged.
		/// </summary>
		private void HandlePermissionModeCommand(global::Skipper.Agent.Core.AddinCommand command)
		{
			string rawMode;
			global::Skipper.Agent.Core.PermissionMode permissionMode;
			if (command == null || !command.Parameters.TryGetValue("value", out rawMode) || !TryParsePermissionMode(rawMode, out permissionMode))
			{
				global::Skipper.Agent.AddIn.Utils.API.Logger?.Warn("Ignoring task-pane permission mode command because the value was invalid.");
				return;
			}
			if (permissionMode != global::Skipper.Agent.AddIn.Utils.API.CurrentPermissionMode)
			{
				global::Skipper.Agent.DataAccess.PermissionSettings permissionSettings = global::Skipper.Agent.DataAccess.PermissionSettingsStore.Load(global::Skipper.Agent.AddIn.Utils.API.DatabasePath);
				permissionSettings.DefaultMode = permissionMode;
				global::Skipper.Agent.DataAccess.PermissionSettingsStore.Save(global::Skipper.Agent.AddIn.Utils.API.DatabasePath, permissionSettings);
				global::Skipper.Agent.AddIn.Utils.API.SetPermissionMode(permissionMode);
				global::Skipper.Agent.AddIn.Utils.API.Logger?.Info("Saved task-pane permission mode selection: " + permissionMode.ToString() + ".");
			}
		}

		/// <summary>
		/// Ignores case and surrounding whitespace: " FULL_ACCESS " gives FullAccess. On failure
		/// the out value is still set to DefaultPermissions, but callers must check the return
		/// value, because false means the input was rejected.
		/// </summary>
		private static bool TryParsePermissionMode(string value, out global::Skipper.Agent.Core.PermissionMode permissionMode)
		{
			switch ((value ?? string.Empty).Trim().ToLowerInvariant())
			{
			case "full_access":
				permissionMode = global::Skipper.Agent.Core.PermissionMode.FullAccess;
				return true;
			case "default_permissions":
				permissionMode = global::Skipper.Agent.Core.PermissionMode.DefaultPermissions;
				return true;
			default:
				permissionMode = global::Skipper.Agent.Core.PermissionMode.DefaultPermissions;
				return false;
			}
		}

		/// <summary>
		/// Follows the same validate, compare, load-modify-save, then apply order as
		/// HandlePermissionModeCommand, using the connection settings record instead of the
		/// permission settings.
		/// </summary>
		private void HandleReasoningProfileCommand(global::Skipper.Agent.Core.AddinCommand command)
		{
			string rawProfile;
			global::Skipper.Agent.Core.ReasoningProfile reasoningProfile;
			if (command == null || !command.Parameters.TryGetValue("value", out rawProfile) || !TryParseReasoningProfile(rawProfile, out reasoningProfile))
			{
				global::Skipper.Agent.AddIn.Utils.API.Logger?.Warn("Ignoring task-pane reasoning profile command because the value was invalid.");
				return;
			}
			if (reasoningProfile != global::Skipper.Agent.AddIn.Utils.API.CurrentReasoningProfile)
			{
				global::Skipper.Agent.DataAccess.ConnectionSettings connectionSettings = global::Skipper.Agent.DataAccess.ConnectionSettingsStore.Load(global::Skipper.Agent.AddIn.Utils.API.DatabasePath);
				connectionSettings.DefaultReasoningProfile = reasoningProfile;
				global::Skipper.Agent.DataAccess.ConnectionSettingsStore.Save(global::Skipper.Agent.AddIn.Utils.API.DatabasePath, connectionSettings);
				global::Skipper.Agent.AddIn.Utils.API.SetReasoningProfile(reasoningProfile);
				global::Skipper.Agent.AddIn.Utils.API.Logger?.Info("Saved task-pane reasoning profile selection: " + reasoningProfile.ToString() + ".");
			}
		}

		/// <summary>
		/// Accepts fast, balanced, high and auto in any case, with surrounding whitespace trimmed.
		/// Any other input, null included, returns false and sets the out value to Auto.
		/// </summary>
		private static bool TryParseReasoningProfile(string value, out global::Skipper.Agent.Core.ReasoningProfile reasoningProfile)
		{
			switch ((value ?? string.Empty).Trim().ToLowerInvariant())
			{
			case "fast":
				reasoningProfile = global::Skipper.Agent.Core.ReasoningProfile.Fast;
				return true;
			case "balanced":
				reasoningProfile = global::Skipper.Agent.Core.ReasoningProfile.Balanced;
				return true;
			case "high":
				reasoningProfile = global::Skipper.Agent.Core.ReasoningProfile.High;
				return true;
			case "auto":
				reasoningProfile = global::Skipper.Agent.Core.ReasoningProfile.Auto;
				return true;
			default:
				reasoningProfile = global::Skipper.Agent.Core.ReasoningProfile.Auto;
				return false;
			}
		}

		/// <summary>
		/// Maps aliases to the same page: "workflow" and "workflows" give Workflows, "learnings"
		/// and "profile" give Learnings, and "logging" and "logs" give Logging. Empty, null or
		/// unknown input opens the Connection page, so this never fails.
		/// </summary>
		private static global::Skipper.Agent.AddIn.Forms.SettingsFormPage ParseSettingsFormPage(string value)
		{
			switch ((value ?? string.Empty).Trim().ToLowerInvariant())
			{
			case "permissions":
				return global::Skipper.Agent.AddIn.Forms.SettingsFormPage.Permissions;
			case "workflow":
			case "workflows":
				return global::Skipper.Agent.AddIn.Forms.SettingsFormPage.Workflows;
			case "learnings":
			case "profile":
				return global::Skipper.Agent.AddIn.Forms.SettingsFormPage.Learnings;
			case "general":
				return global::Skipper.Agent.AddIn.Forms.SettingsFormPage.General;
			case "logging":
			case "logs":
				return global::Skipper.Agent.AddIn.Forms.SettingsFormPage.Logging;
			case "about":
				return global::Skipper.Agent.AddIn.Forms.SettingsFormPage.About;
			default:
				return global::Skipper.Agent.AddIn.Forms.SettingsFormPage.Connection;
			}
		}

		/// <summary>
		/// Int32.TryParse uses the current culture and integer styles, so "12.5" or a value past
		/// Int32 range is rejected with a warning. A value that parses is clamped, for example
		/// anything below MinComposerHeight becomes MinComposerHeight. When the clamped value
		/// changes, it is saved and pushed to every open pane so all windows stay in step.
		/// </summary>
		private void HandleComposerHeightCommand(global::Skipper.Agent.Core.AddinCommand command)
		{
			string rawHeight;
			global::System.Int32 requestedHeight;
			if (command == null || !command.Parameters.TryGetValue("value", out rawHeight) || !global::System.Int32.TryParse(rawHeight, out requestedHeight))
			{
				global::Skipper.Agent.AddIn.Utils.API.Logger?.Warn("Ignoring task-pane composer height command because the value was invalid.");
				return;
			}
			int clampedHeight = ClampComposerHeight(requestedHeight);
			if (ReadComposerHeight() != clampedHeight)
			{
				global::Skipper.Agent.DataAccess.PropertyStore.SetInt32(global::Skipper.Agent.AddIn.Utils.API.DatabasePath, "Ui.ComposerHeight", clampedHeight, false);
				global::Skipper.Agent.AddIn.Utils.API.Logger?.Info("Saved task-pane composer height: " + clampedHeight.ToString() + ".");
				foreach (WindowTaskPaneWrapper wrapper in wrappers.Values)
				{
					wrapper.TaskPaneControl.SetComposerHeightAsync(clampedHeight, false);
				}
			}
		}

		/// <summary>
		/// Only "text" is required; a missing or null source or command is ignored silently. The
		/// other parameters go through GetCommandParameter, so a missing one yields an empty string
		/// and then that parser's default, such as OK buttons or no icon.
		/// </summary>
		private void HandleShowPromptCommand(BrowserTaskPaneControl source, global::Skipper.Agent.Core.AddinCommand command)
		{
			if (source != null)
			{
				if (command != null)
				{
					string promptText;
					if (!command.Parameters.TryGetValue("text", out promptText))
					{
						Skipper.Agent.AddIn.Utils.API.Logger?.Warn("Ignoring show-prompt because the required text parameter was missing.");
					}
					else
					{
						// The wrapper may be null when the source is not found;
						// ShowPromptMessageBox then shows a message box with no owner.
						WindowTaskPaneWrapper wrapper = FindWrapper(source);
						string caption = GetCommandParameter(command, "caption");
						if (string.IsNullOrWhiteSpace(caption))
						{
							// A blank caption falls back to the localized pane title for the
							// current locale.
							caption = localizationCatalog.GetString(addin.ResolveCurrentLocale(), "Pane.Title");
						}
						string callbackName = GetCommandParameter(command, "callback");
						MessageBoxButtons buttons = ParseMessageBoxButtons(GetCommandParameter(command, "buttons"));
						MessageBoxIcon icon = ParseMessageBoxIcon(GetCommandParameter(command, "icon"));
						MessageBoxDefaultButton defaultButton = ParseMessageBoxDefaultButton(GetCommandParameter(command, "defaultButton"));
						MessageBoxOptions options = ParseMessageBoxOptions(GetCommandParameter(command, "options"));
						global::Skipper.Agent.AddIn.Utils.API.Logger?.Info("Task-pane show-prompt requested. Callback={0}, Buttons={1}, Icon={2}, DefaultButton={3}, Options={4}.", (!string.IsNullOrWhiteSpace(callbackName)) ? callbackName : "<none>", buttons, icon, defaultButton, options);
						// All values are worked out before posting, so the delegate captures plain
						// locals and not the command object.
						addin.PostToUiThread(delegate
						{
							DialogResult dialogResult = ShowPromptMessageBox(wrapper, promptText, caption, buttons, icon, defaultButton, options);
							// The script callback runs only when a callback name was given; the
							// dialog result reaches it as a lowercase string from
							// ToClientDialogResult.
							if (!string.IsNullOrWhiteSpace(callbackName))
							{
								source.InvokeCallbackScriptAsync(callbackName, ToClientDialogResult(dialogResult));
							}
						}, "ShowTaskPanePrompt");
					}
				}
			}
		}

		/// <summary>
		/// The wrapper is looked up at once, but the owner window is created inside the posted
		/// delegate and disposed when the viewer call returns. The owner is null when there is no
		/// wrapper or handle, and a using block accepts null.
		/// </summary>
		private void HandleShowLastPromptCommand(BrowserTaskPaneControl source)
		{
			WindowTaskPaneWrapper wrapper = FindWrapper(source);
			global::Skipper.Agent.AddIn.Utils.API.Logger?.Info("Scheduling last-prompt viewer open from the task pane command bridge.");
			addin.PostToUiThread(delegate
			{
				using NativeWindowWrapper owner = ((wrapper != null && wrapper.WindowHandle != IntPtr.Zero) ? new NativeWindowWrapper(wrapper.WindowHandle) : null);
				global::Skipper.Agent.AddIn.Utils.PromptSnapshotViewer.ShowLastPaneChatPromptSnapshot(owner, localizationCatalog);
			}, "ShowLastPromptFromTaskPane");
		}

		/// <summary>
		/// Starting ExportConversationAsync inside the posted delegate makes the export begin on
		/// the UI thread. The task goes to ObserveBackgroundTask, which is given a label.
		/// </summary>
		private void HandleExportChatCommand(BrowserTaskPaneControl source)
		{
			global::Skipper.Agent.AddIn.Utils.API.Logger?.Info("Scheduling pane chat export from the task pane command bridge.");
			addin.PostToUiThread(delegate
			{
				ObserveBackgroundTask(ExportConversationAsync(source), "ExportPaneChat");
			}, "ExportPaneChatFromTaskPane");
		}

		/// <summary>
		/// Returns null when there is no usable window handle. A non-null result wraps a native
		/// handle, and the caller must dispose it.
		/// </summary>
		private static NativeWindowWrapper CreateOwner(WindowTaskPaneWrapper wrapper)
		{
			if (wrapper == null || !(wrapper.WindowHandle != IntPtr.Zero))
			{
				return null;
			}
			return new NativeWindowWrapper(wrapper.WindowHandle);
		}

		/// <summary>
		/// Null text or caption becomes empty. The box is owned by the pane's window when a handle
		/// is known and is unowned otherwise.
		/// </summary>
		private static void ShowExportMessage(WindowTaskPaneWrapper wrapper, string text, string caption, MessageBoxIcon icon)
		{
			string messageText = text ?? string.Empty;
			string captionText = caption ?? string.Empty;
			if (wrapper != null && wrapper.WindowHandle != IntPtr.Zero)
			{
				using NativeWindowWrapper owner = new NativeWindowWrapper(wrapper.WindowHandle);
				MessageBox.Show(owner, messageText, captionText, MessageBoxButtons.OK, icon);
			}
			else
			{
				MessageBox.Show(messageText, captionText, MessageBoxButtons.OK, icon);
			}
		}

		/// <summary>
		/// Any existing extension is kept as is, even ".txt". With no extension, filter index 2
		/// adds ".html" and every other index adds ".pdf": "report" with index 2 gives
		/// "report.html", and with index 1 gives "report.pdf".
		/// </summary>
		private static string EnsureExportExtension(string fileName, int filterIndex)
		{
			if (!string.IsNullOrWhiteSpace(Path.GetExtension(fileName)))
			{
				return fileName;
			}
			return fileName + ((filterIndex != 2) ? ".pdf" : ".html");
		}

		/// <summary>
		/// An explicit extension wins over the filter: ".htm" or ".html" (any case) means HTML and
		/// ".pdf" means PDF. Only other or missing extensions fall back to the filter, so
		/// "notes.txt" with index 2 exports HTML and with index 1 exports PDF.
		/// </summary>
		private static bool ShouldExportPdf(string fileName, int filterIndex)
		{
			string extension = Path.GetExtension(fileName);
			if (string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".htm", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			return filterIndex != 2;
		}

		/// <summary>
		/// A blank title becomes "Skipper chat". Each character that Path rejects in file names is
		/// replaced with '-', so "Plan/Review" becomes "Plan-Review". The timestamp is formatted
		/// with the invariant culture so the name's digits do not depend on the user's locale.
		/// </summary>
		private static string BuildExportFileNameBase(string title, DateTime timestamp)
		{
			string text = (string.IsNullOrWhiteSpace(title) ? "Skipper chat" : title.Trim());
			char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
			foreach (char oldChar in invalidFileNameChars)
			{
				text = text.Replace(oldChar, '-');
			}
			return text + " " + timestamp.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Only the marker kind "clear" is accepted, in any case, and every rejection is logged.
		/// For both surface kinds the tool-definition warmup is reset while ConversationHistory
		/// still holds the old items.
		/// </summary>
		private void HandleAppendTranscriptMarkerCommand(BrowserTaskPaneControl source, global::Skipper.Agent.Core.AddinCommand command)
		{
			if (source != null)
			{
				if (command != null)
				{
					WindowTaskPaneWrapper wrapper = FindWrapper(source);
					if (wrapper == null)
					{
						Skipper.Agent.AddIn.Utils.API.Logger?.Warn("Ignoring append-transcript-marker because the pane wrapper could not be resolved.");
						return;
					}
					string markerKind = GetCommandParameter(command, "kind");
					if (!string.Equals(markerKind, "clear", StringComparison.OrdinalIgnoreCase))
					{
						Skipper.Agent.AddIn.Utils.API.Logger?.Warn("Ignoring append-transcript-marker because the marker kind was invalid: " + (markerKind ?? "<null>") + ".");
						return;
					}
					// Inspector panes are reset to their seed conversation in the background, and
					// no Clear transcript event is appended for them.
					if (wrapper.SurfaceKind == global::Skipper.Agent.Core.TranscriptSurfaceKind.Inspector)
					{
						chatService.ResetPaneToolDefinitionWarmup(wrapper.SurfaceKind, wrapper.WindowHandle, wrapper.ConversationHistory);
						ObserveBackgroundTask(ResetInspectorConversationToSeedAsync(source, wrapper), "ResetInspectorComposeConversation");
						return;
					}
					chatService.ResetPaneToolDefinitionWarmup(wrapper.SurfaceKind, wrapper.WindowHandle, wrapper.ConversationHistory);
					global::Skipper.Agent.DataAccess.TranscriptEventRecord record = new global::Skipper.Agent.DataAccess.TranscriptEventRecord
					{
						EventKind = global::Skipper.Agent.Core.TranscriptEventKind.Clear,
						SurfaceKind = wrapper.SurfaceKind,
						Visibility = "Visible",
						DisplayText = localizationCatalog.GetString(addin.ResolveCurrentLocale(), "Pane.ClearBoundary.Title"),
						ContentText = localizationCatalog.GetString(addin.ResolveCurrentLocale(), "Pane.ClearBoundary.Body")
					};
					// The Clear event is appended first so its new id can be put on the boundary
					// item. History and pending script approvals are then cleared, so nothing from
					// before the boundary stays in memory.
					long transcriptEventId = transcriptEventRepository.Append(record);
					wrapper.ConversationHistory.Clear();
					wrapper.PendingScriptApprovals.Clear();
					// A fresh record carries the id returned by Append, so the boundary item has
					// the stored id whether or not Append updated the original record.
					global::Skipper.Agent.Core.AgentConversationItem agentConversationItem = MapClearTranscriptRecord(new global::Skipper.Agent.DataAccess.TranscriptEventRecord
					{
						TranscriptEventId = transcriptEventId,
						EventKind = record.EventKind,
						SurfaceKind = record.SurfaceKind,
						Visibility = record.Visibility,
						DisplayText = record.DisplayText,
						ContentText = record.ContentText
					});
					if (agentConversationItem != null)
					{
						wrapper.ConversationHistory.Add(agentConversationItem);
					}
					// Reloading from history replaces the pane's content with only the boundary
					// item, or leaves it empty if the localized boundary text is blank.
					ObserveBackgroundTask(source.LoadConversationAsync(wrapper.ConversationHistory), "ReloadPaneConversationAfterClearBoundary");
					Skipper.Agent.AddIn.Utils.API.Logger?.Info<long, string, Skipper.Agent.Core.TranscriptSurfaceKind>("Task-pane clear-current-context boundary appended. TranscriptEventId={0}, MarkerKind={1}, SurfaceKind={2}.", transcriptEventId, markerKind, wrapper.SurfaceKind);
				}
			}
		}

		/// <summary>
		/// Sends each event kind to its own mapper. Null records and unknown kinds give null, and
		/// each mapper can also return null, so callers must skip null items.
		/// </summary>
		private global::Skipper.Agent.Core.AgentConversationItem MapTranscriptRecordToConversationItem(global::Skipper.Agent.DataAccess.TranscriptEventRecord record)
		{
			if (record == null)
			{
				return null;
			}
			switch (record.EventKind)
			{
			case global::Skipper.Agent.Core.TranscriptEventKind.Clear:
				return MapClearTranscriptRecord(record);
			case global::Skipper.Agent.Core.TranscriptEventKind.User:
				return MapUserTranscriptRecord(record);
			case global::Skipper.Agent.Core.TranscriptEventKind.Assistant:
				return MapAssistantTranscriptRecord(record);
			case global::Skipper.Agent.Core.TranscriptEventKind.Tool:
				return MapToolTranscriptRecord(record);
			default:
				return null;
			}
		}

		/// <summary>
		/// The visible text is DisplayText, or ContentText when DisplayText is blank. If the
		/// payload parses as an action selection, a non-blank action label replaces that text, and
		/// the whole payload JSON is kept as the hidden instruction. Null is returned only when
		/// both the text and the instruction are blank.
		/// </summary>
		private global::Skipper.Agent.Core.AgentConversationItem MapUserTranscriptRecord(global::Skipper.Agent.DataAccess.TranscriptEventRecord record)
		{
			if (record == null)
			{
				return null;
			}
			string text = (string.IsNullOrWhiteSpace(record.DisplayText) ? record.ContentText : record.DisplayText);
			string userHiddenInstruction = null;
			if (global::Skipper.Agent.Core.UserConversationPayload.TryParseActionSelection(record.PayloadJson, out var payload))
			{
				if (!string.IsNullOrWhiteSpace(payload.ActionLabel))
				{
					text = payload.ActionLabel;
				}
				userHiddenInstruction = record.PayloadJson;
			}
			if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(userHiddenInstruction))
			{
				return null;
			}
			return new global::Skipper.Agent.Core.AgentConversationItem
			{
				TranscriptEventId = record.TranscriptEventId,
				Kind = global::Skipper.Agent.Core.AgentConversationItemKind.UserMessage,
				VisibleText = text,
				UserHiddenInstruction = userHiddenInstruction
			};
		}

		/// <summary>
		/// Static because it serves both the live clear path and transcript replay.
		/// </summary>
		private static global::Skipper.Agent.Core.AgentConversationItem MapClearTranscriptRecord(global::Skipper.Agent.DataAccess.TranscriptEventRecord record)
		{
			if (record == null)
			{
				return null;
			}
			string text = BuildBoundaryVisibleText(record.DisplayText, record.ContentText);
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			return new global::Skipper.Agent.Core.AgentConversationItem
			{
				TranscriptEventId = record.TranscriptEventId,
				Kind = global::Skipper.Agent.Core.AgentConversationItemKind.Boundary,
				VisibleText = text
			};
		}

		/// <summary>
		/// A payload that parses is used directly, with the record's event id copied onto it. If
		/// there is no payload or parsing fails, with a warning logged in that case, the display
		/// text or content text becomes a plain final-answer item, and blank text gives null.
		/// </summary>
		private global::Skipper.Agent.Core.AgentConversationItem MapAssistantTranscriptRecord(global::Skipper.Agent.DataAccess.TranscriptEventRecord record)
		{
			string text;
			if (!string.IsNullOrWhiteSpace(record.PayloadJson))
			{
				Skipper.Agent.Core.AgentTurnParseResult agentTurnParseResult = agentTurnResponseParser.ParsePersistedTranscriptPayload(record.PayloadJson);
				if (((agentTurnParseResult != null) ? agentTurnParseResult.Response : null) != null)
				{
					agentTurnParseResult.Response.TranscriptEventId = record.TranscriptEventId;
					return agentTurnParseResult.Response;
				}
				Skipper.Agent.AddIn.Utils.API.Logger?.Warn("Failed to parse persisted assistant payload for transcript replay. TranscriptEventId={0}, Error={1}.", record.TranscriptEventId, agentTurnParseResult?.ErrorMessage ?? "Unknown parse error.");
			}
			text = (string.IsNullOrWhiteSpace(record.DisplayText) ? record.ContentText : record.DisplayText);
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			return new global::Skipper.Agent.Core.AgentConversationItem
			{
				TranscriptEventId = record.TranscriptEventId,
				Kind = global::Skipper.Agent.Core.AgentConversationItemKind.AssistantResponse,
				AssistantKind = global::Skipper.Agent.Core.AgentTurnKind.FinalAnswer,
				VisibleText = text
			};
		}

		/// <summary>
		/// A "tool_calls" payload is parsed by the turn parser. A "tool_results" payload supplies
		/// its result list directly. Deserialization errors are logged. When no payload item is
		/// produced, including a tool_calls parse that returns no response, the display or content
		/// text is wrapped as a single successful tool result.
		/// </summary>
		private global::Skipper.Agent.Core.AgentConversationItem MapToolTranscriptRecord(global::Skipper.Agent.DataAccess.TranscriptEventRecord record)
		{
			if (!string.IsNullOrWhiteSpace(record?.PayloadJson))
			{
				try
				{
					SerializedToolTranscriptPayload serializedToolTranscriptPayload = global::Skipper.Agent.Core.JsonSerialization.Deserialize<SerializedToolTranscriptPayload>(record.PayloadJson);
					if (string.Equals(serializedToolTranscriptPayload?.kind, "tool_calls", StringComparison.OrdinalIgnoreCase))
					{
						Skipper.Agent.Core.AgentTurnParseResult agentTurnParseResult = agentTurnResponseParser.ParsePersistedTranscriptPayload(record.PayloadJson);
						if (((agentTurnParseResult != null) ? agentTurnParseResult.Response : null) != null)
						{
							agentTurnParseResult.Response.TranscriptEventId = record.TranscriptEventId;
							return agentTurnParseResult.Response;
						}
					}
					if (string.Equals(serializedToolTranscriptPayload?.kind, "tool_results", StringComparison.OrdinalIgnoreCase))
					{
						return new global::Skipper.Agent.Core.AgentConversationItem
						{
							TranscriptEventId = record.TranscriptEventId,
							Kind = global::Skipper.Agent.Core.AgentConversationItemKind.ToolResults,
							ToolResults = serializedToolTranscriptPayload.tool_results
						};
					}
				}
				catch (Exception ex)
				{
					global::Skipper.Agent.AddIn.Utils.API.Logger?.Error(ex, "Failed to parse persisted tool payload for transcript replay.");
				}
			}
			string text = (string.IsNullOrWhiteSpace(record?.DisplayText) ? record?.ContentText : record.DisplayText);
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			return new global::Skipper.Agent.Core.AgentConversationItem
			{
				TranscriptEventId = record.TranscriptEventId,
				Kind = global::Skipper.Agent.Core.AgentConversationItemKind.ToolResults,
				ToolResults = new global::Skipper.Agent.Core.AgentToolResult[1]
				{
					new global::Skipper.Agent.Core.AgentToolResult
					{
						Success = true,
						ResultSummary = text
					}
				}
			};
		}

		/// <summary>
		/// Reads only the kind and, for results, the tool result list from a persisted tool
		/// payload; for tool calls, the full JSON still goes to the turn parser.
		/// </summary>
		private sealed class SerializedToolTranscriptPayload
		{
			public string kind { get; set; }

			public List<Skipper.Agent.Core.AgentToolResult> tool_results { get; set; }
		}

		private sealed class CurrentWindowMessageIdentity
		{
			public string EntryId { get; set; }

			public string SearchKeyHex { get; set; }
		}

		private sealed partial class ComposeInspectorSessionState
		{
			/// <summary>
			/// The lists are get-only, so the instances are never replaced and callers change them
			/// in place. The inspector handle is fixed at construction.
			/// </summary>
			public List<Skipper.Agent.Core.AgentConversationItem> SeedConversationItems { get; } = new List<Skipper.Agent.Core.AgentConversationItem>();

			public List<long> SeedTranscriptEventIds { get; } = new List<long>();

			public List<Skipper.Agent.Core.AgentConversationItem> ConversationItems { get; } = new List<Skipper.Agent.Core.AgentConversationItem>();

			public List<long> TranscriptEventIds { get; } = new List<long>();

			public nint InspectorHandle { get; }

			public ComposeInspectorSessionState(nint inspectorHandle)
			{
				InspectorHandle = inspectorHandle;
			}
		}

		/// <summary>
		/// Returns a completed task for a null pane or item, so callers can await without checking
		/// first.
		/// </summary>
		private static Task AppendConversationItemToPaneAsync(BrowserTaskPaneControl source, global::Skipper.Agent.Core.AgentConversationItem conversationItem)
		{
			if (source == null || conversationItem == null)
			{
				return Task.CompletedTask;
			}
			return source.AppendConversationItemAsync(conversationItem);
		}

		/// <summary>
		/// Only runtime-callable wrappers are released; null and plain .NET objects pass through
		/// unchanged. Marshal.ReleaseComObject lowers the wrapper's reference count by one.
		/// </summary>
		private static void ReleaseComObject(object value)
		{
			if (value != null && Marshal.IsComObject(value))
			{
				Marshal.ReleaseComObject(value);
			}
		}

		/// <summary>
		/// Both parts are trimmed and blanks become null. Title "A" with body "B" gives "A", a
		/// blank line, then "B". Equal title and body give "A" once. A blank title gives the body,
		/// which may be null, and MapClearTranscriptRecord turns that into no item.
		/// </summary>
		private static string BuildBoundaryVisibleText(string title, string body)
		{
			string trimmedTitle = (string.IsNullOrWhiteSpace(title) ? null : title.Trim());
			string trimmedBody = (string.IsNullOrWhiteSpace(body) ? null : body.Trim());
			if (string.IsNullOrWhiteSpace(trimmedTitle))
			{
				return trimmedBody;
			}
			if (!string.IsNullOrWhiteSpace(trimmedBody) && !string.Equals(trimmedTitle, trimmedBody, StringComparison.Ordinal))
			{
				return trimmedTitle + Environment.NewLine + Environment.NewLine + trimmedBody;
			}
			return trimmedTitle;
		}

		/// <summary>
		/// Never returns null: a null command, a blank key, a missing parameter or a null value
		/// each give an empty string.
		/// </summary>
		private static string GetCommandParameter(global::Skipper.Agent.Core.AddinCommand command, string key)
		{
			if (command == null || string.IsNullOrWhiteSpace(key))
			{
				return string.Empty;
			}
			if (!command.Parameters.TryGetValue(key, out var value))
			{
				return string.Empty;
			}
			return value ?? string.Empty;
		}

		/// <summary>
		/// Case-insensitive and trimmed; empty or unknown names give OK.
		/// </summary>
		private static MessageBoxButtons ParseMessageBoxButtons(string value)
		{
			switch ((value ?? string.Empty).Trim().ToLowerInvariant())
			{
			case "abortretryignore":
				return MessageBoxButtons.AbortRetryIgnore;
			case "okcancel":
				return MessageBoxButtons.OKCancel;
			case "retrycancel":
				return MessageBoxButtons.RetryCancel;
			case "yesno":
				return MessageBoxButtons.YesNo;
			case "yesnocancel":
				return MessageBoxButtons.YesNoCancel;
			default:
				return MessageBoxButtons.OK;
			}
		}

		/// <summary>
		/// Several aliases map to one icon: "info", "information" and "asterisk" give Asterisk, and
		/// "stop", "error" and "hand" give Hand. Unknown names give None.
		/// </summary>
		private static MessageBoxIcon ParseMessageBoxIcon(string value)
		{
			switch ((value ?? string.Empty).Trim().ToLowerInvariant())
			{
			case "asterisk":
			case "information":
			case "info":
				return MessageBoxIcon.Asterisk;
			case "hand":
			case "stop":
			case "error":
				return MessageBoxIcon.Hand;
			case "exclamation":
			case "warning":
				return MessageBoxIcon.Exclamation;
			case "question":
				return MessageBoxIcon.Question;
			default:
				return MessageBoxIcon.None;
			}
		}

		/// <summary>
		/// Only "button2" and "button3" are recognised; any other value keeps the first button as
		/// the default.
		/// </summary>
		private static MessageBoxDefaultButton ParseMessageBoxDefaultButton(string value)
		{
			switch ((value ?? string.Empty).Trim().ToLowerInvariant())
			{
			case "button2":
				return MessageBoxDefaultButton.Button2;
			case "button3":
				return MessageBoxDefaultButton.Button3;
			default:
				return MessageBoxDefaultButton.Button1;
			}
		}

		/// <summary>
		/// Flag names may be separated by ',', '|' or ';' and are combined with OR, for example
		/// "RightAlign | rtlreading" gives RightAlign plus RtlReading. Unknown names are skipped,
		/// so "bogus" gives no options.
		/// </summary>
		private static MessageBoxOptions ParseMessageBoxOptions(string value)
		{
			MessageBoxOptions result = (MessageBoxOptions)0;
			if (string.IsNullOrWhiteSpace(value))
			{
				return result;
			}
			string[] flagNames = value.Split(new char[3] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string flagName in flagNames)
			{
				switch (flagName.Trim().ToLowerInvariant())
				{
				case "defaultdesktoponly":
					result |= MessageBoxOptions.DefaultDesktopOnly;
					break;
				case "rightalign":
					result |= MessageBoxOptions.RightAlign;
					break;
				case "rtlreading":
					result |= MessageBoxOptions.RtlReading;
					break;
				case "servicenotification":
					result |= MessageBoxOptions.ServiceNotification;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// The script side gets lowercase names. None, and any result not listed, gives "none".
		/// </summary>
		private static string ToClientDialogResult(DialogResult dialogResult)
		{
			switch (dialogResult)
			{
			case DialogResult.Abort:
				return "abort";
			case DialogResult.Cancel:
				return "cancel";
			case DialogResult.Ignore:
				return "ignore";
			case DialogResult.No:
				return "no";
			case DialogResult.OK:
				return "ok";
			case DialogResult.Retry:
				return "retry";
			case DialogResult.Yes:
				return "yes";
			default:
				return "none";
			}
		}

		/// <summary>
		/// WinForms MessageBox.Show throws when an owner is passed with DefaultDesktopOnly or
		/// ServiceNotification, so those options, a null wrapper or a zero handle all take the
		/// unowned overload.
		/// </summary>
		private static DialogResult ShowPromptMessageBox(WindowTaskPaneWrapper wrapper, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options)
		{
			string messageText = text ?? string.Empty;
			string captionText = caption ?? string.Empty;
			if (wrapper == null || !(wrapper.WindowHandle != IntPtr.Zero) || (options & MessageBoxOptions.DefaultDesktopOnly) != 0 || (options & MessageBoxOptions.ServiceNotification) != 0)
			{
				return MessageBox.Show(messageText, captionText, buttons, icon, defaultButton, options);
			}
			using NativeWindowWrapper owner = new NativeWindowWrapper(wrapper.WindowHandle);
			return MessageBox.Show(owner, messageText, captionText, buttons, icon, defaultButton, options);
		}

		/// <summary>
		/// A missing stored value falls back to DefaultComposerHeight. Both stored and default
		/// values are clamped, so callers always get a value within range.
		/// </summary>
		private int ReadComposerHeight()
		{
			int? storedHeight = global::Skipper.Agent.DataAccess.PropertyStore.GetInt32(global::Skipper.Agent.AddIn.Utils.API.DatabasePath, "Ui.ComposerHeight");
			return ClampComposerHeight(storedHeight ?? DefaultComposerHeight);
		}

		/// <summary>
		/// Applies the upper limit first, then the lower one, so a value above MaxComposerHeight
		/// becomes MaxComposerHeight and one below MinComposerHeight becomes MinComposerHeight.
		/// </summary>
		private static int ClampComposerHeight(int composerHeight)
		{
			return Math.Max(MinComposerHeight, Math.Min(MaxComposerHeight, composerHeight));
		}

		/// <summary>
		/// Uses the same fallback-then-clamp rule as ReadComposerHeight, with the task-pane width
		/// limits.
		/// </summary>
		private int ReadTaskPaneWidth()
		{
			int? storedWidth = global::Skipper.Agent.DataAccess.PropertyStore.GetInt32(global::Skipper.Agent.AddIn.Utils.API.DatabasePath, "Ui.TaskPaneWidth");
			return ClampTaskPaneWidth(storedWidth ?? DefaultTaskPaneWidth);
		}

		/// <summary>
		/// A width above MaxTaskPaneWidth becomes MaxTaskPaneWidth, and one below MinTaskPaneWidth
		/// becomes MinTaskPaneWidth.
		/// </summary>
		private static int ClampTaskPaneWidth(int width)
		{
			return Math.Max(MinTaskPaneWidth, Math.Min(MaxTaskPaneWidth, width));
		}
	}
}
