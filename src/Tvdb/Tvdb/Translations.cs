/*
 * Picks a name or overview translation by language from TheTVDB's translation lists. Languages are
 * compared ignoring case and tried in array order, and within one language the first matching
 * entry in list order wins. Name lookups skip entries flagged as aliases. LocalizedStringSet
 * applies the same array-order lookup to a case-insensitive dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tvdb
{
    public class Translation
    {
        public string language { get; set; }
        public string name { get; set; }
        public string overview { get; set; }
        public bool isPrimary { get; set; }
        public bool isAlias { get; set; }
    }

    public class Translations
    {
        /// <summary>
        /// Both lists start empty, so an answer without them makes lookups return null instead of
        /// throwing.
        /// </summary>
        public List<Translation> nameTranslations { get; set; } = new List<Translation>();
        public List<Translation> overviewTranslations { get; set; } = new List<Translation>();

        public Translation GetNameTranslation(string[] tvdbLanguages, bool includeFallbackTranslations)
        {
            return GetTranslation(nameTranslations.Where(i => !i.isAlias), tvdbLanguages, includeFallbackTranslations);
        }

        public Translation GetOverviewTranslation(string[] tvdbLanguages, bool includeFallbackTranslations)
        {
            return GetTranslation(overviewTranslations, tvdbLanguages, includeFallbackTranslations);
        }

        // The first language is the lookup's own, the rest are fallbacks.
        private static Translation GetTranslation(IEnumerable<Translation> translations, string[] tvdbLanguages, bool includeFallbackTranslations)
        {
            // With fallbacks off only the first language is tried: for ["deu", "eng"] an entry in
            // "eng" is found only when includeFallbackTranslations is true. An empty language
            // array gives null either way.
            foreach (var language in tvdbLanguages.Take(includeFallbackTranslations ? tvdbLanguages.Length : 1))
            {
                var translation = translations.FirstOrDefault(i => string.Equals(i.language, language, StringComparison.OrdinalIgnoreCase));
                if (translation != null)
                {
                    return translation;
                }
            }

            return null;
        }
    }

    public class LocalizedStringSet : Dictionary<string, string>
    {
        public LocalizedStringSet() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// The first language in array order that is a key wins; a value stored under "ENG" is
        /// found for "eng", and null comes back when no language is present.
        /// </summary>
        public string GetValue(string[] tvdbLanguages)
        {
            foreach (var language in tvdbLanguages)
            {
                if (TryGetValue(language, out var value))
                {
                    return value;
                }
            }

            return null;
        }
    }
}
