/*
 * Creates or upgrades a profile's SQLite database and configures each connection it opens.
 * EnsureDatabase runs all of its work inside a retry loop that repeats when SQLite reports busy or
 * locked. A missing version property leads to the full create script. An older version runs the
 * numbered schema patch scripts, taken from embedded resources, one at a time. Every run then adds
 * a transcript index, sets up full-text search if FTS5 works, switches the journal to WAL and
 * records FTS5 support. Before any connection opens, OpenConnection points the native SQLite
 * preload settings at an architecture folder beside the assembly.
 */
using Skipper.Agent.Core;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;

namespace Skipper.Agent.DataAccess
{
    public static class DatabaseBootstrapper
    {
        /// <summary>
        /// Target schema version. Databases that report a higher version are rejected, and lower
        /// versions are patched up to this number.
        /// </summary>
        public const int DatabaseVersion = 20;
        public const string SupportsFts5PropertyName = "Database.SupportsFts5";

        internal const string PreLoadSQLiteBaseDirectoryVariableName = "PreLoadSQLite_BaseDirectory";
        internal const string PreLoadSQLiteAllowBaseDirectoryOnlyVariableName = "PreLoadSQLite_AllowBaseDirectoryOnly";
        private const int SQLiteBusyTimeoutMilliseconds = 15000;
        private const int BusyRetryDelayMilliseconds = 200;
        private const int BusyRetryCount = 3;
        private const string DatabaseVersionPropertyName = "DatabaseVersion";
        /// <summary>
        /// Embedded resource names are this prefix plus a file name, for example
        /// "SchemaPatch.18.sql".
        /// </summary>
        private const string SqlResourcePrefix = "Skipper.Agent.DataAccess.Sql.";
        private static readonly object NativeSQLiteSyncRoot = new object();
        private static readonly Lazy<string> ResolvedNativeSQLiteDirectory = new Lazy<string>(ResolveNativeSQLiteDirectory);
        /// <summary>
        /// Set together with configuredNativeSQLiteDirectory under NativeSQLiteSyncRoot. It is read
        /// without the lock as a fast path.
        /// </summary>
        private static bool nativeSQLiteFolderLayoutEnsured;
        private static string configuredNativeSQLiteDirectory;

        /// <summary>
        /// Resolves the profile's path through DatabasePathProvider, makes sure the database is
        /// ready, and returns the path so callers can open it.
        /// </summary>
        public static string EnsureProfileDatabase(string profileName)
        {
            string databasePath = DatabasePathProvider.GetDatabasePath(profileName);
            EnsureDatabase(databasePath);
            return databasePath;
        }

        public static void EnsureDatabase(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("Database path is required.", nameof(databasePath));
            }

            string databaseDirectory = Path.GetDirectoryName(databasePath);
            // Path.GetDirectoryName gives an empty string for a bare file name, so no directory is
            // created in that case.
            if (!string.IsNullOrWhiteSpace(databaseDirectory))
            {
                Directory.CreateDirectory(databaseDirectory);
            }

            // The whole lambda is retried as a unit, so a retry opens a new connection and
            // re-reads the version before doing anything else.
            ExecuteWithBusyRetry(() =>
            {
                using (SQLiteConnection connection = OpenConnection(databasePath))
                {
                    ExecuteNonQuery(connection, "PRAGMA foreign_keys = ON;");

                    int? existingVersion = TryGetDatabaseVersion(connection);
                    bool schemaChanged = false;
                    // No version means the property table is missing (see TryGetDatabaseVersion).
                    // The create script is treated as already producing the current schema, so the
                    // version is set straight to DatabaseVersion and no patches run.
                    if (existingVersion == null)
                    {
                        ExecuteCreateDatabaseScript(connection);
                        PropertyStore.SetInt32(connection, DatabaseVersionPropertyName, DatabaseVersion);
                    }
                    else
                    {
                        if (existingVersion.Value > DatabaseVersion)
                        {
                            throw new InvalidOperationException(string.Format(
                                CultureInfo.InvariantCulture,
                                "Unsupported database version '{0}'. Expected at most '{1}'.",
                                existingVersion.Value,
                                DatabaseVersion));
                        }

                        if (existingVersion.Value < DatabaseVersion)
                        {
                            // A database older than 17 gets patches that change the mail memory
                            // tables, so the FTS index must be rebuilt afterwards. Worked example:
                            // version 15 sets schemaChanged, then patches 16 through 20 run.
                            schemaChanged = existingVersion.Value < 17;
                            // A version 17 database whose MailMemory columns still have the old
                            // shape reruns patch 17 first. The loop then continues from 18 as
                            // usual.
                            if (existingVersion.Value == 17 && NeedsMailMemorySchema17Refresh(connection))
                            {
                                ExecuteSchemaPatch(connection, 17);
                                schemaChanged = true;
                            }

                            ApplySchemaPatches(connection, existingVersion.Value, DatabaseVersion);
                            PropertyStore.SetInt32(connection, DatabaseVersionPropertyName, DatabaseVersion);
                        }
                        else if (existingVersion.Value == 17 && NeedsMailMemorySchema17Refresh(connection))
                        {
                            ExecuteSchemaPatch(connection, 17);
                            PropertyStore.SetInt32(connection, DatabaseVersionPropertyName, DatabaseVersion);
                            schemaChanged = true;
                        }
                    }

                    // Runs on every startup, after creation or patching. IF NOT EXISTS makes it a
                    // no-op once the index exists, and the TranscriptEvent table must exist by
                    // this point.
                    ExecuteNonQuery(connection, @"CREATE INDEX IF NOT EXISTS idx_TranscriptEvent_ItemIdentityKey_TranscriptEventId
                        ON TranscriptEvent (ItemIdentityKey, TranscriptEventId);");

                    bool supportsFts5 = DetectFts5Support(connection);
                    if (supportsFts5)
                    {
                        // The FTS script is run on every startup whenever FTS5 is available. The
                        // rebuild only happens after mail memory schema changes, so existing rows
                        // get indexed again.
                        ExecuteCreateFtsScript(connection);
                        if (schemaChanged)
                        {
                            RebuildMailMemoryFts(connection);
                        }
                    }

                    // Set after all schema work. In SQLite, WAL mode is stored in the database
                    // file, so later connections keep it.
                    ExecuteNonQuery(connection, "PRAGMA journal_mode = WAL;");
                    // Written on each run, so the stored flag follows the SQLite build currently
                    // loaded rather than the one that first created the file.
                    PropertyStore.SetBoolean(connection, SupportsFts5PropertyName, supportsFts5);
                }
            }, "ensure database '" + databasePath + "'");
        }

        /// <summary>
        /// Runs patches currentVersion+1 through targetVersion in order and stores the version
        /// after each one. If a later patch throws, the stored version names the last patch that
        /// finished, and the next run resumes from there. Example: 18 to 20 runs patches 19 and 20.
        /// </summary>
        internal static void ApplySchemaPatches(SQLiteConnection connection, int currentVersion, int targetVersion)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            for (int patchVersion = currentVersion + 1; patchVersion <= targetVersion; patchVersion++)
            {
                ExecuteSchemaPatch(connection, patchVersion);
                PropertyStore.SetInt32(connection, DatabaseVersionPropertyName, patchVersion);
            }
        }

        /// <summary>
        /// Probes FTS5 by creating and dropping a temporary virtual table. Any SQLiteException,
        /// such as an unknown module, is read as no support.
        /// </summary>
        internal static bool DetectFts5Support(SQLiteConnection connection)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"CREATE VIRTUAL TABLE temp.__SkipperFtsProbe USING fts5(Value);
                      DROP TABLE temp.__SkipperFtsProbe;";
                try
                {
                    command.ExecuteNonQuery();
                    return true;
                }
                catch (SQLiteException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The native preload layout has to be set before the first connection loads SQLite.
        /// DefaultTimeout is in seconds, and busy_timeout gives SQLite 15000 ms to wait on locks
        /// before it reports busy.
        /// </summary>
        internal static SQLiteConnection OpenConnection(string databasePath)
        {
            EnsureNativeSQLiteFolderLayout();

            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
            {
                DataSource = databasePath,
                Version = 3,
                DefaultTimeout = 15
            };

            SQLiteConnection connection = new SQLiteConnection(builder.ToString());
            connection.Open();
            ExecuteNonQuery(connection, "PRAGMA busy_timeout = " + SQLiteBusyTimeoutMilliseconds.ToString(CultureInfo.InvariantCulture) + ";");
            return connection;
        }

        /// <summary>
        /// Sets the two process-level preload variables once, pointing at the architecture folder.
        /// The check under the lock stops two threads from both setting them. When no folder can be
        /// resolved, the flag stays unset and nothing is configured.
        /// </summary>
        internal static void EnsureNativeSQLiteFolderLayout()
        {
            if (nativeSQLiteFolderLayoutEnsured)
            {
                return;
            }

            string nativeDirectory = ResolvedNativeSQLiteDirectory.Value;

            if (string.IsNullOrWhiteSpace(nativeDirectory))
            {
                return;
            }

            lock (NativeSQLiteSyncRoot)
            {
                if (string.Equals(configuredNativeSQLiteDirectory, nativeDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                Environment.SetEnvironmentVariable(
                    PreLoadSQLiteBaseDirectoryVariableName,
                    nativeDirectory,
                    EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable(
                    PreLoadSQLiteAllowBaseDirectoryOnlyVariableName,
                    bool.TrueString,
                    EnvironmentVariableTarget.Process);

                configuredNativeSQLiteDirectory = nativeDirectory;
                nativeSQLiteFolderLayoutEnsured = true;
            }
        }

        private static string ResolveAssemblyDirectory()
        {
            // CodeBase is a URI string, which is why it is parsed rather than used as a path.
            string codeBase = typeof(DatabaseBootstrapper).Assembly.CodeBase;
            if (string.IsNullOrWhiteSpace(codeBase))
            {
                return null;
            }

            UriBuilder uri = new UriBuilder(codeBase);
            // Adding the fragment back restores a "#" in the path that the URI parser split off.
            // Unescaping turns "%20" back into spaces.
            string directory = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path + uri.Fragment));
            // A URI with a host names a network share, so the UNC prefix "\\host" is added in
            // front of the directory.
            if (!string.IsNullOrEmpty(uri.Host))
            {
                directory = @"\\" + uri.Host + directory;
            }
            return directory;
        }

        /// <summary>
        /// Picks "x64" or "x86" under the assembly folder, based on how wide the running process
        /// is. For example, a 64-bit process gives "&lt;assembly folder&gt;\x64".
        /// </summary>
        private static string ResolveNativeSQLiteDirectory()
        {
            string assemblyDirectory = ResolveAssemblyDirectory();
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                return null;
            }

            return Path.Combine(
                assemblyDirectory,
                Environment.Is64BitProcess ? "x64" : "x86");
        }

        internal static void ExecuteNonQuery(SQLiteConnection connection, string sql)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Makes up to four attempts (attempt 0 to 3). Before attempts 1, 2 and 3 it waits 200, 400
        /// and 600 ms. Once a busy or locked error happens on attempt 3, or any other exception is
        /// thrown, the exception goes to the caller.
        /// </summary>
        private static void ExecuteWithBusyRetry(Action action, string operationName)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (SQLiteException exception) when (IsBusyOrLocked(exception) && attempt < BusyRetryCount)
                {
                    int delayMilliseconds = BusyRetryDelayMilliseconds * (attempt + 1);
                    SkipperAgentLog.Warn(
                        "SQLite reported a transient busy/locked state while attempting to " +
                        (operationName ?? "complete the database operation") +
                        ". Retrying in " + delayMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms.");
                    System.Threading.Thread.Sleep(delayMilliseconds);
                }
            }
        }

        /// <summary>
        /// Splits on every ";", trims each piece, and drops blank and comment-only pieces. The
        /// semicolons themselves are removed. Example: "CREATE TABLE A(x);\n-- note\n;DROP TABLE
        /// B;" gives two statements.
        /// </summary>
        internal static IReadOnlyList<string> SplitSqlStatements(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                return Array.Empty<string>();
            }

            List<string> statements = new List<string>();
            string[] segments = sql.Split(new[] { ';' }, StringSplitOptions.None);
            foreach (string raw in segments)
            {
                string statement = raw.Trim();
                if (string.IsNullOrWhiteSpace(statement) || IsCommentOnlyStatement(statement))
                {
                    continue;
                }

                statements.Add(statement);
            }

            return statements;
        }

        /// <summary>
        /// Sent as one command text, with no splitting and no transaction handled here.
        /// </summary>
        private static void ExecuteCreateDatabaseScript(SQLiteConnection connection)
        {
            ExecuteNonQuery(connection, EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(DatabaseBootstrapper).Assembly,
                SqlResourcePrefix + "CreateDB.sql"));
        }

        private static void ExecuteCreateFtsScript(SQLiteConnection connection)
        {
            ExecuteNonQuery(connection, EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(DatabaseBootstrapper).Assembly,
                SqlResourcePrefix + "CreateDB.Fts.sql"));
        }

        /// <summary>
        /// The patch resource is optional. A version with no script, or only whitespace, just moves
        /// the stored version forward without changing the schema.
        /// </summary>
        private static void ExecuteSchemaPatch(SQLiteConnection connection, int patchVersion)
        {
            string script = EmbeddedResourceTextLoader.LoadOptionalText(
                typeof(DatabaseBootstrapper).Assembly,
                SqlResourcePrefix + "SchemaPatch." + patchVersion.ToString(CultureInfo.InvariantCulture) + ".sql");
            if (string.IsNullOrWhiteSpace(script))
            {
                return;
            }

            ExecuteBatch(connection, SplitSqlStatements(script));
        }

        /// <summary>
        /// "rebuild" is the FTS5 command that rebuilds the full-text index from its content.
        /// </summary>
        private static void RebuildMailMemoryFts(SQLiteConnection connection)
        {
            ExecuteNonQuery(connection, "INSERT INTO MailMemoryFts(MailMemoryFts) VALUES('rebuild');");
        }

        /// <summary>
        /// Returns true when MailMemory still has any of the five listed columns or lacks any of
        /// the three timestamp columns. If there is no MailMemory table, no refresh is needed.
        /// </summary>
        private static bool NeedsMailMemorySchema17Refresh(SQLiteConnection connection)
        {
            if (connection == null || !TableExists(connection, "MailMemory"))
            {
                return false;
            }

            return ColumnExists(connection, "MailMemory", "MessageKey")
                || ColumnExists(connection, "MailMemory", "OccurredUtc")
                || ColumnExists(connection, "MailMemory", "SenderAddress")
                || ColumnExists(connection, "MailMemory", "ConversationRootKey")
                || ColumnExists(connection, "MailMemory", "IsResolvable")
                || !ColumnExists(connection, "MailMemory", "MessageDateUtc")
                || !ColumnExists(connection, "MailMemory", "CreatedUtc")
                || !ColumnExists(connection, "MailMemory", "UpdatedUtc");
        }

        private static bool TableExists(SQLiteConnection connection, string tableName)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT COUNT(*)
                      FROM sqlite_master
                      WHERE type = 'table'
                        AND name = @Name;";
                command.Parameters.AddWithValue("@Name", tableName);
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        private static bool ColumnExists(SQLiteConnection connection, string tableName, string columnName)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                // Double quotes inside the table name are doubled so the name stays one quoted
                // identifier. A null table name becomes an empty identifier.
                command.CommandText = "PRAGMA table_info(\"" + (tableName ?? string.Empty).Replace("\"", "\"\"") + "\");";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column 1 of table_info is the column name. Names are compared without
                        // regard to case, the same way SQLite treats identifiers.
                        if (reader.IsDBNull(1))
                        {
                            continue;
                        }

                        string currentColumnName = reader.GetString(1);
                        if (string.Equals(currentColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only a "no such table" error, which means the property store does not exist yet, counts
        /// as a fresh database. Every other failure is passed on.
        /// </summary>
        private static int? TryGetDatabaseVersion(SQLiteConnection connection)
        {
            try
            {
                return PropertyStore.GetInt32(connection, DatabaseVersionPropertyName);
            }
            catch (SQLiteException exception) when (exception.ResultCode == SQLiteErrorCode.Error
                && exception.Message != null
                && exception.Message.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs every statement in one transaction. A statement that raises a SQLiteException is
        /// logged and skipped, and the statements after it still run. Only a failure outside a
        /// single statement, such as a failed commit, rolls back, logs the error and rethrows.
        /// </summary>
        private static void ExecuteBatch(SQLiteConnection connection, IReadOnlyList<string> statements)
        {
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    for (int i = 0; i < statements.Count; i++)
                    {
                        string statement = statements[i];
                        if (string.IsNullOrWhiteSpace(statement))
                        {
                            continue;
                        }

                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = statement;
                            try
                            {
                                command.ExecuteNonQuery();
                            }
                            catch (SQLiteException exception)
                            {
                                SkipperAgentLog.Info(
                                    "Schema patch statement failed and will be skipped:\r\n" +
                                    statement +
                                    "\r\n" +
                                    exception);
                            }
                        }
                    }

                    try
                    {
                        transaction.Commit();
                    }
                    catch (SQLiteException exception) when (string.Equals(
                        exception.Message,
                        "No transaction is active on this connection",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // Treat the already-applied batch as successful instead of aborting
                        // database startup.
                    }
                }
                catch (Exception exception)
                {
                    try
                    {
                        // Errors from Rollback itself are ignored, so the throw below passes on
                        // the first exception.
                        transaction.Rollback();
                    }
                    catch
                    {
                    }

                    SkipperAgentLog.Error("Failed to execute schema patch batch.", exception);
                    throw;
                }
            }
        }

        /// <summary>
        /// True only when every non-blank line starts with "--". For example, "-- a\n-- b" is true
        /// and "-- a\nDROP TABLE X" is false.
        /// </summary>
        private static bool IsCommentOnlyStatement(string statement)
        {
            string[] lines = statement.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                if (!line.StartsWith("--", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only SQLite's Busy and Locked result codes count as transient. Every other error makes
        /// ExecuteWithBusyRetry stop at once.
        /// </summary>
        private static bool IsBusyOrLocked(SQLiteException exception)
        {
            if (exception == null)
            {
                return false;
            }

            return exception.ResultCode == SQLiteErrorCode.Busy
                || exception.ResultCode == SQLiteErrorCode.Locked;
        }
    }
}
