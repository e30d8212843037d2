/*
 * Holds the permission mode and one allow, prompt or deny behavior per guarded action. The Outlook
 * and PowerShell actions start at Prompt, and provider web search starts allowed.
 */
namespace Skipper.Agent.DataAccess
{
    public sealed class PermissionSettings
    {
        public PermissionMode DefaultMode { get; set; }

        public PermissionBehavior RunGeneratedScripts { get; set; }

        public bool AllowProviderBuiltInWebSearch { get; set; } = true;

        public PermissionBehavior MoveOutlookItems { get; set; } = PermissionBehavior.Prompt;

        public PermissionBehavior SendOutlookItems { get; set; } = PermissionBehavior.Prompt;

        public PermissionBehavior DeleteOutlookItemsOrFolders { get; set; } = PermissionBehavior.Prompt;

        public PermissionBehavior RunPowerShell { get; set; } = PermissionBehavior.Prompt;
    }
}
