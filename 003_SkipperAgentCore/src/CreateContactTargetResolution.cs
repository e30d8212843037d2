/*
 * Carries the result of resolving a contact target: its status, the chosen participant, candidate
 * matches and a failure reason.
 */
namespace Skipper.Agent.Core;
using System.Collections.Generic;

public sealed class CreateContactTargetResolution
{
    public CreateContactTargetResolutionStatus Status { get; set; }

    public string RequestedTarget { get; set; }

    public bool UsedDefaultSender { get; set; }

    public string FailureReason { get; set; }

    public CreateContactParticipant ResolvedParticipant { get; set; }

    /// <summary>
    /// A resolved result holds exactly its one participant here. An ambiguous result holds every
    /// tied best match.
    /// </summary>
    public List<CreateContactParticipant> CandidateMatches { get; } = new List<CreateContactParticipant>();
}
