/*
 * Holds the active script run's context in an AsyncLocal. The value flows into async calls made
 * within that run and does not leak to other execution flows.
 */
using System.Threading;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Scripting
{
  internal static class ScriptExecutionAmbient
  {
    private static readonly AsyncLocal<ScriptExecutionAmbientContext> CurrentContext = new AsyncLocal<ScriptExecutionAmbientContext>();

    public static ScriptExecutionAmbientContext Current
    {
      get => CurrentContext.Value;
      set => CurrentContext.Value = value;
    }
  }
}
