using System;
using System.Windows.Forms;

namespace Skipper.Agent.AddIn.Outlook
{
	/// <summary>
	/// Provides Outlook-window-related helper operations.
	/// </summary>
	internal static class OutlookWindowInterop
	{
		/// <summary>
		/// Gets the window handle.
		/// </summary>
		/// <param name="outlookWindow">The outlook window.</param>
		public static IntPtr GetWindowHandle(this object outlookWindow)
		{
			// Objects that do not expose IOleWindow yield IntPtr.Zero, so callers must treat zero
			// as no owner window rather than a valid handle.
			if (outlookWindow is IOleWindow oleWindow)
			{
				// The HRESULT from GetWindow is ignored, so a failing call returns whatever handle
				// value was written, often zero.
				oleWindow.GetWindow(out IntPtr handle);
				return handle;
			}

			// Managed windows (the stand-in Outlook) expose their handle through IWin32Window.
			if (outlookWindow is IWin32Window win32Window)
			{
				return win32Window.Handle;
			}

			return IntPtr.Zero;
		}
	}
}
