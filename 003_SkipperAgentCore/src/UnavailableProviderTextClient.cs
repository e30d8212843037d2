/*
 * Stands in for a provider that cannot be used. GenerateTextAsync returns an already-completed
 * failed result carrying the stored provider id and message, without using the key, the request
 * content or the cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public sealed class UnavailableProviderTextClient : IProviderTextClient
    {
        private readonly string _providerId;
        private readonly string _message;

        public UnavailableProviderTextClient(string providerId, string message)
        {
            // Blank values fall back to fixed defaults; other values are trimmed, so the error
            // info always has a non-blank id and message.
            _providerId = string.IsNullOrWhiteSpace(providerId) ? "Unknown provider" : providerId.Trim();
            _message = string.IsNullOrWhiteSpace(message) ? "This provider is not available yet." : message.Trim();
        }

        public Task<ProviderTextResult> GenerateTextAsync(string apiKey, ProviderTextRequest request, CancellationToken cancellationToken)
        {
            return Task.FromResult(new ProviderTextResult
            {
                Model = request == null ? null : request.Model,
                FailureKind = ProviderFailureKind.RequestFailed,
                ErrorMessage = _message,
                ProviderError = new ProviderErrorInfo
                {
                    ProviderId = _providerId,
                    Category = ProviderErrorCategory.InvalidRequest,
                    Message = _message
                }
            });
        }
    }
}
