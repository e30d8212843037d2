/*
 * Holds a fixed list of Outlook ribbon commands, keyed by surface and IdMso, and turns a model's
 * scored guesses into at most one command to run. The loader builds the default list, adding each
 * formatting command to both the compose inspector and the inline compose surface. The catalog
 * drops nulls and hands out the commands for one surface. The resolver maps each model match back
 * onto an allowed definition, ranks the matches by score, and returns Resolved, NoMatch, Ambiguous
 * or InvalidRequest. Candidates and scores are recorded for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// The curated ribbon commands the model may choose from, grouped by command surface.
    /// </summary>
    public sealed class OutlookUiCommandCatalog
    {
        private readonly IReadOnlyList<OutlookUiCommandDefinition> commands;

        public OutlookUiCommandCatalog(IEnumerable<OutlookUiCommandDefinition> commands)
        {
            // A null sequence gives an empty catalog. ToArray copies the input, so later changes
            // to the caller's list do not reach the catalog.
            this.commands = (commands ?? Enumerable.Empty<OutlookUiCommandDefinition>()).Where(command => command != null).ToArray();
        }

        public IReadOnlyList<OutlookUiCommandDefinition> GetCommands(OutlookUiCommandSurfaceKind surface)
        {
            // Builds a new array on each call. The array is empty when no command uses that
            // surface.
            return commands.Where(command => command.Surface == surface).ToArray();
        }
    }

    public static class OutlookUiCommandCatalogLoader
    {
        /// <summary>
        /// Each id serves as both IdMso and label for the formatting commands added below.
        /// </summary>
        private static readonly string[] FormattingCommands = { "Bold", "Italic", "Underline", "AlignLeft", "AlignCenter", "AlignRight", "Bullets", "Numbering", "ClearFormatting", "FontDialog", "ParagraphDialog" };

        public static OutlookUiCommandCatalog LoadDefaultCatalog()
        {
            // The same IdMso can appear under several surfaces, as "Reply" and "FileSave" do, so a
            // command is identified by surface plus IdMso. Delete is the only Elevated entry. With
            // 24 entries here plus 11 formatting ids on 2 surfaces, the catalog holds 46 commands.
            var commands = new List<OutlookUiCommandDefinition>
            {
                Command(OutlookUiCommandSurfaceKind.Explorer, "NewMailMessage", "New Email", "Opened a new email window.", OutlookUiCommandRiskLevel.HarmlessUi, "compose", "write mail"),
                Command(OutlookUiCommandSurfaceKind.Explorer, "NewAppointment", "New Appointment", "Opened a new appointment window.", OutlookUiCommandRiskLevel.HarmlessUi, "new meeting"),
                Command(OutlookUiCommandSurfaceKind.Explorer, "NewContact", "New Contact", "Opened a new contact window.", OutlookUiCommandRiskLevel.HarmlessUi),
                Command(OutlookUiCommandSurfaceKind.Explorer, "NewTask", "New Task", "Opened a new task window.", OutlookUiCommandRiskLevel.HarmlessUi),
                Command(OutlookUiCommandSurfaceKind.Explorer, "Reply", "Reply", "Opened a reply to the selected message.", OutlookUiCommandRiskLevel.HarmlessUi),
                Command(OutlookUiCommandSurfaceKind.Explorer, "ReplyAll", "Reply All", "Opened a reply to all recipients.", OutlookUiCommandRiskLevel.HarmlessUi),
                Command(OutlookUiCommandSurfaceKind.Explorer, "Forward", "Forward", "Opened a forward of the selected message.", OutlookUiCommandRiskLevel.HarmlessUi),
                Command(OutlookUiCommandSurfaceKind.Explorer, "MarkAsRead", "Mark as Read", "Marked the selection as read.", OutlookUiCommandRiskLevel.LowRisk),
                Command(OutlookUiCommandSurfaceKind.Explorer, "MarkAsUnread", "Mark as Unread", "Marked the selection as unread.", OutlookUiCommandRiskLevel.LowRisk),
                Command(OutlookUiCommandSurfaceKind.Explorer, "Delete", "Delete", "Deleted the selection.", OutlookUiCommandRiskLevel.Elevated, "remove", "trash"),
                Command(OutlookUiCommandSurfaceKind.Explorer, "SendReceiveAll", "Send/Receive All Folders", "Started send and receive.", OutlookUiCommandRiskLevel.LowRisk, "sync", "refresh mail"),
                Command(OutlookUiCommandSurfaceKind.Explorer, "AddressBook", "Address Book", "Opened the address book.", OutlookUiCommandRiskLevel.HarmlessUi),
                Command(OutlookUiCommandSurfaceKind.Explorer, "FilePrintQuick", "Quick Print", "Printed the selection.", OutlookUiCommandRiskLevel.LowRisk, "print"),
                Command(OutlookUiCommandSurfaceKind.MailReadInspector, "Reply", "Reply", "Opened a reply to this message.", OutlookUiCommandRiskLevel.HarmlessUi),
                Command(OutlookUiCommandSurfaceKind.MailReadInspector, "ReplyAll", "Reply All", "Opened a reply to all recipients.", OutlookUiCommandRiskLevel.HarmlessUi),
                Command(OutlookUiCommandSurfaceKind.MailReadInspector, "Forward", "Forward", "Opened a forward of this message.", OutlookUiCommandRiskLevel.HarmlessUi),
                Command(OutlookUiCommandSurfaceKind.MailReadInspector, "FilePrintQuick", "Quick Print", "Printed this message.", OutlookUiCommandRiskLevel.LowRisk, "print"),
                Command(OutlookUiCommandSurfaceKind.MailComposeInspector, "AttachFile", "Attach File", "Opened the attach-file picker.", OutlookUiCommandRiskLevel.HarmlessUi, "add attachment"),
                Command(OutlookUiCommandSurfaceKind.MailComposeInspector, "SpellingAndGrammar", "Spelling & Grammar", "Started the spelling check.", OutlookUiCommandRiskLevel.HarmlessUi, "spell check"),
                Command(OutlookUiCommandSurfaceKind.MailComposeInspector, "FileSave", "Save", "Saved the draft.", OutlookUiCommandRiskLevel.LowRisk),
                Command(OutlookUiCommandSurfaceKind.ContactInspector, "FileSave", "Save", "Saved the contact.", OutlookUiCommandRiskLevel.LowRisk),
                Command(OutlookUiCommandSurfaceKind.AppointmentInspector, "FileSave", "Save", "Saved the appointment.", OutlookUiCommandRiskLevel.LowRisk),
                Command(OutlookUiCommandSurfaceKind.TaskInspector, "MarkTaskComplete", "Mark Complete", "Marked the task complete.", OutlookUiCommandRiskLevel.LowRisk),
                Command(OutlookUiCommandSurfaceKind.TaskInspector, "FileSave", "Save", "Saved the task.", OutlookUiCommandRiskLevel.LowRisk)
            };

            foreach (string idMso in FormattingCommands)
            {
                // Each formatting id is added twice, once for the compose window and once for an
                // inline reply in the explorer.
                commands.Add(Command(OutlookUiCommandSurfaceKind.MailComposeInspector, idMso, idMso, "Applied " + idMso + " to the draft selection.", OutlookUiCommandRiskLevel.HarmlessUi));
                commands.Add(Command(OutlookUiCommandSurfaceKind.MailComposeInlineExplorer, idMso, idMso, "Applied " + idMso + " to the inline reply selection.", OutlookUiCommandRiskLevel.HarmlessUi));
            }

            return new OutlookUiCommandCatalog(commands);
        }

        /// <summary>
        /// With no aliases passed, params gives an empty array, never null.
        /// </summary>
        private static OutlookUiCommandDefinition Command(OutlookUiCommandSurfaceKind surface, string idMso, string label, string resultSummary, OutlookUiCommandRiskLevel riskLevel, params string[] aliases)
        {
            return new OutlookUiCommandDefinition
            {
                Surface = surface,
                IdMso = idMso,
                Label = label,
                ResultSummary = resultSummary,
                RiskLevel = riskLevel,
                Aliases = aliases
            };
        }
    }

    /// <summary>
    /// Surface and risk are stored as wire strings, and the confidence level as lowercase text,
    /// ready for serialisation.
    /// </summary>
    public sealed class OutlookUiCommandCandidate
    {
        public string SurfaceKey { get; set; }

        public string IdMso { get; set; }

        public string Label { get; set; }

        public string RiskLevel { get; set; }

        public int ConfidenceScore { get; set; }

        public string ConfidenceLevel { get; set; }

        public string Reason { get; set; }
    }

    public sealed class OutlookUiCommandResolution
    {
        public string Request { get; set; }

        public OutlookUiCommandResolutionKind Kind { get; set; }

        public OutlookUiCommandSurfaceKind Surface { get; set; }

        public OutlookUiCommandDefinition ResolvedCommand { get; set; }

        /// <summary>
        /// Starts as an empty array, so callers can read it even after an early return.
        /// </summary>
        public IReadOnlyList<OutlookUiCommandCandidate> Candidates { get; set; } = Array.Empty<OutlookUiCommandCandidate>();

        /// <summary>
        /// The top and runner-up scores stay 0, with null levels, when SetScores is not called or
        /// there is only one candidate.
        /// </summary>
        public int TopScore { get; set; }

        public string TopConfidenceLevel { get; set; }

        public int RunnerUpScore { get; set; }

        public string RunnerUpConfidenceLevel { get; set; }

        public string ClarificationQuestion { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// The resolver never sets the token counts. They stay null unless a caller fills them.
        /// </summary>
        public int? PromptTokenCount { get; set; }

        public int? CompletionTokenCount { get; set; }

        public int? TotalTokenCount { get; set; }
    }

    /// <summary>
    /// Keeps only model matches that name an allowed command, then resolves the top one when it is
    /// confident enough (50+, or 80+ for elevated-risk commands) and clearly ahead of a different
    /// runner-up.
    /// </summary>
    public sealed class OutlookUiCommandResolver
    {
        /// <summary>
        /// Example: a top score of 49 gives NoMatch. An Elevated command at 75 passes this
        /// threshold but still gives Ambiguous.
        /// </summary>
        private const int MinimumScore = 50;
        private const int ElevatedRiskMinimumScore = 80;
        private const int MinimumLead = 10;

        public OutlookUiCommandResolution Resolve(
            IReadOnlyList<OutlookUiCommandDefinition> allowedCommands,
            string request,
            OutlookUiCommandResolverModelResponse modelResponse)
        {
            // Until a command resolves, the surface is that of the first allowed command, which
            // the caller lists from the primary surface first.
            var resolution = new OutlookUiCommandResolution
            {
                Request = request,
                Surface = allowedCommands?.FirstOrDefault(command => command != null)?.Surface ?? default(OutlookUiCommandSurfaceKind),
                ClarificationQuestion = modelResponse?.ClarificationQuestion
            };
            // Returns before any match is read, so Candidates stays empty.
            if (string.IsNullOrWhiteSpace(request))
            {
                resolution.Kind = OutlookUiCommandResolutionKind.InvalidRequest;
                resolution.ErrorMessage = "The Outlook UI command request was empty.";
                return resolution;
            }

            var matched = new List<KeyValuePair<OutlookUiCommandDefinition, OutlookUiCommandModelMatch>>();
            foreach (OutlookUiCommandModelMatch match in modelResponse?.Matches ?? Array.Empty<OutlookUiCommandModelMatch>())
            {
                // The IdMso comparison ignores case. A match with no surface key accepts any
                // surface, so the first allowed command with that id wins, in list order.
                OutlookUiCommandDefinition command = (allowedCommands ?? Array.Empty<OutlookUiCommandDefinition>()).FirstOrDefault(candidate =>
                    candidate != null
                    && string.Equals(candidate.IdMso, match?.IdMso, StringComparison.OrdinalIgnoreCase)
                    && (match.SurfaceKey == null || string.Equals(candidate.Surface.ToWireValue(), match.SurfaceKey, StringComparison.OrdinalIgnoreCase)));
                // Definitions are compared by reference. Only the first match for each command is
                // kept, even if a later match scores higher.
                if (command != null && !matched.Any(pair => pair.Key == command))
                {
                    matched.Add(new KeyValuePair<OutlookUiCommandDefinition, OutlookUiCommandModelMatch>(command, match));
                }
            }

            // OrderByDescending is stable, so matches with equal scores keep the model's order.
            matched = matched.OrderByDescending(pair => pair.Value.ConfidenceScore).ToList();
            resolution.Candidates = matched.Select(pair => new OutlookUiCommandCandidate
            {
                SurfaceKey = pair.Key.Surface.ToWireValue(),
                IdMso = pair.Key.IdMso,
                Label = pair.Key.Label,
                RiskLevel = pair.Key.RiskLevel.ToWireValue(),
                ConfidenceScore = pair.Value.ConfidenceScore,
                ConfidenceLevel = pair.Value.ConfidenceLevel.ToString().ToLowerInvariant(),
                Reason = pair.Value.Reason
            }).ToArray();

            // NoMatch still records scores when there were candidates, so the caller can show how
            // close they came.
            if (matched.Count == 0 || matched[0].Value.ConfidenceScore < MinimumScore)
            {
                resolution.Kind = OutlookUiCommandResolutionKind.NoMatch;
                resolution.ErrorMessage = "No allowed Outlook UI command matched the request confidently.";
                if (matched.Count > 0)
                {
                    SetScores(resolution);
                }

                return resolution;
            }

            SetScores(resolution);
            OutlookUiCommandDefinition top = matched[0].Key;
            // The surface is set before the ambiguity checks, so an Ambiguous result also reports
            // the top command's surface.
            resolution.Surface = top.Surface;
            // A runner-up with the same IdMso on another surface is not a rival. Example:
            // different ids scored 72 and 65 lead by 7 and are Ambiguous. Scores of 72 and 62 lead
            // by exactly 10 and resolve.
            bool closeRunnerUp = matched.Count > 1
                && !string.Equals(matched[1].Key.IdMso, top.IdMso, StringComparison.OrdinalIgnoreCase)
                && resolution.TopScore - resolution.RunnerUpScore < MinimumLead;
            bool tooRisky = top.RiskLevel == OutlookUiCommandRiskLevel.Elevated && resolution.TopScore < ElevatedRiskMinimumScore;
            if (closeRunnerUp || tooRisky)
            {
                resolution.Kind = OutlookUiCommandResolutionKind.Ambiguous;
                resolution.ErrorMessage = "The request matches more than one Outlook UI command, or is not certain enough for this command.";
                return resolution;
            }

            resolution.Kind = OutlookUiCommandResolutionKind.Resolved;
            resolution.ResolvedCommand = top;
            return resolution;
        }

        private static void SetScores(OutlookUiCommandResolution resolution)
        {
            // Only called when Candidates has at least one entry. With a single candidate, the
            // runner-up fields keep their defaults.
            resolution.TopScore = resolution.Candidates[0].ConfidenceScore;
            resolution.TopConfidenceLevel = resolution.Candidates[0].ConfidenceLevel;
            if (resolution.Candidates.Count > 1)
            {
                resolution.RunnerUpScore = resolution.Candidates[1].ConfidenceScore;
                resolution.RunnerUpConfidenceLevel = resolution.Candidates[1].ConfidenceLevel;
            }
        }
    }
}
