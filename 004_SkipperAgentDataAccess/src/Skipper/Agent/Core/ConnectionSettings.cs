/*
 * Declares the connection provider and connection state enumerations and the contract a provider's
 * metadata implements. That contract reports whether settings count as configured and supplies
 * default, suggested and normalized model ids and model descriptors. It also lists available
 * models asynchronously with cancellation and says whether a speech model is supported, with its
 * defaults.
 */
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public enum ConnectionProvider
    {
        OpenAI = 0,
        OpenAiCodexLocal = 1,
        Anthropic = 2,
        Gemini = 3,
        Qwen = 4
    }

    public enum ConnectionStateKind
    {
        NotConfigured = 0,
        Configured = 1,
        Ready = 2
    }

    public interface IConnectionProviderMetadata
    {
        bool IsConfigured(ConnectionSettings settings);
        string GetDefaultModel();
        string[] GetSuggestedModels();
        Task<string[]> GetAvailableModelsAsync(CancellationToken cancellationToken);
        string NormalizeModelId(string modelId);
        ProviderModelDescriptor GetModelDescriptor(string modelId);
        bool SupportsSpeechModel();
        string GetDefaultSpeechModel();
        string[] GetSuggestedSpeechModels();
    }
}
