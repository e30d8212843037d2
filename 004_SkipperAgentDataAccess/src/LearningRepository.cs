/*
 * Reads and writes learning rows in the SQLite Learning table at
 * SkipperAgentRuntimePaths.DatabasePath. Each public call opens its own connection through
 * DatabaseBootstrapper. Every SELECT is mapped by ReadRecord using column positions, so the three
 * queries must keep the same column order. A row counts as active when IsActive is 1 and
 * DetailText is non-empty. Rows are keyed by trimmed Name, and Upsert derives IsActive from the
 * detail text. After an upsert, or a deactivation that changed a row, ProfileSettingsStore is told
 * to invalidate its cache for the database path.
 */
using Skipper.Agent.Core;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace Skipper.Agent.DataAccess
{
    public sealed class LearningRepository
    {
        /// <summary>
        /// Returns every active row, newest UpdatedAtUtc first, with ties broken by higher
        /// LearningId. The list is empty when nothing matches. An unset database path throws before
        /// the try block, so that error is not logged here.
        /// </summary>
        public IReadOnlyList<LearningRecord> ListActive()
        {
            string databasePath = GetRequiredDatabasePath();
            List<LearningRecord> records = new List<LearningRecord>();

            try
            {
                using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Timestamps written by this class use the round-trip UTC format. For those
                    // strings, text order matches time order, so sorting on the text column gives
                    // the newest first.
                    command.CommandText =
                        @"SELECT
                            LearningId,
                        ScopeType,
                        Source,
                        IdentitySmtpAddress,
                            LearningKind,
                            Name,
                            DisplayName,
                            SummaryText,
                            PromptContextText,
                            DetailText,
                            EvidenceJson,
                            Confidence,
                            IsActive,
                            CreatedAtUtc,
                            UpdatedAtUtc,
                            LastUsedAtUtc
                          FROM Learning
                          WHERE IsActive = 1
                            AND DetailText IS NOT NULL
                            AND DetailText <> ''
                          ORDER BY UpdatedAtUtc DESC, LearningId DESC;";

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            records.Add(ReadRecord(reader));
                        }
                    }
                }

                return records;
            }
            catch (Exception exception)
            {
                SkipperAgentLog.Error("LearningRepository.ListActive failed.", exception);
                throw;
            }
        }


        /// <summary>
        /// Finds active rows whose text contains the query, ignoring case, and returns at most
        /// `limit` rows, best match first. Passing exactNames or namePrefixes narrows the results
        /// further. A blank query throws ArgumentException before any database work.
        /// </summary>
        public IReadOnlyList<LearningRecord> SearchActive(
            string query,
            int limit,
            IReadOnlyList<string> exactNames = null,
            IReadOnlyList<string> namePrefixes = null)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException("Search query is required.", nameof(query));
            }

            string databasePath = GetRequiredDatabasePath();
            List<LearningRecord> records = new List<LearningRecord>();

            try
            {
                using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // The conditions are joined with AND. COALESCE stops a single NULL column from
                    // turning the whole concatenation into NULL, since SQLite's || yields NULL
                    // when either side is NULL. The spaces keep adjacent fields from running
                    // together into a false match.
                    List<string> filters = new List<string>
                    {
                        "IsActive = 1",
                        "DetailText IS NOT NULL",
                        "DetailText <> ''",
                        @"instr(
                            lower(
                                COALESCE(Name, '') || ' ' ||
                                COALESCE(DisplayName, '') || ' ' ||
                                COALESCE(SummaryText, '') || ' ' ||
                                COALESCE(PromptContextText, '') || ' ' ||
                                COALESCE(DetailText, '')),
                            lower(@Query)) > 0"
                    };

                    command.Parameters.AddWithValue("@Query", query);
                    // The limit is clamped to at least one, so a limit of 0 or a negative limit
                    // returns a single row.
                    command.Parameters.AddWithValue("@Limit", Math.Max(1, limit));
                    // Each list adds its own parenthesised OR group. When both lists are given, a
                    // row must match one exact name and also one prefix.
                    AppendInClause(command, filters, "Name", "@ExactName", exactNames, exactMatch: true);
                    AppendInClause(command, filters, "Name", "@NamePrefix", namePrefixes, exactMatch: false);

                    // Only fixed fragments and parameter names are joined into the SQL text. The
                    // query, the names and the limit are all bound as parameters.
                    command.CommandText =
                        @"SELECT
                            LearningId,
                            ScopeType,
                            Source,
                            IdentitySmtpAddress,
                            LearningKind,
                            Name,
                            DisplayName,
                            SummaryText,
                            PromptContextText,
                            DetailText,
                            EvidenceJson,
                            Confidence,
                            IsActive,
                            CreatedAtUtc,
                            UpdatedAtUtc,
                            LastUsedAtUtc
                          FROM Learning
                          WHERE " + string.Join(" AND ", filters.ToArray()) + @"
                          ORDER BY
                            CASE
                                WHEN lower(Name) = lower(@Query) THEN 0
                                WHEN lower(DisplayName) = lower(@Query) THEN 1
                                WHEN instr(lower(Name), lower(@Query)) > 0 THEN 2
                                WHEN instr(lower(DisplayName), lower(@Query)) > 0 THEN 3
                                WHEN instr(lower(SummaryText), lower(@Query)) > 0 THEN 4
                                ELSE 5
                            END,
                            UpdatedAtUtc DESC,
                            LearningId DESC
                          LIMIT @Limit;";

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            records.Add(ReadRecord(reader));
                        }
                    }
                }

                return records;
            }
            catch (Exception exception)
            {
                SkipperAgentLog.Error("LearningRepository.SearchActive failed. Query='" + query + "'.", exception);
                throw;
            }
        }

        /// <summary>
        /// Returns the active row with this trimmed name, or null. When touchLastUsed is set, it
        /// stamps LastUsedAtUtc first and reads the row again, so the returned record carries the
        /// new time. A blank name throws ArgumentException before the try block.
        /// </summary>
        public LearningRecord ReadByName(string name, bool touchLastUsed)
        {
            string normalizedName = NormalizeName(name);
            string databasePath = GetRequiredDatabasePath();

            try
            {
                using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
                {
                    LearningRecord record = ReadByName(connection, normalizedName, activeOnly: true);
                    if (record == null)
                    {
                        return null;
                    }

                    if (touchLastUsed)
                    {
                        TouchLastUsed(connection, normalizedName);
                        record = ReadByName(connection, normalizedName, activeOnly: true);
                    }

                    return record;
                }
            }
            catch (Exception exception)
            {
                SkipperAgentLog.Error("LearningRepository.ReadByName failed. Name=" + normalizedName + ".", exception);
                throw;
            }
        }

        /// <summary>
        /// Same lookup as ReadByName but inactive rows are included, and LastUsedAtUtc is never
        /// touched. This path has no try block, so failures reach the caller without being logged
        /// here.
        /// </summary>
        public LearningRecord ReadByNameIncludingInactive(string name)
        {
            string normalizedName = NormalizeName(name);
            using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(GetRequiredDatabasePath()))
            {
                return ReadByName(connection, normalizedName, activeOnly: false);
            }
        }

        /// <summary>
        /// Inserts a new row or updates the row with the same trimmed name, then returns the stored
        /// row read back, whether or not it ends up active. Name and summary are required: blank
        /// values throw ArgumentException before the database is opened.
        /// </summary>
        public LearningRecord Upsert(LearningRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            string normalizedName = NormalizeName(record.Name);
            string normalizedDisplayName = NormalizeDisplayName(record.DisplayName, normalizedName);
            string normalizedSummaryText = NormalizeSummaryText(record.SummaryText);
            string normalizedPromptContextText = NormalizeOptionalText(record.PromptContextText);
            // Optional texts keep null as null. Whitespace-only text becomes an empty string,
            // which the `??` checks below do not turn into NULL, so it is stored as ''.
            string normalizedDetailText = NormalizeOptionalText(record.DetailText);
            // record.IsActive is ignored. Upserting with blank detail stores an inactive row,
            // which ListActive, SearchActive and ReadByName will then skip.
            bool isActive = HasMeaningfulDetail(normalizedDetailText);
            string normalizedScopeType = NormalizeScopeType(record.ScopeType);
            string normalizedSource = NormalizeSource(record.Source, "manual");
            string normalizedLearningKind = NormalizeLearningKind(record.LearningKind);
            string normalizedIdentitySmtpAddress = NormalizeOptionalText(record.IdentitySmtpAddress);
            string normalizedEvidenceJson = NormalizeOptionalText(record.EvidenceJson);
            string databasePath = GetRequiredDatabasePath();
            // One timestamp is used for every column this call writes, so on insert CreatedAtUtc,
            // UpdatedAtUtc and LastUsedAtUtc are equal.
            string utcNow = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

            try
            {
                using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
                {
                    // The lookup includes inactive rows, so upserting a deactivated name updates
                    // that row, and reactivates it when detail is given, instead of inserting a
                    // second row with the same name.
                    LearningRecord existing = ReadByName(connection, normalizedName, activeOnly: false);
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        if (existing == null)
                        {
                            command.CommandText =
                                @"INSERT INTO Learning (
                                    ScopeType,
                                    Source,
                                    IdentitySmtpAddress,
                                    LearningKind,
                                    Name,
                                    DisplayName,
                                    SummaryText,
                                    PromptContextText,
                                    DetailText,
                                    EvidenceJson,
                                    Confidence,
                                    IsActive,
                                    CreatedAtUtc,
                                    UpdatedAtUtc,
                                    LastUsedAtUtc)
                                  VALUES (
                                    @ScopeType,
                                    @Source,
                                    @IdentitySmtpAddress,
                                    @LearningKind,
                                    @Name,
                                    @DisplayName,
                                    @SummaryText,
                                    @PromptContextText,
                                    @DetailText,
                                    @EvidenceJson,
                                    @Confidence,
                                    @IsActive,
                                    @CreatedAtUtc,
                                    @UpdatedAtUtc,
                                    @LastUsedAtUtc);";

                            // Only an insert sets CreatedAtUtc and LastUsedAtUtc. The UPDATE below
                            // leaves them and Name unchanged.
                            command.Parameters.AddWithValue("@CreatedAtUtc", utcNow);
                            command.Parameters.AddWithValue("@LastUsedAtUtc", utcNow);
                        }
                        else
                        {
                            command.CommandText =
                                @"UPDATE Learning
                                  SET ScopeType = @ScopeType,
                                      IdentitySmtpAddress = @IdentitySmtpAddress,
                                      LearningKind = @LearningKind,
                                      Source = @Source,
                                      DisplayName = @DisplayName,
                                      SummaryText = @SummaryText,
                                      PromptContextText = @PromptContextText,
                                      DetailText = @DetailText,
                                      EvidenceJson = @EvidenceJson,
                                      Confidence = @Confidence,
                                      IsActive = @IsActive,
                                      UpdatedAtUtc = @UpdatedAtUtc
                                  WHERE Name = @Name;";
                        }

                        command.Parameters.AddWithValue("@ScopeType", normalizedScopeType);
                        // The stored source is merged with the incoming one, so an upsert does not
                        // simply overwrite it.
                        command.Parameters.AddWithValue(
                            "@Source",
                            ResolveSourceForUpsert(existing?.Source, normalizedSource));
                        command.Parameters.AddWithValue("@IdentitySmtpAddress", normalizedIdentitySmtpAddress ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@LearningKind", normalizedLearningKind);
                        command.Parameters.AddWithValue("@Name", normalizedName);
                        command.Parameters.AddWithValue("@DisplayName", normalizedDisplayName);
                        command.Parameters.AddWithValue("@SummaryText", normalizedSummaryText);
                        command.Parameters.AddWithValue("@PromptContextText", normalizedPromptContextText ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@DetailText", normalizedDetailText ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@EvidenceJson", normalizedEvidenceJson ?? (object)DBNull.Value);
                        // A missing confidence is written as NULL, not 0.
                        command.Parameters.AddWithValue("@Confidence", record.Confidence.HasValue ? record.Confidence.Value : (object)DBNull.Value);
                        command.Parameters.AddWithValue("@IsActive", isActive ? 1 : 0);
                        command.Parameters.AddWithValue("@UpdatedAtUtc", utcNow);
                        command.ExecuteNonQuery();
                    }

                    // Runs after every successful upsert, including one that changed nothing.
                    ProfileSettingsStore.InvalidateCache(databasePath);
                    // The row is read back through the same connection, including when it is
                    // inactive, so the caller sees the stored defaults and timestamps.
                    return ReadByName(connection, normalizedName, activeOnly: false);
                }
            }
            catch (Exception exception)
            {
                SkipperAgentLog.Error("LearningRepository.Upsert failed. Name=" + normalizedName + ".", exception);
                throw;
            }
        }

        /// <summary>
        /// Marks the named active row inactive and stamps UpdatedAtUtc. Returns false when no
        /// active row has that name, and in that case the cache is not invalidated. The row and its
        /// detail text are kept, so a later Upsert can reactivate it.
        /// </summary>
        public bool DeactivateByName(string name)
        {
            string normalizedName = NormalizeName(name);
            string databasePath = GetRequiredDatabasePath();
            string utcNow = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

            try
            {
                using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"UPDATE Learning
                          SET IsActive = 0,
                              UpdatedAtUtc = @UpdatedAtUtc
                          WHERE Name = @Name
                            AND IsActive = 1;";
                    command.Parameters.AddWithValue("@UpdatedAtUtc", utcNow);
                    command.Parameters.AddWithValue("@Name", normalizedName);

                    bool changed = command.ExecuteNonQuery() > 0;
                    if (changed)
                    {
                        ProfileSettingsStore.InvalidateCache(databasePath);
                    }

                    return changed;
                }
            }
            catch (Exception exception)
            {
                SkipperAgentLog.Error("LearningRepository.DeactivateByName failed. Name=" + normalizedName + ".", exception);
                throw;
            }
        }

        /// <summary>
        /// Looks up a single row by exact Name on the caller's open connection, or returns null.
        /// With activeOnly set, it adds the same three conditions that ListActive uses.
        /// </summary>
        private static LearningRecord ReadByName(SQLiteConnection connection, string normalizedName, bool activeOnly)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    @"SELECT
                        LearningId,
                            ScopeType,
                            Source,
                            IdentitySmtpAddress,
                        LearningKind,
                        Name,
                        DisplayName,
                        SummaryText,
                        PromptContextText,
                        DetailText,
                        EvidenceJson,
                        Confidence,
                        IsActive,
                        CreatedAtUtc,
                        UpdatedAtUtc,
                        LastUsedAtUtc
                      FROM Learning
                      WHERE Name = @Name"
                        + (activeOnly ? " AND IsActive = 1 AND DetailText IS NOT NULL AND DetailText <> ''" : string.Empty)
                        + " LIMIT 1;";
                command.Parameters.AddWithValue("@Name", normalizedName);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    return reader.Read()
                        ? ReadRecord(reader)
                        : null;
                }
            }
        }

        /// <summary>
        /// Only active rows are stamped. This write does not invalidate the ProfileSettingsStore
        /// cache.
        /// </summary>
        private static void TouchLastUsed(SQLiteConnection connection, string normalizedName)
        {

            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    @"UPDATE Learning
                      SET LastUsedAtUtc = @LastUsedAtUtc
                      WHERE Name = @Name
                        AND IsActive = 1;";
                command.Parameters.AddWithValue("@LastUsedAtUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@Name", normalizedName);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds one parameter per distinct non-blank value and appends their comparisons to filters
        /// as a single OR group. An exact match uses `=` with the trimmed value. A prefix uses LIKE
        /// with "/%" appended, so "ops" matches "ops/deploy" but not "ops" itself. Null or empty
        /// lists add nothing.
        /// </summary>
        private static void AppendInClause(
            SQLiteCommand command,
            List<string> filters,
            string columnName,
            string parameterPrefix,
            IReadOnlyList<string> values,
            bool exactMatch)
        {
            if (command == null || filters == null || values == null || values.Count == 0)
            {
                return;
            }

            List<string> comparisons = new List<string>();
            // Duplicates are detected ignoring case, so for "Ops" and "ops" only the first one is
            // added.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < values.Count; index++)
            {
                string normalized = NormalizeOptionalText(values[index]);
                if (string.IsNullOrEmpty(normalized) || !seen.Add(normalized))
                {
                    continue;
                }

                // The suffix is the value's position in the input list, which keeps names unique
                // even when earlier values were skipped. For example, @ExactName0 can be followed
                // directly by @ExactName2.
                string parameterName = parameterPrefix + index.ToString(CultureInfo.InvariantCulture);
                comparisons.Add(exactMatch
                    ? columnName + " = " + parameterName
                    : columnName + " LIKE " + parameterName);
                command.Parameters.AddWithValue(
                    parameterName,
                    exactMatch ? normalized : normalized + "/%");
            }

            if (comparisons.Count > 0)
            {
                // The parentheses keep the OR group from mixing with the surrounding AND
                // conditions.
                filters.Add("(" + string.Join(" OR ", comparisons.ToArray()) + ")");
            }
        }

        /// <summary>
        /// Maps a row by position, in the order LearningId, ScopeType, Source, IdentitySmtpAddress,
        /// LearningKind, Name, and so on. Every SELECT in this class must list columns in exactly
        /// that order.
        /// </summary>
        private static LearningRecord ReadRecord(SQLiteDataReader reader)
        {
            // Name is read without a NULL check, so the row is expected to have a name.
            string name = reader.GetString(5);
            string displayName = reader.IsDBNull(6) ? null : reader.GetString(6);

            LearningRecord record = new LearningRecord();
            record.LearningId = reader.GetInt64(0);
            // NULL columns get the same defaults Upsert writes: "profile" scope, "manual" source
            // and "general" kind.
            record.ScopeType = reader.IsDBNull(1) ? "profile" : reader.GetString(1);
            record.Source = NormalizeSource(reader.IsDBNull(2) ? null : reader.GetString(2), "manual");
            record.IdentitySmtpAddress = reader.IsDBNull(3) ? null : reader.GetString(3);
            record.LearningKind = reader.IsDBNull(4) ? "general" : reader.GetString(4);
            record.Name = name;
            // A blank stored display name falls back to Name, so callers always get a non-blank
            // DisplayName when Name is non-blank.
            record.DisplayName = string.IsNullOrWhiteSpace(displayName)
                ? name
                : displayName;
            // A NULL summary becomes an empty string, not null.
            record.SummaryText = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
            record.PromptContextText = reader.IsDBNull(8) ? null : reader.GetString(8);
            record.DetailText = reader.IsDBNull(9) ? null : reader.GetString(9);
            record.EvidenceJson = reader.IsDBNull(10) ? null : reader.GetString(10);
            record.Confidence = reader.IsDBNull(11) ? (double?)null : reader.GetDouble(11);
            // NULL is read as inactive, and any non-zero value counts as active.
            record.IsActive = !reader.IsDBNull(12) && reader.GetInt64(12) != 0;
            record.CreatedAtUtc = ReadUtc(reader, 13);
            record.UpdatedAtUtc = ReadUtc(reader, 14);
            record.LastUsedAtUtc = ReadUtc(reader, 15);
            return record;
        }

        /// <summary>
        /// Parses a stored round-trip string while keeping its kind, so a trailing "Z" yields a UTC
        /// DateTime. A NULL column yields DateTime.MinValue marked as UTC.
        /// </summary>
        private static DateTime ReadUtc(SQLiteDataReader reader, int ordinal)
        {
            if (!reader.IsDBNull(ordinal))
            {
                return DateTime.Parse(
                    reader.GetString(ordinal),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind);
            }

            return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        }

        /// <summary>
        /// Every public method depends on this. An unset or blank path throws
        /// InvalidOperationException.
        /// </summary>
        private static string GetRequiredDatabasePath()
        {
            string databasePath = SkipperAgentRuntimePaths.DatabasePath;
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new InvalidOperationException("SkipperAgentRuntimePaths.DatabasePath is not initialized.");
            }

            return databasePath;
        }

        /// <summary>
        /// The trimmed name is the key used in every WHERE clause, so " vpn " and "vpn" refer to
        /// the same row. A blank name throws.
        /// </summary>
        private static string NormalizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Learning name is required.", nameof(name));
            }

            return name.Trim();
        }

        private static string NormalizeDisplayName(string displayName, string normalizedName)
        {
            string normalized = NormalizeOptionalText(displayName);
            return string.IsNullOrWhiteSpace(normalized)
                ? normalizedName
                : normalized;
        }

        private static string NormalizeSummaryText(string summaryText)
        {
            if (string.IsNullOrWhiteSpace(summaryText))
            {
                throw new ArgumentException("Learning summary text is required.", nameof(summaryText));
            }

            return summaryText.Trim();
        }

        private static string NormalizeScopeType(string scopeType)
        {
            string normalized = NormalizeOptionalText(scopeType);
            return string.IsNullOrWhiteSpace(normalized)
                ? "profile"
                : normalized;
        }

        private static string NormalizeLearningKind(string learningKind)
        {
            string normalized = NormalizeOptionalText(learningKind);
            return string.IsNullOrWhiteSpace(normalized)
                ? "general"
                : normalized;
        }

        /// <summary>
        /// Merges the row's stored source with the incoming one. If there is no stored source, the
        /// incoming value wins. "manual" on either side wins, ignoring case. Otherwise the stored
        /// source is kept. For example, stored "import" with incoming "manual" gives "manual",
        /// stored "manual" with incoming "import" gives "manual", and stored "import" with incoming
        /// "sync" gives "import".
        /// </summary>
        private static string ResolveSourceForUpsert(string existingSource, string incomingSource)
        {
            string normalizedExisting = NormalizeSource(existingSource, null);
            string normalizedIncoming = NormalizeSource(incomingSource, "manual");
            if (string.IsNullOrWhiteSpace(normalizedExisting))
            {
                return normalizedIncoming;
            }

            if (string.Equals(normalizedIncoming, "manual", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedExisting, "manual", StringComparison.OrdinalIgnoreCase))
            {
                return "manual";
            }

            if (!string.Equals(normalizedExisting, normalizedIncoming, StringComparison.OrdinalIgnoreCase))
            {
                return normalizedExisting;
            }

            return normalizedIncoming;
        }

        /// <summary>
        /// Trims the source, and uses defaultSource when the result is blank. The default can be
        /// null, which is how ResolveSourceForUpsert tells "no stored source" apart.
        /// </summary>
        private static string NormalizeSource(string source, string defaultSource)
        {
            string normalized = NormalizeOptionalText(source);
            return string.IsNullOrWhiteSpace(normalized)
                ? defaultSource
                : normalized;
        }

        /// <summary>
        /// Converts CRLF, lone CR and LF to Environment.NewLine, then trims. For example,
        /// "a\r\nb\r" becomes "a", NewLine, "b". Null stays null, and whitespace-only text becomes
        /// an empty string.
        /// </summary>
        private static string NormalizeOptionalText(string value)
        {
            if (value == null)
            {
                return null;
            }

            string normalized = value
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Replace("\n", Environment.NewLine)
                .Trim();
            return normalized.Length == 0 ? string.Empty : normalized;
        }

        /// <summary>
        /// Detail text that is non-blank after normalisation is what makes Upsert store a row as
        /// active.
        /// </summary>
        private static bool HasMeaningfulDetail(string detailText)
        {
            return !string.IsNullOrWhiteSpace(detailText);
        }
    }
}
