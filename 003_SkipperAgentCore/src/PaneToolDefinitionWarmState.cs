namespace Skipper.Agent.Core
{
    /// <summary>
    /// A tool whose full definition is preloaded this turn, with its countdown before and after
    /// the turn.
    /// </summary>
    public sealed class PaneToolDefinitionWarmState
    {
        public string ToolName { get; set; }

        public int RemainingTurnsBeforeUse { get; set; }

        public int RemainingTurnsAfterUse { get; set; }
    }

    /// <summary>
    /// How many turns a used tool stays warm, and the token counts that decided it.
    /// </summary>
    public sealed class PaneToolDefinitionWarmDecision
    {
        public string ToolName { get; set; }

        public int PromptTokenCount { get; set; }

        public int DefinitionTokenCount { get; set; }

        public int ComputedWarmTurnCount { get; set; }

        public bool WasCapped { get; set; }
    }
}
