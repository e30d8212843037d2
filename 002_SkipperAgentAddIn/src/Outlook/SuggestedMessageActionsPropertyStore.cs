/*
 * Stores a versioned JSON list of suggested message actions as a named MAPI string property on
 * Outlook items, in the property set whose GUID comes from DraftTranscriptPropertyStore. A second
 * property holds a flag that suppresses meeting fallback actions. Redemption RDOMail items are
 * read and written through their Fields indexer, and any other item is reached by late-bound
 * reflection on its PropertyAccessor. Reads return empty or false on any failure, while writes
 * throw on a null item or a missing accessor and then save the item. SuggestedMessageActionCatalog
 * normalizes the actions both before they are written and after they are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Redemption;

namespace Skipper.Agent.AddIn.Outlook
{
    internal static class SuggestedMessageActionsPropertyStore
    {
        /// <summary>
        /// PropertyName is declared further down, but as a const its value is fixed at compile
        /// time, so this static initializer sees it.
        /// </summary>
        private static readonly string SchemaName =
            $"http://schemas.microsoft.com/mapi/string/{{{DraftTranscriptPropertyStore.PropertySetGuid}}}/{PropertyName}";
        private static readonly string SuppressMeetingFallbackSchemaName =
            $"http://schemas.microsoft.com/mapi/string/{{{DraftTranscriptPropertyStore.PropertySetGuid}}}/{SuppressMeetingFallbackPropertyName}";

        private const string PropertyName = "SuggestedMessageActions";
        private const string SuppressMeetingFallbackPropertyName = "SuppressMeetingFallbackActions";
        /// <summary>
        /// Written into every payload as "version"; the read path does not check it.
        /// </summary>
        private const int CurrentVersion = 1;

        /// <summary>
        /// Returns an empty array for a null item, a missing or blank property, invalid JSON, a
        /// null payload, actions that fail normalization, or any other exception. A warning is
        /// logged only when normalization reports an error message.
        /// </summary>
        public static IReadOnlyList<SuggestedMessageActionDescriptor> ReadSuggestedActions(object item)
        {
            if (item == null)
            {
                return Array.Empty<SuggestedMessageActionDescriptor>();
            }

            try
            {
                string serializedPayload = ReadSerializedValue(item);
                if (string.IsNullOrWhiteSpace(serializedPayload))
                {
                    return Array.Empty<SuggestedMessageActionDescriptor>();
                }

                SuggestedMessageActionsPayload payload = JsonSerialization.Deserialize<SuggestedMessageActionsPayload>(serializedPayload);
                string error = null;
                // A null payload skips TryNormalizeActions, so error stays null and nothing is
                // logged.
                if (payload == null ||
                    !SuggestedMessageActionCatalog.TryNormalizeActions(payload.Actions, out IReadOnlyList<SuggestedMessageActionDescriptor> normalized, out error))
                {
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        API.Logger?.Warn("Ignoring invalid suggested-message action payload on Outlook item. Error={0}.", error);
                    }

                    return Array.Empty<SuggestedMessageActionDescriptor>();
                }

                return normalized;
            }
            catch (JsonException)
            {
                return Array.Empty<SuggestedMessageActionDescriptor>();
            }
            catch (COMException)
            {
                return Array.Empty<SuggestedMessageActionDescriptor>();
            }
            catch
            {
                return Array.Empty<SuggestedMessageActionDescriptor>();
            }
        }

        /// <summary>
        /// Throws ArgumentException when normalization rejects the actions, so an invalid payload
        /// is never written. An empty normalized list clears the property instead of storing a
        /// payload with no actions, and the item is saved in both cases.
        /// </summary>
        public static void ReplaceSuggestedActions(object item, IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (!SuggestedMessageActionCatalog.TryNormalizeActions(actions, out IReadOnlyList<SuggestedMessageActionDescriptor> normalized, out string error))
            {
                throw new ArgumentException(string.IsNullOrWhiteSpace(error) ? "Suggested message actions were invalid." : error, nameof(actions));
            }

            // Redemption mail items skip PropertyAccessor, and a null value is written when there
            // are no actions.
            if (item is RDOMail mail)
            {
                WriteRdoValue(mail, SchemaName, normalized.Count == 0 ? null : SerializePayload(normalized));
                SaveItem(mail);
                return;
            }

            object propertyAccessor = null;

            try
            {
                propertyAccessor = GetPropertyAccessor(item);
                if (propertyAccessor == null)
                {
                    throw new InvalidOperationException("The current Outlook item does not expose a PropertyAccessor.");
                }

                if (normalized.Count == 0)
                {
                    TryDeleteProperty(propertyAccessor, SchemaName);
                }
                else
                {
                    // The accessor is obtained late-bound from an item of any type, so its methods
                    // are called by reflection as well.
                    InvokeMember(
                        propertyAccessor,
                        "SetProperty",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                        SchemaName,
                        SerializePayload(normalized));
                }

                SaveItem(item);
            }
            finally
            {
                ReleaseComObject(propertyAccessor);
            }
        }

        /// <summary>
        /// Only "1" or "true", in any letter case after trimming, counts as suppressed. A missing,
        /// blank or other value, or any exception, gives false.
        /// </summary>
        public static bool ReadMeetingFallbackSuppressed(object item)
        {
            if (item == null)
            {
                return false;
            }

            try
            {
                string serialized = ReadSerializedValue(item, SuppressMeetingFallbackSchemaName);
                return string.Equals(serialized, "1", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(serialized, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch (COMException)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Suppression is stored as "1". Clearing deletes the property, or writes null through
        /// Redemption, instead of storing a false value, and the read side treats an absent value
        /// as false.
        /// </summary>
        public static void WriteMeetingFallbackSuppressed(object item, bool suppressed)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (item is RDOMail mail)
            {
                WriteRdoValue(mail, SuppressMeetingFallbackSchemaName, suppressed ? "1" : null);
                SaveItem(mail);
                return;
            }

            object propertyAccessor = null;

            try
            {
                propertyAccessor = GetPropertyAccessor(item);
                if (propertyAccessor == null)
                {
                    throw new InvalidOperationException("The current Outlook item does not expose a PropertyAccessor.");
                }

                if (suppressed)
                {
                    InvokeMember(
                        propertyAccessor,
                        "SetProperty",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                        SuppressMeetingFallbackSchemaName,
                        "1");
                }
                else
                {
                    TryDeleteProperty(propertyAccessor, SuppressMeetingFallbackSchemaName);
                }

                SaveItem(item);
            }
            finally
            {
                ReleaseComObject(propertyAccessor);
            }
        }

        private static string ReadSerializedValue(object item)
        {
            return ReadSerializedValue(item, SchemaName);
        }

        /// <summary>
        /// Both paths run the raw value through NormalizeSerializedValue, so an empty or whitespace
        /// value reads as null, the same as an absent property.
        /// </summary>
        private static string ReadSerializedValue(object item, string schemaName)
        {
            if (item is RDOMail mail)
            {
                return NormalizeSerializedValue(ReadRdoValue(mail, schemaName));
            }

            object propertyAccessor = null;

            try
            {
                propertyAccessor = GetPropertyAccessor(item);
                if (propertyAccessor == null)
                {
                    return null;
                }

                // If GetProperty fails, reflection wraps the error in a TargetInvocationException,
                // and the bare catch in each public reader handles it.
                object rawValue = InvokeMember(
                    propertyAccessor,
                    "GetProperty",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                    schemaName);

                return NormalizeSerializedValue(rawValue);
            }
            finally
            {
                ReleaseComObject(propertyAccessor);
            }
        }

        private static object ReadRdoValue(RDOMail mail, string schemaName)
        {
            // A null mail gives null, which normalizes to an absent value.
            return mail?.Fields[schemaName];
        }

        private static void WriteRdoValue(RDOMail mail, string schemaName, string serializedValue)
        {
            if (mail == null)
            {
                throw new ArgumentNullException(nameof(mail));
            }

            mail.Fields[schemaName] = serializedValue;
        }

        /// <summary>
        /// Converts any value that is not null or DBNull to an invariant-culture string and trims
        /// it, and a blank result becomes null. Example: "  1 " becomes "1".
        /// </summary>
        private static string NormalizeSerializedValue(object rawValue)
        {
            if (rawValue == null || rawValue == DBNull.Value)
            {
                return null;
            }

            string serialized = Convert.ToString(rawValue, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(serialized) ? null : serialized.Trim();
        }

        /// <summary>
        /// Stamps the current UTC time in round-trip "o" format and copies the actions into a new
        /// list, using an empty list when actions is null.
        /// </summary>
        private static string SerializePayload(IReadOnlyList<SuggestedMessageActionDescriptor> actions)
        {
            return JsonSerialization.Serialize(
                new SuggestedMessageActionsPayload
                {
                    Version = CurrentVersion,
                    GeneratedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    Actions = actions == null ? new List<SuggestedMessageActionDescriptor>() : new List<SuggestedMessageActionDescriptor>(actions)
                });
        }

        /// <summary>
        /// If DeleteProperty fails, writes an empty string instead, which readers see as no value
        /// because NormalizeSerializedValue turns it into null. A failure of that fallback
        /// SetProperty reaches the caller.
        /// </summary>
        private static void TryDeleteProperty(object propertyAccessor, string schemaName)
        {
            try
            {
                InvokeMember(
                    propertyAccessor,
                    "DeleteProperty",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                    schemaName);
            }
            catch
            {
                InvokeMember(
                    propertyAccessor,
                    "SetProperty",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                    schemaName,
                    string.Empty);
            }
        }

        /// <summary>
        /// Reads PropertyAccessor by late-bound reflection on whatever item type is passed, and a
        /// null item gives null.
        /// </summary>
        private static object GetPropertyAccessor(object item)
        {
            return item?.GetType().InvokeMember(
                "PropertyAccessor",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                null,
                item,
                null);
        }

        /// <summary>
        /// Any exception from Save is swallowed, so a write that has already set the property
        /// returns normally.
        /// </summary>
        private static void SaveItem(object item)
        {
            try
            {
                InvokeMember(item, "Save", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null target gives null instead of throwing, and args are passed to the member as its
        /// parameters.
        /// </summary>
        private static object InvokeMember(object target, string memberName, BindingFlags flags, params object[] args)
        {
            return target?.GetType().InvokeMember(
                memberName,
                flags,
                null,
                target,
                args);
        }

        /// <summary>
        /// Unlike the release in DraftTranscriptPropertyStore, this one also ignores any exception
        /// thrown by the release itself.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            if (value != null && System.Runtime.InteropServices.Marshal.IsComObject(value))
            {
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// With OptIn, only members marked JsonProperty are serialized, under the snake_case names
        /// given to them.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private sealed class SuggestedMessageActionsPayload
        {
            [JsonProperty("version")]
            public int Version { get; set; }

            [JsonProperty("generated_utc")]
            public string GeneratedUtc { get; set; }

            [JsonProperty("actions")]
            public List<SuggestedMessageActionDescriptor> Actions { get; set; } = new List<SuggestedMessageActionDescriptor>();
        }
    }
}
