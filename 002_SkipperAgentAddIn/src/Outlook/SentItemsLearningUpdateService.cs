/*
 * Runs a Sent Items learning pass from start to finish. AnalyzeAndPersist first checks the
 * database path, the opt-in flag, the message list, the incremental baseline and the provider
 * configuration. It then takes a one-permit gate, sizes the per-chunk evidence budget, builds
 * writing and expertise analyzers on provider text clients and waits for them synchronously. Each
 * completed chunk becomes a hidden transcript row through AppendTranscriptChunk, whose failures
 * are only logged. PersistResult compares normalized old and new texts, saves reloaded settings
 * when a full rebuild or a change calls for it, and marks MailMemory profiles refreshed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Owns the reusable Sent Items analysis, persistence, and transcript logic.
    /// This keeps provider execution and profile persistence independent from
    /// the Outlook-specific progress and document callbacks.
    /// </summary>
    internal sealed class SentItemsLearningUpdateService
    {
        private readonly IJsonApiTransport jsonTransport;
        private readonly PromptBudgetPlanner promptBudgetPlanner;
        /// <summary>
        /// Serves every provider except OpenAI, which gets a new cl100k_base estimator on each run
        /// instead.
        /// </summary>
        private readonly PromptTokenEstimator defaultTokenEstimator;
        private readonly TranscriptEventRepository transcriptEventRepository;
        /// <summary>
        /// With the default constructor's single permit, only one run per service instance analyzes
        /// and saves at a time. Later callers block in Wait. Separate instances each have their own
        /// gate and do not wait on each other.
        /// </summary>
        private readonly SemaphoreSlim executionGate;
        private readonly MailMemoryProfileSubscriberTracker mailMemoryProfileSubscriberTracker;

        /// <summary>
        /// Runtime wiring: each collaborator is created new, including an HTTP transport and a
        /// semaphore with one initial and one maximum permit.
        /// </summary>
        public SentItemsLearningUpdateService()
            : this(
                jsonTransport: new HttpJsonApiTransport(),
                promptBudgetPlanner: new PromptBudgetPlanner(),
                defaultTokenEstimator: new PromptTokenEstimator(),
                transcriptEventRepository: new TranscriptEventRepository(),
                executionGate: new SemaphoreSlim(1, 1),
                mailMemoryProfileSubscriberTracker: new MailMemoryProfileSubscriberTracker())
        {
        }

        /// <summary>
        /// Keeps the service testable while the public default constructor
        /// remains suitable for runtime use.
        /// 
        /// Responsibilities
        /// - wire together the collaborators used by Sent Items analysis
        /// - preserve a serialized execution gate for learning updates
        /// 
        /// Parameters
        /// - jsonTransport: transport used for provider requests
        /// - promptBudgetPlanner: planner for chunk budgeting and limits
        /// - defaultTokenEstimator: fallback estimator for provider-native tokenizers
        /// - transcriptEventRepository: transcript sink for chunk telemetry
        /// - executionGate: gate that serializes learning update execution
        /// - mailMemoryProfileSubscriberTracker: freshness tracker for MailMemory profiles
        /// 
        /// Returns
        /// - none
        /// </summary>
        internal SentItemsLearningUpdateService(
            IJsonApiTransport jsonTransport,
            PromptBudgetPlanner promptBudgetPlanner,
            PromptTokenEstimator defaultTokenEstimator,
            TranscriptEventRepository transcriptEventRepository,
            SemaphoreSlim executionGate,
            MailMemoryProfileSubscriberTracker mailMemoryProfileSubscriberTracker)
        {
            // Every collaborator is required, so a null fails here at construction rather than
            // partway through a learning run.
            this.jsonTransport = jsonTransport ?? throw new ArgumentNullException(nameof(jsonTransport));
            this.promptBudgetPlanner = promptBudgetPlanner ?? throw new ArgumentNullException(nameof(promptBudgetPlanner));
            this.defaultTokenEstimator = defaultTokenEstimator ?? throw new ArgumentNullException(nameof(defaultTokenEstimator));
            this.transcriptEventRepository = transcriptEventRepository ?? throw new ArgumentNullException(nameof(transcriptEventRepository));
            this.executionGate = executionGate ?? throw new ArgumentNullException(nameof(executionGate));
            this.mailMemoryProfileSubscriberTracker = mailMemoryProfileSubscriberTracker ?? throw new ArgumentNullException(nameof(mailMemoryProfileSubscriberTracker));
        }

        /// <summary>
        /// Runs the Sent Items learning workflow end to end.
        /// 
        /// Responsibilities
        /// - validate prerequisites and provider configuration
        /// - invoke the Sent Items analysis and transcript logging pipeline
        /// - persist the resulting profiles and learning metadata
        /// 
        /// Parameters
        /// - databasePath: path to the settings database
        /// - connectionSettings: provider configuration for the run
        /// - profileSettings: existing profile state and settings
        /// - messageRecords: rendered Sent Items messages
        /// - updateMode: full rebuild or incremental update
        /// - transcriptContext: transcript metadata for chunk entries
        /// - progress: optional callback surface for long-running work
        /// - cancellationToken: cooperative shutdown signal
        /// 
        /// Returns
        /// - populated learning result when the workflow completes, or null when the run is skipped
        /// </summary>
        public SentItemsLearningImportResult AnalyzeAndPersist(
            string databasePath,
            ConnectionSettings connectionSettings,
            ProfileSettings profileSettings,
            IReadOnlyList<string> messageRecords,
            SentItemsLearningUpdateMode updateMode,
            SentItemsLearningTranscriptContext transcriptContext,
            IProgress<SentItemsLearningsAnalysisProgress> progress,
            CancellationToken cancellationToken)
        {
            // All skip checks run before the gate is taken, so a skipped call returns null at once
            // instead of waiting behind another update.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                API.Logger?.Warn("Sent Items learning update skipped because the database path is not initialized.");
                return null;
            }

            if (profileSettings == null || !profileSettings.AnalyzeSentItemsToImproveStyle)
            {
                API.Logger?.Info("Sent Items learning update skipped because Sent Items analysis is disabled.");
                return null;
            }

            if (messageRecords == null || messageRecords.Count == 0)
            {
                API.Logger?.Info("Sent Items learning update skipped because no message records were supplied.");
                return null;
            }

            // An incremental run needs a baseline, so it returns null when both stored profiles
            // are blank. A FullRebuild goes ahead with empty profiles.
            if (updateMode == SentItemsLearningUpdateMode.Incremental &&
                string.IsNullOrWhiteSpace(profileSettings.WritingProfile) &&
                string.IsNullOrWhiteSpace(profileSettings.ExpertiseProfile))
            {
                API.Logger?.Info("Skipping incremental Sent Items learning because no existing writing or expertise profile is available yet. Use the Learnings rebuild first.");
                return null;
            }

            // A null connectionSettings falls back to the settings stored in the database at
            // databasePath.
            ConnectionSettings effectiveConnectionSettings = connectionSettings
                ?? ConnectionSettingsStore.Load(databasePath);
            ConnectionProvider effectiveProvider = effectiveConnectionSettings.CurrentProvider;
            // This is null for the local Codex provider, so whether that provider counts as
            // configured rests on IsConfigured and the model check below.
            string effectiveApiKey = ResolveProviderApiKey(effectiveConnectionSettings, effectiveProvider);
            string effectiveModel = effectiveConnectionSettings.GetModel(effectiveProvider);

            IConnectionProviderMetadata providerMetadata = ConnectionProviderMetadataResolver.Resolve(effectiveProvider);
            // The run needs both the provider's own configuration check to pass and a non-blank
            // model name.
            if (!providerMetadata.IsConfigured(effectiveConnectionSettings)
                || string.IsNullOrWhiteSpace(effectiveModel))
            {
                API.Logger?.Warn("Sent Items learning update skipped because the provider is not fully configured.");
                return null;
            }

            // Wait is outside the try. If the token is cancelled while waiting it throws
            // OperationCanceledException, and the finally never releases a permit that was not
            // taken.
            executionGate.Wait(cancellationToken);

            try
            {
                PromptBudgetPlan promptBudgetPlan = promptBudgetPlanner.CreatePlan(
                    effectiveConnectionSettings.GetAdvancedLimits(effectiveProvider));
                // The evidence budget per chunk is clamped to 4000–90000 tokens. For example, a
                // derived 2000 becomes 4000, 150000 becomes 90000, and 30000 passes unchanged.
                int maxEvidenceTokensPerChunk = Math.Max(
                    4000,
                    Math.Min(
                        90000,
                        SentItemsLearningDefaults.DetermineEvidenceBudgetTokens(
                            promptBudgetPlan.InputTokenBudget)));
                // The cl100k_base tokenizer is chosen only for OpenAI. Every other provider uses
                // the injected default estimator.
                PromptTokenEstimator tokenEstimator = effectiveProvider == ConnectionProvider.OpenAI
                    ? new PromptTokenEstimator("cl100k_base")
                    : defaultTokenEstimator;
                // The writing and expertise analyzers each get their own client instance from
                // CreateProviderTextClient. For API providers, both clients share the one
                // jsonTransport.
                SentItemsLearningsAnalyzer learningsAnalyzer = new SentItemsLearningsAnalyzer(
                    new SentItemsWritingProfileAnalyzer(
                        CreateProviderTextClient(effectiveProvider)),
                    new SentItemsExpertiseProfileAnalyzer(
                        CreateProviderTextClient(effectiveProvider)));
                // The async analysis is awaited with GetAwaiter().GetResult(), so its exceptions
                // surface unwrapped and the calling thread holds the gate until it ends.
                // MaxResponseTokens is clamped to 1024–4096, so a reserved output of 500 becomes
                // 1024 and 8000 becomes 4096.
                SentItemsLearningsAnalysisResult analysisResult = learningsAnalyzer.AnalyzeAsync(
                    new SentItemsLearningsAnalysisRequest
                    {
                        ApiKey = effectiveApiKey,
                        Model = effectiveModel,
                        ExistingWritingProfile = profileSettings.WritingProfile,
                        ExistingExpertiseProfile = profileSettings.ExpertiseProfile,
                        ExistingExpertisePromptContextText = TryGetLearningPromptContextText(profileSettings.Learnings, "expertise-profile/profile"),
                        MessageRecords = messageRecords,
                        MaxEvidenceTokensPerChunk = maxEvidenceTokensPerChunk,
                        MaxResponseTokens = Math.Max(
                            1024,
                            Math.Min(4096, promptBudgetPlan.ReservedOutputTokens)),
                        TokenEstimator = tokenEstimator,
                        Progress = progress,
                        ChunkCompleted = (SentItemsLearningChunkTelemetry telemetry) =>
                        {
                            // The callback runs once per completed chunk. It passes the total
                            // count of supplied records, not the chunk's own count, for the "of N"
                            // figures.
                            AppendTranscriptChunk(
                                transcriptContext,
                                updateMode,
                                effectiveProvider,
                                messageRecords.Count,
                                telemetry);
                        }
                    },
                    cancellationToken).GetAwaiter().GetResult();

                // Persisting happens inside the try, so the gate is still released if saving or
                // the refresh tracker throws.
                return PersistResult(
                    databasePath,
                    profileSettings,
                    effectiveProvider,
                    messageRecords.Count,
                    updateMode,
                    transcriptContext,
                    analysisResult);
            }
            finally
            {
                // Releases the single permit on every exit after a successful Wait, including
                // analysis and persistence exceptions.
                executionGate.Release();
            }
        }

        /// <summary>
        /// Returns null for null settings and for the local Codex provider, and the analysis
        /// request then carries that null as its ApiKey.
        /// </summary>
        private static string ResolveProviderApiKey(ConnectionSettings settings, ConnectionProvider provider)
        {
            if (settings == null || provider == ConnectionProvider.OpenAiCodexLocal)
            {
                return null;
            }

            return settings.GetApiKey(provider);
        }

        internal static string GetUnsupportedProviderFailureMessage(ConnectionProvider provider)
        {
            return null;
        }

        /// <summary>
        /// Decides whether to save by comparing stored and analyzed texts after NormalizeText with
        /// an ordinal comparison. A difference only in line-ending style or surrounding whitespace
        /// therefore does not count as a change.
        /// </summary>
        private SentItemsLearningImportResult PersistResult(
            string databasePath,
            ProfileSettings profileSettings,
            ConnectionProvider provider,
            int messageRecordCount,
            SentItemsLearningUpdateMode updateMode,
            SentItemsLearningTranscriptContext transcriptContext,
            SentItemsLearningsAnalysisResult analysisResult)
        {
            string currentWritingProfile = NormalizeText(profileSettings.WritingProfile);
            string currentExpertiseProfile = NormalizeText(profileSettings.ExpertiseProfile);
            // TryGetLearningPromptContextText already applies NormalizeText, so all six compared
            // values have the same form.
            string currentExpertisePromptContextText = TryGetLearningPromptContextText(
                profileSettings.Learnings,
                "expertise-profile/profile");
            string analyzedWritingProfile = NormalizeText(analysisResult.WritingProfile);
            string analyzedExpertiseProfile = NormalizeText(analysisResult.ExpertiseProfile);
            string analyzedExpertisePromptContextText = NormalizeText(analysisResult.ExpertisePromptContextText);
            bool writingProfileChanged =
                !string.Equals(currentWritingProfile, analyzedWritingProfile, StringComparison.Ordinal);
            bool expertiseProfileChanged =
                !string.Equals(currentExpertiseProfile, analyzedExpertiseProfile, StringComparison.Ordinal);
            bool expertisePromptContextTextChanged =
                !string.Equals(currentExpertisePromptContextText, analyzedExpertisePromptContextText, StringComparison.Ordinal);
            // FullRebuild saves even when all three texts are unchanged. An incremental run saves
            // only if at least one of them differs.
            bool shouldPersist = updateMode == SentItemsLearningUpdateMode.FullRebuild
                || writingProfileChanged
                || expertiseProfileChanged
                || expertisePromptContextTextChanged;

            DateTime analysisTimestampUtc = DateTime.UtcNow;
            // When nothing is saved, the previous stored timestamp is kept and returned, so the
            // reported value always matches what the database holds.
            string lastAnalysisUtc = shouldPersist
                ? analysisTimestampUtc.ToString("O", CultureInfo.InvariantCulture)
                : profileSettings.LastSentItemsAnalysisUtc;
            ProfileSettings persistedSettings = profileSettings;

            if (shouldPersist)
            {
                // Settings are reloaded from the database instead of saving the caller's object,
                // so stored fields outside the ones set below keep their current database values.
                // A missing record starts from a new ProfileSettings.
                ProfileSettings updatedSettings = ProfileSettingsStore.Load(databasePath) ?? new ProfileSettings();
                updatedSettings.AnalyzeSentItemsToImproveStyle = true;
                // The profile fields take the analyzed values as they are, including null, so a
                // blank analyzed profile clears the stored one.
                updatedSettings.WritingProfile = analyzedWritingProfile;
                updatedSettings.ExpertiseProfile = analyzedExpertiseProfile;
                // A blank analyzed prompt context text makes the upsert return early, leaving any
                // stored expertise learning text in place.
                UpsertLearningPromptContextText(
                    updatedSettings.Learnings,
                    "expertise-profile/profile",
                    analyzedExpertisePromptContextText);
                updatedSettings.LastSentItemsAnalysisUtc = lastAnalysisUtc;
                updatedSettings.SentItemsAnalysisProvider = provider.ToString();
                ProfileSettingsStore.Save(databasePath, updatedSettings);
                persistedSettings = updatedSettings;

                // Only a FullRebuild marks the initial import prompt as shown. An incremental save
                // does not.
                if (updateMode == SentItemsLearningUpdateMode.FullRebuild)
                {
                    SentItemsLearningImporter.MarkInitialImportPromptShown(databasePath);
                }
            }

            // Runs on every completed analysis, saved or not. It uses the reloaded settings after
            // a save and the caller's settings otherwise, with the time taken just before saving.
            mailMemoryProfileSubscriberTracker.MarkProfilesRefreshed(
                persistedSettings,
                analysisTimestampUtc);

            // The analyzed values are reported even when nothing was saved. ProcessedMessageCount
            // comes from the analyzer, not from the number of records supplied.
            return new SentItemsLearningImportResult
            {
                WritingProfile = analyzedWritingProfile,
                ExpertiseProfile = analyzedExpertiseProfile,
                ExpertisePromptContextText = analyzedExpertisePromptContextText,
                LastSentItemsAnalysisUtc = lastAnalysisUtc,
                SentItemsAnalysisProvider = provider.ToString(),
                ProcessedMessageCount = analysisResult.ProcessedMessageCount,
                WasPersisted = shouldPersist,
                WritingProfileChanged = writingProfileChanged,
                ExpertiseProfileChanged = expertiseProfileChanged,
                ExpertisePromptContextTextChanged = expertisePromptContextTextChanged
            };
        }

        /// <summary>
        /// A linear search skips null entries and matches Name case-insensitively against the
        /// trimmed learningName. The first match wins, and its text is normalized, so blank text
        /// reads as null. A null list, a blank name or no match returns null.
        /// </summary>
        private static string TryGetLearningPromptContextText(
            IReadOnlyList<LearningRecord> learnings,
            string learningName)
        {
            if (learnings == null || string.IsNullOrWhiteSpace(learningName))
            {
                return null;
            }

            for (int index = 0; index < learnings.Count; index++)
            {
                LearningRecord learning = learnings[index];
                if (learning == null)
                {
                    continue;
                }

                // Only the argument is trimmed, so a stored Name with surrounding spaces does not
                // match.
                if (string.Equals(learning.Name, learningName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return NormalizeText(learning.PromptContextText);
                }
            }

            return null;
        }

        /// <summary>
        /// Updates the first non-null record whose name matches case-insensitively, setting its
        /// trimmed text and the "sent_items_profile" source while leaving fields such as IsActive
        /// as they were. With no match it appends a new active record. A null list, blank name or
        /// blank text changes nothing.
        /// </summary>
        private static void UpsertLearningPromptContextText(
            List<LearningRecord> learnings,
            string learningName,
            string promptContextText)
        {
            if (learnings == null || string.IsNullOrWhiteSpace(learningName) || string.IsNullOrWhiteSpace(promptContextText))
            {
                return;
            }

            string normalizedLearningName = learningName.Trim();
            string normalizedPromptContextText = promptContextText.Trim();
            for (int index = 0; index < learnings.Count; index++)
            {
                LearningRecord learning = learnings[index];
                if (learning == null)
                {
                    continue;
                }

                if (!string.Equals(learning.Name, normalizedLearningName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                learning.PromptContextText = normalizedPromptContextText;
                learning.Source = "sent_items_profile";
                return;
            }

            // The catalog definition supplies display name, summary, scope and kind. Without one,
            // the name stands in for display and summary, with "profile" scope and "general" kind.
            BuiltInLearningDefinition definition = BuiltInLearningCatalog.GetDefinition(normalizedLearningName);
            learnings.Add(new LearningRecord
            {
                Name = normalizedLearningName,
                DisplayName = definition?.DisplayName ?? normalizedLearningName,
                SummaryText = definition?.SummaryText ?? normalizedLearningName,
                PromptContextText = normalizedPromptContextText,
                Source = "sent_items_profile",
                ScopeType = definition?.ScopeType ?? "profile",
                LearningKind = definition?.LearningKind ?? "general",
                IsActive = true
            });
        }

        /// <summary>
        /// Writes one hidden Tool row on the Learnings surface for a chunk. Every exception from
        /// building or appending the row is caught and logged, so transcript problems never abort
        /// the analysis.
        /// </summary>
        private void AppendTranscriptChunk(
            SentItemsLearningTranscriptContext transcriptContext,
            SentItemsLearningUpdateMode updateMode,
            ConnectionProvider provider,
            int messageRecordCount,
            SentItemsLearningChunkTelemetry telemetry)
        {
            // Null telemetry writes nothing and logs nothing.
            if (telemetry == null)
            {
                return;
            }

            try
            {
                // In PayloadJson, any mode other than FullRebuild is written as "incremental",
                // stepSuccess is always true, and totalMessageCount is the full record count.
                // Context fields go through NormalizeText, so a null context leaves them all null.
                transcriptEventRepository.Append(new TranscriptEventRecord
                {
                    EventKind = TranscriptEventKind.Tool,
                    Visibility = "Hidden",
                    SurfaceKind = TranscriptSurfaceKind.Learnings,
                    ItemIdentityKey = NormalizeText(transcriptContext?.ItemIdentityKey),
                    ItemEntryId = NormalizeText(transcriptContext?.ItemEntryId),
                    Subject = NormalizeText(transcriptContext?.Subject),
                    SenderDisplayName = NormalizeText(transcriptContext?.SenderDisplayName),
                    DisplayText = BuildStepDisplayText(
                        telemetry.StepKind,
                        telemetry.ProfileChanged,
                        telemetry.CurrentChunkIndex,
                        telemetry.TotalChunkCount),
                    ContentText = BuildStepContentText(
                        telemetry,
                        transcriptContext,
                        messageRecordCount),
                    OutlookContextJson = NormalizeText(transcriptContext?.OutlookContextJson),
                    PayloadJson = JsonSerialization.Serialize(new
                    {
                        kind = "sent_items_learning",
                        mode = updateMode == SentItemsLearningUpdateMode.FullRebuild
                            ? "full_rebuild"
                            : "incremental",
                        stepKind = telemetry.StepKind,
                        stepSuccess = true,
                        profileChanged = telemetry.ProfileChanged,
                        provider = provider.ToString(),
                        messagesProcessedAfter = telemetry.MessagesProcessedAfter,
                        messagesProcessedBefore = telemetry.MessagesProcessedBefore,
                        currentChunkIndex = telemetry.CurrentChunkIndex,
                        totalChunkCount = telemetry.TotalChunkCount,
                        chunkMessageCount = telemetry.ChunkMessageCount,
                        totalMessageCount = messageRecordCount
                    }),
                    PromptTokenCount = telemetry.PromptTokenCount,
                    CompletionTokenCount = telemetry.CompletionTokenCount,
                    TotalTokenCount = telemetry.TotalTokenCount
                });
            }
            catch (Exception exception)
            {
                // StepKind may be null here, hence the "<null>" placeholder in the log arguments.
                API.Logger?.Warn(
                    exception,
                    "Failed to append Sent Items learning transcript row for step '{0}', chunk {1} of {2}.",
                    telemetry.StepKind ?? "<null>",
                    telemetry.CurrentChunkIndex,
                    telemetry.TotalChunkCount);
            }
        }

        /// <summary>
        /// The local Codex provider uses a CLI client with no transport, and the other API
        /// providers share the injected jsonTransport. OpenAI and any value not listed fall through
        /// to the OpenAI Responses client.
        /// </summary>
        private IProviderTextClient CreateProviderTextClient(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAiCodexLocal:
                    return new CodexCliTextClient();

                case ConnectionProvider.Anthropic:
                    return new AnthropicMessagesClient(jsonTransport);

                case ConnectionProvider.Gemini:
                    return new GeminiGenerateContentClient(jsonTransport);

                case ConnectionProvider.Qwen:
                    return new QwenResponsesClient(jsonTransport);

                case ConnectionProvider.OpenAI:
                default:
                    return new OpenAiResponsesClient(jsonTransport);
            }
        }

        /// <summary>
        /// Example: "writing_profile", changed, chunk 2 of 5 gives "Sent Items learning updated the
        /// writing profile (chunk 2 of 5)." With totalChunkCount 0 the suffix is only ".".
        /// </summary>
        private static string BuildStepDisplayText(
            string stepKind,
            bool profileChanged,
            int currentChunkIndex,
            int totalChunkCount)
        {
            string stepLabel = GetStepLabel(stepKind);
            string chunkSuffix = totalChunkCount > 0
                ? " (chunk " + currentChunkIndex.ToString(CultureInfo.InvariantCulture)
                    + " of " + totalChunkCount.ToString(CultureInfo.InvariantCulture) + ")."
                : ".";
            if (!profileChanged)
            {
                return "Sent Items learning found no durable changes for the " + stepLabel + chunkSuffix;
            }

            return "Sent Items learning updated the " + stepLabel + chunkSuffix;
        }

        /// <summary>
        /// The display sentence comes first, then the chunk and running message counts, then the
        /// trimmed subject and sender when present, all joined with platform newlines. Null
        /// telemetry yields only the generic "learning profile" sentence plus any context lines.
        /// </summary>
        private static string BuildStepContentText(
            SentItemsLearningChunkTelemetry telemetry,
            SentItemsLearningTranscriptContext transcriptContext,
            int messageRecordCount)
        {
            List<string> lines = new List<string>();
            lines.Add(BuildStepDisplayText(
                telemetry?.StepKind,
                telemetry?.ProfileChanged == true,
                telemetry?.CurrentChunkIndex ?? 0,
                telemetry?.TotalChunkCount ?? 0));
            if (telemetry != null)
            {
                lines.Add("Chunk messages: " + telemetry.ChunkMessageCount.ToString(CultureInfo.InvariantCulture));
                // Example: 40 messages done after this chunk out of 120 supplied gives "Messages
                // processed so far: 40 of 120".
                lines.Add("Messages processed so far: " + telemetry.MessagesProcessedAfter.ToString(CultureInfo.InvariantCulture) + " of " + messageRecordCount.ToString(CultureInfo.InvariantCulture));
            }

            if (!string.IsNullOrWhiteSpace(transcriptContext?.Subject))
            {
                lines.Add("Subject: " + transcriptContext.Subject.Trim());
            }

            if (!string.IsNullOrWhiteSpace(transcriptContext?.SenderDisplayName))
            {
                lines.Add("Sender: " + transcriptContext.SenderDisplayName.Trim());
            }

            return string.Join(Environment.NewLine, lines.ToArray()).Trim();
        }

        /// <summary>
        /// Trims and lowercases with the invariant culture, so " Writing_Profile " maps to "writing
        /// profile". Null or unknown kinds fall back to "learning profile".
        /// </summary>
        private static string GetStepLabel(string stepKind)
        {
            string normalizedStepKind = (stepKind ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedStepKind == "writing_profile")
            {
                return "writing profile";
            }

            if (normalizedStepKind == "expertise_profile")
            {
                return "expertise profile";
            }

            return "learning profile";
        }

        /// <summary>
        /// Null or whitespace becomes null. Otherwise CRLF and lone CR become LF, the text is
        /// trimmed, and LF becomes Environment.NewLine. Example: "  a\r\nb\r  " becomes "a", a
        /// newline, then "b".
        /// </summary>
        private static string NormalizeText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Replace("\r\n", "\n").Replace('\r', '\n').Trim().Replace("\n", Environment.NewLine);
        }
    }
}
