/*
 * Carries one script diagnostic's id, severity and message, with an optional 1-based line and
 * column.
 */
namespace Skipper.Agent.AddIn.Scripting
{
  internal sealed class ScriptDiagnosticInfo
  {
    public string Id { get; set; }
    public string Severity { get; set; }
    public string Message { get; set; }
    public int? Line { get; set; }
    public int? Column { get; set; }
  }
}
