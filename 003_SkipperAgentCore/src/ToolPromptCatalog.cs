/*
 * Builds the prompt text that tells the model which tools it may call this turn and, on request,
 * their full usage contracts. A case-insensitive table maps each known tool name to a compact
 * signature, a one-line summary and a flag; RenderCatalog splits the requested names into simple
 * tools and complex tools whose definition must be loaded first, while RenderDefinitions renders
 * the detailed contract for each requested name. Both paths trim names, drop blanks and drop
 * case-insensitive repeats while keeping first-seen order, and both tolerate names absent from the
 * table instead of failing. Detailed text comes from dedicated builders for four tools and a
 * compact fallback for the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Holds no mutable state: every member is static and the table is only read after
    /// construction.
    /// </summary>
    public static class ToolPromptCatalog
    {
        /// <summary>
        /// Keyed by tool name with OrdinalIgnoreCase, so Find("Search_Emails") hits the
        /// search_emails entry; adding a tool means adding an entry here, and a key repeated in
        /// this initializer throws when the type is first used.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ToolPromptDefinition> Definitions =
            new Dictionary<string, ToolPromptDefinition>(StringComparer.OrdinalIgnoreCase)
            {
                { "help", new ToolPromptDefinition("help", "help(question, section_hint?)", "Load canonical Skipper product help.", false) },
                { "read_transcript_event", new ToolPromptDefinition("read_transcript_event", "read_transcript_event(transcript_event_id)", "Reload one archived transcript row by id.", false) },
                { "read_mail_memory", new ToolPromptDefinition("read_mail_memory", "read_mail_memory(mail_memory_id)", "Load one mailbox-memory row by id.", false) },
                { "read_learning", new ToolPromptDefinition("read_learning", "read_learning(name)", "Load one durable learning by name.", false) },
                { "search_memory_text", new ToolPromptDefinition("search_memory_text", "search_memory_text(query, kind?, top_k?)", "Search local knowledge, mailbox memory, and transcript memory with exact text/FTS retrieval.", false) },
                { "search_memory_semantic", new ToolPromptDefinition("search_memory_semantic", "search_memory_semantic(query, kind?, top_k?)", "Search local knowledge, mailbox memory, and transcript memory with semantic/vector retrieval.", false) },
                { "search_memory_hybrid", new ToolPromptDefinition("search_memory_hybrid", "search_memory_hybrid(query, kind?, top_k?)", "Search local knowledge, mailbox memory, and transcript memory with combined text and semantic retrieval.", false) },
                { "upsert_learning", new ToolPromptDefinition("upsert_learning", "upsert_learning(name, display_name, summary_text, detail_text, scope_type, learning_kind, identity_smtp_address?)", "Create or update one durable learning.", false) },
                { "delete_learning", new ToolPromptDefinition("delete_learning", "delete_learning(name)", "Delete one durable learning.", false) },
                { "read_tool_definitions", new ToolPromptDefinition("read_tool_definitions", "read_tool_definitions(names)", "Load full definitions for one or more complex tools.", false) },

                { "resolve_name", new ToolPromptDefinition("resolve_name", "resolve_name(query)", "Resolve a person or mailbox name to Outlook candidates.", false) },
                { "search_emails", new ToolPromptDefinition("search_emails", "search_emails(text?, from?, subject_contains?, has_attachments?, natural_language_query?, scope?, folder_path?)", "Search mail programmatically and return matching message metadata without changing Outlook UI.", true) },
                { "show_email_search", new ToolPromptDefinition("show_email_search", "show_email_search(text?, from?, subject_contains?, has_attachments?, natural_language_query?, scope?, folder_path?)", "Show matching mail in Outlook Explorer without returning message rows.", true) },
                { "list_calendar_events", new ToolPromptDefinition("list_calendar_events", "list_calendar_events(start?, end?, max_results?)", "Inspect calendar events in a bounded range.", false) },
                { "get_free_busy", new ToolPromptDefinition("get_free_busy", "get_free_busy(start?, end?, interval_minutes?)", "Inspect free/busy blocks in a bounded range.", false) },
                { "list_global_categories", new ToolPromptDefinition("list_global_categories", "list_global_categories()", "List reusable Outlook profile categories.", false) },
                { "add_global_category", new ToolPromptDefinition("add_global_category", "add_global_category(name, color?, shortcut_key?)", "Create one reusable Outlook profile category.", false) },
                { "run_outlook_ui_command", new ToolPromptDefinition("run_outlook_ui_command", "run_outlook_ui_command(request)", "Invoke a built-in Outlook UI command by natural-language request.", true) },
                { "create_contact_from_message", new ToolPromptDefinition("create_contact_from_message", "create_contact_from_message(target?)", "Create or open a contact draft from the current message.", true) },
                { "create_appointment_from_message", new ToolPromptDefinition("create_appointment_from_message", "create_appointment_from_message()", "Create an appointment draft from the current message.", true) },
                { "create_task_from_message", new ToolPromptDefinition("create_task_from_message", "create_task_from_message()", "Create a task draft from the current message.", true) },
                { "set_suggested_message_actions", new ToolPromptDefinition("set_suggested_message_actions", "set_suggested_message_actions(actions)", "Replace workflow-owned suggested message actions.", false) },
                { "get_attachment_text", new ToolPromptDefinition("get_attachment_text", "get_attachment_text(attachment, start_char?, max_chars?)", "Read text or listings from an attachment on the current item.", true) },

                { "create_email_draft", new ToolPromptDefinition("create_email_draft", "create_email_draft(body_markdown?, subject?, source_entry_id?, to_add?, cc_add?, bcc_add?)", "Create a new Outlook mail draft.", true) },
                { "create_reply_draft", new ToolPromptDefinition("create_reply_draft", "create_reply_draft(body_markdown, subject?, source_entry_id?, to_add?, cc_add?, bcc_add?)", "Create a reply draft.", true) },
                { "create_inline_reply_draft", new ToolPromptDefinition("create_inline_reply_draft", "create_inline_reply_draft(body_markdown, subject?, source_entry_id?, to_add?, cc_add?, bcc_add?)", "Create and save an inline reply draft.", true) },
                { "create_reply_all_draft", new ToolPromptDefinition("create_reply_all_draft", "create_reply_all_draft(body_markdown, subject?, source_entry_id?, to_add?, cc_add?, bcc_add?)", "Create a reply-all draft.", true) },
                { "create_forward_draft", new ToolPromptDefinition("create_forward_draft", "create_forward_draft(body_markdown, subject?, source_entry_id?, to_add?, cc_add?, bcc_add?)", "Create a forward draft.", true) },
                { "edit_email_draft", new ToolPromptDefinition("edit_email_draft", "edit_email_draft(body_markdown)", "Rewrite the generated content in the active unsent draft.", true) },
                { "get_email_selection_context", new ToolPromptDefinition("get_email_selection_context", "get_email_selection_context(surrounding_character_count?)", "Read the active draft selection and nearby text.", true) },
                { "replace_email_draft", new ToolPromptDefinition("replace_email_draft", "replace_email_draft(old_text, new_text)", "Replace exact literal text in the active draft edit scope.", true) },
                { "replace_email_selection", new ToolPromptDefinition("replace_email_selection", "replace_email_selection(body_markdown)", "Replace or insert at the active draft selection.", true) },

                { "get_subject", new ToolPromptDefinition("get_subject", "get_subject(target?)", "Read an exact subject value when a refresh is needed.", false) },
                { "set_subject", new ToolPromptDefinition("set_subject", "set_subject(value, target?)", "Replace a subject value.", false) },
                { "mark_as_read", new ToolPromptDefinition("mark_as_read", "mark_as_read(target?)", "Mark item(s) as read.", false) },
                { "mark_as_unread", new ToolPromptDefinition("mark_as_unread", "mark_as_unread(target?)", "Mark item(s) as unread.", false) },
                { "set_item_categories", new ToolPromptDefinition("set_item_categories", "set_item_categories(values, target?)", "Replace categories on the target item(s).", false) },
                { "add_item_category", new ToolPromptDefinition("add_item_category", "add_item_category(name, target?, also_add_global?, color?, shortcut_key?)", "Add one category without removing existing categories.", false) },
                { "remove_item_category", new ToolPromptDefinition("remove_item_category", "remove_item_category(name, target?)", "Remove one category from the target item(s).", false) },
                { "clear_item_categories", new ToolPromptDefinition("clear_item_categories", "clear_item_categories(target?)", "Clear all categories from the target item(s).", false) },
                { "delete_item", new ToolPromptDefinition("delete_item", "delete_item(target?)", "Delete the target item(s).", false) },
                { "archive_item", new ToolPromptDefinition("archive_item", "archive_item(target?)", "Archive the target item(s).", false) },
                { "move_item", new ToolPromptDefinition("move_item", "move_item(value, target?)", "Move the target item(s) to a known folder.", false) },
                { "flag_item", new ToolPromptDefinition("flag_item", "flag_item(value, target?)", "Set or update a follow-up flag.", false) },
                { "clear_flag", new ToolPromptDefinition("clear_flag", "clear_flag(target?)", "Clear a follow-up flag.", false) },
                { "set_due_date", new ToolPromptDefinition("set_due_date", "set_due_date(value, target?)", "Set a due date on task item(s).", false) },
                { "complete_task", new ToolPromptDefinition("complete_task", "complete_task(target?)", "Mark task item(s) complete.", false) },
                { "accept_meeting", new ToolPromptDefinition("accept_meeting", "accept_meeting(target?)", "Accept a meeting.", false) },
                { "tentatively_accept_meeting", new ToolPromptDefinition("tentatively_accept_meeting", "tentatively_accept_meeting(target?)", "Tentatively accept a meeting.", false) },
                { "decline_meeting", new ToolPromptDefinition("decline_meeting", "decline_meeting(target?)", "Decline a meeting.", false) },
                { "decline_meeting_without_response", new ToolPromptDefinition("decline_meeting_without_response", "decline_meeting_without_response(target?)", "Decline a meeting without notifying the organizer and clean up the related Outlook items.", false) },
                { "remove_meeting_from_calendar", new ToolPromptDefinition("remove_meeting_from_calendar", "remove_meeting_from_calendar(target?)", "Remove the associated appointment from the calendar.", false) },

                { "send_current_draft", new ToolPromptDefinition("send_current_draft", "send_current_draft()", "Send the current unsent draft.", false) },
                { "discard_current_draft", new ToolPromptDefinition("discard_current_draft", "discard_current_draft()", "Discard the current unsent draft.", false) },

                { "open_item", new ToolPromptDefinition("open_item", "open_item(value)", "Open an Outlook item by entry id.", false) },
                { "list_folders", new ToolPromptDefinition("list_folders", "list_folders(value?)", "List top-level folders or child folders under a resolved parent.", false) },
                { "resolve_folder", new ToolPromptDefinition("resolve_folder", "resolve_folder(value)", "Resolve a folder alias, path, or entry id.", false) },
                { "go_to_folder", new ToolPromptDefinition("go_to_folder", "go_to_folder(value)", "Navigate Outlook to a folder.", false) },
                { "get_file_text", new ToolPromptDefinition("get_file_text", "get_file_text(path, start_char?, max_chars?)", "Read text or listings from a known local file path.", true) },
                { "open_external_link", new ToolPromptDefinition("open_external_link", "open_external_link(url)", "Open a known external web link in the system browser.", false) },
                { "run_powershell", new ToolPromptDefinition("run_powershell", "run_powershell(command, cwd?)", "Run non-interactive local PowerShell automation.", true) },
                { "run_csharp_script", new ToolPromptDefinition("run_csharp_script", "run_csharp_script(background_thread_safe, code)", "Run advanced Outlook, Redemption, or .NET automation.", true) }
            };

        /// <summary>
        /// Returns null for null, empty or whitespace names and for names not in the table;
        /// surrounding whitespace is ignored, so "  help " finds help.
        /// </summary>
        public static ToolPromptDefinition Find(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName))
            {
                return null;
            }

            ToolPromptDefinition definition;
            // TryGetValue leaves definition null on a miss, so the result can be returned without
            // a separate check.
            Definitions.TryGetValue(toolName.Trim(), out definition);
            return definition;
        }

        /// <summary>
        /// Same as passing no preloaded names: no "already loaded" section is written and the plain
        /// load instruction is used.
        /// </summary>
        public static string RenderCatalog(IEnumerable<string> toolNames)
        {
            return RenderCatalog(toolNames, null);
        }

        /// <summary>
        /// Produces a bullet-list catalog in two sections. Example: names ["help", "search_emails",
        /// "HELP"] yield a "Simple tools:" section with one help bullet and a "Complex tools:"
        /// section with the search_emails bullet, followed by the instruction to call
        /// read_tool_definitions.
        /// </summary>
        public static string RenderCatalog(
            IEnumerable<string> toolNames,
            IEnumerable<string> preloadedDefinitionNames)
        {
            // Null, empty or all-blank input leaves this list empty and returns the single "no
            // tools" line.
            List<ToolPromptDefinition> definitions = ResolveDefinitions(toolNames);
            if (definitions.Count == 0)
            {
                return "- No runtime tools are available for this turn.";
            }

            // The two filters split on RequiresDefinition and keep the input order within each
            // section.
            List<ToolPromptDefinition> simpleDefinitions = definitions
                .Where(definition => !definition.RequiresDefinition)
                .ToList();
            List<ToolPromptDefinition> complexDefinitions = definitions
                .Where(definition => definition.RequiresDefinition)
                .ToList();
            // Preloaded names are resolved separately and reduced to complex tools, since only
            // those need a loaded definition; a preloaded name is listed even when it is not among
            // toolNames.
            List<ToolPromptDefinition> loadedDefinitions = ResolveDefinitions(preloadedDefinitionNames)
                .Where(definition => definition.RequiresDefinition)
                .ToList();

            StringBuilder builder = new StringBuilder();
            // A section header is written only when that section has entries.
            if (simpleDefinitions.Count > 0)
            {
                builder.AppendLine("Simple tools:");
                AppendCatalogEntries(builder, simpleDefinitions, requiresDefinition: false);
            }

            if (complexDefinitions.Count > 0)
            {
                // Blank separator only when the simple section was written, so the output never
                // starts with an empty line.
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }

                builder.AppendLine("Complex tools:");
                AppendCatalogEntries(builder, complexDefinitions, requiresDefinition: true);
                // The already-loaded list is printed only inside the complex section, so it is
                // dropped whenever no complex tools are offered this turn.
                if (loadedDefinitions.Count > 0)
                {
                    builder.AppendLine();
                    builder.AppendLine("Definitions already loaded for this conversation:");
                    AppendLoadedDefinitionEntries(builder, loadedDefinitions);
                }

                builder.AppendLine();
                // Wording switches to "any other complex tool" when some definitions are listed as
                // already loaded.
                builder.AppendLine(loadedDefinitions.Count > 0
                    ? "Before using any other complex tool, call `read_tool_definitions` with every needed tool name unless that definition was already provided earlier in this conversation."
                    : "Before using a complex tool, call `read_tool_definitions` with every needed tool name unless that definition was already provided earlier in this conversation.");
            }

            // Trim drops the newline left by the final AppendLine.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Renders one &lt;tool_definition name="..."&gt; block per distinct requested name, in
        /// first-seen order; unknown names are not filtered out but get a block saying the tool is
        /// unknown.
        /// </summary>
        public static string RenderDefinitions(IEnumerable<string> toolNames)
        {
            List<string> names = new List<string>();
            // OrdinalIgnoreCase set: "help" and "HELP" count once, and the first spelling is the
            // one kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (toolNames != null)
            {
                foreach (string toolName in toolNames)
                {
                    string normalizedName = NormalizeName(toolName);
                    if (normalizedName != null && seen.Add(normalizedName))
                    {
                        names.Add(normalizedName);
                    }
                }
            }

            // Reached for null input or input with only blank names.
            if (names.Count == 0)
            {
                return "No tool definitions were requested.";
            }

            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < names.Count; index++)
            {
                string toolName = names[index];
                // Closing tags are written with Append, so this AppendLine ends the previous
                // block's line; blocks are separated by a line break, not a blank line.
                if (index > 0)
                {
                    builder.AppendLine();
                }

                // The name goes into the attribute exactly as first supplied, after trimming.
                builder.AppendLine("<tool_definition name=\"" + toolName + "\">");
                // Lookup is case-insensitive, so a name in any casing gets the same text.
                builder.AppendLine(GetRenderedDefinition(toolName));
                builder.Append("</tool_definition>");
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Shared resolver for RenderCatalog: trims, drops blanks and case-insensitive repeats,
        /// keeps first-seen order, and never drops a name just because the table lacks it.
        /// </summary>
        private static List<ToolPromptDefinition> ResolveDefinitions(IEnumerable<string> toolNames)
        {
            List<ToolPromptDefinition> definitions = new List<ToolPromptDefinition>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null input yields an empty list rather than an exception.
            if (toolNames == null)
            {
                return definitions;
            }

            foreach (string toolName in toolNames)
            {
                string normalizedName = NormalizeName(toolName);
                // seen.Add returns false for a repeat, so a later "HELP" after "help" is skipped.
                if (normalizedName == null || !seen.Add(normalizedName))
                {
                    continue;
                }

                // Names missing from the table get a placeholder built from the name, so
                // host-specific tools still appear in the catalog with a generic note pointing
                // elsewhere in the conversation.
                ToolPromptDefinition definition = Find(normalizedName)
                    ?? new ToolPromptDefinition(
                        normalizedName,
                        normalizedName + "(...)",
                        "Use the host-provided tool exactly as documented elsewhere in the conversation.",
                        false);
                definitions.Add(definition);
            }

            return definitions;
        }

        /// <summary>
        /// Writes one bullet per tool as "- `signature` summary", adding the load reminder only for
        /// the complex section; each entry ends with a line break.
        /// </summary>
        private static void AppendCatalogEntries(
            StringBuilder builder,
            IReadOnlyList<ToolPromptDefinition> definitions,
            bool requiresDefinition)
        {
            for (int index = 0; index < definitions.Count; index++)
            {
                ToolPromptDefinition definition = definitions[index];
                builder.Append("- `");
                builder.Append(definition.CompactSignature);
                builder.Append("` ");
                builder.Append(definition.Summary);
                if (requiresDefinition)
                {
                    builder.Append(" Load its definition before first use.");
                }

                builder.AppendLine();
            }
        }

        /// <summary>
        /// Lists bare names in backticks; their signatures already appear in the complex section
        /// above.
        /// </summary>
        private static void AppendLoadedDefinitionEntries(
            StringBuilder builder,
            IReadOnlyList<ToolPromptDefinition> definitions)
        {
            for (int index = 0; index < definitions.Count; index++)
            {
                ToolPromptDefinition definition = definitions[index];
                builder.Append("- `");
                builder.Append(definition.Name);
                builder.AppendLine("`");
            }
        }

        /// <summary>
        /// Trimmed name, or null when the input is null, empty or whitespace; callers treat null as
        /// "skip".
        /// </summary>
        private static string NormalizeName(string toolName)
        {
            string normalizedName = toolName == null ? null : toolName.Trim();
            return string.IsNullOrWhiteSpace(normalizedName) ? null : normalizedName;
        }

        /// <summary>
        /// Checks the table first, so the four dedicated builders only run for known names; every
        /// other known tool, simple or complex, gets the compact fallback text.
        /// </summary>
        private static string GetRenderedDefinition(string toolName)
        {
            ToolPromptDefinition definition = Find(toolName);
            if (definition == null)
            {
                return "Unknown tool `" + toolName + "`.";
            }

            // Comparisons mirror the table's case-insensitive keys.
            if (string.Equals(toolName, "search_emails", StringComparison.OrdinalIgnoreCase))
            {
                return BuildSearchEmailsDefinition();
            }

            if (string.Equals(toolName, "show_email_search", StringComparison.OrdinalIgnoreCase))
            {
                return BuildShowEmailSearchDefinition();
            }

            if (string.Equals(toolName, "run_powershell", StringComparison.OrdinalIgnoreCase))
            {
                return BuildRunPowerShellDefinition();
            }

            if (string.Equals(toolName, "run_csharp_script", StringComparison.OrdinalIgnoreCase))
            {
                return BuildRunCSharpScriptDefinition();
            }

            return BuildCompactFallbackDefinition(definition);
        }

        /// <summary>
        /// Three lines built from the table entry: signature, summary, and a note that nothing more
        /// is needed.
        /// </summary>
        private static string BuildCompactFallbackDefinition(ToolPromptDefinition definition)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Signature: " + definition.CompactSignature);
            builder.AppendLine("Summary: " + definition.Summary);
            builder.AppendLine("No extra detailed contract is required beyond this compact catalog entry.");
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Hand-written contract whose signature line repeats the table entry's text, so a
        /// parameter change has to be made in both places.
        /// </summary>
        private static string BuildSearchEmailsDefinition()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Signature: search_emails(text?, from?, subject_contains?, has_attachments?, natural_language_query?, scope?, folder_path?)");
            builder.AppendLine("Use this for programmatic mail search before considering scripts.");
            builder.AppendLine("Rules:");
            builder.AppendLine("- This tool is programmatic only: it returns matching message metadata and does not change Outlook UI, navigate folders, or show search results.");
            builder.AppendLine("- Use `show_email_search` instead when the user wants Outlook to show or browse the results in the UI.");
            builder.AppendLine("- This tool uses the local MailMemory SQLite cache when it has rows; live Outlook search is only the empty-cache fallback.");
            builder.AppendLine("- This tool is keyword/FTS-style today, not semantic or LLM-interpreted. Space-separated terms are effectively ANDed, so every extra term narrows the result set.");
            builder.AppendLine("- Avoid sentence-shaped intent queries and long keyword lists. Use only the few highest-value terms or exact phrases likely to appear, such as \"Redemption account transfer license\".");
            builder.AppendLine("- For broad semantic precedent or drafting intent, use `search_memory_hybrid` first with a descriptive natural-language query. Use `search_memory_text` only when exact term matching is more important than semantic similarity. Use `search_emails` only when exact message rows are needed.");
            builder.AppendLine("- Returned matches include exact `entry_id` values for follow-up message actions.");
            builder.AppendLine("- Prefer structured criteria whenever they can express the search. Use `natural_language_query` only as a fallback for live Outlook search; it is not LLM-interpreted while MailMemory is populated.");
            builder.AppendLine("- Use `folder_path = \"sent_items\"` with `scope = \"current_folder\"` when reply drafting needs prior outgoing examples from Sent Items.");
            builder.AppendLine("- If you know the full Outlook folder path, pass it through `folder_path` and keep `scope` relative to that folder.");
            builder.AppendLine("- Prefer the fullest known sender identity. Do not glue display name and email address into one `from` value.");
            builder.AppendLine("Examples:");
            builder.AppendLine("- Returned matches: {\"text\":\"contoso renewal\",\"scope\":\"current_store\"}");
            builder.AppendLine("- Sent Items reply precedent: {\"text\":\"MAPI_E_NO_ACCESS attachments\",\"folder_path\":\"sent_items\",\"scope\":\"current_folder\"}");
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Counterpart of search_emails: each text points to the other tool, so a change to how one
        /// is described usually needs the other updated too.
        /// </summary>
        private static string BuildShowEmailSearchDefinition()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Signature: show_email_search(text?, from?, subject_contains?, has_attachments?, natural_language_query?, scope?, folder_path?)");
            builder.AppendLine("Use this when the user wants Outlook to show, browse, or visually filter matching mail.");
            builder.AppendLine("Rules:");
            builder.AppendLine("- This tool is UI-only: it starts a search in the active Outlook Explorer and does not return message rows, counts, or entry IDs.");
            builder.AppendLine("- Do not use this for reasoning, drafting evidence, mailbox precedent, or exact follow-up actions. Use programmatic `search_emails` for those cases.");
            builder.AppendLine("- Prefer structured criteria whenever they can express the search. Use `natural_language_query` only as a fallback when the user's search cannot be expressed directly.");
            builder.AppendLine("- If you know the full Outlook folder path, pass it through `folder_path` and keep `scope` relative to that folder.");
            builder.AppendLine("Examples:");
            builder.AppendLine("- Show UI results: {\"text\":\"installer\",\"from\":\"Morgan\",\"scope\":\"current_store\"}");
            builder.AppendLine("- Show a folder search: {\"subject_contains\":\"invoice\",\"folder_path\":\"Inbox\",\"scope\":\"subfolders\"}");
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Verbatim string indented to line up with the code; NormalizeDefinitionText removes that
        /// shared indent and the surrounding blank lines. Inside the verbatim literal doubled
        /// quotes become single quotes and backslashes stay literal, so the JSON examples show
        /// doubled backslashes as JSON escapes.
        /// </summary>
        private static string BuildRunPowerShellDefinition()
        {
            return NormalizeDefinitionText(@"
                Signature: run_powershell(command, cwd?)
                Use this for generic local filesystem, text-search, archive, process, and utility work that does not require Outlook Object Model, Redemption, or Office COM.

                Rules:
                - Commands run non-interactively and must be self-contained.
                - Do not rely on Read-Host, shell confirmation prompts, password prompts, or a live terminal session.
                - Do not guess user-profile paths such as C:\Users\<name>\...; prefer $env:USERPROFILE, known paths from the prompt, or path discovery.
                - Include `cwd` when the work is path-sensitive and the target folder is already known.
                - Pair this with `run_csharp_script` when the task mixes Outlook automation and a local shell follow-up.

                Good uses:
                - local file search
                - reading or summarizing known local files
                - ZIP/file/archive inspection
                - process or environment inspection
                - small utility automation outside Outlook

                Avoid:
                - Outlook Object Model automation
                - Redemption automation
                - anything that needs a visible interactive shell session
                - commands that depend on user input after launch

                Examples:
                - Search Downloads recursively:
                  {""command"":""Get-ChildItem -LiteralPath (Join-Path $env:USERPROFILE 'Downloads') -Recurse -File | Select-String -Pattern 'invoice total'""}
                - Read a known file from a known folder:
                  {""command"":""Get-Content -LiteralPath '.\\notes.txt' -TotalCount 200"",""cwd"":""C:\\Work""}
                - List recent large files on Desktop:
                  {""command"":""Get-ChildItem -LiteralPath (Join-Path $env:USERPROFILE 'Desktop') -File | Sort-Object Length -Descending | Select-Object -First 20 Name,Length,LastWriteTime""}
            ");
        }

        /// <summary>
        /// Delegates to SkipperScriptContract, so the run_csharp_script contract is maintained
        /// there rather than in this class.
        /// </summary>
        private static string BuildRunCSharpScriptDefinition()
        {
            return SkipperScriptContract.RenderToolDefinition();
        }

        /// <summary>
        /// Removes the common leading whitespace from a multi-line literal: CRLF becomes LF, outer
        /// newlines are trimmed, the smallest indent among non-blank lines is cut from every line,
        /// blank lines become empty, and lines are rejoined with Environment.NewLine.
        /// </summary>
        private static string NormalizeDefinitionText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Normalizing to LF first makes the result independent of the source file's line
            // endings; Trim('\n') removes only newlines, so a closing line of spaces survives
            // until the final Trim.
            string[] lines = value.Replace("\r\n", "\n").Trim('\n').Split('\n');
            // Stays null if every line is blank, which skips the stripping below.
            int? indent = null;
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Any whitespace character counts as one column, so a tab and a space weigh the
                // same.
                int lineIndent = 0;
                while (lineIndent < line.Length && char.IsWhiteSpace(line[lineIndent]))
                {
                    lineIndent++;
                }

                // Example: lines indented 16 and 18 spaces give indent 16, so the JSON example
                // lines keep two leading spaces.
                indent = indent.HasValue
                    ? Math.Min(indent.Value, lineIndent)
                    : lineIndent;
            }

            // GetValueOrDefault turns the all-blank null case into 0, so nothing is stripped.
            if (indent.GetValueOrDefault() > 0)
            {
                int indentValue = indent.Value;
                for (int index = 0; index < lines.Length; index++)
                {
                    string line = lines[index];
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        lines[index] = string.Empty;
                        continue;
                    }

                    // Cuts the shared indent width from each non-blank line.
                    lines[index] = line.Length >= indentValue
                        ? line.Substring(indentValue)
                        : line.TrimStart();
                }
            }

            // Final Trim removes the empty first and last lines left from the literal's opening
            // and closing.
            return string.Join(Environment.NewLine, lines).Trim();
        }
    }
}
