/*
 * Learns from mail in up to two stages on a pool thread. The first captures recent Sent Items and
 * turns the formatted messages into stored profile analyses. The second goes through mail memory
 * rows in token-bounded chunks; for each chunk the configured model provider plans and then
 * applies knowledge updates. The mode and the profile settings decide which stages run. RunAsync
 * publishes Running, Completed, Canceled or Failed snapshots around the work. Both stages report
 * progress through one synchronous reporter, which forwards each update to the caller and
 * republishes the Running state. A database property holds the highest mail memory id already
 * turned into knowledge, so automatic runs read only newer rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;
using NLog;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Exception = System.Exception;

namespace Skipper.Agent.AddIn.Outlook
{
    internal static class SentItemsLearningDefaults
    {
        /// <summary>
        /// Evidence per analysis chunk: 60 % of the input budget, leaving room for the instructions
        /// and the existing profiles sent with every chunk. Callers clamp the result.
        /// </summary>
        public static int DetermineEvidenceBudgetTokens(int inputTokenBudget)
        {
            // Negative budgets count as zero, and the cast truncates: a budget of 10001 gives
            // 6000.6, returned as 6000.
            return (int)(Math.Max(0, inputTokenBudget) * 0.6);
        }
    }

    /// <summary>
    /// Runs a Sent Items import: stores recent sent mail in mail memory, refreshes the writing and
    /// expertise profiles from it, then learns mailbox knowledge from mail memory rows. State is
    /// published through API.SetSentItemsLearningImportState; cancellation comes through the token.
    /// </summary>
    internal sealed class SentItemsLearningImporter
    {
        /// <summary>
        /// Flag that records that the first-import prompt has been shown; this class writes it only
        /// through MarkInitialImportPromptShown.
        /// </summary>
        private const string InitialImportPromptShownProperty = "sent_items.initial_import_prompt_shown";
        /// <summary>
        /// Stored as an invariant-culture integer string. A missing or unparsable value reads as 0,
        /// so every row counts as unprocessed.
        /// </summary>
        private const string KnowledgeWatermarkProperty = "mail_memory.knowledge.last_processed_id";
        /// <summary>
        /// Body length limits passed to SentItemsAnalysisMessageFormatter for each message in the
        /// profile analysis.
        /// </summary>
        private const int AnalysisBodyCharacters = 6000;
        private const int AnalysisBodyTailCharacters = 1000;
        private readonly Logger logger;
        private readonly SentItemsLearningUpdateService updateService;
        private readonly MailMemoryCaptureService captureService;
        private readonly MailMemoryRepository mailMemoryRepository;
        private readonly LearningRepository learningRepository;
        private readonly IJsonApiTransport jsonTransport;

        public SentItemsLearningImporter(Application application, Logger logger)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            this.logger = logger;
            updateService = new SentItemsLearningUpdateService();
            // The capture service gets a factory, not a session, so a session is created through
            // the add-in only when capture needs one; with no add-in instance the factory returns
            // null.
            captureService = new MailMemoryCaptureService(() => Globals.ThisAddIn?.CreateRedemptionSession(), logger);
            mailMemoryRepository = new MailMemoryRepository();
            learningRepository = new LearningRepository();
            jsonTransport = new HttpJsonApiTransport();
        }

        public static void MarkInitialImportPromptShown(string databasePath)
        {
            PropertyStore.SetBoolean(databasePath, InitialImportPromptShownProperty, true);
        }

        public int CountPendingMailboxKnowledgeMessages()
        {
            // Counts the rows above the stored watermark, the same rows an automatic knowledge
            // pass would start from.
            return mailMemoryRepository.CountForKnowledgeProcessingAfterId(ReadKnowledgeWatermark());
        }

        public async Task<SentItemsLearningImportResult> RunAsync(
            ConnectionSettings connectionSettings,
            ProfileSettings profileSettings,
            SentItemsLearningImportMode mode,
            IProgress<SentItemsLearningImportProgress> progress,
            CancellationToken cancellationToken)
        {
            // ActionProgress calls this on the reporting thread. Each update reaches the caller's
            // progress, if any, and is republished as Running state carrying the latest update.
            var reporter = new ActionProgress<SentItemsLearningImportProgress>(update =>
            {
                progress?.Report(update);
                API.SetSentItemsLearningImportState(new SentItemsLearningImportStateSnapshot { StateKind = SentItemsLearningImportStateKind.Running, Mode = mode, Progress = update });
            });
            // Running is published before any work starts, so the state is visible before the
            // first progress report arrives.
            API.SetSentItemsLearningImportState(new SentItemsLearningImportStateSnapshot { StateKind = SentItemsLearningImportStateKind.Running, Mode = mode });
            logger?.Info("Starting Sent Items learning import. Mode={0}.", mode);
            try
            {
                // Task.Run moves capture and analysis off the calling thread. Missing settings are
                // loaded from the database inside the lambda, on the pool thread.
                SentItemsLearningImportResult result = await Task.Run(
                    () => RunCoreAsync(
                        connectionSettings ?? ConnectionSettingsStore.Load(API.DatabasePath),
                        profileSettings ?? ProfileSettingsStore.Load(API.DatabasePath),
                        mode,
                        reporter,
                        cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                API.SetSentItemsLearningImportState(new SentItemsLearningImportStateSnapshot { StateKind = SentItemsLearningImportStateKind.Completed, Mode = mode, Result = result });
                return result;
            }
            catch (OperationCanceledException)
            {
                logger?.Info("Sent Items learning import was canceled. Mode={0}.", mode);
                API.SetSentItemsLearningImportState(new SentItemsLearningImportStateSnapshot { StateKind = SentItemsLearningImportStateKind.Canceled, Mode = mode });
                throw;
            }
            catch (Exception exception)
            {
                logger?.Error(exception, "Sent Items learning import failed. Mode={0}.", mode);
                API.SetSentItemsLearningImportState(new SentItemsLearningImportStateSnapshot { StateKind = SentItemsLearningImportStateKind.Failed, Mode = mode, FailureMessage = exception.Message });
                throw;
            }
            finally
            {
                // Capture state is cleared whatever the outcome, because an exception during
                // capture skips the clear that follows capture in ImportSentItemsProfile.
                API.SetSentMailMemoryCaptureState(null);
            }
        }

        private async Task<SentItemsLearningImportResult> RunCoreAsync(
            ConnectionSettings connectionSettings,
            ProfileSettings profileSettings,
            SentItemsLearningImportMode mode,
            IProgress<SentItemsLearningImportProgress> progress,
            CancellationToken cancellationToken)
        {
            SentItemsLearningImportResult result = null;
            // The profile stage is skipped for a knowledge-only rebuild and when style analysis is
            // switched off.
            if (mode != SentItemsLearningImportMode.ManualMailboxKnowledgeRebuild && profileSettings.AnalyzeSentItemsToImproveStyle)
            {
                result = ImportSentItemsProfile(connectionSettings, profileSettings, mode, progress, cancellationToken);
            }

            // The knowledge stage runs in every mode except the profile-only rebuild. A manual
            // knowledge rebuild runs even when AnalyzeMailboxKnowledge is off, and only Automatic
            // maps to incremental learning.
            result = result ?? new SentItemsLearningImportResult();
            if (mode != SentItemsLearningImportMode.ManualSentItemsProfileRebuild
                && (profileSettings.AnalyzeMailboxKnowledge || mode == SentItemsLearningImportMode.ManualMailboxKnowledgeRebuild))
            {
                result.MailboxKnowledgeResult = await LearnMailboxKnowledgeAsync(
                    connectionSettings,
                    profileSettings,
                    mode == SentItemsLearningImportMode.Automatic ? MailMemoryKnowledgeLearningMode.AutomaticIncremental : MailMemoryKnowledgeLearningMode.ManualFullRebuild,
                    progress,
                    cancellationToken).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// An automatic run after an earlier analysis only reads mail sent since then and updates
        /// the profiles incrementally; every other run rebuilds them from the lookback window.
        /// </summary>
        private SentItemsLearningImportResult ImportSentItemsProfile(
            ConnectionSettings connectionSettings,
            ProfileSettings profileSettings,
            SentItemsLearningImportMode mode,
            IProgress<SentItemsLearningImportProgress> progress,
            CancellationToken cancellationToken)
        {
            DateTime lastAnalysisUtc = default(DateTime);
            // Incremental needs Automatic mode and a parseable last-analysis timestamp. The styles
            // treat a timestamp without an offset as UTC and return it in UTC.
            bool incremental = mode == SentItemsLearningImportMode.Automatic
                && DateTime.TryParse(profileSettings.LastSentItemsAnalysisUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastAnalysisUtc);
            // The lookback is at least one month: a setting of 0 or -3 reads mail from the last
            // month.
            DateTime sinceUtc = incremental ? lastAnalysisUtc : DateTime.UtcNow.AddMonths(-Math.Max(1, profileSettings.SentItemsLookbackMonths));
            IReadOnlyList<MailMemoryRecord> records = captureService.CaptureSentItems(
                sinceUtc,
                Math.Max(1, profileSettings.SentItemsMaxMessagesForAnalysis),
                (captured, total) => API.SetSentMailMemoryCaptureState(new MailMemoryCaptureStateSnapshot
                {
                    StateKind = MailMemoryCaptureStateKind.Running,
                    CapturedMessageCount = captured,
                    PendingMessageCount = total - captured,
                    ActiveFolderPath = "Sent Items"
                }),
                cancellationToken);
            // Cleared as soon as capture finishes, so the capture indicator does not stay on
            // during the longer analysis.
            API.SetSentMailMemoryCaptureState(null);
            logger?.Info("Captured {0} Sent Items messages for learning since {1:O}.", records.Count, sinceUtc);

            // Records with blank bodies are not analysed, but the oldest and newest dates below
            // still cover every captured record.
            List<string> messageRecords = records
                .Where(record => !string.IsNullOrWhiteSpace(record.Body))
                .Select(record => SentItemsAnalysisMessageFormatter.Format(
                    new SentItemsAnalysisMessage
                    {
                        From = record.Sender,
                        SentOn = new DateTimeOffset(DateTime.SpecifyKind(record.MessageDateUtc, DateTimeKind.Utc)),
                        To = record.Recipients,
                        Subject = record.Subject,
                        Body = record.Body
                    },
                    AnalysisBodyCharacters,
                    AnalysisBodyTailCharacters))
                .ToList();
            // Both stay null when nothing was captured, and the progress reports then carry no
            // date range.
            DateTime? oldest = records.Count == 0 ? (DateTime?)null : records.Min(record => record.MessageDateUtc);
            DateTime? newest = records.Count == 0 ? (DateTime?)null : records.Max(record => record.MessageDateUtc);
            return updateService.AnalyzeAndPersist(
                API.DatabasePath,
                connectionSettings,
                profileSettings,
                messageRecords,
                incremental ? SentItemsLearningUpdateMode.Incremental : SentItemsLearningUpdateMode.FullRebuild,
                null,
                new ActionProgress<SentItemsLearningsAnalysisProgress>(update => progress.Report(new SentItemsLearningImportProgress
                {
                    Source = SentItemsLearningImportProgressSource.SentItems,
                    CompletedMessageCount = update.CompletedMessageCount,
                    TotalMessageCount = update.TotalMessageCount,
                    CurrentChunkIndex = update.CurrentChunkIndex,
                    TotalChunkCount = update.TotalChunkCount,
                    CurrentChunkStartMessageIndex = update.CurrentChunkStartMessageIndex,
                    CurrentChunkEndMessageIndex = update.CurrentChunkEndMessageIndex,
                    OldestSelectedMessageUtc = oldest,
                    NewestSelectedMessageUtc = newest
                })),
                cancellationToken);
        }

        /// <summary>
        /// Reads mail memory rows above the knowledge watermark (all rows for a full rebuild),
        /// keeps the newest ones that fit the run token budget, and sends them in chunks through
        /// the plan and update passes, saving the returned learnings. Automatic runs go oldest
        /// first and move the watermark after each chunk; rebuilds go newest first.
        /// </summary>
        private async Task<MailMemoryKnowledgeLearningResult> LearnMailboxKnowledgeAsync(
            ConnectionSettings connectionSettings,
            ProfileSettings profileSettings,
            MailMemoryKnowledgeLearningMode learningMode,
            IProgress<SentItemsLearningImportProgress> progress,
            CancellationToken cancellationToken)
        {
            ConnectionProvider provider = connectionSettings.CurrentProvider;
            string model = connectionSettings.GetModel(provider);
            // An unconfigured provider or a missing model returns an empty result without reading
            // or moving the watermark.
            if (!ConnectionProviderMetadataResolver.Resolve(provider).IsConfigured(connectionSettings) || string.IsNullOrWhiteSpace(model))
            {
                logger?.Warn("Mailbox knowledge learning skipped because the provider is not fully configured.");
                return MailMemoryKnowledgeLearningResult.Empty();
            }

            bool automatic = learningMode == MailMemoryKnowledgeLearningMode.AutomaticIncremental;
            // A full rebuild starts from id 0, so every eligible row is read; the stored watermark
            // is replaced only at the end.
            long watermark = automatic ? ReadKnowledgeWatermark() : 0L;
            int available = mailMemoryRepository.CountForKnowledgeProcessingAfterId(watermark);
            var result = MailMemoryKnowledgeLearningResult.Empty(available);
            // A budget of 0 or less means no limit, because the check below applies only when the
            // budget is positive.
            result.MaxRunTokenBudget = Math.Max(0, profileSettings.MailMemoryKnowledgeTokenBudgetTokens);
            if (available == 0)
            {
                return result;
            }

            var estimator = new PromptTokenEstimator();
            var selected = new List<KeyValuePair<MailMemoryRecord, string>>();
            // A row that would overflow the budget is skipped and counted, and the loop goes on. A
            // later, smaller row can still fit: with a budget of 1000 and rows of 600, 500 and 300
            // tokens, the first and third are kept (900) and the second is skipped.
            foreach (MailMemoryRecord record in mailMemoryRepository.ListForKnowledgeProcessingAfterId(watermark, available))
            {
                string text = MailMemoryKnowledgeEmailFormatter.Format(new MailMemoryKnowledgeEmail
                {
                    MailMemoryId = record.MailMemoryId,
                    Origin = record.Origin,
                    FolderPath = record.FolderPath,
                    MessageDateUtc = record.MessageDateUtc,
                    Sender = record.Sender,
                    Recipients = record.Recipients,
                    Subject = record.Subject,
                    Body = record.Body
                });
                int tokens = estimator.EstimateTextTokens(text);
                if (result.MaxRunTokenBudget > 0 && result.EstimatedRunTokenCount + tokens > result.MaxRunTokenBudget)
                {
                    result.SkippedOldestMessageCount++;
                    continue;
                }

                result.EstimatedRunTokenCount += tokens;
                selected.Add(new KeyValuePair<MailMemoryRecord, string>(record, text));
            }

            // Automatic runs reverse the selection, so their chunks run in the opposite order to
            // the repository listing.
            if (automatic)
            {
                selected.Reverse();
            }

            // The chunk budget is 60 % of the planner's input budget, clamped to 4000–90000. An
            // input budget of 200000 gives 120000, capped to 90000; 5000 gives 3000, raised to
            // 4000.
            int chunkBudget = Math.Max(4000, Math.Min(90000, SentItemsLearningDefaults.DetermineEvidenceBudgetTokens(
                new PromptBudgetPlanner().CreatePlan(connectionSettings.GetAdvancedLimits(provider)).InputTokenBudget)));
            // Chunking estimates each row's tokens again, so it uses the same measure as the
            // budget selection.
            List<List<KeyValuePair<MailMemoryRecord, string>>> chunks = SplitIntoChunks(selected, chunkBudget, estimator);
            result.ChunkCount = chunks.Count;
            var analyzer = new MailMemoryKnowledgeAnalyzer(ProviderTextClientFactory.Create(provider, jsonTransport));
            MailMemoryKnowledgeProcessingMode processingMode = automatic
                ? MailMemoryKnowledgeProcessingMode.AutomaticIncrementalNewMail
                : MailMemoryKnowledgeProcessingMode.ManualFullRebuildNewestToOldest;
            string apiKey = connectionSettings.GetApiKey(provider);

            for (int chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
            {
                // Cancellation is checked only between chunks, so a chunk already in flight runs
                // to the end of its update and watermark write.
                cancellationToken.ThrowIfCancellationRequested();
                List<KeyValuePair<MailMemoryRecord, string>> chunk = chunks[chunkIndex];
                StructuredResponseResult<MailMemoryKnowledgePlanResponse> plan = await analyzer.PlanAsync(
                    new MailMemoryKnowledgePlanRequest
                    {
                        ApiKey = apiKey,
                        Model = model,
                        LearningCatalogText = LearningCatalogFormatter.Format(learningRepository.ListActive()),
                        MessageRecords = chunk.Select(pair => pair.Value).ToList(),
                        ProcessingMode = processingMode,
                        TokenEstimator = estimator
                    },
                    cancellationToken).ConfigureAwait(false);
                AddUsage(result, plan.AggregatePromptTokenCount, plan.AggregateCompletionTokenCount, plan.AggregateTotalTokenCount);
                if (!plan.IsSuccess)
                {
                    // A failed plan stops the whole run. In automatic mode the watermark stays at
                    // the last completed chunk, so this chunk is picked up again next time.
                    throw new InvalidOperationException(plan.ErrorMessage ?? "The mailbox knowledge planning reply was not usable.");
                }

                // A chunk counts as NoChange here or, after an update pass, at most once in
                // ApplyUpdateAsync, never in both places.
                if (plan.Value.Action == MailMemoryKnowledgePlanAction.NoChange)
                {
                    result.NoChangeChunkCount++;
                }
                else
                {
                    await ApplyUpdateAsync(analyzer, apiKey, model, processingMode, estimator, plan.Value, result, cancellationToken).ConfigureAwait(false);
                }

                result.ProcessedMessageCount += chunk.Count;
                foreach (KeyValuePair<MailMemoryRecord, string> pair in chunk)
                {
                    DateTime date = pair.Key.MessageDateUtc;
                    // The date range grows with each processed message, whatever the chunk order.
                    result.OldestProcessedMessageUtc = !result.OldestProcessedMessageUtc.HasValue || date < result.OldestProcessedMessageUtc ? date : result.OldestProcessedMessageUtc;
                    result.NewestProcessedMessageUtc = !result.NewestProcessedMessageUtc.HasValue || date > result.NewestProcessedMessageUtc ? date : result.NewestProcessedMessageUtc;
                }

                if (automatic)
                {
                    // Taking the maximum with the stored value keeps the watermark from moving
                    // backwards. The chunk's largest id is used because rows inside a chunk need
                    // not be in id order.
                    WriteKnowledgeWatermark(Math.Max(ReadKnowledgeWatermark(), chunk.Max(pair => pair.Key.MailMemoryId)));
                }

                // The total is the number of rows selected within the budget, not the number
                // available above the watermark.
                progress.Report(new SentItemsLearningImportProgress
                {
                    Source = SentItemsLearningImportProgressSource.MailboxKnowledge,
                    CompletedMessageCount = result.ProcessedMessageCount,
                    TotalMessageCount = selected.Count,
                    CurrentChunkIndex = chunkIndex + 1,
                    TotalChunkCount = chunks.Count,
                    CreatedLearningCount = result.CreatedLearningCount,
                    UpdatedLearningCount = result.UpdatedLearningCount,
                    OldestSelectedMessageUtc = result.OldestProcessedMessageUtc,
                    NewestSelectedMessageUtc = result.NewestProcessedMessageUtc
                });
            }

            // A rebuild writes the watermark only once every chunk has succeeded, using the
            // highest selected id; an aborted rebuild leaves the old value.
            if (!automatic && selected.Count > 0)
            {
                WriteKnowledgeWatermark(selected.Max(pair => pair.Key.MailMemoryId));
            }

            return result;
        }

        private async Task ApplyUpdateAsync(
            MailMemoryKnowledgeAnalyzer analyzer,
            string apiKey,
            string model,
            MailMemoryKnowledgeProcessingMode processingMode,
            PromptTokenEstimator estimator,
            MailMemoryKnowledgePlanResponse plan,
            MailMemoryKnowledgeLearningResult result,
            CancellationToken cancellationToken)
        {
            // Loads the learnings the plan asked to read, inactive ones included; names that match
            // no record are dropped quietly.
            List<MailMemoryKnowledgeLoadedLearning> loaded = (plan.ReadLearningNames ?? Array.Empty<string>())
                .Select(name => learningRepository.ReadByNameIncludingInactive(name))
                .Where(record => record != null)
                .Select(record => new MailMemoryKnowledgeLoadedLearning
                {
                    Name = record.Name,
                    DisplayName = record.DisplayName,
                    SummaryText = record.SummaryText,
                    PromptContextText = record.PromptContextText,
                    DetailText = record.DetailText
                })
                .ToList();
            StructuredResponseResult<MailMemoryKnowledgeUpdateResponse> update = await analyzer.UpdateAsync(
                new MailMemoryKnowledgeUpdateRequest
                {
                    ApiKey = apiKey,
                    Model = model,
                    EvidenceDigest = plan.EvidenceDigest,
                    LoadedLearnings = loaded,
                    ProcessingMode = processingMode,
                    TokenEstimator = estimator
                },
                cancellationToken).ConfigureAwait(false);
            AddUsage(result, update.AggregatePromptTokenCount, update.AggregateCompletionTokenCount, update.AggregateTotalTokenCount);
            if (!update.IsSuccess)
            {
                // A failed update stops the run in the same way as a failed plan, after its token
                // usage has been added.
                throw new InvalidOperationException(update.ErrorMessage ?? "The mailbox knowledge update reply was not usable.");
            }

            if (update.Value.Action == MailMemoryKnowledgeUpdateAction.NoChange)
            {
                result.NoChangeChunkCount++;
                return;
            }

            foreach (MailMemoryKnowledgeLearningUpsert upsert in update.Value.LearningUpserts ?? Array.Empty<MailMemoryKnowledgeLearningUpsert>())
            {
                // Upserts without a name or summary are skipped and count as neither created nor
                // updated.
                if (string.IsNullOrWhiteSpace(upsert?.Name) || string.IsNullOrWhiteSpace(upsert.SummaryText))
                {
                    continue;
                }

                // Existence is checked before the upsert so the counts can tell new learnings from
                // changed ones; an existing inactive learning counts as updated.
                bool exists = learningRepository.ReadByNameIncludingInactive(upsert.Name) != null;
                learningRepository.Upsert(new LearningRecord
                {
                    Name = upsert.Name,
                    DisplayName = upsert.DisplayName,
                    SummaryText = upsert.SummaryText,
                    PromptContextText = upsert.PromptContextText,
                    DetailText = upsert.DetailText,
                    Source = LearningSources.MailMemory
                });
                if (exists)
                {
                    result.UpdatedLearningCount++;
                }
                else
                {
                    result.CreatedLearningCount++;
                }
            }
        }

        /// <summary>
        /// Groups rows greedily in their given order. A new chunk starts when the next row would go
        /// over the budget, so a row bigger than the budget gets a chunk of its own. With a budget
        /// of 4000, rows of 3000, 2000 and 5000 tokens form three chunks, and no rows give no
        /// chunks.
        /// </summary>
        private static List<List<KeyValuePair<MailMemoryRecord, string>>> SplitIntoChunks(
            List<KeyValuePair<MailMemoryRecord, string>> rows,
            int chunkBudget,
            PromptTokenEstimator estimator)
        {
            var chunks = new List<List<KeyValuePair<MailMemoryRecord, string>>>();
            int chunkTokens = 0;
            foreach (KeyValuePair<MailMemoryRecord, string> row in rows)
            {
                int tokens = estimator.EstimateTextTokens(row.Value);
                if (chunks.Count == 0 || (chunkTokens + tokens > chunkBudget && chunks[chunks.Count - 1].Count > 0))
                {
                    chunks.Add(new List<KeyValuePair<MailMemoryRecord, string>>());
                    chunkTokens = 0;
                }

                chunks[chunks.Count - 1].Add(row);
                chunkTokens += tokens;
            }

            return chunks;
        }

        private static void AddUsage(MailMemoryKnowledgeLearningResult result, int? promptTokens, int? completionTokens, int? totalTokens)
        {
            result.PromptTokenCount = Sum(result.PromptTokenCount, promptTokens);
            result.CompletionTokenCount = Sum(result.CompletionTokenCount, completionTokens);
            result.TotalTokenCount = Sum(result.TotalTokenCount, totalTokens);
        }

        private static int? Sum(int? left, int? right)
        {
            // The sum is null only when both sides are null, so a provider that reports no usage
            // leaves the totals null; null plus 5 gives 5.
            return left.HasValue || right.HasValue ? left.GetValueOrDefault() + right.GetValueOrDefault() : (int?)null;
        }

        private static long ReadKnowledgeWatermark()
        {
            return long.TryParse(PropertyStore.GetString(API.DatabasePath, KnowledgeWatermarkProperty), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : 0L;
        }

        private static void WriteKnowledgeWatermark(long mailMemoryId)
        {
            PropertyStore.SetString(API.DatabasePath, KnowledgeWatermarkProperty, mailMemoryId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reports synchronously on the caller's thread, unlike Progress&lt;T&gt;.
        /// </summary>
        private sealed class ActionProgress<T> : IProgress<T>
        {
            private readonly Action<T> report;

            public ActionProgress(Action<T> report)
            {
                this.report = report;
            }

            public void Report(T value)
            {
                report(value);
            }
        }
    }
}
