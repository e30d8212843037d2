using System;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Represents a parsed text-extraction source path.
    ///
    /// Architecture:
    /// - This plain path record lives in the portable Core runtime so the tray app and future
    ///   native macOS host can agree on how text-extraction paths are interpreted.
    /// - It stays independent from UI concerns and from one concrete extractor backend.
    ///
    /// Program Flow:
    /// - The parser stores the original requested path, the outer file path, and an optional ZIP entry path.
    /// - Higher-level calculator and extraction helpers reuse this structure instead of
    ///   re-parsing path strings independently.
    /// </summary>
    public sealed class TextExtractionRequestPath
    {
        public string RequestedPath { get; set; }

        public string OuterPath { get; set; }

        public string ArchiveEntryPath { get; set; }

        public bool HasArchiveEntryPath
        {
            get
            {
                return !string.IsNullOrWhiteSpace(ArchiveEntryPath);
            }
        }
    }

    /// <summary>
    /// Centralizes text-extraction path parsing and light validation.
    ///
    /// Architecture:
    /// - This static parser sits in Core so text-extraction path semantics are defined once
    ///   for all current and future Skipper hosts.
    /// - It does not perform extraction work; it only interprets user-entered or test-entered path text.
    ///
    /// Program Flow:
    /// - Callers pass a possibly nested archive path such as Old.zip/folder/file.txt.
    /// - The parser splits that into outer-file and inner-entry pieces and normalizes the inner path.
    /// - Higher-level services use the result when building calculator requests or extraction calls.
    /// </summary>
    public static class TextExtractionRequestPathParser
    {
        /// <summary>
        /// The trailing slash means a bare "Old.zip" with no inner path is not treated as an
        /// archive path. Only forward slashes match here.
        /// </summary>
        private const string ZipWithInnerMarker = ".zip/";

        public static bool TryParse(string requestedPath, out TextExtractionRequestPath parsedPath, out string validationMessage)
        {
            parsedPath = null;
            validationMessage = null;

            if (string.IsNullOrWhiteSpace(requestedPath))
            {
                validationMessage = "A path is required.";
                return false;
            }

            string normalizedRequestedPath = requestedPath.Trim();
            // The first match wins, so "a.zip/b.zip/c.txt" gives outer "a.zip" and entry
            // "b.zip/c.txt". Matching ignores case, so ".ZIP/" splits too.
            int zipMarkerIndex = normalizedRequestedPath.IndexOf(ZipWithInnerMarker, StringComparison.OrdinalIgnoreCase);
            if (zipMarkerIndex < 0)
            {
                parsedPath = new TextExtractionRequestPath
                {
                    RequestedPath = normalizedRequestedPath,
                    OuterPath = normalizedRequestedPath
                };
                return true;
            }

            // The 4 keeps ".zip" on the outer path and drops the slash; for
            // "Old.zip/folder/file.txt" at index 3 this gives "Old.zip".
            string outerPath = normalizedRequestedPath.Substring(0, zipMarkerIndex + 4).Trim();
            string archiveEntryPath = normalizedRequestedPath.Substring(zipMarkerIndex + ZipWithInnerMarker.Length).Trim();
            // Because ".zip" is always kept, this check fails only if the outer path is blank, so
            // "/.zip/x" or ".zip/x" still pass with outer "/.zip" or ".zip".
            if (string.IsNullOrWhiteSpace(outerPath))
            {
                validationMessage = "The ZIP path is missing the archive name before the inner entry path.";
                return false;
            }

            // Normalizing before the emptiness check rejects entries such as "Old.zip//" that are
            // only slashes.
            archiveEntryPath = NormalizeArchiveEntryPath(archiveEntryPath);
            if (string.IsNullOrWhiteSpace(archiveEntryPath))
            {
                validationMessage = "The ZIP path is missing the inner entry path after the archive name.";
                return false;
            }

            parsedPath = new TextExtractionRequestPath
            {
                RequestedPath = normalizedRequestedPath,
                OuterPath = outerPath,
                ArchiveEntryPath = archiveEntryPath
            };
            return true;
        }

        /// <summary>
        /// Returns null for blank input; otherwise gives forward slashes with no leading slash,
        /// e.g. " \\folder\\file.txt " becomes "folder/file.txt".
        /// </summary>
        public static string NormalizeArchiveEntryPath(string archiveEntryPath)
        {
            if (string.IsNullOrWhiteSpace(archiveEntryPath))
            {
                return null;
            }

            string normalizedPath = archiveEntryPath.Trim().Replace('\\', '/');
            while (normalizedPath.StartsWith("/", StringComparison.Ordinal))
            {
                normalizedPath = normalizedPath.Substring(1);
            }

            // Trims again because removing leading slashes can expose whitespace, e.g. "/ x"
            // becomes "x".
            return normalizedPath.Trim();
        }
    }
}
