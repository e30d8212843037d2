/*
 * Provides one integration per connection provider. Each integration reports whether the provider
 * looks configured, lists any setup actions and runs a connection test through a shared
 * ProviderConnectionTestService. The resolver creates all five integrations up front with the same
 * service and hands them out by enum value. OpenAI, Gemini and Qwen tests pass their own key,
 * models and the bundled sample audio straight to the service. Anthropic and Codex local instead
 * ask ConnectionVoiceInputResolver for a voice-input route, which may supply another provider's
 * speech client, key and model; a speech-only failure on such a borrowed route is then turned into
 * a warning. Codex local also probes for the CLI before it sends any request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Audio;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn
{
    /// <summary>
    /// Carries a status message and an optional detail, each either as a key to localize or as
    /// finished text. The key-based integrations set only StatusMessageKey. Codex local copies all
    /// four values from its probe result, and any of them can be null.
    /// </summary>
    internal sealed class ConnectionProviderStatus
    {
        /// <summary>Localized key for a simple status message.</summary>
        public string StatusMessageKey { get; set; }

        /// <summary>Already-localized status message (e.g. a probe's <see cref="CodexCliProbeResult.StatusMessage"/>).</summary>
        public string StatusMessage { get; set; }

        /// <summary>Optional localized key for a long detail explaining the status.</summary>
        public string DetailKey { get; set; }

        /// <summary>Optional already-localized detail.</summary>
        public string Detail { get; set; }
    }

    /// <summary>
    /// Builds all five integrations once, in the constructor, so every call to Resolve for the same
    /// provider returns the same instance. All of them share the service passed in.
    /// </summary>
    internal sealed class ConnectionProviderIntegrationResolver : IConnectionProviderIntegrationResolver
    {
        private readonly IConnectionProviderIntegration _openAi;
        private readonly IConnectionProviderIntegration _openAiCodexLocal;
        private readonly IConnectionProviderIntegration _anthropic;
        private readonly IConnectionProviderIntegration _gemini;
        private readonly IConnectionProviderIntegration _qwen;

        public ConnectionProviderIntegrationResolver(
            ProviderConnectionTestService service,
            ICodexCliProbe codexCliProbe = null)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            // A CodexCliProbe is created when none is injected. Only the Codex local integration
            // receives the probe.
            var probe = codexCliProbe ?? new CodexCliProbe();
            _openAi = new OpenAiConnectionProviderIntegration(service);
            _openAiCodexLocal = new OpenAiCodexLocalConnectionProviderIntegration(service, probe);
            _anthropic = new AnthropicConnectionProviderIntegration(service);
            _gemini = new GeminiConnectionProviderIntegration(service);
            _qwen = new QwenConnectionProviderIntegration(service);
        }

        /// <summary>
        /// Maps each listed provider to its prebuilt integration.
        /// </summary>
        public IConnectionProviderIntegration Resolve(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAI:
                    return _openAi;
                case ConnectionProvider.OpenAiCodexLocal:
                    return _openAiCodexLocal;
                case ConnectionProvider.Anthropic:
                    return _anthropic;
                case ConnectionProvider.Gemini:
                    return _gemini;
                case ConnectionProvider.Qwen:
                    return _qwen;
                // Any other value throws ArgumentOutOfRangeException, including an integer cast to
                // the enum that names no member.
                default:
                    throw new ArgumentOutOfRangeException(nameof(provider));
            }
        }
    }

    internal sealed class OpenAiConnectionProviderIntegration : IConnectionProviderIntegration
    {
        private readonly ProviderConnectionTestService _service;

        public OpenAiConnectionProviderIntegration(ProviderConnectionTestService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        /// <summary>
        /// Checks only that the stored key is not null, empty or whitespace, without validating it.
        /// Null settings count as a missing key.
        /// </summary>
        public ConnectionProviderStatus GetStatus(ConnectionSettings settings)
        {
            return new ConnectionProviderStatus
            {
                StatusMessageKey = string.IsNullOrWhiteSpace(settings?.OpenAiApiKey)
                    ? "Options.Connection.Status.MissingKey"
                    : "Options.Connection.Status.StoredKey"
            };
        }

        /// <summary>
        /// Has no setup actions and returns the shared empty array.
        /// </summary>
        public IReadOnlyList<IProviderSetupAction> GetSetupActions(ConnectionSettings settings)
        {
            return Array.Empty<IProviderSetupAction>();
        }

        /// <summary>
        /// With null settings the key and both models reach the service as null. The bundled WAV
        /// sample, its media type and the shared expected terms are passed with them.
        /// </summary>
        public Task<ProviderConnectionTestResult> TestConnectionAsync(ConnectionSettings settings, CancellationToken cancellationToken)
        {
            return _service.TestOpenAiAsync(
                settings?.OpenAiApiKey,
                settings?.OpenAiModel,
                settings?.OpenAiSpeechModel,
                ConnectionTestSampleAudio.Bytes,
                "audio/wav",
                ConnectionProviderIntegrationShared.ExpectedSpeechTerms,
                cancellationToken);
        }
    }

    internal sealed class OpenAiCodexLocalConnectionProviderIntegration : IConnectionProviderIntegration
    {
        /// <summary>
        /// Static, so every instance returns this same two-action array for any settings.
        /// </summary>
        private static readonly IProviderSetupAction[] SetupActions = new IProviderSetupAction[]
        {
            new CodexCliSetupAction(),
            new CodexCliSignInAction()
        };

        private readonly ProviderConnectionTestService _service;
        private readonly ICodexCliProbe _codexCliProbe;
        private readonly IProviderTextClient _client;

        public OpenAiCodexLocalConnectionProviderIntegration(
            ProviderConnectionTestService service,
            ICodexCliProbe codexCliProbe,
            IProviderTextClient client = null)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _codexCliProbe = codexCliProbe ?? throw new ArgumentNullException(nameof(codexCliProbe));
            // The text client defaults to CodexCliTextClient when none is given.
            _client = client ?? new CodexCliTextClient();
        }

        /// <summary>
        /// Ignores settings and runs a fresh probe on every call. A null probe result yields a
        /// status whose four fields are all null.
        /// </summary>
        public ConnectionProviderStatus GetStatus(ConnectionSettings settings)
        {
            var result = this._codexCliProbe.ProbeAvailability();

            return new ConnectionProviderStatus
            {
                StatusMessageKey = result?.StatusMessageKey,
                StatusMessage = result?.StatusMessage,
                DetailKey = result?.DetailKey,
                Detail = result?.Detail
            };
        }

        public IReadOnlyList<IProviderSetupAction> GetSetupActions(ConnectionSettings settings)
        {
            return SetupActions;
        }

        public async Task<ProviderConnectionTestResult> TestConnectionAsync(
            ConnectionSettings settings,
            CancellationToken cancellationToken)
        {
            // A missing or blank model setting falls back to the provider's default model from
            // metadata; otherwise the value is trimmed, so "  m1 " becomes "m1".
            string requestedModel = string.IsNullOrWhiteSpace(settings?.OpenAiCodexLocalModel)
                ? ConnectionProviderMetadataResolver.Resolve(ConnectionProvider.OpenAiCodexLocal).GetDefaultModel()
                : settings.OpenAiCodexLocalModel.Trim();

            // The probe runs again here rather than reusing a status. A null result or a CLI that
            // is not installed ends the test before any request is sent.
            CodexCliProbeResult probeResult = _codexCliProbe.ProbeAvailability();
            if (probeResult == null || !probeResult.IsInstalled)
            {
                API.Logger?.Info(
                    "Codex local connection test blocked before request. Model={0}, StatusKey={1}, DetailPreview={2}.",
                    requestedModel,
                    string.IsNullOrWhiteSpace(probeResult?.StatusMessageKey) ? "<null>" : probeResult.StatusMessageKey,
                    ConnectionProviderIntegrationShared.BuildPreview(ConnectionProviderIntegrationShared.ResolveProbeDisplayDetail(probeResult)));

                // The blocked result carries the requested model, the probe's display detail as
                // the reply, and RequestFailed.
                return new ProviderConnectionTestResult
                {
                    Model = requestedModel,
                    ProviderReply = ConnectionProviderIntegrationShared.ResolveProbeDisplayDetail(probeResult),
                    FailureKind = ProviderConnectionFailureKind.RequestFailed
                };
            }

            // When the route is not available, the speech key, speech model and sample audio are
            // all passed as null, and ResolveSpeechClient also returns null.
            ResolvedVoiceInputRoute voiceRoute = ConnectionVoiceInputResolver.Resolve(
                settings,
                ConnectionProvider.OpenAiCodexLocal);
            // The Codex CLI client is the text client, and the second argument is passed as null.
            ProviderConnectionTestResult result = await this._service.TestTextProviderAsync(
                this._client,
                null,
                requestedModel,
                voiceRoute.IsAvailable ? voiceRoute.ApiKey : null,
                this.ResolveSpeechClient(voiceRoute),
                voiceRoute.IsAvailable ? voiceRoute.SpeechModel : null,
                voiceRoute.IsAvailable ? ConnectionTestSampleAudio.Bytes : null,
                "audio/wav",
                ConnectionProviderIntegrationShared.ExpectedSpeechTerms,
                cancellationToken).ConfigureAwait(false);
            // Applied after the call, so a speech failure on a borrowed route can become a
            // warning. A null result passes through unchanged, which the log line below allows
            // for.
            result = ConnectionProviderIntegrationShared.NormalizeBorrowedSpeechResult(result, voiceRoute);

            // Logs the result's model, falling back to the requested one, along with the failure
            // kind or "<null>" and a reply preview capped at 300 characters.
            API.Logger?.Info(
                "Codex local connection test finished. Model={0}, FailureKind={1}, ReplyPreview={2}.",
                result?.Model ?? requestedModel,
                result != null ? result.FailureKind.ToString() : "<null>",
                ConnectionProviderIntegrationShared.BuildPreview(result?.ProviderReply));

            return result;
        }

        /// <summary>
        /// Maps the route's speech provider to the matching client on the service. Any provider
        /// without a case, such as Anthropic, gets null, as does an unavailable route or one with
        /// no provider.
        /// </summary>
        private ISpeechToTextClient ResolveSpeechClient(ResolvedVoiceInputRoute voiceRoute)
        {
            if (!voiceRoute.IsAvailable || !voiceRoute.SpeechProvider.HasValue)
            {
                return null;
            }

            switch (voiceRoute.SpeechProvider.Value)
            {
                case ConnectionProvider.OpenAI:
                    return this._service.OpenAiSpeechClient;
                case ConnectionProvider.Gemini:
                    return this._service.GeminiSpeechClient;
                case ConnectionProvider.Qwen:
                    return this._service.QwenSpeechClient;
                default:
                    return null;
            }
        }
    }

    internal sealed class AnthropicConnectionProviderIntegration : IConnectionProviderIntegration
    {
        private readonly ProviderConnectionTestService _service;

        public AnthropicConnectionProviderIntegration(ProviderConnectionTestService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public ConnectionProviderStatus GetStatus(ConnectionSettings settings)
        {
            return new ConnectionProviderStatus
            {
                StatusMessageKey = string.IsNullOrWhiteSpace(settings?.AnthropicApiKey)
                    ? "Options.Connection.Status.MissingKey"
                    : "Options.Connection.Status.StoredKey"
            };
        }

        public IReadOnlyList<IProviderSetupAction> GetSetupActions(ConnectionSettings settings)
        {
            return Array.Empty<IProviderSetupAction>();
        }

        /// <summary>
        /// Without a usable route, calls the three-argument TestAnthropicAsync with no speech
        /// inputs. Otherwise it takes the borrowed-speech path.
        /// </summary>
        public Task<ProviderConnectionTestResult> TestConnectionAsync(ConnectionSettings settings, CancellationToken cancellationToken)
        {
            ResolvedVoiceInputRoute voiceRoute = ConnectionVoiceInputResolver.Resolve(settings, ConnectionProvider.Anthropic);
            if (!voiceRoute.IsAvailable || !voiceRoute.SpeechProvider.HasValue)
            {
                return this._service.TestAnthropicAsync(
                    settings?.AnthropicApiKey,
                    settings?.AnthropicModel,
                    cancellationToken);
            }

            return this.TestBorrowedSpeechConnectionAsync(settings, voiceRoute, cancellationToken);
        }

        /// <summary>
        /// Uses the same mapping as in the Codex local integration: OpenAI, Gemini and Qwen get
        /// their service clients, and every other case gets null.
        /// </summary>
        private ISpeechToTextClient ResolveSpeechClient(ResolvedVoiceInputRoute voiceRoute)
        {
            if (!voiceRoute.IsAvailable || !voiceRoute.SpeechProvider.HasValue)
            {
                return null;
            }

            switch (voiceRoute.SpeechProvider.Value)
            {
                case ConnectionProvider.OpenAI:
                    return this._service.OpenAiSpeechClient;
                case ConnectionProvider.Gemini:
                    return this._service.GeminiSpeechClient;
                case ConnectionProvider.Qwen:
                    return this._service.QwenSpeechClient;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only reached after TestConnectionAsync has checked IsAvailable and SpeechProvider, so
        /// the route's key and model are passed without further checks.
        /// </summary>
        private async Task<ProviderConnectionTestResult> TestBorrowedSpeechConnectionAsync(
            ConnectionSettings settings,
            ResolvedVoiceInputRoute voiceRoute,
            CancellationToken cancellationToken)
        {
            ProviderConnectionTestResult result = await this._service.TestAnthropicAsync(
                settings?.AnthropicApiKey,
                settings?.AnthropicModel,
                voiceRoute.ApiKey,
                this.ResolveSpeechClient(voiceRoute),
                voiceRoute.SpeechModel,
                ConnectionTestSampleAudio.Bytes,
                "audio/wav",
                ConnectionProviderIntegrationShared.ExpectedSpeechTerms,
                cancellationToken).ConfigureAwait(false);

            // Normalization can turn a speech-only failure into a warning.
            return ConnectionProviderIntegrationShared.NormalizeBorrowedSpeechResult(result, voiceRoute);
        }
    }

    internal sealed class GeminiConnectionProviderIntegration : IConnectionProviderIntegration
    {
        private readonly ProviderConnectionTestService _service;

        public GeminiConnectionProviderIntegration(ProviderConnectionTestService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        /// <summary>
        /// Uses the same key rule as the other key-based providers: a blank or missing GeminiApiKey
        /// gives MissingKey.
        /// </summary>
        public ConnectionProviderStatus GetStatus(ConnectionSettings settings)
        {
            return new ConnectionProviderStatus
            {
                StatusMessageKey = string.IsNullOrWhiteSpace(settings?.GeminiApiKey)
                    ? "Options.Connection.Status.MissingKey"
                    : "Options.Connection.Status.StoredKey"
            };
        }

        public IReadOnlyList<IProviderSetupAction> GetSetupActions(ConnectionSettings settings)
        {
            return Array.Empty<IProviderSetupAction>();
        }

        /// <summary>
        /// Passes the Gemini key, text model, speech model and sample audio directly; nulls flow
        /// through when settings is null.
        /// </summary>
        public Task<ProviderConnectionTestResult> TestConnectionAsync(ConnectionSettings settings, CancellationToken cancellationToken)
        {
            return this._service.TestGeminiAsync(
                settings?.GeminiApiKey,
                settings?.GeminiModel,
                settings?.GeminiSpeechModel,
                ConnectionTestSampleAudio.Bytes,
                "audio/wav",
                ConnectionProviderIntegrationShared.ExpectedSpeechTerms,
                cancellationToken);
        }
    }

    internal sealed class QwenConnectionProviderIntegration : IConnectionProviderIntegration
    {
        private readonly ProviderConnectionTestService _service;

        public QwenConnectionProviderIntegration(ProviderConnectionTestService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        /// <summary>
        /// Qwen status follows the same rule, based on QwenApiKey.
        /// </summary>
        public ConnectionProviderStatus GetStatus(ConnectionSettings settings)
        {
            return new ConnectionProviderStatus
            {
                StatusMessageKey = string.IsNullOrWhiteSpace(settings?.QwenApiKey)
                    ? "Options.Connection.Status.MissingKey"
                    : "Options.Connection.Status.StoredKey"
            };
        }

        public IReadOnlyList<IProviderSetupAction> GetSetupActions(ConnectionSettings settings)
        {
            return Array.Empty<IProviderSetupAction>();
        }

        /// <summary>
        /// Passes Qwen's own key, models and the sample audio; no voice route is consulted.
        /// </summary>
        public Task<ProviderConnectionTestResult> TestConnectionAsync(ConnectionSettings settings, CancellationToken cancellationToken)
        {
            return this._service.TestQwenAsync(
                settings?.QwenApiKey,
                settings?.QwenModel,
                settings?.QwenSpeechModel,
                ConnectionTestSampleAudio.Bytes,
                "audio/wav",
                ConnectionProviderIntegrationShared.ExpectedSpeechTerms,
                cancellationToken);
        }
    }

    internal static class ConnectionProviderIntegrationShared
    {
        /// <summary>
        /// Every test that sends the sample audio passes these terms to the service with it.
        /// </summary>
        public static readonly string[] ExpectedSpeechTerms = new[] { "skipper", "agent" };

        /// <summary>
        /// Mutates and returns the same instance. It changes nothing unless the route uses a
        /// borrowed provider, the failure is SpeechTestFailed and text validation succeeded.
        /// Example: a borrowed route with SpeechTestFailed and text passing becomes None with
        /// HasSpeechWarning true; the same result with text failing is returned unchanged.
        /// </summary>
        public static ProviderConnectionTestResult NormalizeBorrowedSpeechResult(
            ProviderConnectionTestResult result,
            ResolvedVoiceInputRoute voiceRoute)
        {
            if (result == null || voiceRoute == null || !voiceRoute.UsesBorrowedProvider)
            {
                return result;
            }

            if (result.FailureKind != ProviderConnectionFailureKind.SpeechTestFailed || !result.TextValidationSucceeded)
            {
                return result;
            }

            result.FailureKind = ProviderConnectionFailureKind.None;
            result.HasSpeechWarning = true;
            return result;
        }

        /// <summary>
        /// Picks the first non-blank value in this order: DetailKey, localized; Detail;
        /// StatusMessageKey, localized; then StatusMessage as is, even if that is blank or null. A
        /// null probe result gives null.
        /// </summary>
        public static string ResolveProbeDisplayDetail(CodexCliProbeResult probeResult)
        {
            if (probeResult == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(probeResult.DetailKey))
            {
                return API.GetLocalizedString(probeResult.DetailKey);
            }

            if (!string.IsNullOrWhiteSpace(probeResult.Detail))
            {
                return probeResult.Detail;
            }

            if (!string.IsNullOrWhiteSpace(probeResult.StatusMessageKey))
            {
                return API.GetLocalizedString(probeResult.StatusMessageKey);
            }

            return probeResult.StatusMessage;
        }

        /// <summary>
        /// Blank input becomes "&lt;null&gt;". Other input is trimmed and, if longer than 300
        /// characters, cut to 300 with "..." added, so a 450-character reply becomes 303 characters
        /// and a 300-character one is returned unchanged.
        /// </summary>
        public static string BuildPreview(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "<null>";
            }

            string trimmed = value.Trim();
            return trimmed.Length > 300
                ? trimmed.Substring(0, 300) + "..."
                : trimmed;
        }
    }
}
