/*
 * Exercises the SQLite-backed storage layer against a fresh database in each test. It covers
 * bootstrapping and the schema version, the property store with optional encryption, the learning,
 * mail memory and transcript event repositories, and concurrent profile saves.
 * TestDatabase.CreateFresh first points the process-wide runtime paths at a new temp profile.
 * Repositories built without a path, such as LearningRepository, then read their database from
 * those paths. Because that state is shared by the whole process, every such test class joins one
 * collection and runs in turn.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Xunit;

namespace SkipperAgent.Tests
{
    /// <summary>
    /// The repositories read the database path from the process-wide runtime paths, so every test
    /// that touches a database runs in this one collection, one after another.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class DatabaseCollection
    {
        /// <summary>
        /// The definition and each test class use this constant, so the collection name is written
        /// in one place only.
        /// </summary>
        public const string Name = "Database";
    }

    internal static class TestDatabase
    {
        /// <summary>
        /// Points the runtime paths at a new profile under a fresh temp folder and creates its
        /// database.
        /// </summary>
        public static string CreateFresh()
        {
            // The GUID in "N" format (32 hex digits, no dashes) gives each call its own folder, so
            // no test sees rows left by another.
            string root = Path.Combine(Path.GetTempPath(), "skipper-tests-" + Guid.NewGuid().ToString("N"));
            // This must run before EnsureDatabase and before any repository is created, because
            // DatabasePath is read from what it sets.
            SkipperAgentRuntimePaths.Initialize("test@example.com", root);
            DatabaseBootstrapper.EnsureDatabase(SkipperAgentRuntimePaths.DatabasePath);
            return SkipperAgentRuntimePaths.DatabasePath;
        }
    }

    [Collection(DatabaseCollection.Name)]
    public class DataAccessStorageTests
    {
        [Fact]
        public void EnsureDatabase_CreatesSchemaStampsVersionAndReportsFts5OnEveryStart()
        {
            string databasePath = TestDatabase.CreateFresh();

            // The FTS script runs again on the second start and must tolerate existing objects.
            DatabaseBootstrapper.EnsureDatabase(databasePath);

            // These asserts run after the second start, so they show that the stored version and
            // the FTS5 flag hold after the rerun.
            Assert.True(File.Exists(databasePath));
            Assert.Equal(DatabaseBootstrapper.DatabaseVersion, PropertyStore.GetInt32(databasePath, "DatabaseVersion"));
            Assert.True(PropertyStore.GetBoolean(databasePath, DatabaseBootstrapper.SupportsFts5PropertyName));
        }

        [Fact]
        public void PropertyStore_RoundTripsPlainValuesAndStoresFlaggedValuesEncrypted()
        {
            string databasePath = TestDatabase.CreateFresh();

            PropertyStore.SetString(databasePath, "plain", "visible text");
            PropertyStore.SetString(databasePath, "secret", "sk-123", isEncrypted: true);

            Assert.Equal("visible text", PropertyStore.GetString(databasePath, "plain"));
            Assert.Equal("sk-123", PropertyStore.GetString(databasePath, "secret"));
            // Reading the raw row shows that the stored value lacks the plain secret and that
            // IsEncrypted is 1, while GetString above still returned the plain text.
            using (var connection = new SQLiteConnection("Data Source=" + databasePath))
            using (var command = new SQLiteCommand("SELECT Value, IsEncrypted FROM Properties WHERE Name = 'secret';", connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.DoesNotContain("sk-123", reader.GetString(0));
                    Assert.Equal(1, reader.GetInt32(1));
                }
            }
        }

        [Fact]
        public void LearningRepository_DeactivatesByNameAndReactivatesTheSameRowOnUpsert()
        {
            TestDatabase.CreateFresh();
            var repository = new LearningRepository();

            // Deactivating by name empties ListActive. The second Upsert with the same name must
            // then return the same LearningId rather than a new one, now carrying the new detail
            // text.
            LearningRecord first = repository.Upsert(new LearningRecord { Name = "tone", SummaryText = "Tone", DetailText = "Writes briefly." });
            Assert.True(repository.DeactivateByName("tone"));
            Assert.Empty(repository.ListActive());
            LearningRecord second = repository.Upsert(new LearningRecord { Name = "tone", SummaryText = "Tone", DetailText = "Writes formally." });

            LearningRecord active = Assert.Single(repository.ListActive());
            Assert.Equal(first.LearningId, second.LearningId);
            Assert.Equal("Writes formally.", active.DetailText);
        }

        [Fact]
        public void MailMemoryRepository_UpsertsByStoreAndEntryAndFindsByKeywordAndMeaning()
        {
            TestDatabase.CreateFresh();
            var repository = new MailMemoryRepository();
            var budget = new MailMemoryRecord
            {
                Origin = "received", StoreId = "store", EntryId = "e1", Sender = "ann@example.com",
                Subject = "Budget", Body = "Please review the quarterly budget draft.", MessageDateUtc = DateTime.UtcNow
            };
            // Upserting the same StoreId and EntryId twice updates one row instead of adding
            // another, so the three Upsert calls leave a CountAll of 2.
            repository.Upsert(budget);
            budget.Subject = "Budget review";
            repository.Upsert(budget);
            repository.Upsert(new MailMemoryRecord
            {
                Origin = "sent", StoreId = "store", EntryId = "e2", Sender = "me@example.com",
                Subject = "Lunch", Body = "Shall we meet for lunch on Friday?", MessageDateUtc = DateTime.UtcNow
            });

            // Keyword mode must match only the budget mail by "quarterly", while semantic mode
            // must rank it first for "budget review".
            var keywordHits = repository.Search("quarterly", null, 10, retrievalMode: "keyword");
            var semanticHits = repository.Search("budget review", null, 10, retrievalMode: "semantic");

            Assert.Equal(2, repository.CountAll());
            Assert.Equal("Budget review", Assert.Single(keywordHits).Subject);
            Assert.Equal("e1", semanticHits.First().EntryId);

            // An older message of a thread arriving after its stored reply keeps the reply.
            string thread = new string('A', 44);
            // The reply's ConversationIndex is the shared 44-character prefix plus ten more
            // characters, so it extends the original's index. The original is upserted afterwards,
            // dated a day earlier.
            repository.Upsert(new MailMemoryRecord
            {
                Origin = "received", StoreId = "store", EntryId = "reply", Subject = "RE: Plan", Body = "Agreed.",
                ConversationIndex = thread + "0102030405", MessageDateUtc = DateTime.UtcNow
            });
            repository.Upsert(new MailMemoryRecord
            {
                Origin = "received", StoreId = "store", EntryId = "original", Subject = "Plan", Body = "Here is the plan.",
                ConversationIndex = thread, MessageDateUtc = DateTime.UtcNow.AddDays(-1)
            });
            Assert.Contains(repository.ListRecentByOrigin("received", 10), record => record.EntryId == "reply");
        }

        [Fact]
        public void TranscriptEventRepository_FindsAppendedEventsAndTheirLaterSummaries()
        {
            TestDatabase.CreateFresh();
            var repository = new TranscriptEventRepository();
            // Append returns the new event's id, which SetMemorySummaryText then uses to attach a
            // summary to that same event.
            long id = repository.Append(new TranscriptEventRecord
            {
                EventKind = TranscriptEventKind.User,
                SurfaceKind = TranscriptSurfaceKind.Explorer,
                DisplayText = "Find the invoice from ap@contoso.example"
            });

            repository.SetMemorySummaryText(id, "User asked about a supplier payment", AgentTurnScope.Global);

            // Each search must find the single event in a different way: by a word of its display
            // text, by a word of the summary added later, and by a whole e-mail address with its
            // dots and at sign.
            Assert.Equal(id, Assert.Single(repository.Search("invoice", 10)).TranscriptEventId);
            Assert.Equal(id, Assert.Single(repository.Search("supplier", 10)).TranscriptEventId);
            Assert.Equal(id, Assert.Single(repository.Search("ap@contoso.example", 10)).TranscriptEventId);
        }

        [Fact]
        public void ProfileSettingsStore_SavesAtOnceFromManyThreads_OnAFreshProfile()
        {
            // As the first workflow runs of a new profile each seed the known facts at once.
            string databasePath = TestDatabase.CreateFresh();
            // Eight parallel saves of identical settings on a fresh profile must all finish
            // without Parallel.For rethrowing a failure, and the writing profile is then read
            // back.
            System.Threading.Tasks.Parallel.For(0, 8, i =>
                ProfileSettingsStore.Save(databasePath, new ProfileSettings { KnownFactsSummary = "Name: Test User", WritingProfile = "Short replies." }));

            Assert.Equal("Short replies.", ProfileSettingsStore.Load(databasePath).WritingProfile);
        }
    }
}
