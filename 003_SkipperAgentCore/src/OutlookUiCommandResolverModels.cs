/*
 * Plain data holders for a parsed resolver reply: a list of command matches, each with a command
 * id, surface key, score, confidence level and reason, plus an optional clarification question.
 */
namespace Skipper.Agent.Core
{
  using System;
  using System.Collections.Generic;

  public sealed class OutlookUiCommandResolverModelResponse
  {
    public IReadOnlyList<OutlookUiCommandModelMatch> Matches { get; set; }
      = Array.Empty<OutlookUiCommandModelMatch>();

    public string ClarificationQuestion { get; set; }
  }

  public sealed class OutlookUiCommandModelMatch
  {
    public string IdMso { get; set; }

    public string SurfaceKey { get; set; }

    public int ConfidenceScore { get; set; }

    public OutlookUiCommandConfidenceLevel ConfidenceLevel { get; set; }

    public string Reason { get; set; }
  }
}
