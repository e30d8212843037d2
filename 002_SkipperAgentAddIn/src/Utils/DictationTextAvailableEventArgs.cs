/*
 * Event data carrying dictated text, or an error text when IsError is true, and the handle of the
 * window it is meant for.
 */
using System;

namespace Skipper.Agent.AddIn.Utils
{
    internal sealed class DictationTextAvailableEventArgs : EventArgs
    {
        public DictationTextAvailableEventArgs(IntPtr targetWindowHandle, string text, Boolean isError)
        {
            TargetWindowHandle = targetWindowHandle;
            Text = text;
            IsError = isError;
        }

        public IntPtr TargetWindowHandle { get; }

        public String Text { get; }

        public Boolean IsError { get; }
    }
}
