/*
 * Translates game text that was already rendered in English into the selected language by matching
 * it against the English catalog, and also looks up, formats and pluralizes entries by key. Select
 * parses a flat JSON translation and keeps each entry only if its placeholders and markup tokens
 * agree with English. BuildMatchers then turns English entries, apart from some excluded key
 * families, into exact-string lookups or anchored regex Templates, with diagnostic entries kept in
 * separate sets. TryRender checks a bounded cache, then the exact table, then templates ordered by
 * how much fixed text they hold. It refills each captured placeholder through
 * TryFormatKnownArgument, recursive rendering or a raw copy. The match tables and the cache belong
 * to one language selection and are rebuilt together whenever Select runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ClanWars.Util;

namespace ClanWars.I18n;

/// <summary>
/// Instances are made only through FromEnglishJson and WithLanguage. Catalogs derived through
/// WithLanguage share the same English dictionary, but each instance has its own match tables.
/// </summary>
public sealed class TranslationCatalog
{
    /// <summary>
    /// One English entry with placeholders, compiled into a regex that recovers each placeholder's
    /// text from a rendered string. For "{who} joined {clan}" the pattern is roughly
    /// \A(?&lt;p0&gt;.*?) joined (?&lt;p1&gt;.*?)\z once the literals are escaped. Its Prefix is
    /// empty and its FixedCharacters is 8.
    /// </summary>
    sealed class Template
    {
        public readonly string Key, Translation;
        public readonly Regex Pattern;
        /// <summary>
        /// Literal text before the first placeholder, or empty when the entry starts with one. It
        /// serves as a cheap StartsWith filter and as the key for bucketing templates by first
        /// character.
        /// </summary>
        public readonly string Prefix;
        /// <summary>
        /// Length of the English entry minus the characters of all its placeholders. Larger values
        /// mean more specific templates, and these sort first.
        /// </summary>
        public readonly int FixedCharacters;
        /// <summary>
        /// Set for entries that begin with a placeholder and carry fewer than MinWholeLineFixed
        /// fixed characters. Such loose patterns are tried only on top-level strings.
        /// </summary>
        public readonly bool FragmentOnly;
        /// <summary>
        /// Maps a placeholder name to the regex group names of its occurrences, in English order,
        /// so a name used twice maps to two groups.
        /// </summary>
        readonly Dictionary<string, List<string>> _captures = new(StringComparer.Ordinal);
        public Template(string key, string english, string translation)
        {
            Key = key;
            Translation = translation;
            // \A and \z anchor the whole string, so a template must account for every character,
            // not just a substring.
            var pattern = new StringBuilder("\\A");
            var previous = 0;
            var occurrence = 0;
            string prefix = "";
            foreach (Match match in Placeholder.Matches(english))
            {
                var literal = english.Substring(previous, match.Index - previous);
                // Only the first literal becomes the prefix. previous is zero only on the first
                // iteration, because after that it holds the end index of a placeholder.
                if (previous == 0) prefix = literal;
                pattern.Append(Regex.Escape(literal));
                var name = match.Groups[1].Value;
                // Groups are numbered per occurrence rather than per name, so two {x} in one entry
                // get separate groups that can be read back by occurrence index.
                var group = "p" + (occurrence++);
                if (!_captures.TryGetValue(name, out var groups)) _captures[name] = groups = new List<string>();
                groups.Add(group);
                // The lazy .*? lets the literal that follows decide where the capture ends, while
                // the end anchor still forces the last capture to run to the end of the input.
                pattern.Append("(?<").Append(group).Append(">.*?)");
                previous = match.Index + match.Length;
            }
            pattern.Append(Regex.Escape(english.Substring(previous))).Append("\\z");
            Prefix = prefix;
            // Example: "{a}: {b}" has length 8 and 6 placeholder characters, so FixedCharacters is
            // 2.
            FixedCharacters = english.Length - Placeholder.Matches(english).Cast<Match>().Sum(m => m.Length);
            FragmentOnly = TranslationCatalog.FragmentOnly(english);
            // Singleline lets captures span newlines in multi-line messages. The 100 ms timeout
            // bounds backtracking, and callers skip any template whose match times out.
            Pattern = new Regex(pattern.ToString(),
                RegexOptions.CultureInvariant | RegexOptions.Singleline,
                TimeSpan.FromMilliseconds(100));
        }
        /// <summary>
        /// Returns the text matched by the given occurrence of a placeholder. It returns an empty
        /// string when the name is not in this template or the occurrence index is out of range.
        /// </summary>
        public string Capture(Match match, string name, int occurrence)
        {
            return _captures.TryGetValue(name, out var groups) && occurrence >= 0 && occurrence < groups.Count
                ? match.Groups[groups[occurrence]].Value : "";
        }
    }

    /// <summary>
    /// Placeholder names consist only of lowercase ASCII letters, digits and underscores; braces
    /// around anything else are ordinary text and never become captures.
    /// </summary>
    static readonly Regex Placeholder = new(@"\{([a-z0-9_]+)\}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches rich-text tags such as &lt;color=...&gt; or &lt;/b&gt;, and $identifiers.
    /// SameMarkupOrInputTokens compares these between English and each translation.
    /// </summary>
    static readonly Regex MarkupOrInputToken = new(@"</?[A-Za-z][^>]*>|\$[A-Za-z0-9_]+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Maps a noun to its one, few and many translation keys, which Count indexes as 0, 1 and 2.
    /// </summary>
    static readonly Dictionary<string, string[]> CountKeys = new(StringComparer.Ordinal)
    {
        ["members"] = ["ui.format.count.members.one", "ui.format.count.members.few", "ui.format.count.members.many"],
        ["qualifying_wins"] = ["ui.format.count.qualifying_wins.one", "ui.format.count.qualifying_wins.few", "ui.format.count.qualifying_wins.many"],
        ["qualifying_moshpit_victories"] = ["ui.format.count.qualifying_moshpit_victories.one", "ui.format.count.qualifying_moshpit_victories.few", "ui.format.count.qualifying_moshpit_victories.many"],
        ["players"] = ["ui.format.count.players.one", "ui.format.count.players.few", "ui.format.count.players.many"],
        ["ravens"] = ["ui.format.count.ravens.one", "ui.format.count.ravens.few", "ui.format.count.ravens.many"],
        ["wards"] = ["ui.format.count.wards.one", "ui.format.count.wards.few", "ui.format.count.wards.many"],
        ["outposts"] = ["ui.format.count.outposts.one", "ui.format.count.outposts.few", "ui.format.count.outposts.many"],
        ["pieces"] = ["ui.format.count.pieces.one", "ui.format.count.pieces.few", "ui.format.count.pieces.many"],
        ["chests"] = ["ui.format.count.chests.one", "ui.format.count.chests.few", "ui.format.count.chests.many"],
        ["relics"] = ["ui.format.count.relics.one", "ui.format.count.relics.few", "ui.format.count.relics.many"],
        ["moshpits"] = ["ui.format.count.moshpits.one", "ui.format.count.moshpits.few", "ui.format.count.moshpits.many"],
        ["minutes"] = ["ui.format.count.minutes.one", "ui.format.count.minutes.few", "ui.format.count.minutes.many"],
        ["seasons"] = ["ui.format.count.seasons.one", "ui.format.count.seasons.few", "ui.format.count.seasons.many"]
    };
    /// <summary>
    /// Biome keys that FixedTerm searches by English text when a biome name is not one of the
    /// spellings it maps directly.
    /// </summary>
    static readonly string[] BiomeKeys = ["relic.biome.meadows", "relic.biome.black_forest", "relic.biome.swamp", "relic.biome.mountains", "relic.biome.plains", "relic.biome.mistlands", "relic.biome.ashlands", "relic.biome.deep_north", "relic.biome.ocean"];
    /// <summary>
    /// Skill names accepted for the {key} placeholder of the two skill messages; only these are
    /// turned into $skill_ tokens.
    /// </summary>
    static readonly HashSet<string> SkillNames = new(StringComparer.Ordinal) { "Swords", "Knives", "Clubs", "Polearms", "Spears", "Blocking", "Axes", "Bows", "ElementalMagic", "BloodMagic", "Unarmed", "Pickaxes", "WoodCutting", "Crossbows", "Jump", "Sneak", "Run", "Swim", "Fishing", "Cooking", "Farming", "Crafting", "Dodge", "Ride" };
    /// <summary>
    /// English source text by key. It is shared with catalogs created by WithLanguage and is only
    /// read here.
    /// </summary>
    readonly Dictionary<string, string> _english;
    /// <summary>
    /// Text for every English key in the selected language. It falls back to English where the
    /// translation was missing, blank or rejected.
    /// </summary>
    readonly Dictionary<string, string> _selected = new(StringComparer.Ordinal);
    /// <summary>
    /// English strings without placeholders, mapped to their translation. When two keys share the
    /// same English text, the first key in ordinal order wins.
    /// </summary>
    readonly Dictionary<string, string> _exact = new(StringComparer.Ordinal);
    /// <summary>
    /// Upper-cased English relic names mapped to upper-cased translated names. TryRender uses this
    /// when a {relicheadline} capture is otherwise left unformatted.
    /// </summary>
    readonly Dictionary<string, string> _relicHeadlines = new(StringComparer.Ordinal);
    readonly List<Template> _templates = new();
    readonly Dictionary<string, string> _diagnosticExact = new(StringComparer.Ordinal);
    readonly List<Template> _diagnosticTemplates = new();
    /// <summary>
    /// Sorted templates bucketed by the first character of their prefix. Each bucket keeps the
    /// global sort order because BuildMatchers fills the buckets from the already sorted list.
    /// </summary>
    readonly Dictionary<char, List<Template>> _templatesByFirst = new();
    /// <summary>
    /// Templates whose entry starts with a placeholder. They can match input beginning with any
    /// character, so they are merged into every search.
    /// </summary>
    readonly List<Template> _templatesWithoutPrefix = new();
    /// <summary>
    /// Inputs longer than MaxRenderedLength are never matched. At most MaxReportedIssues issues are
    /// stored, and the render cache holds up to MaxRemembered strings.
    /// </summary>
    const int MaxRenderedLength = 32768, MaxReportedIssues = 100, MaxRemembered = 4096;
    /// <summary>
    /// Minimum fixed text a template that begins with a placeholder needs in order to also be tried
    /// on nested values; see FragmentOnly.
    /// </summary>
    const int MinWholeLineFixed = 6;
    const string FlatCatalogError = "localization JSON must be a flat object with unique keys";
    /// <summary>
    /// Render cache mapping rendered English to its translation, or to null when nothing matched,
    /// so misses are cached as well.
    /// </summary>
    readonly Dictionary<string, string> _remembered = new(StringComparer.Ordinal);
    /// <summary>
    /// Insertion order of the cache keys, used to evict the oldest half when the cache fills.
    /// </summary>
    readonly Queue<string> _rememberedOrder = new();
    /// <summary>
    /// Guards both cache collections. Matching runs outside this lock, so only cache reads and
    /// writes are serialized.
    /// </summary>
    readonly object _rememberedLock = new();
    /// <summary>
    /// Number of issues dropped after MaxReportedIssues was reached. Select reports it as one
    /// summary issue at the end.
    /// </summary>
    int _omittedIssues;
    public string Language { get; private set; } = "English";
    /// <summary>
    /// Optional mapping from a $token such as $skill_swords to display text. When it is null, the
    /// token is shown unchanged.
    /// </summary>
    public Func<string, string> ItemTokenResolver { get; set; }
    /// <summary>
    /// Optional mapping from an item prefab name to display text. When it is null, the prefab name
    /// is shown as is.
    /// </summary>
    public Func<string, string> ItemNameResolver { get; set; }
    readonly List<string> _issues = new();
    public IReadOnlyList<string> Issues => _issues;

    /// <summary>
    /// Select builds all per-language tables, so the catalog is usable as soon as construction
    /// returns. With no json, every template maps English back to English.
    /// </summary>
    TranslationCatalog(Dictionary<string, string> english, string language = "English", string json = null)
    {
        _english = english;
        Select(language, json);
    }
    /// <summary>
    /// Creates an independent catalog for another language that shares the English source and both
    /// resolvers. This instance keeps its own language and tables.
    /// </summary>
    public TranslationCatalog WithLanguage(string language, string json)
    {
        return new TranslationCatalog(_english, language, json)
        {
            ItemTokenResolver = ItemTokenResolver,
            ItemNameResolver = ItemNameResolver
        };
    }
    /// <summary>
    /// ReadFlat throws FormatException on malformed JSON. This method also throws when the JSON
    /// holds no entries, because every match table is derived from the English catalog.
    /// </summary>
    public static TranslationCatalog FromEnglishJson(string json)
    {
        var parsed = ReadFlat(json);
        if (parsed.Count == 0) throw new FormatException("The embedded English localization catalog is empty.");
        return new TranslationCatalog(parsed);
    }
    /// <summary>
    /// Replaces the current language in place. A JSON failure is recorded as an issue and leaves
    /// every key in English instead of throwing, and null json means English throughout.
    /// </summary>
    public void Select(string language, string json)
    {
        // Blank names fall back to English. The trimmed name is compared exactly elsewhere, as in
        // CountCategory and GroupSeparator.
        Language = string.IsNullOrWhiteSpace(language) ? "English" : language.Trim();
        _issues.Clear();
        _omittedIssues = 0;
        _selected.Clear();
        Dictionary<string, string> parsed = null;
        if (json != null)
        {
            // Any parse failure, including the flat-structure checks, becomes a catalog_failed
            // issue, and parsed stays null so every key keeps its English text.
            try { parsed = ReadFlat(json); }
            catch (Exception exception) { AddIssue(SourceText("diagnostic.localization.catalog_failed", new Dictionary<string, string>
            {
                ["language"] = Language, ["detail"] = exception.Message
            })); }
        }
        foreach (var pair in _english)
        {
            string translated = pair.Value;
            // A blank translation keeps English without reporting anything. A non-blank one that
            // changes the placeholder set or the sequence of markup and tokens is rejected with an
            // issue.
            if (parsed != null && parsed.TryGetValue(pair.Key, out var candidate)
                && !string.IsNullOrWhiteSpace(candidate))
            {
                if (SamePlaceholders(pair.Value, candidate)
                    && SameMarkupOrInputTokens(pair.Value, candidate))
                    translated = candidate;
                else
                    AddIssue(SourceText("diagnostic.localization.invalid_entry", new Dictionary<string, string>
                    {
                        ["language"] = Language, ["key"] = pair.Key
                    }));
            }
            _selected[pair.Key] = translated;
        }
        // Keys present only in the translation are reported in ordinal order, so the issue list
        // comes out the same on every run.
        if (parsed != null)
            foreach (var extra in parsed.Keys.Where(k => !_english.ContainsKey(k)).OrderBy(k => k, StringComparer.Ordinal))
                AddIssue(SourceText("diagnostic.localization.unknown_key", new Dictionary<string, string>
                {
                    ["language"] = Language, ["key"] = extra
                }));
        // This must come after the _selected loop, because the matchers are compiled from the
        // selected translations. Ambiguity issues raised here count toward the cap.
        BuildMatchers();
        // The summary is appended directly rather than through AddIssue, so it appears even when
        // the list is already full.
        if (_omittedIssues > 0)
            _issues.Add(SourceText("diagnostic.localization.omitted", new Dictionary<string, string>
            {
                ["count"] = _omittedIssues.ToString(CultureInfo.InvariantCulture)
            }));
    }
    /// <summary>
    /// Falls back from the selected text to English and finally to the key itself; a null key gives
    /// an empty string. Format relies on the key being echoed back to detect a missing entry.
    /// </summary>
    public string ByKey(string key)
    {
        return key != null && _selected.TryGetValue(key, out var value)
            || key != null && _english.TryGetValue(key, out value) ? value : key ?? "";
    }
    public string EnglishByKey(string key)
    {
        return key != null && _english.TryGetValue(key, out var value) ? value : key ?? "";
    }
    /// <summary>
    /// Fills an English entry rather than a translation; it produces the issue texts. A placeholder
    /// with no argument stays as a literal {name}, and a null argument value becomes empty.
    /// </summary>
    public string SourceText(string key, IReadOnlyDictionary<string, string> arguments = null)
    {
        return Placeholder.Replace(EnglishByKey(key), m =>
            arguments != null && arguments.TryGetValue(m.Groups[1].Value, out var value) ? value ?? "" : m.Value);
    }
    /// <summary>
    /// Returns false together with the input when no exact entry or template matches. Results are
    /// cached by input string. Two concurrent callers can compute the same string twice, and both
    /// then store the same result.
    /// </summary>
    public bool TryRender(string englishRendered, out string translated)
    {
        // Empty or null input skips the cache and is reported as unmatched.
        if (string.IsNullOrEmpty(englishRendered)) return TryRender(englishRendered, 0, out translated);

        lock (_rememberedLock)
            if (_remembered.TryGetValue(englishRendered, out var remembered))
            {
                // A cached null marks a known miss: the caller gets the input back and false.
                translated = remembered ?? englishRendered;
                return remembered != null;
            }

        var match = TryRender(englishRendered, 0, out translated);
        lock (_rememberedLock)
        {
            // When the cache is full, the oldest half is evicted in insertion order. Example: at
            // 4096 entries, the first 2048 queued keys are removed before the new one is added.
            if (_remembered.Count >= MaxRemembered)
            {
                for (int i = 0; i < MaxRemembered / 2 && _rememberedOrder.Count > 0; i++)
                    _remembered.Remove(_rememberedOrder.Dequeue());
            }
            // Only new keys are queued, so the queue holds each cached key once.
            if (!_remembered.ContainsKey(englishRendered)) _rememberedOrder.Enqueue(englishRendered);
            _remembered[englishRendered] = match ? translated : null;
        }
        return match;
    }
    /// <summary>
    /// Recursive worker; depth counts nested re-renders of captured values, and every recursive
    /// path stops at depth 4. It tries the exact table first, then the templates from most to least
    /// specific, and returns on the first template that matches.
    /// </summary>
    bool TryRender(string englishRendered, int depth, out string translated)
    {
        translated = englishRendered;
        if (string.IsNullOrEmpty(englishRendered) || englishRendered.Length > MaxRenderedLength) return false;
        if (_exact.TryGetValue(englishRendered, out var exact)) { translated = exact; return true; }
        // The candidates are the templates that start with a placeholder plus those whose prefix
        // begins with the input's first character. Merging them keeps the combined sequence in
        // CompareTemplates order.
        var candidates = _templatesWithoutPrefix.AsEnumerable();
        if (_templatesByFirst.TryGetValue(englishRendered[0], out var prefixed))
            candidates = MergeTemplates(prefixed, _templatesWithoutPrefix);
        foreach (var template in candidates)
        {
            // Nested values skip fragment-only templates, so a short captured value is not
            // consumed by a loose pattern such as "{a}: {b}".
            if (depth != 0 && template.FragmentOnly) continue;
            if (template.Prefix.Length == 0 || englishRendered.StartsWith(template.Prefix, StringComparison.Ordinal))
            {
                Match match;
                try { match = template.Pattern.Match(englishRendered); }
                catch (RegexMatchTimeoutException) { continue; }
                if (!match.Success) continue;
                // This entry is replaced as a whole by the plural-aware Count phrase, because its
                // number decides the grammatical form. A non-numeric capture falls through to
                // normal filling.
                if (template.Key == "server.clanserver_honours.qualifying_moshpit_victories"
                    && long.TryParse(template.Capture(match, "wins", 0), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var wins))
                {
                    translated = Count(wins, "qualifying_moshpit_victories");
                    return true;
                }
                // Tracks how many times each name has been filled so far, so the nth {x} in the
                // translation takes the nth capture of {x} in English.
                var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
                translated = Placeholder.Replace(template.Translation, m =>
                {
                    var name = m.Groups[1].Value;
                    occurrences.TryGetValue(name, out var occurrence);
                    occurrences[name] = occurrence + 1;
                    var value = template.Capture(match, name, occurrence);
                    // The fallbacks run in this order: a key-specific formatter, then recursive
                    // rendering for message-like names, then the relic headline table, then the
                    // raw captured text.
                    if (TryFormatKnownArgument(template.Key, name, occurrence, value, depth, out var known))
                        return known;
                    if (depth < 4 && NestedMessagePlaceholder(name)
                        && TryRender(value, depth + 1, out var nested))
                        return nested;
                    return name == "relicheadline" && _relicHeadlines.TryGetValue(value, out var headline)
                        ? headline : value;
                });
                // A matched template ends the search even if some of its captures stayed
                // untranslated.
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Same as TryRender, but returns the input unchanged when nothing matches.
    /// </summary>
    public string Render(string englishRendered)
    {
        return TryRender(englishRendered, out var translated) ? translated : englishRendered;
    }

    public string RenderDiagnostic(string source)
    {
        return RenderDiagnostic(source, 0);
    }
    /// <summary>
    /// Diagnostic counterpart of TryRender, with no caching and no first-character index. Templates
    /// are scanned in sorted order, and fragment-only templates are skipped at every depth,
    /// including the top.
    /// </summary>
    string RenderDiagnostic(string source, int depth)
    {
        if (string.IsNullOrEmpty(source) || source.Length > MaxRenderedLength) return source;
        if (_diagnosticExact.TryGetValue(source, out var exact)) return exact;
        foreach (var template in _diagnosticTemplates)
        {
            if (template.FragmentOnly) continue;
            if (template.Prefix.Length != 0 && !source.StartsWith(template.Prefix, StringComparison.Ordinal)) continue;
            Match match;
            try { match = template.Pattern.Match(source); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!match.Success) continue;
            var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
            return Placeholder.Replace(template.Translation, m =>
            {
                var name = m.Groups[1].Value;
                occurrences.TryGetValue(name, out var occurrence);
                occurrences[name] = occurrence + 1;
                var value = template.Capture(match, name, occurrence);
                // Durations are unit-formatted in every diagnostic, and so are the window and hold
                // values of the shield message.
                if (name == "duration" || template.Key == "diagnostic.server.shield_shortened" && (name == "window" || name == "hold")) return SourceDuration(value);
                if (name == "colour") return FixedTerm(value, "clan.colour.");
                if (name == "boss" && (template.Key == "diagnostic.relic.boss_left" || template.Key == "diagnostic.relic.boss_defeated")) return FixedTerm(value, "relic.boss.");
                if (name == "biome" || name == "fallback_biome") return FixedTerm(value, "relic.biome.");
                if (name == "milestone") return FixedTerm(value, "core.moshpitmilestones.");
                if (name == "time" || name == "deadline") return SourceTime(value);
                if (name == "pit")
                {
                    // Example: "Moshpit 3" becomes the ui.moshpit.numbered entry with {number} set
                    // to 3; "the moshpit" has its own entry, and any other pit value falls
                    // through.
                    var pit = Regex.Match(value, @"\AMoshpit (\d+)\z", RegexOptions.CultureInvariant);
                    if (pit.Success) return FormatLiteral("ui.moshpit.numbered", new Dictionary<string, string>
                    {
                        ["number"] = pit.Groups[1].Value
                    });
                    if (value == "the moshpit") return ByKey("server.clanserver_battles.the_moshpit");
                }
                // Only reason and message are rendered recursively here, up to depth 4; everything
                // else is copied as captured.
                return depth < 4 && (name == "reason" || name == "message")
                    ? RenderDiagnostic(value, depth + 1) : value;
            });
        }
        return source;
    }
    /// <summary>
    /// Fills the selected translation of a key with plain strings. Unknown placeholders remain as
    /// {name}, and null values become empty.
    /// </summary>
    public string FormatLiteral(string key, IReadOnlyDictionary<string, string> arguments)
    {
        return Placeholder.Replace(ByKey(key), m =>
            arguments != null && arguments.TryGetValue(m.Groups[1].Value, out var value) ? value ?? "" : m.Value);
    }
    /// <summary>
    /// A missing key, detected by ByKey echoing it back, uses fallback instead, so callers can
    /// supply the English wording. templateResolver may rewrite the template before the arguments
    /// are filled, and each argument renders itself against this catalog.
    /// </summary>
    public string Format(string key, string fallback, IReadOnlyDictionary<string, LocalizedArgument> arguments, Func<string, string> templateResolver = null)
    {
        var template = ByKey(key);
        if (template == key) template = fallback ?? "";
        if (templateResolver != null) template = templateResolver(template);
        return Placeholder.Replace(template, m => arguments != null && arguments.TryGetValue(
            m.Groups[1].Value, out var argument) ? argument.Render(this) : m.Value);
    }
    /// <summary>
    /// Reverse lookup: finds a key under prefix whose English text equals the given term and
    /// returns that key's selected translation, or the term unchanged. Outside the biome case, this
    /// scans the whole English catalog on each call.
    /// </summary>
    internal string FixedTerm(string english, string prefix)
    {
        if (prefix == "relic.biome.")
        {
            // These four spellings are mapped to their keys directly instead of by comparing
            // English text; for example "BlackForest" returns the black_forest entry.
            switch (english)
            {
                case "BlackForest": return ByKey("relic.biome.black_forest");
                case "DeepNorth": return ByKey("relic.biome.deep_north");
                case "AshLands": return ByKey("relic.biome.ashlands");
                case "Mountain": return ByKey("relic.biome.mountains");
            }
            foreach (var key in BiomeKeys)
                if (_english.TryGetValue(key, out var source) && source == english) return ByKey(key);
            return english;
        }
        foreach (var pair in _english)
            if (pair.Key.StartsWith(prefix, StringComparison.Ordinal) && pair.Value == english)
                return ByKey(pair.Key);
        return english;
    }
    /// <summary>
    /// Fills {number} into the translation of key; when the key is missing, the number is followed
    /// by the fallback suffix. Example: Unit("ui.format.seconds", "5", "s") gives "5s" when that
    /// key is absent.
    /// </summary>
    internal string Unit(string key, string number, string fallback)
    {
        return ByKey(key) != key ? ByKey(key).Replace("{number}", number) : number + fallback;
    }
    /// <summary>
    /// Accepts only forms such as "2h", "2h 5m", "3m", "3m 10s" or "45s", and returns anything else
    /// as is. Each number and unit pair is replaced by its ui.format unit, so "3m 10s" becomes the
    /// minutes unit for 3, a space, then the seconds unit for 10.
    /// </summary>
    string SourceDuration(string value)
    {
        if (!Regex.IsMatch(value, @"\A(?:\d+h(?: \d+m)?|\d+m(?: \d+s)?|\d+s)\z",
                RegexOptions.CultureInvariant)) return value;
        return Regex.Replace(value, @"(\d+)([hms])", m => Unit(
            "ui.format." + (m.Groups[2].Value == "h" ? "hours" : m.Groups[2].Value == "m" ? "minutes" : "seconds"),
            m.Groups[1].Value, m.Groups[2].Value));
    }
    /// <summary>
    /// Maps the two fixed time phrases, and "&lt;n&gt; UTC-seconds" where n may be negative, to
    /// translated text; other values pass through.
    /// </summary>
    string SourceTime(string value)
    {
        if (value == "disabled") return ByKey("server.time.disabled");
        if (value == "never (duration overflow)") return ByKey("server.clanserver_inactivity.never_duration_overflow");
        var match = Regex.Match(value, @"\A(-?\d+) UTC-seconds\z", RegexOptions.CultureInvariant);
        return match.Success
            ? FormatLiteral("server.clanserver_inactivity.utc_seconds",
                new Dictionary<string, string> { ["unix"] = match.Groups[1].Value })
            : value;
    }
    /// <summary>
    /// Negative values and zero become 0 seconds, and seconds are rounded before splitting.
    /// Example: 125 gives 2m 5s, and 3725 gives 1h 2m because the hour form drops the seconds.
    /// </summary>
    public string Duration(double seconds)
    {
        var whole = seconds <= 0 ? 0L : (long)Math.Round(seconds);
        if (whole < 60) return Unit("ui.format.seconds", whole.ToString(CultureInfo.InvariantCulture), "s");
        if (whole < 3600)
            return Unit("ui.format.minutes", (whole / 60).ToString(CultureInfo.InvariantCulture), "m") + " "
                + Unit("ui.format.seconds", (whole % 60).ToString(CultureInfo.InvariantCulture), "s");
        return Unit("ui.format.hours", (whole / 3600).ToString(CultureInfo.InvariantCulture), "h") + " "
            + Unit("ui.format.minutes", (whole % 3600 / 60).ToString(CultureInfo.InvariantCulture), "m");
    }
    /// <summary>
    /// When kilometres are allowed and the distance is at least 1000 m, it shows kilometres with at
    /// most one decimal, so 1530 gives 1.5. Otherwise it shows whole metres. The fallback suffixes
    /// carry a leading space, unlike Duration's.
    /// </summary>
    public string Distance(double metres, bool kilometres = true)
    {
        return kilometres && metres >= 1000
            ? Unit("ui.format.kilometres", (metres / 1000.0).ToString("0.#", CultureInfo.InvariantCulture), " km")
            : Unit("ui.format.metres", Math.Round(metres).ToString(CultureInfo.InvariantCulture), " m");
    }
    /// <summary>
    /// Turns a list such as "3x Wood, 1x Stone" into translated stacks joined by the translated
    /// separator. If any item lacks the "&lt;n&gt;x &lt;prefab&gt;" form, the whole source is
    /// returned untouched rather than a partly translated list.
    /// </summary>
    public string ItemList(string source)
    {
        if (source == "nothing") return ByKey("ui.format.items.empty");
        if (source == "nothing but the winning") return ByKey("server.clanserver_clanbattles.nothing_but_the_winning");
        if (string.IsNullOrEmpty(source)) return source;
        var parts = new List<string>();
        foreach (var item in source.Split(new[] { ", " }, StringSplitOptions.None))
        {
            var m = Regex.Match(item, @"\A(\d+)x (.+)\z", RegexOptions.CultureInvariant);
            if (!m.Success) return source;
            var prefab = m.Groups[2].Value;
            parts.Add(Format("ui.format.items.stack", null, new Dictionary<string, LocalizedArgument>
            {
                ["number"] = LocalizedArgument.Literal(m.Groups[1].Value),
                ["item"] = LocalizedArgument.Literal(ItemNameResolver != null ? ItemNameResolver(prefab) : prefab)
            }));
        }
        return string.Join(ByKey("ui.format.items.separator"), parts);
    }
    /// <summary>
    /// Picks the plural category for the selected language. Negative numbers use their magnitude;
    /// the form -(number+1)+1 avoids negating long.MinValue directly. Russian: 21 is one, 22 is
    /// few, and 11, 12 and 25 are many. Polish: only 1 is one, 22 is few and 21 is many. French: 0
    /// and 1 are one. Other languages: 1 is one and everything else is many.
    /// </summary>
    string CountCategory(long number)
    {
        var n = (ulong)(number < 0 ? -(number + 1) + 1 : number);
        var category = n == 1 ? "one" : "many";
        if (Language == "Russian")
            category = n % 10 == 1 && n % 100 != 11 ? "one" : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? "few" : "many";
        else if (Language == "Polish")
            category = n == 1 ? "one" : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? "few" : "many";
        else if (Language == "French")
            category = n <= 1 ? "one" : "many";
        return category;
    }
    /// <summary>
    /// Looks up key.one, key.few or key.many. If that form is missing, ByKey returns the composed
    /// key as text.
    /// </summary>
    public string CountCaption(long number, string key)
    {
        return ByKey(key + "." + CountCategory(number));
    }
    /// <summary>
    /// Chooses the one, few or many key from CountKeys and fills in {number}. An unknown noun gives
    /// "&lt;number&gt; &lt;noun&gt;", and a known noun whose key is missing falls back to the same
    /// shape through Unit.
    /// </summary>
    public string Count(long number, string noun)
    {
        var category = CountCategory(number);
        return CountKeys.TryGetValue(noun, out var forms)
            ? Unit(forms[category == "one" ? 0 : category == "few" ? 1 : 2], number.ToString(CultureInfo.InvariantCulture), " " + noun)
            : number.ToString(CultureInfo.InvariantCulture) + " " + noun;
    }
    /// <summary>
    /// Groups digits in threes with the language's separator, leaving a leading minus sign out of
    /// the digit count. Example: -1234567 in English becomes -1,234,567; in Polish 1234 stays 1234,
    /// but 12345 becomes 12 345.
    /// </summary>
    public string Number(long number)
    {
        var invariant = number.ToString(CultureInfo.InvariantCulture);
        var start = number < 0 ? 1 : 0;
        var digits = invariant.Length - start;
        // Polish four-digit integers are conventionally left unseparated.
        if (digits <= 3 || (Language == "Polish" && digits == 4)) return invariant;
        var separator = GroupSeparator();
        var grouped = new StringBuilder(invariant.Length + digits / 3 * separator.Length);
        grouped.Append(invariant, 0, start);
        for (int i = 0; i < digits; i++)
        {
            // A separator goes before each digit whose count of remaining digits is a multiple of
            // three; for 7 digits, that is before indices 1 and 4.
            if (i > 0 && (digits - i) % 3 == 0) grouped.Append(separator);
            grouped.Append(invariant[start + i]);
        }
        return grouped.ToString();
    }
    /// <summary>
    /// The built-in languages have fixed separators; other languages take the separator from
    /// LanguageFiles.Culture. Only a single character is used: whitespace becomes a plain space, a
    /// dot or apostrophe is kept, and anything else falls back to a comma.
    /// </summary>
    string GroupSeparator()
    {
        switch (Language)
        {
            case "English": return ",";
            case "French":
            case "Polish":
            case "Russian": return " ";
        }
        var custom = LanguageFiles.Culture(Language).NumberFormat.NumberGroupSeparator;
        if (string.IsNullOrEmpty(custom) || custom.Length != 1) return ",";
        if (char.IsWhiteSpace(custom[0])) return " ";
        return custom == "." || custom == "'" ? custom : ",";
    }

    /// <summary>
    /// Applies key- and name-specific formatting to one captured value, and the first rule that
    /// applies wins. Returning true means result is final. Returning false lets TryRender fall back
    /// to nested rendering, the relic headline table or the raw value. Where it delegates to
    /// TryRender at depth + 1, a failed nested match returns false with result still holding the
    /// value.
    /// </summary>
    bool TryFormatKnownArgument(string key, string name, int occurrence, string value, int depth, out string result)
    {
        result = value;
        if ((key == "server.relic.spawn_notice_one" || key == "server.relic.spawn_notice_two")
            && (name == "firstrelic" || name == "secondrelic"))
        {
            result = FixedTerm(value, "relic.item.");
            return true;
        }
        if (name == "until" && (key == "server.clanserver.has_post_raid_protection_for_until"
            || key == "server.clanserver.your_clan_is_protected_from_new_raids_for_until"
            || key == "server.clanserver_inactivity.was_inactive_as_leader_for_is_now_leader_with_a"))
        {
            result = SourceTime(value);
            return true;
        }
        if (key == "server.raven.found_report" && name == "found" && depth < 4)
        {
            // Each report line of the form "[TAG] Name (base)" or "(camp)" is rewritten through
            // found_base or found_camp, and other lines are kept. BuildMatchers leaves those two
            // entries out of the matchers, so only this path translates them.
            result = string.Join("\n", value.Split('\n').Select(line =>
            {
                var match = Regex.Match(line, @"\A\[(?<tag>[^\]]*)\] (?<name>.*) \((?<kind>base|camp)\)\z", RegexOptions.CultureInvariant);
                return !match.Success ? line : FormatLiteral(
                    match.Groups["kind"].Value == "camp" ? "server.raven.found_camp" : "server.raven.found_base",
                    new Dictionary<string, string>
                    {
                        ["tag"] = match.Groups["tag"].Value,
                        ["name"] = match.Groups["name"].Value
                    });
            }));
            return true;
        }
        if (name == "raven" && (key == "server.clanserver.it_found_no_bases_or_camps"
            || key == "server.clanserver.what_it_found_no_longer_stands") && depth < 4)
            return TryRender(value, depth + 1, out result);
        if (name == "key" && (key == "server.characterregistry.has_trained_to"
            || key == "server.characterregistry.a_higher_skill") && SkillNames.Contains(value))
        {
            // Example: "WoodCutting" becomes $skill_woodcutting, which ItemTokenResolver may turn
            // into display text.
            var token = "$skill_" + value.ToLowerInvariant();
            result = ItemTokenResolver != null ? ItemTokenResolver(token) : token;
            return true;
        }
        // Placeholders that hold a battle location or a whole nested phrase are rendered
        // recursively. For one challenge message, only the second {name} occurrence is.
        bool battleSummary = (key.StartsWith("server.clanserver_battles.", StringComparison.Ordinal)
                && (name == "b" || name == "where"))
            || name == "other" && key == "server.clanserver_battles.has_accepted_another_battle_so_the_challenge_between_you"
            || name == "name" && (key == "server.clanserver_battles.challenges_are_sent_from_a_moshpit_s_vegvisir_go"
                || key == "server.clanserver_battles.your_challenge_to_at_is_sent_it_waits_for"
                || key == "ui.clanui.at_choose_who_to_challenge"
                || key == "server.clanserver_battles.challenges_you_to_battle_at_open_the_clan_panel" && occurrence == 1)
            || name == "pitname" && key == "moshpit.moshpitstone.key_use_challenge_a_player"
            || name == "where" && (key == "server.clanserver_relics.is_yours_lost_it_to_you_at"
                || key == "server.clanserver_relics.went_to_who_beat_you_at"
                || key == "ui.clanui.battle_with_at_left_to_commence"
                || key == "ui.clanui.challenges_you_at"
                || key == "ui.clanui.fighting_at"
                || key == "ui.clanui.stand_within_m_of_the_vegvisir_at_to_commence"
                || key == "ui.clanui.you_are_m_from_the_vegvisir_at_stand_within"
                || key == "ui.clanui.you_challenged_at_pending");
        if (battleSummary && depth < 4) return TryRender(value, depth + 1, out result);
        if (key.StartsWith("server.info.", StringComparison.Ordinal) && name == "members")
        {
            // Example: "5 members" becomes the plural-aware members phrase for 5; any other shape
            // falls through.
            var match = Regex.Match(value, @"\A(\d+) members?\z", RegexOptions.CultureInvariant);
            if (match.Success && long.TryParse(match.Groups[1].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var members))
                { result = Count(members, "members"); return true; }
        }
        if (key.StartsWith("server.delivery.", StringComparison.Ordinal))
        {
            if (name == "items") { result = ItemList(value); return true; }
            if (name == "status" && depth < 4) return TryRender(value, depth + 1, out result);
        }
        if (key.StartsWith("config.relicconfig.", StringComparison.Ordinal) && name == "name")
        { result = FixedTerm(value, "relic.boss."); return true; }
        if (key == "config.modconfig.share_of_vanilla_damage_against_structures_0_1")
        {
            if (name == "about" && depth < 4) return TryRender(value, depth + 1, out result);
            if (name == "m" && occurrence == 0) { result = FixedTerm(value, "config.material."); return true; }
        }

        // The roster, trade-summary and battle-ledger captures checked below hold "<n>x <prefab>"
        // lists and all go through ItemList.
        bool clanServer = key.StartsWith("server.clanserver.", StringComparison.Ordinal);
        bool clanServerRoster = clanServer && (name == "give" || name == "want" || name == "items");
        bool multiSummary =
            key == "ui.clanui.you_get_for" || key == "ui.clanui.you_send_for"
            || key == "ui.clanui.countered_by_they_will_send_was";
        bool multiSummaryResource = multiSummary
            && (name == "give" || name == "want" || name == "counterwant");
        bool clanLedger = key.StartsWith("server.clanserver_clanbattles.", StringComparison.Ordinal)
            && (name == "wager" || (name == "left" && (
                key == "server.clanserver_clanbattles.some_of_your_winnings_went_into_your_cartography_table"
                || key == "server.clanserver_clanbattles.but_the_winnings_row_of_your_cartography_table_has")));
        if (clanServerRoster || multiSummaryResource || clanLedger) { result = ItemList(value); return true; }
        if (name == "prefab"
            && (clanServer || key.StartsWith("server.postinventory.", StringComparison.Ordinal)
                || key == "server.characterregistry.gained_equipment"))
        {
            result = ItemNameResolver != null ? ItemNameResolver(value) : value;
            return true;
        }
        if (depth < 4 && ((name == "shield" && clanServer) || (name == "s" && (
                key == "server.clanserver.has_arrived_but_the_goods_are_kept_safe_and"
                || key == "server.clanserver.unloaded_into_2"))
            || (name == "whose" && (key == "server.clanserver.has_discovered_a_belonging_to_it_is_on_your"
                || key == "server.clanserver.unknown_discoverer"))))
            return TryRender(value, depth + 1, out result);

        if (name == "ravenfeatheritem" || (name == "feather" && (
            key == "server.clanserver.scout_raven_leaves_to_scout_m_around_for_back" ||
            key == "server.clanserver.unnamed_raven_origin_paid" ||
            key == "server.clanserver.unnamed_raven_origin_short" ||
            key == "server.clanserver.the_raven_could_not_take_its_try_again_in" ||
            key == "server.clanserver.this_flight_costs_and_holds_put_in_the_ward")))
        { result = ItemNameResolver != null ? ItemNameResolver(value) : value; return true; }

        if (key == "ui.clanui.relic_reward_no_new_relics_generated" && name == "outcome"
            && depth < 4)
        {
            // The outcome holds several reasons separated by "; ". Each is rendered on its own,
            // and unmatched reasons stay in English.
            result = string.Join("; ", value.Split(new[] { "; " }, StringSplitOptions.None)
                .Select(reason => TryRender(reason, depth + 1, out var translated) ? translated : reason));
            return true;
        }
        if (key == "server.characterregistry.has_gained_away_from_this_server_only_what_a" && name == "gained")
        {
            // Accepts "$item_x" or "$item_x (quality 3)". The quality form is filled into
            // ui.format.item_quality, using English fallback wording when that key is missing.
            var match = Regex.Match(value, @"\A(\$item_[A-Za-z0-9_]+)(?: \(quality (\d+)\))?\z", RegexOptions.CultureInvariant);
            if (match.Success)
            {
                var itemName = ItemTokenResolver != null ? ItemTokenResolver(match.Groups[1].Value) : match.Groups[1].Value;
                result = match.Groups[2].Success
                    ? Format("ui.format.item_quality", "{item} (quality {quality})", new Dictionary<string, LocalizedArgument>
                    {
                        ["item"] = LocalizedArgument.Literal(itemName),
                        ["quality"] = LocalizedArgument.Literal(match.Groups[2].Value)
                    })
                    : itemName;
                return true;
            }
        }
        if (key == "store.effect.lantern" && name == "amount")
        {
            var match = Regex.Match(value, @"\A(\d+) m\z", RegexOptions.CultureInvariant);
            if (match.Success) { result = Unit("ui.format.metres", match.Groups[1].Value, " m"); return true; }
        }
        if (name == "colour_name" && (key == "server.clanserver.already_flies"
            || key == "server.clanserver.is_already_flown_by"
            || key == "server.clanserver.is_already_flown_by_another_clan"
            || key == "server.clanserver.now_flies"
            || key == "ui.clanui.text_96fa3340"
            || key == "server.clanserver.already_bears_in"))
        { result = FixedTerm(value, "clan.colour."); return true; }
        if (name == "boss" && (key.StartsWith("ui.relic.", StringComparison.Ordinal) || key == "ui.warmap.source"
            || key == "ui.clanui.defeated"
            || key.StartsWith("server.clanserver_relics.", StringComparison.Ordinal)))
        { result = FixedTerm(value, "relic.boss."); return true; }
        if (key.StartsWith("ui.clanui.military_", StringComparison.Ordinal)
            && (name == "military" || name == "economic"))
        { result = FixedTerm(value, "relic.item."); return true; }
        if (key == "ui.clanui.destination" && name == "destination" || (key == "ui.clanui.destination_search_region" ||
            key == "ui.clanui.destination_search_region_km_from_centre") && name == "biome")
        { result = FixedTerm(value, "relic.biome."); return true; }
        if ((name == "agename" && (
               key == "ui.capturehud.clan_battle_on_the_your_clan_time_remaining"
               || key == "ui.clanui.battle_on_the_against_left"))
            || (name == "where" && key == "server.clanserver_clanbattles.against_on_the_for"))
        { result = FixedTerm(value, "relic.biome."); return true; }
        if (name == "capture" && key == "ui.capturehud.attackers_defenders_raid_time_remaining"
            && depth < 4)
            return TryRender(value, depth + 1, out result);
        // Only the second {raid} of these capture HUD entries is a capture status; the first is
        // left to the later checks.
        if (name == "raid" && occurrence == 1 && (key == "ui.capturehud.flag_capture"
            || key == "ui.capturehud.ward_capture"))
        { result = FixedCapture(value); return true; }
        if (name == "raid" && key == "ui.clanui.v") { result = FixedCapture(value); return true; }
        if (name == "r" && (key == "ui.clanui.capture"
            || key.StartsWith("ui.warmap.", StringComparison.Ordinal)))
        { result = FixedCapture(value); return true; }
        bool ui = key.StartsWith("ui.clanui.", StringComparison.Ordinal);
        // Example: "1 minute" or "30 minutes" becomes the plural-aware minutes phrase.
        if (key.StartsWith("server.clanserver_clanbattles.", StringComparison.Ordinal)
            && (name == "minutes" || name == "when"))
        {
            var match = Regex.Match(value, @"\A(\d+) minutes?\z", RegexOptions.CultureInvariant);
            if (match.Success && long.TryParse(match.Groups[1].Value, out var minutes))
            { result = Count(minutes, "minutes"); return true; }
        }
        // These placeholders carry durations in h/m/s form. A value in any other form falls
        // through to the checks below instead of returning.
        if (name == "duration" || (name == "window" && (
                key == "server.clanserver_honours.not_a_qualifying_win_you_already_have_over_in" ||
                key == "server.clanserver_renown.no_renown_for_this_raid_your_clan_has_already" ||
                key == "server.clanserver_renown.no_renown_for_this_battle_your_clan_has_already"))
            || ((name == "eta" && clanServer) || (key == "ui.warmap.scouting_remaining" && name == "sincestate")
            || (key == "ui.bedrespawn.resting" && name == "wait")
            || (key == "server.clanserver.that_bed_is_still_resting_before_you_can_wake" &&
                name == "left")
            || (ui && (name.EndsWith("seconds", StringComparison.Ordinal) || name == "ravensecondsperkm" ||
                name == "hours" || name == "left" || name == "window" ||
                name == "caravansecondsperkm"))
            || ((name == "hours" && key == "ui.clanui_redesign.relicname_hours_protection")
            || ((name == "window" || name == "hold") && (key ==
                "server.clanserver.the_raid_on_has_begun_capture_their_within_hold" || key ==
                "server.clanserver.has_started_a_raid_on_your_keep_them_off" ||
                key == "server.clanserver_battles.accepted_your_challenge_you_both_have_to_commence_at" ||
                key == "server.clanserver_battles.you_accepted_go_to_within_stand_by_its_vegvisir"))
            || (key == "ui.capturehud.clan_battle_on_the_your_clan_time_remaining" && name == "over")
            || (name == "time" && (key == "server.clanserver_openland.you_can_look_for_open_land_again_in" ||
                key == "server.renown.recap_relic_hours")))))
        {
            if (Regex.Match(value, @"\A(?:\d+h(?: \d+m)?|\d+m(?: \d+s)?|\d+s)\z", RegexOptions.CultureInvariant).Success
                && value.Length > 0)
            {
                result = Regex.Replace(value, @"(\d+)([hms])", m => Unit(
                    "ui.format." + (m.Groups[2].Value == "h" ? "hours" : m.Groups[2].Value == "m" ? "minutes" : "seconds"),
                    m.Groups[1].Value, m.Groups[2].Value));
                return true;
            }
        }
        // Example: "1.5 km" becomes the kilometres unit filled with 1.5.
        if (name == "distance" && (key == "ui.warmap.distance_round_trip" ||
            key == "ui.warmap.distance_from_our_ward"))
        {
            var match = Regex.Match(value, @"\A(\d+(?:\.\d+)?) (m|km)\z", RegexOptions.CultureInvariant);
            if (match.Success) { result = Unit(match.Groups[2].Value == "km" ? "ui.format.kilometres" : "ui.format.metres", match.Groups[1].Value, " " + match.Groups[2].Value); return true; }
        }
        if (ui && (name.EndsWith("radius", StringComparison.Ordinal) ||
            name.EndsWith("distance", StringComparison.Ordinal) || name == "minimumrelicdistancefromclanward"))
        {
            var match = Regex.Match(value, @"\A(\d+) m\z", RegexOptions.CultureInvariant);
            if (match.Success) { result = Unit("ui.format.metres", match.Groups[1].Value, " m"); return true; }
        }
        if (ui && (name == "players" || name == "ravens" || name == "wards" || name == "pieces" ||
            name == "chests" || name == "relics" || name == "moshpits" || name == "carried") ||
            (name == "wards" && (key.StartsWith("server.clanserver.your_clan_may_now_hold_wards_", StringComparison.Ordinal) ||
                key == "server.wardclaims.your_clan_already_has_the_new_one_claims" ||
                key == "piece.clanward.your_clan_already_has")) ||
            (name == "outposts" && (key == "server.outpostclaims.your_clan_already_holds_for_every_clan_ward" ||
                key == "piece.clanoutpostflag.your_clan_already_holds_for_every_clan_ward" ||
                key == "ui.clanui_guide.every_clan_ward_you_hold_is_worth")))
        {
            // The unit word is not compared with the placeholder name. The number goes to Count
            // with the placeholder name as the noun, and {carried} counts relics.
            var match = Regex.Match(value, @"\A(\d+) (player|players|Scout Raven|Scout Ravens|Clan Ward|Clan Wards|Clan Outpost|Clan Outposts|piece|pieces|chest|chests|relic|relics|moshpit|moshpits)\z", RegexOptions.CultureInvariant);
            if (match.Success && long.TryParse(match.Groups[1].Value, out var number))
            { result = Count(number, name == "carried" ? "relics" : name); return true; }
        }
        if (name == "toarray" && (key == "ui.clanui.it_searches_a_circle_around_the_spot_across_as" ||
            key == "ui.clanui.it_costs_for_every_kilometre_from_the_ward_to"))
        {
            // Rewrites every "<n> m" inside a longer text and leaves the rest as captured.
            result = Regex.Replace(value, @"\b(\d+) m\b", m => Unit("ui.format.metres", m.Groups[1].Value, " m"));
            return true;
        }
        // No rule applied, so the caller decides how the raw value is used.
        return false;
    }

    /// <summary>
    /// Looks a capture state up first among the ui.capture.status entries, then among the
    /// ui.capturehud entries; if neither has it, the value comes back unchanged.
    /// </summary>
    string FixedCapture(string value)
    {
        var translated = FixedTerm(value, "ui.capture.status.");
        return translated != value ? translated : FixedTerm(value, "ui.capturehud.");
    }

    /// <summary>
    /// True when an entry starts with a placeholder and has fewer than MinWholeLineFixed fixed
    /// characters. Example: "{a}: {b}" has 2 fixed characters and is fragment-only. "Hello {name}"
    /// is not, because it starts with text, and text with no placeholders is not either.
    /// </summary>
    public static bool FragmentOnly(string english)
    {
        var matches = Placeholder.Matches(english ?? "");
        if (matches.Count == 0 || matches[0].Index != 0) return false;
        var fixedLength = (english ?? "").Length - matches.Cast<Match>().Sum(m => m.Length);
        if (fixedLength >= MinWholeLineFixed) return false;
        return true;
    }
    /// <summary>
    /// A lazy two-way merge of lists already sorted by CompareTemplates. Ties go to the prefixed
    /// template, so the result matches what sorting both lists together would give.
    /// </summary>
    static IEnumerable<Template> MergeTemplates(List<Template> prefixed, List<Template> unprefixed)
    {
        int left = 0, right = 0;
        while (left < prefixed.Count && right < unprefixed.Count)
            yield return CompareTemplates(prefixed[left], unprefixed[right]) <= 0
                ? prefixed[left++] : unprefixed[right++];
        while (left < prefixed.Count) yield return prefixed[left++];
        while (right < unprefixed.Count) yield return unprefixed[right++];
    }
    /// <summary>
    /// Sorts by most fixed characters first, so the most specific template wins. Equal counts fall
    /// back to ordinal key order, which makes the choice deterministic.
    /// </summary>
    static int CompareTemplates(Template a, Template b)
    {
        int comparison = b.FixedCharacters.CompareTo(a.FixedCharacters);
        return comparison != 0 ? comparison : string.CompareOrdinal(a.Key, b.Key);
    }
    /// <summary>
    /// Placeholder names whose captured text is itself a full message. TryRender renders these
    /// recursively when no key-specific rule applied.
    /// </summary>
    static bool NestedMessagePlaceholder(string name)
    {
        switch (name)
        {
            case "message":
            case "blocker":
            case "e":
            case "why":
            case "reason":
            case "report":
            case "gained":
            case "action":
            case "status":
            case "emblem":
            case "note":
            case "what":
            case "mark":
            case "site":
            case "head":
            case "hint":
            case "text":
            case "notfresh":
            case "waitreason":
            case "wagerlabel":
            case "destroyed":
            case "milestone":
            case "relicname":
            case "relicgods":
            case "hovername":
            case "storeitem":
            case "place":
            case "issue":
            case "reliccategory":
            case "relicheadline":
            case "relicnotice":
            case "storeeffect":
                return true;
        }
        return false;
    }


    /// <summary>
    /// Rebuilds every match table from _english and _selected. Relic headlines are filled first.
    /// Entries are then visited in ordinal key order, so exact-text collisions are resolved and
    /// reported the same way each time. Templates are sorted once and then bucketed by prefix
    /// character.
    /// </summary>
    void BuildMatchers()
    {
        // A selected language or a changed source template must never inherit
        // translations from the previous catalog through the inexpensive
        // UI-call cache. The cache is valid only for one immutable matcher set.
        lock (_rememberedLock)
        {
            _remembered.Clear();
            _rememberedOrder.Clear();
        }
        _exact.Clear();
        _relicHeadlines.Clear();
        _templates.Clear();
        _diagnosticExact.Clear();
        _diagnosticTemplates.Clear();
        _templatesByFirst.Clear();
        _templatesWithoutPrefix.Clear();
        var exactSources = new Dictionary<string, string>(StringComparer.Ordinal);
        var culture = LanguageFiles.Culture(Language);
        foreach (var pair in _english)
            if (pair.Key.StartsWith("relic.item.", StringComparison.Ordinal)
                && pair.Key.EndsWith(".name", StringComparison.Ordinal)
                && _selected.TryGetValue(pair.Key, out var translatedName))
                _relicHeadlines[pair.Value.ToUpperInvariant()] = translatedName.ToUpper(culture);

        foreach (var pair in _english.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (pair.Key.StartsWith("server.generated_name.", StringComparison.Ordinal)
                || pair.Key == "server.raven.found_base"
                || pair.Key == "server.raven.found_camp"
                || pair.Key.StartsWith("ui.trade.event.", StringComparison.Ordinal)
                || pair.Key.StartsWith("ui.trade.reason.", StringComparison.Ordinal)
                || pair.Key.StartsWith("config.material.", StringComparison.Ordinal)
                || pair.Key.StartsWith("ui.format.", StringComparison.Ordinal)
                || pair.Key.StartsWith("ui.counter.", StringComparison.Ordinal)
                || pair.Key == "ui.capture.status.with_progress"
                || pair.Key.StartsWith("ui.hover.", StringComparison.Ordinal))
                continue; // Peer/UI state or productive derivation, not prose.
            // Select gives every English key a _selected value, so this lookup does not fail.
            var translated = _selected[pair.Key];
            var placeholders = Placeholder.Matches(pair.Value);
            if (pair.Key.StartsWith("diagnostic.", StringComparison.Ordinal))
            {
                // Diagnostic entries go into their own tables, which only RenderDiagnostic uses.
                if (placeholders.Count == 0) _diagnosticExact[pair.Value] = translated;
                else _diagnosticTemplates.Add(new Template(pair.Key, pair.Value, translated));
            }
            else if (placeholders.Count == 0)
            {
                // When two keys share the same English text, the first key keeps it. A later key
                // with a different translation is reported as ambiguous, and one with an identical
                // translation is ignored.
                if (!_exact.ContainsKey(pair.Value))
                {
                    _exact[pair.Value] = translated;
                    exactSources[pair.Value] = pair.Key;
                }
                else if (_exact[pair.Value] != translated)
                    AddIssue(SourceText("diagnostic.localization.ambiguous", new Dictionary<string, string>
                    {
                        ["first"] = exactSources[pair.Value], ["second"] = pair.Key
                    }));
            }
            else _templates.Add(new Template(pair.Key, pair.Value, translated));
        }
        // Sorting before bucketing keeps each bucket in CompareTemplates order, which
        // MergeTemplates depends on.
        _templates.Sort(CompareTemplates);
        _diagnosticTemplates.Sort(CompareTemplates);
        foreach (var template in _templates)
        {
            if (template.Prefix.Length == 0) { _templatesWithoutPrefix.Add(template); continue; }
            var first = template.Prefix[0];
            if (!_templatesByFirst.TryGetValue(first, out var values))
                _templatesByFirst[first] = values = new List<Template>();
            values.Add(template);
        }
    }
    /// <summary>
    /// Stores at most MaxReportedIssues issues and only counts the rest.
    /// </summary>
    void AddIssue(string issue)
    {
        if (_issues.Count < MaxReportedIssues) { _issues.Add(issue); return; }
        _omittedIssues++;
    }
    /// <summary>
    /// Parses a flat object of string values. The pre-scan counts the top-level properties and
    /// rejects nesting and arrays. A parsed property count that differs from the scan, as when a
    /// repeated key collapses into one, raises FlatCatalogError. Non-string values are rejected by
    /// key.
    /// </summary>
    static Dictionary<string,string> ReadFlat(string json)
    {
        int expected = CountFlatProperties(json);
        var node = JNode.Parse(json);
        if (node == null || !node.IsObject) throw new FormatException("localization JSON must be one object of key/string pairs");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var properties = node.Properties.ToList();
        if (properties.Count != expected) throw new FormatException(FlatCatalogError);
        foreach (var pair in properties)
        {
            if (pair.Value == null || !pair.Value.IsString)
                throw new FormatException("localization entry '" + pair.Key + "' is not a string");
            result[pair.Key] = pair.Value.AsString("");
        }
        return result;
    }
    /// <summary>
    /// Counts colons outside strings at brace depth 1, which equals the number of top-level
    /// properties; escapes are tracked so that \" does not end a string. Example:
    /// {"a":"x:y","b":"z"} gives 2, because the colon in "x:y" is inside a string. A second-level
    /// brace, any bracket, an unclosed string or unbalanced braces throws, and blank text returns
    /// 0.
    /// </summary>
    static int CountFlatProperties(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return 0;
        bool inString = false, escape = false;
        int depth = 0, count = 0;
        foreach (var ch in json)
        {
            if (inString)
            {
                if (escape) escape = false;
                else if (ch == '\\') escape = true;
                else if (ch == '"') inString = false;
                continue;
            }
            if (ch == '"') inString = true;
            else if (ch == '{') { depth++; if (depth > 1) throw new FormatException(FlatCatalogError); }
            else if (ch == '}') depth--;
            else if (ch == '[' || ch == ']') throw new FormatException(FlatCatalogError);
            else if (ch == ':' && depth == 1) count++;
            if (depth < 0) throw new FormatException(FlatCatalogError);
        }
        if (inString || depth != 0) throw new FormatException(FlatCatalogError);
        return count;
    }
    /// <summary>
    /// Compares placeholder names as sorted lists, so their order may change but each name must
    /// appear the same number of times. Example: "{a} beat {b}" and "{b} lost to {a}" agree.
    /// </summary>
    static bool SamePlaceholders(string english, string translated)
    {
        string[] Names(string text) => Placeholder.Matches(text).Cast<Match>()
            .Select(m => m.Groups[1].Value).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        return Names(english).SequenceEqual(Names(translated));
    }

    static bool SameMarkupOrInputTokens(string english, string translated)
    {
        // Preserve rich-text field names/values, including whether a value is
        // quoted, and Valheim's `$item_...` identifiers in order.
        string[] Tokens(string text) => MarkupOrInputToken.Matches(text)
            .Cast<Match>().Select(m => m.Value).ToArray();
        // Requires exact sequence equality, so Select rejects a translation that drops, adds or
        // reorders a tag or token.
        return Tokens(english).SequenceEqual(Tokens(translated));
    }
}
