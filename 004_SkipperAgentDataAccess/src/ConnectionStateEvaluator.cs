/*
 * Turns settings and a saved validation record into the snapshot the pane shows, and decides
 * whether sending is allowed. Evaluate resolves the current provider's metadata, checks
 * configuration, then compares the saved record with the settings through MatchesConfiguration.
 * That method compares API keys through their SHA-256 fingerprints, so the plain key itself is
 * never compared. Null settings are replaced with an empty instance, and a null validation record
 * counts as not validated.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// What the pane shows about the current provider: its model, whether it is configured and
    /// whether the configuration passed validation.
    /// </summary>
    public sealed class ConnectionStateSnapshot
    {
        public ConnectionProvider Provider { get; set; }
        public string Model { get; set; }
        public bool HasApiKey { get; set; }
        public bool IsValidated { get; set; }
        public bool SupportsMicrophone { get; set; }
        public ConnectionStateKind StateKind { get; set; }
    }

    public static class ConnectionStateEvaluator
    {
        /// <summary>
        /// NotConfigured without the provider's credentials, Ready when the saved validation still
        /// matches the settings, Configured otherwise.
        /// </summary>
        public static ConnectionStateSnapshot Evaluate(ConnectionSettings settings, ConnectionValidationState validationState)
        {
            // A null settings object is evaluated as an empty one: the enum's default provider
            // with no keys or models.
            var normalizedSettings = settings ?? new ConnectionSettings();
            var provider = normalizedSettings.CurrentProvider;
            var metadata = ConnectionProviderMetadataResolver.Resolve(provider);
            bool isConfigured = metadata.IsConfigured(normalizedSettings);
            // Validation counts only once the provider is configured, so a record left from
            // earlier cannot mark a provider without credentials as Ready.
            bool isValidated = isConfigured && MatchesConfiguration(normalizedSettings, validationState);

            // Example: an OpenAI key is present but the model changed after validation;
            // isConfigured is true, MatchesConfiguration fails on the model, so StateKind is
            // Configured. HasApiKey mirrors isConfigured, so it is true for the local Codex
            // provider even without a key.
            return new ConnectionStateSnapshot
            {
                Provider = provider,
                Model = metadata.NormalizeModelId(normalizedSettings.GetModel(provider)),
                HasApiKey = isConfigured,
                IsValidated = isValidated,
                SupportsMicrophone = ConnectionVoiceInputResolver.Resolve(normalizedSettings, provider).IsAvailable,
                StateKind = !isConfigured
                    ? ConnectionStateKind.NotConfigured
                    : isValidated ? ConnectionStateKind.Ready : ConnectionStateKind.Configured
            };
        }

        public static bool CanSend(ConnectionStateSnapshot connectionState)
        {
            // Configured but unvalidated settings may still send; only a null snapshot or
            // NotConfigured blocks it.
            return connectionState != null && connectionState.StateKind != ConnectionStateKind.NotConfigured;
        }

        /// <summary>
        /// Answers from the provider's own catalog only and ignores any borrowed speech provider,
        /// unlike the SupportsMicrophone value Evaluate stores.
        /// </summary>
        public static bool SupportsMicrophone(ConnectionProvider provider, string model)
        {
            return ConnectionProviderMetadataResolver.Resolve(provider).SupportsSpeechModel();
        }

        /// <summary>
        /// The validation matches while provider, model and API key are unchanged; the key is
        /// compared by fingerprint.
        /// </summary>
        public static bool MatchesConfiguration(ConnectionSettings settings, ConnectionValidationState validationState)
        {
            // A record for another provider never matches, even when model and key agree.
            if (settings == null || validationState == null || validationState.Provider != settings.CurrentProvider)
            {
                return false;
            }

            var provider = settings.CurrentProvider;
            var metadata = ConnectionProviderMetadataResolver.Resolve(provider);
            // Both model ids are normalized, so a blank saved model matches a blank current model
            // or the default one, and case is ignored. For a provider with no key, both
            // fingerprints are null, and string.Equals counts two nulls as equal.
            return string.Equals(
                       metadata.NormalizeModelId(validationState.Model),
                       metadata.NormalizeModelId(settings.GetModel(provider)),
                       StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(
                       validationState.ApiKeyFingerprint,
                       ComputeApiKeyFingerprint(settings.GetApiKey(provider)),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// SHA-256 of the trimmed key as lowercase hex; null for a blank key.
        /// </summary>
        public static string ComputeApiKeyFingerprint(string apiKey)
        {
            // A null key, an empty key and a whitespace-only key all give null here, so none of
            // them is ever hashed.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return null;
            }

            using (var sha256 = SHA256.Create())
            {
                // Trimming first gives keys that differ only by surrounding whitespace the same
                // fingerprint.
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(apiKey.Trim()));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    // Two hex digits per byte turn the 32-byte hash into a 64-character string.
                    builder.Append(value.ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
