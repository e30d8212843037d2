/*
 * Checks a parsed script syntax tree for constructs that generated scripts must avoid, and returns
 * diagnostics instead of throwing. All descendant nodes are collected once and then scanned in
 * independent passes. These catch type, delegate or namespace declarations; calls named Wait or
 * Sleep; member accesses named Result; and += or -= whose right side looks like a handler.
 * Matching uses syntax and names only, with no semantic binding, so any member with those names is
 * reported whatever its type. Every finding has severity "error" and a 1-based line and column.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Skipper.Agent.AddIn.Scripting
{
  internal static class ScriptCodeValidator
  {
    public static IReadOnlyList<ScriptDiagnosticInfo> Validate(SyntaxNode root)
    {
      var diagnostics = new List<ScriptDiagnosticInfo>();

      // A null root yields a single SKP000 entry with no line or column.
      if (root == null)
      {
        diagnostics.Add(new ScriptDiagnosticInfo
        {
          Id = "SKP000",
          Severity = "error",
          Message = "Script code was empty."
        });

        return diagnostics;
      }

      // Materialized once so the four passes do not walk the tree again.
      var descendants = root.DescendantNodes().ToList();

      // Reported once at the root's location, however many declarations there are.
      // BaseTypeDeclarationSyntax covers classes, structs, interfaces and enums.
      if (descendants.OfType<BaseTypeDeclarationSyntax>().Any() ||
          descendants.OfType<DelegateDeclarationSyntax>().Any() ||
          descendants.OfType<NamespaceDeclarationSyntax>().Any())
      {
        diagnostics.Add(Create("SKP001", "error", "Use top-level statements only. Do not declare namespaces or types.", root.GetLocation()));
      }

      // A name is found only for calls through a member access (x.Wait()) or a null-conditional
      // binding (x?.Wait()). A bare call such as Sleep() yields no name and is skipped.
      foreach (var invocation in descendants.OfType<InvocationExpressionSyntax>())
      {
        if (!TryGetInvokedMemberName(invocation.Expression, out var memberName))
          continue;

        if (memberName == "Wait")
          diagnostics.Add(Create("SKP003", "error", "Do not use .Wait() in generated scripts.", invocation.GetLocation()));

        if (memberName == "Sleep")
          diagnostics.Add(Create("SKP004", "error", "Do not use Thread.Sleep in generated scripts.", invocation.GetLocation()));
      }

      // Any member access named Result counts, including a plain property read such as x.Result.
      foreach (var memberAccess in descendants.OfType<MemberAccessExpressionSyntax>())
      {
        if (memberAccess.Name?.Identifier.ValueText == "Result")
          diagnostics.Add(Create("SKP005", "error", "Do not use .Result in generated scripts.", memberAccess.GetLocation()));
      }

      // Only += and -= are examined. A literal on the right, as in count += 1, passes, while a
      // lambda, identifier, member access or new object is flagged.
      foreach (var assignment in descendants.OfType<AssignmentExpressionSyntax>())
      {
        if (assignment.Kind() != Microsoft.CodeAnalysis.CSharp.SyntaxKind.AddAssignmentExpression &&
            assignment.Kind() != Microsoft.CodeAnalysis.CSharp.SyntaxKind.SubtractAssignmentExpression)
          continue;

        if (!LooksLikeEventSubscription(assignment.Right))
          continue;

        diagnostics.Add(Create("SKP006", "error", "Do not subscribe to events directly from generated scripts.", assignment.GetLocation()));
      }

      return diagnostics;
    }

    private static bool LooksLikeEventSubscription(ExpressionSyntax expression)
    {
      return expression is AnonymousFunctionExpressionSyntax ||
             expression is IdentifierNameSyntax ||
             expression is MemberAccessExpressionSyntax ||
             expression is ObjectCreationExpressionSyntax;
    }

    private static bool TryGetInvokedMemberName(ExpressionSyntax expression, out string memberName)
    {
      memberName = null;

      if (expression is MemberAccessExpressionSyntax memberAccess)
      {
        memberName = memberAccess.Name?.Identifier.ValueText;
        return !string.IsNullOrWhiteSpace(memberName);
      }

      if (expression is MemberBindingExpressionSyntax memberBinding)
      {
        memberName = memberBinding.Name?.Identifier.ValueText;
        return !string.IsNullOrWhiteSpace(memberName);
      }

      return false;
    }

    private static ScriptDiagnosticInfo Create(string id, string severity, string message, Location location)
    {
      var lineSpan = location.GetMappedLineSpan();
      return new ScriptDiagnosticInfo
      {
        Id = id,
        Severity = severity,
        Message = message,
        Line = lineSpan.StartLinePosition.Line + 1,
        Column = lineSpan.StartLinePosition.Character + 1
      };
    }
  }
}
