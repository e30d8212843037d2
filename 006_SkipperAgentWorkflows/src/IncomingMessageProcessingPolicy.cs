/*
 * Decides what happens to each incoming message from the list of workflow definitions. It decides
 * whether the message is dispatched at all, and whether the workflow watermark moves forward. Both
 * decisions rest on whether any enabled received-message workflow exists.
 */
namespace Skipper.Agent.Workflows;

public static class IncomingMessageProcessingPolicy
{
    public static bool ShouldCheckForDuplicates
    {
        get { return true; }
    }

    public static bool HasEnabledReceivedWorkflows(IReadOnlyList<WorkflowDefinition> definitions)
    {
        if (definitions == null)
        {
            return false;
        }

        for (var index = 0; index < definitions.Count; index++)
        {
            var definition = definitions[index];
            if (definition == null ||
                !definition.IsEnabled ||
                definition.TriggerKind != WorkflowTriggerKind.ReceivedMessage)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    public static bool ShouldDispatch(IReadOnlyList<WorkflowDefinition> definitions)
    {
        // ShouldCheckForDuplicates returns true, so the OR short-circuits. The result is true for
        // any input, including null, without scanning the definitions.
        return ShouldCheckForDuplicates || HasEnabledReceivedWorkflows(definitions);
    }

    public static bool ShouldAdvanceWorkflowWatermark(IReadOnlyList<WorkflowDefinition> definitions)
    {
        // The watermark advances only when at least one non-null, enabled definition has the
        // ReceivedMessage trigger. A null or empty list gives false.
        return HasEnabledReceivedWorkflows(definitions);
    }
}
