using System;
using System.Collections.Generic;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Which provider, model and key transcribe voice input for a chat provider.
    /// </summary>
    public sealed class ResolvedVoiceInputRoute
    {
        public bool IsAvailable { get; set; }
        public ConnectionProvider? SpeechProvider { get; set; }
        public string SpeechModel { get; set; }
        public string ApiKey { get; set; }
        /// <summary>
        /// True when speech goes through another provider than the chat provider.
        /// </summary>
        public bool UsesBorrowedProvider { get; set; }
    }

    public static class ConnectionVoiceInputResolver
    {
        private static readonly ConnectionProvider[] AllProviders =
            (ConnectionProvider[])Enum.GetValues(typeof(ConnectionProvider));

        /// <summary>
        /// A provider with its own speech model uses it with its own key; any other provider uses
        /// the speech provider chosen for it, if that one is still borrowable.
        /// </summary>
        public static ResolvedVoiceInputRoute Resolve(ConnectionSettings settings, ConnectionProvider provider)
        {
            var normalizedSettings = settings ?? new ConnectionSettings();
            var metadata = ConnectionProviderMetadataResolver.Resolve(provider);
            if (metadata.SupportsSpeechModel())
            {
                string apiKey = normalizedSettings.GetApiKey(provider);
                return new ResolvedVoiceInputRoute
                {
                    IsAvailable = metadata.IsConfigured(normalizedSettings),
                    SpeechProvider = provider,
                    SpeechModel = NormalizeSpeechModel(normalizedSettings.GetSpeechModel(provider), provider),
                    ApiKey = apiKey
                };
            }

            var speechProvider = normalizedSettings.GetSpeechProvider(provider);
            if (!speechProvider.HasValue || !IsBorrowable(normalizedSettings, speechProvider.Value, provider))
            {
                return new ResolvedVoiceInputRoute();
            }

            return new ResolvedVoiceInputRoute
            {
                IsAvailable = true,
                SpeechProvider = speechProvider,
                SpeechModel = NormalizeSpeechModel(normalizedSettings.GetSpeechModel(provider), speechProvider.Value),
                ApiKey = normalizedSettings.GetApiKey(speechProvider.Value),
                UsesBorrowedProvider = true
            };
        }

        /// <summary>
        /// The other providers that have a speech model and a stored API key.
        /// </summary>
        public static ConnectionProvider[] GetBorrowableProviders(ConnectionSettings settings, ConnectionProvider provider)
        {
            var normalizedSettings = settings ?? new ConnectionSettings();
            var result = new List<ConnectionProvider>();
            foreach (var candidate in AllProviders)
            {
                if (IsBorrowable(normalizedSettings, candidate, provider))
                {
                    result.Add(candidate);
                }
            }

            return result.ToArray();
        }

        private static bool IsBorrowable(ConnectionSettings settings, ConnectionProvider candidate, ConnectionProvider provider)
        {
            return candidate != provider &&
                   ConnectionProviderMetadataResolver.Resolve(candidate).SupportsSpeechModel() &&
                   !string.IsNullOrWhiteSpace(settings.GetApiKey(candidate));
        }

        private static string NormalizeSpeechModel(string speechModel, ConnectionProvider speechProvider)
        {
            return string.IsNullOrWhiteSpace(speechModel)
                ? ConnectionProviderMetadataResolver.Resolve(speechProvider).GetDefaultSpeechModel()
                : speechModel.Trim();
        }
    }
}
