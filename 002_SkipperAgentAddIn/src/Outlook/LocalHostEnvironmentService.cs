/*
 * Gathers facts about the local Windows session and Outlook into a LocalHostEnvironmentData:
 * profile name, account, standard folders, OneDrive root, versions, time zone and UI culture. The
 * data is formatted to text once. GetFormattedEnvironment caches that text under a lock, so
 * concurrent first callers collect only once, and later calls return the same string. Values read
 * from Outlook pass through SafeGet, which turns any exception into null, so a failing Outlook
 * read leaves that field empty rather than failing the whole description.
 */
using System;
using System.Globalization;
using System.IO;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Describes the local machine for prompts (profile, user folders, versions, time zone). The
    /// text is built once per instance and reused.
    /// </summary>
    internal sealed class LocalHostEnvironmentService
    {
        /// <summary>
        /// sync guards both fields below; the separate flag makes even a null formatter result
        /// count as done, so it is not recomputed.
        /// </summary>
        private readonly object sync = new object();
        private string formattedEnvironment;
        private bool formatted;

        public string GetFormattedEnvironment()
        {
            lock (sync)
            {
                if (!formatted)
                {
                    formattedEnvironment = new LocalHostEnvironmentFormatter().Format(Collect());
                    formatted = true;
                }

                return formattedEnvironment;
            }
        }

        private static LocalHostEnvironmentData Collect()
        {
            // Downloads is derived from the profile root rather than requested from the system; an
            // empty root leaves DownloadsPath null.
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return new LocalHostEnvironmentData
            {
                CurrentOutlookProfile = SafeGet(() => API.CurrentProfileName),
                WindowsAccountName = string.IsNullOrEmpty(Environment.UserDomainName) ? Environment.UserName : Environment.UserDomainName + "\\" + Environment.UserName,
                UserProfileRoot = userProfile,
                DownloadsPath = string.IsNullOrEmpty(userProfile) ? null : Path.Combine(userProfile, "Downloads"),
                DocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                DesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                TempPath = Path.GetTempPath(),
                LocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                OneDriveRoot = Environment.GetEnvironmentVariable("OneDrive"),
                WindowsVersion = Environment.OSVersion.VersionString,
                OutlookVersion = SafeGet(() => API.InvokeOnUiThread(() => API.Application?.Version, "ReadOutlookVersion")),
                TimeZone = TimeZoneInfo.Local.Id,
                UiCulture = CultureInfo.CurrentUICulture.Name
            };
        }

        private static string SafeGet(Func<string> getter)
        {
            try
            {
                return getter();
            }
            catch
            {
                return null;
            }
        }
    }
}
