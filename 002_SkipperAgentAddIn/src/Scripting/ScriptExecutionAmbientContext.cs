/*
 * Holds per-run permission state for guarded script actions and is reached through
 * ScriptExecutionAmbient. Demand evaluates the stored settings and mode for an action kind. If the
 * action is allowed it returns. If approval is required it asks the prompter, at most once per
 * kind per context, and remembers a yes. Otherwise it logs and throws InvalidOperationException.
 * RecordSideEffect appends trimmed descriptions to a list supplied by the creator, who reads them
 * after the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Scripting
{
  internal sealed class ScriptExecutionAmbientContext
  {
    /// <summary>
    /// The caller's list itself is kept, so entries added here are visible to whoever created the
    /// context.
    /// </summary>
    private readonly List<string> sideEffects;
    /// <summary>
    /// Grows only on interactive approval and lives only as long as this context, so approvals end
    /// with the script run.
    /// </summary>
    private readonly HashSet<PermissionActionKind> approvedActionKinds;
    private readonly IScriptMutationApprovalPrompter mutationApprovalPrompter;

    public ScriptExecutionAmbientContext(PermissionSettings permissionSettings, PermissionMode permissionMode, Action<string> log, List<string> sideEffects)
      : this(permissionSettings, permissionMode, log, sideEffects, new ScriptMutationApprovalPrompter())
    {
    }

    internal ScriptExecutionAmbientContext(PermissionSettings permissionSettings, PermissionMode permissionMode, Action<string> log, List<string> sideEffects, IScriptMutationApprovalPrompter mutationApprovalPrompter)
    {
      // A null settings object is replaced with defaults rather than rejected.
      PermissionSettings = permissionSettings ?? new PermissionSettings();
      PermissionMode = permissionMode;
      // May be null; every use below goes through a null-conditional call.
      Log = log;
      this.sideEffects = sideEffects ?? throw new ArgumentNullException(nameof(sideEffects));
      this.mutationApprovalPrompter = mutationApprovalPrompter ?? throw new ArgumentNullException(nameof(mutationApprovalPrompter));
      this.approvedActionKinds = new HashSet<PermissionActionKind>();
    }

    public PermissionSettings PermissionSettings { get; }
    public PermissionMode PermissionMode { get; }
    public Action<string> Log { get; }

    public void Demand(PermissionActionKind actionKind, string actionLabel)
    {
      var decision = PermissionPolicyEvaluator.Evaluate(this.PermissionSettings, this.PermissionMode, actionKind);
      if (decision.IsAllowed)
      {
        API.Logger?.Info("Guarded script action allowed. ActionKind={0}, Label={1}.", actionKind, actionLabel);
        return;
      }

      if (decision.RequiresApproval)
      {
        // A repeated demand for an already approved kind skips the prompt, so two deletes in one
        // run prompt only once.
        if (this.approvedActionKinds.Contains(actionKind))
        {
          API.Logger?.Info("Guarded script action reused prior in-run approval. ActionKind={0}, Label={1}.", actionKind, actionLabel);
          return;
        }

        var approved = this.mutationApprovalPrompter.RequestApproval(actionKind, actionLabel, decision.Reason);
        if (approved)
        {
          this.approvedActionKinds.Add(actionKind);
          this.Log?.Invoke("info: approved " + actionLabel + " for the rest of this script run");
          API.Logger?.Info("Guarded script action approved interactively. ActionKind={0}, Label={1}.", actionKind, actionLabel);
          return;
        }

        // Declining throws, so the guarded operation never runs. A declined kind is not
        // remembered, so a later demand prompts again.
        var declineMessage = actionLabel + " was not approved for this script run.";
        this.Log?.Invoke("error: " + declineMessage);
        API.Logger?.Warn("Guarded script action approval was declined. ActionKind={0}, Label={1}.", actionKind, actionLabel);
        throw new InvalidOperationException(declineMessage);
      }

      // Reached when the decision is neither allowed nor approval-required, which is treated as a
      // denial.
      var message = actionLabel + " is blocked by the current permission settings.";
      this.Log?.Invoke("error: " + message);
      API.Logger?.Warn("Guarded script action denied by permission settings. ActionKind={0}, Label={1}.", actionKind, actionLabel);
      throw new InvalidOperationException(message);
    }

    public void RecordSideEffect(string sideEffect)
    {
      // Blank descriptions are dropped so the summary never picks an empty side effect.
      if (string.IsNullOrWhiteSpace(sideEffect))
        return;

      this.sideEffects.Add(sideEffect.Trim());
    }
  }
}
