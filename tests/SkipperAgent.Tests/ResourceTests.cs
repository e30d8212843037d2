/*
 * Checks that prompt and localization resources load. The prompt catalog must yield its expected
 * set of non-empty prompts plus help markdown that opens with a heading. The localization catalog
 * must return the English text for a locale that has no translation of its own.
 */
using Skipper.Agent.Core;
using Skipper.Agent.Localization;
using Xunit;

namespace SkipperAgent.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void PromptCatalog_LoadsEveryPromptAndTheHelp()
        {
            var catalog = new PromptCatalog();

            var prompts = catalog.GetAll();

            // The count is fixed, so adding or removing a prompt means updating this number.
            Assert.Equal(24, prompts.Count);
            Assert.All(prompts, pair => Assert.False(string.IsNullOrWhiteSpace(pair.Value), pair.Key));
            Assert.Contains("{{processing_mode}}", prompts["mail_memory_knowledge_analysis_common"]);
            Assert.Contains("{WEB_SEARCH_INSTRUCTION}", prompts["pane_chat_additional_instructions"]);
            Assert.StartsWith("# ", catalog.GetCanonicalHelpMarkdown());
        }

        [Fact]
        public void LocalizationCatalog_FallsBackToEnglishForUntranslatedLocale()
        {
            var catalog = LocalizationCatalog.CreateDefault();

            var english = catalog.GetString("en", "Pane.SuggestedMessageAction.Reply");

            Assert.Equal("Reply", english);
            Assert.Equal(english, catalog.GetString("de-DE", "Pane.SuggestedMessageAction.Reply"));
        }
    }
}
