/*
 * Keeps the set of granted permission action kinds in an AsyncLocal, so it flows into async
 * continuations. Enter adds new grants on top of the current ones, IsGranted checks the set, and
 * Dispose restores whatever set was current before.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Scripting;

/// <summary>
/// Carries script-tier approval across async continuations and tool dispatch.
/// </summary>
internal sealed class ScriptToolApprovalScope : IDisposable
{
  private static readonly AsyncLocal<HashSet<PermissionActionKind>> GrantedActions =
      new AsyncLocal<HashSet<PermissionActionKind>>();

  private readonly HashSet<PermissionActionKind> previousGrants;

  private ScriptToolApprovalScope(HashSet<PermissionActionKind> previousGrants)
  {
    this.previousGrants = previousGrants;
  }

  public static ScriptToolApprovalScope Enter(params PermissionActionKind[] actionKinds)
  {
    // Copies the current set instead of changing it, so nested scopes add to their parent's grants
    // without altering the parent's set.
    var grants = new HashSet<PermissionActionKind>(
        GrantedActions.Value ?? new HashSet<PermissionActionKind>());

    if (actionKinds != null)
    {
      foreach (PermissionActionKind actionKind in actionKinds)
      {
        grants.Add(actionKind);
      }
    }

    // Dispose restores this exact reference, which may be null when there was no outer scope.
    var previousGrants = GrantedActions.Value;
    GrantedActions.Value = grants;
    return new ScriptToolApprovalScope(previousGrants);
  }

  public static bool IsGranted(PermissionActionKind actionKind)
  {
    // Returns false when no scope is active.
    return GrantedActions.Value != null && GrantedActions.Value.Contains(actionKind);
  }

  public void Dispose()
  {
    GrantedActions.Value = previousGrants;
  }
}
