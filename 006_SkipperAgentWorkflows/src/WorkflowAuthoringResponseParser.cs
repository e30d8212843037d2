/*
 * Validates the model's raw JSON reply and turns it into a WorkflowAuthoringAgentResponse. Parse
 * checks, in order, for non-blank text, a JSON object, a non-blank assistant_reply_markdown, a
 * known readiness, a compiled_plan object and string-only open_questions. It returns a failure at
 * the first problem. The remaining text fields are optional and trimmed, with blanks stored as
 * null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.Workflows;

public sealed class WorkflowAuthoringResponseParser
{
    public StructuredResponseParseResult<WorkflowAuthoringAgentResponse> Parse(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return StructuredResponseParseResult<WorkflowAuthoringAgentResponse>.Failed(
                "The workflow-authoring response was empty.");
        }

        JObject payload;
        try
        {
            // Malformed JSON throws a JsonException. Its full ToString text, message and stack
            // trace included, becomes the failure message.
            payload = JObject.Parse(rawText);
        }
        catch (JsonException ex)
        {
            return StructuredResponseParseResult<WorkflowAuthoringAgentResponse>.Failed(ex.ToString());
        }

        // Missing keys read as null, which NormalizeText keeps as null.
        var assistantReplyMarkdown = NormalizeText(payload.Value<string>("assistant_reply_markdown"));
        var readinessValue = NormalizeText(payload.Value<string>("readiness"));
        var statusMessage = NormalizeText(payload.Value<string>("status_message"));
        var machineInstructions = NormalizeText(payload.Value<string>("machine_instructions"));
        // The cast yields null both when compiled_plan is absent and when it is not an object.
        var compiledPlanObject = payload["compiled_plan"] as JObject;

        if (string.IsNullOrWhiteSpace(assistantReplyMarkdown))
        {
            return StructuredResponseParseResult<WorkflowAuthoringAgentResponse>.Failed(
                "The response must include assistant_reply_markdown.");
        }

        if (!TryParseReadiness(readinessValue, out var readiness))
        {
            return StructuredResponseParseResult<WorkflowAuthoringAgentResponse>.Failed(
                "The response must include readiness with value not_ready, needs_review, or ready.");
        }

        if (compiledPlanObject == null)
        {
            return StructuredResponseParseResult<WorkflowAuthoringAgentResponse>.Failed(
                "The response must include compiled_plan as an object.");
        }

        // A non-blank errorMessage signals failure. In that case the returned list is null and
        // must not be used.
        var openQuestions = ParseOpenQuestions(compiledPlanObject, out var errorMessage);
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            return StructuredResponseParseResult<WorkflowAuthoringAgentResponse>.Failed(errorMessage);
        }

        return StructuredResponseParseResult<WorkflowAuthoringAgentResponse>.Succeeded(
            new WorkflowAuthoringAgentResponse
            {
                AssistantReplyMarkdown = assistantReplyMarkdown,
                Readiness = readiness,
                StatusMessage = statusMessage,
                MachineInstructions = machineInstructions,
                CompiledPlan = new WorkflowAuthoringCompiledPlan
                {
                    Scope = NormalizeText(compiledPlanObject.Value<string>("scope")),
                    DecisionRules = NormalizeText(compiledPlanObject.Value<string>("decision_rules")),
                    AllowedActions = NormalizeText(compiledPlanObject.Value<string>("allowed_actions")),
                    IfUnsure = NormalizeText(compiledPlanObject.Value<string>("if_unsure")),
                    OpenQuestions = openQuestions,
                },
            });
    }

    private static List<string> ParseOpenQuestions(JObject compiledPlanObject, out string errorMessage)
    {
        errorMessage = null;
        var questions = new List<string>();
        // A missing or non-array open_questions gives an empty list rather than a failure.
        var questionsArray = compiledPlanObject["open_questions"] as JArray;
        if (questionsArray == null)
        {
            return questions;
        }

        for (var index = 0; index < questionsArray.Count; index++)
        {
            var item = questionsArray[index] as JValue;
            // JSON null and number items are not string-typed, so they fail the whole parse. Blank
            // strings pass and are then dropped.
            if (item == null || item.Type != JTokenType.String)
            {
                errorMessage = "compiled_plan.open_questions must be an array of strings.";
                return null;
            }

            var normalized = NormalizeText(item.Value<string>());
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                questions.Add(normalized);
            }
        }

        return questions;
    }

    private static bool TryParseReadiness(string value, out WorkflowEditorReadiness readiness)
    {
        // Matching trims and ignores case, so " Needs_Review " is accepted. On an unknown or null
        // value, readiness is set to NotReady and false is returned.
        switch ((value ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "ready":
                readiness = WorkflowEditorReadiness.Ready;
                return true;
            case "needs_review":
                readiness = WorkflowEditorReadiness.NeedsReview;
                return true;
            case "not_ready":
                readiness = WorkflowEditorReadiness.NotReady;
                return true;
            default:
                readiness = WorkflowEditorReadiness.NotReady;
                return false;
        }
    }

    private static string NormalizeText(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
