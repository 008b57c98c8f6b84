namespace ClanWars.I18n
{
    /// <summary>A parameter that is translated before the sentence is put together.</summary>
    /// <remarks>
    /// Some words inside a line have to be translated themselves: a fixed phrase, a list of items, a duration or a distance.
    /// This type carries the instruction for rendering one such argument, and <see cref="Render"/> turns it into a piece of text.
    /// </remarks>
    public sealed class LocalizedArgument
    {
        // Exactly one of the renderings below is used, in this order; the factory methods are the only way to set them.
        private readonly string _literal;   // shown as it comes, for text that already is the right language
        private readonly string _key;       // a catalogue key
        private readonly string _fallback;  // the text used when the catalogue has no entry for the key
        private readonly string _prefix;    // a fixed term's prefix
        private readonly double? _seconds;  // a duration
        private readonly double? _metres;   // a distance
        private readonly bool _kilometres;  // whether such a distance may be rendered in kilometres
        private readonly bool _items;       // a list of item prefabs

        private LocalizedArgument(string literal = null, string key = null, string fallback = null, string prefix = null,
            double? seconds = null, double? metres = null, bool kilometres = true, bool items = false)
        {
            _literal = literal;
            _key = key;
            _fallback = fallback;
            _prefix = prefix;
            _seconds = seconds;
            _metres = metres;
            _kilometres = kilometres;
            _items = items;
        }

        /// <summary>Text that already is in the game's language and must not be translated again (an item's display name).</summary>
        public static LocalizedArgument Literal(string value) => new LocalizedArgument(literal: value ?? "");

        /// <summary>A catalogue key with the text behind it.</summary>
        public static LocalizedArgument Key(string key, string fallback) => new LocalizedArgument(key: key, fallback: fallback);

        /// <summary>A fixed phrase rendered with its prefix.</summary>
        public static LocalizedArgument Term(string english, string prefix) => new LocalizedArgument(literal: english, prefix: prefix);

        /// <summary>A span of seconds.</summary>
        public static LocalizedArgument Duration(double seconds) => new LocalizedArgument(seconds: seconds);

        /// <summary>A number of metres.</summary>
        public static LocalizedArgument Distance(double metres, bool kilometres = true) => new LocalizedArgument(metres: metres, kilometres: kilometres);

        /// <summary>A list of item prefabs, translated name by name.</summary>
        public static LocalizedArgument Items(string source) => new LocalizedArgument(literal: source, items: true);

        internal string Render(TranslationCatalog catalog)
        {
            // Exactly one rendering applies, and the checks run from most specific to least. Term
            // and Items also fill _literal, so those checks must come before the plain-literal
            // return or they would print untranslated.
            if (_seconds.HasValue) return catalog.Duration(_seconds.Value);
            if (_metres.HasValue) return catalog.Distance(_metres.Value, _kilometres);
            if (_items) return catalog.ItemList(_literal);
            // A Term keeps its English text in _literal, so this check has to come before the _key
            // == null test.
            if (_prefix != null) return catalog.FixedTerm(_literal, _prefix);
            // Literal always sets a non-null value, but "" is kept here in case a future factory
            // leaves every field unset.
            if (_key == null) return _literal ?? "";
            string translation = catalog.ByKey(_key);
            // A lookup that comes back as the key itself counts as no entry, and the fallback is
            // shown instead. A null fallback gives "".
            return translation == _key ? (_fallback ?? "") : translation;
        }
    }
}
