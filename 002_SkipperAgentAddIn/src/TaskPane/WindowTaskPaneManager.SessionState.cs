/*
 * Tracks, for one compose inspector session, the conversation items and transcript event ids to
 * show, plus a seed copy of each that the live lists can be rebuilt from. Every add path skips
 * nulls, ids of zero or below, and entries already present, so each list keeps first-seen order
 * without repeats. EnsureSeed must run before ResetToSeed has anything to restore. A small wrapper
 * also exposes a raw window handle as an IWin32Window.
 */
using Microsoft.Office.Interop.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Microsoft.Web.WebView2.Core;
using NLog;
using Skipper.Agent.AddIn.TaskPane;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;
using Skipper.Agent.Workflows;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Outlook;
using Office = Microsoft.Office.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace Skipper.Agent.AddIn.TaskPane
{
    internal sealed partial class WindowTaskPaneManager : IDisposable
    {
        private sealed partial class ComposeInspectorSessionState
        {
            /// <summary>
            /// Seeds are captured only by the first call that finds them empty, so later calls with
            /// different seeds leave them untouched. For example, a first call with items A and B
            /// seeds and fills [A, B]; a later call with C changes nothing. Live lists are filled
            /// from the stored seeds only while they are still empty, so items added after seeding
            /// survive.
            /// </summary>
            public void EnsureSeed(IReadOnlyList<AgentConversationItem> seedConversationItems, IReadOnlyList<long> seedTranscriptEventIds)
            {
                if (SeedConversationItems.Count == 0)
                {
                    AddConversationItems(SeedConversationItems, seedConversationItems);
                }

                if (SeedTranscriptEventIds.Count == 0)
                {
                    AddTranscriptEventIds(SeedTranscriptEventIds, seedTranscriptEventIds);
                }

                // Copies from the stored seed list rather than the argument, so the live list
                // matches the seed even when this call's seed argument was ignored.
                if (ConversationItems.Count == 0)
                {
                    AddRange(SeedConversationItems);
                }

                if (TranscriptEventIds.Count == 0)
                {
                    AddTranscriptEventIds(SeedTranscriptEventIds);
                }
            }

            public void Add(AgentConversationItem conversationItem)
            {
                // Duplicate detection relies on the list's Contains, so an item equal to one
                // already held is dropped, and a null is dropped.
                if (conversationItem == null || ConversationItems.Contains(conversationItem) == true)
                {
                    return;
                }

                ConversationItems.Add(conversationItem);
            }

            public void AddRange(IReadOnlyList<AgentConversationItem> conversationItems)
            {
                if (conversationItems == null)
                {
                    return;
                }

                for (var index = 0; index < conversationItems.Count; index++)
                {
                    Add(conversationItems[index]);
                }
            }

            public bool Contains(AgentConversationItem conversationItem)
            {
                return conversationItem != null && ConversationItems.Contains(conversationItem) == true;
            }

            public void AddTranscriptEventId(long transcriptEventId)
            {
                // Zero and negative ids count as no event. With ids 5, 0, 5 and -2, only 5 is
                // stored once.
                if (transcriptEventId <= 0 || TranscriptEventIds.Contains(transcriptEventId) == true)
                {
                    return;
                }

                TranscriptEventIds.Add(transcriptEventId);
            }

            public void AddTranscriptEventIds(IReadOnlyList<long> transcriptEventIds)
            {
                AddTranscriptEventIds(TranscriptEventIds, transcriptEventIds);
            }

            /// <summary>
            /// Throws away everything added since seeding and rebuilds both live lists from the
            /// seeds through the same filtering adders.
            /// </summary>
            public void ResetToSeed()
            {
                ConversationItems.Clear();
                AddRange(SeedConversationItems);
                TranscriptEventIds.Clear();
                AddTranscriptEventIds(SeedTranscriptEventIds);
            }

            /// <summary>
            /// Shared by the seed and live lists; the target list is passed in so one routine
            /// serves both. Each Contains check scans the target, so the cost grows with the square
            /// of the list size.
            /// </summary>
            private static void AddConversationItems(List<AgentConversationItem> target, IReadOnlyList<AgentConversationItem> conversationItems)
            {
                if (target == null || conversationItems == null)
                {
                    return;
                }

                for (var index = 0; index < conversationItems.Count; index++)
                {
                    var conversationItem = conversationItems[index];
                    if (conversationItem != null && target.Contains(conversationItem) == false)
                    {
                        target.Add(conversationItem);
                    }
                }
            }

            /// <summary>
            /// Applies the same positive-id and no-repeat rules as AddTranscriptEventId, but to any
            /// given target list.
            /// </summary>
            private static void AddTranscriptEventIds(List<long> target, IReadOnlyList<long> transcriptEventIds)
            {
                if (target == null || transcriptEventIds == null)
                {
                    return;
                }

                for (var index = 0; index < transcriptEventIds.Count; index++)
                {
                    var transcriptEventId = transcriptEventIds[index];
                    if (transcriptEventId > 0 && target.Contains(transcriptEventId) == false)
                    {
                        target.Add(transcriptEventId);
                    }
                }
            }
        }

        /// <summary>
        /// Disposing only zeroes the stored handle; the window it referred to is left as it is.
        /// </summary>
        private sealed class NativeWindowWrapper : IWin32Window, IDisposable
        {
            public NativeWindowWrapper(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }

            public void Dispose()
            {
                Handle = IntPtr.Zero;
            }
        }
    }
}
