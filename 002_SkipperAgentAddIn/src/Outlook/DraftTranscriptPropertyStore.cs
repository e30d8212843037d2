/*
 * Stores lists of positive transcript event IDs as comma-separated strings in two named MAPI
 * string properties that share one property set GUID. The lists can sit on unsent Outlook mail
 * items and on appointment, task and contact items. Each public method picks one of the two schema
 * names and hands off to a private read, append or replace routine. Every routine checks that the
 * item is eligible, gets its PropertyAccessor, and releases that COM object in a finally block.
 * Reads parse and sort the stored string, appends merge new IDs into what a read returns, and
 * replaces overwrite or delete the property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using OutlookPropertyAccessor = Microsoft.Office.Interop.Outlook.PropertyAccessor;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;
using AppointmentItem = Microsoft.Office.Interop.Outlook.AppointmentItem;
using TaskItem = Microsoft.Office.Interop.Outlook.TaskItem;
using ContactItem = Microsoft.Office.Interop.Outlook.ContactItem;

namespace Skipper.Agent.AddIn.Outlook
{
    internal static class DraftTranscriptPropertyStore
    {
        /// <summary>
        /// SuggestedMessageActionsPropertyStore also uses this GUID, so its properties live in the
        /// same property set.
        /// </summary>
        internal const string PropertySetGuid = "5E1B7B76-3DD8-4CD5-A0B0-7D5EC5377A61";
        private const string TranscriptEventIdsPropertyName = "TranscriptEventIds";
        private const string SeedTranscriptEventIdsPropertyName = "SeedTranscriptEventIds";

        /// <summary>
        /// MAPI named-property schema names take the form .../mapi/string/{guid}/name, and the
        /// tripled braces in the interpolated string produce literal braces around the GUID.
        /// </summary>
        private static readonly string TranscriptEventIdsSchemaName =
            $"http://schemas.microsoft.com/mapi/string/{{{PropertySetGuid}}}/{TranscriptEventIdsPropertyName}";

        private static readonly string SeedTranscriptEventIdsSchemaName =
            $"http://schemas.microsoft.com/mapi/string/{{{PropertySetGuid}}}/{SeedTranscriptEventIdsPropertyName}";

        public static IReadOnlyList<long> ReadTranscriptEventIds(object draftItem)
        {
            return ReadTranscriptEventIds(draftItem, TranscriptEventIdsSchemaName);
        }

        public static IReadOnlyList<long> ReadSeedTranscriptEventIds(object draftItem)
        {
            return ReadTranscriptEventIds(draftItem, SeedTranscriptEventIdsSchemaName);
        }

        public static void AppendTranscriptEventIds(object draftItem, IEnumerable<long> transcriptEventIds)
        {
            AppendTranscriptEventIds(draftItem, transcriptEventIds, TranscriptEventIdsSchemaName);
        }

        public static void AppendSeedTranscriptEventIds(object draftItem, IEnumerable<long> transcriptEventIds)
        {
            AppendTranscriptEventIds(draftItem, transcriptEventIds, SeedTranscriptEventIdsSchemaName);
        }

        /// <summary>
        /// In this class only the main transcript list can be replaced; the seed list can only be
        /// read or appended to.
        /// </summary>
        public static void ReplaceTranscriptEventIds(object draftItem, IEnumerable<long> transcriptEventIds)
        {
            ReplaceTranscriptEventIds(draftItem, transcriptEventIds, TranscriptEventIdsSchemaName);
        }

        /// <summary>
        /// Never returns null. It returns an empty list when the item is ineligible, when there is
        /// no accessor, when the property is missing, or when any exception occurs, so a failed
        /// read looks like a list with no IDs.
        /// </summary>
        private static IReadOnlyList<long> ReadTranscriptEventIds(object draftItem, string schemaName)
        {
            if (!IsEligibleDraftItem(draftItem))
            {
                return Array.Empty<long>();
            }

            OutlookPropertyAccessor propertyAccessor = null;

            try
            {
                propertyAccessor = GetPropertyAccessor(draftItem);
                if (propertyAccessor == null)
                {
                    return Array.Empty<long>();
                }

                // The as cast turns a non-string property value into null, which parses to an
                // empty list.
                return ParseTranscriptEventIds(propertyAccessor.GetProperty(schemaName) as string);
            }
            catch (COMException)
            {
                return Array.Empty<long>();
            }
            catch (Exception)
            {
                return Array.Empty<long>();
            }
            finally
            {
                ReleaseComObject(propertyAccessor);
            }
        }

        /// <summary>
        /// Reads the stored IDs, adds new positive IDs not already present, and rewrites the
        /// property only if at least one was added. Example: stored "3,7" plus input {5, 3, 0}
        /// skips 3 as a duplicate and 0 as not positive, adds 5, and writes "3,5,7".
        /// </summary>
        private static void AppendTranscriptEventIds(object draftItem, IEnumerable<long> transcriptEventIds, string schemaName)
        {
            if (!IsEligibleDraftItem(draftItem) || transcriptEventIds == null)
            {
                return;
            }

            // The read swallows errors, so if it fails the merge starts from an empty list.
            List<long> existingIds = new List<long>(ReadTranscriptEventIds(draftItem, schemaName));
            bool changed = false;

            foreach (long transcriptEventId in transcriptEventIds)
            {
                if (transcriptEventId <= 0 || existingIds.Contains(transcriptEventId))
                {
                    continue;
                }

                existingIds.Add(transcriptEventId);
                changed = true;
            }

            if (!changed)
            {
                return;
            }

            // Sorting keeps the stored string in ascending order, matching what
            // ParseTranscriptEventIds returns.
            existingIds.Sort();

            OutlookPropertyAccessor propertyAccessor = null;
            // There is no catch here, so a COM failure from getting the accessor or from
            // SetProperty reaches the caller; the accessor is still released.
            try
            {
                propertyAccessor = GetPropertyAccessor(draftItem);
                if (propertyAccessor == null)
                {
                    return;
                }

                propertyAccessor.SetProperty(
                    schemaName,
                    string.Join(",", existingIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray()));
            }
            finally
            {
                ReleaseComObject(propertyAccessor);
            }
        }

        /// <summary>
        /// Overwrites the property with the normalized input. If the input is null, empty, or holds
        /// only non-positive IDs, the property is deleted instead of being set to an empty string.
        /// </summary>
        private static void ReplaceTranscriptEventIds(object draftItem, IEnumerable<long> transcriptEventIds, string schemaName)
        {
            if (!IsEligibleDraftItem(draftItem))
            {
                return;
            }

            List<long> normalizedIds = NormalizeTranscriptEventIds(transcriptEventIds);

            OutlookPropertyAccessor propertyAccessor = null;
            try
            {
                propertyAccessor = GetPropertyAccessor(draftItem);
                if (propertyAccessor == null)
                {
                    return;
                }

                if (normalizedIds.Count == 0)
                {
                    // A COMException from DeleteProperty is ignored, so clearing returns normally
                    // even when the delete fails.
                    try
                    {
                        propertyAccessor.DeleteProperty(schemaName);
                    }
                    catch (COMException)
                    {
                    }

                    return;
                }

                propertyAccessor.SetProperty(
                    schemaName,
                    string.Join(",", normalizedIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray()));
            }
            finally
            {
                ReleaseComObject(propertyAccessor);
            }
        }

        /// <summary>
        /// Splits on commas, drops empty pieces, trims each piece, and keeps only distinct positive
        /// integers parsed with the invariant culture, then sorts. Example: " 7, 3,x,3,-2,," gives
        /// [3, 7].
        /// </summary>
        private static IReadOnlyList<long> ParseTranscriptEventIds(string serializedValue)
        {
            List<long> ids = new List<long>();
            if (string.IsNullOrWhiteSpace(serializedValue))
            {
                return ids;
            }

            string[] parts = serializedValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                long value;
                if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
                    value > 0 &&
                    !ids.Contains(value))
                {
                    ids.Add(value);
                }
            }

            ids.Sort();
            return ids;
        }

        /// <summary>
        /// Filters numeric input the same way ParseTranscriptEventIds filters text: null gives an
        /// empty list, non-positive values and duplicates are dropped, and the result is sorted.
        /// </summary>
        private static List<long> NormalizeTranscriptEventIds(IEnumerable<long> transcriptEventIds)
        {
            List<long> ids = new List<long>();
            if (transcriptEventIds == null)
            {
                return ids;
            }

            foreach (long transcriptEventId in transcriptEventIds)
            {
                if (transcriptEventId <= 0 || ids.Contains(transcriptEventId))
                {
                    continue;
                }

                ids.Add(transcriptEventId);
            }

            ids.Sort();
            return ids;
        }

        /// <summary>
        /// A mail item qualifies only while it is not sent, and appointment, task and contact items
        /// always qualify. Any other type does not qualify, and any exception during the check,
        /// such as from reading Sent, also counts as not eligible.
        /// </summary>
        private static bool IsEligibleDraftItem(object draftItem)
        {
            if (draftItem == null)
            {
                return false;
            }

            try
            {
                if (draftItem is MailItem mailItem)
                {
                    return !mailItem.Sent;
                }

                return draftItem is AppointmentItem || draftItem is TaskItem || draftItem is ContactItem;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for any type other than the four handled here, and callers treat that as
        /// nothing to read or write.
        /// </summary>
        private static OutlookPropertyAccessor GetPropertyAccessor(object draftItem)
        {
            if (draftItem is MailItem mailItem)
            {
                return mailItem.PropertyAccessor;
            }

            if (draftItem is AppointmentItem appointmentItem)
            {
                return appointmentItem.PropertyAccessor;
            }

            if (draftItem is TaskItem taskItem)
            {
                return taskItem.PropertyAccessor;
            }

            if (draftItem is ContactItem contactItem)
            {
                return contactItem.PropertyAccessor;
            }

            return null;
        }

        /// <summary>
        /// Releases the runtime-callable wrapper of a COM object and leaves null and non-COM values
        /// alone.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            if (value == null)
            {
                return;
            }

            if (Marshal.IsComObject(value))
            {
                Marshal.ReleaseComObject(value);
            }
        }
    }
}
