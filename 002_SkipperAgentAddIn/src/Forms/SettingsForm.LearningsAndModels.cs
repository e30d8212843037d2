/*
 * Backs the connection, model, about and learnings parts of the settings dialog. Known-facts
 * seeding and refreshing start on the UI thread and call `automaticKnownFactsLoader`. They post
 * the result back to the UI thread, where the Complete methods write `ProfileSettings` and rebuild
 * the list. Seeding and refreshing share `knownFactsLoadInProgress`, so only one load runs at a
 * time. Learnings live in `ProfileSettings.Learnings`. `UpsertLearning`, `RemoveLearning` and
 * `EditSelectedLearning` copy the four built-in rows into their own profile fields through
 * `SyncBuiltInLearningDetail`. `ReloadLearningsList` then rebuilds the list view from the
 * filtered, sorted records and keeps the current selection.
 */
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;
using System.ComponentModel;

namespace Skipper.Agent.AddIn.Forms
{
    internal partial class SettingsForm : Form
    {
        /// <summary>
        /// Tells whether an import status concerns the sent-items profile. When a progress report
        /// exists, its Source alone decides, so any one report counts for only one of the two
        /// kinds. Without progress the mode decides, and a full rebuild or an automatic run counts
        /// for both this kind and mailbox knowledge.
        /// </summary>
        private static bool IsSentItemsProfileImportMode(SentItemsLearningImportMode mode, SentItemsLearningImportProgress progress)
        {
            if (progress != null)
                return progress.Source == SentItemsLearningImportProgressSource.SentItems;

            return mode == SentItemsLearningImportMode.ManualFullRebuild ||
                   mode == SentItemsLearningImportMode.ManualSentItemsProfileRebuild ||
                   mode == SentItemsLearningImportMode.Automatic;
        }

        /// <summary>
        /// Mirror of the sent-items check above for mailbox knowledge. Again a progress report's
        /// Source overrides the mode.
        /// </summary>
        private static bool IsMailboxKnowledgeImportMode(SentItemsLearningImportMode mode, SentItemsLearningImportProgress progress)
        {
            if (progress != null)
                return progress.Source == SentItemsLearningImportProgressSource.MailboxKnowledge;

            return mode == SentItemsLearningImportMode.ManualFullRebuild ||
                   mode == SentItemsLearningImportMode.ManualMailboxKnowledgeRebuild ||
                   mode == SentItemsLearningImportMode.Automatic;
        }

        private void SetConnectionValidationProgressVisible(bool visible)
        {
            progressConnectionValidation.Visible = visible;
            // A marquee speed of zero stops the animation while the bar is hidden; 24 is used
            // while it is shown.
            progressConnectionValidation.MarqueeAnimationSpeed = visible ? 24 : 0;
        }

        /// <summary>
        /// Because `passed` defaults to null, setting a status without a result also hides any
        /// earlier check or cross.
        /// </summary>
        private void SetConnectionStatus(string statusText, bool? passed = null)
        {
            labelConnectionStatus.Text = statusText;
            SetConnectionTestResult(passed);
        }

        private void SetConnectionTestResult(bool? passed)
        {
            // Returns quietly when the label field is null, so callers need no guard of their own.
            if (labelConnectionTestResult == null)
                return;

            // No value means no test result, so the label is hidden and cleared rather than left
            // showing an old mark.
            if (!passed.HasValue)
            {
                labelConnectionTestResult.Visible = false;
                labelConnectionTestResult.Text = string.Empty;
                return;
            }

            // A check mark for a pass or a cross for a failure, coloured green or red below.
            labelConnectionTestResult.Text = passed.Value ? "\u2713" : "\u2715";
            labelConnectionTestResult.ForeColor = passed.Value
                ? Color.ForestGreen
                : Color.Firebrick;
            labelConnectionTestResult.Visible = true;
        }

        private void LayoutConnectionTestResult()
        {
            if (btnTestConnection == null || labelConnectionTestResult == null)
                return;

            labelConnectionTestResult.Left = btnTestConnection.Right + 12;
            // Centres the mark vertically on the button. For example, a 30 px button and a 16 px
            // label give an offset of (30 - 16) / 2 = 7. A label taller than the button gives a
            // negative value, which `Math.Max` clamps to 0, so the tops line up.
            labelConnectionTestResult.Top = btnTestConnection.Top + Math.Max(0, (btnTestConnection.Height - labelConnectionTestResult.Height) / 2);
        }

        private void OpenLargeTextEditor(TextBox textBox, string fieldLabel)
        {
            if (textBox == null)
                return;

            // The text box is changed only when the editor reports success. A null result is
            // stored as an empty string.
            if (TryEditLargeText(fieldLabel, textBox.Text, out var editedText))
                textBox.Text = editedText ?? string.Empty;
        }

        private void BeginSeedKnownFactsFromDirectory(System.Diagnostics.Stopwatch shownStopwatch)
        {
            // This flag is shared with `BeginRefreshKnownFactsFromDirectory`, so a seed and a
            // refresh never run at the same time.
            if (knownFactsLoadInProgress)
            {
                API.Logger?.Info("Known-facts seeding skipped because another known-facts load is already in progress.");
                return;
            }

            // Seeding happens only while `KnownFactsSummary` is null. An empty string counts as
            // already set, is logged as "empty" and is not overwritten.
            if (automaticKnownFactsLoader == null ||
                ProfileSettings == null ||
                ProfileSettings.KnownFactsSummary != null)
            {
                API.Logger?.Info(
                    "Known-facts seeding skipped. HasLoader={0}, HasProfile={1}, KnownFactsState={2}.",
                    automaticKnownFactsLoader != null,
                    ProfileSettings != null,
                    ProfileSettings?.KnownFactsSummary == null ? "null" :
                    ProfileSettings.KnownFactsSummary.Length == 0 ? "empty" :
                    "present");
                return;
            }

            try
            {
                // The flag is set and the button disabled before the loader starts.
                // `CompleteKnownFactsSeeding` undoes both, and so does the catch block if starting
                // the load throws.
                knownFactsLoadInProgress = true;
                btnRefreshKnownFacts.Enabled = false;
                var seedStopwatch = System.Diagnostics.Stopwatch.StartNew();

                var loadTask = automaticKnownFactsLoader();
                // With no continuation options, the continuation runs for success, fault and
                // cancellation alike, on the thread pool. `PostToUiThread` moves the completion
                // back to the UI thread because it touches controls. The returned task is
                // discarded on purpose.
                _ = loadTask.ContinueWith(
                    continuation => API.PostToUiThread(() =>
                    {
                        CompleteKnownFactsSeeding(continuation, shownStopwatch, seedStopwatch);
                    }, "CompleteKnownFactsSeeding"),
                    System.Threading.CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                // Reached only when the loader delegate or the continuation setup throws straight
                // away. The flag and the button are restored so a later attempt can run.
                knownFactsLoadInProgress = false;
                btnRefreshKnownFacts.Enabled = true;
                API.Logger?.Warn(ex, "Failed to seed known facts from automatic directory facts in Options.");
            }
        }

        private void CompleteKnownFactsSeeding(Task<string> loadTask, System.Diagnostics.Stopwatch shownStopwatch, System.Diagnostics.Stopwatch seedStopwatch)
        {
            // These are reset before any early return, so every outcome enables refresh again.
            knownFactsLoadInProgress = false;
            btnRefreshKnownFacts.Enabled = true;

            if (loadTask == null)
                return;

            if (loadTask.IsFaulted)
            {
                API.Logger?.Warn(loadTask.Exception?.GetBaseException(), "Failed to seed known facts from automatic directory facts in Options.");
                return;
            }

            if (loadTask.IsCanceled)
            {
                API.Logger?.Info("Known-facts seeding was canceled after {0} ms.", seedStopwatch.ElapsedMilliseconds);
                return;
            }

            // After the dialog is disposed, the result is only logged and is not written to the
            // profile or the list.
            if (IsDisposed)
            {
                API.Logger?.Info("Known-facts seeding finished after {0} ms, but the dialog was already disposed.", seedStopwatch.ElapsedMilliseconds);
                return;
            }

            var autoKnownFactsSummary = loadTask.Result;
            // The resolver decides from the current and the loaded summaries whether anything
            // should be stored. The second null check catches a summary set while the load was
            // running. For example, editing the known-facts learning goes through
            // `SyncBuiltInLearningDetail` and assigns `KnownFactsSummary`.
            var knownFactsResolution = KnownFactsSummaryResolver.Resolve(ProfileSettings.KnownFactsSummary, autoKnownFactsSummary);
            if (!knownFactsResolution.ShouldPersist || ProfileSettings.KnownFactsSummary != null)
            {
                API.Logger?.Info("Known-facts seeding completed in {0} ms, but no persisted update was needed.",
                    seedStopwatch.ElapsedMilliseconds);
                return;
            }

            // An existing known-facts row is never overwritten by seeding, even if the profile
            // summary is still null.
            if (FindLearning("known-facts/profile") != null)
            {
                API.Logger?.Info("Known-facts seeding completed in {0} ms, but the learnings list already had a known-facts row.",
                    seedStopwatch.ElapsedMilliseconds);
                return;
            }

            ProfileSettings.KnownFactsSummary = knownFactsResolution.PersistedKnownFactsSummary;
            // Tagged with source "directory". The upsert also mirrors the text back into
            // `KnownFactsSummary` through `SyncBuiltInLearningDetail`, so the value stored there
            // is the normalized one.
            UpsertLearning("known-facts/profile", knownFactsResolution.PersistedKnownFactsSummary, null, BuiltInLearningCatalog.GetDefinition("known-facts/profile"), "directory");
            ReloadLearningsList();
            API.Logger?.Info("Known-facts seeding populated the Learnings list in {0} ms. Total dialog shown elapsed={1} ms.",
                seedStopwatch.ElapsedMilliseconds,
                shownStopwatch?.ElapsedMilliseconds ?? 0);
        }

        /// <summary>
        /// Unlike seeding, a refresh runs whether or not a summary already exists, overwrites it,
        /// and reports its progress in the learnings status label.
        /// </summary>
        private void BeginRefreshKnownFactsFromDirectory()
        {
            if (knownFactsLoadInProgress)
            {
                API.Logger?.Info("Known-facts refresh skipped because another known-facts load is already in progress.");
                return;
            }

            if (automaticKnownFactsLoader == null || ProfileSettings == null)
            {
                API.Logger?.Info("Known-facts refresh skipped. HasLoader={0}, HasProfile={1}.",
                    automaticKnownFactsLoader != null,
                    ProfileSettings != null);
                return;
            }

            try
            {
                knownFactsLoadInProgress = true;
                btnRefreshKnownFacts.Enabled = false;
                labelLearningsStatus.Text = GetString("Options.Learnings.RefreshKnownFactsStatus");

                var refreshStopwatch = System.Diagnostics.Stopwatch.StartNew();
                var loadTask = automaticKnownFactsLoader();
                _ = loadTask.ContinueWith(
                    continuation => API.PostToUiThread(() =>
                    {
                        CompleteKnownFactsRefresh(continuation, refreshStopwatch);
                    }, "CompleteKnownFactsRefresh"),
                    System.Threading.CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                knownFactsLoadInProgress = false;
                btnRefreshKnownFacts.Enabled = true;
                labelLearningsStatus.Text = GetString("Options.Learnings.RefreshKnownFactsFailedStatus");
                API.Logger?.Warn(ex, "Failed to refresh known facts from automatic directory facts in Options.");
            }
        }

        private void CompleteKnownFactsRefresh(Task<string> loadTask, System.Diagnostics.Stopwatch refreshStopwatch)
        {
            knownFactsLoadInProgress = false;
            btnRefreshKnownFacts.Enabled = true;

            if (loadTask == null)
                return;

            if (loadTask.IsFaulted)
            {
                labelLearningsStatus.Text = GetString("Options.Learnings.RefreshKnownFactsFailedStatus");
                API.Logger?.Warn(loadTask.Exception?.GetBaseException(), "Failed to refresh known facts from automatic directory facts in Options.");
                return;
            }

            if (loadTask.IsCanceled)
            {
                labelLearningsStatus.Text = GetString("Options.Learnings.RefreshKnownFactsCanceledStatus");
                API.Logger?.Info("Known-facts refresh was canceled after {0} ms.", refreshStopwatch.ElapsedMilliseconds);
                return;
            }

            if (IsDisposed)
            {
                API.Logger?.Info("Known-facts refresh finished after {0} ms, but the dialog was already disposed.", refreshStopwatch.ElapsedMilliseconds);
                return;
            }

            // No resolver is used here: the loaded text replaces the current summary. If
            // `NormalizeText` yields null for it, `UpsertLearning` removes the known-facts row
            // instead of writing one.
            var knownFactsSummary = KnownFactsSummaryResolver.NormalizeForStorage(loadTask.Result);
            ProfileSettings.KnownFactsSummary = knownFactsSummary;
            UpsertLearning("known-facts/profile", knownFactsSummary, null, BuiltInLearningCatalog.GetDefinition("known-facts/profile"), "directory");
            ReloadLearningsList();
            labelLearningsStatus.Text = GetString("Options.Learnings.RefreshKnownFactsCompletedStatus");
            API.Logger?.Info("Known-facts refresh populated the Learnings list in {0} ms.",
                refreshStopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Shows the selected model at once, then fills the choices. Providers without a runtime
        /// catalog get the fixed list. Catalog providers need an API key; without one the list
        /// stays empty and only the typed text remains. As `async void`, this method catches every
        /// failure itself and falls back to the fixed list.
        /// </summary>
        private async void LoadModelChoices(ConnectionProvider provider, string selectedModel)
        {
            cmbModel.Text = selectedModel ?? string.Empty;

            if (!ConnectionProviderMetadataResolver.Resolve(provider).SupportsRuntimeModelCatalog())
            {
                LoadModelCombo(cmbModel, ResolveDisplayedModelChoices(provider, selectedModel), selectedModel);
                return;
            }

            var apiKey = txtApiKey.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(apiKey))
            {
                cmbModel.Items.Clear();
                cmbModel.Text = selectedModel ?? string.Empty;
                return;
            }

            cmbModel.Items.Clear();
            cmbModel.Text = selectedModel ?? string.Empty;

            try
            {
                // The client is disposed when the method ends, after the awaited call has
                // finished.
                using var httpClient = new HttpClient();
                var modelIds = await ModelCatalogService.GetAvailableModelsAsync(
                    httpClient,
                    provider,
                    apiKey,
                    string.Empty,
                    string.Empty,
                    string.Empty);

                // The dialog may close during the await, so controls are updated only while the
                // handle exists and the form is not disposed.
                if (!IsHandleCreated || IsDisposed)
                    return;

                LoadModelCombo(cmbModel, ResolveDisplayedModelChoices(provider, selectedModel, modelIds), selectedModel);
            }
            catch (Exception ex)
            {
                API.Logger?.Warn(ex, "Failed to populate model choices from {Provider}.", provider);
                if (IsHandleCreated && !IsDisposed)
                    LoadModelCombo(cmbModel, ResolveDisplayedModelChoices(provider, selectedModel), selectedModel);
            }
        }

        /// <summary>
        /// A provider with its own speech support lists its suggested models and restores the
        /// pending one. Any other provider gets a None entry plus one entry per model of each
        /// provider it can borrow speech from, labelled "provider - model".
        /// </summary>
        private void LoadSpeechModelChoices(ConnectionProvider provider)
        {
            cmbSpeechModel.Items.Clear();

            if (ConnectionProviderMetadataResolver.Resolve(provider).SupportsSpeechModel())
            {
                foreach (var modelId in ConnectionProviderMetadataResolver.Resolve(provider).GetSuggestedSpeechModels())
                    cmbSpeechModel.Items.Add(modelId);

                cmbSpeechModel.Text = NormalizeSpeechModel(provider, GetPendingSpeechModel(provider)) ?? string.Empty;
                return;
            }

            var connectionSettings = CreateConnectionSettingsSnapshot();
            var borrowableProviders = ConnectionVoiceInputResolver.GetBorrowableProviders(connectionSettings, provider);
            var pendingSharedSpeechProvider = GetPendingSpeechProvider(provider);
            var pendingSharedSpeechModel = GetPendingSpeechModel(provider);
            var noneOption = new BorrowedSpeechProviderOption(null, null, GetString("Options.Value.None"));

            cmbSpeechModel.Items.Add(noneOption);
            // With no pending shared provider, None is preselected. Otherwise nothing is selected
            // until an option matches. If none matches, `SelectedItem` ends up null and the box
            // shows no choice.
            object selectedSharedSpeechChoice = pendingSharedSpeechProvider.HasValue ? null : noneOption;

            foreach (var borrowedProvider in borrowableProviders)
            {
                var providerDisplayText = GetBorrowedSpeechProviderDisplayText(borrowedProvider);
                var providerSpeechModel = connectionSettings.GetSpeechModel(borrowedProvider);

                foreach (var modelId in ConnectionProviderMetadataResolver.Resolve(borrowedProvider).GetSuggestedSpeechModels())
                {
                    var option = new BorrowedSpeechProviderOption(borrowedProvider, modelId, providerDisplayText + " - " + modelId);
                    cmbSpeechModel.Items.Add(option);

                    // An exact match on provider and model always wins and can replace an earlier
                    // fallback. The fallback applies only while nothing is chosen and the pending
                    // model is blank; it then picks the borrowed provider's own configured speech
                    // model. For example, pending provider P with a blank model, P configured for
                    // m2, and suggestions m1 and m2 select "P - m2".
                    if (pendingSharedSpeechProvider.HasValue &&
                        pendingSharedSpeechProvider.Value == borrowedProvider &&
                        string.Equals(pendingSharedSpeechModel, modelId, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedSharedSpeechChoice = option;
                    }
                    else if (selectedSharedSpeechChoice == null &&
                             pendingSharedSpeechProvider.HasValue &&
                             pendingSharedSpeechProvider.Value == borrowedProvider &&
                             string.IsNullOrWhiteSpace(pendingSharedSpeechModel) &&
                             string.Equals(providerSpeechModel, modelId, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedSharedSpeechChoice = option;
                    }
                }
            }

            cmbSpeechModel.SelectedItem = selectedSharedSpeechChoice;
        }

        private void UpdateSpeechModelHeaderLayout()
        {
            if (panelSpeechModelHeader == null || cmbSpeechModel == null || tabConnection == null)
                return;

            panelSpeechModelHeader.Left = cmbSpeechModel.Left;
            // Stretches the header to the tab's right edge, leaving a 24 px margin, but never
            // narrower than the combo. For example, a client width of 600 and a left of 200 give
            // 600 - 200 - 24 = 376.
            var availableWidth = tabConnection.ClientSize.Width - panelSpeechModelHeader.Left - 24;
            panelSpeechModelHeader.Width = Math.Max(cmbSpeechModel.Width, availableWidth);
        }

        private string ResolveProductVersion()
        {
            // Returns null when the assembly has no version.
            return typeof(SettingsForm).Assembly.GetName().Version?.ToString();
        }

        private string ResolveCopyright()
        {
            var copyrightAttribute = typeof(SettingsForm).Assembly.GetCustomAttribute<System.Reflection.AssemblyCopyrightAttribute>();
            return NormalizeCopyright(copyrightAttribute?.Copyright);
        }

        private string ResolveOutlookVersion()
        {
            // In the designer no Outlook application is queried.
            if (isDesignEnvironment)
                return null;

            try
            {
                var version = Globals.ThisAddIn?.Application?.Version;
                if (string.IsNullOrWhiteSpace(version))
                    return null;

                // This is the bitness of the running process, which can differ from the operating
                // system's bitness reported by `ResolveWindowsVersion`.
                var processBitness = Environment.Is64BitProcess ? "64-bit" : "32-bit";
                return string.Format(CultureInfo.InvariantCulture, "{0} ({1})", version, processBitness);
            }
            catch
            {
                // Any failure reading the Outlook version yields null instead of an exception.
                return null;
            }
        }

        private string ResolveWindowsVersion()
        {
            try
            {
                // `Registry.GetValue` returns the supplied null when the value is missing. The `as
                // string` cast also turns a non-string value into null.
                var productName = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "ProductName",
                    null) as string;

                var buildNumber = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "CurrentBuildNumber",
                    null) as string;

                var operatingSystemBitness = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";

                // Both registry values must be present; otherwise the code falls through to the
                // environment-based text.
                if (!string.IsNullOrWhiteSpace(productName) && !string.IsNullOrWhiteSpace(buildNumber))
                    return string.Format(CultureInfo.InvariantCulture, "{0} {1} ({2})", productName, buildNumber, operatingSystemBitness);
            }
            catch
            {
            }

            // Fallback for environments where the registry is not readable.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} ({1})",
                Environment.OSVersion.VersionString,
                Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
        }

        private string NormalizeCopyright(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            return value
                .Replace("(c)", "\u00A9")
                .Replace("(C)", "\u00A9");
        }

        private string FormatValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? GetString("Options.Value.Unknown") : value;
        }

        private string FormatAnalysisValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return GetString("Options.Learnings.NotAnalyzed");

            // Parseable timestamps are shown as local time in the short general format of the
            // current culture. Anything unparseable is shown as it is stored.
            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedValue))
                return parsedValue.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

            return value;
        }

        private string AppendMailboxKnowledgeCoverage(string statusText, DateTime? oldestMessageUtc, DateTime? newestMessageUtc)
        {
            // Coverage is added only when both ends of the range are known.
            if (!oldestMessageUtc.HasValue || !newestMessageUtc.HasValue)
                return statusText;

            var coverageText = string.Format(
                CultureInfo.CurrentCulture,
                GetString("Options.Learnings.MailboxKnowledgeCoverageStatus"),
                FormatMailboxKnowledgeDate(oldestMessageUtc.Value),
                FormatMailboxKnowledgeDate(newestMessageUtc.Value));

            if (string.IsNullOrWhiteSpace(statusText))
                return coverageText;

            // The coverage text follows the status after trailing whitespace is trimmed, with one
            // space between them.
            return statusText.TrimEnd() + " " + coverageText;
        }

        private string FormatMailboxKnowledgeDate(DateTime value)
        {
            // Local or unspecified values are relabelled as UTC without shifting the clock time,
            // which treats them as already being UTC. The value is then shown as a local short
            // date.
            var utcValue = value.Kind == DateTimeKind.Utc
                ? value
                : DateTime.SpecifyKind(value, DateTimeKind.Utc);

            return utcValue.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
        }

        private string GetString(string key)
        {
            return localizationCatalog.GetString(locale, key);
        }

        private bool TryEditLargeText(string caption, string fieldLabel, string initialText, out string editedText)
        {
            // A blank caption falls back to the form's own title, and a blank field label falls
            // back to that window title.
            var windowTitle = string.IsNullOrWhiteSpace(caption) ? Text : caption.Trim();
            var primaryLabel = string.IsNullOrWhiteSpace(fieldLabel) ? windowTitle : fieldLabel.Trim();
            return LargeTextEditorForm.TryEdit(this, windowTitle, primaryLabel, initialText, out editedText, wordWrap: true);
        }

        private bool TryEditLargeText(string fieldLabel, string initialText, out string editedText)
        {
            // This overload uses the given field label as the window caption and the localized
            // summary-column text as the field label.
            return TryEditLargeText(fieldLabel, GetString("Options.Learnings.SummaryColumn"), initialText, out editedText);
        }

        private void EditSelectedLearning()
        {
            var learning = GetSelectedLearning();
            if (learning == null)
                return;

            var displayName = GetLearningDisplayName(learning);
            var selectedTextCaption = LearningRecordPresentationPolicy.GetEditorSecondaryCaption(
                learning,
                GetString("Options.Learnings.SummaryColumn"));

            // The editor opens on the detail text. The secondary caption comes from the
            // presentation policy, with the summary-column text as its default.
            if (!TryEditLargeText(displayName, selectedTextCaption, NormalizeMultilineTextForEditing(learning.DetailText), out var editedText))
                return;

            // When normalization yields null, the edit is treated as a request to delete the
            // learning.
            var normalizedText = NormalizeText(editedText);
            if (normalizedText == null)
            {
                RemoveLearning(learning.Name);
            }
            else
            {
                learning.DetailText = normalizedText;
                // Any saved edit marks the record as manual and active and stamps it as updated
                // now.
                learning.Source = "manual";
                learning.IsActive = true;
                learning.UpdatedAtUtc = DateTime.UtcNow;
                // Records that lack creation or last-used times take the update time, so neither
                // stays at `DateTime.MinValue`.
                if (learning.CreatedAtUtc == DateTime.MinValue)
                    learning.CreatedAtUtc = learning.UpdatedAtUtc;
                if (learning.LastUsedAtUtc == DateTime.MinValue)
                    learning.LastUsedAtUtc = learning.UpdatedAtUtc;
                // Keeps the profile field in step for the four built-in learnings.
                SyncBuiltInLearningDetail(learning.Name, normalizedText);
            }

            ReloadLearningsList();
            labelLearningsStatus.Text = string.Empty;
        }

        private void EnsureProfileLearningsList()
        {
            if (ProfileSettings == null)
                ProfileSettings = new ProfileSettings();

            if (ProfileSettings.Learnings == null)
                ProfileSettings.Learnings = new List<LearningRecord>();
        }

        private void ReloadLearningsList()
        {
            if (listViewLearnings == null)
                return;

            EnsureProfileLearningsList();

            // The selection is read before the items are cleared, because clearing drops it.
            var selectedLearningName = GetSelectedLearningName();

            // `BeginUpdate` and `EndUpdate` suppress redraws while the list is rebuilt.
            listViewLearnings.BeginUpdate();
            listViewLearnings.Items.Clear();

            var sortedLearnings = new List<LearningRecord>();
            for (var index = 0; index < ProfileSettings.Learnings.Count; index++)
            {
                var learning = ProfileSettings.Learnings[index];
                // Inactive, blank, self-description and, when hidden, mail-memory learnings are
                // left out.
                if (!IsVisibleLearning(learning))
                    continue;

                sortedLearnings.Add(learning);
            }

            // Sorted by the current column and direction through `CompareLearningListItems`.
            sortedLearnings.Sort(CompareLearningListItems);

            for (var index = 0; index < sortedLearnings.Count; index++)
            {
                var learning = sortedLearnings[index];
                var item = new ListViewItem(GetLearningListName(learning))
                {
                    Tag = learning.Name
                };

                item.SubItems.Add(FormatLearningListSummary(learning.SummaryText));
                item.SubItems.Add(GetLearningSourceDisplayText(learning.Source));
                item.SubItems.Add(FormatLearningUpdatedAt(learning.UpdatedAtUtc));

                listViewLearnings.Items.Add(item);

                // Reselects the row whose name matches the earlier selection, ignoring case.
                if (selectedLearningName != null &&
                    string.Equals(selectedLearningName, learning.Name, StringComparison.OrdinalIgnoreCase))
                {
                    item.Selected = true;
                    item.Focused = true;
                }
            }

            listViewLearnings.EndUpdate();
            // Updates the edit and delete buttons to match the restored selection.
            UpdateLearningSelectionUi();
        }

        private void UpdateLearningSelectionUi()
        {
            var selectedLearning = GetSelectedLearning();
            btnEditLearning.Enabled = selectedLearning != null;
            btnDeleteLearning.Enabled = selectedLearning != null;
        }

        private LearningRecord GetSelectedLearning()
        {
            var learningName = GetSelectedLearningName();
            return learningName == null ? null : FindLearning(learningName);
        }

        private string GetSelectedLearningName()
        {
            if (listViewLearnings == null || listViewLearnings.SelectedItems.Count <= 0)
                return null;

            // Only the first selected item is used; a blank Tag counts as no selection.
            var learningName = listViewLearnings.SelectedItems[0].Tag as string;
            return string.IsNullOrWhiteSpace(learningName) ? null : learningName;
        }

        private LearningRecord FindLearning(string name)
        {
            if (ProfileSettings?.Learnings == null || string.IsNullOrWhiteSpace(name))
                return null;

            for (var index = 0; index < ProfileSettings.Learnings.Count; index++)
            {
                var learning = ProfileSettings.Learnings[index];
                if (learning == null)
                    continue;

                // The search name is trimmed but stored names are compared as they are. With
                // duplicate names, the first match in list order is returned.
                if (string.Equals(learning.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                    return learning;
            }

            return null;
        }

        /// <summary>
        /// Adds or updates a learning by name. Text that normalizes to null removes the learning
        /// instead. A new record takes its display name, summary, scope and kind from the built-in
        /// definition, or from the name, "profile" and "general". An existing record keeps those
        /// and only gets its text, source, active flag and update time refreshed.
        /// </summary>
        private void UpsertLearning(string name, string detailText, string promptContextText, BuiltInLearningDefinition definition, string source = "manual")
        {
            var normalizedName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            if (normalizedName == null)
                return;

            var normalizedText = NormalizeText(detailText);
            if (normalizedText == null)
            {
                RemoveLearning(normalizedName);
                return;
            }

            EnsureProfileLearningsList();

            var learning = FindLearning(normalizedName);
            if (learning == null)
            {
                learning = new LearningRecord
                {
                    Name = normalizedName,
                    DisplayName = definition?.DisplayName ?? normalizedName,
                    SummaryText = definition?.SummaryText ?? normalizedName,
                    PromptContextText = NormalizeText(promptContextText),
                    Source = source,
                    ScopeType = definition?.ScopeType ?? "profile",
                    LearningKind = definition?.LearningKind ?? "general",
                    CreatedAtUtc = DateTime.UtcNow,
                    LastUsedAtUtc = DateTime.UtcNow
                };

                ProfileSettings.Learnings.Add(learning);
            }

            learning.DetailText = normalizedText;
            // A null prompt context keeps the one already stored.
            learning.PromptContextText = NormalizeText(promptContextText) ?? learning.PromptContextText;
            learning.Source = source;
            learning.IsActive = true;
            learning.UpdatedAtUtc = DateTime.UtcNow;

            SyncBuiltInLearningDetail(normalizedName, normalizedText);
        }

        private void RemoveLearning(string name)
        {
            EnsureProfileLearningsList();

            if (!string.IsNullOrWhiteSpace(name))
            {
                // Walks backwards so that `RemoveAt` does not skip the next element; every record
                // with a matching name is removed.
                for (var index = ProfileSettings.Learnings.Count - 1; index >= 0; index--)
                {
                    var learning = ProfileSettings.Learnings[index];
                    if (learning == null)
                        continue;

                    if (string.Equals(learning.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                        ProfileSettings.Learnings.RemoveAt(index);
                }
            }

            // Called even for a blank name, in which case the sync returns at once. Otherwise it
            // clears or renormalizes the matching built-in profile field.
            SyncBuiltInLearningDetail(name, null);
        }

        /// <summary>
        /// Copies text into the profile field for one of four built-in names; any other name is
        /// ignored. Known facts use `NormalizeForStorage` while the other three use
        /// `NormalizeText`. A null detail text, passed on removal, resets the field accordingly.
        /// </summary>
        private void SyncBuiltInLearningDetail(string name, string detailText)
        {
            if (ProfileSettings == null || string.IsNullOrWhiteSpace(name))
                return;

            if (string.Equals(name, "known-facts/profile", StringComparison.OrdinalIgnoreCase))
            {
                ProfileSettings.KnownFactsSummary = KnownFactsSummaryResolver.NormalizeForStorage(detailText);
                return;
            }

            if (string.Equals(name, "communication-preferences/profile", StringComparison.OrdinalIgnoreCase))
            {
                ProfileSettings.LearnedPreferencesSummary = NormalizeText(detailText);
                return;
            }

            if (string.Equals(name, "writing-style/profile", StringComparison.OrdinalIgnoreCase))
            {
                ProfileSettings.WritingProfile = NormalizeText(detailText);
                return;
            }

            if (string.Equals(name, "expertise-profile/profile", StringComparison.OrdinalIgnoreCase))
                ProfileSettings.ExpertiseProfile = NormalizeText(detailText);
        }

        private string GetLearningDetail(string name)
        {
            var learning = FindLearning(name);
            // Returns null for missing, inactive or currently hidden learnings.
            return IsVisibleLearning(learning) ? learning.DetailText : null;
        }

        private string GetLearningDisplayName(LearningRecord learning)
        {
            if (!string.IsNullOrWhiteSpace(learning?.DisplayName))
                return learning.DisplayName.Trim();

            return learning?.Name ?? string.Empty;
        }

        private string GetLearningListName(LearningRecord learning)
        {
            // The list shows the raw Name; the display name is used only when Name is blank.
            if (!string.IsNullOrWhiteSpace(learning?.Name))
                return learning.Name.Trim();

            return GetLearningDisplayName(learning);
        }

        private string FormatLearningListSummary(string value)
        {
            var normalizedValue = NormalizeMultilineTextForEditing(value);
            // Multiline summaries are flattened to one line so they fit in one list cell.
            return string.IsNullOrWhiteSpace(normalizedValue)
                ? string.Empty
                : normalizedValue.Replace(Environment.NewLine, " ").Trim();
        }

        private int CompareLearningListItems(LearningRecord left, LearningRecord right)
        {
            int result;
            // Column 0 and any other value sort by name, 1 by summary, 2 by localized source
            // label, and 3 by update time.
            switch (_learningsSortColumn)
            {
                case 1:
                    result = string.Compare(FormatLearningListSummary(left?.SummaryText), FormatLearningListSummary(right?.SummaryText), StringComparison.CurrentCultureIgnoreCase);
                    break;
                case 2:
                    result = string.Compare(GetLearningSourceDisplayText(left?.Source), GetLearningSourceDisplayText(right?.Source), StringComparison.CurrentCultureIgnoreCase);
                    break;
                case 3:
                    // A null left record sorts first unless the right one is also null. A null
                    // right record is compared as `DateTime.MinValue`.
                    result = left == null ? (right == null ? 0 : -1) : left.UpdatedAtUtc.CompareTo(right?.UpdatedAtUtc ?? DateTime.MinValue);
                    break;
                default:
                    result = string.Compare(GetLearningListName(left), GetLearningListName(right), StringComparison.CurrentCultureIgnoreCase);
                    break;
            }

            // Descending order negates the result. The name tie-break below is not negated, so
            // equal rows stay in ascending name order either way.
            if (!_learningsSortAscending)
                result = -result;

            if (result == 0)
                return string.Compare(GetLearningListName(left), GetLearningListName(right), StringComparison.CurrentCultureIgnoreCase);

            return result;
        }

        private string GetLearningSourceDisplayText(string source)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals(source, "mail_memory"))
                return GetString("Options.Learnings.Source.MailMemory");

            if (StringComparer.OrdinalIgnoreCase.Equals(source, "sent_items_profile"))
                return GetString("Options.Learnings.Source.SentItemsProfile");

            if (StringComparer.OrdinalIgnoreCase.Equals(source, "directory"))
                return GetString("Options.Learnings.Source.Directory");

            // Null or unknown sources are shown with the Manual label.
            return GetString("Options.Learnings.Source.Manual");
        }

        private string FormatLearningUpdatedAt(DateTime value)
        {
            // `DateTime.MinValue` marks an unset time and shows as blank.
            return value == DateTime.MinValue
                ? string.Empty
                : value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        }

        private bool IsVisibleLearning(LearningRecord learning)
        {
            // When the checkbox field is null, all persistable learnings are shown.
            return IsPersistableLearning(learning) && (chkShowAutomaticMailboxLearnings == null || chkShowAutomaticMailboxLearnings.Checked || !IsAutomaticMailboxLearning(learning));
        }

        private bool IsPersistableLearning(LearningRecord learning)
        {
            // Inactive records, blank names or details, and the self-description learning are
            // never persisted or shown.
            return learning != null &&
                learning.IsActive &&
                !string.IsNullOrWhiteSpace(learning.Name) &&
                !string.Equals(learning.Name, "self-description/profile", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(learning.DetailText);
        }

        private bool IsAutomaticMailboxLearning(LearningRecord learning)
        {
            // Learnings whose source is "mail_memory" count as automatic mailbox learnings and are
            // hidden unless the checkbox is ticked.
            return StringComparer.OrdinalIgnoreCase.Equals(learning?.Source, "mail_memory");
        }
    }
}
