/*
 * Holds the fixed set of locale codes the localization code accepts, compared without regard to
 * case, so "ZH-cn" and "zh-CN" count as one locale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skipper.Agent.Localization
{
    public static class SupportedLocales
    {
        private static readonly HashSet<string> Supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "de",
            "en",
            "es",
            "es-es",
            "fr",
            "it",
            "ja",
            "nl",
            "pl",
            "pt",
            "pt-br",
            "ru",
            "th",
            "zh-CHT",
            "zh-CN",
            "zh-TW"
        };

        public static IReadOnlyCollection<string> All
        {
            get { return Supported; }
        }

        public static bool Contains(string locale)
        {
            // Null or whitespace input returns false before the set is consulted.
            return !string.IsNullOrWhiteSpace(locale) && Supported.Contains(locale);
        }
    }
}
