/*
 * Declares transcript event kinds and surface kinds. The tool executor writes a kind as a
 * lowercase storage string such as context_update.
 */
namespace Skipper.Agent.Core
{
    public enum TranscriptEventKind
    {
        System = 0,
        User = 1,
        Assistant = 2,
        Tool = 3,
        Clear = 4,
        ContextUpdate = 5
    }

    public enum TranscriptSurfaceKind
    {
        Explorer = 0,
        Inspector = 1,
        Workflow = 2,
        Learnings = 3,
        Dictation = 4
    }
}
