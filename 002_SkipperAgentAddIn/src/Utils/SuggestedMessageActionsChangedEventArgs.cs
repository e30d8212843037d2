/*
 * Event data listing the suggested actions for one message, identified by its entry ID and a
 * hexadecimal search key.
 */
using System;
using System.Collections.Generic;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Utils
{
    internal sealed class SuggestedMessageActionsChangedEventArgs : EventArgs
    {
        public SuggestedMessageActionsChangedEventArgs(
            string entryId,
            string searchKeyHex,
            IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            this.EntryId = entryId;
            this.SearchKeyHex = searchKeyHex;
            // The list is copied, so later changes to the caller's list do not reach handlers, and
            // null becomes an empty list, so handlers never see null.
            this.Actions = actions != null
                ? new List<SuggestedMessageActionDescriptor>(actions)
                : (IReadOnlyList<SuggestedMessageActionDescriptor>)Array.Empty<SuggestedMessageActionDescriptor>();
        }

        public string EntryId { get; }

        public string SearchKeyHex { get; }

        public IReadOnlyList<SuggestedMessageActionDescriptor> Actions { get; }
    }
}
