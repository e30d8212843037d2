/*
 * Loads the agent's prompt texts and help markdown from resources embedded in this assembly, one
 * getter per resource, and hands system-prompt and runtime-context composition to PromptComposer.
 * The getters read the resource on every call, since this class keeps no cache. GetAll gathers the
 * prompts under snake_case keys, and each Compose method builds a new PromptComposer around this
 * catalog instance.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Has no fields or state, so every instance yields the same texts.
    /// </summary>
    public sealed class PromptCatalog
    {
        public string GetSystemPrompt()
        {
            // The string is the manifest resource name. With default embedding that is the default
            // namespace plus the dotted folder path and file name, so renaming or moving a prompt
            // file changes the name that must match here. What happens when a name is not found
            // depends on EmbeddedResourceTextLoader.
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.System.txt");
        }

        /// <summary>
        /// The planner, tool help, system and reply texts each have a general getter and a separate
        /// workflow getter that reads its own resource.
        /// </summary>
        public string GetPlannerPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.Planner.txt");
        }

        public string GetToolHelpPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.Tools.txt");
        }

        public string GetWorkflowRuntimeToolsPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.WorkflowRuntimeTools.txt");
        }

        public string GetWorkflowSystemPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.WorkflowSystem.txt");
        }

        public string GetWorkflowPlannerPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.WorkflowPlanner.txt");
        }

        public string GetWorkflowToolHelpPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.WorkflowTools.txt");
        }

        public string GetWorkflowReplyPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.WorkflowReply.txt");
        }

        public string GetReplyPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.Reply.txt");
        }

        public string GetCanonicalHelpMarkdown()
        {
            // This is the only resource read from the Help folder and the only markdown file, and
            // GetAll does not include it.
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Help.Readme.md");
        }

        public string GetPaneChatAdditionalInstructionsPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.PaneChatAdditionalInstructions.txt");
        }

        public string GetSearchQueryTranslatorPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.SearchQueryTranslator.txt");
        }

        public string GetOutlookUiCommandResolverPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.OutlookUiCommandResolver.txt");
        }

        public string GetCreateContactFromMessageExtractorPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.CreateContactFromMessageExtractor.txt");
        }

        public string GetCreateAppointmentFromMessageExtractorPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.CreateAppointmentFromMessageExtractor.txt");
        }

        public string GetCreateTaskFromMessageExtractorPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.CreateTaskFromMessageExtractor.txt");
        }

        /// <summary>
        /// The sent-items writing analysis, the sent-items expertise analysis and the mail-memory
        /// knowledge analysis each have Common, Initial and Incremental texts, read by three
        /// getters apiece with the same naming pattern.
        /// </summary>
        public string GetSentItemsWritingAnalysisCommonPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.SentItemsWritingAnalysis.Common.txt");
        }

        public string GetSentItemsWritingAnalysisInitialPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.SentItemsWritingAnalysis.Initial.txt");
        }

        public string GetSentItemsWritingAnalysisIncrementalPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.SentItemsWritingAnalysis.Incremental.txt");
        }

        public string GetSentItemsExpertiseAnalysisCommonPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.SentItemsExpertiseAnalysis.Common.txt");
        }

        public string GetSentItemsExpertiseAnalysisInitialPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.SentItemsExpertiseAnalysis.Initial.txt");
        }

        public string GetSentItemsExpertiseAnalysisIncrementalPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.SentItemsExpertiseAnalysis.Incremental.txt");
        }

        public string GetMailMemoryKnowledgeAnalysisCommonPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.MailMemoryKnowledgeAnalysis.Common.txt");
        }

        public string GetMailMemoryKnowledgeAnalysisInitialPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.MailMemoryKnowledgeAnalysis.Initial.txt");
        }

        public string GetMailMemoryKnowledgeAnalysisIncrementalPrompt()
        {
            return EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(PromptCatalog).Assembly,
                "Skipper.Agent.Core.Prompts.MailMemoryKnowledgeAnalysis.Incremental.txt");
        }

        /// <summary>
        /// Calls 24 getters in turn, so every resource is read on each call and an exception from
        /// any one load propagates out of GetAll. A new dictionary is built each time with the
        /// default, case-sensitive key comparer, and a getter added later appears here only once it
        /// is listed by hand.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetAll()
        {
            return new Dictionary<string, string>
            {
                { "system", GetSystemPrompt() },
                { "planner", GetPlannerPrompt() },
                { "tools", GetToolHelpPrompt() },
                { "workflow_runtime_tools", GetWorkflowRuntimeToolsPrompt() },
                { "workflow_system", GetWorkflowSystemPrompt() },
                { "workflow_planner", GetWorkflowPlannerPrompt() },
                { "workflow_tools", GetWorkflowToolHelpPrompt() },
                { "workflow_reply", GetWorkflowReplyPrompt() },
                { "reply", GetReplyPrompt() },
                { "pane_chat_additional_instructions", GetPaneChatAdditionalInstructionsPrompt() },
                { "search_query_translator", GetSearchQueryTranslatorPrompt() },
                { "outlook_ui_command_resolver", GetOutlookUiCommandResolverPrompt() },
                { "create_contact_from_message_extractor", GetCreateContactFromMessageExtractorPrompt() },
                { "create_appointment_from_message_extractor", GetCreateAppointmentFromMessageExtractorPrompt() },
                { "create_task_from_message_extractor", GetCreateTaskFromMessageExtractorPrompt() },
                { "sent_items_writing_analysis_common", GetSentItemsWritingAnalysisCommonPrompt() },
                { "sent_items_writing_analysis_initial", GetSentItemsWritingAnalysisInitialPrompt() },
                { "sent_items_writing_analysis_incremental", GetSentItemsWritingAnalysisIncrementalPrompt() },
                { "sent_items_expertise_analysis_common", GetSentItemsExpertiseAnalysisCommonPrompt() },
                { "sent_items_expertise_analysis_initial", GetSentItemsExpertiseAnalysisInitialPrompt() },
                { "sent_items_expertise_analysis_incremental", GetSentItemsExpertiseAnalysisIncrementalPrompt() },
                { "mail_memory_knowledge_analysis_common", GetMailMemoryKnowledgeAnalysisCommonPrompt() },
                { "mail_memory_knowledge_analysis_initial", GetMailMemoryKnowledgeAnalysisInitialPrompt() },
                { "mail_memory_knowledge_analysis_incremental", GetMailMemoryKnowledgeAnalysisIncrementalPrompt() }
            };
        }

        /// <summary>
        /// Each Compose method creates a fresh composer per call, so nothing composed is kept
        /// between calls.
        /// </summary>
        public string ComposeSystemPrompt(PromptRuntimeContext context)
        {
            PromptComposer composer = new PromptComposer(this);
            return composer.ComposeSystemPrompt(context);
        }

        public string ComposeWorkflowSystemPrompt(PromptRuntimeContext context)
        {
            PromptComposer composer = new PromptComposer(this);
            return composer.ComposeWorkflowSystemPrompt(context);
        }

        public string ComposeRuntimeContextMessage(PromptRuntimeContext context)
        {
            PromptComposer composer = new PromptComposer(this);
            return composer.ComposeRuntimeContextMessage(context);
        }
    }
}
