/*
 * Sends a text-generation request to the Qwen Responses API, trying a fixed, ordered list of
 * regional endpoints until one gives a final answer. Each attempt serializes the model, a thinking
 * flag derived from the reasoning profile, an optional web-search tool and the input messages. It
 * sends them through the injected transport with a bearer key and maps the reply to a
 * ProviderTextResult. Statuses 401, 403 and 404, and transport exceptions, move on to the next
 * region; other non-success statuses, unreadable bodies and any success return at once. Output
 * text comes from output_text or from output content parts, and token usage is copied when
 * present.
 */
namespace Skipper.Agent.Core
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Net.Http;
  using Newtonsoft.Json.Linq;

  internal static class QwenApiEndpointCatalog
  {
    /// <summary>
    /// Regional endpoints in the order GenerateTextAsync tries them.
    /// </summary>
    private static readonly string[] ResponsesRequestUris = new[]
    {
      "https://dashscope-intl.aliyuncs.com/api/v2/apps/protocols/compatible-mode/v1/responses",
      "https://dashscope-us.aliyuncs.com/api/v2/apps/protocols/compatible-mode/v1/responses",
      "https://dashscope.aliyuncs.com/api/v2/apps/protocols/compatible-mode/v1/responses"
    };

    private static readonly string[] ChatCompletionsRequestUris = new[]
    {
      "https://dashscope-intl.aliyuncs.com/compatible-mode/v1/chat/completions",
      "https://dashscope-us.aliyuncs.com/compatible-mode/v1/chat/completions",
      "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions"
    };

    /// <summary>
    /// Returns a copy, so a caller that changes the array cannot alter the shared static list.
    /// </summary>
    public static string[] GetResponsesRequestUris()
    {
      return (string[])ResponsesRequestUris.Clone();
    }

    public static string[] GetChatCompletionsRequestUris()
    {
      return (string[])ChatCompletionsRequestUris.Clone();
    }
  }

  public sealed class QwenResponsesClient : IProviderTextClient
  {
    private readonly IJsonApiTransport transport;

    public QwenResponsesClient(IJsonApiTransport transport)
    {
      this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public async System.Threading.Tasks.Task<ProviderTextResult> GenerateTextAsync(
      string apiKey,
      ProviderTextRequest request,
      System.Threading.CancellationToken cancellationToken)
    {
      // A blank key returns a 401 provider failure before any request is sent.
      if (string.IsNullOrWhiteSpace(apiKey))
      {
        return CreateProviderFailure(request, 401, "Missing API key.");
      }

      string[] requestUris = QwenApiEndpointCatalog.GetResponsesRequestUris();
      // Holds the most recent failure, so the loop can return it when the last endpoint also
      // fails.
      ProviderTextResult lastFailure = null;

      for (int index = 0; index < requestUris.Length; index++)
      {
        string requestUri = requestUris[index];

        try
        {
          // The body is rebuilt for each endpoint, and when web search is off an empty tools array
          // is still sent. GetValidatedModel runs inside the try, so any exception it throws is
          // handled as a request failure for that endpoint.
          var jsonRequest = new JsonApiRequest
          {
            RequestUri = requestUri,
            JsonBody = JsonSerialization.Serialize(new
            {
              model = request.GetValidatedModel(),
              enable_thinking = ShouldEnableThinking(request),
              tools = request.EnableWebSearch
                ? new object[]
                {
                  new
                  {
                    type = "web_search"
                  }
                }
                : new object[0],
              input = BuildInput(request)
            })
          };

          // The key is trimmed, so surrounding whitespace is not sent in the header.
          jsonRequest.Headers["Authorization"] = "Bearer " + apiKey.Trim();

          JsonApiResponse response = await transport.SendAsync(jsonRequest, cancellationToken).ConfigureAwait(false);

          // Authorization errors are recorded and, unless this is the last endpoint, the next
          // region is tried. For example, a 403 from the first endpoint moves on to the second,
          // while a 403 from the third is returned.
          if (response.StatusCode == 401 ||
              response.StatusCode == 403)
          {
            lastFailure = CreateProviderFailure(
              request,
              response.StatusCode,
              response.Body,
              response.ContentType,
              response.Headers);

            if (ShouldTryNextRegionalEndpoint(index, requestUris.Length, response.StatusCode))
            {
              continue;
            }

            return lastFailure;
          }

          // Not-found is handled the same way; only the index test in
          // ShouldTryNextRegionalEndpoint decides between retrying and returning.
          if (response.StatusCode == 404)
          {
            lastFailure = CreateProviderFailure(
              request,
              response.StatusCode,
              response.Body,
              response.ContentType,
              response.Headers);

            if (ShouldTryNextRegionalEndpoint(index, requestUris.Length, response.StatusCode))
            {
              continue;
            }

            return lastFailure;
          }

          // Any other non-2xx status, such as 429 or 500, is returned immediately without trying
          // other regions.
          if (response.StatusCode < 200 || response.StatusCode >= 300)
          {
            return CreateProviderFailure(request, response.StatusCode, response.Body, response.ContentType, response.Headers);
          }

          // A 2xx reply that is not a JSON object is reported as InvalidResponse with the reader's
          // parse message, again without a retry.
          if (!JsonApiPayloadReader.TryDeserializeExpectedJsonObject(
                response.Body,
                response.ContentType,
                out JObject root,
                out string parseFailure))
          {
            return CreateFailure(
              request,
              ProviderFailureKind.InvalidResponse,
              response.StatusCode,
              parseFailure,
              response.ContentType);
          }

          string outputText = ExtractOutputText(root);
          ProviderUsage usage = ReadUsage(root);

          // Text is trimmed and never null, and token counts stay null when usage is absent.
          // Success reports the validated model, while failures report request.Model as given.
          return new ProviderTextResult
          {
            Model = request.GetValidatedModel(),
            StatusCode = response.StatusCode,
            ResponseContentType = response.ContentType,
            Text = outputText?.Trim() ?? string.Empty,
            PromptTokenCount = usage?.PromptTokenCount,
            CompletionTokenCount = usage?.CompletionTokenCount,
            TotalTokenCount = usage?.TotalTokenCount
          };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
          // A cancellation the caller did not request is treated as a timeout. The loop then moves
          // on to the next region, or returns this failure from the last one.
          lastFailure = CreateFailure(
            request,
            ProviderFailureKind.RequestFailed,
            0,
            "The Qwen request timed out.");

          if (index == requestUris.Length - 1)
          {
            return lastFailure;
          }
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
          // Other exceptions are retried the same way. A cancellation the caller did request
          // matches neither filter and propagates out of the method.
          lastFailure = CreateFailure(
            request,
            ProviderFailureKind.RequestFailed,
            0,
            ex.Message);

          if (index == requestUris.Length - 1)
          {
            return lastFailure;
          }
        }
      }

      // With the three catalog endpoints, every path through the last iteration returns, so this
      // line is reached only if the loop runs no iterations.
      return lastFailure ?? CreateFailure(request, ProviderFailureKind.RequestFailed, 0, "No Qwen endpoint responded.");
    }

    private static bool ShouldTryNextRegionalEndpoint(int currentIndex, int endpointCount, int statusCode)
    {
      // No retry from the last endpoint; for example, with three endpoints, index 2 returns false
      // whatever the status.
      if (currentIndex >= endpointCount - 1)
        return false;

      return statusCode == 401 ||
             statusCode == 403 ||
             statusCode == 404;
    }

    private static bool ShouldEnableThinking(ProviderTextRequest request)
    {
      // A null request or profile counts as Auto, and Auto is treated as Balanced, so thinking is
      // off only for Fast.
      var profile = request?.ReasoningProfile ?? ReasoningProfile.Auto;
      if (profile == ReasoningProfile.Auto)
        profile = ReasoningProfile.Balanced;

      return profile != ReasoningProfile.Fast;
    }

    private static object[] BuildInput(ProviderTextRequest request)
    {
      var input = new List<object>();
      // A non-blank system prompt always comes first in the input, as a system message.
      if (!string.IsNullOrWhiteSpace(request?.SystemPrompt))
      {
        input.Add(CreateInputMessage("system", request.SystemPrompt));
      }

      // When a conversation is present, UserPrompt is ignored and null or blank messages are
      // dropped. Only a null or empty conversation falls back to one user message from UserPrompt,
      // or an empty string if it is null.
      if (request?.Conversation != null && request.Conversation.Count > 0)
      {
        input.AddRange(
          request.Conversation
            .Where(message => message != null && !string.IsNullOrWhiteSpace(message.Text))
            .Select(message => CreateInputMessage(MapRole(message.Role), message.Text, message.Phase)));
      }
      else
      {
        input.Add(CreateInputMessage("user", request?.UserPrompt ?? string.Empty));
      }

      return input.ToArray();
    }

    private static object CreateInputMessage(string role, string text, string phase = null)
    {
      // Assistant turns are replayed as completed messages with output_text content and empty
      // annotations, and every other role sends input_text. Phase is passed through and may be
      // null.
      if (string.Equals(role, "assistant", StringComparison.Ordinal))
      {
        return new
        {
          role,
          phase,
          status = "completed",
          type = "message",
          content = new object[]
          {
            new
            {
              type = "output_text",
              text = text ?? string.Empty,
              annotations = new object[0]
            }
          }
        };
      }

      return new
      {
        role,
        phase,
        type = "message",
        content = new object[]
        {
          new
          {
            type = "input_text",
            text = text ?? string.Empty
          }
        }
      };
    }

    private static string MapRole(ProviderConversationMessageRole role)
    {
      // Any role other than Assistant or Developer maps to user.
      switch (role)
      {
        case ProviderConversationMessageRole.Assistant:
          return "assistant";
        case ProviderConversationMessageRole.Developer:
          return "developer";
        default:
          return "user";
      }
    }

    private static ProviderTextResult CreateFailure(
      ProviderTextRequest request,
      ProviderFailureKind failureKind,
      int statusCode,
      string bodyOrMessage,
      string contentType = null,
      ProviderErrorInfo providerError = null)
    {
      // A provider error's message wins; otherwise the body or message goes to
      // ExtractErrorMessageOrFallback together with the content type.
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

    private static ProviderTextResult CreateProviderFailure(
      ProviderTextRequest request,
      int statusCode,
      string bodyOrMessage,
      string contentType = null,
      IDictionary<string, string> headers = null)
    {
      // The exception is built only to take its failure kind, message and parsed error into the
      // result; it is never thrown here.
      ProviderApiException exception = ProviderApiException.CreateQwen(statusCode, bodyOrMessage, contentType, headers);
      return CreateFailure(
        request,
        exception.FailureKind,
        statusCode,
        exception.Message,
        contentType,
        exception.Error);
    }

    private static string ExtractOutputText(JObject root)
    {
      if (root == null)
        return null;

      // A non-blank top-level output_text wins. Otherwise the non-blank text of each content part
      // of every output item is collected in order and joined.
      string directText = JsonApiPayloadReader.GetString(root, "output_text");
      if (!string.IsNullOrWhiteSpace(directText))
        return directText;

      var parts = new List<string>();

      foreach (JToken item in JsonApiPayloadReader.Enumerate(JsonApiPayloadReader.GetValue(root, "output")))
      {
        JObject itemDictionary = JsonApiPayloadReader.AsDictionary(item);
        foreach (JToken contentItem in JsonApiPayloadReader.Enumerate(JsonApiPayloadReader.GetValue(itemDictionary, "content")))
        {
          JObject contentDictionary = JsonApiPayloadReader.AsDictionary(contentItem);
          string text = JsonApiPayloadReader.GetString(contentDictionary, "text");
          if (!string.IsNullOrWhiteSpace(text))
          {
            parts.Add(text);
          }
        }
      }

      return JsonApiPayloadReader.JoinNonEmptyText(parts);
    }

    private static ProviderUsage ReadUsage(JObject root)
    {
      // input_tokens maps to the prompt count and output_tokens to the completion count; a missing
      // usage object leaves all counts null.
      JObject usage = JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(root, "usage"));
      if (usage == null)
        return null;

      return new ProviderUsage
      {
        PromptTokenCount = JsonApiPayloadReader.GetInt32(usage, "input_tokens"),
        CompletionTokenCount = JsonApiPayloadReader.GetInt32(usage, "output_tokens"),
        TotalTokenCount = JsonApiPayloadReader.GetInt32(usage, "total_tokens")
      };
    }

    private sealed class ProviderUsage
    {
      public int? PromptTokenCount { get; set; }

      public int? CompletionTokenCount { get; set; }

      public int? TotalTokenCount { get; set; }
    }
  }
}
