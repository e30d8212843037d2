/*
 * Outcome of one script run from the host. The executor serializes these fields to JSON and builds
 * its summary from Diagnostics, SideEffects and LogEntries.
 */
using System.Collections.Generic;

namespace Skipper.Agent.AddIn.Scripting
{
  internal sealed class ScriptExecutionResult
  {
    public bool Success { get; set; }
    public string ContractVersion { get; set; }
    public ScriptThreadAffinity ThreadAffinity { get; set; }
    public IReadOnlyList<string> LogEntries { get; set; }
    public IReadOnlyList<string> ProgressEntries { get; set; }
    public IReadOnlyList<string> SideEffects { get; set; }
    public IReadOnlyList<ScriptDiagnosticInfo> Diagnostics { get; set; }
    public object ReturnValue { get; set; }
    public string RewrittenCode { get; set; }
  }
}
