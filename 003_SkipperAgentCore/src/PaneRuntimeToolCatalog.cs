/*
 * Builds the list of tool names offered to the agent pane and renders it into a prompt through
 * ToolPromptCatalog.RenderCatalog. On each call the fixed base list is copied, and one of two
 * five-name draft groups is spliced in at a fixed position, chosen by whether a mail draft is
 * active.
 */
namespace Skipper.Agent.Core
{
    using System.Collections.Generic;

    public static class PaneRuntimeToolCatalog
    {
        /// <summary>
        /// Tools offered in both modes, in the order the rendered catalog lists them. The splice
        /// index in GetToolNames depends on the first eighteen entries staying in place.
        /// </summary>
        private static readonly string[] BaseToolNames =
        {
            "help",
            "read_transcript_event",
            "read_mail_memory",
            "read_learning",
            "search_memory_text",
            "search_memory_semantic",
            "search_memory_hybrid",
            "upsert_learning",
            "delete_learning",
            "read_tool_definitions",
            "resolve_name",
            "search_emails",
            "show_email_search",
            "list_calendar_events",
            "get_free_busy",
            "list_global_categories",
            "add_global_category",
            "run_outlook_ui_command",
            "create_contact_from_message",
            "create_appointment_from_message",
            "create_task_from_message",
            "set_suggested_message_actions",
            "get_attachment_text",
            "get_subject",
            "set_subject",
            "mark_as_read",
            "mark_as_unread",
            "set_item_categories",
            "add_item_category",
            "remove_item_category",
            "clear_item_categories",
            "delete_item",
            "archive_item",
            "move_item",
            "flag_item",
            "clear_flag",
            "set_due_date",
            "complete_task",
            "accept_meeting",
            "tentatively_accept_meeting",
            "decline_meeting",
            "decline_meeting_without_response",
            "remove_meeting_from_calendar",
            "send_current_draft",
            "discard_current_draft",
            "open_item",
            "list_folders",
            "resolve_folder",
            "go_to_folder",
            "get_file_text",
            "open_external_link",
            "run_powershell",
            "run_csharp_script"
        };

        /// <summary>
        /// Draft-editing tools used while a mail draft is active. create_email_draft appears in
        /// this group and in the non-draft group.
        /// </summary>
        private static readonly string[] ActiveDraftToolNames =
        {
            "create_email_draft",
            "edit_email_draft",
            "get_email_selection_context",
            "replace_email_draft",
            "replace_email_selection"
        };

        /// <summary>
        /// Used when no draft is active: tools that start new drafts, including reply, reply-all
        /// and forward drafts.
        /// </summary>
        private static readonly string[] NonDraftToolNames =
        {
            "create_email_draft",
            "create_reply_draft",
            "create_inline_reply_draft",
            "create_reply_all_draft",
            "create_forward_draft"
        };

        public static string GetPrompt(bool activeMailDraftContext)
        {
            return ToolPromptCatalog.RenderCatalog(GetToolNames(activeMailDraftContext));
        }

        public static IReadOnlyList<string> GetToolNames(bool activeMailDraftContext)
        {
            // Each call builds a fresh list, so callers can change the result without touching the
            // shared static arrays.
            List<string> toolNames = new List<string>(BaseToolNames);
            // Index 18 is just after run_outlook_ui_command, so create_contact_from_message and
            // the names after it shift back by five. A base list shorter than 18 entries would
            // make InsertRange throw ArgumentOutOfRangeException.
            toolNames.InsertRange(18, activeMailDraftContext ? ActiveDraftToolNames : NonDraftToolNames);
            return toolNames;
        }
    }
}
