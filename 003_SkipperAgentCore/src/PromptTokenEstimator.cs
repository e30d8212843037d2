/*
 * Estimates token counts for single texts and for whole conversations. A heuristic based on
 * characters, words and punctuation is always computed. When an encoding name was given,
 * SharpToken's count is computed too and becomes the final figure; otherwise the heuristic is
 * final. Conversation estimates serialize the messages through StructuredConversationFormatter and
 * add fixed per-request and per-message overheads to both counts.
 */
namespace Skipper.Agent.Core
{
    using System;
    using System.Collections.Generic;
    using SharpToken;

    /// <summary>
    /// Carries both estimates so callers can compare them. FinalEstimate is the SharpToken count
    /// when present, else the heuristic.
    /// </summary>
    public sealed class PromptTokenEstimateDetails
    {
        public int FinalEstimate { get; set; }

        public int HeuristicEstimate { get; set; }

        /// <summary>
        /// Null when no encoding was configured or the text was blank.
        /// </summary>
        public int? SharpTokenEstimate { get; set; }
    }

    public sealed class PromptTokenEstimator
    {
        /// <summary>
        /// Padding added once per request. Each message adds 8 plus 56 more, 64 in all.
        /// </summary>
        private const int RequestOverheadTokens = 24;
        private const int MessageOverheadTokens = 8;
        private const int MessageJsonOverheadTokens = 56;
        /// <summary>
        /// Null when the estimator is built without an encoding name, which makes every estimate
        /// heuristic only.
        /// </summary>
        private readonly global::SharpToken.GptEncoding sharpTokenEncoding;

        public PromptTokenEstimator()
        {
        }

        public PromptTokenEstimator(string sharpTokenEncodingName)
        {
            if (string.IsNullOrWhiteSpace(sharpTokenEncodingName))
            {
                return;
            }

            // Surrounding whitespace in the name is ignored. A blank name returns early and leaves
            // the encoding unset.
            this.sharpTokenEncoding = global::SharpToken.GptEncoding.GetEncoding(sharpTokenEncodingName.Trim());
        }

        public int EstimateTextTokens(string text)
        {
            return this.EstimateTextTokensDetailed(text).FinalEstimate;
        }

        public PromptTokenEstimateDetails EstimateTextTokensDetailed(string text)
        {
            // Blank text yields all zeros and no SharpToken count, even when an encoding is set.
            if (string.IsNullOrWhiteSpace(text))
            {
                return new PromptTokenEstimateDetails();
            }

            int characterCount = text.Length;
            int words = 0;
            int punctuation = 0;
            int lineBreaks = 0;
            bool inWord = false;

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // Letters, digits, underscores and any character above 127 extend a word, so a run
                // of non-ASCII text counts as one word.
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch > 127)
                {
                    if (!inWord)
                    {
                        words++;
                        inWord = true;
                    }

                    continue;
                }

                // Whitespace other than a newline counts toward nothing; it only ends the current
                // word.
                inWord = false;
                if (ch == '\n')
                {
                    lineBreaks++;
                    continue;
                }

                if (!char.IsWhiteSpace(ch))
                {
                    punctuation++;
                }
            }

            int charBased = (int)Math.Ceiling(characterCount / 4.0d);
            int structureBased = (int)Math.Ceiling(lineBreaks / 4.0d) + (int)Math.Ceiling(punctuation / 3.0d);
            int linguisticBased = words + structureBased;
            // The heuristic takes the larger of two figures, with a floor of 1: a quarter of the
            // characters, or words plus structure. For "Hello, world!\n" (14 characters) the
            // character figure is 4. The other is also 4: 2 words, plus ceil(1/4)=1 for the
            // newline, plus ceil(2/3)=1 for the two punctuation marks.
            int heuristic = Math.Max(1, Math.Max(charBased, linguisticBased));
            // SharpToken counts are clamped to at least 1, matching the heuristic floor.
            int? sharpTokenEstimate = this.sharpTokenEncoding != null
                ? (int?)Math.Max(1, this.sharpTokenEncoding.CountTokens(text, null, null))
                : null;

            int final = sharpTokenEstimate ?? heuristic;
            return new PromptTokenEstimateDetails
            {
                FinalEstimate = final,
                HeuristicEstimate = heuristic,
                SharpTokenEstimate = sharpTokenEstimate
            };
        }

        public int EstimateConversationTokens(
            string systemPrompt,
            IReadOnlyList<AgentConversationItem> messages,
            StructuredConversationFormatter formatter)
        {
            return this.EstimateConversationTokensDetailed(systemPrompt, messages, formatter).FinalEstimate;
        }

        public PromptTokenEstimateDetails EstimateConversationTokensDetailed(
            string systemPrompt,
            IReadOnlyList<AgentConversationItem> messages,
            StructuredConversationFormatter formatter)
        {
            // The formatter is required. Messages may be null and then count as zero.
            if (formatter == null)
            {
                throw new ArgumentNullException("formatter");
            }

            // Counts are taken on the formatter's serialized text rather than on the raw items.
            string serializedConversation = formatter.Format(messages);
            // Every list entry counts toward the overhead, null entries included. Three messages
            // add 24 + 3 × 64 = 216 tokens on top of the text counts.
            int messageCount = messages != null ? messages.Count : 0;
            // A blank prompt or conversation contributes 0 here, because
            // EstimateTextTokensDetailed returns zero for blank text.
            int heuristic = this.EstimateTextTokensDetailed(systemPrompt).HeuristicEstimate +
                            this.EstimateTextTokensDetailed(serializedConversation).HeuristicEstimate +
                            RequestOverheadTokens +
                            messageCount * (MessageOverheadTokens + MessageJsonOverheadTokens);
            // Null inputs are counted as empty strings, so SharpToken never receives null.
            int? sharpTokenEstimate = this.sharpTokenEncoding != null
                ? (int?)Math.Max(
                    1,
                    this.sharpTokenEncoding.CountTokens(systemPrompt ?? string.Empty, null, null) +
                    this.sharpTokenEncoding.CountTokens(serializedConversation ?? string.Empty, null, null) +
                    RequestOverheadTokens +
                    messageCount * (MessageOverheadTokens + MessageJsonOverheadTokens))
                : null;

            int final = sharpTokenEstimate ?? heuristic;
            return new PromptTokenEstimateDetails
            {
                FinalEstimate = final,
                HeuristicEstimate = heuristic,
                SharpTokenEstimate = sharpTokenEstimate
            };
        }
    }
}
