/*
 * Declares the shared contracts the add-in's parts build on: interfaces for connection-provider
 * integrations and their resolver, delegates for Outlook explorer, inspector and reply events, and
 * enums for settings pages, learning imports, capture, dictation, scripting and workflow progress.
 * It also declares the COM interop interface for `IOleWindow`. Most members have no bodies here,
 * so the behaviour lives in whatever types implement or consume them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn
{
    /// <summary>
    /// Each operation takes the `ConnectionSettings` explicitly, so implementations can report
    /// status, setup actions and test results for any settings passed in.
    /// </summary>
    internal interface IConnectionProviderIntegration
    {
        ConnectionProviderStatus GetStatus(ConnectionSettings settings);

        IReadOnlyList<Utils.IProviderSetupAction> GetSetupActions(ConnectionSettings settings);

        Task<ProviderConnectionTestResult> TestConnectionAsync(ConnectionSettings settings, CancellationToken cancellationToken);
    }

    internal interface IConnectionProviderIntegrationResolver
    {
        /// <summary>
        /// Maps a `ConnectionProvider` value to the integration that serves it, so callers work
        /// only through `IConnectionProviderIntegration`.
        /// </summary>
        IConnectionProviderIntegration Resolve(ConnectionProvider provider);
    }
}

namespace Skipper.Agent.AddIn.Forms
{
    internal enum SettingsFormPage
    {
        Connection,
        Permissions,
        Workflows,
        Learnings,
        General,
        Logging,
        About
    }
}

namespace Skipper.Agent.AddIn.Outlook
{
    internal delegate void ExplorerEvent(Explorer explorer);

    /// <summary>
    /// The GUID is the standard IID of the native `IOleWindow` interface. Because it is
    /// `InterfaceIsIUnknown`, calls go through the vtable by position, so the method order below
    /// must match the native interface or calls would hit the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("00000114-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleWindow
    {
        /// <summary>
        /// Without `PreserveSig`, a failing HRESULT from this call surfaces as a .NET exception
        /// rather than a return code.
        /// </summary>
        void GetWindow(out IntPtr phwnd);

        /// <summary>
        /// `UnmanagedType.Bool` marshals the flag as a 4-byte Win32 BOOL, as the native signature
        /// expects.
        /// </summary>
        void ContextSensitiveHelp([In, MarshalAs(UnmanagedType.Bool)] bool enterMode);
    }

    internal delegate void InspectorEvent(Inspector inspector);

    internal enum MailMemoryKnowledgeLearningMode
    {
        AutomaticIncremental,
        ManualFullRebuild
    }

    internal delegate void ReplyEvent(object originalItem, object newItem);

    internal enum SentItemsLearningImportMode
    {
        Automatic,
        ManualFullRebuild,
        ManualSentItemsProfileRebuild,
        ManualMailboxKnowledgeRebuild
    }

    internal enum SentItemsLearningImportProgressSource
    {
        SentItems,
        MailboxKnowledge
    }

    internal enum SentItemsLearningUpdateMode
    {
        FullRebuild,
        Incremental
    }

    internal static class SkipperNamedPropertySet
    {
        /// <summary>
        /// Held as a string, so any code that needs a `Guid` value has to parse it first.
        /// </summary>
        internal const string PropertySetGuid = "5E1B7B76-3DD8-4CD5-A0B0-7D5EC5377A61";
    }

    internal enum VoiceMessageAttachmentFailureKind
    {
        NoCapture,
        NoCurrentMessage
    }
}

namespace Skipper.Agent.AddIn.Scripting
{
    internal interface IScriptMutationApprovalPrompter
    {
        bool RequestApproval(PermissionActionKind actionKind, string actionLabel, string reason);
    }

    internal enum ScriptRunMode
    {
        Action,
        Triggered
    }

    internal enum ScriptThreadAffinity
    {
        BackgroundAllowed,
        MainThreadRequired
    }
}

namespace Skipper.Agent.AddIn.Utils
{
    internal enum DictationStateKind
    {
        Idle,
        Recording,
        Transcribing
    }

    internal interface ICodexCliProbe
    {
        CodexCliProbeResult ProbeAvailability();

        Task<CodexCliProbeResult> ProbeRequestAsync(string model, CancellationToken cancellationToken);
    }

    internal interface IProviderSetupAction
    {
        string CaptionKey { get; }

        string ButtonTextKey { get; }

        ProviderSetupActionResult Execute();
    }

    internal enum MailMemoryCaptureStateKind
    {
        Idle,
        Running,
        Paused
    }

    internal enum SentItemsLearningImportStateKind
    {
        Idle,
        Running,
        Completed,
        Failed,
        Canceled
    }
}

namespace Skipper.Agent.AddIn.Workflows
{
    internal enum WorkflowExecutionProgressKind
    {
        ToolTrace,
        ItemCompleted
    }
}
