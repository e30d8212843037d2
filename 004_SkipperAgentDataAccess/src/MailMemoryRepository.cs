/*
 * Stores mail messages in a SQLite MailMemory table and serves reads, counts and three kinds of
 * search over it. Upsert normalizes a record and, inside one transaction, settles conflicts with
 * stored rows on the same conversation branch and then writes the row. After commit it refreshes a
 * derived hashed-token vector in MailMemoryEmbedding. Keyword search uses FTS5 MATCH when the
 * Database.SupportsFts5 property is true and a substring scan otherwise. Semantic search picks
 * candidates by term overlap and recency, scores them by vector cosine, recency and term share,
 * and drops near duplicates; hybrid search sums keyword and semantic scores per row. Public
 * methods open their own connection from the runtime database path, and they log and rethrow
 * errors raised while it is open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Skipper.Agent.Core;
using Skipper.Agent.Localization;
using System.Data.SQLite;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Holds no instance fields. Each call opens and disposes its own connection, and the only
    /// process-wide setup is the SQL function registered by the static constructor.
    /// </summary>
    public sealed class MailMemoryRepository
    {
        /// <summary>
        /// Number of leading ConversationIndex bytes treated as the thread root.
        /// ResolveConversationBranchConflicts turns them into a 44-character uppercase hex prefix
        /// for a LIKE lookup, and an index shorter than this uses all its bytes.
        /// </summary>
        private const int ConversationRootLength = 22;
        /// <summary>
        /// The three accepted search mode strings. NormalizeSearchMode maps null or blank to
        /// keyword and throws on any other value, and the Search switch dispatches on these exact
        /// constants.
        /// </summary>
        private const string KeywordSearchMode = "keyword";
        private const string SemanticSearchMode = "semantic";
        private const string HybridSearchMode = "hybrid";
        /// <summary>
        /// These three values identify the embedding scheme and are written into every
        /// MailMemoryEmbedding row. ReadEmbeddingRows ignores rows with another model or version,
        /// and ListEmbeddingBackfillRows selects rows where any of them differs, so changing one
        /// makes every stored vector count as missing until recomputed. 512 is also the bucket
        /// count in AddEmbeddingToken and the length every vector and blob check expects.
        /// </summary>
        private const string MailMemoryEmbeddingModel = "skipper.mailmemory.hashing-v1";
        private const int MailMemoryEmbeddingVersion = 2;
        private const int MailMemoryEmbeddingDimension = 512;
        /// <summary>
        /// Bounds on how many rows semantic search scores. SemanticCandidateLimit is both the floor
        /// of the scan limit and the cap used when FTS5 is unavailable. The multiplier scales the
        /// caller's limit, and the two scan limits cap it by process bitness (see
        /// GetSemanticCandidateScanLimit for worked values). At most 16 query terms feed candidate
        /// lookup and lexical scoring.
        /// </summary>
        private const int SemanticCandidateLimit = 500;
        private const int SemanticCandidateScanMultiplier = 1000;
        private const int SemanticCandidateScanLimit64Bit = 5000;
        private const int SemanticCandidateScanLimit32Bit = 2500;
        private const int SemanticCandidateQueryTermLimit = 16;
        /// <summary>
        /// Hybrid search asks each side for four times the requested count. For example, limit 5
        /// fetches 20 keyword rows and up to 20 semantic rows before merging and cutting back to 5.
        /// </summary>
        private const int HybridCandidateMultiplier = 4;
        /// <summary>
        /// Semantic score = 0.9 × clamped cosine + 0.1 × recency + 1.0 × lexical share, so cosine
        /// and recency together span 0 to 1 and lexical overlap adds up to another 1. Example:
        /// cosine 0.6, recency 0.5 and 2 of 4 query terms give 0.54 + 0.05 + 0.5 = 1.09.
        /// </summary>
        private const double SemanticCosineScoreWeight = 0.9;
        private const double SemanticRecencyScoreWeight = 0.1;
        private const double SemanticLexicalScoreWeight = 1.0;
        /// <summary>
        /// Two ranked results whose unit vectors have a dot product of at least 0.985 count as the
        /// same message in CollapseNearDuplicateSemanticResults. Only the higher-ranked one is
        /// kept.
        /// </summary>
        private const double SemanticNearDuplicateCosineThreshold = 0.985;
        /// <summary>
        /// Name under which UnicodeContainsFunction is registered. BuildSemanticCandidateSqlScore
        /// writes the same name literally into its SQL, so both must change together.
        /// </summary>
        private const string UnicodeContainsFunctionName = "skipper_unicode_contains";
        private static readonly char[] EmbeddingTokenTrimChars = new[] { '.', '_', '+', '-' };
        private static readonly char[] EmbeddingSubtokenSeparators = new[] { '.', '_', '+', '-', '@' };
        private static readonly Regex EmbeddingTokenRegex = new Regex(@"[\p{L}\p{N}@._+-]+", RegexOptions.Compiled);

        /// <summary>
        /// Columns in the exact order MapRecord reads by ordinal (0 MailMemoryId through 19
        /// UpdatedUtc). BuildSelectColumnsSql adds an extra column by splicing before "FROM
        /// MailMemory m", so that text must stay in this string. The inline SELECTs elsewhere in
        /// the class repeat the same list in the same order.
        /// </summary>
        private const string SelectColumnsSql =
            "SELECT\n" +
            "                m.MailMemoryId,\n" +
            "                m.Origin,\n" +
            "                m.StoreId,\n" +
            "                m.FolderId,\n" +
            "                m.FolderPath,\n" +
            "                m.EntryId,\n" +
            "                m.SearchKey,\n" +
            "                m.ConversationId,\n" +
            "                m.ConversationIndex,\n" +
            "                m.MessageClass,\n" +
            "                m.MessageDateUtc,\n" +
            "                m.InternetMessageId,\n" +
            "                m.Sender,\n" +
            "                m.Recipients,\n" +
            "                m.Subject,\n" +
            "                m.Body,\n" +
            "                m.FtsText,\n" +
            "                m.HasAttachments,\n" +
            "                m.CreatedUtc,\n" +
            "                m.UpdatedUtc\n" +
            "              FROM MailMemory m";

        /// <summary>
        /// Registers the scalar SQL function once per process, before any query of this class can
        /// call it. SQLite rejects a statement that calls an unregistered function, so the
        /// candidate query in ListSemanticFtsCandidates depends on this.
        /// </summary>
        static MailMemoryRepository()
        {
            SQLiteFunction.RegisterFunction(typeof(UnicodeContainsFunction));
        }

        /// <summary>
        /// Pairs a record with a score and, for semantic results, its vector. The meaning of Score
        /// depends on the stage: integer term overlap in ListSemanticFtsCandidates, the weighted
        /// semantic score in ExecuteSemanticSearchRanked, and the summed keyword plus semantic
        /// score in ExecuteHybridSearch. Vector stays null for keyword-only entries, which are
        /// never judged near duplicates.
        /// </summary>
        private sealed class RankedMailMemoryRecord
        {
            public MailMemoryRecord Record { get; set; } = default!;

            public float[]? Vector { get; set; }

            public double Score { get; set; }
        }

        /// <summary>
        /// SQL function skipper_unicode_contains(text, term) returns 1 when term, with diacritics
        /// stripped and lowercased, occurs as a substring of the text normalized the same way, and
        /// 0 otherwise. Example: ('Café Résumé', 'resume') gives 1, because the arguments become
        /// 'cafe resume' and 'resume'. It matches substrings, so 'corp' also matches 'corporate'.
        /// </summary>
        [SQLiteFunction(Name = UnicodeContainsFunctionName, Arguments = 2, FuncType = FunctionType.Scalar)]
        private sealed class UnicodeContainsFunction : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                // Fewer than two arguments, or an argument that normalizes to empty, yields 0, so
                // an empty term never matches every row.
                if (args == null || args.Length < 2)
                {
                    return 0;
                }

                var haystack = Convert.ToString(args[0], CultureInfo.InvariantCulture);
                var stripHaystack = Convert.ToString(args[1], CultureInfo.InvariantCulture);

                // Both sides go through the same normalization that BuildSemanticCandidateTerms
                // uses, so SQL and C# agree on accents and case.
                haystack = NormalizeSemanticCandidateText(haystack);
                stripHaystack = NormalizeSemanticCandidateText(stripHaystack);

                if (string.IsNullOrEmpty(haystack) ||
                    string.IsNullOrEmpty(stripHaystack) ||
                    haystack.IndexOf(stripHaystack, StringComparison.Ordinal) < 0)
                {
                    return 0;
                }

                return 1;
            }
        }

        /// <summary>
        /// One MailMemoryEmbedding row as read back. EmbeddedTextHash is the SHA-256 hex of the
        /// text the vector was built from, which lets search tell whether the row is stale.
        /// </summary>
        private sealed class MailMemoryEmbeddingRow
        {
            public long MailMemoryId { get; set; }

            public string EmbeddedTextHash { get; set; } = default!;

            public int VectorDimension { get; set; }

            public float[] Vector { get; set; } = Array.Empty<float>();
        }

        /// <summary>
        /// Counts every row regardless of origin or body. A null or DBNull scalar is reported as 0.
        /// </summary>
        public int CountAll()
        {
            var databasePath = GetRequiredDatabasePath();
            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT COUNT(*) FROM MailMemory;";
                    var result = command.ExecuteScalar();
                    return result == null || result is DBNull ? 0 : Convert.ToInt32(result, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error("MailMemoryRepository.CountAll failed.", ex);
                throw;
            }
        }

        /// <summary>
        /// Insert-or-update keyed on (StoreId, EntryId). The null check, normalization and key
        /// check happen before the try block, so a null record, a missing key or an unsupported
        /// origin throws without a log entry. Under one transaction it reads the current row,
        /// resolves conversation-branch conflicts and writes; the embedding is refreshed only after
        /// commit.
        /// </summary>
        public MailMemoryRecord Upsert(MailMemoryRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            var databasePath = GetRequiredDatabasePath();
            // NormalizeRecord trims text, uppercases the conversation index, fills missing dates
            // with now and builds FtsText. The key check below runs on the trimmed values, so keys
            // made only of whitespace are rejected.
            var normalized = NormalizeRecord(record);
            if (string.IsNullOrWhiteSpace(normalized.StoreId) || string.IsNullOrWhiteSpace(normalized.EntryId))
            {
                throw new InvalidOperationException("Mail memory records require StoreId and EntryId.");
            }

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var transaction = connection.BeginTransaction())
                {
                    // This lookup runs before conflict resolution and decides between INSERT and
                    // UPDATE below. Conflict resolution skips the row with this same identity, so
                    // it cannot delete the row found here.
                    var existing = ReadByIdentity(connection, normalized.StoreId, normalized.EntryId, transaction);
                    // A non-null result is a stored record that wins over the incoming one, and
                    // the incoming data is then discarded. Rows deleted during resolution stay
                    // deleted through this commit.
                    var merged = ResolveConversationBranchConflicts(connection, transaction, normalized);
                    if (merged != null)
                    {
                        transaction.Commit();
                        // Embedding work runs after commit through the Try wrapper, so a vector
                        // failure is only logged and never undoes the mail row.
                        TryEnsureEmbeddingRow(connection, merged);
                        return merged;
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // UPDATE leaves StoreId, EntryId and CreatedUtc untouched. Only INSERT
                        // binds @CreatedUtc, which is why AddParameters takes the existing == null
                        // flag.
                        command.CommandText = existing == null
                            ? @"INSERT INTO MailMemory (
                                        Origin,
                                        StoreId,
                                        FolderId,
                                        FolderPath,
                                        EntryId,
                                        SearchKey,
                                        ConversationId,
                                        ConversationIndex,
                                        MessageClass,
                                        MessageDateUtc,
                                        InternetMessageId,
                                        Sender,
                                        Recipients,
                                        Subject,
                                        Body,
                                        FtsText,
                                        HasAttachments,
                                        CreatedUtc,
                                        UpdatedUtc)
                                      VALUES (
                                        @Origin,
                                        @StoreId,
                                        @FolderId,
                                        @FolderPath,
                                        @EntryId,
                                        @SearchKey,
                                        @ConversationId,
                                        @ConversationIndex,
                                        @MessageClass,
                                        @MessageDateUtc,
                                        @InternetMessageId,
                                        @Sender,
                                        @Recipients,
                                        @Subject,
                                        @Body,
                                        @FtsText,
                                        @HasAttachments,
                                        @CreatedUtc,
                                        @UpdatedUtc);"
                            : @"UPDATE MailMemory
                                    SET Origin = @Origin,
                                        FolderId = @FolderId,
                                        FolderPath = @FolderPath,
                                        SearchKey = @SearchKey,
                                        ConversationId = @ConversationId,
                                        ConversationIndex = @ConversationIndex,
                                        MessageClass = @MessageClass,
                                        MessageDateUtc = @MessageDateUtc,
                                        InternetMessageId = @InternetMessageId,
                                        Sender = @Sender,
                                        Recipients = @Recipients,
                                        Subject = @Subject,
                                        Body = @Body,
                                        FtsText = @FtsText,
                                        HasAttachments = @HasAttachments,
                                        UpdatedUtc = @UpdatedUtc
                                    WHERE StoreId = @StoreId
                                      AND EntryId = @EntryId;";

                        AddParameters(command, normalized, existing == null);
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                    // Re-read without the transaction after commit, so the caller gets the row as
                    // stored, including the database-assigned MailMemoryId that the embedding row
                    // needs.
                    var stored = ReadByIdentity(connection, normalized.StoreId, normalized.EntryId);
                    TryEnsureEmbeddingRow(connection, stored);
                    return stored;
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error(
                    "MailMemoryRepository.Upsert failed. StoreId=" + normalized.StoreId + ", EntryId=" + normalized.EntryId + ".",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Computes vectors for up to maxRows rows whose embedding is missing or was built with
        /// another model, version or dimension, newest messages first. No transaction wraps the
        /// loop, so each row is written as it goes. Cancellation between rows keeps the rows
        /// already done and throws instead of returning a count. Otherwise it returns the number of
        /// rows selected.
        /// </summary>
        public int BackfillMissingEmbeddings(int maxRows, CancellationToken cancellationToken)
        {
            if (maxRows <= 0)
            {
                return 0;
            }

            var databasePath = GetRequiredDatabasePath();
            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                {
                    var records = ListEmbeddingBackfillRows(connection, maxRows);
                    for (var i = 0; i < records.Count; i++)
                    {
                        // Checked before each row, so cancellation takes effect between rows and
                        // never in the middle of a write.
                        cancellationToken.ThrowIfCancellationRequested();
                        EnsureEmbeddingRow(connection, records[i], null);
                    }

                    return records.Count;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without logging; only other errors are logged.
                throw;
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error("MailMemoryRepository.BackfillMissingEmbeddings failed.", ex);
                throw;
            }
        }

        /// <summary>
        /// A non-positive id throws before any connection is opened. An unknown id returns null.
        /// </summary>
        public MailMemoryRecord? ReadById(long mailMemoryId)
        {
            if (mailMemoryId <= 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(mailMemoryId));
            }

            var databasePath = GetRequiredDatabasePath();
            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m WHERE m.MailMemoryId = @MailMemoryId LIMIT 1;";
                    command.Parameters.AddWithValue("@MailMemoryId", mailMemoryId);

                    using (var reader = command.ExecuteReader())
                    {
                        return reader.Read() ? MapRecord(reader) : null;
                    }
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error("MailMemoryRepository.ReadById failed. MailMemoryId=" + mailMemoryId.ToString() + ".", ex);
                throw;
            }
        }

        /// <summary>
        /// Keeps the caller's mode with no date, store or folder filters, and origin may be null to
        /// search both origins.
        /// </summary>
        public IReadOnlyList<MailMemoryRecord> Search(string query, string? origin, int limit, string? retrievalMode)
        {
            return Search(query, origin, limit, null, null, null, null, null, retrievalMode);
        }

        /// <summary>
        /// This seven-argument overload always searches in keyword mode.
        /// </summary>
        public IReadOnlyList<MailMemoryRecord> Search(string query, string origin, int limit, DateTime? dateFromUtc, DateTime? dateToUtc, IReadOnlyList<string>? storeIds, IReadOnlyList<string>? folderIds)
        {
            return Search(query, origin, limit, dateFromUtc, dateToUtc, storeIds, folderIds, KeywordSearchMode);
        }

        /// <summary>
        /// Passes no folder-path filter and keeps the caller's mode.
        /// </summary>
        public IReadOnlyList<MailMemoryRecord> Search(string query, string origin, int limit, DateTime? dateFromUtc, DateTime? dateToUtc, IReadOnlyList<string>? storeIds, IReadOnlyList<string>? folderIds, string? mode)
        {
            return Search(query, origin, limit, dateFromUtc, dateToUtc, storeIds, folderIds, null, mode);
        }

        /// <summary>
        /// A blank query throws. The mode is normalized before the try block, so an unsupported
        /// mode throws without a log entry. dateFromUtc is inclusive and dateToUtc exclusive.
        /// Store, folder and folder-path lists each match any of their values and must all hold
        /// together. One connection serves the whole search, including any embedding rows that
        /// semantic scoring writes.
        /// </summary>
        public IReadOnlyList<MailMemoryRecord> Search(string query, string origin, int limit, DateTime? dateFromUtc, DateTime? dateToUtc, IReadOnlyList<string>? storeIds, IReadOnlyList<string>? folderIds, IReadOnlyList<string>? folderPaths, string? mode)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException("Search query is required.", nameof(query));
            }

            var normalizedMode = NormalizeSearchMode(mode);
            var databasePath = GetRequiredDatabasePath();
            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                {
                    switch (normalizedMode)
                    {
                        case SemanticSearchMode:
                            return ExecuteSemanticSearch(connection, query, origin, limit, dateFromUtc, dateToUtc, storeIds, folderIds, folderPaths);
                        case HybridSearchMode:
                            return ExecuteHybridSearch(connection, query, origin, limit, dateFromUtc, dateToUtc, storeIds, folderIds, folderPaths);
                        default:
                            return ExecuteKeywordSearch(connection, query, origin, limit, dateFromUtc, dateToUtc, storeIds, folderIds, folderPaths);
                    }
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error(
                    "MailMemoryRepository.Search failed. Query='" + query + "', Mode='" + normalizedMode + "'.",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Origin must normalize to sent or received; NormalizeOrigin throws for any other value. A
        /// limit below 1 is treated as 1, and ties on MessageDateUtc fall back to the higher
        /// MailMemoryId.
        /// </summary>
        public IReadOnlyList<MailMemoryRecord> ListRecentByOrigin(string origin, int limit)
        {
            var normalizedOrigin = NormalizeOrigin(origin);
            if (string.IsNullOrWhiteSpace(normalizedOrigin))
            {
                throw new ArgumentException("Origin is required.", nameof(origin));
            }

            var results = new List<MailMemoryRecord>();
            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m WHERE m.Origin = @Origin
                           ORDER BY m.MessageDateUtc DESC, m.MailMemoryId DESC
                           LIMIT @Limit;";
                    command.Parameters.AddWithValue("@Origin", normalizedOrigin);
                    command.Parameters.AddWithValue("@Limit", Math.Max(1, limit));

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
                SkipperAgentLog.Error("MailMemoryRepository.ListRecentByOrigin failed. Origin='" + normalizedOrigin + "'.", ex);
                throw;
            }

            return results;
        }

        /// <summary>
        /// Returns every sent message with a non-empty body dated at or after lookbackStartUtc,
        /// with no row limit. Only messages with no class, or a class starting with IPM.Note or
        /// IPM.Schedule.Meeting, are included. SQLite LIKE compares ASCII letters
        /// case-insensitively, so 'ipm.note.x' matches too.
        /// </summary>
        public IReadOnlyList<MailMemoryRecord> ListSentForProfileAnalysis(DateTime lookbackStartUtc)
        {
            var results = new List<MailMemoryRecord>();
            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m WHERE m.Origin = 'sent'
                             AND m.Body IS NOT NULL
                             AND m.Body <> ''
                             AND m.MessageDateUtc >= @LookbackStartUtc
                             AND (
                                m.MessageClass IS NULL
                                OR m.MessageClass LIKE 'IPM.Note%'
                                OR m.MessageClass LIKE 'IPM.Schedule.Meeting%')
                           ORDER BY m.MessageDateUtc DESC, m.MailMemoryId DESC;";
                    // Stored dates are round-trip "O" strings in UTC, which have a fixed width and
                    // end in Z, so the text comparison in SQL orders them chronologically.
                    // ToUniversalTime treats a DateTime of Unspecified kind as local time and
                    // shifts it.
                    command.Parameters.AddWithValue("@LookbackStartUtc", lookbackStartUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));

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
                SkipperAgentLog.Error("MailMemoryRepository.ListSentForProfileAnalysis failed.", ex);
                throw;
            }

            return results;
        }

        public IReadOnlyList<MailMemoryRecord> ListForKnowledgeProcessing(int limit)
        {
            return ListForKnowledgeProcessingAfterId(0L, limit);
        }

        /// <summary>
        /// Rows are filtered by MailMemoryId above the cursor but ordered by message date. A page
        /// therefore holds the newest-dated rows among the larger ids, not the next ids in
        /// sequence. A negative cursor is treated as 0 and a limit below 1 as 1.
        /// </summary>
        public IReadOnlyList<MailMemoryRecord> ListForKnowledgeProcessingAfterId(long lastProcessedMailMemoryId, int limit)
        {
            var results = new List<MailMemoryRecord>();
            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m WHERE m.Body IS NOT NULL
                             AND m.Body <> ''
                             AND m.MailMemoryId > @LastProcessedMailMemoryId
                           ORDER BY m.MessageDateUtc DESC, m.MailMemoryId DESC
                           LIMIT @Limit;";
                    command.Parameters.AddWithValue("@LastProcessedMailMemoryId", Math.Max(0L, lastProcessedMailMemoryId));
                    command.Parameters.AddWithValue("@Limit", Math.Max(1, limit));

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
                SkipperAgentLog.Error("MailMemoryRepository.ListForKnowledgeProcessingAfterId failed.", ex);
                throw;
            }

            return results;
        }

        /// <summary>
        /// Uses the same filter, order and limit as ListForKnowledgeProcessingAfterId, but hands
        /// each record to visit while the reader and connection are still open instead of building
        /// a list. An exception thrown by visit stops the scan and is logged and rethrown like a
        /// query error.
        /// </summary>
        public void ForEachForKnowledgeProcessingAfterId(long lastProcessedMailMemoryId, int limit, Action<MailMemoryRecord> visit)
        {
            if (visit == null)
            {
                throw new ArgumentNullException(nameof(visit));
            }

            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m WHERE m.Body IS NOT NULL
                             AND m.Body <> ''
                             AND m.MailMemoryId > @LastProcessedMailMemoryId
                           ORDER BY m.MessageDateUtc DESC, m.MailMemoryId DESC
                           LIMIT @Limit;";
                    command.Parameters.AddWithValue("@LastProcessedMailMemoryId", Math.Max(0L, lastProcessedMailMemoryId));
                    command.Parameters.AddWithValue("@Limit", Math.Max(1, limit));

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            visit(MapRecord(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error("MailMemoryRepository.ForEachForKnowledgeProcessingAfterId failed.", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns records in the order of the requested ids and silently drops ids with no row. An
        /// id repeated in the input appears repeated in the output. Null or empty input returns an
        /// empty list without opening the database.
        /// </summary>
        public IReadOnlyList<MailMemoryRecord> ListByMailMemoryIds(IReadOnlyList<long> mailMemoryIds)
        {
            var results = new List<MailMemoryRecord>();
            if (mailMemoryIds == null || mailMemoryIds.Count == 0)
            {
                return results;
            }

            var databasePath = GetRequiredDatabasePath();
            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    // One parameter per id (@MailMemoryId0, @MailMemoryId1, and so on) is bound,
                    // and their names are joined into the IN list, so no id value is pasted into
                    // the SQL text.
                    var parameterNames = new List<string>();
                    for (var index = 0; index < mailMemoryIds.Count; index++)
                    {
                        var parameterName = "@MailMemoryId" + index.ToString(CultureInfo.InvariantCulture);
                        parameterNames.Add(parameterName);
                        command.Parameters.AddWithValue(parameterName, mailMemoryIds[index]);
                    }

                    command.CommandText =
                        @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m WHERE m.MailMemoryId IN (" + string.Join(", ", parameterNames.ToArray()) + ");";

                    // The IN query returns rows in no defined order; the dictionary lets the loop
                    // below restore input order.
                    var byId = new Dictionary<long, MailMemoryRecord>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var record = MapRecord(reader);
                            byId[record.MailMemoryId] = record;
                        }
                    }

                    for (var index = 0; index < mailMemoryIds.Count; index++)
                    {
                        MailMemoryRecord? record;
                        if (byId.TryGetValue(mailMemoryIds[index], out record))
                        {
                            results.Add(record);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error("MailMemoryRepository.ListByMailMemoryIds failed.", ex);
                throw;
            }

            return results;
        }

        public int CountForKnowledgeProcessing()
        {
            return CountForKnowledgeProcessingAfterId(0L);
        }

        /// <summary>
        /// Counts the rows ListForKnowledgeProcessingAfterId would return if it had no limit. A
        /// negative cursor counts from 0.
        /// </summary>
        public int CountForKnowledgeProcessingAfterId(long lastProcessedMailMemoryId)
        {
            var databasePath = GetRequiredDatabasePath();

            try
            {
                using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"SELECT COUNT(*)
                          FROM MailMemory
                          WHERE Body IS NOT NULL
                            AND Body <> ''
                            AND MailMemoryId > @LastProcessedMailMemoryId;";
                    command.Parameters.AddWithValue("@LastProcessedMailMemoryId", Math.Max(0L, lastProcessedMailMemoryId));
                    var value = command.ExecuteScalar();
                    return value == null || value is DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Error("MailMemoryRepository.CountForKnowledgeProcessingAfterId failed.", ex);
                throw;
            }
        }

        /// <summary>
        /// Each term of the query goes to MATCH as a quoted phrase, so all terms must match as
        /// text. Results are ordered by bm25, where lower is better, and then by newest date.
        /// </summary>
        private static string BuildFtsSearchSql(string storeFilterSql, string folderFilterSql, string folderPathFilterSql)
        {
            // The optional filters use "@Param IS NULL OR ...", so a DBNull binding switches them
            // off. The date bounds are inclusive at the start and exclusive at the end. The
            // fragment strings come from AddInClause and AddFolderPathInClause and hold only
            // parameter names.
            return
                @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m INNER JOIN MailMemoryFts f ON f.rowid = m.MailMemoryId
                   WHERE MailMemoryFts MATCH @Query
                     AND (@Origin IS NULL OR m.Origin = @Origin)
                     AND (@DateFromUtc IS NULL OR m.MessageDateUtc >= @DateFromUtc)
                     AND (@DateToUtc IS NULL OR m.MessageDateUtc < @DateToUtc)" + storeFilterSql + folderFilterSql + folderPathFilterSql + @"
                   ORDER BY bm25(MailMemoryFts), m.MessageDateUtc DESC
                   LIMIT @Limit;";
        }

        /// <summary>
        /// Chooses FTS5 or the substring fallback from the Database.SupportsFts5 property, and a
        /// missing property counts as false. The filter helpers run before CommandText is set
        /// because each both binds parameters and returns the SQL fragment to splice in.
        /// </summary>
        private static IReadOnlyList<MailMemoryRecord> ExecuteKeywordSearch(SQLiteConnection connection, string query, string? origin, int limit, DateTime? dateFromUtc, DateTime? dateToUtc, IReadOnlyList<string>? storeIds, IReadOnlyList<string>? folderIds, IReadOnlyList<string>? folderPaths)
        {
            var results = new List<MailMemoryRecord>();
            using (var command = connection.CreateCommand())
            {
                var supportsFts = PropertyStore.GetBoolean(connection, "Database.SupportsFts5") == true;
                var storeFilter = AddInClause(command, "@StoreId", storeIds);
                var folderFilter = AddInClause(command, "@FolderId", folderIds);
                var folderPathFilter = AddFolderPathInClause(command, folderPaths);
                command.CommandText = supportsFts
                    ? BuildFtsSearchSql(storeFilter, folderFilter, folderPathFilter)
                    : BuildFallbackSearchSql(storeFilter, folderFilter, folderPathFilter);
                // Each term is quoted, as BuildFtsOrQuery does, so characters such as . @ - are text.
                AddSearchParameters(command, supportsFts ? QuoteFtsTerms(query) : query, origin, limit, dateFromUtc, dateToUtc);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        results.Add(MapRecord(reader));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Keyword hits score 1 + 1/(rank+1), so ranks 0, 1 and 2 get 2.0, 1.5 and 1.33. Rows found
        /// by both searches add their semantic score (0 to 2), and rows found only semantically
        /// keep just their semantic score. Example: a row at keyword rank 1 with semantic score 0.8
        /// totals 2.3 and outranks a semantic-only row at 1.9.
        /// </summary>
        private static IReadOnlyList<MailMemoryRecord> ExecuteHybridSearch(SQLiteConnection connection, string query, string? origin, int limit, DateTime? dateFromUtc, DateTime? dateToUtc, IReadOnlyList<string>? storeIds, IReadOnlyList<string>? folderIds, IReadOnlyList<string>? folderPaths)
        {
            // For a limit of at least 1 this is limit × 4. A limit of 0 or less becomes 1 first,
            // giving 4.
            var rankedLimit = Math.Max(Math.Max(1, limit) * HybridCandidateMultiplier, Math.Max(1, limit));
            var keywordResults = ExecuteKeywordSearch(connection, query, origin, rankedLimit, dateFromUtc, dateToUtc, storeIds, folderIds, folderPaths);
            var semanticResults = ExecuteSemanticSearchRanked(connection, query, origin, rankedLimit, dateFromUtc, dateToUtc, storeIds, folderIds, folderPaths);
            var merged = new Dictionary<long, RankedMailMemoryRecord>();

            for (var index = 0; index < keywordResults.Count; index++)
            {
                var record = keywordResults[index];
                merged[record.MailMemoryId] = new RankedMailMemoryRecord
                {
                    Record = record,
                    Score = 1d + (1d / (index + 1))
                };
            }

            for (var index = 0; index < semanticResults.Count; index++)
            {
                var ranked = semanticResults[index];
                RankedMailMemoryRecord? existing;
                if (merged.TryGetValue(ranked.Record.MailMemoryId, out existing))
                {
                    existing!.Score += Math.Max(0d, ranked.Score);
                }
                else
                {
                    merged[ranked.Record.MailMemoryId] = new RankedMailMemoryRecord
                    {
                        Record = ranked.Record,
                        Score = Math.Max(0d, ranked.Score)
                    };
                }
            }

            return OrderRankedResults(merged.Values, limit);
        }

        /// <summary>
        /// Re-sorts the deduplicated semantic list and trims it to the limit, which is at least 1.
        /// </summary>
        private static IReadOnlyList<MailMemoryRecord> ExecuteSemanticSearch(SQLiteConnection connection, string query, string? origin, int limit, DateTime? dateFromUtc, DateTime? dateToUtc, IReadOnlyList<string>? storeIds, IReadOnlyList<string>? folderIds, IReadOnlyList<string>? folderPaths)
        {
            return OrderRankedResults(
                ExecuteSemanticSearchRanked(connection, query, origin, limit, dateFromUtc, dateToUtc, storeIds, folderIds, folderPaths),
                limit);
        }

        /// <summary>
        /// Picks candidates, then for each one reuses the stored vector if its text hash and
        /// dimension still match the current FtsText, and otherwise rebuilds and upserts the vector
        /// on the spot, so a semantic search can write to MailMemoryEmbedding. Each candidate is
        /// scored by cosine with the query vector, recency within the candidate set and share of
        /// query terms present. Near duplicates are then collapsed.
        /// </summary>
        private static IReadOnlyList<RankedMailMemoryRecord> ExecuteSemanticSearchRanked(SQLiteConnection connection, string query, string? origin, int limit, DateTime? dateFromUtc, DateTime? dateToUtc, IReadOnlyList<string>? storeIds, IReadOnlyList<string>? folderIds, IReadOnlyList<string>? folderPaths)
        {
            var semanticStopWords = CreateSemanticStopWords();
            // The scan limit is far above the requested count and never below 500, so scoring sees
            // many rows before the top few are chosen.
            var candidateLimit = GetSemanticCandidateScanLimit(limit);
            var candidates = ListSemanticCandidates(connection, query, origin, candidateLimit, dateFromUtc, dateToUtc, storeIds, folderIds, folderPaths, semanticStopWords);
            if (candidates.Count == 0)
            {
                // No candidates means no query vector or term work is done.
                return new RankedMailMemoryRecord[0];
            }

            var queryTerms = BuildSemanticCandidateTerms(query, SemanticCandidateQueryTermLimit, semanticStopWords);

            var embeddingRows = ReadEmbeddingRows(connection, candidates);
            var queryVector = BuildEmbeddingVector(query);
            // Recency is measured within the candidate set: the oldest candidate gets 0 and the
            // newest 1, whatever their absolute dates.
            var newestCandidateUtc = candidates[0].MessageDateUtc;
            var oldestCandidateUtc = candidates[0].MessageDateUtc;
            for (var index = 1; index < candidates.Count; index++)
            {
                if (candidates[index].MessageDateUtc < oldestCandidateUtc)
                {
                    oldestCandidateUtc = candidates[index].MessageDateUtc;
                }

                if (candidates[index].MessageDateUtc > newestCandidateUtc)
                {
                    newestCandidateUtc = candidates[index].MessageDateUtc;
                }
            }

            var ranked = new List<RankedMailMemoryRecord>();

            for (var index = 0; index < candidates.Count; index++)
            {
                var candidate = candidates[index];
                // BuildFtsText returns the stored FtsText when present, which is the text Upsert
                // hashed, so an unchanged record matches its stored hash.
                var text = BuildFtsText(candidate);
                var embeddedTextHash = ComputeSha256Hex(text);
                MailMemoryEmbeddingRow? existingEmbedding;
                // The hash is compared case-insensitively. Rows with another model or version were
                // never loaded by ReadEmbeddingRows, so they also land in this rebuild branch.
                if (!embeddingRows.TryGetValue(candidate.MailMemoryId, out existingEmbedding) ||
                    !string.Equals(existingEmbedding.EmbeddedTextHash, embeddedTextHash, StringComparison.OrdinalIgnoreCase) ||
                    existingEmbedding.VectorDimension != MailMemoryEmbeddingDimension)
                {
                    var generatedVector = BuildEmbeddingVector(text);
                    // Written without a transaction on the shared connection, so each rebuilt
                    // vector is kept even if a later candidate fails.
                    UpsertEmbeddingRow(connection, candidate.MailMemoryId, embeddedTextHash, generatedVector, null);
                    existingEmbedding = new MailMemoryEmbeddingRow
                    {
                        MailMemoryId = candidate.MailMemoryId,
                        EmbeddedTextHash = embeddedTextHash,
                        VectorDimension = MailMemoryEmbeddingDimension,
                        Vector = generatedVector
                    };
                }

                var cosineSimilarity = CosineSimilarity(queryVector, existingEmbedding.Vector);
                // The lexical share uses the same term rules and stop words as the query terms, so
                // stop words in a message never raise it.
                var score = CalculateSemanticScore(cosineSimilarity, candidate.MessageDateUtc, oldestCandidateUtc, newestCandidateUtc) +
                    (CalculateSemanticLexicalScore(queryTerms, text, semanticStopWords) * SemanticLexicalScoreWeight);
                ranked.Add(new RankedMailMemoryRecord
                {
                    Record = candidate,
                    Vector = existingEmbedding.Vector,
                    Score = score
                });
            }

            // Trims to the limit while dropping near duplicates. The list comes back sorted by
            // score.
            return CollapseNearDuplicateSemanticResults(ranked, limit);
        }

        /// <summary>
        /// First fills up to the candidate limit with FTS5 matches ranked by how many query terms
        /// they contain, then tops up with the newest rows that pass the filters, skipping ids
        /// already taken. Without FTS5, or when the query has no usable terms (all stop words or
        /// single characters), only the newest rows are used. Without FTS5 the limit is also capped
        /// at 500.
        /// </summary>
        private static IReadOnlyList<MailMemoryRecord> ListSemanticCandidates(SQLiteConnection connection, string query, string? origin, int candidateLimit, DateTime? dateFromUtc, DateTime? dateToUtc, IReadOnlyList<string>? storeIds, IReadOnlyList<string>? folderIds, IReadOnlyList<string>? folderPaths, HashSet<string> stopWords)
        {
            var effectiveCandidateLimit = Math.Max(1, candidateLimit);
            var results = new List<MailMemoryRecord>();
            var seenIds = new HashSet<long>();
            var queryTerms = BuildSemanticCandidateTerms(query, SemanticCandidateQueryTermLimit, stopWords);
            var supportsFts = PropertyStore.GetBoolean(connection, "Database.SupportsFts5") == true;
            if (!supportsFts)
            {
                effectiveCandidateLimit = Math.Min(effectiveCandidateLimit, SemanticCandidateLimit);
            }

            if (supportsFts && queryTerms.Count > 0)
            {
                var ftsCandidates = ListSemanticFtsCandidates(connection, queryTerms, origin, effectiveCandidateLimit, dateFromUtc, dateToUtc, storeIds, folderIds, folderPaths, stopWords);
                for (var index = 0; index < ftsCandidates.Count && results.Count < effectiveCandidateLimit; index++)
                {
                    var candidate = ftsCandidates[index];
                    if (seenIds.Add(candidate.MailMemoryId))
                    {
                        results.Add(candidate);
                    }
                }
            }

            if (results.Count >= effectiveCandidateLimit)
            {
                return results;
            }

            // Requests the open slots plus the number already taken, so enough unseen rows remain
            // even if every taken row reappears among the newest. Example: limit 3000 with 1200
            // FTS hits asks for 4200 newest rows; at most 1200 of them repeat, leaving at least
            // 3000 for the 1800 open slots.
            var newestCandidates = ListNewestSemanticCandidates(connection, origin, effectiveCandidateLimit + seenIds.Count, dateFromUtc, dateToUtc, storeIds, folderIds, folderPaths);
            for (var index = 0; index < newestCandidates.Count && results.Count < effectiveCandidateLimit; index++)
            {
                var candidate = newestCandidates[index];
                if (seenIds.Add(candidate.MailMemoryId))
                {
                    results.Add(candidate);
                }
            }

            return results;
        }

        /// <summary>
        /// Worked values on a 64-bit process (cap 5000): limit 3 gives 3000, limit 5 gives 5000,
        /// and limit 6 exceeds 5000/1000 = 5 and takes the cap directly. Limit 0 is treated as 1
        /// and gives 1000. On 32-bit (cap 2500), 2500/1000 is 2 in integer division, so limit 2
        /// gives 2000 and limit 3 gives 2500. Comparing before multiplying keeps requestedLimit ×
        /// 1000 from overflowing for large limits, and the result is never below 500.
        /// </summary>
        private static int GetSemanticCandidateScanLimit(int limit)
        {
            var requestedLimit = Math.Max(1, limit);
            var absoluteMaximum = Environment.Is64BitProcess
                ? SemanticCandidateScanLimit64Bit
                : SemanticCandidateScanLimit32Bit;
            var scaledLimit = requestedLimit > absoluteMaximum / SemanticCandidateScanMultiplier
                ? absoluteMaximum
                : requestedLimit * SemanticCandidateScanMultiplier;
            return Math.Max(
                SemanticCandidateLimit,
                Math.Min(absoluteMaximum, scaledLimit));
        }

        /// <summary>
        /// Walks the list in score order and keeps a record only if its cosine with every record
        /// kept so far is below 0.985, stopping once limit records are kept. A record with no
        /// vector, or a vector of another length, is never judged a duplicate. The list passed in
        /// is sorted in place. A list of zero or one item is returned as it is, and null becomes an
        /// empty array. Cost grows with candidates × kept records.
        /// </summary>
        private static IReadOnlyList<RankedMailMemoryRecord> CollapseNearDuplicateSemanticResults(List<RankedMailMemoryRecord> ranked, int limit)
        {
            if (ranked == null || ranked.Count <= 1)
            {
                return ranked ?? (IReadOnlyList<RankedMailMemoryRecord>)Array.Empty<RankedMailMemoryRecord>();
            }

            ranked.Sort(CompareRankedRecords);
            var effectiveLimit = Math.Max(1, limit);
            var deduped = new List<RankedMailMemoryRecord>();

            for (var index = 0; index < ranked.Count && deduped.Count < effectiveLimit; index++)
            {
                var candidate = ranked[index];
                var nearDuplicate = false;
                for (var selectedIndex = 0; selectedIndex < deduped.Count; selectedIndex++)
                {
                    var selected = deduped[selectedIndex];
                    if (candidate.Vector != null &&
                        selected.Vector != null &&
                        candidate.Vector.Length == MailMemoryEmbeddingDimension &&
                        selected.Vector.Length == MailMemoryEmbeddingDimension &&
                        CosineSimilarity(candidate.Vector, selected.Vector) >= SemanticNearDuplicateCosineThreshold)
                    {
                        nearDuplicate = true;
                        break;
                    }
                }

                if (!nearDuplicate)
                {
                    deduped.Add(candidate);
                }
            }

            return deduped;
        }
        /// <summary>
        /// Counts term overlap twice. In SQL each term adds 1 when skipper_unicode_contains finds
        /// it as a substring of FtsText; rows with no hit are dropped, and the rest are taken by
        /// that count, then date, up to the limit. In C# overlap is recounted on whole terms with
        /// stop words removed, rows scoring 0 are dropped, and the rest are re-sorted by that
        /// count. Example: the term 'corp' counts in SQL for 'corporate' but not in the recount.
        /// </summary>
        private static IReadOnlyList<MailMemoryRecord> ListSemanticFtsCandidates(SQLiteConnection connection, IReadOnlyList<string> queryTerms, string? origin, int candidateLimit, DateTime? dateFromUtc, DateTime? dateToUtc, IReadOnlyList<string>? storeIds, IReadOnlyList<string>? folderIds, IReadOnlyList<string>? folderPaths, HashSet<string> stopWords)
        {
            var ranked = new List<RankedMailMemoryRecord>();
            using (var command = connection.CreateCommand())
            {
                var storeFilter = AddInClause(command, "@StoreId", storeIds);
                var folderFilter = AddInClause(command, "@FolderId", folderIds);
                var folderPathFilter = AddFolderPathInClause(command, folderPaths);
                // Binds @SemanticTerm0 through @SemanticTermN once. The returned expression is
                // used both as the LexicalOverlap column and in the WHERE filter, and SQLite
                // accepts a named parameter appearing more than once.
                var termScoreSql = BuildSemanticCandidateSqlScore(command, queryTerms);
                command.CommandText = BuildSelectColumnsSql(termScoreSql + " AS LexicalOverlap") + @"
                       INNER JOIN MailMemoryFts f ON f.rowid = m.MailMemoryId
                       WHERE MailMemoryFts MATCH @Query
                         AND (@Origin IS NULL OR m.Origin = @Origin)
                         AND (@DateFromUtc IS NULL OR m.MessageDateUtc >= @DateFromUtc)
                         AND (@DateToUtc IS NULL OR m.MessageDateUtc < @DateToUtc)" + storeFilter + folderFilter + folderPathFilter + @"
                         AND (" + termScoreSql + @") > 0
                       ORDER BY LexicalOverlap DESC, m.MessageDateUtc DESC, m.MailMemoryId DESC
                       LIMIT @Limit;";
                // MATCH receives an OR of quoted terms, so any single term is enough to enter the
                // FTS result before the overlap filter applies.
                command.Parameters.AddWithValue("@Query", BuildFtsOrQuery(queryTerms));
                command.Parameters.AddWithValue("@Origin", NormalizeOrigin(origin) ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@DateFromUtc", dateFromUtc.HasValue ? dateFromUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : (object)DBNull.Value);
                command.Parameters.AddWithValue("@DateToUtc", dateToUtc.HasValue ? dateToUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : (object)DBNull.Value);
                command.Parameters.AddWithValue("@Limit", Math.Max(1, candidateLimit));

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var record = MapRecord(reader);
                        var lexicalOverlap = CountSemanticCandidateTermOverlap(queryTerms, BuildFtsText(record), stopWords);
                        if (lexicalOverlap > 0)
                        {
                            ranked.Add(new RankedMailMemoryRecord { Record = record, Score = lexicalOverlap });
                        }
                    }
                }
            }

            ranked.Sort(CompareRankedRecords);
            var results = new List<MailMemoryRecord>();
            // The SQL LIMIT already capped the rows; this cap repeats it on the list that remains
            // after the C# filter.
            var count = Math.Min(Math.Max(1, candidateLimit), ranked.Count);
            for (var index = 0; index < count; index++)
            {
                results.Add(ranked[index].Record);
            }

            return results;
        }
        /// <summary>
        /// Returns the newest rows that pass the origin, date, store and folder filters, with no
        /// text condition. Date ties are broken by the higher id, so the order is stable.
        /// </summary>
        private static IReadOnlyList<MailMemoryRecord> ListNewestSemanticCandidates(SQLiteConnection connection, string? origin, int candidateLimit, DateTime? dateFromUtc, DateTime? dateToUtc, IReadOnlyList<string>? storeIds, IReadOnlyList<string>? folderIds, IReadOnlyList<string>? folderPaths)
        {
            var results = new List<MailMemoryRecord>();
            using (var command = connection.CreateCommand())
            {
                var storeFilter = AddInClause(command, "@StoreId", storeIds);
                var folderFilter = AddInClause(command, "@FolderId", folderIds);
                var folderPathFilter = AddFolderPathInClause(command, folderPaths);
                command.CommandText =
                    @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m WHERE (@Origin IS NULL OR m.Origin = @Origin)
                         AND (@DateFromUtc IS NULL OR m.MessageDateUtc >= @DateFromUtc)
                         AND (@DateToUtc IS NULL OR m.MessageDateUtc < @DateToUtc)" + storeFilter + folderFilter + folderPathFilter + @"
                       ORDER BY m.MessageDateUtc DESC, m.MailMemoryId DESC
                       LIMIT @Limit;";
                command.Parameters.AddWithValue("@Origin", NormalizeOrigin(origin) ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@DateFromUtc", dateFromUtc.HasValue ? dateFromUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : (object)DBNull.Value);
                command.Parameters.AddWithValue("@DateToUtc", dateToUtc.HasValue ? dateToUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : (object)DBNull.Value);
                command.Parameters.AddWithValue("@Limit", Math.Max(1, candidateLimit));

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        results.Add(MapRecord(reader));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Copies before sorting, so the caller's collection is not reordered. A null input yields
        /// an empty list, and a limit below 1 returns at most one record.
        /// </summary>
        private static IReadOnlyList<MailMemoryRecord> OrderRankedResults(IEnumerable<RankedMailMemoryRecord> rankedRecords, int limit)
        {
            var ordered = new List<RankedMailMemoryRecord>(rankedRecords ?? Array.Empty<RankedMailMemoryRecord>());
            ordered.Sort(CompareRankedRecords);

            var results = new List<MailMemoryRecord>();
            var count = Math.Min(Math.Max(1, limit), ordered.Count);
            for (var index = 0; index < count; index++)
            {
                results.Add(ordered[index].Record);
            }

            return results;
        }

        /// <summary>
        /// Sorts by descending score, then newer MessageDateUtc, then higher MailMemoryId, so any
        /// two distinct rows get a fixed order.
        /// </summary>
        private static int CompareRankedRecords(RankedMailMemoryRecord left, RankedMailMemoryRecord right)
        {
            var scoreComparison = right.Score.CompareTo(left.Score);
            if (scoreComparison != 0)
            {
                return scoreComparison;
            }

            var dateComparison = right.Record.MessageDateUtc.CompareTo(left.Record.MessageDateUtc);
            if (dateComparison != 0)
            {
                return dateComparison;
            }

            return right.Record.MailMemoryId.CompareTo(left.Record.MailMemoryId);
        }

        /// <summary>
        /// Binds the five parameters shared by BuildFtsSearchSql and BuildFallbackSearchSql. A null
        /// origin or date becomes DBNull, which switches that filter off in the SQL, and
        /// NormalizeOrigin throws for values other than sent or received.
        /// </summary>
        private static void AddSearchParameters(SQLiteCommand command, string query, string? origin, int limit, DateTime? dateFromUtc, DateTime? dateToUtc)
        {
            command.Parameters.AddWithValue("@Query", query);
            command.Parameters.AddWithValue("@Origin", NormalizeOrigin(origin) ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@DateFromUtc", dateFromUtc.HasValue ? dateFromUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : (object)DBNull.Value);
            command.Parameters.AddWithValue("@DateToUtc", dateToUtc.HasValue ? dateToUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : (object)DBNull.Value);
            command.Parameters.AddWithValue("@Limit", Math.Max(1, limit));
        }

        /// <summary>
        /// Loads stored vectors for the candidates, keyed by MailMemoryId, keeping only rows of the
        /// current model and version. The caller treats a candidate without an entry as needing a
        /// new vector.
        /// </summary>
        private static Dictionary<long, MailMemoryEmbeddingRow> ReadEmbeddingRows(SQLiteConnection connection, IReadOnlyList<MailMemoryRecord> records)
        {
            var results = new Dictionary<long, MailMemoryEmbeddingRow>();
            if (records == null || records.Count == 0)
            {
                return results;
            }

            using (var command = connection.CreateCommand())
            {
                var parameterNames = new List<string>();
                for (var index = 0; index < records.Count; index++)
                {
                    var parameterName = "@MailMemoryId" + index.ToString(CultureInfo.InvariantCulture);
                    parameterNames.Add(parameterName);
                    command.Parameters.AddWithValue(parameterName, records[index].MailMemoryId);
                }

                command.CommandText =
                    @"SELECT MailMemoryId, EmbeddedTextHash, VectorDimension, Vector
                      FROM MailMemoryEmbedding
                      WHERE EmbeddingModel = @EmbeddingModel
                        AND EmbeddingVersion = @EmbeddingVersion
                        AND MailMemoryId IN (" + string.Join(", ", parameterNames.ToArray()) + ");";
                command.Parameters.AddWithValue("@EmbeddingModel", MailMemoryEmbeddingModel);
                command.Parameters.AddWithValue("@EmbeddingVersion", MailMemoryEmbeddingVersion);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A blob whose length is not VectorDimension × 4 bytes is read as an
                        // all-zero vector of that dimension.
                        results[reader.GetInt64(0)] = new MailMemoryEmbeddingRow
                        {
                            MailMemoryId = reader.GetInt64(0),
                            EmbeddedTextHash = reader.GetString(1),
                            VectorDimension = reader.GetInt32(2),
                            Vector = BlobToVector((byte[])reader["Vector"], reader.GetInt32(2))
                        };
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Selects rows with no embedding, or one written under another model, version or
        /// dimension, newest first. A changed text under the same scheme is not detected here; the
        /// hash check in ExecuteSemanticSearchRanked and the refresh in Upsert cover that case.
        /// </summary>
        private static IReadOnlyList<MailMemoryRecord> ListEmbeddingBackfillRows(SQLiteConnection connection, int limit)
        {
            var results = new List<MailMemoryRecord>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m LEFT JOIN MailMemoryEmbedding e
                         ON e.MailMemoryId = m.MailMemoryId
                       WHERE e.MailMemoryId IS NULL
                          OR e.EmbeddingModel <> @EmbeddingModel
                          OR e.EmbeddingVersion <> @EmbeddingVersion
                          OR e.VectorDimension <> @VectorDimension
                       ORDER BY m.MessageDateUtc DESC, m.MailMemoryId DESC
                       LIMIT @Limit;";
                command.Parameters.AddWithValue("@EmbeddingModel", MailMemoryEmbeddingModel);
                command.Parameters.AddWithValue("@EmbeddingVersion", MailMemoryEmbeddingVersion);
                command.Parameters.AddWithValue("@VectorDimension", MailMemoryEmbeddingDimension);
                command.Parameters.AddWithValue("@Limit", Math.Max(1, limit));

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        results.Add(MapRecord(reader));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Hashes and embeds the record's FtsText (or the text rebuilt from its fields) and upserts
        /// the vector. A null record, or one without a positive id such as a record not yet stored,
        /// is skipped.
        /// </summary>
        private static void EnsureEmbeddingRow(SQLiteConnection connection, MailMemoryRecord? record, SQLiteTransaction? transaction)
        {
            if (connection == null || record == null || record.MailMemoryId <= 0)
            {
                return;
            }

            var text = BuildFtsText(record);
            UpsertEmbeddingRow(
                connection,
                record.MailMemoryId,
                ComputeSha256Hex(text),
                BuildEmbeddingVector(text),
                transaction);
        }

        /// <summary>
        /// Best-effort wrapper used by Upsert. A failure is logged as a warning and swallowed,
        /// leaving the vector to a later backfill or semantic search.
        /// </summary>
        private static void TryEnsureEmbeddingRow(SQLiteConnection connection, MailMemoryRecord? record)
        {
            try
            {
                EnsureEmbeddingRow(connection, record, null);
            }
            catch (Exception ex)
            {
                SkipperAgentLog.Warn(
                    "MailMemoryRepository failed to update derived embedding row. MailMemoryId=" +
                    (record == null ? "<null>" : record.MailMemoryId.ToString(CultureInfo.InvariantCulture)) + ".",
                    ex);
            }
        }

        /// <summary>
        /// INSERT OR REPLACE replaces an existing row only when the insert conflicts with a unique
        /// or primary key of MailMemoryEmbedding, and CreatedAtUtc gets a fresh value on every
        /// write. VectorDimension is always written as 512, whatever vector is passed in.
        /// </summary>
        private static void UpsertEmbeddingRow(SQLiteConnection connection, long mailMemoryId, string embeddedTextHash, float[] vector, SQLiteTransaction? transaction)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    @"INSERT OR REPLACE INTO MailMemoryEmbedding (
                        MailMemoryId,
                        EmbeddingModel,
                        EmbeddingVersion,
                        EmbeddedTextHash,
                        VectorDimension,
                        Vector,
                        CreatedAtUtc)
                      VALUES (
                        @MailMemoryId,
                        @EmbeddingModel,
                        @EmbeddingVersion,
                        @EmbeddedTextHash,
                        @VectorDimension,
                        @Vector,
                        @CreatedAtUtc);";
                command.Parameters.AddWithValue("@MailMemoryId", mailMemoryId);
                command.Parameters.AddWithValue("@EmbeddingModel", MailMemoryEmbeddingModel);
                command.Parameters.AddWithValue("@EmbeddingVersion", MailMemoryEmbeddingVersion);
                command.Parameters.AddWithValue("@EmbeddedTextHash", embeddedTextHash);
                command.Parameters.AddWithValue("@VectorDimension", MailMemoryEmbeddingDimension);
                // Binary parameter sized at 4 bytes per float, matching VectorToBlob.
                command.Parameters.Add("@Vector", System.Data.DbType.Binary, vector.Length * 4).Value = VectorToBlob(vector);
                command.Parameters.AddWithValue("@CreatedAtUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }
        }

        private static float[] BuildEmbeddingVector(string text)
        {
            var vector = new float[MailMemoryEmbeddingDimension];
            if (string.IsNullOrWhiteSpace(text))
            {
                return vector;
            }

            var matches = EmbeddingTokenRegex.Matches(text.ToLowerInvariant());
            for (var index = 0; index < matches.Count; index++)
            {
                var normalizedToken = NormalizeEmbeddingToken(matches[index].Value);
                if (string.IsNullOrWhiteSpace(normalizedToken))
                {
                    continue;
                }

                AddEmbeddingToken(vector, normalizedToken);
                var parts = normalizedToken.Split(EmbeddingSubtokenSeparators, StringSplitOptions.RemoveEmptyEntries);
                for (var partIndex = 0; partIndex < parts.Length; partIndex++)
                {
                    var part = NormalizeEmbeddingToken(parts[partIndex]);
                    if (!string.IsNullOrWhiteSpace(part) && !string.Equals(part, normalizedToken, StringComparison.Ordinal))
                    {
                        AddEmbeddingToken(vector, part);
                    }
                }
            }

            NormalizeVector(vector);
            return vector;
        }

        /// <summary>
        /// Collects distinct terms in order of first appearance. The text is stripped of diacritics
        /// and lowercased, and each regex token is trimmed and added, followed by its parts. Single
        /// characters, stop words and repeats are skipped, and collection stops at maxTerms.
        /// Example: 'Re: ACME-Corp invoice' gives 're', 'acme-corp', 'acme', 'corp' and 'invoice',
        /// minus any that are stop words.
        /// </summary>
        private static IReadOnlyList<string> BuildSemanticCandidateTerms(string text, int maxTerms, HashSet<string>? stopWords)
        {
            var terms = new List<string>();
            if (string.IsNullOrWhiteSpace(text) || maxTerms <= 0)
            {
                return terms;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var matches = EmbeddingTokenRegex.Matches(NormalizeSemanticCandidateText(text));
            for (var index = 0; index < matches.Count && terms.Count < maxTerms; index++)
            {
                var normalizedToken = NormalizeEmbeddingToken(matches[index].Value);
                AddSemanticCandidateTerm(terms, seen, normalizedToken, maxTerms, stopWords);
                // Once the cap is reached, or the token was blank, there is nothing left to split.
                // A token's parts are only tried after the token itself.
                if (terms.Count >= maxTerms || string.IsNullOrWhiteSpace(normalizedToken))
                {
                    continue;
                }

                var parts = normalizedToken.Split(EmbeddingSubtokenSeparators, StringSplitOptions.RemoveEmptyEntries);
                for (var partIndex = 0; partIndex < parts.Length && terms.Count < maxTerms; partIndex++)
                {
                    AddSemanticCandidateTerm(terms, seen, NormalizeEmbeddingToken(parts[partIndex]), maxTerms, stopWords);
                }
            }

            return terms;
        }

        /// <summary>
        /// Built on every semantic search from the current culture's list and normalized the same
        /// way as terms, so an accented stop word still matches its stripped form.
        /// </summary>
        private static HashSet<string> CreateSemanticStopWords()
        {
            var normalizedStopWords = LocalizedSearchStopWords.CreateForCurrentCulture();
            var results = new HashSet<string>(StringComparer.Ordinal);
            foreach (var stopWord in normalizedStopWords)
            {
                var normalized = NormalizeSemanticCandidateText(stopWord);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    results.Add(normalized);
                }
            }

            return results;
        }

        /// <summary>
        /// Decomposes to FormD, drops combining marks, lowercases with invariant rules and
        /// recomposes; for example 'Ärger' becomes 'arger'. Letters with no decomposition, such as
        /// 'ø' or 'ß', are only lowercased. Null or empty input returns an empty string.
        /// </summary>
        private static string NormalizeSemanticCandidateText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var formD = text.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(formD.Length);
            for (var index = 0; index < formD.Length; index++)
            {
                var character = formD[index];
                var category = CharUnicodeInfo.GetUnicodeCategory(character);
                if (category == UnicodeCategory.NonSpacingMark ||
                    category == UnicodeCategory.SpacingCombiningMark ||
                    category == UnicodeCategory.EnclosingMark)
                {
                    continue;
                }

                builder.Append(char.ToLowerInvariant(character));
            }

            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        private static void AddSemanticCandidateTerm(List<string> terms, HashSet<string> seen, string? term, int maxTerms, HashSet<string>? stopWords)
        {
            // The length check drops single letters and digits. The ordinal seen set keeps terms
            // unique, so a query term counts at most once in overlap counts.
            if (terms.Count >= maxTerms || string.IsNullOrWhiteSpace(term) || term.Length <= 1)
            {
                return;
            }

            if (stopWords != null && stopWords.Contains(term))
            {
                return;
            }

            if (seen.Add(term))
            {
                terms.Add(term);
            }
        }

        /// <summary>
        /// Counts the query terms that appear as whole terms in the text, after the same
        /// normalization, trimming, splitting and stop-word removal. Because query terms are
        /// distinct, the count never exceeds queryTerms.Count. Example: query terms 'acme',
        /// 'invoice' and 'march' against text mentioning 'ACME Invoices' give 1, since 'invoices'
        /// is not 'invoice'.
        /// </summary>
        private static int CountSemanticCandidateTermOverlap(IReadOnlyList<string>? queryTerms, string text, HashSet<string>? stopWords)
        {
            if (queryTerms == null || queryTerms.Count == 0 || string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            var candidateTerms = new HashSet<string>(BuildSemanticCandidateTerms(text, int.MaxValue, stopWords), StringComparer.Ordinal);
            var overlap = 0;
            for (var index = 0; index < queryTerms.Count; index++)
            {
                if (candidateTerms.Contains(queryTerms[index]))
                {
                    overlap++;
                }
            }

            return overlap;
        }

        /// <summary>
        /// Returns the share of query terms present, from 0 to 1; 3 of 4 terms gives 0.75. Empty
        /// query terms give 0.
        /// </summary>
        private static double CalculateSemanticLexicalScore(IReadOnlyList<string>? queryTerms, string text, HashSet<string>? stopWords)
        {
            if (queryTerms == null || queryTerms.Count == 0)
            {
                return 0d;
            }

            var overlap = CountSemanticCandidateTermOverlap(queryTerms, text, stopWords);
            return (double)overlap / queryTerms.Count;
        }

        /// <summary>
        /// Returns "0" when there are no terms, which makes the row filter false for every row.
        /// Each term becomes a CASE that adds 1 when the function reports a substring hit, so three
        /// terms of which FtsText contains two sum to 2. A NULL FtsText is read as an empty string
        /// and never matches.
        /// </summary>
        private static string BuildSemanticCandidateSqlScore(SQLiteCommand command, IReadOnlyList<string>? terms)
        {
            if (command == null || terms == null || terms.Count == 0)
            {
                return "0";
            }

            var scoreTerms = new List<string>();
            for (var index = 0; index < terms.Count; index++)
            {
                var parameterName = "@SemanticTerm" + index.ToString(CultureInfo.InvariantCulture);
                scoreTerms.Add("CASE WHEN skipper_unicode_contains(COALESCE(m.FtsText, ''), " + parameterName + ") <> 0 THEN 1 ELSE 0 END");
                command.Parameters.AddWithValue(parameterName, terms[index]);
            }

            return string.Join(" + ", scoreTerms.ToArray());
        }

        /// <summary>
        /// Example: the terms acme and q3 become "acme" OR "q3", each inside double quotes.
        /// </summary>
        private static string BuildFtsOrQuery(IReadOnlyList<string> terms)
        {
            var parts = new List<string>();
            for (var index = 0; index < terms.Count; index++)
            {
                parts.Add(QuoteFtsTerm(terms[index]));
            }

            return string.Join(" OR ", parts.ToArray());
        }

        /// <summary>
        /// FTS5 reads a double-quoted string as literal text, with an inner quote written as two
        /// quotes; for example, say "hi" becomes "say ""hi""".
        /// </summary>
        private static string QuoteFtsTerm(string term)
        {
            return "\"" + term.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Each whitespace-separated term of the query quoted, so all must match as text.</summary>
        internal static string QuoteFtsTerms(string query)
        {
            // Splits on any whitespace and drops empty pieces, so 'acme  q3-report' becomes "acme"
            // "q3-report", two quoted phrases that must both match. A whitespace-only query gives
            // an empty string.
            return string.Join(" ", query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(QuoteFtsTerm));
        }

        /// <summary>
        /// Strips . _ + - from both ends but keeps @, so '.net-' becomes 'net'. A token made only
        /// of those characters becomes an empty string rather than null, so callers check for blank
        /// results.
        /// </summary>
        private static string? NormalizeEmbeddingToken(string? token)
        {
            return string.IsNullOrWhiteSpace(token) ? null : token.Trim(EmbeddingTokenTrimChars);
        }

        /// <summary>
        /// The hash modulo 512 picks the bucket, and the hash's top bit picks the sign, so
        /// different tokens sharing a bucket can cancel instead of adding up. A token that repeats
        /// adds again each time, weighting frequent words.
        /// </summary>
        private static void AddEmbeddingToken(float[] vector, string token)
        {
            var hash = Fnv1a(token);
            var index = (int)(hash % (uint)MailMemoryEmbeddingDimension);
            vector[index] += (hash & 0x80000000u) == 0 ? 1f : -1f;
        }

        /// <summary>
        /// Scales the vector to unit Euclidean length, so the dot product in CosineSimilarity
        /// equals the cosine. An all-zero vector is left unchanged.
        /// </summary>
        private static void NormalizeVector(float[] vector)
        {
            var sum = 0d;
            for (var index = 0; index < vector.Length; index++)
            {
                sum += vector[index] * vector[index];
            }

            if (sum <= 0d)
            {
                return;
            }

            var scale = (float)(1d / Math.Sqrt(sum));
            for (var index = 0; index < vector.Length; index++)
            {
                vector[index] *= scale;
            }
        }

        /// <summary>
        /// Computes a plain dot product, which is the cosine only because every vector built here
        /// is normalized. An all-zero vector gives 0 against anything, and null or different-length
        /// arrays give 0.
        /// </summary>
        private static double CosineSimilarity(float[] left, float[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
            {
                return 0d;
            }

            var dot = 0d;
            for (var index = 0; index < left.Length; index++)
            {
                dot += left[index] * right[index];
            }

            return dot;
        }

        /// <summary>
        /// Clamps the cosine to [0, 1] first, so negative similarity contributes nothing; see the
        /// weight constants for a worked total.
        /// </summary>
        private static double CalculateSemanticScore(double cosineSimilarity, DateTime messageDateUtc, DateTime oldestCandidateUtc, DateTime newestCandidateUtc)
        {
            var clampedCosine = Math.Max(0d, Math.Min(1d, cosineSimilarity));
            var recencyScore = CalculateRecencyScore(messageDateUtc, oldestCandidateUtc, newestCandidateUtc);

            return (clampedCosine * SemanticCosineScoreWeight) + (recencyScore * SemanticRecencyScoreWeight);
        }

        /// <summary>
        /// Gives the linear position between the oldest and newest candidate: with a 10-day span, a
        /// message 5 days after the oldest scores 0.5. When all candidates share one date the span
        /// is 0 and every candidate gets 1.
        /// </summary>
        private static double CalculateRecencyScore(DateTime messageDateUtc, DateTime oldestCandidateUtc, DateTime newestCandidateUtc)
        {
            var candidateSpanMilliseconds = (newestCandidateUtc - oldestCandidateUtc).TotalMilliseconds;
            if (candidateSpanMilliseconds <= 0d)
            {
                return 1d;
            }

            var offsetMilliseconds = (messageDateUtc - oldestCandidateUtc).TotalMilliseconds;
            return Math.Max(0d, Math.Min(1d, offsetMilliseconds / candidateSpanMilliseconds));
        }

        /// <summary>
        /// XORs each UTF-16 code unit into the hash and then multiplies by the prime, with uint
        /// arithmetic wrapping modulo 2^32 in an unchecked context. The result depends only on the
        /// string, so stored vectors and fresh query vectors use the same buckets.
        /// </summary>
        private static uint Fnv1a(string value)
        {
            var hash = 2166136261u;
            for (var index = 0; index < value.Length; index++)
            {
                hash ^= value[index];
                hash *= 16777619u;
            }

            return hash;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters for the UTF-8 bytes of the text. Null text is hashed
        /// as the empty string.
        /// </summary>
        private static string ComputeSha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                var builder = new StringBuilder(bytes.Length * 2);
                for (var index = 0; index < bytes.Length; index++)
                {
                    builder.Append(bytes[index].ToString("x2", CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Copies the floats raw in the machine's byte order, 4 bytes each, so 512 floats become
        /// 2048 bytes. BlobToVector reverses it.
        /// </summary>
        private static byte[] VectorToBlob(float[] vector)
        {
            var blob = new byte[(vector == null ? 0 : vector.Length) * 4];
            if (vector != null && vector.Length > 0)
            {
                Buffer.BlockCopy(vector, 0, blob, 0, blob.Length);
            }

            return blob;
        }

        /// <summary>
        /// Expects exactly dimension × 4 bytes. Anything else, including null, yields zeros of the
        /// given dimension, or an empty array for a negative one.
        /// </summary>
        private static float[] BlobToVector(byte[] bytes, int dimension)
        {
            if (bytes == null || bytes.Length != dimension * 4)
            {
                return new float[Math.Max(0, dimension)];
            }

            var vector = new float[dimension];
            Buffer.BlockCopy(bytes, 0, vector, 0, bytes.Length);
            return vector;
        }

        /// <summary>
        /// Treats the whole query as one substring, not as separate terms, so 'acme invoice'
        /// matches only text holding those words next to each other with one space. Case is folded
        /// with SQLite lower(), which handles only ASCII letters unless an ICU extension is loaded.
        /// Results come newest first with no relevance ranking.
        /// </summary>
        private static string BuildFallbackSearchSql(string storeFilterSql, string folderFilterSql, string folderPathFilterSql)
        {
            return
                @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m WHERE instr(
                        lower(
                            trim(
                                COALESCE(m.FtsText, '') || ' ' ||
                                COALESCE(m.FolderPath, '') || ' ' ||
                                COALESCE(m.Sender, '') || ' ' ||
                                COALESCE(m.Recipients, '') || ' ' ||
                                COALESCE(m.Subject, '') || ' ' ||
                                COALESCE(m.Body, ''))),
                        lower(@Query)) > 0
                     AND (@Origin IS NULL OR m.Origin = @Origin)
                     AND (@DateFromUtc IS NULL OR m.MessageDateUtc >= @DateFromUtc)
                     AND (@DateToUtc IS NULL OR m.MessageDateUtc < @DateToUtc)" + storeFilterSql + folderFilterSql + folderPathFilterSql + @"
                   ORDER BY m.MessageDateUtc DESC
                   LIMIT @Limit;";
        }

        /// <summary>
        /// Inserts extraColumnSql as a column after UpdatedUtc, just before the FROM, keeping
        /// MapRecord's ordinals 0 to 19 intact. For example, "x AS LexicalOverlap" sits at ordinal
        /// 20, which MapRecord ignores. Falls back to the plain list when the argument is blank or
        /// the FROM text is not found.
        /// </summary>
        private static string BuildSelectColumnsSql(string extraColumnSql)
        {
            if (string.IsNullOrWhiteSpace(extraColumnSql))
            {
                return SelectColumnsSql;
            }

            var fromIndex = SelectColumnsSql.LastIndexOf("FROM MailMemory m", StringComparison.Ordinal);
            if (fromIndex < 0)
            {
                return SelectColumnsSql;
            }

            return SelectColumnsSql.Substring(0, fromIndex).TrimEnd() +
                ",\n                " + extraColumnSql + "\n              " +
                SelectColumnsSql.Substring(fromIndex);
        }

        /// <summary>
        /// Works like AddInClause but on FolderPath with COLLATE NOCASE, so 'Inbox' and 'INBOX'
        /// select the same rows. Values are trimmed, blanks are dropped and case-insensitive
        /// duplicates are bound once. Parameter names keep the input index, so they stay unique
        /// even when entries are skipped. Returns an empty string when nothing remains.
        /// </summary>
        private static string AddFolderPathInClause(SQLiteCommand command, IReadOnlyList<string>? folderPaths)
        {
            if (folderPaths == null || folderPaths.Count == 0)
            {
                return string.Empty;
            }

            var parameters = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < folderPaths.Count; index++)
            {
                var normalized = NormalizeText(folderPaths[index]);
                if (normalized == null || !seen.Add(normalized))
                {
                    continue;
                }

                var parameterName = "@FolderPath" + index.ToString(CultureInfo.InvariantCulture);
                parameters.Add(parameterName);
                command.Parameters.AddWithValue(parameterName, normalized);
            }

            if (parameters.Count == 0)
            {
                return string.Empty;
            }

            return " AND m.FolderPath COLLATE NOCASE IN (" + string.Join(", ", parameters.ToArray()) + ")";
        }

        private static string AddInClause(SQLiteCommand command, string parameterPrefix, IReadOnlyList<string>? values)
        {
            if (values == null || values.Count == 0)
            {
                return string.Empty;
            }

            var parameters = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < values.Count; index++)
            {
                var normalized = NormalizeText(values[index]);
                if (normalized == null || !seen.Add(normalized))
                {
                    continue;
                }

                var parameterName = parameterPrefix + index.ToString(CultureInfo.InvariantCulture);
                parameters.Add(parameterName);
                command.Parameters.AddWithValue(parameterName, normalized);
            }

            if (parameters.Count == 0)
            {
                return string.Empty;
            }

            return parameterPrefix.StartsWith("@StoreId", StringComparison.Ordinal)
                ? " AND m.StoreId IN (" + string.Join(", ", parameters.ToArray()) + ")"
                : " AND m.FolderId IN (" + string.Join(", ", parameters.ToArray()) + ")";
        }

        /// <summary>
        /// Compares the incoming conversation index with stored rows of the same origin that share
        /// its root. A stored row on the same line of replies is either kept in place of the
        /// incoming message or deleted, and rows on other branches are left alone. Returns the
        /// stored record that wins, or null when the incoming record should be written. It runs
        /// inside Upsert's transaction, so the deletes commit together with whatever Upsert does
        /// next.
        /// </summary>
        private MailMemoryRecord ResolveConversationBranchConflicts(SQLiteConnection connection, SQLiteTransaction transaction, MailMemoryRecord normalized)
        {
            // No origin, no index, or an index that is not valid hex (odd length or a bad digit)
            // skips conflict handling entirely.
            if (string.IsNullOrWhiteSpace(normalized.Origin) || string.IsNullOrWhiteSpace(normalized.ConversationIndex))
            {
                return null!;
            }

            var incomingValue = ParseHex(normalized.ConversationIndex);
            if (incomingValue == null || incomingValue.Length == 0)
            {
                return null!;
            }

            var rootPrefix = GetConversationRootPrefix(incomingValue);
            if (string.IsNullOrWhiteSpace(rootPrefix))
            {
                return null!;
            }

            // Rows come newest first, so the first stored row that wins stops the loop. Rows
            // deleted before that point stay deleted.
            var branchConflicts = ListByConversationRootPrefix(connection, transaction, normalized.Origin, rootPrefix);
            for (var index = 0; index < branchConflicts.Count; index++)
            {
                var existing = branchConflicts[index];
                if (existing == null)
                {
                    continue;
                }

                // Skips the row being updated itself; identity is compared ignoring case here.
                if (string.Equals(existing.StoreId, normalized.StoreId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.EntryId, normalized.EntryId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var existingValue = ParseHex(existing.ConversationIndex);
                if (existingValue == null || existingValue.Length == 0)
                {
                    continue;
                }

                // A stored index that begins with the whole incoming index is deleted, unless it
                // is longer and the incoming message is not newer; then the stored record is
                // returned. When both indexes are equal, both prefix tests hold, and this branch
                // runs first, so the stored row is deleted rather than kept.
                if (HasPrefix(existingValue, incomingValue))
                {
                    if (existingValue.Length > incomingValue.Length &&
                        normalized.MessageDateUtc <= existing.MessageDateUtc)
                    {
                        return existing;
                    }

                    DeleteById(connection, transaction, existing.MailMemoryId);
                    continue;
                }

                // Here the incoming index extends the stored one, so the incoming message is a
                // deeper reply on the same branch. The stored record wins if the incoming message
                // is not newer; otherwise the stored row is deleted. Example: a stored index of 27
                // bytes and an incoming index of the same 27 plus 5 more with a later date means
                // the stored row is deleted and the incoming one written. With an equal or earlier
                // date, the stored record is returned and nothing is written.
                if (HasPrefix(incomingValue, existingValue))
                {
                    if (normalized.MessageDateUtc <= existing.MessageDateUtc)
                    {
                        return existing;
                    }

                    DeleteById(connection, transaction, existing.MailMemoryId);
                }
            }

            return null!;
        }

        /// <summary>
        /// Lists rows whose ConversationIndex text starts with the given hex prefix, on Upsert's
        /// transaction. Stored indexes are uppercase hex without dashes, the same form ToHexString
        /// produces, and hex digits contain no LIKE wildcards, so the prefix needs no escaping.
        /// </summary>
        private static List<MailMemoryRecord> ListByConversationRootPrefix(SQLiteConnection connection, SQLiteTransaction transaction, string origin, string conversationRootPrefix)
        {
            var results = new List<MailMemoryRecord>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m WHERE m.Origin = @Origin
                         AND m.ConversationIndex LIKE @ConversationIndexPrefix
                       ORDER BY m.MessageDateUtc DESC, m.MailMemoryId DESC;";
                command.Parameters.AddWithValue("@Origin", origin);
                command.Parameters.AddWithValue("@ConversationIndexPrefix", conversationRootPrefix + "%");

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        results.Add(MapRecord(reader));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Removes the embedding before the mail row, both on the caller's transaction, so a
        /// rollback restores both together.
        /// </summary>
        private static void DeleteById(SQLiteConnection connection, SQLiteTransaction transaction, long mailMemoryId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM MailMemoryEmbedding WHERE MailMemoryId = @MailMemoryId;";
                command.Parameters.AddWithValue("@MailMemoryId", mailMemoryId);
                command.ExecuteNonQuery();

                // Clearing the parameters lets the same command run the second DELETE with a fresh
                // binding.
                command.Parameters.Clear();
                command.CommandText = "DELETE FROM MailMemory WHERE MailMemoryId = @MailMemoryId;";
                command.Parameters.AddWithValue("@MailMemoryId", mailMemoryId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Matches both keys exactly as SQLite compares them. Pass Upsert's transaction when the
        /// read must see its uncommitted changes.
        /// </summary>
        private static MailMemoryRecord? ReadByIdentity(SQLiteConnection connection, string storeId, string entryId, SQLiteTransaction? transaction = null)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    @"SELECT
                m.MailMemoryId,
                m.Origin,
                m.StoreId,
                m.FolderId,
                m.FolderPath,
                m.EntryId,
                m.SearchKey,
                m.ConversationId,
                m.ConversationIndex,
                m.MessageClass,
                m.MessageDateUtc,
                m.InternetMessageId,
                m.Sender,
                m.Recipients,
                m.Subject,
                m.Body,
                m.FtsText,
                m.HasAttachments,
                m.CreatedUtc,
                m.UpdatedUtc
              FROM MailMemory m WHERE m.StoreId = @StoreId
                         AND m.EntryId = @EntryId
                       LIMIT 1;";
                command.Parameters.AddWithValue("@StoreId", storeId);
                command.Parameters.AddWithValue("@EntryId", entryId);

                using (var reader = command.ExecuteReader())
                {
                    return reader.Read() ? MapRecord(reader) : null;
                }
            }
        }

        /// <summary>
        /// Builds a new record rather than changing the caller's. SpecifyKind relabels a date as
        /// UTC without shifting it, so a Local value keeps its clock time. A default date becomes
        /// now, and UpdatedUtc is always now. FtsText is built from the original record, so a
        /// caller-supplied FtsText wins over text built from fields. An unsupported origin throws
        /// here.
        /// </summary>
        private static MailMemoryRecord NormalizeRecord(MailMemoryRecord record)
        {
            var now = DateTime.UtcNow;

            return new MailMemoryRecord
            {
                MailMemoryId = record.MailMemoryId,
                Origin = NormalizeOrigin(record.Origin),
                StoreId = NormalizeText(record.StoreId),
                FolderId = NormalizeText(record.FolderId),
                FolderPath = NormalizeText(record.FolderPath),
                EntryId = NormalizeText(record.EntryId),
                SearchKey = NormalizeText(record.SearchKey),
                ConversationId = NormalizeText(record.ConversationId),
                ConversationIndex = NormalizeHex(record.ConversationIndex),
                MessageClass = NormalizeText(record.MessageClass),
                MessageDateUtc = record.MessageDateUtc == default(DateTime) ? now : DateTime.SpecifyKind(record.MessageDateUtc, DateTimeKind.Utc),
                InternetMessageId = NormalizeText(record.InternetMessageId),
                Sender = NormalizeText(record.Sender),
                Recipients = NormalizeText(record.Recipients),
                Subject = NormalizeText(record.Subject),
                Body = NormalizeOptionalMultilineText(record.Body),
                FtsText = BuildFtsText(record),
                HasAttachments = record.HasAttachments,
                CreatedUtc = record.CreatedUtc == default(DateTime) ? now : DateTime.SpecifyKind(record.CreatedUtc, DateTimeKind.Utc),
                UpdatedUtc = now
            };
        }

        /// <summary>
        /// Uses the trimmed FtsText when present. Otherwise it joins origin, folder path, sender,
        /// recipients, subject and body with spaces; string.Join treats a null field as empty, so
        /// missing fields can leave doubled spaces inside. A null record returns an empty string.
        /// The result feeds the stored FtsText, the embedding text and its hash, so changing how it
        /// is built makes stored vectors stale at the next semantic search.
        /// </summary>
        private static string BuildFtsText(MailMemoryRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(record.FtsText))
            {
                return record.FtsText.Trim();
            }

            return string.Join(" ", new[]
            {
                NormalizeOrigin(record.Origin),
                NormalizeText(record.FolderPath),
                NormalizeText(record.Sender),
                NormalizeText(record.Recipients),
                NormalizeText(record.Subject),
                NormalizeOptionalMultilineText(record.Body)
            }).Trim();
        }

        private static void AddParameters(SQLiteCommand command, MailMemoryRecord record, bool includeCreatedUtc)
        {
            command.Parameters.AddWithValue("@Origin", record.Origin);
            command.Parameters.AddWithValue("@StoreId", record.StoreId);
            command.Parameters.AddWithValue("@FolderId", (object?)record.FolderId ?? DBNull.Value);
            command.Parameters.AddWithValue("@FolderPath", (object?)record.FolderPath ?? DBNull.Value);
            command.Parameters.AddWithValue("@EntryId", record.EntryId);
            command.Parameters.AddWithValue("@SearchKey", (object?)record.SearchKey ?? DBNull.Value);
            command.Parameters.AddWithValue("@ConversationId", (object?)record.ConversationId ?? DBNull.Value);
            command.Parameters.AddWithValue("@ConversationIndex", (object?)record.ConversationIndex ?? DBNull.Value);
            command.Parameters.AddWithValue("@MessageClass", (object?)record.MessageClass ?? DBNull.Value);
            command.Parameters.AddWithValue("@MessageDateUtc", record.MessageDateUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@InternetMessageId", (object?)record.InternetMessageId ?? DBNull.Value);
            command.Parameters.AddWithValue("@Sender", (object?)record.Sender ?? DBNull.Value);
            command.Parameters.AddWithValue("@Recipients", (object?)record.Recipients ?? DBNull.Value);
            command.Parameters.AddWithValue("@Subject", (object?)record.Subject ?? DBNull.Value);
            command.Parameters.AddWithValue("@Body", (object?)record.Body ?? DBNull.Value);
            command.Parameters.AddWithValue("@FtsText", (object?)record.FtsText ?? DBNull.Value);
            command.Parameters.AddWithValue("@HasAttachments", record.HasAttachments ? 1 : 0);
            if (includeCreatedUtc)
            {
                command.Parameters.AddWithValue("@CreatedUtc", record.CreatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            }

            command.Parameters.AddWithValue("@UpdatedUtc", record.UpdatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads columns by ordinal, relying on the order of SelectColumnsSql, and ignores extra
        /// trailing columns. Origin, StoreId, EntryId and the three dates are read as non-null
        /// strings. Dates are parsed round-trip and converted to UTC.
        /// </summary>
        private static MailMemoryRecord MapRecord(SQLiteDataReader reader)
        {
            return new MailMemoryRecord
            {
                MailMemoryId = reader.GetInt64(0),
                Origin = reader.GetString(1),
                StoreId = reader.GetString(2),
                FolderId = reader.IsDBNull(3) ? null : reader.GetString(3),
                FolderPath = reader.IsDBNull(4) ? null : reader.GetString(4),
                EntryId = reader.GetString(5),
                SearchKey = reader.IsDBNull(6) ? null : reader.GetString(6),
                ConversationId = reader.IsDBNull(7) ? null : reader.GetString(7),
                ConversationIndex = reader.IsDBNull(8) ? null : reader.GetString(8),
                MessageClass = reader.IsDBNull(9) ? null : reader.GetString(9),
                MessageDateUtc = DateTime.Parse(reader.GetString(10), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                InternetMessageId = reader.IsDBNull(11) ? null : reader.GetString(11),
                Sender = reader.IsDBNull(12) ? null : reader.GetString(12),
                Recipients = reader.IsDBNull(13) ? null : reader.GetString(13),
                Subject = reader.IsDBNull(14) ? null : reader.GetString(14),
                Body = reader.IsDBNull(15) ? null : reader.GetString(15),
                FtsText = reader.IsDBNull(16) ? null : reader.GetString(16),
                HasAttachments = !reader.IsDBNull(17) && reader.GetInt64(17) != 0,
                CreatedUtc = DateTime.Parse(reader.GetString(18), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                UpdatedUtc = DateTime.Parse(reader.GetString(19), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime()
            };
        }

        /// <summary>
        /// Compares case-insensitively, accepts only sent and received, and returns them lowercase,
        /// so ' Sent ' becomes 'sent'. Null or blank gives null, and anything else throws,
        /// including values passed as search filters.
        /// </summary>
        private static string? NormalizeOrigin(string? origin)
        {
            var value = NormalizeText(origin);
            if (value == null)
            {
                return null;
            }

            var normalized = value.ToLowerInvariant();
            if (normalized == "sent" || normalized == "received")
            {
                return value.ToLowerInvariant();
            }

            throw new InvalidOperationException("Unsupported mail-memory origin: " + value + ".");
        }

        /// <summary>
        /// Null or blank means keyword, and ' Hybrid ' becomes 'hybrid'.
        /// </summary>
        private static string NormalizeSearchMode(string? mode)
        {
            var normalized = NormalizeText(mode)?.ToLowerInvariant();
            switch (normalized)
            {
                case null:
                case KeywordSearchMode:
                    return KeywordSearchMode;
                case SemanticSearchMode:
                    return SemanticSearchMode;
                case HybridSearchMode:
                    return HybridSearchMode;
                default:
                    throw new InvalidOperationException("Unsupported mail-memory search mode: " + normalized + ".");
            }
        }

        /// <summary>
        /// Blank or whitespace becomes null and other strings are trimmed; callers use null to mean
        /// not set.
        /// </summary>
        private static string? NormalizeText(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Converts CRLF to LF before trimming, so a body hashes the same whichever of those line
        /// endings it arrived with. A lone CR is kept.
        /// </summary>
        private static string? NormalizeOptionalMultilineText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Replace("\r\n", "\n").Trim();
        }

        /// <summary>
        /// Trims, removes dashes and uppercases, so '01ab-cd' becomes '01ABCD'. Stored
        /// ConversationIndex values use this form.
        /// </summary>
        private static string? NormalizeHex(string? value)
        {
            var normalized = NormalizeText(value);
            return normalized?.Replace("-", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// An odd length or any non-hex pair gives null, which callers treat as no usable index.
        /// Example: 'ABC' fails on length and '0G' fails on the digit.
        /// </summary>
        private static byte[]? ParseHex(string? value)
        {
            var normalized = NormalizeHex(value);
            if (string.IsNullOrWhiteSpace(normalized) || (normalized.Length % 2) != 0)
            {
                return null;
            }

            var result = new byte[normalized.Length / 2];
            for (var index = 0; index < result.Length; index++)
            {
                byte parsed;
                if (!byte.TryParse(normalized.Substring(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
                {
                    return null;
                }

                result[index] = parsed;
            }

            return result;
        }

        /// <summary>
        /// Returns true when every byte of prefix equals the start of fullValue. An empty prefix or
        /// a shorter fullValue gives false, and equal arrays count as prefixes of each other.
        /// </summary>
        private static bool HasPrefix(byte[] fullValue, byte[] prefix)
        {
            if (fullValue == null || prefix == null || prefix.Length == 0 || fullValue.Length < prefix.Length)
            {
                return false;
            }

            for (var index = 0; index < prefix.Length; index++)
            {
                if (fullValue[index] != prefix[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first 22 bytes, or all of them if fewer, as uppercase hex; 30 bytes give 44
        /// characters and 10 bytes give 20.
        /// </summary>
        private static string? GetConversationRootPrefix(byte[] value)
        {
            if (value == null || value.Length == 0)
            {
                return null;
            }

            return ToHexString(value, Math.Min(ConversationRootLength, value.Length));
        }

        /// <summary>
        /// Writes two uppercase hex digits for each of the first count bytes; for example 0x3F
        /// becomes '3F'.
        /// </summary>
        private static string? ToHexString(byte[] value, int count)
        {
            if (value == null || value.Length == 0 || count <= 0)
            {
                return null;
            }

            var characters = new char[count * 2];
            for (var index = 0; index < count; index++)
            {
                var item = value[index];
                characters[index * 2] = GetHexValue(item / 16);
                characters[(index * 2) + 1] = GetHexValue(item % 16);
            }

            return new string(characters);
        }

        private static char GetHexValue(int value)
        {
            // 0 to 9 map to ASCII '0' to '9' (starting at 48), and 10 to 15 map to 'A' to 'F'
            // (starting at 65).
            return (char)(value < 10 ? value + 48 : value - 10 + 65);
        }

        /// <summary>
        /// Public methods call this before their try blocks, so a missing path throws without a log
        /// entry.
        /// </summary>
        private static string GetRequiredDatabasePath()
        {
            var value = SkipperAgentRuntimePaths.DatabasePath;
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("SkipperAgentRuntimePaths.DatabasePath is not initialized.");
            }

            return value;
        }
    }
}
