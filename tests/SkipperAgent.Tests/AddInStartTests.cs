/*
 * Checks the add-in lifecycle against a mailbox whose profile name is unique to this run. Connect
 * must create the profile database and show a visible custom task pane on the displayed explorer.
 * Disconnect must then clear API.Application. The finally block puts back the test's
 * SynchronizationContext, closes the explorer and deletes both the mailbox folder and the profile
 * directory, so a failed assertion still leaves nothing behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.AddIn;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Xunit;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace SkipperAgent.Tests
{
    public class AddInStartTests
    {
        [Fact]
        public void Startup_CreatesDatabaseAndExplorerPane_AndShutdownReleasesTheAddIn()
        {
            string profileName = "AddInStartTest-" + Guid.NewGuid().ToString("N");
            string mailboxFolder = Path.Combine(Path.GetTempPath(), profileName);
            Directory.CreateDirectory(mailboxFolder);
            // The mailbox JSON holds only the profile name, which sets the profile directory and
            // database path checked below.
            File.WriteAllText(Path.Combine(mailboxFolder, "mailbox.json"), "{ \"profile\": \"" + profileName + "\" }");
            Application application = OfficeStandIns.SampleMailbox.Load(mailboxFolder);
            // An explorer must exist and be displayed before Connect, because the pane is expected
            // on that explorer.
            Explorer explorer = application.Explorers.Add(null);
            explorer.Display();
            var addIn = new ThisAddIn();
            // Saved here so the context can be restored after Disconnect, whatever Connect
            // installed.
            SynchronizationContext testContext = SynchronizationContext.Current;
            try
            {
                // The host's part: Outlook connects the add-in to its running application.
                addIn.Connect(application);

                Assert.True(File.Exists(SkipperAgentRuntimePaths.GetDatabasePath(profileName)));
                // ReferenceEquals requires the pane to belong to this exact explorer, not just any
                // window.
                Assert.Contains(addIn.CustomTaskPanes, pane => ReferenceEquals(pane.Window, explorer) && pane.Visible);
            }
            finally
            {
                addIn.Disconnect();
                SynchronizationContext.SetSynchronizationContext(testContext);
                explorer.Close();
                Directory.Delete(mailboxFolder, true);
                Directory.Delete(SkipperAgentRuntimePaths.GetProfileDirectoryPath(profileName), true);
            }

            // Checked only after cleanup, so it confirms that Disconnect released the add-in.
            Assert.Null(API.Application);
        }
    }
}
