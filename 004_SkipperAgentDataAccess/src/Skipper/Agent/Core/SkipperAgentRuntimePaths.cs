/*
 * Builds the per-profile folder layout under a base root and, through Initialize, stores the
 * resolved paths in static properties for the rest of the process. Every path getter goes through
 * GetProfileDirectoryPath, so all of them apply the same blank-name and character cleanup. The
 * properties stay null and IsInitialized false until Initialize runs, and a later call replaces
 * them all.
 */
using System;
using System.IO;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Where each profile keeps its database and logs: a per-user local application data folder
    /// with one subfolder per profile. Initialize fixes the profile for this process.
    /// </summary>
    public static class SkipperAgentRuntimePaths
    {
        private const string RootFolderName = "SkipperAgent";
        private const string ProfilesFolderName = "Profiles";
        private const string DatabaseFileName = "SkipperAgent.db";
        private const string LogsFolderName = "Logs";
        private const string LogFileName = "SkipperAgent.log";
        /// <summary>
        /// Put into the archive pattern unchanged; nothing here replaces the {#} placeholder.
        /// </summary>
        private const string ArchiveLogFileName = "SkipperAgent.{#}.log";
        private const string DefaultProfileName = "Default";

        public static bool IsInitialized { get; private set; }
        public static string ProfileName { get; private set; }
        public static string DatabasePath { get; private set; }
        public static string LogsDirectoryPath { get; private set; }
        public static string LogFilePath { get; private set; }
        public static string ArchiveLogFilePattern { get; private set; }

        public static void Initialize(string profileName, string baseRootOverride = null)
        {
            // ProfileName keeps the raw argument while the paths use the cleaned folder name, so a
            // blank argument stores a blank ProfileName but paths under "Default".
            ProfileName = profileName;
            DatabasePath = GetDatabasePath(profileName, baseRootOverride);
            LogsDirectoryPath = GetLogDirectoryPath(profileName, baseRootOverride);
            LogFilePath = GetLogFilePath(profileName, baseRootOverride);
            ArchiveLogFilePattern = GetArchiveLogFilePattern(profileName, baseRootOverride);
            IsInitialized = true;
        }

        public static string GetProfilesRootPath(string baseRootOverride = null)
        {
            // A blank override falls back to the local application data folder plus
            // "SkipperAgent"; a given override is used as is, without that folder, and "Profiles"
            // is appended in both cases.
            string baseRoot = string.IsNullOrWhiteSpace(baseRootOverride)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RootFolderName)
                : baseRootOverride;
            return Path.Combine(baseRoot, ProfilesFolderName);
        }

        /// <summary>
        /// Characters a folder name cannot hold become '_'; a blank profile name uses "Default".
        /// </summary>
        public static string GetProfileDirectoryPath(string profileName, string baseRootOverride = null)
        {
            // Example: " Sales/Team " trims to "Sales/Team", and '/' is an invalid file name
            // character, so the folder becomes "Sales_Team".
            string folderName = string.IsNullOrWhiteSpace(profileName) ? DefaultProfileName : profileName.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                folderName = folderName.Replace(invalid, '_');
            }

            return Path.Combine(GetProfilesRootPath(baseRootOverride), folderName);
        }

        public static string GetDatabasePath(string profileName, string baseRootOverride = null)
        {
            return Path.Combine(GetProfileDirectoryPath(profileName, baseRootOverride), DatabaseFileName);
        }

        public static string GetLogDirectoryPath(string profileName, string baseRootOverride = null)
        {
            return Path.Combine(GetProfileDirectoryPath(profileName, baseRootOverride), LogsFolderName);
        }

        public static string GetLogFilePath(string profileName, string baseRootOverride = null)
        {
            // Example for a blank profile name: <base
            // root>/Profiles/Default/Logs/SkipperAgent.log.
            return Path.Combine(GetLogDirectoryPath(profileName, baseRootOverride), LogFileName);
        }

        public static string GetArchiveLogFilePattern(string profileName, string baseRootOverride = null)
        {
            return Path.Combine(GetLogDirectoryPath(profileName, baseRootOverride), ArchiveLogFileName);
        }
    }
}
