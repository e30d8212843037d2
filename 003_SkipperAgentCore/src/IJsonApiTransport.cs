/*
 * Sends one JSON API request asynchronously and returns its response, honouring cancellation.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public interface IJsonApiTransport
    {
        Task<JsonApiResponse> SendAsync(JsonApiRequest request, CancellationToken cancellationToken);
    }
}
