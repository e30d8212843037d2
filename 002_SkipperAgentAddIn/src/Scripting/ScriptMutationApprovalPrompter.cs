/*
 * Asks the user, through a Yes/No warning box on the UI thread, whether a script may perform a
 * guarded action, and returns true only for Yes. A blank label falls back to the action kind's
 * name, and a reason is inserted when given. The second button (No) is the default, so pressing
 * Enter declines.
 */
using System;
using System.Windows.Forms;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Scripting
{
  internal sealed class ScriptMutationApprovalPrompter : IScriptMutationApprovalPrompter
  {
    public bool RequestApproval(PermissionActionKind actionKind, string actionLabel, string reason)
    {
      var normalizedActionLabel = string.IsNullOrWhiteSpace(actionLabel)
        ? actionKind.ToString()
        : actionLabel.Trim();
      var message = "Allow this generated C# script to " + normalizedActionLabel + "?" +
        "\r\n\r\n" +
        (string.IsNullOrWhiteSpace(reason) ? string.Empty : reason.Trim() + "\r\n\r\n") +
        "If approved, this permission stays allowed only for the rest of the current script run.";

      return API.InvokeOnUiThread(() => MessageBox.Show(
        message,
        "Skipper Agent",
        MessageBoxButtons.YesNo,
        MessageBoxIcon.Warning,
        MessageBoxDefaultButton.Button2), "PromptScriptMutationApproval") == DialogResult.Yes;
    }
  }
}
