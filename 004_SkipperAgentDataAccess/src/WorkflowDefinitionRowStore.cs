/*
 * Reads and writes the full list of workflow definitions kept in the WorkflowDefinitions table of
 * a SQLite database. Load selects every row ordered by SortOrder then WorkflowId and cleans it up.
 * Save treats the given list as the complete set and writes it in one transaction: rows with a
 * positive id are upserted, rows without one are inserted under a generated id, and any table row
 * whose id was not written is deleted. Both paths pass rows through NormalizeRows, which works on
 * clones, so the caller's objects are not changed. The path overloads open and dispose their own
 * connection, while the connection overloads leave its lifetime to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// One table row. A WorkflowId of zero or below marks a row not yet stored, which Save inserts
    /// under a new id.
    /// </summary>
    public sealed class WorkflowDefinitionRow
    {
        public int WorkflowId { get; set; }

        public int SortOrder { get; set; }

        public string TriggerKind { get; set; }

        public string DisplayName { get; set; }

        public bool IsEnabled { get; set; }

        public string DefinitionJson { get; set; }

        public string ConversationJson { get; set; }

        /// <summary>
        /// Every property is a value type or a string, so this member-wise copy shares no mutable
        /// state with the source.
        /// </summary>
        public WorkflowDefinitionRow Clone()
        {
            return new WorkflowDefinitionRow
            {
                WorkflowId = WorkflowId,
                SortOrder = SortOrder,
                TriggerKind = TriggerKind,
                DisplayName = DisplayName,
                IsEnabled = IsEnabled,
                DefinitionJson = DefinitionJson,
                ConversationJson = ConversationJson
            };
        }
    }

    public static class WorkflowDefinitionRowStore
    {
        private const string WorkflowDefinitionsTableName = "WorkflowDefinitions";

        public static List<WorkflowDefinitionRow> Load(string databasePath)
        {
            // A blank or null path fails before any connection is opened.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("Database path is required.", nameof(databasePath));
            }

            using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                return Load(connection);
            }
        }

        public static void Save(string databasePath, List<WorkflowDefinitionRow> rows)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("Database path is required.", nameof(databasePath));
            }

            using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                Save(connection, rows);
            }
        }

        internal static List<WorkflowDefinitionRow> Load(SQLiteConnection connection)
        {
            var rows = new List<WorkflowDefinitionRow>();

            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT WorkflowId, SortOrder, TriggerKind, DisplayName, IsEnabled, DefinitionJson, ConversationJson\n" +
                    "                      FROM WorkflowDefinitions\n" +
                    "                      ORDER BY SortOrder ASC, WorkflowId ASC;";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A missing SortOrder reads as 0 and missing text as null. IsEnabled is
                        // true only for the stored value 1, so 2 reads as false.
                        rows.Add(new WorkflowDefinitionRow
                        {
                            WorkflowId = reader.GetInt32(0),
                            SortOrder = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                            TriggerKind = NormalizeText(reader.IsDBNull(2) ? null : reader.GetString(2)),
                            DisplayName = NormalizeText(reader.IsDBNull(3) ? null : reader.GetString(3)),
                            IsEnabled = reader.GetInt32(4) == 1,
                            DefinitionJson = NormalizeDefinitionJson(reader.IsDBNull(5) ? null : reader.GetString(5)),
                            ConversationJson = NormalizeOptionalJson(reader.IsDBNull(6) ? null : reader.GetString(6))
                        });
                    }
                }
            }

            // Normalizing after the read applies the same rules Save uses. For example, a stored
            // negative SortOrder is replaced by the row's position in this result, and an empty
            // definition becomes {}.
            return NormalizeRows(rows);
        }

        internal static void Save(SQLiteConnection connection, List<WorkflowDefinitionRow> rows)
        {
            if (rows == null)
            {
                throw new ArgumentNullException(nameof(rows));
            }

            // Null entries are dropped, and a repeated positive id keeps only its first row. Later
            // copies get id 0 and are inserted as new rows, so ids 5, 5, 0 become 5, 0, 0.
            // Fallback sort orders come from positions in the caller's list, so the reorder below
            // does not change them.
            var normalizedRows = NormalizeRows(rows);
            // Rows that carry an id are written before new rows, so an id assigned to a new row
            // cannot match an id listed later.
            normalizedRows = normalizedRows.Where(r => r.WorkflowId > 0)
                .Concat(normalizedRows.Where(r => r.WorkflowId <= 0))
                .ToList();
            // Creation stamps are read before the transaction starts, so a row that is saved again
            // keeps the CreatedAtUtc it already had.
            var existingCreatedAtByWorkflowId = ReadCreatedAtByWorkflowId(connection);
            var keptWorkflowIds = new HashSet<int>();
            // One ISO 8601 round-trip stamp is shared by all rows written in this call, both as
            // UpdatedAtUtc and as the creation time of new rows.
            var nowUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

            // The upserts, inserts and the final delete commit together; any exception inside
            // rolls all of them back.
            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    for (var index = 0; index < normalizedRows.Count; index++)
                        {
                        var row = normalizedRows[index];
                        if (row == null)
                        {
                            continue;
                        }

                        // A blank trigger kind aborts the whole save, and the rollback also undoes
                        // rows already written earlier in this call.
                        if (string.IsNullOrWhiteSpace(row.TriggerKind))
                        {
                            throw new InvalidOperationException("Workflow rows must include a trigger kind.");
                        }

                        // Example: a row with id 7 already stored with a stamp keeps that stamp.
                        // An id not in the table, or one whose stamp is blank, gets nowUtc.
                        var createdAtUtc =
                            existingCreatedAtByWorkflowId.TryGetValue(row.WorkflowId, out var existingCreatedAtUtc) &&
                            !string.IsNullOrWhiteSpace(existingCreatedAtUtc)
                                ? existingCreatedAtUtc
                                : nowUtc;

                        // A positive id is written under that exact id: inserted if absent,
                        // otherwise updated in place. The update clause leaves CreatedAtUtc out,
                        // so the first creation time survives.
                        if (row.WorkflowId > 0)
                        {
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText =
                                    "INSERT INTO WorkflowDefinitions (\n" +
                                    "                                        WorkflowId,\n" +
                                    "                                        TriggerKind,\n" +
                                    "                                        DisplayName,\n" +
                                    "                                        IsEnabled,\n" +
                                    "                                        SortOrder,\n" +
                                    "                                        DefinitionJson,\n" +
                                    "                                        ConversationJson,\n" +
                                    "                                        CreatedAtUtc,\n" +
                                    "                                        UpdatedAtUtc)\n" +
                                    "                                      VALUES (\n" +
                                    "                                        @WorkflowId,\n" +
                                    "                                        @TriggerKind,\n" +
                                    "                                        @DisplayName,\n" +
                                    "                                        @IsEnabled,\n" +
                                    "                                        @SortOrder,\n" +
                                    "                                        @DefinitionJson,\n" +
                                    "                                        @ConversationJson,\n" +
                                    "                                        @CreatedAtUtc,\n" +
                                    "                                        @UpdatedAtUtc)\n" +
                                    "                                      ON CONFLICT(WorkflowId) DO UPDATE SET\n" +
                                    "                                        TriggerKind = excluded.TriggerKind,\n" +
                                    "                                        DisplayName = excluded.DisplayName,\n" +
                                    "                                        IsEnabled = excluded.IsEnabled,\n" +
                                    "                                        SortOrder = excluded.SortOrder,\n" +
                                    "                                        DefinitionJson = excluded.DefinitionJson,\n" +
                                    "                                        ConversationJson = excluded.ConversationJson,\n" +
                                    "                                        UpdatedAtUtc = excluded.UpdatedAtUtc;";
                                command.Parameters.AddWithValue("@WorkflowId", row.WorkflowId);
                                command.Parameters.AddWithValue("@TriggerKind", row.TriggerKind);
                                // A null DisplayName is stored as an empty string, which Load
                                // turns back into null; a null ConversationJson is stored as SQL
                                // NULL.
                                command.Parameters.AddWithValue("@DisplayName", row.DisplayName ?? string.Empty);
                                command.Parameters.AddWithValue("@IsEnabled", row.IsEnabled ? 1 : 0);
                                command.Parameters.AddWithValue("@SortOrder", row.SortOrder);
                                // DefinitionJson is never null here, because normalization
                                // replaces a blank value with {}.
                                command.Parameters.AddWithValue("@DefinitionJson", row.DefinitionJson);
                                command.Parameters.AddWithValue("@ConversationJson", row.ConversationJson ?? (object)DBNull.Value);
                                command.Parameters.AddWithValue("@CreatedAtUtc", createdAtUtc);
                                command.Parameters.AddWithValue("@UpdatedAtUtc", nowUtc);
                                command.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText =
                                    "INSERT INTO WorkflowDefinitions (\n" +
                                    "                                        TriggerKind,\n" +
                                    "                                        DisplayName,\n" +
                                    "                                        IsEnabled,\n" +
                                    "                                        SortOrder,\n" +
                                    "                                        DefinitionJson,\n" +
                                    "                                        ConversationJson,\n" +
                                    "                                        CreatedAtUtc,\n" +
                                    "                                        UpdatedAtUtc)\n" +
                                    "                                      VALUES (\n" +
                                    "                                        @TriggerKind,\n" +
                                    "                                        @DisplayName,\n" +
                                    "                                        @IsEnabled,\n" +
                                    "                                        @SortOrder,\n" +
                                    "                                        @DefinitionJson,\n" +
                                    "                                        @ConversationJson,\n" +
                                    "                                        @CreatedAtUtc,\n" +
                                    "                                        @UpdatedAtUtc);";
                                command.Parameters.AddWithValue("@TriggerKind", row.TriggerKind);
                                command.Parameters.AddWithValue("@DisplayName", row.DisplayName ?? string.Empty);
                                command.Parameters.AddWithValue("@IsEnabled", row.IsEnabled ? 1 : 0);
                                command.Parameters.AddWithValue("@SortOrder", row.SortOrder);
                                command.Parameters.AddWithValue("@DefinitionJson", row.DefinitionJson);
                                command.Parameters.AddWithValue("@ConversationJson", row.ConversationJson ?? (object)DBNull.Value);
                                command.Parameters.AddWithValue("@CreatedAtUtc", createdAtUtc);
                                command.Parameters.AddWithValue("@UpdatedAtUtc", nowUtc);
                                command.ExecuteNonQuery();
                                // The connection's last insert rowid becomes the new id on the
                                // internal copy, so the delete below keeps this row. The caller's
                                // row object keeps its old id, so a reload is needed to see the
                                // new one. A rowid beyond the int range makes Convert throw and
                                // rolls back the save.
                                row.WorkflowId = Convert.ToInt32(connection.LastInsertRowId, CultureInfo.InvariantCulture);
                            }
                        }

                        // Every id written in this call, whether upserted or newly generated, is
                        // collected for the delete step.
                        keptWorkflowIds.Add(row.WorkflowId);
                    }

                    // Removes table rows that were not part of this save, so the list passed in is
                    // the full set. Example: with ids 1, 2 and 3 stored, saving [1, new] inserts
                    // the new row as, say, 4. It then deletes where WorkflowId is not in (1, 4),
                    // removing 2 and 3.
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // An empty or all-null list leaves no kept ids, and then every row is
                        // deleted.
                        if (keptWorkflowIds.Count == 0)
                        {
                            command.CommandText = "DELETE FROM WorkflowDefinitions;";
                        }
                        else
                        {
                            var parameterNames = new List<string>();
                            var parameterIndex = 0;
                            // Each kept id is bound as its own parameter, @WorkflowId0,
                            // @WorkflowId1 and so on, instead of being written into the SQL text.
                            foreach (var workflowId in keptWorkflowIds)
                            {
                                var parameterName = "@WorkflowId" + parameterIndex.ToString(CultureInfo.InvariantCulture);
                                parameterNames.Add(parameterName);
                                command.Parameters.AddWithValue(parameterName, workflowId);
                                parameterIndex++;
                            }

                            command.CommandText = "DELETE FROM WorkflowDefinitions WHERE WorkflowId NOT IN (" +
                                                  string.Join(", ", parameterNames) +
                                                  ");";
                        }
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch
                {
                    // Errors from the rollback itself are ignored, so the bare throw below
                    // rethrows the original exception with its stack intact.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Maps each stored id to its CreatedAtUtc text and runs outside Save's transaction. Rows
        /// with a null id are skipped, and a null stamp is kept as null, which Save treats the same
        /// as no stamp.
        /// </summary>
        private static Dictionary<int, string> ReadCreatedAtByWorkflowId(SQLiteConnection connection)
        {
            var createdAtByWorkflowId = new Dictionary<int, string>();

            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT WorkflowId, CreatedAtUtc FROM WorkflowDefinitions;";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0))
                        {
                            continue;
                        }

                        var workflowId = reader.GetInt32(0);
                        createdAtByWorkflowId[workflowId] = reader.IsDBNull(1) ? null : reader.GetString(1);
                    }
                }
            }

            return createdAtByWorkflowId;
        }

        /// <summary>
        /// Returns clones, never the caller's objects. A null list gives an empty result, and null
        /// entries are skipped without taking a slot. The index passed for the sort fallback still
        /// counts skipped entries, so positions match the caller's list.
        /// </summary>
        private static List<WorkflowDefinitionRow> NormalizeRows(List<WorkflowDefinitionRow> rows)
        {
            var normalizedRows = new List<WorkflowDefinitionRow>();
            var seenWorkflowIds = new HashSet<int>();

            if (rows == null)
            {
                return normalizedRows;
            }

            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                if (row == null)
                {
                    continue;
                }

                var normalized = row.Clone() ?? new WorkflowDefinitionRow();
                normalized.WorkflowId = NormalizeWorkflowId(normalized.WorkflowId, seenWorkflowIds);
                normalized.SortOrder = NormalizeSortOrder(normalized.SortOrder, index);
                normalized.TriggerKind = NormalizeText(normalized.TriggerKind);
                normalized.DisplayName = NormalizeText(normalized.DisplayName);
                normalized.DefinitionJson = NormalizeDefinitionJson(normalized.DefinitionJson);
                normalized.ConversationJson = NormalizeOptionalJson(normalized.ConversationJson);
                normalizedRows.Add(normalized);
            }

            return normalizedRows;
        }

        /// <summary>
        /// seenWorkflowIds carries across the whole list, so the first row with a positive id
        /// claims it. Zero and negative ids pass through unchanged and are not tracked, so several
        /// new rows may share 0.
        /// </summary>
        private static int NormalizeWorkflowId(int workflowId, HashSet<int> seenWorkflowIds)
        {
            var normalized = workflowId;
            if (normalized > 0 && seenWorkflowIds.Contains(normalized))
            {
                normalized = 0;
            }

            if (normalized > 0)
            {
                seenWorkflowIds.Add(normalized);
            }

            return normalized;
        }

        /// <summary>
        /// Example: -1 at index 3 becomes 3, while 0 and positive values are kept.
        /// </summary>
        private static int NormalizeSortOrder(int sortOrder, int fallbackIndex)
        {
            return sortOrder >= 0 ? sortOrder : fallbackIndex;
        }

        /// <summary>
        /// Whitespace-only text becomes null and other text is trimmed, e.g. "  Daily " becomes
        /// "Daily".
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// A blank definition becomes {}; the content is not parsed or checked as JSON.
        /// </summary>
        private static string NormalizeDefinitionJson(string value)
        {
            var normalized = NormalizeText(value);
            return string.IsNullOrWhiteSpace(normalized) ? "{}" : normalized;
        }

        /// <summary>
        /// Unlike the definition, a blank optional value becomes null rather than {}, and no JSON
        /// parsing happens.
        /// </summary>
        private static string NormalizeOptionalJson(string value)
        {
            return NormalizeText(value);
        }
    }
}
