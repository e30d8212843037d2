using System;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Xunit;

namespace SkipperAgent.Tests
{
    public class AddInSuggestedActionTests
    {
        [Fact]
        public void BuiltInDeleteAction_WaitsForScriptApproval_ThenRunsItsFixedScriptOnTheSelectedMessage()
        {
            using (var addIn = RunningAddIn.Start(databasePath =>
            {
                // The callback receives the database path and edits permissions before the add-in
                // starts, so the first turn already sees them.
                PermissionSettings permissions = PermissionSettingsStore.Load(databasePath);
                permissions.RunGeneratedScripts = PermissionBehavior.Prompt;
                permissions.DeleteOutlookItemsOrFolders = PermissionBehavior.Allow;
                PermissionSettingsStore.Save(databasePath, permissions);
            }))
            {
                MAPIFolder inbox = addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                MAPIFolder deleted = addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                // Outlook collections are 1-based, so this is the first Inbox item; its subject is
                // kept because the item itself leaves the Inbox.
                var message = (MailItem)inbox.Items[1];
                string subject = message.Subject;
                int inboxCount = inbox.Items.Count;
                addIn.Explorer.AddToSelection(message);

                addIn.Send("addin://run-suggested-action?actionId=suggested_message_action.delete&label=Delete");

                // An unchanged count shows that nothing ran while approval was pending.
                Assert.Equal(inboxCount, inbox.Items.Count);
                // Single throws unless exactly one approval action was posted, across every
                // append-message and its SuggestedActions list.
                string approveId = addIn.Posted("append-message")
                    .SelectMany(m => m["SuggestedActions"] ?? Enumerable.Empty<Newtonsoft.Json.Linq.JToken>())
                    .Select(a => (string)a["Id"])
                    .Single(id => id.StartsWith("host.script-approval.approve:", StringComparison.Ordinal));

                // The Id contains a colon, so it is escaped before it goes into the query string.
                addIn.Send("addin://run-suggested-action?actionId=" + Uri.EscapeDataString(approveId));

                Assert.Equal(inboxCount - 1, inbox.Items.Count);
                // The message must arrive in Deleted Items, not just vanish from the Inbox.
                Assert.Contains(deleted.Items.Cast<object>(), item => item is MailItem mail && mail.Subject == subject);
            }
        }
    }
}
