/*
 * Compiles and runs generated C# scripts against Outlook using Roslyn scripting. ExecuteAsync
 * first checks the script-run permission. PrepareScript then validates the syntax tree, rewrites
 * it with ScriptMutationRewriter using a semantic model, and compiles the result again. The
 * prepared script runs either on a pool thread or on the UI thread, depending on the normalized
 * thread affinity. On the UI path a current item is resolved from the workflow scope, the pane
 * scope or the active Outlook windows, and the globals also carry compose context. Log, progress
 * and side-effect lists are shared by the callbacks and the ambient context, and are attached to
 * the returned result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.TaskPane;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Scripting;

internal sealed class CSharpScriptHost
{
    private const string ScriptPreamble =
        "using Exception = global::System.Exception;\r\n" +
        "using Office = global::Microsoft.Office.Core;\r\n" +
        "using Outlook = global::Microsoft.Office.Interop.Outlook;\r\n" +
        "using Word = global::Microsoft.Office.Interop.Word;\r\n" +
        "#line 1\r\n";

    /// <summary>
    /// Passes through the contract text so callers can append it to a prompt.
    /// </summary>
    public string RenderPromptAppendix()
    {
        return SkipperScriptContract.RenderPromptAppendix();
    }

    /// <summary>
    /// Failures before or during execution come back as a result with Success false and
    /// diagnostics, rather than as exceptions. Cancellation is the one case that propagates as
    /// OperationCanceledException.
    /// </summary>
    public async Task<ScriptExecutionResult> ExecuteAsync(string code, bool backgroundThreadSafeRequested, ScriptRunMode mode, CancellationToken cancellationToken)
    {
        // The closures, the ambient context and the final result all hold these same list
        // instances, so entries added during the run appear in whatever result is returned.
        List<string> logEntries = new();
        List<string> progressEntries = new();
        List<string> sideEffects = new();
        List<ScriptDiagnosticInfo> diagnostics = new();
        // Combines inspection of the code with the caller's request; the resulting affinity picks
        // the thread path below and is echoed in every result.
        var normalizedAffinity = ScriptThreadAffinityInspector.Normalize(code, backgroundThreadSafeRequested);

        // Permission gate: decide whether this script may run at all based on the
        // user's current PermissionSettings + PermissionMode. This runs before any
        // compilation so the user never sees a permission prompt for a script that
        // was going to fail to compile anyway.
        var permSettings = PermissionSettingsStore.Load(API.DatabasePath);
        var permMode = API.CurrentPermissionMode;
        // The loaded settings and mode are kept separately because they are also handed to the
        // ambient context for use during the run.
        var permDecision = PermissionPolicyEvaluator.Evaluate(permSettings, permMode, PermissionActionKind.RunGeneratedScripts);

        // Host "approve and run" — the user explicitly clicked to allow this specific batch.
        // Bypass both auto-allow and auto-deny policy for the duration of this tool call.
        if (ScriptToolApprovalScope.IsGranted(PermissionActionKind.RunGeneratedScripts))
        {
            // Only the decision object is replaced; permSettings and permMode passed to the
            // ambient context keep their loaded values.
            permDecision = new PermissionDecision
            {
                IsAllowed = true,
                RequiresApproval = false,
                ActionKind = PermissionActionKind.RunGeneratedScripts,
                EffectiveBehavior = PermissionBehavior.Allow,
                Reason = "Host-approved pre-run script execution is active for this tool batch."
            };
        }

        if (!permDecision.IsAllowed)
        {
            // RequiresApproval separates "needs a prompt" from an outright block. Both end here
            // with an SKP100 diagnostic, before any compilation work.
            var reason = permDecision.RequiresApproval
                ? "Script execution requires host approval under the current permission settings."
                : "Script execution is blocked by the current permission settings.";
            logEntries.Add("error: " + reason);
            return CreateFailure(
                normalizedAffinity,
                logEntries,
                progressEntries,
                sideEffects,
                diagnostics,
                new[]
                {
                    new ScriptDiagnosticInfo
                    {
                        // Passed as additionalDiagnostics, so it is appended after the shared
                        // list, which is still empty at this point.
                        Id = "SKP100",
                        Severity = "error",
                        Message = reason
                    }
                });
        }

        // PrepareScript writes straight into the shared diagnostics list, so the failure result
        // below reads them from there and not from PreparedScript.Diagnostics.
        var preparedScript = PrepareScript(code, diagnostics);
        if (!preparedScript.Success)
        {
            return CreateFailure(normalizedAffinity, logEntries, progressEntries, sideEffects, diagnostics);
        }

        // Messages are trimmed and blanks are dropped. For example, "  done \n" is stored as
        // "done", while "   " or null adds nothing.
        Action<string> log = message =>
        {
            var normalized = NormalizeCallbackMessage(message);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                logEntries.Add(normalized);
            }
        };
        // Same trimming and blank filtering as the log callback, but entries go to the progress
        // list.
        Action<string> progress = message =>
        {
            var normalized = NormalizeCallbackMessage(message);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                progressEntries.Add(normalized);
            }
        };

        // The ambient context shares the log closure and the sideEffects list, so code the script
        // calls can record into the same collections as the script.
        var ambientContext = new ScriptExecutionAmbientContext(
            permSettings,
            permMode,
            log,
            sideEffects);

        try
        {
            ScriptExecutionResult executionResult;
            // The pool-thread path gets no compose context and a null CurrentItem; those are
            // filled in only on the UI-thread path.
            if (normalizedAffinity == ScriptThreadAffinity.BackgroundAllowed)
            {
                // If the token is already cancelled before the delegate starts, the task itself
                // ends cancelled and reaches the rethrow below.
                executionResult = await Task.Run(async () =>
                {
                    var globals = CreateGlobals(mode, progress, log, cancellationToken, false, null);
                    return await ExecuteCoreAsync(preparedScript, globals, ambientContext, normalizedAffinity, cancellationToken).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                executionResult = await UiThreadTaskRunner.RunAsync(async () =>
                {
                    // Disposing after the run releases the item only when its lookup marked it as
                    // owned (workflow items and explorer selections), not drafts or inspector
                    // items.
                    using var currentItem = ResolveCurrentItem();
                    var globals = CreateGlobals(mode, progress, log, cancellationToken, true, currentItem.Item);
                    // ConfigureAwait(true) keeps the rest of the delegate on the UI thread the
                    // runner started it on.
                    return await ExecuteCoreAsync(preparedScript, globals, ambientContext, normalizedAffinity, cancellationToken).ConfigureAwait(true);
                }, "RunCSharpScript").ConfigureAwait(false);
            }
            // ExecuteCoreAsync leaves these lists unset; they are filled here with the shared
            // collections, which now hold everything recorded during the run.
            executionResult.LogEntries = logEntries;
            executionResult.ProgressEntries = progressEntries;
            executionResult.SideEffects = sideEffects;
            executionResult.Diagnostics = diagnostics;
            return executionResult;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including cancellation observed inside the script, is rethrown so
            // callers can tell it apart from an ordinary failure.
            throw;
        }
        catch (System.Exception ex)
        {
            // Exceptions thrown by the script body also arrive here, because RunAsync rethrows
            // them. They become an SKP500 diagnostic that carries no line or column.
            API.Logger?.Error(ex, "C# script execution failed unexpectedly.");
            diagnostics.Add(new ScriptDiagnosticInfo
            {
                Id = "SKP500",
                Severity = "error",
                Message = ex.Message
            });
            logEntries.Add("error: " + ex.Message);
            return CreateFailure(normalizedAffinity, logEntries, progressEntries, sideEffects, diagnostics);
        }
    }

    /// <summary>
    /// Sets the ambient context only for the duration of RunAsync. The finally block clears it even
    /// when the script throws or is cancelled.
    /// </summary>
    private static async Task<ScriptExecutionResult> ExecuteCoreAsync(
        PreparedScript preparedScript,
        SkipperScriptGlobals globals,
        ScriptExecutionAmbientContext ambientContext,
        ScriptThreadAffinity threadAffinity,
        CancellationToken cancellationToken)
    {
        ScriptState<object>? execution = null;
        ScriptExecutionAmbient.Current = ambientContext;
        try
        {
            API.Logger?.Info(
                "Starting Roslyn script execution. ContractVersion={0}, ThreadAffinity={1}, CodeLength={2}.",
                "1.0",
                threadAffinity,
                preparedScript.Code?.Length ?? 0);
            // ConfigureAwait(true) resumes on the captured context, keeping the UI-thread path on
            // the UI thread after the script finishes.
            execution = await preparedScript.Script.RunAsync(globals, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            ScriptExecutionAmbient.Current = null;
        }

        // ReturnValue is the value of the script's final expression, or null if there is none.
        // RewrittenCode still begins with the preamble, because it came from the full tree.
        return new ScriptExecutionResult
        {
            Success = true,
            ContractVersion = "1.0",
            ThreadAffinity = threadAffinity,
            ReturnValue = execution?.ReturnValue,
            RewrittenCode = preparedScript.Code
        };
    }

    /// <summary>
    /// Works in two passes. The first compiles the original code only to get a syntax tree and
    /// semantic model for validation and rewriting. The second compiles the rewritten code and
    /// collects its diagnostics. An error in either pass stops preparation.
    /// </summary>
    private PreparedScript PrepareScript(string code, List<ScriptDiagnosticInfo> diagnostics)
    {
        var options = CreateScriptOptions();
        // GetCompilation builds the compilation without emitting, which is enough for the tree and
        // semantic model used below.
        var compilation = CSharpScript.Create(BuildExecutableCode(code), options, typeof(SkipperScriptGlobals)).GetCompilation();
        var tree = compilation.SyntaxTrees.FirstOrDefault();
        var root = tree?.GetRoot();

        // Validate may receive null when the compilation has no tree; its returned diagnostics
        // decide whether rewriting happens.
        diagnostics.AddRange(ScriptCodeValidator.Validate(root));
        // Severity is compared as a case-insensitive string, so warnings and info diagnostics do
        // not stop preparation.
        if (diagnostics.Any(d => string.Equals(d.Severity, "error", StringComparison.OrdinalIgnoreCase)))
        {
            return PreparedScript.CreateFailure(diagnostics);
        }

        // Reaching this line relies on tree being non-null, since the validator reported no
        // errors.
        var semanticModel = compilation.GetSemanticModel(tree!);
        var rewriter = new ScriptMutationRewriter(semanticModel);
        var rewrittenRoot = rewriter.Visit(root);
        // ToFullString keeps all trivia, so the result still contains the preamble aliases and
        // #line directive from the first pass. A null root falls back to the original code.
        var rewrittenCode = rewrittenRoot?.ToFullString();
        if (rewrittenCode == null)
        {
            rewrittenCode = code ?? string.Empty;
        }

        // Because the rewritten text already starts with the preamble, BuildExecutableCode returns
        // it unchanged instead of prefixing a second copy.
        var rewrittenExecutableCode = BuildExecutableCode(rewrittenCode);
        var script = CSharpScript.Create(rewrittenExecutableCode, options, typeof(SkipperScriptGlobals));
        // Hidden diagnostics are skipped. Warnings are kept in the shared list and are returned
        // even when execution succeeds.
        var scriptCompilation = script.Compile();
        foreach (var compilationDiagnostic in scriptCompilation)
        {
            if (compilationDiagnostic.Severity == DiagnosticSeverity.Hidden)
            {
                continue;
            }

            diagnostics.Add(ToDiagnosticInfo(compilationDiagnostic));
        }

        if (diagnostics.Any(d => string.Equals(d.Severity, "error", StringComparison.OrdinalIgnoreCase)))
        {
            return PreparedScript.CreateFailure(diagnostics);
        }

        return PreparedScript.CreateSuccess(script, rewrittenCode);
    }

    /// <summary>
    /// References come from the file locations of loaded assemblies and are de-duplicated by path,
    /// ignoring case. When two marker types share an assembly, such as object and List&lt;&gt;, the
    /// second call adds nothing.
    /// </summary>
    private static ScriptOptions CreateScriptOptions()
    {
        var references = new List<MetadataReference>();
        var referencePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddReference(references, referencePaths, typeof(object).Assembly);
        AddReference(references, referencePaths, typeof(Enumerable).Assembly);
        AddReference(references, referencePaths, typeof(Uri).Assembly);
        AddReference(references, referencePaths, typeof(List<>).Assembly);
        AddReference(references, referencePaths, typeof(IWin32Window).Assembly);
        AddReference(references, referencePaths, typeof(Microsoft.Office.Core.COMAddIn).Assembly);
        AddReference(references, referencePaths, typeof(Microsoft.Office.Interop.Outlook.Application).Assembly);
        AddReference(references, referencePaths, typeof(Microsoft.Office.Interop.Word.Document).Assembly);
        AddReference(references, referencePaths, typeof(Redemption.RDOSession).Assembly);
        AddReference(references, referencePaths, typeof(SkipperScriptGlobals).Assembly);
        AddReference(references, referencePaths, typeof(DocumentFormat.OpenXml.OpenXmlElement).Assembly);
        AddReference(references, referencePaths, typeof(DocumentFormat.OpenXml.Packaging.WordprocessingDocument).Assembly);
        // The netstandard facade is looked up in the Facades folder beside the core library and
        // added only if that file exists.
        AddFacadeReferenceIfPresent(references, referencePaths, "netstandard.dll");

        // Default imports come from the contract and work alongside the aliases that the preamble
        // declares in source.
        return ScriptOptions.Default
            .WithReferences(references)
            .WithImports(SkipperScriptContract.GetDefaultImports());
    }

    /// <summary>
    /// The prefix check stops the preamble from being added twice. Null code becomes an empty
    /// string, so the result is the preamble alone.
    /// </summary>
    private static string BuildExecutableCode(string code)
    {
        var normalizedCode = code ?? string.Empty;
        return normalizedCode.StartsWith(ScriptPreamble, StringComparison.Ordinal)
            ? normalizedCode
            : ScriptPreamble + normalizedCode;
    }

    /// <summary>
    /// Skips null assemblies, assemblies with an empty Location such as in-memory ones, and paths
    /// already present. HashSet.Add returns false for a duplicate path.
    /// </summary>
    private static void AddReference(List<MetadataReference> references, HashSet<string> referencePaths, System.Reflection.Assembly assembly)
    {
        if (assembly == null || string.IsNullOrWhiteSpace(assembly.Location) || !referencePaths.Add(assembly.Location))
        {
            return;
        }

        references.Add(MetadataReference.CreateFromFile(assembly.Location));
    }

    private static void AddFacadeReferenceIfPresent(List<MetadataReference> references, HashSet<string> referencePaths, string fileName)
    {
        // The framework directory is taken from the folder holding the core library.
        var frameworkDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location);
        if (string.IsNullOrWhiteSpace(frameworkDirectory))
        {
            return;
        }

        var facadePath = Path.Combine(frameworkDirectory, "Facades", fileName);
        if (!File.Exists(facadePath) || !referencePaths.Add(facadePath))
        {
            return;
        }

        references.Add(MetadataReference.CreateFromFile(facadePath));
    }

    /// <summary>
    /// The owner handle is resolved each time Handle is read, not when the wrapper is built, so the
    /// window active at that moment is used. The handle is zero when there is no active window.
    /// </summary>
    private static DeferredWindowWrapper CreateDeferredUiOwner()
    {
        return new DeferredWindowWrapper(() =>
        {
            var hwnd = API.Application?.ActiveWindow();
            return hwnd == null
                ? IntPtr.Zero
                : OutlookWindowInterop.GetWindowHandle(hwnd);
        });
    }

    /// <summary>
    /// Lets scripts pass an IWin32Window owner whose handle is computed on each read.
    /// </summary>
    private sealed class DeferredWindowWrapper : IWin32Window
    {
        private readonly Func<nint> handleResolver;

        public DeferredWindowWrapper(Func<nint> handleResolver)
        {
            // A null resolver is rejected here so that Handle can call it without checking.
            this.handleResolver = handleResolver ?? throw new ArgumentNullException(nameof(handleResolver));
        }

        public nint Handle => handleResolver();
    }

    /// <summary>
    /// includeActiveComposeContext is true only on the UI-thread path. When it is false, Inspector,
    /// ComposeMailItem and WordDocument are null, and UpdateDraftBodyMarkdown throws.
    /// </summary>
    private static SkipperScriptGlobals CreateGlobals(
        ScriptRunMode mode,
        Action<string> progress,
        Action<string> log,
        CancellationToken cancellationToken,
        bool includeActiveComposeContext,
        object? currentItem)
    {
        // Lookup failures are logged and turned into null by TryGetActiveComposeContext, so
        // building the globals continues.
        var composeContext = includeActiveComposeContext
            ? TryGetActiveComposeContext()
            : null;
        if (includeActiveComposeContext)
        {
            API.Logger?.Info(
                "Captured active compose context for script globals. HasDraft={0}, HasWordDocument={1}, IsInline={2}, WindowHandle={3}.",
                composeContext?.Draft != null,
                composeContext?.WordDocument != null,
                composeContext?.IsInlineResponse ?? false,
                composeContext?.WindowHandle);
        }

        // Trigger is set only in Triggered mode, with a fixed event name, the current UTC time and
        // an empty payload.
        return new SkipperScriptGlobals
        {
            Application = API.Application,
            Inspector = composeContext?.Inspector,
            CurrentItem = currentItem,
            ComposeMailItem = composeContext?.Draft,
            WordDocument = composeContext?.WordDocument,
            RdoSession = API.MainThreadRDOSession,
            Trigger = mode == ScriptRunMode.Triggered
                ? new ScriptTriggerContext
                {
                    EventName = "host.triggered",
                    OccurredAtUtc = DateTimeOffset.UtcNow,
                    Payload = new Dictionary<string, object?>()
                }
                : null,
            UiOwner = CreateDeferredUiOwner(),
            DisplayProgress = progress,
            UpdateDraftBodyMarkdown = markdown =>
            {
                // The check uses the compose context captured when the globals were built, and
                // runs when the script calls the delegate, not at construction.
                if (composeContext?.WordDocument == null)
                {
                    throw new InvalidOperationException("No active Outlook compose editor is available for draft editing.");
                }

                DraftBodyEditor.ReplaceGeneratedContent(composeContext.WordDocument, markdown);
            },
            Log = log,
            CancellationToken = cancellationToken
        };
    }

    /// <summary>
    /// Order of precedence: the workflow scope first, then the pane scope, then whatever Outlook
    /// window is active.
    /// </summary>
    private static ResolvedScriptCurrentItem ResolveCurrentItem()
    {
        if (WorkflowExecutionScope.Current is { } workflowContext)
        {
            return ResolveWorkflowCurrentItem(workflowContext);
        }

        if (PaneToolExecutionScope.Current is { } paneContext)
        {
            return ResolvePaneCurrentItem(paneContext);
        }

        return ResolveActiveCurrentItem();
    }

    /// <summary>
    /// Requires a source entry id; the store id is optional and is passed as Type.Missing when
    /// blank. The fetched item is marked for release, and any lookup exception ends in Empty
    /// through SafeGet.
    /// </summary>
    private static ResolvedScriptCurrentItem ResolveWorkflowCurrentItem(WorkflowExecutionContext workflowContext)
    {
        if (workflowContext == null || string.IsNullOrWhiteSpace(workflowContext.SourceEntryId))
        {
            return ResolvedScriptCurrentItem.Empty;
        }

        var currentItem = SafeGet(() =>
        {
            var app = API.Application;
            if (app == null)
            {
                return (object?)null;
            }

            var session = app.Session;
            if (session == null)
            {
                return (object?)null;
            }

            var entryId = workflowContext.SourceEntryId;
            object storeIdArg = string.IsNullOrWhiteSpace(workflowContext.SourceStoreId)
                ? Type.Missing
                : workflowContext.SourceStoreId;
            return session.GetItemFromID(entryId, storeIdArg);
        });

        return currentItem == null
            ? ResolvedScriptCurrentItem.Empty
            : new ResolvedScriptCurrentItem(currentItem, true);
    }

    /// <summary>
    /// Precedence: a compose draft in the pane's window; then active-window resolution when the
    /// handle is zero; then the matching inspector's item for inspector panes; otherwise the first
    /// selected item in the matching explorer.
    /// </summary>
    private static ResolvedScriptCurrentItem ResolvePaneCurrentItem(PaneToolExecutionContext paneContext)
    {
        if (paneContext == null)
        {
            return ResolvedScriptCurrentItem.Empty;
        }

        var scopedDraft = TryGetScopedComposeDraft(paneContext.WindowHandle);
        if (scopedDraft != null)
        {
            return new ResolvedScriptCurrentItem(scopedDraft, false);
        }

        if (paneContext.WindowHandle == IntPtr.Zero)
        {
            return ResolveActiveCurrentItem();
        }

        if (paneContext.SurfaceKind == TranscriptSurfaceKind.Inspector)
        {
            var inspector = FindInspectorByHandle(paneContext.WindowHandle);
            // If no inspector matches the handle, inspector is null, the item is null and Empty is
            // returned. A found item is not marked for release.
            var item = SafeGet(() => (object?)inspector?.CurrentItem);
            return item == null
                ? ResolvedScriptCurrentItem.Empty
                : new ResolvedScriptCurrentItem(item, false);
        }

        return ResolveExplorerSelectionCurrentItem(FindExplorerByHandle(paneContext.WindowHandle));
    }

    /// <summary>
    /// Tries an active compose draft, then the active inspector's item, then the first item
    /// selected in the active explorer.
    /// </summary>
    private static ResolvedScriptCurrentItem ResolveActiveCurrentItem()
    {
        var scopedDraft = TryGetScopedComposeDraft(IntPtr.Zero);
        if (scopedDraft != null)
        {
            return new ResolvedScriptCurrentItem(scopedDraft, false);
        }

        var inspector = SafeGet(() => API.Application?.ActiveInspector());
        var inspectorItem = SafeGet(() => (object?)inspector?.CurrentItem);
        if (inspectorItem != null)
        {
            return new ResolvedScriptCurrentItem(inspectorItem, false);
        }

        var explorer = SafeGet(() => API.Application?.ActiveExplorer());
        return ResolveExplorerSelectionCurrentItem(explorer);
    }

    /// <summary>
    /// A zero handle accepts any active draft. Otherwise the draft is returned only when the
    /// compose window handle is known and equal; a null compose handle gives null.
    /// </summary>
    private static object? TryGetScopedComposeDraft(nint windowHandle)
    {
        var composeContext = TryGetActiveComposeContext();
        if (composeContext?.Draft == null)
        {
            return null;
        }

        if (windowHandle == IntPtr.Zero)
        {
            return composeContext.Draft;
        }

        return composeContext.WindowHandle.HasValue && new IntPtr(composeContext.WindowHandle.Value) == windowHandle
            ? composeContext.Draft
            : null;
    }

    /// <summary>
    /// Outlook selections are 1-based, so index 1 is the first selected item. The selection is
    /// released in finally, while the returned item is marked for release by its owner.
    /// </summary>
    private static ResolvedScriptCurrentItem ResolveExplorerSelectionCurrentItem(Explorer? explorer)
    {
        Selection? selection = null;
        try
        {
            selection = SafeGet(() => explorer?.Selection);
            // SafeGet returns 0 when reading Count fails, so an unreadable count is treated as an
            // empty selection.
            if (selection == null || SafeGet(() => selection.Count) <= 0)
            {
                return ResolvedScriptCurrentItem.Empty;
            }

            var item = SafeGet(() => (object?)selection[1]);
            return item == null
                ? ResolvedScriptCurrentItem.Empty
                : new ResolvedScriptCurrentItem(item, true);
        }
        finally
        {
            ReleaseComObject(selection);
        }
    }

    /// <summary>
    /// A handle that cannot be read yields zero, which cannot match, because a zero windowHandle
    /// was already rejected. The Explorers collection is released in finally, but the matched
    /// explorer is returned unreleased.
    /// </summary>
    private static Microsoft.Office.Interop.Outlook.Explorer? FindExplorerByHandle(nint windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return null;
        }

        Microsoft.Office.Interop.Outlook.Explorers? explorers = null;
        try
        {
            explorers = API.Application?.Explorers;
            if (explorers == null)
            {
                return null;
            }

            foreach (Microsoft.Office.Interop.Outlook.Explorer explorer in explorers)
            {
                if (explorer == null)
                {
                    continue;
                }

                if (SafeGet(() => OutlookWindowInterop.GetWindowHandle(explorer)) == windowHandle)
                {
                    return explorer;
                }
            }

            return null;
        }
        finally
        {
            ReleaseComObject(explorers);
        }
    }

    /// <summary>
    /// Mirrors FindExplorerByHandle over the Inspectors collection, releasing the collection but
    /// not the returned inspector.
    /// </summary>
    private static Microsoft.Office.Interop.Outlook.Inspector? FindInspectorByHandle(nint windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return null;
        }

        Microsoft.Office.Interop.Outlook.Inspectors? inspectors = null;
        try
        {
            inspectors = API.Application?.Inspectors;
            if (inspectors == null)
            {
                return null;
            }

            foreach (Microsoft.Office.Interop.Outlook.Inspector inspector in inspectors)
            {
                if (inspector == null)
                {
                    continue;
                }

                if (SafeGet(() => OutlookWindowInterop.GetWindowHandle(inspector)) == windowHandle)
                {
                    return inspector;
                }
            }

            return null;
        }
        finally
        {
            ReleaseComObject(inspectors);
        }
    }

    /// <summary>
    /// Any resolver exception is logged as a warning and becomes null, so callers treat it as "no
    /// compose window".
    /// </summary>
    private static ActiveComposeContext? TryGetActiveComposeContext()
    {
        try
        {
            return ActiveComposeContextResolver.Resolve();
        }
        catch (System.Exception ex)
        {
            API.Logger?.Warn(ex, "Could not capture the active Outlook compose context for script globals.");
            return null;
        }
    }

    /// <summary>
    /// Null or whitespace-only messages become null; anything else is trimmed at both ends.
    /// </summary>
    private static string? NormalizeCallbackMessage(string? message)
    {
        return string.IsNullOrWhiteSpace(message) ? null : message.Trim();
    }

    /// <summary>
    /// Swallows every exception and returns default: null for references and 0 for numbers, as the
    /// selection count check relies on.
    /// </summary>
    private static T? SafeGet<T>(Func<T?> getter)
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
    /// Only runtime-callable wrappers are released; null and ordinary managed objects are ignored.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value != null && Marshal.IsComObject(value))
        {
            Marshal.ReleaseComObject(value);
        }
    }

    /// <summary>
    /// Pairs a resolved item with whether this code owns it. The shared Empty instance holds no
    /// item and has the flag false, so disposing it does nothing.
    /// </summary>
    private sealed class ResolvedScriptCurrentItem : IDisposable
    {
        public static readonly ResolvedScriptCurrentItem Empty = new(null, false);

        private readonly bool _releaseWhenDone;

        public ResolvedScriptCurrentItem(object? item, bool releaseWhenDone)
        {
            Item = item;
            _releaseWhenDone = releaseWhenDone;
        }

        public object? Item { get; }

        public void Dispose()
        {
            if (!_releaseWhenDone)
            {
                return;
            }

            ReleaseComObject(Item);
        }
    }

    private static ScriptDiagnosticInfo ToDiagnosticInfo(Diagnostic diagnostic)
    {
        var lineSpan = diagnostic.Location.GetMappedLineSpan();
        return new ScriptDiagnosticInfo
        {
            Id = diagnostic.Id,
            Severity = diagnostic.Severity.ToString().ToLowerInvariant(),
            Message = diagnostic.GetMessage(System.Globalization.CultureInfo.InvariantCulture),
            Line = lineSpan.StartLinePosition.Line + 1,
            Column = lineSpan.StartLinePosition.Character + 1
        };
    }

    /// <summary>
    /// Diagnostics are copied into a new list, so appending the extra ones does not alter the
    /// caller's shared list. A null list is treated as empty.
    /// </summary>
    private static ScriptExecutionResult CreateFailure(
        ScriptThreadAffinity threadAffinity,
        IReadOnlyList<string> logEntries,
        IReadOnlyList<string> progressEntries,
        IReadOnlyList<string> sideEffects,
        IReadOnlyList<ScriptDiagnosticInfo> diagnostics,
        IEnumerable<ScriptDiagnosticInfo>? additionalDiagnostics = null)
    {
        var mergedDiagnostics = new List<ScriptDiagnosticInfo>(diagnostics ?? Array.Empty<ScriptDiagnosticInfo>());
        if (additionalDiagnostics != null)
        {
            mergedDiagnostics.AddRange(additionalDiagnostics);
        }

        return new ScriptExecutionResult
        {
            Success = false,
            ContractVersion = "1.0",
            ThreadAffinity = threadAffinity,
            LogEntries = logEntries,
            ProgressEntries = progressEntries,
            SideEffects = sideEffects,
            Diagnostics = mergedDiagnostics
        };
    }

    /// <summary>
    /// Script and Code are set only by CreateSuccess; a failed instance carries only diagnostics.
    /// </summary>
    private sealed class PreparedScript
    {
        public bool Success { get; private set; }
        public Microsoft.CodeAnalysis.Scripting.Script<object>? Script { get; private set; }
        public string? Code { get; private set; }
        public IReadOnlyList<ScriptDiagnosticInfo> Diagnostics { get; private set; } = Array.Empty<ScriptDiagnosticInfo>();

        public static PreparedScript CreateSuccess(Microsoft.CodeAnalysis.Scripting.Script<object> script, string code)
        {
            return new PreparedScript
            {
                Success = true,
                Script = script,
                Code = code,
                Diagnostics = Array.Empty<ScriptDiagnosticInfo>()
            };
        }

        public static PreparedScript CreateFailure(IReadOnlyList<ScriptDiagnosticInfo> diagnostics)
        {
            return new PreparedScript
            {
                Success = false,
                Diagnostics = diagnostics ?? Array.Empty<ScriptDiagnosticInfo>()
            };
        }
    }
}
