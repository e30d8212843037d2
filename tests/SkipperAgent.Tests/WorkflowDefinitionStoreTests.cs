/*
 * Tests that the workflow definition store seeds two built-in definitions into a fresh database,
 * keeps user edits and workflow ids across a save and load, and restores an unedited built-in's
 * stale compiled text from its template on load. Also tests that the editor compiler turns plain
 * user sentences into authoring settings, with explicitly set values overriding the text.
 */
using System.Linq;
using Skipper.Agent.Workflows;
using Xunit;

namespace SkipperAgent.Tests
{
    /// <summary>
    /// xUnit runs tests that share a collection one at a time, so these database tests do not run
    /// alongside each other.
    /// </summary>
    [Collection(DatabaseCollection.Name)]
    public class WorkflowDefinitionStoreTests
    {
        [Fact]
        public void EnsureBuiltInDefinitions_SeedsBothBuiltInsAndSavedChangesLoadBack()
        {
            // A fresh database keeps rows from other tests from changing the count of two checked
            // below.
            string databasePath = TestDatabase.CreateFresh();

            WorkflowDefinitionStore.EnsureBuiltInDefinitions(databasePath);
            var definitions = WorkflowDefinitionStore.Load(databasePath);
            var categorize = definitions.Single(d => d.BuiltInDefinitionKey == WorkflowDefinitionStore.BuiltInIncomingCategorizeMessagesKey);
            var drafts = definitions.Single(d => d.BuiltInDefinitionKey == WorkflowDefinitionStore.BuiltInIncomingInlineReplyDraftsKey);
            Assert.Equal(2, definitions.Count);
            Assert.True(categorize.IsEnabled);
            Assert.False(drafts.IsEnabled);
            Assert.Equal(WorkflowEditorReadiness.Ready, drafts.AuthoringState.CurrentCompilation.Readiness);
            Assert.Contains("reply draft", drafts.AuthoringState.CurrentCompilation.MachineInstructions);

            drafts.IsEnabled = true;
            drafts.DisplayName = "Drafts for me";
            WorkflowDefinitionStore.Save(databasePath, definitions);
            var reloaded = WorkflowDefinitionStore.Load(databasePath)
                .Single(d => d.BuiltInDefinitionKey == WorkflowDefinitionStore.BuiltInIncomingInlineReplyDraftsKey);

            Assert.True(reloaded.IsEnabled);
            Assert.Equal("Drafts for me", reloaded.DisplayName);
            // The same id after reload shows the edit kept the definition's identity rather than
            // creating a new one.
            Assert.Equal(drafts.WorkflowId, reloaded.WorkflowId);
        }

        [Fact]
        public void Load_RefreshesAnUneditedBuiltInWhoseBodyDiffersFromItsTemplate()
        {
            string databasePath = TestDatabase.CreateFresh();
            // Indexing [0] relies on Load returning the built-ins even without a prior
            // EnsureBuiltInDefinitions call.
            var definitions = WorkflowDefinitionStore.Load(databasePath);
            // Only the compiled summary changes, so Load is expected to swap it back to the
            // template's text.
            definitions[0].AuthoringState.CurrentCompilation.SummaryText = "Stale summary.";
            WorkflowDefinitionStore.Save(databasePath, definitions);

            var reloaded = WorkflowDefinitionStore.Load(databasePath);

            Assert.Equal(
                WorkflowDefinitionStore.CreateDefaultDefinitions()[0].AuthoringState.CurrentCompilation.SummaryText,
                reloaded[0].AuthoringState.CurrentCompilation.SummaryText);
        }

        [Fact]
        public void EditorCompiler_ReadsTheUsersWords_AndExplicitSettingsWin()
        {
            var definition = new WorkflowDefinition { TriggerKind = WorkflowTriggerKind.ReceivedMessage };

            WorkflowEditorCompiler.ApplyUserMessage(definition, "Allow more than one category per message.");
            Assert.True(definition.AuthoringState.AllowMultipleCategories);
            // The later sentence reverses the earlier one, so the most recent instruction wins.
            WorkflowEditorCompiler.ApplyUserMessage(definition, "Use only one category.");
            Assert.False(definition.AuthoringState.AllowMultipleCategories);

            // These explicit false values must survive text that asks to categorize and flag.
            definition.AuthoringState.ApplyCategory = false;
            definition.AuthoringState.SetFollowUpFlag = false;
            WorkflowEditorCompilation compilation = WorkflowEditorCompiler.ApplyUserMessage(definition, "Categorize and flag for follow up.");
            Assert.False(compilation.IncomingMessageOptions.ApplyCategory);
            Assert.False(compilation.IncomingMessageOptions.SetFollowUpFlag);
        }
    }
}
