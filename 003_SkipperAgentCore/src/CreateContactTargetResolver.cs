/*
 * Chooses which message participant, or which typed-in person, a create-contact request refers to.
 * Resolve falls back to the message sender when the target is blank or a sender keyword. Otherwise
 * it scores each participant by email and name matches against the target text. The single top
 * scorer wins; ties produce an ambiguous result; no score at all turns the raw target text into a
 * new participant. Name text and emails are normalized the same way on both sides before they are
 * compared.
 */
namespace Skipper.Agent.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public static class CreateContactTargetResolver
{
    /// <summary>
    /// The lookarounds stop a match from starting or ending inside a longer run of word, dot, plus
    /// or hyphen characters. Group 1 holds the address.
    /// </summary>
    private static readonly Regex EmailRegex = new Regex(
        @"(?<![\w.+-])([A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,})(?![\w.+-])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static CreateContactTargetResolution Resolve(CreateContactMessageContext context, string requestedTarget)
    {
        if (context == null)
        {
            throw new ArgumentNullException("context");
        }

        IReadOnlyList<CreateContactParticipant> participants = context.Participants;
        // An explicit sender on the context takes priority. Otherwise the first participant whose
        // role is "sender" is used.
        CreateContactParticipant sender = context.Sender ?? participants.FirstOrDefault(IsSender);

        // Blank targets and sender keywords both mean "use the sender", and UsedDefaultSender is
        // set only on this path.
        if (string.IsNullOrWhiteSpace(requestedTarget) || IsSenderKeyword(requestedTarget))
        {
            if (sender != null)
            {
                return CreateResolved(sender, true);
            }

            return new CreateContactTargetResolution
            {
                Status = CreateContactTargetResolutionStatus.NoMatch,
                RequestedTarget = requestedTarget,
                FailureReason = "The current message does not expose a sender that can be used as the default contact target."
            };
        }

        List<ScoredParticipant> matches = ScoreParticipants(participants, requestedTarget);
        // When no participant scores, the request is taken to name someone outside the message, so
        // it is returned as Resolved with a participant built from the text.
        if (matches.Count == 0)
        {
            return CreateResolved(CreateExplicitTarget(requestedTarget), false);
        }

        int bestScore = matches.Max(item => item.Score);
        List<CreateContactParticipant> bestMatches = matches
            .Where(item => item.Score == bestScore)
            .Select(item => item.Participant)
            .Where(participant => participant != null)
            .ToList();

        // For example, scores of 200 and 100 resolve to the 200 participant, while two
        // participants at 200 give an ambiguous result holding both.
        if (bestMatches.Count == 1)
        {
            return CreateResolved(bestMatches[0], false);
        }

        CreateContactTargetResolution ambiguous = new CreateContactTargetResolution
        {
            Status = CreateContactTargetResolutionStatus.Ambiguous,
            RequestedTarget = requestedTarget,
            FailureReason = "The requested target matched multiple current message participants."
        };

        ambiguous.CandidateMatches.AddRange(bestMatches);
        return ambiguous;
    }

    /// <summary>
    /// Uses the lowercased email when one is present, otherwise the display name, then the role,
    /// then "participant". For example, role "cc" and name "Ann Lee" give "participant.cc.ann-lee".
    /// </summary>
    public static string CreateStableParticipantId(string role, string displayName, string emailAddress)
    {
        string discriminator = string.IsNullOrWhiteSpace(emailAddress)
            ? displayName ?? role ?? "participant"
            : emailAddress.Trim().ToLowerInvariant();

        return "participant." + SanitizeForId((role ?? "participant") + "." + discriminator);
    }

    private static CreateContactTargetResolution CreateResolved(CreateContactParticipant participant, bool usedDefaultSender)
    {
        CreateContactTargetResolution resolution = new CreateContactTargetResolution
        {
            Status = CreateContactTargetResolutionStatus.Resolved,
            UsedDefaultSender = usedDefaultSender,
            ResolvedParticipant = participant
        };

        resolution.CandidateMatches.Add(participant);
        return resolution;
    }

    private static CreateContactParticipant CreateExplicitTarget(string requestedTarget)
    {
        string normalized = NormalizeWhitespace(requestedTarget);
        if (normalized == null)
        {
            // This line runs only for blank input, which Resolve sends to the sender path before
            // it gets here.
            normalized = requestedTarget != null ? requestedTarget.Trim() : null;
        }

        HashSet<string> emails = ExtractEmails(requestedTarget);
        // An email is kept only when exactly one distinct address appears. With two or more
        // addresses, only the label and the leftover display text are kept.
        string emailAddress = emails.Count == 1 ? emails.First() : null;
        string displayCandidate = NormalizeWhitespace(RemoveEmails(requestedTarget));

        if (string.IsNullOrWhiteSpace(displayCandidate) && !string.IsNullOrWhiteSpace(emailAddress))
        {
            displayCandidate = null;
        }

        CreateContactParticipant participant = new CreateContactParticipant
        {
            Role = "requested_target",
            DisplayName = displayCandidate,
            EmailAddress = emailAddress,
            Label = normalized
        };

        // When no email was taken, the full normalized label stands in as the discriminator, so
        // the same typed text always gives the same ID.
        participant.ParticipantId = CreateStableParticipantId(
            participant.Role,
            participant.DisplayName,
            participant.EmailAddress ?? participant.Label);

        return participant;
    }

    private static bool IsSenderKeyword(string value)
    {
        // Whitespace is collapsed first, so input such as "  the   sender " still counts as a
        // keyword.
        string normalized = NormalizeWhitespace(value);
        return string.Equals(normalized, "sender", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "the sender", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "from", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "message sender", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSender(CreateContactParticipant participant)
    {
        return participant != null
            && string.Equals(participant.Role, "sender", StringComparison.OrdinalIgnoreCase);
    }

    private static List<ScoredParticipant> ScoreParticipants(
        IReadOnlyList<CreateContactParticipant> participants,
        string requestedTarget)
    {
        List<ScoredParticipant> scored = new List<ScoredParticipant>();

        if (participants == null || string.IsNullOrWhiteSpace(requestedTarget))
        {
            return scored;
        }

        HashSet<string> targetEmails = ExtractEmails(requestedTarget);
        string normalizedTargetText = NormalizeNameText(RemoveEmails(requestedTarget));
        string[] targetTokens = SplitTokens(normalizedTargetText);

        for (int i = 0; i < participants.Count; i++)
        {
            CreateContactParticipant participant = participants[i];
            if (participant == null)
            {
                continue;
            }

            // Participants with zero or negative scores are dropped, so an empty list means
            // nothing matched at all.
            int score = ScoreParticipant(participant, targetEmails, normalizedTargetText, targetTokens);
            if (score <= 0)
            {
                continue;
            }

            scored.Add(new ScoredParticipant
            {
                Participant = participant,
                Score = score
            });
        }

        return scored;
    }

    private static int ScoreParticipant(
        CreateContactParticipant participant,
        HashSet<string> targetEmails,
        string normalizedTargetText,
        string[] targetTokens)
    {
        string participantEmail = NormalizeEmail(participant.EmailAddress);
        string participantName = NormalizeNameText(participant.DisplayName);
        string[] participantTokens = SplitTokens(participantName);

        // Once the target contains an email, a participant that also has an email is judged on
        // that email alone. A different address scores 0 even if the names agree. Participants
        // without an email fall through to name scoring.
        if (targetEmails.Count > 0 && !string.IsNullOrWhiteSpace(participantEmail))
        {
            if (targetEmails.Contains(participantEmail))
            {
                // Text left over after the email is removed must still fit the participant's name.
                // This stops a correct address paired with someone else's name from resolving.
                if (!string.IsNullOrWhiteSpace(normalizedTargetText)
                    && !NameMatches(participantName, participantTokens, normalizedTargetText, targetTokens))
                {
                    return 0;
                }

                return 400;
            }

            return 0;
        }

        if (string.IsNullOrWhiteSpace(normalizedTargetText))
        {
            return 0;
        }

        // Ranking is exact name 300, then multi-token match 200, then single-token match 100. For
        // example, target "Ann Lee" against "Ann B. Lee" scores 200, and target "ann" against the
        // same name scores 100.
        if (string.Equals(participantName, normalizedTargetText, StringComparison.OrdinalIgnoreCase))
        {
            return 300;
        }

        if (targetTokens.Length > 1 && NameMatches(participantName, participantTokens, normalizedTargetText, targetTokens))
        {
            return 200;
        }

        if (targetTokens.Length == 1 && participantTokens.Any(token => string.Equals(token, targetTokens[0], StringComparison.OrdinalIgnoreCase)))
        {
            return 100;
        }

        return 0;
    }

    private static bool NameMatches(
        string participantName,
        string[] participantTokens,
        string normalizedTargetText,
        string[] targetTokens)
    {
        // A substring hit counts as a match on its own. For example, "nn b" matches "ann b lee"
        // even though "nn" is not a whole token.
        if (!string.IsNullOrWhiteSpace(participantName)
            && participantName.IndexOf(normalizedTargetText, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (targetTokens == null || targetTokens.Length == 0 || participantTokens == null || participantTokens.Length == 0)
        {
            return false;
        }

        // Otherwise every target token must equal some participant token, in any order.
        for (int i = 0; i < targetTokens.Length; i++)
        {
            bool foundToken = participantTokens.Any(token =>
                string.Equals(token, targetTokens[i], StringComparison.OrdinalIgnoreCase));

            if (!foundToken)
            {
                return false;
            }
        }

        return true;
    }

    private static HashSet<string> ExtractEmails(string value)
    {
        HashSet<string> emails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(value))
        {
            return emails;
        }

        MatchCollection matches = EmailRegex.Matches(value);
        for (int i = 0; i < matches.Count; i++)
        {
            // Addresses are lowercased and held in a case-insensitive set, so repeats in different
            // case count once.
            string normalized = NormalizeEmail(matches[i]?.Groups.Count > 1 ? matches[i].Groups[1].Value : null);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                emails.Add(normalized);
            }
        }

        return emails;
    }

    private static string RemoveEmails(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // Each address becomes a space so the words around it stay separate tokens.
        return EmailRegex.Replace(value, " ");
    }

    private static string NormalizeEmail(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
    }

    private static string NormalizeNameText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        StringBuilder builder = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Punctuation becomes spaces before whitespace is collapsed. For example, "O'Brien,
            // Ann" becomes "o brien ann".
            if (char.IsLetterOrDigit(c))
            {
                builder.Append(char.ToLowerInvariant(c));
            }
            else
            {
                builder.Append(' ');
            }
        }

        return NormalizeWhitespace(builder.ToString());
    }

    private static string NormalizeWhitespace(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only space, tab, CR and LF act as separators here. Other Unicode whitespace stays inside
        // tokens.
        string[] parts = value.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts);
    }

    private static string[] SplitTokens(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        return value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static string SanitizeForId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "item";
        }

        StringBuilder builder = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = char.ToLowerInvariant(value[i]);
            // Lowercasing happens before the check. Every disallowed character becomes a hyphen,
            // and leading and trailing hyphens are trimmed, falling back to "item" if nothing is
            // left.
            if (char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-')
            {
                builder.Append(c);
            }
            else
            {
                builder.Append('-');
            }
        }

        string sanitized = builder.ToString().Trim('-');
        return string.IsNullOrWhiteSpace(sanitized) ? "item" : sanitized;
    }

    private sealed class ScoredParticipant
    {
        public CreateContactParticipant Participant { get; set; }

        public int Score { get; set; }
    }
}
