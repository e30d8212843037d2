/*
 * Describes the Outlook item a prompt refers to, and caches a short list of facts about the
 * signed-in user. Window capture runs on the UI thread. It takes an inspector's current item, or
 * an explorer's inline reply or first selected item, and passes it to Capture. Capture reads
 * properties through OutlookItemIdentityReader and the reflection-based GetValue. Each read is
 * wrapped so that a failing property yields null instead of an exception. Non-blank fields become
 * "key: value" lines and a matching JSON dictionary. Directory facts are computed once under a
 * lock and then served from a static cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// The Outlook context of one prompt: the window and item it came from, the text shown to the
    /// model and a JSON form used to detect context changes.
    /// </summary>
    internal sealed class CapturedOutlookPromptContext
    {
        /// <summary>
        /// Null when no window was given or its handle reads as zero.
        /// </summary>
        public long? WindowHandle { get; set; }

        /// <summary>
        /// The search key in hex when it can be read, otherwise the entry id.
        /// </summary>
        public string ItemIdentityKey { get; set; }

        public string ItemEntryId { get; set; }

        public string Subject { get; set; }

        public string SenderDisplayName { get; set; }

        /// <summary>
        /// True only for mail items whose Sent property reads as the boolean false.
        /// </summary>
        public bool IsMailDraft { get; set; }

        public string ContextText { get; set; }

        /// <summary>
        /// Holds the same non-blank fields as ContextText. When no item is present, it holds only
        /// the surface and folder path.
        /// </summary>
        public string ContextJson { get; set; }
    }

    /// <summary>
    /// Captures the current Outlook item for prompts and reads the user's directory facts. Items
    /// are read by late binding, so Outlook items and Redemption messages both work.
    /// </summary>
    internal sealed class OutlookPromptContextService
    {
        private const int MaxBodyCharacters = 4000;
        private static readonly object DirectoryFactsSync = new object();
        /// <summary>
        /// Null means the facts have not been read yet. An empty string means they were read and
        /// nothing was found. Only GetDirectoryFacts sets this field, so it is never refreshed.
        /// </summary>
        private static string cachedDirectoryFacts;

        public CapturedOutlookPromptContext CaptureWindowPromptContext(object window)
        {
            // The work is marshalled to the UI thread because every read below touches Outlook COM
            // objects.
            return API.InvokeOnUiThread(() =>
            {
                object item = null;
                string surface = "Outlook";
                string folderPath = null;
                bool isInlineDraft = false;
                if (window is Outlook.Inspector inspector)
                {
                    surface = "Inspector";
                    item = SafeGet(() => inspector.CurrentItem);
                }
                else if (window is Outlook.Explorer explorer)
                {
                    surface = "Explorer";
                    folderPath = SafeGet(() => explorer.CurrentFolder?.FolderPath);
                    // An inline reply takes precedence over the selection and marks the item label
                    // as a draft.
                    item = SafeGet(() => explorer.ActiveInlineResponse);
                    isInlineDraft = item != null;
                    // Outlook's Selection is 1-based, so [1] is the first selected item. An empty
                    // selection, or any failure, leaves item null.
                    item = item ?? SafeGet(() => explorer.Selection.Count > 0 ? explorer.Selection[1] : null);
                }

                CapturedOutlookPromptContext context = Capture(item, surface, isInlineDraft ? "inline reply draft" : "current item", folderPath);
                IntPtr handle = window == null ? IntPtr.Zero : SafeGet(() => window.GetWindowHandle());
                // A zero handle, including the default returned when GetWindowHandle throws,
                // becomes null.
                context.WindowHandle = handle == IntPtr.Zero ? (long?)null : handle.ToInt64();
                return context;
            }, "CapturePromptContext");
        }

        public CapturedOutlookPromptContext CaptureExplicitItemPromptContext(object item, string surfaceLabel, string itemLabel)
        {
            // Unlike window capture, this runs on the calling thread, with no folder path.
            return Capture(item, surfaceLabel, itemLabel, null);
        }

        /// <summary>
        /// Reads the facts once on the UI thread so the first prompt does not wait for them.
        /// </summary>
        public void WarmDirectoryProfileCache()
        {
            // Posted without waiting. The result is discarded, and the only effect is filling the
            // cache.
            API.PostToUiThread(() => GetDirectoryFacts(), "WarmDirectoryProfileCache");
        }

        public Task<string> GetAutomaticUserFactsAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The facts are read synchronously on the UI thread before the task is returned. The
            // token is checked only once, beforehand.
            return Task.FromResult(API.InvokeOnUiThread(GetDirectoryFacts, "GetAutomaticUserFacts"));
        }

        private static string GetDirectoryFacts()
        {
            lock (DirectoryFactsSync)
            {
                if (cachedDirectoryFacts != null)
                {
                    return cachedDirectoryFacts.Length == 0 ? null : cachedDirectoryFacts;
                }

                Outlook.Application application = API.Application;
                // Each step is null-propagated and wrapped. A missing session or a non-Exchange
                // account yields nulls, and the related facts are simply skipped.
                Outlook.Recipient currentUser = SafeGet(() => application?.Session?.CurrentUser);
                Outlook.AddressEntry addressEntry = SafeGet(() => currentUser?.AddressEntry);
                object exchangeUser = SafeGet(() => addressEntry?.GetExchangeUser());
                var builder = new StringBuilder();
                AppendFact(builder, "Name", SafeGet(() => currentUser?.Name));
                AppendFact(builder, "Email", SafeGet(CurrentMessageContextReader.GetCurrentUserPrimarySmtpAddress));
                AppendFact(builder, "Job title", GetValue(exchangeUser, "JobTitle") as string);
                AppendFact(builder, "Department", GetValue(exchangeUser, "Department") as string);
                AppendFact(builder, "Company", GetValue(exchangeUser, "CompanyName") as string);
                AppendFact(builder, "Office", GetValue(exchangeUser, "OfficeLocation") as string);
                // Trimming turns a builder with no facts into "", which is cached as "nothing
                // found" so the lookup is not repeated.
                cachedDirectoryFacts = builder.ToString().Trim();
                return cachedDirectoryFacts.Length == 0 ? null : cachedDirectoryFacts;
            }
        }

        private static CapturedOutlookPromptContext Capture(object item, string surfaceLabel, string itemLabel, string folderPath)
        {
            var context = new CapturedOutlookPromptContext();
            if (item == null)
            {
                context.ContextText = "Surface: " + surfaceLabel + Environment.NewLine + "No Outlook item is selected.";
                context.ContextJson = JsonSerialization.Serialize(new { surface = surfaceLabel, folder_path = folderPath });
                return context;
            }

            string messageClass = OutlookItemIdentityReader.TryGetMessageClass(item);
            // The message class check also recognises items that are not interop MailItem objects,
            // such as Redemption messages. Any class starting with "IPM.Note", like
            // "IPM.Note.SMIME", counts, regardless of case.
            bool isMail = item is Outlook.MailItem || (messageClass ?? string.Empty).StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase);
            context.ItemEntryId = OutlookItemIdentityReader.TryGetEntryId(item);
            context.ItemIdentityKey = OutlookItemIdentityReader.TryGetSearchKeyHex(item) ?? context.ItemEntryId;
            context.Subject = OutlookItemIdentityReader.TryGetSubject(item);
            context.SenderDisplayName = GetValue(item, "SenderName") as string;
            // If Sent is missing or not a boolean, the pattern fails and the item is not treated
            // as a draft.
            context.IsMailDraft = isMail && GetValue(item, "Sent") is bool sent && !sent;

            // Every field name below is distinct, so the ToDictionary call further down cannot hit
            // a duplicate key.
            var fields = new List<KeyValuePair<string, string>>
            {
                Field("surface", surfaceLabel),
                Field("item", itemLabel),
                Field("folder_path", folderPath),
                Field("message_class", messageClass),
                Field("entry_id", context.ItemEntryId),
                Field("subject", context.Subject),
                Field("from", JoinNonBlank(context.SenderDisplayName, OutlookItemIdentityReader.TryGetSenderSmtpAddress(item))),
                Field("to", GetValue(item, "To") as string),
                Field("cc", GetValue(item, "CC") as string),
                Field("received", FormatDate(OutlookItemIdentityReader.TryGetReceivedTimeUtc(item))),
                Field("sent", FormatDate(OutlookItemIdentityReader.TryGetSentTimeUtc(item))),
                Field("categories", GetValue(item, "Categories") as string),
                Field("is_unsent_draft", context.IsMailDraft ? "yes" : null),
                Field("body", Truncate(GetValue(item, "Body") as string))
            }.Where(field => !string.IsNullOrWhiteSpace(field.Value)).ToList();

            var text = new StringBuilder();
            foreach (KeyValuePair<string, string> field in fields)
            {
                // Fields keep the order listed above, one "key: value" line each, with the value
                // trimmed.
                text.Append(field.Key).Append(": ").AppendLine(field.Value.Trim());
            }

            context.ContextText = text.ToString().Trim();
            context.ContextJson = JsonSerialization.Serialize(fields.ToDictionary(field => field.Key, field => field.Value));
            return context;
        }

        private static KeyValuePair<string, string> Field(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        private static void AppendFact(StringBuilder builder, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                builder.Append("- ").Append(label).Append(": ").AppendLine(value.Trim());
            }
        }

        private static string JoinNonBlank(string displayName, string address)
        {
            // Example: display name "Sales" with address "sales@x" gives "Sales <sales@x>". A
            // blank name gives just the address. A blank address, or one equal to the name
            // ignoring case, gives the name alone.
            if (string.IsNullOrWhiteSpace(address) || string.Equals(displayName, address, StringComparison.OrdinalIgnoreCase))
            {
                return displayName;
            }

            return string.IsNullOrWhiteSpace(displayName) ? address : displayName + " <" + address + ">";
        }

        private static string FormatDate(DateTime? utcValue)
        {
            // Renders local time as year-month-day, 24-hour time and UTC offset, in invariant
            // culture. A null input stays null.
            return utcValue?.ToLocalTime().ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture);
        }

        private static string Truncate(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            // Line breaks are normalised before the length check, so each CRLF counts as one
            // character. A 5000-character body keeps its first 4000 characters plus "
            // [truncated]".
            string normalized = body.Replace("\r\n", "\n").Trim();
            return normalized.Length <= MaxBodyCharacters ? normalized : normalized.Substring(0, MaxBodyCharacters) + " [truncated]";
        }

        private static object GetValue(object target, string propertyName)
        {
            // Late-bound property read by name, so it works on any object that exposes the
            // property. A missing property or a failure returns null.
            return target == null ? null : SafeGet(() => target.GetType().InvokeMember(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, target, null));
        }

        /// <summary>
        /// Every exception is swallowed. The result is null for references and IntPtr.Zero for
        /// handles, which callers treat as "unavailable".
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter();
            }
            catch
            {
                return default(T);
            }
        }
    }
}
