/*
 * Renders a snapshot of the local machine and user setup as "- Label: value" lines in a fixed
 * order. Blank strings and unknown yes/no values are left out, and when nothing remains the result
 * is null rather than an empty string.
 */
using System;
using System.Text;

namespace Skipper.Agent.Core
{
    public sealed class LocalHostEnvironmentData
    {
        public string CurrentOutlookProfile { get; set; }
        public string WindowsAccountName { get; set; }
        public string UserProfileRoot { get; set; }
        public string DownloadsPath { get; set; }
        public string DocumentsPath { get; set; }
        public string DesktopPath { get; set; }
        public string TempPath { get; set; }
        public string LocalAppDataPath { get; set; }
        public string OneDriveRoot { get; set; }
        public string WindowsVersion { get; set; }
        public string OutlookVersion { get; set; }
        /// <summary>
        /// Nullable so that "unknown" can be told apart from false: null drops the line, while
        /// false prints "no".
        /// </summary>
        public bool? OutlookBusiness { get; set; }
        public string PowerShellVersion { get; set; }
        public string TimeZone { get; set; }
        public string UiCulture { get; set; }
        public bool? IsElevated { get; set; }
    }

    public sealed class LocalHostEnvironmentFormatter
    {
        public string Format(LocalHostEnvironmentData environment)
        {
            // A null snapshot yields null, the same result as a snapshot with every field blank.
            if (environment == null)
            {
                return null;
            }

            var builder = new StringBuilder();
            AppendBullet(builder, "Current Outlook profile", environment.CurrentOutlookProfile);
            AppendBullet(builder, "Windows account", environment.WindowsAccountName);
            AppendBullet(builder, "User profile root", environment.UserProfileRoot);
            AppendBullet(builder, "Downloads", environment.DownloadsPath);
            AppendBullet(builder, "Documents", environment.DocumentsPath);
            AppendBullet(builder, "Desktop", environment.DesktopPath);
            AppendBullet(builder, "Temp", environment.TempPath);
            AppendBullet(builder, "Local AppData", environment.LocalAppDataPath);
            AppendBullet(builder, "OneDrive root", environment.OneDriveRoot);
            AppendBullet(builder, "Windows", environment.WindowsVersion);
            AppendBullet(builder, "Outlook", environment.OutlookVersion);
            AppendBullet(builder, "Outlook business", FormatYesNo(environment.OutlookBusiness));
            AppendBullet(builder, "PowerShell tool engine", environment.PowerShellVersion);
            AppendBullet(builder, "Time zone", environment.TimeZone);
            AppendBullet(builder, "UI culture", environment.UiCulture);
            AppendBullet(builder, "Elevated", FormatYesNo(environment.IsElevated));

            // Trim removes the final line break, so a snapshot holding only TimeZone " UTC "
            // formats as "- Time zone: UTC".
            var text = builder.ToString().Trim();
            return text.Length == 0 ? null : text;
        }

        private static void AppendBullet(StringBuilder builder, string label, string value)
        {
            if (builder == null || string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Label and value are trimmed at their ends, but a value with embedded line breaks is
            // written as is and spans several lines.
            builder.Append("- ").Append(label.Trim()).Append(": ").Append(value.Trim()).AppendLine();
        }

        /// <summary>
        /// Returns null for an unknown value so that AppendBullet skips the line.
        /// </summary>
        private static string FormatYesNo(bool? value)
        {
            if (!value.HasValue)
            {
                return null;
            }

            return value.Value ? "yes" : "no";
        }
    }
}
