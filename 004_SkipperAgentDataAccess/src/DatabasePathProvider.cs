/*
 * Gives the data access layer the runtime path lookups it needs: profile root, profile folder,
 * database file, log folder, log file and archived log pattern. Each method passes the profile
 * name and the optional root override straight to SkipperAgentRuntimePaths and returns its result
 * unchanged.
 */
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    public static class DatabasePathProvider
    {
        public static string GetProfilesRootPath(string baseRootOverride = null)
        {
            return SkipperAgentRuntimePaths.GetProfilesRootPath(baseRootOverride);
        }

        public static string GetProfileDirectoryPath(string profileName, string baseRootOverride = null)
        {
            return SkipperAgentRuntimePaths.GetProfileDirectoryPath(profileName, baseRootOverride);
        }

        /// <summary>
        /// DatabaseBootstrapper.EnsureProfileDatabase calls this to decide which file to create or
        /// upgrade. Whatever path comes back here is the database that gets set up.
        /// </summary>
        public static string GetDatabasePath(string profileName, string baseRootOverride = null)
        {
            return SkipperAgentRuntimePaths.GetDatabasePath(profileName, baseRootOverride);
        }

        public static string GetLogDirectoryPath(string profileName, string baseRootOverride = null)
        {
            return SkipperAgentRuntimePaths.GetLogDirectoryPath(profileName, baseRootOverride);
        }

        public static string GetLogFilePath(string profileName, string baseRootOverride = null)
        {
            return SkipperAgentRuntimePaths.GetLogFilePath(profileName, baseRootOverride);
        }

        public static string GetArchiveLogFilePattern(string profileName, string baseRootOverride = null)
        {
            return SkipperAgentRuntimePaths.GetArchiveLogFilePattern(profileName, baseRootOverride);
        }
    }
}
