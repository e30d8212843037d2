/*
 * Uploads a file request to Gemini asynchronously and returns the upload response, honouring
 * cancellation.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public interface IGeminiFileUploadTransport
    {
        Task<GeminiFileUploadResponse> UploadAsync(GeminiFileUploadRequest request, CancellationToken cancellationToken);
    }
}
