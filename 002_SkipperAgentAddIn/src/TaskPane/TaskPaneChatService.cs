/*
 * Runs one chat turn of the Outlook task pane against the configured model provider and records
 * each step in the transcript store. A send captures the window's Outlook context, writes a hidden
 * context row when that context changed, writes the user row, and loads settings. It then builds
 * the system prompt and a budgeted conversation from transcript rows and hands the request to a
 * tool loop, which calls the provider and runs tools inside a pane execution scope. The loop ends
 * in success, failure or a pause for approval; a pause is packed into a PendingScriptToolApproval,
 * which ResumePendingApprovalAsync later takes to run the deferred calls with the granted
 * permissions and continue. Each finished or paused turn updates the shared tool-definition warmup
 * cache, keyed by surface, window handle and last clear boundary, and stores a diagnostic prompt
 * snapshot through API.
 */
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Scripting;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Besides the injected collaborators and the suggestion generator, the class holds no fields,
    /// so per-turn data such as the tool trace lives in locals. The warmup cache, the last prompt
    /// snapshot and the connection state are reached through static members and API, so they are
    /// shared across instances and turns.
    /// </summary>
    internal sealed class TaskPaneChatService
    {
        /// <summary>
        /// Row count handed to ListRecentPromptConversation for surfaces other than Explorer and
        /// Inspector; those two surfaces instead load rows by the transcript ids found in the prior
        /// conversation, plus the latest context row.
        /// </summary>
        private const int PromptTranscriptScanLimit = 400;

        /// <summary>
        /// Supplies the system prompt, the runtime context message and the pane-chat instruction
        /// template whose {WEB_SEARCH_INSTRUCTION} placeholder BuildPaneChatAdditionalInstructions
        /// fills.
        /// </summary>
        private readonly PromptCatalog promptCatalog;
        /// <summary>
        /// JSON transport shared by the HTTP provider clients created on each turn and by
        /// SuggestedMessageActionGenerator; the local Codex client is created without it.
        /// </summary>
        private readonly IJsonApiTransport jsonTransport;
        /// <summary>
        /// Store for every row written here: context updates, user, tool, assistant and error rows.
        /// It also takes later token-count and memory-summary updates keyed by the ids that Append
        /// returns.
        /// </summary>
        private readonly TranscriptEventRepository transcriptEventRepository;
        /// <summary>
        /// Turns stored transcript rows into the prompt message list, given the system prompt, the
        /// input token budget, the current time text, an estimator and the formatter.
        /// </summary>
        private readonly TranscriptPromptConversationBuilder transcriptPromptConversationBuilder;
        /// <summary>
        /// Captures the window's Outlook context once at the start of each send: context text and
        /// JSON, item identity, subject, sender, draft flag and window handle.
        /// </summary>
        private readonly OutlookPromptContextService outlookPromptContextService;
        /// <summary>
        /// Source of the formatted local host environment text placed in the prompt context and
        /// measured for the log.
        /// </summary>
        private readonly LocalHostEnvironmentService localHostEnvironmentService;
        /// <summary>
        /// Turns the provider's advanced limits into the input budget, the response max tokens and
        /// the reserves that are logged with each request.
        /// </summary>
        private readonly PromptBudgetPlanner promptBudgetPlanner;
        /// <summary>
        /// Injected estimator. It budgets the conversation build and feeds the warmup cache;
        /// CreateTokenEstimator may pick a different estimator for the final count and for the loop
        /// request.
        /// </summary>
        private readonly PromptTokenEstimator promptTokenEstimator;
        /// <summary>
        /// Formats conversations for token estimation, for the prompt builder and for the readable
        /// message section of snapshots.
        /// </summary>
        private readonly StructuredConversationFormatter conversationFormatter;
        /// <summary>
        /// Runs tool calls. The class also checks by cast whether it offers batch execution, batch
        /// scopes or pre-execution approval planning, and uses those paths only when present.
        /// </summary>
        private readonly IAgentToolExecutor toolExecutor;

        /// <summary>
        /// Wires the production collaborators, with the pane tool executor as the tool runner.
        /// </summary>
        public TaskPaneChatService()
            : this(
                new PromptCatalog(),
                new HttpJsonApiTransport(),
                new TranscriptEventRepository(),
                new TranscriptPromptConversationBuilder(),
                new OutlookPromptContextService(),
                new LocalHostEnvironmentService(),
                new PromptBudgetPlanner(),
                new PromptTokenEstimator(),
                new StructuredConversationFormatter(),
                new PaneAgentToolExecutor())
        {
        }

        /// <summary>
        /// Lets callers substitute each collaborator. Every argument is required: a null one throws
        /// ArgumentNullException and no instance is returned.
        /// </summary>
        internal TaskPaneChatService(
            PromptCatalog promptCatalog,
            IJsonApiTransport jsonTransport,
            TranscriptEventRepository transcriptEventRepository,
            TranscriptPromptConversationBuilder transcriptPromptConversationBuilder,
            OutlookPromptContextService outlookPromptContextService,
            LocalHostEnvironmentService localHostEnvironmentService,
            PromptBudgetPlanner promptBudgetPlanner,
            PromptTokenEstimator promptTokenEstimator,
            StructuredConversationFormatter conversationFormatter,
            IAgentToolExecutor toolExecutor)
        {
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
            this.jsonTransport = jsonTransport ?? throw new ArgumentNullException(nameof(jsonTransport));
            this.transcriptEventRepository = transcriptEventRepository ?? throw new ArgumentNullException(nameof(transcriptEventRepository));
            this.transcriptPromptConversationBuilder = transcriptPromptConversationBuilder ?? throw new ArgumentNullException(nameof(transcriptPromptConversationBuilder));
            this.outlookPromptContextService = outlookPromptContextService ?? throw new ArgumentNullException(nameof(outlookPromptContextService));
            this.localHostEnvironmentService = localHostEnvironmentService ?? throw new ArgumentNullException(nameof(localHostEnvironmentService));
            this.promptBudgetPlanner = promptBudgetPlanner ?? throw new ArgumentNullException(nameof(promptBudgetPlanner));
            this.promptTokenEstimator = promptTokenEstimator ?? throw new ArgumentNullException(nameof(promptTokenEstimator));
            this.conversationFormatter = conversationFormatter ?? throw new ArgumentNullException(nameof(conversationFormatter));
            this.toolExecutor = toolExecutor ?? throw new ArgumentNullException(nameof(toolExecutor));
            // Built from the same transport argument, so suggestion requests and chat requests
            // share one transport.
            SuggestedMessageActionGenerator = new SuggestedMessageActionGenerator(jsonTransport);
        }

        /// <summary>
        /// Writes the scripts of suggested actions that bring no instructions of their own.
        /// </summary>
        public SuggestedMessageActionGenerator SuggestedMessageActionGenerator { get; }

        /// <summary>
        /// Wraps typed text in a user turn with no hidden instruction and forwards to the full
        /// overload with persistence on; trimming and the empty check happen there.
        /// </summary>
        public Task<TaskPaneChatTurnResult> SendMessageAsync(
            string userMessage,
            IReadOnlyList<AgentConversationItem> priorConversation,
            TranscriptSurfaceKind surfaceKind,
            object window,
            Func<AgentConversationItem, CancellationToken, Task> onIntermediateConversationItemAsync,
            Func<ProviderStreamEvent, CancellationToken, Task> onProviderStreamEventAsync,
            CancellationToken cancellationToken)
        {
            return SendMessageAsync(
                new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.UserMessage,
                    VisibleText = userMessage
                },
                priorConversation,
                surfaceKind,
                window,
                onIntermediateConversationItemAsync,
                onProviderStreamEventAsync,
                cancellationToken);
        }

        /// <summary>
        /// Runs one user turn to a success, failure or pending-approval result. Validation and
        /// configuration problems return failures before any provider call, with the configuration
        /// case also writing an error row. Exceptions during prompt building and the tool loop
        /// become logged failures, except cancellation of this call's token, which propagates.
        /// suppressUserMessagePersistence skips the user row and appends the turn to the end of the
        /// prompt instead.
        /// </summary>
        public async Task<TaskPaneChatTurnResult> SendMessageAsync(
            AgentConversationItem userTurn,
            IReadOnlyList<AgentConversationItem> priorConversation,
            TranscriptSurfaceKind surfaceKind,
            object window,
            Func<AgentConversationItem, CancellationToken, Task> onIntermediateConversationItemAsync,
            Func<ProviderStreamEvent, CancellationToken, Task> onProviderStreamEventAsync,
            CancellationToken cancellationToken,
            bool suppressUserMessagePersistence = false)
        {
            // Gives a new trimmed item, or null when both visible text and hidden instruction are
            // blank. A turn that carries only a hidden instruction still fails the check below,
            // because it needs visible text.
            AgentConversationItem normalizedUserTurn = NormalizeUserTurn(userTurn);
            if (normalizedUserTurn == null || string.IsNullOrWhiteSpace(normalizedUserTurn.VisibleText))
            {
                return TaskPaneChatTurnResult.CreateFailure("Type a message before sending.");
            }

            // Every settings store below loads from this path, so the turn stops here before
            // capturing any Outlook context or writing rows.
            if (string.IsNullOrWhiteSpace(API.DatabasePath))
            {
                return TaskPaneChatTurnResult.CreateFailure("The profile database path is not initialized yet.");
            }

            // Logs lengths and counts only, never the message text itself.
            API.Logger?.Info(
                "Starting pane chat turn. Characters={0}, PriorConversationCount={1}, HasHiddenInstruction={2}.",
                normalizedUserTurn.VisibleText.Length,
                priorConversation?.Count ?? 0,
                !string.IsNullOrWhiteSpace(normalizedUserTurn.UserHiddenInstruction));

            // Captured once and reused for the context row, the user row, the window handle, the
            // tool list and the prompt, so all of them describe the same Outlook item even if the
            // user switches items while the turn runs.
            CapturedOutlookPromptContext capturedContext = outlookPromptContextService.CaptureWindowPromptContext(window);
            // Runs before the user row is appended, so a new context row gets a smaller id and
            // sorts ahead of this user message when rows are ordered by id.
            AppendContextUpdateIfChanged(surfaceKind, capturedContext);
            // Prefers the handle recorded in the captured context and only asks the window object
            // when none was captured; a failed lookup there yields IntPtr.Zero.
            IntPtr paneWindowHandle =
                capturedContext?.WindowHandle is long capturedWindowHandle
                    ? new IntPtr(capturedWindowHandle)
                    : ResolvePaneWindowHandle(window);
            // Built from the prior conversation before this turn is added. Example: an Explorer
            // pane with handle 1234 whose newest boundary item has id 57 gives the key
            // "Explorer:1234:57"; with no boundary the last part is 0.
            string toolDefinitionWarmupKey = BuildToolDefinitionWarmupKey(surfaceKind, paneWindowHandle, priorConversation);

            // With suppression no row is written and the id is 0. TryPersistUserTurnMemorySummary
            // ignores that id, while the token-estimate updates below still receive it.
            long userTranscriptEventId = suppressUserMessagePersistence ? 0 : AppendTranscriptRecord(
                new TranscriptEventRecord
                {
                    EventKind = TranscriptEventKind.User,
                    SurfaceKind = surfaceKind,
                    WindowHandle = capturedContext?.WindowHandle,
                    ItemIdentityKey = capturedContext?.ItemIdentityKey,
                    ItemEntryId = capturedContext?.ItemEntryId,
                    Subject = capturedContext?.Subject,
                    SenderDisplayName = capturedContext?.SenderDisplayName,
                    DisplayText = normalizedUserTurn.VisibleText,
                    ContentText = normalizedUserTurn.VisibleText,
                    PayloadJson = SerializeUserPayload(normalizedUserTurn)
                });
            // NormalizeUserTurn always returns a new object, so the id goes onto the copy and onto
            // the caller's item. A priorConversation that holds that same caller item then yields
            // this row's id when Explorer and Inspector rows are loaded by id below.
            normalizedUserTurn.TranscriptEventId = userTranscriptEventId;
            if (!ReferenceEquals(userTurn, normalizedUserTurn))
            {
                userTurn.TranscriptEventId = userTranscriptEventId;
            }

            // Settings are read fresh on every turn, so a change made in the options applies from
            // the next send.
            ConnectionSettings settings = ConnectionSettingsStore.Load(API.DatabasePath);
            PermissionSettings permissionSettings = PermissionSettingsStore.Load(API.DatabasePath);
            // Provider, limits, key and model all come from this one loaded settings object, so
            // they describe the same configuration.
            ConnectionProvider provider = settings.CurrentProvider;
            ConnectionAdvancedLimits advancedLimits = settings.GetAdvancedLimits(provider);
            PromptBudgetPlan promptBudgetPlan = promptBudgetPlanner.CreatePlan(advancedLimits);
            string apiKey = settings.GetApiKey(provider);
            string model = settings.GetModel(provider);
            // Combines the settings with the stored validation state; CanSend on the result
            // decides whether the provider is called at all.
            var connectionState = ConnectionStateEvaluator.Evaluate(settings, ConnectionValidationStateStore.Load(API.DatabasePath));
            API.Logger?.Info(
                "Pane chat resolved connection state. Provider={0}, Model={1}, State={2}, CanSend={3}, HasApiKey={4}.",
                provider,
                string.IsNullOrWhiteSpace(model) ? "<null>" : model,
                connectionState?.StateKind.ToString() ?? "<null>",
                ConnectionStateEvaluator.CanSend(connectionState),
                connectionState?.HasApiKey == true);
            // When blocked, the user row is already written; CreateLoggedFailure appends the error
            // row after it, with a footer link to the connection settings.
            if (!ConnectionStateEvaluator.CanSend(connectionState))
            {
                API.Logger?.Warn(
                    "Pane chat send blocked before provider invocation. Provider={0}, Model={1}, State={2}.",
                    provider,
                    string.IsNullOrWhiteSpace(model) ? "<null>" : model,
                    connectionState?.StateKind.ToString() ?? "<null>");
                return CreateLoggedFailure(
                    API.GetLocalizedString("Pane.Send.ProviderNotConfiguredError"),
                    footerHtml: BuildConnectionSettingsFooterHtml());
            }

            ProfileSettings profileSettings = ProfileSettingsStore.Load(API.DatabasePath);
            // The stored default profile passes through ReasoningProfilePolicy for the pane
            // surface; the result goes into both the first request and any pending-approval
            // request.
            ReasoningProfile effectiveReasoningProfile = ReasoningProfilePolicy.ResolveForPaneChat(settings.DefaultReasoningProfile);
            // One flag feeds the provider request, the additional-instructions text and the
            // snapshot, so the prompt never promises web search the request does not enable.
            bool enableProviderWebSearch = permissionSettings.AllowProviderBuiltInWebSearch;
            // Shadows the field. For the OpenAI and local Codex providers this is an estimator
            // built with "cl100k_base", for the others the field itself. It gives the final
            // estimate and goes into the loop request, while effectiveTokenEstimator, always the
            // field, budgets the conversation build and the warmup cache.
            PromptTokenEstimator promptTokenEstimator = CreateTokenEstimator(provider);
            PromptTokenEstimator effectiveTokenEstimator = this.promptTokenEstimator;
            // Collects tool-call turns and tool results reported by the loop, for snapshots and
            // for the warmup cache update on every outcome.
            var toolTrace = new List<AgentConversationItem>();
            var prepareSw = Stopwatch.StartNew();
            // Declared outside the try so the catch can still pass an estimate to the warmup
            // cache; it stays 0 when the failure happens before the estimate is made.
            int promptTokenCountEstimate = 0;
            string lastPromptSnapshot = null;

            try
            {
                var promptContextSw = Stopwatch.StartNew();
                // Despite the awaited call this completes synchronously; CreatePromptContextAsync
                // returns through Task.FromResult.
                PromptRuntimeContext promptContext = await CreatePromptContextAsync(
                    profileSettings,
                    capturedContext,
                    toolDefinitionWarmupKey,
                    enableProviderWebSearch,
                    cancellationToken).ConfigureAwait(false);
                long promptContextMs = promptContextSw.ElapsedMilliseconds;

                var composeSystemPromptSw = Stopwatch.StartNew();
                // The full context, live Outlook text included, goes into the system prompt; the
                // runtime message is built from a copy without OutlookContext.
                string systemPrompt = promptCatalog.ComposeSystemPrompt(promptContext);
                string runtimeContextMessage = promptCatalog.ComposeRuntimeContextMessage(CreatePaneRuntimeConversationContext(promptContext));
                long composeSystemPromptMs = composeSystemPromptSw.ElapsedMilliseconds;

                var loadPromptConversationSw = Stopwatch.StartNew();
                // Passes the captured context's handle, not the resolved paneWindowHandle, so with
                // nothing captured the context lookup gets a null handle.
                IReadOnlyList<TranscriptEventRecord> promptConversationRecords = LoadPromptConversationRecords(surfaceKind, capturedContext?.WindowHandle, priorConversation);
                long loadPromptConversationMs = loadPromptConversationSw.ElapsedMilliseconds;

                var buildPromptConversationSw = Stopwatch.StartNew();
                // Built from stored rows rather than from the in-memory priorConversation items,
                // so the prompt reflects what the transcript holds, including the user row written
                // above.
                AgentConversationItem[] promptConversation = transcriptPromptConversationBuilder.Build(
                    promptConversationRecords,
                    new TranscriptPromptBuildOptions
                    {
                        SystemPrompt = systemPrompt,
                        MaxInputTokens = promptBudgetPlan.InputTokenBudget,
                        CurrentLocalTimeText = BuildCurrentLocalTimeText(DateTimeOffset.Now),
                        TokenEstimator = effectiveTokenEstimator,
                        ConversationFormatter = conversationFormatter
                    });
                // Added after Build, so the developer message sits at index 0 ahead of every
                // transcript-derived message, and Build sees only the transcript rows.
                promptConversation = PrependDeveloperMessage(promptConversation, runtimeContextMessage);
                if (suppressUserMessagePersistence)
                {
                    // A turn kept out of the transcript has no row to load, so it is added last.
                    promptConversation = promptConversation.Concat(new[] { normalizedUserTurn }).ToArray();
                }
                long buildPromptConversationMs = buildPromptConversationSw.ElapsedMilliseconds;

                var estimatePromptTokensSw = Stopwatch.StartNew();
                // Estimates the whole request, system prompt plus the final message list with the
                // developer message and any suppressed user turn, using the provider-specific
                // estimator.
                PromptTokenEstimateDetails promptTokenEstimateDetails =
                    promptTokenEstimator.EstimateConversationTokensDetailed(systemPrompt, promptConversation, conversationFormatter);
                long estimatePromptTokensMs = estimatePromptTokensSw.ElapsedMilliseconds;
                // FinalEstimate is the number stored and logged as the estimate; the heuristic and
                // SharpToken parts appear in the log for comparison.
                promptTokenCountEstimate = promptTokenEstimateDetails.FinalEstimate;
                var persistPromptEstimateSw = Stopwatch.StartNew();
                // Stored on the user row before the provider call, so the row holds a count even
                // if the call fails; after the loop it is replaced by the loop's aggregate when
                // one is reported.
                transcriptEventRepository.SetTokenCountEstimate(userTranscriptEventId, promptTokenCountEstimate);
                long persistPromptEstimateMs = persistPromptEstimateSw.ElapsedMilliseconds;
                API.Logger?.Info(
                    "Prepared pane chat request. PromptContextMs={0}, ComposeSystemPromptMs={1}, LoadPromptConversationMs={2}, BuildPromptConversationMs={3}, EstimatePromptTokensMs={4}, PersistPromptEstimateMs={5}, PreparationBeforeSnapshotMs={6}, PromptConversationRows={7}.",
                    promptContextMs,
                    composeSystemPromptMs,
                    loadPromptConversationMs,
                    buildPromptConversationMs,
                    estimatePromptTokensMs,
                    persistPromptEstimateMs,
                    prepareSw.ElapsedMilliseconds,
                    promptConversationRecords?.Count ?? 0);
                var buildPromptSnapshotSw = Stopwatch.StartNew();
                // Stored before the call so that an exception in the loop can build its report on
                // this snapshot, and so that response sections are appended to it afterwards.
                lastPromptSnapshot = BuildPromptSnapshot(provider, model, enableProviderWebSearch, promptBudgetPlan.ResponseMaxTokens, systemPrompt, promptConversation);
                API.SetLastPaneChatPromptSnapshot(lastPromptSnapshot);
                long buildPromptSnapshotMs = buildPromptSnapshotSw.ElapsedMilliseconds;
                API.Logger?.Info(
                    "Sending pane chat request. Provider={0}, Model={1}, MessageCount={2}, SystemPromptLength={3}, EstimatedPromptTokens={4}, HeuristicPromptTokens={5}, SharpTokenPromptTokens={6}, InputBudget={7}, ReservedOutputTokens={8}, FramingReserveTokens={9}, EstimatorSafetyMarginTokens={10}, EnableWebSearch={11}, BuildPromptSnapshotMs={12}.",
                    provider,
                    string.IsNullOrWhiteSpace(model) ? "<null>" : model,
                    promptConversation.Length,
                    systemPrompt?.Length ?? 0,
                    promptTokenCountEstimate,
                    promptTokenEstimateDetails.HeuristicEstimate,
                    promptTokenEstimateDetails.SharpTokenEstimate.HasValue
                        ? promptTokenEstimateDetails.SharpTokenEstimate.Value.ToString()
                        : "<null>",
                    promptBudgetPlan.InputTokenBudget,
                    promptBudgetPlan.ReservedOutputTokens,
                    promptBudgetPlan.FramingReserveTokens,
                    promptBudgetPlan.EstimatorSafetyMarginTokens,
                    enableProviderWebSearch,
                    buildPromptSnapshotMs);
                // A new runner and provider client are created on every turn from the provider
                // resolved above.
                var toolLoopRunner = new AgentToolLoopRunner(
                    new AgentLoopClient(CreateProviderTextClient(provider)),
                    toolExecutor);

                StructuredResponseResult<AgentConversationItem> result;
                API.Logger?.Info(
                    "Entering pane tool execution scope. SurfaceKind={0}, WindowHandle={1}.",
                    surfaceKind,
                    paneWindowHandle);
                // Tools started by the loop run while this scope is open, carrying the window
                // handle and surface; leaving the using block disposes it whether the loop returns
                // or throws.
                using (PaneToolExecutionScope.Enter(paneWindowHandle, surfaceKind))
                {
                    // This request sets no MaxParseAttempts or MaxToolIterations, so here they
                    // keep AgentLoopRequest's own defaults, while CloneLoopRequest fills 3 and 7
                    // when they are missing on resume.
                    result = await toolLoopRunner.GetTerminalTurnAsync(
                        apiKey,
                        new AgentLoopRequest
                        {
                            Model = model,
                            SystemPrompt = systemPrompt,
                            Messages = promptConversation,
                            EnableWebSearch = enableProviderWebSearch,
                            ReasoningProfile = effectiveReasoningProfile,
                            MaxTokens = promptBudgetPlan.ResponseMaxTokens,
                            OnProviderStreamEventAsync = onProviderStreamEventAsync,
                            TokenEstimator = promptTokenEstimator,
                            AllowedToolNames = PaneRuntimeToolCatalog.GetToolNames(capturedContext?.IsMailDraft == true),
                            CanAttemptRunGeneratedScripts = CanAttemptToolFallback(permissionSettings, PermissionActionKind.RunGeneratedScripts),
                            CanAttemptRunPowerShell = CanAttemptToolFallback(permissionSettings, PermissionActionKind.RunPowerShell)
                        },
                        async (conversationItem, callbackCancellationToken) =>
                        {
                            // Each intermediate item is traced, written as a tool row, which
                            // stamps its transcript id, and only then forwarded to the UI
                            // callback, so the callback normally sees an item that already has its
                            // id.
                            CaptureToolTraceItem(toolTrace, conversationItem);
                            AppendToolConversationTranscriptRow(conversationItem, surfaceKind);
                            if (onIntermediateConversationItemAsync != null)
                            {
                                await onIntermediateConversationItemAsync(conversationItem, callbackCancellationToken).ConfigureAwait(false);
                            }
                        },
                        cancellationToken).ConfigureAwait(false);
                }
                // Replaces the pre-call estimate; when the loop reports no aggregate the same
                // pre-call estimate is written again.
                transcriptEventRepository.SetTokenCountEstimate(
                    userTranscriptEventId,
                    result.AggregateTokenCountEstimate ?? promptTokenCountEstimate);

                API.Logger?.Info(
                    "Pane chat tool loop finished. Success={0}, Attempts={1}, RawResponseLength={2}, PromptTokens={3}, CompletionTokens={4}, TotalTokens={5}.",
                    result.IsSuccess,
                    result.AttemptsUsed,
                    result.RawResponseText?.Length ?? 0,
                    result.AggregatePromptTokenCount?.ToString() ?? "<null>",
                    result.AggregateCompletionTokenCount?.ToString() ?? "<null>",
                    result.AggregateTotalTokenCount?.ToString() ?? "<null>");

                // Checked first so a paused result never reaches the failure or success branches
                // below.
                if (result.IsPaused)
                {
                    // Every outcome updates the warmup cache from this turn's tool trace and
                    // prompt token count; the decisions it returns are only logged.
                    LogPaneToolWarmupDecisions(
                        PaneToolDefinitionWarmupCache.UpdateFromConversation(
                            toolDefinitionWarmupKey,
                            toolTrace,
                            result.AggregatePromptTokenCount ?? promptTokenCountEstimate,
                            effectiveTokenEstimator));
                    API.SetLastPaneChatPromptSnapshot(
                        BuildPromptSnapshotWithResponse(
                            lastPromptSnapshot,
                            result.RawResponseText,
                            result.Value,
                            renderedMarkdown: null,
                            outcomeLabel: "paused_for_approval",
                            toolTrace: toolTrace));
                    // The request is rebuilt without Messages because the pending approval keeps
                    // the loop's conversation from the result separately; the permission flags and
                    // tool list are evaluated again from the same settings and context.
                    return CreatePendingApprovalResult(
                        apiKey,
                        provider,
                        new AgentLoopRequest
                        {
                            Model = model,
                            SystemPrompt = systemPrompt,
                            EnableWebSearch = enableProviderWebSearch,
                            ReasoningProfile = effectiveReasoningProfile,
                            MaxTokens = promptBudgetPlan.ResponseMaxTokens,
                            OnProviderStreamEventAsync = onProviderStreamEventAsync,
                            TokenEstimator = promptTokenEstimator,
                            AllowedToolNames = PaneRuntimeToolCatalog.GetToolNames(capturedContext?.IsMailDraft == true),
                            CanAttemptRunGeneratedScripts = CanAttemptToolFallback(permissionSettings, PermissionActionKind.RunGeneratedScripts),
                            CanAttemptRunPowerShell = CanAttemptToolFallback(permissionSettings, PermissionActionKind.RunPowerShell)
                        },
                        toolDefinitionWarmupKey,
                        result);
                }

                if (!result.IsSuccess)
                {
                    LogPaneToolWarmupDecisions(
                        PaneToolDefinitionWarmupCache.UpdateFromConversation(
                            toolDefinitionWarmupKey,
                            toolTrace,
                            result.AggregatePromptTokenCount ?? promptTokenCountEstimate,
                            effectiveTokenEstimator));
                    // The presentation policy decides whether the user sees a synthetic message
                    // with remediation text or the loop's own error message.
                    PaneProviderFailurePresentation providerFailurePresentation = PaneProviderFailurePresentationPolicy.Create(result.ProviderResult);
                    API.SetLastPaneChatPromptSnapshot(
                        BuildPromptSnapshotWithResponse(
                            lastPromptSnapshot,
                            result.RawResponseText,
                            result.Value,
                            renderedMarkdown: null,
                            outcomeLabel: "provider_failure",
                            toolTrace: toolTrace));
                    // On the synthetic path the provider's own error text becomes the row details,
                    // and the settings link is added only when the policy suggests it.
                    if (providerFailurePresentation.UseSyntheticAssistantError)
                    {
                        string syntheticMarkdown = GetSyntheticProviderFailureMarkdown(providerFailurePresentation);
                        return CreateLoggedFailure(syntheticMarkdown,
                            details: GetProviderFailureDetail(result.ProviderResult, result.ErrorMessage),
                            surfaceKind: surfaceKind,
                            promptTokenCount: result.AggregatePromptTokenCount,
                            completionTokenCount: result.AggregateCompletionTokenCount,
                            totalTokenCount: result.AggregateTotalTokenCount,
                            footerHtml: providerFailurePresentation.SuggestConnectionSettings ? BuildConnectionSettingsFooterHtml() : null);
                    }

                    // Fallback text when the loop gave no error message; the raw response goes
                    // into the row content as details.
                    return CreateLoggedFailure(result.ErrorMessage ?? "The provider did not return a usable reply.",
                        details: result.RawResponseText,
                        surfaceKind: surfaceKind,
                        promptTokenCount: result.AggregatePromptTokenCount,
                        completionTokenCount: result.AggregateCompletionTokenCount,
                        totalTokenCount: result.AggregateTotalTokenCount);
                }

                AgentConversationItem assistantTurn = result.Value;
                // Rendered once and reused for the snapshot, the transcript row and the returned
                // result, so all three show the same text.
                string markdown = RenderAssistantMarkdown(assistantTurn);
                LogPaneToolWarmupDecisions(
                    PaneToolDefinitionWarmupCache.UpdateFromConversation(
                        toolDefinitionWarmupKey,
                        toolTrace,
                        result.AggregatePromptTokenCount ?? promptTokenCountEstimate,
                        effectiveTokenEstimator));
                API.SetLastPaneChatPromptSnapshot(
                    BuildPromptSnapshotWithResponse(
                        lastPromptSnapshot,
                        result.RawResponseText,
                        result.Value,
                        markdown,
                        outcomeLabel: "success",
                        toolTrace: toolTrace));
                // Written before the memory summary and the connection promotion;
                // AppendAssistantTranscriptRow also stamps the turn with its new transcript id.
                AppendAssistantTranscriptRow(markdown, assistantTurn, result.RawResponseText, surfaceKind, result.AggregatePromptTokenCount, result.AggregateCompletionTokenCount, result.AggregateTotalTokenCount);
                // Stores the model's summary of the user turn on the user row; with suppressed
                // persistence the id is 0 and nothing is written.
                TryPersistUserTurnMemorySummary(userTranscriptEventId, assistantTurn);
                // Passes the settings loaded at the start of the turn, so this path does not
                // reload them.
                TryPromoteCurrentConnectionToReady(provider, model, apiKey, settings);

                return TaskPaneChatTurnResult.CreateSuccess(
                    markdown,
                    assistantTurn,
                    result.AggregatePromptTokenCount,
                    result.AggregateCompletionTokenCount,
                    result.AggregateTotalTokenCount);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                LogPaneToolWarmupDecisions(
                    PaneToolDefinitionWarmupCache.UpdateFromConversation(
                        toolDefinitionWarmupKey,
                        toolTrace,
                        promptTokenCountEstimate,
                        effectiveTokenEstimator));
                // Builds on whichever snapshot is currently stored, which is this turn's prompt
                // snapshot when the exception came after it was stored.
                API.SetLastPaneChatPromptSnapshot(BuildPromptSnapshotWithException(API.CurrentLastPaneChatPromptSnapshot, ex, toolTrace));
                API.Logger?.Error(ex, "Pane chat turn failed unexpectedly.");
                // The full exception text goes only into the error row's content; the user sees
                // the fixed sentence. No surface kind is passed, so this row's SurfaceKind stays
                // null.
                return CreateLoggedFailure("I couldn't complete that request because the provider call failed.", details: ex.ToString());
            }
        }

        /// <summary>
        /// Continues a turn paused for approval: runs the deferred calls with the granted
        /// permissions, then either finalizes a stored terminal reply or resumes the tool loop with
        /// the results. It has no catch, so exceptions reach the caller.
        /// </summary>
        public async Task<TaskPaneChatTurnResult> ResumePendingApprovalAsync(
            PendingScriptToolApproval pendingApproval,
            TranscriptSurfaceKind surfaceKind,
            object window,
            Func<AgentConversationItem, CancellationToken, Task> onIntermediateConversationItemAsync,
            Func<ProviderStreamEvent, CancellationToken, Task> onProviderStreamEventAsync,
            CancellationToken cancellationToken)
        {
            if (pendingApproval == null)
            {
                return TaskPaneChatTurnResult.CreateFailure("The pending script approval could not be resumed because its state was missing.");
            }

            // Nothing can be resumed without deferred calls, so an empty list fails before any
            // permission is applied.
            if (pendingApproval.PendingToolCalls == null || pendingApproval.PendingToolCalls.Count == 0)
            {
                return TaskPaneChatTurnResult.CreateFailure("The pending script approval could not be resumed because no deferred tool call was stored.");
            }

            // Kinds granted in earlier approvals of this chain, plus the kind the user has just
            // approved; names that fail to parse are dropped.
            List<PermissionActionKind> grantedActionKinds = ParseGrantedActionKinds(pendingApproval.GrantedActionKinds);
            if (TryParseApprovalActionKind(pendingApproval.RequestedActionKind, out PermissionActionKind requestedActionKind))
            {
                grantedActionKinds.Add(requestedActionKind);
            }

            // Whether the stored conversation already holds a grounding search result decides
            // which draft-creating calls may run now.
            bool hasPriorGroundingSearchResult = DraftGroundingToolBatchPolicy.ContainsPriorGroundingSearchResult(pendingApproval.Conversation);
            IReadOnlyList<AgentToolCall> effectivePendingToolCalls;
            // The filtered list is used only for the pre-execution approval check; execution
            // further down passes the full list and lets ExecuteToolBatchAsync apply the same
            // policy and merge in the blocked calls.
            if (!DraftGroundingToolBatchPolicy.ShouldBlockDraftCreation(pendingApproval.PendingToolCalls, hasPriorGroundingSearchResult))
            {
                effectivePendingToolCalls = pendingApproval.PendingToolCalls;
            }
            else
            {
                IReadOnlyList<AgentToolCall> resumableCalls = DraftGroundingToolBatchPolicy.GetExecutableCalls(pendingApproval.PendingToolCalls, hasPriorGroundingSearchResult);
                effectivePendingToolCalls = resumableCalls;
            }

            IReadOnlyList<AgentToolCall> resumablePendingToolCalls = effectivePendingToolCalls;
            // The check runs with the same granted kinds in scope that the execution below uses.
            using (ScriptToolApprovalScope.Enter(grantedActionKinds.ToArray()))
            {
                // The first call that still needs approval, if any, stops the resume before any
                // tool runs.
                AgentToolApprovalRequest additionalPrevalidationRequest = TryGetPreExecutionApprovalRequest(resumablePendingToolCalls);
                if (additionalPrevalidationRequest != null)
                {
                    // Chains another approval with the original calls, conversation, reply and
                    // token counts. The granted list now includes the kind just approved, and the
                    // next resume adds the new requested kind on top. Example: nothing granted and
                    // RunPowerShell requested, then a call needs RunGeneratedScripts, stores
                    // granted [RunPowerShell] with RunGeneratedScripts requested.
                    return CreatePendingApprovalResult(
                        pendingApproval.ApiKey,
                        pendingApproval.Provider,
                        pendingApproval.Request,
                        pendingApproval.Conversation,
                        pendingApproval.PendingToolCalls,
                        pendingApproval.PendingTerminalAssistantTurn,
                        grantedActionKinds.Select(kind => kind.ToString()).ToArray(),
                        additionalPrevalidationRequest,
                        pendingApproval.RawResponseText,
                        pendingApproval.PromptTokenCount,
                        pendingApproval.CompletionTokenCount,
                        pendingApproval.TotalTokenCount,
                        pendingApproval.ToolDefinitionWarmupKey);
                }
            }

            // A fresh trace for the resumed part only; the earlier part's trace went into the
            // paused snapshot.
            List<AgentConversationItem> toolTrace = new List<AgentConversationItem>();
            // Resolved from the window object because no Outlook context is captured on resume.
            IntPtr paneWindowHandle = ResolvePaneWindowHandle(window);
            // Reuses the key stored at pause time so warmup updates reach the same cache entry as
            // the original send; rebuilding from the stored conversation is the fallback for
            // approvals stored without a key.
            string toolDefinitionWarmupKey = !string.IsNullOrWhiteSpace(pendingApproval.ToolDefinitionWarmupKey)
                ? pendingApproval.ToolDefinitionWarmupKey
                : BuildToolDefinitionWarmupKey(surfaceKind, paneWindowHandle, pendingApproval.Conversation);
            // Prefers the estimator stored in the paused request, which is the provider-specific
            // one chosen at send time.
            PromptTokenEstimator effectiveTokenEstimator = pendingApproval.Request?.TokenEstimator ?? promptTokenEstimator;
            IReadOnlyList<AgentToolResult> toolResults;
            using (PaneToolExecutionScope.Enter(paneWindowHandle, surfaceKind))
            {
                API.Logger?.Info(
                    "Resuming pane tool execution scope after approval. SurfaceKind={0}, WindowHandle={1}.",
                    surfaceKind,
                    paneWindowHandle);
                // The approval scope wraps only the deferred batch; the resumed tool loop further
                // down runs without it, inside the pane scope alone.
                using (ScriptToolApprovalScope.Enter(grantedActionKinds.ToArray()))
                {
                    // Passes the full pending list; any calls the draft policy blocks come back
                    // merged with the executed results.
                    toolResults = await ExecuteToolBatchAsync(
                        pendingApproval.PendingToolCalls,
                        hasPriorGroundingSearchResult,
                        new AgentToolExecutionContext
                        {
                            OnProviderStreamEventAsync = onProviderStreamEventAsync,
                            AllowedToolNames = pendingApproval.Request?.AllowedToolNames
                        },
                        cancellationToken).ConfigureAwait(false);
                }

                // One ToolResults item carries the results of the whole batch, in the form the
                // loop itself produces.
                AgentConversationItem toolResultsConversationItem = new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.ToolResults,
                    ToolResults = toolResults
                };
                // The deferred tool-call turn is traced again so this resume's snapshot lists the
                // requests beside their results; no transcript row is written for it here.
                CaptureToolTraceItem(toolTrace, new AgentConversationItem
                {
                    Kind = AgentConversationItemKind.AssistantResponse,
                    AssistantKind = AgentTurnKind.ToolCalls,
                    ToolCalls = pendingApproval.PendingToolCalls
                });
                CaptureToolTraceItem(toolTrace, toolResultsConversationItem);
                // The results row is written, stamping the item's id, before the UI callback
                // receives the item.
                AppendToolConversationTranscriptRow(toolResultsConversationItem, surfaceKind);
                if (onIntermediateConversationItemAsync != null)
                {
                    await onIntermediateConversationItemAsync(toolResultsConversationItem, cancellationToken).ConfigureAwait(false);
                }

                // The conversation as it stood at the pause plus the new results; a null stored
                // conversation starts empty.
                List<AgentConversationItem> resumedConversation = new List<AgentConversationItem>(pendingApproval.Conversation ?? Array.Empty<AgentConversationItem>())
                {
                    toolResultsConversationItem
                };

                // Set when the model had already chosen a terminal reply together with inline tool
                // calls before the pause.
                if (pendingApproval.PendingTerminalAssistantTurn != null)
                {
                    // If any call failed, the stored reply is not used; a developer message asks
                    // the model to repair or answer again, and the loop below continues with it.
                    if (HasToolFailures(toolResults))
                    {
                        resumedConversation.Add(CreateTerminalToolFailureRepairTurn(pendingApproval.PendingTerminalAssistantTurn, toolResults));
                    }
                    else
                    {
                        // All calls succeeded, so the stored terminal reply is finalized without
                        // another provider call, using the token counts stored at pause time.
                        string pendingRenderedMarkdown = RenderAssistantMarkdown(pendingApproval.PendingTerminalAssistantTurn);
                        API.SetLastPaneChatPromptSnapshot(
                            BuildPromptSnapshotWithResponse(
                                API.CurrentLastPaneChatPromptSnapshot,
                                pendingApproval.RawResponseText,
                                pendingApproval.PendingTerminalAssistantTurn,
                                pendingRenderedMarkdown,
                                outcomeLabel: "success",
                                toolTrace: toolTrace));
                        AppendAssistantTranscriptRow(
                            pendingRenderedMarkdown,
                            pendingApproval.PendingTerminalAssistantTurn,
                            pendingApproval.RawResponseText,
                            surfaceKind,
                            pendingApproval.PromptTokenCount,
                            pendingApproval.CompletionTokenCount,
                            pendingApproval.TotalTokenCount);
                        // The user row is found by scanning the stored conversation backwards for
                        // the newest user message that has an id.
                        TryPersistUserTurnMemorySummary(
                            FindLatestUserTranscriptEventId(pendingApproval.Conversation),
                            pendingApproval.PendingTerminalAssistantTurn);
                        // No settings are passed, so the current settings are reloaded and
                        // compared with the provider, model and key the paused request used.
                        TryPromoteCurrentConnectionToReady(
                            pendingApproval.Provider,
                            pendingApproval.Request?.Model,
                            pendingApproval.ApiKey,
                            currentSettings: null);
                        // Falls back to 0 prompt tokens when the pause stored no count.
                        LogPaneToolWarmupDecisions(
                            PaneToolDefinitionWarmupCache.UpdateFromConversation(
                                toolDefinitionWarmupKey,
                                toolTrace,
                                pendingApproval.PromptTokenCount ?? 0,
                                effectiveTokenEstimator));
                        // A stored terminal reply of kind Error is returned as a failure, although
                        // its row was written through the same assistant-row path as a success.
                        return pendingApproval.PendingTerminalAssistantTurn.AssistantKind == AgentTurnKind.Error
                            ? TaskPaneChatTurnResult.CreateFailure(
                                pendingRenderedMarkdown,
                                pendingApproval.PendingTerminalAssistantTurn,
                                pendingApproval.PromptTokenCount,
                                pendingApproval.CompletionTokenCount,
                                pendingApproval.TotalTokenCount)
                            : TaskPaneChatTurnResult.CreateSuccess(
                                pendingRenderedMarkdown,
                                pendingApproval.PendingTerminalAssistantTurn,
                                pendingApproval.PromptTokenCount,
                                pendingApproval.CompletionTokenCount,
                                pendingApproval.TotalTokenCount);
                    }
                }

                // Clones the stored request with the resumed conversation as its messages, then
                // attaches the current stream callback in place of the one stored at pause time.
                AgentLoopRequest resumeRequest = CloneLoopRequest(pendingApproval.Request, resumedConversation);
                resumeRequest.OnProviderStreamEventAsync = onProviderStreamEventAsync;
                // A new snapshot of the resumed request replaces the earlier one, so later
                // response sections build on this request rather than the original prompt.
                string resumedPromptSnapshot = BuildPromptSnapshot(
                    pendingApproval.Provider,
                    resumeRequest.Model,
                    resumeRequest.EnableWebSearch,
                    resumeRequest.MaxTokens,
                    resumeRequest.SystemPrompt,
                    resumeRequest.Messages);
                API.SetLastPaneChatPromptSnapshot(resumedPromptSnapshot);

                // A new client for the stored provider, not the one currently selected in
                // settings.
                var toolLoopRunner = new AgentToolLoopRunner(
                    new AgentLoopClient(CreateProviderTextClient(pendingApproval.Provider)),
                    toolExecutor);
                // The loop runs inside the pane execution scope but outside the approval scope, so
                // only the deferred batch ran with the granted kinds.
                StructuredResponseResult<AgentConversationItem> result = await toolLoopRunner.GetTerminalTurnAsync(
                    pendingApproval.ApiKey,
                    resumeRequest,
                    async (conversationItem, callbackCancellationToken) =>
                    {
                        CaptureToolTraceItem(toolTrace, conversationItem);
                        AppendToolConversationTranscriptRow(conversationItem, surfaceKind);
                        if (onIntermediateConversationItemAsync != null)
                        {
                            await onIntermediateConversationItemAsync(conversationItem, callbackCancellationToken).ConfigureAwait(false);
                        }
                    },
                    cancellationToken).ConfigureAwait(false);

                // A second pause stores a new approval whose granted list starts empty, because
                // the first CreatePendingApprovalResult overload always passes an empty list.
                if (result.IsPaused)
                {
                    LogPaneToolWarmupDecisions(
                        PaneToolDefinitionWarmupCache.UpdateFromConversation(
                            toolDefinitionWarmupKey,
                            toolTrace,
                            result.AggregatePromptTokenCount ?? pendingApproval.PromptTokenCount ?? 0,
                            effectiveTokenEstimator));
                    API.SetLastPaneChatPromptSnapshot(
                        BuildPromptSnapshotWithResponse(
                            resumedPromptSnapshot,
                            result.RawResponseText,
                            result.Value,
                            renderedMarkdown: null,
                            outcomeLabel: "paused_for_approval",
                            toolTrace: toolTrace));
                    // The request is cloned again without messages; the conversation to resume
                    // comes from the paused result.
                    return CreatePendingApprovalResult(
                        pendingApproval.ApiKey,
                        pendingApproval.Provider,
                        CloneLoopRequest(resumeRequest, Array.Empty<AgentConversationItem>()),
                        toolDefinitionWarmupKey,
                        result);
                }

                // On this path failures show the loop's error message directly; the failure
                // presentation policy is not consulted.
                if (!result.IsSuccess)
                {
                    LogPaneToolWarmupDecisions(
                        PaneToolDefinitionWarmupCache.UpdateFromConversation(
                            toolDefinitionWarmupKey,
                            toolTrace,
                            result.AggregatePromptTokenCount ?? pendingApproval.PromptTokenCount ?? 0,
                            effectiveTokenEstimator));
                    API.SetLastPaneChatPromptSnapshot(
                        BuildPromptSnapshotWithResponse(
                            resumedPromptSnapshot,
                            result.RawResponseText,
                            result.Value,
                            renderedMarkdown: null,
                            outcomeLabel: "provider_failure",
                            toolTrace: toolTrace));
                    return CreateLoggedFailure(result.ErrorMessage ?? "The provider did not return a usable reply.",
                        details: result.RawResponseText,
                        surfaceKind: surfaceKind,
                        promptTokenCount: result.AggregatePromptTokenCount,
                        completionTokenCount: result.AggregateCompletionTokenCount,
                        totalTokenCount: result.AggregateTotalTokenCount);
                }

                AgentConversationItem interpreted = result.Value;
                string markdown = RenderAssistantMarkdown(interpreted);
                LogPaneToolWarmupDecisions(
                    PaneToolDefinitionWarmupCache.UpdateFromConversation(
                        toolDefinitionWarmupKey,
                        toolTrace,
                        result.AggregatePromptTokenCount ?? pendingApproval.PromptTokenCount ?? 0,
                        effectiveTokenEstimator));
                API.SetLastPaneChatPromptSnapshot(
                    BuildPromptSnapshotWithResponse(
                        resumedPromptSnapshot,
                        result.RawResponseText,
                        result.Value,
                        markdown,
                        outcomeLabel: "success",
                        toolTrace: toolTrace));
                // Mirrors the send path's success branch, with the user row id taken from the
                // stored conversation.
                AppendAssistantTranscriptRow(markdown, result.Value, result.RawResponseText, surfaceKind, result.AggregatePromptTokenCount, result.AggregateCompletionTokenCount, result.AggregateTotalTokenCount);
                TryPersistUserTurnMemorySummary(
                    FindLatestUserTranscriptEventId(pendingApproval.Conversation),
                    result.Value);
                TryPromoteCurrentConnectionToReady(
                    pendingApproval.Provider,
                    resumeRequest.Model,
                    pendingApproval.ApiKey,
                    currentSettings: null);

                return TaskPaneChatTurnResult.CreateSuccess(
                    markdown,
                    result.Value,
                    result.AggregatePromptTokenCount,
                    result.AggregateCompletionTokenCount,
                    result.AggregateTotalTokenCount);
            }
        }

        /// <summary>
        /// Asks the context service to fill its directory profile cache ahead of a send.
        /// </summary>
        public void WarmPromptContext()
        {
            outlookPromptContextService.WarmDirectoryProfileCache();
        }

        /// <summary>
        /// Clears the entry for the key SendMessageAsync would build from the same surface, handle
        /// and history; different inputs give a different key and leave that entry untouched.
        /// </summary>
        internal void ResetPaneToolDefinitionWarmup(TranscriptSurfaceKind surfaceKind, IntPtr paneWindowHandle, IReadOnlyList<AgentConversationItem> conversationHistory)
        {
            PaneToolDefinitionWarmupCache.Clear(BuildToolDefinitionWarmupKey(surfaceKind, paneWindowHandle, conversationHistory));
        }

        /// <summary>
        /// Gathers learnings, user facts, live Outlook text, the tool catalog and the definitions
        /// of tools the warmup cache still marks as preloaded under this key.
        /// </summary>
        private Task<PromptRuntimeContext> CreatePromptContextAsync(
            ProfileSettings profileSettings,
            CapturedOutlookPromptContext capturedContext,
            string toolDefinitionWarmupKey,
            bool enableProviderWebSearch,
            CancellationToken cancellationToken)
        {
            // A missing profile is treated as an empty one, so formatting below always gets an
            // object.
            profileSettings = profileSettings ?? new ProfileSettings();

            string learningCatalog = LearningCatalogFormatter.Format(profileSettings.Learnings);
            // The tool list depends on whether the captured item is an unsent draft;
            // SendMessageAsync makes the same call for AllowedToolNames, so the catalog and the
            // allowed tools match.
            IReadOnlyList<string> availableToolNames = PaneRuntimeToolCatalog.GetToolNames(capturedContext?.IsMailDraft == true);
            // Asks the cache which of the available tools still have warm turns under this key;
            // their full definitions go into the prompt.
            IReadOnlyList<PaneToolDefinitionWarmState> preloadedToolStates = PaneToolDefinitionWarmupCache.GetPreloadedToolStates(toolDefinitionWarmupKey, availableToolNames);
            List<string> preloadedToolNames = new List<string>(preloadedToolStates.Count);
            // Keeps only states with non-blank names, so the catalog and definition rendering get
            // real tool names.
            for (int index = 0; index < preloadedToolStates.Count; index++)
            {
                PaneToolDefinitionWarmState toolState = preloadedToolStates[index];
                if (!string.IsNullOrWhiteSpace(toolState?.ToolName))
                {
                    preloadedToolNames.Add(toolState.ToolName);
                }
            }
            LogPanePreloadedToolDefinitions(preloadedToolStates);
            API.Logger?.Info(
                "Built prompt runtime context. LocalHostEnvironmentLength={0}, LearningCatalogLength={1}, HasLiveOutlookContext={2}, ActiveMailDraftContext={3}, PreloadedToolDefinitions={4}.",
                localHostEnvironmentService.GetFormattedEnvironment()?.Length ?? 0,
                learningCatalog?.Length ?? 0,
                !string.IsNullOrWhiteSpace(capturedContext?.ContextText),
                capturedContext?.IsMailDraft == true,
                preloadedToolNames?.Count ?? 0);

            // The work above is synchronous; the Task wrapper only fits the awaited call site.
            return Task.FromResult(new PromptRuntimeContext
            {
                LocalHostEnvironment = localHostEnvironmentService.GetFormattedEnvironment(),
                UserFacts = ProfilePromptUserFactsFormatter.Format(profileSettings),
                OutlookContext = capturedContext?.ContextText,
                LearningCatalog = learningCatalog,
                AvailableTools = ToolPromptCatalog.RenderCatalog(availableToolNames, preloadedToolNames),
                LoadedToolDefinitions = preloadedToolNames == null || preloadedToolNames.Count == 0
                    ? null
                    : ToolPromptCatalog.RenderDefinitions(preloadedToolNames),
                AdditionalInstructions = BuildPaneChatAdditionalInstructions(
                    enableProviderWebSearch,
                    capturedContext)
            });
        }

        /// <summary>
        /// Fills the template's {WEB_SEARCH_INSTRUCTION} placeholder with an allow or deny
        /// sentence, then appends the draft-editing rule for unsent drafts and the scope rules for
        /// every turn.
        /// </summary>
        private string BuildPaneChatAdditionalInstructions(
            bool enableProviderWebSearch,
            CapturedOutlookPromptContext capturedContext)
        {
            string template = promptCatalog.GetPaneChatAdditionalInstructionsPrompt();
            string webSearchInstruction = enableProviderWebSearch
                ? "If the user asks for current or online information, you may use provider built-in web search."
                : "Do not claim you can browse the web, because provider built-in web search is disabled for this session.";
            // Empty unless the captured item is an unsent draft, so other turns carry no
            // draft-editing guidance.
            string mailDraftRule = capturedContext?.IsMailDraft == true
                ? Environment.NewLine + Environment.NewLine + "Current-turn compose rule: the current Outlook item is already an unsent mail draft. Treat words like reply, respond, expand, rewrite, shorten, improve, or say as instructions to edit that current draft. When the user says add, append, also include, keep the existing text, restore, or put it back, preserve the current draft wording and structure and treat the request as an in-place revision. Prefer replace_email_draft with one or more exact substitutions when that can add or restore the requested text without disturbing the rest of the draft. When the user refers to selected text, the cursor, the insertion point, or \"here\", prefer get_email_selection_context first if you need to inspect what is currently selected, then use replace_email_selection for the local write. replace_email_selection also handles insertion when the current selection is collapsed, so do not hunt for a separate insert tool. Short follow-ups about the greeting, closing, names, wording, tone, formatting, or selected text should be interpreted as applying to the current draft first, not as durable learning or another global task, unless the user clearly says they mean a future preference or a broader non-draft task. If the user asks to bold, italicize, underline, align, clear formatting, open Font, open Paragraph, or otherwise apply a native compose-formatting command to the active draft, prefer run_outlook_ui_command. Use run_csharp_script with WordDocument.Application.Selection instead of edit_email_draft, replace_email_draft, or replace_email_selection only when the request needs arbitrary values, unsupported formatting, selection inspection, or direct Word-editor manipulation. Do not create another reply, reply-all, or forward draft unless the user explicitly asks for a separate fresh draft window and that tool is listed in Available Tools." : string.Empty;
            // Begins with two newlines so it stays a separate paragraph after the template or the
            // draft rule.
            string currentTurnScopeRule = Environment.NewLine + Environment.NewLine + "Current-turn scope rule: searches, search result browsing, common-knowledge questions, and other turns that are not directly about the current message are global turns, not item turns, unless the user explicitly ties the request to this message or another specific item." + Environment.NewLine + "Current-turn search refinement rule: after a successful search_emails or show_email_search turn, a short follow-up such as 'make it John C. Smith' or 'only unread' usually means refine and rerun that search, not edit a draft or mutate the selected message.";

            // Trim removes the leading blank lines left when the template text comes out empty.
            return (template.Replace("{WEB_SEARCH_INSTRUCTION}", webSearchInstruction) + mailDraftRule + currentTurnScopeRule).Trim();
        }

        /// <summary>
        /// Copies every field except OutlookContext, so the runtime developer message repeats the
        /// prompt context without the live item text.
        /// </summary>
        private static PromptRuntimeContext CreatePaneRuntimeConversationContext(
            PromptRuntimeContext promptContext)
        {
            if (promptContext == null)
            {
                return null;
            }

            return new PromptRuntimeContext
            {
                LocalHostEnvironment = promptContext.LocalHostEnvironment,
                UserFacts = promptContext.UserFacts,
                WritingPreferences = promptContext.WritingPreferences,
                Memory = promptContext.Memory,
                LearningCatalog = promptContext.LearningCatalog,
                DurableLearnings = promptContext.DurableLearnings,
                AvailableTools = promptContext.AvailableTools,
                LoadedToolDefinitions = promptContext.LoadedToolDefinitions,
                ScriptContract = promptContext.ScriptContract,
                AdditionalInstructions = promptContext.AdditionalInstructions
            };
        }

        /// <summary>
        /// Returns an array with a developer message first. Example: three messages and a non-blank
        /// instruction give four items with the instruction at index 0; a blank instruction returns
        /// the three unchanged.
        /// </summary>
        private static AgentConversationItem[] PrependDeveloperMessage(
            IReadOnlyList<AgentConversationItem> messages,
            string developerInstruction)
        {
            // An existing array is reused as is and other lists are copied with ToArray; null
            // becomes an empty array.
            AgentConversationItem[] baseMessages = messages == null
                ? Array.Empty<AgentConversationItem>()
                : messages as AgentConversationItem[] ?? messages.ToArray();
            if (string.IsNullOrWhiteSpace(developerInstruction))
            {
                return baseMessages;
            }

            var prefixed = new AgentConversationItem[baseMessages.Length + 1];
            prefixed[0] = new AgentConversationItem
            {
                Kind = AgentConversationItemKind.DeveloperMessage,
                UserHiddenInstruction = developerInstruction
            };
            for (int index = 0; index < baseMessages.Length; index++)
            {
                prefixed[index + 1] = baseMessages[index];
            }

            return prefixed;
        }

        /// <summary>
        /// One log line per warmup decision; MaxWarmTurns is logged as the fixed value 100 rather
        /// than read from the decision.
        /// </summary>
        private void LogPaneToolWarmupDecisions(IReadOnlyList<PaneToolDefinitionWarmDecision> decisions)
        {
            if (decisions == null || decisions.Count == 0)
            {
                return;
            }

            for (int index = 0; index < decisions.Count; index++)
            {
                PaneToolDefinitionWarmDecision decision = decisions[index];
                API.Logger?.Info(
                    "Pane tool-definition warmup decision. Tool={0}, PromptTokens={1}, DefinitionTokens={2}, WarmTurns={3}, WasCapped={4}, MaxWarmTurns={5}.",
                    decision?.ToolName ?? "<null>",
                    decision?.PromptTokenCount ?? 0,
                    decision?.DefinitionTokenCount ?? 0,
                    decision?.ComputedWarmTurnCount ?? 0,
                    decision?.WasCapped ?? false,
                    100);
            }
        }

        /// <summary>
        /// One log line per preloaded tool, showing its remaining warm turns before and after this
        /// use.
        /// </summary>
        private void LogPanePreloadedToolDefinitions(IReadOnlyList<PaneToolDefinitionWarmState> states)
        {
            if (states == null || states.Count == 0)
            {
                return;
            }

            for (int index = 0; index < states.Count; index++)
            {
                PaneToolDefinitionWarmState state = states[index];
                API.Logger?.Info(
                    "Pane tool definition preloaded into prompt. Tool={0}, RemainingTurnsBeforeUse={1}, RemainingTurnsAfterUse={2}.",
                    state?.ToolName ?? "<null>",
                    state?.RemainingTurnsBeforeUse ?? 0,
                    state?.RemainingTurnsAfterUse ?? 0);
            }
        }

        /// <summary>
        /// Writes a hidden context row only when the context JSON differs, by ordinal comparison,
        /// from the latest context row for this surface and window, so repeated sends on an
        /// unchanged item add no rows.
        /// </summary>
        private void AppendContextUpdateIfChanged(TranscriptSurfaceKind surfaceKind, CapturedOutlookPromptContext capturedContext)
        {
            // Without captured text no row is written and the previous context row remains the
            // latest.
            if (capturedContext == null || string.IsNullOrWhiteSpace(capturedContext.ContextText))
            {
                return;
            }

            TranscriptEventRecord latestRecord = transcriptEventRepository.FindLatestContextUpdate(surfaceKind, capturedContext.WindowHandle);
            if (latestRecord != null &&
                string.Equals(latestRecord.OutlookContextJson, capturedContext.ContextJson, StringComparison.Ordinal))
            {
                return;
            }

            // Sender, subject and context are joined with spaces even when parts are missing, so a
            // missing sender leaves a leading space in FtsText.
            var record = new TranscriptEventRecord
            {
                EventKind = TranscriptEventKind.ContextUpdate,
                Visibility = "Hidden",
                SurfaceKind = surfaceKind,
                WindowHandle = capturedContext.WindowHandle,
                ItemIdentityKey = capturedContext.ItemIdentityKey,
                ItemEntryId = capturedContext.ItemEntryId,
                Subject = capturedContext.Subject,
                SenderDisplayName = capturedContext.SenderDisplayName,
                DisplayText = string.IsNullOrWhiteSpace(capturedContext.Subject)
                    ? "Outlook context updated"
                    : "Outlook context updated: " + capturedContext.Subject.Trim(),
                ContentText = capturedContext.ContextText,
                OutlookContextJson = capturedContext.ContextJson,
                FtsText = (capturedContext.SenderDisplayName ?? string.Empty) + " "
                          + (capturedContext.Subject ?? string.Empty) + " "
                          + (capturedContext.ContextText ?? string.Empty)
            };

            AppendTranscriptRecord(record);
        }

        /// <summary>
        /// Maps the provider to its client; unlisted values fall through to the OpenAI client.
        /// </summary>
        private IProviderTextClient CreateProviderTextClient(ConnectionProvider provider)
        {
            API.Logger?.Info("Creating pane chat provider text client. Provider={0}.", provider);

            switch (provider)
            {
                case ConnectionProvider.OpenAiCodexLocal:
                    return new CodexCliTextClient();
                case ConnectionProvider.Anthropic:
                    return new AnthropicMessagesClient(jsonTransport);
                case ConnectionProvider.Gemini:
                    return new GeminiGenerateContentClient(jsonTransport);
                case ConnectionProvider.Qwen:
                    return new QwenResponsesClient(jsonTransport);
                case ConnectionProvider.OpenAI:
                default:
                    return new OpenAiResponsesClient(jsonTransport);
            }
        }

        /// <summary>
        /// OpenAI and the local Codex provider get an estimator built with the "cl100k_base"
        /// encoding name; every other provider shares the injected estimator.
        /// </summary>
        private PromptTokenEstimator CreateTokenEstimator(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAI:
                case ConnectionProvider.OpenAiCodexLocal:
                    return new PromptTokenEstimator("cl100k_base");
                case ConnectionProvider.Anthropic:
                case ConnectionProvider.Gemini:
                case ConnectionProvider.Qwen:
                default:
                    return promptTokenEstimator;
            }
        }

        /// <summary>
        /// Marks the configuration validated only when the settings still match the provider, model
        /// and key that served the turn. Any exception is logged and swallowed, so a successful
        /// reply is never turned into a failure here.
        /// </summary>
        private void TryPromoteCurrentConnectionToReady(
            ConnectionProvider usedProvider,
            string usedModel,
            string usedApiKey,
            ConnectionSettings currentSettings)
        {
            try
            {
                // Null settings means reload from the database, as the resume path does.
                ConnectionSettings settings = currentSettings;
                if (settings == null)
                {
                    if (string.IsNullOrWhiteSpace(API.DatabasePath))
                    {
                        return;
                    }

                    settings = ConnectionSettingsStore.Load(API.DatabasePath);
                }

                // Keys are compared through their fingerprints, case-insensitively; a changed
                // provider, model or key leaves the stored state as it is.
                if (settings == null ||
                    settings.CurrentProvider != usedProvider ||
                    !string.Equals(settings.GetModel(usedProvider), usedModel, StringComparison.Ordinal) ||
                    !string.Equals(
                        ConnectionStateEvaluator.ComputeApiKeyFingerprint(settings.GetApiKey(usedProvider)),
                        ConnectionStateEvaluator.ComputeApiKeyFingerprint(usedApiKey),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // A false return stops before the log and the refresh.
                if (!ConnectionValidationStateStore.MarkCurrentConfigurationValidated(API.DatabasePath, settings))
                {
                    return;
                }

                API.Logger?.Info(
                    "Marked the current connection as validated after a successful pane chat turn. Provider={0}, Model={1}.",
                    usedProvider,
                    string.IsNullOrWhiteSpace(usedModel) ? "<null>" : usedModel);
                // Runs only after the validated state was stored, so the pane's connection state
                // is refreshed only when it changed.
                API.RefreshConnectionState();
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Failed to promote the current connection to Ready after a successful pane chat turn.");
            }
        }

        /// <summary>
        /// Only assistant responses with a turn kind are rendered; anything else yields a fixed
        /// notice instead of an exception.
        /// </summary>
        internal static string RenderAssistantMarkdown(AgentConversationItem assistantTurn)
        {
            if (assistantTurn == null ||
                assistantTurn.Kind != AgentConversationItemKind.AssistantResponse ||
                !assistantTurn.AssistantKind.HasValue)
            {
                return "I received an unsupported assistant reply shape.";
            }

            return ConversationMarkdownRenderer.RenderConversationItemMarkdown(assistantTurn, includeSuggestedActions: true);
        }

        /// <summary>
        /// A user turn carrying only the visible text, as typed in the composer.
        /// </summary>
        internal static AgentConversationItem BuildUserConversationItem(string userText)
        {
            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.UserMessage,
                VisibleText = userText
            };
        }

        /// <summary>
        /// A user turn the host writes on the user's behalf, such as the outcome of an approved
        /// step; it has the same shape as a typed one.
        /// </summary>
        internal static AgentConversationItem BuildSyntheticUserConversationItem(string text)
        {
            return BuildUserConversationItem(text);
        }

        /// <summary>
        /// The transcript payload of a conversation item, as the transcript stores it.
        /// </summary>
        internal string BuildConversationContentJson(AgentConversationItem conversationItem)
        {
            return SerializeConversationPayload(conversationItem);
        }

        /// <summary>
        /// The latest Outlook context row written for an Explorer pane (any window), as a list of
        /// at most one row.
        /// </summary>
        internal IReadOnlyList<TranscriptEventRecord> GetLatestExplorerPreviewRows()
        {
            TranscriptEventRecord latest = transcriptEventRepository.FindLatestContextUpdate(TranscriptSurfaceKind.Explorer, null);
            return latest == null ? Array.Empty<TranscriptEventRecord>() : new[] { latest };
        }

        /// <summary>
        /// Same renderer call as RenderAssistantMarkdown but without its shape check, so tool items
        /// and other kinds render too.
        /// </summary>
        internal static string RenderConversationItemMarkdown(AgentConversationItem conversationItem)
        {
            return ConversationMarkdownRenderer.RenderConversationItemMarkdown(conversationItem, includeSuggestedActions: true);
        }

        internal static bool IsStatusConversationItem(AgentConversationItem conversationItem)
        {
            return ConversationMarkdownRenderer.IsStatusConversationItem(conversationItem);
        }

        /// <summary>
        /// Returns a new user-message item with trimmed text and blank parts set to null, or null
        /// when both parts are blank; the input's transcript id is not copied. Example: "  hi "
        /// with a hidden instruction of spaces gives VisibleText "hi" and no hidden instruction.
        /// </summary>
        private static AgentConversationItem NormalizeUserTurn(AgentConversationItem userTurn)
        {
            if (userTurn == null)
            {
                return null;
            }

            string visibleText = string.IsNullOrWhiteSpace(userTurn.VisibleText)
                ? null
                : userTurn.VisibleText.Trim();
            string hiddenInstruction = string.IsNullOrWhiteSpace(userTurn.UserHiddenInstruction)
                ? null
                : userTurn.UserHiddenInstruction.Trim();

            if (string.IsNullOrWhiteSpace(visibleText) && string.IsNullOrWhiteSpace(hiddenInstruction))
            {
                return null;
            }

            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.UserMessage,
                VisibleText = visibleText,
                UserHiddenInstruction = hiddenInstruction
            };
        }

        /// <summary>
        /// Other surfaces take the latest rows up to the scan limit. Explorer and Inspector combine
        /// the latest context row for the window with the rows whose ids appear in the prior
        /// conversation, without duplicates, sorted by id.
        /// </summary>
        private IReadOnlyList<TranscriptEventRecord> LoadPromptConversationRecords(TranscriptSurfaceKind surfaceKind, long? windowHandle, IReadOnlyList<AgentConversationItem> priorConversation)
        {
            if (surfaceKind != TranscriptSurfaceKind.Explorer && surfaceKind != TranscriptSurfaceKind.Inspector)
            {
                return transcriptEventRepository.ListRecentPromptConversation(surfaceKind, PromptTranscriptScanLimit);
            }

            var records = new List<TranscriptEventRecord>();
            TranscriptEventRecord latestContextUpdate = transcriptEventRepository.FindLatestContextUpdate(surfaceKind, windowHandle);
            if (latestContextUpdate != null)
            {
                records.Add(latestContextUpdate);
            }

            // Items never written to the transcript have no id and contribute nothing, so they are
            // absent from the prompt on these surfaces.
            var conversationRecordIds = ExtractTranscriptEventIds(priorConversation);

            if (conversationRecordIds.Count > 0)
            {
                IReadOnlyList<TranscriptEventRecord> conversationRecords = transcriptEventRepository.ReadByIds(conversationRecordIds);
                for (int index = 0; index < conversationRecords.Count; index++)
                {
                    TranscriptEventRecord record = conversationRecords[index];
                    // Skips null rows and a row already in the list, such as the context row when
                    // the conversation also references it.
                    if (record != null && !records.Any(existing => existing.TranscriptEventId == record.TranscriptEventId))
                    {
                        records.Add(record);
                    }
                }
            }

            // Sorting by id places the context row among the messages by its id; since it is
            // written before the user row of its turn, it precedes that message.
            records.Sort(delegate(TranscriptEventRecord left, TranscriptEventRecord right)
            {
                return left.TranscriptEventId.CompareTo(right.TranscriptEventId);
            });

            return records;
        }

        /// <summary>
        /// Keeps each id once, in first-seen order; null items and items without ids are skipped,
        /// and a null list gives an empty one.
        /// </summary>
        private static List<long> ExtractTranscriptEventIds(IReadOnlyList<AgentConversationItem> conversationItems)
        {
            var transcriptEventIds = new List<long>();
            if (conversationItems == null)
            {
                return transcriptEventIds;
            }

            for (int index = 0; index < conversationItems.Count; index++)
            {
                AgentConversationItem conversationItem = conversationItems[index];
                if (conversationItem != null &&
                    conversationItem.TranscriptEventId.HasValue &&
                    !transcriptEventIds.Contains(conversationItem.TranscriptEventId.Value))
                {
                    transcriptEventIds.Add(conversationItem.TranscriptEventId.Value);
                }
            }

            return transcriptEventIds;
        }

        /// <summary>
        /// The user row's payload is the trimmed hidden instruction, or null for a plain typed
        /// message.
        /// </summary>
        private static string SerializeUserPayload(AgentConversationItem userTurn)
        {
            if (!string.IsNullOrWhiteSpace(userTurn?.UserHiddenInstruction))
            {
                return userTurn.UserHiddenInstruction.Trim();
            }

            return null;
        }

        /// <summary>
        /// Rounds down before formatting, so the text changes at most once per ten minutes: 14:37
        /// becomes 14:30, followed by the offset such as +02:00.
        /// </summary>
        private static string BuildCurrentLocalTimeText(DateTimeOffset now)
        {
            return RoundDownToNearestTenMinutes(now).ToString("yyyy-MM-dd HH:mm zzz");
        }

        /// <summary>
        /// Plain-text record of the request for diagnostics: header fields, then the system prompt,
        /// then the message list formatted for display under a User Prompt heading.
        /// </summary>
        private string BuildPromptSnapshot(
            ConnectionProvider provider,
            string model,
            bool enableWebSearch,
            int maxTokens,
            string systemPrompt,
            IReadOnlyList<AgentConversationItem> messages)
        {
            string conversation = conversationFormatter.FormatForDisplay(messages ?? Array.Empty<AgentConversationItem>());
            var builder = new StringBuilder();
            builder.AppendLine("Provider: " + provider.ToString());
            builder.AppendLine("Model: " + (string.IsNullOrWhiteSpace(model) ? "<null>" : model));
            builder.AppendLine("EnableWebSearch: " + enableWebSearch.ToString());
            builder.AppendLine("MaxTokens: " + maxTokens.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine();
            builder.AppendLine("=== System Prompt ===");
            builder.AppendLine(systemPrompt ?? string.Empty);
            builder.AppendLine();
            builder.AppendLine("=== User Prompt ===");
            builder.Append(conversation ?? string.Empty);
            // TrimEnd drops trailing newlines so the response and exception variants can append
            // their sections with a known gap.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Appends, in order, the tool trace, the outcome label, the raw response when present, and
        /// the parsed turn's kind with its rendered markdown when present; a blank label prints
        /// &lt;unknown&gt;.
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

                if (!string.IsNullOrWhiteSpace(renderedMarkdown))
                {
                    builder.AppendLine();
                    builder.AppendLine("Rendered Markdown:");
                    builder.AppendLine(renderedMarkdown);
                }
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Same layout as the response variant, with the outcome fixed to exception and the full
        /// exception text, stack included.
        /// </summary>
        private static string BuildPromptSnapshotWithException(
            string promptSnapshot,
            Exception exception,
            IReadOnlyList<AgentConversationItem> toolTrace)
        {
            var builder = new StringBuilder();
            builder.Append(string.IsNullOrWhiteSpace(promptSnapshot) ? string.Empty : promptSnapshot.TrimEnd());
            AppendToolTraceSection(builder, toolTrace);
            builder.AppendLine();
            builder.AppendLine();
            builder.AppendLine("=== Outcome ===");
            builder.AppendLine("exception");

            if (exception != null)
            {
                builder.AppendLine();
                builder.AppendLine("=== Exception ===");
                builder.AppendLine(exception.ToString());
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Adds nothing for a missing or empty trace, so snapshots of turns without tools have no
        /// Tool Trace heading.
        /// </summary>
        private static void AppendToolTraceSection(StringBuilder builder, IReadOnlyList<AgentConversationItem> toolTrace)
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
                AgentConversationItem conversationItem = toolTrace[index];
                AppendToolTraceItem(builder, conversationItem);
            }
        }

        /// <summary>
        /// Writes one line per tool request or result and ignores other kinds. Example: - result
        /// search_emails [c1]: success, summary="3 found".
        /// </summary>
        private static void AppendToolTraceItem(StringBuilder builder, AgentConversationItem conversationItem)
        {
            if (builder == null || conversationItem == null)
            {
                return;
            }

            if (conversationItem.Kind == AgentConversationItemKind.AssistantResponse &&
                conversationItem.AssistantKind == AgentTurnKind.ToolCalls)
            {
                IReadOnlyList<AgentToolCall> toolCalls = conversationItem.ToolCalls ?? Array.Empty<AgentToolCall>();
                for (int index = 0; index < toolCalls.Count; index++)
                {
                    AgentToolCall toolCall = toolCalls[index];
                    if (toolCall == null)
                    {
                        continue;
                    }

                    builder.Append("- request ").Append(toolCall.Tool ?? "<unknown>");
                    if (!string.IsNullOrWhiteSpace(toolCall.CallId))
                    {
                        builder.Append(" [").Append(toolCall.CallId.Trim()).Append(']');
                    }

                    AppendCompactSnapshotField(builder, toolCall.DisplayText, "display");
                    AppendCompactSnapshotField(builder, toolCall.Purpose, "purpose");
                    if (toolCall.Arguments != null)
                    {
                        // Arguments are written as single-line JSON before being compacted.
                        AppendCompactSnapshotField(builder, toolCall.Arguments.ToString(Newtonsoft.Json.Formatting.None), "args");
                    }

                    builder.AppendLine();
                }

                return;
            }

            if (conversationItem.Kind != AgentConversationItemKind.ToolResults)
            {
                return;
            }

            IReadOnlyList<AgentToolResult> toolResults = conversationItem.ToolResults ?? Array.Empty<AgentToolResult>();
            for (int index = 0; index < toolResults.Count; index++)
            {
                AgentToolResult toolResult = toolResults[index];
                if (toolResult == null)
                {
                    continue;
                }

                builder.Append("- result ").Append(toolResult.Tool ?? "<unknown>");
                if (!string.IsNullOrWhiteSpace(toolResult.CallId))
                {
                    builder.Append(" [").Append(toolResult.CallId.Trim()).Append(']');
                }

                builder.Append(": ").Append(toolResult.Success ? "success" : "failure");
                AppendCompactSnapshotField(builder, toolResult.ResultSummary, "summary");
                AppendCompactSnapshotField(builder, toolResult.OutputText, "output");
                builder.AppendLine();
            }
        }

        /// <summary>
        /// Blank values add nothing; others are compacted to at most 240 characters and wrapped in
        /// double quotes.
        /// </summary>
        private static void AppendCompactSnapshotField(StringBuilder builder, string value, string label)
        {
            if (builder == null || string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            builder.Append(", ")
                .Append(label)
                .Append('=')
                .Append('"')
                .Append(CompactSnapshotText(value, 240))
                .Append('"');
        }

        /// <summary>
        /// Collapses each whitespace run, newlines included, to one space, turns double quotes into
        /// single quotes so the quoted field stays delimited, trims, and cuts long text with an
        /// ellipsis. Example: 300 compacted characters with a limit of 240 give the first 237 plus
        /// "...", 240 in all.
        /// </summary>
        private static string CompactSnapshotText(string text, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            StringBuilder normalized = new StringBuilder(text.Length);
            bool previousWasWhitespace = false;
            for (int index = 0; index < text.Length; index++)
            {
                char ch = text[index];
                if (char.IsWhiteSpace(ch))
                {
                    if (!previousWasWhitespace)
                    {
                        normalized.Append(' ');
                        previousWasWhitespace = true;
                    }

                    continue;
                }

                normalized.Append(ch == '"' ? '\'' : ch);
                previousWasWhitespace = false;
            }

            string compacted = normalized.ToString().Trim();
            if (compacted.Length <= maxLength)
            {
                return compacted;
            }

            // Math.Max keeps a limit below 3 from giving a negative length; such a limit returns
            // only "...".
            return compacted.Substring(0, Math.Max(0, maxLength - 3)) + "...";
        }

        /// <summary>
        /// Keeps only tool-call turns and tool results, so answers, questions and errors never
        /// appear in the trace.
        /// </summary>
        private static void CaptureToolTraceItem(List<AgentConversationItem> toolTrace, AgentConversationItem conversationItem)
        {
            if (toolTrace == null || conversationItem == null)
            {
                return;
            }

            if ((conversationItem.Kind == AgentConversationItemKind.AssistantResponse &&
                 conversationItem.AssistantKind == AgentTurnKind.ToolCalls) ||
                conversationItem.Kind == AgentConversationItemKind.ToolResults)
            {
                toolTrace.Add(conversationItem);
            }
        }

        /// <summary>
        /// Subtracts the remainder of the ticks modulo ten minutes and keeps the original offset.
        /// Ticks counts the local clock time, so the cuts fall on the local :00, :10, :20 and so
        /// on.
        /// </summary>
        private static DateTimeOffset RoundDownToNearestTenMinutes(DateTimeOffset value)
        {
            return new DateTimeOffset(value.Ticks - (value.Ticks % TimeSpan.FromMinutes(10d).Ticks), value.Offset);
        }

        /// <summary>
        /// Writes the assistant's summary of the user turn onto the user row. It writes when a
        /// summary exists, when the scope is Global, or when a scope is given without a summary;
        /// with neither summary nor scope it writes nothing. Ids of 0 or below, as on a suppressed
        /// user row, are ignored.
        /// </summary>
        private void TryPersistUserTurnMemorySummary(long? transcriptEventId, AgentConversationItem assistantTurn)
        {
            if (!transcriptEventId.HasValue || transcriptEventId.Value <= 0 || assistantTurn == null)
            {
                return;
            }

            AgentTurnScope normalizedTurnScope = NormalizePersistedTurnScope(assistantTurn.TurnScope);
            bool hasSummary = !string.IsNullOrWhiteSpace(assistantTurn.UserTurnSummary);
            // Example: scope Item without a summary writes a null summary with Item; Global with a
            // summary writes that summary with Global; no scope but a summary writes it with Item.
            bool shouldClearExisting = normalizedTurnScope == AgentTurnScope.Global ||
                                       (assistantTurn.TurnScope.HasValue && !hasSummary);
            if (!hasSummary && !shouldClearExisting)
            {
                return;
            }

            transcriptEventRepository.SetMemorySummaryText(
                transcriptEventId.Value,
                assistantTurn.UserTurnSummary,
                normalizedTurnScope);
        }

        /// <summary>
        /// Walks backwards and returns the id of the newest user message that has one; newer user
        /// messages without an id are passed over.
        /// </summary>
        private static long? FindLatestUserTranscriptEventId(IReadOnlyList<AgentConversationItem> conversation)
        {
            if (conversation == null)
            {
                return null;
            }

            for (int index = conversation.Count - 1; index >= 0; index--)
            {
                AgentConversationItem conversationItem = conversation[index];
                if (conversationItem == null || conversationItem.Kind != AgentConversationItemKind.UserMessage)
                {
                    continue;
                }

                if (conversationItem.TranscriptEventId.HasValue)
                {
                    return conversationItem.TranscriptEventId.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Unpacks a paused loop result for the full overload. The granted list starts empty, as
        /// for the first approval of a chain, and a pause without an approval request becomes a
        /// plain failure.
        /// </summary>
        private static TaskPaneChatTurnResult CreatePendingApprovalResult(
            string apiKey,
            ConnectionProvider provider,
            AgentLoopRequest request,
            string toolDefinitionWarmupKey,
            StructuredResponseResult<AgentConversationItem> result)
        {
            AgentToolApprovalRequest approvalRequest = result?.PauseInfo?.ApprovalRequest;
            if (approvalRequest == null)
            {
                return TaskPaneChatTurnResult.CreateFailure("The tool loop paused for approval, but no approval request was supplied.");
            }

            return CreatePendingApprovalResult(
                apiKey,
                provider,
                CloneLoopRequest(request, Array.Empty<AgentConversationItem>()),
                result.Conversation ?? Array.Empty<AgentConversationItem>(),
                result.PauseInfo.PendingToolCalls ?? Array.Empty<AgentToolCall>(),
                result.PauseInfo.PendingTerminalAssistantTurn,
                Array.Empty<string>(),
                approvalRequest,
                result.RawResponseText,
                result.AggregatePromptTokenCount,
                result.AggregateCompletionTokenCount,
                result.AggregateTotalTokenCount,
                toolDefinitionWarmupKey);
        }

        /// <summary>
        /// Packs everything needed to resume into PendingScriptToolApproval: key, provider, a
        /// message-free copy of the request, the conversation, the deferred calls, any terminal
        /// reply, granted kinds, token counts and warmup key. It returns that state with the
        /// approval item the pane shows.
        /// </summary>
        private static TaskPaneChatTurnResult CreatePendingApprovalResult(
            string apiKey,
            ConnectionProvider provider,
            AgentLoopRequest request,
            IReadOnlyList<AgentConversationItem> conversation,
            IReadOnlyList<AgentToolCall> pendingToolCalls,
            AgentConversationItem pendingTerminalAssistantTurn,
            IReadOnlyList<string> grantedActionKinds,
            AgentToolApprovalRequest approvalRequest,
            string rawResponseText,
            int? promptTokenCount,
            int? completionTokenCount,
            int? totalTokenCount,
            string toolDefinitionWarmupKey)
        {
            // The approval item and the stored state share the approval id, which also seeds the
            // approve and cancel action ids the pane sends back.
            AgentConversationItem approvalConversationItem = BuildApprovalConversationItem(approvalRequest);
            var pendingApproval = new PendingScriptToolApproval
            {
                ApprovalId = approvalRequest.ApprovalId,
                ApiKey = apiKey,
                Provider = provider,
                Request = CloneLoopRequest(request, Array.Empty<AgentConversationItem>()),
                Conversation = conversation ?? Array.Empty<AgentConversationItem>(),
                PendingToolCalls = pendingToolCalls ?? Array.Empty<AgentToolCall>(),
                PendingTerminalAssistantTurn = pendingTerminalAssistantTurn,
                ApprovalConversationItem = approvalConversationItem,
                RequestedActionKind = approvalRequest.ActionKind,
                GrantedActionKinds = grantedActionKinds ?? Array.Empty<string>(),
                RawResponseText = rawResponseText,
                PromptTokenCount = promptTokenCount,
                CompletionTokenCount = completionTokenCount,
                TotalTokenCount = totalTokenCount,
                ToolDefinitionWarmupKey = toolDefinitionWarmupKey
            };

            return TaskPaneChatTurnResult.CreatePendingApproval(
                approvalConversationItem,
                pendingApproval,
                promptTokenCount,
                completionTokenCount,
                totalTokenCount);
        }

        /// <summary>
        /// Presents the approval as a final answer with two suggested actions, approve and cancel,
        /// whose ids come from the approval id; blank labels fall back to localized defaults.
        /// </summary>
        private static AgentConversationItem BuildApprovalConversationItem(AgentToolApprovalRequest approvalRequest)
        {
            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.AssistantResponse,
                AssistantKind = AgentTurnKind.FinalAnswer,
                VisibleText = approvalRequest.PromptMarkdown,
                PaneFooterHtml = approvalRequest.PromptFooterHtml,
                SuggestedActions = new[]
                {
                    new AgentSuggestedAction
                    {
                        Id = PendingScriptToolApproval.CreateApproveActionId(approvalRequest.ApprovalId),
                        Label = string.IsNullOrWhiteSpace(approvalRequest.ApproveActionLabel)
                            ? API.GetLocalizedString("Pane.Approval.ApproveOnce")
                            : approvalRequest.ApproveActionLabel
                    },
                    new AgentSuggestedAction
                    {
                        Id = PendingScriptToolApproval.CreateCancelActionId(approvalRequest.ApprovalId),
                        Label = string.IsNullOrWhiteSpace(approvalRequest.CancelActionLabel)
                            ? API.GetLocalizedString("Options.Button.Cancel")
                            : approvalRequest.CancelActionLabel
                    }
                }
            };
        }

        /// <summary>
        /// True when at least one non-null result reports failure; a null list or null entries
        /// count as no failure.
        /// </summary>
        private static bool HasToolFailures(IReadOnlyList<AgentToolResult> toolResults)
        {
            if (toolResults == null)
            {
                return false;
            }

            for (int i = 0; i < toolResults.Count; i++)
            {
                if (toolResults[i] != null && !toolResults[i].Success)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the developer message that tells the model its terminal reply was not finalized,
        /// restates the reply format and lists each failed call.
        /// </summary>
        private static AgentConversationItem CreateTerminalToolFailureRepairTurn(
            AgentConversationItem assistantTurn,
            IReadOnlyList<AgentToolResult> toolResults)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Your previous reply already chose a terminal branch and included inline tool calls.");
            builder.AppendLine("One or more of those tool calls failed, so the previous terminal reply was not finalized.");
            builder.AppendLine("Review the tool results and decide the next step.");
            builder.AppendLine("- If the failure looks repairable and the tool is still available, return corrected tool_calls.");
            builder.AppendLine("- Otherwise return a new final_answer, ask_user, or error that matches the actual outcome.");
            builder.AppendLine("- Return exactly one valid JSON object.");
            builder.AppendLine("- If you need both terminal text and more tool work, include tool_calls inside that same JSON object.");
            builder.AppendLine();
            builder.AppendLine("Failed tool summaries:");
            AppendFailedToolSummaries(builder, toolResults);

            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.DeveloperMessage,
                UserHiddenInstruction = builder.ToString().TrimEnd()
            };
        }

        /// <summary>
        /// One line per failed result. Example: - Tool `search_emails` (call_id `c2`): Tool
        /// execution failed. A blank summary prints that default sentence.
        /// </summary>
        private static void AppendFailedToolSummaries(StringBuilder builder, IReadOnlyList<AgentToolResult> toolResults)
        {
            if (builder == null || toolResults == null)
            {
                return;
            }

            for (int index = 0; index < toolResults.Count; index++)
            {
                AgentToolResult toolResult = toolResults[index];
                if (toolResult == null || toolResult.Success)
                {
                    continue;
                }

                builder.Append("- Tool `");
                builder.Append(toolResult.Tool ?? string.Empty);
                builder.Append("`");
                if (!string.IsNullOrWhiteSpace(toolResult.CallId))
                {
                    builder.Append(" (call_id `");
                    builder.Append(toolResult.CallId);
                    builder.Append("`)");
                }

                builder.Append(": ");
                builder.AppendLine(string.IsNullOrWhiteSpace(toolResult.ResultSummary)
                    ? "Tool execution failed."
                    : toolResult.ResultSummary);
            }
        }

        /// <summary>
        /// Only an executor that also plans approvals can ask for one up front; the first call that
        /// needs approval decides the returned request, and the rest are not checked.
        /// </summary>
        private AgentToolApprovalRequest TryGetPreExecutionApprovalRequest(IReadOnlyList<AgentToolCall> toolCalls)
        {
            IAgentToolApprovalPlanner approvalPlanner = toolExecutor as IAgentToolApprovalPlanner;
            if (approvalPlanner == null || toolCalls == null)
            {
                return null;
            }

            for (int index = 0; index < toolCalls.Count; index++)
            {
                AgentToolApprovalRequest approvalRequest = approvalPlanner.GetPreExecutionApprovalRequest(toolCalls[index]);
                if (approvalRequest != null)
                {
                    return approvalRequest;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a new mutable list so the caller can add the newly approved kind; names that do
        /// not parse are skipped.
        /// </summary>
        private static List<PermissionActionKind> ParseGrantedActionKinds(IReadOnlyList<string> grantedActionKinds)
        {
            var parsed = new List<PermissionActionKind>();
            if (grantedActionKinds == null)
            {
                return parsed;
            }

            for (int index = 0; index < grantedActionKinds.Count; index++)
            {
                PermissionActionKind approvedActionKind;
                if (TryParseApprovalActionKind(grantedActionKinds[index], out approvedActionKind))
                {
                    parsed.Add(approvedActionKind);
                }
            }

            return parsed;
        }

        /// <summary>
        /// Names must match case exactly; Enum.TryParse also accepts numeric strings, and a null
        /// string returns false.
        /// </summary>
        private static bool TryParseApprovalActionKind(string actionKindText, out PermissionActionKind actionKind)
        {
            return Enum.TryParse(actionKindText, ignoreCase: false, out actionKind);
        }

        /// <summary>
        /// Runs the deferred calls after applying the draft-grounding policy. A batch-capable
        /// executor gets all runnable calls at once; otherwise they run one by one inside an
        /// optional batch scope. When draft calls were blocked, results are merged back against the
        /// original call list.
        /// </summary>
        private async Task<IReadOnlyList<AgentToolResult>> ExecuteToolBatchAsync(
            IReadOnlyList<AgentToolCall> toolCalls,
            bool hasPriorGroundingSearchResult,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            var results = new List<AgentToolResult>();
            if (toolCalls == null || toolCalls.Count == 0)
            {
                return results;
            }

            // A null context is replaced by the shared empty context, so executors always receive
            // an object.
            executionContext = executionContext ?? AgentToolExecutionContext.Empty;
            bool blockedDraftCreation = DraftGroundingToolBatchPolicy.ShouldBlockDraftCreation(
                toolCalls,
                hasPriorGroundingSearchResult);
            if (blockedDraftCreation)
            {
                API.Logger?.Warn("Deferred pane tool batch requested reply/forward draft creation before required grounding search results were available. Blocking draft creation so drafting waits for returned results.");
            }

            IReadOnlyList<AgentToolCall> executableToolCalls = blockedDraftCreation
                ? DraftGroundingToolBatchPolicy.GetExecutableCalls(toolCalls, hasPriorGroundingSearchResult)
                : toolCalls;

            var batchExecutor = toolExecutor as IAgentToolBatchExecutor;
            if (batchExecutor != null)
            {
                IReadOnlyList<AgentToolResult> batchResults = await batchExecutor.ExecuteBatchAsync(
                    executableToolCalls,
                    executionContext,
                    cancellationToken).ConfigureAwait(false);
                return blockedDraftCreation
                    ? DraftGroundingToolBatchPolicy.MergeResultsWithBlockedDrafts(
                        toolCalls,
                        batchResults,
                        hasPriorGroundingSearchResult)
                    : batchResults;
            }

            // BeginToolBatchScope returns null when the executor offers no scopes; using accepts
            // null and then disposes nothing.
            using (BeginToolBatchScope(executableToolCalls))
            {
                for (int index = 0; index < executableToolCalls.Count; index++)
                {
                    AgentToolCall toolCall = executableToolCalls[index];
                    // Checked before each call, so a cancelled batch stops between tools and the
                    // results gathered so far are lost with the exception.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        AgentToolResult toolResult = await toolExecutor.ExecuteAsync(toolCall, executionContext, cancellationToken).ConfigureAwait(false);
                        results.Add(NormalizeToolResult(toolCall, toolResult));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation escapes rather than becoming a failed result.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception becomes a failed result for that call and the batch
                        // continues with the next one.
                        API.Logger?.Error(ex, "Deferred pane tool execution failed.");
                        results.Add(new AgentToolResult
                        {
                            CallId = toolCall?.CallId,
                            Tool = toolCall?.Tool,
                            Success = false,
                            ResultSummary = "Tool execution failed.",
                            OutputText = ex.ToString()
                        });
                    }
                }
            }

            return blockedDraftCreation
                ? DraftGroundingToolBatchPolicy.MergeResultsWithBlockedDrafts(
                    toolCalls,
                    results,
                    hasPriorGroundingSearchResult)
                : results;
        }

        private IDisposable BeginToolBatchScope(IReadOnlyList<AgentToolCall> toolCalls)
        {
            IAgentToolBatchScopeProvider scopeProvider = toolExecutor as IAgentToolBatchScopeProvider;
            return scopeProvider == null ? null : scopeProvider.BeginToolBatch(toolCalls);
        }

        /// <summary>
        /// Fills a blank call id, tool name or summary on the executor's own result object, and
        /// turns a null result into a failed one, so every executed call yields a result with its
        /// id and tool.
        /// </summary>
        private static AgentToolResult NormalizeToolResult(AgentToolCall toolCall, AgentToolResult result)
        {
            if (result == null)
            {
                return new AgentToolResult
                {
                    CallId = toolCall?.CallId,
                    Tool = toolCall?.Tool,
                    Success = false,
                    ResultSummary = "Tool execution returned no result.",
                    OutputText = "The host executor returned a null tool result."
                };
            }

            if (string.IsNullOrWhiteSpace(result.CallId))
            {
                result.CallId = toolCall?.CallId;
            }

            if (string.IsNullOrWhiteSpace(result.Tool))
            {
                result.Tool = toolCall?.Tool;
            }

            if (string.IsNullOrWhiteSpace(result.ResultSummary))
            {
                result.ResultSummary = result.Success ? "Tool execution completed." : "Tool execution failed.";
            }

            return result;
        }

        /// <summary>
        /// Any exception from the interop lookup yields IntPtr.Zero, which then shows up as 0 in
        /// the warmup key.
        /// </summary>
        private static IntPtr ResolvePaneWindowHandle(object window)
        {
            try
            {
                return OutlookWindowInterop.GetWindowHandle(window);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Key format is surface:handle:boundary with invariant digits; a new clear boundary in the
        /// history changes the key, so warmup state is looked up under a fresh entry after a clear.
        /// </summary>
        private static string BuildToolDefinitionWarmupKey(TranscriptSurfaceKind surfaceKind, IntPtr paneWindowHandle, IReadOnlyList<AgentConversationItem> conversationHistory)
        {
            return surfaceKind.ToString() + ":" + paneWindowHandle.ToInt64().ToString(CultureInfo.InvariantCulture) + ":" + FindLatestClearBoundaryTranscriptEventId(conversationHistory).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the id of the newest Boundary item, or 0 when that item has no id, no boundary
        /// exists or the history is null.
        /// </summary>
        private static long FindLatestClearBoundaryTranscriptEventId(IReadOnlyList<AgentConversationItem> conversationHistory)
        {
            if (conversationHistory == null)
            {
                return 0;
            }

            for (int index = conversationHistory.Count - 1; index >= 0; index--)
            {
                AgentConversationItem item = conversationHistory[index];
                if (item != null && item.Kind == AgentConversationItemKind.Boundary)
                {
                    return item.TranscriptEventId ?? 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Copies the request with new messages. Missing values fall back to defaults: 1024 tokens,
        /// 3 parse attempts, 7 tool iterations and ReasoningProfile.Auto. A null request yields a
        /// request made only of defaults.
        /// </summary>
        private static AgentLoopRequest CloneLoopRequest(AgentLoopRequest request, IReadOnlyList<AgentConversationItem> messages)
        {
            // Called with an empty message list when a request is stored in a pending approval,
            // and with the resumed conversation when one continues.
            return new AgentLoopRequest
            {
                Model = request?.Model,
                SystemPrompt = request?.SystemPrompt,
                Messages = messages ?? Array.Empty<AgentConversationItem>(),
                EnableWebSearch = request?.EnableWebSearch == true,
                ReasoningProfile = request?.ReasoningProfile ?? ReasoningProfile.Auto,
                MaxTokens = request?.MaxTokens ?? 1024,
                MaxParseAttempts = request?.MaxParseAttempts ?? 3,
                MaxToolIterations = request?.MaxToolIterations ?? 7,
                CanAttemptRunGeneratedScripts = request?.CanAttemptRunGeneratedScripts == true,
                CanAttemptRunPowerShell = request?.CanAttemptRunPowerShell == true,
                OnProviderStreamEventAsync = request?.OnProviderStreamEventAsync,
                TokenEstimator = request?.TokenEstimator,
                AllowedToolNames = request?.AllowedToolNames
            };
        }

        /// <summary>
        /// True when the policy allows the action outright or only after approval, so only a denial
        /// turns the fallback off; a missing settings object is evaluated as a default one.
        /// </summary>
        private static bool CanAttemptToolFallback(PermissionSettings permissionSettings, PermissionActionKind actionKind)
        {
            PermissionSettings normalized = permissionSettings ?? new PermissionSettings();
            PermissionDecision decision = PermissionPolicyEvaluator.Evaluate(normalized, normalized.DefaultMode, actionKind);
            return decision.IsAllowed || decision.RequiresApproval;
        }

        /// <summary>
        /// Writes an assistant error row and returns a failure whose item carries that row's id.
        /// Details such as raw response text or a stack trace go only into the row content, after a
        /// blank line, not into the visible markdown.
        /// </summary>
        private TaskPaneChatTurnResult CreateLoggedFailure(
            string markdown,
            string details = null,
            TranscriptSurfaceKind? surfaceKind = null,
            int? promptTokenCount = null,
            int? completionTokenCount = null,
            int? totalTokenCount = null,
            string footerHtml = null)
        {
            AgentConversationItem errorItem = new AgentConversationItem
            {
                Kind = AgentConversationItemKind.AssistantResponse,
                AssistantKind = AgentTurnKind.Error,
                ErrorMessage = markdown,
                PaneFooterHtml = string.IsNullOrWhiteSpace(footerHtml) ? null : footerHtml
            };

            // SurfaceKind stays null when callers leave it out, as the configuration and exception
            // failures do.
            long transcriptEventId = AppendTranscriptRecord(new TranscriptEventRecord
            {
                EventKind = TranscriptEventKind.Assistant,
                SurfaceKind = surfaceKind,
                DisplayText = markdown,
                ContentText = string.IsNullOrWhiteSpace(details)
                    ? markdown
                    : markdown + Environment.NewLine + Environment.NewLine + details,
                PayloadJson = SerializeConversationPayload(errorItem),
                PromptTokenCount = promptTokenCount,
                CompletionTokenCount = completionTokenCount,
                TotalTokenCount = totalTokenCount
            });
            errorItem.TranscriptEventId = transcriptEventId;

            return TaskPaneChatTurnResult.CreateFailure(
                markdown,
                errorItem,
                promptTokenCount,
                completionTokenCount,
                totalTokenCount);
        }

        /// <summary>
        /// Stores rendered markdown as display text, markdown plus raw response as content, the
        /// structured payload, the assistant's own summary and the normalized scope; the new id is
        /// written back onto the turn.
        /// </summary>
        private long AppendAssistantTranscriptRow(
            string renderedMarkdown,
            AgentConversationItem assistantTurn,
            string rawResponseText,
            TranscriptSurfaceKind surfaceKind,
            int? promptTokenCount,
            int? completionTokenCount,
            int? totalTokenCount)
        {
            long transcriptEventId = AppendTranscriptRecord(new TranscriptEventRecord
            {
                EventKind = TranscriptEventKind.Assistant,
                SurfaceKind = surfaceKind,
                DisplayText = renderedMarkdown,
                ContentText = string.IsNullOrWhiteSpace(rawResponseText)
                    ? renderedMarkdown
                    : renderedMarkdown + Environment.NewLine + Environment.NewLine + rawResponseText,
                PayloadJson = SerializeConversationPayload(assistantTurn),
                MemorySummaryText = assistantTurn?.AssistantTurnSummary,
                TurnScope = NormalizePersistedTurnScope(assistantTurn?.TurnScope),
                PromptTokenCount = promptTokenCount,
                CompletionTokenCount = completionTokenCount,
                TotalTokenCount = totalTokenCount
            });
            if (assistantTurn != null)
            {
                assistantTurn.TranscriptEventId = transcriptEventId;
            }

            return transcriptEventId;
        }

        /// <summary>
        /// Writes a tool row for an intermediate loop item and stamps its id on the item. Items
        /// with neither rendered text nor payload are skipped and keep no id.
        /// </summary>
        private void AppendToolConversationTranscriptRow(AgentConversationItem conversationItem, TranscriptSurfaceKind surfaceKind)
        {
            if (conversationItem == null)
            {
                return;
            }

            string renderedMarkdown = RenderConversationItemMarkdown(conversationItem);
            string payloadJson = SerializeConversationPayload(conversationItem);
            if (string.IsNullOrWhiteSpace(renderedMarkdown) && string.IsNullOrWhiteSpace(payloadJson))
            {
                return;
            }

            // Token counts prefer the item's own values and otherwise sum those on its individual
            // results.
            long transcriptEventId = AppendTranscriptRecord(new TranscriptEventRecord
            {
                EventKind = TranscriptEventKind.Tool,
                SurfaceKind = surfaceKind,
                DisplayText = BuildToolConversationDisplayText(conversationItem),
                ContentText = renderedMarkdown,
                PayloadJson = payloadJson,
                PromptTokenCount = GetToolConversationUsage(conversationItem, toolResult => toolResult?.PromptTokenCount, conversationItem.PromptTokenCount),
                CompletionTokenCount = GetToolConversationUsage(conversationItem, toolResult => toolResult?.CompletionTokenCount, conversationItem.CompletionTokenCount),
                TotalTokenCount = GetToolConversationUsage(conversationItem, toolResult => toolResult?.TotalTokenCount, conversationItem.TotalTokenCount)
            });
            conversationItem.TranscriptEventId = transcriptEventId;
        }

        /// <summary>
        /// Every append goes through here, so each written row is logged with its id and kind.
        /// </summary>
        private long AppendTranscriptRecord(TranscriptEventRecord record)
        {
            long transcriptEventId = transcriptEventRepository.Append(record);
            API.Logger?.Info("Transcript row appended. TranscriptEventId={0}, EventKind={1}.", transcriptEventId, record?.EventKind);
            return transcriptEventId;
        }

        /// <summary>
        /// Returns the fallback when present; otherwise sums the selected value across results,
        /// skipping nulls. Example: results with 10, null and 5 give 15; all null give null rather
        /// than 0.
        /// </summary>
        private static int? GetToolConversationUsage(
            AgentConversationItem conversationItem,
            Func<AgentToolResult, int?> usageSelector,
            int? fallbackValue)
        {
            if (fallbackValue.HasValue)
            {
                return fallbackValue;
            }

            if (conversationItem == null ||
                conversationItem.Kind != AgentConversationItemKind.ToolResults ||
                conversationItem.ToolResults == null ||
                usageSelector == null)
            {
                return null;
            }

            int total = 0;
            bool hasValue = false;
            for (int index = 0; index < conversationItem.ToolResults.Count; index++)
            {
                int? value = usageSelector(conversationItem.ToolResults[index]);
                if (!value.HasValue)
                {
                    continue;
                }

                total += value.Value;
                hasValue = true;
            }

            return hasValue ? total : (int?)null;
        }

        /// <summary>
        /// Serializes tool results and the four assistant turn kinds into the row payload; user and
        /// developer messages and unlisted kinds give null. The tool_calls and tool_results
        /// payloads are tagged with kind, the other three with type.
        /// </summary>
        private static string SerializeConversationPayload(AgentConversationItem conversationItem)
        {
            if (conversationItem == null)
            {
                return null;
            }

            if (conversationItem.Kind == AgentConversationItemKind.ToolResults)
            {
                return JsonSerialization.Serialize(new
                {
                    kind = "tool_results",
                    tool_results = conversationItem.ToolResults
                });
            }

            if (conversationItem.Kind != AgentConversationItemKind.AssistantResponse ||
                conversationItem.AssistantKind == null)
            {
                return null;
            }

            switch (conversationItem.AssistantKind.Value)
            {
                case AgentTurnKind.FinalAnswer:
                    // Only final answers store the compact summary; the other turn kinds leave it
                    // out.
                    return JsonSerialization.Serialize(new
                    {
                        type = "final_answer",
                        message = conversationItem.VisibleText,
                        compact_summary = conversationItem.CompactSummary,
                        user_turn_summary = conversationItem.UserTurnSummary,
                        assistant_turn_summary = conversationItem.AssistantTurnSummary,
                        turn_scope = ToWireTurnScope(conversationItem.TurnScope),
                        suggested_actions = conversationItem.SuggestedActions,
                        pane_footer_html = conversationItem.PaneFooterHtml
                    });

                case AgentTurnKind.ToolCalls:
                    return JsonSerialization.Serialize(new
                    {
                        kind = "tool_calls",
                        user_turn_summary = conversationItem.UserTurnSummary,
                        assistant_turn_summary = conversationItem.AssistantTurnSummary,
                        turn_scope = ToWireTurnScope(conversationItem.TurnScope),
                        tool_calls = conversationItem.ToolCalls,
                        pane_footer_html = conversationItem.PaneFooterHtml
                    });

                case AgentTurnKind.AskUser:
                    return JsonSerialization.Serialize(new
                    {
                        type = "ask_user",
                        user_turn_summary = conversationItem.UserTurnSummary,
                        assistant_turn_summary = conversationItem.AssistantTurnSummary,
                        turn_scope = ToWireTurnScope(conversationItem.TurnScope),
                        question = conversationItem.UserQuestion,
                        suggested_actions = conversationItem.SuggestedActions,
                        pane_footer_html = conversationItem.PaneFooterHtml
                    });

                case AgentTurnKind.Error:
                    return JsonSerialization.Serialize(new
                    {
                        type = "error",
                        user_turn_summary = conversationItem.UserTurnSummary,
                        assistant_turn_summary = conversationItem.AssistantTurnSummary,
                        turn_scope = ToWireTurnScope(conversationItem.TurnScope),
                        message = conversationItem.ErrorMessage,
                        pane_footer_html = conversationItem.PaneFooterHtml
                    });

                default:
                    return null;
            }
        }

        /// <summary>
        /// Prefers the provider's own error text over the fallback and trims it; when both are
        /// blank the result is null.
        /// </summary>
        private static string GetProviderFailureDetail(ProviderTextResult providerResult, string fallbackDetail)
        {
            string providerDetail = string.IsNullOrWhiteSpace(providerResult?.ErrorMessage)
                ? fallbackDetail
                : providerResult.ErrorMessage;

            if (string.IsNullOrWhiteSpace(providerDetail))
            {
                return null;
            }

            return providerDetail.Trim();
        }

        /// <summary>
        /// Markdown supplied by the policy wins; otherwise the remediation kind picks a localized
        /// text, and a missing or unlisted kind gets a generic sentence.
        /// </summary>
        private static string GetSyntheticProviderFailureMarkdown(PaneProviderFailurePresentation failurePresentation)
        {
            if (!string.IsNullOrWhiteSpace(failurePresentation?.Markdown))
            {
                return failurePresentation.Markdown.Trim();
            }

            switch (failurePresentation?.RemediationKind ?? PaneProviderFailureRemediationKind.None)
            {
                case PaneProviderFailureRemediationKind.Unauthorized:
                    return API.GetLocalizedString("Pane.ProviderFailure.UnauthorizedRemediation");
                case PaneProviderFailureRemediationKind.BillingRequired:
                    return API.GetLocalizedString("Pane.ProviderFailure.BillingRequiredRemediation");
                case PaneProviderFailureRemediationKind.RateLimited:
                    return API.GetLocalizedString("Pane.ProviderFailure.RateLimitedRemediation");
                case PaneProviderFailureRemediationKind.QuotaExceeded:
                    return API.GetLocalizedString("Pane.ProviderFailure.QuotaExceededRemediation");
                case PaneProviderFailureRemediationKind.ContextBudgetExceeded:
                    return API.GetLocalizedString("Pane.ProviderFailure.ContextBudgetExceededRemediation");
                default:
                    return "The provider did not return a usable reply.";
            }
        }

        /// <summary>
        /// The localized label is HTML-encoded before it is placed inside the markup; the link
        /// points at the connection page of the add-in's settings.
        /// </summary>
        private static string BuildConnectionSettingsFooterHtml()
        {
            string label = WebUtility.HtmlEncode(
                API.GetLocalizedString("Pane.Button.Settings") + " > " + API.GetLocalizedString("Options.Tab.Connection"));
            return "<p class=\"approval-settings-hint\"><a class=\"settings-inline-link\" href=\"addin://open-settings?page=connection\">" + label + "</a></p>";
        }

        /// <summary>
        /// Rows always get a scope: Global and Mixed keep theirs, while a null scope or Item both
        /// store Item.
        /// </summary>
        private static AgentTurnScope NormalizePersistedTurnScope(AgentTurnScope? turnScope)
        {
            switch (turnScope)
            {
                case AgentTurnScope.Global:
                    return AgentTurnScope.Global;
                case AgentTurnScope.Mixed:
                    return AgentTurnScope.Mixed;
                default:
                    return AgentTurnScope.Item;
            }
        }

        /// <summary>
        /// Lowercase names for the payload; a null or unlisted scope gives null.
        /// </summary>
        private static string ToWireTurnScope(AgentTurnScope? turnScope)
        {
            switch (turnScope)
            {
                case AgentTurnScope.Item:
                    return "item";
                case AgentTurnScope.Global:
                    return "global";
                case AgentTurnScope.Mixed:
                    return "mixed";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Short row title for tool items; any other kind gets null.
        /// </summary>
        private static string BuildToolConversationDisplayText(AgentConversationItem conversationItem)
        {
            if (conversationItem == null)
            {
                return null;
            }

            if (conversationItem.Kind == AgentConversationItemKind.AssistantResponse &&
                conversationItem.AssistantKind == AgentTurnKind.ToolCalls)
            {
                return BuildToolCallDisplayText(conversationItem.ToolCalls);
            }

            if (conversationItem.Kind == AgentConversationItemKind.ToolResults)
            {
                return BuildToolResultsDisplayText(conversationItem.ToolResults);
            }

            return null;
        }

        /// <summary>
        /// Example: one call whose DisplayText is "Searching mail" gives that text; two calls give
        /// "Requested 2 tool steps"; a single call with neither text nor tool name also falls
        /// through to the count.
        /// </summary>
        private static string BuildToolCallDisplayText(IReadOnlyList<AgentToolCall> toolCalls)
        {
            if (toolCalls == null || toolCalls.Count == 0)
            {
                return "Requested tool step";
            }

            if (toolCalls.Count == 1)
            {
                AgentToolCall toolCall = toolCalls[0];
                if (!string.IsNullOrWhiteSpace(toolCall?.DisplayText))
                {
                    return toolCall.DisplayText.Trim();
                }

                if (!string.IsNullOrWhiteSpace(toolCall?.Tool))
                {
                    return "Requested tool: " + toolCall.Tool.Trim();
                }
            }

            return "Requested " + toolCalls.Count.ToString(CultureInfo.InvariantCulture) + " tool steps";
        }

        /// <summary>
        /// One result uses its summary, then its tool name; several results, or one with neither,
        /// give the count; a null or empty list gives "Completed tool step".
        /// </summary>
        private static string BuildToolResultsDisplayText(IReadOnlyList<AgentToolResult> toolResults)
        {
            if (toolResults == null || toolResults.Count == 0)
            {
                return "Completed tool step";
            }

            if (toolResults.Count == 1)
            {
                AgentToolResult toolResult = toolResults[0];
                if (!string.IsNullOrWhiteSpace(toolResult?.ResultSummary))
                {
                    return toolResult.ResultSummary.Trim();
                }

                if (!string.IsNullOrWhiteSpace(toolResult?.Tool))
                {
                    return "Completed tool: " + toolResult.Tool.Trim();
                }
            }

            return "Completed " + toolResults.Count.ToString(CultureInfo.InvariantCulture) + " tool steps";
        }
    }
}
