/*
 * Runs the run_outlook_ui_command agent tool, which turns a plain-language request into one
 * Outlook ribbon command and runs it. The request is validated first. The code then works out
 * which Outlook window the command targets, preferring the task pane's scoped window handle and
 * otherwise using the active inspector, then the active explorer. It asks the configured model
 * provider to rank the catalog commands allowed for that window's surfaces and lets the resolver
 * pick one. A resolved command is checked for visibility and enabled state, then run by idMso
 * through that window's CommandBars. Calls into the Outlook object model go through
 * API.InvokeOnUiThread; the provider call is awaited outside it, so the window is detected again
 * just before execution. Every outcome except cancellation becomes an AgentToolResult whose
 * OutputText is JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.TaskPane;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Keeps no per-call state in fields: each ExecuteAsync call reads the pane scope, connection
    /// settings and window state fresh, so one instance can serve repeated calls.
    /// </summary>
    internal sealed class RunOutlookUiCommandToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// Supplies the system prompt the provider gets when it ranks commands.
        /// </summary>
        private readonly PromptCatalog promptCatalog;
        /// <summary>
        /// Handed to ProviderTextClientFactory on every resolution, so the provider client is
        /// rebuilt per call around this transport.
        /// </summary>
        private readonly IJsonApiTransport jsonTransport;
        /// <summary>
        /// Source of the curated commands for each surface; only commands listed here can ever be
        /// offered to the model or executed.
        /// </summary>
        private readonly OutlookUiCommandCatalog catalog;
        /// <summary>
        /// Turns the model's ranking plus the allowed list into a resolution: a kind, a chosen
        /// command, candidates and scores.
        /// </summary>
        private readonly OutlookUiCommandResolver resolver;

        /// <summary>
        /// Production wiring: it builds the default prompt catalog, the HTTP transport, the default
        /// command catalog and the resolver.
        /// </summary>
        public RunOutlookUiCommandToolExecutor()
            : this(
                new PromptCatalog(),
                new HttpJsonApiTransport(),
                Skipper.Agent.Core.OutlookUiCommandCatalogLoader.LoadDefaultCatalog(),
                new OutlookUiCommandResolver())
        {
        }

        /// <summary>
        /// Rejects a null for any dependency up front, so the rest of the class uses the fields
        /// without null checks.
        /// </summary>
        internal RunOutlookUiCommandToolExecutor(
            PromptCatalog promptCatalog,
            IJsonApiTransport jsonTransport,
            OutlookUiCommandCatalog catalog,
            OutlookUiCommandResolver resolver)
        {
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
            this.jsonTransport = jsonTransport ?? throw new ArgumentNullException(nameof(jsonTransport));
            this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            this.resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        /// <summary>
        /// Failures at the request level (wrong tool name, empty request) and runtime errors come
        /// back as unsuccessful results rather than exceptions. Only a null toolCall or
        /// cancellation throws.
        /// </summary>
        public async Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // Runs before the null check, so a cancelled token throws OperationCanceledException
            // even when toolCall is null.
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // The tool name is matched case-insensitively, so "Run_Outlook_UI_Command" is accepted
            // as well.
            if (!string.Equals(toolCall.Tool, "run_outlook_ui_command", StringComparison.OrdinalIgnoreCase))
            {
                return CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports run_outlook_ui_command.");
            }

            // On failure, validationMessage holds the text that goes into the result's error
            // field.
            if (!TryParseRequest(toolCall.Arguments, out var request, out var validationMessage))
            {
                return CreateFailure(toolCall, "Outlook UI command request was invalid.", validationMessage);
            }

            try
            {
                // Read here only for the log line; DetectCurrentSurface reads the same scope again
                // on the UI-thread path.
                var scopedPaneContext = PaneToolExecutionScope.Current;
                API.Logger?.Info(
                    "Resolving Outlook UI command request. Request={0}, ScopedPaneSurfaceKind={1}, ScopedPaneWindowHandle={2}.",
                    request,
                    scopedPaneContext?.SurfaceKind.ToString() ?? "<none>",
                    scopedPaneContext?.WindowHandle.ToString() ?? "<none>");

                // Surface detection reads Outlook explorer and inspector objects, so it runs
                // through API.InvokeOnUiThread.
                var surfaceSelection = API.InvokeOnUiThread(
                    DetectCurrentSurface,
                    "RunOutlookUiCommand.DetectCurrentSurface");
                // Because of ConfigureAwait(false), the code after this await may not be on the
                // original thread. That is why execution below goes through API.InvokeOnUiThread
                // again.
                var resolution = await this.ResolveCommandAsync(
                    request,
                    surfaceSelection,
                    executionContext,
                    cancellationToken).ConfigureAwait(false);
                OutlookUiCommandExecutionResult resultPayload;
                // Any kind other than Resolved (no match, ambiguous, unsupported surface and so
                // on) produces a failure payload without touching a window. The surface key is
                // reported only when a primary surface was detected; in the no-surface case
                // ResolveCommandAsync leaves resolution.Surface unset.
                if (resolution.Kind != OutlookUiCommandResolutionKind.Resolved)
                {
                    resultPayload = OutlookUiCommandExecutionResult.CreateFailure(
                        request,
                        surfaceSelection.PrimarySurface.HasValue ? resolution.Surface.ToWireValue() : null,
                        NormalizeResolutionKind(resolution.Kind),
                        resolution.ErrorMessage,
                        resolution.Candidates,
                        resolution.TopScore,
                        resolution.TopConfidenceLevel,
                        resolution.RunnerUpScore,
                        resolution.RunnerUpConfidenceLevel,
                        clarificationQuestion: resolution.ClarificationQuestion);
                }
                else
                {
                    // ExecuteResolvedCommand detects the window again itself rather than reusing
                    // surfaceSelection, so it acts on the window state after the model call has
                    // finished.
                    resultPayload = API.InvokeOnUiThread(
                        () => this.ExecuteResolvedCommand(request, resolution),
                        "RunOutlookUiCommand.ExecuteResolvedCommand");
                }

                // Token usage is copied from the resolution in both branches. Early
                // UnsupportedSurface resolutions never call the provider, so they carry whatever
                // counts the resolution object starts with.
                resultPayload.PromptTokenCount = resolution.PromptTokenCount;
                resultPayload.CompletionTokenCount = resolution.CompletionTokenCount;
                resultPayload.TotalTokenCount = resolution.TotalTokenCount;

                // OutputText always has the same key set. resolvedCommand is cut down to idMso,
                // label and the risk level's wire value, and is null when nothing was resolved.
                return new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = resultPayload.Success,
                    ResultSummary = resultPayload.ResultSummary,
                    OutputText = JsonSerialization.Serialize(new
                    {
                        request = resultPayload.Request,
                        surfaceKey = resultPayload.SurfaceKey,
                        resolutionKind = resultPayload.ResolutionKind,
                        topScore = resultPayload.TopScore,
                        topConfidenceLevel = resultPayload.TopConfidenceLevel,
                        runnerUpScore = resultPayload.RunnerUpScore,
                        runnerUpConfidenceLevel = resultPayload.RunnerUpConfidenceLevel,
                        clarificationQuestion = resultPayload.ClarificationQuestion,
                        resolvedCommand = resultPayload.ResolvedCommand == null
                            ? null
                            : new
                            {
                                idMso = resultPayload.ResolvedCommand.IdMso,
                                label = resultPayload.ResolvedCommand.Label,
                                riskLevel = resultPayload.ResolvedCommand.RiskLevel.ToWireValue()
                            },
                        candidateCommands = resultPayload.CandidateCommands,
                        commandVisible = resultPayload.CommandVisible,
                        commandEnabled = resultPayload.CommandEnabled,
                        error = resultPayload.ErrorMessage
                    })
                    ,
                    PromptTokenCount = resultPayload.PromptTokenCount,
                    CompletionTokenCount = resultPayload.CompletionTokenCount,
                    TotalTokenCount = resultPayload.TotalTokenCount
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than reported as a tool failure; this catch must
                // stay before the general Exception catch, or cancellations would be swallowed.
                throw;
            }
            catch (Exception ex)
            {
                // Catches errors such as an unconfigured provider, an unusable model response,
                // missing command bars or an exception from ExecuteMso. The exception message is
                // used as both the summary suffix and the error text.
                API.Logger?.Error(ex, "Outlook UI command execution failed for request '{0}'.", request);
                return CreateFailure(toolCall, "Outlook UI command execution failed: " + ex.Message, ex.Message);
            }
        }

        /// <summary>
        /// Builds the list of allowed commands, asks the provider for a structured ranking of them,
        /// and passes that ranking to the resolver. No provider call is made when no surface or no
        /// command is available.
        /// </summary>
        private async Task<OutlookUiCommandResolution> ResolveCommandAsync(
            string request,
            CurrentSurfaceSelection surfaceSelection,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            // When no window was found, the result is UnsupportedSurface with no provider call and
            // no token usage.
            if (!surfaceSelection.PrimarySurface.HasValue)
            {
                return new OutlookUiCommandResolution
                {
                    Request = request,
                    Kind = OutlookUiCommandResolutionKind.UnsupportedSurface,
                    ErrorMessage = "No supported Outlook Explorer or Inspector surface is currently active."
                };
            }

            // Primary-surface commands are taken as the catalog returns them. A fallback-surface
            // command is appended only when no entry already has the same Surface and, ignoring
            // case, the same IdMso. So a fallback {Surface=S, IdMso="Forward"} is dropped if {S,
            // "forward"} is already present, but kept if only another surface has "Forward".
            var allowedCommands = new List<OutlookUiCommandDefinition>();
            allowedCommands.AddRange(this.catalog.GetCommands(surfaceSelection.PrimarySurface.Value));
            if (surfaceSelection.FallbackSurface.HasValue)
            {
                foreach (var candidate in this.catalog.GetCommands(surfaceSelection.FallbackSurface.Value))
                {
                    if (candidate is null)
                    {
                        continue;
                    }

                    if (!allowedCommands.Any(existing =>
                            existing is not null
                            && existing.Surface == candidate.Surface
                            && string.Equals(existing.IdMso, candidate.IdMso, StringComparison.OrdinalIgnoreCase)))
                    {
                        allowedCommands.Add(candidate);
                    }
                }
            }

            // Both surfaces may have empty catalog lists; that case is reported as unsupported
            // before any settings are loaded.
            if (allowedCommands.Count == 0)
            {
                return new OutlookUiCommandResolution
                {
                    Request = request,
                    Kind = OutlookUiCommandResolutionKind.UnsupportedSurface,
                    ErrorMessage = "No curated Outlook UI command catalog is available for the current Outlook surface."
                };
            }

            // Settings are loaded from the database on every call, so a provider, key or model
            // change applies to the next request without a restart.
            var connections = ConnectionSettingsStore.Load(API.DatabasePath);
            var provider = connections.CurrentProvider;
            var providerApiKey = connections.GetApiKey(provider);
            var providerModel = connections.GetModel(provider);
            var providerMetadata = ConnectionProviderMetadataResolver.Resolve(provider);

            // Throws rather than returning a resolution; ExecuteAsync turns this into a failure
            // result that carries this message.
            if (!providerMetadata.IsConfigured(connections))
            {
                throw new InvalidOperationException("The current provider must be configured to resolve Outlook UI commands.");
            }

            var systemPrompt = this.promptCatalog.GetOutlookUiCommandResolverPrompt();
            // The prompt lists exactly the merged allowedCommands, the same list later passed to
            // the resolver, so the model's ranking and the resolver work from the same set.
            var userPrompt = OutlookUiCommandResolverPromptComposer.ComposeUserPrompt(
                request,
                surfaceSelection.PrimarySurface.Value,
                surfaceSelection.FallbackSurface,
                allowedCommands);
            // The client is built per call for the currently selected provider.
            var structuredResponseClient = new StructuredResponseClient(ProviderTextClientFactory.Create(provider, this.jsonTransport));
            // A single user message holding the composed prompt, with web search off and a
            // 700-token cap. Up to two parse attempts are made with
            // OutlookUiCommandResolverResponseParser.Parse. Stream events are forwarded only when
            // executionContext supplies a callback; a null context forwards none.
            var response = await structuredResponseClient.SendAndParseAsync(
                providerApiKey,
                new StructuredResponseRequest
                {
                    Model = providerModel,
                    SystemPrompt = systemPrompt,
                    Messages = new[]
                    {
                        new AgentConversationItem
                        {
                            Kind = AgentConversationItemKind.UserMessage,
                            VisibleText = userPrompt
                        }
                    },
                    EnableWebSearch = false,
                    MaxTokens = 700,
                    MaxParseAttempts = 2,
                    OnProviderStreamEventAsync = executionContext?.OnProviderStreamEventAsync
                },
                OutlookUiCommandResolverResponseParser.Parse,
                cancellationToken).ConfigureAwait(false);
            // A failed call or an unparsed value throws, using the response's own error message
            // when there is one.
            if (!response.IsSuccess || response.Value is null)
            {
                throw new InvalidOperationException(response.ErrorMessage ?? "The Outlook UI command resolver did not return a usable ranking.");
            }

            // The resolver chooses only among allowedCommands, so even a model answer that names
            // some other command cannot lead to executing it.
            var resolution = this.resolver.Resolve(allowedCommands, request, response.Value);
            // If the resolver returns a Surface value that is not a defined enum member, it is
            // replaced with the primary surface, so ToWireValue and ToDisplayName later get a
            // known surface.
            if (!Enum.IsDefined(typeof(Skipper.Agent.Core.OutlookUiCommandSurfaceKind), resolution.Surface) && surfaceSelection.PrimarySurface.HasValue)
            {
                resolution.Surface = surfaceSelection.PrimarySurface.Value;
            }

            // The response's aggregate counts are stored on the resolution, so ExecuteAsync can
            // report provider usage for both resolved and unresolved outcomes.
            resolution.PromptTokenCount = response.AggregatePromptTokenCount;
            resolution.CompletionTokenCount = response.AggregateCompletionTokenCount;
            resolution.TotalTokenCount = response.AggregateTotalTokenCount;
            return resolution;
        }

        /// <summary>
        /// Runs through API.InvokeOnUiThread. It re-detects the target window, reads the command's
        /// visible and enabled state, and runs the command only if neither state is known to be
        /// false.
        /// </summary>
        private OutlookUiCommandExecutionResult ExecuteResolvedCommand(string request, OutlookUiCommandResolution resolution)
        {
            if (resolution == null || resolution.ResolvedCommand == null)
            {
                throw new InvalidOperationException("A resolved Outlook UI command is required for execution.");
            }

            var surfaceSelection = DetectCurrentSurface();
            // A null CommandBars (no matching scoped window, or no active window) throws, and
            // ExecuteAsync reports it as a failure.
            var commandBars = ResolveActiveCommandBars(surfaceSelection)
                ?? throw new InvalidOperationException("Outlook command bars are not available for the pane-owned Outlook window.");
            // Each state read is wrapped in TryGetCommandState: an exception gives null, meaning
            // "unknown", which does not block execution.
            var commandVisible = TryGetCommandState(() => commandBars.GetVisibleMso(resolution.ResolvedCommand.IdMso));
            var commandEnabled = TryGetCommandState(() => commandBars.GetEnabledMso(resolution.ResolvedCommand.IdMso));

            // Only an explicit false blocks the command. Visibility is checked first, so a command
            // that is both hidden and disabled is reported as not visible.
            if (commandVisible.HasValue && !commandVisible.Value)
            {
                return OutlookUiCommandExecutionResult.CreateFailure(
                    request,
                    resolution.Surface.ToWireValue(),
                    "command_unavailable",
                    $"The matched Outlook UI command is not visible on the current {resolution.Surface.ToDisplayName()} surface.",
                    resolution.Candidates,
                    resolution.TopScore,
                    resolution.TopConfidenceLevel,
                    resolution.RunnerUpScore,
                    resolution.RunnerUpConfidenceLevel,
                    resolution.ResolvedCommand,
                    commandVisible,
                    commandEnabled,
                    resolution.ClarificationQuestion);
            }

            // Reached only when the command is visible or its visibility is unknown; an explicit
            // disabled state returns the same command_unavailable kind with a different message.
            if (commandEnabled.HasValue && !commandEnabled.Value)
            {
                return OutlookUiCommandExecutionResult.CreateFailure(
                    request,
                    resolution.Surface.ToWireValue(),
                    "command_unavailable",
                    $"The matched Outlook UI command is currently disabled on the current {resolution.Surface.ToDisplayName()} surface.",
                    resolution.Candidates,
                    resolution.TopScore,
                    resolution.TopConfidenceLevel,
                    resolution.RunnerUpScore,
                    resolution.RunnerUpConfidenceLevel,
                    resolution.ResolvedCommand,
                    commandVisible,
                    commandEnabled,
                    resolution.ClarificationQuestion);
            }

            // Not wrapped in SafeGet, so an exception from running the command is not swallowed
            // here and skips the success log and result below.
            commandBars.ExecuteMso(resolution.ResolvedCommand.IdMso);
            // The window handle and the scoped flag are logged so that a run can be traced to the
            // exact Outlook window it acted on.
            API.Logger?.Info(
                "Executed Outlook UI command. Surface={0}, IdMso={1}, Request={2}, ConfidenceScore={3}, ConfidenceLevel={4}, WindowHandle={5}, ScopedWindow={6}.",
                resolution.Surface.ToWireValue(),
                resolution.ResolvedCommand.IdMso,
                request,
                resolution.TopScore,
                resolution.TopConfidenceLevel ?? string.Empty,
                surfaceSelection.WindowHandle,
                surfaceSelection.UsedScopedPaneWindow);

            // Success keeps the resolver's candidates and scores next to the command that ran, so
            // the JSON output looks the same as the failure payloads.
            return OutlookUiCommandExecutionResult.CreateSuccess(
                request,
                resolution.Surface.ToWireValue(),
                resolution.ResolvedCommand,
                resolution.Candidates,
                resolution.TopScore,
                resolution.TopConfidenceLevel,
                resolution.RunnerUpScore,
                resolution.RunnerUpConfidenceLevel,
                commandVisible,
                commandEnabled,
                resolution.ClarificationQuestion);
        }

        /// <summary>
        /// When the pane scope carries a non-zero window handle, only that window is considered. If
        /// it cannot be matched, None is returned and the code does not fall back to the active
        /// window, so a command is not aimed at a window other than the pane's own. Without a
        /// usable scope, the active window decides.
        /// </summary>
        private static CurrentSurfaceSelection DetectCurrentSurface()
        {
            var paneContext = PaneToolExecutionScope.Current;
            if (paneContext != null && paneContext.WindowHandle != IntPtr.Zero)
            {
                var scopedSelection = DetectScopedSurface(paneContext);
                if (scopedSelection.PrimarySurface.HasValue)
                {
                    API.Logger?.Info(
                        "Resolved Outlook UI command surface from pane scope. PrimarySurface={0}, FallbackSurface={1}, WindowHandle={2}.",
                        scopedSelection.PrimarySurface.Value.ToWireValue(),
                        scopedSelection.FallbackSurface.HasValue ? scopedSelection.FallbackSurface.Value.ToWireValue() : "<none>",
                        scopedSelection.WindowHandle);
                    return scopedSelection;
                }

                API.Logger?.Warn(
                    "Pane tool scope was present but no matching Explorer or Inspector window could be resolved. SurfaceKind={0}, WindowHandle={1}.",
                    paneContext.SurfaceKind,
                    paneContext.WindowHandle);
                return CurrentSurfaceSelection.None;
            }

            return DetectFromActiveWindow();
        }

        /// <summary>
        /// In the scoped case, Explorer and MailComposeInlineExplorer kinds look the handle up
        /// among explorers, and every other kind among inspectors. Otherwise the active inspector
        /// is preferred over the active explorer, the same order DetectFromActiveWindow uses.
        /// Returns null when nothing is found or a getter fails.
        /// </summary>
        private static CommandBars ResolveActiveCommandBars(CurrentSurfaceSelection selection)
        {
            if (selection != null && selection.UsedScopedPaneWindow && selection.WindowHandle != IntPtr.Zero)
            {
                if (selection.InvocationWindowKind == Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.Explorer
                    || selection.InvocationWindowKind == Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.MailComposeInlineExplorer)
                {
                    var scopedExplorer = FindExplorerByHandle(selection.WindowHandle);
                    return SafeGet(() => scopedExplorer?.CommandBars);
                }

                var scopedInspector = FindInspectorByHandle(selection.WindowHandle);
                return SafeGet(() => scopedInspector?.CommandBars);
            }

            // A missing Outlook application throws instead of returning null, so the caller
            // reports "Outlook is not available." rather than a missing-command-bars error.
            var application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            var inspector = SafeGet(() => application.ActiveInspector());
            if (inspector != null)
            {
                return SafeGet(() => inspector.CommandBars);
            }

            var explorer = SafeGet(() => application.ActiveExplorer());
            if (explorer != null)
            {
                return SafeGet(() => explorer.CommandBars);
            }

            return null;
        }

        /// <summary>
        /// Any pane SurfaceKind other than Explorer is treated as an inspector. A match is marked
        /// usedScopedPaneWindow = true, which later makes ResolveActiveCommandBars look up this
        /// same handle again.
        /// </summary>
        private static CurrentSurfaceSelection DetectScopedSurface(PaneToolExecutionContext paneContext)
        {
            if (paneContext == null || paneContext.WindowHandle == IntPtr.Zero)
            {
                return CurrentSurfaceSelection.None;
            }

            if (paneContext.SurfaceKind == TranscriptSurfaceKind.Explorer)
            {
                var explorer = FindExplorerByHandle(paneContext.WindowHandle);
                if (explorer is null)
                {
                    return CurrentSurfaceSelection.None;
                }

                return CreateExplorerSurfaceSelection(explorer, paneContext.WindowHandle, true);
            }

            var inspector = FindInspectorByHandle(paneContext.WindowHandle);
            if (inspector is null)
            {
                return CurrentSurfaceSelection.None;
            }

            // The inspector's current item decides the invocation kind, and that kind decides the
            // primary and fallback surfaces.
            return CurrentSurfaceSelection.FromInvocationWindowKind(
                ResolveInspectorInvocationWindowKind(inspector),
                paneContext.WindowHandle,
                true);
        }

        /// <summary>
        /// Used only when there is no pane scope. The inspector has precedence, so with an open
        /// compose window and a main window, the compose window is the target. A handle read that
        /// fails becomes IntPtr.Zero, and the selection is marked as not scoped.
        /// </summary>
        private static CurrentSurfaceSelection DetectFromActiveWindow()
        {
            var application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            var inspector = SafeGet(() => application.ActiveInspector());
            if (inspector != null)
            {
                return CurrentSurfaceSelection.FromInvocationWindowKind(
                    ResolveInspectorInvocationWindowKind(inspector),
                    SafeGet(() => OutlookWindowInterop.GetWindowHandle(inspector)),
                    false);
            }

            var explorer = SafeGet(() => application.ActiveExplorer());
            if (explorer != null)
            {
                return CreateExplorerSurfaceSelection(
                    explorer,
                    SafeGet(() => OutlookWindowInterop.GetWindowHandle(explorer)),
                    false);
            }

            return CurrentSurfaceSelection.None;
        }

        /// <summary>
        /// A MailItem with Sent true counts as a read window and with Sent false as a compose
        /// window. Contact, appointment and task items map to their own kinds. Any other item type,
        /// a null item, or an item that cannot be read gives Unknown.
        /// </summary>
        private static Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind ResolveInspectorInvocationWindowKind(Microsoft.Office.Interop.Outlook.Inspector inspector)
        {
            var currentItem = SafeGet(() => inspector?.CurrentItem);
            if (currentItem is Microsoft.Office.Interop.Outlook.MailItem mailItem)
            {
                return mailItem.Sent
                    ? Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.MailReadInspector
                    : Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.MailComposeInspector;
            }

            if (currentItem is Microsoft.Office.Interop.Outlook.ContactItem)
            {
                return Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.ContactInspector;
            }

            if (currentItem is Microsoft.Office.Interop.Outlook.AppointmentItem)
            {
                return Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.AppointmentInspector;
            }

            if (currentItem is Microsoft.Office.Interop.Outlook.TaskItem)
            {
                return Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.TaskInspector;
            }

            return Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.Unknown;
        }

        /// <summary>
        /// An explorer is treated as inline compose only while an unsent inline reply is open in
        /// it; otherwise it is a plain explorer.
        /// </summary>
        private static CurrentSurfaceSelection CreateExplorerSurfaceSelection(
            Microsoft.Office.Interop.Outlook.Explorer explorer,
            IntPtr windowHandle,
            bool usedScopedPaneWindow)
        {
            var invocationWindowKind = HasActiveInlineCompose(explorer)
                ? Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.MailComposeInlineExplorer
                : Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.Explorer;
            return CurrentSurfaceSelection.FromInvocationWindowKind(invocationWindowKind, windowHandle, usedScopedPaneWindow);
        }

        /// <summary>
        /// An inline response that is not a MailItem, or that fails to read, counts as no inline
        /// compose. If reading Sent fails, SafeGet returns false, so !false gives true and the
        /// draft is treated as still being composed.
        /// </summary>
        private static bool HasActiveInlineCompose(Microsoft.Office.Interop.Outlook.Explorer explorer)
        {
            if (explorer is null)
            {
                return false;
            }

            var inlineDraft = SafeGet(() => explorer.ActiveInlineResponse as Microsoft.Office.Interop.Outlook.MailItem);
            if (inlineDraft is null)
            {
                return false;
            }

            return !SafeGet(() => inlineDraft.Sent);
        }

        /// <summary>
        /// Finds an explorer by scanning all explorers and comparing window handles. Since SafeGet
        /// returns IntPtr.Zero when a handle cannot be read, the zero guard keeps a request for
        /// handle zero from matching such a window.
        /// </summary>
        private static Microsoft.Office.Interop.Outlook.Explorer FindExplorerByHandle(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero)
            {
                return null;
            }

            Microsoft.Office.Interop.Outlook.Explorers explorers = null;
            try
            {
                explorers = API.Application?.Explorers;
                if (explorers is null)
                {
                    return null;
                }

                foreach (Microsoft.Office.Interop.Outlook.Explorer explorer in explorers)
                {
                    if (explorer is null)
                    {
                        continue;
                    }

                    var explorerHandle = SafeGet(() => OutlookWindowInterop.GetWindowHandle(explorer));
                    if (explorerHandle == windowHandle)
                    {
                        return explorer;
                    }
                }

                return null;
            }
            finally
            {
                // Only the Explorers collection is released; the matched explorer is returned to
                // the caller still live and is not released here.
                ReleaseComObject(explorers);
            }
        }

        /// <summary>
        /// Same handle scan as FindExplorerByHandle, over inspectors; the zero guard serves the
        /// same purpose.
        /// </summary>
        private static Microsoft.Office.Interop.Outlook.Inspector FindInspectorByHandle(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero)
            {
                return null;
            }

            Microsoft.Office.Interop.Outlook.Inspectors inspectors = null;
            try
            {
                inspectors = API.Application?.Inspectors;
                if (inspectors is null)
                {
                    return null;
                }

                foreach (Microsoft.Office.Interop.Outlook.Inspector inspector in inspectors)
                {
                    if (inspector is null)
                    {
                        continue;
                    }

                    var inspectorHandle = SafeGet(() => OutlookWindowInterop.GetWindowHandle(inspector));
                    if (inspectorHandle == windowHandle)
                    {
                        return inspector;
                    }
                }

                return null;
            }
            finally
            {
                // Releases only the Inspectors collection, leaving the returned inspector usable
                // by the caller.
                ReleaseComObject(inspectors);
            }
        }

        /// <summary>
        /// A string token is taken as is; any other token type is converted with ToString, so a
        /// number 42 becomes "42". A missing arguments object or request key yields null. An empty
        /// or whitespace-only value fails with the usage message, and a valid one is trimmed.
        /// </summary>
        private static bool TryParseRequest(JObject arguments, out string request, out string validationMessage)
        {
            request = arguments?["request"]?.Type == JTokenType.String
                ? arguments["request"].Value<string>()
                : arguments?["request"]?.ToString();
            validationMessage = null;

            if (string.IsNullOrWhiteSpace(request))
            {
                validationMessage = "The run_outlook_ui_command tool requires arguments.request with the Outlook UI action to run.";
                return false;
            }

            request = request.Trim();
            return true;
        }

        /// <summary>
        /// Wraps a state read and turns any exception into null, so a state that cannot be read
        /// counts as unknown rather than false.
        /// </summary>
        private static bool? TryGetCommandState(Func<bool> getter)
        {
            try
            {
                return getter();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null getter or any exception gives default(T): null for COM objects, false for bool,
        /// IntPtr.Zero for handles. Callers rely on these defaults as "not found".
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter == null ? default : getter();
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Only runtime-callable wrappers are released; null and ordinary managed objects are
        /// ignored.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.ReleaseComObject(value);
            }
        }

        /// <summary>
        /// Maps the resolution kind to the snake_case strings used in the JSON output and in
        /// BuildFailureSummary; any unlisted value becomes "unknown".
        /// </summary>
        private static string NormalizeResolutionKind(OutlookUiCommandResolutionKind kind)
        {
            switch (kind)
            {
                case OutlookUiCommandResolutionKind.InvalidRequest:
                    return "invalid_request";
                case OutlookUiCommandResolutionKind.UnsupportedSurface:
                    return "unsupported_surface";
                case OutlookUiCommandResolutionKind.NoMatch:
                    return "no_match";
                case OutlookUiCommandResolutionKind.Ambiguous:
                    return "ambiguous";
                case OutlookUiCommandResolutionKind.Resolved:
                    return "resolved";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Used for request-level failures and caught exceptions. OutputText holds only an error
        /// key, not the full payload shape, and a null toolCall leaves CallId and Tool null.
        /// </summary>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string outputText)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new { error = outputText })
            };
        }

        /// <summary>
        /// Immutable snapshot of one detection: the surfaces to pull commands from, the window they
        /// belong to, and whether that window came from the pane scope.
        /// </summary>
        private sealed class CurrentSurfaceSelection
        {
            /// <summary>
            /// A null PrimarySurface is the "nothing detected" marker that ResolveCommandAsync and
            /// ExecuteAsync test for.
            /// </summary>
            public static CurrentSurfaceSelection None { get; } = new CurrentSurfaceSelection(
                null,
                null,
                IntPtr.Zero,
                Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind.Unknown,
                false);

            public static CurrentSurfaceSelection FromInvocationWindowKind(
                Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind invocationWindowKind,
                IntPtr windowHandle,
                bool usedScopedPaneWindow)
            {
                // OutlookUiCommandScopePolicy decides the primary and fallback surfaces from the
                // window kind; this class only stores them along with the handle.
                var selection = Skipper.Agent.Core.OutlookUiCommandScopePolicy.SelectSurfaces(invocationWindowKind);
                return new CurrentSurfaceSelection(
                    selection.PrimarySurface,
                    selection.FallbackSurface,
                    windowHandle,
                    invocationWindowKind,
                    usedScopedPaneWindow);
            }

            public CurrentSurfaceSelection(
                Skipper.Agent.Core.OutlookUiCommandSurfaceKind? primarySurface,
                Skipper.Agent.Core.OutlookUiCommandSurfaceKind? fallbackSurface,
                IntPtr windowHandle,
                Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind invocationWindowKind,
                bool usedScopedPaneWindow)
            {
                this.PrimarySurface = primarySurface;
                this.FallbackSurface = fallbackSurface;
                this.WindowHandle = windowHandle;
                this.InvocationWindowKind = invocationWindowKind;
                this.UsedScopedPaneWindow = usedScopedPaneWindow;
            }

            public Skipper.Agent.Core.OutlookUiCommandSurfaceKind? PrimarySurface { get; }

            public Skipper.Agent.Core.OutlookUiCommandSurfaceKind? FallbackSurface { get; }

            public IntPtr WindowHandle { get; }

            public Skipper.Agent.Core.OutlookUiCommandInvocationWindowKind InvocationWindowKind { get; }

            public bool UsedScopedPaneWindow { get; }
        }

        /// <summary>
        /// Mutable payload: the factories fill in the resolution fields, and ExecuteAsync then sets
        /// the token counts before serializing.
        /// </summary>
        private sealed class OutlookUiCommandExecutionResult
        {
            public bool Success { get; set; }

            public string Request { get; set; }

            public string SurfaceKey { get; set; }

            public string ResolutionKind { get; set; }

            public string ResultSummary { get; set; }

            public string ErrorMessage { get; set; }

            public string ClarificationQuestion { get; set; }

            public OutlookUiCommandDefinition ResolvedCommand { get; set; }

            /// <summary>
            /// Defaults to an empty array so the JSON shows [] rather than null when there are no
            /// candidates.
            /// </summary>
            public object[] CandidateCommands { get; set; } = Array.Empty<object>();

            public int TopScore { get; set; }

            public string TopConfidenceLevel { get; set; }

            public int RunnerUpScore { get; set; }

            public string RunnerUpConfidenceLevel { get; set; }

            public bool? CommandVisible { get; set; }

            public bool? CommandEnabled { get; set; }

            public int? PromptTokenCount { get; set; }

            public int? CompletionTokenCount { get; set; }

            public int? TotalTokenCount { get; set; }

            /// <summary>
            /// ResolutionKind is set to "executed", a value NormalizeResolutionKind does not
            /// produce, so output can tell a command that ran apart from one that was only
            /// resolved. The summary is the command's own ResultSummary when it has one.
            /// </summary>
            public static OutlookUiCommandExecutionResult CreateSuccess(
                string request,
                string surfaceKey,
                OutlookUiCommandDefinition resolvedCommand,
                IReadOnlyList<OutlookUiCommandCandidate> candidates,
                int topScore,
                string topConfidenceLevel,
                int runnerUpScore,
                string runnerUpConfidenceLevel,
                bool? commandVisible,
                bool? commandEnabled,
                string clarificationQuestion)
            {
                return new OutlookUiCommandExecutionResult
                {
                    Success = true,
                    Request = request,
                    SurfaceKey = surfaceKey,
                    ResolutionKind = "executed",
                    ResultSummary = resolvedCommand?.ResultSummary ?? "Executed the Outlook UI command.",
                    ClarificationQuestion = clarificationQuestion,
                    ResolvedCommand = resolvedCommand,
                    CandidateCommands = ProjectCandidates(candidates),
                    TopScore = topScore,
                    TopConfidenceLevel = topConfidenceLevel,
                    RunnerUpScore = runnerUpScore,
                    RunnerUpConfidenceLevel = runnerUpConfidenceLevel,
                    CommandVisible = commandVisible,
                    CommandEnabled = commandEnabled
                };
            }

            /// <summary>
            /// The optional arguments stay null for failures before execution; the visible and
            /// disabled checks pass the command and its states so the output shows what was
            /// blocked.
            /// </summary>
            public static OutlookUiCommandExecutionResult CreateFailure(
                string request,
                string surfaceKey,
                string resolutionKind,
                string errorMessage,
                IReadOnlyList<OutlookUiCommandCandidate> candidates,
                int topScore,
                string topConfidenceLevel,
                int runnerUpScore,
                string runnerUpConfidenceLevel,
                OutlookUiCommandDefinition resolvedCommand = null,
                bool? commandVisible = null,
                bool? commandEnabled = null,
                string clarificationQuestion = null)
            {
                return new OutlookUiCommandExecutionResult
                {
                    Success = false,
                    Request = request,
                    SurfaceKey = surfaceKey,
                    ResolutionKind = resolutionKind,
                    ResultSummary = BuildFailureSummary(resolutionKind, request),
                    ErrorMessage = errorMessage,
                    ClarificationQuestion = clarificationQuestion,
                    ResolvedCommand = resolvedCommand,
                    CandidateCommands = ProjectCandidates(candidates),
                    TopScore = topScore,
                    TopConfidenceLevel = topConfidenceLevel,
                    RunnerUpScore = runnerUpScore,
                    RunnerUpConfidenceLevel = runnerUpConfidenceLevel,
                    CommandVisible = commandVisible,
                    CommandEnabled = commandEnabled
                };
            }

            /// <summary>
            /// "no_match", "unknown" and any other value not listed fall through to the default
            /// text. For example, request "archive it" gives: No supported Outlook UI command
            /// matched "archive it".
            /// </summary>
            private static string BuildFailureSummary(string resolutionKind, string request)
            {
                switch (resolutionKind)
                {
                    case "ambiguous":
                        return "Outlook UI command request was ambiguous.";
                    case "command_unavailable":
                        return "The matched Outlook UI command is not available in the current Outlook UI state.";
                    case "unsupported_surface":
                        return "The current Outlook window does not support the requested UI command surface.";
                    case "invalid_request":
                        return "Outlook UI command request was invalid.";
                    default:
                        return $"No supported Outlook UI command matched \"{request}\".";
                }
            }

            /// <summary>
            /// A null or empty list gives an empty array. A null entry stays null at its index, so
            /// positions match the resolver's candidate order. riskLevel is passed through
            /// unconverted, unlike resolvedCommand.
            /// </summary>
            private static object[] ProjectCandidates(IReadOnlyList<OutlookUiCommandCandidate> candidates)
            {
                if (candidates == null || candidates.Count == 0)
                {
                    return Array.Empty<object>();
                }

                var results = new object[candidates.Count];
                for (var index = 0; index < candidates.Count; index++)
                {
                    var candidate = candidates[index];
                    results[index] = candidate == null
                        ? null
                        : new
                        {
                            surfaceKey = candidate.SurfaceKey,
                            idMso = candidate.IdMso,
                            label = candidate.Label,
                            riskLevel = candidate.RiskLevel,
                            confidenceScore = candidate.ConfidenceScore,
                            confidenceLevel = candidate.ConfidenceLevel,
                            reason = candidate.Reason
                        };
                }

                return results;
            }
        }
    }
}
