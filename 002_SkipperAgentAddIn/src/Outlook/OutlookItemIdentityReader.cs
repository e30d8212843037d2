/*
 * Reads identity and metadata values from Outlook mail items that arrive as plain objects, so
 * callers need no compile-time item type. Ordinary properties are read by late-bound reflection
 * through TryGetProperty. Schema-named MAPI properties are read through the item's
 * PropertyAccessor.GetProperty, or through the Fields indexer when the item is a Redemption
 * RDOMail. Failures in these reads are caught and become null, and blank text also becomes null,
 * so callers test only for null. The class keeps no state, so its methods can be called in any
 * order.
 */
using Redemption;
using System;
using System.Globalization;
using System.Reflection;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal static class OutlookItemIdentityReader
    {
        /// <summary>
        /// A binary MAPI property, returned to callers as hex text by TryGetSearchKeyHex.
        /// </summary>
        private const string SearchKeyPropertySchemaName = "http://schemas.microsoft.com/mapi/proptag/0x300B0102";
        /// <summary>
        /// A string MAPI property read through TryGetMappedStringProperty.
        /// </summary>
        private const string InternetMessageIdPropertySchemaName = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";

        public static string TryGetEntryId(object item)
        {
            return TryGetStringProperty(item, "EntryID");
        }

        public static string TryGetMessageClass(object item)
        {
            return TryGetStringProperty(item, "MessageClass");
        }

        public static string TryGetSubject(object item)
        {
            return TryGetStringProperty(item, "Subject");
        }

        /// <summary>
        /// The byte value is rendered as uppercase hex with no separators: bytes 0x0A, 0x1B become
        /// "0A1B". Null means the property was absent, empty or unreadable.
        /// </summary>
        public static string TryGetSearchKeyHex(object item)
        {
            return TryGetBinaryPropertyHex(item, SearchKeyPropertySchemaName);
        }

        public static string TryGetInternetMessageId(object item)
        {
            return TryGetMappedStringProperty(item, InternetMessageIdPropertySchemaName);
        }

        /// <summary>
        /// Redemption items try a schema-named property first and fall back to SenderEmailAddress.
        /// Other item types go straight to SenderEmailAddress through reflection.
        /// </summary>
        public static string TryGetSenderSmtpAddress(object item)
        {
            if (item == null)
            {
                return null;
            }

            var redemptionMail = item as RDOMail;
            if (redemptionMail != null)
            {
                var transportSender = TryGetMappedStringProperty(
                    redemptionMail,
                    "http://schemas.microsoft.com/mapi/proptag/0x5D01001F");
                // A blank mapped value is treated as missing, so the lookup falls through to the
                // reflected property rather than returning empty text.
                if (!string.IsNullOrWhiteSpace(transportSender))
                {
                    return transportSender;
                }

                var normalizedSender = TryGetStringProperty(redemptionMail, "SenderEmailAddress");
                return string.IsNullOrWhiteSpace(normalizedSender) ? null : normalizedSender.Trim();
            }

            return TryGetStringProperty(item, "SenderEmailAddress");
        }

        /// <summary>
        /// Convert.ToBoolean accepts a bool, a number (nonzero is true) or the text "True" or
        /// "False". Any other value returns null instead of throwing, so null means "unknown"
        /// rather than "read".
        /// </summary>
        public static bool? TryGetUnread(object item)
        {
            var value = TryGetProperty(item, "UnRead");
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            try
            {
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        public static DateTime? TryGetReceivedTimeUtc(object item)
        {
            var value = TryGetProperty(item, "ReceivedTime");
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            try
            {
                var timestamp = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                // Values that OutlookDateTimeValue.IsValid rejects are reported as null rather
                // than as a real time.
                if (!OutlookDateTimeValue.IsValid(timestamp))
                {
                    return null;
                }

                // An Unspecified kind is taken as machine-local time. For example, 10:00 on a
                // machine at UTC+2 becomes 08:00 UTC.
                if (timestamp.Kind == DateTimeKind.Unspecified)
                {
                    return DateTime.SpecifyKind(timestamp, DateTimeKind.Local).ToUniversalTime();
                }

                return timestamp.ToUniversalTime();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Follows the same steps as TryGetReceivedTimeUtc, applied to the SentOn property.
        /// </summary>
        public static DateTime? TryGetSentTimeUtc(object item)
        {
            var value = TryGetProperty(item, "SentOn");
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            try
            {
                var timestamp = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                if (!OutlookDateTimeValue.IsValid(timestamp))
                {
                    return null;
                }

                if (timestamp.Kind == DateTimeKind.Unspecified)
                {
                    return DateTime.SpecifyKind(timestamp, DateTimeKind.Local).ToUniversalTime();
                }

                return timestamp.ToUniversalTime();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the folder's Store and then its StoreID. Null is returned for a null folder, a
        /// missing store or any exception while reading them.
        /// </summary>
        public static string TryGetStoreId(Outlook.MAPIFolder folder)
        {
            if (folder == null)
            {
                return null;
            }

            try
            {
                var store = folder.Store;
                return store == null ? null : store.StoreID;
            }
            catch
            {
                return null;
            }
        }

        private static string TryGetStringProperty(object target, string propertyName)
        {
            var value = TryGetProperty(target, propertyName);
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Whitespace-only text collapses to null, and other text is trimmed, so " x " comes
            // back as "x".
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// InvokeMember with GetProperty binds by name at run time, which also works on COM objects
        /// through late binding. A missing property and a property whose getter throws both come
        /// back as null, so the two cases look the same to callers.
        /// </summary>
        private static object TryGetProperty(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                return target.GetType().InvokeMember(
                    propertyName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                    null,
                    target,
                    null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Redemption items are read through Fields. Other items go through
        /// PropertyAccessor.GetProperty, which is looked up and invoked by reflection.
        /// </summary>
        private static string TryGetMappedStringProperty(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                var redemptionMail = target as RDOMail;
                if (redemptionMail != null)
                {
                    // The "as string" cast makes a non-string field value count as missing.
                    var redemptionValue = redemptionMail.Fields[propertyName] as string;
                    if (string.IsNullOrWhiteSpace(redemptionValue))
                    {
                        return null;
                    }

                    var trimmedRedemptionValue = Convert.ToString(redemptionValue, CultureInfo.InvariantCulture);
                    return string.IsNullOrWhiteSpace(trimmedRedemptionValue) ? null : trimmedRedemptionValue.Trim();
                }

                // The PropertyAccessor is fetched by reflection so that any item type exposing it
                // can be read. Outlook's GetProperty throws when the property is absent, and the
                // catch below turns that into null.
                var propertyAccessor = target.GetType().InvokeMember(
                    "PropertyAccessor",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                    null,
                    target,
                    null);
                if (propertyAccessor == null)
                {
                    return null;
                }

                var raw = propertyAccessor.GetType().InvokeMember(
                    "GetProperty",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                    null,
                    propertyAccessor,
                    new object[] { propertyName });
                if (raw == null || raw == DBNull.Value)
                {
                    return null;
                }

                var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mirrors TryGetMappedStringProperty but expects a byte array. A value that is not a byte
        /// array, or has length zero, gives null.
        /// </summary>
        private static string TryGetBinaryPropertyHex(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                var redemptionMail = target as RDOMail;
                if (redemptionMail != null)
                {
                    var redemptionBytes = redemptionMail.Fields[propertyName] as byte[];
                    return redemptionBytes == null || redemptionBytes.Length == 0
                        ? null
                        : BitConverter.ToString(redemptionBytes).Replace("-", string.Empty);
                }

                object propertyAccessor = null;
                propertyAccessor = target.GetType().InvokeMember(
                    "PropertyAccessor",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                    null,
                    target,
                    null);
                if (propertyAccessor == null)
                {
                    return null;
                }

                var raw = propertyAccessor.GetType().InvokeMember(
                    "GetProperty",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                    null,
                    propertyAccessor,
                    new object[] { propertyName }) as byte[];

                return raw == null || raw.Length == 0
                    ? null
                    : BitConverter.ToString(raw).Replace("-", string.Empty);
            }
            catch
            {
                return null;
            }
        }
    }
}
