/*
 * Backs the connection tab of the settings form. It shows and hides provider-specific controls,
 * stacks the collapsible advanced-limits and usage groups, and keeps the tab's scroll range
 * matched to them. It loads and formats the token-usage grid and converts advanced limits between
 * text boxes, per-provider pending dictionaries and catalog defaults. Permission-behavior,
 * provider, lookback and mailbox-budget values are mapped to and from their display forms. Most
 * methods read shared form state (currentProvider, the pending* dictionaries, the expand flags),
 * so UpdateConnectionPage should run after that state changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.AddIn.Utils;

namespace Skipper.Agent.AddIn.Forms
{
	internal partial class SettingsForm : Form
    {
        /// <summary>
        /// Rebuilds the connection page for currentProvider. The integration and its setup actions
        /// are resolved before UpdateConnectionStatus and the setup-action UI run, because both
        /// read currentProviderIntegration. The layout passes go last so they measure the texts and
        /// visibility set above.
        /// </summary>
        private void UpdateConnectionPage()
        {
            currentProviderIntegration = connectionProviderIntegrationResolver?.Resolve(currentProvider);
            // A missing resolver or integration gives an empty action list, so the Count and index
            // checks below need no null check.
            currentProviderSetupActions = currentProviderIntegration?.GetSetupActions(CreateConnectionSettingsSnapshot()) ?? Array.Empty<IProviderSetupAction>();
            UpdateConnectionStatus();
            var isLocalCodex = IsLocalCodexProvider(currentProvider);
            var hasProviderSetupActions = currentProviderSetupActions.Count > 0;
            var supportsSpeechModel = ConnectionProviderMetadataResolver.Resolve(currentProvider).SupportsSpeechModel();
            var voiceUnavailable = !supportsSpeechModel;
            // Counts the other providers voice input could borrow speech transcription from; any
            // match keeps the speech-model picker usable even when this provider has no speech
            // model.
            var hasSpeechTranscriptionFallback = ConnectionVoiceInputResolver.GetBorrowableProviders(CreateConnectionSettingsSnapshot(), currentProvider).Length > 0;
            labelVoiceNote.Text = voiceUnavailable ? GetString("Options.Connection.VoiceUnavailableAnthropic") : string.Empty;
            labelVoiceNote.Visible = voiceUnavailable;
            labelSpeechModelCaption.Enabled = supportsSpeechModel || hasSpeechTranscriptionFallback;
            cmbSpeechModel.Enabled = supportsSpeechModel || hasSpeechTranscriptionFallback;
            // With native speech support the combo takes free text (DropDown); when only a
            // borrowed transcription path exists the user must pick a listed entry (DropDownList).
            cmbSpeechModel.DropDownStyle = supportsSpeechModel ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            // When IsLocalCodexProvider is true the key box is hidden, read-only and unmasked, and
            // GetCurrentEditableApiKey ignores its text.
            labelApiKeyCaption.Visible = !isLocalCodex;
            txtApiKey.Visible = !isLocalCodex;
            txtApiKey.ReadOnly = isLocalCodex;
            txtApiKey.UseSystemPasswordChar = !isLocalCodex;
            labelProviderApiKeyCaption.Text = hasProviderSetupActions
                ? GetString(currentProviderSetupActions[0].CaptionKey)
                : GetString("Options.Connection.ApiKeyLinkLabel");
            UpdateProviderSetupActionsUi();
            linkProviderApiKey.Visible = !hasProviderSetupActions;
            linkProviderApiKey.Text = GetProviderApiKeyPortalUri(currentProvider);
            linkProviderPricing.Text = GetProviderPricingPortalUri(currentProvider);
            // Anchors are reset to Left before the row panels lay out again, so the caption,
            // action panel and link stay left-aligned whatever their new widths.
            labelProviderApiKeyCaption.Anchor = AnchorStyles.Left;
            providerSetupActionsPanel.Anchor = AnchorStyles.Left;
            linkProviderApiKey.Anchor = AnchorStyles.Left;
            panelProviderApiKeyRow.PerformLayout();
            LayoutConnectionHeaderRows();
            UpdateSpeechModelHeaderLayout();
            panelSpeechModelHeader.PerformLayout();
            btnResetAdvancedLimits.Enabled = advancedLimitsExpanded;
            ApplyConnectionSectionLayout();
        }

        /// <summary>
        /// Applies the texts for the collapsible groups and the usage grid headers. The group
        /// captions are set to a single space, and the visible headings come from the separate
        /// header and chevron labels.
        /// </summary>
        private void ApplyAdvancedConnectionText()
        {
            groupAdvancedLimits.Text = " ";
            labelAdvancedLimitsChevron.Text = advancedLimitsExpanded ? "▾" : "▸";
            labelAdvancedLimitsHeader.Text = "Advanced Limits";
            groupUsageStatistics.Text = " ";
            labelUsageStatisticsChevron.Text = usageStatisticsExpanded ? "▾" : "▸";
            labelUsageStatisticsHeader.Text = GetString("Options.Connection.UsageGroup");
            labelAdvancedLimitsHelp.Text = "Model defaults are seeded from the built-in catalog. Edit these values only when your account limits or provider behavior differ from the defaults.";
            labelContextWindowTokensCaption.Text = "Context window";
            labelReservedOutputTokensCaption.Text = "Reserved output";
            labelMaxSingleRequestTokensCaption.Text = "Request cap";
            labelTokensPerMinuteCaption.Text = "Tokens/min";
            labelRequestsPerMinuteCaption.Text = "Requests/min";
            btnResetAdvancedLimits.Text = "Reset";

            // Headers are only rewritten once InitializeConnectionUsageGrid has added its four
            // columns; indices 0 to 3 follow the order they were added in.
            if (gridConnectionUsage.Columns.Count >= 4)
            {
                gridConnectionUsage.Columns[0].HeaderText = GetString("Options.Connection.UsagePeriodColumn");
                gridConnectionUsage.Columns[1].HeaderText = GetString("Options.Connection.UsagePromptColumn");
                gridConnectionUsage.Columns[2].HeaderText = GetString("Options.Connection.UsageCompletionColumn");
                gridConnectionUsage.Columns[3].HeaderText = GetString("Options.Connection.UsageTotalColumn");
            }
        }

        /// <summary>
        /// Stacks the advanced-limits, usage and validation groups below the test button with
        /// 12-pixel gaps, sizing each from its expand flag. Example: button bottom 300, limits
        /// collapsed (56), usage expanded (224) gives limits at 312, usage at 380 and validation at
        /// 616.
        /// </summary>
        private void ApplyConnectionSectionLayout()
        {
            // Content panels are attached only when their section is expanded; collapsed sections
            // just hide the panel.
            if (advancedLimitsExpanded)
            {
                EnsureAdvancedLimitsContentAttached();
            }

            if (usageStatisticsExpanded)
            {
                EnsureUsageStatisticsContentAttached();
            }

            panelAdvancedLimitsContent.Visible = advancedLimitsExpanded;
            panelUsageStatisticsContent.Visible = usageStatisticsExpanded;

            var groupTop = btnTestConnection.Bottom + 12;
            groupAdvancedLimits.Top = groupTop;
            groupAdvancedLimits.Height = advancedLimitsExpanded
                ? 202
                : 56;
            groupUsageStatistics.Top = groupAdvancedLimits.Bottom + 12;
            groupUsageStatistics.Height = usageStatisticsExpanded
                ? 224
                : 56;
            labelAdvancedLimitsChevron.Text = advancedLimitsExpanded ? "▾" : "▸";
            labelUsageStatisticsChevron.Text = usageStatisticsExpanded ? "▾" : "▸";

            var validationTop = groupUsageStatistics.Bottom + 12;
            groupConnectionValidation.Top = validationTop;
            // The validation group fills the rest of the tab less a 24-pixel margin but never
            // drops below 138. Example: client height 800 and top 616 give 160; client height 700
            // gives 60, so 138 is used.
            var validationHeight = tabConnection.ClientSize.Height - validationTop - 24;
            groupConnectionValidation.Height = Math.Max(138, validationHeight);

            btnResetAdvancedLimits.Enabled = advancedLimitsExpanded;
            // Must run last, since it reads the validation group's final Bottom.
            ClampConnectionScrollRange();
        }

        /// <summary>
        /// Sets the scroll extent to the validation group's bottom plus 24 and pulls the view back
        /// when collapsing has left it past the new end.
        /// </summary>
        private void ClampConnectionScrollRange()
        {
            if (tabConnection == null || tabConnection.IsDisposed)
            {
                return;
            }

            var minHeight = groupConnectionValidation.Bottom + 24;
            tabConnection.AutoScrollMinSize = new Size(0, minHeight);

            // AutoScrollPosition reports a negative Y while scrolled, so it is negated to get a
            // positive offset, and a positive point is assigned back.
            var currentOffset = Math.Max(0, -tabConnection.AutoScrollPosition.Y);
            var visibleHeight = Math.Max(1, tabConnection.ClientSize.Height);
            // Example: content height 778 and visible height 700 give a maximum offset of 78; an
            // offset of 150 is moved back to 78, while an offset of 40 is left alone.
            var maxOffset = Math.Max(0, minHeight - visibleHeight);
            if (currentOffset <= maxOffset)
            {
                return;
            }

            tabConnection.AutoScrollPosition = new Point(0, maxOffset);
        }

        /// <summary>
        /// Rebuilds the usage grid with one period column and three right-aligned numeric columns,
        /// all read-only and unsortable, in system colors.
        /// </summary>
        private void InitializeConnectionUsageGrid()
        {
            gridConnectionUsage.Columns.Clear();
            gridConnectionUsage.Rows.Clear();
            // Header visual styles are turned off so the header colors set below take effect.
            gridConnectionUsage.EnableHeadersVisualStyles = false;
            gridConnectionUsage.BackgroundColor = SystemColors.Window;
            gridConnectionUsage.GridColor = SystemColors.ControlLight;
            gridConnectionUsage.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            gridConnectionUsage.DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
            gridConnectionUsage.DefaultCellStyle.BackColor = SystemColors.Window;
            gridConnectionUsage.DefaultCellStyle.ForeColor = SystemColors.ControlText;
            gridConnectionUsage.ColumnHeadersDefaultCellStyle.BackColor = SystemColors.Control;
            gridConnectionUsage.ColumnHeadersDefaultCellStyle.ForeColor = SystemColors.ControlText;
            gridConnectionUsage.ColumnHeadersDefaultCellStyle.SelectionBackColor = SystemColors.Control;
            gridConnectionUsage.ColumnHeadersDefaultCellStyle.SelectionForeColor = SystemColors.ControlText;
            // AutoGenerateColumns is off, so only the four columns defined here exist;
            // ApplyAdvancedConnectionText and LoadConnectionUsageGrid depend on that.
            gridConnectionUsage.AutoGenerateColumns = false;

            var periodColumn = new DataGridViewTextBoxColumn
            {
                Name = "colUsagePeriod",
                HeaderText = GetString("Options.Connection.UsagePeriodColumn"),
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 34F,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            var promptColumn = CreateUsageValueColumn("colUsagePrompt", GetString("Options.Connection.UsagePromptColumn"));
            var completionColumn = CreateUsageValueColumn("colUsageCompletion", GetString("Options.Connection.UsageCompletionColumn"));
            var totalColumn = CreateUsageValueColumn("colUsageTotal", GetString("Options.Connection.UsageTotalColumn"));

            gridConnectionUsage.Columns.Add(periodColumn);
            gridConnectionUsage.Columns.Add(promptColumn);
            gridConnectionUsage.Columns.Add(completionColumn);
            gridConnectionUsage.Columns.Add(totalColumn);
        }

        /// <summary>
        /// Fills seven fixed rows, one per reporting period, from connectionUsageSummary. A period
        /// missing from the summary shows zeros.
        /// </summary>
        private void LoadConnectionUsageGrid()
        {
            // Adding a row of values to a DataGridView that has no columns throws, so loading
            // waits until the grid is initialized.
            if (gridConnectionUsage.Columns.Count == 0)
            {
                return;
            }

            // A null summary is replaced by an empty one, so every row still appears with zero
            // counts.
            var summary = connectionUsageSummary ?? new TranscriptTokenUsageSummary();
            gridConnectionUsage.Rows.Clear();
            gridConnectionUsage.Rows.Add(
                GetString("Options.Connection.Usage.Today"),
                FormatUsageCount(summary.Today?.PromptTokens ?? 0L),
                FormatUsageCount(summary.Today?.CompletionTokens ?? 0L),
                FormatUsageCount(summary.Today?.TotalTokens ?? 0L));
            gridConnectionUsage.Rows.Add(
                GetString("Options.Connection.Usage.Yesterday"),
                FormatUsageCount(summary.Yesterday?.PromptTokens ?? 0L),
                FormatUsageCount(summary.Yesterday?.CompletionTokens ?? 0L),
                FormatUsageCount(summary.Yesterday?.TotalTokens ?? 0L));
            gridConnectionUsage.Rows.Add(
                GetString("Options.Connection.Usage.Last7Days"),
                FormatUsageCount(summary.Last7Days?.PromptTokens ?? 0L),
                FormatUsageCount(summary.Last7Days?.CompletionTokens ?? 0L),
                FormatUsageCount(summary.Last7Days?.TotalTokens ?? 0L));
            gridConnectionUsage.Rows.Add(
                GetString("Options.Connection.Usage.ThisMonth"),
                FormatUsageCount(summary.ThisMonth?.PromptTokens ?? 0L),
                FormatUsageCount(summary.ThisMonth?.CompletionTokens ?? 0L),
                FormatUsageCount(summary.ThisMonth?.TotalTokens ?? 0L));
            gridConnectionUsage.Rows.Add(
                GetString("Options.Connection.Usage.LastMonth"),
                FormatUsageCount(summary.LastMonth?.PromptTokens ?? 0L),
                FormatUsageCount(summary.LastMonth?.CompletionTokens ?? 0L),
                FormatUsageCount(summary.LastMonth?.TotalTokens ?? 0L));
            gridConnectionUsage.Rows.Add(
                GetString("Options.Connection.Usage.ThisYear"),
                FormatUsageCount(summary.ThisYear?.PromptTokens ?? 0L),
                FormatUsageCount(summary.ThisYear?.CompletionTokens ?? 0L),
                FormatUsageCount(summary.ThisYear?.TotalTokens ?? 0L));
            gridConnectionUsage.Rows.Add(
                GetString("Options.Connection.Usage.Lifetime"),
                FormatUsageCount(summary.Lifetime?.PromptTokens ?? 0L),
                FormatUsageCount(summary.Lifetime?.CompletionTokens ?? 0L),
                FormatUsageCount(summary.Lifetime?.TotalTokens ?? 0L));

            // The first cell becomes current so the grid opens scrolled to the Today row.
            if (gridConnectionUsage.Rows.Count > 0)
            {
                gridConnectionUsage.CurrentCell = gridConnectionUsage.Rows[0].Cells[0];
            }
        }

        /// <summary>
        /// Takes a usage summary, for example one computed off the form, and redraws the grid. The
        /// call is ignored once the form is disposed. Null is treated as an empty summary.
        /// </summary>
        internal void ApplyConnectionUsageSummary(TranscriptTokenUsageSummary summary)
        {
            if (IsDisposed)
            {
                return;
            }

            connectionUsageSummary = summary ?? new TranscriptTokenUsageSummary();
            LoadConnectionUsageGrid();
        }

        /// <summary>
        /// Builds one of the three count columns: read-only, fill-sized with weight 22, not
        /// sortable, right-aligned. A null header becomes empty text.
        /// </summary>
        private static DataGridViewTextBoxColumn CreateUsageValueColumn(string name, string headerText)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = headerText ?? string.Empty,
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 22F,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleRight
                }
            };
        }

        /// <summary>
        /// Groups thousands by the user's culture with no decimals; 1234567 shows as "1,234,567"
        /// under en-US.
        /// </summary>
        private static string FormatUsageCount(long value)
        {
            return value.ToString("N0", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Writes the pending or catalog limits for the provider into the five text boxes.
        /// suppressConnectionEvents is raised only while these writes happen, so code that checks
        /// it can tell them from user edits.
        /// </summary>
        private void LoadAdvancedLimitsControls(ConnectionProvider provider)
        {
            var limits = GetPendingAdvancedLimits(provider);
            suppressConnectionEvents = true;
            // Invariant culture keeps the numbers free of group separators. Per-minute limits
            // without a value show as empty text.
            txtContextWindowTokens.Text = limits.ContextWindowTokens.ToString(CultureInfo.InvariantCulture);
            txtReservedOutputTokens.Text = limits.ReservedOutputTokens.ToString(CultureInfo.InvariantCulture);
            txtMaxSingleRequestTokens.Text = limits.MaxSingleRequestTokens.ToString(CultureInfo.InvariantCulture);
            txtTokensPerMinute.Text = limits.TokensPerMinute.HasValue ? limits.TokensPerMinute.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            txtRequestsPerMinute.Text = limits.RequestsPerMinute.HasValue ? limits.RequestsPerMinute.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            suppressConnectionEvents = false;
        }

        /// <summary>
        /// A stored pending entry is normalized against the catalog for the provider's pending
        /// model; when there is none, the catalog defaults for that model are used.
        /// </summary>
        private ConnectionAdvancedLimits GetPendingAdvancedLimits(ConnectionProvider provider)
        {
            if (pendingAdvancedLimits.TryGetValue(provider, out var limits) && limits != null)
            {
                return NormalizeAdvancedLimits(provider, GetPendingModel(provider), limits);
            }

            return GetCatalogAdvancedLimits(provider, GetPendingModel(provider));
        }

        /// <summary>
        /// Default limits come from the catalog descriptor of the given model in the provider's
        /// metadata.
        /// </summary>
        private ConnectionAdvancedLimits GetCatalogAdvancedLimits(ConnectionProvider provider, string modelId)
        {
            return ConnectionProviderMetadataResolver.Resolve(provider).GetModelDescriptor(modelId).CreateDefaultAdvancedLimits();
        }

        /// <summary>
        /// Parses the five boxes, passing the model's catalog values as fallbacks, then normalizes
        /// so any remaining non-positive value also becomes the default.
        /// </summary>
        private ConnectionAdvancedLimits ReadAdvancedLimitsFromControls(ConnectionProvider provider, string modelId)
        {
            var defaults = GetCatalogAdvancedLimits(provider, modelId);
            var limits = new ConnectionAdvancedLimits
            {
                ContextWindowTokens = ParsePositiveInt(txtContextWindowTokens.Text, defaults.ContextWindowTokens),
                ReservedOutputTokens = ParsePositiveInt(txtReservedOutputTokens.Text, defaults.ReservedOutputTokens),
                MaxSingleRequestTokens = ParsePositiveInt(txtMaxSingleRequestTokens.Text, defaults.MaxSingleRequestTokens),
                TokensPerMinute = ParseOptionalPositiveInt(txtTokensPerMinute.Text, defaults.TokensPerMinute),
                RequestsPerMinute = ParseOptionalPositiveInt(txtRequestsPerMinute.Text, defaults.RequestsPerMinute)
            };

            return NormalizeAdvancedLimits(provider, modelId, limits);
        }

        /// <summary>
        /// Fills each non-positive or missing field from the model's catalog defaults. Example:
        /// ContextWindowTokens 0 becomes the catalog value; TokensPerMinute of null or -5 becomes
        /// the catalog value, which may itself be null.
        /// </summary>
        private ConnectionAdvancedLimits NormalizeAdvancedLimits(ConnectionProvider provider, string modelId, ConnectionAdvancedLimits value)
        {
            var defaults = GetCatalogAdvancedLimits(provider, modelId);
            // Works on value.Clone(), or on a new instance when value is null, and returns that
            // object.
            var normalized = value?.Clone() ?? new ConnectionAdvancedLimits();
            normalized.ContextWindowTokens = normalized.ContextWindowTokens > 0
                ? normalized.ContextWindowTokens
                : defaults.ContextWindowTokens;
            normalized.ReservedOutputTokens = normalized.ReservedOutputTokens > 0
                ? normalized.ReservedOutputTokens
                : defaults.ReservedOutputTokens;
            normalized.MaxSingleRequestTokens = normalized.MaxSingleRequestTokens > 0
                ? normalized.MaxSingleRequestTokens
                : defaults.MaxSingleRequestTokens;
            normalized.TokensPerMinute = normalized.TokensPerMinute.HasValue && normalized.TokensPerMinute.Value > 0
                ? normalized.TokensPerMinute
                : defaults.TokensPerMinute;
            normalized.RequestsPerMinute = normalized.RequestsPerMinute.HasValue && normalized.RequestsPerMinute.Value > 0
                ? normalized.RequestsPerMinute
                : defaults.RequestsPerMinute;
            return normalized;
        }

        /// <summary>
        /// Compares all five fields; null on either side counts as a default-constructed instance.
        /// The inputs are not normalized, and nullable per-minute fields match only when both are
        /// null or both hold the same number.
        /// </summary>
        private bool AreAdvancedLimitsEquivalent(ConnectionAdvancedLimits left, ConnectionAdvancedLimits right)
        {
            var normalizedLeft = left ?? new ConnectionAdvancedLimits();
            var normalizedRight = right ?? new ConnectionAdvancedLimits();
            return normalizedLeft.ContextWindowTokens == normalizedRight.ContextWindowTokens &&
                   normalizedLeft.ReservedOutputTokens == normalizedRight.ReservedOutputTokens &&
                   normalizedLeft.MaxSingleRequestTokens == normalizedRight.MaxSingleRequestTokens &&
                   normalizedLeft.TokensPerMinute == normalizedRight.TokensPerMinute &&
                   normalizedLeft.RequestsPerMinute == normalizedRight.RequestsPerMinute;
        }

        /// <summary>
        /// A status from the provider integration takes priority and is shown with its detail.
        /// Without one, the text depends only on whether the pending key for currentProvider is
        /// non-blank, not on the text box.
        /// </summary>
        private void UpdateConnectionStatus()
        {
            var status = currentProviderIntegration?.GetStatus(CreateConnectionSettingsSnapshot());
            if (status != null)
            {
                var statusText = AppendConnectionStatusDetail(
                    ResolveConnectionProviderStatusText(status),
                    ResolveConnectionProviderStatusDetail(status));
                SetConnectionStatus(statusText);
                return;
            }

            var pendingApiKey = GetPendingApiKey(currentProvider);
            var hasStoredKey = !string.IsNullOrWhiteSpace(pendingApiKey);
            SetConnectionStatus(
                hasStoredKey
                    ? GetString("Options.Connection.Status.StoredKey")
                    : GetString("Options.Connection.Status.MissingKey"));
        }

        /// <summary>
        /// Selected index 1 means full access: the rules grid turns read-only, leaves the tab order
        /// and is greyed out, and its help label appears. Any other index restores normal colors.
        /// </summary>
        private void UpdatePermissionModeUi()
        {
            var isFullAccess = cmbPermissionMode.SelectedIndex == 1;
            gridPermissionRules.ReadOnly = isFullAccess;
            gridPermissionRules.TabStop = !isFullAccess;
            labelFullAccessHelp.Visible = isFullAccess;

            if (isFullAccess)
            {
                gridPermissionRules.DefaultCellStyle.BackColor = SystemColors.Control;
                gridPermissionRules.DefaultCellStyle.ForeColor = SystemColors.GrayText;
                gridPermissionRules.DefaultCellStyle.SelectionBackColor = SystemColors.Control;
                gridPermissionRules.DefaultCellStyle.SelectionForeColor = SystemColors.GrayText;
                gridPermissionRules.ColumnHeadersDefaultCellStyle.BackColor = SystemColors.ControlLight;
                gridPermissionRules.ColumnHeadersDefaultCellStyle.ForeColor = SystemColors.GrayText;
                gridPermissionRules.ColumnHeadersDefaultCellStyle.SelectionBackColor = SystemColors.ControlLight;
                gridPermissionRules.ColumnHeadersDefaultCellStyle.SelectionForeColor = SystemColors.GrayText;
                gridPermissionRules.BackgroundColor = SystemColors.ControlLight;
                gridPermissionRules.GridColor = SystemColors.ControlDark;
                // Selection and the current cell are cleared so no highlighted or editing cell
                // stays in the locked grid.
                gridPermissionRules.ClearSelection();
                gridPermissionRules.CurrentCell = null;
                return;
            }

            // The normal path sets ReadOnly and TabStop back above; the help label is hidden there
            // too, and the colors are restored here.
            gridPermissionRules.DefaultCellStyle.BackColor = SystemColors.Window;
            gridPermissionRules.DefaultCellStyle.ForeColor = SystemColors.ControlText;
            gridPermissionRules.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            gridPermissionRules.DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
            gridPermissionRules.ColumnHeadersDefaultCellStyle.BackColor = SystemColors.Control;
            gridPermissionRules.ColumnHeadersDefaultCellStyle.ForeColor = SystemColors.ControlText;
            gridPermissionRules.ColumnHeadersDefaultCellStyle.SelectionBackColor = SystemColors.Control;
            gridPermissionRules.ColumnHeadersDefaultCellStyle.SelectionForeColor = SystemColors.ControlText;
            gridPermissionRules.BackgroundColor = SystemColors.Window;
            gridPermissionRules.GridColor = SystemColors.ControlLight;
        }

        /// <summary>
        /// Blank paths are ignored. UseShellExecute hands the path to the shell, which opens it
        /// with the associated program, such as a folder window for a directory.
        /// </summary>
        private void OpenFolder(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return;
            }

            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Column 1 holds the localized behavior text, not the enum, and GetPermissionRowBehavior
        /// parses it back.
        /// </summary>
        private void SetPermissionRowBehavior(int rowIndex, PermissionBehavior behavior)
        {
            gridPermissionRules.Rows[rowIndex].Cells[1].Value = GetPermissionBehaviorDisplayText(behavior);
        }

        private PermissionBehavior GetPermissionRowBehavior(int rowIndex)
        {
            // A null or non-string cell value fails the cast, reaches the parser as null and reads
            // as Prompt.
            var displayValue = gridPermissionRules.Rows[rowIndex].Cells[1].Value;
            return ParsePermissionBehavior(displayValue as string);
        }

        /// <summary>
        /// Allow and Deny have their own strings; every other value shows as Prompt.
        /// </summary>
        private string GetPermissionBehaviorDisplayText(PermissionBehavior behavior)
        {
            switch (behavior)
            {
                case PermissionBehavior.Allow:
                    return GetString("Options.Permissions.Behavior.Allow");
                case PermissionBehavior.Deny:
                    return GetString("Options.Permissions.Behavior.Deny");
                default:
                    return GetString("Options.Permissions.Behavior.Prompt");
            }
        }

        /// <summary>
        /// Matches the localized Allow and Deny strings ignoring case; anything else, including
        /// null, returns Prompt, so ParsePermissionBehavior(GetPermissionBehaviorDisplayText(b))
        /// round-trips for all three values.
        /// </summary>
        private PermissionBehavior ParsePermissionBehavior(string value)
        {
            if (string.Equals(value, GetString("Options.Permissions.Behavior.Allow"), StringComparison.OrdinalIgnoreCase))
            {
                return PermissionBehavior.Allow;
            }

            if (string.Equals(value, GetString("Options.Permissions.Behavior.Deny"), StringComparison.OrdinalIgnoreCase))
            {
                return PermissionBehavior.Deny;
            }

            return PermissionBehavior.Prompt;
        }

        /// <summary>
        /// A SelectedIndex of -1 with no selection falls to the default branch of IndexToProvider.
        /// </summary>
        private ConnectionProvider GetSelectedProvider()
        {
            return IndexToProvider(cmbProvider.SelectedIndex);
        }

        /// <summary>
        /// Must mirror IndexToProvider and the item order of cmbProvider. Values without a case map
        /// to index 0.
        /// </summary>
        private int ProviderToIndex(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAiCodexLocal:
                    return 1;
                case ConnectionProvider.Anthropic:
                    return 2;
                case ConnectionProvider.Gemini:
                    return 3;
                case ConnectionProvider.Qwen:
                    return 4;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Indices 1 to 4 map to specific providers; 0, -1 and any other value return the provider
        /// in the default branch.
        /// </summary>
        private ConnectionProvider IndexToProvider(int index)
        {
            switch (index)
            {
                case 1:
                    return ConnectionProvider.OpenAiCodexLocal;
                case 2:
                    return ConnectionProvider.Anthropic;
                case 3:
                    return ConnectionProvider.Gemini;
                case 4:
                    return ConnectionProvider.Qwen;
                default:
                    return ConnectionProvider.OpenAI;
            }
        }

        /// <summary>
        /// Returns null when nothing is pending for the provider, which UpdateConnectionStatus
        /// reports as a missing key.
        /// </summary>
        private string? GetPendingApiKey(ConnectionProvider provider)
        {
            return pendingApiKeys.TryGetValue(provider, out var value) ? value : null;
        }

        private string? GetCurrentEditableApiKey()
        {
            // When IsLocalCodexProvider is true the key box is hidden, so null is returned
            // whatever it contains.
            return IsLocalCodexProvider(currentProvider) ? null : NormalizeSecret(txtApiKey.Text);
        }

        /// <summary>
        /// A stored model id is normalized for the provider; without one, the provider's catalog
        /// default model is used.
        /// </summary>
        private string GetPendingModel(ConnectionProvider provider)
        {
            return pendingModelIds.TryGetValue(provider, out var value)
                ? NormalizeModel(provider, value)
                : ConnectionProviderMetadataResolver.Resolve(provider).GetDefaultModel();
        }

        /// <summary>
        /// Same rule as GetPendingModel, applied to speech model ids.
        /// </summary>
        private string GetPendingSpeechModel(ConnectionProvider provider)
        {
            return pendingSpeechModelIds.TryGetValue(provider, out var value)
                ? NormalizeSpeechModel(provider, value)
                : ConnectionProviderMetadataResolver.Resolve(provider).GetDefaultSpeechModel();
        }

        /// <summary>
        /// Null means no speech provider is stored for this provider.
        /// </summary>
        private ConnectionProvider? GetPendingSpeechProvider(ConnectionProvider provider)
        {
            return pendingSpeechProviders.TryGetValue(provider, out var value)
                ? value
                : null;
        }

        /// <summary>
        /// The returned text becomes the link label's text in UpdateConnectionPage. The default
        /// branch covers the provider at index 0 and any value without a case.
        /// </summary>
        private string GetProviderApiKeyPortalUri(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAiCodexLocal:
                    return "https://developers.openai.com/codex/cli";
                case ConnectionProvider.Anthropic:
                    return "https://platform.claude.com/settings/keys";
                case ConnectionProvider.Gemini:
                    return "https://aistudio.google.com/apikey";
                case ConnectionProvider.Qwen:
                    return "https://www.alibabacloud.com/help/en/model-studio/generate-temporary-api-key";
                default:
                    return "https://platform.openai.com/api-keys";
            }
        }

        private string GetProviderPricingPortalUri(ConnectionProvider provider)
        {
            return ProviderPricingCatalog.GetPricingPageUrl(provider);
        }

        /// <summary>
        /// Only exact "3 months" or "12 months" text, ignoring case, changes the result; anything
        /// else, including empty text, gives 6.
        /// </summary>
        private int GetSelectedLookbackMonths()
        {
            if (string.Equals(cmbSentItemsLookback.Text, "3 months", StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(cmbSentItemsLookback.Text, "12 months", StringComparison.OrdinalIgnoreCase)) return 12;
            return 6;
        }

        /// <summary>
        /// Inverse of GetSelectedLookbackMonths for 3, 6 and 12; any other count, such as 5, shows
        /// as "6 months" and reads back as 6.
        /// </summary>
        private string GetLookbackDisplayValue(int months)
        {
            switch (months)
            {
                case 3:
                    return "3 months";
                case 12:
                    return "12 months";
                default:
                    return "6 months";
            }
        }

        /// <summary>
        /// Converts a token budget into whole millions for the numeric control. Partial millions
        /// round up: a budget of 1.5 times TokensPerMillion gives 2. A non-positive budget counts
        /// as one million before clamping.
        /// </summary>
        private decimal ToTokenBudgetMillions(int tokenBudget)
        {
            var scaled = decimal.Ceiling((decimal)(tokenBudget > 0 ? tokenBudget : TokensPerMillion) / TokensPerMillion);
            // The result is clamped to the control's Minimum and Maximum, since NumericUpDown
            // throws when Value is set outside that range.
            return Math.Max(numericMailMemoryKnowledgeTokenBudgetMillions.Minimum, Math.Min(numericMailMemoryKnowledgeTokenBudgetMillions.Maximum, scaled));
        }

        private void OnMailMemoryKnowledgeTokenBudgetChanged(object sender, EventArgs e)
        {
            UpdateMailMemoryKnowledgeBudgetEstimate();
        }

        /// <summary>
        /// Shows the mailbox budget estimate. Without statistics it shows zero of zero and calls
        /// BeginMailMemoryKnowledgeBudgetEstimate; with statistics it computes the estimate at
        /// once.
        /// </summary>
        private void UpdateMailMemoryKnowledgeBudgetEstimate()
        {
            // The label may be null, for example when a value-changed event fires before it is
            // assigned, so nothing is done then.
            if (labelMailMemoryKnowledgeTokenBudgetEstimate == null)
            {
                return;
            }

            var stats = _mailMemoryKnowledgeBudgetEstimateStats;
            if (stats == null)
            {
                labelMailMemoryKnowledgeTokenBudgetEstimate.Text = string.Format(CultureInfo.CurrentCulture, GetString("Options.Learnings.MailboxTokenBudgetEstimate"), 0, 0);
                BeginMailMemoryKnowledgeBudgetEstimate();
                return;
            }

            ApplyMailMemoryKnowledgeBudgetEstimate(stats);
        }

        /// <summary>
        /// Converts the selected millions into tokens, divides by the average per-message cost and
        /// clamps the result to between 1 and the total number of messages.
        /// </summary>
        private void ApplyMailMemoryKnowledgeBudgetEstimate(MailMemoryKnowledgeBudgetEstimateStats stats)
        {
            // A mailbox with no messages or a non-positive average cost shows zero of zero, which
            // also avoids dividing by zero.
            if (stats.TotalMessageCount <= 0 || stats.AverageEstimatedRunTokensPerMessage <= 0m)
            {
                labelMailMemoryKnowledgeTokenBudgetEstimate.Text = string.Format(CultureInfo.CurrentCulture, GetString("Options.Learnings.MailboxTokenBudgetEstimate"), 0, 0);
                return;
            }

            // decimal.ToInt32 drops any fractional part of the control's value before it is
            // multiplied by TokensPerMillion.
            var selectedBudget = decimal.ToInt32(numericMailMemoryKnowledgeTokenBudgetMillions.Value) * TokensPerMillion;
            // Example: a budget that works out to 2,000,000 tokens at an average of 5,000 tokens
            // per message gives 400 messages.
            var estimatedMessages = (int)Math.Floor(selectedBudget / stats.AverageEstimatedRunTokensPerMessage);
            estimatedMessages = Math.Max(1, Math.Min(stats.TotalMessageCount, estimatedMessages));

            // If the estimate reaches the mailbox total, for example 400 against 300 messages, the
            // "all" text with the total is shown instead of a count.
            if (estimatedMessages >= stats.TotalMessageCount)
            {
                labelMailMemoryKnowledgeTokenBudgetEstimate.Text = string.Format(CultureInfo.CurrentCulture, GetString("Options.Learnings.MailboxTokenBudgetEstimateAll"), stats.TotalMessageCount);
                return;
            }

            labelMailMemoryKnowledgeTokenBudgetEstimate.Text = string.Format(
                CultureInfo.CurrentCulture,
                GetString("Options.Learnings.MailboxTokenBudgetEstimate"),
                estimatedMessages,
                stats.TotalMessageCount);
        }
    }
}
