/*
 * Normalizes the scope and folder-path arguments of an email search. A scope outside the five
 * known values falls back to current_folder. A scope starting with two backslashes is taken as a
 * folder path when no explicit path was given.
 */
namespace Skipper.Agent.Core
{
    /// <summary>
    /// The normalized result. FolderPath is trimmed, or null when blank.
    /// </summary>
    public sealed class SearchEmailsScopeSelection
    {
        public string Scope { get; set; }

        public string FolderPath { get; set; }
    }

    public static class SearchEmailsScopeResolver
    {
        /// <summary>
        /// Matched without regard to case by IsSentItemsFolderAlias, alongside "sent items".
        /// </summary>
        public const string SentItemsFolderAlias = "sent_items";

        public static SearchEmailsScopeSelection Resolve(string rawScope, string rawFolderPath)
        {
            string normalizedFolderPath = NormalizeFolderPath(rawFolderPath);
            string requestedScope = rawScope;

            // Handles a folder path passed in the scope slot. A scope such as \\Store\Inbox with
            // no folder path yields FolderPath \\Store\Inbox and scope current_folder. An explicit
            // folder path keeps priority, and the scope is then normalized as given.
            if (string.IsNullOrWhiteSpace(normalizedFolderPath) && LooksLikeFolderPath(rawScope))
            {
                normalizedFolderPath = NormalizeFolderPath(rawScope);
                requestedScope = null;
            }

            return new SearchEmailsScopeSelection
            {
                Scope = NormalizeScope(requestedScope),
                FolderPath = normalizedFolderPath
            };
        }

        /// <summary>
        /// Only current_folder and subfolders use a folder path. A blank or unknown scope
        /// normalizes to current_folder, so it also returns true.
        /// </summary>
        public static bool SupportsFolderPath(string scope)
        {
            string normalized = NormalizeScope(scope);
            return string.Equals(normalized, "current_folder", global::System.StringComparison.Ordinal) ||
                   string.Equals(normalized, "subfolders", global::System.StringComparison.Ordinal);
        }

        public static bool IsSentItemsFolderAlias(string folderPath)
        {
            string normalized = NormalizeFolderPath(folderPath);
            return string.Equals(normalized, SentItemsFolderAlias, global::System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "sent items", global::System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims and lowercases the scope, so " SUBFOLDERS " gives subfolders, while "everywhere"
        /// or a blank scope gives current_folder.
        /// </summary>
        public static string NormalizeScope(string scope)
        {
            string normalized = string.IsNullOrWhiteSpace(scope) ? "current_folder" : scope.Trim().ToLowerInvariant();
            if (normalized == "current_folder" ||
                normalized == "subfolders" ||
                normalized == "current_store" ||
                normalized == "all_folders" ||
                normalized == "all_outlook_items")
            {
                return normalized;
            }

            return "current_folder";
        }

        private static bool LooksLikeFolderPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.TrimStart();
            return trimmed.StartsWith("\\\\", global::System.StringComparison.Ordinal);
        }

        private static string NormalizeFolderPath(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return null;
            }

            return folderPath.Trim();
        }
    }
}
