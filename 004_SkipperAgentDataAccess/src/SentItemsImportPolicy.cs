/*
 * Decides, without keeping state, whether a background mail import should start, either at startup
 * or after settings are saved. There are two triggers. One is an initial sent-items import, used
 * when style analysis is on, no writing profile exists and no previous analysis time is recorded.
 * The other is a mailbox-knowledge import, used when that analysis is enabled and not paused and
 * at least ten messages are pending. Both triggers also need the current provider to be configured
 * and to have a model name.
 */
namespace Skipper.Agent.DataAccess;

public static class SentItemsImportPolicy
{
    /// <summary>
    /// A pending count of 9 does not start a mailbox-knowledge import; a count of 10 does.
    /// </summary>
    public const int DefaultMinimumMailboxKnowledgeBatchSize = 10;

    public static bool ShouldStartImportOnStartup(
        ConnectionSettings connectionSettings,
        ProfileSettings profileSettings,
        int pendingMailboxKnowledgeMessageCount = 0)
    {
        // Startup only needs one of the two triggers to hold.
        return ShouldStartInitialImport(connectionSettings, profileSettings) ||
               ShouldStartMailboxKnowledgeImport(connectionSettings, profileSettings, pendingMailboxKnowledgeMessageCount);
    }

    public static bool ShouldStartImportAfterSettingsSave(
        ConnectionStateSnapshot previousConnectionState,
        ConnectionStateSnapshot currentConnectionState,
        ConnectionSettings savedConnectionSettings,
        ProfileSettings originalProfileSettings,
        ProfileSettings savedProfileSettings,
        int pendingMailboxKnowledgeMessageCount = 0)
    {
        // A pending initial import starts regardless of any change in connection state or profile.
        if (ShouldStartInitialImport(savedConnectionSettings, savedProfileSettings))
        {
            return true;
        }

        if (!ShouldProviderAndProfileAllowMailboxKnowledgeImport(savedConnectionSettings, savedProfileSettings))
        {
            return false;
        }

        var minimumBatchMet = pendingMailboxKnowledgeMessageCount >= DefaultMinimumMailboxKnowledgeBatchSize;
        // A null previous state counts as not ready, so the first snapshot that is Ready is
        // treated as a transition.
        var connectionJustBecameReady =
            previousConnectionState is null ||
            previousConnectionState.StateKind != ConnectionStateKind.Ready;

        // For example, a previous state other than Ready, a current state of Ready and 12 pending
        // messages start an import; 5 pending do not.
        if (currentConnectionState?.StateKind == ConnectionStateKind.Ready &&
            connectionJustBecameReady &&
            (minimumBatchMet || ShouldStartInitialImport(savedConnectionSettings, savedProfileSettings)))
        {
            return true;
        }

        // Since && binds tighter than ||, this is true when the feature was off and is now on, or
        // was on but paused and is now unpaused. A null original never counts as just enabled.
        var mailboxKnowledgeJustEnabled =
            originalProfileSettings is not null &&
            savedProfileSettings.AnalyzeMailboxKnowledge &&
            (!originalProfileSettings.AnalyzeMailboxKnowledge ||
             originalProfileSettings.MailMemoryCapturePaused && !savedProfileSettings.MailMemoryCapturePaused);

        // Enabling the feature with only 4 pending messages still returns false.
        return mailboxKnowledgeJustEnabled && minimumBatchMet;
    }

    private static bool ShouldStartInitialImport(
        ConnectionSettings connectionSettings,
        ProfileSettings profileSettings)
    {
        return ShouldProviderAndProfileAllowSentItemsBootstrapImport(connectionSettings, profileSettings) &&
               string.IsNullOrWhiteSpace(profileSettings.LastSentItemsAnalysisUtc);
    }

    private static bool ShouldStartMailboxKnowledgeImport(
        ConnectionSettings connectionSettings,
        ProfileSettings profileSettings,
        int pendingMailboxKnowledgeMessageCount)
    {
        return pendingMailboxKnowledgeMessageCount >= DefaultMinimumMailboxKnowledgeBatchSize &&
               ShouldProviderAndProfileAllowMailboxKnowledgeImport(connectionSettings, profileSettings);
    }

    private static bool ShouldProviderAndProfileAllowSentItemsBootstrapImport(
        ConnectionSettings connectionSettings,
        ProfileSettings profileSettings)
    {
        if (connectionSettings is null || profileSettings is null)
        {
            return false;
        }

        if (!profileSettings.AnalyzeSentItemsToImproveStyle)
        {
            return false;
        }

        // An existing writing profile means the style has already been learned, so the bootstrap
        // import is skipped.
        if (!string.IsNullOrWhiteSpace(profileSettings.WritingProfile))
        {
            return false;
        }

        var provider = connectionSettings.CurrentProvider;
        var providerDefinition = ConnectionProviderMetadataResolver.Resolve(provider);
        // The provider must report itself configured and also have a non-blank model name for that
        // provider.
        return providerDefinition.IsConfigured(connectionSettings)
               && !string.IsNullOrWhiteSpace(connectionSettings.GetModel(provider));
    }

    private static bool ShouldProviderAndProfileAllowMailboxKnowledgeImport(
        ConnectionSettings connectionSettings,
        ProfileSettings profileSettings)
    {
        if (connectionSettings is null || profileSettings is null)
        {
            return false;
        }

        // Pausing capture blocks the import even while analysis stays enabled.
        if (!profileSettings.AnalyzeMailboxKnowledge || profileSettings.MailMemoryCapturePaused)
        {
            return false;
        }

        var provider = connectionSettings.CurrentProvider;
        var providerDefinition = ConnectionProviderMetadataResolver.Resolve(provider);
        return providerDefinition.IsConfigured(connectionSettings)
               && !string.IsNullOrWhiteSpace(connectionSettings.GetModel(provider));
    }
}
