using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Task Draft Parser contains parsing support for Skipper's bounded task-draft structured response pilot.
    ///
    /// Architecture:
    /// - This service lives in the portable Core runtime so WinForms and the future native macOS host
    ///   can share the same parsing behavior.
    /// - It is intentionally separate from the broader mail action-plan or workflow systems.
    ///
    /// Program Flow:
    /// - The parser tries to read the AI reply as one small JSON object.
    /// - This parser does not create Outlook tasks or perform any side effects.
    /// </summary>
    public static class TaskDraftParser
    {
        /// <summary>
        /// Never throws; any failure is returned as a failed result carrying the full exception
        /// text, so callers must check the result rather than catch.
        /// </summary>
        public static StructuredResponseParseResult<TaskDraftData> Parse(string rawResponse)
        {
            try
            {
                // Non-object JSON such as an array or bare string, or an empty reply, throws here
                // and ends up as a failed result.
                JObject root = ParseObject(rawResponse);

                return StructuredResponseParseResult<TaskDraftData>.Succeeded(new TaskDraftData
                {
                    Subject = GetString(root, "Subject"),
                    DueDateTimeOffset = GetString(root, "DueDateTimeOffset"),
                    Summary = GetString(root, "Summary"),
                    Importance = GetString(root, "Importance")
                });
            }
            catch (Exception ex)
            {
                return StructuredResponseParseResult<TaskDraftData>.Failed(ex.ToString());
            }
        }

        /// <summary>
        /// Missing fields and non-string values such as numbers or nulls both come back as null, so
        /// a draft can succeed with every field null.
        /// </summary>
        private static string GetString(JObject root, string propertyName)
        {
            return root != null && root[propertyName]?.Type == JTokenType.String ? root[propertyName].ToString() : null;
        }

        private static JObject ParseObject(string rawResponse)
        {
            // Dates are kept as raw text; otherwise the reader would turn DueDateTimeOffset into a
            // Date token and GetString would drop it.
            using (var stringReader = new System.IO.StringReader(rawResponse ?? string.Empty))
            using (var jsonReader = new JsonTextReader(stringReader) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
            {
                return JObject.Load(jsonReader);
            }
        }
    }
}
