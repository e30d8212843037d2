/*
 * Runs the add-in against a local provider server process and drives the Settings dialog as a user
 * would, to check Test connection for each provider. TestInSettingsDialog starts a WinForms timer
 * and then sends the open-settings command. The dialog's modal loop runs the timer's ticks before
 * Send returns, and a tick fills in the form, clicks Test, pumps until the button is enabled
 * again, reads the result, and closes the dialog with OK or Cancel. Afterwards the tests check the
 * stored validation state and the last set-state message posted to the pane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Skipper.Agent.AddIn.Forms;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Xunit;

namespace SkipperAgent.Tests
{
    public class AddInProviderTests
    {
        // In the order of the settings dialog's provider list.
        private static readonly ConnectionProvider[] ListedProviders =
        {
            ConnectionProvider.OpenAI,
            ConnectionProvider.OpenAiCodexLocal,
            ConnectionProvider.Anthropic,
            ConnectionProvider.Gemini,
            ConnectionProvider.Qwen
        };

        [Fact]
        public void TestConnection_InTheSettingsDialog_ValidatesEachProvider_AndEnablesSend()
        {
            string tools = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "tools"));
            // A uniquely named folder for each run; the finally block deletes it and clears both
            // environment variables so later tests do not inherit them.
            string codexHome = Path.Combine(Path.GetTempPath(), "codex-home-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var server = new ProviderServerProcess())
                using (var addIn = RunningAddIn.Start())
                {
                    // As the start script does: the Codex CLI on the PATH, configured to ask the stand-in.
                    RunningAddIn.PutToolsOnPath();
                    Environment.SetEnvironmentVariable("CODEX_HOME", codexHome);
                    Environment.SetEnvironmentVariable("CODEX_STANDIN_API_KEY", "local");
                    // Writes the Codex configuration for the server's port and waits for the
                    // script to exit, so the configuration is in place before Codex is tested.
                    System.Diagnostics.Process.Start("bash", "\"" + Path.Combine(tools, "codex-config.sh") + "\" " + new Uri(server.Endpoint).Port).WaitForExit();

                    // Before any test has succeeded, the bootstrap in the page HTML has sending
                    // disabled.
                    Assert.Contains("\"sendEnabled\":false", addIn.Page.Html);
                    // Codex comes last and gets a null key, which leaves the key box as it is.
                    foreach (ConnectionProvider provider in new[] { ConnectionProvider.OpenAI, ConnectionProvider.Anthropic, ConnectionProvider.Gemini, ConnectionProvider.Qwen, ConnectionProvider.OpenAiCodexLocal })
                    {
                        IConnectionProviderMetadata metadata = ConnectionProviderMetadataResolver.Resolve(provider);
                        // save is true, so each successful test is kept with OK; the stored
                        // validation and the pane state checked below depend on that.
                        var (status, mark) = TestInSettingsDialog(addIn, provider, provider == ConnectionProvider.OpenAiCodexLocal ? null : "key-" + provider, metadata.GetDefaultModel(), true);

                        Assert.True(mark == "\u2713", provider + ": " + status);
                        ConnectionValidationState validation = ConnectionValidationStateStore.Load(addIn.DatabasePath);
                        Assert.Equal(provider, validation.Provider);
                        Assert.Equal(metadata.GetDefaultModel(), validation.Model);
                        // A speech model is required only for providers whose metadata reports
                        // speech support.
                        if (metadata.SupportsSpeechModel())
                        {
                            Assert.NotNull(validation.SpeechModel);
                        }

                        // The last set-state message must show the pane Ready, able to send, and
                        // using the default model that was just tested.
                        var state = addIn.Posted("set-state").Last();
                        Assert.True((bool)state["canSend"], provider + ": " + state);
                        Assert.Equal("Pane.State.Ready", (string)state["stateKey"]);
                        Assert.Equal(metadata.GetDefaultModel(), (string)state["model"]);
                    }
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("CODEX_HOME", null);
                Environment.SetEnvironmentVariable("CODEX_STANDIN_API_KEY", null);
                if (Directory.Exists(codexHome))
                {
                    Directory.Delete(codexHome, true);
                }
            }
        }

        [Fact]
        public void TestConnection_WithARefusedKey_ShowsTheProviderError_AndSavingLeavesItUnvalidated()
        {
            // The server is given the same key that the dialog then enters, and the test expects
            // the provider to refuse that key.
            using (new ProviderServerProcess("refused-key-0001"))
            using (var addIn = RunningAddIn.Start())
            {
                var (status, mark) = TestInSettingsDialog(addIn, ConnectionProvider.OpenAI, "refused-key-0001", "gpt-test", true);

                Assert.Equal("\u2715", mark);
                Assert.Contains("Incorrect API key provided", status);
                // The pane stays Configured rather than Ready, because a failed test does not
                // validate the connection even though the dialog closes with OK.
                Assert.Equal("Pane.State.Configured", (string)addIn.Posted("set-state").Last()["stateKey"]);
            }
        }

        /// <summary>
        /// Opens Settings from the pane, chooses the provider, enters key and model, presses Test
        /// connection, and closes with OK or Cancel; returns the status text and the result mark.
        /// </summary>
        private static (string Status, string Mark) TestInSettingsDialog(RunningAddIn addIn, ConnectionProvider provider, string apiKey, string model, bool save)
        {
            // The tick handler sets these, and they are read only after Send has returned.
            string status = null, mark = null;
            Exception failure = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // An error window opened by the add-in becomes the failure, with the text of its
                // text boxes, and is closed so the modal loop can continue.
                var error = Application.OpenForms.OfType<ExceptionDetailsForm>().FirstOrDefault(open => open.Visible);
                if (error != null)
                {
                    failure = new Exception(string.Join(Environment.NewLine, Descendants(error).OfType<TextBox>().Select(box => box.Text)));
                    error.Close();
                }

                SettingsForm form = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault(open => open.Visible);
                if (form == null)
                {
                    return;
                }

                // Stopping the timer here means the dialog is driven only once, even though
                // PerformClick and Pump below keep processing messages.
                timer.Stop();
                try
                {
                    Find<ComboBox>(form, "cmbProvider").SelectedIndex = Array.IndexOf(ListedProviders, provider);
                    if (apiKey != null)
                    {
                        Find<TextBox>(form, "txtApiKey").Text = apiKey;
                    }

                    Find<ComboBox>(form, "cmbModel").Text = model;
                    var test = Find<Button>(form, "btnTestConnection");
                    test.PerformClick();
                    // The Test button is disabled while the check runs, so pumping until it is
                    // enabled again waits for the result.
                    RunningAddIn.Pump(() => test.Enabled, 120);
                    status = Find<TextBox>(form, "labelConnectionStatus").Text;
                    mark = Find<Label>(form, "labelConnectionTestResult").Text;
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                finally
                {
                    // The dialog always closes so that Send returns; a failure or save set to
                    // false cancels instead of saving.
                    Find<Button>(form, failure == null && save ? "btnOk" : "btnCancel").PerformClick();
                }
            };
            timer.Start();
            addIn.Send("addin://open-settings?page=connection");
            timer.Dispose();
            if (failure != null)
            {
                throw new Exception("Driving the settings dialog failed.", failure);
            }

            return (status, mark);
        }

        /// <summary>
        /// Depth-first walk over every nested control, used to collect all the text boxes on the
        /// error window.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        /// <summary>
        /// Single throws unless exactly one control with this name exists anywhere in the form.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();
    }
}
