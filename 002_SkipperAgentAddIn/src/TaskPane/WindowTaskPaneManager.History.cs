/*
 * Loads a surface's saved conversation into its task-pane browser control once, and keeps compose
 * inspector sessions and transcript ids in step after an inspector message is committed. Each step
 * runs inside its own try/catch, so failures are logged and never reach the caller. The wrapper's
 * HasHydratedConversation flag is the state that guards against loading twice.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Exception = System.Exception;

namespace Skipper.Agent.AddIn.TaskPane
{
    internal sealed partial class WindowTaskPaneManager : IDisposable
    {
        /// <summary>
        /// Loads the persisted conversation history for one surface if it has not been loaded yet.
        /// </summary>
        private async Task EnsureConversationHistoryLoadedAsync(WindowTaskPaneWrapper wrapper)
        {
            // A null wrapper or an already hydrated one returns at once, so repeated calls do no
            // work.
            if (wrapper == null ||
                wrapper.HasHydratedConversation)
                return;

            try
            {
                this.HydrateConversationHistory(wrapper);
                await wrapper.TaskPaneControl.LoadConversationAsync(wrapper.ConversationHistory).ConfigureAwait(false);
                // The flag is set only after the control has finished loading. If either earlier
                // step throws, it stays false and the next call tries the whole load again.
                wrapper.HasHydratedConversation = true;
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Failed to initialize task-pane conversation history.");
            }
        }

        /// <summary>
        /// Keeps the active inspector session aligned with a newly committed inspector message.
        /// </summary>
        private async Task CaptureInspectorPersistedItemAsync(
            WindowTaskPaneWrapper wrapper,
            AgentConversationItem conversationItem,
            List<ComposeInspectorSessionState> activeComposeSessions)
        {
            try
            {
                // Capture runs before sync because sync works from the activeComposeSessions list
                // that capture is given first.
                await this.CaptureComposeInspectorSessionsAsync(wrapper, conversationItem, activeComposeSessions).ConfigureAwait(false);
                await this.SyncComposeInspectorSessionsAsync(activeComposeSessions, conversationItem).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Compose inspector handoff sync failed. SurfaceKind={0}, ConversationKind={1}.",
                    wrapper?.SurfaceKind,
                    conversationItem?.Kind);
            }

            // This runs outside the try above, so transcript ids are still persisted even when
            // capture or sync has failed.
            await this.TryAppendInspectorTranscriptIdsAsync(wrapper, conversationItem).ConfigureAwait(false);
        }

        /// <summary>
        /// Appends the persisted transcript ids of an inspector item and logs any failure.
        /// </summary>
        private async Task TryAppendInspectorTranscriptIdsAsync(
            WindowTaskPaneWrapper wrapper,
            AgentConversationItem conversationItem)
        {
            try
            {
                await this.PersistInspectorTranscriptIdAsync(wrapper, conversationItem).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A missing TranscriptEventId is logged as "<null>" so the message still reads
                // clearly when there is no id.
                API.Logger?.Error(ex,
                    "Persisting inspector draft transcript ids failed. SurfaceKind={0}, ConversationKind={1}, TranscriptEventId={2}.",
                    wrapper?.SurfaceKind,
                    conversationItem?.Kind,
                    conversationItem?.TranscriptEventId.HasValue == true
                        ? conversationItem.TranscriptEventId.Value.ToString()
                        : "<null>");
            }
        }

    }
}
