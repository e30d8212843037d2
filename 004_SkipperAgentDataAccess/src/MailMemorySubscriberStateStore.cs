/*
 * Stores per-subscriber mail-memory bookkeeping as four separate properties in the agent's SQLite
 * database. Each property key is built from a trimmed, lowercased subscriber name. The public Load
 * and Save each open and dispose their own connection on the runtime database path, while the
 * internal Load reuses a connection the caller supplies. Counts are written clamped at zero and
 * timestamps as round-trip UTC strings. On load, missing counts become zero and missing or
 * unparsable timestamps become null.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using Skipper.Agent.Core;
namespace Skipper.Agent.DataAccess
{
    public sealed class MailMemorySubscriberState
    {
        public string SubscriberName { get; set; }

        public int AcceptedMessageCount { get; set; }

        /// <summary>
        /// Null when nothing is stored for the subscriber or the stored text fails to parse.
        /// </summary>
        public DateTime? OldestAcceptedMessageDateUtc { get; set; }

        public DateTime? LastProfileRefreshUtc { get; set; }

        public int PendingNewerMessageCount { get; set; }
    }

    public sealed class MailMemorySubscriberStateStore
    {
        public MailMemorySubscriberState Load(string subscriberName)
        {
            string normalizedName = NormalizeSubscriberName(subscriberName);
            // Normalizing before opening the connection means a blank name throws without touching
            // the database.
            using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(GetRequiredDatabasePath()))
            {
                return Load(connection, normalizedName);
            }
        }

        public void Save(MailMemorySubscriberState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            string normalizedName = NormalizeSubscriberName(state.SubscriberName);
            using (SQLiteConnection connection = DatabaseBootstrapper.OpenConnection(GetRequiredDatabasePath()))
            {
                // Negative counts are written as zero, so -3 is stored as 0. Because of the same
                // clamp on pending_newer_count, no negative count ever reaches storage through
                // Save.
                PropertyStore.SetInt32(
                    connection,
                    GetPropertyName(normalizedName, "accepted_count"),
                    Math.Max(0, state.AcceptedMessageCount),
                    false);
                SetOptionalUtc(connection, normalizedName, "oldest_accepted_utc", state.OldestAcceptedMessageDateUtc);
                SetOptionalUtc(connection, normalizedName, "last_profile_refresh_utc", state.LastProfileRefreshUtc);
                PropertyStore.SetInt32(
                    connection,
                    GetPropertyName(normalizedName, "pending_newer_count"),
                    Math.Max(0, state.PendingNewerMessageCount),
                    false);
            }
        }

        /// <summary>
        /// This overload normalizes again, so callers holding their own connection may pass a raw
        /// name such as " Ops " and still hit the same keys as Save.
        /// </summary>
        internal MailMemorySubscriberState Load(SQLiteConnection connection, string subscriberName)
        {
            string normalizedName = NormalizeSubscriberName(subscriberName);
            return new MailMemorySubscriberState
            {
                SubscriberName = normalizedName,
                AcceptedMessageCount = PropertyStore.GetInt32(
                    connection,
                    GetPropertyName(normalizedName, "accepted_count")) ?? 0,
                OldestAcceptedMessageDateUtc = ParseUtc(PropertyStore.GetString(
                    connection,
                    GetPropertyName(normalizedName, "oldest_accepted_utc"))),
                LastProfileRefreshUtc = ParseUtc(PropertyStore.GetString(
                    connection,
                    GetPropertyName(normalizedName, "last_profile_refresh_utc"))),
                PendingNewerMessageCount = PropertyStore.GetInt32(
                    connection,
                    GetPropertyName(normalizedName, "pending_newer_count")) ?? 0
            };
        }

        private static void SetOptionalUtc(
            SQLiteConnection connection,
            string subscriberName,
            string suffix,
            DateTime? value)
        {
            // A null value is passed through as a null string. Otherwise the time is converted to
            // UTC and written with the "O" round-trip format, which ends in "Z".
            PropertyStore.SetString(
                connection,
                GetPropertyName(subscriberName, suffix),
                value.HasValue ? value.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : null,
                false);
        }

        private static DateTime? ParseUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            DateTime parsed;
            // RoundtripKind keeps a trailing "Z" as Utc kind. Text without an offset parses as
            // Unspecified.
            if (!DateTime.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out parsed))
            {
                return null;
            }

            // Non-UTC results are converted, so Unspecified text is treated as local time, just as
            // ToUniversalTime treated it on save.
            return parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
        }

        private static string NormalizeSubscriberName(string subscriberName)
        {
            if (string.IsNullOrWhiteSpace(subscriberName))
            {
                throw new ArgumentException("Subscriber name is required.", "subscriberName");
            }

            // For example, " Ops " becomes "ops", so differently cased names share one record.
            return subscriberName.Trim().ToLowerInvariant();
        }

        private static string GetPropertyName(string subscriberName, string suffix)
        {
            // For example, "ops" and "accepted_count" give the key
            // "mailmemory.subscriber.ops.accepted_count".
            return "mailmemory.subscriber." + subscriberName + "." + suffix;
        }

        private static string GetRequiredDatabasePath()
        {
            string path = SkipperAgentRuntimePaths.DatabasePath;
            // This throws instead of opening a connection on an empty path when the runtime paths
            // have not been set.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException("SkipperAgentRuntimePaths.DatabasePath is not initialized.");
            }

            return path;
        }
    }
}
