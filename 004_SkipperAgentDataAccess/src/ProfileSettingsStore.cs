/*
 * Stores a profile's settings in a SQLite database and keeps an in-memory copy for each database.
 * The free-text profile fields and any other learnings live as rows of the Learning table, and the
 * flags and numbers live as PropertyStore values. The public Load and Save take a database path,
 * open a connection and hand off to the overloads that take a connection; Save writes and then
 * reloads on that same connection, so the cache holds what the database now contains. Loading
 * first copies property-only values into Learning rows when no row of that name exists yet, so a
 * read can also write. Cached objects are cloned on the way in and on the way out, and a revision
 * counter keeps a slow read from caching data older than a later save or invalidation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Skipper.Agent.Core;
using Skipper.Agent.Localization;
using System.Data.SQLite;

namespace Skipper.Agent.DataAccess
{
    public static class ProfileSettingsStore
    {
        /// <summary>
        /// Guards both _cacheByDatabasePath and _cacheRevision; the two are always read and changed
        /// together under this lock.
        /// </summary>
        private static readonly object _cacheLock = new object();
        // Save checks for each learning row before inserting it, so two saves at once (workflow
        // runs seeding known facts, the Sent Items import) must not interleave.
        private static readonly object _saveLock = new object();
        /// <summary>
        /// Keyed by the full path from GetCacheKey and compared ignoring case, so differently cased
        /// or relative spellings of one file share an entry. Values are private clones that are
        /// never handed out directly.
        /// </summary>
        private static readonly Dictionary<string, ProfileSettings> _cacheByDatabasePath =
            new Dictionary<string, ProfileSettings>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raised by every Save and InvalidateCache. Load notes it before reading the database and
        /// only caches its result if it is unchanged afterwards.
        /// </summary>
        private static long _cacheRevision;

        /// <summary>
        /// Returns a clone of the cached settings when present. Otherwise it reads the database
        /// outside the lock, so slow I/O does not block other callers, and caches the result only
        /// if no save or invalidation happened in the meantime.
        /// </summary>
        public static ProfileSettings Load(string databasePath)
        {
            string cacheKey = GetCacheKey(databasePath);
            long revision;

            lock (_cacheLock)
            {
                ProfileSettings cachedSettings;
                if (_cacheByDatabasePath.TryGetValue(cacheKey, out cachedSettings))
                    return cachedSettings.Clone();

                // Taken inside the same lock as the cache miss, so any later Save or
                // InvalidateCache is sure to change it.
                revision = _cacheRevision;
            }

            ProfileSettings loadedSettings;
            using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                // The connection overload may insert Learning rows from legacy properties before
                // reading, so this call can write to the database.
                loadedSettings = Load(connection);
            }

            lock (_cacheLock)
            {
                // Example: Load notes revision 4, a Save finishes and makes it 5, then this read
                // completes. The check fails, so the read, which may predate the save, is not
                // stored, and the entry the Save cached is returned instead.
                if (revision == _cacheRevision)
                {
                    _cacheByDatabasePath[cacheKey] = loadedSettings.Clone();
                    return loadedSettings.Clone();
                }

                ProfileSettings cachedSettings;
                if (_cacheByDatabasePath.TryGetValue(cacheKey, out cachedSettings))
                    return cachedSettings.Clone();

                // The entry was removed by InvalidateCache and nothing replaced it, so the fresh
                // read is returned without being cached.
                return loadedSettings.Clone();
            }
        }

        /// <summary>
        /// Writes the settings and then loads them back on the same connection, so the cached copy
        /// reflects normalization, defaults, migration and deactivation as the database now holds
        /// them, not the caller's object.
        /// </summary>
        public static void Save(string databasePath, ProfileSettings settings)
        {
            string cacheKey = GetCacheKey(databasePath);
            ProfileSettings coherentSettings;
            // Serializes the write-and-reload sequence across threads, because UpsertLearningRow
            // checks whether a row exists before choosing INSERT or UPDATE.
            lock (_saveLock)
            using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                Save(connection, settings);
                coherentSettings = Load(connection);
            }

            lock (_cacheLock)
            {
                // Raising the revision makes any Load already in flight skip caching its older
                // read.
                _cacheRevision++;
                _cacheByDatabasePath[cacheKey] = coherentSettings.Clone();
            }
        }

        /// <summary>
        /// Drops the cached entry for this database and raises the revision, so the next Load reads
        /// from the database and no read in progress can put stale data back.
        /// </summary>
        internal static void InvalidateCache(string databasePath)
        {
            string cacheKey = GetCacheKey(databasePath);
            lock (_cacheLock)
            {
                _cacheRevision++;
                _cacheByDatabasePath.Remove(cacheKey);
            }
        }

        /// <summary>
        /// Builds settings from the active Learning rows and PropertyStore values. The five text
        /// fields come from fixed learning names and are null when no active row with non-empty
        /// detail exists. Flags and counts fall back to fixed defaults when the property is
        /// missing: fresh chat, writing profile and Sent Items analysis default to true, mailbox
        /// knowledge and capture pause to false, lookback to 6 months and the message cap to 120.
        /// </summary>
        internal static ProfileSettings Load(SQLiteConnection connection)
        {
            // Must run before the query below, so a value that exists only as a legacy property
            // already has its Learning row when the active rows are read.
            MigrateLegacyLearnings(connection);
            IReadOnlyDictionary<string, LearningRecord> activeLearnings = LoadActiveLearningsByName(connection);
            return new ProfileSettings
            {
                ManualSelfDescription = GetLearningDetail(activeLearnings, "self-description/profile"),
                KnownFactsSummary = GetLearningDetail(activeLearnings, "known-facts/profile"),
                LearnedPreferencesSummary = GetLearningDetail(activeLearnings, "communication-preferences/profile"),
                WritingProfile = GetLearningDetail(activeLearnings, "writing-style/profile"),
                ExpertiseProfile = GetLearningDetail(activeLearnings, "expertise-profile/profile"),
                StartEachOutlookSessionWithFreshChat = PropertyStore.GetBoolean(connection, "profile.start_fresh_chat_on_startup") ?? true,
                UseWritingProfileWhenDrafting = PropertyStore.GetBoolean(connection, "profile.use_writing_profile") ?? true,
                AnalyzeSentItemsToImproveStyle = PropertyStore.GetBoolean(connection, "profile.analyze_sent_items") ?? true,
                AnalyzeMailboxKnowledge = PropertyStore.GetBoolean(connection, "profile.analyze_mailbox_knowledge") ?? false,
                MailMemoryCapturePaused = PropertyStore.GetBoolean(connection, "profile.mail_memory_capture_paused") ?? false,
                SentItemsLookbackMonths = PropertyStore.GetInt32(connection, "profile.sent_items_lookback_months") ?? 6,
                SentItemsMaxMessagesForAnalysis = PropertyStore.GetInt32(connection, "profile.sent_items_max_messages") ?? 120,
                MailMemoryKnowledgeTokenBudgetTokens = NormalizePositiveInt(PropertyStore.GetInt32(connection, "profile.mail_memory_knowledge_token_budget_tokens"), 1000000),
                LastSentItemsAnalysisUtc = PropertyStore.GetString(connection, "profile.last_sent_items_analysis_utc"),
                SentItemsAnalysisProvider = PropertyStore.GetString(connection, "profile.sent_items_analysis_provider"),
                Learnings = BuildVisibleLearningList(activeLearnings)
            };
        }

        /// <summary>
        /// Writes settings through an open connection. The self-description row is always upserted;
        /// each other profile field is upserted only if its text is non-null or the Learnings list
        /// carries that name. Every named item in Learnings is then written, and any other active
        /// row is deactivated unless its source is mail_memory. Finally the text and flag values
        /// are mirrored into PropertyStore.
        /// </summary>
        internal static void Save(SQLiteConnection connection, ProfileSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            string manualSelfDescription = NormalizeText(settings.ManualSelfDescription);
            // Known facts use their own normalizer; the other four fields use NormalizeText, which
            // turns blank input into null.
            string knownFactsSummary = KnownFactsSummaryResolver.NormalizeForStorage(settings.KnownFactsSummary);
            string learnedPreferencesSummary = NormalizeText(settings.LearnedPreferencesSummary);
            string writingProfile = NormalizeText(settings.WritingProfile);
            string expertiseProfile = NormalizeText(settings.ExpertiseProfile);

            // Self-description is written even when its text is null. UpsertLearningRow then
            // stores it with IsActive 0, which hides it from Load without deleting the row.
            UpsertLearning(connection, "self-description/profile", manualSelfDescription, settings.Learnings, BuiltInLearningCatalog.GetDefinition("self-description/profile")?.SummaryText);
            // Example: WritingProfile is whitespace and Learnings has no writing-style/profile
            // item. The text normalizes to null, so nothing is upserted here and the name is not
            // retained below, and DeactivateMissingLearnings turns the existing row inactive.
            if (ShouldPersistVisibleLearning(settings.Learnings, "known-facts/profile", knownFactsSummary))
                UpsertLearning(connection, "known-facts/profile", knownFactsSummary, settings.Learnings, BuiltInLearningCatalog.GetDefinition("known-facts/profile")?.SummaryText);
            if (ShouldPersistVisibleLearning(settings.Learnings, "communication-preferences/profile", learnedPreferencesSummary))
                UpsertLearning(connection, "communication-preferences/profile", learnedPreferencesSummary, settings.Learnings, BuiltInLearningCatalog.GetDefinition("communication-preferences/profile")?.SummaryText);
            if (ShouldPersistVisibleLearning(settings.Learnings, "writing-style/profile", writingProfile))
                UpsertLearning(connection, "writing-style/profile", writingProfile, settings.Learnings, BuiltInLearningCatalog.GetDefinition("writing-style/profile")?.SummaryText);
            if (ShouldPersistVisibleLearning(settings.Learnings, "expertise-profile/profile", expertiseProfile))
                UpsertLearning(connection, "expertise-profile/profile", expertiseProfile, settings.Learnings, BuiltInLearningCatalog.GetDefinition("expertise-profile/profile")?.SummaryText);

            // Names that must survive DeactivateMissingLearnings. The conditions repeat the ones
            // above so that a profile field counts as retained exactly when it was just written.
            HashSet<string> retainedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "self-description/profile"
            };
            if (ShouldPersistVisibleLearning(settings.Learnings, "known-facts/profile", knownFactsSummary))
                retainedNames.Add("known-facts/profile");
            if (ShouldPersistVisibleLearning(settings.Learnings, "communication-preferences/profile", learnedPreferencesSummary))
                retainedNames.Add("communication-preferences/profile");
            if (ShouldPersistVisibleLearning(settings.Learnings, "writing-style/profile", writingProfile))
                retainedNames.Add("writing-style/profile");
            if (ShouldPersistVisibleLearning(settings.Learnings, "expertise-profile/profile", expertiseProfile))
                retainedNames.Add("expertise-profile/profile");

            // A null list leaves only the profile fields retained, so every other active learning
            // not sourced from mail_memory is deactivated.
            List<LearningRecord> positiveFeedback = settings.Learnings ?? new List<LearningRecord>();
            for (int i = 0; i < positiveFeedback.Count; i++)
            {
                LearningRecord feedback = positiveFeedback[i];
                if (feedback == null || string.IsNullOrWhiteSpace(feedback.Name))
                    continue;

                // The name is trimmed here to match the trimmed name UpsertLearningRow stores. For
                // a profile learning found in the list, UpsertLearning has already replaced its
                // DetailText with the normalized field text, so this write carries that text
                // again.
                retainedNames.Add(feedback.Name.Trim());
                UpsertLearningRow(connection, feedback);
            }

            // Has to come after all upserts. Otherwise rows this save just activated or inserted
            // could be treated as missing.
            DeactivateMissingLearnings(connection, retainedNames);

            // The text fields are also kept as legacy properties. MigrateLegacyLearnings reads
            // them again only for names that have no Learning row.
            PropertyStore.SetString(connection, "profile.manual_self_description", manualSelfDescription, false);
            PropertyStore.SetString(connection, "profile.known_facts", knownFactsSummary, false);
            PropertyStore.SetString(connection, "profile.learned_preferences", learnedPreferencesSummary, false);
            PropertyStore.SetString(connection, "profile.writing_profile", writingProfile, false);
            PropertyStore.SetString(connection, "profile.expertise_profile", expertiseProfile, false);
            PropertyStore.SetBoolean(connection, "profile.start_fresh_chat_on_startup", settings.StartEachOutlookSessionWithFreshChat);
            PropertyStore.SetBoolean(connection, "profile.use_writing_profile", settings.UseWritingProfileWhenDrafting);
            PropertyStore.SetBoolean(connection, "profile.analyze_sent_items", settings.AnalyzeSentItemsToImproveStyle);
            PropertyStore.SetBoolean(connection, "profile.analyze_mailbox_knowledge", settings.AnalyzeMailboxKnowledge);
            PropertyStore.SetBoolean(connection, "profile.mail_memory_capture_paused", settings.MailMemoryCapturePaused);
            PropertyStore.SetInt32(connection, "profile.sent_items_lookback_months", settings.SentItemsLookbackMonths, false);
            PropertyStore.SetInt32(connection, "profile.sent_items_max_messages", settings.SentItemsMaxMessagesForAnalysis, false);
            // Stored through the same normalization Load applies, so a zero or negative budget is
            // saved as 1000000.
            PropertyStore.SetInt32(connection, "profile.mail_memory_knowledge_token_budget_tokens", NormalizePositiveInt(settings.MailMemoryKnowledgeTokenBudgetTokens, 1000000), false);
            PropertyStore.SetString(connection, "profile.last_sent_items_analysis_utc", NormalizeText(settings.LastSentItemsAnalysisUtc), false);
            PropertyStore.SetString(connection, "profile.sent_items_analysis_provider", NormalizeText(settings.SentItemsAnalysisProvider), false);
        }

        /// <summary>
        /// Reads only active rows with non-empty DetailText, keyed by name ignoring case. An active
        /// row with blank detail therefore reads the same as having no row.
        /// </summary>
        private static IReadOnlyDictionary<string, LearningRecord> LoadActiveLearningsByName(SQLiteConnection connection)
        {
            Dictionary<string, LearningRecord> result = new Dictionary<string, LearningRecord>(StringComparer.OrdinalIgnoreCase);

            using (SQLiteCommand command = connection.CreateCommand())
            {
                // The column order must match the ordinals ReadLearning uses; the same list
                // appears in FindLearningByName.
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
                        LearningRecord record = ReadLearning(reader);
                        result[record.Name] = record;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists every loaded learning except self-description, which is exposed as
        /// ManualSelfDescription instead. The explicit sort is needed because dictionary
        /// enumeration order is not defined.
        /// </summary>
        private static List<LearningRecord> BuildVisibleLearningList(IReadOnlyDictionary<string, LearningRecord> activeLearnings)
        {
            List<LearningRecord> result = new List<LearningRecord>();
            foreach (KeyValuePair<string, LearningRecord> kvp in activeLearnings)
            {
                if (!string.Equals(kvp.Key, "self-description/profile", StringComparison.OrdinalIgnoreCase))
                    result.Add(kvp.Value);
            }

            // Sorts newest UpdatedAtUtc first. List.Sort is not stable, so learnings with equal
            // timestamps may come out in any order.
            result.Sort((left, right) => right.UpdatedAtUtc.CompareTo(left.UpdatedAtUtc));
            return result;
        }

        private static string GetLearningDetail(IReadOnlyDictionary<string, LearningRecord> activeLearnings, string name)
        {
            LearningRecord record;
            return activeLearnings.TryGetValue(name, out record) ? record.DetailText : null;
        }

        /// <summary>
        /// Copies each of the five legacy text properties into its Learning row when no such row
        /// exists. Once a row exists, active or not, the property is ignored on later loads.
        /// </summary>
        private static void MigrateLegacyLearnings(SQLiteConnection connection)
        {
            EnsureLearningFromLegacyProperty(
                connection,
                "profile.manual_self_description",
                "self-description/profile",
                NormalizeText,
                BuiltInLearningCatalog.GetDefinition("self-description/profile"));

            EnsureLearningFromLegacyProperty(
                connection,
                "profile.known_facts",
                "known-facts/profile",
                KnownFactsSummaryResolver.NormalizeForStorage,
                BuiltInLearningCatalog.GetDefinition("known-facts/profile"));

            EnsureLearningFromLegacyProperty(
                connection,
                "profile.learned_preferences",
                "communication-preferences/profile",
                NormalizeText,
                BuiltInLearningCatalog.GetDefinition("communication-preferences/profile"));

            EnsureLearningFromLegacyProperty(
                connection,
                "profile.writing_profile",
                "writing-style/profile",
                NormalizeText,
                BuiltInLearningCatalog.GetDefinition("writing-style/profile"));

            EnsureLearningFromLegacyProperty(
                connection,
                "profile.expertise_profile",
                "expertise-profile/profile",
                NormalizeText,
                BuiltInLearningCatalog.GetDefinition("expertise-profile/profile"));
        }

        /// <summary>
        /// Creates the learning from the catalog definition and the normalized property value.
        /// Nothing is done when the catalog has no definition, when any row of that name already
        /// exists, or when the property is missing or blank.
        /// </summary>
        private static void EnsureLearningFromLegacyProperty(
            SQLiteConnection connection,
            string propertyName,
            string learningName,
            Func<string, string> normalizer,
            BuiltInLearningDefinition definition)
        {
            if (definition == null || LearningExists(connection, learningName))
                return;

            string detail = normalizer(PropertyStore.GetString(connection, propertyName));
            if (detail == null)
                return;

            // No Source is set, so ResolveSourceForUpsert records this migrated row as manual.
            UpsertLearningRow(connection, new LearningRecord
            {
                Name = definition.Name,
                DisplayName = definition.DisplayName,
                SummaryText = definition.SummaryText,
                PromptContextText = null,
                DetailText = detail,
                ScopeType = definition.ScopeType,
                LearningKind = definition.LearningKind,
                IsActive = true
            });
        }

        /// <summary>
        /// Counts rows regardless of IsActive, so a deactivated row still counts as existing.
        /// </summary>
        private static bool LearningExists(SQLiteConnection connection, string name)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM Learning WHERE Name = @Name;";
                command.Parameters.AddWithValue("@Name", name);
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// Writes one profile learning. A matching item from the caller's list wins: its DetailText
        /// is overwritten with the normalized field text and the rest of it is written as given.
        /// Without one, a record is built from the stored row, falling back to the catalog
        /// definition and then to fixed defaults.
        /// </summary>
        private static void UpsertLearning(SQLiteConnection connection, string learningName, string detailText, List<LearningRecord> learnings, string existingSummaryFallback)
        {
            BuiltInLearningDefinition definition = BuiltInLearningCatalog.GetDefinition(learningName);
            LearningRecord incoming = FindLearning(learnings, learningName);
            // Read before the branch even though only the placeholder path uses it, so descriptive
            // fields, evidence and confidence survive when the caller only changed text.
            LearningRecord existing = FindLearningByName(connection, learningName);

            if (incoming != null)
            {
                incoming.DetailText = detailText;
                UpsertLearningRow(connection, incoming);
                return;
            }

            // Source is left unset, so an existing mail_memory row written through this path
            // becomes manual in ResolveSourceForUpsert.
            LearningRecord placeholder = new LearningRecord
            {
                Name = learningName,
                DisplayName = existing?.DisplayName ?? definition?.DisplayName ?? learningName,
                SummaryText = existing?.SummaryText ?? definition?.SummaryText ?? existingSummaryFallback ?? learningName,
                PromptContextText = existing?.PromptContextText,
                DetailText = detailText,
                ScopeType = existing?.ScopeType ?? definition?.ScopeType ?? "profile",
                LearningKind = existing?.LearningKind ?? definition?.LearningKind ?? "general",
                IdentitySmtpAddress = existing?.IdentitySmtpAddress,
                EvidenceJson = existing?.EvidenceJson,
                Confidence = existing?.Confidence,
                IsActive = true
            };

            UpsertLearningRow(connection, placeholder);
        }

        /// <summary>
        /// Returns the first item whose name matches ignoring case. The comparison uses the name as
        /// given, without trimming, and a null list or blank name yields null.
        /// </summary>
        private static LearningRecord FindLearning(List<LearningRecord> learnings, string name)
        {
            if (learnings == null || string.IsNullOrWhiteSpace(name))
                return null;

            for (int i = 0; i < learnings.Count; i++)
            {
                LearningRecord candidate = learnings[i];
                if (candidate != null
                    && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// A field counts as kept when the caller either supplied text or listed the learning. So
        /// an item listed with blank text is still retained, and is stored inactive by
        /// UpsertLearningRow.
        /// </summary>
        private static bool ShouldPersistVisibleLearning(List<LearningRecord> learnings, string name, string detailText)
        {
            return FindLearning(learnings, name) != null || detailText != null;
        }

        /// <summary>
        /// Returns the first row with this exact name, active or not, or null when none exists.
        /// </summary>
        private static LearningRecord FindLearningByName(SQLiteConnection connection, string name)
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
                      WHERE Name = @Name
                      LIMIT 1;";
                command.Parameters.AddWithValue("@Name", name);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;

                    return ReadLearning(reader);
                }
            }
        }

        /// <summary>
        /// Inserts or updates the row with this name after trimming and filling defaults. Activity
        /// comes only from the detail text: the record's IsActive value is ignored, and blank or
        /// null detail stores IsActive 0.
        /// </summary>
        private static void UpsertLearningRow(SQLiteConnection connection, LearningRecord learning)
        {
            if (learning == null || string.IsNullOrWhiteSpace(learning.Name))
                return;

            string name = learning.Name.Trim();
            string displayName = string.IsNullOrWhiteSpace(learning.DisplayName) ? name : learning.DisplayName.Trim();
            string summaryText = string.IsNullOrWhiteSpace(learning.SummaryText) ? name : learning.SummaryText.Trim();
            string promptContextText = NormalizeText(learning.PromptContextText);
            // Unlike NormalizeText this keeps an empty result. Example: detail "  " becomes "" and
            // is stored as an empty string with IsActive 0, while a null detail is stored as NULL.
            string detailText = NormalizeDetailPreserveEmpty(learning.DetailText);
            string scopeType = string.IsNullOrWhiteSpace(learning.ScopeType) ? "profile" : learning.ScopeType.Trim();
            string identitySmtpAddress = NormalizeText(learning.IdentitySmtpAddress);
            // Profile-scoped rows with no address take the first address-like substring of the
            // runtime profile name, if it has one. Other scopes keep NULL.
            if (identitySmtpAddress == null
                && string.Equals(scopeType, "profile", StringComparison.OrdinalIgnoreCase))
            {
                identitySmtpAddress = TryExtractSmtpAddress(SkipperAgentRuntimePaths.ProfileName);
            }

            bool isActive = !string.IsNullOrWhiteSpace(detailText);
            string now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            // Looked up by the trimmed name, so the choice between INSERT and UPDATE matches the
            // name actually written.
            LearningRecord existing = FindLearningByName(connection, name);

            using (SQLiteCommand command = connection.CreateCommand())
            {
                // Only a new row receives CreatedAtUtc and LastUsedAtUtc. The UPDATE below leaves
                // both unchanged and moves only UpdatedAtUtc.
                if (existing == null)
                {
                    command.CommandText = @"INSERT INTO Learning (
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
                    command.Parameters.AddWithValue("@CreatedAtUtc", now);
                    command.Parameters.AddWithValue("@LastUsedAtUtc", now);
                }
                else
                {
                    command.CommandText = @"UPDATE Learning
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

                command.Parameters.AddWithValue("@ScopeType", scopeType);
                // Merges the stored and incoming source, with a null incoming source counted as
                // manual.
                command.Parameters.AddWithValue("@Source", ResolveSourceForUpsert(existing?.Source, learning.Source));
                command.Parameters.AddWithValue("@IdentitySmtpAddress", identitySmtpAddress ?? (object)DBNull.Value);
                // LearningKind is trimmed and defaults to general. The same default ReadLearning
                // applies to NULL on the way back.
                command.Parameters.AddWithValue("@LearningKind", string.IsNullOrWhiteSpace(learning.LearningKind) ? "general" : learning.LearningKind.Trim());
                command.Parameters.AddWithValue("@Name", name);
                command.Parameters.AddWithValue("@DisplayName", displayName);
                command.Parameters.AddWithValue("@SummaryText", summaryText);
                command.Parameters.AddWithValue("@PromptContextText", promptContextText ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@DetailText", detailText ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@EvidenceJson", NormalizeText(learning.EvidenceJson) ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@Confidence", (object)learning.Confidence ?? DBNull.Value);
                command.Parameters.AddWithValue("@IsActive", isActive ? 1 : 0);
                command.Parameters.AddWithValue("@UpdatedAtUtc", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets IsActive 0 on every active row whose name is not in retainedNames and whose source
        /// is not mail_memory. Rows are never deleted. All names are collected first and the
        /// updates run only after the reader is closed.
        /// </summary>
        private static void DeactivateMissingLearnings(SQLiteConnection connection, HashSet<string> retainedNames)
        {
            using (SQLiteCommand selectCommand = connection.CreateCommand())
            {
                selectCommand.CommandText = @"SELECT Name,
                             Source
                      FROM Learning
                      WHERE IsActive = 1;";

                List<LearningRecord> active = new List<LearningRecord>();
                using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        active.Add(new LearningRecord
                        {
                            Name = reader.GetString(0),
                            Source = NormalizeLearningSource(reader.IsDBNull(1) ? null : reader.GetString(1), "manual")
                        });
                    }
                }

                string now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                for (int i = 0; i < active.Count; i++)
                {
                    LearningRecord item = active[i];
                    string name = item.Name;
                    // retainedNames compares ignoring case, so a stored name that differs only in
                    // case from a retained one is kept.
                    if (retainedNames.Contains(name)
                        || string.Equals(item.Source, "mail_memory", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using (SQLiteCommand updateCommand = connection.CreateCommand())
                    {
                        updateCommand.CommandText = @"UPDATE Learning
                              SET IsActive = 0,
                                  UpdatedAtUtc = @UpdatedAtUtc
                              WHERE Name = @Name;";
                        updateCommand.Parameters.AddWithValue("@UpdatedAtUtc", now);
                        updateCommand.Parameters.AddWithValue("@Name", name);
                        updateCommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Maps a row selected with the shared 16-column list in its fixed order. NULL columns
        /// become defaults: profile scope, manual source, general kind, the name as display name,
        /// an empty summary, inactive, and a minimum UTC time.
        /// </summary>
        private static LearningRecord ReadLearning(SQLiteDataReader reader)
        {
            // Read without a NULL check, so a row with a NULL Name would throw here.
            string name = reader.GetString(5);
            string displayName = reader.IsDBNull(6) ? null : reader.GetString(6);

            return new LearningRecord
            {
                LearningId = reader.GetInt64(0),
                ScopeType = reader.IsDBNull(1) ? "profile" : reader.GetString(1),
                Source = NormalizeLearningSource(reader.IsDBNull(2) ? null : reader.GetString(2), "manual"),
                IdentitySmtpAddress = reader.IsDBNull(3) ? null : reader.GetString(3),
                LearningKind = reader.IsDBNull(4) ? "general" : reader.GetString(4),
                Name = name,
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? name : displayName,
                SummaryText = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                PromptContextText = reader.IsDBNull(8) ? null : reader.GetString(8),
                DetailText = reader.IsDBNull(9) ? null : reader.GetString(9),
                EvidenceJson = reader.IsDBNull(10) ? null : reader.GetString(10),
                Confidence = reader.IsDBNull(11) ? (double?)null : reader.GetDouble(11),
                IsActive = !reader.IsDBNull(12) && reader.GetInt64(12) != 0,
                CreatedAtUtc = ReadUtc(reader, 13),
                UpdatedAtUtc = ReadUtc(reader, 14),
                LastUsedAtUtc = ReadUtc(reader, 15)
            };
        }

        /// <summary>
        /// Parses the round-trip "O" text this class writes, keeping its UTC kind. A NULL column
        /// gives DateTime.MinValue marked as UTC, so such rows sort last in
        /// BuildVisibleLearningList.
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
        /// Picks the source to store. Manual on either side wins; otherwise the existing value is
        /// kept. Examples: no stored source with incoming null gives manual; stored mail_memory
        /// with incoming manual gives manual; stored mail_memory with a different incoming
        /// non-manual source stays mail_memory. Once a row is manual it stays manual.
        /// </summary>
        private static string ResolveSourceForUpsert(string existingSource, string incomingSource)
        {
            // Passing null as the default here lets a missing stored source fall through to the
            // incoming value, instead of being mistaken for manual.
            string existing = NormalizeLearningSource(existingSource, defaultValue: null);
            string incoming = NormalizeLearningSource(incomingSource, "manual");
            if (string.IsNullOrWhiteSpace(existing))
                return incoming;

            if (string.Equals(incoming, "manual", StringComparison.OrdinalIgnoreCase)
                || string.Equals(existing, "manual", StringComparison.OrdinalIgnoreCase))
            {
                return "manual";
            }

            return string.Equals(existing, incoming, StringComparison.OrdinalIgnoreCase)
                ? incoming
                : existing;
        }

        /// <summary>
        /// Trims the value and converts its line breaks through NormalizeText, and returns the
        /// given default when the result is blank.
        /// </summary>
        private static string NormalizeLearningSource(string value, string defaultValue)
        {
            string normalized = NormalizeText(value);
            return !string.IsNullOrWhiteSpace(normalized)
                ? normalized
                : defaultValue;
        }

        /// <summary>
        /// Converts every line ending to Environment.NewLine, trims, and turns blank input into
        /// null. Example: "a\rb\r\n" becomes "a", NewLine, "b"; the trailing break is trimmed.
        /// </summary>
        private static string NormalizeText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // CRLF is replaced first so that it becomes one break, not two, when lone CR is then
            // mapped to LF.
            string normalized = value.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", Environment.NewLine).Trim();
            return normalized.Length == 0 ? null : normalized;
        }

        /// <summary>
        /// Returns the value only when it is greater than zero. Example: null, 0 or -5 each give
        /// the fallback.
        /// </summary>
        private static int NormalizePositiveInt(int? value, int fallback)
        {
            return value.GetValueOrDefault() > 0
                ? value.Value
                : fallback;
        }

        /// <summary>
        /// Same line-ending and trim handling as NormalizeText, but whitespace-only input becomes
        /// "" instead of null. UpsertLearningRow relies on this to keep a present but empty detail
        /// apart from a missing one.
        /// </summary>
        private static string NormalizeDetailPreserveEmpty(string value)
        {
            if (value == null)
                return null;

            return value.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", Environment.NewLine).Trim();
        }

        /// <summary>
        /// Returns the first substring shaped like an email address, with a dotted domain and a
        /// final label of at least two letters, matched ignoring case. Returns null when the value
        /// is blank or nothing matches.
        /// </summary>
        private static string TryExtractSmtpAddress(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            Match match = Regex.Match(
                value,
                @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return match.Success ? match.Value : null;
        }

        /// <summary>
        /// Normalizes the path into a cache key so relative and absolute spellings of one file
        /// share an entry. Null becomes an empty string and a whitespace-only path is used as is.
        /// </summary>
        private static string GetCacheKey(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
                return databasePath ?? string.Empty;

            try
            {
                // GetFullPath throws on malformed paths. The catch falls back to the raw string,
                // so such a path still gets its own cache entry instead of failing the call.
                return Path.GetFullPath(databasePath);
            }
            catch
            {
                return databasePath;
            }
        }
    }
}
