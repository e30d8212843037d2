/*
 * Records which connection configuration last passed validation, as seven
 * "connection.validation.*" properties in the same property store as the settings. API keys are
 * never stored here, only fingerprints produced by
 * ConnectionStateEvaluator.ComputeApiKeyFingerprint, and every property is written unencrypted.
 * Reconcile and MarkCurrentConfigurationValidated compare the saved state with the current
 * ConnectionSettings through ConnectionStateEvaluator.MatchesConfiguration, then keep, replace or
 * clear it. Public overloads open and dispose a connection per call, while internal overloads work
 * on a connection the caller supplies.
 */
using System;
using System.Globalization;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Snapshot of a validated configuration. ValidatedUtc is plain text; when this store fills it
    /// in, it uses the round-trip "O" format in invariant culture.
    /// </summary>
    public sealed class ConnectionValidationState
    {
        public ConnectionProvider Provider { get; set; }
        public string Model { get; set; }
        public string SpeechModel { get; set; }
        public ConnectionProvider? SpeechProvider { get; set; }
        public string SpeechApiKeyFingerprint { get; set; }
        public string ApiKeyFingerprint { get; set; }
        public string ValidatedUtc { get; set; }
    }

    public static class ConnectionValidationStateStore
    {
        private const string ProviderPropertyName = "connection.validation.provider";
        private const string ModelPropertyName = "connection.validation.model";
        private const string SpeechProviderPropertyName = "connection.validation.speech_provider";
        private const string SpeechModelPropertyName = "connection.validation.speech_model";
        private const string SpeechApiKeyFingerprintPropertyName = "connection.validation.speech_api_key_fingerprint";
        private const string ApiKeyFingerprintPropertyName = "connection.validation.api_key_fingerprint";
        private const string ValidatedUtcPropertyName = "connection.validation.validated_utc";

        public static ConnectionValidationState Load(string databasePath)
        {
            using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                return Load(connection);
            }
        }

        public static void Save(string databasePath, ConnectionValidationState validationState)
        {
            using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                Save(connection, validationState);
            }
        }

        public static void Clear(string databasePath)
        {
            using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                Clear(connection);
            }
        }

        public static void Reconcile(string databasePath, ConnectionSettings settings, ConnectionValidationState successfulValidation)
        {
            using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                Reconcile(connection, settings, successfulValidation);
            }
        }

        public static bool MarkCurrentConfigurationValidated(string databasePath, ConnectionSettings settings)
        {
            using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                return MarkCurrentConfigurationValidated(connection, settings);
            }
        }

        /// <summary>
        /// Reads all seven properties before deciding anything, because state counts as present if
        /// any one of them holds text.
        /// </summary>
        internal static ConnectionValidationState Load(System.Data.SQLite.SQLiteConnection connection)
        {
            var provider = PropertyStore.GetString(connection, ProviderPropertyName);
            var model = PropertyStore.GetString(connection, ModelPropertyName);
            var speechProvider = PropertyStore.GetString(connection, SpeechProviderPropertyName);
            var speechModel = PropertyStore.GetString(connection, SpeechModelPropertyName);
            var speechApiKeyFingerprint = PropertyStore.GetString(connection, SpeechApiKeyFingerprintPropertyName);
            var fingerprint = PropertyStore.GetString(connection, ApiKeyFingerprintPropertyName);
            var validatedUtc = PropertyStore.GetString(connection, ValidatedUtcPropertyName);

            // Returns null only when every property is missing or blank, which is also what Clear
            // leaves behind.
            if (string.IsNullOrWhiteSpace(provider) &&
                string.IsNullOrWhiteSpace(model) &&
                string.IsNullOrWhiteSpace(speechProvider) &&
                string.IsNullOrWhiteSpace(speechModel) &&
                string.IsNullOrWhiteSpace(speechApiKeyFingerprint) &&
                string.IsNullOrWhiteSpace(fingerprint) &&
                string.IsNullOrWhiteSpace(validatedUtc))
            {
                return null;
            }

            // If other fields exist but the provider is missing, the provider parses as OpenAI.
            // The model is then normalized with that provider's rules, and only when it is
            // non-blank.
            var parsedProvider = ParseProvider(provider);
            return new ConnectionValidationState
            {
                Provider = parsedProvider,
                Model = NormalizeProviderModel(parsedProvider, model),
                SpeechProvider = ParseNullableProvider(speechProvider),
                SpeechModel = NormalizeText(speechModel),
                SpeechApiKeyFingerprint = NormalizeText(speechApiKeyFingerprint),
                ApiKeyFingerprint = NormalizeText(fingerprint),
                ValidatedUtc = NormalizeText(validatedUtc)
            };
        }

        /// <summary>
        /// Unlike the settings store, a null state does not throw. It clears all validation
        /// properties instead.
        /// </summary>
        internal static void Save(System.Data.SQLite.SQLiteConnection connection, ConnectionValidationState validationState)
        {
            if (validationState == null)
            {
                Clear(connection);
                return;
            }

            var provider = validationState.Provider;
            // This ToStorageValue never throws. An undefined enum value is stored as "openai".
            PropertyStore.SetString(connection, ProviderPropertyName, ToStorageValue(provider), isEncrypted: false);
            PropertyStore.SetString(connection, ModelPropertyName, NormalizeProviderModel(provider, validationState.Model), isEncrypted: false);
            PropertyStore.SetString(connection, SpeechProviderPropertyName, ToStorageValue(validationState.SpeechProvider), isEncrypted: false);
            PropertyStore.SetString(connection, SpeechModelPropertyName, NormalizeText(validationState.SpeechModel), isEncrypted: false);
            PropertyStore.SetString(connection, SpeechApiKeyFingerprintPropertyName, NormalizeText(validationState.SpeechApiKeyFingerprint), isEncrypted: false);
            PropertyStore.SetString(connection, ApiKeyFingerprintPropertyName, NormalizeText(validationState.ApiKeyFingerprint), isEncrypted: false);
            PropertyStore.SetString(connection, ValidatedUtcPropertyName, NormalizeText(validationState.ValidatedUtc), isEncrypted: false);
        }

        /// <summary>
        /// Writes null to all seven properties, so a later Load returns null.
        /// </summary>
        internal static void Clear(System.Data.SQLite.SQLiteConnection connection)
        {
            PropertyStore.SetString(connection, ProviderPropertyName, null, isEncrypted: false);
            PropertyStore.SetString(connection, ModelPropertyName, null, isEncrypted: false);
            PropertyStore.SetString(connection, SpeechProviderPropertyName, null, isEncrypted: false);
            PropertyStore.SetString(connection, SpeechModelPropertyName, null, isEncrypted: false);
            PropertyStore.SetString(connection, SpeechApiKeyFingerprintPropertyName, null, isEncrypted: false);
            PropertyStore.SetString(connection, ApiKeyFingerprintPropertyName, null, isEncrypted: false);
            PropertyStore.SetString(connection, ValidatedUtcPropertyName, null, isEncrypted: false);
        }

        /// <summary>
        /// Saves the new validation only if it matches the current settings. If it does not, the
        /// stored state is kept when it still matches and cleared otherwise.
        /// </summary>
        internal static void Reconcile(System.Data.SQLite.SQLiteConnection connection, ConnectionSettings settings, ConnectionValidationState successfulValidation)
        {
            // Null settings are replaced with a default ConnectionSettings, so matching runs
            // against defaults rather than throwing.
            var normalizedSettings = settings ?? new ConnectionSettings();
            if (successfulValidation != null &&
                ConnectionStateEvaluator.MatchesConfiguration(normalizedSettings, successfulValidation))
            {
                // The timestamp is written onto the caller's object itself, so after this call the
                // caller sees the stamped ValidatedUtc.
                if (string.IsNullOrWhiteSpace(successfulValidation.ValidatedUtc))
                {
                    successfulValidation.ValidatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                }

                Save(connection, successfulValidation);
                return;
            }

            // Load can return null here when nothing is stored. What counts as a match is decided
            // entirely by MatchesConfiguration.
            var savedState = Load(connection);
            if (ConnectionStateEvaluator.MatchesConfiguration(normalizedSettings, savedState))
            {
                return;
            }

            // Stale state that matches neither the new validation nor the current settings is
            // removed completely.
            Clear(connection);
        }

        /// <summary>
        /// Returns true only when it writes a new record. It returns false when the current
        /// provider is not configured or when the saved state already matches.
        /// </summary>
        internal static bool MarkCurrentConfigurationValidated(System.Data.SQLite.SQLiteConnection connection, ConnectionSettings settings)
        {
            var normalizedSettings = settings ?? new ConnectionSettings();
            var provider = normalizedSettings.CurrentProvider;
            if (!ConnectionProviderMetadataResolver.Resolve(provider).IsConfigured(normalizedSettings))
            {
                return false;
            }

            // The fingerprint and voice-input resolution are computed before the saved state is
            // loaded, and are used only if a new record is written.
            var apiKeyFingerprint = ConnectionStateEvaluator.ComputeApiKeyFingerprint(normalizedSettings.GetApiKey(provider));
            var resolvedVoiceInput = ConnectionVoiceInputResolver.Resolve(normalizedSettings, provider);

            var savedState = Load(connection);
            // An existing matching record is left as it is, so its original ValidatedUtc is kept
            // instead of refreshed.
            if (ConnectionStateEvaluator.MatchesConfiguration(normalizedSettings, savedState))
            {
                return false;
            }

            // The speech fields are filled only when voice input is available, otherwise they stay
            // null. The speech fingerprint is taken from the resolved voice API key, which may
            // belong to a different provider than the main key.
            Save(connection, new ConnectionValidationState
            {
                Provider = provider,
                Model = normalizedSettings.GetModel(provider),
                SpeechProvider = resolvedVoiceInput.IsAvailable
                    ? resolvedVoiceInput.SpeechProvider
                    : (ConnectionProvider?)null,
                SpeechModel = resolvedVoiceInput.IsAvailable
                    ? resolvedVoiceInput.SpeechModel
                    : null,
                SpeechApiKeyFingerprint = resolvedVoiceInput.IsAvailable
                    ? ConnectionStateEvaluator.ComputeApiKeyFingerprint(resolvedVoiceInput.ApiKey)
                    : null,
                ApiKeyFingerprint = apiKeyFingerprint,
                ValidatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            });

            return true;
        }

        /// <summary>
        /// Same mapping as ConnectionSettingsStore.ParseProvider: trimmed and case-insensitive,
        /// with unknown or missing text giving OpenAI.
        /// </summary>
        private static ConnectionProvider ParseProvider(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "openai_codex_local":
                    return ConnectionProvider.OpenAiCodexLocal;
                case "anthropic":
                    return ConnectionProvider.Anthropic;
                case "gemini":
                    return ConnectionProvider.Gemini;
                case "qwen":
                    return ConnectionProvider.Qwen;
                case "openai":
                default:
                    return ConnectionProvider.OpenAI;
            }
        }

        private static string ToStorageValue(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAiCodexLocal:
                    return "openai_codex_local";
                case ConnectionProvider.Anthropic:
                    return "anthropic";
                case ConnectionProvider.Gemini:
                    return "gemini";
                case ConnectionProvider.Qwen:
                    return "qwen";
                case ConnectionProvider.OpenAI:
                default:
                    return "openai";
            }
        }

        private static string ToStorageValue(ConnectionProvider? provider)
        {
            return provider.HasValue ? ToStorageValue(provider.Value) : null;
        }

        /// <summary>
        /// A blank model gives null without consulting the metadata, unlike the settings store,
        /// where NormalizeModelId also receives blank values.
        /// </summary>
        private static string NormalizeProviderModel(ConnectionProvider provider, string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : ConnectionProviderMetadataResolver
                    .Resolve(provider)
                    .NormalizeModelId(value);
        }

        /// <summary>
        /// Blank text gives null and anything else is trimmed. This is applied to both
        /// fingerprints, the speech model and the timestamp.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Blank text means no speech provider was recorded. Non-blank text parses, with unknown
        /// names giving OpenAI.
        /// </summary>
        private static ConnectionProvider? ParseNullableProvider(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? (ConnectionProvider?)null
                : ParseProvider(value);
        }
    }
}
