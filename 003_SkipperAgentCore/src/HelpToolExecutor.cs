/*
 * Answers "help" tool calls by returning the catalog's canonical help markdown in a JSON payload,
 * together with the caller's question and optional section hint. The whole document is returned
 * whatever the question, and no search is done here. A wrong tool name or a missing question
 * produces a failed result with a JSON error object instead of an exception. Only a null call or a
 * cancelled token throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    public sealed class HelpToolExecutor : IAgentToolExecutor
    {
        private readonly PromptCatalog promptCatalog;

        /// <summary>
        /// The parameterless constructor builds its own PromptCatalog; the other constructor
        /// rejects null.
        /// </summary>
        public HelpToolExecutor()
            : this(new PromptCatalog())
        {
        }

        public HelpToolExecutor(PromptCatalog promptCatalog)
        {
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
        }

        public Task<AgentToolResult> ExecuteAsync(
            AgentToolCall toolCall,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked before validation, so a cancelled token throws even when
            // toolCall is null.
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // Tool names are matched case-insensitively, but the success result always reports
            // "help" in lower case, while failures echo the caller's spelling.
            if (!String.Equals(toolCall.Tool, "help", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports help."));
            }

            string question;
            string sectionHint;
            string validationMessage;
            if (!TryParseQuestion(toolCall.Arguments, out question, out sectionHint, out validationMessage))
            {
                return Task.FromResult(CreateFailure(toolCall, "Help request was invalid.", validationMessage));
            }

            var canonicalHelp = promptCatalog.GetCanonicalHelpMarkdown();
            // A blank sectionHint is serialized as null, and the shared settings then leave the
            // property out of the JSON entirely.
            var outputText = JsonSerialization.Serialize(new
            {
                question = question,
                sectionHint = String.IsNullOrWhiteSpace(sectionHint) ? null : sectionHint.Trim(),
                helpSource = "help/README.md",
                helpMarkdown = canonicalHelp
            });

            return Task.FromResult(new AgentToolResult
            {
                CallId = toolCall.CallId,
                Tool = "help",
                Success = true,
                ResultSummary = "Loaded Skipper Agent help.",
                OutputText = outputText
            });
        }

        private static bool TryParseQuestion(
            JObject arguments,
            out string question,
            out string sectionHint,
            out string validationMessage)
        {
            question = null;
            sectionHint = null;
            validationMessage = null;

            // A missing, JSON-null or blank question fails with a message naming
            // arguments.question; null-conditional access also covers a null arguments object.
            var questionToken = arguments?["question"];
            if (questionToken == null || questionToken.Type == JTokenType.Null || String.IsNullOrWhiteSpace(questionToken.Value<string>()))
            {
                validationMessage = "The help tool requires arguments.question as a non-empty string.";
                return false;
            }

            question = questionToken.Value<string>().Trim();
            // An absent section_hint and a JSON-null one both leave sectionHint null; any other
            // value is read through Value<string>.
            sectionHint = arguments?["section_hint"]?.Type == JTokenType.Null
                ? null
                : arguments?["section_hint"]?.Value<string>();
            return true;
        }

        /// <summary>
        /// Wraps the message as an object with an "error" property, so failure output is JSON just
        /// like success output.
        /// </summary>
        private static AgentToolResult CreateFailure(
            AgentToolCall toolCall,
            string summary,
            string outputText)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    error = outputText
                })
            };
        }
    }
}
