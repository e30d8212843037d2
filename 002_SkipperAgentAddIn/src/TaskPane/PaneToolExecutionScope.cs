using Skipper.Agent.Core;
using System;
using System.Threading;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Stores the active task-pane owner for the currently executing agent tool call.
    /// </summary>
    internal sealed class PaneToolExecutionScope : IDisposable
    {
        #region Fields

        /// <summary>
        /// Async-local execution context for the currently running tool call.
        /// </summary>
        private static readonly AsyncLocal<PaneToolExecutionContext> CurrentContext = new AsyncLocal<PaneToolExecutionContext>();

        /// <summary>
        /// Context restored when the current scope is disposed.
        /// </summary>
        private readonly PaneToolExecutionContext previousContext;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialises a new pane execution scope.
        /// </summary>
        /// <param name="previousContext">Previously active execution context.</param>
        private PaneToolExecutionScope(PaneToolExecutionContext previousContext)
        {
            // Only the prior value is kept; disposing restores it, which lets scopes nest.
            this.previousContext = previousContext;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the currently active task-pane execution context for the running tool call, if any.
        /// </summary>
        public static PaneToolExecutionContext Current => CurrentContext.Value;

        #endregion

        #region Methods

        /// <summary>
        /// Enters a new task-pane execution scope.
        /// </summary>
        /// <param name="windowHandle">Inspector window handle.</param>
        /// <param name="surfaceKind">Submitting transcript surface kind.</param>
        /// <returns>The disposable scope that restores the previous context.</returns>
        public static PaneToolExecutionScope Enter(IntPtr windowHandle, TranscriptSurfaceKind surfaceKind)
        {
            // The outer context is captured before replacement so nested tool calls unwind back to
            // it in order.
            PaneToolExecutionContext previousContext = CurrentContext.Value;
            // AsyncLocal flows the value into awaited continuations started in this scope, and
            // changes made inside those continuations do not leak back to the caller.
            CurrentContext.Value = new PaneToolExecutionContext(windowHandle, surfaceKind);
            return new PaneToolExecutionScope(previousContext);
        }

        /// <summary>
        /// Restores the previously active execution context.
        /// </summary>
        public void Dispose()
        {
            // Dispose sets the value back rather than clearing it, so disposing out of order can
            // reinstate a stale context.
            CurrentContext.Value = this.previousContext;
        }

        #endregion
    }
}
