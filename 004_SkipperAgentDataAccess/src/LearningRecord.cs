/*
 * Holds one row of the Learning table as LearningRepository reads and writes it. The properties
 * are plain settable values with no checks. Defaults and trimming are applied by the repository
 * when it saves and reads, not here.
 */
using System;

namespace Skipper.Agent.DataAccess
{
    public sealed class LearningRecord
    {
        public long LearningId
        {
            get;
            set;
        }

        public string ScopeType
        {
            get;
            set;
        }

        public string IdentitySmtpAddress
        {
            get;
            set;
        }

        public string LearningKind
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public string SummaryText
        {
            get;
            set;
        }

        public string PromptContextText
        {
            get;
            set;
        }

        public string DetailText
        {
            get;
            set;
        }

        public string EvidenceJson
        {
            get;
            set;
        }

        public double? Confidence
        {
            get;
            set;
        }

        /// <summary>
        /// A new record starts as "manual". When it is upserted, that value wins over any existing
        /// source of the row.
        /// </summary>
        public string Source
        {
            get;
            set;
        } = "manual";

        /// <summary>
        /// Upsert ignores this flag. It stores the row as active only when the detail text is
        /// non-blank.
        /// </summary>
        public bool IsActive
        {
            get;
            set;
        } = true;

        public DateTime CreatedAtUtc
        {
            get;
            set;
        }

        public DateTime UpdatedAtUtc
        {
            get;
            set;
        }

        public DateTime LastUsedAtUtc
        {
            get;
            set;
        }

    }
}
