/*
 * Turns provider connection test results and provider status objects into the status text shown on
 * the settings form, using message keys that are resolved through GetString.
 * GetConnectionStatusText picks one message in a fixed order of precedence, and every branch ends
 * in AppendConnectionStatusDetail, which adds the provider's reply as a separate line. The same
 * form also rebuilds its panel of provider setup buttons from the currentProviderSetupActions
 * field, and chooses its testing message by whether speech will be tested for currentProvider.
 * Smaller helpers copy learning records, normalize line breaks and release the form's components
 * on disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Forms
{
    internal partial class SettingsForm : Form
    {
        /// <summary>
        /// Builds a new list of new LearningRecord objects, one per input record that
        /// IsPersistableLearning accepts, copying every listed property. The result can be shorter
        /// than the input and is never null. A property added to LearningRecord but not listed here
        /// is lost in the copy.
        /// </summary>
        private List<LearningRecord> CloneLearnings(List<LearningRecord> learnings)
        {
            List<LearningRecord> clonedLearnings = new List<LearningRecord>();
            if (learnings == null)
            {
                // A null input gives an empty list, so callers can iterate the result without a
                // null check.
                return clonedLearnings;
            }

            for (int index = 0; index < learnings.Count; index++)
            {
                LearningRecord learning = learnings[index];
                // Rejected records are left out entirely rather than copied with a flag.
                if (!IsPersistableLearning(learning))
                {
                    continue;
                }

                clonedLearnings.Add(new LearningRecord
                {
                    LearningId = learning.LearningId,
                    ScopeType = learning.ScopeType,
                    Source = learning.Source,
                    IdentitySmtpAddress = learning.IdentitySmtpAddress,
                    LearningKind = learning.LearningKind,
                    Name = learning.Name,
                    DisplayName = learning.DisplayName,
                    SummaryText = learning.SummaryText,
                    PromptContextText = learning.PromptContextText,
                    DetailText = learning.DetailText,
                    EvidenceJson = learning.EvidenceJson,
                    Confidence = learning.Confidence,
                    IsActive = learning.IsActive,
                    CreatedAtUtc = learning.CreatedAtUtc,
                    UpdatedAtUtc = learning.UpdatedAtUtc,
                    LastUsedAtUtc = learning.LastUsedAtUtc
                });
            }

            return clonedLearnings;
        }

        /// <summary>
        /// The order of checks sets precedence: null result, then a speech warning, then a
        /// recognized provider error category, and only then FailureKind. For example, a result
        /// that has HasSpeechWarning set and also a BillingRequired provider error is reported as
        /// passed with a speech failure, not as a billing failure.
        /// </summary>
        private string GetConnectionStatusText(ProviderConnectionTestResult? result)
        {
            if (result == null)
            {
                return GetString("Options.Connection.Status.TestFailedRequest");
            }

            if (result.HasSpeechWarning)
            {
                return BuildConnectionStatusWithSpeechWarning(result);
            }

            // A non-blank value means the category matched one of the handled cases. A null value
            // lets FailureKind decide.
            string? providerErrorCategoryStatus = GetConnectionStatusTextForProviderErrorCategory(result);
            if (!string.IsNullOrWhiteSpace(providerErrorCategoryStatus))
            {
                return providerErrorCategoryStatus;
            }

            switch (result.FailureKind)
            {
                case ProviderConnectionFailureKind.None:
                    return GetConnectionPassedStatusText(result);
                case ProviderConnectionFailureKind.Unauthorized:
                    return AppendConnectionStatusDetail(
                        GetString("Options.Connection.Status.TestFailedUnauthorized"),
                        GetBestConnectionStatusDetail(result));
                case ProviderConnectionFailureKind.InvalidResponse:
                    return AppendConnectionStatusDetail(
                        GetString("Options.Connection.Status.TestFailedInvalidResponse"),
                        GetBestConnectionStatusDetail(result));
                case ProviderConnectionFailureKind.IncorrectSum:
                    return AppendConnectionStatusDetail(
                        GetString("Options.Connection.Status.TestFailedIncorrectSum"),
                        GetBestConnectionStatusDetail(result));
                case ProviderConnectionFailureKind.SpeechTestFailed:
                    return AppendConnectionStatusDetail(
                        GetString("Options.Connection.Status.TestFailedSpeech"),
                        GetBestConnectionStatusDetail(result));
                // Any FailureKind value not listed above falls back to the generic request-failed
                // message.
                default:
                    return AppendConnectionStatusDetail(
                        GetString("Options.Connection.Status.TestFailedRequest"),
                        GetBestConnectionStatusDetail(result));
            }
        }

        /// <summary>
        /// Maps only four provider error categories to messages. Any other category, and a missing
        /// ProviderError, returns null so the caller falls through to FailureKind.
        /// </summary>
        private string? GetConnectionStatusTextForProviderErrorCategory(ProviderConnectionTestResult result)
        {
            if (result?.ProviderError == null)
            {
                return null;
            }

            switch (result.ProviderError.Category)
            {
                case ProviderErrorCategory.BillingRequired:
                    return AppendConnectionStatusDetail(
                        GetString("Options.Connection.Status.TestFailedBillingRequired"),
                        GetBestConnectionStatusDetail(result));
                case ProviderErrorCategory.RateLimited:
                    return AppendConnectionStatusDetail(
                        GetString("Options.Connection.Status.TestFailedRateLimited"),
                        GetBestConnectionStatusDetail(result));
                case ProviderErrorCategory.QuotaExceeded:
                    return AppendConnectionStatusDetail(
                        GetString("Options.Connection.Status.TestFailedQuotaExceeded"),
                        GetBestConnectionStatusDetail(result));
                case ProviderErrorCategory.ContextBudgetExceeded:
                    return AppendConnectionStatusDetail(
                        GetString("Options.Connection.Status.TestFailedContextBudgetExceeded"),
                        GetBestConnectionStatusDetail(result));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Prefers the speech reply whenever it has non-whitespace text. Otherwise it returns
        /// ProviderReply, which may itself be null or blank, and in that case no detail line is
        /// added.
        /// </summary>
        private string? GetBestConnectionStatusDetail(ProviderConnectionTestResult? result)
        {
            if (result == null)
            {
                return null;
            }

            return string.IsNullOrWhiteSpace(result.SpeechProviderReply)
                ? result.ProviderReply
                : result.SpeechProviderReply;
        }

        /// <summary>
        /// The inner call joins the speech-failed message with the reply, and the outer call puts
        /// the passed message above them, giving up to three lines. Because the inner text is
        /// passed in as a detail, its line break is normalized to "\n", while the outer break is
        /// Environment.NewLine.
        /// </summary>
        private string BuildConnectionStatusWithSpeechWarning(ProviderConnectionTestResult? result)
        {
            return AppendConnectionStatusDetail(
                GetString("Options.Connection.Status.TestPassed"),
                AppendConnectionStatusDetail(
                    GetString("Options.Connection.Status.TestFailedSpeech"),
                    GetBestConnectionStatusDetail(result)));
        }

        /// <summary>
        /// Shows the with-speech testing message under the same rule that decides whether speech is
        /// tested.
        /// </summary>
        private string GetConnectionTestingStatusText(ConnectionSettings? pendingSettings)
        {
            return GetString(
                ShouldTestSpeechDuringConnectionValidation(pendingSettings)
                    ? "Options.Connection.Status.TestingWithSpeech"
                    : "Options.Connection.Status.Testing");
        }

        /// <summary>
        /// The passed message mentions speech only when the result reports that a speech test was
        /// attempted.
        /// </summary>
        private string GetConnectionPassedStatusText(ProviderConnectionTestResult? result)
        {
            return GetString(
                result != null && result.SpeechTestAttempted
                    ? "Options.Connection.Status.TestPassedWithSpeech"
                    : "Options.Connection.Status.TestPassed");
        }

        /// <summary>
        /// Returns true as soon as the provider's metadata supports a speech model, whatever the
        /// settings say. Otherwise the answer depends on whether a voice input route can be
        /// resolved from the pending settings for currentProvider.
        /// </summary>
        private bool ShouldTestSpeechDuringConnectionValidation(ConnectionSettings? pendingSettings)
        {
            IConnectionProviderMetadata providerMetadata = ConnectionProviderMetadataResolver.Resolve(currentProvider);
            if (providerMetadata.SupportsSpeechModel())
            {
                return true;
            }

            ResolvedVoiceInputRoute capability = ConnectionVoiceInputResolver.Resolve(
                pendingSettings ?? new ConnectionSettings(),
                currentProvider);
            return capability.IsAvailable;
        }

        /// <summary>
        /// Trims the base message and normalizes the detail, then joins them with
        /// Environment.NewLine. For example, " Failed " with "a\r\nb " gives "Failed", a newline,
        /// then "a\nb". When only one part is non-blank, that part is returned alone. When both are
        /// blank, the method returns null.
        /// </summary>
        private string AppendConnectionStatusDetail(string baseMessage, string? detail)
        {
            string? normalizedBase = string.IsNullOrWhiteSpace(baseMessage)
                ? null
                : baseMessage.Trim();
            string? normalizedDetail = NormalizeConnectionStatusDetail(detail);
            if (string.IsNullOrWhiteSpace(normalizedDetail))
            {
                return normalizedBase!;
            }

            if (string.IsNullOrWhiteSpace(normalizedBase))
            {
                return normalizedDetail!;
            }

            return normalizedBase + Environment.NewLine + normalizedDetail;
        }

        /// <summary>
        /// Converts CRLF and then any lone CR to LF, and trims the ends. A null or whitespace-only
        /// detail becomes null.
        /// </summary>
        private string? NormalizeConnectionStatusDetail(string? detail)
        {
            if (string.IsNullOrWhiteSpace(detail))
            {
                return null;
            }

            return detail
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Trim();
        }

        /// <summary>
        /// Only a message key produces text here. A result without a key yields null, with no
        /// fallback message.
        /// </summary>
        private string? ResolveSetupActionStatusText(ProviderSetupActionResult? result)
        {
            if (result == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(result.StatusMessageKey))
            {
                return GetString(result.StatusMessageKey!);
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the panel from scratch on every call. SuspendLayout and ResumeLayout bracket
        /// the changes so the panel lays out once, not once per added button.
        /// </summary>
        private void UpdateProviderSetupActionsUi()
        {
            if (providerSetupActionsPanel == null)
            {
                return;
            }

            providerSetupActionsPanel.SuspendLayout();
            providerSetupActionsPanel.Controls.Clear();

            // A null action list is treated as empty, and null entries are skipped without
            // creating a button.
            foreach (IProviderSetupAction action in currentProviderSetupActions ?? Array.Empty<IProviderSetupAction>())
            {
                if (action == null)
                {
                    continue;
                }

                // Each button takes its label from the action's ButtonTextKey and keeps the action
                // itself in Tag. All buttons share one click handler.
                Button button = new Button
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    MinimumSize = new Size(96, 0),
                    Padding = new Padding(10, 0, 10, 0),
                    Margin = new Padding(0, 0, 12, 0),
                    UseVisualStyleBackColor = true,
                    Anchor = AnchorStyles.Left,
                    Text = GetString(action.ButtonTextKey),
                    Tag = action
                };
                button.Click += OnProviderSetupActionClicked;
                providerSetupActionsPanel.Controls.Add(button);
            }

            // The panel is hidden when no button was added, including when the action list is null
            // or empty.
            providerSetupActionsPanel.Visible = providerSetupActionsPanel.Controls.Count > 0;
            providerSetupActionsPanel.ResumeLayout();
        }

        /// <summary>
        /// A non-blank message key takes priority over the literal StatusMessage. When the key is
        /// blank, StatusMessage is returned as is, and it may be null.
        /// </summary>
        private string? ResolveConnectionProviderStatusText(ConnectionProviderStatus? status)
        {
            if (status == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(status.StatusMessageKey))
            {
                return GetString(status.StatusMessageKey!);
            }

            return status.StatusMessage;
        }

        /// <summary>
        /// Uses the same rule as the status text: a non-blank DetailKey wins, otherwise the literal
        /// Detail is returned.
        /// </summary>
        private string? ResolveConnectionProviderStatusDetail(ConnectionProviderStatus? status)
        {
            if (status == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(status.DetailKey))
            {
                return GetString(status.DetailKey!);
            }

            return status.Detail;
        }

        /// <summary>
        /// Null or empty input becomes an empty string.
        /// </summary>
        private static string NormalizeMultilineTextForEditing(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // CRLF is handled first so that it becomes one break instead of two, then lone CRs,
            // and every LF is finally expanded to Environment.NewLine. For example, "a\rb\nc"
            // becomes a, b and c on three lines.
            return value
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// The form's components container is disposed only on an explicit dispose (disposing
        /// true), and base disposal always runs afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
