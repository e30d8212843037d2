/*
 * Event data reporting a new dictation state together with the handle of the window the dictation
 * targets.
 */
using System;

namespace Skipper.Agent.AddIn.Utils
{
    internal sealed class DictationStateChangedEventArgs : EventArgs
    {
        public DictationStateChangedEventArgs(DictationStateKind dictationState, IntPtr targetWindowHandle)
        {
            DictationState = dictationState;
            TargetWindowHandle = targetWindowHandle;
        }

        public DictationStateKind DictationState { get; }

        public IntPtr TargetWindowHandle { get; }
    }
}
