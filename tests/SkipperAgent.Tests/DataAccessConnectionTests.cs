/*
 * Tests two parts of the connection logic. The first is how the evaluated connection state moves
 * from Configured to Ready and back, as a validation stamp is saved and the key then changes in
 * memory. The second is how voice input for a chat provider is routed through a borrowed speech
 * provider. The class sits in the shared database collection, so the profile and database that
 * TestDatabase creates are not switched by another test while it runs.
 */
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Xunit;

namespace SkipperAgent.Tests
{
    [Collection(DatabaseCollection.Name)]
    public class DataAccessConnectionTests
    {
        [Fact]
        public void ConnectionState_IsReadyOnlyWhileTheValidatedKeyAndModelAreUnchanged()
        {
            string databasePath = TestDatabase.CreateFresh();
            ConnectionSettingsStore.Save(databasePath, new ConnectionSettings { CurrentProvider = ConnectionProvider.Gemini, GeminiApiKey = "key-1" });
            ConnectionSettings settings = ConnectionSettingsStore.Load(databasePath);
            Assert.Equal(ConnectionStateKind.Configured, ConnectionStateEvaluator.Evaluate(settings, ConnectionValidationStateStore.Load(databasePath)).StateKind);

            // Evaluate compares the settings it is given with this stored stamp, so changing the
            // key in memory alone is enough to drop back to Configured.
            Assert.True(ConnectionValidationStateStore.MarkCurrentConfigurationValidated(databasePath, settings));
            ConnectionStateSnapshot ready = ConnectionStateEvaluator.Evaluate(settings, ConnectionValidationStateStore.Load(databasePath));
            // Only the in-memory object changes and nothing is saved, which the check on the
            // reloaded key below confirms.
            settings.GeminiApiKey = "key-2";
            ConnectionStateSnapshot changed = ConnectionStateEvaluator.Evaluate(settings, ConnectionValidationStateStore.Load(databasePath));

            Assert.Equal(ConnectionStateKind.Ready, ready.StateKind);
            Assert.Equal("key-1", ConnectionSettingsStore.Load(databasePath).GeminiApiKey);
            Assert.Equal(ConnectionStateKind.Configured, changed.StateKind);
            // Empty settings with no validation state at all report that no API key is present.
            Assert.False(ConnectionStateEvaluator.Evaluate(new ConnectionSettings(), null).HasApiKey);
        }

        [Fact]
        public void VoiceInput_BorrowsTheChosenSpeechProviderOnlyWhileItHasAKey()
        {
            var settings = new ConnectionSettings
            {
                CurrentProvider = ConnectionProvider.Anthropic,
                AnthropicApiKey = "a",
                AnthropicSpeechProvider = ConnectionProvider.OpenAI,
                OpenAiApiKey = "o"
            };

            // Anthropic is the chat provider, but its speech setting names OpenAI, so the voice
            // route should carry the OpenAI key instead.
            ResolvedVoiceInputRoute borrowed = ConnectionVoiceInputResolver.Resolve(settings, ConnectionProvider.Anthropic);
            // Once the borrowed provider has no key, the route becomes unavailable even though the
            // Anthropic key is still set.
            settings.OpenAiApiKey = null;
            ResolvedVoiceInputRoute withoutKey = ConnectionVoiceInputResolver.Resolve(settings, ConnectionProvider.Anthropic);

            Assert.True(borrowed.IsAvailable && borrowed.UsesBorrowedProvider);
            Assert.Equal(ConnectionProvider.OpenAI, borrowed.SpeechProvider);
            Assert.Equal("o", borrowed.ApiKey);
            // No speech model is set in these settings, so the route's model is expected to be
            // OpenAI's default speech model from its metadata.
            Assert.Equal(ConnectionProviderMetadataResolver.Resolve(ConnectionProvider.OpenAI).GetDefaultSpeechModel(), borrowed.SpeechModel);
            Assert.False(withoutKey.IsAvailable);
        }
    }
}
