namespace Skipper.Agent.Core;
using System.Text;

/// <summary>
/// Renders a captured message as the plain-text block the extractor prompts quote.
/// </summary>
public static class OutlookMessagePromptFormatter
{
    /// <summary>
    /// Subject, sender, the other participants one per line with their role, then the body.
    /// </summary>
    public static string BuildActualMessageText(CreateContactMessageContext messageContext)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("Subject: ").AppendLine(messageContext?.Subject?.Trim() ?? string.Empty);
        if (messageContext?.Sender != null)
        {
            builder.Append("Sender: ").AppendLine(BuildParticipantLabel(messageContext.Sender));
        }

        if (messageContext != null)
        {
            foreach (CreateContactParticipant participant in messageContext.Participants)
            {
                if (participant != null && !ReferenceEquals(participant, messageContext.Sender))
                {
                    builder.Append(string.IsNullOrWhiteSpace(participant.Role) ? "participant" : participant.Role.Trim())
                        .Append(": ")
                        .AppendLine(BuildParticipantLabel(participant));
                }
            }
        }

        builder.AppendLine("Body:");
        builder.Append(messageContext?.BodyText?.Trim() ?? string.Empty);
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// An explicit Label wins, then "DisplayName &lt;EmailAddress&gt;", then the first non-blank
    /// of display name, email and role, then "participant".
    /// </summary>
    public static string BuildParticipantLabel(CreateContactParticipant participant)
    {
        if (participant == null)
        {
            return "participant";
        }

        if (!string.IsNullOrWhiteSpace(participant.Label))
        {
            return participant.Label.Trim();
        }

        if (!string.IsNullOrWhiteSpace(participant.DisplayName) && !string.IsNullOrWhiteSpace(participant.EmailAddress))
        {
            return participant.DisplayName.Trim() + " <" + participant.EmailAddress.Trim() + ">";
        }

        foreach (string value in new[] { participant.DisplayName, participant.EmailAddress, participant.Role })
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "participant";
    }
}
