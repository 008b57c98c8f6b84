/*
 * Loads Clan Wars' embedded English catalog, adds the selected language file on top of it, and
 * keeps the resulting catalog and the active language name in shared static state. Initialize must
 * run first; until it succeeds, the text helpers return keys or English unchanged. TextMeshPro
 * components are registered as owned. PrepareText translates values assigned to them and records
 * each English source in Tracked. When the language changes, through Valheim's event or the
 * two-second poll in Update, Reload builds a new catalog, RelocalizeTracked rewrites every live
 * tracked text, and BepInEx config descriptions are replaced by reflection. Separate cached
 * catalogs serve server-side text in other languages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using ClanWars.Client;
using ClanWars.Util;
using TMPro;
using UnityEngine;

namespace ClanWars.I18n
{
    /// <summary>
    /// Owns Clan Wars' embedded English fallback catalog and the active language.
    ///
    /// Mod language files live in BepInEx/config/ClanWars/localization when that
    /// directory exists. It is checked before the backwards compatible bundle
    /// copies next to the plugin DLL.
    /// </summary>
    public static class LocalizationRuntime
    {
        /// <summary>
        /// Manifest resource name read by ReadEmbeddedEnglish. If the resource is missing, that
        /// method throws FileNotFoundException, and Initialize then leaves the runtime not ready.
        /// </summary>
        const string EnglishResource = "ClanWars.Localization.en.json";
        // Generous for thousands of translations, but bounded so a mistake
        // cannot make startup read an unreasonable amount into memory.
        const int MaxCatalogCharacters = 4 * 1024 * 1024;
        /// <summary>
        /// Shared by both size checks in ReadLanguageFile, so a file rejected by byte length and
        /// one rejected while decoding give the same message.
        /// </summary>
        const string CatalogTooLargeError = "localization catalog exceeds the 4 MiB limit";

        /// <summary>
        /// Maps a component's instance ID to what RelocalizeTracked needs to redraw it: the English
        /// source plus an optional key and arguments.
        /// </summary>
        static readonly Dictionary<int, TrackedText> Tracked =
            new Dictionary<int, TrackedText>();
        /// <summary>
        /// Instance IDs of owned texts holding names or player input. PrepareText drops tracking
        /// for these and never rewrites their value.
        /// </summary>
        static readonly HashSet<int> LiteralTexts = new HashSet<int>();
        /// <summary>
        /// The registry of components this class manages. PrepareText acts only on IDs whose weak
        /// reference still resolves to the same component.
        /// </summary>
        static readonly Dictionary<int, WeakReference<TMP_Text>> OwnedTexts =
            new Dictionary<int, WeakReference<TMP_Text>>();
        /// <summary>
        /// The English description of each config entry, captured once, so every language switch
        /// translates from English rather than from the previous translation.
        /// </summary>
        static readonly Dictionary<ConfigEntryBase, string> ConfigEnglish =
            new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// Holds a closure for each entry bound through BindConfig that re-formats its description
        /// key with the saved arguments. Other entries fall back to Render of their English text.
        /// </summary>
        static readonly Dictionary<ConfigEntryBase, Func<string>>
            ConfigTranslations = new Dictionary<ConfigEntryBase, Func<string>>();
        /// <summary>
        /// Reflection handle on the backing field of the Description property, so a description can
        /// be replaced after binding. When it is null, LocalizeConfig does nothing.
        /// </summary>
        static readonly FieldInfo DescriptionField =
            typeof(ConfigEntryBase).GetField(
                "<Description>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// A minimal catalog used by the number, count, duration and distance helpers while
        /// _catalog is null, so they still format through catalog code.
        /// </summary>
        static readonly TranslationCatalog FallbackCatalog =
            TranslationCatalog.FromEnglishJson("{\"ui.runtime.fallback\":\"\"}");
        /// <summary>
        /// Null means not ready. Methods copy it into a local once, so a replacement by Reload
        /// partway through a call does not mix two catalogs.
        /// </summary>
        static volatile TranslationCatalog _catalog;
        /// <summary>
        /// The depth is counted per thread, so BindingOnly reflects only the calls made on the
        /// asking thread.
        /// </summary>
        [ThreadStatic]
        static int _bindingOnlyDepth;
        /// <summary>
        /// True while LocalizeBindings is running, or between EnterPlayerText and LeavePlayerText,
        /// on this thread.
        /// </summary>
        internal static bool BindingOnly => _bindingOnlyDepth > 0;
        internal static void EnterPlayerText() => _bindingOnlyDepth++;
        internal static void LeavePlayerText()
        {
            // Clamped at zero, so an unmatched Leave cannot make later Enter calls fail to raise
            // the depth above zero.
            if (_bindingOnlyDepth > 0) _bindingOnlyDepth--;
        }
        /// <summary>
        /// Matches only the two placeholder names that server hold-name templates may use.
        /// </summary>
        static readonly Regex HoldNamePlaceholder = new Regex(
            @"\{(clantag|number)\}", RegexOptions.CultureInvariant);
        // Allow snake_case names: a placeholder key such as {claim_number} is
        // stored exactly as translators write it. Restricting this to [a-z]+
        // silently left any multi-word placeholder literal in UI text.
        static readonly Regex FormatPlaceholder = new Regex(
            @"\{([a-z0-9_]+)\}", RegexOptions.CultureInvariant);
        /// <summary>
        /// The normalized name of the active language. It stays English until Reload runs.
        /// </summary>
        static string _language = "English";
        /// <summary>
        /// The canonical language of the cached ServerHoldName templates. Null forces them to be
        /// rebuilt on the next call.
        /// </summary>
        static string _serverNameLanguage;
        static string _serverWardTemplate;
        static string _serverOutpostTemplate;
        static string _serverClanLabel;
        static string _pluginDirectory;
        /// <summary>
        /// Prevents Initialize from adding the language-change handler twice when it is called
        /// again.
        /// </summary>
        static bool _subscribed;
        /// <summary>
        /// True while this class writes text itself. PrepareText then passes the value through
        /// without touching Tracked.
        /// </summary>
        static bool _relocalizing;
        /// <summary>
        /// Set once in Initialize. SelectedLanguage reads it to pin a dedicated server to English.
        /// </summary>
        static bool _dedicatedServer;
        /// <summary>
        /// The game time after which Update may poll the language again.
        /// </summary>
        static float _nextLanguageCheck;
        /// <summary>
        /// The most recently used CatalogIn slot. The next two fields hold the slot used before it.
        /// </summary>
        static string _elsewhereLanguage;
        static TranslationCatalog _elsewhereCatalog;
        // The language resolved before the current one, and its catalog. A
        // server's players usually speak two languages; remembering two resolved
        // catalogs lets switching between them reuse an earlier parse.
        static string _elsewhereLanguageBefore;
        static TranslationCatalog _elsewhereCatalogBefore;

        public static string Language => _language;
        /// <summary>
        /// Ready becomes true only after the embedded English catalog has parsed in Initialize.
        /// </summary>
        public static bool Ready => _catalog != null;

        /// <summary>
        /// Builds the English base catalog, applies the selected language, and subscribes once to
        /// Valheim's language event. Calling it again rebuilds everything from the new plugin
        /// directory.
        /// </summary>
        public static void Initialize(string pluginDirectory)
        {
            // Drops server-name and CatalogIn caches, so a reinitialized runtime does not reuse
            // catalogs found through an earlier plugin directory.
            ClearServerNames();
            _pluginDirectory = pluginDirectory ?? "";
            _dedicatedServer = IsDedicatedServerProcess();
            try
            {
                // Reload derives the selected language's catalog from this English base through
                // WithLanguage.
                _catalog = TranslationCatalog.FromEnglishJson(ReadEmbeddedEnglish());
                _catalog.ItemTokenResolver = LocalizeBindings;
                _catalog.ItemNameResolver = ClanClient.ItemName;
                Reload();
                if (!_subscribed)
                {
                    Localization.OnLanguageChange += OnLanguageChange;
                    _subscribed = true;
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing resource or bad JSON, leaves the runtime not
                // ready. Wrappers then return keys or English unchanged.
                _catalog = null;
                Log.Error("Localization could not start; Clan Wars stays in source English: " +
                          e.Message);
            }
        }

        /// <summary>
        /// Unsubscribes and clears every registry and cache, returning the runtime to its state
        /// before Initialize.
        /// </summary>
        public static void Shutdown()
        {
            ClearServerNames();
            if (_subscribed)
            {
                Localization.OnLanguageChange -= OnLanguageChange;
                _subscribed = false;
            }
            Tracked.Clear();
            LiteralTexts.Clear();
            OwnedTexts.Clear();
            ConfigEnglish.Clear();
            ConfigTranslations.Clear();
            _catalog = null;
            _pluginDirectory = "";
            _language = "English";
            _relocalizing = false;
            _dedicatedServer = false;
            // Reset to zero, so the first Update after a new Initialize polls immediately.
            _nextLanguageCheck = 0f;
        }

        /// <summary>
        /// Polls at most every two seconds of the given clock. For example, a check at 10.0 sets
        /// the next one to 12.0, so a call at 11.0 returns at once.
        /// </summary>
        public static void Update(float now)
        {
            TranslationCatalog catalog = _catalog;
            if (catalog == null || now < _nextLanguageCheck) return;
            _nextLanguageCheck = now + 2f;
            // Pruning happens on every poll, so entries for destroyed components go away even when
            // the language never changes.
            PruneTextRegistrations();
            // Valheim's own Localization component persists the active language
            // in player settings. The event is still hooked where available;
            // polling catches the remaining paths without UI replacement.
            string selected = SelectedLanguage();
            // Both names are normalized, so an ordinal comparison is enough. ApplyLanguage runs
            // only on a real change.
            if (!string.Equals(selected, _language, StringComparison.Ordinal))
                ApplyLanguage(selected);
        }

        /// <summary>Shared renderer for formatted, literal and server messages.</summary>
        public static string Render(string englishRendered)
        {
            TranslationCatalog catalog = _catalog;
            // Null and empty input are returned as they are.
            if (catalog == null || string.IsNullOrEmpty(englishRendered)) return englishRendered;
            return catalog.Render(englishRendered);
        }

        /// <summary>Resolve an exact message key.</summary>
        public static string ByKey(string key) =>
            _catalog is TranslationCatalog catalog ? catalog.ByKey(key) : key ?? "";

        /// <summary>
        /// Without a catalog, the source text is returned unchanged.
        /// </summary>
        public static string RenderDiagnostic(string source) =>
            _catalog is TranslationCatalog catalog ? catalog.RenderDiagnostic(source) : source;

        /// <summary>
        /// Before the runtime is ready, log messages built through this method show their raw key.
        /// </summary>
        public static string Diagnostic(string key, IReadOnlyDictionary<string, string> arguments = null) =>
            _catalog is TranslationCatalog catalog ? catalog.FormatLiteral(key, arguments) : key;

        /// <summary>
        /// Forwards a mutable dictionary to the read-only overload.
        /// </summary>
        public static string Diagnostic(string key, Dictionary<string, string> arguments) =>
            Diagnostic(key, (IReadOnlyDictionary<string, string>)arguments);

        /// <summary>Source-language rendering through the catalog resolver path.</summary>
        public static string SourceText(string key,
            IReadOnlyDictionary<string, string> arguments = null) =>
            _catalog is TranslationCatalog catalog ? catalog.SourceText(key, arguments) : key;

        /// <summary>Source-language text for a key, or the given English where the catalog has none.</summary>
        public static string SourceText(string key, string englishFallback,
            IReadOnlyDictionary<string, string> arguments = null)
        {
            // A null result, or one equal to the key, counts as not found, and the caller's
            // English is used instead.
            string source = _catalog is TranslationCatalog catalog ? catalog.EnglishByKey(key) : null;
            if (source == null || source == key) source = englishFallback ?? "";
            // Placeholders with no matching argument stay as written. For example, "{n} of
            // {total}" with only n=3 becomes "3 of {total}".
            return FormatPlaceholder.Replace(source, match =>
                arguments != null && arguments.TryGetValue(match.Groups[1].Value, out string value)
                    ? value ?? "" : match.Value);
        }

        /// <summary>
        /// These helpers use FallbackCatalog before Initialize succeeds, so they never return null
        /// because the runtime is not ready.
        /// </summary>
        public static string Duration(double seconds) => (_catalog ?? FallbackCatalog).Duration(seconds);
        public static string Count(long number, string noun) => (_catalog ?? FallbackCatalog).Count(number, noun);
        public static string Number(long number) => (_catalog ?? FallbackCatalog).Number(number);
        public static string CountCaption(long number, string key) =>
            (_catalog ?? FallbackCatalog).CountCaption(number, key);
        public static string Term(string source, string prefix) =>
            (_catalog ?? FallbackCatalog).FixedTerm(source, prefix);
        public static string Distance(double metres, bool kilometres = true) =>
            (_catalog ?? FallbackCatalog).Distance(metres, kilometres);

        /// <summary>
        /// Picks an ordinal suffix key from the number and formats it through FormatText. A
        /// translation can therefore reorder or replace the suffix, with English as the fallback.
        /// </summary>
        public static string Ordinal(int n)
        {
            Dictionary<string, string> arguments = new Dictionary<string, string>
            {
                ["n"] = n.ToString(CultureInfo.InvariantCulture)
            };
            // English has the 11/12/13 exception applied to the final two
            // digits, so 111/112/113 take "th" as well.
            int last = Math.Abs(n) % 100;
            // Examples: 112 gives last=12, so "th". 21 gives tail=1, so "st". For -3, Math.Abs
            // gives 3, so "rd" with n formatted as "-3".
            int tail = Math.Abs(n) % 10;
            if (last >= 11 && last <= 13) return FormatText("ui.ordinal.th", "{n}th", arguments);
            switch (tail)
            {
                case 1: return FormatText("ui.ordinal.st", "{n}st", arguments);
                case 2: return FormatText("ui.ordinal.nd", "{n}nd", arguments);
                case 3: return FormatText("ui.ordinal.rd", "{n}rd", arguments);
                default: return FormatText("ui.ordinal.th", "{n}th", arguments);
            }
        }

        /// <summary>
        /// Zero or negative times show "-". Otherwise the UTC date uses the short date pattern of
        /// the active language's culture.
        /// </summary>
        public static string DateUtc(long unix)
        {
            if (unix <= 0) return "-";
            DateTime time = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
            return time.ToString("d", LanguageFiles.Culture(_language)) + " UTC";
        }

        /// <summary>
        /// Shows the time in the machine's local zone. A translator may supply a custom format
        /// under the ui.format.timestamp key.
        /// </summary>
        public static string Timestamp(long unix)
        {
            if (unix <= 0) return "-";
            DateTimeOffset time = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime();
            CultureInfo culture = LanguageFiles.Culture(_language);
            string format = ByKey("ui.format.timestamp");
            // ByKey returns the key itself when no format is defined, so the culture's general "g"
            // pattern is used.
            if (format == "ui.format.timestamp") return time.ToString("g", culture);
            // A malformed custom format throws FormatException and falls back to "g" instead of
            // breaking the caller.
            try { return time.ToString(format, culture); }
            catch (FormatException) { return time.ToString("g", culture); }
        }

        /// <summary>
        /// Builds a ward or outpost name in the given language. For example, the template
        /// "{clantag} Ward {number}" with tag ABC and number 3 gives "ABC Ward 3". Templates are
        /// cached per canonical language, so only a language change makes it re-read files.
        /// </summary>
        public static string ServerHoldName(string language, string clanTag, bool outpost,
            int number)
        {
            string canonical = LanguageFiles.Canonical(language);
            if (!string.Equals(canonical, _serverNameLanguage, StringComparison.Ordinal))
            {
                string ward = "{clantag} Ward {number}";
                string outpostTemplate = "{clantag} Outpost {number}";
                string clan = "Clan";
                try
                {
                    // A separate catalog, so building server names never replaces the player's
                    // active catalog.
                    TranslationCatalog catalog = TranslationCatalog.FromEnglishJson(ReadEmbeddedEnglish());
                    string path = FindLanguageFile(canonical);
                    catalog.Select(canonical, path != null ? ReadLanguageFile(path) : null);
                    string candidateWard = catalog.ByKey("server.generated_name.ward");
                    string candidateOutpost = catalog.ByKey("server.generated_name.outpost");
                    string candidateClan = catalog.ByKey("server.generated_name.clan");
                    // The way the clan label reads belongs in the language file,
                    // not in C#; it stands in when no clan tag is given.
                    if (!string.IsNullOrWhiteSpace(candidateClan) &&
                        candidateClan != "server.generated_name.clan") clan = candidateClan;
                    // A translated template is used only if it passes ValidServerNameTemplate.
                    // Otherwise the English default above stays.
                    if (ValidServerNameTemplate(candidateWard)) ward = candidateWard;
                    if (ValidServerNameTemplate(candidateOutpost)) outpostTemplate = candidateOutpost;
                }
                catch { }
                _serverWardTemplate = ward;
                _serverOutpostTemplate = outpostTemplate;
                _serverClanLabel = clan;
                _serverNameLanguage = canonical;
            }
            // Only null is replaced by the clan label. An empty tag stays empty.
            string tag = clanTag ?? _serverClanLabel;
            string numberText = number.ToString(CultureInfo.InvariantCulture);
            // Each match is either clantag or number, because the regex accepts nothing else.
            return HoldNamePlaceholder.Replace(outpost ? _serverOutpostTemplate : _serverWardTemplate,
                match => match.Groups[1].Value == "clantag" ? tag : numberText);
        }

        /// <summary>
        /// The catalog for a language other than the one already loaded, in
        /// English when that language file is missing or unreadable.
        /// The server writes every doom broadcast and ward transfer in its
        /// language, including text for players who play in English. Expects
        /// the runtime lock.
        /// </summary>
        public static TranslationCatalog CatalogIn(string language)
        {
            // Returns a full catalog for another language, using two cached slots so alternating
            // between two languages needs no new parse.
            string canonical = LanguageFiles.Canonical(language);
            // ClearServerNames empties only the current slot, so an empty current slot means the
            // older slot also comes from a previous run and is dropped.
            if (_elsewhereCatalog == null)
            {
                _elsewhereLanguageBefore = null;
                _elsewhereCatalogBefore = null;
            }
            if (_elsewhereCatalog != null &&
                string.Equals(canonical, _elsewhereLanguage, StringComparison.Ordinal))
                return _elsewhereCatalog;
            // The language resolved before the current one: swap the two slots.
            if (_elsewhereCatalogBefore != null &&
                string.Equals(canonical, _elsewhereLanguageBefore, StringComparison.Ordinal))
            {
                // For example, with German current and French before, asking for French makes
                // French current and German before, with no parse.
                TranslationCatalog swap = _elsewhereCatalogBefore;
                _elsewhereLanguageBefore = _elsewhereLanguage;
                _elsewhereCatalogBefore = _elsewhereCatalog;
                _elsewhereLanguage = canonical;
                _elsewhereCatalog = swap;
                return swap;
            }
            TranslationCatalog catalog = null;
            try
            {
                catalog = TranslationCatalog.FromEnglishJson(ReadEmbeddedEnglish());
                string path = FindLanguageFile(canonical);
                // A missing file is reported only for a language other than English. That language
                // then gets the English catalog.
                if (path == null && !string.Equals(canonical, "English", StringComparison.Ordinal))
                    Log.Warn("No " + canonical + " language file was found for text the server writes " +
                             "in DefaultLanguage; it is written in English.");
                if (path != null) catalog.Select(canonical, ReadLanguageFile(path));
                else catalog.Select("English", null);
                // Each problem the catalog found in the file is logged, but the catalog is still
                // used.
                foreach (string issue in catalog.Issues)
                    Log.Warn("The " + canonical + " language file has a problem: " + issue);
            }
            catch (Exception e)
            {
                Log.Warn("The " + canonical + " language file could not be read (" +
                         e.Message + "); text the server writes in DefaultLanguage is written in English.");
                // Retries with English alone. If even that fails, catalog stays null and
                // FallbackCatalog is stored below.
                try
                {
                    catalog = TranslationCatalog.FromEnglishJson(ReadEmbeddedEnglish());
                    catalog.Select("English", null);
                }
                catch { catalog = null; }
            }
            // Keep the slot this call overwrites, so alternating between two
            // languages costs one parse each, not one per call.
            _elsewhereLanguageBefore = _elsewhereLanguage;
            _elsewhereCatalogBefore = _elsewhereCatalog;
            // The current slot never holds null, so callers always get a usable catalog.
            _elsewhereCatalog = catalog ?? FallbackCatalog;
            _elsewhereLanguage = canonical;
            return _elsewhereCatalog;
        }

        /// <summary>
        /// Format a key with literal arguments against an explicit catalog
        /// (<see cref="CatalogIn"/>), falling back to the English text
        /// when the key is absent there too. Expects the runtime lock.
        /// </summary>
        public static string FormatIn(TranslationCatalog catalog, string key, string englishFallback,
            IReadOnlyDictionary<string, string> literalArguments)
        {
            // Like FormatText, but against the catalog passed in. It does not run
            // LocalizeBindings, so $ tokens stay as written.
            string source = catalog != null && key != null ? catalog.ByKey(key) : null;
            if (source == null || source == key) source = englishFallback ?? "";
            return FormatPlaceholder.Replace(source, match =>
            {
                string value;
                return literalArguments != null &&
                       literalArguments.TryGetValue(match.Groups[1].Value, out value)
                    ? value ?? "" : match.Value;
            });
        }

        /// <summary>
        /// Resets the server-name cache and the current CatalogIn slot. The older CatalogIn slot is
        /// discarded on the next CatalogIn call.
        /// </summary>
        static void ClearServerNames()
        {
            _elsewhereLanguage = null;
            _elsewhereCatalog = null;
            _serverNameLanguage = null;
            _serverWardTemplate = null;
            _serverOutpostTemplate = null;
            _serverClanLabel = null;
        }

        /// <summary>
        /// Accepts a template of at most 256 characters with exactly one {clantag} and one
        /// {number}, in either order. The remaining text must have no control characters, angle
        /// brackets, $ or braces. For example, "{number} {number}" fails, and so does
        /// "&lt;b&gt;{clantag}&lt;/b&gt; {number}".
        /// </summary>
        static bool ValidServerNameTemplate(string template)
        {
            if (string.IsNullOrWhiteSpace(template) || template.Length > 256)
                return false;
            MatchCollection placeholders = HoldNamePlaceholder.Matches(template);
            if (placeholders.Count != 2 ||
                placeholders[0].Groups[1].Value == placeholders[1].Groups[1].Value)
                return false;
            string textOnly = HoldNamePlaceholder.Replace(template, "");
            for (int i = 0; i < textOnly.Length; i++)
            {
                char character = textOnly[i];
                if (char.IsControl(character) || character == '<' || character == '>' ||
                    character == '$' || character == '{' || character == '}')
                    return false;
            }
            return true;
        }

        // Registers ownership of a text. Dictionary entries hold weak references
        // so destroyed UI components are not retained; the periodic prune removes
        // orphaned entries, which matters for frequently rebuilt browser rows.
        public static void RegisterText(TMP_Text text)
        {
            // Unity destroyed objects compare equal to null here, so a destroyed component is not
            // registered.
            if (text == null) return;
            int instanceId = text.GetInstanceID();
            // Registering again marks the component as translatable, even if it was literal
            // before.
            LiteralTexts.Remove(instanceId);
            WeakReference<TMP_Text> existing;
            TMP_Text owner;
            // Tracking is kept only if this same live component was already owned. Otherwise any
            // entry under the ID is stale and is removed.
            if (!OwnedTexts.TryGetValue(instanceId, out existing) ||
                !existing.TryGetTarget(out owner) || !object.ReferenceEquals(owner, text))
                Tracked.Remove(instanceId);
            OwnedTexts[instanceId] = new WeakReference<TMP_Text>(text);
        }

        /// <summary>Retain ownership while intentionally leaving a name or player-entered value untouched.</summary>
        public static void RegisterLiteralText(TMP_Text text)
        {
            // RegisterText clears the literal flag, so it has to run before the flag is added.
            if (text == null) return;
            RegisterText(text);
            int instanceId = text.GetInstanceID();
            LiteralTexts.Add(instanceId);
            Tracked.Remove(instanceId);
        }

        /// <summary>
        /// The literal flag is set before the assignment, so any PrepareText call for this
        /// assignment finds the text literal and leaves the value alone.
        /// </summary>
        public static void SetLiteralText(TMP_Text text, string value)
        {
            if (text == null) return;
            RegisterLiteralText(text);
            text.text = value;
        }

        /// <summary>
        /// Assigns English outside _relocalizing, so PrepareText may translate it and track it
        /// anew. The old tracked entry is removed first.
        /// </summary>
        public static void SetLocalizedText(TMP_Text text, string english)
        {
            if (text == null) return;
            RegisterText(text);
            Tracked.Remove(text.GetInstanceID());
            text.text = english;
        }

        /// <summary>
        /// The record RelocalizeTracked re-renders. TypedArguments take precedence over Arguments.
        /// When both are null, English is run through Render as a whole.
        /// </summary>
        sealed class TrackedText
        {
            public readonly WeakReference<TMP_Text> Target;
            public readonly string English;
            public readonly string Key;
            public readonly IReadOnlyDictionary<string, string> Arguments;
            public readonly IReadOnlyDictionary<string, LocalizedArgument> TypedArguments;
            public TrackedText(WeakReference<TMP_Text> target, string english, string key = null,
                IReadOnlyDictionary<string, string> arguments = null,
                IReadOnlyDictionary<string, LocalizedArgument> typedArguments = null)
            {
                Target = target;
                English = english;
                Key = key;
                Arguments = arguments;
                TypedArguments = typedArguments;
            }
        }

        /// <summary>
        /// Copies the arguments with an ordinal comparer, so the caller changing its dictionary
        /// later does not change what is re-rendered. The text is written under _relocalizing, so
        /// PrepareText cannot replace this entry. The previous flag is restored to allow nesting.
        /// </summary>
        public static void SetFormattedText(TMP_Text text, string key, string englishFallback,
            IReadOnlyDictionary<string, string> literalArguments = null)
        {
            if (text == null) return;
            Dictionary<string, string> copy =
                new Dictionary<string, string>(StringComparer.Ordinal);
            if (literalArguments != null)
                foreach (KeyValuePair<string, string> pair in literalArguments)
                    copy[pair.Key] = pair.Value;
            RegisterText(text);
            TrackedText tracked = new TrackedText(
                new WeakReference<TMP_Text>(text), englishFallback, key, copy);
            bool saved = _relocalizing;
            _relocalizing = true;
            try { text.text = RenderTracked(tracked); }
            finally { _relocalizing = saved; }
            // Stored after RegisterText, which may remove entries for this ID, so the new entry
            // survives.
            Tracked[text.GetInstanceID()] = tracked;
        }

        /// <summary>
        /// Always renders in the current catalog, which is why RelocalizeTracked can call it again
        /// after a language change.
        /// </summary>
        static string RenderTracked(TrackedText tracked)
        {
            if (tracked.TypedArguments != null)
                return FormatTyped(tracked.Key, tracked.English, tracked.TypedArguments);
            return tracked.Arguments == null ? Render(tracked.English) :
                FormatText(tracked.Key, tracked.English, tracked.Arguments);
        }

        public static string FormatTyped(string key, string englishFallback,
            IReadOnlyDictionary<string, LocalizedArgument> arguments)
        {
            // LocalizeBindings is passed along, so typed formatting can resolve $ bindings too.
            return (_catalog ?? FallbackCatalog).Format(key, englishFallback, arguments,
                LocalizeBindings);
        }

        /// <summary>
        /// The typed counterpart of SetFormattedText. It follows the same order of copying the
        /// arguments, registering, rendering under _relocalizing, and then tracking.
        /// </summary>
        public static void SetTypedText(this TMP_Text text, string key, string englishFallback,
            IReadOnlyDictionary<string, LocalizedArgument> arguments)
        {
            if (text == null) return;
            Dictionary<string, LocalizedArgument> copy =
                new Dictionary<string, LocalizedArgument>(StringComparer.Ordinal);
            if (arguments != null) foreach (KeyValuePair<string, LocalizedArgument> pair in arguments)
                copy[pair.Key] = pair.Value;
            RegisterText(text);
            TrackedText tracked = new TrackedText(new WeakReference<TMP_Text>(text),
                englishFallback, key, null, copy);
            bool saved = _relocalizing;
            _relocalizing = true;
            try { text.text = RenderTracked(tracked); }
            finally { _relocalizing = saved; }
            Tracked[text.GetInstanceID()] = tracked;
        }

        /// <summary>
        /// Looks up the key and falls back to the given English, treating a result equal to the key
        /// as missing. $ bindings are resolved on the template before arguments are substituted, so
        /// argument values are inserted as given and are never passed to Valheim's Localize.
        /// </summary>
        public static string FormatText(string key, string englishFallback,
            IReadOnlyDictionary<string, string> literalArguments)
        {
            TranslationCatalog catalog = _catalog;
            string source = catalog != null && key != null ? catalog.ByKey(key) : null;
            if (source == null || source == key) source = englishFallback ?? "";
            source = LocalizeBindings(source);
            return FormatPlaceholder.Replace(source, match =>
            {
                string value;
                return literalArguments != null &&
                    literalArguments.TryGetValue(match.Groups[1].Value, out value)
                    ? value ?? "" : match.Value;
            });
        }

        // Let Valheim's Localization resolve $bindings such as key names while
        // the depth counter marks the call as binding-only.
        public static string LocalizeBindings(string text)
        {
            // Fast path: text without $ cannot contain a binding.
            if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
                return text;
            // Before Valheim's Localization exists, the text is returned unchanged.
            if (Localization.instance == null)
                return text;
            // The depth makes BindingOnly true during Localize on this thread. The finally block
            // restores it even if Localize throws.
            _bindingOnlyDepth++;
            try { return Localization.instance.Localize(text); }
            finally { _bindingOnlyDepth--; }
        }

        /// <summary>
        /// Forgets a component only if the registry entry is this same component, so an ID reused
        /// by another registration is left alone.
        /// </summary>
        public static void UnregisterText(TMP_Text text)
        {
            if (text == null) return;
            int instanceId = text.GetInstanceID();
            WeakReference<TMP_Text> existing;
            TMP_Text owner;
            if (!OwnedTexts.TryGetValue(instanceId, out existing) ||
                !existing.TryGetTarget(out owner) || !object.ReferenceEquals(owner, text))
                return;
            OwnedTexts.Remove(instanceId);
            LiteralTexts.Remove(instanceId);
            Tracked.Remove(instanceId);
        }

        /// <summary>
        /// Copies text between components in one of three ways. A literal source makes the
        /// destination literal. A tracked source and an owned destination give the destination the
        /// same tracking. Anything else is a plain assignment.
        /// </summary>
        public static void CopyText(TMP_Text destination, TMP_Text source)
        {
            if (destination == null || source == null) return;
            int sourceInstance = source.GetInstanceID();
            int destinationInstance = destination.GetInstanceID();
            WeakReference<TMP_Text> literalOwner;
            TMP_Text literalTarget;
            if (LiteralTexts.Contains(sourceInstance) &&
                OwnedTexts.TryGetValue(sourceInstance, out literalOwner) &&
                literalOwner.TryGetTarget(out literalTarget) &&
                object.ReferenceEquals(literalTarget, source))
            {
                SetLiteralText(destination, source.text);
                return;
            }
            WeakReference<TMP_Text> destinationOwner;
            TMP_Text ownedDestination;
            // An owned destination that is about to receive a non-literal text loses its literal
            // flag.
            if (OwnedTexts.TryGetValue(destinationInstance, out destinationOwner) &&
                destinationOwner.TryGetTarget(out ownedDestination) &&
                object.ReferenceEquals(ownedDestination, destination))
                LiteralTexts.Remove(destinationInstance);
            TrackedText trackedSource;
            TMP_Text target;
            WeakReference<TMP_Text> ownerRef;
            TMP_Text owner;
            if (!Tracked.TryGetValue(sourceInstance, out trackedSource) ||
                !trackedSource.Target.TryGetTarget(out target) ||
                !object.ReferenceEquals(target, source) ||
                !OwnedTexts.TryGetValue(destinationInstance, out ownerRef) ||
                !ownerRef.TryGetTarget(out owner) || !object.ReferenceEquals(owner, destination))
            {
                // Assigned outside _relocalizing, so PrepareText may still translate and track the
                // copied text.
                destination.text = source.text;
                return;
            }

            bool saved = _relocalizing;
            _relocalizing = true;
            try { destination.text = source.text; }
            finally { _relocalizing = saved; }
            // The new entry points at the destination but shares the source's English, key and
            // argument dictionaries, so both re-render alike.
            Tracked[destinationInstance] = new TrackedText(
                new WeakReference<TMP_Text>(destination), trackedSource.English,
                trackedSource.Key, trackedSource.Arguments, trackedSource.TypedArguments);
        }

        /// <summary>
        /// Translate text being assigned to an owned component and track its
        /// English source so it can be relocalized later; literal names and
        /// chat bodies stay untranslated.
        /// </summary>
        public static void PrepareText(TMP_Text text, ref string value)
        {
            // Nothing happens before the runtime is ready, or while this class is writing text
            // itself.
            if (_catalog == null || text == null || _relocalizing) return;
            int instanceId = text.GetInstanceID();
            WeakReference<TMP_Text> ownerRef;
            TMP_Text owner;
            // An unowned component, or an ID now bound to another component, has all its records
            // cleared, and the value passes through untranslated.
            if (!OwnedTexts.TryGetValue(instanceId, out ownerRef) ||
                !ownerRef.TryGetTarget(out owner) || owner == null || !object.ReferenceEquals(owner, text))
            {
                OwnedTexts.Remove(instanceId);
                LiteralTexts.Remove(instanceId);
                Tracked.Remove(instanceId);
                return;
            }
            if (LiteralTexts.Contains(instanceId)) { Tracked.Remove(instanceId); return; }
            // An empty value clears tracking, so a later language change does not restore old
            // text.
            if (string.IsNullOrEmpty(value))
            {
                Tracked.Remove(instanceId);
                return;
            }
            string rendered;
            // When the catalog cannot render the value, it is assigned as given and is not
            // tracked.
            if (!_catalog.TryRender(value, out rendered))
            {
                Tracked.Remove(instanceId);
                return;
            }
            // The untranslated value is stored as the English source before the ref is replaced
            // with the translation.
            Tracked[instanceId] = new TrackedText(new WeakReference<TMP_Text>(text),
                value, null, null);
            value = rendered;
        }

        /// <summary>
        /// Binds the entry with an English description formatted from the key and arguments, and
        /// records how to translate it later. The arguments are copied, so the stored closure
        /// always uses the values given at bind time.
        /// </summary>
        public static ConfigEntry<T> BindConfig<T>(ConfigFile config, string section, string name,
            T defaultValue, string descriptionKey, IReadOnlyDictionary<string, string> arguments = null)
        {
            Dictionary<string, string> copy = new Dictionary<string, string>(StringComparer.Ordinal);
            if (arguments != null)
                foreach (KeyValuePair<string, string> pair in arguments) copy[pair.Key] = pair.Value;
            // Before the runtime is ready, the key itself becomes the description source and the
            // later fallback.
            string source = _catalog != null ? _catalog.EnglishByKey(descriptionKey) : descriptionKey;
            string description = FormatPlaceholder.Replace(source, match =>
            {
                string value;
                return copy.TryGetValue(match.Groups[1].Value, out value) ? value ?? "" : match.Value;
            });
            ConfigEntry<T> entry = config.Bind(section, name, defaultValue, description);
            ConfigEnglish[entry] = description;
            // The closure formats in whatever catalog is current when it runs, with the English
            // source as fallback when the key is missing.
            ConfigTranslations[entry] = () => FormatText(descriptionKey, source, copy);
            return entry;
        }

        /// <summary>
        /// Prefers the BindConfig closure. Entries bound elsewhere get their stored English run
        /// through Render.
        /// </summary>
        static string ConfigText(ConfigEntryBase entry, string english)
        {
            Func<string> translate;
            return ConfigTranslations.TryGetValue(entry, out translate) ? translate() :
                Render(english);
        }

        /// <summary>
        /// Translates the description of every entry in the file. Entries not bound through
        /// BindConfig have their original English captured on first visit, so later passes start
        /// from English. A failed reflection write is logged, and the loop goes on with the next
        /// entry.
        /// </summary>
        public static void LocalizeConfig(ConfigFile config)
        {
            if (_catalog == null || config == null || DescriptionField == null) return;
            foreach (ConfigEntryBase entry in config.GetConfigEntries())
            {
                string english;
                if (!ConfigEnglish.TryGetValue(entry, out english))
                {
                    english = entry.Description?.Description ?? "";
                    ConfigEnglish[entry] = english;
                }
                ConfigDescription old = entry.Description ?? ConfigDescription.Empty;
                ConfigDescription updated = new ConfigDescription(ConfigText(entry, english),
                    old.AcceptableValues, old.Tags);
                try { DescriptionField.SetValue(entry, updated); }
                catch (Exception e) { ConfigDescriptionFailed(entry, e); }
            }
        }

        static void OnLanguageChange()
        {
            // Re-reads the selection instead of trusting the event, so a dedicated server still
            // resolves to English.
            ApplyLanguage(SelectedLanguage());
        }

        /// <summary>
        /// Reload comes first, so the tracked texts, the ClanUI refresh and the config descriptions
        /// all render with the new catalog. It covers every entry in ConfigEnglish, including those
        /// captured by LocalizeConfig.
        /// </summary>
        static void ApplyLanguage(string language)
        {
            Reload(language);
            RelocalizeTracked();
            ClanUI.MarkDirty();
            foreach (KeyValuePair<ConfigEntryBase, string> pair in ConfigEnglish)
            {
                ConfigEntryBase entry = pair.Key;
                ConfigDescription old = entry.Description ?? ConfigDescription.Empty;
                try
                {
                    // The null-conditional makes this a no-op when the reflection field could not
                    // be found.
                    DescriptionField?.SetValue(entry, new ConfigDescription(
                        ConfigText(entry, pair.Value), old.AcceptableValues, old.Tags));
                }
                catch (Exception e)
                {
                    ConfigDescriptionFailed(entry, e);
                }
            }
        }

        static void Reload() => Reload(SelectedLanguage());

        /// <summary>
        /// Logs the entry's definition and the exception message through the catalog, so the
        /// warning itself is localized.
        /// </summary>
        static void ConfigDescriptionFailed(ConfigEntryBase entry, Exception error)
        {
            Log.Warn(Diagnostic("diagnostic.localization.config_failed", new Dictionary<string, string>
            {
                ["key"] = entry.Definition.ToString(),
                ["detail"] = error.Message
            }));
        }

        /// <summary>
        /// Does nothing until Initialize has set the English base. A file that cannot be read is
        /// logged, and WithLanguage then gets null content.
        /// </summary>
        static void Reload(string language)
        {
            if (_catalog == null) return;
            _language = LanguageFiles.Normalize(language);
            string path = FindLanguageFile(_language);
            string content = null;
            if (path != null)
            {
                try { content = ReadLanguageFile(path); }
                catch (Exception e)
                {
                    Log.Warn(Diagnostic("diagnostic.localization.file_failed", new Dictionary<string, string>
                    {
                        ["path"] = path,
                        ["detail"] = e.Message
                    }));
                }
            }
            // The new catalog is derived from the current one and swapped in with a single
            // reference write.
            _catalog = _catalog.WithLanguage(_language, content);
            // A missing file for a language other than English is informational, and the language
            // still takes effect through the English text.
            if (path == null && !string.Equals(_language, "English", StringComparison.OrdinalIgnoreCase))
                Log.Info(Diagnostic("diagnostic.localization.file_missing",
                    new Dictionary<string, string> { ["language"] = _language }));
            else if (content != null)
                Log.Info(Diagnostic("diagnostic.localization.loaded", new Dictionary<string, string>
                {
                    ["language"] = _language,
                    ["path"] = path
                }));
            // Each issue is rendered through RenderDiagnostic before it is inserted into the
            // warning.
            foreach (string issue in _catalog.Issues)
                Log.Warn(Diagnostic("diagnostic.localization.issue", new Dictionary<string, string>
                {
                    ["reason"] = RenderDiagnostic(issue)
                }));
        }

        /// <summary>
        /// Redraws every live tracked text under _relocalizing, so PrepareText does not replace
        /// entries while they are written. Dead IDs are collected first and removed after the loop,
        /// because the dictionary cannot change during enumeration.
        /// </summary>
        static void RelocalizeTracked()
        {
            PruneTextRegistrations();
            _relocalizing = true;
            try
            {
                List<int> deadKeys = new List<int>();
                foreach (KeyValuePair<int, TrackedText> pair in Tracked)
                {
                    TMP_Text text;
                    if (!pair.Value.Target.TryGetTarget(out text) || text == null)
                        deadKeys.Add(pair.Key);
                    else
                        text.text = RenderTracked(pair.Value);
                }
                foreach (int key in deadKeys) Tracked.Remove(key);
            }
            finally { _relocalizing = false; }
        }

        /// <summary>
        /// First drops IDs whose owned component is gone, together with their literal and tracked
        /// records. It then drops tracked entries that are no longer owned or whose own target is
        /// gone.
        /// </summary>
        static void PruneTextRegistrations()
        {
            List<int> dead = new List<int>();
            foreach (KeyValuePair<int, WeakReference<TMP_Text>> pair in OwnedTexts)
            {
                TMP_Text target;
                if (!pair.Value.TryGetTarget(out target) || target == null) dead.Add(pair.Key);
            }
            foreach (int key in dead)
            {
                OwnedTexts.Remove(key);
                LiteralTexts.Remove(key);
                Tracked.Remove(key);
            }
            // The same list is reused for the second pass.
            dead.Clear();
            foreach (KeyValuePair<int, TrackedText> pair in Tracked)
            {
                TMP_Text target;
                if (!OwnedTexts.ContainsKey(pair.Key) ||
                    !pair.Value.Target.TryGetTarget(out target) || target == null) dead.Add(pair.Key);
            }
            foreach (int key in dead) Tracked.Remove(key);
        }

        /// <summary>
        /// Any exception, including a missing Localization instance, yields English.
        /// </summary>
        static string SelectedLanguage()
        {
            try
            {
                // A dedicated server process has no player language selection;
                // it always uses English, and any failure falls back to English too.
                if (_dedicatedServer) return "English";
                return LanguageFiles.Normalize(Localization.instance.GetSelectedLanguage());
            }
            catch { return "English"; }
        }

        /// <summary>
        /// Recognizes a dedicated server by a case-insensitive match on the process name. Any
        /// failure reads as not a server.
        /// </summary>
        static bool IsDedicatedServerProcess()
        {
            try
            {
                using (System.Diagnostics.Process process =
                    System.Diagnostics.Process.GetCurrentProcess())
                    return process.ProcessName.IndexOf("valheim_server", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// The config directory is passed first, then the plugin's localization folder, then the
        /// plugin directory itself.
        /// </summary>
        static string FindLanguageFile(string language)
        {
            string[] directories = {
                System.IO.Path.Combine(Paths.ConfigPath, "ClanWars", "localization"),
                System.IO.Path.Combine(_pluginDirectory ?? "", "localization"),
                _pluginDirectory
            };
            return LanguageFiles.FindExisting(language, directories);
        }

        /// <summary>
        /// Reads the whole embedded English JSON. A missing resource throws, and callers treat that
        /// as a failed start or a failed catalog build.
        /// </summary>
        static string ReadEmbeddedEnglish()
        {
            using (System.IO.Stream stream =
                typeof(LocalizationRuntime).Assembly.GetManifestResourceStream(EnglishResource))
            {
                if (stream == null) throw new System.IO.FileNotFoundException(
                    "embedded localization resource " + EnglishResource);
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Reading shares write and delete access, so other processes editing the file do not block
        /// it. The decoder is strict UTF-8, so invalid bytes throw, and a byte-order mark is
        /// detected and skipped.
        /// </summary>
        static string ReadLanguageFile(string path)
        {
            // Size comes from the open stream, not the directory entry read moments earlier.
            using (System.IO.FileStream input = new System.IO.FileStream(path,
                System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
            {
                // UTF-8 never decodes to more characters than it has bytes, so a file within the
                // byte limit cannot exceed the character limit on length alone.
                if (input.Length > MaxCatalogCharacters)
                    throw new System.IO.InvalidDataException(CatalogTooLargeError);
                using (System.IO.StreamReader reader = new System.IO.StreamReader(input,
                    new UTF8Encoding(false, true), true, 4096, false))
                {
                    // Starting capacity is capped at 262,144 characters, so even a file near the
                    // limit does not preallocate its full size.
                    StringBuilder builder = new StringBuilder((int)Math.Min(input.Length, 262144));
                    char[] buffer = new char[4096];
                    int read;
                    while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Written as a subtraction so the sum cannot overflow. For example, with
                        // 4,194,000 characters held and 4,096 more read, the limit is passed,
                        // because 4,194,000 is greater than 4,190,208.
                        if (builder.Length > MaxCatalogCharacters - read)
                            throw new System.IO.InvalidDataException(CatalogTooLargeError);
                        builder.Append(buffer, 0, read);
                    }
                    return builder.ToString();
                }
            }
        }
    }
}
