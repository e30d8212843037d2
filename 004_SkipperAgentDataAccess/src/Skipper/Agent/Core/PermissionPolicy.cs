/*
 * Declares the permission enumerations: the kinds of action that can be gated, the behavior chosen
 * for an action (allow, deny or prompt), and an overall permission mode.
 */
namespace Skipper.Agent.Core
{
    public enum PermissionActionKind
    {
        RunGeneratedScripts = 0,
        MoveOutlookItems = 1,
        SendOutlookItems = 2,
        DeleteOutlookItemsOrFolders = 3,
        RunPowerShell = 4
    }

    public enum PermissionBehavior
    {
        Allow = 0,
        Deny = 1,
        Prompt = 2
    }

    public enum PermissionMode
    {
        DefaultPermissions = 0,
        FullAccess = 1
    }
}
