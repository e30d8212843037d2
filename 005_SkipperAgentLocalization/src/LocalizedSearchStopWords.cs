/*
 * Builds sets of common function words for a locale: English words are always included, and a
 * second language list is added when the normalized locale has one. Because the locale goes
 * through LanguageResolver, "de-AT" picks up the German list, while unknown or empty tags get
 * English alone. Each call returns a new set, so callers can change it without touching the shared
 * static lists. Matching is ordinal and case-sensitive and every listed word is lowercase, so
 * tokens must be lowercased to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skipper.Agent.Localization
{
    public static class LocalizedSearchStopWords
    {
        /// <summary>
        /// Does nothing when either argument is null. This is how a locale without its own list,
        /// where ResolveLanguageWords returns null, leaves the English set unchanged.
        /// </summary>
        private static void AddRange(HashSet<string> target, IEnumerable<string> values)
        {
            if (target == null || values == null)
            {
                return;
            }

            foreach (var value in values)
            {
                target.Add(value);
            }
        }

        /// <summary>
        /// Part of every result; the other lists are added on top of it.
        /// </summary>
        private static readonly HashSet<string> EnglishWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "a", "an", "and", "are", "as", "at", "be", "by", "can", "does", "do", "did", "for", "from", "has", "have",
            "here", "if", "in", "is", "it", "not", "of", "on", "or", "that", "the", "this", "to", "was", "we", "were", "what",
            "whatever", "when", "where", "which", "with"
        };

        /// <summary>
        /// Ordinal comparison treats "für" and "fuer" as different words, so both spellings are
        /// listed. The same holds for pairs such as "más"/"mas" and "être"/"etre" in other lists.
        /// </summary>
        private static readonly HashSet<string> GermanWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "aber", "als", "also", "am", "an", "auf", "auch", "bei", "bin", "bis", "da", "dass", "der", "dem", "den",
            "des", "die", "diese", "dieser", "dieses", "ein", "einen", "einer", "eines", "eine", "es", "fuer", "für",
            "hat", "haben", "hier", "ich", "ist", "kann", "mit", "mehr", "nicht", "noch", "oder", "sein", "schon",
            "sich", "sind", "so", "und", "von", "war", "wie", "wenn", "werden", "wird", "wir", "zu"
        };

        private static readonly HashSet<string> SpanishWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "algo", "al", "con", "cada", "como", "del", "donde", "ella", "ellas", "ellos", "era", "eres", "es", "esta", "está", "están",
            "estamos", "este", "esto", "hay", "las", "los", "mas", "más", "muy", "no", "nos", "para", "pero", "por", "que", "qué", "se", "sin", "sobre",
            "son", "su", "sus", "todo", "todos", "una", "unas", "unos", "usted", "ustedes"
        };

        private static readonly HashSet<string> FrenchWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "alors", "aussi", "aux", "avec", "ce", "ces", "cette", "comme", "dans", "des", "du", "dont", "elle", "elles",
            "est", "être", "etre", "ici", "ils", "les", "leur", "leurs", "mais", "nous", "pas", "pour", "sans", "sur",
            "quand", "que", "qui", "tout", "tous", "une", "vous"
        };

        private static readonly HashSet<string> ItalianWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "alla", "allo", "anche", "che", "con", "come", "dei", "degli", "del", "della", "delle", "di", "era", "gli",
            "ha", "hanno", "il", "lo", "ma", "mai", "mi", "nel", "nella", "non", "per", "poi", "quando", "questo", "questa",
            "si", "sono", "sul", "sulla", "tra", "una"
        };

        private static readonly HashSet<string> DutchWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "aan", "als", "bij", "dat", "de", "deze", "die", "dit", "een", "en", "er", "geen", "haar", "had", "heb",
            "hebben", "heeft", "het", "hier", "hij", "hun", "iets", "ik", "jij", "kan", "maar", "met", "naar", "niet",
            "nog", "om", "ons", "op", "over", "te", "u", "van", "voor", "was", "wat", "we", "wel", "wij", "worden",
            "wordt", "ze", "zij", "zijn", "zo"
        };

        /// <summary>
        /// Words are listed both with "ё" and with "е", as in "её" and "ее", since ordinal matching
        /// does not treat them as equal.
        /// </summary>
        private static readonly HashSet<string> RussianWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "а", "без", "бы", "был", "была", "были", "было", "быть", "в", "во", "вы", "где", "для", "до", "его", "ее", "её",
            "если", "есть", "еще", "ещё", "же", "за", "здесь", "и", "из", "или", "им", "их", "к", "как", "когда", "ко",
            "кто", "который", "которая", "которые", "которое", "ли", "меня", "мне", "мы", "на", "над", "надо", "наш", "не",
            "него", "нее", "неё", "нет", "но", "о", "об", "он", "она", "они", "оно", "от", "очень", "по", "под", "при", "про",
            "с", "со", "так", "там", "то", "тоже", "тут", "у", "уже", "чем", "что", "чтобы", "это", "этот", "эта", "эти", "я"
        };

        private static readonly HashSet<string> PortugueseWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "algo", "aos", "até", "com", "como", "das", "dos", "ela", "elas", "ele", "eles", "era", "esta", "este", "isto",
            "mas", "muito", "não", "nos", "para", "pela", "pelo", "por", "que", "sem", "são", "sobre", "sua", "suas",
            "todo", "todos", "uma", "você", "vocês"
        };

        private static readonly HashSet<string> PolishWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "ale", "albo", "bez", "być", "czy", "dla", "do", "gdy", "gdzie", "ich", "jak", "jako", "jest", "już",
            "lub", "ma", "mam", "mamy", "może", "na", "nad", "nas", "nie", "oraz", "pod", "po", "przez", "przy", "się",
            "tak", "tego", "ten", "to", "tym", "więc", "w", "we", "z", "za", "że"
        };

        public static HashSet<string> CreateForLocale(string locale)
        {
            // Copies the English words into a fresh set with the same ordinal comparer, rather
            // than handing out EnglishWords itself.
            var result = new HashSet<string>(EnglishWords, StringComparer.Ordinal);
            var normalizedLocale = LanguageResolver.NormalizeCandidate(locale) ?? "en";
            // For "en" the set is already complete, so the lookup is skipped. For "es-MX" the
            // normalized "es" adds the Spanish list on top of the English words.
            if (!string.Equals(normalizedLocale, "en", StringComparison.Ordinal))
            {
                AddRange(result, ResolveLanguageWords(normalizedLocale));
            }

            return result;
        }

        public static HashSet<string> CreateForCurrentCulture()
        {
            // The invariant culture's empty name normalizes to null, so it yields English words
            // only.
            return CreateForLocale(System.Globalization.CultureInfo.CurrentUICulture.Name);
        }

        private static HashSet<string> ResolveLanguageWords(string locale)
        {
            // Expects an already-normalized code, so exact ordinal cases suffice. "es-es" shares
            // the Spanish list and "pt-br" the Portuguese one.
            switch (locale)
            {
                case "de":
                    return GermanWords;
                case "es":
                case "es-es":
                    return SpanishWords;
                case "fr":
                    return FrenchWords;
                case "it":
                    return ItalianWords;
                case "nl":
                    return DutchWords;
                case "pl":
                    return PolishWords;
                case "pt":
                case "pt-br":
                    return PortugueseWords;
                case "ru":
                    return RussianWords;
                // Supported locales without a list here, such as "ja", "th" and the Chinese codes,
                // get English words only.
                default:
                    return null;
            }
        }
    }
}
