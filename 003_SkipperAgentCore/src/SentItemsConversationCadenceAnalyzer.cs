/*
 * Treats a conversation index, a byte array, as an ancestor of another when it is a strict byte
 * prefix of it, and uses that rule in two ways. The cadence analyzer gives one message its reply
 * depth and the minutes since its deepest ancestor in a list was sent. The leaf selector walks a
 * newest-first list and keeps only messages that no kept message in the same root group already
 * extends. The evidence policy turns a per-chunk token budget into count and total-token caps and
 * decides message by message whether another one fits. The header parser splits a pipe-separated
 * recipient string into To and Cc lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skipper.Agent.Core
{
    public sealed class SentItemsConversationCadenceAnalyzer
    {
        /// <summary>
        /// Leading bytes counted as the conversation root; an index of this length or shorter has
        /// depth 0.
        /// </summary>
        private const int ConversationRootLength = 22;
        /// <summary>
        /// Bytes counted per reply level after the root; used only to turn index length into a
        /// depth.
        /// </summary>
        private const int ConversationStepLength = 5;

        /// <summary>
        /// Depth is always filled. The prior-send time and the minutes stay null when no ancestor
        /// is found, when either timestamp is default(DateTime), or when the ancestor was sent
        /// after the message. Example: a message sent at 10:00:00 with its ancestor at 09:07:30
        /// gives 52.5 minutes, which rounds away from zero to 53.
        /// </summary>
        public SentItemsConversationCadenceHint Analyze(
            IReadOnlyList<SentItemsConversationMessage> newestFirstMessages,
            SentItemsConversationMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            SentItemsConversationCadenceHint hint = new SentItemsConversationCadenceHint();
            hint.ConversationDepth = CalculateConversationDepth(message.ConversationIndex);

            SentItemsConversationMessage ancestor = FindLatestAncestor(newestFirstMessages, message);
            // default(DateTime) is read as an unknown send time, so no gap is computed from it.
            if (ancestor == null || ancestor.SentOnUtc == default(DateTime) || message.SentOnUtc == default(DateTime))
            {
                return hint;
            }

            TimeSpan delta = message.SentOnUtc - ancestor.SentOnUtc;
            // An ancestor stamped after the reply gives no timing rather than a negative minute
            // count.
            if (delta < TimeSpan.Zero)
            {
                return hint;
            }

            // Marking the value as UTC gives the DateTimeOffset a zero offset; an Unspecified kind
            // would take the local machine offset instead.
            hint.PriorSentInConversationUtc = new DateTimeOffset(DateTime.SpecifyKind(ancestor.SentOnUtc, DateTimeKind.Utc));
            hint.MinutesSincePriorSentInConversation = (int)Math.Round(
                delta.TotalMinutes,
                MidpointRounding.AwayFromZero);

            return hint;
        }

        /// <summary>
        /// Checks every entry regardless of list order and returns the strict ancestor with the
        /// deepest index, with the later send winning a tie in depth. The message itself is
        /// excluded by reference and by a case-insensitive EntryId match. Two null EntryIds compare
        /// equal, so when the message has no EntryId, candidates without one are skipped as well.
        /// </summary>
        private static SentItemsConversationMessage FindLatestAncestor(
            IReadOnlyList<SentItemsConversationMessage> newestFirstMessages,
            SentItemsConversationMessage message)
        {
            if (newestFirstMessages == null || newestFirstMessages.Count == 0)
            {
                return null;
            }

            SentItemsConversationMessage bestAncestor = null;
            int bestDepth = -1;
            for (int i = 0; i < newestFirstMessages.Count; i++)
            {
                SentItemsConversationMessage candidate = newestFirstMessages[i];
                if (candidate == null
                    || ReferenceEquals(candidate, message)
                    || string.Equals(candidate.EntryId, message.EntryId, StringComparison.OrdinalIgnoreCase)
                    || !IsStrictAncestor(candidate.ConversationIndex, message.ConversationIndex))
                {
                    continue;
                }

                int candidateDepth = CalculateConversationDepth(candidate.ConversationIndex);
                // The first qualifying candidate always seeds the best pick; after that only a
                // deeper one or an equally deep, later one replaces it.
                if (bestAncestor == null
                    || candidateDepth > bestDepth
                    || (candidateDepth == bestDepth && candidate.SentOnUtc > bestAncestor.SentOnUtc))
                {
                    bestAncestor = candidate;
                    bestDepth = candidateDepth;
                }
            }

            return bestAncestor;
        }

        /// <summary>
        /// True only when the candidate is non-empty, strictly shorter than the target, and equal
        /// to it byte for byte over its whole length. Identical indexes of the same length return
        /// false.
        /// </summary>
        private static bool IsStrictAncestor(byte[] candidateConversationIndex, byte[] targetConversationIndex)
        {
            if (candidateConversationIndex == null
                || targetConversationIndex == null
                || candidateConversationIndex.Length == 0
                || targetConversationIndex.Length == 0
                || candidateConversationIndex.Length >= targetConversationIndex.Length)
            {
                return false;
            }

            for (int i = 0; i < candidateConversationIndex.Length; i++)
            {
                if (candidateConversationIndex[i] != targetConversationIndex[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Integer division drops partial steps. Example: a 32-byte index gives (32 - 22) / 5 = 2,
        /// and a 24-byte index gives 2 / 5 = 0. A null index gives 0.
        /// </summary>
        private static int CalculateConversationDepth(byte[] conversationIndex)
        {
            if (conversationIndex == null || conversationIndex.Length <= ConversationRootLength)
            {
                return 0;
            }

            return Math.Max(0, (conversationIndex.Length - ConversationRootLength) / ConversationStepLength);
        }
    }

    public sealed class SentItemsConversationCadenceHint
    {
        public int ConversationDepth { get; set; }

        public DateTimeOffset? PriorSentInConversationUtc { get; set; }

        public int? MinutesSincePriorSentInConversation { get; set; }
    }

    public sealed class SentItemsConversationLeafSelector
    {
        /// <summary>
        /// Leading index bytes turned into the grouping key; a shorter index uses all of its bytes.
        /// </summary>
        private const int ConversationRootLength = 22;

        /// <summary>
        /// Returns messages in input order. A message is dropped when a kept message in its root
        /// group has an index that begins with this message's whole index, that is, a descendant or
        /// an exact duplicate. With newest first, a reply seen earlier suppresses older ancestors
        /// that follow it. An ancestor listed before its descendant is kept alongside it. Null
        /// entries are skipped, and messages with a null or empty index are always kept.
        /// </summary>
        public IReadOnlyList<SentItemsConversationMessage> SelectLeaves(
            IReadOnlyList<SentItemsConversationMessage> newestFirstMessages)
        {
            List<SentItemsConversationMessage> selected = new List<SentItemsConversationMessage>();
            if (newestFirstMessages == null || newestFirstMessages.Count == 0)
            {
                return selected;
            }

            // The hex keys are uppercase, so ignoring case only affects the entry: keys built from
            // EntryId.
            Dictionary<string, List<byte[]>> keptByRoot = new Dictionary<string, List<byte[]>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < newestFirstMessages.Count; i++)
            {
                SentItemsConversationMessage message = newestFirstMessages[i];
                if (message == null)
                {
                    continue;
                }

                byte[] conversationIndex = message.ConversationIndex;
                string rootKey = GetConversationRootKey(conversationIndex, message.EntryId, i);
                List<byte[]> keptForRoot;
                if (!keptByRoot.TryGetValue(rootKey, out keptForRoot))
                {
                    keptForRoot = new List<byte[]>();
                    keptByRoot[rootKey] = keptForRoot;
                }

                if (IsAncestorOrDuplicateOfAny(conversationIndex, keptForRoot))
                {
                    continue;
                }

                selected.Add(message);
                // The group keeps its own copy, so later changes to the message's array do not
                // change later matching.
                keptForRoot.Add(CloneBytes(conversationIndex));
            }

            return selected;
        }

        private static bool IsAncestorOrDuplicateOfAny(byte[] candidateConversationIndex, List<byte[]> keptConversationIndexes)
        {
            if (keptConversationIndexes == null || keptConversationIndexes.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < keptConversationIndexes.Count; i++)
            {
                byte[] keptConversationIndex = keptConversationIndexes[i];
                if (HasPrefix(keptConversationIndex, candidateConversationIndex))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Example: a 30-byte index gives the hex of its first 22 bytes, 44 characters. Without an
        /// index the key is the trimmed EntryId; without either it is the row position, so each
        /// such row forms its own group.
        /// </summary>
        private static string GetConversationRootKey(byte[] conversationIndex, string entryId, int fallbackIndex)
        {
            if (conversationIndex != null && conversationIndex.Length > 0)
            {
                return ToHexString(conversationIndex, Math.Min(ConversationRootLength, conversationIndex.Length));
            }

            if (!string.IsNullOrWhiteSpace(entryId))
            {
                return "entry:" + entryId.Trim();
            }

            return "row:" + fallbackIndex.ToString();
        }

        /// <summary>
        /// An empty prefix returns false, which is why a message with an empty index never matches
        /// a kept one.
        /// </summary>
        private static bool HasPrefix(byte[] fullValue, byte[] prefix)
        {
            if (fullValue == null
                || prefix == null
                || prefix.Length == 0
                || fullValue.Length < prefix.Length)
            {
                return false;
            }

            for (int i = 0; i < prefix.Length; i++)
            {
                if (fullValue[i] != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Null or empty input comes back as the same reference rather than a new array.
        /// </summary>
        private static byte[] CloneBytes(byte[] value)
        {
            if (value == null || value.Length == 0)
            {
                return value;
            }

            byte[] clone = new byte[value.Length];
            Buffer.BlockCopy(value, 0, clone, 0, value.Length);
            return clone;
        }

        /// <summary>
        /// Emits two uppercase hex digits per byte for the first count bytes; callers cap count at
        /// the array length.
        /// </summary>
        private static string ToHexString(byte[] value, int count)
        {
            if (value == null || value.Length == 0 || count <= 0)
            {
                return string.Empty;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder(count * 2);
            for (int i = 0; i < count; i++)
            {
                builder.Append(value[i].ToString("X2"));
            }

            return builder.ToString();
        }
    }

    public sealed class SentItemsConversationMessage
    {
        public string EntryId { get; set; }

        public byte[] ConversationIndex { get; set; }

        public DateTime SentOnUtc { get; set; }
    }

    public static class SentItemsEvidenceSelectionPolicy
    {
        public const int DefaultMaxSelectedMessages = 120;
        public const int DefaultMaxChunkCount = 6;

        /// <summary>
        /// Each input is raised to at least 1. The total cap is chunk budget times chunk count,
        /// computed in 64 bits and clamped to int.MaxValue. Example: 90000 tokens with the default
        /// 6 chunks gives 540000; 1000000000 with 6 would overflow int and becomes int.MaxValue.
        /// </summary>
        public static SentItemsEvidenceSelectionLimits Create(
            int chunkBudgetTokens,
            int maxSelectedMessages = DefaultMaxSelectedMessages,
            int maxChunkCount = DefaultMaxChunkCount)
        {
            int normalizedChunkBudgetTokens = Math.Max(1, chunkBudgetTokens);
            int normalizedMaxSelectedMessages = Math.Max(1, maxSelectedMessages);
            int normalizedMaxChunkCount = Math.Max(1, maxChunkCount);
            long totalTokenCap = (long)normalizedChunkBudgetTokens * (long)normalizedMaxChunkCount;

            return new SentItemsEvidenceSelectionLimits
            {
                ChunkBudgetTokens = normalizedChunkBudgetTokens,
                MaxSelectedMessages = normalizedMaxSelectedMessages,
                MaxChunkCount = normalizedMaxChunkCount,
                MaxTotalEvidenceTokens = (int)Math.Min(int.MaxValue, totalTokenCap)
            };
        }

        /// <summary>
        /// Refuses once the message cap is reached. Otherwise the first message is always admitted
        /// whatever its size, and a later one only if the running total plus its tokens, counted as
        /// at least 1, stays within the total cap. Example: with a cap of 540000 and 539500
        /// accumulated, a 600-token message makes 540100, so the result is false.
        /// </summary>
        public static bool ShouldIncludeNextMessage(
            int selectedMessageCount,
            int accumulatedTokens,
            int nextMessageTokens,
            SentItemsEvidenceSelectionLimits limits)
        {
            if (limits == null)
            {
                throw new ArgumentNullException("limits");
            }

            if (selectedMessageCount >= limits.MaxSelectedMessages)
            {
                return false;
            }

            int normalizedNextMessageTokens = Math.Max(1, nextMessageTokens);
            // The sum is taken in 64 bits, so a large running total cannot wrap past int.MaxValue.
            return selectedMessageCount == 0
                || ((long)accumulatedTokens + normalizedNextMessageTokens) <= limits.MaxTotalEvidenceTokens;
        }
    }

    public sealed class SentItemsEvidenceSelectionLimits
    {
        public int ChunkBudgetTokens { get; set; }

        public int MaxSelectedMessages { get; set; }

        public int MaxChunkCount { get; set; }

        public int MaxTotalEvidenceTokens { get; set; }
    }

    internal sealed class SentItemsRecipientHeaders
    {
        public string To { get; set; }

        public string Cc { get; set; }
    }

    internal static class SentItemsRecipientHeaderParser
    {
        /// <summary>
        /// Blank input gives both fields null. Example: "To: Ann|cc: Bob|Bcc: Cy|Dee" gives To
        /// "Ann; Dee" and Cc "Bob".
        /// </summary>
        public static SentItemsRecipientHeaders Parse(string recipients)
        {
            if (string.IsNullOrWhiteSpace(recipients))
            {
                return new SentItemsRecipientHeaders();
            }

            List<string> to = new List<string>();
            List<string> cc = new List<string>();
            // Parts are split on '|'; empty parts are removed here and whitespace-only parts are
            // skipped below.
            string[] parts = recipients.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i] == null ? null : parts[i].Trim();
                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }

                string labeled;
                // Labels match case-insensitively and are tested in the order To, Cc, Bcc. A label
                // with nothing after it adds no value.
                if (TryReadLabeledValue(part, "To:", out labeled))
                {
                    AddValue(to, labeled);
                }
                else if (TryReadLabeledValue(part, "Cc:", out labeled))
                {
                    AddValue(cc, labeled);
                }
                else if (TryReadLabeledValue(part, "Bcc:", out labeled))
                {
                    // Bcc recipients are dropped and never reach either header.
                    continue;
                }
                else
                {
                    // A part with no known label counts as a To recipient.
                    AddValue(to, part);
                }
            }

            // A header with no collected values is null rather than an empty string.
            return new SentItemsRecipientHeaders
            {
                To = to.Count == 0 ? null : string.Join("; ", to.ToArray()),
                Cc = cc.Count == 0 ? null : string.Join("; ", cc.ToArray())
            };
        }

        /// <summary>
        /// On a match the value is the text after the label, trimmed; otherwise the out value is
        /// null.
        /// </summary>
        private static bool TryReadLabeledValue(string value, string label, out string labeledValue)
        {
            labeledValue = null;
            if (value == null || !value.StartsWith(label, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            labeledValue = value.Substring(label.Length).Trim();
            return true;
        }

        private static void AddValue(List<string> values, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value.Trim());
            }
        }
    }
}
