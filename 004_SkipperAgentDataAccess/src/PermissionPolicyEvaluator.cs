/*
 * Turns a permission mode and per-action settings into an allow, prompt or deny decision for one
 * action kind. Evaluate checks the mode first. Otherwise it asks GetBehavior for the configured
 * behavior of that action and maps it to a PermissionDecision whose flags and Reason describe the
 * outcome. Nothing is kept between calls.
 */
using System;

namespace Skipper.Agent.DataAccess
{
    public static class PermissionPolicyEvaluator
    {
        public static PermissionDecision Evaluate(
            PermissionSettings settings,
            PermissionMode permissionMode,
            PermissionActionKind actionKind)
        {
            // A null settings object is replaced by a fresh PermissionSettings, so the property
            // initializers apply; four of the five action kinds then start at Prompt.
            if (settings == null)
            {
                settings = new PermissionSettings();
            }

            // Full access returns before GetBehavior runs, so the settings are ignored in this
            // mode. Even an action kind that GetBehavior would reject gets an allow decision.
            if (permissionMode == PermissionMode.FullAccess)
            {
                return new PermissionDecision
                {
                    IsAllowed = true,
                    RequiresApproval = false,
                    ActionKind = actionKind,
                    EffectiveBehavior = PermissionBehavior.Allow,
                    Reason = "Full access mode allows this action."
                };
            }

            PermissionBehavior behavior = GetBehavior(settings, actionKind);
            switch (behavior)
            {
                case PermissionBehavior.Allow:
                    return new PermissionDecision
                    {
                        IsAllowed = true,
                        RequiresApproval = false,
                        ActionKind = actionKind,
                        EffectiveBehavior = behavior,
                        Reason = "Permission settings allow this action."
                    };

                // Prompt is reported as not allowed: IsAllowed stays false and RequiresApproval
                // tells the caller that approval is needed before the action may run.
                case PermissionBehavior.Prompt:
                    return new PermissionDecision
                    {
                        IsAllowed = false,
                        RequiresApproval = true,
                        ActionKind = actionKind,
                        EffectiveBehavior = behavior,
                        Reason = "This action requires explicit approval under the current permission settings."
                    };

                case PermissionBehavior.Deny:
                // Any behavior value other than the three named ones falls through here.
                // EffectiveBehavior is set to Deny rather than to the unrecognised value.
                default:
                    return new PermissionDecision
                    {
                        IsAllowed = false,
                        RequiresApproval = false,
                        ActionKind = actionKind,
                        EffectiveBehavior = PermissionBehavior.Deny,
                        Reason = "Permission settings deny this action."
                    };
            }
        }

        /// <summary>
        /// Maps each action kind to its matching settings property. A kind with no case here throws
        /// ArgumentOutOfRangeException, so adding a kind needs both a case and a property.
        /// </summary>
        private static PermissionBehavior GetBehavior(PermissionSettings settings, PermissionActionKind actionKind)
        {
            switch (actionKind)
            {
                case PermissionActionKind.RunGeneratedScripts:
                    return settings.RunGeneratedScripts;
                case PermissionActionKind.MoveOutlookItems:
                    return settings.MoveOutlookItems;
                case PermissionActionKind.SendOutlookItems:
                    return settings.SendOutlookItems;
                case PermissionActionKind.DeleteOutlookItemsOrFolders:
                    return settings.DeleteOutlookItemsOrFolders;
                case PermissionActionKind.RunPowerShell:
                    return settings.RunPowerShell;
                default:
                    throw new ArgumentOutOfRangeException(nameof(actionKind), actionKind, "Unknown permission action kind.");
            }
        }
    }
}
