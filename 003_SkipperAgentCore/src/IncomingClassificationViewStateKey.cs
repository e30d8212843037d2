/*
 * Builds a fixed-length property name that marks one folder-and-view pair as done. The folder is
 * identified by its entry id, or by its path when the id is blank. The folder and view values are
 * trimmed, upper-cased and SHA-256 hashed, so keys are case-insensitive and always the same
 * length. Null is returned when either part is missing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Skipper.Agent.Core
{
    public static class IncomingClassificationViewStateKey
    {
        private const string CompletionPropertyPrefix = "workflow.incoming_categorize.current_folder_view.categories_column_ensured";

        public static string BuildCompletionPropertyName(string folderEntryId, string folderPath, string viewIdentity)
        {
            string normalizedFolder = Normalize(folderEntryId);
            if (string.IsNullOrWhiteSpace(normalizedFolder))
            {
                // Falls back to the path only when the entry id is null or whitespace, so the same
                // folder can produce different keys depending on which identifier the caller had.
                normalizedFolder = Normalize(folderPath);
            }

            string normalizedView = Normalize(viewIdentity);
            if (string.IsNullOrWhiteSpace(normalizedFolder) || string.IsNullOrWhiteSpace(normalizedView))
            {
                // Callers get null rather than a partial key when no usable folder or view
                // identity exists.
                return null;
            }

            // Upper-casing makes " abc " with "v1" and "ABC" with "V1" hash alike: both become
            // "ABC|V1". The bar keeps the folder and view parts apart in the hashed text.
            string payload = normalizedFolder.ToUpperInvariant() + "|" + normalizedView.ToUpperInvariant();
            return CompletionPropertyPrefix + "." + ComputeSha256Hex(payload);
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static string ComputeSha256Hex(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(bytes);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int index = 0; index < hash.Length; index++)
                {
                    // Each byte becomes two lowercase hex digits, so the suffix is always 64
                    // characters.
                    builder.Append(hash[index].ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
