/*
 * Event data carrying the reasoning profile that has just been selected.
 */
using System;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Utils
{
    internal sealed class ReasoningProfileChangedEventArgs : EventArgs
    {
        public ReasoningProfileChangedEventArgs(ReasoningProfile reasoningProfile)
        {
            ReasoningProfile = reasoningProfile;
        }

        public ReasoningProfile ReasoningProfile { get; }
    }
}
