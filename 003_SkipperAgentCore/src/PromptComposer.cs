/*
 * Assembles model prompts as XML-like tagged sections. The two static prompts join four
 * PromptCatalog texts in a fixed order. The runtime message turns each non-blank
 * PromptRuntimeContext field into a titled section and wraps them all in a runtime_context block.
 * Tag names come from titles: they are lowercased, and each run of other characters is collapsed
 * into one underscore. Sections are separated by a blank line.
 */
namespace Skipper.Agent.Core
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public sealed class PromptComposer
    {
        /// <summary>
        /// Source of every static prompt text. It is required, so the constructor rejects null.
        /// </summary>
        private readonly PromptCatalog promptCatalog;

        public PromptComposer(PromptCatalog promptCatalog)
        {
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
        }

        /// <summary>
        /// Joins the catalog's system, planner, tool-help and reply prompts as the identity,
        /// decision-policy, tool-contract and response-contract sections.
        /// </summary>
        public string ComposeSystemPrompt(PromptRuntimeContext context)
        {
            return ComposeStaticPrompt(
                this.promptCatalog.GetSystemPrompt(),
                this.promptCatalog.GetPlannerPrompt(),
                this.promptCatalog.GetToolHelpPrompt(),
                this.promptCatalog.GetReplyPrompt());
        }

        /// <summary>
        /// Uses the same four-section layout as ComposeSystemPrompt, filled from the workflow
        /// variant of each catalog prompt.
        /// </summary>
        public string ComposeWorkflowSystemPrompt(PromptRuntimeContext context)
        {
            return ComposeStaticPrompt(
                this.promptCatalog.GetWorkflowSystemPrompt(),
                this.promptCatalog.GetWorkflowPlannerPrompt(),
                this.promptCatalog.GetWorkflowToolHelpPrompt(),
                this.promptCatalog.GetWorkflowReplyPrompt());
        }

        /// <summary>
        /// Returns null rather than an empty block when every field is null or whitespace, so
        /// callers must check the result before sending it.
        /// </summary>
        public string ComposeRuntimeContextMessage(PromptRuntimeContext context)
        {
            // A null context is treated as one with all fields empty, which then yields null.
            context = context ?? new PromptRuntimeContext();

            // The order of these calls fixes the order the model sees, from host environment
            // through to additional instructions.
            List<string> sections = new List<string>();
            AppendRuntimeSection(sections, "Local Host Environment", context.LocalHostEnvironment);
            AppendRuntimeSection(sections, "User Facts", context.UserFacts);
            AppendRuntimeSection(sections, "Writing Preferences", context.WritingPreferences);
            AppendRuntimeSection(sections, "Current Outlook Context", context.OutlookContext);
            AppendRuntimeSection(sections, "Relevant Memory", context.Memory);
            AppendRuntimeSection(sections, "Learning Catalog", context.LearningCatalog);
            AppendRuntimeSection(sections, "Durable Learnings", context.DurableLearnings);
            AppendRuntimeSection(sections, "Available Tools", context.AvailableTools);
            AppendRuntimeSection(sections, "Loaded Tool Definitions", context.LoadedToolDefinitions);
            AppendRuntimeSection(sections, "Script Contract", context.ScriptContract);
            AppendRuntimeSection(sections, "Additional Instructions", context.AdditionalInstructions);

            if (sections.Count == 0)
            {
                return null;
            }

            string taggedContent = string.Join(Environment.NewLine + Environment.NewLine, sections);
            return ProviderMessageEnvelopeFormatter.WrapTaggedBlock(taggedContent, "runtime_context");
        }

        /// <summary>
        /// Every static section is emitted even when its text is blank, unlike runtime sections.
        /// Each text must be non-null, because FormatSection trims it.
        /// </summary>
        private static string ComposeStaticPrompt(
            string identityAndSafety,
            string decisionPolicy,
            string toolContract,
            string responseContract)
        {
            List<string> sections = new List<string>
            {
                FormatSection("Identity And Safety", identityAndSafety),
                FormatSection("Decision Policy", decisionPolicy),
                FormatSection("Tool Contract", toolContract),
                FormatSection("Response Contract", responseContract)
            };

            return string.Join(Environment.NewLine + Environment.NewLine, sections);
        }

        private static void AppendRuntimeSection(List<string> sections, string title, string content)
        {
            // Blank fields are dropped entirely, so no empty tags reach the model.
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            sections.Add(FormatSection(title, content));
        }

        /// <summary>
        /// Produces the opening tag, the trimmed content and the closing tag on three lines. For
        /// example, title "User Facts" with content " likes tea " gives &lt;user_facts&gt;, then
        /// likes tea, then &lt;/user_facts&gt;.
        /// </summary>
        private static string FormatSection(string title, string content)
        {
            string sectionName = BuildSectionName(title);
            StringBuilder builder = new StringBuilder();
            builder.Append('<');
            builder.Append(sectionName);
            builder.AppendLine(">");
            builder.Append(content.Trim());
            builder.AppendLine();
            builder.Append("</");
            builder.Append(sectionName);
            builder.Append('>');
            return builder.ToString();
        }

        /// <summary>
        /// Turns a title into a tag name. Letters and digits are lowercased, every run of other
        /// characters becomes one underscore, and underscores at the edges are trimmed, so "Current
        /// Outlook Context" becomes current_outlook_context.
        /// </summary>
        private static string BuildSectionName(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return "section";
            }

            StringBuilder builder = new StringBuilder();
            bool previousWasUnderscore = false;

            string normalized = title.Trim();
            for (int i = 0; i < normalized.Length; i++)
            {
                char ch = normalized[i];
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(char.ToLowerInvariant(ch));
                    previousWasUnderscore = false;
                    continue;
                }

                // Skipping here collapses a run such as " - " into a single underscore.
                if (previousWasUnderscore)
                {
                    continue;
                }

                builder.Append('_');
                previousWasUnderscore = true;
            }

            // Trimming removes underscores left by leading or trailing punctuation, so "(Memory)"
            // gives memory. A title with no letters or digits ends up empty and falls back to
            // "section".
            string name = builder.ToString().Trim('_');
            if (string.IsNullOrWhiteSpace(name))
            {
                return "section";
            }

            // A name starting with a digit gets a prefix, so "2nd Pass" becomes section_2nd_pass.
            if (!char.IsLetter(name[0]) && name[0] != '_')
            {
                return "section_" + name;
            }

            return name;
        }
    }
}
