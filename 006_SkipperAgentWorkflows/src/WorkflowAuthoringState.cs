/*
 * Holds a workflow-authoring session: the user's messages, conversation entries, nullable option
 * flags and the latest compilation. Clone gives the copy new lists, clones each conversation entry
 * and calls Clone on the compilation, so adding or removing items in the copy leaves the
 * original's lists unchanged.
 */
namespace Skipper.Agent.Workflows;

public sealed class WorkflowAuthoringState
{
    public List<string> UserMessages { get; set; } = new List<string>();

    public List<WorkflowAuthoringConversationEntry> ConversationEntries { get; set; } =
        new List<WorkflowAuthoringConversationEntry>();

    public bool? AllowMultipleCategories { get; set; }

    public bool? CreateCategoriesIfNeeded { get; set; }

    public bool? ApplyCategory { get; set; }

    public bool? SetFollowUpFlag { get; set; }

    public bool? InferDueDateWhenPossible { get; set; }

    public bool? PrepareReplyDraftWhenLikelyExpectedResponder { get; set; }

    public WorkflowEditorCompilation CurrentCompilation { get; set; }

    /// <summary>
    /// Null lists in the source become empty lists in the copy. The flags are nullable values and
    /// are copied as they are.
    /// </summary>
    public WorkflowAuthoringState Clone()
    {
        return new WorkflowAuthoringState
        {
            UserMessages = UserMessages == null
                ? new List<string>()
                : new List<string>(UserMessages),
            ConversationEntries = CloneConversationEntries(ConversationEntries),
            AllowMultipleCategories = AllowMultipleCategories,
            CreateCategoriesIfNeeded = CreateCategoriesIfNeeded,
            ApplyCategory = ApplyCategory,
            SetFollowUpFlag = SetFollowUpFlag,
            InferDueDateWhenPossible = InferDueDateWhenPossible,
            PrepareReplyDraftWhenLikelyExpectedResponder = PrepareReplyDraftWhenLikelyExpectedResponder,
            CurrentCompilation = CurrentCompilation != null ? CurrentCompilation.Clone() : null,
        };
    }

    private static List<WorkflowAuthoringConversationEntry> CloneConversationEntries(
        List<WorkflowAuthoringConversationEntry> entries)
    {
        // Null entries are dropped, so a clone can hold fewer entries than the original.
        if (entries == null || entries.Count == 0)
        {
            return new List<WorkflowAuthoringConversationEntry>();
        }

        var clones = new List<WorkflowAuthoringConversationEntry>(entries.Count);
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            if (entry == null)
            {
                continue;
            }

            clones.Add(entry.Clone());
        }

        return clones;
    }
}

/// <summary>
/// One chat message. Entries with IncludeInPromptHistory set false, which defaults to true, are
/// left out of the prompt history. The prompt builder labels only a Role of "assistant", in any
/// case, as assistant and everything else as user.
/// </summary>
public sealed class WorkflowAuthoringConversationEntry
{
    public string Role { get; set; }

    public string Markdown { get; set; }

    public string Variant { get; set; }

    public bool IncludeInPromptHistory { get; set; } = true;

    /// <summary>
    /// Copies every field. The string fields are immutable, so sharing them between original and
    /// copy is harmless.
    /// </summary>
    public WorkflowAuthoringConversationEntry Clone()
    {
        return new WorkflowAuthoringConversationEntry
        {
            Role = Role,
            Markdown = Markdown,
            Variant = Variant,
            IncludeInPromptHistory = IncludeInPromptHistory,
        };
    }
}
