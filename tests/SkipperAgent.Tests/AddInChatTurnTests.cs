/*
 * Runs whole chat turns through the running add-in's pane against the local provider server. Each
 * test types into the composer and sends, then checks what the add-in posted back to the pane; the
 * first test also checks what the transcript store kept.
 */
using System;
using System.Linq;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Xunit;

namespace SkipperAgent.Tests
{
    public class AddInChatTurnTests
    {
        [Fact]
        public void SendMessage_AnswersInThePane_AndKeepsTheTurnInTheTranscript()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // send-message carries no text of its own, so the composer-text-changed message
                // must come first. Here %20 decodes to a space and %2B to '+', giving the prompt
                // 'What is 2 + 3'.
                addIn.Send("addin://composer-text-changed?text=What%20is%202%20%2B%203", "addin://send-message");

                Assert.Contains(addIn.Posted("append-message"), message => message.ToString().Contains("5"));
                Assert.Contains(new TranscriptEventRepository().ListRecentVisibleConversation(TranscriptSurfaceKind.Explorer, 50), record => record.ContentText != null && record.ContentText.Contains("What is 2 + 3"));
            }
        }

        [Fact]
        public void CallSearchEmails_FindsTheOneBudgetMail_AndTheAnswerReportsIt()
        {
            using (new ProviderServerProcess())
            using (var addIn = RunningAddIn.StartWithProvider())
            {
                // Uri.EscapeDataString encodes the JSON braces and quotes, so the whole 'call ...'
                // line arrives as one query value.
                addIn.Send("addin://composer-text-changed?text=" + Uri.EscapeDataString("call search_emails {\"subject_contains\":\"Budget\"}"), "addin://send-message");

                Assert.Contains(addIn.Posted("append-message"), message => message.ToString().Contains("search_emails returned: Returned 1 matching"));
            }
        }
    }
}
