/*
 * A modal editor for one workflow definition. The left side is a browser control that shows the
 * authoring chat, and the right side holds the name, the trigger and read-only panels that display
 * the current compilation. TryEdit edits a clone. Each chat instruction goes to
 * WorkflowAuthoringChatService, its response is stored in the definition's authoring state, and
 * RefreshEditorSurfaceAsync then rebuilds both the WinForms panels and the browser's view state
 * from the effective compilation. Connection and dictation events from API are marshalled to the
 * UI thread and trigger the same refresh. The caller receives the edited definition only when the
 * dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Skipper.Agent.AddIn.Images;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;
using Skipper.Agent.Localization;
using Skipper.Agent.Workflows;

namespace Skipper.Agent.AddIn.Forms
{
  /// <summary>
  /// The form owns workingDefinition for its whole lifetime. Every handler mutates that one object
  /// in place, so the object TryEdit clones on OK reflects every edit made through the dialog.
  /// </summary>
  internal sealed class WorkflowEditorForm : Form
  {
    /// <summary>
    /// Lower bounds for the split panes. EnsureSplitLayout raises them with Math.Max against its
    /// own floors (280 and 360), which gives effective minimums of 320 and 380.
    /// </summary>
    private const int MinimumLeftPanelWidth = 320;
    private const int MinimumRightPanelWidth = 380;
    /// <summary>
    /// Width the chat pane gets when the split is first laid out or reset, clamped by the available
    /// width in EnsureSplitLayout.
    /// </summary>
    private const int PreferredRightPanelWidth = 430;

    private readonly LocalizationCatalog localizationCatalog;
    /// <summary>
    /// The clone being edited. It is readonly, so a built-in restore copies the restored values
    /// into it instead of replacing it.
    /// </summary>
    private readonly WorkflowDefinition workingDefinition;
    /// <summary>
    /// Captured once in the constructor. It identifies this window to the browser control and to
    /// API dictation routing, and dictation text is accepted only when its target handle matches.
    /// </summary>
    private readonly nint workflowWindowHandle;
    private readonly BrowserWorkflowEditorControl browserControl;
    private readonly WorkflowAuthoringChatService authoringChatService;
    /// <summary>
    /// Snapshot taken by the last refresh. BuildAssistantStatusText and the machine-instructions
    /// button read it, so it can lag behind the definition until the next refresh.
    /// </summary>
    private WorkflowEditorCompilation currentCompilation;
    /// <summary>
    /// Set while SelectCurrentTrigger changes SelectedIndex programmatically, so the resulting
    /// SelectedIndexChanged does not discard the stored compilation.
    /// </summary>
    private bool suppressTriggerSelectionChanged;
    /// <summary>
    /// False until EnsureSplitLayout has applied the preferred right width once. After that,
    /// resizes keep the user's splitter position unless the chat pane falls below its minimum.
    /// </summary>
    private bool splitLayoutInitialized;
    /// <summary>
    /// True while an authoring request is in flight. It disables OK and restore and marks the
    /// browser view busy.
    /// </summary>
    private bool isApplyingInstruction;
    /// <summary>
    /// Dictated text that should replace the browser's pending instruction. It is sent once in the
    /// next view state and then cleared.
    /// </summary>
    private string pendingInstructionOverride;
    /// <summary>
    /// An assistant message shown at the end of the chat but never added to the stored
    /// conversation, used for errors and cancellation notices. The variant travels with it to the
    /// browser.
    /// </summary>
    private string transientAssistantMessageMarkdown;
    private string transientAssistantMessageVariant;
    /// <summary>
    /// Cancels the in-flight authoring request when the form closes. It is null when no request is
    /// running.
    /// </summary>
    private CancellationTokenSource activeSendCancellationSource;

    private IContainer components;
    private TableLayoutPanel layoutRoot;
    private SplitContainer splitMain;
    private Panel panelBrowserHost;
    private TableLayoutPanel layoutRight;
    private Label labelWorkflowNameCaption;
    private TextBox txtWorkflowName;
    private Label labelTriggerCaption;
    private ComboBox cmbWorkflowTrigger;
    private Label labelStatusCaption;
    private FlowLayoutPanel panelStatusRow;
    private Panel panelStatusIndicator;
    private Label labelStatusValue;
    private Button btnViewMachineInstructions;
    private Panel panelSectionsHost;
    private TableLayoutPanel layoutSections;
    private Label labelScopeCaption;
    private TextBox txtScope;
    private Label labelDecisionRulesCaption;
    private TextBox txtDecisionRules;
    private Label labelAllowedActionsCaption;
    private TextBox txtAllowedActions;
    private Label labelFallbacksCaption;
    private TextBox txtFallbacks;
    private Label labelOpenQuestionsCaption;
    private TextBox txtOpenQuestions;
    private TableLayoutPanel panelBottomButtons;
    private ToolTip toolTipButtons;
    private Button btnRestoreBuiltIn;
    private Button btnOk;
    private Button btnCancel;

    /// <summary>
    /// The order matters. Controls must exist before localization and trigger setup, and reading
    /// Handle forces the window handle to be created so that it can be passed to the browser
    /// control. The trigger is selected with change events suppressed before the first refresh
    /// builds the initial view.
    /// </summary>
    private WorkflowEditorForm(LocalizationCatalog localizationCatalog, WorkflowDefinition definition)
    {
      this.localizationCatalog = localizationCatalog ?? LocalizationCatalog.CreateDefault();
      // A null definition starts a blank workflow. Otherwise the editor works on the clone, so the
      // caller's object is left alone while the dialog is open.
      this.workingDefinition = definition?.Clone() ?? new WorkflowDefinition();
      this.authoringChatService = new WorkflowAuthoringChatService();
      this.InitializeComponent();
      AddInImageCatalog.ApplyWindowIcon(this);
      this.workflowWindowHandle = this.Handle;
      this.ApplyLocalization();
      this.InitializeTriggerChoices();
      this.txtWorkflowName.Text = this.GetEditableWorkflowName(this.workingDefinition);

      var htmlProvider = new WorkflowEditorHtmlProvider(
        this.localizationCatalog,
        () => CultureInfo.CurrentUICulture.Name);
      this.browserControl = new BrowserWorkflowEditorControl(htmlProvider, workflowWindowHandle)
      {
        Dock = DockStyle.Fill
      };
      this.browserControl.CommandRequested += this.OnBrowserCommandRequested;
      this.panelBrowserHost.Controls.Add(this.browserControl);
      this.browserControl.EnsureContentLoaded();

      API.ConnectionStateChanged += this.OnConnectionStateChanged;
      API.DictationStateChanged += this.OnDictationStateChanged;
      API.DictationTextAvailable += this.OnDictationTextAvailable;
      this.splitMain.SizeChanged += this.OnSplitMainSizeChanged;

      this.SelectCurrentTrigger();
      // This call is not awaited. The first view state is pushed asynchronously, and the
      // instruction box receives focus.
      this.RefreshEditorSurfaceAsync(focusPendingInstruction: true);
    }

    /// <summary>
    /// Shows the editor modally. It returns true and a clone of the edited definition on OK, and
    /// otherwise returns false with a clone of the original (null if the original was null). The
    /// owner is used only when it has a real window handle, which avoids parenting to an invalid
    /// window.
    /// </summary>
    public static bool TryEdit(
      IWin32Window owner,
      LocalizationCatalog localizationCatalog,
      WorkflowDefinition definition,
      out WorkflowDefinition editedDefinition)
    {
      using var form = new WorkflowEditorForm(localizationCatalog, definition);
      var result = owner != null && owner.Handle != IntPtr.Zero
        ? form.ShowDialog(owner)
        : form.ShowDialog();
      editedDefinition = result == DialogResult.OK
        ? form.workingDefinition.Clone()
        : definition?.Clone();
      return result == DialogResult.OK;
    }

    /// <summary>
    /// Replaces the designer's placeholder captions with catalog strings. GetString falls back to
    /// the key itself when a lookup returns null.
    /// </summary>
    private void ApplyLocalization()
    {
      this.Text = this.GetString("Options.Workflows.Editor.Title");
      this.labelWorkflowNameCaption.Text = this.GetString("Options.Workflows.NameColumn");
      this.labelTriggerCaption.Text = this.GetString("Options.Workflows.TriggerColumn");
      this.labelStatusCaption.Text = this.GetString("Options.Workflows.Editor.StatusLabel");
      this.labelScopeCaption.Text = this.GetString("Options.Workflows.Editor.ScopeLabel");
      this.labelDecisionRulesCaption.Text = this.GetString("Options.Workflows.Editor.DecisionRulesLabel");
      this.labelAllowedActionsCaption.Text = this.GetString("Options.Workflows.Editor.AllowedActionsLabel");
      this.labelFallbacksCaption.Text = this.GetString("Options.Workflows.Editor.FallbacksLabel");
      this.labelOpenQuestionsCaption.Text = this.GetString("Options.Workflows.Editor.OpenQuestionsLabel");
      this.btnRestoreBuiltIn.Text = this.GetString("Options.Workflows.Editor.RestoreBuiltIn");
      this.toolTipButtons.SetToolTip(
        this.btnRestoreBuiltIn,
        this.GetString("Options.Workflows.RestoreTooltip"));
      this.btnViewMachineInstructions.Text = this.GetString("Options.Workflows.Editor.ViewMachineInstructions");
      this.btnOk.Text = this.GetString("Options.Button.Ok");
      this.btnCancel.Text = this.GetString("Options.Button.Cancel");
    }

    /// <summary>
    /// The combo box shows each TriggerChoice through its ToString, so the localized label is what
    /// the user sees while TriggerKind is what gets stored.
    /// </summary>
    private void InitializeTriggerChoices()
    {
      this.cmbWorkflowTrigger.Items.Clear();
      this.cmbWorkflowTrigger.Items.Add(new TriggerChoice(
        WorkflowTriggerKind.ReceivedMessage,
        this.GetTriggerLabel(WorkflowTriggerKind.ReceivedMessage)));
      this.cmbWorkflowTrigger.Items.Add(new TriggerChoice(
        WorkflowTriggerKind.SentMessage,
        this.GetTriggerLabel(WorkflowTriggerKind.SentMessage)));
      this.cmbWorkflowTrigger.Items.Add(new TriggerChoice(
        WorkflowTriggerKind.Timer,
        this.GetTriggerLabel(WorkflowTriggerKind.Timer)));
    }

    /// <summary>
    /// Selects the entry matching the definition's trigger kind, or the first entry when none
    /// matches. The try/finally makes sure the suppress flag is reset even after the early return.
    /// </summary>
    private void SelectCurrentTrigger()
    {
      this.suppressTriggerSelectionChanged = true;
      try
      {
        for (var index = 0; index < this.cmbWorkflowTrigger.Items.Count; index++)
        {
          if (this.cmbWorkflowTrigger.Items[index] is TriggerChoice choice
            && choice.TriggerKind == this.workingDefinition.TriggerKind)
          {
            this.cmbWorkflowTrigger.SelectedIndex = index;
            return;
          }
        }

        if (this.cmbWorkflowTrigger.Items.Count > 0)
        {
          this.cmbWorkflowTrigger.SelectedIndex = 0;
        }
      }
      finally
      {
        this.suppressTriggerSelectionChanged = false;
      }
    }

    /// <summary>
    /// An async void event handler for verbs raised by the browser page. Unknown verbs and null
    /// commands are ignored. Dictation start and stop are posted through the add-in's UI-thread
    /// queue with this window's handle, and the results return through the API dictation events.
    /// </summary>
    private async void OnBrowserCommandRequested(
      BrowserWorkflowEditorControl sender,
      AddinCommand command)
    {
      if (command == null)
      {
        return;
      }

      switch (command.Verb)
      {
        case "workflow-send-message":
          await this.ApplyInstructionAsync();
          break;
        case "workflow-clear-conversation":
          this.ClearConversation();
          await this.RefreshEditorSurfaceAsync(focusPendingInstruction: true);
          break;
        case "show-last-prompt":
          this.ShowLastPromptSnapshot();
          break;
        case "start-dictation":
          if (Globals.ThisAddIn != null)
          {
            Globals.ThisAddIn.PostToUiThread(
              () => Globals.ThisAddIn.StartDictationAsync(this.workflowWindowHandle),
              "StartDictationFromWorkflowEditor");
          }
          break;
        case "stop-dictation":
          if (Globals.ThisAddIn != null)
          {
            Globals.ThisAddIn.PostToUiThread(
              () => Globals.ThisAddIn.StopDictationAsync(),
              "StopDictationFromWorkflowEditor");
          }
          break;
      }
    }

    /// <summary>
    /// Sends the browser's pending instruction to the authoring service. The user message is added
    /// to history and the input is cleared before the request, so the message stays visible even if
    /// the request fails or is canceled. On success, the response's compilation and reply are
    /// stored. On failure, only a transient message is shown. The finally block always clears the
    /// busy state and refreshes.
    /// </summary>
    private async Task ApplyInstructionAsync()
    {
      if (this.isApplyingInstruction)
      {
        return;
      }

      // The busy flag is set before the instruction is read, so a send that arrives meanwhile is
      // ignored, and OK and restore are disabled while the request runs.
      this.isApplyingInstruction = true;
      var pendingInstruction = await this.browserControl.GetPendingInstructionAsync()
        .ConfigureAwait(true);
      // Blank input ends the call without a refresh, after releasing the busy flag that was set
      // above.
      var instruction = this.NormalizeText(pendingInstruction);
      if (string.IsNullOrWhiteSpace(instruction))
      {
        this.isApplyingInstruction = false;
        return;
      }

      this.ClearTransientAssistantMessage();
      this.AppendVisibleUserMessage(instruction);
      await this.RefreshEditorSurfaceAsync(clearPendingInstruction: true, focusPendingInstruction: false);
      // Disposes any leftover source before creating a new one. OnFormClosed cancels through this
      // field.
      this.activeSendCancellationSource?.Dispose();
      this.activeSendCancellationSource = new CancellationTokenSource();
      try
      {
        // The service receives the working definition and a fresh effective compilation, which is
        // either a clone of the stored one or a new compile.
        var result = await this.authoringChatService.SendMessageAsync(
          this.workingDefinition,
          this.GetEffectiveCompilation(),
          instruction,
          this.activeSendCancellationSource.Token).ConfigureAwait(true);
        if (result.IsSuccess)
        {
          this.ApplyAuthoringResponse(result.Response);
          this.ClearTransientAssistantMessage();
        }
        else
        {
          this.SetTransientAssistantMessage(result.ErrorMarkdown, "error");
        }
      }
      catch (OperationCanceledException)
      {
        this.SetTransientAssistantMessage(
          this.GetString("Options.Workflows.Editor.RequestCanceledMessage"),
          "status");
      }
      catch (Exception exception)
      {
        API.Logger?.Error(exception, "Workflow editor authoring request failed.");
        this.SetTransientAssistantMessage(
          this.GetString("Options.Workflows.Editor.RequestFailedError"),
          "error");
      }
      finally
      {
        this.isApplyingInstruction = false;
        this.activeSendCancellationSource?.Dispose();
        this.activeSendCancellationSource = null;
        await this.RefreshEditorSurfaceAsync(focusPendingInstruction: true);
      }
    }

    /// <summary>
    /// A user-driven trigger change. It updates the definition and drops the stored compilation, so
    /// the next GetEffectiveCompilation recompiles the definition for the new trigger.
    /// </summary>
    private async void OnTriggerSelectionChanged(object sender, EventArgs e)
    {
      if (this.suppressTriggerSelectionChanged)
      {
        return;
      }

      if (this.cmbWorkflowTrigger.SelectedItem is not TriggerChoice choice)
      {
        return;
      }

      this.workingDefinition.TriggerKind = choice.TriggerKind;
      this.GetAuthoringState().CurrentCompilation = null;
      await this.RefreshEditorSurfaceAsync();
    }

    /// <summary>
    /// The single place where the screen is synchronized with state. It recomputes the compilation,
    /// updates the WinForms controls, then builds a WorkflowEditorViewState for the browser. OK is
    /// enabled only when the compilation is Ready and no request is running, and CanSave mirrors
    /// that rule for the page.
    /// </summary>
    private async Task RefreshEditorSurfaceAsync(
      bool clearPendingInstruction = false,
      bool focusPendingInstruction = false)
    {
      this.currentCompilation = this.GetEffectiveCompilation();
      var canRestoreBuiltIn = this.CanRestoreBuiltInDefinition();

      this.btnOk.Enabled = !this.isApplyingInstruction
        && this.currentCompilation.Readiness == WorkflowEditorReadiness.Ready;
      this.btnRestoreBuiltIn.Enabled = !this.isApplyingInstruction && canRestoreBuiltIn;
      // The restore button is hidden entirely for definitions that have no built-in to restore.
      // While a request runs, it is only disabled.
      this.btnRestoreBuiltIn.Visible = canRestoreBuiltIn;
      this.btnViewMachineInstructions.Enabled = !string.IsNullOrWhiteSpace(this.currentCompilation.MachineInstructions);
      this.labelStatusValue.Text = this.GetReadinessLabel(this.currentCompilation.Readiness);
      this.labelStatusValue.ForeColor = this.GetReadinessColor(this.currentCompilation.Readiness);
      this.panelStatusIndicator.BackColor = this.GetReadinessColor(this.currentCompilation.Readiness);
      this.txtScope.Text = this.currentCompilation.ScopeText ?? string.Empty;
      this.txtDecisionRules.Text = this.currentCompilation.DecisionRulesText ?? string.Empty;
      this.txtAllowedActions.Text = this.currentCompilation.AllowedActionsText ?? string.Empty;
      this.txtFallbacks.Text = this.currentCompilation.FallbacksText ?? string.Empty;
      this.txtOpenQuestions.Text = this.BuildOpenQuestionsText(this.currentCompilation);

      var state = new WorkflowEditorViewState
      {
        WorkflowName = this.txtWorkflowName.Text ?? string.Empty,
        StatusLabel = this.GetReadinessLabel(this.currentCompilation.Readiness),
        StatusTone = this.GetReadinessTone(this.currentCompilation.Readiness),
        StatusMessage = this.NormalizeText(this.currentCompilation.StatusMessage)
          ?? this.GetReadinessMessage(this.currentCompilation.Readiness),
        CanSave = !this.isApplyingInstruction
          && this.currentCompilation.Readiness == WorkflowEditorReadiness.Ready,
        CanClearConversation = this.HasVisibleConversationHistory(),
        IsBusy = this.isApplyingInstruction,
        ClearPendingInstruction = clearPendingInstruction,
        FocusPendingInstruction = focusPendingInstruction,
        ReplacePendingInstructionText = this.pendingInstructionOverride != null,
        PendingInstructionText = this.pendingInstructionOverride ?? string.Empty,
        SupportsMicrophone = API.CurrentConnectionState?.SupportsMicrophone == true,
        DictationBusyElsewhere = API.IsDictationActiveElsewhere(this.workflowWindowHandle),
        DictationState = this.ToClientDictationState(API.GetDictationStateForWindow(this.workflowWindowHandle)),
        ConversationMessages = this.BuildConversationMessages()
      };

      await this.browserControl.SetEditorStateAsync(state).ConfigureAwait(true);
      // The override is cleared only after the browser has received it. This keeps a dictated text
      // from being applied twice on later refreshes.
      if (state.ReplacePendingInstructionText)
      {
        this.pendingInstructionOverride = null;
      }
    }

    /// <summary>
    /// Maps stored conversation entries to browser messages. Any role other than "assistant"
    /// (compared case-insensitively) is shown as the user. User text is sent as plain Text, and
    /// assistant Markdown is converted to Html. Entries with blank Markdown are skipped. An empty
    /// history shows a single assistant status message instead. A transient message, when present,
    /// is always appended last.
    /// </summary>
    private List<WorkflowEditorConversationMessage> BuildConversationMessages()
    {
      var result = new List<WorkflowEditorConversationMessage>();
      var entries = this.workingDefinition.AuthoringState?.ConversationEntries;
      if (entries != null && entries.Count > 0)
      {
        for (var index = 0; index < entries.Count; index++)
        {
          var entry = entries[index];
          if (entry == null || string.IsNullOrWhiteSpace(entry.Markdown))
          {
            continue;
          }

          result.Add(new WorkflowEditorConversationMessage
          {
            Role = string.Equals(entry.Role, "assistant", StringComparison.OrdinalIgnoreCase)
              ? "assistant"
              : "user",
            Author = string.Equals(entry.Role, "assistant", StringComparison.OrdinalIgnoreCase)
              ? this.GetString("App.Name")
              : this.GetString("Options.Workflows.Editor.UserLabel"),
            Text = string.Equals(entry.Role, "assistant", StringComparison.OrdinalIgnoreCase)
              ? null
              : entry.Markdown,
            Html = string.Equals(entry.Role, "assistant", StringComparison.OrdinalIgnoreCase)
              ? MarkdownHtmlFragmentConverter.Convert(entry.Markdown)
              : null,
            Variant = entry.Variant
          });
        }
      }
      else
      {
        result.Add(new WorkflowEditorConversationMessage
        {
          Role = "assistant",
          Author = this.GetString("App.Name"),
          Html = MarkdownHtmlFragmentConverter.Convert(this.BuildAssistantStatusText())
        });
      }

      if (!string.IsNullOrWhiteSpace(this.transientAssistantMessageMarkdown))
      {
        result.Add(new WorkflowEditorConversationMessage
        {
          Role = "assistant",
          Author = this.GetString("App.Name"),
          Html = MarkdownHtmlFragmentConverter.Convert(this.transientAssistantMessageMarkdown),
          Variant = this.transientAssistantMessageVariant
        });
      }

      return result;
    }

    /// <summary>
    /// Builds Markdown for the placeholder assistant message. For example, with a null
    /// StatusMessage, NeedsReview readiness and OpenQuestionTexts ["A", "B"], the result is the
    /// NeedsReview message, a blank line, "- A" and "- B". Free-text questions take precedence over
    /// the enum questions, and TrimEnd removes the final newline.
    /// </summary>
    private string BuildAssistantStatusText()
    {
      // Before the first refresh has set currentCompilation, the initial greeting is used instead.
      if (this.currentCompilation == null)
      {
        return this.GetString("Options.Workflows.Editor.AssistantInitialMessage");
      }

      var result = new StringBuilder();
      result.AppendLine(
        this.NormalizeText(this.currentCompilation.StatusMessage)
          ?? this.GetReadinessMessage(this.currentCompilation.Readiness));

      if (this.currentCompilation.OpenQuestionTexts != null
        && this.currentCompilation.OpenQuestionTexts.Count > 0)
      {
        result.AppendLine();
        for (var index = 0; index < this.currentCompilation.OpenQuestionTexts.Count; index++)
        {
          result.Append("- ");
          result.AppendLine(this.currentCompilation.OpenQuestionTexts[index]);
        }
      }
      else if (this.currentCompilation.OpenQuestions != null
        && this.currentCompilation.OpenQuestions.Count > 0)
      {
        result.AppendLine();
        for (var index = 0; index < this.currentCompilation.OpenQuestions.Count; index++)
        {
          result.Append("- ");
          result.AppendLine(this.GetOpenQuestionLabel(this.currentCompilation.OpenQuestions[index]));
        }
      }

      return result.ToString().TrimEnd();
    }

    /// <summary>
    /// Text for the read-only open-questions panel. Free-text questions win, joined by blank lines.
    /// With no questions at all, the panel shows the ready message when the compilation is Ready
    /// and otherwise its status or readiness message. Enum questions are mapped to localized labels
    /// and separated by blank lines.
    /// </summary>
    private string BuildOpenQuestionsText(WorkflowEditorCompilation compilation)
    {
      if (compilation?.OpenQuestionTexts != null && compilation.OpenQuestionTexts.Count > 0)
      {
        return string.Join(
          Environment.NewLine + Environment.NewLine,
          compilation.OpenQuestionTexts);
      }

      if (compilation == null)
      {
        return this.GetString("Options.Workflows.Editor.ReadyMessage");
      }

      if (compilation.OpenQuestions == null || compilation.OpenQuestions.Count == 0)
      {
        if (compilation.Readiness == WorkflowEditorReadiness.Ready)
        {
          return this.GetString("Options.Workflows.Editor.ReadyMessage");
        }

        return this.NormalizeText(compilation.StatusMessage)
          ?? this.GetReadinessMessage(compilation.Readiness);
      }

      var result = new StringBuilder();
      for (var index = 0; index < compilation.OpenQuestions.Count; index++)
      {
        if (index > 0)
        {
          result.AppendLine();
          result.AppendLine();
        }

        result.Append(this.GetOpenQuestionLabel(compilation.OpenQuestions[index]));
      }

      return result.ToString();
    }

    /// <summary>
    /// Opens the compiled machine instructions in a read-only viewer. The button is enabled only
    /// when the last refresh found non-blank instructions.
    /// </summary>
    private void OnViewMachineInstructionsClicked(object sender, EventArgs e)
    {
      if (this.currentCompilation == null)
      {
        return;
      }

      LargeTextEditorForm.ShowReadOnly(
        this,
        this.GetString("Options.Workflows.Editor.PromptViewerTitle"),
        this.GetString("Options.Workflows.Editor.PromptViewerLabel"),
        this.currentCompilation.MachineInstructions,
        false);
    }

    /// <summary>
    /// Confirms and then replaces the working definition with its built-in version. The candidate
    /// carries the name currently typed, so the confirmation names what the user sees. The restored
    /// values are copied into workingDefinition, and the name box and trigger are then reloaded
    /// from it, which means the typed name is replaced by the restored one.
    /// </summary>
    private async void OnRestoreBuiltInClicked(object sender, EventArgs e)
    {
      if (this.isApplyingInstruction || !this.CanRestoreBuiltInDefinition())
      {
        return;
      }

      var candidateDefinition = this.workingDefinition.Clone();
      candidateDefinition.DisplayName = this.NormalizeEditedDisplayName(this.txtWorkflowName.Text);
      var confirmationResult = MessageBox.Show(
        this,
        string.Format(
          CultureInfo.CurrentCulture,
          this.GetString("Options.Workflows.RestoreConfirmBody"),
          this.GetEditableWorkflowName(candidateDefinition)),
        this.GetString("Options.Workflows.RestoreConfirmTitle"),
        MessageBoxButtons.YesNo,
        MessageBoxIcon.Warning,
        MessageBoxDefaultButton.Button2);
      if (confirmationResult != DialogResult.Yes)
      {
        return;
      }

      if (!WorkflowDefinitionStore.TryRestoreBuiltInDefinition(candidateDefinition, out var restoredDefinition)
        || restoredDefinition == null)
      {
        return;
      }

      this.CopyDefinition(this.workingDefinition, restoredDefinition);
      this.txtWorkflowName.Text = this.GetEditableWorkflowName(this.workingDefinition);
      this.SelectCurrentTrigger();
      this.ClearTransientAssistantMessage();
      await this.RefreshEditorSurfaceAsync(focusPendingInstruction: true);
    }

    /// <summary>
    /// Commits the typed name before closing. A blank name is stored as null, so
    /// GetEditableWorkflowName later shows the built-in or default name.
    /// </summary>
    private void OnOkClicked(object sender, EventArgs e)
    {
      this.workingDefinition.DisplayName = this.NormalizeEditedDisplayName(this.txtWorkflowName.Text);
      this.DialogResult = DialogResult.OK;
      this.Close();
    }

    /// <summary>
    /// Cancels any running request and detaches the API and splitter handlers, so the events stop
    /// calling into a closed form and the API's event lists no longer reference it.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
      this.activeSendCancellationSource?.Cancel();
      this.activeSendCancellationSource?.Dispose();
      this.activeSendCancellationSource = null;
      API.ConnectionStateChanged -= this.OnConnectionStateChanged;
      API.DictationStateChanged -= this.OnDictationStateChanged;
      API.DictationTextAvailable -= this.OnDictationTextAvailable;
      this.splitMain.SizeChanged -= this.OnSplitMainSizeChanged;
      base.OnFormClosed(e);
    }

    /// <summary>
    /// Runs after the form has its real size, forcing the preferred split once the window is
    /// visible.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);
      this.EnsureSplitLayout(forcePreferredWidth: true);
    }

    /// <summary>
    /// Ctrl+Alt+P opens the last workflow prompt snapshot from anywhere in the form. Returning true
    /// marks the key as handled.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      if (keyData == (Keys.Control | Keys.Alt | Keys.P))
      {
        this.ShowLastPromptSnapshot();
        return true;
      }

      return base.ProcessCmdKey(ref msg, keyData);
    }

    private string NormalizeEditedDisplayName(string value)
    {
      var normalized = this.NormalizeText(value);
      return string.IsNullOrWhiteSpace(normalized)
        ? null
        : normalized;
    }

    /// <summary>
    /// Chooses the name to show. A non-blank display name comes first. After that, two known
    /// built-in keys map to localized names, and anything else gets the generic new-workflow name.
    /// </summary>
    private string GetEditableWorkflowName(WorkflowDefinition definition)
    {
      if (!string.IsNullOrWhiteSpace(definition?.DisplayName))
      {
        return definition.DisplayName!;
      }

      if (definition != null
        && string.Equals(
          definition.BuiltInDefinitionKey,
          "incoming_categorize_messages",
          StringComparison.OrdinalIgnoreCase))
      {
        return this.GetString("Options.Workflows.CategorizeMessages.Name");
      }

      if (definition != null
        && string.Equals(
          definition.BuiltInDefinitionKey,
          "incoming_inline_reply_drafts",
          StringComparison.OrdinalIgnoreCase))
      {
        return this.GetString("Options.Workflows.InlineReplyDrafts.Name");
      }

      return this.GetString("Options.Workflows.NewWorkflow.Name");
    }

    /// <summary>
    /// Restore is possible only for built-in definitions that the store can actually rebuild. The
    /// rebuilt definition is discarded here, and this check runs on every refresh.
    /// </summary>
    private bool CanRestoreBuiltInDefinition()
    {
      if (!this.workingDefinition.IsBuiltIn)
      {
        return false;
      }

      return WorkflowDefinitionStore.TryRestoreBuiltInDefinition(
        this.workingDefinition,
        out var restoredDefinition)
        && restoredDefinition != null;
    }

    /// <summary>
    /// Copies properties one by one into the existing target, because workingDefinition cannot be
    /// reassigned. Nested options and authoring state are taken through their Clone methods, or set
    /// to null when the source has none.
    /// </summary>
    private void CopyDefinition(WorkflowDefinition target, WorkflowDefinition source)
    {
      if (target == null || source == null)
      {
        return;
      }

      target.WorkflowId = source.WorkflowId;
      target.SortOrder = source.SortOrder;
      target.TriggerKind = source.TriggerKind;
      target.BuiltInDefinitionKey = source.BuiltInDefinitionKey;
      target.DisplayName = source.DisplayName;
      target.IsEnabled = source.IsEnabled;
      target.IsBuiltIn = source.IsBuiltIn;
      target.IncomingMessageOptions = source.IncomingMessageOptions?.Clone();
      target.AuthoringState = source.AuthoringState?.Clone();
    }

    /// <summary>
    /// Readiness values other than NeedsReview and Ready fall through to the not-ready case. The
    /// same three-way split is used for tone, message and color.
    /// </summary>
    private string GetReadinessLabel(WorkflowEditorReadiness readiness)
    {
      return readiness switch
      {
        WorkflowEditorReadiness.NeedsReview => this.GetString("Options.Workflows.Editor.NeedsReview"),
        WorkflowEditorReadiness.Ready => this.GetString("Options.Workflows.Editor.Ready"),
        _ => this.GetString("Options.Workflows.Editor.NotReady")
      };
    }

    /// <summary>
    /// Tone keywords sent to the browser page alongside the status label.
    /// </summary>
    private string GetReadinessTone(WorkflowEditorReadiness readiness)
    {
      return readiness switch
      {
        WorkflowEditorReadiness.NeedsReview => "review",
        WorkflowEditorReadiness.Ready => "ready",
        _ => "blocked"
      };
    }

    private string GetReadinessMessage(WorkflowEditorReadiness readiness)
    {
      return readiness switch
      {
        WorkflowEditorReadiness.NeedsReview => this.GetString("Options.Workflows.Editor.NeedsReviewMessage"),
        WorkflowEditorReadiness.Ready => this.GetString("Options.Workflows.Editor.ReadyMessage"),
        _ => this.GetString("Options.Workflows.Editor.NotReadyMessage")
      };
    }

    /// <summary>
    /// Any question kind not listed here falls back to the generic "need goal" label.
    /// </summary>
    private string GetOpenQuestionLabel(WorkflowEditorOpenQuestionKind question)
    {
      return question switch
      {
        WorkflowEditorOpenQuestionKind.ReceivedMessagesOnly => this.GetString("Options.Workflows.Editor.QuestionReceivedOnly"),
        WorkflowEditorOpenQuestionKind.CategoryCreationPolicy => this.GetString("Options.Workflows.Editor.QuestionCategoryCreationPolicy"),
        WorkflowEditorOpenQuestionKind.CategoryMultiplicity => this.GetString("Options.Workflows.Editor.QuestionCategoryMultiplicity"),
        _ => this.GetString("Options.Workflows.Editor.QuestionNeedGoal")
      };
    }

    private string GetTriggerLabel(WorkflowTriggerKind triggerKind)
    {
      return triggerKind switch
      {
        WorkflowTriggerKind.SentMessage => this.GetString("Options.Workflows.TriggerSent"),
        WorkflowTriggerKind.Timer => this.GetString("Options.Workflows.TriggerTimer"),
        _ => this.GetString("Options.Workflows.TriggerReceived")
      };
    }

    /// <summary>
    /// Looks up strings for the current UI culture. When the catalog is missing or returns null,
    /// the key itself is shown, so a missing string appears as its key rather than blank.
    /// </summary>
    private string GetString(string key)
    {
      return this.localizationCatalog?.GetString(
        CultureInfo.CurrentUICulture.Name,
        key)
        ?? key;
    }

    private void ShowLastPromptSnapshot()
    {
      PromptSnapshotViewer.ShowLastWorkflowPromptSnapshot(this, this.localizationCatalog);
    }

    /// <summary>
    /// Connection changes can affect microphone support, so the view is refreshed on the UI thread.
    /// </summary>
    private void OnConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
    {
      this.BeginInvokeIfRequired(() => this.RefreshEditorSurfaceAsync());
    }

    private void OnSplitMainSizeChanged(object sender, EventArgs e)
    {
      this.EnsureSplitLayout(forcePreferredWidth: false);
    }

    private void OnDictationStateChanged(object sender, DictationStateChangedEventArgs e)
    {
      this.BeginInvokeIfRequired(() => this.RefreshEditorSurfaceAsync());
    }

    /// <summary>
    /// Ignores dictation meant for other windows. Errors become a transient error message.
    /// Successful text is queued as the instruction override, and the refresh moves focus to the
    /// instruction box only when no error occurred.
    /// </summary>
    private void OnDictationTextAvailable(object sender, DictationTextAvailableEventArgs e)
    {
      this.BeginInvokeIfRequired(() =>
      {
        if (e == null || e.TargetWindowHandle != this.workflowWindowHandle)
        {
          return;
        }

        if (e.IsError)
        {
          this.SetTransientAssistantMessage(e.Text, "error");
        }
        else
        {
          this.pendingInstructionOverride = this.NormalizeText(e.Text);
          this.ClearTransientAssistantMessage();
        }

        this.RefreshEditorSurfaceAsync(focusPendingInstruction: !e.IsError);
      });
    }

    /// <summary>
    /// Returns a clone of the stored compilation when one exists, so callers cannot alter the
    /// stored copy through it. Otherwise it compiles the definition. A freshly compiled result is
    /// not saved back to the definition.
    /// </summary>
    private WorkflowEditorCompilation GetEffectiveCompilation()
    {
      var stored = this.workingDefinition.AuthoringState?.CurrentCompilation;
      if (stored != null)
      {
        return stored.Clone();
      }

      return WorkflowEditorCompiler.Compile(this.workingDefinition);
    }

    /// <summary>
    /// Lazily creates the authoring state and both of its lists, so callers can add entries without
    /// null checks.
    /// </summary>
    private WorkflowAuthoringState GetAuthoringState()
    {
      if (this.workingDefinition.AuthoringState == null)
      {
        this.workingDefinition.AuthoringState = new WorkflowAuthoringState();
      }

      if (this.workingDefinition.AuthoringState.UserMessages == null)
      {
        this.workingDefinition.AuthoringState.UserMessages = new List<string>();
      }

      if (this.workingDefinition.AuthoringState.ConversationEntries == null)
      {
        this.workingDefinition.AuthoringState.ConversationEntries = new List<WorkflowAuthoringConversationEntry>();
      }

      return this.workingDefinition.AuthoringState;
    }

    /// <summary>
    /// Whitespace-only messages are dropped. Stored messages are flagged for inclusion in the
    /// prompt history sent with later requests.
    /// </summary>
    private void AppendVisibleUserMessage(string message)
    {
      var normalizedMessage = this.NormalizeText(message);
      if (string.IsNullOrWhiteSpace(normalizedMessage))
      {
        return;
      }

      this.GetAuthoringState().ConversationEntries.Add(new WorkflowAuthoringConversationEntry
      {
        Role = "user",
        Markdown = normalizedMessage,
        IncludeInPromptHistory = true
      });
    }

    /// <summary>
    /// Stores the response's compilation as current, which drives readiness and the panels, and
    /// appends the reply to the conversation. A blank reply normalizes to null and is skipped when
    /// the conversation is displayed.
    /// </summary>
    private void ApplyAuthoringResponse(WorkflowAuthoringAgentResponse response)
    {
      if (response == null)
      {
        return;
      }

      var state = this.GetAuthoringState();
      state.CurrentCompilation = response.ToCompilation();
      state.ConversationEntries.Add(new WorkflowAuthoringConversationEntry
      {
        Role = "assistant",
        Markdown = this.NormalizeText(response.AssistantReplyMarkdown),
        IncludeInPromptHistory = true
      });
    }

    private void SetTransientAssistantMessage(string markdown, string variant)
    {
      this.transientAssistantMessageMarkdown = this.NormalizeText(markdown);
      this.transientAssistantMessageVariant = this.NormalizeText(variant);
    }

    private void ClearTransientAssistantMessage()
    {
      this.transientAssistantMessageMarkdown = null;
      this.transientAssistantMessageVariant = null;
    }

    /// <summary>
    /// Clears both the user-message list and the visible entries, along with any transient message.
    /// The stored compilation is kept, so readiness does not change.
    /// </summary>
    private void ClearConversation()
    {
      var state = this.GetAuthoringState();
      state.UserMessages?.Clear();
      state.ConversationEntries?.Clear();
      this.ClearTransientAssistantMessage();
    }

    /// <summary>
    /// Uses the same blank-Markdown rule as BuildConversationMessages, so the page offers "clear"
    /// only when at least one message would be shown.
    /// </summary>
    private bool HasVisibleConversationHistory()
    {
      var entries = this.workingDefinition.AuthoringState?.ConversationEntries;
      if (entries == null || entries.Count == 0)
      {
        return false;
      }

      for (var index = 0; index < entries.Count; index++)
      {
        if (!string.IsNullOrWhiteSpace(entries[index]?.Markdown))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Maps null or whitespace to null and trims everything else. For example, "  hi \n" becomes
    /// "hi". Many callers rely on the null result to fall back with ??.
    /// </summary>
    private string NormalizeText(string value)
    {
      return string.IsNullOrWhiteSpace(value)
        ? null
        : value.Trim();
    }

    /// <summary>
    /// Keeps the chat pane at least 320 wide and the right pane at least 380 wide. For example,
    /// with availableWidth 900 the right pane gets min(430, 900 − 320) = 430, so SplitterDistance
    /// becomes 470. At 720 the right pane gets 400 and the distance becomes 320. At 700 or less the
    /// real minimums cannot both fit, so only the loose 25/25 limits are applied.
    /// </summary>
    private void EnsureSplitLayout(bool forcePreferredWidth)
    {
      if (this.splitMain == null || this.splitMain.IsDisposed)
      {
        return;
      }

      var availableWidth = this.splitMain.ClientSize.Width - this.splitMain.SplitterWidth;
      if (availableWidth <= 0)
      {
        return;
      }

      var effectiveLeftMinWidth = Math.Max(280, MinimumLeftPanelWidth);
      var effectiveRightMinWidth = Math.Max(360, MinimumRightPanelWidth);
      if (availableWidth <= effectiveLeftMinWidth + effectiveRightMinWidth)
      {
        this.ApplySplitConstraints(25, 25);
        return;
      }

      // The minimums are relaxed before moving the splitter. SplitContainer rejects a distance or
      // a minimum size that conflicts with the current values, so the strict minimums are applied
      // only after the new distance is set.
      this.ApplySplitConstraints(25, 25);

      var currentRightWidth = availableWidth - this.splitMain.SplitterDistance;
      var needsPreferredRightWidth = forcePreferredWidth
        || !this.splitLayoutInitialized
        || currentRightWidth < effectiveRightMinWidth;
      if (!needsPreferredRightWidth)
      {
        this.ApplySplitConstraints(effectiveLeftMinWidth, effectiveRightMinWidth);
        return;
      }

      var desiredRightWidth = Math.Max(
        effectiveRightMinWidth,
        Math.Min(PreferredRightPanelWidth, availableWidth - effectiveLeftMinWidth));
      var desiredDistance = Math.Max(effectiveLeftMinWidth, availableWidth - desiredRightWidth);
      this.splitMain.SplitterDistance = desiredDistance;
      this.ApplySplitConstraints(effectiveLeftMinWidth, effectiveRightMinWidth);
      this.splitLayoutInitialized = true;
    }

    /// <summary>
    /// Assigns only values that have changed, which avoids extra layout work and validation on
    /// every resize.
    /// </summary>
    private void ApplySplitConstraints(int panel1MinSize, int panel2MinSize)
    {
      if (this.splitMain.Panel1MinSize != panel1MinSize)
      {
        this.splitMain.Panel1MinSize = panel1MinSize;
      }

      if (this.splitMain.Panel2MinSize != panel2MinSize)
      {
        this.splitMain.Panel2MinSize = panel2MinSize;
      }
    }

    /// <summary>
    /// Runs the action inline when no handle exists yet or when already on the UI thread, and
    /// marshals it otherwise. Disposal and handle-teardown exceptions from BeginInvoke are
    /// swallowed, because events can arrive while the form is closing.
    /// </summary>
    private void BeginInvokeIfRequired(Action action)
    {
      if (action == null || this.IsDisposed)
      {
        return;
      }

      if (!this.IsHandleCreated || !this.InvokeRequired)
      {
        action();
        return;
      }

      try
      {
        this.BeginInvoke(action);
      }
      catch (ObjectDisposedException)
      {
      }
      catch (InvalidOperationException)
      {
      }
    }

    private Color GetReadinessColor(WorkflowEditorReadiness readiness)
    {
      return readiness switch
      {
        WorkflowEditorReadiness.NeedsReview => Color.FromArgb(182, 120, 40),
        WorkflowEditorReadiness.Ready => Color.FromArgb(46, 125, 79),
        _ => Color.FromArgb(181, 79, 67)
      };
    }

    /// <summary>
    /// Maps dictation states to the lowercase keywords the browser page expects. Every other state
    /// is reported as "idle".
    /// </summary>
    private string ToClientDictationState(DictationStateKind dictationState)
    {
      return dictationState switch
      {
        DictationStateKind.Recording => "recording",
        DictationStateKind.Transcribing => "transcribing",
        _ => "idle"
      };
    }

    /// <summary>
    /// Disposes the designer's component container. The browser control and the other controls are
    /// children of the form and are disposed with it by the base call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
      {
        this.components.Dispose();
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout. A root table stacks the split container over a bottom bar. In the bottom
    /// bar, a 100% spacer column pushes the status row, OK and Cancel to the right. The right pane
    /// holds the name, trigger and viewer button above a scrolling stack of read-only sections. OK
    /// starts disabled until a refresh sees a Ready compilation. Cancel closes the form through its
    /// DialogResult.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new Container();
      this.layoutRoot = new TableLayoutPanel();
      this.splitMain = new SplitContainer();
      this.panelBrowserHost = new Panel();
      this.layoutRight = new TableLayoutPanel();
      this.labelWorkflowNameCaption = new Label();
      this.txtWorkflowName = new TextBox();
      this.labelTriggerCaption = new Label();
      this.cmbWorkflowTrigger = new ComboBox();
      this.labelStatusCaption = new Label();
      this.panelStatusRow = new FlowLayoutPanel();
      this.panelStatusIndicator = new Panel();
      this.labelStatusValue = new Label();
      this.btnViewMachineInstructions = new Button();
      this.panelSectionsHost = new Panel();
      this.layoutSections = new TableLayoutPanel();
      this.labelScopeCaption = new Label();
      this.txtScope = new TextBox();
      this.labelDecisionRulesCaption = new Label();
      this.txtDecisionRules = new TextBox();
      this.labelAllowedActionsCaption = new Label();
      this.txtAllowedActions = new TextBox();
      this.labelFallbacksCaption = new Label();
      this.txtFallbacks = new TextBox();
      this.labelOpenQuestionsCaption = new Label();
      this.txtOpenQuestions = new TextBox();
      this.panelBottomButtons = new TableLayoutPanel();
      this.toolTipButtons = new ToolTip(this.components);
      this.btnRestoreBuiltIn = new Button();
      this.btnOk = new Button();
      this.btnCancel = new Button();
      this.layoutRoot.SuspendLayout();
      ((ISupportInitialize)this.splitMain).BeginInit();
      this.splitMain.Panel1.SuspendLayout();
      this.splitMain.Panel2.SuspendLayout();
      this.splitMain.SuspendLayout();
      this.layoutRight.SuspendLayout();
      this.panelSectionsHost.SuspendLayout();
      this.layoutSections.SuspendLayout();
      this.panelBottomButtons.SuspendLayout();
      this.SuspendLayout();

      this.layoutRoot.ColumnCount = 1;
      this.layoutRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      this.layoutRoot.RowCount = 2;
      this.layoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      this.layoutRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      this.layoutRoot.Dock = DockStyle.Fill;
      this.layoutRoot.Controls.Add(this.splitMain, 0, 0);
      this.layoutRoot.Controls.Add(this.panelBottomButtons, 0, 1);

      this.splitMain.Dock = DockStyle.Fill;
      this.splitMain.Margin = new Padding(12, 12, 12, 8);
      this.splitMain.Name = "splitMain";
      this.splitMain.Panel1.Controls.Add(this.panelBrowserHost);
      this.splitMain.Panel2.Controls.Add(this.layoutRight);

      this.panelBrowserHost.Dock = DockStyle.Fill;

      this.layoutRight.ColumnCount = 2;
      this.layoutRight.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88f));
      this.layoutRight.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      this.layoutRight.RowCount = 4;
      this.layoutRight.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      this.layoutRight.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      this.layoutRight.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      this.layoutRight.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      this.layoutRight.Dock = DockStyle.Fill;
      this.layoutRight.Padding = new Padding(12, 0, 0, 0);

      this.labelWorkflowNameCaption.Anchor = AnchorStyles.Left;
      this.labelWorkflowNameCaption.AutoSize = true;
      this.labelWorkflowNameCaption.Margin = new Padding(0, 4, 0, 0);
      this.labelWorkflowNameCaption.Text = "Workflow";

      this.txtWorkflowName.Anchor = AnchorStyles.Left | AnchorStyles.Right;
      this.txtWorkflowName.Margin = new Padding(0, 0, 0, 8);

      this.labelTriggerCaption.Anchor = AnchorStyles.Left;
      this.labelTriggerCaption.AutoSize = true;
      this.labelTriggerCaption.Margin = new Padding(0, 4, 0, 0);
      this.labelTriggerCaption.Text = "Trigger";

      this.cmbWorkflowTrigger.Anchor = AnchorStyles.Left | AnchorStyles.Right;
      this.cmbWorkflowTrigger.DropDownStyle = ComboBoxStyle.DropDownList;
      this.cmbWorkflowTrigger.Margin = new Padding(0, 0, 0, 8);
      this.cmbWorkflowTrigger.SelectedIndexChanged += this.OnTriggerSelectionChanged;

      this.labelStatusCaption.Anchor = AnchorStyles.Left;
      this.labelStatusCaption.AutoSize = true;
      this.labelStatusCaption.Margin = new Padding(0, 3, 0, 0);
      this.labelStatusCaption.Text = "Status";

      this.panelStatusRow.AutoSize = true;
      this.panelStatusRow.Anchor = AnchorStyles.Left;
      this.panelStatusRow.FlowDirection = FlowDirection.LeftToRight;
      this.panelStatusRow.Margin = new Padding(0, 4, 12, 0);
      this.panelStatusRow.WrapContents = false;

      this.panelStatusIndicator.Anchor = AnchorStyles.Left;
      this.panelStatusIndicator.BorderStyle = BorderStyle.FixedSingle;
      this.panelStatusIndicator.Margin = new Padding(0, 2, 6, 0);
      this.panelStatusIndicator.Size = new Size(14, 14);

      this.labelStatusValue.AutoSize = true;
      this.labelStatusValue.Margin = new Padding(0, 0, 0, 0);
      this.labelStatusValue.Text = "Not ready";

      this.panelStatusRow.Controls.Add(this.panelStatusIndicator);
      this.panelStatusRow.Controls.Add(this.labelStatusValue);

      this.btnViewMachineInstructions.Anchor = AnchorStyles.Left | AnchorStyles.Right;
      this.btnViewMachineInstructions.AutoSize = false;
      this.btnViewMachineInstructions.Margin = new Padding(0, 0, 0, 10);
      this.btnViewMachineInstructions.Size = new Size(0, 32);
      this.btnViewMachineInstructions.Text = "View machine instructions";
      this.btnViewMachineInstructions.UseVisualStyleBackColor = true;
      this.btnViewMachineInstructions.Click += this.OnViewMachineInstructionsClicked;

      this.panelSectionsHost.AutoScroll = true;
      this.panelSectionsHost.Dock = DockStyle.Fill;
      this.panelSectionsHost.Margin = new Padding(0);
      this.panelSectionsHost.Controls.Add(this.layoutSections);

      this.layoutSections.AutoSize = true;
      this.layoutSections.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      this.layoutSections.ColumnCount = 1;
      this.layoutSections.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      this.layoutSections.Dock = DockStyle.Top;
      this.layoutSections.RowCount = 10;
      for (var row = 0; row < 10; row++)
      {
        this.layoutSections.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      }

      this.ConfigureSection(this.labelScopeCaption, this.txtScope, "Scope", 78);
      this.ConfigureSection(this.labelDecisionRulesCaption, this.txtDecisionRules, "Decision rules", 96);
      this.ConfigureSection(this.labelAllowedActionsCaption, this.txtAllowedActions, "Allowed actions", 80);
      this.ConfigureSection(this.labelFallbacksCaption, this.txtFallbacks, "Fallbacks", 74);
      this.ConfigureSection(this.labelOpenQuestionsCaption, this.txtOpenQuestions, "Open questions", 92);
      this.layoutSections.Controls.Add(this.labelScopeCaption, 0, 0);
      this.layoutSections.Controls.Add(this.txtScope, 0, 1);
      this.layoutSections.Controls.Add(this.labelDecisionRulesCaption, 0, 2);
      this.layoutSections.Controls.Add(this.txtDecisionRules, 0, 3);
      this.layoutSections.Controls.Add(this.labelAllowedActionsCaption, 0, 4);
      this.layoutSections.Controls.Add(this.txtAllowedActions, 0, 5);
      this.layoutSections.Controls.Add(this.labelFallbacksCaption, 0, 6);
      this.layoutSections.Controls.Add(this.txtFallbacks, 0, 7);
      this.layoutSections.Controls.Add(this.labelOpenQuestionsCaption, 0, 8);
      this.layoutSections.Controls.Add(this.txtOpenQuestions, 0, 9);

      this.layoutRight.Controls.Add(this.labelWorkflowNameCaption, 0, 0);
      this.layoutRight.Controls.Add(this.txtWorkflowName, 1, 0);
      this.layoutRight.Controls.Add(this.labelTriggerCaption, 0, 1);
      this.layoutRight.Controls.Add(this.cmbWorkflowTrigger, 1, 1);
      this.layoutRight.Controls.Add(this.btnViewMachineInstructions, 1, 2);
      this.layoutRight.Controls.Add(this.panelSectionsHost, 0, 3);
      this.layoutRight.SetColumnSpan(this.panelSectionsHost, 2);

      this.panelBottomButtons.AutoSize = true;
      this.panelBottomButtons.ColumnCount = 5;
      this.panelBottomButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      this.panelBottomButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      this.panelBottomButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      this.panelBottomButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      this.panelBottomButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      this.panelBottomButtons.Dock = DockStyle.Fill;
      this.panelBottomButtons.Margin = new Padding(12, 0, 12, 12);
      this.panelBottomButtons.Controls.Add(this.btnRestoreBuiltIn, 0, 0);
      this.panelBottomButtons.Controls.Add(this.panelStatusRow, 2, 0);
      this.panelBottomButtons.Controls.Add(this.btnOk, 3, 0);
      this.panelBottomButtons.Controls.Add(this.btnCancel, 4, 0);

      this.btnRestoreBuiltIn.Anchor = AnchorStyles.Left;
      this.btnRestoreBuiltIn.AutoSize = true;
      this.btnRestoreBuiltIn.Margin = new Padding(0, 0, 12, 0);
      this.btnRestoreBuiltIn.MinimumSize = new Size(170, 36);
      this.btnRestoreBuiltIn.Text = "Restore built-in";
      this.toolTipButtons.SetToolTip(this.btnRestoreBuiltIn, "Restore");
      this.btnRestoreBuiltIn.UseVisualStyleBackColor = true;
      this.btnRestoreBuiltIn.Click += this.OnRestoreBuiltInClicked;

      this.btnOk.Enabled = false;
      this.btnOk.Margin = new Padding(0, 0, 8, 0);
      this.btnOk.Size = new Size(90, 36);
      this.btnOk.Text = "OK";
      this.btnOk.UseVisualStyleBackColor = true;
      this.btnOk.Click += this.OnOkClicked;

      this.btnCancel.DialogResult = DialogResult.Cancel;
      this.btnCancel.Margin = new Padding(0);
      this.btnCancel.Size = new Size(90, 36);
      this.btnCancel.Text = "Cancel";
      this.btnCancel.UseVisualStyleBackColor = true;

      this.AutoScaleDimensions = new SizeF(9f, 21f);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.AcceptButton = this.btnOk;
      this.CancelButton = this.btnCancel;
      this.ClientSize = new Size(980, 840);
      this.Controls.Add(this.layoutRoot);
      this.Font = new Font("Segoe UI", 8f, FontStyle.Regular, GraphicsUnit.Point, 0);
      this.FormBorderStyle = FormBorderStyle.Sizable;
      this.MaximizeBox = true;
      this.MinimizeBox = false;
      this.MinimumSize = new Size(980, 840);
      this.Name = "WorkflowEditorForm";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = string.Empty;

      this.layoutRoot.ResumeLayout(false);
      this.layoutRoot.PerformLayout();
      this.splitMain.Panel1.ResumeLayout(false);
      this.splitMain.Panel2.ResumeLayout(false);
      ((ISupportInitialize)this.splitMain).EndInit();
      this.splitMain.ResumeLayout(false);
      this.layoutRight.ResumeLayout(false);
      this.layoutRight.PerformLayout();
      this.panelSectionsHost.ResumeLayout(false);
      this.panelSectionsHost.PerformLayout();
      this.layoutSections.ResumeLayout(false);
      this.layoutSections.PerformLayout();
      this.panelBottomButtons.ResumeLayout(false);
      this.panelBottomButtons.PerformLayout();
      this.ResumeLayout(false);
    }

    /// <summary>
    /// Sections are display-only: they are read-only, skipped by Tab, and use a fixed height with a
    /// vertical scrollbar, so long compiler output scrolls inside each box.
    /// </summary>
    private void ConfigureSection(Label label, TextBox textBox, string caption, int height)
    {
      label.AutoSize = true;
      label.Margin = new Padding(0, 0, 0, 4);
      label.Text = caption;
      textBox.Dock = DockStyle.Top;
      textBox.Height = height;
      textBox.Margin = new Padding(0, 0, 0, 10);
      textBox.BorderStyle = BorderStyle.FixedSingle;
      textBox.BackColor = SystemColors.Control;
      textBox.Multiline = true;
      textBox.ReadOnly = true;
      textBox.ScrollBars = ScrollBars.Vertical;
      textBox.TabStop = false;
    }

    /// <summary>
    /// A combo box item that pairs a trigger kind with its label. ToString supplies the displayed
    /// text and falls back to the enum name when the label is null.
    /// </summary>
    private sealed class TriggerChoice
    {
      public TriggerChoice(WorkflowTriggerKind triggerKind, string displayText)
      {
        this.TriggerKind = triggerKind;
        this.DisplayText = displayText;
      }

      public WorkflowTriggerKind TriggerKind { get; }

      public string DisplayText { get; }

      public override string ToString()
      {
        return this.DisplayText ?? this.TriggerKind.ToString();
      }
    }
  }
}
