/*
 * Describes a ribbon command the model may ask for, and converts the confidence and risk levels
 * between enums and text. Confidence parsing is forgiving and falls back to a default the caller
 * gives. Risk conversion throws for any value outside its three cases.
 */
using System.Collections.Generic;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// One ribbon command the model may ask to run, identified by its idMso on one surface.
    /// </summary>
    public sealed class OutlookUiCommandDefinition
    {
        public OutlookUiCommandSurfaceKind Surface { get; set; }

        public string IdMso { get; set; }

        public string Label { get; set; }

        public string ResultSummary { get; set; }

        public OutlookUiCommandRiskLevel RiskLevel { get; set; }

        /// <summary>
        /// Other names the command may be requested by; nothing here sets this list or guards it
        /// against null.
        /// </summary>
        public IReadOnlyList<string> Aliases { get; set; }
    }

    public static class OutlookUiCommandConfidenceLevelExtensions
    {
        /// <summary>
        /// Reads "low", "medium" or "high" in any case; anything else gives the default.
        /// </summary>
        public static OutlookUiCommandConfidenceLevel ParseOrDefault(string value, OutlookUiCommandConfidenceLevel defaultValue)
        {
            // Null is treated as empty, and case and surrounding spaces are ignored, so " High "
            // parses as High.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "low":
                    return OutlookUiCommandConfidenceLevel.Low;
                case "medium":
                    return OutlookUiCommandConfidenceLevel.Medium;
                case "high":
                    return OutlookUiCommandConfidenceLevel.High;
                default:
                    return defaultValue;
            }
        }
    }

    public static class OutlookUiCommandRiskLevelExtensions
    {
        public static string ToWireValue(this OutlookUiCommandRiskLevel riskLevel)
        {
            switch (riskLevel)
            {
                case OutlookUiCommandRiskLevel.HarmlessUi:
                    return "harmless_ui";
                case OutlookUiCommandRiskLevel.LowRisk:
                    return "low_risk";
                case OutlookUiCommandRiskLevel.Elevated:
                    return "elevated";
                default:
                    // An enum value without a case throws instead of producing a wire string the
                    // other side could not read.
                    throw new System.ArgumentOutOfRangeException("riskLevel");
            }
        }
    }
}
