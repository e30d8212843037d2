/*
 * Turns a raw JSON reply into an AppointmentDraftData wrapped in a success or failure result.
 * Parse loads the text as one JSON object, then reads each field through small tolerant readers.
 * Each reader accepts the native JSON type or its text form, and falls back to null or a default
 * instead of throwing. Any exception from loading or reading is caught in Parse and returned as a
 * failed result carrying the exception text.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    public static class AppointmentDraftParser
    {
        /// <summary>
        /// This method never throws: malformed JSON, a root that is not an object, or a null input
        /// (read as empty text) all end in the catch. TimingPrecision falls back to
        /// InferTimingPrecision, so a missing precision with a non-blank start becomes ExactTime.
        /// </summary>
        public static StructuredResponseParseResult<AppointmentDraftData> Parse(string rawResponse)
        {
            try
            {
                var root = ParseObject(rawResponse);
                var result = new AppointmentDraftData
                {
                    Subject = GetString(root, "Subject"),
                    StartDateTimeOffset = GetString(root, "StartDateTimeOffset"),
                    EndDateTimeOffset = GetString(root, "EndDateTimeOffset"),
                    Location = GetString(root, "Location"),
                    Summary = GetString(root, "Summary"),
                    DurationMinutes = GetNullableInteger(root, "DurationMinutes"),
                    TimingPrecision = GetEnum(root, "TimingPrecision", InferTimingPrecision(root)),
                    PartOfDay = GetNullableEnum<AppointmentPartOfDay>(root, "PartOfDay"),
                    TimeFlexibility = GetEnum(root, "TimeFlexibility", AppointmentTimeFlexibility.Unknown),
                    IncludeSenderAsAttendee = GetNullableBoolean(root, "IncludeSenderAsAttendee"),
                    UseAllCurrentRecipients = GetNullableBoolean(root, "UseAllCurrentRecipients")
                };

                // Only a JSON array is read, and any other shape leaves the attendee list
                // untouched. Non-string items such as numbers are kept as their JSON text and
                // blank items are skipped. Each kept value is trimmed and lower-cased, so " ABC "
                // is added as "abc".
                if (root["AttendeeEmailAddresses"] is JArray attendees)
                {
                    for (var index = 0; index < attendees.Count; index++)
                    {
                        var value = attendees[index]?.Type == JTokenType.String ? attendees[index].Value<string>() : attendees[index]?.ToString();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            result.AttendeeEmailAddresses.Add(value.Trim().ToLowerInvariant());
                        }
                    }
                }

                return StructuredResponseParseResult<AppointmentDraftData>.Succeeded(result);
            }
            catch (Exception ex)
            {
                return StructuredResponseParseResult<AppointmentDraftData>.Failed(ex.ToString());
            }
        }

        /// <summary>
        /// A missing property or a null root gives null. A string token yields its value unchanged,
        /// while numbers, booleans, objects and arrays come back as their JSON text, so 30 becomes
        /// "30".
        /// </summary>
        private static string GetString(JObject root, string propertyName)
        {
            return root?[propertyName]?.Type == JTokenType.String ? root[propertyName].Value<string>() : root?[propertyName]?.ToString();
        }

        private static JObject ParseObject(string rawResponse)
        {
            using (var reader = new JsonTextReader(new StringReader(rawResponse ?? string.Empty)))
            {
                // Date-like strings stay plain string tokens instead of being converted to dates,
                // so GetString returns StartDateTimeOffset and EndDateTimeOffset exactly as
                // written, offset included.
                reader.DateParseHandling = DateParseHandling.None;
                return JObject.Load(reader);
            }
        }

        /// <summary>
        /// A JSON boolean is taken as is; anything else goes through bool.TryParse on its text, so
        /// "True" or " false " work but "yes" or 1 give null.
        /// </summary>
        private static bool? GetNullableBoolean(JObject root, string propertyName)
        {
            var token = root?[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }

            return bool.TryParse(token.ToString(), out var value) ? value : (bool?)null;
        }

        /// <summary>
        /// Text forms such as "45" are accepted, while 30.5 or "30 min" fail TryParse and give
        /// null. An integer token too large for int throws during conversion, which Parse reports
        /// as a failed parse.
        /// </summary>
        private static int? GetNullableInteger(JObject root, string propertyName)
        {
            var token = root?[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.Integer)
            {
                return token.Value<int>();
            }

            return int.TryParse(token.ToString(), out var value) ? value : (int?)null;
        }

        /// <summary>
        /// Compares the token text with the enum's member names after NormalizeEnumToken strips
        /// underscores, hyphens and spaces from both, ignoring case, so "exact_time" or "Exact
        /// Time" match ExactTime. A numeric token such as 2 is compared as the text "2", which
        /// matches no name, so it gets the fallback.
        /// </summary>
        private static TEnum GetEnum<TEnum>(JObject root, string propertyName, TEnum fallback) where TEnum : struct
        {
            var token = root?[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }

            var normalizedValue = NormalizeEnumToken(token.ToString());
            if (string.IsNullOrWhiteSpace(normalizedValue))
            {
                return fallback;
            }

            foreach (TEnum candidate in Enum.GetValues(typeof(TEnum)))
            {
                if (string.Equals(NormalizeEnumToken(candidate.ToString()), normalizedValue, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Matches values the same way as GetEnum, but an absent, blank or unmatched value gives
        /// null, so callers can tell "not given" apart from a real member.
        /// </summary>
        private static TEnum? GetNullableEnum<TEnum>(JObject root, string propertyName) where TEnum : struct
        {
            var token = root?[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            var normalizedValue = NormalizeEnumToken(token.ToString());
            if (string.IsNullOrWhiteSpace(normalizedValue))
            {
                return null;
            }

            foreach (TEnum candidate in Enum.GetValues(typeof(TEnum)))
            {
                if (string.Equals(NormalizeEnumToken(candidate.ToString()), normalizedValue, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static string NormalizeEnumToken(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : value.Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim();
        }

        /// <summary>
        /// Parse computes this even when TimingPrecision is present, but the value is only used as
        /// the fallback. Any non-blank start text, valid date or not, means ExactTime, and a blank
        /// or missing start means None.
        /// </summary>
        private static AppointmentTimingPrecision InferTimingPrecision(JObject root)
        {
            return string.IsNullOrWhiteSpace(GetString(root, "StartDateTimeOffset"))
                ? AppointmentTimingPrecision.None
                : AppointmentTimingPrecision.ExactTime;
        }
    }
}
