/*
 * Carries the optional text blocks for the runtime context message. ComposeRuntimeContextMessage
 * turns each non-blank property into its own tagged section and skips properties that are null or
 * whitespace.
 */
namespace Skipper.Agent.Core
{
    public sealed class PromptRuntimeContext
    {
        public string LocalHostEnvironment { get; set; }

        public string UserFacts { get; set; }

        public string WritingPreferences { get; set; }

        public string OutlookContext { get; set; }

        public string Memory { get; set; }

        public string LearningCatalog { get; set; }

        public string DurableLearnings { get; set; }

        public string AvailableTools { get; set; }

        public string LoadedToolDefinitions { get; set; }

        public string ScriptContract { get; set; }

        public string AdditionalInstructions { get; set; }
    }
}
