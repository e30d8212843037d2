/*
 * Stores agent transcript events in a SQLite table, one row per event, and maps rows back into
 * TranscriptEventRecord objects. Each public method gets the database path from
 * SkipperAgentRuntimePaths, opens its own connection through DatabaseBootstrapper and runs one
 * parameterised command. On failure it logs through SkipperAgentLog and rethrows the original
 * exception. Enum values pass to and from fixed storage strings through the ToStorageValue and
 * Parse helpers, and every read goes through MapRecord, which depends on a fixed column order in
 * each SELECT. The conversation and context queries treat the newest 'clear' event on a surface as
 * a cut-off, while Search and the token totals look across the whole table.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// The class holds no fields, so calls share nothing but the database file; each call opens,
    /// uses and disposes its own connection and command.
    /// </summary>
    public sealed class TranscriptEventRepository
    {
        /// <summary>
        /// Inserts one event and returns the new row id, which is also written into
        /// record.TranscriptEventId, so the caller's object is changed. A null record throws
        /// ArgumentNullException before any database work.
        /// </summary>
        public long Append(TranscriptEventRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }

            // This runs before the try block, so an unset database path throws
            // InvalidOperationException without an Append failure entry in the log.
            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    // The INSERT and SELECT last_insert_rowid() run as one command text on the
                    // same connection, so the scalar returned is the id of the row just inserted.
                    // TextFormat is not a parameter: every appended row is stored with the literal
                    // 'text'.
                    command.CommandText =
                        @"INSERT INTO TranscriptEvent (
                            EventKind,
                            Visibility,
                            SurfaceKind,
                            WindowHandle,
                            ItemIdentityKey,
                            ItemEntryId,
                            Subject,
                            SenderDisplayName,
                            TextFormat,
                            DisplayText,
                            ContentText,
                            PayloadJson,
                            OutlookContextJson,
                            MemorySummaryText,
                            TurnScope,
                            TokenCountEstimate,
                            PromptTokenCount,
                            CompletionTokenCount,
                            TotalTokenCount,
                            FtsText,
                            CreatedAtUtc)
                          VALUES (
                            @EventKind,
                            @Visibility,
                            @SurfaceKind,
                            @WindowHandle,
                            @ItemIdentityKey,
                            @ItemEntryId,
                            @Subject,
                            @SenderDisplayName,
                            'text',
                            @DisplayText,
                            @ContentText,
                            @PayloadJson,
                            @OutlookContextJson,
                            @MemorySummaryText,
                            @TurnScope,
                            @TokenCountEstimate,
                            @PromptTokenCount,
                            @CompletionTokenCount,
                            @TotalTokenCount,
                            @FtsText,
                            @CreatedAtUtc);
                          SELECT last_insert_rowid();";
                    // EventKind goes through the throwing converter, so an unlisted enum value
                    // raises InvalidOperationException inside the try and is logged as an Append
                    // failure before being rethrown.
                    command.Parameters.AddWithValue("@EventKind", ToStorageValue(record.EventKind));
                    // A null Visibility is stored as 'Visible', the exact text
                    // ListRecentVisibleConversation filters on; a row with any other spelling
                    // stays out of that list.
                    command.Parameters.AddWithValue("@Visibility", record.Visibility ?? "Visible");
                    // The (object) cast lets ?? fall back to DBNull.Value, so a null reference or
                    // an empty nullable becomes SQL NULL. The same pattern repeats for each
                    // optional column below.
                    command.Parameters.AddWithValue("@SurfaceKind", (object)ToStorageValue(record.SurfaceKind) ?? DBNull.Value);
                    command.Parameters.AddWithValue("@WindowHandle", (object)record.WindowHandle ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ItemIdentityKey", (object)record.ItemIdentityKey ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ItemEntryId", (object)record.ItemEntryId ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Subject", (object)record.Subject ?? DBNull.Value);
                    command.Parameters.AddWithValue("@SenderDisplayName", (object)record.SenderDisplayName ?? DBNull.Value);
                    command.Parameters.AddWithValue("@DisplayText", (object)record.DisplayText ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ContentText", (object)record.ContentText ?? DBNull.Value);
                    command.Parameters.AddWithValue("@PayloadJson", (object)record.PayloadJson ?? DBNull.Value);
                    command.Parameters.AddWithValue("@OutlookContextJson", (object)record.OutlookContextJson ?? DBNull.Value);
                    command.Parameters.AddWithValue("@MemorySummaryText", (object)record.MemorySummaryText ?? DBNull.Value);
                    // TurnScope is stored in lowercase ('item', 'global', 'mixed'); ParseTurnScope
                    // accepts these back case-insensitively.
                    command.Parameters.AddWithValue("@TurnScope", (object)ToStorageValue(record.TurnScope) ?? DBNull.Value);
                    command.Parameters.AddWithValue("@TokenCountEstimate", (object)record.TokenCountEstimate ?? DBNull.Value);
                    command.Parameters.AddWithValue("@PromptTokenCount", (object)record.PromptTokenCount ?? DBNull.Value);
                    command.Parameters.AddWithValue("@CompletionTokenCount", (object)record.CompletionTokenCount ?? DBNull.Value);
                    command.Parameters.AddWithValue("@TotalTokenCount", (object)record.TotalTokenCount ?? DBNull.Value);
                    // FtsText is never NULL on insert: BuildStoredFtsText returns either the
                    // caller's explicit text or a string built from summary, turn scope, display
                    // and content, which may be empty.
                    command.Parameters.AddWithValue("@FtsText", BuildStoredFtsText(record));
                    // The timestamp is stored as round-trip "O" text. GetProviderTokenUsageTotals
                    // compares these strings directly and MapRecord parses them back with
                    // RoundtripKind, so both depend on this format staying the same.
                    command.Parameters.AddWithValue("@CreatedAtUtc", record.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture));

                    // ExecuteScalar returns the first column of the final SELECT, the integer id
                    // of the inserted row.
                    var transcriptEventId = (long)command.ExecuteScalar();
                    // The id is written back only after the insert succeeds; if the command
                    // throws, record.TranscriptEventId keeps its earlier value.
                    record.TranscriptEventId = transcriptEventId;
                    SkipperAgentLog.Info(
                        "TranscriptEventRepository.Append succeeded. TranscriptEventId=" + transcriptEventId +
                        ", EventKind=" + record.EventKind +
                        ", SurfaceKind=" + (record.SurfaceKind.HasValue ? record.SurfaceKind.Value.ToString() : "<null>") + ".");
                    return transcriptEventId;
                }
            }
            catch (Exception ex)
            {
                // The log line carries only kind and surface, not text fields. The bare throw
                // rethrows the caught exception with its original stack trace.
                SkipperAgentLog.Error("TranscriptEventRepository.Append failed. EventKind=" + record.EventKind + ", SurfaceKind=" + (record.SurfaceKind.HasValue ? record.SurfaceKind.Value.ToString() : "<null>") + ".", ex);
                throw;
            }
        }

        /// <summary>
        /// Searches events from every surface, including those older than any 'clear', and returns
        /// at most limit rows. A null, empty or whitespace query throws before the database is
        /// opened. The limit is passed through unchanged, and SQLite treats a negative LIMIT as no
        /// limit. Results come in relevance order under FTS5 and newest first under the fallback.
        /// </summary>
        public IReadOnlyList<TranscriptEventRecord> Search(string query, int limit)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException("Search query is required.", "query");
            }

            var results = new List<TranscriptEventRecord>();
            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    // The flag is read through this same connection on each call; only a result
                    // equal to true selects FTS5, and any other result uses the substring
                    // fallback.
                    var supportsFts = PropertyStore.GetBoolean(connection, "Database.SupportsFts5") == true;
                    // Under FTS5 each term goes to MATCH quoted, as the mail-memory search does, so
                    // characters such as . @ - are text. The fallback treats the query as a plain
                    // case-insensitive substring.
                    command.CommandText = supportsFts ? GetFtsSearchSql() : GetFallbackSearchSql();
                    command.Parameters.AddWithValue("@Query", supportsFts ? MailMemoryRepository.QuoteFtsTerms(query) : query);
                    command.Parameters.AddWithValue("@Limit", limit);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add(MapRecord(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The full query text is written into the error log.
                SkipperAgentLog.Error("TranscriptEventRepository.Search failed. Query='" + query + "', Limit=" + limit + ".", ex);
                throw;
            }

            return results;
        }

        /// <summary>
        /// Overwrites only TokenCountEstimate for one row, and a null value clears it. Ids of zero
        /// or below throw. An id with no row updates nothing and raises no error, because the
        /// affected-row count from ExecuteNonQuery is ignored. FtsText and every other column stay
        /// as they were.
        /// </summary>
        public void SetTokenCountEstimate(long transcriptEventId, int? tokenCountEstimate)
        {
            if (transcriptEventId <= 0)
            {
                throw new ArgumentOutOfRangeException("transcriptEventId");
            }

            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"UPDATE TranscriptEvent
                          SET TokenCountEstimate = @TokenCountEstimate
                          WHERE TranscriptEventId = @TranscriptEventId;";
                    command.Parameters.AddWithValue("@TranscriptEventId", transcriptEventId);
                    command.Parameters.AddWithValue("@TokenCountEstimate", (object)tokenCountEstimate ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error(
                    "TranscriptEventRepository.SetTokenCountEstimate failed. TranscriptEventId=" + transcriptEventId + ".",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Sets the summary and turn scope of one event and rebuilds FtsText from the new summary
        /// and the row's stored DisplayText and ContentText. TurnScope is always written, so
        /// leaving turnScope at its default clears any scope stored earlier. As in
        /// SetTokenCountEstimate, an id with no row changes nothing and raises no error.
        /// </summary>
        public void SetMemorySummaryText(long transcriptEventId, string memorySummaryText, AgentTurnScope? turnScope = null)
        {
            if (transcriptEventId <= 0)
            {
                throw new ArgumentOutOfRangeException("transcriptEventId");
            }

            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    // This rebuild differs from BuildStoredFtsText: it leaves out the turn scope,
                    // replaces any explicit FtsText given to Append, and trim removes only outer
                    // spaces. Example: summary 'S', DisplayText NULL, ContentText 'C' gives 'S  C'
                    // with two inner spaces; a NULL summary parameter counts as empty text here.
                    command.CommandText =
                        @"UPDATE TranscriptEvent
                          SET MemorySummaryText = @MemorySummaryText,
                              TurnScope = @TurnScope,
                              FtsText = trim(
                                  COALESCE(@MemorySummaryText, '') || ' ' ||
                                  COALESCE(DisplayText, '') || ' ' ||
                                  COALESCE(ContentText, ''))
                          WHERE TranscriptEventId = @TranscriptEventId;";
                    command.Parameters.AddWithValue("@TranscriptEventId", transcriptEventId);
                    command.Parameters.AddWithValue("@MemorySummaryText", (object)memorySummaryText ?? DBNull.Value);
                    command.Parameters.AddWithValue("@TurnScope", (object)ToStorageValue(turnScope) ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error(
                    "TranscriptEventRepository.SetMemorySummaryText failed. TranscriptEventId=" + transcriptEventId + ".",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the event with this id, or null when no row has it. Ids of zero or below throw
        /// ArgumentOutOfRangeException. If the row holds an EventKind or TurnScope text that is not
        /// recognised, MapRecord throws, and the error is logged and rethrown.
        /// </summary>
        public TranscriptEventRecord ReadById(long transcriptEventId)
        {
            if (transcriptEventId <= 0)
            {
                throw new ArgumentOutOfRangeException("transcriptEventId");
            }

            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    // The column list matches the ordinals MapRecord reads, 0 to 19. FtsText is
                    // not selected and MapRecord does not set it, so records read back do not
                    // carry the stored FtsText.
                    command.CommandText =
                        @"SELECT
                            t.TranscriptEventId,
                            t.EventKind,
                            t.Visibility,
                            t.SurfaceKind,
                            t.WindowHandle,
                            t.ItemIdentityKey,
                            t.ItemEntryId,
                            t.Subject,
                            t.SenderDisplayName,
                            t.DisplayText,
                            t.ContentText,
                            t.PayloadJson,
                            t.OutlookContextJson,
                            t.MemorySummaryText,
                            t.TurnScope,
                            t.TokenCountEstimate,
                            t.PromptTokenCount,
                            t.CompletionTokenCount,
                            t.TotalTokenCount,
                            t.CreatedAtUtc
                          FROM TranscriptEvent t
                          WHERE t.TranscriptEventId = @TranscriptEventId;";
                    command.Parameters.AddWithValue("@TranscriptEventId", transcriptEventId);

                    using (var reader = command.ExecuteReader())
                    {
                        // Read() returning false means no row has this id, which is reported as
                        // null rather than an exception.
                        return reader.Read() ? MapRecord(reader) : null;
                    }
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error(
                    "TranscriptEventRepository.ReadById failed. TranscriptEventId=" + transcriptEventId + ".",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Loads several events with one query. Null or empty input, or input holding only ids of
        /// zero or below, returns an empty list without opening the database. Results come back in
        /// ascending id order, not in input order, and ids with no row are absent, so the list can
        /// be shorter than the distinct ids asked for.
        /// </summary>
        public IReadOnlyList<TranscriptEventRecord> ReadByIds(IReadOnlyList<long> transcriptEventIds)
        {
            var results = new List<TranscriptEventRecord>();
            if (transcriptEventIds == null || transcriptEventIds.Count == 0)
            {
                return results;
            }

            // Keeps each positive id once, in first-seen order. Example: [5, 0, 3, 5, -1] becomes
            // [5, 3], which binds @TranscriptEventId0 = 5 and @TranscriptEventId1 = 3.
            var ids = new List<long>();
            for (var index = 0; index < transcriptEventIds.Count; index++)
            {
                var value = transcriptEventIds[index];
                if (value > 0 && !ids.Contains(value))
                {
                    ids.Add(value);
                }
            }

            if (ids.Count == 0)
            {
                return results;
            }

            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    // One named parameter per id keeps the values out of the SQL text; only the
                    // parameter names, built from the loop index, are joined into the IN list.
                    var paramNames = new List<string>();
                    for (var index = 0; index < ids.Count; index++)
                    {
                        var paramName = "@TranscriptEventId" + index.ToString(CultureInfo.InvariantCulture);
                        paramNames.Add(paramName);
                        command.Parameters.AddWithValue(paramName, ids[index]);
                    }

                    command.CommandText =
                        @"SELECT
                            t.TranscriptEventId,
                            t.EventKind,
                            t.Visibility,
                            t.SurfaceKind,
                            t.WindowHandle,
                            t.ItemIdentityKey,
                            t.ItemEntryId,
                            t.Subject,
                            t.SenderDisplayName,
                            t.DisplayText,
                            t.ContentText,
                            t.PayloadJson,
                            t.OutlookContextJson,
                            t.MemorySummaryText,
                            t.TurnScope,
                            t.TokenCountEstimate,
                            t.PromptTokenCount,
                            t.CompletionTokenCount,
                            t.TotalTokenCount,
                            t.CreatedAtUtc
                          FROM TranscriptEvent t
                          WHERE t.TranscriptEventId IN (" + string.Join(", ", paramNames.ToArray()) + @")
                          ORDER BY t.TranscriptEventId ASC;";

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add(MapRecord(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Count is the number of distinct positive ids actually queried, not the length of
                // the input.
                SkipperAgentLog.Error(
                    "TranscriptEventRepository.ReadByIds failed. Count=" + ids.Count + ".",
                    ex);
                throw;
            }

            return results;
        }

        /// <summary>
        /// Returns the newest 'context_update' event on a surface that comes after the newest
        /// 'clear' on that surface, or null if there is none. A null windowHandle matches every
        /// window, and a value matches only rows with that handle. The clear cut-off is per surface
        /// and ignores the window, so a clear stored with any handle hides earlier context updates
        /// for all windows on that surface.
        /// </summary>
        public TranscriptEventRecord FindLatestContextUpdate(TranscriptSurfaceKind surfaceKind, long? windowHandle)
        {
            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    // MAX over no rows still yields one row holding NULL, so the CROSS JOIN never
                    // drops results, and the IS NULL branch then admits every row. Example: clears
                    // at ids 10 and 40 give a cut-off of 40; a context_update at id 40 or below is
                    // ignored, one at 41 qualifies.
                    command.CommandText =
                        @"WITH LastClear AS (
                            SELECT MAX(TranscriptEventId) AS LastClearTranscriptEventId
                            FROM TranscriptEvent
                            WHERE SurfaceKind = @SurfaceKind
                              AND EventKind = 'clear'
                        )
                          SELECT
                            t.TranscriptEventId,
                            t.EventKind,
                            t.Visibility,
                            t.SurfaceKind,
                            t.WindowHandle,
                            t.ItemIdentityKey,
                            t.ItemEntryId,
                            t.Subject,
                            t.SenderDisplayName,
                            t.DisplayText,
                            t.ContentText,
                            t.PayloadJson,
                            t.OutlookContextJson,
                            t.MemorySummaryText,
                            t.TurnScope,
                            t.TokenCountEstimate,
                            t.PromptTokenCount,
                            t.CompletionTokenCount,
                            t.TotalTokenCount,
                            t.CreatedAtUtc
                          FROM TranscriptEvent t
                          CROSS JOIN LastClear c
                          WHERE t.SurfaceKind = @SurfaceKind
                            AND t.EventKind = 'context_update'
                            AND (c.LastClearTranscriptEventId IS NULL OR t.TranscriptEventId > c.LastClearTranscriptEventId)
                            AND (
                                @WindowHandle IS NULL OR
                                t.WindowHandle = @WindowHandle)
                          ORDER BY t.TranscriptEventId DESC
                          LIMIT 1;";
                    // SurfaceKind is compared as exact text, so it only finds rows written with
                    // the capitalised names ToStorageValue produces.
                    command.Parameters.AddWithValue("@SurfaceKind", ToStorageValue(surfaceKind));
                    command.Parameters.AddWithValue("@WindowHandle", (object)windowHandle ?? DBNull.Value);

                    using (var reader = command.ExecuteReader())
                    {
                        return reader.Read() ? MapRecord(reader) : null;
                    }
                }
            }
            catch (Exception ex)
            {
                // The window handle is formatted with the invariant culture, and a missing one is
                // logged as <null>.
                SkipperAgentLog.Error("TranscriptEventRepository.FindLatestContextUpdate failed. SurfaceKind=" + surfaceKind + ", WindowHandle=" + (windowHandle.HasValue ? windowHandle.Value.ToString(CultureInfo.InvariantCulture) : "<null>") + ".", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the latest visible user, assistant, tool and clear events on a surface, oldest
        /// first. A limit below 1 is raised to 1, so at least one row is asked for. Because the
        /// cut-off uses &gt;=, the newest clear event itself is included and, when within the
        /// limit, is the first item.
        /// </summary>
        public IReadOnlyList<TranscriptEventRecord> ListRecentVisibleConversation(TranscriptSurfaceKind surfaceKind, int limit)
        {
            var safeLimit = Math.Max(1, limit);
            var results = new List<TranscriptEventRecord>();
            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"WITH LastClear AS (
                            SELECT MAX(TranscriptEventId) AS LastClearTranscriptEventId
                            FROM TranscriptEvent
                            WHERE SurfaceKind = @SurfaceKind
                              AND EventKind = 'clear'
                        )
                          SELECT
                            t.TranscriptEventId,
                            t.EventKind,
                            t.Visibility,
                            t.SurfaceKind,
                            t.WindowHandle,
                            t.ItemIdentityKey,
                            t.ItemEntryId,
                            t.Subject,
                            t.SenderDisplayName,
                            t.DisplayText,
                            t.ContentText,
                            t.PayloadJson,
                            t.OutlookContextJson,
                            t.MemorySummaryText,
                            t.TurnScope,
                            t.TokenCountEstimate,
                            t.PromptTokenCount,
                            t.CompletionTokenCount,
                            t.TotalTokenCount,
                            t.CreatedAtUtc
                          FROM TranscriptEvent t
                          CROSS JOIN LastClear c
                          WHERE t.Visibility = 'Visible'
                            AND t.SurfaceKind = @SurfaceKind
                            AND t.EventKind IN ('user', 'assistant', 'tool', 'clear')
                            AND (c.LastClearTranscriptEventId IS NULL OR t.TranscriptEventId >= c.LastClearTranscriptEventId)
                          ORDER BY t.TranscriptEventId DESC
                          LIMIT @Limit;";
                    command.Parameters.AddWithValue("@SurfaceKind", ToStorageValue(surfaceKind));
                    command.Parameters.AddWithValue("@Limit", safeLimit);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add(MapRecord(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error("TranscriptEventRepository.ListRecentVisibleConversation failed. SurfaceKind=" + surfaceKind + ", Limit=" + safeLimit + ".", ex);
                throw;
            }

            // The query takes rows newest first so LIMIT keeps the most recent; reversing restores
            // time order. Example: clear at 40, visible events 41 to 45, limit 3 reads 45, 44, 43
            // and returns 43, 44, 45; with limit 10 it returns 40 to 45.
            results.Reverse();
            return results;
        }

        /// <summary>
        /// Selects user, assistant and context_update events after the newest clear on a surface,
        /// with no Visibility filter, so hidden events are included. Tool and clear rows are
        /// excluded, and the strict &gt; also keeps the clear itself out. A limit below 1 becomes
        /// 1, and results are oldest first after the same newest-then-reverse step.
        /// </summary>
        public IReadOnlyList<TranscriptEventRecord> ListRecentPromptConversation(TranscriptSurfaceKind surfaceKind, int limit)
        {
            var safeLimit = Math.Max(1, limit);
            var results = new List<TranscriptEventRecord>();
            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"WITH LastClear AS (
                            SELECT MAX(TranscriptEventId) AS LastClearTranscriptEventId
                            FROM TranscriptEvent
                            WHERE SurfaceKind = @SurfaceKind
                              AND EventKind = 'clear'
                        )
                          SELECT
                            t.TranscriptEventId,
                            t.EventKind,
                            t.Visibility,
                            t.SurfaceKind,
                            t.WindowHandle,
                            t.ItemIdentityKey,
                            t.ItemEntryId,
                            t.Subject,
                            t.SenderDisplayName,
                            t.DisplayText,
                            t.ContentText,
                            t.PayloadJson,
                            t.OutlookContextJson,
                            t.MemorySummaryText,
                            t.TurnScope,
                            t.TokenCountEstimate,
                            t.PromptTokenCount,
                            t.CompletionTokenCount,
                            t.TotalTokenCount,
                            t.CreatedAtUtc
                          FROM TranscriptEvent t
                          CROSS JOIN LastClear c
                          WHERE t.SurfaceKind = @SurfaceKind
                            AND t.EventKind IN ('user', 'assistant', 'context_update')
                            AND (c.LastClearTranscriptEventId IS NULL OR t.TranscriptEventId > c.LastClearTranscriptEventId)
                          ORDER BY t.TranscriptEventId DESC
                          LIMIT @Limit;";
                    command.Parameters.AddWithValue("@SurfaceKind", ToStorageValue(surfaceKind));
                    command.Parameters.AddWithValue("@Limit", safeLimit);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add(MapRecord(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error("TranscriptEventRepository.ListRecentPromptConversation failed. SurfaceKind=" + surfaceKind + ", Limit=" + safeLimit + ".", ex);
                throw;
            }

            results.Reverse();
            return results;
        }

        /// <summary>
        /// Sums provider-reported token counts over assistant events and over tool events whose
        /// PayloadJson contains the text "kind":"tool_results", optionally within a time window.
        /// Either bound may be null to leave that side open. All surfaces count, and clear events
        /// do not reset the totals.
        /// </summary>
        public TranscriptTokenUsageTotals GetProviderTokenUsageTotals(DateTime? startUtcInclusive, DateTime? endUtcExclusive)
        {
            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    // The doubled quotes in the verbatim string stand for single double-quote
                    // characters, so LIKE looks for "kind":"tool_results" exactly, with no spaces
                    // around the colon; JSON written with other spacing is not counted. SUM skips
                    // NULL counts, so rows without provider counts add nothing.
                    command.CommandText =
                        @"SELECT
                            COALESCE(SUM(PromptTokenCount), 0),
                            COALESCE(SUM(CompletionTokenCount), 0),
                            COALESCE(SUM(TotalTokenCount), 0)
                          FROM TranscriptEvent
                          WHERE (
                                EventKind = 'assistant' OR
                                (EventKind = 'tool' AND PayloadJson LIKE '%""kind"":""tool_results""%')
                            )
                            AND (@StartUtcInclusive IS NULL OR CreatedAtUtc >= @StartUtcInclusive)
                            AND (@EndUtcExclusive IS NULL OR CreatedAtUtc < @EndUtcExclusive);";
                    // Bounds are formatted with "O", like CreatedAtUtc, and compared as text. Text
                    // order matches time order only while both sides share the same layout,
                    // yyyy-MM-ddTHH:mm:ss.fffffff followed by the same suffix; a UTC value ends in
                    // Z, while other DateTimeKind values end differently.
                    command.Parameters.AddWithValue("@StartUtcInclusive", (object)(startUtcInclusive.HasValue ? startUtcInclusive.Value.ToString("O", CultureInfo.InvariantCulture) : null) ?? DBNull.Value);
                    command.Parameters.AddWithValue("@EndUtcExclusive", (object)(endUtcExclusive.HasValue ? endUtcExclusive.Value.ToString("O", CultureInfo.InvariantCulture) : null) ?? DBNull.Value);

                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return new TranscriptTokenUsageTotals();
                        }

                        // An aggregate without GROUP BY returns one row even when nothing matches,
                        // and COALESCE turns the empty sums into 0. Totals are read as 64-bit
                        // values although each stored count is read as a 32-bit int by MapRecord.
                        return new TranscriptTokenUsageTotals
                        {
                            PromptTokens = reader.IsDBNull(0) ? 0 : reader.GetInt64(0),
                            CompletionTokens = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                            TotalTokens = reader.IsDBNull(2) ? 0 : reader.GetInt64(2)
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error(
                    "TranscriptEventRepository.GetProviderTokenUsageTotals failed. StartUtcInclusive=" + (startUtcInclusive.HasValue ? startUtcInclusive.Value.ToString("O", CultureInfo.InvariantCulture) : "<null>") + ", EndUtcExclusive=" + (endUtcExclusive.HasValue ? endUtcExclusive.Value.ToString("O", CultureInfo.InvariantCulture) : "<null>") + ".",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Every public method calls this before its try block; an unset, empty or whitespace path
        /// throws InvalidOperationException, and that failure is not logged by the repository.
        /// </summary>
        private static string GetRequiredDatabasePath()
        {
            var databasePath = SkipperAgentRuntimePaths.DatabasePath;
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new InvalidOperationException("SkipperAgentRuntimePaths.DatabasePath is not initialized.");
            }

            return databasePath;
        }

        private static string BuildStoredFtsText(TranscriptEventRecord record)
        {
            // Append already rejects a null record before calling this, so this branch returns
            // empty text only for other callers.
            if (record == null)
            {
                return string.Empty;
            }

            // An explicit FtsText is used as it is, even an empty string; only null makes the
            // method assemble the text.
            if (record.FtsText != null)
            {
                return record.FtsText;
            }

            // string.Join treats null entries as empty, so missing parts leave extra spaces that
            // Trim removes only at the ends. Example: summary null, scope Item, display "Hi",
            // content null gives " item Hi " and then "item Hi"; summary "S", scope null, display
            // "D", content null gives "S  D".
            return string.Join(" ", new[]
            {
                record.MemorySummaryText,
                ToStorageValue(record.TurnScope),
                record.DisplayText,
                record.ContentText
            }).Trim();
        }

        /// <summary>
        /// Trimmed, case-insensitive reverse of ToStorageValue(TranscriptEventKind). Unknown text
        /// throws, and since MapRecord calls this for every row, one unrecognised kind fails the
        /// whole read or search.
        /// </summary>
        private static TranscriptEventKind ParseEventKind(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "system":
                    return TranscriptEventKind.System;
                case "user":
                    return TranscriptEventKind.User;
                case "assistant":
                    return TranscriptEventKind.Assistant;
                case "tool":
                    return TranscriptEventKind.Tool;
                case "clear":
                    return TranscriptEventKind.Clear;
                case "context_update":
                    return TranscriptEventKind.ContextUpdate;
                default:
                    throw new InvalidOperationException("Unsupported transcript event kind: " + value);
            }
        }

        /// <summary>
        /// Unlike event kinds, an unknown, empty or missing surface name maps to null instead of
        /// throwing. Matching is case-insensitive, so the capitalised names written by
        /// ToStorageValue parse back.
        /// </summary>
        private static TranscriptSurfaceKind? ParseSurfaceKind(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "explorer":
                    return TranscriptSurfaceKind.Explorer;
                case "inspector":
                    return TranscriptSurfaceKind.Inspector;
                case "workflow":
                    return TranscriptSurfaceKind.Workflow;
                case "learnings":
                    return TranscriptSurfaceKind.Learnings;
                case "dictation":
                    return TranscriptSurfaceKind.Dictation;
                case "":
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The same strings appear as literals in the SQL ('user', 'assistant', 'tool', 'clear',
        /// 'context_update'), so changing one here also means changing those queries.
        /// </summary>
        private static string ToStorageValue(TranscriptEventKind value)
        {
            switch (value)
            {
                case TranscriptEventKind.System:
                    return "system";
                case TranscriptEventKind.User:
                    return "user";
                case TranscriptEventKind.Assistant:
                    return "assistant";
                case TranscriptEventKind.Tool:
                    return "tool";
                case TranscriptEventKind.Clear:
                    return "clear";
                case TranscriptEventKind.ContextUpdate:
                    return "context_update";
                default:
                    throw new InvalidOperationException("Unsupported transcript event kind: " + value);
            }
        }

        /// <summary>
        /// Surface names are stored capitalised, unlike the lowercase event kinds and turn scopes.
        /// Null or an unlisted enum value returns null, which Append stores as NULL.
        /// </summary>
        private static string ToStorageValue(TranscriptSurfaceKind? value)
        {
            if (!value.HasValue)
            {
                return null;
            }

            switch (value.Value)
            {
                case TranscriptSurfaceKind.Explorer:
                    return "Explorer";
                case TranscriptSurfaceKind.Inspector:
                    return "Inspector";
                case TranscriptSurfaceKind.Workflow:
                    return "Workflow";
                case TranscriptSurfaceKind.Learnings:
                    return "Learnings";
                case TranscriptSurfaceKind.Dictation:
                    return "Dictation";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Empty or whitespace text, and a database NULL passed in as null, gives null; any other
        /// unrecognised text throws and fails the read, as an unknown event kind does.
        /// </summary>
        private static AgentTurnScope? ParseTurnScope(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "item":
                    return AgentTurnScope.Item;
                case "global":
                    return AgentTurnScope.Global;
                case "mixed":
                    return AgentTurnScope.Mixed;
                case "":
                    return null;
                default:
                    throw new InvalidOperationException("Unsupported transcript turn scope: " + value);
            }
        }

        /// <summary>
        /// Returns null for no value or an unlisted value; Append and SetMemorySummaryText then
        /// store NULL.
        /// </summary>
        private static string ToStorageValue(AgentTurnScope? value)
        {
            if (!value.HasValue)
            {
                return null;
            }

            switch (value.Value)
            {
                case AgentTurnScope.Item:
                    return "item";
                case AgentTurnScope.Global:
                    return "global";
                case AgentTurnScope.Mixed:
                    return "mixed";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads by ordinal, so every SELECT in this class must list exactly these 20 columns in
        /// this order. EventKind and Visibility are read without a NULL check, so a NULL there
        /// throws. Token counts are read as 32-bit ints. CreatedAtUtc is parsed with RoundtripKind,
        /// so text ending in Z comes back as a UTC DateTime.
        /// </summary>
        private static TranscriptEventRecord MapRecord(SQLiteDataReader reader)
        {
            return new TranscriptEventRecord
            {
                TranscriptEventId = reader.GetInt64(0),
                EventKind = ParseEventKind(reader.GetString(1)),
                Visibility = reader.GetString(2),
                SurfaceKind = ParseSurfaceKind(reader.IsDBNull(3) ? null : reader.GetString(3)),
                WindowHandle = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                ItemIdentityKey = reader.IsDBNull(5) ? null : reader.GetString(5),
                ItemEntryId = reader.IsDBNull(6) ? null : reader.GetString(6),
                Subject = reader.IsDBNull(7) ? null : reader.GetString(7),
                SenderDisplayName = reader.IsDBNull(8) ? null : reader.GetString(8),
                DisplayText = reader.IsDBNull(9) ? null : reader.GetString(9),
                ContentText = reader.IsDBNull(10) ? null : reader.GetString(10),
                PayloadJson = reader.IsDBNull(11) ? null : reader.GetString(11),
                OutlookContextJson = reader.IsDBNull(12) ? null : reader.GetString(12),
                MemorySummaryText = reader.IsDBNull(13) ? null : reader.GetString(13),
                TurnScope = ParseTurnScope(reader.IsDBNull(14) ? null : reader.GetString(14)),
                TokenCountEstimate = reader.IsDBNull(15) ? (int?)null : reader.GetInt32(15),
                PromptTokenCount = reader.IsDBNull(16) ? (int?)null : reader.GetInt32(16),
                CompletionTokenCount = reader.IsDBNull(17) ? (int?)null : reader.GetInt32(17),
                TotalTokenCount = reader.IsDBNull(18) ? (int?)null : reader.GetInt32(18),
                CreatedAtUtc = DateTime.Parse(reader.GetString(19), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            };
        }

        /// <summary>
        /// Matches against TranscriptEventFts and joins on rowid, which relies on each full-text
        /// row's rowid equalling its event's TranscriptEventId. bm25 gives lower values to better
        /// matches, so ascending order puts the best first, and ties go to the newest event.
        /// </summary>
        private static string GetFtsSearchSql()
        {
            return
                @"SELECT
                    t.TranscriptEventId,
                    t.EventKind,
                    t.Visibility,
                    t.SurfaceKind,
                    t.WindowHandle,
                    t.ItemIdentityKey,
                    t.ItemEntryId,
                    t.Subject,
                    t.SenderDisplayName,
                    t.DisplayText,
                    t.ContentText,
                    t.PayloadJson,
                    t.OutlookContextJson,
                    t.MemorySummaryText,
                    t.TurnScope,
                    t.TokenCountEstimate,
                    t.PromptTokenCount,
                    t.CompletionTokenCount,
                    t.TotalTokenCount,
                    t.CreatedAtUtc
                  FROM TranscriptEventFts f
                  INNER JOIN TranscriptEvent t ON t.TranscriptEventId = f.rowid
                  WHERE TranscriptEventFts MATCH @Query
                  ORDER BY bm25(TranscriptEventFts), t.TranscriptEventId DESC
                  LIMIT @Limit;";
        }

        /// <summary>
        /// Substring search with instr over FtsText joined with DisplayText, MemorySummaryText and
        /// ContentText, all lowercased. instr is a plain substring test, so % and _ in the query
        /// have no wildcard meaning. SQLite's built-in lower folds only ASCII letters, so the
        /// case-insensitive match covers ASCII letters only. Newest events come first.
        /// </summary>
        private static string GetFallbackSearchSql()
        {
            return
                @"SELECT
                    t.TranscriptEventId,
                    t.EventKind,
                    t.Visibility,
                    t.SurfaceKind,
                    t.WindowHandle,
                    t.ItemIdentityKey,
                    t.ItemEntryId,
                    t.Subject,
                    t.SenderDisplayName,
                    t.DisplayText,
                    t.ContentText,
                    t.PayloadJson,
                    t.OutlookContextJson,
                    t.MemorySummaryText,
                    t.TurnScope,
                    t.TokenCountEstimate,
                    t.PromptTokenCount,
                    t.CompletionTokenCount,
                    t.TotalTokenCount,
                    t.CreatedAtUtc
                  FROM TranscriptEvent t
                  WHERE instr(
                    lower(
                        trim(
                            COALESCE(t.FtsText, '') || ' ' ||
                            COALESCE(t.DisplayText, '') || ' ' ||
                            COALESCE(t.MemorySummaryText, '') || ' ' ||
                            COALESCE(t.ContentText, ''))),
                    lower(@Query)) > 0
                  ORDER BY t.TranscriptEventId DESC
                  LIMIT @Limit;";
        }
    }
}
