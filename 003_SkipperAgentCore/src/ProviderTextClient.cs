/*
 * Provider text generation contracts: one returns the whole result, the other also passes each
 * stream event to a Task-returning callback and returns the same result type; both take the API
 * key per call.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    public interface IProviderTextClient
    {
        Task<ProviderTextResult> GenerateTextAsync(string apiKey, ProviderTextRequest request, CancellationToken cancellationToken);
    }

    public interface IProviderTextStreamingClient
    {
        Task<ProviderTextResult> GenerateTextStreamingAsync(
            string apiKey,
            ProviderTextRequest request,
            Func<ProviderStreamEvent, CancellationToken, Task> onStreamEventAsync,
            CancellationToken cancellationToken);
    }
}
