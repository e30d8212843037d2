/*
 * Decides whether an assistant turn of kind Error should get one hidden developer message that
 * pushes the model to try a script or shell tool before giving up. ShouldRetry needs at least one
 * fallback permission on the request. It then scans the conversation after the latest visible user
 * message for an earlier repair turn or a script or shell call. The repair item that
 * CreateRepairTurn builds is recognised on later scans by the opening words of its instruction, so
 * once it is in the conversation it blocks further retries for that message.
 */
using System;
using System.Collections.Generic;

namespace Skipper.Agent.Core
{
    internal static class AgentErrorSemanticRetryPolicy
    {
        private const string RunCSharpScriptToolName = "run_csharp_script";
        private const string RunPowerShellToolName = "run_powershell";

        public static bool ShouldRetry(
            AgentLoopRequest request,
            IReadOnlyList<AgentConversationItem> conversation,
            AgentConversationItem assistantTurn)
        {
            // A null turn also returns here, because the null-conditional yields null, which is
            // not equal to Error.
            if (assistantTurn?.AssistantKind != AgentTurnKind.Error)
            {
                return false;
            }

            // With neither script nor PowerShell permission there is no fallback to steer the
            // model toward.
            if (!CanAttemptAnyFallbackTool(request))
            {
                return false;
            }

            // Retries at most once per visible user message: after a repair turn or any script or
            // shell call since that message, an Error turn is accepted as final.
            return !HasAttemptedScriptOrShellSinceLatestVisibleUserMessage(conversation);
        }

        /// <summary>
        /// The instruction text depends on which fallback the request allows, and Kind is
        /// DeveloperMessage, so this item is never taken as a visible user message.
        /// </summary>
        public static AgentConversationItem CreateRepairTurn(AgentLoopRequest request)
        {
            return new AgentConversationItem
            {
                Kind = AgentConversationItemKind.DeveloperMessage,
                UserHiddenInstruction = BuildRepairInstruction(request)
            };
        }

        private static bool CanAttemptAnyFallbackTool(AgentLoopRequest request)
        {
            return request?.CanAttemptRunGeneratedScripts == true ||
                request?.CanAttemptRunPowerShell == true;
        }

        /// <summary>
        /// Returns false when the conversation is empty or has no visible user message, so such
        /// conversations never block a retry.
        /// </summary>
        private static bool HasAttemptedScriptOrShellSinceLatestVisibleUserMessage(
            IReadOnlyList<AgentConversationItem> conversation)
        {
            if (conversation == null || conversation.Count == 0)
            {
                return false;
            }

            var startIndex = FindLatestVisibleUserMessageIndex(conversation);
            if (startIndex < 0)
            {
                return false;
            }

            // Only items after that user message count; attempts made for older messages do not.
            for (var i = startIndex + 1; i < conversation.Count; i++)
            {
                var item = conversation[i];
                // Both texts from BuildRepairInstruction begin with this prefix, so a match means
                // a repair turn was already added; any edit to either text must keep the prefix.
                if (item?.Kind == AgentConversationItemKind.DeveloperMessage &&
                    item.UserHiddenInstruction?.StartsWith("You returned `error` before attempting", StringComparison.Ordinal) == true)
                {
                    return true;
                }

                if (item?.Kind != AgentConversationItemKind.AssistantResponse || item.ToolCalls == null)
                {
                    continue;
                }

                for (var toolIndex = 0; toolIndex < item.ToolCalls.Count; toolIndex++)
                {
                    var toolName = item.ToolCalls[toolIndex]?.Tool;
                    // Names compare case-insensitively, so for example "Run_PowerShell" also
                    // counts as an attempt.
                    if (string.Equals(toolName, RunCSharpScriptToolName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(toolName, RunPowerShellToolName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans backward so the first hit is the newest; user items whose text is null, empty or
        /// whitespace are skipped, and -1 means none was found.
        /// </summary>
        private static int FindLatestVisibleUserMessageIndex(IReadOnlyList<AgentConversationItem> conversation)
        {
            for (var i = conversation.Count - 1; i >= 0; i--)
            {
                var item = conversation[i];
                if (item != null &&
                    item.Kind == AgentConversationItemKind.UserMessage &&
                    !string.IsNullOrWhiteSpace(item.VisibleText))
                {
                    return i;
                }
            }

            return -1;
        }

        private static string BuildRepairInstruction(AgentLoopRequest request)
        {
            // Script permission wins: when both flags are set, the script text is returned, and it
            // still offers run_powershell as the narrower path. The second text is reached only
            // when scripts are not allowed.
            if (request?.CanAttemptRunGeneratedScripts == true)
            {
                return "You returned `error` before attempting the script or shell fallback for the latest visible user message. Reconsider that request now. If a listed direct tool can do it, use that tool. Otherwise, write a C# script and use `run_csharp_script`. If Outlook Object Model access appears inadequate for the task, make one explicit check before giving up: ask whether Redemption can do it. The Redemption RDO docs and help pages are at https://www.dimastr.com/redemption/rdo_introduction.htm. If Redemption can handle the gap, use the intrinsic pre-initialized `RdoSession` Redemption session exposed inside that script for broader RDO scenarios such as account, store, or address-book access, search folders, deleted-but-recoverable items, Exchange or delegate mailbox/store work, folder ACLs, MAPITable access, POP3/SMTP account details, and other cases covered by the help. Use `run_powershell` instead only when it is the narrower remaining path for generic local utility work. If you still conclude the task cannot be completed safely on this turn, you may return `error` again.";
            }

            return "You returned `error` before attempting the remaining shell fallback for the latest visible user message. Reconsider that request now. If a listed direct tool can do it, use that tool. Otherwise, use `run_powershell` when generic local utility work can safely complete the task. If you still conclude the task cannot be completed safely on this turn, you may return `error` again.";
        }
    }
}
