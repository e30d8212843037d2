using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Produces the C# script a suggested action runs: the model writes the instructions (the
    /// script body) for an action from its label and a snapshot of the selected item, and
    /// GenerateScript turns instructions into the script the host runs.
    /// </summary>
    internal sealed class SuggestedMessageActionGenerator
    {
        private readonly IJsonApiTransport jsonTransport;

        public SuggestedMessageActionGenerator(IJsonApiTransport jsonTransport)
        {
            this.jsonTransport = jsonTransport ?? throw new ArgumentNullException(nameof(jsonTransport));
        }

        /// <summary>
        /// Asks the current provider for the script body as JSON {"code": "..."}, with the script
        /// contract as the rules. Null when the reply has no code.
        /// </summary>
        public async Task<string> GenerateInstructionsAsync(
            string actionLabel,
            IReadOnlyList<string> itemSnapshot,
            CancellationToken cancellationToken)
        {
            var settings = ConnectionSettingsStore.Load(API.DatabasePath);
            var provider = settings.CurrentProvider;
            if (!ConnectionProviderMetadataResolver.Resolve(provider).IsConfigured(settings))
            {
                throw new InvalidOperationException("The current provider must be configured to run this suggested action.");
            }

            var client = new StructuredResponseClient(ProviderTextClientFactory.Create(provider, jsonTransport));
            var result = await client.SendAndParseAsync(
                settings.GetApiKey(provider),
                new StructuredResponseRequest
                {
                    Model = settings.GetModel(provider),
                    SystemPrompt =
                        "Write the C# script that carries out the user's suggested action on the current Outlook item. " +
                        "Reply with exactly one JSON object of the form {\"code\": \"<script>\"}." +
                        Environment.NewLine + Environment.NewLine + SkipperScriptContract.RenderPromptAppendix(),
                    Messages = new[]
                    {
                        new AgentConversationItem
                        {
                            Kind = AgentConversationItemKind.UserMessage,
                            VisibleText = "Action: " + (actionLabel ?? string.Empty).Trim() + Environment.NewLine + Environment.NewLine +
                                "Selected item:" + Environment.NewLine +
                                string.Join(Environment.NewLine, itemSnapshot ?? Array.Empty<string>())
                        }
                    },
                    MaxTokens = 1500,
                    MaxParseAttempts = 2
                },
                ParseCode,
                cancellationToken).ConfigureAwait(false);
            return result.IsSuccess ? result.Value : null;
        }

        /// <summary>
        /// The instructions without a markdown fence, under a comment that names the action, so
        /// the approval preview and the logs show which action the script belongs to. Blank
        /// instructions give null.
        /// </summary>
        public string GenerateScript(PaneConversationSuggestedAction suggestedAction, string instructionText)
        {
            if (string.IsNullOrWhiteSpace(instructionText))
            {
                return null;
            }

            var code = Regex.Replace(instructionText.Trim(), @"^```[A-Za-z]*[ \t]*\r?\n|\r?\n?```$", string.Empty).Trim();
            var actionName = Regex.Replace(suggestedAction?.Label ?? suggestedAction?.Id ?? string.Empty, @"\s+", " ").Trim();
            return "// Suggested action: " + actionName + Environment.NewLine + code;
        }

        private static StructuredResponseParseResult<string> ParseCode(string rawResponse)
        {
            try
            {
                var code = JObject.Parse(rawResponse ?? string.Empty).Value<string>("code");
                return string.IsNullOrWhiteSpace(code)
                    ? StructuredResponseParseResult<string>.Failed("The reply has no code.")
                    : StructuredResponseParseResult<string>.Succeeded(code);
            }
            catch (Exception ex)
            {
                return StructuredResponseParseResult<string>.Failed("The reply is not a JSON object: " + ex.Message);
            }
        }
    }
}
