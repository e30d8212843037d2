namespace Skipper.Agent.Core
{
    /// <summary>
    /// Which reasoning profile each kind of request uses, and its stored form.
    /// </summary>
    public static class ReasoningProfilePolicy
    {
        /// <summary>
        /// The connection test only adds two digits, so it asks for the least reasoning.
        /// </summary>
        public static ReasoningProfile GetConnectionTestProfile()
        {
            return ReasoningProfile.Fast;
        }

        public static ReasoningProfile GetProfileAnalysisProfile()
        {
            return ReasoningProfile.Balanced;
        }

        public static ReasoningProfile GetWorkflowAuthoringProfile()
        {
            return ReasoningProfile.Balanced;
        }

        /// <summary>
        /// The user's chosen default applies as it is; Auto is left for each client to map.
        /// </summary>
        public static ReasoningProfile ResolveForPaneChat(ReasoningProfile defaultReasoningProfile)
        {
            return defaultReasoningProfile;
        }

        public static string ToStorageValue(ReasoningProfile reasoningProfile)
        {
            switch (reasoningProfile)
            {
                case ReasoningProfile.Fast:
                    return "fast";
                case ReasoningProfile.Balanced:
                    return "balanced";
                case ReasoningProfile.High:
                    return "high";
                default:
                    return "auto";
            }
        }

        /// <summary>
        /// A missing or unknown value reads as Auto.
        /// </summary>
        public static ReasoningProfile ParseStorageValue(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "fast":
                    return ReasoningProfile.Fast;
                case "balanced":
                    return ReasoningProfile.Balanced;
                case "high":
                    return ReasoningProfile.High;
                default:
                    return ReasoningProfile.Auto;
            }
        }
    }
}
