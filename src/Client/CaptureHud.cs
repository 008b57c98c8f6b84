using ClanWars.Model;
using ClanWars.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    /// <summary>
    /// A thin band at the top of the screen while a ward sits in a capture.
    /// </summary>
    public static class CaptureHud
    {
        static TextMeshProUGUI _text;
        static GameObject _root;
        // The labels are rebuilt every frame, and rewriting one re-runs TMP's
        // layout and costs garbage. The seconds clock is the worst of it: the
        // clock ticks locally while the rest of the state changes only when a
        // message arrives. Rewrite the band only when what it shows changes.
        static Shown _shown;
        static bool _written;

        /// <summary>
        /// Only a raid whose counts are visible and whose state is 1 is shown. The first such raid
        /// in the list wins, and an empty or missing list gives null.
        /// </summary>
        static UiRaid ShownRaid(ClanStateView state)
        {
            if (state == null || state.raids == null) return null;
            foreach (UiRaid r in state.raids)
                if (r.countsVisible && r.state == SyncRaid.Active) return r;
            return null;
        }

        /// <summary>
        /// Records the new reading as a side effect, so that a false result here is what leads to
        /// the label being written. After Build or Destroy clears _written, the first reading
        /// always counts as changed.
        /// </summary>
        static bool Unchanged(Shown now)
        {
            if (_written && _shown.Same(now)) return true;
            _shown = now;
            _written = true;
            return false;
        }

        public static void Update()
        {
            Hud hud = Hud.instance;
            // The band hides under the clan panel, a bed respawn, a moshpit trip or the large map.
            // It keeps its state, so when it comes back it compares against what it last wrote.
            if (ClanUI.IsVisible || BedRespawn.Active || MoshpitTravel.Active || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large))
            {
                if (_root != null) _root.SetActive(false);
                return;
            }
            UiRaid shown = ShownRaid(ClanClient.Instance.State);
            UiClanBattle cb = ClanClient.Instance.State.clanBattle;
            // A clan battle in state 2 that the local player is fighting takes the band over from
            // any raid.
            if (cb != null && cb.state == (int)ClanBattleState.Fighting && cb.meFighting && hud != null && hud.m_rootObject != null && Player.m_localPlayer != null)
            {
                // Build can throw and clear _text. The second check stops a frame from touching a
                // half-built band.
                if (_text == null) Build(hud);
                if (_text == null) return;
                if (!_root.activeSelf) _root.SetActive(true);
                // This is the server's remaining time minus the time since the state arrived,
                // floored at zero. For example, 90 seconds sent and 12.4 since gives 77.
                long battleClock = (long)Mathf.Max(0, cb.secondsLeft - WarMap.SinceState);
                // Of is compared by reference, so a fresh battle object from the next message
                // forces a rewrite even when the numbers match.
                if (Unchanged(new Shown { Of = cb, Clock = battleClock, Ours = cb.ourKills, Theirs = cb.theirKills })) return;
                _text.text = "<color=" + CaptureText.Hex(UiStyle.Gold) + ">Clan Battle on the " + cb.ageName + "</color>\n"
                    + "Your clan " + cb.ourKills.ToString() + "  -  " + cb.theirKills.ToString() + " [" + cb.theirTag + "]      "
                    + "Time Remaining: " + ClanServer.FormatSeconds(battleClock);
                return;
            }
            // With no raid in a capture the band goes clear rather than
            // carrying a stale number.
            if (shown == null || hud == null || hud.m_rootObject == null || Player.m_localPlayer == null)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            if (_text == null) Build(hud);
            if (_text == null) return;
            if (!_root.activeSelf) _root.SetActive(true);
            // The fraction is shown as the server sent it and held between messages.
            float t = shown.captureTotal > 0f ? Mathf.Clamp01(shown.captureProgress / shown.captureTotal) : 0f;
            // Both countdowns are remaining seconds measured when the last
            // message left. The rest is time, and the clock ticks down while
            // you watch it instead of holding still between messages.
            long clock = (long)Mathf.Max(0, shown.secondsLeft - WarMap.SinceState);
            long shield = (long)Mathf.Max(0, shown.shieldSecondsLeft - WarMap.SinceState);
            int percent = Mathf.RoundToInt(t * 100f);
            // Write the labels only when what they show moves.
            if (Unchanged(new Shown { Of = shown, Clock = clock, Shield = shield, Percent = percent, Ours = shown.attackers, Theirs = shown.defenders })) return;
            // A running shield replaces the capture line completely. The percentage only shows
            // once the camp is open.
            string state = shield > 0L
                ? "<color=" + CaptureText.Hex(UiStyle.Allied) + ">Camp shielded: " + ClanServer.FormatSeconds(shield) + " until it opens</color>"
                : "<color=" + CaptureText.Hex(CaptureText.Colour(shown)) + ">" + (shown.onOutpost ? "Flag Capture: " : "Ward Capture: ")
                    + percent + "%  -  " + CaptureText.Label(shown) + "</color>";
            _text.text = state
                + "\nAttackers: " + shown.attackers + " | Defenders: " + shown.defenders
                + "      Raid Time Remaining: " + ClanServer.FormatSeconds(clock);
        }

        static void Build(Hud hud)
        {
            try
            {
                UiStyle.Harvest();
                // If anything here throws, the catch destroys the half-made panel and clears the
                // statics, then rethrows. The next Update then tries again from scratch.
                Image panel = UiStyle.MakeBlock("ClanWars_CaptureHud", hud.m_rootObject.transform, new Color(0.04f, 0.05f, 0.06f, 0.88f));
                panel.raycastTarget = false;
                _root = panel.gameObject;
                TextMeshProUGUI text = UiStyle.MakeText("L", panel.transform, "", 18, UiStyle.Parchment, false, TextAlignmentOptions.Center);
                text.raycastTarget = false;
                RectTransform rt = panel.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(0f, -110f);
                rt.sizeDelta = new Vector2(720f, 64f);
                UiStyle.Stretch(text.rectTransform, 8f);
                _text = text;
                // A freshly built label is empty, so the next reading must be written even if it
                // equals the last one recorded.
                _written = false;
            }
            catch (System.Exception)
            {
                if (_root != null) Object.Destroy(_root);
                _root = null;
                _text = null;
                throw;
            }
        }

        public static void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _text = null;
            _written = false;
            // Resetting the reading to default makes a later Build start without a stale
            // comparison.
            _shown = default;
        }

        // The readings the band was built from.
        struct Shown
        {
            public object Of;
            public long Clock;
            public long Shield;
            public int Percent;
            public int Ours;
            public int Theirs;

            /// <summary>
            /// Every field takes part, including Shield and Percent, which the battle reading
            /// leaves at zero. A raid and a battle therefore never match, because Of differs as
            /// well.
            /// </summary>
            public bool Same(Shown o)
            {
                return ReferenceEquals(Of, o.Of) && Clock == o.Clock && Shield == o.Shield
                    && Percent == o.Percent && Ours == o.Ours && Theirs == o.Theirs;
            }
        }
    }
}
