/*
 * Runs one Outlook AdvancedSearch and lets the caller await it as a task. Two handlers on the
 * application-wide search events watch for this call's unique tag. When Outlook reports the search
 * complete or stopped, they set a flag and finish a TaskCompletionSource, which the method awaits
 * against a timeout. The scope comes from the requested folder path, or the active explorer's
 * folder, plus that folder's store root; the filter comes from the request and the store. The
 * handlers are attached before the search starts, and the finally block detaches them and releases
 * each COM object it acquired, whatever the outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Utils;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal sealed partial class SearchEmailsToolExecutor
    {
        /// <summary>
        /// Runs Application.AdvancedSearch over the requested scope and waits (up to the timeout)
        /// for its completion event, then reads the matches. Runs on the UI thread.
        /// </summary>
        private static async Task<SearchEmailsExecutionResult> ExecuteAdvancedSearchAsync(
            SearchEmailsRequest request,
            CancellationToken cancellationToken)
        {
            Outlook.Application application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            // The tag is unique for each call. Other searches raise the same application events
            // with different tags, and the handlers ignore them.
            string tag = "skipper-search-" + Guid.NewGuid().ToString("N");
            var completion = new AdvancedSearchCompletion();
            // RunContinuationsAsynchronously stops the awaiting code from running inline inside
            // Outlook's event callback.
            var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Outlook.ApplicationEvents_11_AdvancedSearchCompleteEventHandler onComplete = search =>
            {
                // The Tag is read through SafeGet and compared ordinally, so only this call's
                // search can end the wait.
                if (string.Equals(SafeGet(() => search?.Tag as string), tag, StringComparison.Ordinal))
                {
                    // The flags record which event fired. TrySetResult lets a second event for the
                    // same tag pass without throwing, so the first event decides what the task
                    // returns.
                    completion.Completed = true;
                    finished.TrySetResult(true);
                }
            };
            Outlook.ApplicationEvents_11_AdvancedSearchStoppedEventHandler onStopped = search =>
            {
                if (string.Equals(SafeGet(() => search?.Tag as string), tag, StringComparison.Ordinal))
                {
                    completion.Stopped = true;
                    finished.TrySetResult(false);
                }
            };
            Outlook.MAPIFolder currentFolder = null;
            Outlook.MAPIFolder rootFolder = null;
            Outlook.Store store = null;
            // The handlers are attached before AdvancedSearch is called, so a completion event
            // raised straight away is not missed.
            application.AdvancedSearchComplete += onComplete;
            application.AdvancedSearchStopped += onStopped;
            try
            {
                // An empty or whitespace FolderPath falls back to the active explorer's current
                // folder. With no explorer open this stays null, and the next check throws.
                currentFolder = string.IsNullOrWhiteSpace(request?.FolderPath)
                    ? application.ActiveExplorer()?.CurrentFolder
                    : ResolveFolderPath(request.FolderPath);
                if (currentFolder == null)
                {
                    throw new InvalidOperationException("No Outlook folder is available for the search.");
                }

                // The store supplies both the root folder used to build the scope and the argument
                // passed to the filter builder.
                store = currentFolder.Store;
                rootFolder = store.GetRootFolder();
                BuildAdvancedSearchScope(request.Scope, currentFolder, rootFolder, out string scopeText, out bool searchSubfolders);
                string filter = BuildAdvancedSearchFilter(request, store);
                API.Logger?.Info("Executing Application.AdvancedSearch. Scope={0}, Subfolders={1}, Filter={2}.", scopeText, searchSubfolders, filter);
                // AdvancedSearch returns a Search object at once; its matches are read only after
                // one of the events has finished the task.
                completion.Search = application.AdvancedSearch(scopeText, filter, searchSubfolders, tag);
                // The delay is tied to the cancellation token, so cancelling also wakes WhenAny.
                // After the search is stopped, ThrowIfCancellationRequested tells a cancellation
                // apart from a real timeout.
                Task timeout = Task.Delay(AdvancedSearchTimeout, cancellationToken);
                if (await Task.WhenAny(finished.Task, timeout) != finished.Task)
                {
                    SafeStopSearch(completion.Search);
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException("The Outlook search did not finish within " + AdvancedSearchTimeout.TotalSeconds + " seconds.");
                }

                // The stopped handler sets the task result to false and sets this flag. A search
                // that ends this way is treated as an error, not as an empty result.
                if (completion.Stopped)
                {
                    throw new InvalidOperationException("The Outlook search was stopped before it finished.");
                }

                var execution = new SearchEmailsExecutionResult
                {
                    Success = true,
                    CriteriaSummary = DescribeCriteria(request),
                    Query = filter,
                    Scope = request.Scope,
                    EffectiveScope = scopeText
                };
                // EnumerateMatches fills in the MatchCount that the summary below depends on.
                EnumerateMatches(completion.Search, execution);
                // One match gives the singular sentence; 0 or 3 matches give "Found 0 …" or "Found
                // 3 … emails."
                execution.ResultSummary = execution.MatchCount == 1
                    ? "Found 1 matching Outlook email."
                    : "Found " + execution.MatchCount + " matching Outlook emails.";
                return execution;
            }
            finally
            {
                // Detaching in finally means a failed or timed-out call leaves no handler behind
                // on the shared Application. The COM objects are then released in the reverse
                // order of acquisition.
                application.AdvancedSearchComplete -= onComplete;
                application.AdvancedSearchStopped -= onStopped;
                ReleaseComObject(completion.Search);
                ReleaseComObject(rootFolder);
                ReleaseComObject(store);
                ReleaseComObject(currentFolder);
            }
        }
    }
}
