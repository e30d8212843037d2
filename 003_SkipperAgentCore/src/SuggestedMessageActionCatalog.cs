/*
 * Cleans lists of suggested actions for a message. Loosely spelled kinds and confidences are
 * mapped to canonical values. An unknown kind or an invalid confidence rejects the whole list, and
 * duplicates collapse into one entry that keeps the first position and the highest confidence.
 * ApplyHostFallbacks puts meeting-response kinds derived from the message class ahead of the
 * suggestions and normalizes again. A separate cache keeps per-message copies under two keys.
 */
namespace Skipper.Agent.Core
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Only members marked JsonProperty are serialized. Both values are free strings, so they are
    /// checked in TryNormalizeActions, not when the JSON is read.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SuggestedMessageActionDescriptor
    {
        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("confidence")]
        public string Confidence { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SuggestedMessageActionSelectionPayload
    {
        /// <summary>
        /// Kind and Target have defaults, so CreateSelectionPayloadJson fills in only ActionKind.
        /// </summary>
        [JsonProperty("kind")]
        public string Kind { get; set; } = "suggested_message_action";

        [JsonProperty("target")]
        public string Target { get; set; } = "current_message";

        [JsonProperty("action_kind")]
        public string ActionKind { get; set; }
    }

    public static class SuggestedMessageActionCatalog
    {
        /// <summary>
        /// Canonical kind values. NormalizeKind returns only these constants, or null.
        /// </summary>
        public const string Reply = "reply";
        public const string CreateMeeting = "create_meeting";
        public const string CreateTask = "create_task";
        public const string CreateContact = "create_contact";
        public const string AcceptMeeting = "accept_meeting";
        public const string TentativelyAcceptMeeting = "tentatively_accept_meeting";
        public const string DeclineMeeting = "decline_meeting";
        public const string DeclineMeetingWithoutResponse = "decline_meeting_without_response";
        public const string RemoveMeetingFromCalendar = "remove_meeting_from_calendar";
        public const string Delete = "delete";

        /// <summary>
        /// Null input and null entries are skipped, not treated as errors. The first unknown kind
        /// or invalid confidence returns false, an empty list and a message. For example,
        /// [reply/low, "Create-Meeting", "REPLY"/high] gives [reply/high, create_meeting]: the
        /// later duplicate replaces the kept entry in place because its confidence is strictly
        /// higher.
        /// </summary>
        public static bool TryNormalizeActions(
            IEnumerable<SuggestedMessageActionDescriptor> actions,
            out IReadOnlyList<SuggestedMessageActionDescriptor> normalizedActions,
            out string errorMessage)
        {
            var normalized = new List<SuggestedMessageActionDescriptor>();
            // Maps each kind to its slot in normalized, so a duplicate updates that entry instead
            // of being appended.
            var indexByKind = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            errorMessage = null;

            if (actions == null)
            {
                normalizedActions = normalized;
                return true;
            }

            foreach (var action in actions)
            {
                if (action == null)
                {
                    continue;
                }

                var normalizedKind = NormalizeKind(action.Kind);
                if (normalizedKind == null)
                {
                    errorMessage = "Each suggested message action must use a supported kind.";
                    normalizedActions = Array.Empty<SuggestedMessageActionDescriptor>();
                    return false;
                }

                var normalizedConfidence = NormalizeConfidence(action.Confidence);
                // A null confidence is allowed. Any other text that doesn't normalize fails,
                // including an empty or whitespace-only string, because NormalizeConfidence maps
                // those to null as well.
                if (action.Confidence != null && normalizedConfidence == null)
                {
                    errorMessage = "Suggested message action confidence must be low, medium, or high when provided.";
                    normalizedActions = Array.Empty<SuggestedMessageActionDescriptor>();
                    return false;
                }

                var normalizedAction = new SuggestedMessageActionDescriptor
                {
                    Kind = normalizedKind,
                    Confidence = normalizedConfidence
                };

                if (indexByKind.TryGetValue(normalizedKind, out int existingIndex))
                {
                    var existing = normalized[existingIndex];
                    // At equal confidence the earlier entry stays. A missing confidence ranks 0,
                    // so any stated confidence beats it.
                    if (GetConfidenceRank(normalizedConfidence) > GetConfidenceRank(existing?.Confidence))
                    {
                        normalized[existingIndex] = normalizedAction;
                    }

                    continue;
                }

                indexByKind[normalizedKind] = normalized.Count;
                normalized.Add(normalizedAction);
            }

            normalizedActions = normalized;
            return true;
        }

        /// <summary>
        /// Case, outer whitespace, underscores, hyphens and inner spaces are all ignored, so "
        /// Create-Meeting " and "CREATE_MEETING" both give create_meeting.
        /// </summary>
        public static string NormalizeKind(string kind)
        {
            switch (NormalizeToken(kind))
            {
                case Reply:
                    return Reply;
                case "createmeeting":
                    return CreateMeeting;
                case "createtask":
                    return CreateTask;
                case "createcontact":
                    return CreateContact;
                case "acceptmeeting":
                    return AcceptMeeting;
                case "tentativelyacceptmeeting":
                    return TentativelyAcceptMeeting;
                case "declinemeeting":
                    return DeclineMeeting;
                case "declinemeetingwithoutresponse":
                    return DeclineMeetingWithoutResponse;
                case "removemeetingfromcalendar":
                    return RemoveMeetingFromCalendar;
                case Delete:
                    return Delete;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Delete and the meeting accept, decline and remove kinds count as direct. Reply and the
        /// create kinds don't. Input is normalized first, so loose spellings count too, and unknown
        /// values give false.
        /// </summary>
        public static bool IsDirectExecutionKind(string actionKind)
        {
            var normalizedKind = NormalizeKind(actionKind);
            return normalizedKind == Delete ||
                   normalizedKind == AcceptMeeting ||
                   normalizedKind == TentativelyAcceptMeeting ||
                   normalizedKind == DeclineMeeting ||
                   normalizedKind == DeclineMeetingWithoutResponse ||
                   normalizedKind == RemoveMeetingFromCalendar;
        }

        /// <summary>
        /// Null, empty, whitespace and unknown text all give null. The caller tells "absent" from
        /// "invalid" by checking the raw value, as TryNormalizeActions does.
        /// </summary>
        public static string NormalizeConfidence(string confidence)
        {
            switch (NormalizeToken(confidence))
            {
                case "":
                    return null;
                case "low":
                    return "low";
                case "medium":
                    return "medium";
                case "high":
                    return "high";
                default:
                    return null;
            }
        }

        public static string CreateSelectionPayloadJson(string actionKind)
        {
            // An unknown kind throws ArgumentException, so only canonical kinds ever reach the
            // payload.
            var normalizedKind = NormalizeKind(actionKind) ?? throw new ArgumentException(
                "Unsupported suggested message action kind.",
                nameof(actionKind));

            return JsonSerialization.Serialize(new SuggestedMessageActionSelectionPayload
            {
                ActionKind = normalizedKind
            });
        }

        /// <summary>
        /// An invalid suggestion list is dropped as a whole instead of failing the call. Fallback
        /// kinds go first, so they keep the front positions, and a suggested duplicate replaces one
        /// only when it states a confidence, since fallbacks have none. For a meeting request with
        /// [decline_meeting/high, reply], the result is accept, tentatively accept, decline/high,
        /// decline without response, reply.
        /// </summary>
        public static IReadOnlyList<SuggestedMessageActionDescriptor> ApplyHostFallbacks(
            IReadOnlyList<SuggestedMessageActionDescriptor> actions,
            string messageClass,
            bool suppressMeetingFallback = false)
        {
            if (!TryNormalizeActions(actions, out var normalizedActions, out _))
            {
                normalizedActions = Array.Empty<SuggestedMessageActionDescriptor>();
            }

            if (suppressMeetingFallback)
            {
                return normalizedActions;
            }

            var fallbackActions = GetMeetingFallbackActions(messageClass);
            if (fallbackActions.Count == 0)
            {
                return normalizedActions;
            }

            var combined = new List<SuggestedMessageActionDescriptor>(fallbackActions.Count + normalizedActions.Count);
            combined.AddRange(fallbackActions);
            for (var i = 0; i < normalizedActions.Count; i++)
            {
                combined.Add(normalizedActions[i]);
            }

            // Every combined entry already has a canonical kind and a valid or null confidence, so
            // this pass merges duplicates. The alternative branch returns the suggestions without
            // fallbacks.
            return TryNormalizeActions(combined, out var finalizedActions, out _)
                ? finalizedActions
                : normalizedActions;
        }

        /// <summary>
        /// Prefix order matters: cancellations and responses also start with IPM.Schedule.Meeting,
        /// so testing that general prefix first would offer them accept and decline. Cancellations
        /// get only remove-from-calendar, responses get nothing, other meeting classes get four
        /// response kinds, and other classes get none.
        /// </summary>
        private static IReadOnlyList<SuggestedMessageActionDescriptor> GetMeetingFallbackActions(string messageClass)
        {
            var trimmed = string.IsNullOrWhiteSpace(messageClass) ? string.Empty : messageClass.Trim();
            if (trimmed.StartsWith("IPM.Schedule.Meeting.Canceled", StringComparison.OrdinalIgnoreCase))
            {
                return new[]
                {
                    new SuggestedMessageActionDescriptor { Kind = RemoveMeetingFromCalendar }
                };
            }

            if (trimmed.StartsWith("IPM.Schedule.Meeting.Resp", StringComparison.OrdinalIgnoreCase))
            {
                return Array.Empty<SuggestedMessageActionDescriptor>();
            }

            if (trimmed.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase))
            {
                return new[]
                {
                    new SuggestedMessageActionDescriptor { Kind = AcceptMeeting },
                    new SuggestedMessageActionDescriptor { Kind = TentativelyAcceptMeeting },
                    new SuggestedMessageActionDescriptor { Kind = DeclineMeeting },
                    new SuggestedMessageActionDescriptor { Kind = DeclineMeetingWithoutResponse }
                };
            }

            return Array.Empty<SuggestedMessageActionDescriptor>();
        }

        /// <summary>
        /// The rank is used only to choose between duplicate kinds. Absent or invalid confidences
        /// rank 0.
        /// </summary>
        private static int GetConfidenceRank(string confidence)
        {
            switch (NormalizeConfidence(confidence))
            {
                case "high":
                    return 3;
                case "medium":
                    return 2;
                case "low":
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Null or whitespace becomes an empty string, which both NormalizeKind and
        /// NormalizeConfidence map to null.
        /// </summary>
        private static string NormalizeToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value
                .Trim()
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .ToLowerInvariant();
        }
    }

    /// <summary>
    /// Keys action lists by search key and by entry ID, with prefixes that keep the two key spaces
    /// from colliding. Lookups ignore case and try the search key first.
    /// </summary>
    public sealed class SuggestedMessageActionStateCache
    {
        private readonly Dictionary<string, IReadOnlyList<SuggestedMessageActionDescriptor>> entries =
            new Dictionary<string, IReadOnlyList<SuggestedMessageActionDescriptor>>(StringComparer.OrdinalIgnoreCase);

        public void Set(
            string entryId,
            string searchKeyHex,
            IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            // Copying on store means later changes to the caller's descriptors don't affect the
            // cache. Null entries are dropped, and a null list is stored as null, which TryGet
            // later reports as a hit with null actions.
            var clonedActions = CloneActions(actions);
            var hasStableKey = false;

            if (!string.IsNullOrWhiteSpace(searchKeyHex))
            {
                // When both keys are given, they share one cloned list. When neither is given,
                // nothing is stored.
                entries[CreateSearchKeyCacheKey(searchKeyHex)] = clonedActions;
                hasStableKey = true;
            }

            if (!string.IsNullOrWhiteSpace(entryId))
            {
                entries[CreateEntryIdCacheKey(entryId)] = clonedActions;
                hasStableKey = true;
            }
        }

        public bool TryGet(
            string entryId,
            string searchKeyHex,
            out IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            if (!string.IsNullOrWhiteSpace(searchKeyHex) &&
                entries.TryGetValue(CreateSearchKeyCacheKey(searchKeyHex), out actions))
            {
                // Each hit returns a fresh copy, so changes made by a caller never reach the
                // cached descriptors.
                actions = CloneActions(actions);
                return true;
            }

            if (!string.IsNullOrWhiteSpace(entryId) &&
                entries.TryGetValue(CreateEntryIdCacheKey(entryId), out actions))
            {
                actions = CloneActions(actions);
                return true;
            }

            actions = null;
            return false;
        }

        /// <summary>
        /// Each key is removed independently, so an entry stored under a key not passed here stays
        /// in the cache.
        /// </summary>
        public void Remove(string entryId, string searchKeyHex)
        {
            if (!string.IsNullOrWhiteSpace(searchKeyHex))
            {
                entries.Remove(CreateSearchKeyCacheKey(searchKeyHex));
            }
            if (!string.IsNullOrWhiteSpace(entryId))
            {
                entries.Remove(CreateEntryIdCacheKey(entryId));
            }
        }

        private static IReadOnlyList<SuggestedMessageActionDescriptor> CloneActions(
            IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            if (actions == null)
            {
                return null;
            }

            var cloned = new List<SuggestedMessageActionDescriptor>(actions.Count);
            for (var i = 0; i < actions.Count; i++)
            {
                var action = actions[i];
                if (action == null)
                {
                    continue;
                }

                cloned.Add(new SuggestedMessageActionDescriptor
                {
                    Kind = action.Kind,
                    Confidence = action.Confidence
                });
            }

            return cloned;
        }

        private static string CreateEntryIdCacheKey(string entryId)
        {
            // Both key builders trim their input, so IDs that differ only in outer whitespace
            // share one entry.
            return "entryid:" + (entryId ?? string.Empty).Trim();
        }

        private static string CreateSearchKeyCacheKey(string searchKeyHex)
        {
            return "searchkey:" + (searchKeyHex ?? string.Empty).Trim();
        }
    }
}
