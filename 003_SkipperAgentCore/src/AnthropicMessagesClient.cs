/*
 * Turns a provider-neutral text request into one call to the Anthropic Messages API and maps the
 * reply back to a ProviderTextResult. GenerateTextAsync builds the JSON body with helpers for the
 * message list, effort or thinking settings and optional web search. It sends the body through the
 * injected transport, then reads the text blocks and token usage from a successful JSON object.
 * Problems such as a missing key, a non-2xx status, a body that is not a JSON object, or an
 * exception are returned as failure results instead of being thrown. The only exception left to
 * propagate is cancellation requested through the caller's token.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
  public sealed class AnthropicMessagesClient : IProviderTextClient
  {
    private const string RequestUri = "https://api.anthropic.com/v1/messages";

    private readonly IJsonApiTransport transport;

    public AnthropicMessagesClient(IJsonApiTransport transport)
    {
      this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public async Task<ProviderTextResult> GenerateTextAsync(
      string apiKey,
      ProviderTextRequest request,
      CancellationToken cancellationToken)
    {
      // A blank or whitespace-only key ends the call before any request is sent. It is reported
      // through the same provider-failure path as a 401 reply, so callers classify it like an
      // authentication rejection.
      if (string.IsNullOrWhiteSpace(apiKey))
      {
        return CreateProviderFailure(request, 401, "Missing API key.");
      }

      try
      {
        // The body is built inside the try block, so an exception from model validation or
        // serialization becomes a RequestFailed result. When web search is enabled, the tool entry
        // allows at most three searches per request.
        var apiRequest = new JsonApiRequest
        {
          RequestUri = RequestUri,
          JsonBody = JsonSerialization.Serialize(new
          {
            model = request.GetValidatedModel(),
            max_tokens = request.MaxTokens,
            system = request.SystemPrompt ?? string.Empty,
            output_config = BuildOutputConfig(request),
            thinking = BuildThinking(request),
            messages = BuildMessages(request),
            tools = request.EnableWebSearch
              ? new object[] { new { type = "web_search_20250305", name = "web_search", max_uses = 3 } }
              : null
          })
        };
        // The key is trimmed, so surrounding whitespace is not sent in the header.
        apiRequest.Headers["x-api-key"] = apiKey.Trim();
        apiRequest.Headers["anthropic-version"] = "2023-06-01";

        JsonApiResponse response = await transport.SendAsync(apiRequest, cancellationToken).ConfigureAwait(false);
        // Any status outside 200–299 goes to CreateProviderFailure together with the response
        // headers, which lets the provider-specific exception factory classify the failure.
        if (response.StatusCode < 200 || response.StatusCode >= 300)
        {
          return CreateProviderFailure(request, response.StatusCode, response.Body, response.ContentType, response.Headers);
        }

        // A 2xx reply whose body does not read as a JSON object becomes InvalidResponse, carrying
        // the reader's explanation and the original status code.
        if (!JsonApiPayloadReader.TryDeserializeExpectedJsonObject(response.Body, response.ContentType, out JObject root, out string invalidBodyMessage))
        {
          return CreateFailure(
            request,
            ProviderFailureKind.InvalidResponse,
            response.StatusCode,
            invalidBodyMessage,
            response.ContentType);
        }

        string text = ExtractContentText(root);
        ProviderUsage usage = ReadUsage(root);
        // Success reports the validated model id, and the trimmed text is an empty string when no
        // text block was found. Token counts stay null when the usage object is absent.
        return new ProviderTextResult
        {
          Model = request.GetValidatedModel(),
          StatusCode = response.StatusCode,
          ResponseContentType = response.ContentType,
          Text = text?.Trim() ?? string.Empty,
          PromptTokenCount = usage?.PromptTokenCount,
          CompletionTokenCount = usage?.CompletionTokenCount,
          TotalTokenCount = usage?.TotalTokenCount
        };
      }
      catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
      {
        // This catch only runs when an operation was cancelled but the caller's token was not, so
        // it is reported as a timeout with status 0. Cancellation that the caller requested
        // matches neither filter and propagates.
        return CreateFailure(request, ProviderFailureKind.RequestFailed, 0, "The Anthropic request timed out.");
      }
      catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
      {
        // Catches every other exception and reports it as RequestFailed with status 0 and the
        // exception's message.
        return CreateFailure(request, ProviderFailureKind.RequestFailed, 0, ex.Message);
      }
    }

    /// <summary>
    /// The model reported here is the raw request.Model and not the validated one, and request may
    /// be null. The error text is the provider error's message when one is given; otherwise it is
    /// extracted from the body, or bodyOrMessage is used as the fallback.
    /// </summary>
    private static ProviderTextResult CreateFailure(
      ProviderTextRequest request,
      ProviderFailureKind failureKind,
      int statusCode,
      string bodyOrMessage,
      string contentType = null,
      ProviderErrorInfo providerError = null)
    {
      return new ProviderTextResult
      {
        Model = request?.Model,
        FailureKind = failureKind,
        StatusCode = statusCode,
        ResponseContentType = contentType,
        ErrorMessage = providerError?.Message ?? JsonApiPayloadReader.ExtractErrorMessageOrFallback(bodyOrMessage, contentType),
        ProviderError = providerError
      };
    }

    /// <summary>
    /// The ProviderApiException is only used to classify the failure and is never thrown. Its
    /// FailureKind, Message and Error are copied into a failure result.
    /// </summary>
    private static ProviderTextResult CreateProviderFailure(
      ProviderTextRequest request,
      int statusCode,
      string bodyOrMessage,
      string contentType = null,
      IDictionary<string, string> headers = null)
    {
      ProviderApiException exception =
        ProviderApiException.CreateAnthropic(statusCode, bodyOrMessage, contentType, headers);
      return CreateFailure(
        request,
        exception.FailureKind,
        statusCode,
        exception.Message,
        contentType,
        exception.Error);
    }

    /// <summary>
    /// Returns an effort setting only for models that SupportsEffort accepts. BuildThinking uses
    /// the opposite test, so a request never carries both output_config and thinking.
    /// </summary>
    private static object BuildOutputConfig(ProviderTextRequest request)
    {
      if (!SupportsEffort(request?.Model))
      {
        return null;
      }

      return new { effort = MapEffort(request?.ReasoningProfile ?? ReasoningProfile.Auto) };
    }

    /// <summary>
    /// With no conversation, the request has a single user message made from UserPrompt, or an
    /// empty string when that is null.
    /// </summary>
    private static object[] BuildMessages(ProviderTextRequest request)
    {
      if (request?.Conversation == null || request.Conversation.Count == 0)
      {
        return new object[]
        {
          new
          {
            role = "user",
            content = request?.UserPrompt ?? string.Empty
          }
        };
      }

      return CollapseMessages(request.Conversation);
    }

    // Anthropic requires alternating user/assistant roles. Adjacent same-role
    // turns are concatenated, and any developer-role message is rewritten as
    // a hidden user-side host instruction so the model still sees it.
    private static object[] CollapseMessages(IReadOnlyList<ProviderConversationMessage> conversation)
    {
      var collapsed = new List<CollapsedMessage>();
      for (int index = 0; index < conversation.Count; index++)
      {
        ProviderConversationMessage message = conversation[index];
        // Null and blank messages are dropped before merging, so they never split a run of
        // same-role turns. For example, user "a", blank, user "b" becomes one user message
        // "a\n\nb".
        if (message == null || string.IsNullOrWhiteSpace(message.Text))
        {
          continue;
        }

        string role;
        string text = message.Text.Trim();
        switch (message.Role)
        {
          case ProviderConversationMessageRole.Assistant:
            role = "assistant";
            break;
          case ProviderConversationMessageRole.Developer:
            role = "user";
            text = ProviderMessageEnvelopeFormatter.WrapTaggedBlock(
              text,
              "hidden_host_instruction");
            break;
          default:
            role = "user";
            break;
        }

        // Example: user "a", developer "b", assistant "c" gives two messages. The first is a user
        // message with "a", a blank line, and the wrapped "b". The second is an assistant message
        // with "c".
        if (collapsed.Count > 0
          && string.Equals(collapsed[collapsed.Count - 1].Role, role, StringComparison.Ordinal))
        {
          collapsed[collapsed.Count - 1].Text += "\n\n" + text;
        }
        else
        {
          collapsed.Add(new CollapsedMessage { Role = role, Text = text });
        }
      }

      var result = new object[collapsed.Count];
      for (int index = 0; index < collapsed.Count; index++)
      {
        CollapsedMessage message = collapsed[index];
        result[index] = new
        {
          role = message.Role,
          content = message.Text
        };
      }

      return result;
    }

    /// <summary>
    /// This path is only for models that lack effort support. Auto counts as Balanced, and Fast
    /// turns thinking off. A null budget also leaves thinking out of the request.
    /// </summary>
    private static object BuildThinking(ProviderTextRequest request)
    {
      if (SupportsEffort(request?.Model))
      {
        return null;
      }

      ReasoningProfile reasoningProfile = request?.ReasoningProfile ?? ReasoningProfile.Auto;
      if (reasoningProfile == ReasoningProfile.Auto)
      {
        reasoningProfile = ReasoningProfile.Balanced;
      }

      if (reasoningProfile == ReasoningProfile.Fast)
      {
        return null;
      }

      int? budgetTokens = CalculateLegacyThinkingBudgetTokens(request?.MaxTokens ?? 0, reasoningProfile);
      if (!budgetTokens.HasValue)
      {
        return null;
      }

      return new
      {
        type = "enabled",
        budget_tokens = budgetTokens.Value
      };
    }

    /// <summary>
    /// Maps Fast to "low", High to "high", and Auto, Balanced or any other value to "medium".
    /// </summary>
    private static string MapEffort(ReasoningProfile reasoningProfile)
    {
      switch (reasoningProfile == ReasoningProfile.Auto ? ReasoningProfile.Balanced : reasoningProfile)
      {
        case ReasoningProfile.Fast:
          return "low";
        case ReasoningProfile.High:
          return "high";
        case ReasoningProfile.Balanced:
        default:
          return "medium";
      }
    }

    /// <summary>
    /// Compares exact ids after trimming and lowercasing. Any other id, including another version
    /// of a listed model, takes the thinking-budget path instead.
    /// </summary>
    private static bool SupportsEffort(string model)
    {
      string normalized = (model ?? string.Empty).Trim().ToLowerInvariant();
      return normalized == "claude-opus-4-6"
        || normalized == "claude-sonnet-4-6"
        || normalized == "claude-opus-4-5-20251101";
    }

    /// <summary>
    /// Example: with maxTokens 4096, 3840 tokens are available, so Balanced gets 2048 and High gets
    /// min(8192, 3840) = 3840. With maxTokens 1200, only 944 are available, which is below 1024, so
    /// the result is null and thinking is omitted.
    /// </summary>
    private static int? CalculateLegacyThinkingBudgetTokens(int maxTokens, ReasoningProfile reasoningProfile)
    {
      int availableBudget = Math.Max(0, maxTokens - 256);
      if (availableBudget < 1024)
      {
        return null;
      }

      int preferredBudget = reasoningProfile == ReasoningProfile.High ? 8192 : 2048;
      return Math.Max(1024, Math.Min(preferredBudget, availableBudget));
    }

    /// <summary>
    /// Gathers the "text" field of every content block. Blocks without non-blank text are skipped,
    /// and the remaining pieces are joined by JoinNonEmptyText.
    /// </summary>
    private static string ExtractContentText(JObject root)
    {
      if (root == null)
      {
        return null;
      }

      var values = new List<string>();
      JToken contentItems = JsonApiPayloadReader.GetValue(root, "content");
      foreach (JToken item in JsonApiPayloadReader.Enumerate(contentItems))
      {
        JObject contentObject = JsonApiPayloadReader.AsDictionary(item);
        string text = JsonApiPayloadReader.GetString(contentObject, "text");
        if (!string.IsNullOrWhiteSpace(text))
        {
          values.Add(text);
        }
      }

      return JsonApiPayloadReader.JoinNonEmptyText(values);
    }

    /// <summary>
    /// The total is only computed when both counts are present. For example, 120 input and 30
    /// output tokens give 150; if either count is missing, the total is null.
    /// </summary>
    private static ProviderUsage ReadUsage(JObject root)
    {
      JObject usage = JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(root, "usage"));
      if (usage == null)
      {
        return null;
      }

      int? inputTokens = JsonApiPayloadReader.GetInt32(usage, "input_tokens");
      int? outputTokens = JsonApiPayloadReader.GetInt32(usage, "output_tokens");
      return new ProviderUsage
      {
        PromptTokenCount = inputTokens,
        CompletionTokenCount = outputTokens,
        TotalTokenCount = inputTokens.HasValue && outputTokens.HasValue
          ? inputTokens.Value + outputTokens.Value
          : (int?)null
      };
    }

    /// <summary>
    /// A mutable class so that CollapseMessages can append text to the last entry in place while
    /// merging.
    /// </summary>
    private sealed class CollapsedMessage
    {
      public string Role { get; set; }

      public string Text { get; set; }
    }

    private sealed class ProviderUsage
    {
      public int? PromptTokenCount { get; set; }

      public int? CompletionTokenCount { get; set; }

      public int? TotalTokenCount { get; set; }
    }
  }
}
