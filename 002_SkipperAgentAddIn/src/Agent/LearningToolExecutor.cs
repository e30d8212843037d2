/*
 * Turns a tool call into one LearningRepository operation, chosen by its trimmed, lowercased tool
 * name and keyed by the required name argument: a read, an upsert or a deactivation. Arguments
 * come from the call's JObject as trimmed strings. Every outcome, success or not, is an
 * AgentToolResult whose OutputText is JSON. Each branch finishes synchronously and returns an
 * already completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Answers read_learning, upsert_learning and delete_learning over the Learning table. Bad input
    /// comes back as a failed result; only a null call or a cancelled token throws.
    /// </summary>
    public sealed class LearningToolExecutor : IAgentToolExecutor
    {
        private readonly LearningRepository learningRepository;

        /// <summary>
        /// The parameterless constructor creates its own repository.
        /// </summary>
        public LearningToolExecutor()
            : this(new LearningRepository())
        {
        }

        public LearningToolExecutor(LearningRepository learningRepository)
        {
            this.learningRepository = learningRepository ?? throw new ArgumentNullException(nameof(learningRepository));
        }

        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // Cancellation is checked once, before any repository call; the token is not passed
            // on.
            cancellationToken.ThrowIfCancellationRequested();
            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // The name check comes before the tool switch, so an unknown tool without a name
            // reports the missing name, not 'Unsupported tool request'.
            string name = ReadString(toolCall.Arguments, "name");
            if (name == null)
            {
                return Task.FromResult(CreateResult(toolCall, false, "Learning request was invalid.", new { error = "The " + toolCall.Tool + " tool requires arguments.name." }));
            }

            // Matching trims and lowercases, so ' Read_Learning' selects read_learning; a null
            // tool name falls to the default branch.
            switch ((toolCall.Tool ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "read_learning":
                    LearningRecord record = learningRepository.ReadByName(name, touchLastUsed: true);
                    // A null record becomes a failed result rather than an exception.
                    return Task.FromResult(record == null
                        ? CreateResult(toolCall, false, "Learning was not found.", new { error = "No active learning is named '" + name + "'." })
                        : CreateResult(toolCall, true, "Loaded learning " + record.Name + ".", Describe(record)));

                case "upsert_learning":
                    string summaryText = ReadString(toolCall.Arguments, "summary_text");
                    if (summaryText == null)
                    {
                        return Task.FromResult(CreateResult(toolCall, false, "Learning request was invalid.", new { error = "The upsert_learning tool requires arguments.summary_text." }));
                    }

                    // Optional fields missing from the arguments go in as null. Source is always
                    // Manual, whatever the arguments say, and the reply describes the record the
                    // repository returns.
                    LearningRecord saved = learningRepository.Upsert(new LearningRecord
                    {
                        Name = name,
                        DisplayName = ReadString(toolCall.Arguments, "display_name"),
                        SummaryText = summaryText,
                        DetailText = ReadString(toolCall.Arguments, "detail_text"),
                        ScopeType = ReadString(toolCall.Arguments, "scope_type"),
                        LearningKind = ReadString(toolCall.Arguments, "learning_kind"),
                        IdentitySmtpAddress = ReadString(toolCall.Arguments, "identity_smtp_address"),
                        Source = LearningSources.Manual
                    });
                    return Task.FromResult(CreateResult(toolCall, true, "Saved learning " + saved.Name + ".", Describe(saved)));

                case "delete_learning":
                    // delete_learning maps to DeactivateByName; a false return is reported as 'not
                    // found'.
                    bool deleted = learningRepository.DeactivateByName(name);
                    return Task.FromResult(deleted
                        ? CreateResult(toolCall, true, "Deleted learning " + name + ".", new { name, deleted })
                        : CreateResult(toolCall, false, "Learning was not found.", new { error = "No active learning is named '" + name + "'." }));

                default:
                    return Task.FromResult(CreateResult(toolCall, false, "Unsupported tool request.", new { error = "This executor only supports read_learning, upsert_learning and delete_learning." }));
            }
        }

        private static object Describe(LearningRecord record)
        {
            // Keys use the same snake_case names as the upsert arguments, plus source and
            // is_active.
            return new
            {
                name = record.Name,
                display_name = record.DisplayName,
                summary_text = record.SummaryText,
                detail_text = record.DetailText,
                scope_type = record.ScopeType,
                learning_kind = record.LearningKind,
                identity_smtp_address = record.IdentitySmtpAddress,
                source = record.Source,
                is_active = record.IsActive
            };
        }

        private static string ReadString(JObject arguments, string propertyName)
        {
            JToken token = arguments?[propertyName];
            // Non-string tokens are turned into text. Example: 42 gives "42", while a JSON null, a
            // missing property or "  " all give null.
            string value = token == null || token.Type == JTokenType.Null ? null : token.ToString().Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static AgentToolResult CreateResult(AgentToolCall toolCall, bool success, string summary, object output)
        {
            // toolCall is non-null here because ExecuteAsync throws on null before any result is
            // built.
            return new AgentToolResult
            {
                CallId = toolCall.CallId,
                Tool = toolCall.Tool,
                Success = success,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(output)
            };
        }
    }
}
