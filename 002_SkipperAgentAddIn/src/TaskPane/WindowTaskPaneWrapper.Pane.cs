/*
 * Binds one browser-based task pane control to a single Outlook Explorer or Inspector window and
 * keeps that window's chat state beside it. The constructor checks every callback, works out the
 * window kind, creates the conversation history, the script approval map and the active-run slot,
 * adds the custom task pane, and only then hooks pane visibility, control size and the window's
 * Close event. Dispose undoes those hooks, disposes the active-run slot, removes the pane,
 * disposes the control and calls the closed callback as its last step.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.TaskPane
{
    internal sealed partial class WindowTaskPaneWrapper
    {
        /// <summary>
        /// Set by the first Dispose call; every later call returns at once, so the closed callback
        /// runs no more than one time.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The suggested message actions the pane shows now.
        /// </summary>
        public IReadOnlyList<PaneConversationSuggestedAction> CurrentSuggestedMessageActions
        {
            get { return this.TaskPaneControl.CurrentSuggestedMessageActions; }
        }

        /// <summary>
        /// Creates the custom task pane for an Explorer or Inspector window and follows its
        /// visibility, width and the window's Close event.
        /// </summary>
        public WindowTaskPaneWrapper(
            ThisAddIn addin,
            object window,
            BrowserTaskPaneControl taskPaneControl,
            string title,
            Action<bool> visibleChanged,
            Action<int> widthChanged,
            int width,
            Action closed)
        {
            this.addin = addin ?? throw new ArgumentNullException(nameof(addin));
            this.TaskPaneControl = taskPaneControl ?? throw new ArgumentNullException(nameof(taskPaneControl));
            this.visibleChanged = visibleChanged ?? throw new ArgumentNullException(nameof(visibleChanged));
            this.widthChanged = widthChanged ?? throw new ArgumentNullException(nameof(widthChanged));
            this.closed = closed ?? throw new ArgumentNullException(nameof(closed));
            // Both casts yield null for any other object, null included, and the check below turns
            // that case into an ArgumentException.
            this.explorer = window as Explorer;
            this.inspector = window as Inspector;
            if (this.explorer == null && this.inspector == null)
            {
                throw new ArgumentException("The window must be an Outlook Explorer or Inspector.", nameof(window));
            }

            this.SurfaceKind = this.inspector != null ? TranscriptSurfaceKind.Inspector : TranscriptSurfaceKind.Explorer;
            this.WindowHandle = taskPaneControl.HostWindowHandle;
            this.ConversationHistory = new List<AgentConversationItem>();
            // Ordinal comparison: approval keys match only on exact characters, with no case or
            // culture folding.
            this.PendingScriptApprovals = new Dictionary<string, PendingScriptToolApproval>(StringComparer.Ordinal);
            this.ActiveChatRun = new ExclusiveCancellationSlot();

            this.taskPane = addin.CustomTaskPanes.Add(taskPaneControl, title ?? string.Empty, window);
            this.taskPane.Width = width;
            this.lastKnownWidth = width;
            this.taskPane.VisibleChanged += this.OnTaskPaneVisibleChanged;
            // The size handler is attached after the width is set, so the initial width assignment
            // above is not reported through it.
            taskPaneControl.SizeChanged += this.OnTaskPaneControlSizeChanged;
            // Close is reached through the events interface because the interop window types also
            // have a Close method of the same name.
            if (this.explorer != null)
            {
                ((ExplorerEvents_10_Event)this.explorer).Close += this.OnWindowClosed;
            }
            else
            {
                ((InspectorEvents_10_Event)this.inspector).Close += this.OnWindowClosed;
            }
        }

        /// <summary>
        /// Unhooks the events, cancels a running chat turn, removes the pane and then reports
        /// closed. Later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            if (this.explorer != null)
            {
                ((ExplorerEvents_10_Event)this.explorer).Close -= this.OnWindowClosed;
            }
            else if (this.inspector != null)
            {
                ((InspectorEvents_10_Event)this.inspector).Close -= this.OnWindowClosed;
            }

            this.TaskPaneControl.SizeChanged -= this.OnTaskPaneControlSizeChanged;
            this.ActiveChatRun.Dispose();
            // The pane reference is nulled after removal, so removal from the collection happens
            // at most once.
            if (this.taskPane != null)
            {
                this.taskPane.VisibleChanged -= this.OnTaskPaneVisibleChanged;
                this.addin.CustomTaskPanes.Remove(this.taskPane);
                this.taskPane = null;
            }

            this.TaskPaneControl.Dispose();
            // Invoked last, after the pane and control are gone, so the owner is told of the close
            // only once everything is released.
            this.closed();
        }
    }
}
