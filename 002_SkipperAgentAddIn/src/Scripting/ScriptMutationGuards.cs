/*
 * Extension methods that scripts call in place of Delete, Send and Move on items. Each method
 * fetches the ambient context, demands the matching permission, and invokes the item's public
 * instance method by name through reflection. It then records a side effect. The demand comes
 * first, so a denial or declined prompt stops the action before it happens. The side effect is
 * recorded only after the invocation returns, so a call that throws leaves none.
 */
using System;
using System.Reflection;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Scripting
{
  public static class ScriptMutationGuards
  {
    public static void GuardedDelete(this object target)
    {
      var context = GetRequiredContext();
      context.Demand(PermissionActionKind.DeleteOutlookItemsOrFolders, "Delete");
      InvokeInstanceMethod(target, "Delete");
      context.RecordSideEffect("Deleted an Outlook or Redemption item.");
    }

    public static void GuardedSend(this object target)
    {
      var context = GetRequiredContext();
      context.Demand(PermissionActionKind.SendOutlookItems, "Send");
      InvokeInstanceMethod(target, "Send");
      context.RecordSideEffect("Sent an Outlook or Redemption item.");
    }

    public static object GuardedMove(this object target, object destination)
    {
      var context = GetRequiredContext();
      context.Demand(PermissionActionKind.MoveOutlookItems, "Move");
      var result = InvokeInstanceMethod(target, "Move", destination);
      context.RecordSideEffect("Moved an Outlook or Redemption item.");
      return result;
    }

    /// <summary>
    /// Throws when called outside a script run, because no context was set on the current async
    /// flow.
    /// </summary>
    private static ScriptExecutionAmbientContext GetRequiredContext()
    {
      var context = ScriptExecutionAmbient.Current;
      if (context == null)
        throw new InvalidOperationException("No script execution context is active for a guarded mutation.");

      return context;
    }

    /// <summary>
    /// The method is bound at runtime by name among public instance methods, so any object type
    /// exposing Delete, Send or Move works without a compile-time reference.
    /// </summary>
    private static object InvokeInstanceMethod(object target, string methodName, params object[] arguments)
    {
      if (target == null)
        throw new InvalidOperationException("The guarded script target was null.");

      try
      {
        return target.GetType().InvokeMember(
          methodName,
          BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
          null,
          target,
          arguments);
      }
      catch (TargetInvocationException ex) when (ex.InnerException != null)
      {
        // The reflection wrapper is unwrapped so the script sees the method's own exception.
        throw ex.InnerException;
      }
    }
  }
}
