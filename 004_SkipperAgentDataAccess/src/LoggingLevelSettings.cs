using System;
using System.Data.SQLite;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Semantic settings controlling which agent log levels are materialized.
    /// </summary>
    public sealed class LoggingLevelSettings
    {
        /// <summary>
        /// Gets or sets whether Trace diagnostics are enabled.
        /// </summary>
        public bool TraceEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether Debug diagnostics are enabled.
        /// </summary>
        public bool DebugEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether Info diagnostics are enabled.
        /// </summary>
        public bool InfoEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether Warn diagnostics are enabled.
        /// </summary>
        public bool WarnEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether Error diagnostics are enabled.
        /// </summary>
        public bool ErrorEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether Fatal diagnostics are enabled.
        /// </summary>
        public bool FatalEnabled { get; set; }

        /// <summary>
        /// Builds the historical default policy: keep top-level action diagnostics and
        /// suppress trace/debug/info detail unless explicitly enabled.
        /// </summary>
        public static LoggingLevelSettings CreateDefault()
        {
            // Out of the box only Warn, Error and Fatal are recorded.
            return new LoggingLevelSettings
            {
                TraceEnabled = false,
                DebugEnabled = false,
                InfoEnabled = false,
                WarnEnabled = true,
                ErrorEnabled = true,
                FatalEnabled = true,
            };
        }
    }

    /// <summary>
    /// Loads and stores semantic agent logging levels.
    /// </summary>
    public static class LoggingLevelSettingsStore
    {
        private const string TracePropertyName = "LogLevel.Trace";
        private const string DebugPropertyName = "LogLevel.Debug";
        private const string InfoPropertyName = "LogLevel.Info";
        private const string WarnPropertyName = "LogLevel.Warn";
        private const string ErrorPropertyName = "LogLevel.Error";
        private const string FatalPropertyName = "LogLevel.Fatal";

        /// <summary>
        /// Reads logging-level settings from disk or defaults when none are persisted yet.
        /// </summary>
        public static LoggingLevelSettings Load(string databasePath)
        {
            // Each call opens and disposes its own connection, so these overloads suit occasional
            // reads and writes rather than tight loops.
            using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                return Load(connection);
            }
        }

        /// <summary>
        /// Persists logging-level settings to disk.
        /// </summary>
        public static void Save(string databasePath, LoggingLevelSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                Save(connection, settings);
            }
        }

        /// <summary>
        /// Each level is resolved on its own: a stored value wins, and a level that was never
        /// stored falls back to its default. Saving one level therefore leaves the other defaults
        /// in force.
        /// </summary>
        internal static LoggingLevelSettings Load(SQLiteConnection connection)
        {
            LoggingLevelSettings settings = LoggingLevelSettings.CreateDefault();
            LoggingLevelSettings resolved = new LoggingLevelSettings();
            bool? traceEnabled = PropertyStore.GetBoolean(connection, TracePropertyName);
            resolved.TraceEnabled = traceEnabled.HasValue ? traceEnabled.Value : settings.TraceEnabled;
            bool? debugEnabled = PropertyStore.GetBoolean(connection, DebugPropertyName);
            resolved.DebugEnabled = debugEnabled.HasValue ? debugEnabled.Value : settings.DebugEnabled;
            bool? infoEnabled = PropertyStore.GetBoolean(connection, InfoPropertyName);
            resolved.InfoEnabled = infoEnabled.HasValue ? infoEnabled.Value : settings.InfoEnabled;
            bool? warnEnabled = PropertyStore.GetBoolean(connection, WarnPropertyName);
            resolved.WarnEnabled = warnEnabled.HasValue ? warnEnabled.Value : settings.WarnEnabled;
            bool? errorEnabled = PropertyStore.GetBoolean(connection, ErrorPropertyName);
            resolved.ErrorEnabled = errorEnabled.HasValue ? errorEnabled.Value : settings.ErrorEnabled;
            bool? fatalEnabled = PropertyStore.GetBoolean(connection, FatalPropertyName);
            resolved.FatalEnabled = fatalEnabled.HasValue ? fatalEnabled.Value : settings.FatalEnabled;
            return resolved;
        }

        internal static void Save(
            SQLiteConnection connection,
            LoggingLevelSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // All six levels are written every time, so after the first save no level depends on
            // the defaults any more.
            PropertyStore.SetBoolean(connection, TracePropertyName, settings.TraceEnabled);
            PropertyStore.SetBoolean(connection, DebugPropertyName, settings.DebugEnabled);
            PropertyStore.SetBoolean(connection, InfoPropertyName, settings.InfoEnabled);
            PropertyStore.SetBoolean(connection, WarnPropertyName, settings.WarnEnabled);
            PropertyStore.SetBoolean(connection, ErrorPropertyName, settings.ErrorEnabled);
            PropertyStore.SetBoolean(connection, FatalPropertyName, settings.FatalEnabled);
        }
    }
}
