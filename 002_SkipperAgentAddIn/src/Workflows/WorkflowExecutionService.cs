/*
 * Runs one saved workflow against a single Outlook item: it builds a prompt, drives an agent tool
 * loop through the configured provider, and records what happened. ExecuteAsync loads connection,
 * permission and profile settings from the database at API.DatabasePath and works on a clone of
 * the definition. It captures the item's context inside an execution scope, composes the system
 * prompt and conversation, then runs AgentToolLoopRunner inside the same scope. Tool-call and
 * tool-result items from the loop are collected into a trace and can be reported as progress. Each
 * outcome, whether paused, provider failure, success or an exception in the main try block,
 * updates the last prompt snapshot, appends a hidden transcript row and refreshes the tool warmup
 * cache before returning; cancellation is rethrown without any of that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.AddIn.TaskPane;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.Workflows;

namespace Skipper.Agent.AddIn.Workflows
{
    /// <summary>
    /// Holds only its readonly collaborators, so the trace, snapshot and captured context of a run
    /// live in locals of ExecuteAsync and are never shared between calls.
    /// </summary>
    internal sealed class WorkflowExecutionService
    {
        private readonly PromptCatalog promptCatalog;
        /// <summary>
        /// Passed to ProviderTextClientFactory for each run, so every provider client created by
        /// this service uses the same transport.
        /// </summary>
        private readonly IJsonApiTransport jsonTransport;
        /// <summary>
        /// Used twice per run: to capture the explicit item's prompt context, and to fetch
        /// automatic user facts when the profile has no known-facts summary yet.
        /// </summary>
        private readonly OutlookPromptContextService outlookPromptContextService;
        private readonly LocalHostEnvironmentService localHostEnvironmentService;
        private readonly PromptBudgetPlanner promptBudgetPlanner;
        /// <summary>
        /// Shared by every AgentToolLoopRunner this service creates; a new runner is built per run,
        /// but tool execution always goes through this one instance.
        /// </summary>
        private readonly PaneAgentToolExecutor toolExecutor;
        /// <summary>
        /// Receives exactly one hidden system row per handled outcome through
        /// TryAppendWorkflowExecutionTranscript.
        /// </summary>
        private readonly TranscriptEventRepository transcriptEventRepository;

        /// <summary>
        /// Builds concrete default collaborators; the internal constructor lets callers supply
        /// substitutes for any of them.
        /// </summary>
        public WorkflowExecutionService()
            : this(
                new PromptCatalog(),
                new HttpJsonApiTransport(),
                new OutlookPromptContextService(),
                new LocalHostEnvironmentService(),
                new PromptBudgetPlanner(),
                new PaneAgentToolExecutor(),
                new TranscriptEventRepository())
        {
        }

        /// <summary>
        /// Rejects null for every dependency, so later code can call the fields without null
        /// checks.
        /// </summary>
        internal WorkflowExecutionService(
            PromptCatalog promptCatalog,
            IJsonApiTransport jsonTransport,
            OutlookPromptContextService outlookPromptContextService,
            LocalHostEnvironmentService localHostEnvironmentService,
            PromptBudgetPlanner promptBudgetPlanner,
            PaneAgentToolExecutor toolExecutor,
            TranscriptEventRepository transcriptEventRepository)
        {
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
            this.jsonTransport = jsonTransport ?? throw new ArgumentNullException(nameof(jsonTransport));
            this.outlookPromptContextService = outlookPromptContextService ?? throw new ArgumentNullException(nameof(outlookPromptContextService));
            this.localHostEnvironmentService = localHostEnvironmentService ?? throw new ArgumentNullException(nameof(localHostEnvironmentService));
            this.promptBudgetPlanner = promptBudgetPlanner ?? throw new ArgumentNullException(nameof(promptBudgetPlanner));
            this.toolExecutor = toolExecutor ?? throw new ArgumentNullException(nameof(toolExecutor));
            this.transcriptEventRepository = transcriptEventRepository ?? throw new ArgumentNullException(nameof(transcriptEventRepository));
        }

        /// <summary>
        /// Returns a paused, failed or successful result. Invalid arguments throw instead of
        /// returning a failure, and so does cancellation. A missing database path or an
        /// unconfigured provider returns a failure early, before any snapshot, transcript row or
        /// cache update is written.
        /// </summary>
        public async Task<WorkflowExecutionResult> ExecuteAsync(
            WorkflowDefinition definition,
            WorkflowItemExecutionRequest item,
            CancellationToken cancellationToken,
            IProgress<WorkflowExecutionProgressUpdate> progress = null)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // Whitespace-only IDs are rejected as well as null; nameof yields just "SourceEntryId"
            // as the parameter name.
            if (string.IsNullOrWhiteSpace(item.SourceEntryId))
            {
                throw new ArgumentNullException(nameof(item.SourceEntryId));
            }

            // Checked before any settings store is loaded, because all three stores below read
            // from this path.
            if (string.IsNullOrWhiteSpace(API.DatabasePath))
            {
                return WorkflowExecutionResult.CreateFailure(
                    "The profile database path is not initialized yet.",
                    null,
                    null);
            }

            ConnectionSettings connectionSettings = ConnectionSettingsStore.Load(API.DatabasePath);
            PermissionSettings permissionSettings = PermissionSettingsStore.Load(API.DatabasePath);
            // A null profile is replaced by an empty one so later formatters always get an object.
            ProfileSettings profileSettings =
                ProfileSettingsStore.Load(API.DatabasePath) ?? new ProfileSettings();
            // The API key and the model are both read for the current provider only; other
            // providers' settings are ignored for this run.
            ConnectionProvider provider = connectionSettings.CurrentProvider;
            string apiKey = connectionSettings.GetApiKey(provider);
            string model = connectionSettings.GetModel(provider);

            IConnectionProviderMetadata providerMetadata =
                ConnectionProviderMetadataResolver.Resolve(provider);
            // The provider's metadata decides whether the loaded settings are enough to call it;
            // when they are not, the run ends with a localized message and an empty trace.
            if (!providerMetadata.IsConfigured(connectionSettings))
            {
                return WorkflowExecutionResult.CreateFailure(
                    API.GetLocalizedString("Options.Workflows.Execution.MissingApiKeyError"),
                    null,
                    null);
            }

            // Every later step reads workingDefinition, including the warmup cache update, so the
            // definition the caller passed in is only read here.
            WorkflowDefinition workingDefinition = definition.Clone();
            // Reuses a clone of the compilation stored in the authoring state when one exists;
            // only when that chain is null is the definition compiled afresh.
            WorkflowEditorCompilation compilation =
                workingDefinition.AuthoringState?.CurrentCompilation?.Clone() ??
                WorkflowEditorCompiler.Compile(workingDefinition);

            // ResponseMaxTokens from this plan is used both as the MaxTokens of the request and in
            // the snapshot header, so the two always agree.
            PromptBudgetPlan promptBudgetPlan =
                this.promptBudgetPlanner.CreatePlan(
                    connectionSettings.GetAdvancedLimits(provider));
            // Filled by the loop callback and passed to every outcome below, so even an exception
            // result carries the tool calls made before it.
            var toolTrace = new List<AgentConversationItem>();
            // The set of tools the model may call depends only on the trigger kind.
            IReadOnlyList<string> allowedToolNames =
                WorkflowRuntimeToolCatalog.GetToolNames(workingDefinition.TriggerKind);
            // Names remembered by the warmup cache for this definition, narrowed to those the
            // trigger kind allows; they decide which tool definitions are rendered into the prompt
            // up front.
            IReadOnlyList<string> preloadedToolNames =
                WorkflowRuntimeToolCatalog.FilterPreloadedDefinitionNames(
                    workingDefinition.TriggerKind,
                    WorkflowToolDefinitionWarmupCache.GetPreloadedToolNames(workingDefinition));
            var executionContext = new WorkflowExecutionContext(
                workingDefinition.TriggerKind,
                item.SourceEntryId,
                item.SourceStoreId,
                item.IsTestExecution);
            // Stays null if an exception happens before the snapshot is built;
            // BuildPromptSnapshotWithException then writes only the outcome and exception
            // sections.
            string promptSnapshot = null;

            try
            {
                CapturedOutlookPromptContext capturedContext;
                // The scope and the opened current item live only for the capture and are disposed
                // before the await below; the loop later enters a fresh scope with the same
                // context.
                using (WorkflowExecutionScope.Enter(executionContext))
                using (WorkflowScopedCurrentItem explicitItem = executionContext.OpenCurrentItem())
                {
                    capturedContext = this.outlookPromptContextService.CaptureExplicitItemPromptContext(
                        explicitItem.Item,
                        "Workflow",
                        "workflow current item");
                }

                // Can persist seeded known facts to the profile store as a side effect before the
                // context is returned.
                PromptRuntimeContext promptContext = await CreatePromptContextAsync(
                    workingDefinition,
                    compilation,
                    profileSettings,
                    capturedContext,
                    preloadedToolNames,
                    cancellationToken).ConfigureAwait(false);
                string systemPrompt = this.promptCatalog.ComposeWorkflowSystemPrompt(promptContext);
                var messages = new List<AgentConversationItem>();
                string runtimeContextMessage =
                    this.promptCatalog.ComposeRuntimeContextMessage(promptContext);
                // The developer message is added only when the runtime context is non-blank, and
                // the user message is always added, so the conversation has one or two items.
                if (!string.IsNullOrWhiteSpace(runtimeContextMessage))
                {
                    messages.Add(new AgentConversationItem
                    {
                        Kind = AgentConversationItemKind.DeveloperMessage,
                        UserHiddenInstruction = runtimeContextMessage
                    });
                }

                messages.Add(new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.UserMessage,
                    VisibleText = "Execute the saved workflow against the current trigger context now."
                });
                // The same array is used for token estimation, the snapshot and the request, so
                // what is shown in the snapshot is what is sent.
                AgentConversationItem[] conversationArray = messages.ToArray();

                PromptTokenEstimator tokenEstimator = CreateTokenEstimator(provider);
                // The final estimate is kept as a fallback token count for the transcript when the
                // loop reports no aggregate estimate of its own.
                int estimatedPromptTokens = tokenEstimator.EstimateConversationTokensDetailed(
                    systemPrompt,
                    conversationArray,
                    new StructuredConversationFormatter()).FinalEstimate;
                promptSnapshot = BuildPromptSnapshot(
                    provider,
                    model,
                    promptBudgetPlan.ResponseMaxTokens,
                    systemPrompt,
                    conversationArray);
                // Published before the provider is called, so the prompt is visible even while the
                // loop runs; every later outcome overwrites it with a version built on this same
                // base text.
                API.SetLastWorkflowPromptSnapshot(promptSnapshot);

                // A fresh runner and provider client are created per run from the current provider
                // and the shared transport.
                var loopRunner = new AgentToolLoopRunner(
                    new AgentLoopClient(
                        ProviderTextClientFactory.Create(provider, this.jsonTransport)),
                    this.toolExecutor);
                StructuredResponseResult<AgentConversationItem> terminalTurn;
                // Tool calls made during the loop run inside this scope, so anything reading
                // WorkflowExecutionScope during the loop sees this run's item and trigger.
                using (WorkflowExecutionScope.Enter(executionContext))
                {
                    // Web search is off for workflows, and the reasoning profile is resolved
                    // through the pane-chat policy from the default setting. Script and PowerShell
                    // fallbacks are offered whenever permissions do not outright deny them.
                    terminalTurn = await loopRunner.GetTerminalTurnAsync(
                        apiKey,
                        new AgentLoopRequest
                        {
                            Model = model,
                            SystemPrompt = systemPrompt,
                            Messages = conversationArray,
                            EnableWebSearch = false,
                            ReasoningProfile = ReasoningProfilePolicy.ResolveForPaneChat(
                                connectionSettings.DefaultReasoningProfile),
                            MaxTokens = promptBudgetPlan.ResponseMaxTokens,
                            TokenEstimator = tokenEstimator,
                            AllowedToolNames = allowedToolNames,
                            CanAttemptRunGeneratedScripts = CanAttemptToolFallback(
                                permissionSettings,
                                PermissionActionKind.RunGeneratedScripts),
                            CanAttemptRunPowerShell = CanAttemptToolFallback(
                                permissionSettings,
                                PermissionActionKind.RunPowerShell)
                        },
                        (conversationItem, callbackCancellationToken) =>
                        {
                            // Called for each conversation item the loop produces; only items with
                            // tool calls or tool results are kept, and the same test decides what
                            // is reported as progress.
                            CaptureToolTraceItem(toolTrace, conversationItem);
                            if (progress != null && IsToolTraceConversationItem(conversationItem))
                            {
                                progress.Report(
                                    WorkflowExecutionProgressUpdate.CreateToolTrace(
                                        item,
                                        workingDefinition,
                                        conversationItem));
                            }

                            // The callback does no asynchronous work, so it returns an already
                            // completed task.
                            return Task.CompletedTask;
                        },
                        cancellationToken).ConfigureAwait(false);
                }

                // Checked before IsSuccess so a turn paused for approval is never reported as a
                // failure; test runs and live runs get different localized messages.
                if (terminalTurn.IsPaused)
                {
                    string pauseMessage = item.IsTestExecution
                        ? API.GetLocalizedString("Options.Workflows.Execution.PausedForApprovalTest")
                        : API.GetLocalizedString("Options.Workflows.Execution.PausedForApprovalLive");
                    API.SetLastWorkflowPromptSnapshot(
                        BuildPromptSnapshotWithResponse(
                            promptSnapshot,
                            terminalTurn.RawResponseText,
                            terminalTurn.Value,
                            pauseMessage,
                            "paused_for_approval",
                            toolTrace));
                    // When the loop has no aggregate estimate, the locally computed prompt
                    // estimate is recorded instead; the other counts may stay null.
                    TryAppendWorkflowExecutionTranscript(
                        workingDefinition,
                        item,
                        pauseMessage,
                        terminalTurn.RawResponseText,
                        capturedContext,
                        terminalTurn.AggregateTokenCountEstimate ?? estimatedPromptTokens,
                        terminalTurn.AggregatePromptTokenCount,
                        terminalTurn.AggregateCompletionTokenCount,
                        terminalTurn.AggregateTotalTokenCount,
                        toolTrace,
                        isSuccess: false,
                        isPaused: true);
                    // Updated on every outcome from the tools actually called, so the next run of
                    // this definition can preload their definitions.
                    WorkflowToolDefinitionWarmupCache.UpdateFromConversation(
                        workingDefinition,
                        toolTrace);
                    return WorkflowExecutionResult.CreatePaused(
                        pauseMessage,
                        toolTrace,
                        terminalTurn.RawResponseText);
                }

                // A null provider error message falls back to a fixed English text.
                if (!terminalTurn.IsSuccess)
                {
                    string failureMessage = terminalTurn.ErrorMessage ??
                                            "The provider did not return a usable workflow-execution reply.";
                    // No rendered markdown is passed, so the failure snapshot has no Rendered
                    // Reply section.
                    API.SetLastWorkflowPromptSnapshot(
                        BuildPromptSnapshotWithResponse(
                            promptSnapshot,
                            terminalTurn.RawResponseText,
                            terminalTurn.Value,
                            null,
                            "provider_failure",
                            toolTrace));
                    TryAppendWorkflowExecutionTranscript(
                        workingDefinition,
                        item,
                        failureMessage,
                        terminalTurn.RawResponseText,
                        capturedContext,
                        terminalTurn.AggregateTokenCountEstimate ?? estimatedPromptTokens,
                        terminalTurn.AggregatePromptTokenCount,
                        terminalTurn.AggregateCompletionTokenCount,
                        terminalTurn.AggregateTotalTokenCount,
                        toolTrace,
                        isSuccess: false,
                        isPaused: false);
                    WorkflowToolDefinitionWarmupCache.UpdateFromConversation(
                        workingDefinition,
                        toolTrace);
                    return WorkflowExecutionResult.CreateFailure(
                        failureMessage,
                        toolTrace,
                        terminalTurn.RawResponseText);
                }

                // The same rendered markdown, including the action summary, goes to the snapshot,
                // the transcript and the returned result.
                string renderedText = ConversationMarkdownRenderer.RenderConversationItemMarkdown(
                    terminalTurn.Value,
                    includeActionSummary: true);
                API.SetLastWorkflowPromptSnapshot(
                    BuildPromptSnapshotWithResponse(
                        promptSnapshot,
                        terminalTurn.RawResponseText,
                        terminalTurn.Value,
                        renderedText,
                        "success",
                        toolTrace));
                TryAppendWorkflowExecutionTranscript(
                    workingDefinition,
                    item,
                    renderedText,
                    terminalTurn.RawResponseText,
                    capturedContext,
                    terminalTurn.AggregateTokenCountEstimate ?? estimatedPromptTokens,
                    terminalTurn.AggregatePromptTokenCount,
                    terminalTurn.AggregateCompletionTokenCount,
                    terminalTurn.AggregateTotalTokenCount,
                    toolTrace,
                    isSuccess: true,
                    isPaused: false);
                WorkflowToolDefinitionWarmupCache.UpdateFromConversation(workingDefinition, toolTrace);
                return WorkflowExecutionResult.CreateSuccess(
                    renderedText,
                    toolTrace,
                    terminalTurn.RawResponseText);
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips the snapshot, transcript and cache update and reaches the
                // caller unchanged.
                throw;
            }
            catch (Exception exception)
            {
                // Overwrites the earlier snapshot with an exception version; the transcript row
                // gets the full exception text as raw response, no item context and no token
                // counts.
                API.SetLastWorkflowPromptSnapshot(
                    BuildPromptSnapshotWithException(promptSnapshot, exception));
                API.Logger?.Error(exception, "Workflow execution failed unexpectedly.");
                TryAppendWorkflowExecutionTranscript(
                    workingDefinition,
                    item,
                    exception.Message,
                    exception.ToString(),
                    null,
                    tokenCountEstimate: null,
                    promptTokenCount: null,
                    completionTokenCount: null,
                    totalTokenCount: null,
                    toolTrace,
                    isSuccess: false,
                    isPaused: false);
                WorkflowToolDefinitionWarmupCache.UpdateFromConversation(workingDefinition, toolTrace);
                return WorkflowExecutionResult.CreateFailure(
                    exception.Message,
                    toolTrace,
                    null);
            }
        }

        /// <summary>
        /// Any failure while appending is logged as a warning and swallowed, so transcript problems
        /// never change the result ExecuteAsync returns. Identity fields prefer values from the
        /// captured Outlook context and fall back to the request's search key and entry ID.
        /// </summary>
        private void TryAppendWorkflowExecutionTranscript(
            WorkflowDefinition definition,
            WorkflowItemExecutionRequest item,
            string displayedText,
            string rawResponseText,
            CapturedOutlookPromptContext capturedContext,
            int? tokenCountEstimate,
            int? promptTokenCount,
            int? completionTokenCount,
            int? totalTokenCount,
            IReadOnlyList<AgentConversationItem> toolTrace,
            bool isSuccess,
            bool isPaused)
        {
            try
            {
                // A blank displayed text falls back to a fixed message chosen by isSuccess only,
                // so a paused run with blank text is recorded as "Workflow execution failed."
                this.transcriptEventRepository.Append(
                    new TranscriptEventRecord
                    {
                        EventKind = TranscriptEventKind.System,
                        Visibility = "Hidden",
                        SurfaceKind = TranscriptSurfaceKind.Workflow,
                        ItemIdentityKey = NormalizeText(capturedContext?.ItemIdentityKey) ?? NormalizeText(item?.SourceSearchKey),
                        ItemEntryId = NormalizeText(capturedContext?.ItemEntryId) ?? NormalizeText(item?.SourceEntryId),
                        Subject = NormalizeText(capturedContext?.Subject),
                        SenderDisplayName = NormalizeText(capturedContext?.SenderDisplayName),
                        DisplayText = NormalizeText(displayedText) ?? (isSuccess
                            ? "Workflow execution completed."
                            : "Workflow execution failed."),
                        ContentText = BuildTranscriptContentText(displayedText, rawResponseText),
                        OutlookContextJson = NormalizeText(capturedContext?.ContextJson),
                        PayloadJson = JsonSerialization.Serialize(
                            new
                            {
                                runtimeKind = "workflow_runtime",
                                workflowId = definition?.WorkflowId,
                                triggerKind = definition?.TriggerKind.ToString(),
                                displayName = NormalizeText(definition?.DisplayName),
                                builtInDefinitionKey = NormalizeText(definition?.BuiltInDefinitionKey),
                                sourceEntryId = NormalizeText(item?.SourceEntryId),
                                sourceSearchKey = NormalizeText(item?.SourceSearchKey),
                                sourceStoreId = NormalizeText(item?.SourceStoreId),
                                isTestExecution = item?.IsTestExecution == true,
                                isSuccess,
                                isPaused,
                                toolTrace = RenderToolTrace(toolTrace)
                            }),
                        TokenCountEstimate = tokenCountEstimate,
                        PromptTokenCount = promptTokenCount,
                        CompletionTokenCount = completionTokenCount,
                        TotalTokenCount = totalTokenCount
                    });
            }
            catch (Exception exception)
            {
                API.Logger?.Warn(exception, "Failed to append workflow-execution transcript row.");
            }
        }

        /// <summary>
        /// Gathers environment, user facts, Outlook context, learning catalog and tool text into
        /// one context. A null definition falls back to the ReceivedMessage tool prompt, and loaded
        /// definitions stay null when no tool names were preloaded.
        /// </summary>
        private async Task<PromptRuntimeContext> CreatePromptContextAsync(
            WorkflowDefinition definition,
            WorkflowEditorCompilation compilation,
            ProfileSettings profileSettings,
            CapturedOutlookPromptContext capturedContext,
            IReadOnlyList<string> preloadedToolNames,
            CancellationToken cancellationToken)
        {
            // May return a different instance reloaded from the store, so later fields read the
            // updated settings.
            profileSettings = await this.EnsureProfileLearningsReadyAsync(
                profileSettings,
                cancellationToken).ConfigureAwait(false);

            return new PromptRuntimeContext
            {
                LocalHostEnvironment = this.localHostEnvironmentService.GetFormattedEnvironment(),
                UserFacts = ProfilePromptUserFactsFormatter.Format(profileSettings),
                OutlookContext = capturedContext?.ContextText,
                LearningCatalog = LearningCatalogFormatter.Format(
                    profileSettings.Learnings),
                AvailableTools = WorkflowRuntimeToolCatalog.GetPrompt(
                    definition?.TriggerKind ?? WorkflowTriggerKind.ReceivedMessage,
                    preloadedToolNames),
                LoadedToolDefinitions = preloadedToolNames == null || preloadedToolNames.Count == 0
                    ? null
                    : ToolPromptCatalog.RenderDefinitions(preloadedToolNames),
                AdditionalInstructions = BuildWorkflowExecutionAdditionalInstructions(
                    definition,
                    compilation)
            };
        }

        /// <summary>
        /// Automatic user facts are fetched only when KnownFactsSummary is null; the resolver then
        /// decides whether anything must be saved. When it must, the passed settings object is
        /// changed in place, saved, and reloaded, falling back to the in-memory copy if the reload
        /// yields null.
        /// </summary>
        private async Task<ProfileSettings> EnsureProfileLearningsReadyAsync(
            ProfileSettings profileSettings,
            CancellationToken cancellationToken)
        {
            ProfileSettings effectiveProfileSettings =
                profileSettings ?? new ProfileSettings();
            string automaticUserFacts =
                effectiveProfileSettings.KnownFactsSummary == null
                    ? await this.outlookPromptContextService.GetAutomaticUserFactsAsync(
                        cancellationToken).ConfigureAwait(false)
                    : null;
            KnownFactsSummaryResolution resolution =
                KnownFactsSummaryResolver.Resolve(
                    effectiveProfileSettings.KnownFactsSummary,
                    automaticUserFacts);
            if (!resolution.ShouldPersist)
            {
                return effectiveProfileSettings;
            }

            effectiveProfileSettings.KnownFactsSummary =
                resolution.PersistedKnownFactsSummary;
            ProfileSettingsStore.Save(
                API.DatabasePath,
                effectiveProfileSettings);
            API.Logger?.Info(
                "Seeded workflow known facts from automatic directory facts.");

            return ProfileSettingsStore.Load(API.DatabasePath) ??
                   effectiveProfileSettings;
        }

        /// <summary>
        /// Fixed execution rules come first, then workflow metadata, then the saved machine
        /// instructions; the final Trim drops the trailing newline. For example, a definition whose
        /// DisplayName is only spaces is listed as "(unnamed workflow)".
        /// </summary>
        private static string BuildWorkflowExecutionAdditionalInstructions(
            WorkflowDefinition definition,
            WorkflowEditorCompilation compilation)
        {
            var builder = new StringBuilder();
            builder.AppendLine("You are executing one saved Skipper workflow inside desktop Outlook.");
            builder.AppendLine("This is a workflow run, not an interactive user chat.");
            builder.AppendLine("Do not ask the user questions.");
            builder.AppendLine("Current-item tools refer to the explicit workflow item supplied by the host, not the active Outlook window.");
            builder.AppendLine("The Learning Catalog is a compact index of durable profile memory captured from Settings or earlier pane-chat memory updates.");
            builder.AppendLine("Do not assume a catalog summary is enough when the full learning could materially affect classification, drafting, identity resolution, or another workflow decision.");
            builder.AppendLine("If one or more catalog entries look relevant and their full detail could change the outcome, call `read_learning` for every needed learning in the same tool_calls response before acting.");
            builder.AppendLine("If one or more complex tools are needed, call `read_tool_definitions` once with every needed tool name before first use unless those definitions were already provided earlier in this workflow conversation.");
            builder.AppendLine("Read only the specific learning(s) you need. Prefer zero learning reads when the current message and saved workflow instructions are already sufficient.");
            builder.AppendLine("Prefer safe, conservative execution. If the saved workflow instructions do not clearly justify a visible change, leave the item unchanged.");
            builder.AppendLine("Prefer Redemption or other background-thread-safe paths when a smaller direct tool does not already cover the action.");
            builder.AppendLine("If you use run_csharp_script, prefer `background_thread_safe=true` unless Outlook UI or main-thread Object Model access is genuinely required.");
            builder.AppendLine("When you finish, return a final answer that states what you inspected, what changed, or why you left the item unchanged.");
            builder.AppendLine();
            builder.AppendLine("Workflow metadata");
            builder.AppendLine("- Display name: " + (NormalizeText(definition?.DisplayName) ?? "(unnamed workflow)"));
            // With a null definition the null-conditional chain yields null, so the
            // ReceivedMessage name is written instead.
            builder.AppendLine("- Trigger: " + (definition?.TriggerKind.ToString() ?? WorkflowTriggerKind.ReceivedMessage.ToString()));
            builder.AppendLine("- Built-in key: " + (NormalizeText(definition?.BuiltInDefinitionKey) ?? "(none)"));
            builder.AppendLine();
            builder.AppendLine("Saved machine instructions");
            builder.AppendLine(NormalizeText(compilation?.MachineInstructions) ?? "No machine instructions are available for this workflow.");
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Null settings are replaced by defaults and evaluated with their default mode. Only an
        /// outright denial returns false: an action that needs approval still counts as
        /// attemptable.
        /// </summary>
        private static bool CanAttemptToolFallback(
            PermissionSettings permissionSettings,
            PermissionActionKind actionKind)
        {
            PermissionSettings normalizedSettings = permissionSettings ?? new PermissionSettings();
            PermissionDecision decision = PermissionPolicyEvaluator.Evaluate(
                normalizedSettings,
                normalizedSettings.DefaultMode,
                actionKind);
            return decision.IsAllowed || decision.RequiresApproval;
        }

        /// <summary>
        /// Ignores a null list and any item that is not a tool call or tool result, so the trace
        /// holds only tool activity.
        /// </summary>
        private static void CaptureToolTraceItem(
            List<AgentConversationItem> toolTrace,
            AgentConversationItem conversationItem)
        {
            if (toolTrace == null || !IsToolTraceConversationItem(conversationItem))
            {
                return;
            }

            toolTrace.Add(conversationItem);
        }

        /// <summary>
        /// Qualifies an assistant response only when it has at least one tool call, and any
        /// ToolResults item regardless of content; an assistant response with an empty ToolCalls
        /// list is excluded.
        /// </summary>
        private static bool IsToolTraceConversationItem(AgentConversationItem conversationItem)
        {
            return conversationItem != null &&
                   ((conversationItem.Kind == AgentConversationItemKind.AssistantResponse &&
                     conversationItem.ToolCalls != null &&
                     conversationItem.ToolCalls.Count > 0) ||
                    conversationItem.Kind == AgentConversationItemKind.ToolResults);
        }

        /// <summary>
        /// Header with provider, model and max tokens, then the system prompt, then the formatted
        /// conversation; a blank model is shown as "&lt;null&gt;", and trailing whitespace is
        /// trimmed so later sections can be appended cleanly.
        /// </summary>
        private string BuildPromptSnapshot(
            ConnectionProvider provider,
            string model,
            int maxTokens,
            string systemPrompt,
            IReadOnlyList<AgentConversationItem> messages)
        {
            var formatter = new StructuredConversationFormatter();
            var builder = new StringBuilder();
            builder.AppendLine("Provider: " + provider.ToString());
            builder.AppendLine("Model: " + (string.IsNullOrWhiteSpace(model) ? "<null>" : model));
            builder.AppendLine("MaxTokens: " + maxTokens.ToString());
            builder.AppendLine();
            builder.AppendLine("=== System Prompt ===");
            builder.AppendLine(systemPrompt ?? string.Empty);
            builder.AppendLine();
            builder.AppendLine("=== User Prompt ===");
            builder.Append(formatter.FormatForDisplay(messages ?? Array.Empty<AgentConversationItem>()));
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Appends optional sections in a fixed order: tool trace, outcome, raw response, parsed
        /// turn kind, rendered reply. For example, a provider failure with blank raw text and no
        /// parsed turn adds only the trace and "provider_failure" under Outcome.
        /// </summary>
        private static string BuildPromptSnapshotWithResponse(
            string promptSnapshot,
            string rawResponseText,
            AgentConversationItem assistantTurn,
            string renderedMarkdown,
            string outcomeLabel,
            IReadOnlyList<AgentConversationItem> toolTrace)
        {
            var builder = new StringBuilder();
            builder.Append(string.IsNullOrWhiteSpace(promptSnapshot) ? string.Empty : promptSnapshot.TrimEnd());
            AppendToolTraceSection(builder, toolTrace);
            builder.AppendLine();
            builder.AppendLine();
            builder.AppendLine("=== Outcome ===");
            builder.AppendLine(string.IsNullOrWhiteSpace(outcomeLabel) ? "<unknown>" : outcomeLabel);
            if (!string.IsNullOrWhiteSpace(rawResponseText))
            {
                builder.AppendLine();
                builder.AppendLine("=== Raw Response ===");
                builder.AppendLine(rawResponseText);
            }

            if (assistantTurn != null)
            {
                builder.AppendLine();
                builder.AppendLine("=== Parsed Assistant Turn ===");
                builder.AppendLine("Kind: " + (assistantTurn.AssistantKind?.ToString() ?? "<null>"));
            }

            if (!string.IsNullOrWhiteSpace(renderedMarkdown))
            {
                builder.AppendLine();
                builder.AppendLine("=== Rendered Reply ===");
                builder.AppendLine(renderedMarkdown);
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Writes nothing when the trace is empty, and skips items whose rendering is blank, so the
        /// section never holds empty entries.
        /// </summary>
        private static void AppendToolTraceSection(
            StringBuilder builder,
            IReadOnlyList<AgentConversationItem> toolTrace)
        {
            if (builder == null || toolTrace == null || toolTrace.Count == 0)
            {
                return;
            }

            builder.AppendLine();
            builder.AppendLine();
            builder.AppendLine("=== Tool Trace ===");
            for (int index = 0; index < toolTrace.Count; index++)
            {
                string rendered = ConversationMarkdownRenderer.RenderConversationItemMarkdown(
                    toolTrace[index],
                    includeActionSummary: true);
                if (string.IsNullOrWhiteSpace(rendered))
                {
                    continue;
                }

                builder.AppendLine(rendered.Trim());
                builder.AppendLine();
            }
        }

        /// <summary>
        /// Uses the exception's full ToString text, so the snapshot includes the type and stack
        /// trace as well as the message.
        /// </summary>
        private static string BuildPromptSnapshotWithException(
            string promptSnapshot,
            Exception exception)
        {
            var builder = new StringBuilder();
            builder.Append(string.IsNullOrWhiteSpace(promptSnapshot) ? string.Empty : promptSnapshot.TrimEnd());
            builder.AppendLine();
            builder.AppendLine();
            builder.AppendLine("=== Outcome ===");
            builder.AppendLine("exception");
            builder.AppendLine();
            builder.AppendLine("=== Exception ===");
            builder.AppendLine(exception?.ToString() ?? "<null>");
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Turns blank text into null so the ?? fallbacks elsewhere apply; for example "  abc "
        /// becomes "abc" and "   " becomes null.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Joins the two texts with one blank line between them. If either is blank, the other is
        /// returned alone, and null when both are blank.
        /// </summary>
        private static string BuildTranscriptContentText(string primaryText, string rawResponseText)
        {
            string normalizedPrimary = NormalizeText(primaryText);
            string normalizedRaw = NormalizeText(rawResponseText);
            if (string.IsNullOrWhiteSpace(normalizedPrimary))
            {
                return normalizedRaw;
            }

            return string.IsNullOrWhiteSpace(normalizedRaw)
                ? normalizedPrimary
                : normalizedPrimary + Environment.NewLine + Environment.NewLine + normalizedRaw;
        }

        /// <summary>
        /// Produces the tool-trace strings stored in the transcript payload; blank renderings are
        /// dropped, so the array can be shorter than the trace.
        /// </summary>
        private static string[] RenderToolTrace(IReadOnlyList<AgentConversationItem> toolTrace)
        {
            if (toolTrace == null || toolTrace.Count == 0)
            {
                return Array.Empty<string>();
            }

            var renderedItems = new List<string>(toolTrace.Count);
            for (int index = 0; index < toolTrace.Count; index++)
            {
                string rendered = ConversationMarkdownRenderer.RenderConversationItemMarkdown(
                    toolTrace[index],
                    includeActionSummary: true);
                string normalized = NormalizeText(rendered);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    renderedItems.Add(normalized);
                }
            }

            return renderedItems.ToArray();
        }

        /// <summary>
        /// OpenAI and OpenAiCodexLocal are estimated with the named cl100k_base encoding; every
        /// other provider uses the estimator's parameterless constructor.
        /// </summary>
        private static PromptTokenEstimator CreateTokenEstimator(
            ConnectionProvider provider)
        {
            if (provider != ConnectionProvider.OpenAI &&
                provider != ConnectionProvider.OpenAiCodexLocal)
            {
                return new PromptTokenEstimator();
            }

            return new PromptTokenEstimator("cl100k_base");
        }
    }
}
