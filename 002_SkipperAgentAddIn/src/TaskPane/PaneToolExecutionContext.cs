using Skipper.Agent.Core;
using System;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Immutable task-pane ownership snapshot associated with the currently executing tool call.
    /// </summary>
    internal sealed class PaneToolExecutionContext
    {
        #region Constructors

        /// <summary>
        /// Initialises a new pane execution context.
        /// </summary>
        /// <param name="windowHandle">Inspector window handle.</param>
        /// <param name="surfaceKind">Submitting transcript surface kind.</param>
        public PaneToolExecutionContext(IntPtr windowHandle, TranscriptSurfaceKind surfaceKind)
        {
            // Both values are set once here and never change, so the snapshot can be shared across
            // async continuations.
            WindowHandle = windowHandle;
            SurfaceKind = surfaceKind;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the Outlook inspector window handle that owns the currently executing tool call.
        /// </summary>
        public IntPtr WindowHandle { get; }

        /// <summary>
        /// Gets the transcript surface that initiated the currently executing tool call.
        /// </summary>
        public TranscriptSurfaceKind SurfaceKind { get; }

        #endregion
    }
}
