/*
 * Reports whether categorizing incoming messages is switched on: true as soon as one entry is
 * non-null, enabled, triggered by received messages, and has the built-in key
 * incoming_categorize_messages.
 */
namespace Skipper.Agent.Workflows;

public static class IncomingMessageClassificationPolicy
{
    public static bool IsEnabled(IReadOnlyList<WorkflowDefinition> definitions)
    {
        if (definitions == null)
        {
            return false;
        }

        for (var index = 0; index < definitions.Count; index++)
        {
            var definition = definitions[index];
            // The key is compared ignoring case, so a key in any letter case counts. Null entries
            // are skipped rather than failing the check.
            if (definition == null ||
                !definition.IsEnabled ||
                definition.TriggerKind != WorkflowTriggerKind.ReceivedMessage ||
                !string.Equals(
                    definition.BuiltInDefinitionKey,
                    "incoming_categorize_messages",
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return true;
        }

        return false;
    }
}
