/*
 * Runs SimpleOutlookActionToolExecutor directly, with no pane turn, against a mailbox built from
 * the Mailbox JSON. xUnit creates a new class instance for each test, so each test writes
 * mailbox.json into its own temp folder, loads an Outlook Application from it, and gives the
 * executor a factory that returns that same Application. Tool calls and assertions therefore work
 * on the same objects. Moves and meeting answers run inside a ScriptToolApprovalScope for the
 * matching permission kind, while marking as read and changing categories run without one. Dispose
 * deletes the folder after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Scripting;
using Skipper.Agent.Core;
using Xunit;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace SkipperAgent.Tests
{
    public class AddInSimpleOutlookActionTests : IDisposable
    {
        /// <summary>
        /// Two extra folders, Projects under Inbox and Archive, plus two Inbox items: an unread
        /// mail with two categories and a meeting invitation. JSON escaping turns the doubled
        /// backslash into the single separator of the nested folder path.
        /// </summary>
        private const string Mailbox = @"{
  ""folders"": [ ""Inbox\\Projects"", ""Archive"" ],
  ""mail"": [
    { ""folder"": ""Inbox"", ""fromName"": ""Priya"", ""fromEmail"": ""priya@example.com"", ""subject"": ""Budget"", ""unread"": true, ""categories"": ""Red category, Follow up"", ""body"": ""Q3?"" },
    { ""folder"": ""Inbox"", ""fromName"": ""Jonas"", ""fromEmail"": ""jonas@example.com"", ""subject"": ""Weekly sync"", ""body"": ""Sync"",
      ""meeting"": { ""start"": ""today+1 10:00"", ""end"": ""today+1 10:30"" } }
  ]
}";

        /// <summary>
        /// Unique per test instance through the GUID, so tests never share a mailbox file.
        /// </summary>
        private readonly string mailboxFolder;
        private readonly Application application;
        /// <summary>
        /// The factory closes over the application field, so each tool call resolves the
        /// Application that the assertions read.
        /// </summary>
        private readonly SimpleOutlookActionToolExecutor executor;

        public AddInSimpleOutlookActionTests()
        {
            // The "N" format gives 32 hex digits with no dashes, which keeps the folder name
            // plain.
            mailboxFolder = Path.Combine(Path.GetTempPath(), "SimpleActions-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mailboxFolder);
            File.WriteAllText(Path.Combine(mailboxFolder, "mailbox.json"), Mailbox);
            // Load runs only after mailbox.json is written, because it reads the mailbox from that
            // folder.
            application = OfficeStandIns.SampleMailbox.Load(mailboxFolder);
            executor = new SimpleOutlookActionToolExecutor(() => application);
        }

        public void Dispose()
        {
            // Recursive delete removes mailbox.json together with the folder.
            Directory.Delete(mailboxFolder, true);
        }

        [Fact]
        public async Task MarkAsReadThenMove_ChangeTheMessageInTheMailbox()
        {
            MailItem budget = InboxItem<MailItem>("Budget");

            // Tools name their item by EntryID in the "target" argument.
            AgentToolResult read = await RunAsync("mark_as_read", new JObject { ["target"] = budget.EntryID });
            AgentToolResult moved;
            // The approval holds only for the call inside the using block, and ends once the scope
            // is disposed.
            using (ScriptToolApprovalScope.Enter(PermissionActionKind.MoveOutlookItems))
            {
                // The destination path uses a forward slash, even though the mailbox JSON spells
                // the same folder with a backslash.
                moved = await RunAsync("move_item", new JObject { ["target"] = budget.EntryID, ["value"] = "Inbox/Projects" });
            }

            // OutputText is passed as the failure message, so a failing tool's text appears in the
            // test output.
            Assert.True(read.Success, read.OutputText);
            Assert.True(moved.Success, moved.OutputText);
            // Assert.Single demands exactly one mail in Projects, and that mail must keep the read
            // state set before the move.
            MailItem inProjects = Assert.Single(Folder("Inbox", "Projects").Items.Cast<object>().OfType<MailItem>());
            Assert.Equal("Budget", inProjects.Subject);
            Assert.False(inProjects.UnRead);
            // The move must also take the message out of the Inbox, not just copy it.
            Assert.DoesNotContain(Inbox().Items.Cast<object>().OfType<MailItem>(), item => item.Subject == "Budget");
        }

        [Fact]
        public async Task AddAndRemoveCategory_KeepTheOtherCategories()
        {
            MailItem budget = InboxItem<MailItem>("Budget");

            await RunAsync("add_item_category", new JObject { ["target"] = budget.EntryID, ["name"] = "Project Atlas" });
            // The removal name differs in case from the stored "Red category", so the removal must
            // match names case-insensitively.
            await RunAsync("remove_item_category", new JObject { ["target"] = budget.EntryID, ["name"] = "red CATEGORY" });

            // Trace: "Red category, Follow up" becomes "Red category, Follow up, Project Atlas"
            // after the add, then "Follow up, Project Atlas" after the remove, with the remaining
            // order kept.
            Assert.Equal("Follow up, Project Atlas", budget.Categories);
        }

        [Fact]
        public async Task AcceptMeeting_AnswersTheInvitationOnItsCalendarEntry()
        {
            // The invitation is a MeetingItem in the Inbox, found by subject like the mail items.
            MeetingItem invitation = InboxItem<MeetingItem>("Weekly sync");

            AgentToolResult result;
            // Answering a meeting is approved under SendOutlookItems, not under a meeting-specific
            // kind.
            using (ScriptToolApprovalScope.Enter(PermissionActionKind.SendOutlookItems))
            {
                result = await RunAsync("accept_meeting", new JObject { ["target"] = invitation.EntryID });
            }

            Assert.True(result.Success, result.OutputText);
            // The check reads the response on the associated calendar appointment; passing false
            // asks Outlook not to add the appointment to the calendar.
            Assert.Equal(OlResponseStatus.olResponseAccepted, invitation.GetAssociatedAppointment(false).ResponseStatus);
        }

        private Task<AgentToolResult> RunAsync(string tool, JObject arguments)
        {
            // Every call uses the fixed CallId "c1", the empty execution context and a token that
            // never cancels.
            return executor.ExecuteAsync(new AgentToolCall { CallId = "c1", Tool = tool, Arguments = arguments }, AgentToolExecutionContext.Empty, CancellationToken.None);
        }

        private MAPIFolder Inbox()
        {
            return application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
        }

        private MAPIFolder Folder(params string[] path)
        {
            // Walks down from the default store's root folder one name at a time; Single throws if
            // a name is missing or appears twice among the children.
            MAPIFolder folder = application.Session.DefaultStore.GetRootFolder();
            foreach (string name in path)
            {
                folder = folder.Folders.Cast<MAPIFolder>().Single(child => child.Name == name);
            }

            return folder;
        }

        private T InboxItem<T>(string subject) where T : class
        {
            // T can be MailItem or MeetingItem, so Subject is read through reflection; Single
            // throws unless exactly one Inbox item of that type has the subject.
            return Inbox().Items.Cast<object>().OfType<T>().Single(item => (string)item.GetType().GetProperty("Subject").GetValue(item) == subject);
        }
    }
}
