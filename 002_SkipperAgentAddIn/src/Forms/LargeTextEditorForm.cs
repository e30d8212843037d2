/*
 * Provides a resizable modal dialog for editing or viewing long plain text. TryEdit returns the
 * edited text only when the dialog closes with OK, and ShowReadOnly hides OK and relabels Cancel
 * as Close. Line endings are normalized to Environment.NewLine both on the way in and on the way
 * out. One stored search string is shared by the Find button, Ctrl+F, F3 and Shift+F3. The prompt
 * sets it, and FindMatch searches case-insensitively from the current selection, wrapping only for
 * prompt-driven searches. The field caption's maximum width follows the first layout column
 * whenever the host panel resizes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Skipper.Agent.AddIn.Images;

namespace Skipper.Agent.AddIn.Forms
{
    /// <summary>
    /// Modal plain text editor suitable for long configuration or integration settings.
    /// </summary>
    internal sealed class LargeTextEditorForm : Form
    {
        /// <summary>
        /// Shows a modal editor and returns true when the user confirms the change.
        /// </summary>
        public static bool TryEdit(IWin32Window owner, string caption, string fieldLabel, string initialText, out string editedText, bool wordWrap = true)
        {
            // The form is disposed after the dialog closes; EditedText is read inside the using
            // block, while the text box still exists.
            using (var form = new LargeTextEditorForm(caption, fieldLabel, initialText, false, wordWrap))
            {
                var result = owner == null || owner.Handle == IntPtr.Zero
                    ? form.ShowDialog()
                    : form.ShowDialog(owner);

                // On Cancel or any other non-OK close, the caller gets initialText back exactly as
                // passed, not normalized.
                editedText = result == DialogResult.OK ? form.EditedText : initialText;

                return result == DialogResult.OK;
            }
        }

        /// <summary>
        /// Shows text in a modal read-only viewer.
        /// </summary>
        public static void ShowReadOnly(IWin32Window owner, string caption, string fieldLabel, string initialText, bool wordWrap = true)
        {
            using (var form = new LargeTextEditorForm(caption, fieldLabel, initialText, true, wordWrap))
            {
                if (owner == null || owner.Handle == IntPtr.Zero)
                {
                    form.ShowDialog();
                    return;
                }

                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Search string kept between find commands; it stays null until the prompt first returns a
        /// non-blank entry.
        /// </summary>
        private string lastFindText;

        private IContainer components;
        private TableLayoutPanel tableLayoutEditorHost;
        private Label labelFieldCaption;
        private Panel panelEditorFrame;
        private TextBox txtEditor;
        private Button btnFind;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Creates a configured modal editor or read-only viewer.
        /// </summary>
        private LargeTextEditorForm(string caption, string fieldLabel, string initialText, bool readOnly, bool wordWrap)
        {
            InitializeComponent();
            AddInImageCatalog.ApplyWindowIcon(this);
            Text = caption;
            // A null or blank label falls back to "Edit text".
            labelFieldCaption.Text = string.IsNullOrWhiteSpace(fieldLabel) ? "Edit text" : fieldLabel.Trim();
            // Called here once because the SizeChanged handler is only attached at the end of the
            // constructor.
            UpdateFieldCaptionMaximumWidth();
            txtEditor.Text = NormalizeEditorText(initialText);
            txtEditor.ReadOnly = readOnly;
            txtEditor.BackColor = readOnly ? SystemColors.Control : SystemColors.Window;
            txtEditor.ForeColor = SystemColors.WindowText;
            txtEditor.WordWrap = wordWrap;
            // Wrapped text needs only a vertical scroll bar; unwrapped lines can run past the
            // width, so both scroll bars are shown.
            txtEditor.ScrollBars = wordWrap ? ScrollBars.Vertical : ScrollBars.Both;
            // Caret at the end with nothing selected, so the first prompt-driven search wraps to
            // the start to find the first match.
            txtEditor.SelectionStart = txtEditor.TextLength;
            txtEditor.SelectionLength = 0;

            if (readOnly)
            {
                btnOk.Visible = false;
                btnCancel.Text = "Close";
                CancelButton = btnCancel;
            }

            // Both key handlers call HandleFindShortcut. Because KeyPreview is on, the form
            // handler also catches the shortcuts while the Find, OK or Cancel button has focus.
            txtEditor.KeyDown += OnEditorKeyDown;
            KeyDown += OnFormKeyDown;
            tableLayoutEditorHost.SizeChanged += OnEditorHostSizeChanged;
        }

        /// <summary>
        /// Returns the final text with normalized Windows line endings.
        /// </summary>
        public string EditedText
        {
            // Normalizing again on read covers line breaks typed or pasted after the form opened.
            get { return NormalizeEditorText(txtEditor.Text); }
        }

        private static string NormalizeEditorText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Order matters. CRLF becomes LF first so it is not converted twice, then a lone CR
            // becomes LF, then every LF becomes Environment.NewLine; for example "a\r\nb\rc" ends
            // as three lines.
            return value
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Keeps the field caption constrained to the text editor width.
        /// </summary>
        private void OnEditorHostSizeChanged(object sender, EventArgs e)
        {
            UpdateFieldCaptionMaximumWidth();
        }

        /// <summary>
        /// Keeps the field caption constrained to the text editor width.
        /// </summary>
        private void UpdateFieldCaptionMaximumWidth()
        {
            var maximumWidth = tableLayoutEditorHost.ClientSize.Width;
            // Column 0 is the percent column beside the 42 pixel Find column. If no column widths
            // come back, the whole client width is used.
            var columnWidths = tableLayoutEditorHost.GetColumnWidths();
            if (columnWidths != null && columnWidths.Length > 0)
            {
                maximumWidth = columnWidths[0];
            }

            // Subtracts the label's horizontal margin, which is 0 as designed; a non-positive
            // result keeps the previous MaximumSize. A height of 0 in MaximumSize leaves the
            // height unbounded, so the auto-size label wraps onto more lines instead of growing
            // wider.
            maximumWidth = Math.Max(0, maximumWidth - labelFieldCaption.Margin.Horizontal);
            if (maximumWidth <= 0)
            {
                return;
            }

            labelFieldCaption.MaximumSize = new Size(maximumWidth, 0);
        }

        /// <summary>
        /// Runs the toolbar find command.
        /// </summary>
        private void OnFindClicked(object sender, EventArgs e)
        {
            ShowFindDialogAndFindNext();
        }

        /// <summary>
        /// Handles Ctrl+F, F3 and Shift+F3 while the editor has keyboard focus.
        /// </summary>
        private void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            HandleFindShortcut(e);
        }

        /// <summary>
        /// Handles Ctrl+F, F3 and Shift+F3 while another editor control has keyboard focus.
        /// </summary>
        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            HandleFindShortcut(e);
        }

        /// <summary>
        /// Handles the standard editor find and repeated find shortcuts.
        /// </summary>
        private bool HandleFindShortcut(KeyEventArgs e)
        {
            if (e == null)
            {
                return false;
            }

            // Ctrl+F with no other modifier opens the prompt; SuppressKeyPress keeps the key from
            // reaching the text box as input.
            if (e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.F)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                ShowFindDialogAndFindNext();
                return true;
            }

            // Plain F3 repeats the last search forward without wrapping, so it beeps after the
            // last match. With no stored search string it does nothing.
            if (!e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.F3)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                FindNext();
                return true;
            }

            // Shift+F3 searches backward without the wrap flag; from caret position 0, FindMatch
            // still restarts at the end of the text.
            if (!e.Control && !e.Alt && e.Shift && e.KeyCode == Keys.F3)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                FindPrevious();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens the editor's small standard find input and performs first search.
        /// </summary>
        private void ShowFindDialogAndFindNext()
        {
            // Selected text seeds the prompt; a blank selection falls back to the previous search
            // string.
            var initialText = txtEditor.SelectedText;
            if (string.IsNullOrWhiteSpace(initialText))
            {
                initialText = lastFindText;
            }

            string findText;
            // Cancel or a blank entry leaves lastFindText and the selection unchanged.
            if (!TryPromptForFindText(this, initialText, out findText))
            {
                return;
            }

            lastFindText = findText;
            // A fresh search wraps, so a match before the caret is still found.
            FindNext(resetToStartIfNeeded: true);
        }

        /// <summary>
        /// Finds the next case-insensitive match after the selection or cursor.
        /// </summary>
        private void FindNext(bool resetToStartIfNeeded = false)
        {
            // Only a prompt-driven call reopens the prompt here. ShowFindDialogAndFindNext only
            // calls in after storing a non-blank string, so this branch does not loop back into
            // the prompt.
            if (string.IsNullOrEmpty(lastFindText))
            {
                if (resetToStartIfNeeded)
                {
                    ShowFindDialogAndFindNext();
                }

                return;
            }

            FindMatch(forward: true, wrapIfNeeded: resetToStartIfNeeded);
        }

        /// <summary>
        /// Finds the previous case-insensitive match before the selection or cursor.
        /// </summary>
        private void FindPrevious(bool resetToEndIfNeeded = false)
        {
            if (string.IsNullOrEmpty(lastFindText))
            {
                if (resetToEndIfNeeded)
                {
                    ShowFindDialogAndFindNext();
                }

                return;
            }

            FindMatch(forward: false, wrapIfNeeded: resetToEndIfNeeded);
        }

        /// <summary>
        /// Selects the next or previous match in the editor content.
        /// </summary>
        private void FindMatch(bool forward, bool wrapIfNeeded)
        {
            var content = txtEditor.Text ?? string.Empty;
            int index;

            if (forward)
            {
                // Searching starts just after the current selection, so a repeated F3 moves past
                // the match just selected; a selection at 10 with length 4 searches from 14.
                var start = txtEditor.SelectionStart + txtEditor.SelectionLength;
                index = content.IndexOf(lastFindText, start, StringComparison.CurrentCultureIgnoreCase);
                if (index < 0 && wrapIfNeeded)
                {
                    index = content.IndexOf(lastFindText, 0, StringComparison.CurrentCultureIgnoreCase);
                }
            }
            else
            {
                // LastIndexOf with a start index only accepts matches that end at or before that
                // index. Starting one before the selection skips the current match: with the
                // selection at 10, a match must end by 9.
                var searchStart = txtEditor.SelectionStart - 1;
                // At position 0 there is nothing before the caret, so the search restarts from the
                // last character; this acts as a wrap even when wrapIfNeeded is false.
                if (searchStart < 0)
                {
                    searchStart = content.Length - 1;
                }

                index = content.LastIndexOf(lastFindText, searchStart, StringComparison.CurrentCultureIgnoreCase);
                if (index < 0 && wrapIfNeeded && content.Length > 0)
                {
                    index = content.LastIndexOf(lastFindText, content.Length - 1, StringComparison.CurrentCultureIgnoreCase);
                }
            }

            // No match beeps and leaves the selection and caret where they were.
            if (index < 0)
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }

            // Focus comes first so the selection is visible when the search started from the Find
            // button or the prompt.
            txtEditor.Focus();
            txtEditor.SelectionStart = index;
            txtEditor.SelectionLength = lastFindText.Length;
            txtEditor.ScrollToCaret();
        }

        /// <summary>
        /// Small standard Windows-style find input.
        /// </summary>
        private static bool TryPromptForFindText(IWin32Window owner, string initialValue, out string findText)
        {
            // findText stays null whenever false is returned.
            findText = null;

            using (var dialog = new Form())
            {
                using (var label = new Label())
                using (var textBox = new TextBox())
                using (var okButton = new Button())
                using (var cancelButton = new Button())
                {
                    dialog.Text = "Find";
                    dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    dialog.MinimizeBox = false;
                    dialog.MaximizeBox = false;
                    dialog.ShowInTaskbar = false;
                    dialog.ClientSize = new Size(420, 118);

                    label.AutoSize = true;
                    label.Location = new Point(12, 15);
                    label.Text = "Find what:";

                    textBox.Location = new Point(12, 40);
                    textBox.Size = new Size(396, 29);
                    textBox.Text = initialValue ?? string.Empty;

                    okButton.Text = "Find Next";
                    okButton.DialogResult = DialogResult.OK;
                    okButton.Location = new Point(186, 80);
                    okButton.Size = new Size(108, 28);

                    cancelButton.Text = "Cancel";
                    cancelButton.DialogResult = DialogResult.Cancel;
                    cancelButton.Location = new Point(300, 80);
                    cancelButton.Size = new Size(108, 28);

                    dialog.AcceptButton = okButton;
                    dialog.CancelButton = cancelButton;
                    dialog.Controls.Add(label);
                    dialog.Controls.Add(textBox);
                    dialog.Controls.Add(okButton);
                    dialog.Controls.Add(cancelButton);

                    var result = owner == null || owner.Handle == IntPtr.Zero
                        ? dialog.ShowDialog()
                        : dialog.ShowDialog(owner);

                    // Closing the prompt any other way, or leaving the box blank, counts as
                    // cancel. Whitespace-only text is rejected, but text with surrounding spaces
                    // is kept as typed and searched for literally.
                    if (result != DialogResult.OK || string.IsNullOrWhiteSpace(textBox.Text))
                    {
                        return false;
                    }

                    findText = textBox.Text;
                    return true;
                }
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
        /// Builds a two-column table: the caption and Find button on top, and below them the editor
        /// frame spanning both columns and filling the remaining height. OK and Cancel sit outside
        /// the table, anchored bottom-right.
        /// </summary>
        private void InitializeComponent()
        {
            tableLayoutEditorHost = new TableLayoutPanel();
            labelFieldCaption = new Label();
            panelEditorFrame = new Panel();
            txtEditor = new TextBox();
            btnFind = new Button();
            btnOk = new Button();
            btnCancel = new Button();
            tableLayoutEditorHost.SuspendLayout();
            panelEditorFrame.SuspendLayout();
            SuspendLayout();

            tableLayoutEditorHost.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tableLayoutEditorHost.ColumnCount = 2;
            tableLayoutEditorHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutEditorHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42F));
            tableLayoutEditorHost.Controls.Add(labelFieldCaption, 0, 0);
            tableLayoutEditorHost.Controls.Add(btnFind, 1, 0);
            tableLayoutEditorHost.Controls.Add(panelEditorFrame, 0, 1);
            tableLayoutEditorHost.Location = new Point(12, 12);
            tableLayoutEditorHost.Name = "tableLayoutEditorHost";
            tableLayoutEditorHost.RowCount = 2;
            tableLayoutEditorHost.RowStyles.Add(new RowStyle());
            tableLayoutEditorHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutEditorHost.Size = new Size(760, 477);
            tableLayoutEditorHost.TabIndex = 0;

            labelFieldCaption.AutoSize = true;
            labelFieldCaption.Dock = DockStyle.Fill;
            labelFieldCaption.Location = new Point(0, 0);
            labelFieldCaption.Margin = new Padding(0, 0, 0, 8);
            labelFieldCaption.Name = "labelFieldCaption";
            labelFieldCaption.Size = new Size(718, 34);
            labelFieldCaption.TabIndex = 0;
            labelFieldCaption.TextAlign = ContentAlignment.MiddleLeft;
            labelFieldCaption.Text = "Edit text";

            panelEditorFrame.BorderStyle = BorderStyle.Fixed3D;
            panelEditorFrame.Controls.Add(txtEditor);
            panelEditorFrame.Dock = DockStyle.Fill;
            tableLayoutEditorHost.SetColumnSpan(panelEditorFrame, 2);
            panelEditorFrame.Location = new Point(0, 42);
            panelEditorFrame.Margin = new Padding(0);
            panelEditorFrame.Name = "panelEditorFrame";
            panelEditorFrame.Padding = new Padding(4);
            panelEditorFrame.Size = new Size(760, 435);
            panelEditorFrame.TabIndex = 1;

            txtEditor.AcceptsReturn = true;
            txtEditor.AcceptsTab = true;
            txtEditor.BorderStyle = BorderStyle.None;
            txtEditor.Dock = DockStyle.Fill;
            txtEditor.Location = new Point(4, 4);
            txtEditor.Margin = new Padding(0);
            txtEditor.Multiline = true;
            txtEditor.Name = "txtEditor";
            txtEditor.Size = new Size(748, 423);
            txtEditor.TabIndex = 0;

            btnFind.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnFind.Font = new Font("Segoe UI Emoji", 10F);
            btnFind.Location = new Point(726, 0);
            btnFind.Margin = new Padding(8, 0, 0, 8);
            btnFind.Name = "btnFind";
            btnFind.Size = new Size(34, 34);
            btnFind.TabIndex = 2;
            btnFind.Text = "🔍";
            btnFind.UseVisualStyleBackColor = true;
            btnFind.Click += OnFindClicked;

            btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(544, 503);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(110, 34);
            btnOk.TabIndex = 3;
            btnOk.Text = "OK";
            btnOk.UseVisualStyleBackColor = true;

            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(662, 503);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(110, 34);
            btnCancel.TabIndex = 4;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;

            AcceptButton = btnOk;
            AutoScaleDimensions = new SizeF(9F, 22F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(784, 549);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            Controls.Add(tableLayoutEditorHost);
            KeyPreview = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            MinimumSize = new Size(640, 420);
            Name = "LargeTextEditorForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            tableLayoutEditorHost.ResumeLayout(false);
            tableLayoutEditorHost.PerformLayout();
            panelEditorFrame.ResumeLayout(false);
            panelEditorFrame.PerformLayout();
            ResumeLayout(false);
        }
    }
}
