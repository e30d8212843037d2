/*
 * Transcribes a speech request asynchronously, with the API key passed on each call.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public interface ISpeechToTextClient
    {
        Task<SpeechToTextResult> TranscribeAsync(string apiKey, SpeechToTextRequest request, CancellationToken cancellationToken);
    }
}
