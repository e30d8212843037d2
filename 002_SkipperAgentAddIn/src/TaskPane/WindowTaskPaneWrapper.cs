using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Wraps a window and its associated custom task pane, managing events, conversation history, and approvals.
    /// </summary>
    internal sealed partial class WindowTaskPaneWrapper : IDisposable
    {
        /// <summary>
        /// The three callbacks are invoked without null checks, so the constructor must supply all
        /// of them.
        /// </summary>
        private readonly ThisAddIn addin;
        private readonly Action<bool> visibleChanged;
        private readonly Action<int> widthChanged;
        private readonly Action closed;
        
        /// <summary>
        /// Only one of explorer or inspector is expected to be set; Window returns explorer first.
        /// </summary>
        private Explorer explorer;
        private Inspector inspector;
        private CustomTaskPane taskPane;
        /// <summary>
        /// Holds the last width passed to widthChanged, so repeated size events with the same width
        /// do nothing.
        /// </summary>
        private int lastKnownWidth;


        /// <summary>
        /// Gets the underlying custom task pane instance.
        /// </summary>
        public CustomTaskPane CustomTaskPane { get { return this.taskPane; } }

        /// <summary>
        /// Gets the web browser control managing the DOM.
        /// </summary>
        public BrowserTaskPaneControl TaskPaneControl { get; }

        /// <summary>
        /// Gets the identifying kind of the parent surface (e.g., Explorer or Inspector).
        /// </summary>
        public TranscriptSurfaceKind SurfaceKind { get; }

        /// <summary>
        /// Gets the native window handle.
        /// </summary>
        public IntPtr WindowHandle { get; }

        /// <summary>
        /// Gets the resolved window object (Explorer or Inspector).
        /// </summary>
        public object Window { get { return (object)this.explorer ?? this.inspector; } }

        /// <summary>
        /// Gets the in-memory conversation history for this window.
        /// </summary>
        public List<AgentConversationItem> ConversationHistory { get; }

        /// <summary>
        /// Gets the pending tool approvals.
        /// </summary>
        public Dictionary<string, PendingScriptToolApproval> PendingScriptApprovals { get; }

        /// <summary>
        /// Gets the exclusive cancellation slot for manage chat commands originating from this surface.
        /// </summary>
        public ExclusiveCancellationSlot ActiveChatRun { get; }

        /// <summary>
        /// Gets or sets a value indicating whether history has been hydrated.
        /// </summary>
        public Boolean HasHydratedConversation { get; set; }

        /// <summary>
        /// Gets or sets the last known item EntryID.
        /// </summary>
        public String LastKnownItemEntryId { get; set; }

        /// <summary>
        /// Gets or sets the last known item Outlook search key hex.
        /// </summary>
        public String LastKnownItemSearchKeyHex { get; set; }

        /// <summary>
        /// Raises the VisibleChanged event callback from the pane.
        /// </summary>
        private void OnTaskPaneVisibleChanged(Object sender, EventArgs e)
        {
            // Reports false when the pane is gone, so the callback never reads Visible from a null
            // pane.
            this.visibleChanged(this.taskPane != null && this.taskPane.Visible);
        }

        /// <summary>
        /// Raises the width resize callback from the pane host.
        /// </summary>
        private void OnTaskPaneControlSizeChanged(Object sender, EventArgs e)
        {
            if (this.taskPane == null)
                return;

            Int32 width = this.taskPane.Width;
            // Zero or negative widths occur while the pane is hidden or being laid out and are not
            // reported; unchanged widths are skipped to avoid duplicate callbacks.
            if (width <= 0 || width == this.lastKnownWidth)
                return;

            // Stored before the callback, so a resize raised during the callback sees the new
            // width and is ignored.
            this.lastKnownWidth = width;
            this.widthChanged(width);
        }

        /// <summary>
        /// Disposes the wrapper when the window closes.
        /// </summary>
        private void OnWindowClosed()
        {
            // Closing the window tears down the wrapper, so it must not be used after this event.
            this.Dispose();
        }
    }
}
