/*
 * Stores and restores per-provider connection settings as named properties in a SQLite database
 * through PropertyStore. Each public overload opens its own connection with DatabaseBootstrapper,
 * hands it to the internal overload of the same name and disposes it when that call returns. Keys
 * follow the pattern "provider.<storage value>.<field>", built from ToStorageValue, so the
 * provider name strings must stay in step with ParseProvider. Values are normalized both when
 * loaded and when saved: blank text becomes null or a metadata default, and non-positive limits
 * fall back to model defaults. Advanced limits are read last because their defaults depend on the
 * model id loaded just before.
 */
using System;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    public static class ConnectionSettingsStore
    {
        /// <summary>
        /// Global key, not prefixed per provider; its presence alone is what
        /// HasSavedCurrentProvider checks.
        /// </summary>
        private const string CurrentProviderPropertyName = "provider.current";
        /// <summary>
        /// Global key whose text is converted only by ReasoningProfilePolicy, both on load and on
        /// save.
        /// </summary>
        private const string ReasoningProfilePropertyName = "connection.reasoning_profile";

        /// <summary>
        /// Opens a fresh connection per call, so a Load followed by a Save uses two separate
        /// connections.
        /// </summary>
        public static ConnectionSettings Load(string databasePath)
        {
            using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                return Load(connection);
            }
        }

        public static void Save(string databasePath, ConnectionSettings settings)
        {
            using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                Save(connection, settings);
            }
        }

        /// <summary>
        /// Lets callers tell an explicitly saved provider apart from the OpenAI fallback that Load
        /// returns when nothing is stored.
        /// </summary>
        public static bool HasSavedCurrentProvider(string databasePath)
        {
            using (var connection = DatabaseBootstrapper.OpenConnection(databasePath))
            {
                return HasSavedCurrentProvider(connection);
            }
        }

        /// <summary>
        /// Reads every property with its own PropertyStore call and builds a complete settings
        /// object even on an empty database, where each field takes its fallback.
        /// </summary>
        internal static ConnectionSettings Load(System.Data.SQLite.SQLiteConnection connection)
        {
            // A missing or unrecognized current provider parses as OpenAI. The reasoning profile
            // is passed through raw, so how a missing value is handled is up to
            // ReasoningProfilePolicy.
            var settings = new ConnectionSettings
            {
                CurrentProvider = ParseProvider(PropertyStore.GetString(connection, CurrentProviderPropertyName)),
                DefaultReasoningProfile = ReasoningProfilePolicy.ParseStorageValue(
                    PropertyStore.GetString(connection, ReasoningProfilePropertyName))
            };

            // API keys exist for four providers only; OpenAiCodexLocal has no key property in this
            // store. A blank or whitespace key loads as null, and any other key is trimmed.
            settings.OpenAiApiKey = NormalizeSecret(
                PropertyStore.GetString(connection, GetApiKeyPropertyName(ConnectionProvider.OpenAI)));
            settings.AnthropicApiKey = NormalizeSecret(
                PropertyStore.GetString(connection, GetApiKeyPropertyName(ConnectionProvider.Anthropic)));
            settings.GeminiApiKey = NormalizeSecret(
                PropertyStore.GetString(connection, GetApiKeyPropertyName(ConnectionProvider.Gemini)));
            settings.QwenApiKey = NormalizeSecret(
                PropertyStore.GetString(connection, GetApiKeyPropertyName(ConnectionProvider.Qwen)));
            // Every stored model id, including a missing one, goes through the provider's
            // NormalizeModelId. The result therefore follows that provider's rules rather than a
            // null check made here.
            settings.OpenAiModel = NormalizeModel(
                PropertyStore.GetString(connection, GetModelPropertyName(ConnectionProvider.OpenAI)),
                ConnectionProvider.OpenAI);
            settings.OpenAiCodexLocalModel = NormalizeModel(
                PropertyStore.GetString(connection, GetModelPropertyName(ConnectionProvider.OpenAiCodexLocal)),
                ConnectionProvider.OpenAiCodexLocal);
            settings.AnthropicModel = NormalizeModel(
                PropertyStore.GetString(connection, GetModelPropertyName(ConnectionProvider.Anthropic)),
                ConnectionProvider.Anthropic);
            settings.GeminiModel = NormalizeModel(
                PropertyStore.GetString(connection, GetModelPropertyName(ConnectionProvider.Gemini)),
                ConnectionProvider.Gemini);
            settings.QwenModel = NormalizeModel(
                PropertyStore.GetString(connection, GetModelPropertyName(ConnectionProvider.Qwen)),
                ConnectionProvider.Qwen);
            // A blank or missing speech model is replaced by the provider's default speech model,
            // so these fields are not left blank after Load.
            settings.OpenAiSpeechModel = NormalizeSpeechModel(
                PropertyStore.GetString(connection, GetSpeechModelPropertyName(ConnectionProvider.OpenAI)),
                ConnectionProvider.OpenAI);
            settings.OpenAiCodexLocalSpeechModel = NormalizeSpeechModel(
                PropertyStore.GetString(connection, GetSpeechModelPropertyName(ConnectionProvider.OpenAiCodexLocal)),
                ConnectionProvider.OpenAiCodexLocal);
            settings.AnthropicSpeechModel = NormalizeSpeechModel(
                PropertyStore.GetString(connection, GetSpeechModelPropertyName(ConnectionProvider.Anthropic)),
                ConnectionProvider.Anthropic);
            settings.GeminiSpeechModel = NormalizeSpeechModel(
                PropertyStore.GetString(connection, GetSpeechModelPropertyName(ConnectionProvider.Gemini)),
                ConnectionProvider.Gemini);
            settings.QwenSpeechModel = NormalizeSpeechModel(
                PropertyStore.GetString(connection, GetSpeechModelPropertyName(ConnectionProvider.Qwen)),
                ConnectionProvider.Qwen);
            // With nothing stored, a speech provider stays null. A stored but unrecognized name
            // becomes OpenAI, because non-blank text goes through ParseProvider.
            settings.OpenAiSpeechProvider = ParseNullableProvider(
                PropertyStore.GetString(connection, GetSpeechProviderPropertyName(ConnectionProvider.OpenAI)));
            settings.OpenAiCodexLocalSpeechProvider = ParseNullableProvider(
                PropertyStore.GetString(connection, GetSpeechProviderPropertyName(ConnectionProvider.OpenAiCodexLocal)));
            settings.AnthropicSpeechProvider = ParseNullableProvider(
                PropertyStore.GetString(connection, GetSpeechProviderPropertyName(ConnectionProvider.Anthropic)));
            settings.GeminiSpeechProvider = ParseNullableProvider(
                PropertyStore.GetString(connection, GetSpeechProviderPropertyName(ConnectionProvider.Gemini)));
            settings.QwenSpeechProvider = ParseNullableProvider(
                PropertyStore.GetString(connection, GetSpeechProviderPropertyName(ConnectionProvider.Qwen)));

            // This must come after the model assignments. Each call passes the already normalized
            // model id, so limits that are missing fall back to the defaults of the model actually
            // selected.
            settings.OpenAiAdvancedLimits = LoadAdvancedLimits(connection, ConnectionProvider.OpenAI, settings.OpenAiModel);
            settings.OpenAiCodexLocalAdvancedLimits = LoadAdvancedLimits(connection, ConnectionProvider.OpenAiCodexLocal, settings.OpenAiCodexLocalModel);
            settings.AnthropicAdvancedLimits = LoadAdvancedLimits(connection, ConnectionProvider.Anthropic, settings.AnthropicModel);
            settings.GeminiAdvancedLimits = LoadAdvancedLimits(connection, ConnectionProvider.Gemini, settings.GeminiModel);
            settings.QwenAdvancedLimits = LoadAdvancedLimits(connection, ConnectionProvider.Qwen, settings.QwenModel);

            return settings;
        }

        /// <summary>
        /// Throws before any property is written when settings is null. Otherwise it writes each
        /// property with a separate PropertyStore call, in the same grouping that Load reads them.
        /// </summary>
        internal static void Save(System.Data.SQLite.SQLiteConnection connection, ConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // The current provider is written as its storage value, for example Anthropic as
            // "anthropic", which ParseProvider maps back on load. An undefined enum value throws
            // here, before any other property is written.
            PropertyStore.SetString(
                connection,
                CurrentProviderPropertyName,
                ToStorageValue(settings.CurrentProvider),
                isEncrypted: false);
            // The profile goes through ReasoningProfilePolicy's storage conversion, which mirrors
            // its ParseStorageValue use in Load.
            PropertyStore.SetString(
                connection,
                ReasoningProfilePropertyName,
                ReasoningProfilePolicy.ToStorageValue(settings.DefaultReasoningProfile),
                isEncrypted: false);
            // API keys pass isEncrypted true while every other property passes false.
            PropertyStore.SetString(
                connection,
                GetApiKeyPropertyName(ConnectionProvider.OpenAI),
                NormalizeSecret(settings.OpenAiApiKey),
                isEncrypted: true);
            PropertyStore.SetString(
                connection,
                GetApiKeyPropertyName(ConnectionProvider.Anthropic),
                NormalizeSecret(settings.AnthropicApiKey),
                isEncrypted: true);
            PropertyStore.SetString(
                connection,
                GetApiKeyPropertyName(ConnectionProvider.Gemini),
                NormalizeSecret(settings.GeminiApiKey),
                isEncrypted: true);
            PropertyStore.SetString(
                connection,
                GetApiKeyPropertyName(ConnectionProvider.Qwen),
                NormalizeSecret(settings.QwenApiKey),
                isEncrypted: true);
            // Models are normalized again on save, so the stored id is the same string Load would
            // produce from it, and a round trip leaves it unchanged.
            PropertyStore.SetString(
                connection,
                GetModelPropertyName(ConnectionProvider.OpenAI),
                NormalizeModel(settings.OpenAiModel, ConnectionProvider.OpenAI),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetModelPropertyName(ConnectionProvider.OpenAiCodexLocal),
                NormalizeModel(settings.OpenAiCodexLocalModel, ConnectionProvider.OpenAiCodexLocal),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetModelPropertyName(ConnectionProvider.Anthropic),
                NormalizeModel(settings.AnthropicModel, ConnectionProvider.Anthropic),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetModelPropertyName(ConnectionProvider.Gemini),
                NormalizeModel(settings.GeminiModel, ConnectionProvider.Gemini),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetModelPropertyName(ConnectionProvider.Qwen),
                NormalizeModel(settings.QwenModel, ConnectionProvider.Qwen),
                isEncrypted: false);
            // A blank speech model is saved as the provider's default rather than as null, so the
            // default gets fixed into storage at save time.
            PropertyStore.SetString(
                connection,
                GetSpeechModelPropertyName(ConnectionProvider.OpenAI),
                NormalizeSpeechModel(settings.OpenAiSpeechModel, ConnectionProvider.OpenAI),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetSpeechModelPropertyName(ConnectionProvider.OpenAiCodexLocal),
                NormalizeSpeechModel(settings.OpenAiCodexLocalSpeechModel, ConnectionProvider.OpenAiCodexLocal),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetSpeechModelPropertyName(ConnectionProvider.Anthropic),
                NormalizeSpeechModel(settings.AnthropicSpeechModel, ConnectionProvider.Anthropic),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetSpeechModelPropertyName(ConnectionProvider.Gemini),
                NormalizeSpeechModel(settings.GeminiSpeechModel, ConnectionProvider.Gemini),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetSpeechModelPropertyName(ConnectionProvider.Qwen),
                NormalizeSpeechModel(settings.QwenSpeechModel, ConnectionProvider.Qwen),
                isEncrypted: false);
            // Speech providers are read through settings.GetSpeechProvider rather than the
            // per-provider properties. A null result goes through the nullable ToStorageValue
            // overload and is written as null.
            PropertyStore.SetString(
                connection,
                GetSpeechProviderPropertyName(ConnectionProvider.OpenAI),
                ToStorageValue(settings.GetSpeechProvider(ConnectionProvider.OpenAI)),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetSpeechProviderPropertyName(ConnectionProvider.OpenAiCodexLocal),
                ToStorageValue(settings.GetSpeechProvider(ConnectionProvider.OpenAiCodexLocal)),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetSpeechProviderPropertyName(ConnectionProvider.Anthropic),
                ToStorageValue(settings.GetSpeechProvider(ConnectionProvider.Anthropic)),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetSpeechProviderPropertyName(ConnectionProvider.Gemini),
                ToStorageValue(settings.GetSpeechProvider(ConnectionProvider.Gemini)),
                isEncrypted: false);
            PropertyStore.SetString(
                connection,
                GetSpeechProviderPropertyName(ConnectionProvider.Qwen),
                ToStorageValue(settings.GetSpeechProvider(ConnectionProvider.Qwen)),
                isEncrypted: false);
            // GetAdvancedLimits may return null. SaveAdvancedLimits replaces a null with default
            // limits, so all five limit keys are written for every provider.
            SaveAdvancedLimits(connection, ConnectionProvider.OpenAI, settings.GetAdvancedLimits(ConnectionProvider.OpenAI));
            SaveAdvancedLimits(connection, ConnectionProvider.OpenAiCodexLocal, settings.GetAdvancedLimits(ConnectionProvider.OpenAiCodexLocal));
            SaveAdvancedLimits(connection, ConnectionProvider.Anthropic, settings.GetAdvancedLimits(ConnectionProvider.Anthropic));
            SaveAdvancedLimits(connection, ConnectionProvider.Gemini, settings.GetAdvancedLimits(ConnectionProvider.Gemini));
            SaveAdvancedLimits(connection, ConnectionProvider.Qwen, settings.GetAdvancedLimits(ConnectionProvider.Qwen));
        }

        /// <summary>
        /// Returns true for any non-null stored string, even one ParseProvider would map to OpenAI.
        /// Only an absent value counts as "not saved".
        /// </summary>
        internal static bool HasSavedCurrentProvider(System.Data.SQLite.SQLiteConnection connection)
        {
            return PropertyStore.GetString(connection, CurrentProviderPropertyName) != null;
        }

        /// <summary>
        /// Key names come from the provider's storage value. For example, Gemini gives
        /// "provider.gemini.api_key". Like all the name builders below, it throws
        /// ArgumentOutOfRangeException for an undefined enum value.
        /// </summary>
        internal static string GetApiKeyPropertyName(ConnectionProvider provider)
        {
            return "provider." + ToStorageValue(provider) + ".api_key";
        }

        internal static string GetModelPropertyName(ConnectionProvider provider)
        {
            return "provider." + ToStorageValue(provider) + ".model";
        }

        internal static string GetSpeechModelPropertyName(ConnectionProvider provider)
        {
            return "provider." + ToStorageValue(provider) + ".speech_model";
        }

        internal static string GetSpeechProviderPropertyName(ConnectionProvider provider)
        {
            return "provider." + ToStorageValue(provider) + ".speech_provider";
        }

        /// <summary>
        /// Five limit keys per provider. For example, OpenAiCodexLocal gives
        /// "provider.openai_codex_local.context_window_tokens".
        /// </summary>
        internal static string GetContextWindowTokensPropertyName(ConnectionProvider provider)
        {
            return "provider." + ToStorageValue(provider) + ".context_window_tokens";
        }

        internal static string GetReservedOutputTokensPropertyName(ConnectionProvider provider)
        {
            return "provider." + ToStorageValue(provider) + ".reserved_output_tokens";
        }

        internal static string GetMaxSingleRequestTokensPropertyName(ConnectionProvider provider)
        {
            return "provider." + ToStorageValue(provider) + ".max_single_request_tokens";
        }

        internal static string GetTokensPerMinutePropertyName(ConnectionProvider provider)
        {
            return "provider." + ToStorageValue(provider) + ".tokens_per_minute";
        }

        internal static string GetRequestsPerMinutePropertyName(ConnectionProvider provider)
        {
            return "provider." + ToStorageValue(provider) + ".requests_per_minute";
        }

        /// <summary>
        /// Matching ignores case and surrounding whitespace, so " Qwen " gives Qwen. Null, empty,
        /// "openai" and any unrecognized text all give OpenAI, so parsing never throws.
        /// </summary>
        internal static ConnectionProvider ParseProvider(string value)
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
                case "":
                    return ConnectionProvider.OpenAI;
                default:
                    return ConnectionProvider.OpenAI;
            }
        }

        /// <summary>
        /// This is the inverse of ParseProvider for the five defined members. The returned strings
        /// are part of every stored key name and value, so changing one orphans existing data.
        /// </summary>
        internal static string ToStorageValue(ConnectionProvider provider)
        {
            switch (provider)
            {
                case ConnectionProvider.OpenAI:
                    return "openai";
                case ConnectionProvider.OpenAiCodexLocal:
                    return "openai_codex_local";
                case ConnectionProvider.Anthropic:
                    return "anthropic";
                case ConnectionProvider.Gemini:
                    return "gemini";
                case ConnectionProvider.Qwen:
                    return "qwen";
                default:
                    throw new ArgumentOutOfRangeException(nameof(provider));
            }
        }

        /// <summary>
        /// Null stays null, so an unset speech provider is stored without a name instead of
        /// defaulting to OpenAI.
        /// </summary>
        internal static string ToStorageValue(ConnectionProvider? provider)
        {
            if (provider == null)
            {
                return null;
            }

            return ToStorageValue(provider.Value);
        }

        /// <summary>
        /// Turns a blank key into null and trims the rest. For example, "   " gives null and "  abc
        /// " gives "abc".
        /// </summary>
        private static string NormalizeSecret(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Trim();
        }

        /// <summary>
        /// Leaves all handling to the provider metadata, including null and blank input, so Load
        /// and Save apply identical rules.
        /// </summary>
        private static string NormalizeModel(string value, ConnectionProvider provider)
        {
            return ConnectionProviderMetadataResolver
                .Resolve(provider)
                .NormalizeModelId(value);
        }

        /// <summary>
        /// Unlike NormalizeModel, only a blank value is replaced, using the provider's default
        /// speech model. Any other value is just trimmed and not checked against known models.
        /// </summary>
        private static string NormalizeSpeechModel(string value, ConnectionProvider provider)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return ConnectionProviderMetadataResolver
                    .Resolve(provider)
                    .GetDefaultSpeechModel();
            }

            return value.Trim();
        }

        /// <summary>
        /// Blank text gives null, meaning no speech provider override. Any other text is parsed, so
        /// unknown names become OpenAI.
        /// </summary>
        private static ConnectionProvider? ParseNullableProvider(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? (ConnectionProvider?)null
                : ParseProvider(value);
        }

        /// <summary>
        /// Starts from the default limits of the descriptor for the given model id. Each stored
        /// value wins only if it is a positive number. For example, a stored context window of 0 or
        /// none yields the default, and a stored 8000 yields 8000.
        /// </summary>
        private static ConnectionAdvancedLimits LoadAdvancedLimits(
            System.Data.SQLite.SQLiteConnection connection,
            ConnectionProvider provider,
            string modelId)
        {
            var defaults = ConnectionProviderMetadataResolver
                .Resolve(provider)
                .GetModelDescriptor(modelId)
                .CreateDefaultAdvancedLimits();

            // The three required limits always end up as an int. The two per-minute limits keep
            // the default, which may itself be null.
            return new ConnectionAdvancedLimits
            {
                ContextWindowTokens = NormalizePositiveInt(
                    PropertyStore.GetInt32(connection, GetContextWindowTokensPropertyName(provider)),
                    defaults.ContextWindowTokens),
                ReservedOutputTokens = NormalizePositiveInt(
                    PropertyStore.GetInt32(connection, GetReservedOutputTokensPropertyName(provider)),
                    defaults.ReservedOutputTokens),
                MaxSingleRequestTokens = NormalizePositiveInt(
                    PropertyStore.GetInt32(connection, GetMaxSingleRequestTokensPropertyName(provider)),
                    defaults.MaxSingleRequestTokens),
                TokensPerMinute = NormalizeOptionalPositiveInt(
                    PropertyStore.GetInt32(connection, GetTokensPerMinutePropertyName(provider)),
                    defaults.TokensPerMinute),
                RequestsPerMinute = NormalizeOptionalPositiveInt(
                    PropertyStore.GetInt32(connection, GetRequestsPerMinutePropertyName(provider)),
                    defaults.RequestsPerMinute)
            };
        }

        /// <summary>
        /// Writes all five limit keys for one provider. When limits is null, it uses the defaults
        /// of the descriptor returned for a null model id.
        /// </summary>
        private static void SaveAdvancedLimits(
            System.Data.SQLite.SQLiteConnection connection,
            ConnectionProvider provider,
            ConnectionAdvancedLimits limits)
        {
            var normalized = limits ?? ConnectionProviderMetadataResolver
                .Resolve(provider)
                .GetModelDescriptor(null)
                .CreateDefaultAdvancedLimits();

            // A non-positive required limit is stored as 0. Because Load treats 0 as not positive,
            // it reads back as the model default. For example, ReservedOutputTokens of -5 is saved
            // as 0 and loaded as the descriptor's default.
            PropertyStore.SetInt32(
                connection,
                GetContextWindowTokensPropertyName(provider),
                NormalizePositiveInt(normalized.ContextWindowTokens, 0),
                isEncrypted: false);
            PropertyStore.SetInt32(
                connection,
                GetReservedOutputTokensPropertyName(provider),
                NormalizePositiveInt(normalized.ReservedOutputTokens, 0),
                isEncrypted: false);
            PropertyStore.SetInt32(
                connection,
                GetMaxSingleRequestTokensPropertyName(provider),
                NormalizePositiveInt(normalized.MaxSingleRequestTokens, 0),
                isEncrypted: false);
            // A non-positive or null per-minute limit becomes null, and SetOptionalInt32 then
            // writes null through SetString instead of an integer.
            SetOptionalInt32(connection, GetTokensPerMinutePropertyName(provider), NormalizeOptionalPositiveInt(normalized.TokensPerMinute, null));
            SetOptionalInt32(connection, GetRequestsPerMinutePropertyName(provider), NormalizeOptionalPositiveInt(normalized.RequestsPerMinute, null));
        }

        /// <summary>
        /// Keeps a positive value and otherwise returns the fallback. For example, (null, 4096)
        /// gives 4096, (-1, 4096) gives 4096, and (2048, 4096) gives 2048.
        /// </summary>
        private static int NormalizePositiveInt(int? value, int fallback)
        {
            return value.HasValue && value.Value > 0
                ? value.Value
                : fallback;
        }

        /// <summary>
        /// Follows the same rule as NormalizePositiveInt, but the fallback may be null, so an unset
        /// optional limit stays unset.
        /// </summary>
        private static int? NormalizeOptionalPositiveInt(int? value, int? fallback)
        {
            return value.HasValue && value.Value > 0
                ? value
                : fallback;
        }

        /// <summary>
        /// Positive values are stored as integers. Zero, negative or null values are written as a
        /// null string, so the key holds no number.
        /// </summary>
        private static void SetOptionalInt32(
            System.Data.SQLite.SQLiteConnection connection,
            string propertyName,
            int? value)
        {
            if (value.HasValue && value.Value > 0)
            {
                PropertyStore.SetInt32(connection, propertyName, value.Value, isEncrypted: false);
                return;
            }

            PropertyStore.SetString(connection, propertyName, null, isEncrypted: false);
        }
    }
}
