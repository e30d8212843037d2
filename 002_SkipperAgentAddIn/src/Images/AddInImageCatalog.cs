using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Skipper.Agent.AddIn.Utils;

namespace Skipper.Agent.AddIn.Images
{
	/// <summary>
	/// Loads bundled add-in image assets and caches DPI-specific bitmaps.
	/// </summary>
	internal static class AddInImageCatalog
	{
		public const string RibbonPaneTogglePng = "skipper_agent_transparent_48.png";
		public const string AboutBrandPng = "skipper_agent_transparent_256.png";
		public const string WindowIconIco = "skipper-agent.ico";
		public const string SkipperAgentLogo = "skipper-agent-logo.svg";
		public const string NavConnection = "nav-connection.png";
		public const string NavPermissions = "nav-permissions.png";
		public const string NavWorkflows = "nav-workflows.png";
		public const string NavLearnings = "nav-learnings.png";
		public const string NavGeneral = "nav-general.png";
		public const string NavLogging = "nav-logging.png";
		public const string NavAbout = "nav-about.png";

		private static readonly object SyncRoot = new();
		private static readonly Dictionary<string, Bitmap> Cache = new(StringComparer.OrdinalIgnoreCase);
		private static float cachedDpiX;
		private static Icon cachedWindowIcon;

		/// <summary>
		/// Gets a DPI-appropriate bitmap for the Skipper ribbon pane toggle button.
		/// </summary>
		public static Bitmap GetRibbonPaneToggleImage()
		{
			// The cached bitmap is shared and never disposed, so every caller gets its own clone
			// and may dispose it freely.
			return CloneBitmap(GetCachedPngBitmap(AddInImageCatalog.RibbonPaneTogglePng, ScalePixels(32)));
		}

		/// <summary>
		/// Loads a navigation image scaled for the current screen DPI.
		/// </summary>
		public static Bitmap GetNavigationImage(string resourceName)
		{
			return CloneBitmap(GetCachedPngBitmap(resourceName, ScalePixels(20)));
		}

		/// <summary>
		/// Loads the About tab brand image scaled for the current screen DPI.
		/// </summary>
		public static Bitmap GetAboutBrandImage()
		{
			return CloneBitmap(GetCachedPngBitmap(AddInImageCatalog.AboutBrandPng, ScalePixels(208)));
		}

		/// <summary>
		/// Loads the Skipper icon used by add-in-owned windows.
		/// </summary>
		public static Icon GetWindowIcon()
		{
			lock (SyncRoot)
			{
				if (cachedWindowIcon == null)
				{
					cachedWindowIcon = LoadIcon(WindowIconIco);
				}

				// Each caller receives a clone, because a form disposes its icon and the cached
				// original must survive that.
				return cachedWindowIcon == null ? null : (Icon)cachedWindowIcon.Clone();
			}
		}

		/// <summary>
		/// Applies the Skipper window icon to a WinForms form when an icon resource is available.
		/// </summary>
		public static void ApplyWindowIcon(Form form)
		{
			if (form == null)
			{
				return;
			}

			Icon windowIcon = GetWindowIcon();
			if (windowIcon == null)
			{
				return;
			}

			form.Icon = windowIcon;
			form.ShowIcon = true;
		}

		/// <summary>
		/// Returns a cached DPI-scaled transparent navigation bitmap.
		/// </summary>
		private static Bitmap GetCachedPngBitmap(string resourceName, int size)
		{
			// The key includes the pixel size, so the same PNG requested at 20 and 32 pixels is
			// cached as two separate bitmaps.
			string cacheKey = resourceName + "|" + size;
			lock (SyncRoot)
			{
				if (!Cache.TryGetValue(cacheKey, out Bitmap bitmap))
				{
					// A missing or undecodable PNG is cached as the drawn fallback, so it is not
					// retried until the process restarts.
					bitmap = LoadAndScalePngBitmap(resourceName, size) ?? CreateRibbonFallbackBitmap(size);
					Cache[cacheKey] = bitmap;
				}

				return bitmap;
			}
		}

		/// <summary>
		/// Draws the original programmatic ribbon icon as a fallback if the PNG resource
		/// is missing or cannot be decoded.
		/// </summary>
		private static Bitmap CreateRibbonFallbackBitmap(int size)
		{
			Bitmap bitmap = new Bitmap(size, size);
			using (Graphics graphics = Graphics.FromImage(bitmap))
			using (Pen pen = new Pen(Color.FromArgb(46, 92, 211), Math.Max(2f, size / 12f)))
			using (Brush brush = new SolidBrush(Color.FromArgb(46, 92, 211)))
			{
				graphics.Clear(Color.Transparent);
				graphics.SmoothingMode = SmoothingMode.AntiAlias;

				// The margin is at least 2 pixels; at size 32 it is 4, which leaves a 24 pixel
				// circle.
				int outerMargin = Math.Max(2, size / 8);
				int outerSize = size - (outerMargin * 2);
				Rectangle outer = new Rectangle(outerMargin, outerMargin, outerSize, outerSize);
				graphics.DrawEllipse(pen, outer);

				Point center = new Point(outer.Left + (outer.Width / 2), outer.Top + (outer.Height / 2));
				int arrowOffset = Math.Max(4, outerSize / 3);
				graphics.DrawLine(pen, center.X, center.Y, center.X, center.Y - arrowOffset);
				graphics.DrawLine(pen, center.X, center.Y, center.X + arrowOffset, center.Y);
				graphics.DrawLine(pen, center.X, center.Y, center.X, center.Y + arrowOffset);
				graphics.DrawLine(pen, center.X, center.Y, center.X - arrowOffset, center.Y);
				graphics.FillEllipse(brush, center.X - 2, center.Y - 2, 4, 4);
			}

			return bitmap;
		}

		/// <summary>
		/// Loads a PNG resource and draws it into a transparent bitmap at the requested pixel size.
		/// </summary>
		private static Bitmap LoadAndScalePngBitmap(string resourceName, int size)
		{
			try
			{
				// Disposing the source here is fine because its pixels are already drawn into the new
				// bitmap before the method returns.
				using (Image source = ResourceUtils.LoadPngFromResource(resourceName))
				{
					Bitmap bitmap = new Bitmap(size, size);
					try
					{
						using (Graphics graphics = Graphics.FromImage(bitmap))
						{
							graphics.Clear(Color.Transparent);
							graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
							graphics.SmoothingMode = SmoothingMode.HighQuality;
							graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
							graphics.DrawImage(source, new Rectangle(0, 0, size, size));
						}
					}
					catch
					{
						bitmap.Dispose();
						throw;
					}

					return bitmap;
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Loads an icon resource and copies it into a standalone icon clone.
		/// </summary>
		private static Icon LoadIcon(string resourceName)
		{
			try
			{
				using (MemoryStream stream = new MemoryStream(ResourceUtils.LoadBytesFromResource(resourceName)))
				using (Icon loadedIcon = new Icon(stream))
				{
					// The clone is returned because the loaded icon and its stream are disposed
					// when the using blocks end.
					return (Icon)loadedIcon.Clone();
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Clones a cached bitmap before transferring ownership to the caller.
		/// </summary>
		private static Bitmap CloneBitmap(Bitmap bitmap)
		{
			return bitmap == null ? null : (Bitmap)bitmap.Clone();
		}

		/// <summary>
		/// Scales an asset pixel size from the 96 DPI baseline to the current screen DPI.
		/// </summary>
		private static int ScalePixels(int pixels)
		{
			// The DPI is read once per process and reused, so a later monitor or DPI change does
			// not resize cached images.
			float dpiX = cachedDpiX;
			if (dpiX <= 0)
			{
				try
				{
					using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
					{
						dpiX = graphics.DpiX;
					}
				}
				catch
				{
					// When no screen DC is available, the 96 DPI baseline leaves sizes unscaled.
					dpiX = 96f;
				}

				if (dpiX <= 0)
				{
					dpiX = 96f;
				}

				cachedDpiX = dpiX;
			}

			// The 16 pixel floor keeps tiny requests usable; at 144 DPI a 20 pixel icon becomes
			// round(20 * 1.5) = 30.
			return System.Math.Max(16, (int)Math.Round(pixels * (dpiX / 96f)));
		}
	}
}
