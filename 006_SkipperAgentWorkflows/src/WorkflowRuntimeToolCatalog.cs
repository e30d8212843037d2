/*
 * Chooses the tool names an agent run may use from its trigger kind, and renders the tool prompt
 * from that list through ToolPromptCatalog.RenderCatalog. Sent-message runs get the
 * received-message set minus create_inline_reply_draft and set_suggested_message_actions. Timer
 * runs get a narrower set with no subject, per-item category, flag, read-state, delete, archive,
 * move or attachment tools. Callers may pass names whose full definitions are to be preloaded.
 * These are cut down to the trigger's allowed set and de-duplicated case-insensitively, and a null
 * list stays null rather than becoming empty.
 */
using System.Collections.Generic;
using System.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.Workflows
{
    public static class WorkflowRuntimeToolCatalog
    {
        /// <summary>
        /// The widest set, and also the one GetToolNames returns for any trigger kind it does not
        /// match explicitly.
        /// </summary>
        private static readonly string[] ReceivedMessageToolNames =
        {
            "read_learning",
            "read_mail_memory",
            "read_tool_definitions",
            "search_memory_text",
            "search_memory_semantic",
            "search_memory_hybrid",
            "search_emails",
            "list_calendar_events",
            "get_free_busy",
            "resolve_name",
            "list_folders",
            "resolve_folder",
            "get_subject",
            "set_subject",
            "create_inline_reply_draft",
            "set_suggested_message_actions",
            "list_global_categories",
            "add_global_category",
            "set_item_categories",
            "add_item_category",
            "remove_item_category",
            "clear_item_categories",
            "flag_item",
            "clear_flag",
            "mark_as_read",
            "mark_as_unread",
            "delete_item",
            "archive_item",
            "move_item",
            "get_attachment_text",
            "get_file_text",
            "run_powershell",
            "run_csharp_script"
        };

        /// <summary>
        /// Identical to the received-message set except that the inline-reply draft and
        /// suggested-actions tools are left out.
        /// </summary>
        private static readonly string[] SentMessageToolNames =
        {
            "read_learning",
            "read_mail_memory",
            "read_tool_definitions",
            "search_memory_text",
            "search_memory_semantic",
            "search_memory_hybrid",
            "search_emails",
            "list_calendar_events",
            "get_free_busy",
            "resolve_name",
            "list_folders",
            "resolve_folder",
            "get_subject",
            "set_subject",
            "list_global_categories",
            "add_global_category",
            "set_item_categories",
            "add_item_category",
            "remove_item_category",
            "clear_item_categories",
            "flag_item",
            "clear_flag",
            "mark_as_read",
            "mark_as_unread",
            "delete_item",
            "archive_item",
            "move_item",
            "get_attachment_text",
            "get_file_text",
            "run_powershell",
            "run_csharp_script"
        };

        /// <summary>
        /// Keeps lookup, search, folder, global-category, file and script tools, and leaves out
        /// every tool that acts on a single mail item.
        /// </summary>
        private static readonly string[] TimerToolNames =
        {
            "read_learning",
            "read_mail_memory",
            "read_tool_definitions",
            "search_memory_text",
            "search_memory_semantic",
            "search_memory_hybrid",
            "search_emails",
            "list_calendar_events",
            "get_free_busy",
            "resolve_name",
            "list_folders",
            "resolve_folder",
            "list_global_categories",
            "add_global_category",
            "get_file_text",
            "run_powershell",
            "run_csharp_script"
        };

        public static string GetPrompt(WorkflowTriggerKind triggerKind)
        {
            // Passing null means "no preload list", which FilterPreloadedDefinitionNames hands on
            // to RenderCatalog as null.
            return GetPrompt(triggerKind, preloadedDefinitionNames: null);
        }

        public static string GetPrompt(
            WorkflowTriggerKind triggerKind,
            IEnumerable<string> preloadedDefinitionNames)
        {
            // The same list feeds the catalog and the allowed set for preloads, so a preloaded
            // name outside this trigger's tools never reaches RenderCatalog.
            IReadOnlyList<string> toolNames = GetToolNames(triggerKind);
            return ToolPromptCatalog.RenderCatalog(
                toolNames,
                FilterPreloadedDefinitionNames(toolNames, preloadedDefinitionNames));
        }

        public static IReadOnlyList<string> GetToolNames(WorkflowTriggerKind triggerKind)
        {
            switch (triggerKind)
            {
                case WorkflowTriggerKind.SentMessage:
                    return SentMessageToolNames;
                case WorkflowTriggerKind.Timer:
                    return TimerToolNames;
                // Covers ReceivedMessage and any other value, such as an integer cast to the enum.
                default:
                    return ReceivedMessageToolNames;
            }
        }

        public static IReadOnlyList<string> FilterPreloadedDefinitionNames(
            WorkflowTriggerKind triggerKind,
            IEnumerable<string> preloadedDefinitionNames)
        {
            return FilterPreloadedDefinitionNames(GetToolNames(triggerKind), preloadedDefinitionNames);
        }

        private static IReadOnlyList<string> FilterPreloadedDefinitionNames(
            IReadOnlyList<string> toolNames,
            IEnumerable<string> preloadedDefinitionNames)
        {
            // Null is returned as null, not as an empty list, so callers can tell "no preload
            // list" apart from "nothing allowed".
            if (preloadedDefinitionNames == null)
            {
                return null;
            }

            // The match ignores case but does not trim, so "Search_Emails" is allowed while "
            // search_emails" is not.
            HashSet<string> allowed = new HashSet<string>(toolNames, System.StringComparer.OrdinalIgnoreCase);
            List<string> filtered = new List<string>();
            foreach (string toolName in preloadedDefinitionNames)
            {
                // For Timer, the input ["search_emails", " ", "SEARCH_EMAILS", "run_powershell"]
                // yields ["search_emails", "run_powershell"]. The blank entry and the second
                // spelling are skipped, and the first spelling wins.
                if (string.IsNullOrWhiteSpace(toolName)
                    || !allowed.Contains(toolName)
                    || filtered.Contains(toolName, System.StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Keeps the caller's order and spelling rather than the catalog's.
                filtered.Add(toolName);
            }

            return filtered;
        }
    }
}
