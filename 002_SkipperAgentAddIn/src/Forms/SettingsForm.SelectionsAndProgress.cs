/*
 * Handles the workflow, connection and learnings parts of the settings dialog: it labels Outlook
 * items for workflow tests, looks up, edits and names workflow definitions, stages per-provider
 * connection edits, and maps the reasoning combo to profiles. It also turns background rebuild and
 * mail-capture snapshots into the shared progress bar, status label and control enablement. The
 * learnings rebuild and mail-memory capture both write to the same bar and label, and
 * learningRebuildInProgress decides which one owns them. When a rebuild snapshot arrives, the
 * in-progress flags are set first, then enablement is recomputed, and only then may capture state
 * take over the bar and label.
 */
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;
using Skipper.Agent.Workflows;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Forms;
using API = Skipper.Agent.AddIn.Utils.API;

namespace Skipper.Agent.AddIn.Forms
{
    internal partial class SettingsForm : Form
    {
        /// <summary>
        /// Labels an item in three tiers: the late-bound Class value mapped through OlObjectClass,
        /// then a MessageClass prefix match, then the runtime type name. A null item gives null
        /// rather than a label.
        /// </summary>
        private static string GetWorkflowTestItemKind(object item)
        {
            if (item == null)
            {
                return null;
            }

            try
            {
                // Reads Class through reflection with GetProperty, so any item type that exposes
                // that property can be asked without casting to a specific interop interface.
                object itemClass = item.GetType().InvokeMember(
                    "Class",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.GetProperty,
                    null,
                    item,
                    null);
                // Only a boxed int matches here, and only the listed classes return. Any other
                // value, or an unmapped class, falls through to the MessageClass check.
                if (itemClass is int outlookObjectClassValue)
                {
                    switch ((OlObjectClass)outlookObjectClassValue)
                    {
                        case OlObjectClass.olMail:
                            return "Mail item";
                        case OlObjectClass.olAppointment:
                            return "Appointment item";
                        case OlObjectClass.olContact:
                            return "Contact item";
                        case OlObjectClass.olTask:
                            return "Task item";
                        case OlObjectClass.olMeetingRequest:
                        // The request, cancellation and three response classes all share one
                        // meeting label.
                        case OlObjectClass.olMeetingCancellation:
                        case OlObjectClass.olMeetingResponseNegative:
                        case OlObjectClass.olMeetingResponsePositive:
                        case OlObjectClass.olMeetingResponseTentative:
                            return "Meeting item";
                        case OlObjectClass.olReport:
                            return "Report item";
                    }
                }
            }
            catch
            {
            }

            // Any exception from the reflection read was swallowed above, so this fallback still
            // runs. For example, a MessageClass of "IPM.Note.SMIME" starts with "IPM.Note"
            // ignoring case and maps to a mail item.
            string messageClass = TryGetOutlookStringProperty(item, "MessageClass");
            if (!string.IsNullOrWhiteSpace(messageClass))
            {
                if (messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase))
                {
                    return "Mail item";
                }

                if (messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                {
                    return "Appointment item";
                }

                if (messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase))
                {
                    return "Contact item";
                }

                if (messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase))
                {
                    return "Task item";
                }
            }

            // COM wrappers that reach this point report the generic runtime name "__ComObject",
            // which is replaced by a neutral label; managed objects keep their own type name.
            string typeName = item.GetType().Name;
            return string.Equals(typeName, "__ComObject", StringComparison.Ordinal)
                ? "Outlook item"
                : typeName;
        }

        private string GetWorkflowTestSubjectPreview(WorkflowTestTarget target)
        {
            // NormalizeText returns null for a null target, a null subject or a whitespace-only
            // subject, and any of these shows the localized no-subject text.
            return NormalizeText(target?.Subject) ?? GetString("Options.Workflows.TestNoSubject");
        }

        /// <summary>
        /// Drops one runtime-callable-wrapper reference. Null and non-COM objects are ignored, and
        /// any exception from the release is swallowed.
        /// </summary>
        private static void ReleaseComObject(object target)
        {
            if (target == null || !Marshal.IsComObject(target))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(target);
            }
            catch
            {
            }
        }

        private int? GetSelectedWorkflowId()
        {
            // Only the first selected row counts, and its id comes from the row Tag. A missing
            // grid, no selection or a non-int Tag all yield null.
            if (gridWorkflows != null
                && gridWorkflows.SelectedRows.Count > 0
                && gridWorkflows.SelectedRows[0].Tag is int workflowId)
            {
                return workflowId;
            }

            return null;
        }

        private WorkflowDefinition GetSelectedWorkflow()
        {
            // A null id from the grid flows through to FindWorkflowDefinition, which then returns
            // null.
            return FindWorkflowDefinition(GetSelectedWorkflowId());
        }

        private void EditWorkflowDefinition(WorkflowDefinition selectedWorkflow)
        {
            if (selectedWorkflow == null)
            {
                return;
            }

            // Nothing changes when the editor is cancelled or returns null, so the list keeps the
            // original definition.
            if (!WorkflowEditorForm.TryEdit(this, localizationCatalog, selectedWorkflow, out WorkflowDefinition updatedWorkflow)
                || updatedWorkflow == null)
            {
                return;
            }

            // Replaces the first entry with the same WorkflowId at its own index, which keeps list
            // order. If no entry matches, the edited result is not stored and the grid is not
            // reloaded.
            for (int index = 0; index < WorkflowDefinitions.Count; index++)
            {
                WorkflowDefinition existing = WorkflowDefinitions[index];
                if (existing != null && existing.WorkflowId == selectedWorkflow.WorkflowId)
                {
                    WorkflowDefinitions[index] = updatedWorkflow;
                    // Reloads the grid and passes the id so the updated workflow can be selected
                    // again.
                    ReloadWorkflowList(updatedWorkflow.WorkflowId);
                    break;
                }
            }
        }

        private WorkflowDefinition FindWorkflowDefinition(int? workflowId)
        {
            return FindWorkflowDefinition(workflowId, WorkflowDefinitions);
        }

        private WorkflowDefinition FindWorkflowDefinition(int? workflowId, List<WorkflowDefinition> definitions)
        {
            // Linear search that returns the first non-null definition with a matching id. A null
            // list or an id without a value returns null straight away.
            if (definitions == null || !workflowId.HasValue)
            {
                return null;
            }

            for (int index = 0; index < definitions.Count; index++)
            {
                WorkflowDefinition definition = definitions[index];
                if (definition != null && definition.WorkflowId == workflowId.Value)
                {
                    return definition;
                }
            }

            return null;
        }

        private void EnsureWorkflowDefinitions()
        {
            // Swaps a null or empty list for the store's defaults, so code after this call can
            // index WorkflowDefinitions without checking for null.
            if (WorkflowDefinitions == null || WorkflowDefinitions.Count == 0)
            {
                WorkflowDefinitions = WorkflowDefinitionStore.CreateDefaultDefinitions();
            }
        }

        private List<WorkflowDefinition> CloneWorkflowDefinitions(List<WorkflowDefinition> definitions)
        {
            // The result list is never null. Null entries are dropped, and each remaining
            // definition is copied through its own Clone.
            List<WorkflowDefinition> clones = new List<WorkflowDefinition>();
            if (definitions == null)
            {
                return clones;
            }

            for (int index = 0; index < definitions.Count; index++)
            {
                WorkflowDefinition definition = definitions[index];
                if (definition != null)
                {
                    clones.Add(definition.Clone());
                }
            }

            return clones;
        }

        /// <summary>
        /// Picks a display name that is not yet used by any received-message workflow. Names are
        /// compared case-insensitively in the current culture, and workflows with other triggers
        /// are ignored.
        /// </summary>
        private string BuildNextReceivedWorkflowName()
        {
            string baseName = GetString("Options.Workflows.NewWorkflow.Name");
            HashSet<string> existingNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // Called before the loop so the list is not null; as a side effect it may fill
            // WorkflowDefinitions with defaults.
            EnsureWorkflowDefinitions();
            for (int index = 0; index < WorkflowDefinitions.Count; index++)
            {
                WorkflowDefinition definition = WorkflowDefinitions[index];
                if (definition != null && definition.TriggerKind == WorkflowTriggerKind.ReceivedMessage)
                {
                    // Compares display names as resolved below, so built-in workflows without a
                    // DisplayName count under their localized names.
                    existingNames.Add(GetWorkflowDisplayName(definition));
                }
            }

            if (!existingNames.Contains(baseName))
            {
                return baseName;
            }

            // Tries suffixes 2 to 999 in order. For example, if the base name is "Name" and "Name"
            // and "Name 2" are taken, the result is "Name 3".
            for (int suffix = 2; suffix < 1000; suffix++)
            {
                string candidate = baseName + " " + suffix.ToString(CultureInfo.CurrentCulture);
                if (!existingNames.Contains(candidate))
                {
                    return candidate;
                }
            }

            // If all 998 numbered names are taken, the "N" Guid format (32 hex digits, no hyphens)
            // supplies six random hex characters as the suffix.
            return baseName + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        private string GetWorkflowDisplayName(WorkflowDefinition definition)
        {
            // Priority order: a non-blank DisplayName, trimmed; then the two known built-in keys;
            // then any other built-in received-message workflow; then the numeric id. A null
            // definition gives an empty string.
            if (!string.IsNullOrWhiteSpace(definition?.DisplayName))
            {
                return definition.DisplayName.Trim();
            }

            if (definition != null && string.Equals(definition.BuiltInDefinitionKey, "incoming_categorize_messages", StringComparison.OrdinalIgnoreCase))
            {
                return GetString("Options.Workflows.CategorizeMessages.Name");
            }

            if (definition != null && string.Equals(definition.BuiltInDefinitionKey, "incoming_inline_reply_drafts", StringComparison.OrdinalIgnoreCase))
            {
                return GetString("Options.Workflows.InlineReplyDrafts.Name");
            }

            if (definition != null && definition.IsBuiltIn && definition.TriggerKind == WorkflowTriggerKind.ReceivedMessage)
            {
                return GetString("Options.Workflows.ReceivedMessages.Name");
            }

            return definition?.WorkflowId.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private string GetWorkflowTriggerLabel(WorkflowTriggerKind triggerKind)
        {
            // Only SentMessage and Timer have their own labels. Every other trigger kind,
            // ReceivedMessage included, gets the received label.
            switch (triggerKind)
            {
                case WorkflowTriggerKind.SentMessage:
                    return GetString("Options.Workflows.TriggerSent");
                case WorkflowTriggerKind.Timer:
                    return GetString("Options.Workflows.TriggerTimer");
                default:
                    return GetString("Options.Workflows.TriggerReceived");
            }
        }

        private int AllocateTemporaryWorkflowId()
        {
            // Returns the current counter and then decrements it, so successive calls give
            // consecutive descending ids. For example, if the field is -1, this call returns -1
            // and the next returns -2.
            int value = nextTemporaryWorkflowId;
            nextTemporaryWorkflowId--;
            return value;
        }

        private string NormalizeSecret(string value)
        {
            // Blank input becomes null, so an empty key and a whitespace key are stored the same
            // way.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private string NormalizeModel(ConnectionProvider provider, string value)
        {
            // Model id rules are provider-specific and come from the resolved provider metadata.
            return ConnectionProviderMetadataResolver.Resolve(provider).NormalizeModelId(value);
        }

        private string NormalizeSpeechModel(ConnectionProvider provider, string value)
        {
            // Blank text falls back to the provider's default speech model instead of being stored
            // as empty.
            return !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : ConnectionProviderMetadataResolver.Resolve(provider).GetDefaultSpeechModel();
        }

        /// <summary>
        /// Stores the visible edits under currentProvider in the pending dictionaries, so values
        /// staged for other providers stay untouched. This must run before currentProvider changes,
        /// or the edits would be filed under the wrong provider.
        /// </summary>
        private void CaptureCurrentConnectionSelections()
        {
            pendingApiKeys[currentProvider] = GetCurrentEditableApiKey();
            pendingModelIds[currentProvider] = NormalizeModel(currentProvider, cmbModel.Text);
            // Providers with their own speech models save the combo text as a model id. Otherwise
            // the combo lists borrowed options, and both the other provider and its model are
            // saved.
            if (ConnectionProviderMetadataResolver.Resolve(currentProvider).SupportsSpeechModel())
            {
                pendingSpeechModelIds[currentProvider] = NormalizeSpeechModel(currentProvider, cmbSpeechModel.Text);
            }
            else
            {
                pendingSpeechProviders[currentProvider] = GetSelectedBorrowedSpeechProvider();
                pendingSpeechModelIds[currentProvider] = GetSelectedBorrowedSpeechModel();
            }
        }

        private ConnectionProvider? GetSelectedBorrowedSpeechProvider()
        {
            BorrowedSpeechProviderOption selectedOption = GetSelectedBorrowedSpeechOption();
            // When no option matches the combo, the previously pending value is kept, so unmatched
            // text does not clear the staged choice.
            return selectedOption == null ? GetPendingSpeechProvider(currentProvider) : selectedOption.Provider;
        }

        private string GetSelectedBorrowedSpeechModel()
        {
            BorrowedSpeechProviderOption selectedOption = GetSelectedBorrowedSpeechOption();
            return selectedOption == null ? GetPendingSpeechModel(currentProvider) : selectedOption.SpeechModel;
        }

        private BorrowedSpeechProviderOption GetSelectedBorrowedSpeechOption()
        {
            // Prefers the selected object. If there is none, the typed text is matched against
            // each option's DisplayText, ignoring case in the current culture, and the first match
            // wins.
            if (cmbSpeechModel.SelectedItem is BorrowedSpeechProviderOption selectedOption)
            {
                return selectedOption;
            }

            string selectedText = NormalizeText(cmbSpeechModel.Text);
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return null;
            }

            for (int index = 0; index < cmbSpeechModel.Items.Count; index++)
            {
                if (cmbSpeechModel.Items[index] is BorrowedSpeechProviderOption option
                    && string.Equals(option.DisplayText, selectedText, StringComparison.CurrentCultureIgnoreCase))
                {
                    return option;
                }
            }

            return null;
        }

        private string GetBorrowedSpeechProviderDisplayText(ConnectionProvider provider)
        {
            // Three providers get fixed names; any other value falls back to its enum member name.
            switch (provider)
            {
                case ConnectionProvider.OpenAI:
                    return "OpenAI";
                case ConnectionProvider.Gemini:
                    return "Gemini";
                case ConnectionProvider.Qwen:
                    return "Qwen";
                default:
                    return provider.ToString();
            }
        }

        private void ReloadReasoningChoices()
        {
            if (cmbReasoningProfile == null)
            {
                return;
            }

            // Clearing Items resets the selection, which would read back as Auto, so the profile
            // is captured first and reapplied afterwards.
            ReasoningProfile selected = GetSelectedReasoningProfile();
            cmbReasoningProfile.Items.Clear();
            // The add order must match ReasoningProfileToIndex and IndexToReasoningProfile: 0
            // Auto, 1 Fast, 2 Balanced, 3 High.
            cmbReasoningProfile.Items.Add(GetString("Options.Connection.Reasoning.Auto"));
            cmbReasoningProfile.Items.Add(GetString("Options.Connection.Reasoning.Fast"));
            cmbReasoningProfile.Items.Add(GetString("Options.Connection.Reasoning.Balanced"));
            cmbReasoningProfile.Items.Add(GetString("Options.Connection.Reasoning.High"));
            SetSelectedReasoningProfile(selected);
        }

        private void SetSelectedReasoningProfile(ReasoningProfile reasoningProfile)
        {
            if (cmbReasoningProfile == null)
            {
                return;
            }

            cmbReasoningProfile.SelectedIndex = ReasoningProfileToIndex(reasoningProfile);
        }

        private ReasoningProfile GetSelectedReasoningProfile()
        {
            // A missing combo or no selection (-1) maps to Auto.
            return IndexToReasoningProfile(cmbReasoningProfile?.SelectedIndex ?? -1);
        }

        private int ReasoningProfileToIndex(ReasoningProfile reasoningProfile)
        {
            // Any profile outside the three listed cases, Auto included, maps to index 0.
            switch (reasoningProfile)
            {
                case ReasoningProfile.Fast:
                    return 1;
                case ReasoningProfile.Balanced:
                    return 2;
                case ReasoningProfile.High:
                    return 3;
                default:
                    return 0;
            }
        }

        private ReasoningProfile IndexToReasoningProfile(int selectedIndex)
        {
            // Any index outside 1 to 3, including -1 and out-of-range values, reads as Auto.
            switch (selectedIndex)
            {
                case 1:
                    return ReasoningProfile.Fast;
                case 2:
                    return ReasoningProfile.Balanced;
                case 3:
                    return ReasoningProfile.High;
                default:
                    return ReasoningProfile.Auto;
            }
        }

        private int ParsePositiveInt(string value, int fallback)
        {
            // Trims the input and parses with invariant culture. Null, non-numeric text, overflow,
            // zero and negatives all return the fallback; for example "  12 " gives 12 and "0"
            // gives the fallback.
            if (!int.TryParse(
                    (value ?? string.Empty).Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int parsed)
                || parsed <= 0)
            {
                return fallback;
            }

            return parsed;
        }

        private int? ParseOptionalPositiveInt(string value, int? fallback)
        {
            // Unlike ParsePositiveInt, the fallback may be null, so a blank field can mean "no
            // value"; otherwise the same positive-integer rules apply.
            string normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return fallback;
            }

            return int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed > 0
                ? parsed
                : fallback;
        }

        private string NormalizeText(string value)
        {
            // Blank input returns null; other text has its line endings normalized for editing and
            // is then trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : NormalizeMultilineTextForEditing(value).Trim();
        }

        private void ApplyCompletedSentItemsProfileRebuild(SentItemsLearningImportResult result)
        {
            // A completed snapshot without a result is reported as a failure, and profiles and
            // settings are left unchanged.
            if (result == null)
            {
                labelLearningsStatus.Text = GetString("Options.Learnings.RebuildFailedStatus");
                return;
            }

            // The writing profile is upserted only when it is non-blank. The expertise profile
            // below is upserted whenever normalization returns non-null, together with its
            // prompt-context text.
            string writingProfile = NormalizeMultilineTextForEditing(result.WritingProfile);
            if (!string.IsNullOrWhiteSpace(writingProfile))
            {
                UpsertLearning(
                    "writing-style/profile",
                    writingProfile,
                    null,
                    BuiltInLearningCatalog.GetDefinition("writing-style/profile"),
                    "sent_items_profile");
            }

            string expertiseProfile = NormalizeMultilineTextForEditing(result.ExpertiseProfile);
            if (expertiseProfile != null)
            {
                UpsertLearning(
                    "expertise-profile/profile",
                    expertiseProfile,
                    NormalizeText(result.ExpertisePromptContextText),
                    BuiltInLearningCatalog.GetDefinition("expertise-profile/profile"),
                    "sent_items_profile");
            }

            // Reloads learnings from the store before rebuilding the list, so the list also shows
            // learnings the mailbox knowledge pass wrote to the database.
            ReloadProfileLearningsFromStore();
            ReloadLearningsList();
            lastSentItemsAnalysisUtc = result.LastSentItemsAnalysisUtc;
            lastSentItemsAnalysisProvider = result.SentItemsAnalysisProvider;
            labelLastAnalysisValue.Text = FormatAnalysisValue(result.LastSentItemsAnalysisUtc);
            labelAnalysisProviderValue.Text = FormatValue(result.SentItemsAnalysisProvider);
            // A missing mailbox knowledge result is replaced by an empty one, so the counters
            // below can always be read.
            MailMemoryKnowledgeLearningResult knowledgeResult = result.MailboxKnowledgeResult
                ?? MailMemoryKnowledgeLearningResult.Empty(0);
            // A mailbox summary is shown when the mailbox pass processed any message or created or
            // updated any learning.
            bool hasMailboxKnowledgeSummary = knowledgeResult.ProcessedMessageCount > 0
                || knowledgeResult.CreatedLearningCount > 0
                || knowledgeResult.UpdatedLearningCount > 0;
            // Chooses among three status texts. For example, 0 sent items and 40 mailbox messages
            // gives the mailbox-only text; 25 sent items and 40 mailbox messages gives the
            // combined text with 25 first; no mailbox activity gives only the sent-items count.
            if (hasMailboxKnowledgeSummary && result.ProcessedMessageCount == 0)
            {
                labelLearningsStatus.Text = AppendMailboxKnowledgeCoverage(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        GetString("Options.Learnings.RebuildCompletedMailboxOnlyStatus"),
                        knowledgeResult.ProcessedMessageCount,
                        knowledgeResult.CreatedLearningCount,
                        knowledgeResult.UpdatedLearningCount),
                    knowledgeResult.OldestProcessedMessageUtc,
                    knowledgeResult.NewestProcessedMessageUtc);
            }
            else if (hasMailboxKnowledgeSummary)
            {
                labelLearningsStatus.Text = AppendMailboxKnowledgeCoverage(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        GetString("Options.Learnings.RebuildCompletedWithMailboxStatus"),
                        result.ProcessedMessageCount,
                        knowledgeResult.ProcessedMessageCount,
                        knowledgeResult.CreatedLearningCount,
                        knowledgeResult.UpdatedLearningCount),
                    knowledgeResult.OldestProcessedMessageUtc,
                    knowledgeResult.NewestProcessedMessageUtc);
            }
            else
            {
                labelLearningsStatus.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    GetString("Options.Learnings.RebuildCompletedStatus"),
                    result.ProcessedMessageCount);
            }

            // Creates settings if none exist yet, so the assignments below have a target.
            if (ProfileSettings == null)
            {
                ProfileSettings = new ProfileSettings();
            }

            // Both profiles are assigned even when blank, so a rebuild that returns no text clears
            // the stored profile. Sent-items analysis is switched on as well.
            ProfileSettings.WritingProfile = writingProfile;
            ProfileSettings.ExpertiseProfile = expertiseProfile;
            ProfileSettings.LastSentItemsAnalysisUtc = result.LastSentItemsAnalysisUtc;
            ProfileSettings.SentItemsAnalysisProvider = result.SentItemsAnalysisProvider;
            ProfileSettings.AnalyzeSentItemsToImproveStyle = true;
        }

        private void ReloadProfileLearningsFromStore()
        {
            // Skipped when no database path is set. Only the Learnings list is replaced, and only
            // when the loaded settings have one; any exception is logged as a warning and ignored.
            try
            {
                if (string.IsNullOrWhiteSpace(API.DatabasePath))
                {
                    return;
                }

                ProfileSettings latest = ProfileSettingsStore.Load(API.DatabasePath);
                if (latest?.Learnings != null)
                {
                    ProfileSettings.Learnings = latest.Learnings;
                }
            }
            catch (System.Exception ex)
            {
                API.Logger?.Warn(ex, "Failed to reload learnings after mailbox knowledge rebuild.");
            }
        }

        private void ApplySentItemsLearningImportState(Utils.SentItemsLearningImportStateSnapshot state)
        {
            // Returns once the form is disposed, so a late snapshot does not touch controls that
            // no longer exist.
            if (IsDisposed)
            {
                return;
            }

            // A null snapshot is handled as Idle, which hides the bar and leaves the status label
            // unchanged.
            Utils.SentItemsLearningImportStateSnapshot normalizedState = state
                ?? new Utils.SentItemsLearningImportStateSnapshot
                {
                    StateKind = Utils.SentItemsLearningImportStateKind.Idle
                };

            learningRebuildInProgress = normalizedState.StateKind == Utils.SentItemsLearningImportStateKind.Running;
            // Both sub-flags need a running rebuild. Which one is set depends on the mode and
            // progress checks, and they select which rebuild button becomes a cancel button.
            sentItemsProfileRebuildInProgress = learningRebuildInProgress
                && IsSentItemsProfileImportMode(normalizedState.Mode, normalizedState.Progress);
            mailboxKnowledgeRebuildInProgress = learningRebuildInProgress
                && IsMailboxKnowledgeImportMode(normalizedState.Mode, normalizedState.Progress);
            if (learningRebuildInProgress)
            {
                SetLearningsRebuildProgressVisible(true);
                // With progress the bar and label show detailed chunk progress. Without it the bar
                // shows an indeterminate marquee and a generic status.
                if (normalizedState.Progress != null)
                {
                    UpdateSentItemsRebuildProgress(normalizedState.Progress);
                }
                else
                {
                    progressLearningsRebuild.Style = ProgressBarStyle.Marquee;
                    progressLearningsRebuild.MarqueeAnimationSpeed = 24;
                    labelLearningsStatus.Text = GetString("Options.Learnings.RebuildStatus");
                }
            }
            else
            {
                SetLearningsRebuildProgressVisible(false);
                // Idle has no case here, so the existing status text stays.
                switch (normalizedState.StateKind)
                {
                    case Utils.SentItemsLearningImportStateKind.Completed:
                        ApplyCompletedSentItemsProfileRebuild(normalizedState.Result);
                        break;
                    case Utils.SentItemsLearningImportStateKind.Canceled:
                        labelLearningsStatus.Text = GetString("Options.Learnings.RebuildCanceledStatus");
                        break;
                    case Utils.SentItemsLearningImportStateKind.Failed:
                        labelLearningsStatus.Text = string.IsNullOrWhiteSpace(normalizedState.FailureMessage)
                            ? GetString("Options.Learnings.RebuildFailedStatus")
                            : NormalizeMultilineTextForEditing(normalizedState.FailureMessage);
                        break;
                }
            }

            // Must run after the flags above are set: enablement reads them, and the capture
            // hand-off only applies when no rebuild is running.
            UpdateSentItemsAnalysisRebuildUi();
            ApplyMailboxKnowledgeProgressOwner();
            RefreshLearningsRebuildProgressDisplay();
        }

        private void ApplyMailMemoryCaptureState(Utils.MailMemoryCaptureStateSnapshot state)
        {
            if (IsDisposed)
            {
                return;
            }

            Utils.MailMemoryCaptureStateSnapshot normalizedState = state
                ?? new Utils.MailMemoryCaptureStateSnapshot
                {
                    StateKind = Utils.MailMemoryCaptureStateKind.Idle
                };
            // The flags are recorded even when a rebuild owns the display, so later enablement
            // checks still see the capture state.
            mailMemoryCaptureInProgress = normalizedState.StateKind == Utils.MailMemoryCaptureStateKind.Running;
            mailMemoryCaptureCancellationRequested = normalizedState.IsCancellationRequested;
            // The box and the paused status follow the dialog's own setting, so a tick stays while
            // the runtime state is still Paused until OK resumes capture.
            SetMailboxCaptureEnabledChecked(ProfileSettings?.MailMemoryCapturePaused != true);

            // A running rebuild has priority over the shared bar and label, so capture progress is
            // not shown until the rebuild ends.
            if (learningRebuildInProgress)
            {
                return;
            }

            if (mailMemoryCaptureInProgress)
            {
                SetLearningsRebuildProgressVisible(true);
                if (progressLearningsRebuild.Style != ProgressBarStyle.Marquee)
                {
                    progressLearningsRebuild.Style = ProgressBarStyle.Marquee;
                    progressLearningsRebuild.MarqueeAnimationSpeed = 24;
                }

                string folderPath = string.IsNullOrWhiteSpace(normalizedState.ActiveFolderPath)
                    ? GetString("Options.Learnings.MailboxCaptureFolderFallback")
                    : normalizedState.ActiveFolderPath;
                // Counts are clamped at zero before formatting. A blank active folder path is
                // replaced by a localized fallback.
                labelLearningsStatus.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    GetString("Options.Learnings.MailboxCaptureStatus"),
                    Math.Max(0, normalizedState.TotalStoredMessageCount),
                    Math.Max(0, normalizedState.CapturedMessageCount),
                    Math.Max(0, normalizedState.PendingMessageCount),
                    Math.Max(0, normalizedState.ActiveFolderIndex),
                    Math.Max(0, normalizedState.TotalFolderCount),
                    folderPath);
                if (normalizedState.IsCancellationRequested)
                {
                    // When a stop has been requested, the stopping title is put in front of the
                    // capture status.
                    labelLearningsStatus.Text = GetString("Pane.Status.StoppingTitle") + " " + labelLearningsStatus.Text;
                }
                // Marks the label as written by capture, so it can be cleared once capture stops
                // without wiping a status written by a rebuild.
                mailMemoryCaptureStatusOwned = true;
            }
            else
            {
                SetLearningsRebuildProgressVisible(false);
                // A paused setting keeps a paused message and keeps ownership. Otherwise the label
                // is cleared only if capture wrote it.
                if (ProfileSettings?.MailMemoryCapturePaused == true)
                {
                    labelLearningsStatus.Text = GetString("Options.Learnings.MailboxCapturePausedStatus");
                    mailMemoryCaptureStatusOwned = true;
                }
                else if (mailMemoryCaptureStatusOwned)
                {
                    labelLearningsStatus.Text = string.Empty;
                    mailMemoryCaptureStatusOwned = false;
                }
                // The cancel request no longer applies once capture has stopped, and clearing it
                // lets the capture checkbox be enabled again.
                mailMemoryCaptureCancellationRequested = false;
            }

            UpdateSentItemsAnalysisRebuildUi();
            RefreshLearningsRebuildProgressDisplay();
        }

        private void ApplyMailboxKnowledgeProgressOwner()
        {
            // Hands the shared display to capture only when no rebuild is running, using the
            // capture state held by API.
            if (!learningRebuildInProgress)
            {
                ApplyMailMemoryCaptureState(API.CurrentMailMemoryCaptureState);
            }
        }

        private void SetLearningsRebuildProgressVisible(bool visible)
        {
            // Returns early when visibility is unchanged, so repeated calls do not reset the style
            // or value in the middle of a run. On a change, the bar is reset to a 0 to 100 range
            // at zero.
            if (progressLearningsRebuild.Visible == visible)
            {
                return;
            }

            progressLearningsRebuild.Visible = visible;
            progressLearningsRebuild.Style = visible ? ProgressBarStyle.Continuous : ProgressBarStyle.Blocks;
            progressLearningsRebuild.MarqueeAnimationSpeed = 0;
            progressLearningsRebuild.Minimum = 0;
            progressLearningsRebuild.Maximum = 100;
            progressLearningsRebuild.Value = visible ? 0 : 0;
        }

        private void RefreshLearningsRebuildProgressDisplay()
        {
            // Repainting needs a live window handle, so the call is skipped before the handle
            // exists or after disposal.
            if (!IsHandleCreated || IsDisposed)
            {
                return;
            }

            progressLearningsRebuild.Invalidate();
            labelLearningsStatus.Invalidate();
        }

        private void UpdateSentItemsRebuildProgress(SentItemsLearningImportProgress progress)
        {
            if (progress == null)
            {
                return;
            }

            // Clamps the snapshot: the total is at least 1, which also keeps the division below
            // away from zero; completed stays within 0 to total; the chunk start is within 1 to
            // total; and the chunk end is at least the start.
            int localMessageCount = Math.Max(1, progress.TotalMessageCount);
            int localCompletedCount = Math.Max(0, Math.Min(progress.CompletedMessageCount, localMessageCount));
            int chunkStartIndex = Math.Max(1, Math.Min(progress.CurrentChunkStartMessageIndex, localMessageCount));
            int chunkEndIndex = Math.Max(chunkStartIndex, Math.Min(progress.CurrentChunkEndMessageIndex, localMessageCount));
            int progressValue = Math.Max(0, Math.Min(100, (localCompletedCount * 100) / localMessageCount));
            // While a chunk is in flight the bar shows a marquee. For example, with total 200,
            // completed 50 and chunk 51 to 100, 50 < 100 gives a marquee. Once completed reaches
            // 100, the bar turns continuous at 100*100/200 = 50.
            if (localCompletedCount < chunkEndIndex)
            {
                if (progressLearningsRebuild.Style != ProgressBarStyle.Marquee)
                {
                    progressLearningsRebuild.Style = ProgressBarStyle.Marquee;
                    progressLearningsRebuild.MarqueeAnimationSpeed = 24;
                }
            }
            else
            {
                if (progressLearningsRebuild.Style != ProgressBarStyle.Continuous)
                {
                    progressLearningsRebuild.Style = ProgressBarStyle.Continuous;
                    progressLearningsRebuild.MarqueeAnimationSpeed = 0;
                }

                progressLearningsRebuild.Value = progressValue;
            }

            // The argument order matches the format strings: chunk start, chunk end, total, chunk
            // index, chunk count, created count, updated count. Chunk index and count are floored
            // at 1.
            string statusText = string.Format(
                CultureInfo.CurrentCulture,
                GetString(progress.Source == SentItemsLearningImportProgressSource.MailboxKnowledge
                    ? "Options.Learnings.MailboxKnowledgeRebuildStatus"
                    : "Options.Learnings.RebuildRangeStatus"),
                chunkStartIndex,
                chunkEndIndex,
                localMessageCount,
                Math.Max(1, progress.CurrentChunkIndex),
                Math.Max(1, progress.TotalChunkCount),
                progress.CreatedLearningCount,
                progress.UpdatedLearningCount);
            // Only mailbox knowledge progress adds the oldest-to-newest coverage of the selected
            // messages.
            labelLearningsStatus.Text = progress.Source == SentItemsLearningImportProgressSource.MailboxKnowledge
                ? AppendMailboxKnowledgeCoverage(statusText, progress.OldestSelectedMessageUtc, progress.NewestSelectedMessageUtc)
                : statusText;
        }

        private void UpdateSentItemsAnalysisRebuildUi()
        {
            // Every rebuild input is disabled while a rebuild runs. The lookback, message-count
            // and token-budget inputs also need their own analysis checkbox to be ticked.
            bool controlsEnabled = !learningRebuildInProgress;
            bool sentItemsControlsEnabled = controlsEnabled && chkAnalyzeSentItems.Checked;
            bool mailboxKnowledgeControlsEnabled = controlsEnabled && chkAnalyzeMailboxKnowledge.Checked;
            // The capture checkbox stays usable during a running capture so it can be unticked,
            // but it is disabled once cancellation has been requested.
            bool mailboxCaptureEnabled = !mailMemoryCaptureCancellationRequested
                && (controlsEnabled || mailMemoryCaptureInProgress);
            chkMailboxCaptureEnabled.Enabled = mailboxCaptureEnabled;
            labelMailboxCaptureHelp.Enabled = mailboxCaptureEnabled;
            chkAnalyzeSentItems.Enabled = controlsEnabled;
            chkAnalyzeMailboxKnowledge.Enabled = controlsEnabled;
            labelSentItemsLookbackCaption.Enabled = sentItemsControlsEnabled;
            cmbSentItemsLookback.Enabled = sentItemsControlsEnabled;
            labelSentItemsMessageCountCaption.Enabled = sentItemsControlsEnabled;
            numericSentItemsMessageCount.Enabled = sentItemsControlsEnabled;
            labelMailMemoryKnowledgeTokenBudgetCaption.Enabled = mailboxKnowledgeControlsEnabled;
            numericMailMemoryKnowledgeTokenBudgetMillions.Enabled = mailboxKnowledgeControlsEnabled;
            labelMailMemoryKnowledgeTokenBudgetEstimate.Enabled = mailboxKnowledgeControlsEnabled;
            // Both buttons need a runner. During its own rebuild a button stays enabled and reads
            // as cancel, while the other button is disabled.
            btnRebuildProfile.Enabled = sentItemsProfileRebuildRunner != null
                && (controlsEnabled || sentItemsProfileRebuildInProgress);
            btnRebuildProfile.Text = GetString(sentItemsProfileRebuildInProgress
                ? "Options.Learnings.CancelRebuildProfile"
                : "Options.Learnings.RebuildProfile");
            btnRebuildMailboxKnowledge.Enabled = sentItemsProfileRebuildRunner != null
                && (mailboxKnowledgeRebuildInProgress || controlsEnabled);
            btnRebuildMailboxKnowledge.Text = GetString(mailboxKnowledgeRebuildInProgress
                ? "Options.Learnings.CancelRebuildProfile"
                : "Options.Learnings.RebuildMailboxKnowledge");
        }

        private void SetMailboxCaptureEnabledChecked(bool value)
        {
            // Returns early when nothing would change, so no Checked event fires at all.
            if (chkMailboxCaptureEnabled.Checked == value)
            {
                return;
            }

            // The flag is raised only while Checked is set from code, so change handlers can tell
            // these updates apart from user clicks.
            suppressLearningEvents = true;
            chkMailboxCaptureEnabled.Checked = value;
            suppressLearningEvents = false;
        }
    }
}
