/*
 * Turns the model's raw JSON reply into an OutlookUiCommandResolverModelResponse wrapped in a
 * success or failure result. Each entry of the optional matches array is read leniently: entries
 * that are not objects or have no id_mso are skipped, and the confidence level defaults to Medium.
 * The score may be given as an integer, float or string and is clamped to 0–100. Any exception,
 * such as malformed JSON, becomes a failed result carrying the exception message.
 */
namespace Skipper.Agent.Core
{
  using System;
  using System.Collections.Generic;
  using Newtonsoft.Json.Linq;

  public static class OutlookUiCommandResolverResponseParser
  {
    public static StructuredResponseParseResult<OutlookUiCommandResolverModelResponse> Parse(string rawResponse)
    {
      try
      {
        // A null reply is parsed as an empty string, which JObject.Parse rejects, so it ends in
        // the failed result, as does a top-level array.
        JObject root = JObject.Parse(rawResponse ?? string.Empty);
        var matches = new List<OutlookUiCommandModelMatch>();
        // A missing or non-array matches property gives an empty match list and still counts as
        // success.
        var matchesArray = root["matches"] as JArray;
        if (matchesArray != null)
        {
          for (int index = 0; index < matchesArray.Count; index++)
          {
            var matchObject = matchesArray[index] as JObject;
            if (matchObject == null)
              continue;

            string idMso = GetString(matchObject, "id_mso");
            if (string.IsNullOrWhiteSpace(idMso))
              continue;

            OutlookUiCommandConfidenceLevel confidenceLevel =
              OutlookUiCommandConfidenceLevelExtensions.ParseOrDefault(
                GetString(matchObject, "confidence_level"),
                OutlookUiCommandConfidenceLevel.Medium);
            int confidenceScore = ClampConfidenceScore(
              GetInteger(matchObject["confidence_score"]),
              confidenceLevel);

            matches.Add(
              new OutlookUiCommandModelMatch
              {
                IdMso = idMso.Trim(),
                SurfaceKey = NormalizeOptionalString(GetString(matchObject, "surface_key")),
                ConfidenceScore = confidenceScore,
                ConfidenceLevel = confidenceLevel,
                Reason = NormalizeOptionalString(GetString(matchObject, "reason"))
              });
          }
        }

        return StructuredResponseParseResult<OutlookUiCommandResolverModelResponse>.Succeeded(
          new OutlookUiCommandResolverModelResponse
          {
            Matches = matches,
            ClarificationQuestion = NormalizeOptionalString(GetString(root, "clarification_question"))
          });
      }
      catch (Exception ex)
      {
        return StructuredResponseParseResult<OutlookUiCommandResolverModelResponse>.Failed(ex.Message);
      }
    }

    private static string GetString(JObject root, string propertyName)
    {
      // Non-string tokens such as numbers or booleans come back through ToString, so a numeric
      // id_mso like 123 is still kept. A missing property gives null.
      return root?[propertyName]?.Type == JTokenType.String
        ? root[propertyName].Value<string>()
        : root?[propertyName]?.ToString();
    }

    private static int? GetInteger(JToken token)
    {
      if (token == null || token.Type == JTokenType.Null)
        return null;

      if (token.Type == JTokenType.Integer)
        return token.Value<int>();

      // Floats are rounded half away from zero, so 72.5 becomes 73 and -0.5 becomes -1, which is
      // later clamped to 0.
      if (token.Type == JTokenType.Float)
        return (int)Math.Round(token.Value<double>(), MidpointRounding.AwayFromZero);

      // A string such as "85" parses. Anything unparseable yields null, which ClampConfidenceScore
      // replaces with the level's default.
      return int.TryParse(token.ToString(), out int parsed) ? parsed : (int?)null;
    }

    private static int ClampConfidenceScore(int? confidenceScore, OutlookUiCommandConfidenceLevel confidenceLevel)
    {
      // Default score when none could be read: High gives 90, Medium 70, any other level 45. For
      // example, a missing score with level Medium ends as 70.
      int fallback = confidenceLevel == OutlookUiCommandConfidenceLevel.High
        ? 90
        : confidenceLevel == OutlookUiCommandConfidenceLevel.Medium
          ? 70
          : 45;

      int value = confidenceScore ?? fallback;
      // Out-of-range scores are clamped, so 140 becomes 100 and -5 becomes 0.
      if (value < 0)
        return 0;

      return value > 100 ? 100 : value;
    }

    private static string NormalizeOptionalString(string value)
    {
      return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
  }
}
