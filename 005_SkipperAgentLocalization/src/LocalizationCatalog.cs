/*
 * Loads one embedded XML string table per supported locale and serves them by locale. The
 * constructor builds, for each locale, a merged map in which that locale's strings overlay the
 * full English table. AssertLocaleParity then rejects any locale that defines a key English lacks.
 * Lookups normalize the locale through LanguageResolver, unknown locales read English, and all key
 * and locale comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.Localization
{
    public sealed class LocalizationCatalog
    {
        /// <summary>
        /// Raw tables as read from XML, used only by the parity check; the merged tables below
        /// serve every lookup.
        /// </summary>
        private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> localeMaps;
        private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> mergedLocaleMaps;
        private readonly IReadOnlyDictionary<string, string> englishMap;

        private LocalizationCatalog(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> localeMaps)
        {
            this.localeMaps = localeMaps;
            // Requires an "en" table, since the indexer throws KeyNotFoundException without one.
            // It is set before the merge, which is given this map.
            this.englishMap = localeMaps["en"];
            this.mergedLocaleMaps = CreateMergedLocaleMaps(localeMaps, this.englishMap);
        }

        public static LocalizationCatalog CreateDefault()
        {
            var assembly = typeof(LocalizationCatalog).Assembly;
            var localeMaps = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // The locale set always includes "en", which the constructor needs.
            foreach (var locale in SupportedLocales.All.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            {
                var resourceName = "Skipper.Agent.Localization.LanguageFiles.systemstrings_" + locale + ".xml";
                localeMaps[locale] = LoadLocale(assembly, resourceName);
            }

            var result = new LocalizationCatalog(localeMaps);
            // A locale with a key absent from English makes CreateDefault throw instead of
            // returning a catalog.
            result.AssertLocaleParity();
            return result;
        }

        public IReadOnlyDictionary<string, string> GetStrings(string locale)
        {
            // A null, blank or unsupported locale resolves to "en". Codes such as "zh-CHT" match
            // the map keys regardless of case.
            var normalizedLocale = LanguageResolver.NormalizeCandidate(locale) ?? "en";
            IReadOnlyDictionary<string, string> selectedMap;
            return this.mergedLocaleMaps.TryGetValue(normalizedLocale, out selectedMap) ? selectedMap : this.englishMap;
        }

        public string GetString(string locale, string key)
        {
            string value;
            if (this.GetStrings(locale).TryGetValue(key, out value))
            {
                return value;
            }

            // Every merged map holds all English keys, so this throws only for keys absent from
            // the English table too.
            throw new KeyNotFoundException("Localization key was not found: " + key);
        }

        private static IReadOnlyDictionary<string, string> LoadLocale(Assembly assembly, string resourceName)
        {
            var document = XDocument.Parse(EmbeddedResourceTextLoader.LoadRequiredText(assembly, resourceName));
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Elements without a key attribute are skipped. A repeated key keeps its last value,
            // and the stored value is the element's text content.
            foreach (var item in document.Root.Elements("String"))
            {
                var keyAttribute = item.Attribute("key");
                if (keyAttribute == null)
                {
                    continue;
                }

                result[keyAttribute.Value] = item.Value;
            }

            return result;
        }

        private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> CreateMergedLocaleMaps(
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> localeMaps,
            IReadOnlyDictionary<string, string> englishMap)
        {
            var mergedLocaleMaps = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in localeMaps)
            {
                var mergedMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var englishPair in englishMap)
                {
                    mergedMap[englishPair.Key] = englishPair.Value;
                }

                // Locale entries are copied after the English ones so they overwrite them. A
                // locale with 3 of 10 English keys ends up with all 10, 7 of them in English.
                foreach (var localePair in pair.Value)
                {
                    mergedMap[localePair.Key] = localePair.Value;
                }

                mergedLocaleMaps[pair.Key] = mergedMap;
            }

            return mergedLocaleMaps;
        }

        private void AssertLocaleParity()
        {
            var expectedKeys = new HashSet<string>(this.englishMap.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in this.localeMaps)
            {
                var localeKeys = new HashSet<string>(pair.Value.Keys, StringComparer.OrdinalIgnoreCase);
                // Only extra keys fail the check. Keys a locale lacks are allowed, because the
                // merge fills them from English.
                localeKeys.ExceptWith(expectedKeys);
                if (localeKeys.Count > 0)
                {
                    throw new InvalidOperationException("Localization key mismatch detected for locale '" + pair.Key + "'.");
                }
            }
        }
    }
}
