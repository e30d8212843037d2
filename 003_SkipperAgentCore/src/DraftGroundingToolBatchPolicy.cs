/*
 * Applies a batch rule for tool calls requested by the model: reply and forward draft calls may
 * only run after grounding search results already exist in the current turn. A draft call is held
 * back when its batch also contains any search, including the UI-only show_email_search. It is
 * also held back when no successful programmatic search result follows the latest user message.
 * GetExecutableCalls removes blocked drafts before execution, and MergeResultsWithBlockedDrafts
 * later rebuilds one result per original call in the original order. Both calls must get the same
 * call list and the same flag so that their decisions match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skipper.Agent.Core
{
  internal static class DraftGroundingToolBatchPolicy
  {
    public const string BlockedDraftSummary = "Drafting must wait for search results.";

    public const string BlockedDraftOutput =
      "Mailbox-grounded reply and forward drafting must run search_memory_hybrid, search_memory_semantic, search_memory_text, "
      + "or programmatic search_emails first, wait for those tool results to appear in the next provider turn, and only "
      + "then request the draft tool. Do not request the draft tool by itself before grounding search results are available. "
      + "UI-only show_email_search cannot ground a draft and must not be paired with reply or forward draft tools.";

    /// <summary>
    /// Example: a batch with search_memory_text and create_reply_draft is blocked even if earlier
    /// results exist. The same draft call alone is only blocked when hasPriorGroundingSearchResult
    /// is false.
    /// </summary>
    public static bool ShouldBlockDraftCreation(
      IReadOnlyList<AgentToolCall> toolCalls,
      bool hasPriorGroundingSearchResult)
    {
      if (!ContainsReplyOrForwardDraftCreation(toolCalls))
      {
        return false;
      }

      return ContainsDraftBlockingSearch(toolCalls) || !hasPriorGroundingSearchResult;
    }

    public static bool ContainsPriorGroundingSearchResult(IReadOnlyList<AgentConversationItem> conversation)
    {
      if (conversation == null)
      {
        return false;
      }

      // The scan starts just after the latest user message. If the conversation has no user
      // message, the whole conversation is scanned.
      int currentTurnStart = 0;
      for (int index = conversation.Count - 1; index >= 0; index--)
      {
        if (conversation[index]?.Kind == AgentConversationItemKind.UserMessage)
        {
          currentTurnStart = index + 1;
          break;
        }
      }

      for (int index = currentTurnStart; index < conversation.Count; index++)
      {
        IReadOnlyList<AgentToolResult> results = conversation[index]?.ToolResults;
        if (results == null)
        {
          continue;
        }

        for (int resultIndex = 0; resultIndex < results.Count; resultIndex++)
        {
          AgentToolResult result = results[resultIndex];
          // Only successful results from programmatic search tools count; a show_email_search
          // result never grounds a draft.
          if (result?.Success == true && IsProgrammaticGroundingSearchTool(result.Tool))
          {
            return true;
          }
        }
      }

      return false;
    }

    public static bool ContainsGroundingSearchAndDraftCreation(IReadOnlyList<AgentToolCall> toolCalls)
    {
      // Returns false for fewer than two calls. A single call is never treated as both a search
      // and a draft.
      if (toolCalls == null || toolCalls.Count < 2)
      {
        return false;
      }

      bool hasSearch = false;
      bool hasDraftCreation = false;
      for (int index = 0; index < toolCalls.Count; index++)
      {
        AgentToolCall call = toolCalls[index];
        hasSearch |= IsDraftBlockingSearchTool(call?.Tool);
        hasDraftCreation |= IsReplyOrForwardDraftTool(call);
      }

      return hasSearch && hasDraftCreation;
    }

    public static bool ContainsReplyOrForwardDraftCreation(IReadOnlyList<AgentToolCall> toolCalls)
    {
      if (toolCalls == null)
      {
        return false;
      }

      for (int index = 0; index < toolCalls.Count; index++)
      {
        if (IsReplyOrForwardDraftTool(toolCalls[index]))
        {
          return true;
        }
      }

      return false;
    }

    public static List<AgentToolCall> GetExecutableCalls(
      IReadOnlyList<AgentToolCall> toolCalls,
      bool hasPriorGroundingSearchResult)
    {
      var executableCalls = new List<AgentToolCall>();
      if (toolCalls == null)
      {
        return executableCalls;
      }

      // The block decision is made once for the whole batch and then applied only to draft calls.
      // Search and other calls in the same batch still run.
      bool shouldBlockDrafts = ShouldBlockDraftCreation(toolCalls, hasPriorGroundingSearchResult);
      for (int index = 0; index < toolCalls.Count; index++)
      {
        AgentToolCall call = toolCalls[index];
        if (shouldBlockDrafts && IsReplyOrForwardDraftTool(call))
        {
          continue;
        }

        executableCalls.Add(call);
      }

      return executableCalls;
    }

    public static List<AgentToolResult> MergeResultsWithBlockedDrafts(
      IReadOnlyList<AgentToolCall> originalCalls,
      IReadOnlyList<AgentToolResult> executableResults,
      bool hasPriorGroundingSearchResult)
    {
      var mergedResults = new List<AgentToolResult>();
      if (originalCalls == null)
      {
        return mergedResults;
      }

      // Results are consumed in order, so the executable results must be in the same order as the
      // calls that GetExecutableCalls returned. Results left over after every call has been
      // matched are dropped.
      var queue = new Queue<AgentToolResult>(executableResults ?? Array.Empty<AgentToolResult>());
      bool shouldBlockDrafts = ShouldBlockDraftCreation(originalCalls, hasPriorGroundingSearchResult);

      for (int index = 0; index < originalCalls.Count; index++)
      {
        AgentToolCall call = originalCalls[index];
        if (shouldBlockDrafts && IsReplyOrForwardDraftTool(call))
        {
          mergedResults.Add(CreateBlockedDraftResult(call));
          continue;
        }

        // A result list that runs out early is padded with failure results, so the merged list
        // always has one entry per original call.
        mergedResults.Add(queue.Count == 0 ? CreateMissingExecutableResult(call) : queue.Dequeue());
      }

      return mergedResults;
    }

    private static bool IsDraftBlockingSearchTool(string toolName)
    {
      // Any search, including show_email_search, blocks drafts in the same batch. Only the
      // programmatic tools below count as grounding.
      return IsProgrammaticGroundingSearchTool(toolName)
        || string.Equals(toolName, "show_email_search", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsProgrammaticGroundingSearchTool(string toolName)
    {
      return string.Equals(toolName, "search_memory", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "search_memory_text", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "search_memory_semantic", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "search_memory_hybrid", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "search_emails", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsDraftBlockingSearch(IReadOnlyList<AgentToolCall> toolCalls)
    {
      if (toolCalls == null)
      {
        return false;
      }

      for (int index = 0; index < toolCalls.Count; index++)
      {
        if (IsDraftBlockingSearchTool(toolCalls[index]?.Tool))
        {
          return true;
        }
      }

      return false;
    }

    private static bool IsReplyOrForwardDraftTool(AgentToolCall toolCall)
    {
      string toolName = toolCall?.Tool;
      return string.Equals(toolName, "create_reply_draft", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "create_inline_reply_draft", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "create_reply_all_draft", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "create_forward_draft", StringComparison.OrdinalIgnoreCase)
        || IsScriptReplyOrForwardDraftTool(toolCall);
    }

    private static bool IsScriptReplyOrForwardDraftTool(AgentToolCall toolCall)
    {
      if (!string.Equals(toolCall?.Tool, "run_csharp_script", StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }

      // A script call counts as a draft when its response_artifact_kind argument, trimmed and
      // compared case-insensitively, names one of the four reply or forward artifact kinds.
      string artifactKind = (toolCall.Arguments?["response_artifact_kind"]?.ToString() ?? string.Empty)
        .Trim()
        .ToLowerInvariant();

      return artifactKind == "reply_draft"
        || artifactKind == "reply_all_draft"
        || artifactKind == "inline_reply_draft"
        || artifactKind == "forward_draft";
    }

    private static AgentToolResult CreateBlockedDraftResult(AgentToolCall toolCall)
    {
      return new AgentToolResult
      {
        CallId = toolCall?.CallId,
        Tool = toolCall?.Tool,
        Success = false,
        ResultSummary = BlockedDraftSummary,
        OutputText = BlockedDraftOutput
      };
    }

    private static AgentToolResult CreateMissingExecutableResult(AgentToolCall toolCall)
    {
      return new AgentToolResult
      {
        CallId = toolCall?.CallId,
        Tool = toolCall?.Tool,
        Success = false,
        ResultSummary = "Tool execution result was missing.",
        OutputText = "The host did not return a result for this executable tool call."
      };
    }
  }
}
