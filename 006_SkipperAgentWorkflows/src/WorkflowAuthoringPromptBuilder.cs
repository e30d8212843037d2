/*
 * Builds the text sent to the workflow-authoring model. The system prompt is loaded from an
 * embedded resource. The host context instruction is a series of titled sections: the current
 * workflow state as indented JSON, the visible chat history, the trigger's runtime context, the
 * runtime tool catalog and fixed host rules. Null inputs are replaced with empty instances or
 * placeholder lines so sections still render. Enum values are written as the snake_case strings
 * the response parser reads back.
 */
using System.Text;
using Skipper.Agent.Core;

namespace Skipper.Agent.Workflows;

public static class WorkflowAuthoringPromptBuilder
{
    public static string BuildSystemPrompt()
    {
        return EmbeddedResourceTextLoader.LoadRequiredText(
            typeof(WorkflowAuthoringPromptBuilder).Assembly,
            "Skipper.Agent.Workflows.Prompts.WorkflowAuthoringSystem.txt");
    }

    public static string BuildHostContextInstruction(
        WorkflowDefinition definition,
        WorkflowEditorCompilation currentCompilation,
        IReadOnlyList<WorkflowAuthoringConversationEntry> visibleConversationHistory,
        string runtimeToolCatalogText)
    {
        // Null arguments become empty instances so every section can still be built.
        var workflowDefinition = definition ?? new WorkflowDefinition();
        var compilation = currentCompilation ?? new WorkflowEditorCompilation();
        var builder = new StringBuilder();

        // Sections appear in this fixed order. AppendSection skips blank content, but the history,
        // runtime context, tool list and rules builders always return non-blank text.
        AppendSection(
            builder,
            "Current Workflow State",
            BuildWorkflowStateJson(workflowDefinition, compilation));
        AppendSection(
            builder,
            "Visible Chat History",
            BuildVisibleChatHistory(visibleConversationHistory));
        AppendSection(
            builder,
            "Runtime Execution Context",
            BuildRuntimeExecutionContext(workflowDefinition.TriggerKind));
        AppendSection(
            builder,
            "Runtime Tools For The Later Agent",
            BuildRuntimeToolList(runtimeToolCatalogText));
        AppendSection(
            builder,
            "Important Host Rules",
            BuildHostRules());

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Sections after the first are preceded by an empty line. Each section is written as "Title:"
    /// on its own line, followed by the content with trailing whitespace trimmed.
    /// </summary>
    private static void AppendSection(StringBuilder builder, string title, string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        if (builder.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine();
        }

        builder.AppendLine(title + ":");
        builder.Append(content.TrimEnd());
    }

    private static string BuildWorkflowStateJson(
        WorkflowDefinition definition,
        WorkflowEditorCompilation currentCompilation)
    {
        // The property names match the keys WorkflowAuthoringResponseParser reads: readiness,
        // status_message, scope, decision_rules, allowed_actions, if_unsure, open_questions and
        // machine_instructions.
        return JsonSerialization.SerializeIndented(new
        {
            display_name = NormalizeText(definition?.DisplayName),
            built_in_definition_key = NormalizeText(definition?.BuiltInDefinitionKey),
            trigger_kind = ToStorageValue(definition?.TriggerKind ?? WorkflowTriggerKind.ReceivedMessage),
            compilation = new
            {
                readiness = ToStorageValue(currentCompilation?.Readiness ?? WorkflowEditorReadiness.NotReady),
                status_message = NormalizeText(currentCompilation?.StatusMessage),
                scope = NormalizeText(currentCompilation?.ScopeText),
                decision_rules = NormalizeText(currentCompilation?.DecisionRulesText),
                allowed_actions = NormalizeText(currentCompilation?.AllowedActionsText),
                if_unsure = NormalizeText(currentCompilation?.FallbacksText),
                open_questions = currentCompilation?.OpenQuestionTexts ?? new List<string>(),
                machine_instructions = NormalizeText(currentCompilation?.MachineInstructions),
            },
        });
    }

    private static string BuildVisibleChatHistory(IReadOnlyList<WorkflowAuthoringConversationEntry> visibleConversationHistory)
    {
        // A null or empty history yields a placeholder line rather than an empty section.
        if (visibleConversationHistory == null || visibleConversationHistory.Count == 0)
        {
            return "No prior visible chat history.";
        }

        var builder = new StringBuilder();
        var wroteEntry = false;
        for (var index = 0; index < visibleConversationHistory.Count; index++)
        {
            var entry = visibleConversationHistory[index];
            // Entries that are null, excluded from prompt history, or have blank markdown are
            // skipped. If every entry is skipped, the same placeholder is returned.
            if (entry == null || !entry.IncludeInPromptHistory)
            {
                continue;
            }

            var markdown = NormalizeText(entry.Markdown);
            if (string.IsNullOrWhiteSpace(markdown))
            {
                continue;
            }

            if (wroteEntry)
            {
                builder.AppendLine();
                builder.AppendLine();
            }

            // Each entry is written as a role tag line, such as "[assistant]", followed by its
            // trimmed markdown. Entries are separated by an empty line.
            builder.Append('[').Append(NormalizeRole(entry.Role)).AppendLine("]");
            builder.Append(markdown.Trim());
            wroteEntry = true;
        }

        return wroteEntry ? builder.ToString().TrimEnd() : "No prior visible chat history.";
    }

    private static string BuildRuntimeExecutionContext(WorkflowTriggerKind triggerKind)
    {
        var builder = new StringBuilder();
        builder.AppendLine("- Trigger kind: `" + ToStorageValue(triggerKind) + "`");
        // The default branch covers ReceivedMessage and any other trigger value.
        switch (triggerKind)
        {
            case WorkflowTriggerKind.SentMessage:
                builder.Append("- The later runtime agent may be given the current sent Outlook message through a host-provided intrinsic variable.");
                break;
            case WorkflowTriggerKind.Timer:
                builder.Append("- The later runtime agent may be given host timer metadata instead of a current Outlook message item.");
                break;
            default:
                builder.Append("- The later runtime agent may be given the current received Outlook message through a host-provided intrinsic variable.");
                break;
        }

        return builder.ToString();
    }

    private static string BuildRuntimeToolList(string runtimeToolCatalogText)
    {
        var normalizedCatalog = NormalizeText(runtimeToolCatalogText);
        if (string.IsNullOrWhiteSpace(normalizedCatalog))
        {
            // A null or blank catalog is replaced by a single placeholder bullet.
            return "- No specific runtime tools are defined for this trigger family yet.";
        }

        return normalizedCatalog;
    }

    private static string BuildHostRules()
    {
        // These lines are joined with explicit \r\n, while other sections use AppendLine, which
        // emits Environment.NewLine.
        return "- These runtime tools are for the later runtime agent, not for you.\r\n" +
               "- In `assistant_reply_markdown` and `compiled_plan.*`, describe actions in plain language and do not mention tool identifiers.\r\n" +
               "- If `machine_instructions` need to name a specific runtime tool, use the exact tool name from the runtime tool list.\r\n" +
               "- Assume the user's latest message applies to the current workflow definition unless the user clearly reverses or replaces something.";
    }

    /// <summary>
    /// Only "assistant", in any case, keeps that label. Every other role, including null, is
    /// labeled user.
    /// </summary>
    private static string NormalizeRole(string role)
    {
        return string.Equals(role, "assistant", StringComparison.OrdinalIgnoreCase)
            ? "assistant"
            : "user";
    }

    private static string NormalizeText(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Any trigger value other than SentMessage or Timer maps to received_message, matching the
    /// default branch of BuildRuntimeExecutionContext.
    /// </summary>
    private static string ToStorageValue(WorkflowTriggerKind triggerKind)
    {
        switch (triggerKind)
        {
            case WorkflowTriggerKind.SentMessage:
                return "sent_message";
            case WorkflowTriggerKind.Timer:
                return "timer";
            default:
                return "received_message";
        }
    }

    /// <summary>
    /// These three strings are exactly the values TryParseReadiness accepts.
    /// </summary>
    private static string ToStorageValue(WorkflowEditorReadiness readiness)
    {
        switch (readiness)
        {
            case WorkflowEditorReadiness.NeedsReview:
                return "needs_review";
            case WorkflowEditorReadiness.Ready:
                return "ready";
            default:
                return "not_ready";
        }
    }
}
