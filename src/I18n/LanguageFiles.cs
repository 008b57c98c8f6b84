using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ClanWars.I18n
{
    /// <summary>The file-name rules for translation files.</summary>
    public static class LanguageFiles
    {
        /// <summary>The game's language names and the culture codes they stand for.</summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Chinese", "zh-CN"}, {"Chinese_Trad", "zh-TW"}, {"Czech", "cs"}, {"Danish", "da"}, {"Dutch", "nl"}, {"English", "en"},
            {"Finnish", "fi"}, {"French", "fr"}, {"German", "de"}, {"Greek", "el"}, {"Hungarian", "hu"}, {"Italian", "it"}, {"Japanese", "ja"},
            {"Korean", "ko"}, {"Norwegian", "nb"}, {"Polish", "pl"}, {"Portuguese_European", "pt-PT"}, {"Portuguese_Brazilian", "pt-BR"},
            {"Russian", "ru"}, {"Slovak", "sk"}, {"Spanish", "es"}, {"Swedish", "sv"}, {"Turkish", "tr"}, {"Ukrainian", "uk"}, {"Romanian", "ro"},
            {"Thai", "th"}, {"Indonesian", "id"}, {"Vietnamese", "vi"}, {"Bulgarian", "bg"}, {"Macedonian", "mk"}, {"Icelandic", "is"},
            {"Lithuanian", "lt"}, {"Hindi", "hi"}, {"Abenaki", "abe"}, {"Croatian", "hr"}, {"Georgian", "ka"}, {"Serbian", "sr"}, {"Latvian", "lv"},
            {"Arabic", "ar"}
        };

        /// <summary>A few languages also answer to the name they are printed under in their own alphabet.</summary>
        private static readonly Dictionary<string, string> OwnNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Français", "French"}, {"Francais", "French"}, {"Polski", "Polish"}, {"Русский", "Russian"}, {"Türkçe", "Turkish"}, {"Turkce", "Turkish"}
        };

        // A real language name is nowhere near this long.
        private const int MaxLanguageNameLength = 64;

        /// <summary>Every file name that can answer for a language, in the order they are tried.</summary>
        public static IReadOnlyList<string> Candidates(string gameLanguage)
        {
            // The name is cleaned first, so a blank or path-like name is looked up as English.
            string canonical = Normalize(gameLanguage);
            // The exact spelling is tried first, then lower case, then the culture code. For
            // "German" that is German.json, german.json, de.json.
            var candidates = new List<string> { canonical + ".json", canonical.ToLowerInvariant() + ".json" };
            if (Aliases.TryGetValue(canonical, out string alias)) candidates.Add(alias + ".json");
            // Distinct removes a repeat when the name is already lower case, as with "en" handed
            // in as a name.
            return candidates.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// This gives the culture for formatting numbers and dates. An unknown name, or a code the
        /// runtime lacks, falls back to the invariant culture.
        /// </summary>
        public static CultureInfo Culture(string gameLanguage)
        {
            if (Aliases.TryGetValue(Normalize(gameLanguage), out string culture))
            {
                // GetCultureInfo throws for a code the platform does not have, so that case drops
                // through to invariant.
                try { return CultureInfo.GetCultureInfo(culture); }
                catch (CultureNotFoundException) { }
            }
            return CultureInfo.InvariantCulture;
        }

        /// <summary>The game's own name for the language, whatever form it was handed in.</summary>
        /// <remarks>
        /// A name that is neither the game's, nor a culture code, nor one of the language names it prints itself in is returned as it was given.
        /// </remarks>
        public static string Canonical(string gameLanguage)
        {
            string name = Normalize(gameLanguage);
            // This returns the dictionary's own spelling, so "german" comes back as "German".
            foreach (string known in Aliases.Keys) if (string.Equals(known, name, StringComparison.OrdinalIgnoreCase)) return known;
            // A culture code maps back to its game name: "pt-BR" gives "Portuguese_Brazilian".
            foreach (var alias in Aliases) if (string.Equals(alias.Value, name, StringComparison.OrdinalIgnoreCase)) return alias.Key;
            // OwnNames maps a native spelling to a game name: "Polski" gives "Polish".
            return OwnNames.TryGetValue(name, out string ownName) ? ownName : name;
        }

        public static string Normalize(string gameLanguage)
        {
            // A null, empty or blank name means English.
            string name = string.IsNullOrWhiteSpace(gameLanguage) ? "English" : gameLanguage.Trim();
            // Anything that could leave the translation folder or be an invalid file name is
            // replaced by English. That covers over-long names, "." and "..", separators, rooted
            // paths and bad characters. The result is always usable as a single file name.
            return name.Length > MaxLanguageNameLength || name == "." || name == ".." || name.IndexOf('/') >= 0
                    || name.IndexOf('\\') >= 0 || Path.IsPathRooted(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                ? "English" : name;
        }

        /// <summary>The first of <paramref name="directories"/> holding a translation of this language.</summary>
        public static string FindExisting(string gameLanguage, IEnumerable<string> directories)
        {
            // A null list means no directories. Blank entries are skipped.
            foreach (string directory in directories ?? Enumerable.Empty<string>()) if (!string.IsNullOrWhiteSpace(directory))
                foreach (string candidate in Candidates(gameLanguage))
                {
                    // Directories are tried in the order given, and within each one every
                    // candidate, so an earlier directory always wins.
                    string path = Path.Combine(directory, candidate);
                    if (File.Exists(path)) return path;
                }
            // Null means no directory held any candidate.
            return null;
        }
    }
}
