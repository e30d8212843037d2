using System;
using System.Collections.Generic;

namespace Skipper.Agent.AddIn.Scripting;

/// <summary>
/// Metadata passed to automatically triggered scripts describing the Outlook
/// event and its payload.
/// </summary>
public sealed class ScriptTriggerContext
{
  /// <summary>
  /// Payload keys and value types depend on the event that triggered the script.
  /// </summary>
  public string EventName { get; set; }

  public DateTimeOffset OccurredAtUtc { get; set; }

  public IReadOnlyDictionary<string, object> Payload { get; set; }
}
