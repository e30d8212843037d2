/*
 * Turns a language tag, culture name or numeric LCID into one of the codes in SupportedLocales, or
 * null when none fits. ResolvePreferredLocale tries the Office tag, then the Windows tag, then
 * falls back to "en", so it never returns null. NormalizeCandidate maps regional variants onto
 * their base language and keeps the Spanish, Portuguese and Chinese variants that have their own
 * entries. Any other tag is tried by its first two letters.
 */
using System;

namespace Skipper.Agent.Localization
{
    public static class LanguageResolver
    {
        /// <summary>
        /// The Windows tag is used only when the Office tag is empty or unsupported. For example
        /// ("ja-JP", "de-DE") gives "ja", while ("xx", "de-DE") gives "de".
        /// </summary>
        public static string ResolvePreferredLocale(string officeLanguageTag, string windowsLanguageTag)
        {
            var normalizedOfficeLanguageTag = NormalizeCandidate(officeLanguageTag);
            if (normalizedOfficeLanguageTag != null)
            {
                return normalizedOfficeLanguageTag;
            }

            var normalizedWindowsLanguageTag = NormalizeCandidate(windowsLanguageTag);
            if (normalizedWindowsLanguageTag != null)
            {
                return normalizedWindowsLanguageTag;
            }

            return "en";
        }

        public static string NormalizeCandidate(string languageTag)
        {
            if (string.IsNullOrWhiteSpace(languageTag))
            {
                return null;
            }

            var trimmed = languageTag.Trim();
            // An all-digit tag is read as an LCID and replaced by its culture name before
            // matching. An LCID the runtime doesn't know throws ArgumentException, which becomes
            // null so the caller can try its next candidate.
            if (int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var numericLcid))
            {
                try
                {
                    trimmed = System.Globalization.CultureInfo.GetCultureInfo(numericLcid).Name;
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }

            // "en_US", "EN-us" and "en-US" all become "en-us", so underscore and case variants hit
            // the same cases.
            var lowered = trimmed.Replace('_', '-').Trim().ToLowerInvariant();
            switch (lowered)
            {
                case "de":
                case "de-de":
                    return "de";
                case "en":
                case "en-us":
                case "en-gb":
                    return "en";
                case "es":
                    return "es";
                case "es-es":
                    return "es-es";
                case "fr":
                case "fr-fr":
                    return "fr";
                case "it":
                case "it-it":
                    return "it";
                case "ja":
                case "ja-jp":
                    return "ja";
                case "nl":
                case "nl-nl":
                    return "nl";
                case "pl":
                case "pl-pl":
                    return "pl";
                case "pt":
                case "pt-pt":
                    return "pt";
                case "pt-br":
                    return "pt-br";
                case "ru":
                case "ru-ru":
                    return "ru";
                case "th":
                case "th-th":
                    return "th";
                case "zh-cht":
                    return "zh-CHT";
                case "zh-cn":
                    return "zh-CN";
                case "zh-tw":
                    return "zh-TW";
                default:
                    if (lowered.StartsWith("es-", StringComparison.Ordinal))
                    {
                        return lowered == "es-es" ? "es-es" : "es";
                    }

                    if (lowered.StartsWith("pt-", StringComparison.Ordinal))
                    {
                        return lowered == "pt-br" ? "pt-br" : "pt";
                    }

                    // Chinese tags are sorted by script or region: any "hant" form, "zh-hk" and
                    // "zh-mo" become "zh-CHT", while "hans" forms, "zh-chs", "zh-sg" and bare "zh"
                    // become "zh-CN". Any other "zh-" tag falls through to the two-letter check,
                    // where "zh" is not supported, so it yields null.
                    if (lowered.StartsWith("zh-", StringComparison.Ordinal) || lowered == "zh")
                    {
                        if (lowered.Contains("hant") || lowered == "zh-hk" || lowered == "zh-mo")
                        {
                            return "zh-CHT";
                        }

                        if (lowered == "zh-tw")
                        {
                            return "zh-TW";
                        }

                        if (lowered.Contains("hans") || lowered == "zh-chs" || lowered == "zh-cn" || lowered == "zh-sg" || lowered == "zh")
                        {
                            return "zh-CN";
                        }
                    }

                    // Any other tag is cut to its first two letters, so "en-AU" gives "en" and
                    // "de-CH" gives "de". The support check ignores case and every two-letter
                    // entry is lowercase, so the returned code is lowercase.
                    var languageCode = lowered.Length >= 2 ? lowered.Substring(0, 2) : lowered;

                    return SupportedLocales.Contains(languageCode) ? languageCode : null;
            }
        }
    }
}
