/*
 * Drives the running add-in through a run_powershell call whose permission is set to prompt, then
 * answers the pause with a run-suggested-action page message. Each test first calls
 * StartWithPowerShellOnPrompt. It then calls AskAndFindChip, which sends the call text and reads a
 * chip id from the posted append-message payloads. Last, it checks the posted messages for the
 * tool output and for the ApprovalState in the last replace-thread-messages payload.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Xunit;

namespace SkipperAgent.Tests
{
    /// <summary>
    /// A tool the permission settings gate pauses the agent's tool loop; the approve chip resumes
    /// the loop and runs the call, the cancel chip leaves it unrun.
    /// </summary>
    public class AddInApprovalTests
    {
        /// <summary>
        /// The call line names run_powershell and its JSON arguments; the assertions expect the
        /// command's output, 42, in the answer.
        /// </summary>
        private const string CallPowerShell = "call run_powershell {\"command\":\"Write-Output 42\"}";

        [Fact]
        public void ApprovingAPausedPowerShellCall_ResumesTheLoop_AndTheAnswerShowsItsOutput()
        {
            using (new ProviderServerProcess())
            using (var addIn = StartWithPowerShellOnPrompt())
            {
                // The chip id is escaped because it carries a colon and the text after it; sending
                // it only makes sense after AskAndFindChip has left the loop paused.
                addIn.Send("addin://run-suggested-action?actionId=" + Uri.EscapeDataString(AskAndFindChip(addIn, ".approve:")));

                Assert.Contains(addIn.Posted("append-message"), message => message.ToString().Contains("run_powershell returned: PowerShell command completed: 42"));
                // Only the last replace-thread-messages payload is checked, since it holds the
                // thread as it stands after the approval.
                Assert.Contains(addIn.Posted("replace-thread-messages").Last(), message => (string)message["ApprovalState"] == "approved");
            }
        }

        [Fact]
        public void ThePlainApproveId_ApprovesTheLatestPausedCall()
        {
            using (new ProviderServerProcess())
            using (var addIn = StartWithPowerShellOnPrompt())
            {
                // The returned id is discarded; the call is needed only to pause the loop, so that
                // the plain id has a call to approve.
                AskAndFindChip(addIn, ".approve:");
                addIn.Send("addin://run-suggested-action?actionId=host.script-approval.approve");

                Assert.Contains(addIn.Posted("append-message"), message => message.ToString().Contains("run_powershell returned: PowerShell command completed: 42"));
            }
        }

        [Fact]
        public void CancellingAPausedPowerShellCall_RunsNothing_AndMarksTheApprovalCancelled()
        {
            using (new ProviderServerProcess())
            using (var addIn = StartWithPowerShellOnPrompt())
            {
                addIn.Send("addin://run-suggested-action?actionId=" + Uri.EscapeDataString(AskAndFindChip(addIn, ".cancel:")));

                // After the cancel chip, no posted append-message may carry a tool result.
                Assert.DoesNotContain(addIn.Posted("append-message"), message => message.ToString().Contains("run_powershell returned"));
                Assert.Contains(addIn.Posted("replace-thread-messages").Last(), message => (string)message["ApprovalState"] == "cancelled");
            }
        }

        private static RunningAddIn StartWithPowerShellOnPrompt()
        {
            // The stored permission settings are loaded, changed and saved after start, so the
            // next run_powershell call prompts instead of running.
            RunningAddIn.PutToolsOnPath();
            RunningAddIn addIn = RunningAddIn.StartWithProvider();
            PermissionSettings permissions = PermissionSettingsStore.Load(addIn.DatabasePath);
            permissions.RunPowerShell = PermissionBehavior.Prompt;
            PermissionSettingsStore.Save(addIn.DatabasePath, permissions);
            return addIn;
        }

        /// <summary>Asks for the PowerShell call and returns the id of the chip the pause shows.</summary>
        private static string AskAndFindChip(RunningAddIn addIn, string kind)
        {
            // Both page messages go in one Send: the text change fills the composer, then
            // send-message submits it.
            addIn.Send("addin://composer-text-changed?text=" + Uri.EscapeDataString(CallPowerShell), "addin://send-message");
            // Single throws unless exactly one suggested action id across all posted messages
            // starts with the prefix plus kind, so a missing chip or a second paused call fails
            // the test.
            return addIn.Posted("append-message")
                .SelectMany(message => message["SuggestedActions"] ?? Enumerable.Empty<JToken>())
                .Select(action => (string)action["Id"])
                .Single(id => id.StartsWith("host.script-approval" + kind, StringComparison.Ordinal));
        }
    }
}
