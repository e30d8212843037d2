/*
 * Maps Office and Windows registry theme settings to theme class strings and keeps the current one
 * cached, watching the relevant registry keys on background threads and telling subscribers when
 * the resolved class changes. It also works out a preferred UI locale from Outlook's UI language
 * and the installed UI culture, and supplies the Office ribbon callback object. That object loads
 * its ribbon XML from embedded resources and forwards labels, clicks and toggle state to
 * Globals.ThisAddIn. The theme state is static and guarded by one lock. It is built lazily the
 * first time a caller subscribes to ThemeChanged or reads CurrentThemeClass.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Office = Microsoft.Office.Core;
using Skipper.Agent.Localization;
using Skipper.Agent.Core;
using Skipper.Agent.AddIn.Forms;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Images;
using MSOutlook = Microsoft.Office.Interop.Outlook;
using Thread = System.Threading.Thread;
using Timer = System.Timers.Timer;

namespace Skipper.Agent.AddIn
{
    internal static class OfficeThemeSource
    {
        private const string DefaultThemeClass = "theme-colorful";
        private const string WindowsThemeRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        /// <summary>
        /// Guards every mutable static field below; hold it whenever those fields are read or
        /// written together.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static Action<string> themeChanged;
        /// <summary>
        /// Last resolved class, compared against each fresh resolution so subscribers hear only
        /// real changes.
        /// </summary>
        private static string currentThemeClass = DefaultThemeClass;
        /// <summary>
        /// Resolved once during initialization and reused by every later resolution; stays null
        /// when no Office Common key exists under HKCU.
        /// </summary>
        private static string officeThemeRegistryPath;
        private static RegistryKeyWatcher officeThemeWatcher;
        private static RegistryKeyWatcher windowsThemeWatcher;
        private static bool initialized;

        /// <summary>
        /// Bit values passed straight to RegNotifyChangeKeyValue, so they must match the Win32 flag
        /// values.
        /// </summary>
        [Flags]
        private enum RegChangeNotifyFilter : uint
        {
            Name = 0x1,
            Attributes = 0x2,
            LastSet = 0x4,
            Security = 0x8
        }

        /// <summary>
        /// Returns a Win32 error code, where 0 means the notification was registered.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
            Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
            bool watchSubtree,
            RegChangeNotifyFilter notifyFilter,
            Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent,
            bool asynchronous);

        /// <summary>
        /// Adding a handler starts the watchers on first use, so subscribing alone is enough to
        /// begin receiving changes; removing one never stops them.
        /// </summary>
        public static event Action<string> ThemeChanged
        {
            add
            {
                EnsureInitialized();
                lock (SyncRoot)
                {
                    themeChanged += value;
                }
            }
            remove
            {
                lock (SyncRoot)
                {
                    themeChanged -= value;
                }
            }
        }

        /// <summary>
        /// The first read also starts the watchers; the null fallback keeps callers from ever
        /// seeing null.
        /// </summary>
        public static string CurrentThemeClass
        {
            get
            {
                EnsureInitialized();
                lock (SyncRoot)
                {
                    return currentThemeClass ?? DefaultThemeClass;
                }
            }
        }

        /// <summary>
        /// One-off read for the given application that neither touches the cached class nor starts
        /// any watcher.
        /// </summary>
        public static string ResolveOfficeThemeClass(MSOutlook.Application application)
        {
            return ResolveThemeClassFromPath(GetOfficeThemeRegistryPath(application));
        }

        /// <summary>
        /// Runs one background thread per registry key and calls onChanged after each change the
        /// system reports for that key.
        /// </summary>
        private sealed class RegistryKeyWatcher : IDisposable
        {
            private readonly string registryPath;
            private readonly Action onChanged;
            private readonly ManualResetEvent stopEvent;
            private Thread workerThread;
            private bool disposed;

            public RegistryKeyWatcher(string registryPath, Action onChanged)
            {
                this.registryPath = registryPath ?? throw new ArgumentNullException(nameof(registryPath));
                this.onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
                this.stopEvent = new ManualResetEvent(false);
            }

            /// <summary>
            /// Calling Start a second time does nothing, so at most one thread exists per watcher.
            /// </summary>
            public void Start()
            {
                if (workerThread != null)
                {
                    return;
                }

                // A background thread does not keep the process alive if Dispose is never called.
                workerThread = new Thread(WatchLoop)
                {
                    IsBackground = true,
                    Name = "SkipperAgentRegistryWatcher:" + registryPath
                };
                workerThread.Start();
            }

            /// <summary>
            /// Signals the loop to stop, then waits up to one second for the thread before
            /// releasing the stop event; repeat calls return at once.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                stopEvent.Set();
                if (workerThread != null && workerThread.IsAlive)
                {
                    workerThread.Join(1000);
                }

                stopEvent.Dispose();
            }

            private void WatchLoop()
            {
                // WaitOne(0) only polls the stop signal, so each pass checks for shutdown without
                // blocking.
                while (!stopEvent.WaitOne(0))
                {
                    try
                    {
                        // The key is opened afresh on every pass and closed before onChanged runs,
                        // so a key deleted and recreated is picked up again.
                        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath))
                        {
                            // A missing key is retried every five seconds, and a stop during that
                            // wait ends the loop; onChanged is not called for this case.
                            if (key == null)
                            {
                                if (stopEvent.WaitOne(5000))
                                {
                                    break;
                                }

                                continue;
                            }

                            using (var changedEvent = new AutoResetEvent(false))
                            {
                                // The registration covers only this key, not its subkeys, and
                                // watches name and last-write changes. It is asynchronous, so the
                                // call returns at once and the event is signalled later; each
                                // registration fires once, which is why every pass registers
                                // again.
                                var result = RegNotifyChangeKeyValue(
                                    key.Handle,
                                    false,
                                    RegChangeNotifyFilter.Name | RegChangeNotifyFilter.LastSet,
                                    changedEvent.SafeWaitHandle,
                                    true);

                                if (result != 0)
                                {
                                    API.Logger?.Warn("RegNotifyChangeKeyValue failed for '" + registryPath + "' with code " + result + ".");
                                    if (stopEvent.WaitOne(5000))
                                    {
                                        break;
                                    }

                                    continue;
                                }

                                // stopEvent comes first in the array, so index 0 means shutdown
                                // even when both handles are signalled together.
                                var waitResult = WaitHandle.WaitAny(new WaitHandle[] { stopEvent, changedEvent });
                                if (waitResult == 0)
                                {
                                    break;
                                }
                            }
                        }

                        // Runs only after a reported change, with the key already closed; any
                        // exception it throws is caught below and delays the next pass by five
                        // seconds.
                        onChanged();
                    }
                    catch (Exception ex)
                    {
                        API.Logger?.Error(ex, "Registry theme watcher failed for path '" + registryPath + "'.");
                        if (stopEvent.WaitOne(5000))
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both watchers share this callback. A Windows-side change therefore alters the result
        /// only while the Office value defers to Windows (6). For example, with Office at 6,
        /// AppsUseLightTheme going from 0 to 1 moves the class from theme-black to theme-colorful
        /// and notifies subscribers once.
        /// </summary>
        private static void OnThemeRegistryChanged()
        {
            try
            {
                string newThemeClass;
                Action<string> subscribers = null;

                // The class is resolved and compared under the lock, but the delegate is copied
                // and invoked outside it, so subscriber code never runs while the lock is held.
                lock (SyncRoot)
                {
                    newThemeClass = ResolveCurrentThemeClassNoLock();
                    if (string.Equals(currentThemeClass, newThemeClass, StringComparison.Ordinal))
                    {
                        return;
                    }

                    currentThemeClass = newThemeClass;
                    subscribers = themeChanged;
                }

                API.Logger?.Info("Detected Office theme change. New theme class: {0}.", newThemeClass);
                subscribers?.Invoke(newThemeClass);
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Failed to process an Office theme registry change notification.");
            }
        }

        private static string ResolveCurrentThemeClassNoLock()
        {
            return ResolveThemeClassFromPath(officeThemeRegistryPath);
        }

        /// <summary>
        /// Resolves the Office path and the initial class before the watchers start, so the first
        /// change they report is compared against a real baseline. When no Office path is found,
        /// only the Windows key is watched and the class stays at the default.
        /// </summary>
        private static void EnsureInitialized()
        {
            lock (SyncRoot)
            {
                if (initialized)
                {
                    return;
                }

                officeThemeRegistryPath = GetOfficeThemeRegistryPath(API.Application);
                currentThemeClass = ResolveCurrentThemeClassNoLock();
                if (!string.IsNullOrWhiteSpace(officeThemeRegistryPath))
                {
                    officeThemeWatcher = new RegistryKeyWatcher(officeThemeRegistryPath, OnThemeRegistryChanged);
                    officeThemeWatcher.Start();
                }
                windowsThemeWatcher = new RegistryKeyWatcher(WindowsThemeRegistryPath, OnThemeRegistryChanged);
                windowsThemeWatcher.Start();
                initialized = true;
            }

            // Logged after the lock is released; reading CurrentThemeClass here returns early
            // because initialized is already true.
            API.Logger?.Info("Initialized Office theme watcher. Current theme class: {0}.", CurrentThemeClass);
        }

        /// <summary>
        /// Reads the Office "UI Theme" value from HKCU. Only an int value is mapped; a missing key,
        /// a missing value, any other value type or an unlisted number all yield the default class.
        /// Registry errors are logged rather than thrown.
        /// </summary>
        private static string ResolveThemeClassFromPath(string registryPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(registryPath))
                {
                    using (var officeKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath))
                    {
                        var uiThemeValue = officeKey?.GetValue("UI Theme");
                        if (uiThemeValue is int value)
                        {
                            switch (value)
                            {
                                case 3: return "theme-dark-gray";
                                case 4: return "theme-black";
                                case 5: return "theme-white";
                                // Value 6 defers to the Windows app light/dark setting instead of
                                // naming a class directly.
                                case 6: return ResolveWindowsThemeClass();
                                default: return DefaultThemeClass;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Failed to resolve the Office theme class from the registry.");
            }

            return DefaultThemeClass;
        }

        private static string ResolveWindowsThemeClass()
        {
            try
            {
                using (var themeKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(WindowsThemeRegistryPath))
                {
                    var appsUseLightTheme = themeKey?.GetValue("AppsUseLightTheme");
                    // Only an explicit 0 selects the dark class; a missing value, any other number
                    // or a non-int value gives the default.
                    if (appsUseLightTheme is int value && value == 0)
                    {
                        return "theme-black";
                    }
                }
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Failed to resolve the Windows theme class.");
            }

            return DefaultThemeClass;
        }

        /// <summary>
        /// Prefers the major version reported by the running application, then tries 16.0, 17.0 and
        /// 15.0 in that order. The first candidate whose Common key exists under HKCU wins, and
        /// null means none was found.
        /// </summary>
        private static string GetOfficeThemeRegistryPath(MSOutlook.Application application)
        {
            var candidate = TryGetOfficeThemeRegistryPath(application?.Version);
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate;
            }

            foreach (var officeVersion in new[] { "16.0", "17.0", "15.0" })
            {
                candidate = TryGetOfficeThemeRegistryPath(officeVersion);
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the path only when the key actually exists, so callers can treat null as "no
        /// usable Office key".
        /// </summary>
        private static string TryGetOfficeThemeRegistryPath(string officeVersion)
        {
            if (string.IsNullOrWhiteSpace(officeVersion))
            {
                return null;
            }

            var normalizedVersion = NormalizeOfficeRegistryVersion(officeVersion);
            if (string.IsNullOrWhiteSpace(normalizedVersion))
            {
                return null;
            }

            var registryPath = $@"Software\Microsoft\Office\{normalizedVersion}\Common";
            using (var officeKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath))
            {
                return officeKey == null ? null : registryPath;
            }
        }

        /// <summary>
        /// Keeps only the major part and appends ".0", so "17.3" becomes "17.0" and "16" becomes
        /// "16.0". A blank first part, as in ".5", returns null; the length test never fires
        /// because Split always returns at least one element.
        /// </summary>
        private static string NormalizeOfficeRegistryVersion(string officeVersion)
        {
            var versionParts = officeVersion.Split('.');
            if (versionParts.Length < 1 || string.IsNullOrWhiteSpace(versionParts[0]))
            {
                return null;
            }

            return versionParts[0] + ".0";
        }

        /// <summary>
        /// Disposes both watchers and clears the cached path and the initialized flag, so the next
        /// EnsureInitialized builds everything again. It takes no lock itself.
        /// </summary>
        private static void ShutdownWatchersNoLock()
        {
            officeThemeWatcher?.Dispose();
            officeThemeWatcher = null;
            windowsThemeWatcher?.Dispose();
            windowsThemeWatcher = null;
            officeThemeRegistryPath = null;
            initialized = false;
        }
    }

    internal static class OfficeUiLanguageSource
    {
        /// <summary>
        /// Both the Office UI language (possibly null) and the installed UI culture name go to
        /// LanguageResolver, which picks the result.
        /// </summary>
        public static string ResolvePreferredLocale(MSOutlook.Application application)
        {
            var officeUiLanguage = TryGetOfficeUiLanguage(application);
            var systemCulture = CultureInfo.InstalledUICulture.Name;
            return LanguageResolver.ResolvePreferredLocale(officeUiLanguage, systemCulture);
        }

        /// <summary>
        /// Converts the numeric Office UI language ID into a culture name such as "en-US". Any COM
        /// or culture lookup failure returns null instead of throwing.
        /// </summary>
        private static string TryGetOfficeUiLanguage(MSOutlook.Application application)
        {
            if (application == null)
            {
                return null;
            }

            Microsoft.Office.Core.LanguageSettings languageSettings = null;
            try
            {
                languageSettings = application.LanguageSettings;
                var languageId = languageSettings.LanguageID[Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI];
                return CultureInfo.GetCultureInfo(languageId).Name;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The LanguageSettings COM wrapper is released in every path, including failures
                // after it was obtained.
                if (languageSettings != null && Marshal.IsComObject(languageSettings))
                {
                    Marshal.ReleaseComObject(languageSettings);
                }
            }
        }
    }

    /// <summary>
    /// Exposed to COM so Office can call GetCustomUI and the XML-named callbacks on this instance.
    /// </summary>
    [ComVisible(true)]
    public sealed class SkipperRibbon : Office.IRibbonExtensibility
    {
        private const string EmptyCustomUiXml = "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" />";

        public Office.IRibbonUI RibbonUI { get; private set; }

        public string GetCustomUI(string ribbonId)
        {
            // An unknown ribbon ID, or a known ID whose resource is missing, returns an empty
            // customUI document, so that ribbon gets no additions and Office receives no error.
            if (!RibbonCustomizationCatalog.TryGetResourceName(ribbonId, out var resourceName))
            {
                API.Logger?.Info("Skipping ribbon customization for unsupported ribbon ID '{0}'.", ribbonId ?? "<null>");
                return EmptyCustomUiXml;
            }

            var customUi = EmbeddedResourceTextLoader.LoadOptionalText(typeof(SkipperRibbon).Assembly, resourceName);
            if (customUi == null)
            {
                API.Logger?.Error("Ribbon customization resource '{0}' was not found for ribbon ID '{1}'.", resourceName, ribbonId);
                return EmptyCustomUiXml;
            }

            return customUi;
        }

        /// <summary>
        /// Keeps the ribbon handle Office passes on load, making it available through RibbonUI.
        /// </summary>
        public void Ribbon_Load(Office.IRibbonUI ribbonUi)
        {
            RibbonUI = ribbonUi;
        }

        /// <summary>
        /// Each label callback looks up a fixed resource key, so the text follows whatever language
        /// the add-in's localization currently uses.
        /// </summary>
        public string GetGroupLabel(Office.IRibbonControl control)
        {
            return Globals.ThisAddIn.GetLocalizedString("Ribbon.Group.Label");
        }

        public string GetToggleLabel(Office.IRibbonControl control)
        {
            return Globals.ThisAddIn.GetLocalizedString("Ribbon.Toggle.Label");
        }

        public string GetToggleSupertip(Office.IRibbonControl control)
        {
            return Globals.ThisAddIn.GetLocalizedString("Ribbon.Toggle.Supertip");
        }

        public Bitmap GetToggleButtonImage(Office.IRibbonControl control)
        {
            return AddInImageCatalog.GetRibbonPaneToggleImage();
        }

        /// <summary>
        /// Opens the settings dialog on its Connection page for the window the button was clicked
        /// in; a null control yields a null context.
        /// </summary>
        public void LauncherButtonClick(Office.IRibbonControl control)
        {
            Globals.ThisAddIn.ShowSettingsDialog(control?.Context, SettingsFormPage.Connection);
        }

        /// <summary>
        /// control.Context identifies the Outlook window whose ribbon was clicked, so pane
        /// visibility is set per window rather than globally.
        /// </summary>
        public void OnTogglePane(Office.IRibbonControl control, bool pressed)
        {
            Globals.ThisAddIn.SetPaneVisibleForContext(control.Context, pressed);
        }

        /// <summary>
        /// Office calls this to draw the toggle, so the pressed state mirrors the actual pane
        /// visibility for that window.
        /// </summary>
        public bool GetTogglePanePressed(Office.IRibbonControl control)
        {
            return Globals.ThisAddIn.IsPaneVisible(control.Context);
        }
    }
}
