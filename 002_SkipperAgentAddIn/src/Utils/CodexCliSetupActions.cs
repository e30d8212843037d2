using System;
using System.Diagnostics;
using System.IO;

namespace Skipper.Agent.AddIn.Utils
{
    /// <summary>
    /// StatusMessageKey is a localization key; Detail is ready-made text such as an error.
    /// </summary>
    internal sealed class ProviderSetupActionResult
    {
        public string StatusMessageKey { get; set; }

        public string Detail { get; set; }
    }

    /// <summary>
    /// Installs the Codex CLI with npm in a visible console window.
    /// </summary>
    internal sealed class CodexCliSetupAction : IProviderSetupAction
    {
        public string CaptionKey => "Options.Connection.CodexCli.SetupCaption";

        public string ButtonTextKey => "Options.Connection.CodexCli.InstallButton";

        public ProviderSetupActionResult Execute()
        {
            return CodexCliConsole.Start("npm", "install -g @openai/codex", "Installing the Codex CLI in a console window.");
        }
    }

    /// <summary>
    /// Runs <c>codex login</c> in a visible console window; it opens the browser sign-in.
    /// </summary>
    internal sealed class CodexCliSignInAction : IProviderSetupAction
    {
        public string CaptionKey => "Options.Connection.CodexCli.SetupCaption";

        public string ButtonTextKey => "Options.Connection.CodexCli.SignInButton";

        public ProviderSetupActionResult Execute()
        {
            string executablePath = CodexCliProbe.ResolveExecutablePath();
            if (executablePath == null)
            {
                return new ProviderSetupActionResult { Detail = CodexCliProbe.NotInstalledMessage };
            }

            return CodexCliConsole.Start(executablePath, "login", "Signing in to the Codex CLI in a console window.");
        }
    }

    internal static class CodexCliConsole
    {
        /// <summary>
        /// On Windows the command runs in a console that stays open (cmd /k) so the user can read
        /// its output.
        /// </summary>
        public static ProviderSetupActionResult Start(string fileName, string arguments, string startedText)
        {
            try
            {
                ProcessStartInfo startInfo = Path.DirectorySeparatorChar == '\\'
                    ? new ProcessStartInfo("cmd.exe", "/k \"\"" + fileName + "\" " + arguments + "\"") { UseShellExecute = true }
                    : new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
                using (Process.Start(startInfo))
                {
                }

                return new ProviderSetupActionResult { Detail = startedText };
            }
            catch (Exception exception)
            {
                API.Logger?.Warn(exception, "Failed to start '{0} {1}'.", fileName, arguments);
                return new ProviderSetupActionResult { Detail = "Could not start " + fileName + ": " + exception.Message };
            }
        }
    }
}
