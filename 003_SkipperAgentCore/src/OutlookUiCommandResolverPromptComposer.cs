/*
 * Builds the plain-text user prompt for command resolution. It holds the trimmed request, the
 * primary and optional fallback surface as wire values, and the allowed commands serialized as
 * indented JSON. It ends with an instruction to return up to four ranked matches.
 */
namespace Skipper.Agent.Core
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;

  public static class OutlookUiCommandResolverPromptComposer
  {
    public static string ComposeUserPrompt(
      string request,
      OutlookUiCommandSurfaceKind primarySurface,
      OutlookUiCommandSurfaceKind? fallbackSurface,
      IReadOnlyList<OutlookUiCommandDefinition> allowedCommands)
    {
      // Only the command list is required. A null or blank request becomes an empty line, and a
      // missing fallback is left out of the text and passed as null into the JSON object.
      if (allowedCommands == null)
        throw new ArgumentNullException("allowedCommands");

      var builder = new StringBuilder();
      builder.AppendLine("User request:");
      builder.AppendLine(string.IsNullOrWhiteSpace(request) ? string.Empty : request.Trim());
      builder.AppendLine();
      builder.AppendLine("Current Outlook command surface:");
      builder.AppendLine("- Primary surface: " + primarySurface.ToWireValue());
      if (fallbackSurface.HasValue)
        builder.AppendLine("- Fallback surface: " + fallbackSurface.Value.ToWireValue());

      builder.AppendLine();
      builder.AppendLine("Allowed Outlook UI commands (JSON):");
      builder.AppendLine(
        JsonSerialization.SerializeIndented(
          new
          {
            surface = primarySurface.ToWireValue(),
            fallback_surface = fallbackSurface.HasValue ? fallbackSurface.Value.ToWireValue() : null,
            commands = allowedCommands
              .Where(command => command != null)
              .Select(
                command => new
                {
                  surface = command.Surface.ToWireValue(),
                  id_mso = command.IdMso,
                  label = command.Label,
                  result_summary = command.ResultSummary,
                  risk_level = command.RiskLevel.ToWireValue(),
                  aliases = command.Aliases
                })
              .ToArray()
          }));

      builder.AppendLine();
      builder.AppendLine("Return up to four likely matches in ranked order.");
      // Trim removes the trailing newline left by the last AppendLine, along with any surrounding
      // whitespace.
      return builder.ToString().Trim();
    }
  }
}
