namespace Skipper.Agent.AddIn.Scripting;

using System;

/// <summary>
/// Determines whether a script may execute off the Outlook UI thread. User
/// opt-in is mandatory because scripts can call arbitrary managed APIs that
/// would otherwise be invisible to a static COM-root scan.
/// </summary>
internal static class ScriptThreadAffinityInspector
{
  /// <summary>
  /// Background execution needs both an explicit request and a script that names none of the
  /// UI-bound globals; any doubt resolves to the main thread.
  /// </summary>
  public static ScriptThreadAffinity Normalize(string code, bool backgroundThreadSafeRequested)
  {
    if (!backgroundThreadSafeRequested)
    {
      return ScriptThreadAffinity.MainThreadRequired;
    }

    if (string.IsNullOrWhiteSpace(code))
    {
      return ScriptThreadAffinity.MainThreadRequired;
    }

    // This is a plain substring search, so matches inside comments, strings or longer names such
    // as "MyApplication" also force the main thread; false positives here are conservative.
    if (ContainsIdentifier(code, "Application") ||
        ContainsIdentifier(code, "Inspector") ||
        ContainsIdentifier(code, "CurrentItem") ||
        ContainsIdentifier(code, "ComposeMailItem") ||
        ContainsIdentifier(code, "WordDocument") ||
        ContainsIdentifier(code, "RdoSession") ||
        ContainsIdentifier(code, "UiOwner") ||
        ContainsIdentifier(code, "UpdateDraftBodyMarkdown") ||
        code.IndexOf("Outlook.", StringComparison.Ordinal) >= 0)
    {
      return ScriptThreadAffinity.MainThreadRequired;
    }

    return ScriptThreadAffinity.BackgroundAllowed;
  }

  private static bool ContainsIdentifier(string code, string identifier)
  {
    return code.IndexOf(identifier, StringComparison.Ordinal) >= 0;
  }
}
