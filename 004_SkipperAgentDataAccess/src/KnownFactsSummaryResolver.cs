using System;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Resolves the effective structured session-memory summary used by prompts and how
    /// it should be normalized before persistence.
    /// </summary>
    public static class KnownFactsSummaryResolver
    {
        /// <summary>
        /// Resolves how prompt assembly should interpret a persisted summary versus the
        /// latest freshly derived deterministic summary.
        /// </summary>
        /// <param name="storedKnownFactsSummary">The stored summary for the session.</param>
        /// <param name="automaticKnownFactsSummary">The freshly derived deterministic summary.</param>
        /// <returns>The effective prompt summary and persistence decision.</returns>
        public static KnownFactsSummaryResolution Resolve(
            string storedKnownFactsSummary,
            string automaticKnownFactsSummary)
        {
            // Any stored value, even empty or whitespace, counts as a decision already made and is
            // never overwritten. A blank stored value gives a null effective summary.
            if (storedKnownFactsSummary != null)
            {
                return new KnownFactsSummaryResolution
                {
                    EffectiveKnownFactsSummary = NormalizeForPrompt(storedKnownFactsSummary),
                    PersistedKnownFactsSummary = storedKnownFactsSummary,
                    ShouldPersist = false,
                };
            }

            string normalizedAutomaticSummary = NormalizeForPrompt(automaticKnownFactsSummary);
            if (normalizedAutomaticSummary == null)
            {
                // When neither summary has content, nothing is injected and nothing is persisted.
                return new KnownFactsSummaryResolution();
            }

            return new KnownFactsSummaryResolution
            {
                EffectiveKnownFactsSummary = normalizedAutomaticSummary,
                PersistedKnownFactsSummary = normalizedAutomaticSummary,
                ShouldPersist = true,
            };
        }

        /// <summary>
        /// Normalizes a summary for storage, preserving null when no update is required.
        /// </summary>
        /// <param name="value">The raw summary.</param>
        /// <returns>The storage-safe summary or <see langword="null" />.</returns>
        public static string NormalizeForStorage(string value)
        {
            // Unlike NormalizeForPrompt, a blank value stays as an empty string instead of
            // becoming null.
            return value == null ? null : value.Trim();
        }

        /// <summary>
        /// Normalizes a summary for prompt use by treating blanks as absent.
        /// </summary>
        /// <param name="value">The raw summary.</param>
        /// <returns>The normalized summary or <see langword="null" />.</returns>
        public static string NormalizeForPrompt(string value)
        {
            if (value == null)
            {
                return null;
            }

            string normalized = value.Trim();
            return normalized.Length == 0 ? null : normalized;
        }
    }

    /// <summary>
    /// Carries the effective prompt summary and whether the top-level workflow should
    /// persist the resolved summary.
    /// </summary>
    public sealed class KnownFactsSummaryResolution
    {
        /// <summary>
        /// Gets or sets the summary that should be injected into prompt assembly.
        /// </summary>
        public string EffectiveKnownFactsSummary { get; set; }

        /// <summary>
        /// Gets or sets the normalized summary that should be persisted when
        /// <see cref="ShouldPersist"/> is <see langword="true" />.
        /// </summary>
        public string PersistedKnownFactsSummary { get; set; }

        /// <summary>
        /// Gets or sets whether the top-level workflow should persist the resolved summary.
        /// </summary>
        public bool ShouldPersist { get; set; }
    }
}
