namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Represents the explicit allow, deny, or approval decision for one action.
    /// </summary>
    public sealed class PermissionDecision
    {
        /// <summary>Gets or sets whether the action is currently allowed.</summary>
        public bool IsAllowed { get; set; }
        /// <summary>Gets or sets whether explicit user approval is required.</summary>
        public bool RequiresApproval { get; set; }
        /// <summary>Gets or sets the action being evaluated.</summary>
        public PermissionActionKind ActionKind { get; set; }
        /// <summary>Gets or sets the effective configured behavior.</summary>
        public PermissionBehavior EffectiveBehavior { get; set; }
        /// <summary>Gets or sets the user-facing or diagnostic reason.</summary>
        public string Reason { get; set; }
    }
}
