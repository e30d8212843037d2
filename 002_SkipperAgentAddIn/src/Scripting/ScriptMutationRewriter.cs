/*
 * Renames confirmed Outlook or Redemption mutation calls in a script syntax tree to their guarded
 * counterparts and leaves all other code as it is. Each invocation is first rewritten bottom-up by
 * the base visitor. The semantic model is then asked about the original node to decide whether,
 * and to what name, the call is renamed.
 */
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Skipper.Agent.AddIn.Scripting;

/// <summary>
/// Rewrites binder-confirmed Outlook/MAPI mutation calls (parameterless Delete
/// and Send, single-argument Move) in script AST nodes to their Guarded* equivalents.
/// </summary>
internal sealed class ScriptMutationRewriter : CSharpSyntaxRewriter
{
  private readonly SemanticModel semanticModel;

  public ScriptMutationRewriter(SemanticModel semanticModel)
  {
    this.semanticModel = semanticModel;
  }

  public override SyntaxNode VisitInvocationExpression(InvocationExpressionSyntax node)
  {
    // Child nodes are visited first, so nested calls inside arguments or receivers are rewritten
    // too. The symbol lookup below uses the original node, because the semantic model belongs to
    // the original tree.
    var invocation = (InvocationExpressionSyntax)base.VisitInvocationExpression(node);

    if (!TryGetGuardedName(node, out string guardedName))
    {
      return invocation;
    }

    if (invocation.Expression is MemberAccessExpressionSyntax memberAccess)
    {
      // Only the method name changes, and its trivia is kept, so mail.Delete() becomes
      // mail.GuardedDelete().
      var guardedMemberAccess = memberAccess.WithName(
          SyntaxFactory.IdentifierName(guardedName)
              .WithTriviaFrom(memberAccess.Name));

      return invocation.WithExpression(guardedMemberAccess);
    }

    if (invocation.Expression is MemberBindingExpressionSyntax memberBinding)
    {
      // Covers conditional access, so mail?.Send() becomes mail?.GuardedSend().
      var guardedMemberBinding = memberBinding.WithName(
          SyntaxFactory.IdentifierName(guardedName)
              .WithTriviaFrom(memberBinding.Name));

      return invocation.WithExpression(guardedMemberBinding);
    }

    // Other shapes, such as a bare Delete() call with no receiver, are left as they are.
    return invocation;
  }

  private bool TryGetGuardedName(InvocationExpressionSyntax invocation, out string guardedName)
  {
    guardedName = null;

    // Returns false when there is no semantic model or the call does not bind to a method.
    var methodSymbol = semanticModel?.GetSymbolInfo(invocation).Symbol as IMethodSymbol;
    if (methodSymbol == null)
    {
      return false;
    }

    // A reduced extension call is mapped to its static definition, so the parameter counts below
    // include its this parameter.
    methodSymbol = methodSymbol.ReducedFrom ?? methodSymbol;
    if (methodSymbol.MethodKind != MethodKind.Ordinary)
    {
      return false;
    }

    string namespaceName = methodSymbol.ContainingNamespace?.ToDisplayString() ?? string.Empty;
    // An ordinal prefix test, so sub-namespaces of either root also match.
    bool isTrackedMailboxApi = namespaceName.StartsWith("Microsoft.Office.Interop.Outlook", StringComparison.Ordinal) ||
                               namespaceName.StartsWith("Redemption", StringComparison.Ordinal);
    if (!isTrackedMailboxApi)
    {
      return false;
    }

    // The name and the exact parameter count must both match, so a Move overload with two
    // parameters is not rewritten.
    switch (methodSymbol.Name)
    {
      case "Delete":
        if (methodSymbol.Parameters.Length == 0)
        {
          guardedName = "GuardedDelete";
          return true;
        }

        break;

      case "Send":
        if (methodSymbol.Parameters.Length == 0)
        {
          guardedName = "GuardedSend";
          return true;
        }

        break;

      case "Move":
        if (methodSymbol.Parameters.Length == 1)
        {
          guardedName = "GuardedMove";
          return true;
        }

        break;
    }

    return false;
  }
}
