/*
 * Backs the settings dialog's model picker and workflow test run, plus small holder types used by
 * its lists and estimates. Model loading cancels any earlier load, fetches the provider's models,
 * and applies them only if the load is still current when it returns. A workflow test confirms
 * with the user, runs the selected workflow on the captured items as test executions, streams
 * progress into a log, and shows the results read-only. Both flows share form-level state:
 * cancellation sources, the in-progress and close-pending flags, and suppressConnectionEvents.
 */
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Workflows;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Skipper.Agent.AddIn.Forms
{
  internal partial class SettingsForm : Form
  {
    /// <summary>
    /// Lets callers request a close without first checking whether the form has already been
    /// disposed.
    /// </summary>
    private void CloseIfNotDisposed()
    {
      if (this.IsDisposed)
        return;

      Close();
    }

    #region Private Fields

    private const decimal MailMemoryKnowledgeEstimateRunOverheadMultiplier = 1.25M;

    /// <summary>
    /// Per-item snapshot taken before a test; EntryId becomes the request source and the key for
    /// progress and result lookups, and Subject feeds the confirmation preview.
    /// </summary>
    private sealed class WorkflowTestTarget
    {
      public string EntryId { get; set; }

      public string Subject { get; set; }

      public string MessageClass { get; set; }

      public string ItemKind { get; set; }
    }

    /// <summary>
    /// List item whose ToString returns DisplayText, so a combo box shows that text; a null display
    /// text is stored as empty, so ToString never returns null.
    /// </summary>
    private sealed class BorrowedSpeechProviderOption
    {
      public BorrowedSpeechProviderOption(ConnectionProvider? provider, string speechModel, string displayText)
      {
        Provider = provider;
        SpeechModel = speechModel;
        DisplayText = displayText ?? string.Empty;
      }

      public ConnectionProvider? Provider { get; }

      public string SpeechModel { get; }

      public string DisplayText { get; }

      public override string ToString()
      {
        return DisplayText;
      }
    }

    /// <summary>
    /// Immutable pair of a message count and an average per-message token estimate.
    /// </summary>
    private sealed class MailMemoryKnowledgeBudgetEstimateStats
    {
      public MailMemoryKnowledgeBudgetEstimateStats(int totalMessageCount, decimal averageEstimatedRunTokensPerMessage)
      {
        TotalMessageCount = totalMessageCount;
        AverageEstimatedRunTokensPerMessage = averageEstimatedRunTokensPerMessage;
      }

      public int TotalMessageCount { get; }

      public decimal AverageEstimatedRunTokensPerMessage { get; }
    }

    #endregion Private Fields

    #region Model Choices

    /// <summary>
    /// async void, so callers cannot await it; every failure is caught inside, and a newer call
    /// supersedes an older one.
    /// </summary>
    private async void LoadModelChoicesAsync(ConnectionProvider provider, string selectedModel)
    {
      CancellationTokenSource previousLoadSource = modelChoicesLoadCancellationSource;
      CancellationTokenSource loadSource = new CancellationTokenSource();
      // The new source is published before the old one is cancelled, so the older load sees it is
      // no longer current when it resumes.
      modelChoicesLoadCancellationSource = loadSource;
      previousLoadSource?.Cancel();
      previousLoadSource?.Dispose();

      // The list is cleared and the requested model shown at once, so stale entries from another
      // provider are never offered during the fetch.
      cmbModel.Items.Clear();
      string normalizedSelectedModel = NormalizeModel(provider, selectedModel);
      cmbModel.Text = normalizedSelectedModel;
      API.Logger?.Info(
        "Loading provider model choices. Provider={0}, SelectedModel={1}.",
        provider,
        string.IsNullOrWhiteSpace(normalizedSelectedModel) ? "<null>" : normalizedSelectedModel);

      string[] availableModels = Array.Empty<string>();
      try
      {
        // ConfigureAwait(true) resumes on the UI thread, which the cmbModel updates below require.
        availableModels = await ConnectionProviderMetadataResolver.Resolve(provider)
          .GetAvailableModelsAsync(loadSource.Token)
          .ConfigureAwait(true);
      }
      catch (OperationCanceledException)
      {
        // A cancelled load exits quietly because a newer load now owns the combo box.
        return;
      }
      catch (Exception ex)
      {
        // Other failures are logged and the method carries on with an empty list, so the selected
        // text is still restored.
        API.Logger?.Warn(ex, "Failed to load provider model choices for '{0}'.", provider);
      }

      // Results are dropped if the form closed, a newer load started, or the user switched
      // providers meanwhile.
      if (IsDisposed
        || loadSource.IsCancellationRequested
        || modelChoicesLoadCancellationSource != loadSource
        || currentProvider != provider)
        return;

      string pendingModel = NormalizeModel(provider, GetPendingModel(provider));
      // The user may have changed the model while the list loaded; if the pending model now
      // differs, ignoring case, from the one at start, it wins. For example, a start of "model-a"
      // and a pending "model-b" leaves "model-b" in the box.
      bool pendingModelChanged = !string.Equals(pendingModel, normalizedSelectedModel, StringComparison.OrdinalIgnoreCase);
      int suggestionCount = 0;
      // Keeps the connection change handlers from reacting to the repopulation and the text reset.
      suppressConnectionEvents = true;
      cmbModel.Items.Clear();
      foreach (string availableModel in availableModels ?? Array.Empty<string>())
      {
        // Blank names are skipped, so suggestionCount counts only the entries actually added.
        if (string.IsNullOrWhiteSpace(availableModel))
          continue;
        cmbModel.Items.Add(availableModel);
        suggestionCount++;
      }
      cmbModel.Text = pendingModelChanged ? pendingModel : normalizedSelectedModel;
      suppressConnectionEvents = false;
      API.Logger?.Info(
        "Loaded provider model choices. Provider={0}, SuggestionCount={1}, SelectedModel={2}.",
        provider,
        suggestionCount,
        string.IsNullOrWhiteSpace(cmbModel.Text) ? "<null>" : cmbModel.Text);
    }

    #endregion Model Choices

    #region Workflow Test

    private async Task RunWorkflowTestAsync()
    {
      // With no workflow selected the test silently does nothing.
      WorkflowDefinition workflow = GetSelectedWorkflow();
      if (workflow == null)
        return;

      List<WorkflowTestTarget> targets = CaptureWorkflowTestTargets();
      if (targets.Count == 0)
      {
        MessageBox.Show(
          this,
          this.GetString("Options.Workflows.TestNoSelectionBody"),
          this.GetString("Options.Workflows.TestConfirmTitle"),
          MessageBoxButtons.OK,
          MessageBoxIcon.Information);
        return;
      }

      // One item shows its subject preview; several show only the count.
      string confirmationText = targets.Count == 1
        ? string.Format(CultureInfo.CurrentCulture, this.GetString("Options.Workflows.TestConfirmSingleBodyFormat"), GetWorkflowDisplayName(workflow))
          + Environment.NewLine
          + Environment.NewLine
          + string.Format(CultureInfo.CurrentCulture, this.GetString("Options.Workflows.TestSubjectFormat"), GetWorkflowTestSubjectPreview(targets[0]))
        : string.Format(CultureInfo.CurrentCulture, this.GetString("Options.Workflows.TestConfirmMultipleBodyFormat"), GetWorkflowDisplayName(workflow), targets.Count);
      // Button2 makes No the default, so pressing Enter does not start a run.
      if (MessageBox.Show(
        this,
        confirmationText,
        this.GetString("Options.Workflows.TestConfirmTitle"),
        MessageBoxButtons.YesNo,
        MessageBoxIcon.Question,
        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        return;

      CancellationTokenSource cancellationSource = new CancellationTokenSource();
      // Stored on the form so a cancel request from elsewhere in the dialog can reach this run.
      workflowTestCancellationSource = cancellationSource;
      workflowTestInProgress = true;
      SetWorkflowTestBusyState(true);
      SetWorkflowTestProgressVisibility(true);
      UpdateWorkflowSelectionUi();
      try
      {
        try
        {
          WorkflowBatchExecutionService executionService = new WorkflowBatchExecutionService();
          StringBuilder testLog = new StringBuilder();
          testLog.AppendLine(this.GetString("Options.Workflows.TestResultsWorkflowLabel") + ": " + GetWorkflowDisplayName(workflow));
          testLog.AppendLine(this.GetString("Options.Workflows.TestResultsTriggerLabel") + ": " + GetWorkflowTriggerLabel(workflow.TriggerKind));
          testLog.AppendLine(this.GetString("Options.Workflows.TestResultsTestedItemsLabel") + ": " + targets.Count.ToString(CultureInfo.CurrentCulture));
          SetWorkflowTestLogContent(testLog.ToString().Trim());

          List<WorkflowItemExecutionRequest> requests = new List<WorkflowItemExecutionRequest>(targets.Count);
          for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
          {
            requests.Add(new WorkflowItemExecutionRequest
            {
              SourceEntryId = targets[targetIndex].EntryId,
              IsTestExecution = true
            });
          }

          // These lookups let the progress callback map an entry id back to its item and 1-based
          // position.
          Dictionary<string, WorkflowTestTarget> targetsByEntryId = BuildWorkflowTestTargetsByEntryId(targets);
          Dictionary<string, int> targetIndexesByEntryId = BuildWorkflowTestIndexesByEntryId(targets);
          HashSet<string> startedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
          // Progress<T> created here posts callbacks to the UI context, so
          // AppendWorkflowTestProgress may update controls.
          Progress<WorkflowExecutionProgressUpdate> progress = new Progress<WorkflowExecutionProgressUpdate>(update =>
            AppendWorkflowTestProgress(update, targetsByEntryId, targetIndexesByEntryId, startedEntries));

          IReadOnlyList<WorkflowItemExecutionResult> results = await executionService
            .ExecuteBatchAsync(new WorkflowDefinition[] { workflow }, requests, cancellationSource.Token, progress, 1)
            .ConfigureAwait(true);

          for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
          {
            // Results are paired with targets by position; a missing result is passed as null.
            WorkflowItemExecutionResult result = targetIndex < results.Count ? results[targetIndex] : null;
            AppendWorkflowTestResult(testLog, targetIndex + 1, targets[targetIndex], result);
          }

          LargeTextEditorForm.ShowReadOnly(
            this,
            this.GetString("Options.Workflows.TestResultsTitle"),
            this.GetString("Options.Workflows.TestResultsLabel"),
            testLog.ToString().Trim(),
            true);
        }
        catch (OperationCanceledException)
        {
          // Cancellation skips the results window and only logs the stop.
          API.Logger?.Info("Workflow test was canceled from the settings dialog.");
        }
      }
      finally
      {
        // The field is cleared only if it still holds this run's source, so a newer run's source
        // is not lost.
        if (workflowTestCancellationSource == cancellationSource)
          workflowTestCancellationSource = null;
        cancellationSource.Dispose();
        workflowTestInProgress = false;
        SetWorkflowTestBusyState(false);
        SetWorkflowTestProgressVisibility(false);
        UpdateWorkflowSelectionUi();
        // A close requested while the test ran is carried out now; BeginInvoke defers it until
        // this finally block has finished, and it needs a created handle to post.
        if (closeAfterWorkflowTestStops && !IsDisposed && IsHandleCreated)
        {
          closeAfterWorkflowTestStops = false;
          BeginInvoke(new Action(() =>
          {
            if (!IsDisposed)
              Close();
          }));
        }
      }
    }

    #endregion Workflow Test
  }
}
