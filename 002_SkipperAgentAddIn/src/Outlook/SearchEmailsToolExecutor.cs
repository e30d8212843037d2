/*
 * Runs the search_emails and show_email_search agent tools against the user's mail and returns
 * JSON text describing what happened. A call is parsed and validated into a SearchEmailsRequest. A
 * result-returning keyword search is answered from the local MailMemory cache whenever that table
 * has rows. Otherwise an optional natural-language query is first translated by the configured
 * model provider, with one retry that tells the model the previous error, and the request then
 * goes to one of three routes: a Redemption SQL query on a single folder,
 * ExecuteAdvancedSearchAsync on the UI thread, or Explorer.Search in the visible Outlook window.
 * Outlook COM objects are touched on the UI thread and released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ADODB;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Scripting;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Redemption;
using OlSortOrder = Microsoft.Office.Interop.Outlook.OlSortOrder;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal sealed partial class SearchEmailsToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// Parsed arguments for one tool call. ExecuteWithOptionalTranslationAsync later writes
        /// GeneratedQuery and TranslationExplanation onto this same instance, so the query builders
        /// called after it see the translated query.
        /// </summary>
        private sealed class SearchEmailsRequest
        {
            public string Text { get; set; }

            public string From { get; set; }

            public string SubjectContains { get; set; }

            public string NaturalLanguageQuery { get; set; }

            public bool? HasAttachments { get; set; }

            /// <summary>
            /// Holds the scope as returned by SearchEmailsScopeResolver in TryParseRequest; the
            /// code compares it only after passing it through NormalizeScope.
            /// </summary>
            public string Scope { get; set; }

            public string FolderPath { get; set; }

            /// <summary>
            /// True for search_emails and false for show_email_search. It selects the execution
            /// route and the JSON shape built by BuildOutputText.
            /// </summary>
            public bool ReturnResults { get; set; }

            /// <summary>
            /// When non-blank, BuildAdvancedSearchFilter and BuildExplorerQuery return it trimmed
            /// and ignore every structured field below.
            /// </summary>
            public string GeneratedQuery { get; set; }

            public string TranslationExplanation { get; set; }

            /// <summary>
            /// True when Text, From or SubjectContains is non-blank or HasAttachments is set;
            /// NaturalLanguageQuery does not count. For example, a request with only
            /// has_attachments=false gives true, and one with only natural_language_query gives
            /// false.
            /// </summary>
            public bool HasStructuredCriteria =>
                !(string.IsNullOrWhiteSpace(Text) && string.IsNullOrWhiteSpace(From) && string.IsNullOrWhiteSpace(SubjectContains)) ||
                HasAttachments.HasValue;
        }

        /// <summary>
        /// Mutable result shared by every execution path and read by BuildOutputText. Both lists
        /// are created in the constructor, so each path can add to them without null checks.
        /// </summary>
        private sealed class SearchEmailsExecutionResult
        {
            public SearchEmailsExecutionResult()
            {
                Matches = new List<SearchEmailMatch>();
                Notes = new List<string>();
            }

            public bool Success { get; set; }

            public string ResultSummary { get; set; }

            public string CriteriaSummary { get; set; }

            public string Query { get; set; }

            public string Scope { get; set; }

            public string EffectiveScope { get; set; }

            public bool DisplayedInOutlook { get; set; }

            /// <summary>
            /// In the Redemption and Outlook paths this counts every hit, including those beyond
            /// the returned cap; in the cache path it counts only the matches actually kept.
            /// </summary>
            public int MatchCount { get; set; }

            public int UnreadCount { get; set; }

            public List<SearchEmailMatch> Matches { get; }

            public List<string> Notes { get; }

            /// <summary>
            /// The three token counts stay null when no translation ran or no attempt reported
            /// usage.
            /// </summary>
            public int? PromptTokenCount { get; set; }

            public int? CompletionTokenCount { get; set; }

            public int? TotalTokenCount { get; set; }
        }

        private sealed class SearchEmailMatch
        {
            public string EntryId { get; set; }

            public string Subject { get; set; }

            public string SenderDisplayName { get; set; }

            public string ReceivedTime { get; set; }

            public string FolderPath { get; set; }

            public bool IsUnread { get; set; }
        }

        /// <summary>
        /// Filters handed to mailMemoryRepository.Search. ResolveMailMemorySearchScope fills it,
        /// and lists left null are passed to the repository as null.
        /// </summary>
        private sealed class MailMemorySearchScope
        {
            public string Origin { get; set; }

            public IReadOnlyList<string> StoreIds { get; set; }

            public IReadOnlyList<string> FolderIds { get; set; }

            public IReadOnlyList<string> FolderPaths { get; set; }

            public string EffectiveScope { get; set; }
        }

        /// <summary>
        /// Plain strings copied from a folder on the UI thread, so the thread-pool Redemption
        /// search can reopen the folder by EntryId without touching an Outlook folder object.
        /// </summary>
        private sealed class CurrentFolderSnapshot
        {
            public string EntryId { get; set; }

            public string FolderPath { get; set; }
        }

        private sealed class AdvancedSearchCompletion
        {
            public Outlook.Search Search { get; set; }

            public bool Completed { get; set; }

            public bool Stopped { get; set; }
        }

        /// <summary>
        /// Parsed translator reply. ParseTranslationResponse fills Query and Explanation, and
        /// TranslateNaturalLanguageQueryAsync copies the token counts in afterwards.
        /// </summary>
        private sealed class SearchQueryTranslation
        {
            public string Query { get; set; }

            public string Explanation { get; set; }

            public int? PromptTokenCount { get; set; }

            public int? CompletionTokenCount { get; set; }

            public int? TotalTokenCount { get; set; }
        }

        private static readonly TimeSpan AdvancedSearchTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Caps the Matches list in every path. The cache path asks the repository for up to 100
        /// rows when it also filters by attachments.
        /// </summary>
        private const int MaximumReturnedMatches = 25;
        /// <summary>
        /// Matches address-like tokens. The lookbehind and lookahead reject a match that is
        /// directly joined to a word character, dot, plus or hyphen, so no fragment of a longer
        /// token is taken.
        /// </summary>
        private static readonly Regex EmailRegex = new Regex(
            @"(?<![\w.+-])([A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,})(?![\w.+-])",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// BuildCurrentFolderSql repeats the subject, body, sender-name, sender-address and SMTP
        /// property URIs as literals, so a change here has to be repeated there.
        /// </summary>
        private const string DaslSubject = "http://schemas.microsoft.com/mapi/proptag/0x0037001F";
        private const string DaslBody = "http://schemas.microsoft.com/mapi/proptag/0x1000001F";
        private const string DaslSenderName = "http://schemas.microsoft.com/mapi/proptag/0x0C1A001F";
        private const string DaslSenderEmailAddress = "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F";
        private const string DaslSenderSmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
        /// <summary>
        /// Newest-first sorting tries the first field and falls back to the second.
        /// ReadCurrentFolderRecordset reads SecondaryNewestFirstSortField as a column name, so that
        /// column has to stay in the SELECT list.
        /// </summary>
        private const string PrimaryNewestFirstSortField = "LastModificationTime";
        private const string SecondaryNewestFirstSortField = "ReceivedTime";
        /// <summary>
        /// Both names are compared case-insensitively in ExecuteAsync, and
        /// BuildTranslationUserPrompt sends one of them to the translator.
        /// </summary>
        private const string ProgrammaticSearchToolName = "search_emails";
        private const string ShowSearchToolName = "show_email_search";

        private readonly PromptCatalog promptCatalog;
        private readonly IJsonApiTransport jsonTransport;
        private readonly MailMemoryRepository mailMemoryRepository;

        /// <summary>
        /// Builds the prompt catalog, HTTP transport and cache repository itself; the internal
        /// overloads let other callers supply them.
        /// </summary>
        public SearchEmailsToolExecutor()
            : this(new PromptCatalog(), new HttpJsonApiTransport(), new MailMemoryRepository())
        {
        }

        internal SearchEmailsToolExecutor(PromptCatalog promptCatalog, IJsonApiTransport jsonTransport)
            : this(promptCatalog, jsonTransport, new MailMemoryRepository())
        {
        }

        /// <summary>
        /// Every dependency is required, so a null one fails here with ArgumentNullException
        /// instead of failing on the first search.
        /// </summary>
        internal SearchEmailsToolExecutor(
            PromptCatalog promptCatalog,
            IJsonApiTransport jsonTransport,
            MailMemoryRepository mailMemoryRepository)
        {
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
            this.jsonTransport = jsonTransport ?? throw new ArgumentNullException(nameof(jsonTransport));
            this.mailMemoryRepository = mailMemoryRepository ?? throw new ArgumentNullException(nameof(mailMemoryRepository));
        }

        /// <summary>
        /// The tool name picks the mode, the arguments are validated, and then the cache gets the
        /// first chance to answer before Outlook is used. Cancellation propagates as an exception.
        /// Every other exception becomes a failure result instead of escaping to the agent loop.
        /// </summary>
        public async Task<AgentToolResult> ExecuteAsync(
            AgentToolCall toolCall,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            // Checked before the null check, so a cancelled token takes precedence even when
            // toolCall is null.
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            bool returnResults;
            // search_emails returns matches as data; show_email_search drives the Outlook window
            // and returns no match list.
            if (string.Equals(toolCall.Tool, ProgrammaticSearchToolName, StringComparison.OrdinalIgnoreCase))
            {
                returnResults = true;
            }
            else if (string.Equals(toolCall.Tool, ShowSearchToolName, StringComparison.OrdinalIgnoreCase))
            {
                returnResults = false;
            }
            else
            {
                return CreateFailure(
                    toolCall,
                    "Unsupported tool request.",
                    "This executor only supports search_emails and show_email_search.");
            }

            // Invalid arguments produce a failure result whose error text is the validation
            // message; nothing is thrown.
            if (!TryParseRequest(toolCall.Arguments, returnResults, toolCall.Tool, out SearchEmailsRequest request, out string validationMessage))
            {
                return CreateFailure(toolCall, "Email search request was invalid.", validationMessage);
            }

            API.Logger?.Info(
                "SearchEmails starting. CallId={0}, ReturnResults={1}, Scope={2}, FolderPath={3}, HasNaturalLanguageQuery={4}, Criteria={5}.",
                toolCall.CallId ?? string.Empty,
                request.ReturnResults,
                request.Scope ?? string.Empty,
                request.FolderPath ?? string.Empty,
                !string.IsNullOrWhiteSpace(request.NaturalLanguageQuery),
                DescribeCriteria(request));

            try
            {
                // A cache answer is returned as is. ExecuteMailMemorySearch never sets token
                // counts, so they are null on this path.
                if (TryExecuteMailMemorySearch(request, out SearchEmailsExecutionResult mailMemoryExecution))
                {
                    return new AgentToolResult
                    {
                        CallId = toolCall.CallId,
                        Tool = toolCall.Tool,
                        Success = mailMemoryExecution.Success,
                        ResultSummary = mailMemoryExecution.ResultSummary,
                        OutputText = BuildOutputText(request, mailMemoryExecution),
                        PromptTokenCount = mailMemoryExecution.PromptTokenCount,
                        CompletionTokenCount = mailMemoryExecution.CompletionTokenCount,
                        TotalTokenCount = mailMemoryExecution.TotalTokenCount
                    };
                }

                SearchEmailsExecutionResult execution = await ExecuteWithOptionalTranslationAsync(
                        request,
                        executionContext,
                        cancellationToken)
                    .ConfigureAwait(false);

                return new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = execution.Success,
                    ResultSummary = execution.ResultSummary,
                    OutputText = BuildOutputText(request, execution),
                    PromptTokenCount = execution.PromptTokenCount,
                    CompletionTokenCount = execution.CompletionTokenCount,
                    TotalTokenCount = execution.TotalTokenCount
                };
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation is not reported to the agent as a failed search.
                throw;
            }
            catch (Exception ex)
            {
                // Translator failures, an unconfigured provider, a missing folder and COM errors
                // all reach this point. They are logged, and ex.Message becomes both the summary
                // suffix and the error text.
                API.Logger?.Error(ex, "Outlook email search failed.");
                return CreateFailure(
                    toolCall,
                    "Email search failed: " + ex.Message,
                    ex.Message);
            }
        }

        /// <summary>
        /// The cache answers only when all three hold: the tool is search_emails, at least one
        /// keyword term exists, and CountAll is above zero. show_email_search always returns false
        /// because its results have to appear in the Outlook explorer.
        /// </summary>
        private bool TryExecuteMailMemorySearch(
            SearchEmailsRequest request,
            out SearchEmailsExecutionResult execution)
        {
            execution = null;
            if (request == null || !request.ReturnResults)
            {
                return false;
            }

            // A request with no keyword, such as has_attachments alone, goes to Outlook.
            if (string.IsNullOrWhiteSpace(BuildMailMemorySearchQuery(request)))
            {
                return false;
            }

            int mailMemoryCount = mailMemoryRepository.CountAll();
            // Otherwise the Outlook and Redemption paths run only when the cache table is empty.
            // A cache that is populated but stale still wins.
            if (mailMemoryCount <= 0)
            {
                API.Logger?.Info("SearchEmails using Outlook fallback because MailMemory is empty.");
                return false;
            }

            // The count read above is passed on so the output note records how many rows the table
            // held when the search began.
            execution = ExecuteMailMemorySearch(request, mailMemoryCount);
            return true;
        }

        /// <summary>
        /// Runs one keyword search over the cache table and converts its rows into matches. Scope
        /// filters come from ResolveMailMemorySearchScope, and has_attachments is applied to the
        /// returned rows, not in the repository query.
        /// </summary>
        private SearchEmailsExecutionResult ExecuteMailMemorySearch(
            SearchEmailsRequest request,
            int mailMemoryCount)
        {
            string query = BuildMailMemorySearchQuery(request);
            if (string.IsNullOrWhiteSpace(query))
            {
                // A request without a keyword is sent to Outlook before this point, so this is
                // not expected to be reached.
                throw new InvalidOperationException("The local mail-cache search requires text, from, subject_contains, or natural_language_query when the mail table is populated.");
            }

            MailMemorySearchScope scope = ResolveMailMemorySearchScope(request);
            // Because the attachment filter runs after retrieval, 100 rows are fetched so that
            // enough remain to fill 25 matches. Without the filter the repository limit equals the
            // cap.
            int limit = request.HasAttachments.HasValue ? 100 : MaximumReturnedMatches;
            IReadOnlyList<MailMemoryRecord> records = mailMemoryRepository.Search(
                query,
                scope.Origin,
                limit,
                null,
                null,
                scope.StoreIds,
                scope.FolderIds,
                scope.FolderPaths,
                "keyword");
            SearchEmailsExecutionResult execution = new SearchEmailsExecutionResult
            {
                Success = true,
                CriteriaSummary = DescribeCriteria(request),
                Query = query,
                Scope = request.Scope,
                EffectiveScope = scope.EffectiveScope
            };

            foreach (MailMemoryRecord record in records)
            {
                if (record == null)
                {
                    continue;
                }

                // Rows whose attachment flag differs from the requested value are dropped. For
                // example, with has_attachments=true, a row without attachments is skipped and not
                // counted.
                if (request.HasAttachments.HasValue && record.HasAttachments != request.HasAttachments.Value)
                {
                    continue;
                }

                // The cap is checked after filtering, so only kept rows count toward it. Here
                // MatchCount always equals Matches.Count and never exceeds 25.
                if (execution.Matches.Count >= MaximumReturnedMatches)
                {
                    break;
                }

                execution.MatchCount++;
                execution.Matches.Add(new SearchEmailMatch
                {
                    EntryId = record.EntryId,
                    Subject = record.Subject,
                    SenderDisplayName = record.Sender,
                    ReceivedTime = record.MessageDateUtc == default ? null : record.MessageDateUtc.ToString("O"),
                    FolderPath = record.FolderPath,
                    IsUnread = false
                });
            }

            execution.Notes.Add("Used the local MailMemory SQLite cache. Outlook/Redemption fallback is only used when the mail table is empty.");
            execution.Notes.Add("MailMemory row count at search start: " + mailMemoryCount + ".");
            execution.ResultSummary = execution.MatchCount == 1
                ? "Returned 1 matching local mail-cache email."
                : "Returned " + execution.MatchCount + " matching local mail-cache emails.";
            return execution;
        }

        /// <summary>
        /// Without a natural-language query the request runs directly. With one, there are up to
        /// two rounds: translate, store the query on the request, execute. If execution fails, the
        /// second translation prompt carries the error text. A failure inside
        /// TranslateNaturalLanguageQueryAsync is outside the try block, so it ends the search at
        /// once without a retry.
        /// </summary>
        private async Task<SearchEmailsExecutionResult> ExecuteWithOptionalTranslationAsync(
            SearchEmailsRequest request,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.NaturalLanguageQuery))
            {
                return await ExecuteCoreAsync(request, cancellationToken).ConfigureAwait(false);
            }

            string failureDetail = null;
            Exception lastFailure = null;
            int aggregatePromptTokenCount = 0;
            int aggregateCompletionTokenCount = 0;
            int aggregateTotalTokenCount = 0;
            bool hasAggregatePromptTokenCount = false;
            bool hasAggregateCompletionTokenCount = false;
            bool hasAggregateTotalTokenCount = false;

            for (int attempt = 1; attempt <= 2; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                SearchQueryTranslation translation = await TranslateNaturalLanguageQueryAsync(
                        request,
                        failureDetail,
                        executionContext,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Usage from every attempt is summed, including a first attempt whose query then
                // failed. For example, prompt tokens of 120 and then 140 are reported as 260.
                AccumulateUsage(translation?.PromptTokenCount, ref aggregatePromptTokenCount, ref hasAggregatePromptTokenCount);
                AccumulateUsage(translation?.CompletionTokenCount, ref aggregateCompletionTokenCount, ref hasAggregateCompletionTokenCount);
                AccumulateUsage(translation?.TotalTokenCount, ref aggregateTotalTokenCount, ref hasAggregateTotalTokenCount);

                // Overwrites the previous attempt's values, so ExecuteCoreAsync and the builders
                // it calls use this round's query.
                request.GeneratedQuery = translation?.Query;
                request.TranslationExplanation = translation?.Explanation;

                API.Logger?.Info(
                    "SearchEmails generated query. Attempt={0}, ReturnResults={1}, Scope={2}, FolderPath={3}, Query={4}, Explanation={5}.",
                    attempt,
                    request.ReturnResults,
                    request.Scope ?? string.Empty,
                    request.FolderPath ?? string.Empty,
                    request.GeneratedQuery ?? string.Empty,
                    request.TranslationExplanation ?? string.Empty);

                try
                {
                    SearchEmailsExecutionResult execution = await ExecuteCoreAsync(request, cancellationToken).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(request.TranslationExplanation))
                    {
                        execution.Notes.Add(request.TranslationExplanation.Trim());
                    }

                    // Structured fields were ignored because the builders use GeneratedQuery
                    // first; this note tells the caller so.
                    if (request.HasStructuredCriteria)
                    {
                        execution.Notes.Add("natural_language_query was used and the structured search criteria were ignored for this search.");
                    }

                    execution.PromptTokenCount = GetAggregateUsage(aggregatePromptTokenCount, hasAggregatePromptTokenCount);
                    execution.CompletionTokenCount = GetAggregateUsage(aggregateCompletionTokenCount, hasAggregateCompletionTokenCount);
                    execution.TotalTokenCount = GetAggregateUsage(aggregateTotalTokenCount, hasAggregateTotalTokenCount);
                    return execution;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // The message becomes previousFailure for the second prompt, built by
                    // BuildTranslationUserPrompt.
                    lastFailure = ex;
                    failureDetail = ex.Message;
                    API.Logger?.Warn(
                        ex,
                        "Generated Outlook search query failed on translation attempt {0}. Scope={1}, FolderPath={2}, Query={3}.",
                        attempt,
                        request.Scope ?? string.Empty,
                        request.FolderPath ?? string.Empty,
                        request.GeneratedQuery ?? string.Empty);

                    if (attempt >= 2)
                    {
                        break;
                    }
                }
            }

            // Reached only after the second attempt's execution failed. The inner exception is
            // that last error, and ExecuteAsync turns the outer message into a failure result.
            throw new InvalidOperationException("The generated Outlook search query could not be executed after retrying.", lastFailure);
        }

        /// <summary>
        /// Chooses one of three routes. An exact single-folder Redemption query is used when
        /// ShouldUseFolderRedemptionSearch allows it. Otherwise result-returning searches run
        /// ExecuteAdvancedSearchAsync through UiThreadTaskRunner, and show requests run
        /// ExecuteExplorerSearch synchronously on the UI thread.
        /// </summary>
        private async Task<SearchEmailsExecutionResult> ExecuteCoreAsync(
            SearchEmailsRequest request,
            CancellationToken cancellationToken)
        {
            if (ShouldUseFolderRedemptionSearch(request))
            {
                // The folder is resolved on the UI thread, and only its EntryId and path strings
                // are passed to the thread-pool work below.
                CurrentFolderSnapshot snapshot = API.InvokeOnUiThread(() => CaptureFolderSnapshot(request.FolderPath), "SearchEmails.CaptureCurrentFolder");
                // The token only stops the work from starting if it is already cancelled; once the
                // Redemption query has begun it runs to completion.
                return await Task.Run(() => ExecuteFolderRedemptionSearch(request, snapshot), cancellationToken).ConfigureAwait(false);
            }

            return request.ReturnResults
                ? await UiThreadTaskRunner.RunAsync(
                        () => ExecuteAdvancedSearchAsync(request, cancellationToken),
                        "SearchEmails.AdvancedSearch")
                    .ConfigureAwait(false)
                : API.InvokeOnUiThread(() => ExecuteExplorerSearch(request), "SearchEmails.ExplorerSearch");
        }

        /// <summary>
        /// Runs on the UI thread. It takes the active explorer, moves it to folder_path when one is
        /// given, starts Explorer.Search with the built query and mapped scope, and then tries to
        /// sort the view newest first. Explorer.Search returns nothing, so the result reports that
        /// the search was started and includes no matches.
        /// </summary>
        private static SearchEmailsExecutionResult ExecuteExplorerSearch(SearchEmailsRequest request)
        {
            Outlook.Application application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.Explorer explorer = null;
            Outlook.MAPIFolder targetFolder = null;

            try
            {
                explorer = application.ActiveExplorer();
                if (explorer == null)
                {
                    throw new InvalidOperationException("No active Outlook explorer is available.");
                }

                if (!string.IsNullOrWhiteSpace(request?.FolderPath))
                {
                    targetFolder = ResolveFolderPath(request.FolderPath);
                    // The folder is changed before searching, so the current-folder and subfolders
                    // scopes apply to the requested folder rather than to whatever the user had
                    // open.
                    explorer.CurrentFolder = targetFolder;
                }

                string query = BuildExplorerQuery(request);
                Outlook.OlSearchScope scope = MapExplorerScope(request.Scope);
                API.Logger?.Info(
                    "Executing Explorer.Search. Scope={0}, EffectiveScope={1}, FolderPath={2}, Query={3}.",
                    request?.Scope ?? string.Empty,
                    DescribeEffectiveExplorerScope(request, scope),
                    request?.FolderPath ?? string.Empty,
                    query ?? string.Empty);
                explorer.Search(query, scope);
                TryApplyExplorerNewestFirstSort(explorer);

                return new SearchEmailsExecutionResult
                {
                    Success = true,
                    CriteriaSummary = DescribeCriteria(request),
                    Query = query,
                    Scope = request.Scope,
                    EffectiveScope = DescribeEffectiveExplorerScope(request, scope),
                    DisplayedInOutlook = true,
                    ResultSummary = "Started an Outlook search in the active explorer."
                };
            }
            finally
            {
                ReleaseComObject(targetFolder);
                ReleaseComObject(explorer);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread with its own session from CreateRedemptionSession. It
        /// reopens the captured folder by EntryId, runs the SQL built by BuildCurrentFolderSql
        /// against the folder's MAPITable, and reads the rows. Each COM object is registered with
        /// the ComBuilder, and the builder is disposed when the using block ends.
        /// </summary>
        private static SearchEmailsExecutionResult ExecuteFolderRedemptionSearch(
            SearchEmailsRequest request,
            CurrentFolderSnapshot targetFolder)
        {
            if (targetFolder == null || string.IsNullOrWhiteSpace(targetFolder.EntryId))
            {
                throw new InvalidOperationException("The Outlook folder could not be captured for the search.");
            }

            using (ComBuilder builder = new ComBuilder())
            {
                // A new session is created for this thread; API.MainThreadRDOSession, which
                // GetFolderByPathWithRedemption uses, is not touched here.
                RDOSession session = Globals.ThisAddIn?.CreateRedemptionSession().WithComCleanup(builder);
                if (session == null)
                {
                    throw new InvalidOperationException("Redemption is not available for the current-folder search.");
                }

                RDOFolder folder = session.GetFolderFromID(targetFolder.EntryId)
                    ?.WithComCleanup(builder);
                if (folder == null)
                {
                    throw new InvalidOperationException("The Outlook folder could not be resolved through Redemption.");
                }

                RDOItems items = folder.Items?.WithComCleanup(builder);
                MAPITable mapiTable = items == null
                    ? null
                    : items.MAPITable?.WithComCleanup(builder);
                if (mapiTable == null)
                {
                    throw new InvalidOperationException("The current Outlook folder does not expose a Redemption table.");
                }

                string sql = BuildCurrentFolderSql(request);
                // The "as" cast gives null when ExecSQL returns something other than a recordset,
                // and ReadCurrentFolderRecordset then returns at once, leaving zero matches.
                ADODB._Recordset recordset = builder.Add(mapiTable.ExecSQL(sql) as ADODB._Recordset);
                SearchEmailsExecutionResult execution = new SearchEmailsExecutionResult
                {
                    Success = true,
                    CriteriaSummary = DescribeCriteria(request),
                    Query = sql,
                    Scope = request.Scope,
                    EffectiveScope = QuoteFolderPath(targetFolder.FolderPath)
                };

                ReadCurrentFolderRecordset(recordset, execution);
                execution.Notes.Add("Used Redemption folder SQL for an exact folder search.");
                execution.ResultSummary = execution.MatchCount == 1
                    ? "Found 1 matching Outlook email."
                    : "Found " + execution.MatchCount + " matching Outlook emails.";
                return execution;
            }
        }

        /// <summary>
        /// Turns a normalized scope into a quoted folder path plus a subfolder flag. current_store
        /// uses the root folder with subfolders. Any other value throws, so all_folders and
        /// all_outlook_items are rejected on this path. A path that cannot be read comes back null
        /// from SafeGet, and QuoteFolderPath then throws.
        /// </summary>
        private static void BuildAdvancedSearchScope(
            string scope,
            Outlook.MAPIFolder currentFolder,
            Outlook.MAPIFolder rootFolder,
            out string scopeText,
            out bool searchSubfolders)
        {
            switch (NormalizeScope(scope))
            {
                case "current_folder":
                    scopeText = QuoteFolderPath(SafeGet(() => currentFolder.FolderPath));
                    searchSubfolders = false;
                    break;

                case "subfolders":
                    scopeText = QuoteFolderPath(SafeGet(() => currentFolder.FolderPath));
                    searchSubfolders = true;
                    break;

                case "current_store":
                    scopeText = QuoteFolderPath(SafeGet(() => rootFolder.FolderPath));
                    searchSubfolders = true;
                    break;

                default:
                    throw new InvalidOperationException("The programmatic search_emails tool only supports scope values of current_folder, subfolders, or current_store.");
            }
        }

        /// <summary>
        /// Returns the translated query when one exists. Otherwise each supplied criterion becomes
        /// a DASL clause and the clauses are joined with AND. For example, Text "budget" with
        /// has_attachments=true gives a subject/body/sender-name OR group for "budget", AND the
        /// hasattachment = true clause.
        /// </summary>
        private static string BuildAdvancedSearchFilter(
            SearchEmailsRequest request,
            Outlook.Store store)
        {
            if (!string.IsNullOrWhiteSpace(request?.GeneratedQuery))
            {
                return request.GeneratedQuery.Trim();
            }

            List<string> clauses = new List<string>();
            // If IsInstantSearchEnabled cannot be read, SafeGet yields false and substring "like"
            // clauses are used instead of ci_phrasematch.
            bool useInstantSearch = SafeGet(() => store.IsInstantSearchEnabled);

            if (!string.IsNullOrWhiteSpace(request.Text))
            {
                string value = request.Text.Trim();
                clauses.Add("(" + BuildTextMatchClause(DaslSubject, value, useInstantSearch) +
                            " OR " + BuildTextMatchClause(DaslBody, value, useInstantSearch) +
                            " OR " + BuildTextMatchClause(DaslSenderName, value, useInstantSearch) + ")");
            }

            if (!string.IsNullOrWhiteSpace(request.From))
            {
                List<string> senderClauses = new List<string>();
                foreach (string variant in ExpandSenderSearchVariants(request.From))
                {
                    AddSenderDaslClauses(senderClauses, variant, useInstantSearch);
                }

                // A single sender clause is added bare. Several are wrapped in one parenthesized
                // OR group so the outer AND joins them as a unit.
                if (senderClauses.Count == 1)
                {
                    clauses.Add(senderClauses[0]);
                }
                else if (senderClauses.Count > 1)
                {
                    clauses.Add("(" + string.Join(" OR ", senderClauses) + ")");
                }
            }

            if (!string.IsNullOrWhiteSpace(request.SubjectContains))
            {
                clauses.Add(BuildTextMatchClause(DaslSubject, request.SubjectContains.Trim(), useInstantSearch));
            }

            if (request.HasAttachments.HasValue)
            {
                clauses.Add("\"urn:schemas:httpmail:hasattachment\" = " + (request.HasAttachments.Value ? "true" : "false"));
            }

            // Keeps an empty filter string from being returned when no criterion produced a
            // clause.
            if (clauses.Count == 0)
            {
                throw new InvalidOperationException("The email search request did not contain any searchable criteria.");
            }

            return string.Join(" AND ", clauses);
        }

        /// <summary>
        /// Builds Redemption SQL for one folder. Rows are limited to message classes beginning with
        /// IPM.Note, text and subject use LIKE substring matches, and sender variants use exact
        /// equality. An input made of a display name plus an angle-bracketed address gives three
        /// OR-ed sender clauses: the whole input and the display name as name clauses, and the
        /// address as an address clause. Results are ordered by the two newest-first fields, both
        /// descending.
        /// </summary>
        private static string BuildCurrentFolderSql(SearchEmailsRequest request)
        {
            List<string> clauses = new List<string>
            {
                "(MessageClass LIKE 'IPM.Note%')"
            };

            if (!string.IsNullOrWhiteSpace(request.Text))
            {
                string value = EscapeSqlValue(request.Text.Trim());
                // These are the same property URIs as DaslSubject, DaslBody and DaslSenderName,
                // written out here.
                clauses.Add("(\"http://schemas.microsoft.com/mapi/proptag/0x0037001F\" LIKE '%" + value + "%'" +
                            " OR \"http://schemas.microsoft.com/mapi/proptag/0x1000001F\" LIKE '%" + value + "%'" +
                            " OR \"http://schemas.microsoft.com/mapi/proptag/0x0C1A001F\" LIKE '%" + value + "%')");
            }

            if (!string.IsNullOrWhiteSpace(request.From))
            {
                List<string> senderClauses = new List<string>();
                foreach (string variant in ExpandSenderSearchVariants(request.From))
                {
                    if (IsEmailAddress(variant))
                    {
                        string value = EscapeSqlValue(variant);
                        senderClauses.Add("(\"http://schemas.microsoft.com/mapi/proptag/0x0C1F001F\" = '" + value + "'" +
                                          " OR \"http://schemas.microsoft.com/mapi/proptag/0x5D01001F\" = '" + value + "')");
                    }
                    else
                    {
                        senderClauses.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0C1A001F\" = '" + EscapeSqlValue(variant) + "'");
                    }
                }

                if (senderClauses.Count == 1)
                {
                    clauses.Add(senderClauses[0]);
                }
                else if (senderClauses.Count > 1)
                {
                    clauses.Add("(" + string.Join(" OR ", senderClauses) + ")");
                }
            }

            if (!string.IsNullOrWhiteSpace(request.SubjectContains))
            {
                clauses.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0037001F\" LIKE '%" + EscapeSqlValue(request.SubjectContains.Trim()) + "%'");
            }

            if (request.HasAttachments.HasValue)
            {
                clauses.Add("HasAttachment = " + (request.HasAttachments.Value ? "true" : "false"));
            }

            // The SELECT list has to include every column ReadCurrentFolderRecordset reads:
            // EntryID, Subject, SenderName, ReceivedTime and UnRead.
            return "SELECT EntryID, Subject, SenderName, ReceivedTime, UnRead FROM Folder WHERE " +
                string.Join(" AND ", clauses) +
                " ORDER BY " + PrimaryNewestFirstSortField + " DESC, " + SecondaryNewestFirstSortField + " DESC";
        }

        /// <summary>
        /// With instant search it produces a ci_phrasematch clause; otherwise a like clause with %
        /// on both sides. For example, the value Q'4 without instant search becomes like '%Q''4%'
        /// on the given property.
        /// </summary>
        private static string BuildTextMatchClause(string propertyUri, string value, bool useInstantSearch)
        {
            string escaped = EscapeDaslValue(value);
            return useInstantSearch
                ? "\"" + propertyUri + "\" ci_phrasematch '" + escaped + "'"
                : "\"" + propertyUri + "\" like '%" + escaped + "%'";
        }

        /// <summary>
        /// An address variant is matched against both the sender-address and SMTP properties; any
        /// other variant is matched against the sender name. Unlike the SQL path, these are phrase
        /// or substring matches, not equality.
        /// </summary>
        private static void AddSenderDaslClauses(List<string> senderClauses, string variant, bool useInstantSearch)
        {
            if (senderClauses == null || string.IsNullOrWhiteSpace(variant))
            {
                return;
            }

            if (IsEmailAddress(variant))
            {
                senderClauses.Add(BuildTextMatchClause(DaslSenderEmailAddress, variant, useInstantSearch));
                senderClauses.Add(BuildTextMatchClause(DaslSenderSmtpAddress, variant, useInstantSearch));
                return;
            }

            senderClauses.Add(BuildTextMatchClause(DaslSenderName, variant, useInstantSearch));
        }

        /// <summary>
        /// Builds Outlook instant-search keyword syntax unless a translated query exists. For
        /// example, Text "budget" and From "Finance Team" give about:"budget" AND from:"Finance
        /// Team", and has_attachments adds hasattachment:yes or hasattachment:no.
        /// </summary>
        private static string BuildExplorerQuery(SearchEmailsRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request?.GeneratedQuery))
            {
                return request.GeneratedQuery.Trim();
            }

            List<string> clauses = new List<string>();

            if (!string.IsNullOrWhiteSpace(request.Text))
            {
                clauses.Add("about:" + QuoteExplorerValue(request.Text.Trim()));
            }

            if (!string.IsNullOrWhiteSpace(request.From))
            {
                List<string> senderClauses = new List<string>();
                foreach (string variant in ExpandSenderSearchVariants(request.From))
                {
                    senderClauses.Add("from:" + QuoteExplorerValue(variant));
                }

                if (senderClauses.Count == 1)
                {
                    clauses.Add(senderClauses[0]);
                }
                else if (senderClauses.Count > 1)
                {
                    clauses.Add("(" + string.Join(" OR ", senderClauses) + ")");
                }
            }

            if (!string.IsNullOrWhiteSpace(request.SubjectContains))
            {
                clauses.Add("subject:" + QuoteExplorerValue(request.SubjectContains.Trim()));
            }

            if (request.HasAttachments.HasValue)
            {
                clauses.Add("hasattachment:" + (request.HasAttachments.Value ? "yes" : "no"));
            }

            if (clauses.Count == 0)
            {
                throw new InvalidOperationException("The email search request did not contain any searchable criteria.");
            }

            return string.Join(" AND ", clauses);
        }

        /// <summary>
        /// Blank or unrecognized scopes fall back to the current folder. This mapping also accepts
        /// all_folders and all_outlook_items, which BuildAdvancedSearchScope rejects.
        /// </summary>
        private static Outlook.OlSearchScope MapExplorerScope(string scope)
        {
            switch (NormalizeScope(scope))
            {
                case "current_folder":
                    return Outlook.OlSearchScope.olSearchScopeCurrentFolder;
                case "subfolders":
                    return Outlook.OlSearchScope.olSearchScopeSubfolders;
                case "current_store":
                    return Outlook.OlSearchScope.olSearchScopeCurrentStore;
                case "all_folders":
                    return Outlook.OlSearchScope.olSearchScopeAllFolders;
                case "all_outlook_items":
                    return Outlook.OlSearchScope.olSearchScopeAllOutlookItems;
                default:
                    return Outlook.OlSearchScope.olSearchScopeCurrentFolder;
            }
        }

        /// <summary>
        /// Sorts the Results newest first, sets MatchCount to Results.Count, which also counts
        /// non-mail rows, and then reads rows in order. Non-mail rows are skipped. The loop returns
        /// when a mail row is met after 25 matches are held, counting that row's unread flag first,
        /// so UnreadCount covers only the rows read up to that point.
        /// </summary>
        private static void EnumerateMatches(Outlook.Search search, SearchEmailsExecutionResult execution)
        {
            if (execution == null)
            {
                return;
            }

            Outlook.Results results = null;
            try
            {
                results = search?.Results;
                if (results == null)
                {
                    return;
                }

                TrySortResultsNewestFirst(results);

                int count = results.Count;
                execution.MatchCount = count;

                // Outlook collections are 1-based, so the loop runs from 1 through Count.
                for (int row = 1; row <= count; row++)
                {
                    object item = null;
                    try
                    {
                        item = results[row];
                        if (!(item is Outlook.MailItem mailItem))
                        {
                            continue;
                        }

                        Outlook.MAPIFolder parentFolder = null;
                        try
                        {
                            // Parent is null when it is not a MAPIFolder or cannot be read, and
                            // the match's FolderPath is then null as well.
                            parentFolder = SafeGet<Outlook.MAPIFolder>(() => mailItem.Parent as Outlook.MAPIFolder);

                            bool isUnread = SafeGet(() => mailItem.UnRead);
                            if (isUnread)
                            {
                                execution.UnreadCount++;
                            }

                            if (execution.Matches.Count >= MaximumReturnedMatches)
                            {
                                return;
                            }

                            // If the read fails, SafeGet gives default(DateTime), and
                            // OutlookDateTimeValue.IsValid decides whether a time is written or
                            // null.
                            DateTime receivedTime = SafeGet(() => mailItem.ReceivedTime);

                            execution.Matches.Add(new SearchEmailMatch
                            {
                                EntryId = SafeGet(() => mailItem.EntryID),
                                Subject = SafeGet(() => mailItem.Subject),
                                SenderDisplayName = SafeGet(() => mailItem.SenderName),
                                ReceivedTime = OutlookDateTimeValue.IsValid(receivedTime)
                                    ? receivedTime.ToString("O")
                                    : null,
                                FolderPath = SafeGet(() => parentFolder?.FolderPath),
                                IsUnread = isUnread
                            });
                        }
                        finally
                        {
                            ReleaseComObject(parentFolder);
                        }
                    }
                    finally
                    {
                        if (!(item is Outlook.MailItem))
                        {
                            ReleaseComObject(item);
                        }
                    }
                }
            }
            finally
            {
                ReleaseComObject(results);
            }
        }

        /// <summary>
        /// Sorts descending on the primary field. If that throws, it tries the secondary field, and
        /// a failure there is ignored too, so unsorted results are still read.
        /// </summary>
        private static void TrySortResultsNewestFirst(Outlook.Results results)
        {
            if (results == null)
            {
                return;
            }

            try
            {
                results.Sort("[" + PrimaryNewestFirstSortField + "]", true);
                return;
            }
            catch
            {
            }

            try
            {
                results.Sort("[" + SecondaryNewestFirstSortField + "]", true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// An exception from the primary field triggers one try with the secondary field. A second
        /// failure is swallowed so that a search already shown in the explorer is not reported as
        /// failed.
        /// </summary>
        private static void TryApplyExplorerNewestFirstSort(Outlook.Explorer explorer)
        {
            if (explorer == null)
            {
                return;
            }

            try
            {
                TryApplyExplorerNewestFirstSort(explorer, PrimaryNewestFirstSortField);
            }
            catch
            {
                try
                {
                    TryApplyExplorerNewestFirstSort(explorer, SecondaryNewestFirstSortField);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Only table views expose sort fields; any other view is left unchanged. RemoveAll clears
        /// the existing sort keys, so the given field, descending, becomes the only key, and Apply
        /// commits the change to the view.
        /// </summary>
        private static void TryApplyExplorerNewestFirstSort(Outlook.Explorer explorer, string fieldName)
        {
            if (!(explorer?.CurrentView is Outlook._TableView tableView))
            {
                return;
            }

            Outlook._OrderFields sortFields = null;
            try
            {
                sortFields = tableView.SortFields;
                if (sortFields == null)
                {
                    return;
                }

                sortFields.RemoveAll();
                sortFields.Add(fieldName, OlSortOrder.olDescending);
                tableView.Apply();
            }
            finally
            {
                ReleaseComObject(sortFields);
            }
        }

        /// <summary>
        /// Produces the readable criteria text used in logs and output, such as text="budget",
        /// has_attachments=true. natural_language_query is never included, and a request with
        /// nothing listed gives "search criteria".
        /// </summary>
        private static string DescribeCriteria(SearchEmailsRequest request)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(request.Text))
            {
                parts.Add("text=\"" + request.Text.Trim() + "\"");
            }

            if (!string.IsNullOrWhiteSpace(request.From))
            {
                parts.Add("from=\"" + request.From.Trim() + "\"");
            }

            if (!string.IsNullOrWhiteSpace(request.FolderPath))
            {
                parts.Add("folder_path=\"" + request.FolderPath.Trim() + "\"");
            }

            if (!string.IsNullOrWhiteSpace(request.SubjectContains))
            {
                parts.Add("subject_contains=\"" + request.SubjectContains.Trim() + "\"");
            }

            if (request.HasAttachments.HasValue)
            {
                parts.Add("has_attachments=" + (request.HasAttachments.Value ? "true" : "false"));
            }

            return parts.Count == 0 ? "search criteria" : string.Join(", ", parts);
        }

        /// <summary>
        /// Scope and folder_path go through SearchEmailsScopeResolver first, and then the request
        /// is built from the raw arguments. The out request is assigned even when validation fails,
        /// but ExecuteAsync ignores it in that case.
        /// </summary>
        private static bool TryParseRequest(
            JObject arguments,
            bool returnResults,
            string toolName,
            out SearchEmailsRequest request,
            out string validationMessage)
        {
            request = null;
            validationMessage = null;

            SearchEmailsScopeSelection scopeSelection = SearchEmailsScopeResolver.Resolve(
                GetString(arguments, "scope"),
                GetString(arguments, "folder_path"));

            request = new SearchEmailsRequest
            {
                Text = GetString(arguments, "text"),
                From = GetString(arguments, "from"),
                SubjectContains = GetString(arguments, "subject_contains"),
                NaturalLanguageQuery = GetString(arguments, "natural_language_query"),
                Scope = scopeSelection.Scope,
                FolderPath = scopeSelection.FolderPath,
                ReturnResults = returnResults,
                HasAttachments = TryGetNullableBoolean(arguments?["has_attachments"])
            };

            // At least one criterion is needed. For example, arguments holding only a scope fail,
            // and the message names the tool that was called.
            bool hasCriteria = !string.IsNullOrWhiteSpace(request.NaturalLanguageQuery) ||
                               !string.IsNullOrWhiteSpace(request.Text) ||
                               !string.IsNullOrWhiteSpace(request.From) ||
                               !string.IsNullOrWhiteSpace(request.SubjectContains) ||
                               request.HasAttachments.HasValue;
            if (!hasCriteria)
            {
                validationMessage = "The " + (string.IsNullOrWhiteSpace(toolName) ? "email search" : toolName.Trim()) + " tool requires at least one search criterion such as text, from, subject_contains, has_attachments, or natural_language_query.";
                return false;
            }

            // A folder path is accepted only with a scope that
            // SearchEmailsScopeResolver.SupportsFolderPath allows.
            if (!string.IsNullOrWhiteSpace(request.FolderPath) && !SearchEmailsScopeResolver.SupportsFolderPath(request.Scope))
            {
                validationMessage = "When folder_path is specified, scope must be current_folder or subfolders.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads provider settings from the database on every call and throws when the provider is
        /// not configured. It then sends one user message to the model and expects a JSON reply
        /// with a query. A missing or blank query throws, and because this runs outside the retry
        /// loop's try block, that ends the search.
        /// </summary>
        private async Task<SearchQueryTranslation> TranslateNaturalLanguageQueryAsync(
            SearchEmailsRequest request,
            string previousFailure,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            ConnectionSettings settings = ConnectionSettingsStore.Load(API.DatabasePath);
            ConnectionProvider provider = settings.CurrentProvider;
            string apiKey = settings.GetApiKey(provider);
            string model = settings.GetModel(provider);
            IConnectionProviderMetadata providerMetadata = ConnectionProviderMetadataResolver.Resolve(provider);

            if (!providerMetadata.IsConfigured(settings))
            {
                throw new InvalidOperationException("The current provider must be configured to translate natural_language_query into an Outlook search query.");
            }

            // A translated query for search_emails goes on to the DASL filter of the advanced
            // search, while show_email_search uses Explorer.Search keyword syntax. The syntax name
            // tells the translator which of the two to produce.
            string syntaxName = request.ReturnResults ? "dasl" : "instant_search";
            string systemPrompt = promptCatalog.GetSearchQueryTranslatorPrompt().Trim() + "\r\n\r\n" + "Target Syntax: " + syntaxName;

            string prompt = BuildTranslationUserPrompt(request, previousFailure);
            StructuredResponseClient client = new StructuredResponseClient(ProviderTextClientFactory.Create(provider, jsonTransport));
            StructuredResponseResult<SearchQueryTranslation> result = await client.SendAndParseAsync(
                    apiKey,
                    new StructuredResponseRequest
                    {
                        Model = model,
                        SystemPrompt = systemPrompt,
                        Messages = new[]
                        {
                            new AgentConversationItem
                            {
                                Kind = AgentConversationItemKind.UserMessage,
                                VisibleText = prompt
                            }
                        },
                        EnableWebSearch = false,
                        MaxTokens = 400,
                        MaxParseAttempts = 2,
                        OnProviderStreamEventAsync = executionContext?.OnProviderStreamEventAsync
                    },
                    ParseTranslationResponse,
                    cancellationToken)
                .ConfigureAwait(false);

            if (!result.IsSuccess || result.Value == null || string.IsNullOrWhiteSpace(result.Value.Query))
            {
                throw new InvalidOperationException(result.ErrorMessage ?? "The search query translator did not return a usable Outlook query.");
            }

            // Token counts come from the client's aggregate over its attempts and are stored on
            // the returned translation for AccumulateUsage.
            result.Value.PromptTokenCount = result.AggregatePromptTokenCount;
            result.Value.CompletionTokenCount = result.AggregateCompletionTokenCount;
            result.Value.TotalTokenCount = result.AggregateTotalTokenCount;
            return result.Value;
        }

        /// <summary>
        /// Adds only reported values. The flag records that at least one value arrived, so a
        /// reported total of 0 stays distinct from no report at all, which GetAggregateUsage turns
        /// into null.
        /// </summary>
        private static void AccumulateUsage(int? usageValue, ref int aggregateValue, ref bool hasAggregateValue)
        {
            if (!usageValue.HasValue)
            {
                return;
            }

            aggregateValue += usageValue.Value;
            hasAggregateValue = true;
        }

        private static int? GetAggregateUsage(int aggregateValue, bool hasAggregateValue)
        {
            return hasAggregateValue ? aggregateValue : (int?)null;
        }

        /// <summary>
        /// Produces lines like "Natural-language search request:", the query, "Tool: search_emails"
        /// and "Scope: current_folder". It then adds the folder path when one is set, and the
        /// previous host error on a retry.
        /// </summary>
        private static string BuildTranslationUserPrompt(SearchEmailsRequest request, string previousFailure)
        {
            string scope = NormalizeScope(request?.Scope);
            string toolName = request != null && request.ReturnResults ? ProgrammaticSearchToolName : ShowSearchToolName;
            string prompt = "Natural-language search request:\r\n" +
                            (request?.NaturalLanguageQuery ?? string.Empty).Trim() + "\r\n\r\n" +
                            "Tool: " + toolName + "\r\n" +
                            "Scope: " + scope;
            if (!string.IsNullOrWhiteSpace(request?.FolderPath))
            {
                prompt += "\r\n" + "Folder path: " + request.FolderPath.Trim();
            }
            if (!string.IsNullOrWhiteSpace(previousFailure))
            {
                prompt += "\r\n\r\n" + "The previous generated query failed with this host error:\r\n" +
                          previousFailure.Trim();
            }

            return prompt.Trim();
        }

        /// <summary>
        /// Expects a JSON object with a query and an optional explanation; values that are not
        /// strings are turned into text. A parse exception comes back as a Failed result rather
        /// than being thrown, and a blank explanation becomes null.
        /// </summary>
        private static StructuredResponseParseResult<SearchQueryTranslation> ParseTranslationResponse(string rawResponse)
        {
            try
            {
                JObject payload = JObject.Parse(rawResponse ?? string.Empty);
                string query = payload["query"]?.Type == JTokenType.String
                    ? payload["query"].Value<string>()
                    : payload["query"]?.ToString();
                string explanation = payload["explanation"]?.Type == JTokenType.String
                    ? payload["explanation"].Value<string>()
                    : payload["explanation"]?.ToString();

                if (string.IsNullOrWhiteSpace(query))
                {
                    return StructuredResponseParseResult<SearchQueryTranslation>.Failed("The translation response did not contain a query string.");
                }

                return StructuredResponseParseResult<SearchQueryTranslation>.Succeeded(new SearchQueryTranslation
                {
                    Query = query.Trim(),
                    Explanation = string.IsNullOrWhiteSpace(explanation) ? null : explanation.Trim()
                });
            }
            catch (Exception ex)
            {
                return StructuredResponseParseResult<SearchQueryTranslation>.Failed(ex.Message);
            }
        }

        private static string NormalizeScope(string scope)
        {
            return SearchEmailsScopeResolver.NormalizeScope(scope);
        }

        /// <summary>
        /// A string token is returned as is; any other token is turned into text, so the number 5
        /// becomes "5". A missing property or null arguments give null.
        /// </summary>
        private static string GetString(JObject arguments, string propertyName)
        {
            return arguments?[propertyName]?.Type == JTokenType.String
                ? arguments[propertyName].Value<string>()
                : arguments?[propertyName]?.ToString();
        }

        /// <summary>
        /// Gives true only for a JSON true or a string that bool.TryParse reads as true; everything
        /// else gives false.
        /// </summary>
        private static bool TryGetBoolean(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return false;
            }

            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }

            return token.Type == JTokenType.String &&
                   bool.TryParse(token.Value<string>(), out bool parsed) &&
                   parsed;
        }

        /// <summary>
        /// A JSON boolean is used directly, and the strings "true" and "false" are parsed
        /// case-insensitively. Other strings such as "yes", numbers and nulls give null, which
        /// means no attachment filter.
        /// </summary>
        private static bool? TryGetNullableBoolean(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }

            return token.Type == JTokenType.String &&
                   bool.TryParse(token.Value<string>(), out bool parsed)
                ? parsed
                : (bool?)null;
        }

        /// <summary>
        /// Wraps the trimmed path in single quotes and doubles any quote inside it, so \\Store\Q'4
        /// becomes '\\Store\Q''4'. A blank path throws instead of producing an empty scope.
        /// </summary>
        private static string QuoteFolderPath(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new InvalidOperationException("The Outlook folder path is unavailable.");
            }

            return "'" + folderPath.Trim().Replace("'", "''") + "'";
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes inner double quotes; null becomes
        /// an empty quoted string.
        /// </summary>
        private static string QuoteExplorerValue(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// DASL and SQL literals both use single quotes, so both escape a quote by doubling it.
        /// </summary>
        private static string EscapeDaslValue(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        private static string EscapeSqlValue(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Returns variants in order: the whole trimmed input, each address found in it, then the
        /// display name with addresses removed, with duplicates removed case-insensitively. A
        /// display name followed by an angle-bracketed address gives three variants. A bare address
        /// gives one, because the address and the empty remainder add nothing new.
        /// </summary>
        private static IReadOnlyList<string> ExpandSenderSearchVariants(string sender)
        {
            List<string> variants = new List<string>();
            if (string.IsNullOrWhiteSpace(sender))
            {
                return variants;
            }

            string trimmedSender = sender.Trim();
            AddDistinct(variants, trimmedSender);

            MatchCollection matches = EmailRegex.Matches(trimmedSender);
            for (int index = 0; index < matches.Count; index++)
            {
                string candidate = matches[index]?.Groups.Count > 1
                    ? matches[index].Groups[1].Value
                    : matches[index]?.Value;
                AddDistinct(variants, candidate);
            }

            // Angle-bracket segments and bare addresses are removed, whitespace runs are
            // collapsed, and surrounding commas or semicolons are trimmed, leaving only the name
            // text.
            string displayNameOnly = Regex.Replace(trimmedSender, "<[^>]+>", " ");
            string withoutEmail = EmailRegex.Replace(displayNameOnly, " ");
            string collapsedDisplayName = Regex.Replace(withoutEmail, @"\s+", " ").Trim().Trim(',', ';');
            if (!string.IsNullOrWhiteSpace(collapsedDisplayName))
            {
                AddDistinct(variants, collapsedDisplayName);
            }

            return variants;
        }

        /// <summary>
        /// True only when the whole trimmed value is one address, so a display name with an address
        /// in brackets is false.
        /// </summary>
        private static bool IsEmailAddress(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   EmailRegex.IsMatch(value.Trim()) &&
                   string.Equals(EmailRegex.Match(value.Trim()).Value, value.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the candidate and skips it if it is blank or already present in any letter case,
        /// so the first spelling wins.
        /// </summary>
        private static void AddDistinct(List<string> values, string candidate)
        {
            if (values == null || string.IsNullOrWhiteSpace(candidate))
            {
                return;
            }

            string normalized = candidate.Trim();
            if (values.Any(existing => string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            values.Add(normalized);
        }

        /// <summary>
        /// Joins the distinct non-blank terms with spaces in this order: natural-language query,
        /// text, subject, sender. For example, Text "invoice", SubjectContains "Invoice" and From
        /// "Ann" give "invoice Ann".
        /// </summary>
        private static string BuildMailMemorySearchQuery(SearchEmailsRequest request)
        {
            List<string> terms = new List<string>();
            AddDistinct(terms, request?.NaturalLanguageQuery);
            AddDistinct(terms, request?.Text);
            AddDistinct(terms, request?.SubjectContains);
            AddDistinct(terms, request?.From);
            return string.Join(" ", terms);
        }

        /// <summary>
        /// Sent Items, whether as an alias or as a last path segment, maps to "sent" and a last
        /// segment of Inbox maps to "received"; any other path gives null, meaning no origin
        /// filter.
        /// </summary>
        private static string ResolveMailMemoryOrigin(SearchEmailsRequest request)
        {
            string folderPath = request?.FolderPath;
            if (SearchEmailsScopeResolver.IsSentItemsFolderAlias(folderPath) ||
                EndsWithFolderSegment(folderPath, "Sent Items"))
            {
                return "sent";
            }

            if (EndsWithFolderSegment(folderPath, "Inbox"))
            {
                return "received";
            }

            return null;
        }

        /// <summary>
        /// The Sent Items alias is resolved to a real folder on the UI thread, which adds store,
        /// folder ID and path filters. Any other request filters by origin and, when it is a full
        /// path, by that exact path.
        /// </summary>
        private static MailMemorySearchScope ResolveMailMemorySearchScope(SearchEmailsRequest request)
        {
            if (SearchEmailsScopeResolver.IsSentItemsFolderAlias(request?.FolderPath))
            {
                return API.InvokeOnUiThread(
                    CaptureDefaultSentItemsMailMemoryScope,
                    "SearchEmails.CaptureDefaultSentItemsMailMemoryScope");
            }

            string origin = ResolveMailMemoryOrigin(request);
            string exactFolderPath = ResolveExactMailMemoryFolderPath(request);
            return new MailMemorySearchScope
            {
                Origin = origin,
                FolderPaths = string.IsNullOrWhiteSpace(exactFolderPath)
                    ? null
                    : new[] { exactFolderPath },
                EffectiveScope = BuildMailMemoryEffectiveScope(origin, exactFolderPath)
            };
        }

        /// <summary>
        /// Runs on the UI thread. It prefers the Sent Items of the store shown in the active
        /// explorer, then the session's default store, then the session's default Sent Items, and
        /// throws if none is found. Blank IDs or paths become null filters instead of empty
        /// strings.
        /// </summary>
        private static MailMemorySearchScope CaptureDefaultSentItemsMailMemoryScope()
        {
            Outlook.Application application = null;
            Outlook.Explorer explorer = null;
            Outlook.MAPIFolder currentFolder = null;
            Outlook.Store store = null;
            Outlook.MAPIFolder sentItemsFolder = null;

            try
            {
                application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
                explorer = application.ActiveExplorer();
                currentFolder = explorer?.CurrentFolder;
                store = currentFolder?.Store ?? application.Session?.DefaultStore;
                sentItemsFolder = store?.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail);
                if (sentItemsFolder == null)
                {
                    sentItemsFolder = application.Session?.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail);
                }

                if (sentItemsFolder == null)
                {
                    throw new InvalidOperationException("The default Sent Items folder could not be resolved for local mail-cache search.");
                }

                string storeId = SafeGet(() => sentItemsFolder.StoreID);
                string entryId = SafeGet(() => sentItemsFolder.EntryID);
                string folderPath = SafeGet(() => sentItemsFolder.FolderPath);
                return new MailMemorySearchScope
                {
                    Origin = "sent",
                    StoreIds = string.IsNullOrWhiteSpace(storeId) ? null : new[] { storeId },
                    FolderIds = string.IsNullOrWhiteSpace(entryId) ? null : new[] { entryId },
                    FolderPaths = string.IsNullOrWhiteSpace(folderPath) ? null : new[] { folderPath },
                    EffectiveScope = string.IsNullOrWhiteSpace(folderPath)
                        ? "MailMemory current Sent Items"
                        : folderPath
                };
            }
            finally
            {
                ReleaseComObject(sentItemsFolder);
                ReleaseComObject(store);
                ReleaseComObject(currentFolder);
                ReleaseComObject(explorer);
            }
        }

        /// <summary>
        /// Only a full path starting with \\ is kept. For example, "Inbox" gives null, so only its
        /// origin filter applies, while "\\Mailbox\Inbox" is used as an exact path.
        /// </summary>
        private static string ResolveExactMailMemoryFolderPath(SearchEmailsRequest request)
        {
            string folderPath = request?.FolderPath;
            if (string.IsNullOrWhiteSpace(folderPath) ||
                SearchEmailsScopeResolver.IsSentItemsFolderAlias(folderPath) ||
                !folderPath.Trim().StartsWith(@"\\", StringComparison.Ordinal))
            {
                return null;
            }

            return folderPath.Trim();
        }

        /// <summary>
        /// The exact path wins over the origin, and the origin wins over the generic cache label;
        /// the result goes only into the output's effectiveScope.
        /// </summary>
        private static string BuildMailMemoryEffectiveScope(string origin, string exactFolderPath)
        {
            if (!string.IsNullOrWhiteSpace(exactFolderPath))
            {
                return exactFolderPath;
            }

            if (!string.IsNullOrWhiteSpace(origin))
            {
                return "MailMemory origin '" + origin + "'";
            }

            return "MailMemory local cache";
        }

        /// <summary>
        /// Trailing backslashes are ignored and the check is case-insensitive. For example,
        /// "\\Mailbox\Inbox\" and "Inbox" match the segment Inbox, but "\\Mailbox\Inbox\Sub" does
        /// not.
        /// </summary>
        private static bool EndsWithFolderSegment(string folderPath, string segment)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || string.IsNullOrWhiteSpace(segment))
            {
                return false;
            }

            string trimmed = folderPath.Trim().TrimEnd('\\');
            return trimmed.EndsWith("\\" + segment, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(trimmed, segment, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds only for search_emails with current_folder scope, no natural-language or generated
        /// query, no text, from or subject, and HasStructuredCriteria true, which leaves
        /// has_attachments as the only criterion. Such requests have no keyword, so they never
        /// reach the cache; other scopes with only has_attachments go to the advanced search.
        /// </summary>
        private static bool ShouldUseFolderRedemptionSearch(SearchEmailsRequest request)
        {
            return request != null &&
                   request.ReturnResults &&
                   string.Equals(NormalizeScope(request.Scope), "current_folder", StringComparison.Ordinal) &&
                   string.IsNullOrWhiteSpace(request.NaturalLanguageQuery) &&
                   string.IsNullOrWhiteSpace(request.GeneratedQuery) &&
                   string.IsNullOrWhiteSpace(request.Text) &&
                   string.IsNullOrWhiteSpace(request.From) &&
                   string.IsNullOrWhiteSpace(request.SubjectContains) &&
                   request.HasStructuredCriteria;
        }

        /// <summary>
        /// With a folder path it reports that path, adding " (subfolders)" for the subfolders
        /// scope; otherwise it reports the enum name of the Outlook scope.
        /// </summary>
        private static string DescribeEffectiveExplorerScope(SearchEmailsRequest request, Outlook.OlSearchScope scope)
        {
            if (request != null && !string.IsNullOrWhiteSpace(request.FolderPath))
            {
                string folderPath = request.FolderPath.Trim();
                return scope == Outlook.OlSearchScope.olSearchScopeSubfolders
                    ? folderPath + " (subfolders)"
                    : folderPath;
            }

            return scope.ToString();
        }

        /// <summary>
        /// Runs on the UI thread. It tries Redemption first and then walks the Outlook folder tree,
        /// throwing when neither finds the folder. The returned folder belongs to the caller, which
        /// has to release it.
        /// </summary>
        private static Outlook.MAPIFolder ResolveFolderPath(string folderPath)
        {
            if (SearchEmailsScopeResolver.IsSentItemsFolderAlias(folderPath))
            {
                return ResolveDefaultSentItemsFolder();
            }

            Outlook.MAPIFolder resolvedFolder = null;
            try
            {
                API.Logger?.Info("Resolving Outlook folder path through Redemption. FolderPath={0}.", folderPath ?? string.Empty);
                resolvedFolder = GetFolderByPathWithRedemption(folderPath);
                if (resolvedFolder == null)
                {
                    API.Logger?.Warn("Outlook folder path could not be resolved through Redemption. FolderPath={0}.", folderPath ?? string.Empty);
                    API.Logger?.Info("Resolving Outlook folder path through Outlook object model. FolderPath={0}.", folderPath ?? string.Empty);
                    resolvedFolder = GetFolderByPathWithOutlook(folderPath);
                }

                if (resolvedFolder == null)
                {
                    API.Logger?.Warn("Outlook folder path could not be resolved through Outlook object model. FolderPath={0}.", folderPath ?? string.Empty);
                    throw new InvalidOperationException("The requested Outlook folder path could not be found.");
                }

                // The local is cleared before returning so the finally block does not release the
                // folder handed to the caller.
                Outlook.MAPIFolder value = resolvedFolder;
                resolvedFolder = null;
                return value;
            }
            finally
            {
                ReleaseComObject(resolvedFolder);
            }
        }

        /// <summary>
        /// Uses the same store fallback order as CaptureDefaultSentItemsMailMemoryScope but returns
        /// the folder itself, which the caller releases.
        /// </summary>
        private static Outlook.MAPIFolder ResolveDefaultSentItemsFolder()
        {
            Outlook.Application application = null;
            Outlook.Explorer explorer = null;
            Outlook.MAPIFolder currentFolder = null;
            Outlook.Store store = null;
            Outlook.MAPIFolder sentItemsFolder = null;

            try
            {
                application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
                explorer = application.ActiveExplorer();
                currentFolder = explorer?.CurrentFolder;
                store = currentFolder?.Store ?? application.Session?.DefaultStore;
                sentItemsFolder = store?.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail);
                if (sentItemsFolder == null)
                {
                    sentItemsFolder = application.Session?.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail);
                }

                if (sentItemsFolder == null)
                {
                    throw new InvalidOperationException("The default Sent Items folder could not be resolved.");
                }

                Outlook.MAPIFolder value = sentItemsFolder;
                sentItemsFolder = null;
                return value;
            }
            finally
            {
                ReleaseComObject(sentItemsFolder);
                ReleaseComObject(store);
                ReleaseComObject(currentFolder);
                ReleaseComObject(explorer);
            }
        }

        /// <summary>
        /// Resolves the path with the shared main-thread Redemption session, then reopens the same
        /// folder in the Outlook object model by entry ID, adding the store ID when it is known.
        /// Any missing piece gives null, so ResolveFolderPath falls back to the Outlook walk. The
        /// session object itself is not released here.
        /// </summary>
        private static Outlook.MAPIFolder GetFolderByPathWithRedemption(string folderPath)
        {
            RDOSession rdoSession = null;
            RDOFolder rdoFolder = null;
            Outlook.Application application = null;
            Outlook.NameSpace outlookSession = null;
            Outlook.MAPIFolder resolvedFolder = null;

            try
            {
                rdoSession = API.MainThreadRDOSession;
                if (rdoSession == null || string.IsNullOrWhiteSpace(folderPath))
                {
                    return null;
                }

                rdoFolder = rdoSession.GetFolderFromPath(folderPath.Trim());
                if (rdoFolder == null)
                {
                    return null;
                }

                application = API.Application;
                outlookSession = application?.Session;
                if (outlookSession == null)
                {
                    return null;
                }

                string entryId = SafeGet(() => rdoFolder.EntryID);
                string storeId = SafeGet(() => rdoFolder.StoreID);

                // A failed GetFolderFromID call gives null through SafeGet instead of throwing.
                resolvedFolder = string.IsNullOrWhiteSpace(storeId)
                    ? SafeGet(() => outlookSession.GetFolderFromID(entryId))
                    : SafeGet(() => outlookSession.GetFolderFromID(entryId, storeId));

                Outlook.MAPIFolder value = resolvedFolder;
                resolvedFolder = null;
                return value;
            }
            finally
            {
                ReleaseComObject(resolvedFolder);
                ReleaseComObject(rdoFolder);
            }
        }

        /// <summary>
        /// Walks the store list by path segments, taking the root first and then one child per
        /// segment. It returns null at the first segment that is not found, including paths not
        /// starting with \\.
        /// </summary>
        private static Outlook.MAPIFolder GetFolderByPathWithOutlook(string folderPath)
        {
            Outlook.Folders rootFolders = null;
            Outlook.MAPIFolder currentFolder = null;

            try
            {
                string[] segments = ParseFolderPathSegments(folderPath);
                if (segments == null || segments.Length == 0)
                {
                    return null;
                }

                rootFolders = API.Application?.Session?.Folders;
                if (rootFolders == null)
                {
                    return null;
                }

                currentFolder = FindRootFolder(rootFolders, segments[0]);
                if (currentFolder == null)
                {
                    return null;
                }

                for (int index = 1; index < segments.Length; index++)
                {
                    Outlook.MAPIFolder childFolder = FindChildFolder(currentFolder, segments[index]);
                    if (childFolder == null)
                    {
                        return null;
                    }

                    // The parent is released only after its child is found; on the early return,
                    // finally releases the parent instead.
                    ReleaseComObject(currentFolder);
                    currentFolder = childFolder;
                }

                Outlook.MAPIFolder value = currentFolder;
                currentFolder = null;
                return value;
            }
            finally
            {
                ReleaseComObject(currentFolder);
                ReleaseComObject(rootFolders);
            }
        }

        /// <summary>
        /// Requires a leading \\ and removes empty pieces. For example, \\Mailbox\Inbox\Projects
        /// gives Mailbox, Inbox, Projects, and a doubled backslash inside the path does not create
        /// an empty segment.
        /// </summary>
        private static string[] ParseFolderPathSegments(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return null;
            }

            string trimmed = folderPath.Trim();
            if (!trimmed.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return null;
            }

            string[] segments = trimmed.Substring(2)
                .Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return segments;
        }

        /// <summary>
        /// A root matches when its display name equals the segment or its FolderPath equals \\ plus
        /// the segment, both compared case-insensitively. Candidates that do not match are released
        /// in finally.
        /// </summary>
        private static Outlook.MAPIFolder FindRootFolder(Outlook.Folders rootFolders, string rootName)
        {
            if (rootFolders == null || string.IsNullOrWhiteSpace(rootName))
            {
                return null;
            }

            for (int index = 1; index <= rootFolders.Count; index++)
            {
                Outlook.MAPIFolder candidate = null;
                try
                {
                    candidate = rootFolders[index];
                    if (candidate == null)
                    {
                        continue;
                    }

                    string candidateName = SafeGet(() => candidate.Name);
                    if (string.Equals(candidateName, rootName, StringComparison.OrdinalIgnoreCase))
                    {
                        Outlook.MAPIFolder value = candidate;
                        candidate = null;
                        return value;
                    }

                    string candidatePath = SafeGet(() => candidate.FolderPath);
                    if (string.Equals(candidatePath, @"\\" + rootName, StringComparison.OrdinalIgnoreCase))
                    {
                        Outlook.MAPIFolder value = candidate;
                        candidate = null;
                        return value;
                    }
                }
                finally
                {
                    ReleaseComObject(candidate);
                }
            }

            return null;
        }

        /// <summary>
        /// Children are matched by display name only, case-insensitively, and the first match wins.
        /// </summary>
        private static Outlook.MAPIFolder FindChildFolder(Outlook.MAPIFolder parentFolder, string childName)
        {
            Outlook.Folders childFolders = null;
            try
            {
                if (parentFolder == null || string.IsNullOrWhiteSpace(childName))
                {
                    return null;
                }

                childFolders = SafeGet(() => parentFolder.Folders);
                if (childFolders == null)
                {
                    return null;
                }

                for (int index = 1; index <= childFolders.Count; index++)
                {
                    Outlook.MAPIFolder candidate = null;
                    try
                    {
                        candidate = childFolders[index];
                        if (candidate == null)
                        {
                            continue;
                        }

                        string candidateName = SafeGet(() => candidate.Name);
                        if (string.Equals(candidateName, childName, StringComparison.OrdinalIgnoreCase))
                        {
                            Outlook.MAPIFolder value = candidate;
                            candidate = null;
                            return value;
                        }
                    }
                    finally
                    {
                        ReleaseComObject(candidate);
                    }
                }

                return null;
            }
            finally
            {
                ReleaseComObject(childFolders);
            }
        }

        /// <summary>
        /// Runs on the UI thread. An explicit path is resolved through ResolveFolderPath; otherwise
        /// the active explorer's current folder is used. Only its EntryID and FolderPath strings
        /// are kept, and either may be null if its read fails.
        /// </summary>
        private static CurrentFolderSnapshot CaptureFolderSnapshot(string folderPath)
        {
            Outlook.Application application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.Explorer explorer = null;
            Outlook.MAPIFolder currentFolder = null;
            Outlook.MAPIFolder explicitFolder = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(folderPath))
                {
                    explicitFolder = ResolveFolderPath(folderPath);
                    return new CurrentFolderSnapshot
                    {
                        EntryId = SafeGet(() => explicitFolder.EntryID),
                        FolderPath = SafeGet(() => explicitFolder.FolderPath)
                    };
                }

                explorer = application.ActiveExplorer();
                if (explorer == null)
                {
                    throw new InvalidOperationException("No active Outlook explorer is available.");
                }

                currentFolder = explorer.CurrentFolder;
                if (currentFolder == null)
                {
                    throw new InvalidOperationException("The active Outlook explorer does not have a current folder.");
                }

                return new CurrentFolderSnapshot
                {
                    EntryId = SafeGet(() => currentFolder.EntryID),
                    FolderPath = SafeGet(() => currentFolder.FolderPath)
                };
            }
            finally
            {
                ReleaseComObject(explicitFolder);
                ReleaseComObject(currentFolder);
                ReleaseComObject(explorer);
            }
        }

        /// <summary>
        /// Reads every row. Each row raises MatchCount and, when unread, UnreadCount, but only the
        /// first 25 become matches, so the counts can exceed the list. Rows keep the ORDER BY of
        /// the SQL.
        /// </summary>
        private static void ReadCurrentFolderRecordset(ADODB._Recordset recordset, SearchEmailsExecutionResult execution)
        {
            if (recordset == null || execution == null)
            {
                return;
            }

            while (!recordset.EOF)
            {
                // A per-row builder releases that row's Fields and Field objects before MoveNext
                // instead of holding them for the whole recordset.
                using (ComBuilder rowBuilder = new ComBuilder())
                {
                    ADODB.Fields fields = rowBuilder.Add(recordset.Fields);
                    ADODB.Field entryIdField = fields == null ? null : rowBuilder.Add(fields["EntryID"]);
                    ADODB.Field subjectField = fields == null ? null : rowBuilder.Add(fields["Subject"]);
                    ADODB.Field senderNameField = fields == null ? null : rowBuilder.Add(fields["SenderName"]);
                    ADODB.Field receivedTimeField = fields == null ? null : rowBuilder.Add(fields[SecondaryNewestFirstSortField]);
                    ADODB.Field unreadField = fields == null ? null : rowBuilder.Add(fields["UnRead"]);

                    string entryId = ConvertToString(entryIdField?.Value);
                    string subject = ConvertToString(subjectField?.Value);
                    string senderDisplayName = ConvertToString(senderNameField?.Value);
                    string receivedTime = ConvertToUtcDateTimeString(receivedTimeField?.Value);
                    bool isUnread = ToBoolean(unreadField?.Value);

                    execution.MatchCount++;
                    if (isUnread)
                    {
                        execution.UnreadCount++;
                    }

                    if (execution.Matches.Count < MaximumReturnedMatches)
                    {
                        execution.Matches.Add(new SearchEmailMatch
                        {
                            EntryId = entryId,
                            Subject = subject,
                            SenderDisplayName = senderDisplayName,
                            ReceivedTime = receivedTime,
                            FolderPath = execution.EffectiveScope,
                            IsUnread = isUnread
                        });
                    }
                }

                recordset.MoveNext();
            }
        }

        /// <summary>
        /// Both null and DBNull become null instead of an empty string.
        /// </summary>
        private static string ConvertToString(object value)
        {
            return value == null || value == DBNull.Value
                ? null
                : Convert.ToString(value);
        }

        /// <summary>
        /// Unspecified-kind times are treated as local time before conversion, so each result is a
        /// UTC value in round-trip "O" format. Text that does not parse as a date is returned
        /// unchanged.
        /// </summary>
        private static string ConvertToUtcDateTimeString(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            if (value is DateTime dateTimeValue)
            {
                if (dateTimeValue.Kind == DateTimeKind.Unspecified)
                {
                    dateTimeValue = DateTime.SpecifyKind(dateTimeValue, DateTimeKind.Local);
                }

                return dateTimeValue.ToUniversalTime().ToString("O");
            }

            if (DateTime.TryParse(Convert.ToString(value), out DateTime parsedValue))
            {
                if (parsedValue.Kind == DateTimeKind.Unspecified)
                {
                    parsedValue = DateTime.SpecifyKind(parsedValue, DateTimeKind.Local);
                }

                return parsedValue.ToUniversalTime().ToString("O");
            }

            return Convert.ToString(value);
        }

        /// <summary>
        /// Handles bool, short and int, where nonzero means true; other values go through
        /// bool.TryParse, and unparsable values give false.
        /// </summary>
        private static bool ToBoolean(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            if (value is bool boolValue)
            {
                return boolValue;
            }

            if (value is short int16Value)
            {
                return int16Value != 0;
            }

            if (value is int int32Value)
            {
                return int32Value != 0;
            }

            bool.TryParse(Convert.ToString(value), out bool parsedBool);
            return parsedBool;
        }

        /// <summary>
        /// Stop errors are swallowed, and a null search does nothing.
        /// </summary>
        private static void SafeStopSearch(Outlook.Search search)
        {
            try
            {
                search?.Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any exception from the getter gives default(T): null for references, false for bool,
        /// DateTime.MinValue for dates.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter == null ? default(T) : getter();
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Null and non-COM objects are ignored, and a failing release is swallowed.
        /// </summary>
        private static void ReleaseComObject(object target)
        {
            if (target == null || !Marshal.IsComObject(target))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(target);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The error text is wrapped as a JSON object with a single error property.
        /// </summary>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string outputText)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    error = outputText
                })
            };
        }

        /// <summary>
        /// Serializes the result for the agent. Show requests give a short object without counts or
        /// matches and with messageShown true; result-returning requests add matchCount,
        /// unreadCount and the match list.
        /// </summary>
        private static string BuildOutputText(
            SearchEmailsRequest request,
            SearchEmailsExecutionResult execution)
        {
            if (request == null)
            {
                return JsonSerialization.Serialize(new
                {
                    success = execution?.Success ?? false
                });
            }

            if (!request.ReturnResults)
            {
                return JsonSerialization.Serialize(new
                {
                    success = execution.Success,
                    returnResults = false,
                    criteria = execution.CriteriaSummary,
                    query = execution.Query,
                    scope = execution.Scope,
                    requestedFolderPath = request.FolderPath,
                    effectiveScope = execution.EffectiveScope,
                    displayedInOutlook = execution.DisplayedInOutlook,
                    notes = execution.Notes,
                    messageShown = true
                });
            }

            return JsonSerialization.Serialize(new
            {
                success = execution.Success,
                returnResults = true,
                criteria = execution.CriteriaSummary,
                query = execution.Query,
                scope = execution.Scope,
                requestedFolderPath = request.FolderPath,
                effectiveScope = execution.EffectiveScope,
                displayedInOutlook = execution.DisplayedInOutlook,
                matchCount = execution.MatchCount,
                unreadCount = execution.UnreadCount,
                matches = execution.Matches,
                notes = execution.Notes
            });
        }
    }
}
