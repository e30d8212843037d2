/*
 * Sends a JSON API request and passes each response line, as a string with the cancellation token,
 * to a Task-returning callback.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public interface IJsonApiStreamingTransport
    {
        Task<JsonApiStreamingResponse> SendStreamingAsync(JsonApiRequest request, Func<string, CancellationToken, Task> onResponseLineAsync, CancellationToken cancellationToken);
    }
}
