/*
 * Runs a caller-supplied action that sets an unhandled-exception mode and reports true on success;
 * an InvalidOperationException is handed to the callback and yields false, while any other
 * exception propagates.
 */
using System;

namespace Skipper.Agent.Core
{
    public static class WinFormsExceptionModePolicy
    {
        public static bool TrySetCatchExceptionMode(
            Action setUnhandledExceptionMode,
            Action<InvalidOperationException> onControlsAlreadyCreated)
        {
            // Both delegates are required; a null one throws before the action runs.
            if (setUnhandledExceptionMode == null)
            {
                throw new ArgumentNullException("setUnhandledExceptionMode");
            }

            if (onControlsAlreadyCreated == null)
            {
                throw new ArgumentNullException("onControlsAlreadyCreated");
            }

            try
            {
                setUnhandledExceptionMode();
                return true;
            }
            catch (InvalidOperationException ex)
            {
                onControlsAlreadyCreated(ex);
                return false;
            }
        }
    }
}
