/*
 * Lists and creates Outlook categories in the current profile's session. Listing walks the 1-based
 * Categories collection and turns each named entry into a PromptCategory, with color and shortcut
 * given as short names; the list is then sorted by name. Creation first looks for an existing
 * match, ignoring case, and adds a category only if none is found. Each Outlook COM object fetched
 * here is released in a finally block. One set of name converters serves both parsing and
 * formatting, so a color or shortcut written by FormatCompactRows parses back to the same enum
 * value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using PromptCategory = Skipper.Agent.Core.OutlookPromptProfileCategory;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal static class OutlookProfileCategoryUtilities
    {
        public static OutlookProfileCategoryListResult ReadCurrentProfileCategories(Outlook.Application application)
        {
            if (application == null)
            {
                throw new InvalidOperationException("Outlook is not available.");
            }

            Outlook.Categories categories = null;
            try
            {
                // SafeGet turns a failing Session into null, so the loop below runs zero times and
                // an empty list is returned instead of an exception.
                categories = SafeGet(() => application.Session?.Categories);
                var result = new OutlookProfileCategoryListResult
                {
                    ProfileName = SafeGet(() => application.Session?.CurrentProfileName)
                };

                // A null collection or a failed Count read both count as zero.
                var categoryCount = SafeGet(() => categories?.Count) ?? 0;
                // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (var index = 1; index <= categoryCount; index++)
                {
                    Outlook.Category category = null;
                    try
                    {
                        category = SafeGet(() => categories[index]);
                        var name = NormalizeText(SafeGet(() => category?.Name));
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }

                        result.Categories.Add(new PromptCategory
                        {
                            Name = name,
                            Color = FormatCategoryColor(SafeGet(() => category.Color)),
                            ShortcutKey = FormatShortcutKey(SafeGet(() => category.ShortcutKey))
                        });
                    }
                    finally
                    {
                        // This runs on the continue path too, so nameless categories are still
                        // released.
                        ReleaseComObject(category);
                    }
                }

                // The sort is ordinal and ignores case, and it tolerates null entries or names.
                result.Categories.Sort((left, right) => string.Compare(left?.Name, right?.Name, StringComparison.OrdinalIgnoreCase));
                return result;
            }
            finally
            {
                // The collection is released only after the loop, because every item was fetched
                // through it.
                ReleaseComObject(categories);
            }
        }

        public static OutlookProfileCategoryMutationResult EnsureCurrentProfileCategory(
            Outlook.Application application,
            string categoryName,
            string color,
            string shortcutKey)
        {
            if (application == null)
            {
                throw new InvalidOperationException("Outlook is not available.");
            }

            var normalizedName = NormalizeText(categoryName);
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                throw new InvalidOperationException("A non-empty category name is required.");
            }

            Outlook.Categories categories = null;
            try
            {
                // Unlike the listing path, this read is not wrapped in SafeGet, so a failing
                // Session throws to the caller.
                categories = application.Session?.Categories;
                if (categories == null)
                {
                    throw new InvalidOperationException("The current Outlook profile categories are not available.");
                }

                // The match ignores case after trimming. A request for " urgent " therefore finds
                // an existing "Urgent" and returns Created = false. In that case the reported
                // category keeps the existing name, color and shortcut, and the requested color
                // and shortcut are ignored.
                var existing = TryFindCategory(categories, normalizedName);
                if (existing != null)
                {
                    try
                    {
                        return new OutlookProfileCategoryMutationResult
                        {
                            Created = false,
                            Category = CreatePromptCategory(existing, normalizedName),
                            ResultSummary = "Outlook category '" + normalizedName + "' already exists in the current profile."
                        };
                    }
                    finally
                    {
                        ReleaseComObject(existing);
                    }
                }

                Outlook.Category created = null;
                try
                {
                    // Both parsers run before Add is called, so an unsupported color or shortcut
                    // throws without creating anything.
                    created = categories.Add(
                        normalizedName,
                        ParseCategoryColor(color),
                        ParseShortcutKey(shortcutKey));

                    return new OutlookProfileCategoryMutationResult
                    {
                        Created = true,
                        Category = CreatePromptCategory(created, normalizedName),
                        ResultSummary = "Created Outlook category '" + normalizedName + "' in the current profile."
                    };
                }
                finally
                {
                    // This releases the caller's reference to the new category after its values
                    // have been copied into the result.
                    ReleaseComObject(created);
                }
            }
            finally
            {
                ReleaseComObject(categories);
            }
        }

        /// <summary>
        /// The output starts with a header line; a null list gives only that header. Nameless
        /// entries are skipped, and a missing color or shortcut is written as "None". For example,
        /// Urgent with color Red and no shortcut becomes "Urgent&lt;TAB&gt;Red&lt;TAB&gt;None".
        /// TrimEnd removes the final line break.
        /// </summary>
        public static string FormatCompactRows(IReadOnlyList<PromptCategory> categories)
        {
            var builder = new StringBuilder();
            builder.AppendLine("format=name<TAB>color<TAB>shortcut");
            if (categories == null)
            {
                return builder.ToString().TrimEnd();
            }

            for (var index = 0; index < categories.Count; index++)
            {
                var category = categories[index];
                var name = NormalizeText(category?.Name);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                builder.Append(name).Append('\t')
                    .Append(NormalizeText(category.Color) ?? "None").Append('\t')
                    .Append(NormalizeText(category.ShortcutKey) ?? "None")
                    .AppendLine();
            }

            return builder.ToString().TrimEnd();
        }

        private static PromptCategory CreatePromptCategory(Outlook.Category category, string fallbackName)
        {
            // If the name cannot be read, the caller's normalized name is used. That way the
            // result always carries a name.
            return new PromptCategory
            {
                Name = NormalizeText(SafeGet(() => category?.Name)) ?? fallbackName,
                Color = FormatCategoryColor(SafeGet(() => category.Color)),
                ShortcutKey = FormatShortcutKey(SafeGet(() => category.ShortcutKey))
            };
        }

        /// <summary>
        /// Scans the collection in order and returns the first match, ignoring case. The caller
        /// owns the returned COM object and must release it.
        /// </summary>
        private static Outlook.Category TryFindCategory(Outlook.Categories categories, string requestedName)
        {
            var categoryCount = SafeGet(() => categories?.Count) ?? 0;
            for (var index = 1; index <= categoryCount; index++)
            {
                Outlook.Category category = null;
                try
                {
                    category = SafeGet(() => categories[index]);
                    var existingName = NormalizeText(SafeGet(() => category?.Name));
                    if (string.Equals(existingName, requestedName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Ownership moves to the caller: setting category to null stops the
                        // finally block from releasing the object being returned.
                        var matched = category;
                        category = null;
                        return matched;
                    }
                }
                finally
                {
                    ReleaseComObject(category);
                }
            }

            return null;
        }

        /// <summary>
        /// A blank input defaults to Red. Otherwise the input matches an enum value if it equals
        /// either the full enum name or the name without its prefix, ignoring case and after
        /// dropping _, -, + and spaces. For example, "red" matches olCategoryColorRed through its
        /// short form "Red". An input that matches nothing throws.
        /// </summary>
        private static Outlook.OlCategoryColor ParseCategoryColor(string rawValue)
        {
            var normalized = NormalizeText(rawValue);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return Outlook.OlCategoryColor.olCategoryColorRed;
            }

            foreach (Outlook.OlCategoryColor value in Enum.GetValues(typeof(Outlook.OlCategoryColor)))
            {
                var enumName = Enum.GetName(typeof(Outlook.OlCategoryColor), value);
                if (string.Equals(NormalizeEnumToken(enumName), NormalizeEnumToken(normalized), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(NormalizeEnumToken(ToPromptColorName(enumName)), NormalizeEnumToken(normalized), StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }

            throw new InvalidOperationException("Unsupported Outlook category color: " + normalized);
        }

        /// <summary>
        /// A blank input means no shortcut. "Ctrl+F2" becomes "CtrlF2" for comparison, and that
        /// matches the short form of olCategoryShortcutKeyCtrlF2, which ToPromptShortcutName
        /// renders as "Ctrl+F2".
        /// </summary>
        private static Outlook.OlCategoryShortcutKey ParseShortcutKey(string rawValue)
        {
            var normalized = NormalizeText(rawValue);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return Outlook.OlCategoryShortcutKey.olCategoryShortcutKeyNone;
            }

            foreach (Outlook.OlCategoryShortcutKey value in Enum.GetValues(typeof(Outlook.OlCategoryShortcutKey)))
            {
                var enumName = Enum.GetName(typeof(Outlook.OlCategoryShortcutKey), value);
                if (string.Equals(NormalizeEnumToken(enumName), NormalizeEnumToken(normalized), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(NormalizeEnumToken(ToPromptShortcutName(enumName)), NormalizeEnumToken(normalized), StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }

            throw new InvalidOperationException("Unsupported Outlook category shortcut key: " + normalized);
        }

        private static string FormatCategoryColor(Outlook.OlCategoryColor color)
        {
            // Enum.GetName returns null for a value that has no name, and that case is shown as
            // "None".
            return ToPromptColorName(Enum.GetName(typeof(Outlook.OlCategoryColor), color)) ?? "None";
        }

        private static string FormatShortcutKey(Outlook.OlCategoryShortcutKey shortcutKey)
        {
            return ToPromptShortcutName(Enum.GetName(typeof(Outlook.OlCategoryShortcutKey), shortcutKey)) ?? "None";
        }

        private static string ToPromptColorName(string enumName)
        {
            var normalized = NormalizeText(enumName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            // A name without the prefix is passed through unchanged rather than cut.
            if (!normalized.StartsWith("olCategoryColor", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            return normalized.Substring("olCategoryColor".Length);
        }

        private static string ToPromptShortcutName(string enumName)
        {
            var normalized = NormalizeText(enumName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            if (!normalized.StartsWith("olCategoryShortcutKey", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            var suffix = normalized.Substring("olCategoryShortcutKey".Length);
            if (string.Equals(suffix, "None", StringComparison.OrdinalIgnoreCase))
            {
                return "None";
            }

            // Turns a suffix such as "CtrlF7" into "Ctrl+F7", the form shown to users.
            // ParseShortcutKey accepts that form back.
            if (suffix.StartsWith("CtrlF", StringComparison.OrdinalIgnoreCase))
            {
                return "Ctrl+F" + suffix.Substring("CtrlF".Length);
            }

            return suffix;
        }

        /// <summary>
        /// Removes separator characters so that "Ctrl+F7", "ctrl-f7" and "CtrlF7" compare as equal.
        /// </summary>
        private static string NormalizeEnumToken(string value)
        {
            var normalized = NormalizeText(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            return normalized
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace("+", string.Empty)
                .Replace(" ", string.Empty);
        }

        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Swallows any exception from a COM getter and returns default(T): null for references and
        /// nullable types, and the zero value for enums.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter == null ? default(T) : getter();
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Marshal.ReleaseComObject lowers the runtime wrapper's reference count. Objects that are
        /// not COM objects are skipped, and release errors are ignored so that cleanup in finally
        /// blocks never throws.
        /// </summary>
        private static void ReleaseComObject(object target)
        {
            if (target != null && Marshal.IsComObject(target))
            {
                try
                {
                    Marshal.ReleaseComObject(target);
                }
                catch
                {
                }
            }
        }
    }

    internal sealed class OutlookProfileCategoryListResult
    {
        public string ProfileName { get; set; }

        /// <summary>
        /// This property is read-only and set up when the object is created, so it is never null.
        /// Callers add to it rather than replace it.
        /// </summary>
        public List<PromptCategory> Categories { get; } = new List<PromptCategory>();
    }

    internal sealed class OutlookProfileCategoryMutationResult
    {
        public bool Created { get; set; }

        public PromptCategory Category { get; set; }

        public string ResultSummary { get; set; }
    }
}
