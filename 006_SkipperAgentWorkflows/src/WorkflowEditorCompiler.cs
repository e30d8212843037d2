/*
 * Turns a workflow definition and the user's free-text authoring messages into concrete
 * incoming-message options and a set of plain-text sections that describe and instruct the
 * workflow. Compile layers settings in a fixed order: stored or all-off options, then built-in
 * defaults chosen by definition key, then keyword scans of every stored user message, then
 * explicit authoring-state values, so each layer can overwrite the one before it. The result is
 * written back onto the definition and copied into the compilation, and open questions, readiness
 * and the text sections are all derived from it. ApplyUserMessage appends one trimmed message to
 * the definition's authoring state and recompiles, so messages accumulate across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Skipper.Agent.Workflows
{
    /// <summary>
    /// Kinds of unresolved choice that BuildOpenQuestions reports; they appear by enum name in the
    /// machine instructions.
    /// </summary>
    public enum WorkflowEditorOpenQuestionKind
    {
        /// <summary>
        /// Raised only for a received-message workflow that has no action enabled at all.
        /// </summary>
        NeedGoal,
        /// <summary>
        /// Raised when categorization is on but the authoring state has not settled whether more
        /// than one category may be applied.
        /// </summary>
        CategoryMultiplicity,
        /// <summary>
        /// Raised when categorization is on but the authoring state has not settled whether new
        /// categories may be created.
        /// </summary>
        CategoryCreationPolicy,
        ReceivedMessagesOnly
    }

    /// <summary>
    /// Coarse status from DetermineReadiness, checked in the order NotReady, NeedsReview, Ready.
    /// </summary>
    public enum WorkflowEditorReadiness
    {
        /// <summary>
        /// No action is enabled for the definition's trigger kind.
        /// </summary>
        NotReady,
        /// <summary>
        /// At least one action is enabled, but there are open questions or open question texts.
        /// </summary>
        NeedsReview,
        Ready
    }

    /// <summary>
    /// Stateless compiler; every method reads or mutates only the definition, authoring state and
    /// options objects passed to it.
    /// </summary>
    public static class WorkflowEditorCompiler
    {
        /// <summary>
        /// Never throws on a null definition: it compiles a fresh empty WorkflowDefinition instead,
        /// which is discarded after the call. A non-null definition is mutated: its authoring state
        /// is created if missing, nullable category settings may be filled in by built-in defaults
        /// or keywords, and its IncomingMessageOptions are replaced. Because those stored options
        /// become the starting point of the next Compile, a setting turned on by an earlier compile
        /// persists unless a later layer turns it off again.
        /// </summary>
        public static WorkflowEditorCompilation Compile(WorkflowDefinition definition)
        {
            WorkflowDefinition safeDefinition = definition ?? new WorkflowDefinition();
            WorkflowAuthoringState authoringState = EnsureAuthoringState(safeDefinition);
            IncomingMessageWorkflowOptions options = CreateStartingOptions(safeDefinition);

            // The order of these three calls is the precedence rule. Defaults come first, keywords
            // in user messages override defaults, and explicit nullable values on the authoring
            // state override both.
            ApplyBuiltInDefaults(safeDefinition, authoringState, options);
            ApplyUserMessages(safeDefinition.TriggerKind, authoringState, options);
            ApplyAuthoringStateOverrides(authoringState, options);

            // Runs last so the authoring state's category-creation choice always wins whenever it
            // is set. For example, the inline-reply-drafts default sets the option to true, but a
            // stored false still lands here as false.
            if (authoringState.CreateCategoriesIfNeeded.HasValue)
            {
                options.CreateNewCategoryIfNeeded = authoringState.CreateCategoriesIfNeeded.Value;
            }

            // Two separate clones, so later changes to the compilation's options do not alter what
            // is stored on the definition, and the reverse.
            safeDefinition.IncomingMessageOptions = options.Clone();

            WorkflowEditorCompilation compilation = new WorkflowEditorCompilation
            {
                IncomingMessageOptions = options.Clone(),
                AllowMultipleCategories = authoringState.AllowMultipleCategories
            };

            List<WorkflowEditorOpenQuestionKind> openQuestions = BuildOpenQuestions(
                safeDefinition,
                authoringState,
                options);
            List<string> openQuestionTexts = BuildOpenQuestionTexts(
                safeDefinition,
                options);

            compilation.OpenQuestions = openQuestions;
            compilation.OpenQuestionTexts = openQuestionTexts;
            // Readiness needs both lists, so it must run after they are built.
            compilation.Readiness = DetermineReadiness(
                safeDefinition,
                options,
                openQuestions,
                openQuestionTexts);
            // These text sections must be filled before BuildMachineInstructions, which reads them
            // back from the compilation object rather than rebuilding them.
            compilation.SummaryText = BuildSummary(safeDefinition, options);
            compilation.ScopeText = BuildScopeText(safeDefinition);
            compilation.DecisionRulesText = BuildDecisionRulesText(safeDefinition, authoringState, options);
            compilation.AllowedActionsText = BuildAllowedActionsText(safeDefinition, options);
            compilation.FallbacksText = BuildFallbacksText(safeDefinition, authoringState, options);
            compilation.MachineInstructions = BuildMachineInstructions(
                safeDefinition,
                authoringState,
                options,
                compilation);

            return compilation;
        }

        /// <summary>
        /// Unlike Compile, this rejects a null definition, because the message has to be stored on
        /// a definition the caller keeps. A null or whitespace-only message is not stored, but the
        /// definition is still recompiled and the result returned.
        /// </summary>
        public static WorkflowEditorCompilation ApplyUserMessage(WorkflowDefinition definition, string userMessage)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            string normalized = NormalizeText(userMessage);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                WorkflowAuthoringState authoringState = EnsureAuthoringState(definition);
                authoringState.UserMessages.Add(normalized);
            }

            return Compile(definition);
        }

        /// <summary>
        /// Creates the authoring state and its message list on demand and attaches them to the
        /// definition, so every later step can read UserMessages without null checks on these two
        /// levels.
        /// </summary>
        private static WorkflowAuthoringState EnsureAuthoringState(WorkflowDefinition definition)
        {
            if (definition.AuthoringState == null)
            {
                definition.AuthoringState = new WorkflowAuthoringState();
            }

            if (definition.AuthoringState.UserMessages == null)
            {
                definition.AuthoringState.UserMessages = new List<string>();
            }

            return definition.AuthoringState;
        }

        /// <summary>
        /// Starts from a clone of the definition's stored options so that the layering steps never
        /// edit the stored object directly; with nothing stored, every action starts off.
        /// </summary>
        private static IncomingMessageWorkflowOptions CreateStartingOptions(WorkflowDefinition definition)
        {
            IncomingMessageWorkflowOptions existing = definition?.IncomingMessageOptions;
            if (existing != null)
            {
                return existing.Clone();
            }

            return new IncomingMessageWorkflowOptions
            {
                ApplyCategory = false,
                CreateNewCategoryIfNeeded = false,
                SetFollowUpFlag = false,
                InferDueDateWhenPossible = false,
                PrepareReplyDraftWhenLikelyExpectedResponder = false
            };
        }

        /// <summary>
        /// Sets a complete option set for the two recognised built-in keys, compared
        /// case-insensitively; any other key, including null, leaves the options untouched. The
        /// nullable category settings on the authoring state are filled only when still unset, so a
        /// choice already made by the user survives a recompile.
        /// </summary>
        private static void ApplyBuiltInDefaults(
            WorkflowDefinition definition,
            WorkflowAuthoringState authoringState,
            IncomingMessageWorkflowOptions options)
        {
            if (definition == null)
            {
                return;
            }

            if (string.Equals(
                    definition.BuiltInDefinitionKey,
                    "incoming_categorize_messages",
                    StringComparison.OrdinalIgnoreCase))
            {
                options.ApplyCategory = true;
                // Uses the user's earlier choice if present, otherwise false; Compile copies the
                // state value again afterwards.
                options.CreateNewCategoryIfNeeded = authoringState.CreateCategoriesIfNeeded ?? false;
                options.SetFollowUpFlag = false;
                options.InferDueDateWhenPossible = false;
                options.PrepareReplyDraftWhenLikelyExpectedResponder = false;

                if (!authoringState.AllowMultipleCategories.HasValue)
                {
                    authoringState.AllowMultipleCategories = false;
                }

                if (!authoringState.CreateCategoriesIfNeeded.HasValue)
                {
                    authoringState.CreateCategoriesIfNeeded = false;
                }

                // Returns early so the second key is never also checked once the first has
                // matched.
                return;
            }

            if (string.Equals(
                    definition.BuiltInDefinitionKey,
                    "incoming_inline_reply_drafts",
                    StringComparison.OrdinalIgnoreCase))
            {
                options.ApplyCategory = true;
                options.CreateNewCategoryIfNeeded = true;
                options.SetFollowUpFlag = false;
                options.InferDueDateWhenPossible = false;
                options.PrepareReplyDraftWhenLikelyExpectedResponder = true;

                if (!authoringState.AllowMultipleCategories.HasValue)
                {
                    authoringState.AllowMultipleCategories = false;
                }

                if (!authoringState.CreateCategoriesIfNeeded.HasValue)
                {
                    authoringState.CreateCategoriesIfNeeded = true;
                }
            }
        }

        /// <summary>
        /// Scans messages oldest first, so where two messages touch the same setting the later one
        /// wins; a message matching neither phrase group for a setting leaves it as it was. Each
        /// setting checks its negative phrases before its positive ones because most positive
        /// keywords are substrings of the negatives, for example "do not categorize" contains
        /// "categorize" and must turn categorizing off rather than on.
        /// </summary>
        private static void ApplyUserMessages(
            WorkflowTriggerKind triggerKind,
            WorkflowAuthoringState authoringState,
            IncomingMessageWorkflowOptions options)
        {
            if (authoringState?.UserMessages == null)
            {
                return;
            }

            foreach (string rawMessage in authoringState.UserMessages)
            {
                // Trimmed and lowercased here; ContainsAny also compares ignoring case.
                string text = NormalizeSearchText(rawMessage);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                // A message such as "no categories" stops here, while any other message that
                // merely mentions a category, label, spam or junk turns categorizing on, so "only
                // one category" both enables categorizing and, below, limits it to one category.
                if (ContainsAny(text,
                        "don't categorize",
                        "do not categorize",
                        "skip categories",
                        "no categories"))
                {
                    options.ApplyCategory = false;
                }
                else if (ContainsAny(text,
                             "categorize",
                             "categorise",
                             "category",
                             "categories",
                             "classify",
                             "label",
                             "spam",
                             "junk"))
                {
                    options.ApplyCategory = true;
                }

                // Draft keywords are ignored entirely for sent-message and timer workflows, where
                // drafts are never part of the enabled actions.
                if (triggerKind == WorkflowTriggerKind.ReceivedMessage)
                {
                    if (ContainsAny(text,
                            "don't draft",
                            "do not draft",
                            "no draft replies",
                            "skip drafts"))
                    {
                        options.PrepareReplyDraftWhenLikelyExpectedResponder = false;
                    }
                    else if (ContainsAny(text,
                                 "draft reply",
                                 "draft replies",
                                 "prepare draft",
                                 "reply draft",
                                 "draft response",
                                 "draft responses",
                                 "pre-create repl",
                                 "precreate repl"))
                    {
                        options.PrepareReplyDraftWhenLikelyExpectedResponder = true;
                    }
                }

                // "no follow up flag" contains both "flag" and "follow up", which is why this
                // negative phrase must be tested first.
                if (ContainsAny(text,
                        "don't flag",
                        "do not flag",
                        "no follow up flag"))
                {
                    options.SetFollowUpFlag = false;
                }
                else if (ContainsAny(text,
                             "flag",
                             "follow up",
                             "follow-up"))
                {
                    options.SetFollowUpFlag = true;
                }

                if (ContainsAny(text,
                        "no due date",
                        "don't infer due",
                        "do not infer due"))
                {
                    options.InferDueDateWhenPossible = false;
                }
                else if (ContainsAny(text,
                             "due date",
                             "deadline",
                             "reply expected"))
                {
                    options.InferDueDateWhenPossible = true;
                }

                // "more than one category" contains "one category", so it is excluded here and
                // falls through to the multiple-categories branch. For example, "allow more than
                // one category" sets AllowMultipleCategories to true, not false.
                if (ContainsAny(text,
                        "only one category",
                        "one category",
                        "single category",
                        "just one category")
                    && !ContainsAny(text, "more than one category"))
                {
                    authoringState.AllowMultipleCategories = false;
                }
                else if (ContainsAny(text,
                             "multiple categories",
                             "more than one category",
                             "several categories"))
                {
                    authoringState.AllowMultipleCategories = true;
                }

                // The truncated stem "categor" matches both "category" and "categories"; negatives
                // come first because "don't create new categor" contains "create new categor".
                if (ContainsAny(text,
                        "don't create new categor",
                        "do not create new categor",
                        "existing categories only",
                        "only existing categories"))
                {
                    authoringState.CreateCategoriesIfNeeded = false;
                }
                else if (ContainsAny(text,
                             "create new categor",
                             "add new categor",
                             "invent new categor",
                             "make new categor"))
                {
                    authoringState.CreateCategoriesIfNeeded = true;
                }
            }
        }

        /// <summary>
        /// Applies only the values the user set explicitly, leaving null ones to the earlier
        /// layers; category creation is handled separately in Compile.
        /// </summary>
        private static void ApplyAuthoringStateOverrides(
            WorkflowAuthoringState authoringState,
            IncomingMessageWorkflowOptions options)
        {
            if (authoringState == null || options == null)
            {
                return;
            }

            if (authoringState.ApplyCategory.HasValue)
            {
                options.ApplyCategory = authoringState.ApplyCategory.Value;
            }

            if (authoringState.SetFollowUpFlag.HasValue)
            {
                options.SetFollowUpFlag = authoringState.SetFollowUpFlag.Value;
            }

            if (authoringState.InferDueDateWhenPossible.HasValue)
            {
                options.InferDueDateWhenPossible = authoringState.InferDueDateWhenPossible.Value;
            }

            if (authoringState.PrepareReplyDraftWhenLikelyExpectedResponder.HasValue)
            {
                options.PrepareReplyDraftWhenLikelyExpectedResponder =
                    authoringState.PrepareReplyDraftWhenLikelyExpectedResponder.Value;
            }
        }

        /// <summary>
        /// With no enabled action only NeedGoal can be reported, and only for received-message
        /// workflows; sent-message and timer workflows get an empty list here and rely on
        /// BuildOpenQuestionTexts instead. Category questions are asked only when categorizing is
        /// on outside timer workflows and the corresponding nullable setting is still unset; the
        /// built-in keys fill both, so they never raise them.
        /// </summary>
        private static List<WorkflowEditorOpenQuestionKind> BuildOpenQuestions(
            WorkflowDefinition definition,
            WorkflowAuthoringState authoringState,
            IncomingMessageWorkflowOptions options)
        {
            List<WorkflowEditorOpenQuestionKind> openQuestions = new List<WorkflowEditorOpenQuestionKind>();
            if (definition == null)
            {
                openQuestions.Add(WorkflowEditorOpenQuestionKind.NeedGoal);
                return openQuestions;
            }

            if (!HasAnyEnabledAction(definition?.TriggerKind ?? WorkflowTriggerKind.ReceivedMessage, options))
            {
                if (definition.TriggerKind == WorkflowTriggerKind.ReceivedMessage)
                {
                    openQuestions.Add(WorkflowEditorOpenQuestionKind.NeedGoal);
                }

                return openQuestions;
            }

            if (definition.TriggerKind != WorkflowTriggerKind.Timer && options.ApplyCategory)
            {
                if (!authoringState.AllowMultipleCategories.HasValue)
                {
                    openQuestions.Add(WorkflowEditorOpenQuestionKind.CategoryMultiplicity);
                }

                if (!authoringState.CreateCategoriesIfNeeded.HasValue)
                {
                    openQuestions.Add(WorkflowEditorOpenQuestionKind.CategoryCreationPolicy);
                }
            }

            return openQuestions;
        }

        /// <summary>
        /// Free-text questions kept apart from the enum list. A timer workflow always gets one,
        /// whatever its options, so it can reach NeedsReview but never Ready.
        /// </summary>
        private static List<string> BuildOpenQuestionTexts(
            WorkflowDefinition definition,
            IncomingMessageWorkflowOptions options)
        {
            List<string> openQuestions = new List<string>();
            if (definition == null)
            {
                return openQuestions;
            }

            if (definition.TriggerKind == WorkflowTriggerKind.SentMessage
                && !HasAnyEnabledAction(definition.TriggerKind, options))
            {
                openQuestions.Add("What should this workflow actually do for each sent message?");
            }
            else if (definition.TriggerKind == WorkflowTriggerKind.Timer)
            {
                openQuestions.Add("What should this workflow actually do each time the timer trigger fires?");
            }

            return openQuestions;
        }

        /// <summary>
        /// Example: a received-message workflow with categorizing on and AllowMultipleCategories
        /// unset has an enabled action but one open question, so it is NeedsReview; with every
        /// option off it is NotReady regardless of questions.
        /// </summary>
        private static WorkflowEditorReadiness DetermineReadiness(
            WorkflowDefinition definition,
            IncomingMessageWorkflowOptions options,
            IReadOnlyList<WorkflowEditorOpenQuestionKind> openQuestions,
            IReadOnlyList<string> openQuestionTexts)
        {
            if (definition == null)
            {
                return WorkflowEditorReadiness.NotReady;
            }

            if (!HasAnyEnabledAction(definition.TriggerKind, options))
            {
                return WorkflowEditorReadiness.NotReady;
            }

            if ((openQuestions != null && openQuestions.Count > 0)
                || (openQuestionTexts != null && openQuestionTexts.Count > 0))
            {
                return WorkflowEditorReadiness.NeedsReview;
            }

            return WorkflowEditorReadiness.Ready;
        }

        /// <summary>
        /// Actions are listed in a fixed order: categorize, drafts, flags, due dates. Example: a
        /// received-message workflow with categorizing and follow-up flags on yields
        /// "Received-message workflow that will categorize received messages and set follow-up
        /// flags."
        /// </summary>
        private static string BuildSummary(
            WorkflowDefinition definition,
            IncomingMessageWorkflowOptions options)
        {
            if (definition == null)
            {
                return "Awaiting a concrete workflow goal.";
            }

            List<string> actions = new List<string>();
            if (options.ApplyCategory)
            {
                actions.Add(definition.TriggerKind == WorkflowTriggerKind.SentMessage
                    ? "categorize sent messages"
                    : "categorize received messages");
            }

            // Drafts count only for received messages, matching HasAnyEnabledAction, so a
            // sent-message workflow with only the draft option on still reads as awaiting a goal.
            if (definition.TriggerKind == WorkflowTriggerKind.ReceivedMessage && options.PrepareReplyDraftWhenLikelyExpectedResponder)
            {
                actions.Add("prepare reply drafts");
            }

            if (options.SetFollowUpFlag)
            {
                actions.Add("set follow-up flags");
            }

            if (options.InferDueDateWhenPossible)
            {
                actions.Add("infer due dates");
            }

            if (actions.Count == 0)
            {
                return "Awaiting a concrete workflow goal.";
            }

            switch (definition.TriggerKind)
            {
                case WorkflowTriggerKind.SentMessage:
                    return "Sent-message workflow that will " + JoinNaturalLanguage(actions) + ".";
                case WorkflowTriggerKind.Timer:
                    return "Timer workflow that will " + JoinNaturalLanguage(actions) + ".";
                // Any trigger kind other than sent-message or timer is described as a
                // received-message workflow.
                default:
                    return "Received-message workflow that will " + JoinNaturalLanguage(actions) + ".";
            }
        }

        /// <summary>
        /// Anything other than received or sent message, including a null definition, falls through
        /// to the timer wording.
        /// </summary>
        private static string BuildScopeText(WorkflowDefinition definition)
        {
            if (definition?.TriggerKind == WorkflowTriggerKind.ReceivedMessage)
            {
                return "Process each newly received Inbox message after Outlook sync completes and before the user manually edits the item.";
            }

            if (definition?.TriggerKind == WorkflowTriggerKind.SentMessage)
            {
                return "Process each newly sent Outlook message after Outlook saves it to Sent Items.";
            }

            return "Run each time the configured workflow timer fires.";
        }

        /// <summary>
        /// The multiplicity and creation rules are emitted only when the authoring state holds an
        /// explicit value; an unset value adds no line, which mirrors the open questions raised for
        /// it. Lines are joined with the platform newline.
        /// </summary>
        private static string BuildDecisionRulesText(
            WorkflowDefinition definition,
            WorkflowAuthoringState authoringState,
            IncomingMessageWorkflowOptions options)
        {
            if (definition?.TriggerKind == WorkflowTriggerKind.Timer)
            {
                return "No decision rules compiled for this trigger yet.";
            }

            List<string> rules = new List<string>();
            // Only reached with a non-timer trigger, so definition is used here without a null
            // check.
            if (options.ApplyCategory)
            {
                rules.Add(definition.TriggerKind == WorkflowTriggerKind.SentMessage
                    ? "Match the sent message against existing Outlook categories before taking any other visible action."
                    : "Match the message against existing Outlook categories before taking any other visible action.");
                if (authoringState.AllowMultipleCategories == true)
                {
                    rules.Add("Apply multiple categories when several categories clearly fit.");
                }
                else if (authoringState.AllowMultipleCategories == false)
                {
                    rules.Add("Apply only one category even if several categories seem relevant.");
                }

                if (authoringState.CreateCategoriesIfNeeded == true)
                {
                    rules.Add("Create a new category only when no existing category fits the message.");
                }
                else if (authoringState.CreateCategoriesIfNeeded == false)
                {
                    rules.Add("Never create new categories while processing messages.");
                }
            }

            if (definition?.TriggerKind == WorkflowTriggerKind.ReceivedMessage
                && options.PrepareReplyDraftWhenLikelyExpectedResponder)
            {
                rules.Add("Prepare a reply draft only when the sender is likely expecting the user to respond.");
            }

            if (options.SetFollowUpFlag)
            {
                rules.Add("Add a follow-up flag when the message appears to require action.");
            }

            if (options.InferDueDateWhenPossible)
            {
                rules.Add("Infer a follow-up due date when the message suggests a clear deadline or expected reply window.");
            }

            return rules.Count == 0
                ? "No decision rules compiled yet."
                : string.Join(Environment.NewLine, rules);
        }

        /// <summary>
        /// Unlike the decision rules, category creation here reads the options flag, which Compile
        /// synced from the authoring state whenever that was set.
        /// </summary>
        private static string BuildAllowedActionsText(
            WorkflowDefinition definition,
            IncomingMessageWorkflowOptions options)
        {
            if (definition?.TriggerKind == WorkflowTriggerKind.Timer)
            {
                return "No runtime actions are enabled for this trigger yet.";
            }

            List<string> actions = new List<string>();
            if (options.ApplyCategory)
            {
                actions.Add("Apply an Outlook category.");
                if (options.CreateNewCategoryIfNeeded)
                {
                    actions.Add("Create a new Outlook category when no existing category fits.");
                }
            }

            if (options.SetFollowUpFlag)
            {
                actions.Add("Set a follow-up flag.");
            }

            if (options.InferDueDateWhenPossible)
            {
                actions.Add("Assign a due date to the follow-up flag when a likely deadline is present.");
            }

            if (definition?.TriggerKind == WorkflowTriggerKind.ReceivedMessage && options.PrepareReplyDraftWhenLikelyExpectedResponder)
            {
                actions.Add("Create a visible Outlook reply draft without sending it.");
            }

            return actions.Count == 0
                ? "No runtime actions compiled yet."
                : string.Join(Environment.NewLine, actions);
        }

        /// <summary>
        /// The low-confidence line is always first. The uncategorized fallback appears only when
        /// creation is explicitly false, not when it is unset. Distinct keeps the first occurrence
        /// of any repeated line, so order is preserved.
        /// </summary>
        private static string BuildFallbacksText(
            WorkflowDefinition definition,
            WorkflowAuthoringState authoringState,
            IncomingMessageWorkflowOptions options)
        {
            if (definition?.TriggerKind == WorkflowTriggerKind.Timer)
            {
                return "If the timer workflow does not clearly justify an action, do nothing.";
            }

            List<string> fallbacks = new List<string>
            {
                definition?.TriggerKind == WorkflowTriggerKind.SentMessage
                    ? "If confidence is low, leave the sent message unchanged rather than guessing."
                    : "If confidence is low, leave the message unchanged rather than guessing."
            };
            if (options.ApplyCategory && authoringState.CreateCategoriesIfNeeded == false)
            {
                fallbacks.Add("If no existing category fits, leave the message uncategorized.");
            }

            if (definition?.TriggerKind == WorkflowTriggerKind.ReceivedMessage && options.PrepareReplyDraftWhenLikelyExpectedResponder)
            {
                fallbacks.Add("Do not create a draft when the message looks informational or when a reply is not clearly expected.");
            }

            return string.Join(Environment.NewLine, fallbacks.Distinct(StringComparer.Ordinal));
        }

        /// <summary>
        /// Assembles a fixed-order prompt from the already built compilation sections, so it must
        /// be called last. Open questions are printed by their enum names, the free-text open
        /// questions are not included, and every stored user message is repeated verbatim, in the
        /// order received.
        /// </summary>
        private static string BuildMachineInstructions(
            WorkflowDefinition definition,
            WorkflowAuthoringState authoringState,
            IncomingMessageWorkflowOptions options,
            WorkflowEditorCompilation compilation)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("You are executing a host-managed Outlook workflow.");
            builder.AppendLine($"Trigger: {definition.TriggerKind}");
            builder.AppendLine($"Workflow summary: {compilation.SummaryText}");
            builder.AppendLine();
            builder.AppendLine("Scope");
            builder.AppendLine(compilation.ScopeText);
            builder.AppendLine();
            builder.AppendLine("Decision rules");
            builder.AppendLine(compilation.DecisionRulesText);
            builder.AppendLine();
            builder.AppendLine("Allowed actions");
            builder.AppendLine(compilation.AllowedActionsText);
            builder.AppendLine();
            builder.AppendLine("When uncertain");
            builder.AppendLine(compilation.FallbacksText);
            if (compilation.OpenQuestions != null && compilation.OpenQuestions.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("Open questions");
                foreach (WorkflowEditorOpenQuestionKind question in compilation.OpenQuestions)
                {
                    builder.AppendLine($"- {question}");
                }
            }

            if (authoringState?.UserMessages != null && authoringState.UserMessages.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("Original user instructions");
                foreach (string message in authoringState.UserMessages)
                {
                    builder.AppendLine($"- {message}");
                }
            }

            // Trims the newline left by the last AppendLine.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Draft preparation counts only for received-message triggers; categorizing, flags and due
        /// dates count for any trigger. Null options mean no action.
        /// </summary>
        private static bool HasAnyEnabledAction(
            WorkflowTriggerKind triggerKind,
            IncomingMessageWorkflowOptions options)
        {
            return options != null
                && (options.ApplyCategory
                    || options.SetFollowUpFlag
                    || options.InferDueDateWhenPossible
                    || (triggerKind == WorkflowTriggerKind.ReceivedMessage
                        && options.PrepareReplyDraftWhenLikelyExpectedResponder));
        }

        /// <summary>
        /// Returns null rather than an empty string for blank input, which is what lets
        /// ApplyUserMessage skip storing blank messages.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim();
        }

        private static string NormalizeSearchText(string value)
        {
            string normalized = NormalizeText(value);
            return normalized == null ? null : normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Substring match, ignoring case with ordinal comparison; blank candidates are skipped so
        /// they cannot match every string. A null or blank value never matches.
        /// </summary>
        private static bool ContainsAny(string value, params string[] candidates)
        {
            if (string.IsNullOrWhiteSpace(value) || candidates == null || candidates.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < candidates.Length; i++)
            {
                string candidate = candidates[i];
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                if (value.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses a serial comma from three items on. Example: ["a", "b", "c"] gives "a, b, and c",
        /// two items give "a and b", and an empty or null list gives an empty string.
        /// </summary>
        private static string JoinNaturalLanguage(IReadOnlyList<string> values)
        {
            if (values == null || values.Count == 0)
            {
                return string.Empty;
            }

            if (values.Count == 1)
            {
                return values[0];
            }

            if (values.Count == 2)
            {
                return values[0] + " and " + values[1];
            }

            return string.Join(", ", values.Take(values.Count - 1)) + ", and " + values[values.Count - 1];
        }
    }
}
