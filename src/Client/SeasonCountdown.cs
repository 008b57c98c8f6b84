/*
 * Keeps a one-line season countdown at the top of the HUD and announces when a season starts or
 * ends. Update runs each frame. It hides the line whenever play is obscured, builds the panel on
 * first need, and rewrites the text only when the season, the seconds left, the running flag or
 * the language has changed. Line, Timer and Unit turn those values into localized text.
 * OnSeasonMessage reads a season start or end message from its lines and prints the centre message
 * and chat lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine.UI;

namespace ClanWars.Client
{
    /// <summary>
    /// The world's season, and how long is left of it: a line kept at the top of the screen,
    /// and the messages shown when a season rolls over.
    /// </summary>
    public static class SeasonCountdown
    {
        /// <summary>
        /// Player preference key; 1 shows the countdown and 0 hides it.
        /// </summary>
        public const string PrefKey = "ClanWars_ShowSeasonCountdown";

        static GameObject _root;
        static TextMeshProUGUI _text;
        static string _shown;    // the line on screen, so it is not rewritten every frame for nothing
        /// <summary>
        /// The -1 starting values can never match real values, so the first visible frame always
        /// writes a line.
        /// </summary>
        static int _shownNumber = -1;
        static long _shownSeconds = -1L;
        static bool _shownRunning;
        /// <summary>
        /// Compared by reference, so any new language string forces a rewrite.
        /// </summary>
        static string _shownLanguage;
        static Canvas _canvas;

        /// <summary>Hidden for someone who has turned it off themselves.</summary>
        public static bool Wanted
        {
            // Shows the line when the preference is unset or cannot be read.
            get { try { return PlatformPrefs.GetInt(PrefKey, 1) == 1; } catch { return true; } }
            set { try { PlatformPrefs.SetInt(PrefKey, value ? 1 : 0); } catch { } }
        }

        public static void Update()
        {
            Hud hud = Hud.instance;
            SyncSeason season = ClanClient.Instance.Season;
            // The line is hidden when seasons are off, in the respawn or travel screens, on the
            // large map, or while the loading screen is fading.
            bool show = season.enabled && season.number > 0 && Wanted && hud != null
                && hud.m_rootObject != null && Player.m_localPlayer != null
                && !BedRespawn.Active && !MoshpitTravel.Active
                && !(Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
                && !Fading(hud);

            // Hides the panel but keeps it, so showing it again needs no rebuild.
            if (!show) { if (_root != null) _root.SetActive(false); return; }
            if (_text == null) Build(hud);
            // A failed Build leaves _text null, so nothing is drawn this frame.
            if (_text == null) return;
            _root.SetActive(true);
            bool onTop = ClanUI.IsVisible;
            // The panel's canvas sorts above other UI only while the clan window is open.
            if (_canvas != null && _canvas.overrideSorting != onTop) _canvas.overrideSorting = onTop;

            long left = ClanClient.Instance.SeasonSecondsLeft;
            string language = LocalizationRuntime.Language;
            if (season.number == _shownNumber && season.running == _shownRunning
                && left == _shownSeconds && ReferenceEquals(language, _shownLanguage)
                && _shown != null) return;   // only write a line that has changed
            _shownNumber = season.number;
            _shownRunning = season.running;
            _shownSeconds = left;
            _shownLanguage = language;

            string line = Line(season.number, season.running, left);
            // The cache keys can change while the text stays the same, for example in the same
            // second in a new language with the same wording.
            if (line == _shown) return;
            _shown = line;
            LocalizationRuntime.SetLiteralText(_text, line);
        }

        /// <summary>
        /// Counts as fading while the loading screen is active and not yet almost transparent.
        /// </summary>
        static bool Fading(Hud hud)
        {
            return hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeInHierarchy
                && hud.m_loadingScreen.alpha > 0.01f;
        }

        /// <summary>The line itself: "Clan Wars season 3 starts in 2d 4h" and the same for "ends".</summary>
        public static string Line(int season, bool running, long secondsLeft)
        {
            var values = new Dictionary<string,string>(StringComparer.Ordinal){
                ["season"] = season.ToString(CultureInfo.InvariantCulture),
                ["timer"] = Timer(secondsLeft)
            };
            // A running season counts down to its end; otherwise the line counts down to its
            // start.
            return running
                ? LocalizationRuntime.FormatText("ui.season.ends_in", "Clan Wars season {season} ends in: {timer}", values)
                : LocalizationRuntime.FormatText("ui.season.starts_in", "Clan Wars season {season} starts in: {timer}", values);
        }

        /// <summary>The two biggest units left, never more: 3d 4h, 1h 22m, 6m 2s.</summary>
        public static string Timer(long seconds)
        {
            // Time past zero shows as 0m 0s.
            if (seconds < 0L) seconds = 0L;
            long days = seconds / 86400L;
            long hours = (seconds % 86400L) / 3600L;
            long mins = (seconds % 3600L) / 60L;
            long secs = seconds % 60L;
            // Shows only the two largest units, with the smaller ones dropped. 190000 s is 2 days
            // and 17200 s, which gives "2d 4h".
            if (days > 0L) return Unit("ui.format.days", days, "d") + " " + Unit("ui.format.hours", hours, "h");
            if (hours > 0L) return Unit("ui.format.hours", hours, "h") + " " + Unit("ui.format.minutes", mins, "m");
            return Unit("ui.format.minutes", mins, "m") + " " + Unit("ui.format.seconds", secs, "s");
        }

        static string Unit(string key, long number, string suffix)
        {
            string format = LocalizationRuntime.ByKey(key);
            // Falls back to the number plus a short suffix when the key has no translation, the
            // lookup returns the key itself, or the format lacks the placeholder.
            if (string.IsNullOrEmpty(format) || format == key || format.IndexOf("{number}", StringComparison.Ordinal) < 0)
                format = "{number}" + suffix;
            return format.Replace("{number}", number.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds a translucent bar anchored to the top centre of the HUD, 6 px down and 420 by 26
        /// px, that ignores clicks.
        /// </summary>
        static void Build(Hud hud)
        {
            try
            {
                UiStyle.Harvest();
                Image panel = UiStyle.MakeBlock("ClanWars_SeasonCountdown", hud.m_rootObject.transform,
                    new Color(0.04f, 0.05f, 0.06f, 0.6f));
                panel.raycastTarget = false;
                _root = panel.gameObject;
                _text = UiStyle.MakeText("L", panel.transform, "", 15, ClanUI.Bright, false, TextAlignmentOptions.Center);
                _text.raycastTarget = false;

                RectTransform rt = panel.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(0f, -6f);
                rt.sizeDelta = new Vector2(420f, 26f);
                UiStyle.Stretch(_text.rectTransform, 3f);

                // Gives the panel its own canvas so Update can lift it above the clan window.
                _canvas = _root.AddComponent<Canvas>();
                _canvas.sortingOrder = 5001;
                _canvas.overrideSorting = false;
                _shown = null;
            }
            catch { Destroy(); throw; }
        }

        /// <summary>
        /// Clears every reference so the next visible Update builds the panel again.
        /// </summary>
        public static void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _canvas = null; _text = null; _shown = null;
        }

        /// <summary>A season rolled over: "start|5|seconds left" or "end|4|streak|tag|clan|renown..." for the places.</summary>
        public static void OnSeasonMessage(List<string> lines)
        {
            // Every message needs at least a kind, a season number and one value.
            if (lines == null || lines.Count < 3) return;
            CultureInfo inv = CultureInfo.InvariantCulture;
            string number = lines[1];
            if (lines[0] == "start")
            {
                // An unparsable count leaves 0, which shows as 0m 0s.
                long left; long.TryParse(lines[2], NumberStyles.Integer, inv, out left);
                var values = new Dictionary<string,string>(StringComparer.Ordinal){["season"] = number};
                Compat.ShowCenterMessage(LocalizationRuntime.FormatText("ui.season.begun",
                    "Clan Wars season {season} has begun", values));
                ClanClient.Print(LocalizationRuntime.FormatText("ui.season.begun_detail",
                    "<color=#FFD37A>Raids, relic holding and clan battles earn renown until the season ends in {timer}.</color>",
                    new Dictionary<string,string>(StringComparer.Ordinal){["timer"] = Timer(left)}));
            }
            else if (lines[0] == "end")
            {
                int streak; int.TryParse(lines[2], NumberStyles.Integer, inv, out streak);
                // After the three header entries, each place takes three entries, and a partial
                // last group is dropped. Ten lines give two places.
                int listed = (lines.Count - 3) / 3;
                if (listed <= 0) {
                    string plain = LocalizationRuntime.FormatText("ui.season.no_champion", "Clan Wars season {season} has ended without a champion", new Dictionary<string,string>(StringComparer.Ordinal){["season"] = number});
                    Compat.ShowCenterMessage(plain);
                    ClanClient.Print(plain);
                    return;
                }
                // The first listed place is named champion, with a streak of at least 1.
                string winner = LocalizationRuntime.FormatText("ui.season.champions", "[{tag}] {clan} are the champions of season {season} · Win Streak: {streak}", new Dictionary<string,string>(StringComparer.Ordinal){["tag"] = lines[3], ["clan"] = lines[4], ["season"] = number, ["streak"] = LocalizationRuntime.Count(Math.Max(1, streak), "seasons")});
                Compat.ShowCenterMessage(winner);
                ClanClient.Print(winner);
                for (int i = 0; i < listed; i++)
                {
                    // Place i starts at index 3 + 3i, holding the tag, clan and renown.
                    int at = 3 + i * 3;
                    ClanClient.Print(LocalizationRuntime.FormatText("ui.season.place_line", "{place}. [{tag}] {clan} · {renown} renown", new Dictionary<string,string>(StringComparer.Ordinal){["place"] = (i + 1).ToString(inv), ["tag"] = lines[at], ["clan"] = lines[at + 1], ["renown"] = lines[at + 2]}));
                }
            }
        }
    }
}
