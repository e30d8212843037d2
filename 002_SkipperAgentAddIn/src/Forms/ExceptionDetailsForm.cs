/*
 * Shows an exception as a modal error dialog. The static entry point builds two texts: a short
 * message from the summary and the innermost exception's message, and a full listing of every
 * exception in the InnerException chain. It then opens the form, owned by the given window when
 * that window has a handle. The dialog starts collapsed. The Details button toggles a fixed-height
 * read-only text box by resizing the client area, and the copy button puts the short message and
 * the full details on the clipboard.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Skipper.Agent.AddIn.Forms
{
    /// <summary>
    /// Modal error display with collapsible <see cref="System.Exception.ToString"/> details.
    /// </summary>
    internal sealed class ExceptionDetailsForm : Form
    {
        /// <summary>
        /// Shows a modal error dialog with the exception details collapsed by default.
        /// </summary>
        public static void ShowExceptionDetails(IWin32Window owner, Exception exception, string caption, string summaryMessage)
        {
            // A null exception returns without showing any dialog.
            if (exception == null)
            {
                return;
            }

            using (var form = new ExceptionDetailsForm(
                caption,
                BuildShortMessage(summaryMessage, exception),
                BuildDetails(summaryMessage, exception)))
            {
                // An owner whose handle is zero has no window to parent to, so the dialog is shown
                // without one.
                if (owner == null || owner.Handle == IntPtr.Zero)
                {
                    form.ShowDialog();
                    return;
                }

                form.ShowDialog(owner);
            }
        }

        private const int ExpandedDetailsHeight = 300;

        /// <summary>
        /// Current Details state; SetExpanded keeps it in step with the text box visibility and the
        /// button label.
        /// </summary>
        private bool expanded;

        private IContainer components;
        private TextBox detailsTextBox;
        private Button okButton;
        private Button detailsButton;
        private Button copyButton;
        private PictureBox errorPictureBox;
        private Label captionLabel;

        /// <summary>
        /// Creates the exception details form and populates the dialog text.
        /// </summary>
        private ExceptionDetailsForm(string caption, string shortMessage, string details)
        {
            InitializeComponent();
            Text = caption;
            captionLabel.Text = shortMessage;
            detailsTextBox.Text = details ?? string.Empty;
            errorPictureBox.Image = SystemIcons.Error.ToBitmap();
        }

        private static string BuildShortMessage(string summaryMessage, Exception exception)
        {
            var text = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(summaryMessage))
            {
                text.AppendLine(summaryMessage.Trim());
            }

            text.Append("Error: ");
            // GetBaseException walks to the innermost exception, so for a wrapper around an
            // IOException this line shows the IOException's message rather than the wrapper's.
            text.Append(exception.GetBaseException().Message);
            return text.ToString();
        }

        private static string BuildDetails(string summaryMessage, Exception exception)
        {
            var text = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(summaryMessage))
            {
                text.AppendLine(summaryMessage.Trim());
                text.AppendLine();
            }

            var current = exception;
            var level = 0;
            // Level 0 is the exception passed in, level 1 its InnerException, and so on. Each
            // block is the full ToString output, which already includes the inner exceptions, so
            // deeper levels repeat text shown in earlier blocks.
            while (current != null)
            {
                text.AppendLine("Exception level " + level + ":");
                text.AppendLine(current.ToString());
                text.AppendLine();
                current = current.InnerException;
                level++;
            }

            // TrimEnd drops the blank line left after the last block.
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// On first display the client height is cut to the bottom of the caption label, hiding the
        /// details box.
        /// </summary>
        private void ExceptionDetailsForm_Shown(object sender, EventArgs e)
        {
            SetExpanded(false);
        }

        private void DetailsButton_Click(object sender, EventArgs e)
        {
            SetExpanded(!expanded);
        }

        private void CopyButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Copies the short message, a blank line, then the full details, even while the
                // details are collapsed.
                Clipboard.SetText(captionLabel.Text + Environment.NewLine + Environment.NewLine + detailsTextBox.Text);
            }
            catch
            {
                // The form can still be closed if copying to the clipboard is blocked.
            }
        }

        private void SetExpanded(bool expanded)
        {
            this.expanded = expanded;
            detailsTextBox.Visible = expanded;
            detailsButton.Text = expanded ? "Hide Details" : "Details";

            if (expanded)
            {
                // Expanded height is the text box top plus 300 plus a 12 pixel bottom margin; at
                // the designer layout, with a top of 152, that gives 464.
                ClientSize = new Size(ClientSize.Width, detailsTextBox.Top + ExpandedDetailsHeight + 12);
                detailsTextBox.Height = ExpandedDetailsHeight;
            }
            else
            {
                // Collapsed height ends 9 pixels below the caption label; at the designer layout
                // that is 12 + 124 + 9 = 145, matching the initial client height.
                ClientSize = new Size(ClientSize.Width, captionLabel.Top + captionLabel.Height + 9);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the error icon and copy button on the left, the caption in the middle, OK and
        /// Details on the right, and the details box hidden below at height 0. OK is both accept
        /// and cancel button, so Enter and Escape close the dialog.
        /// </summary>
        private void InitializeComponent()
        {
            detailsTextBox = new TextBox();
            okButton = new Button();
            detailsButton = new Button();
            copyButton = new Button();
            errorPictureBox = new PictureBox();
            captionLabel = new Label();
            ((ISupportInitialize)errorPictureBox).BeginInit();
            SuspendLayout();

            detailsTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            detailsTextBox.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            detailsTextBox.Location = new Point(12, 152);
            detailsTextBox.Multiline = true;
            detailsTextBox.Name = "detailsTextBox";
            detailsTextBox.ReadOnly = true;
            detailsTextBox.ScrollBars = ScrollBars.Both;
            detailsTextBox.Size = new Size(776, 0);
            detailsTextBox.TabIndex = 1;
            detailsTextBox.Visible = false;
            detailsTextBox.WordWrap = false;

            okButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(650, 29);
            okButton.Name = "okButton";
            okButton.Size = new Size(138, 34);
            okButton.TabIndex = 2;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;

            detailsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            detailsButton.Location = new Point(650, 74);
            detailsButton.Name = "detailsButton";
            detailsButton.Size = new Size(138, 38);
            detailsButton.TabIndex = 3;
            detailsButton.Text = "Details";
            detailsButton.UseVisualStyleBackColor = true;
            detailsButton.Click += DetailsButton_Click;

            copyButton.FlatAppearance.BorderSize = 0;
            copyButton.FlatStyle = FlatStyle.Flat;
            copyButton.Font = new Font("Segoe UI Emoji", 12F);
            copyButton.Location = new Point(12, 96);
            copyButton.Name = "copyButton";
            copyButton.Size = new Size(48, 40);
            copyButton.TabIndex = 4;
            copyButton.TabStop = false;
            copyButton.Text = "📋";
            copyButton.UseVisualStyleBackColor = true;
            copyButton.Click += CopyButton_Click;

            errorPictureBox.Location = new Point(12, 28);
            errorPictureBox.Name = "errorPictureBox";
            errorPictureBox.Size = new Size(48, 48);
            errorPictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
            errorPictureBox.TabIndex = 5;
            errorPictureBox.TabStop = false;

            captionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            captionLabel.Location = new Point(72, 12);
            captionLabel.Name = "captionLabel";
            captionLabel.Size = new Size(562, 124);
            captionLabel.TabIndex = 0;
            captionLabel.TextAlign = ContentAlignment.MiddleLeft;

            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(9F, 22F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = okButton;
            ClientSize = new Size(800, 145);
            Controls.Add(captionLabel);
            Controls.Add(errorPictureBox);
            Controls.Add(copyButton);
            Controls.Add(detailsButton);
            Controls.Add(okButton);
            Controls.Add(detailsTextBox);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ExceptionDetailsForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Shown += ExceptionDetailsForm_Shown;
            ((ISupportInitialize)errorPictureBox).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
