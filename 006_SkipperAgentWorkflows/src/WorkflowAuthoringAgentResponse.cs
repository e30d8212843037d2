/*
 * Holds the parsed reply of the workflow-authoring model and converts it into an editor
 * compilation. ToCompilation trims each text field, turning blanks into null, and drops blank open
 * questions. It takes a summary from the allowed-actions text and reconciles the requested
 * readiness with whether the plan is complete and whether questions remain. Every incoming-message
 * option flag in the result is set false.
 */
namespace Skipper.Agent.Workflows;

public sealed class WorkflowAuthoringAgentResponse
{
    public string AssistantReplyMarkdown { get; set; }

    public WorkflowEditorReadiness Readiness { get; set; }

    public string StatusMessage { get; set; }

    public string MachineInstructions { get; set; }

    public WorkflowAuthoringCompiledPlan CompiledPlan { get; set; } =
        new WorkflowAuthoringCompiledPlan();

    public WorkflowEditorCompilation ToCompilation()
    {
        // A null plan is treated as an empty one, which yields NotReady.
        var compiledPlan = CompiledPlan ?? new WorkflowAuthoringCompiledPlan();
        var openQuestionTexts = NormalizeQuestionTexts(compiledPlan.OpenQuestions);
        var normalizedScope = NormalizeText(compiledPlan.Scope);
        var normalizedDecisionRules = NormalizeText(compiledPlan.DecisionRules);
        var normalizedAllowedActions = NormalizeText(compiledPlan.AllowedActions);
        var normalizedIfUnsure = NormalizeText(compiledPlan.IfUnsure);
        // All four plan parts must be non-blank after trimming. One missing part makes the plan
        // incomplete.
        var hasCorePlan =
            !string.IsNullOrWhiteSpace(normalizedScope) &&
            !string.IsNullOrWhiteSpace(normalizedDecisionRules) &&
            !string.IsNullOrWhiteSpace(normalizedAllowedActions) &&
            !string.IsNullOrWhiteSpace(normalizedIfUnsure);

        var readiness = NormalizeReadiness(
            Readiness,
            hasCorePlan,
            openQuestionTexts.Count > 0);

        return new WorkflowEditorCompilation
        {
            Readiness = readiness,
            IncomingMessageOptions = new IncomingMessageWorkflowOptions
            {
                ApplyCategory = false,
                CreateNewCategoryIfNeeded = false,
                SetFollowUpFlag = false,
                InferDueDateWhenPossible = false,
                PrepareReplyDraftWhenLikelyExpectedResponder = false,
            },
            SummaryText = BuildSummaryText(normalizedAllowedActions),
            StatusMessage = NormalizeText(StatusMessage),
            ScopeText = normalizedScope,
            DecisionRulesText = normalizedDecisionRules,
            AllowedActionsText = normalizedAllowedActions,
            FallbacksText = normalizedIfUnsure,
            OpenQuestionTexts = openQuestionTexts,
            MachineInstructions = NormalizeText(MachineInstructions),
        };
    }

    /// <summary>
    /// Readiness rules, applied in order. An incomplete plan is always NotReady. A complete plan
    /// with open questions is capped at NeedsReview. A complete plan without questions is raised
    /// from NotReady to NeedsReview. Otherwise the requested value stands, so Ready with no
    /// questions stays Ready.
    /// </summary>
    private static WorkflowEditorReadiness NormalizeReadiness(
        WorkflowEditorReadiness requestedReadiness,
        bool hasCorePlan,
        bool hasOpenQuestions)
    {
        if (!hasCorePlan)
        {
            return WorkflowEditorReadiness.NotReady;
        }

        if (hasOpenQuestions && requestedReadiness == WorkflowEditorReadiness.Ready)
        {
            return WorkflowEditorReadiness.NeedsReview;
        }

        if (!hasOpenQuestions && requestedReadiness == WorkflowEditorReadiness.NotReady)
        {
            // Treat "nothing is missing" as at least reviewable, even if the model keeps a conservative default.
            return WorkflowEditorReadiness.NeedsReview;
        }

        return requestedReadiness;
    }

    /// <summary>
    /// Null input gives an empty list. Blank entries are dropped and the rest are trimmed.
    /// </summary>
    private static List<string> NormalizeQuestionTexts(IReadOnlyList<string> values)
    {
        var normalizedValues = new List<string>();
        if (values == null)
        {
            return normalizedValues;
        }

        for (var index = 0; index < values.Count; index++)
        {
            var normalized = NormalizeText(values[index]);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                normalizedValues.Add(normalized);
            }
        }

        return normalizedValues;
    }

    /// <summary>
    /// Returns text up to and including the first '.' character. Example: "Flag invoices. Draft
    /// replies." gives "Flag invoices.". With no period, or a period as the first character, the
    /// whole trimmed text is returned.
    /// </summary>
    private static string BuildSummaryText(string allowedActionsText)
    {
        if (string.IsNullOrWhiteSpace(allowedActionsText))
        {
            return null;
        }

        var firstSentenceBreak = allowedActionsText.IndexOf('.');
        if (firstSentenceBreak <= 0)
        {
            return allowedActionsText.Trim();
        }

        return allowedActionsText.Substring(0, firstSentenceBreak + 1).Trim();
    }

    private static string NormalizeText(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

/// <summary>
/// Plan fields as read from compiled_plan. Open questions start as an empty list.
/// </summary>
public sealed class WorkflowAuthoringCompiledPlan
{
    public string Scope { get; set; }

    public string DecisionRules { get; set; }

    public string AllowedActions { get; set; }

    public string IfUnsure { get; set; }

    public List<string> OpenQuestions { get; set; } = new List<string>();
}
