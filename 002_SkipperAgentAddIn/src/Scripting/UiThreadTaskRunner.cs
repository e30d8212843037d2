/*
 * Runs async work on the Outlook UI thread through API.PostToUiThread and returns a task that
 * completes with the work's result or exception.
 */
namespace Skipper.Agent.AddIn.Scripting;

using System;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Utils;

/// <summary>
/// Re-enters the Outlook UI thread for mailbox/script work.
/// </summary>
internal static class UiThreadTaskRunner
{
  public static Task<T> RunAsync<T>(Func<Task<T>> work, string operationName)
  {
    if (work == null)
    {
      throw new ArgumentNullException(nameof(work));
    }

    // RunContinuationsAsynchronously keeps the caller's continuations from running inline on the
    // UI thread inside TrySetResult.
    var completionSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
    API.PostToUiThread(async () =>
        {
          try
          {
            // ConfigureAwait(true) makes the work resume on the UI context after each await.
            // Exceptions, including those thrown synchronously by work(), go to the returned task.
            T result = await work().ConfigureAwait(true);
            completionSource.TrySetResult(result);
          }
          catch (Exception ex)
          {
            completionSource.TrySetException(ex);
          }
        },
        operationName);

    return completionSource.Task;
  }
}
