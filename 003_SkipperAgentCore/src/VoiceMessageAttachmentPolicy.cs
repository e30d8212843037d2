/*
 * Decides whether a captured voice recording can be offered as an attachment, checks that a
 * request refers to the current capture, and names the attachment file. The file name joins a
 * sanitized prefix, a UTC timestamp and an extension chosen from the MIME type; every method is
 * static and depends only on its arguments.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Skipper.Agent.Core
{
    public static class VoiceMessageAttachmentPolicy
    {
        private const string DefaultFileNamePrefix = "voice-message";

        /// <summary>
        /// Requires a result with at least one audio byte; null or empty audio means there is
        /// nothing to attach.
        /// </summary>
        public static bool CanOffer(VoiceCaptureResult captureResult)
        {
            return captureResult != null
                && captureResult.AudioBytes != null
                && captureResult.AudioBytes.Length > 0;
        }

        /// <summary>
        /// A blank current token never matches, even against a blank request; the comparison is
        /// ordinal, so case matters.
        /// </summary>
        public static bool MatchesCaptureToken(string currentCaptureToken, string requestedCaptureToken)
        {
            return !string.IsNullOrWhiteSpace(currentCaptureToken)
                && string.Equals(currentCaptureToken, requestedCaptureToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// Example: prefix "Team call" and MIME "audio/MPEG" give "Team-call-" plus a
        /// yyyyMMdd-HHmmss timestamp plus ".mp3". ToUniversalTime leaves Utc values unchanged and
        /// treats Unspecified ones as local.
        /// </summary>
        public static string BuildFileName(DateTime utcNow, string mimeType, string fileNamePrefix)
        {
            string normalizedPrefix = NormalizeFileNamePrefix(fileNamePrefix);
            string timestamp = utcNow.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            return normalizedPrefix + "-" + timestamp + GetFileExtension(mimeType);
        }

        /// <summary>
        /// Example: " my: note. " trims to "my: note.", the colon becomes a dash, the following
        /// space is absorbed, and the trailing dot is cut, giving "my-note".
        /// </summary>
        public static string NormalizeFileNamePrefix(string fileNamePrefix)
        {
            string prefix = string.IsNullOrWhiteSpace(fileNamePrefix)
                ? DefaultFileNamePrefix
                : fileNamePrefix.Trim();

            StringBuilder builder = new StringBuilder(prefix.Length);
            bool previousWasSeparator = false;
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char character in prefix)
            {
                bool isInvalid = char.IsWhiteSpace(character)
                    || Array.IndexOf(invalidChars, character) >= 0;
                if (isInvalid)
                {
                    // Leading invalid characters are dropped, and a run of them collapses to a
                    // single dash.
                    if (builder.Length > 0 && !previousWasSeparator)
                    {
                        builder.Append('-');
                        previousWasSeparator = true;
                    }

                    continue;
                }

                builder.Append(character);
                // A literal dash also counts as a separator, so an invalid character right after
                // it adds no second dash.
                previousWasSeparator = character == '-';
            }

            while (builder.Length > 0 && (builder[builder.Length - 1] == '-' || builder[builder.Length - 1] == '.'))
            {
                builder.Length--;
            }

            // A prefix made only of invalid characters, such as "//", falls back to voice-message.
            return builder.Length == 0 ? DefaultFileNamePrefix : builder.ToString();
        }

        public static string GetFileExtension(string mimeType)
        {
            string normalizedMimeType = string.IsNullOrWhiteSpace(mimeType)
                ? string.Empty
                : mimeType.Trim().ToLowerInvariant();
            // Only the MPEG/MP3 types map to .mp3; the WAV cases and every other or missing type
            // share the default .wav, with matching done after trimming and lowercasing.
            switch (normalizedMimeType)
            {
                case "audio/mpeg":
                case "audio/mp3":
                    return ".mp3";
                case "audio/wav":
                case "audio/wave":
                case "audio/x-wav":
                default:
                    return ".wav";
            }
        }
    }
}
