/*
 * The events that start a workflow run; WorkflowRuntimeToolCatalog picks tool sets by them.
 */
namespace Skipper.Agent.Workflows
{
    public enum WorkflowTriggerKind
    {
        ReceivedMessage,
        SentMessage,
        Timer
    }
}
