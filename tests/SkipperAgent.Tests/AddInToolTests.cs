using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Xunit;

namespace SkipperAgent.Tests
{
    /// <summary>
    /// The agent tools, each called by the model ("call tool {args}" to the provider stand-in)
    /// through a pane turn of the running add-in, checked against the stand-in mailbox.
    /// </summary>
    public class AddInToolTests
    {
        [Fact]
        public void MailTools_ChangeTheMailboxAsTheySay()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // With no kinds given, Permit sets every PermissionActionKind to Allow.
                Permit(addIn, PermissionBehavior.Allow);
                // Items are fetched before the batch because their EntryIDs go into the call
                // lines; the same objects are read again in the assertions after the tools ran.
                MailItem budget = Item<MailItem>(addIn, "Budget review for Q3"), office = Item<MailItem>(addIn, "Office closed on Monday");
                MailItem sites = Item<MailItem>(addIn, "Site list for Atlas"), draft = Item<MailItem>(addIn, "Comments on the contract");
                TaskItem travel = Item<TaskItem>(addIn, "Book travel for Lyon"), siteTask = Item<TaskItem>(addIn, "Send Atlas site list to Maria");

                // All lines go out as one user message, and answer holds every reply posted for
                // it.
                string answer = Call(addIn,
                    "call search_emails {\"from\":\"jonas\"}",
                    "call set_subject {\"target\":\"" + budget.EntryID + "\",\"value\":\"Budget Q3 (reviewed)\"}",
                    "call get_subject {\"target\":\"" + budget.EntryID + "\"}",
                    "call mark_as_read {\"target\":\"" + budget.EntryID + "\"}",
                    "call mark_as_unread {\"target\":\"" + office.EntryID + "\"}",
                    "call add_global_category {\"name\":\"Urgent\"}",
                    "call list_global_categories {}",
                    "call set_item_categories {\"target\":\"" + office.EntryID + "\",\"values\":[\"Follow up\",\"Urgent\"]}",
                    "call add_item_category {\"target\":\"" + office.EntryID + "\",\"name\":\"Project Atlas\"}",
                    "call remove_item_category {\"target\":\"" + office.EntryID + "\",\"name\":\"follow up\"}",
                    "call clear_item_categories {\"target\":\"" + Item<MailItem>(addIn, "Contract draft for the Atlas rollout").EntryID + "\"}",
                    "call flag_item {\"target\":\"" + sites.EntryID + "\",\"value\":\"tomorrow\"}",
                    "call set_due_date {\"target\":\"" + travel.EntryID + "\",\"value\":\"2031-05-01\"}",
                    "call complete_task {\"target\":\"" + siteTask.EntryID + "\"}",
                    "call move_item {\"target\":\"" + office.EntryID + "\",\"value\":\"Inbox/Projects\"}",
                    "call archive_item {\"target\":\"" + sites.EntryID + "\"}",
                    "call delete_item {\"target\":\"" + draft.EntryID + "\"}",
                    "call resolve_name {\"query\":\"Priya\"}",
                    "call list_folders {}",
                    "call resolve_folder {\"value\":\"Inbox/Projects\"}");

                Assert.Contains("search_emails returned: Returned 2 matching", answer);
                Assert.Contains("get_subject returned: Subject: Budget Q3 (reviewed)", answer);
                Assert.Contains("list_global_categories returned: Listed 4 Outlook categories.", answer);
                // Quotes and angle brackets come back HTML-encoded, because the answer text is
                // message Html.
                Assert.Contains("resolve_name returned: Resolved &quot;Priya&quot; to Priya Shah &lt;priya.shah@example.com&gt;.", answer);
                Assert.Contains("list_folders returned: Listed 10 folders", answer);
                // Each doubled backslash in this C# literal stands for one character, so the
                // expected path starts with two backslashes before the store name.
                Assert.Contains("resolve_folder returned: Resolved folder \\\\alex.morgan@example.com\\Inbox\\Projects.", answer);
                Assert.False(budget.UnRead);
                Assert.True(office.UnRead);
                Assert.Contains(addIn.Application.Session.Categories.Cast<Category>(), category => category.Name == "Urgent");
                // Trace: set gives "Follow up, Urgent", add gives "Follow up, Urgent, Project
                // Atlas", and the case-insensitive remove of "follow up" leaves "Urgent, Project
                // Atlas".
                Assert.Equal("Urgent, Project Atlas", office.Categories);
                Assert.Equal(string.Empty, Item<MailItem>(addIn, "Contract draft for the Atlas rollout").Categories);
                // Flagging with "tomorrow" sets the mail's TaskDueDate to today plus one day.
                Assert.Equal(DateTime.Today.AddDays(1), sites.TaskDueDate);
                Assert.Equal(new DateTime(2031, 5, 1), travel.DueDate);
                Assert.True(siteTask.Complete);
                // Parent shows where move_item, archive_item and delete_item left each item.
                Assert.Equal("Projects", ((MAPIFolder)office.Parent).Name);
                Assert.Equal("Archive", ((MAPIFolder)sites.Parent).Name);
                Assert.Equal("Deleted Items", ((MAPIFolder)draft.Parent).Name);

                // get_attachment_text has no target here, so it reads the attachment of the
                // selected message.
                Select(addIn, budget);
                answer = Call(addIn,
                    "call get_attachment_text {\"attachment\":\"budget-notes.txt\"}",
                    "call clear_flag {\"target\":\"" + sites.EntryID + "\"}",
                    "call show_email_search {\"subject_contains\":\"Atlas\"}",
                    "call open_item {\"value\":\"" + Item<MailItem>(addIn, "RE: Travel policy").EntryID + "\"}");

                // The range 0-46 of 46 means the whole attachment was returned in one piece.
                Assert.Contains("get_attachment_text returned: Loaded chars 0-46 of 46 from attachment budget-notes.txt.", answer);
                Assert.False(sites.IsMarkedAsTask);
                // show_email_search must change what the explorer's list shows, read from its
                // ListView rows in display order.
                Assert.Equal(new[] { "Contract draft for the Atlas rollout", "Atlas weekly sync" }, Shown(addIn));
                // Single requires that open_item left exactly one inspector open, and that it
                // shows the requested message.
                Assert.Equal("RE: Travel policy", ((MailItem)addIn.Application.Inspectors.Cast<Inspector>().Single().CurrentItem).Subject);

                // Without a target the tools act on the pane window's selection, and a batch keeps
                // acting on the same items after one of its calls moved them.
                MailItem contract = Item<MailItem>(addIn, "Contract draft for the Atlas rollout");
                Select(addIn, budget);
                addIn.Explorer.AddToSelection(contract);
                // archive_item runs first, so flag_item and go_to_folder must still act after the
                // selected items have moved to Archive.
                Call(addIn, "call archive_item {}", "call flag_item {\"value\":\"today\"}", "call go_to_folder {\"value\":\"archive\"}");

                // Folder and due date are compared as one tuple, so a failure reports both values
                // for the item.
                Assert.All(new[] { budget, contract }, mail => Assert.Equal(Tuple.Create("Archive", DateTime.Today), Tuple.Create(((MAPIFolder)mail.Parent).Name, mail.TaskDueDate)));
                // The lowercase "archive" must still resolve to the Archive folder shown in the
                // explorer.
                Assert.Equal("Archive", addIn.Explorer.CurrentFolder.Name);
            }
        }

        [Fact]
        public void CalendarAndPeopleTools_ReadTheCalendar_OpenDrafts_AndAnswerMeetings()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                Permit(addIn, PermissionBehavior.Allow);
                // The range runs from midnight today to midnight three days later, in the sortable
                // local format the tools parse.
                string start = DateTime.Today.ToString("yyyy-MM-ddT00:00:00"), end = DateTime.Today.AddDays(3).ToString("yyyy-MM-ddT00:00:00");
                string answer = Call(addIn,
                    "call list_calendar_events {\"start\":\"" + start + "\",\"end\":\"" + end + "\"}",
                    "call get_free_busy {\"start\":\"" + start + "\",\"end\":\"" + end + "\",\"interval_minutes\":60}");

                Assert.Contains("list_calendar_events returned: Loaded 4 calendar events for the requested range.", answer);
                Assert.Contains("get_free_busy returned: Loaded free/busy blocks for the requested range.", answer);

                // The create_*_from_message tools take no target and work from this selection.
                Select(addIn, Item<MailItem>(addIn, "Office closed on Monday"));
                Assert.Contains("Opened a draft contact for Facilities Team", Call(addIn, "call create_contact_from_message {}"));
                // CloseInspector discards each draft before the next tool runs, so each create
                // tool must leave exactly one inspector open.
                Assert.Equal("facilities@example.com", CloseInspector<ContactItem>(addIn).Email1Address);
                Assert.Contains("Opened a draft appointment from the message.", Call(addIn, "call create_appointment_from_message {}"));
                Assert.Equal("Office closed on Monday", CloseInspector<AppointmentItem>(addIn).Subject);
                Assert.Contains("Opened a draft task from the message.", Call(addIn, "call create_task_from_message {}"));
                Assert.Equal("Office closed on Monday", CloseInspector<TaskItem>(addIn).Subject);

                MeetingItem sync = Item<MeetingItem>(addIn, "Atlas weekly sync");
                AppointmentItem syncEntry = sync.GetAssociatedAppointment(false);
                var statuses = new List<OlResponseStatus>();
                // The status is read after each answer, which shows that each later response
                // replaces the one before.
                foreach (string tool in new[] { "tentatively_accept_meeting", "decline_meeting", "accept_meeting" })
                {
                    Call(addIn, "call " + tool + " {\"target\":\"" + sync.EntryID + "\"}");
                    statuses.Add(syncEntry.ResponseStatus);
                }

                AppointmentItem dentist = Item<AppointmentItem>(addIn, "Dentist");
                // These run last because they remove the meeting and the appointment, which ends
                // up in Deleted Items.
                Call(addIn,
                    "call decline_meeting_without_response {\"target\":\"" + sync.EntryID + "\"}",
                    "call remove_meeting_from_calendar {\"target\":\"" + dentist.EntryID + "\"}");

                Assert.Equal(new[] { OlResponseStatus.olResponseTentative, OlResponseStatus.olResponseDeclined, OlResponseStatus.olResponseAccepted }, statuses.ToArray());
                // The three objects have different COM types, so Parent is read through dynamic.
                Assert.All(new object[] { sync, syncEntry, dentist }, entry => Assert.Equal("Deleted Items", ((MAPIFolder)((dynamic)entry).Parent).Name));
            }
        }

        [Fact]
        public void DraftingTools_CreateDraftsInTheExplorer_AndEditSendOrDiscardThemInTheComposeInspector()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                Permit(addIn, PermissionBehavior.Allow);
                Select(addIn, Item<MailItem>(addIn, "Budget review for Q3"));
                Assert.Contains("create_reply_draft returned: Created and displayed an Outlook reply draft.", Call(addIn,
                    "call search_emails {\"subject_contains\":\"Budget\"}",
                    "then call create_reply_draft {\"body_markdown\":\"Thanks Priya, I will review it by **Thursday**.\"}"));

                // create_reply_draft must have opened exactly one compose inspector.
                Inspector compose = addIn.Application.Inspectors.Cast<Inspector>().Single();
                MailItem reply = (MailItem)compose.CurrentItem;
                // Pointing the add-in at the inspector moves the following turns to that window's
                // pane; Pump then waits until its page has Html before any call is sent.
                addIn.Window = compose;
                Assert.True(RunningAddIn.Pump(() => addIn.Page?.Html != null, 20));
                Assert.Contains("Thursday", reply.Body);
                string answer = Call(addIn,
                    "call get_email_selection_context {}",
                    "call replace_email_draft {\"old_text\":\"Thursday\",\"new_text\":\"Wednesday\"}");
                Assert.Contains("get_email_selection_context returned: Read the current draft caret context.", answer);
                // replace_email_draft must swap only the old text and leave the rest of the body
                // in place.
                Assert.Contains("by Wednesday.", reply.Body);
                Call(addIn, "call edit_email_draft {\"body_markdown\":\"Thanks Priya, I will review it by Wednesday noon.\"}");
                Assert.Contains("by Wednesday noon.", reply.Body);
                Call(addIn, "call replace_email_selection {\"body_markdown\":\"P.S. The travel line looks fine.\"}");
                // The assertion expects the replacement text at the very start of the body.
                Assert.StartsWith("P.S. The travel line looks fine.", reply.Body);
                // Sending closes the inspector that hosts this pane, so CallClosing waits for the
                // window to leave Inspectors instead of reading answers.
                CallClosing(addIn, "call send_current_draft {}");
                Assert.True(reply.Sent);
                Assert.Equal("Sent Items", ((MAPIFolder)reply.Parent).Name);

                // With no window set, turns go back to the explorer pane.
                addIn.Window = null;
                Call(addIn, "call create_email_draft {\"subject\":\"Lunch\",\"to_add\":[\"jonas.berg@example.com\"],\"body_markdown\":\"Lunch on Friday?\"}");
                addIn.Window = addIn.Application.Inspectors.Cast<Inspector>().Single();
                // The raw address in to_add must come back as a resolved display name on the
                // draft.
                Assert.Equal("Jonas Berg", ((MailItem)((Inspector)addIn.Window).CurrentItem).To);
                Assert.True(RunningAddIn.Pump(() => addIn.Page?.Html != null, 20));
                CallClosing(addIn, "call discard_current_draft {}");
                // Item returns null when no folder holds the subject, which shows the discarded
                // draft was not saved anywhere.
                Assert.Null(Item<MailItem>(addIn, "Lunch"));

                addIn.Window = null;
                Select(addIn, Item<MailItem>(addIn, "Office closed on Monday"));
                Assert.Contains("Created and saved an Outlook inline reply draft.", Call(addIn,
                    "call search_emails {\"subject_contains\":\"Office\"}",
                    "then call create_inline_reply_draft {\"body_markdown\":\"Noted, thanks.\"}"));
                // The inline reply is saved to a folder, so Item finds it by its "RE:" subject.
                Assert.StartsWith("Noted, thanks.", Item<MailItem>(addIn, "RE: Office closed on Monday").Body);

                // The Reply ribbon command opens an inline response in the explorer. The explorer
                // stays open, so plain Call is enough for the send that follows.
                addIn.Explorer.CommandBars.ExecuteMso("Reply");
                var inlineReply = (MailItem)addIn.Explorer.ActiveInlineResponse;
                Call(addIn, "call send_current_draft {}");
                Assert.True(inlineReply.Sent);
            }
        }

        [Fact]
        public void RunOutlookUiCommand_ResolvesTheRequestThroughTheCatalog_AndRunsTheRibbonCommand()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                MailItem budget = Item<MailItem>(addIn, "Budget review for Q3");
                Select(addIn, budget);
                // The request already carries a ranked match, MarkAsRead on the explorer surface
                // at confidence 95, which the tool resolves against its catalog before running the
                // command.
                string ranking = "matches: [{\"id_mso\":\"MarkAsRead\",\"surface_key\":\"explorer\",\"confidence_score\":95,\"confidence_level\":\"high\",\"reason\":\"Read.\"}]";

                // SerializeObject escapes the quotes inside the ranking, so the call line stays
                // valid JSON.
                string answer = Call(addIn, "call run_outlook_ui_command " + JsonConvert.SerializeObject(new { request = ranking }));

                Assert.Contains("run_outlook_ui_command returned: Marked the selection as read.", answer);
                Assert.False(budget.UnRead);
            }
        }

        [Fact]
        public void MemoryAndHistoryTools_ReadAndSearchTheStore_AndKeepLearnings()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // The add-in records received mail in memory after startup, so the test waits
                // until at least one record exists.
                Assert.True(RunningAddIn.Pump(() => new MailMemoryRepository().ListRecentByOrigin("received", 10).Count > 0, 30));
                // A real id is taken from the store, so read_mail_memory has a record to load.
                long memoryId = new MailMemoryRepository().ListRecentByOrigin("received", 10).First().MailMemoryId;

                string answer = Call(addIn,
                    "call help {\"question\":\"How do I change permissions?\"}",
                    "call read_tool_definitions {\"names\":[\"search_emails\",\"run_csharp_script\"]}",
                    "call upsert_learning {\"name\":\"tone\",\"display_name\":\"Tone\",\"summary_text\":\"Short replies.\",\"detail_text\":\"Keep replies under five lines.\",\"scope_type\":\"global\",\"learning_kind\":\"writing_style\"}",
                    "call read_learning {\"name\":\"tone\"}",
                    "call search_memory_text {\"query\":\"budget\"}",
                    "call search_emails {\"from\":\"priya.shah@example.com\"}",
                    "call search_emails {\"has_attachments\":true}",
                    "call search_memory_semantic {\"query\":\"budget\"}",
                    "call search_memory_hybrid {\"query\":\"budget\"}",
                    "call read_mail_memory {\"mail_memory_id\":" + memoryId + "}",
                    "call read_transcript_event {\"transcript_event_id\":1}");

                Assert.Contains("help returned: Loaded Skipper Agent help.", answer);
                Assert.Contains("read_tool_definitions returned: Loaded 2 tool definitions.", answer);
                Assert.Contains("read_learning returned: Loaded learning tone.", answer);
                Assert.Contains("search_memory_text returned: Found 2 memory result(s).", answer);
                // Searching by sender and searching for attachments must report different sources:
                // the local mail cache for the first, Outlook for the second.
                Assert.Contains("search_emails returned: Returned 1 matching local mail-cache email.", answer);
                Assert.Contains("search_emails returned: Found 2 matching Outlook emails.", answer);
                Assert.Contains("search_memory_semantic returned: Found", answer);
                Assert.Contains("search_memory_hybrid returned: Found", answer);
                Assert.Contains("read_mail_memory returned: Loaded mail memory " + memoryId + ".", answer);
                Assert.Contains("read_transcript_event returned: Loaded transcript event 1.", answer);
                // upsert_learning must persist the learning in the profile settings, not just
                // report it.
                Assert.Equal("Keep replies under five lines.", ProfileSettingsStore.Load(addIn.DatabasePath).Learnings.Single(learning => learning.Name == "tone").DetailText);

                Assert.Contains("delete_learning returned: Deleted learning tone.", Call(addIn, "call delete_learning {\"name\":\"tone\"}"));
                // The assertion rules out only an active "tone" entry, so deletion may leave an
                // inactive record behind.
                Assert.DoesNotContain(ProfileSettingsStore.Load(addIn.DatabasePath).Learnings, learning => learning.Name == "tone" && learning.IsActive);
                // This tool exists but must fail on a pane turn with the message shown.
                Assert.Contains("set_suggested_message_actions failed: Suggested message action tool is unavailable here.",
                    Call(addIn, "call set_suggested_message_actions {\"actions\":[{\"kind\":\"reply\"}]}"));
            }
        }

        [Fact]
        public void ScriptTools_RunCSharpAndPowerShell_AndScriptMutationsFollowThePermissions()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // Puts the tools on the path before run_powershell is called.
                RunningAddIn.PutToolsOnPath();
                MailItem budget = Item<MailItem>(addIn, "Budget review for Q3");
                Select(addIn, budget);
                // Only the named kinds change, so deleting is denied while scripts and PowerShell
                // are allowed; the other kinds keep their stored values.
                Permit(addIn, PermissionBehavior.Deny, PermissionActionKind.DeleteOutlookItemsOrFolders);
                Permit(addIn, PermissionBehavior.Allow, PermissionActionKind.RunGeneratedScripts, PermissionActionKind.RunPowerShell);

                // In order: rename and save, a direct Delete, PowerShell, a type error, a
                // statement after return, and a Delete inside a lambda.
                string answer = Call(addIn,
                    "call run_csharp_script " + Script("var mail = (MailItem)CurrentItem; mail.Subject = \"Scripted\"; mail.Save(); return mail.Subject;"),
                    "call run_csharp_script " + Script("((MailItem)CurrentItem).Delete(); return 1;"),
                    "call run_powershell {\"command\":\"Write-Output ('ps-' + (2 + 3))\"}",
                    "call run_csharp_script " + Script("int count = \"three\"; return count;"),
                    "call run_csharp_script " + Script("return 1;\nSystem.Threading.Tasks.Task.Delay(1).Wait();"),
                    "call run_csharp_script " + Script("new List<MailItem> { (MailItem)CurrentItem }.ForEach(mail => mail.Delete()); return 1;"));

                Assert.Contains("run_csharp_script returned: Script execution completed successfully.", answer);
                // Column 13 is where the string literal starts, right after the 12 characters of
                // "int count = ".
                Assert.Contains("run_csharp_script failed: Script execution failed: CS0029 at line 1, column 13:", answer);
                Assert.Contains("run_csharp_script failed: Script execution failed: SKP003 at line 2, column 1:", answer);
                Assert.Contains("run_csharp_script failed: Script execution failed: SKP500: Delete is blocked by the current permission settings.", answer);
                // Splitting on the message and subtracting one counts its occurrences: two, one
                // from the direct Delete and one from the Delete inside the lambda.
                Assert.Equal(2, answer.Split(new[] { "SKP500: Delete is blocked by the current permission settings." }, StringSplitOptions.None).Length - 1);
                Assert.Contains("run_powershell returned: PowerShell command completed: ps-5", answer);
                Assert.Equal("Scripted", budget.Subject);
                // Both blocked deletes left the message in the Inbox, while the allowed rename was
                // saved.
                Assert.Equal("Inbox", ((MAPIFolder)budget.Parent).Name);

                // Only the delete kind changes, so the same script can now run.
                Permit(addIn, PermissionBehavior.Allow, PermissionActionKind.DeleteOutlookItemsOrFolders);
                Assert.Contains("run_csharp_script returned: Deleted an Outlook or Redemption item.", Call(addIn, "call run_csharp_script " + Script("((MailItem)CurrentItem).Delete(); return 1;")));
                Assert.Equal("Deleted Items", ((MAPIFolder)budget.Parent).Name);
            }
        }

        [Fact]
        public void ToolErrors_UnknownItemDeniedPermissionAndEmptyArguments_FailWithoutChangingTheMailbox()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                MailItem office = Item<MailItem>(addIn, "Office closed on Monday");
                // Every kind is denied, so each call below must fail without touching the mailbox.
                Permit(addIn, PermissionBehavior.Deny);

                // The lines cover an entry ID no item has, a denied move, denied PowerShell, a
                // missing path, a file: URL, an https URL, a missing learning and an unknown tool.
                string answer = Call(addIn,
                    "call mark_as_read {\"target\":\"0000DEADBEEF\"}",
                    "call move_item {\"target\":\"" + office.EntryID + "\",\"value\":\"Archive\"}",
                    "call run_powershell {\"command\":\"Write-Output 1\"}",
                    "call get_file_text {}",
                    "call open_external_link {\"url\":\"file:///etc/hosts\"}",
                    "call open_external_link {\"url\":\"https://example.com/docs\"}",
                    "call read_learning {\"name\":\"nothing-here\"}",
                    "call no_such_tool {}");

                Assert.Contains("mark_as_read failed: The Outlook action failed: The item could not be found.", answer);
                Assert.Contains("move_item failed: The action was blocked by the permission settings.", answer);
                Assert.Contains("run_powershell failed: PowerShell execution was blocked.", answer);
                Assert.Contains("get_file_text failed: File text request was invalid.", answer);
                // The file: URL is rejected as invalid, while the https URL below gets as far as
                // the attempt to open it.
                Assert.Contains("open_external_link failed: External link request was invalid.", answer);
                // The URL is handed to the system opener (shell execute); Mono finds none for a URL.
                Assert.Contains("open_external_link failed: Opening the external link failed.", answer);
                Assert.Contains("read_learning failed: Learning was not found.", answer);
                Assert.Contains("no_such_tool failed: Tool is not available on this turn.", answer);
                // The denied move left the message in the Inbox.
                Assert.Equal("Inbox", ((MAPIFolder)office.Parent).Name);

                // Everything is allowed now, so the remaining failures come from the arguments
                // alone.
                Permit(addIn, PermissionBehavior.Allow);
                string file = Path.Combine(addIn.MailboxFolder, "notes.txt");
                File.WriteAllText(file, "Travel: 18,400");
                answer = Call(addIn,
                    "call get_file_text {\"path\":\"" + file + "\"}",
                    "call move_item {\"target\":\"" + office.EntryID + "\"}");
                // "Travel: 18,400" is 14 characters, so 0-14 of 14 is the whole file; the answer
                // names only the file, not the full path.
                Assert.Contains("get_file_text returned: Loaded chars 0-14 of 14 from path notes.txt.", answer);
                // Even with permission, move_item without a value must fail and leave the message
                // in the Inbox.
                Assert.Contains("move_item failed: The Outlook action failed: The move_item tool requires a value.", answer);
                Assert.Equal("Inbox", ((MAPIFolder)office.Parent).Name);
            }
        }

        /// <summary>Sends the lines as one user message and returns the answers it got.</summary>
        private static string Call(RunningAddIn addIn, params string[] lines)
        {
            // Posts are counted first, so only the messages that answer this call are returned.
            int before = addIn.Posted("append-message").Length;
            // The first message sets the composer text and the second submits it; newlines keep
            // each call on its own line.
            addIn.Send("addin://composer-text-changed?text=" + Uri.EscapeDataString(string.Join("\n", lines)), "addin://send-message");
            return string.Join("\n", addIn.Posted("append-message").Skip(before).Select(message => (string)message["Html"]));
        }

        /// <summary>Sends a call that closes the pane's own window, and waits until it is closed.</summary>
        private static void CallClosing(RunningAddIn addIn, string line)
        {
            // The window is captured before sending, because the call closes it.
            object window = addIn.Window;
            // Both messages are JSON string literals delivered straight to the page.
            addIn.Page.DeliverWebMessage(JsonConvert.ToString("addin://composer-text-changed?text=" + Uri.EscapeDataString(line)));
            addIn.Page.DeliverWebMessage(JsonConvert.ToString("addin://send-message"));
            // Succeeds only once the captured window has left Inspectors within the pump limit of
            // 30.
            Assert.True(RunningAddIn.Pump(() => !addIn.Application.Inspectors.Cast<object>().Contains(window), 30));
        }

        /// <summary>
        /// The serializer escapes the script code; background_thread_safe is always false here.
        /// </summary>
        private static string Script(string code) => JsonConvert.SerializeObject(new { background_thread_safe = false, code });

        private static void Permit(RunningAddIn addIn, PermissionBehavior behavior, params PermissionActionKind[] kinds)
        {
            PermissionSettings settings = PermissionSettingsStore.Load(addIn.DatabasePath);
            // With no kinds given, every value of PermissionActionKind is set.
            foreach (PermissionActionKind kind in kinds.Length > 0 ? kinds : (PermissionActionKind[])Enum.GetValues(typeof(PermissionActionKind)))
            {
                // Each enum name must match a PermissionSettings property, or GetProperty returns
                // null and SetValue throws.
                typeof(PermissionSettings).GetProperty(kind.ToString()).SetValue(settings, behavior);
            }

            PermissionSettingsStore.Save(addIn.DatabasePath, settings);
        }

        private static void Select(RunningAddIn addIn, object item)
        {
            // Clearing first leaves the given item as the only selection; Settle lets the add-in
            // handle the selection change before the next call.
            addIn.Explorer.ClearSelection();
            addIn.Explorer.AddToSelection(item);
            addIn.Settle();
        }

        /// <summary>The item with the subject in any folder, or null.</summary>
        private static T Item<T>(RunningAddIn addIn, string subject) where T : class
        {
            // Breadth-first walk: the list grows while the index moves forward, so each nested
            // folder is visited once.
            var folders = new List<MAPIFolder> { addIn.Application.Session.DefaultStore.GetRootFolder() };
            for (int index = 0; index < folders.Count; index++)
            {
                folders.AddRange(folders[index].Folders.Cast<MAPIFolder>());
            }

            // With several matches, the first in walk order wins; with none, the result is null.
            return folders.SelectMany(folder => folder.Items.Cast<object>()).OfType<T>().FirstOrDefault(item => (string)((dynamic)item).Subject == subject);
        }

        private static T CloseInspector<T>(RunningAddIn addIn)
        {
            // Single throws unless exactly one inspector is open.
            Inspector inspector = addIn.Application.Inspectors.Cast<Inspector>().Single();
            var item = (T)inspector.CurrentItem;
            // olDiscard closes without saving the draft, and Settle lets the add-in react to the
            // closed window.
            inspector.Close(OlInspectorClose.olDiscard);
            addIn.Settle();
            return item;
        }

        /// <summary>The items the explorer's list shows.</summary>
        private static string[] Shown(RunningAddIn addIn)
        {
            // The explorer's form is found by its caption; Single throws if none or several forms
            // share it.
            Form form = System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(open => open.Text == addIn.Explorer.Caption);
            var controls = new List<Control> { form };
            for (int index = 0; index < controls.Count; index++)
            {
                // Same growing-list walk as in Item, here over the whole control tree.
                controls.AddRange(controls[index].Controls.Cast<Control>());
            }

            // Each row's Tag holds the listed item, and its Subject is read dynamically.
            return controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(row => (string)((dynamic)row.Tag).Subject).ToArray();
        }
    }
}
