namespace Skipper.Agent.Core;
using System.Collections.Generic;

/// <summary>
/// The current message as captured for the create-contact, task and appointment tools.
/// </summary>
public sealed class CreateContactMessageContext
{
    public string SourceEntryId { get; set; }

    public string Subject { get; set; }

    public string BodyText { get; set; }

    public CreateContactParticipant Sender { get; set; }

    public List<CreateContactParticipant> Participants { get; } = new List<CreateContactParticipant>();
}

/// <summary>
/// A person on the message. Role is "sender", "from", a recipient role, or "requested_target" for
/// a target built from the user's own text.
/// </summary>
public sealed class CreateContactParticipant
{
    public string ParticipantId { get; set; }

    public string Role { get; set; }

    public string DisplayName { get; set; }

    public string EmailAddress { get; set; }

    public string Label { get; set; }
}
