/*
 * Builds the instruction text given to a language model that writes C# scripts for the host to run
 * inside Outlook. It has two forms: a prompt appendix with raw code examples, and a tool
 * definition with JSON call examples. Both forms share one guidance block and the same contract
 * version. Every verbatim literal goes through NormalizeText, so the source indentation doesn't
 * reach the model. The default namespace list is exposed separately through GetDefaultImports.
 */
namespace Skipper.Agent.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class SkipperScriptContract
    {
        /// <summary>
        /// This value appears in both rendered texts, so changing it changes what the model is told
        /// in each one.
        /// </summary>
        public const string ContractVersion = "1.0";

        /// <summary>
        /// The guidance text describes these same namespaces to the model. The examples use
        /// unqualified MailItem and Attachment, which depend on the Outlook interop namespace being
        /// in this list.
        /// </summary>
        private static readonly string[] DefaultImports =
        {
            "System",
            "System.IO",
            "System.Linq",
            "System.Collections.Generic",
            "System.Threading",
            "System.Threading.Tasks",
            "DocumentFormat.OpenXml.Packaging",
            "DocumentFormat.OpenXml.Wordprocessing",
            "DocumentFormat.OpenXml.Spreadsheet",
            "DocumentFormat.OpenXml.Presentation",
            "Microsoft.Office.Core",
            "Microsoft.Office.Interop.Outlook",
            "Microsoft.Office.Interop.Word",
            "Redemption",
            "Skipper.Agent.AddIn.Scripting"
        };

        /// <summary>
        /// No copy is made: every call returns the same array instance.
        /// </summary>
        public static IReadOnlyList<string> GetDefaultImports()
        {
            return DefaultImports;
        }

        public static string RenderPromptAppendix()
        {
            // Sections, in order: the version and language header, the shared guidance, then the
            // raw C# examples. JoinSections drops empty sections and puts a blank line between the
            // rest.
            return JoinSections(
                "Contract version: " + ContractVersion + Environment.NewLine + NormalizeText(@"
                    Language: C#
                    Script shape: top-level statements only. Local functions are allowed.
                    Execution model: the host runs your code inside Outlook through Roslyn.
                "),
                RenderSharedGuidance(),
                RenderRawCodeExamples());
        }

        public static string RenderToolDefinition()
        {
            // Unlike the appendix, the signature and usage lines come first and the version
            // follows them. The examples are JSON tool calls rather than bare code.
            return JoinSections(
                NormalizeText(@"
                    Signature: run_csharp_script(background_thread_safe, code, response_artifact_kind?)
                    Use this for Outlook, Redemption, attachment, Office COM, or local .NET work when no smaller explicit tool can complete the task.
                ") + Environment.NewLine + "Contract version: " + ContractVersion,
                RenderSharedGuidance(),
                RenderJsonExamples());
        }

        /// <summary>
        /// One literal serves both renderings. Its doubled quotes are verbatim-string escapes that
        /// reach the model as single quotes, e.g. host_action_intent = "create_response". Nothing
        /// in this file enforces the listed globals, aliases or threading rules, so the text is
        /// only correct while the host really provides them.
        /// </summary>
        private static string RenderSharedGuidance()
        {
            return NormalizeText(@"
                Output requirements:
                - Put raw C# code in `arguments.code`.
                - When using this tool with `host_action_intent = ""create_response""`, set `arguments.response_artifact_kind` to one of `email_draft`, `reply_draft`, `reply_all_draft`, `inline_reply_draft`, `forward_draft`, `contact`, `appointment`, or `task`.
                - Do not wrap the code in markdown.
                - Use top-level statements only. Local functions are allowed.
                - Do not declare a namespace, class, record, struct, interface, enum, delegate, or `Main`.
                - Do not use `#r` or `#load`.
                - Use only the globals, namespaces, and assemblies provided by the host.
                - Unqualified `Exception` resolves to `System.Exception`; if you need the Outlook interop type, qualify it explicitly.
                - `Office` is available as an alias for `Microsoft.Office.Core`.
                - `Outlook` is available as an alias for `Microsoft.Office.Interop.Outlook`.
                - `Word` is available as an alias for `Microsoft.Office.Interop.Word`.
                - `DocumentFormat.OpenXml` assemblies are available for Office Open XML file inspection in scripts.

                Threading:
                - Set `background_thread_safe` to `false` if the code touches `Application`, `Inspector`, `CurrentItem`, `ComposeMailItem`, `WordDocument`, `RdoSession`, `UiOwner`, or `UpdateDraftBodyMarkdown`.
                - Set `background_thread_safe` to `true` only for file-only or general .NET work that does not touch Outlook or Redemption objects.

                Globals already in scope:
                - `Application` : Outlook.Application
                - `Inspector` : Outlook.Inspector? (compose inspectors only; not the workflow current item)
                - `CurrentItem` : object (explicit current Outlook item for this run; cast it to `Outlook.MailItem`, `Outlook.AppointmentItem`, and so on as needed)
                - `ComposeMailItem` : Outlook.MailItem? (active unsent compose item only; can match `CurrentItem` in compose flows)
                - `WordDocument` : Word.Document? (active compose editor only)
                - `RdoSession` : Redemption.RDOSession
                - `Trigger` : ScriptTriggerContext? (`EventName`, `OccurredAtUtc`, `Payload` metadata only; not the workflow current item)
                - `UiOwner` : System.Windows.Forms.IWin32Window?
                - `DisplayProgress` : Action<string>
                - `UpdateDraftBodyMarkdown` : Action<string>
                - `Log` : Action<string>
                - `CancellationToken` : CancellationToken

                Rules:
                - Prefer `var` when the concrete static type is not required for correctness or clarity.
                - If you need to name an Office type and are unsure which namespace owns it, prefer the unqualified type name instead of guessing a qualifier.
                - Use local functions when you need helpers; do not declare types.
                - In this interop surface, Outlook selection access should use indexer syntax like `Selection[1]`, not `Selection.Item(1)`.
                - Do not assume every COM collection supports `[]`; when in doubt, `foreach` is safer than guessing an indexer.
                - Prefer `foreach (var item in collection)` over spelling an explicit COM element type unless you actually need that type name.
                - Some Office-wide COM types live under `Microsoft.Office.Core`, not Outlook interop. Use the provided `Office` alias when needed instead of inventing namespaces.
                - If Outlook Object Model access is inadequate, explicitly check whether Redemption can do it and then use the intrinsic `RdoSession`.
                - Do not subscribe to COM events directly.
                - Do not use `.Wait()`, `.Result`, or `Thread.Sleep`.
                - Use `DisplayProgress(...)` for short user-visible progress updates.
                - Use `Log(...)` for results the model should see after the script runs.
                - Keep logging concise and purposeful.
                - Write ordinary `Send`, `Delete`, and `Move` calls when needed; the host may intercept them at runtime.
                - `CurrentItem` is the unified explicit item for this script run.
                - In pane chat, `CurrentItem` resolves to the scoped current item for that pane window, such as the inspector item, inline draft, or current Explorer selection item.
                - In workflow runs, `CurrentItem` resolves to the explicit workflow item being processed.
                - `Trigger` carries trigger metadata only; do not use it as a substitute for `CurrentItem`.
                - When editing an active Outlook draft, prefer `WordDocument` and `ComposeMailItem` when they are available instead of calling `Application.ActiveInspector()` again.
                - When updating host-generated text in an active draft, prefer `UpdateDraftBodyMarkdown(...)` instead of writing directly to a Word range.
                - Do not replace the whole `Body` or `HTMLBody` of an active Outlook draft; preserve the separator, signature, and quoted content.
                - Skipper-generated drafts may contain Word bookmarks named `SkipperGeneratedStart` and `SkipperGeneratedEnd`; when they exist, replace only the range between them.
                - If a first script attempt fails with repairable diagnostics and the tool is still available, inspect the output, repair the code, and retry once.
                - If you access Outlook globals such as `Application`, `CurrentItem`, `Inspector`, `ComposeMailItem`, `WordDocument`, or `RdoSession` on the wrong thread, the host will throw a clear exception telling you to set `background_thread_safe = false`.

                Good uses:
                - Outlook item inspection not covered by a smaller tool
                - Redemption or RDO access
                - advanced attachment or message automation
                - Word editor or compose-surface automation
                - small targeted .NET tasks where PowerShell is the wrong fit

                Avoid:
                - simple category, subject, draft, or search operations that already have direct tools
                - inventing extra host globals
                - creating full program scaffolding
            ");
        }

        /// <summary>
        /// Each example is a bare script body written against the documented globals. Examples 1
        /// and 3 stop early with a top-level return, which script-style top-level statements allow.
        /// Two examples both declare explorer, so they are read as separate scripts, not one
        /// program.
        /// </summary>
        private static string RenderRawCodeExamples()
        {
            return NormalizeText(@"
                Example 1: inspect the selected message subject
                var explorer = Application.ActiveExplorer();
                if (explorer == null || explorer.Selection.Count == 0)
                {
                    Log(""error: no selected item"");
                    return;
                }

                var mail = explorer.Selection[1] as MailItem;
                if (mail == null)
                {
                    Log(""error: selected item is not a mail item"");
                    return;
                }

                Log($""info: selected subject: {mail.Subject}"");

                Example 2: use a local function
                string Clean(string value)
                {
                    return (value ?? string.Empty).Trim();
                }

                Log($""info: cleaned text = {Clean(""  hello  "")}"");

                Example 3: log attachment names
                var explorer = Application.ActiveExplorer();
                var mail = explorer?.Selection.Count > 0 ? explorer.Selection[1] as MailItem : null;
                if (mail == null)
                {
                    Log(""error: no selected mail item"");
                    return;
                }

                DisplayProgress(""Inspecting the selected attachments"");
                foreach (Attachment attachment in mail.Attachments)
                {
                    Log($""info: attachment: {attachment.FileName}"");
                }
            ");
        }

        /// <summary>
        /// Each example is one JSON object in the form the model is expected to emit. Inside this
        /// verbatim literal, \n stays a backslash followed by n, so the model sees a JSON escape
        /// sequence, not a real line break. Only the pure file-system example sets
        /// background_thread_safe to true, in line with the threading rules.
        /// </summary>
        private static string RenderJsonExamples()
        {
            return NormalizeText(@"
                Examples:
                - Log the active Explorer selection count:
                  {""background_thread_safe"":false,""code"":""var explorer = Application.ActiveExplorer();\nLog((explorer?.Selection?.Count ?? 0).ToString());""}
                - Log the explicit current item's subject:
                  {""background_thread_safe"":false,""code"":""var mail = CurrentItem as Outlook.MailItem;\nLog(mail?.Subject);""}
                - Log the active compose draft subject:
                  {""background_thread_safe"":false,""code"":""Log(ComposeMailItem?.Subject);""}
                - Log the trigger event name:
                  {""background_thread_safe"":false,""code"":""Log(Trigger?.EventName);""}
                - Use pure .NET file work on a background-safe path:
                  {""background_thread_safe"":true,""code"":""var tempPath = System.IO.Path.GetTempPath();\nLog(tempPath);""}
            ");
        }

        /// <summary>
        /// Whitespace-only sections are dropped and the rest are trimmed before joining. For
        /// example, "A ", "" and " B" give "A", a blank line, then "B".
        /// </summary>
        private static string JoinSections(params string[] sections)
        {
            return string.Join(
                Environment.NewLine + Environment.NewLine,
                sections.Where(section => !string.IsNullOrWhiteSpace(section)).Select(section => section.Trim())).Trim();
        }

        /// <summary>
        /// Dedents a multi-line literal. CRLF becomes LF and the newlines at both ends are
        /// stripped. The smallest indentation among the non-blank lines is then cut from every
        /// line, and whitespace-only lines become empty. Finally the lines are joined with the
        /// platform newline and trimmed.
        /// </summary>
        private static string NormalizeText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var lines = value
                .Replace("\r\n", "\n")
                .Trim('\n')
                .Split('\n');

            // Whitespace-only lines are skipped when measuring, so blank separator lines and the
            // closing quote's indentation can't drive the minimum to zero.
            int? minimumIndentation = null;
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var indentation = 0;
                // Tabs and spaces each count as one character of indentation.
                while (indentation < line.Length && char.IsWhiteSpace(line[indentation]))
                {
                    indentation++;
                }

                minimumIndentation = minimumIndentation.HasValue
                    ? Math.Min(minimumIndentation.Value, indentation)
                    : indentation;
            }

            if (minimumIndentation.GetValueOrDefault() > 0)
            {
                var indentationToTrim = minimumIndentation.Value;
                for (var i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        lines[i] = string.Empty;
                        continue;
                    }

                    // For example, with a minimum of 20, a line of 20 spaces followed by
                    // "Language: C#" becomes just "Language: C#".
                    lines[i] = line.Length >= indentationToTrim
                        ? line.Substring(indentationToTrim)
                        : line.TrimStart();
                }
            }

            // The final Trim removes the empty line left over from the indentation before the
            // closing quote.
            return string.Join(Environment.NewLine, lines).Trim();
        }
    }
}
