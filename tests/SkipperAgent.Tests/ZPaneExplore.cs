using System;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Xunit;
using Xunit.Abstractions;

namespace SkipperAgent.Tests
{
    public class ZPaneExplore
    {
        private readonly ITestOutputHelper output;
        public ZPaneExplore(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void Explore()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                MAPIFolder inbox = addIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                var reply = inbox.Items.Cast<object>().OfType<MailItem>().First(m => m.Subject.StartsWith("Budget"));
                SuggestedMessageActionsPropertyStore.ReplaceSuggestedActions(reply, new[] { new SuggestedMessageActionDescriptor { Kind = "reply", Confidence = "high" } });
                object meeting = inbox.Items.Cast<object>().First(m => !(m is MailItem));
                int n = addIn.Page.PostedWebMessages.Count;
                addIn.Explorer.AddToSelection(meeting);
                addIn.Settle();
                Dump(addIn, ref n);
                addIn.Explorer.ClearSelection();
                addIn.Explorer.AddToSelection(reply);
                addIn.Settle();
                Dump(addIn, ref n);
                addIn.Send("addin://run-suggested-action?actionId=suggested_message_action.reply&label=Reply");
                Dump(addIn, ref n);
                output.WriteLine("SNAP " + Skipper.Agent.AddIn.Utils.API.CurrentLastPaneChatPromptSnapshot?.Length);
                addIn.Send("addin://composer-text-changed?text=" + Uri.EscapeDataString("call move_item {\"target\":\"" + reply.EntryID + "\",\"value\":\"Archive\"}"), "addin://send-message");
                Dump(addIn, ref n);
                output.WriteLine("in inbox: " + inbox.Items.Cast<object>().OfType<MailItem>().Any(m => m.Subject.StartsWith("Budget")));
            }
        }

        private void Dump(RunningAddIn addIn, ref int n)
        {
            foreach (string m in addIn.Page.PostedWebMessages.Skip(n)) if (!m.Contains("mail-memory")) output.WriteLine(m.Length > 1500 ? m.Substring(0, 1500) : m);
            n = addIn.Page.PostedWebMessages.Count;
            output.WriteLine("----");
        }
    }
}
