/*
 * Sends a multipart API request and returns the same response type as the JSON transport.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public interface IMultipartApiTransport
    {
        Task<JsonApiResponse> SendAsync(MultipartApiRequest request, CancellationToken cancellationToken);
    }
}
