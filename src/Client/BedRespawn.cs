using System;
using System.Collections.Generic;
using System.Globalization;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    /// <summary>
    /// Offers the player his claimed beds when he dies, on the world map,
    /// in place of the plain "spawn at start" the game would do.
    ///
    /// The server is the one that answers whether a bed is safe to wake in, so
    /// a bed only ever becomes the spawn after the server has said so. If anything
    /// goes wrong, the ordinary respawn goes ahead, so a player can always get back into the game.
    /// </summary>
    public static class BedRespawn
    {
        static readonly List<UiBed> _beds = [];
        static readonly MapPicker<UiBed> _map = new MapPicker<UiBed> ("ClanWars_Respawn", PanelH, 320f);
        static readonly UiBed SpawnPin = new UiBed ();

        /// <summary>Set while our own respawn request goes through, so it is not taken over again.</summary>
        static bool _resuming;

        static float _delay;
        static UiBed _pending; // Waiting on the server
        static float _pendingUntil;
        static bool _bedRequestTimedOut;
        const float BedRequestTimeout = 15f;
        static UiBed _selected;
        static bool _defaultSelected;
        static string _note;
        static bool _gotList;  // The beds page may have been a long time in coming

        // Where the player fell, for the distances shown against each bed.
        static Vector3 _fell;

        const float PanelH = 560f;
        const float BedRow = 60f;
        const float MoreLine = 18f; // Height of a "more above" or "more below" line

        // Resting times come with the list; our own clock counts them down, rather than a call home a second.
        static float _listAt;    // When the list came in, to work the restings out from
        static float _nextCount;
        static bool _countingBeds; // Whether any bed is still counting down

        /// <summary>Whether we are offering the choice right now, so the pads stand down.</summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// The game calls this to find out how the next respawn is to go. Returns true (and runs the choice)
        /// if we mean to take it over, and otherwise lets the game carry on as it always has.
        /// </summary>
        public static bool Intercept(float delay, bool afterDeath)
        {
            // A respawn we asked for ourselves, or one not after a death, goes straight through;
            // otherwise Finish would be taken over again and never end.
            if (_resuming || !afterDeath || Minimap.instance == null || Game.instance == null)
                return false;
            if (Game.m_noMap)
                return false; // Worlds without a map respawn as usual

            if (ClanUI.IsVisible)
                ClanUI.Hide();

            // Every piece of state from an earlier death is cleared here, since the class is
            // static and lives across deaths.
            Active = true;
            _delay = delay;
            _beds.Clear();
            _pending = null;
            _pendingUntil = 0f;
            _bedRequestTimedOut = false;
            _countingBeds = false;
            _nextCount = 0f;
            _selected = null;
            _defaultSelected = false;
            _note = null;
            _gotList = false;
            _fell = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

            // The picker opens over the map, centred on where the player fell.
            _map.Open(_fell);

            try
            {
                // A failure to ask still returns true: the picker stays open with the default
                // spawn on offer, so the player is never stuck.
                ClanClient.Instance.Command("beds");
            }
            catch (Exception e)
            {
                Log.Debug("Could not ask for beds: " + e.Message);
            }

            return true;
        }

        public static void OnBeds(List<UiBed> beds)
        {
            // A list arriving after the choice is over or reset is dropped.
            if (!Active)
                return;

            _beds.Clear();
            _beds.AddRange(beds);
            // The selection is matched again by user and id, as the new list holds fresh objects;
            // if that bed is gone, the selection becomes null.
            if (_selected != null)
                _selected = _beds.Find(b => b.user == _selected.user && b.id == _selected.id);
            // Resting times in this list count from this moment, so Resting subtracts the seconds
            // since here.
            _listAt = Time.realtimeSinceStartup;
            _countingBeds = _beds.Exists(b => Resting(b) > 0);
            _nextCount = _listAt + 1f;
            _gotList = true;
            _map.Dirty = true;
        }

        /// <summary>How long this bed is yet to rest for, counting on from when the list came in.</summary>
        static long Resting(UiBed bed)
        {
            if (bed == null || bed.restingFor <= 0)
                return 0;
            // For example, restingFor 90 with 30.7 seconds gone leaves 90 - 30 = 60, as the
            // elapsed time is truncated.
            long left = bed.restingFor - (long)(Time.realtimeSinceStartup - _listAt);
            return left > 0 ? left : 0;
        }

        /// <summary>
        /// For example, 125 gives "2m 5s" and 45 gives "45s".
        /// </summary>
        static string Wait(long seconds) =>
            seconds < 60 ? seconds + "s" : (seconds / 60) + "m " + (seconds % 60) + "s";

        public static void OnBedOk(Vector3 at)
        {
            // Only an answer to a request still pending counts; one that comes after the timeout
            // has cleared _pending is ignored.
            if (!Active || _pending == null)
                return;

            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null)
                profile.SetCustomSpawnPoint(at);

            Finish();
        }

        public static void OnBedRefused(string why)
        {
            if (!Active || _pending == null)
                return;

            // The refused bed leaves the list at once, so it cannot be chosen again before the new
            // list comes.
            _beds.Remove(_pending);
            if (_selected == _pending)
                _selected = null;
            _pending = null;
            _pendingUntil = 0f;
            _note = why;
            _map.Dirty = true;

            // Something has gone in its way, so go back to the server for a list the player can trust
            // instead of leaving what is here now on the map.
            ClanClient.Instance.Command("beds");
        }

        /// <summary>Puts everything down without respawning.</summary>
        public static void Reset()
        {
            Active = false;
            _pending = null;
            _pendingUntil = 0f;
            _bedRequestTimedOut = false;
            _countingBeds = false;
            _resuming = false;
            _map.Hide(false);
        }

        static void Select(UiBed bed, bool centre)
        {
            if (_pending != null || bed == null)
                return;

            // The spawn pin goes to the default choice even after a timeout, as it is the way out
            // then.
            if (bed == SpawnPin)
            {
                SelectDefault(centre);
                return;
            }

            // Once the server has timed out, no bed may be chosen for the rest of this death.
            if (_bedRequestTimedOut)
                return;

            if (Resting(bed) > 0)
                return; // Still resting, so not on offer yet

            _selected = bed;
            _map.Window.Show(_beds.IndexOf(bed));
            _defaultSelected = false;
            if (centre)
                _map.View = new Vector3(bed.x, bed.y, bed.z);
            _map.Dirty = true;
        }

        // The default spawn, with the map centred on it when asked to.
        static void SelectDefault(bool centre)
        {
            if (_pending != null)
                return;

            _selected = null;
            _defaultSelected = true;
            if (centre && MapLandmarks.Spawn(out Vector3 spawn))
                _map.View = spawn;
            _map.Dirty = true;
        }

        static bool IsSelected(UiBed pin) =>
            pin == SpawnPin ? _defaultSelected : pin != null && pin == _selected;

        static void Confirm()
        {
            if (_pending != null)
                return;

            if (_selected != null)
                Choose(_selected);
            else if (_defaultSelected)
                ChooseDefault();
        }

        /// <summary>
        /// Only one bed check is out at a time; its deadline is set before the request goes out, so
        /// MapTick can always end the wait.
        /// </summary>
        static void Choose(UiBed bed)
        {
            if (_pending != null || _bedRequestTimedOut)
                return;

            _pending = bed;
            _pendingUntil = Time.realtimeSinceStartup + BedRequestTimeout;
            _note = null;
            _map.Dirty = true;
            ClanClient.Instance.Command("bed_spawn", bed.user.ToString(CultureInfo.InvariantCulture), bed.id.ToString(CultureInfo.InvariantCulture));
        }

        static void ChooseDefault()
        {
            // Clearing the custom spawn point is what makes the game use its ordinary start.
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null)
                profile.ClearCustomSpawnPoint();

            Finish();
        }

        static void Finish()
        {
            Active = false;
            _pending = null;
            _pendingUntil = 0f;
            _countingBeds = false;

            // The spawn point is already written, so the picker and pad focus are let go before
            // the game respawns.
            PadNav.Forget();
            _map.Hide(true);

            // The map is the game's again, back the way it likes to be found: at the normal size rather than in large mode.
            Minimap map = Minimap.instance;
            if (map != null)
                map.SetMapMode(Minimap.MapMode.Small);

            // The normal respawn, now that the spawn point has been dealt with
            if (Game.instance != null)
            {
                // _resuming lets Intercept hand this call back to the game; finally clears it even
                // if the request throws.
                _resuming = true;
                try
                {
                    // The respawn waits at most one second, as the player has already waited while
                    // choosing.
                    Game.instance.RequestRespawn(Mathf.Min(_delay, 1f), true);
                }
                finally
                {
                    _resuming = false;
                }
            }
        }

        public static void MapTick(Minimap map)
        {
            try
            {
                // The server said nothing in time, so stop waiting on it and leave only the default spawn.
                if (_pending != null && Time.realtimeSinceStartup >= _pendingUntil)
                {
                    _pending = null;
                    _pendingUntil = 0f;
                    _bedRequestTimedOut = true;
                    _selected = null;
                    _defaultSelected = true;
                    _note = "The bed check timed out. Use Default spawn to continue.";
                    _map.Dirty = true;
                }

                // Redraw once a second while any bed is still resting, so the countdown moves.
                if (Time.realtimeSinceStartup >= _nextCount && _countingBeds)
                {
                    _nextCount = Time.realtimeSinceStartup + 1f;
                    _countingBeds = _beds.Exists(b => Resting(b) > 0);
                    _map.Dirty = true;
                }

                // Clicks are only taken while no bed check is pending.
                _map.Tick(map, new PadNav.Page(), _pending == null, bed => Select(bed, false), IsSelected, Rebuild);

                // If the large map did not open, respawn as usual.
                if (map.m_mode != Minimap.MapMode.Large)
                {
                    Log.Warn("The map would not open; using the ordinary respawn.");
                    Finish();
                }
            }
            catch (Exception e)
            {
                Log.Error("Respawn choice failed; using the ordinary spawn: " + e);
                // Any fault falls back to the default spawn, so a broken picker never leaves the
                // player dead on the map.
                ChooseDefault();
            }
        }

        static void Rebuild()
        {
            _map.Text("CHOOSE WHERE TO RESPAWN", 18, UiStyle.Gold, 30f);

            if (!_gotList)
                _map.Text("Looking for your beds...", 14, UiStyle.Dim, 24f);
            else if (_beds.Count == 0)
                _map.Text("You have no claimed beds.", 14, UiStyle.Dim, 24f);
            else
                _map.Text("Select a bed on the map or below, then Respawn here.", 14, UiStyle.Dim, 42f);

            // Everything that is not the beds themselves, allowed for when deciding how many fit.
            float extra = 66f // Heading and respawn button, before the window's own lines
                        + (_pending != null ? 22f : 0f)
                        + (!string.IsNullOrEmpty(_note) ? 40f : 0f)
                        + BedRow; // The default spawn row, which always shows
            float tallest = _map.Tallest();
            float space = tallest - 32f - _map.Y - extra;
            int fit = Mathf.FloorToInt(space / BedRow);
            // If not every bed fits, two "more" lines take room. For example, with 400 of space:
            // 400/60 gives 6 rows, and with 10 beds (400-36)/60 gives 6.
            if (_beds.Count > fit)
                fit = Mathf.FloorToInt((space - MoreLine * 2f) / BedRow);

            // Every bed is marked on the map; only those the window holds get a row
            ListWindow window = _map.Window;
            window.Fit(_beds.Count, fit);

            if (window.Scrolls)
                _map.Text(window.Above > 0 ? window.Above + " more above" : "", 12, UiStyle.Dim, MoreLine);

            for (int i = 0; i < _beds.Count; i++)
            {
                UiBed bed = _beds[i];
                Vector3 at = new Vector3(bed.x, bed.y, bed.z);
                bool selected = bed == _selected;
                // Resting beds are drawn greyed, yet still marked.
                _map.Marker(at, "Bed " + (i + 1), false, bed, selected, ClanArt.Pin("cw_pin_bed_green"), Resting(bed) > 0 ? new Color(0.42f, 0.42f, 0.42f, 0.7f) : Color.white);

                if (window.Holds(i))
                {
                    long rest = Resting(bed);
                    Button button = UiStyle.MakeChoice("BedChoice", _map.Body, 348f, "Bed " + (i + 1), false, null, rest > 0 ? "Resting: " + Wait(rest) : "Available", selected, _pending == null && !_bedRequestTimedOut && !(rest > 0), () => Select(bed, true), "ui.travel.coordinates_distance", new Dictionary<string, LocalizedArgument>
                    {
                        ["x"] = LocalizedArgument.Literal(Mathf.RoundToInt(bed.x).ToString(CultureInfo.InvariantCulture)),
                        ["z"] = LocalizedArgument.Literal(Mathf.RoundToInt(bed.z).ToString(CultureInfo.InvariantCulture)),
                        ["distance"] = LocalizedArgument.Distance(Vector3.Distance(Flat(at), Flat(_fell)), true)
                    });
                    _map.Choice(button);
                    _map.Y += BedRow;
                }
            }

            if (window.Scrolls)
                _map.Text(window.Below > 0 ? window.Below + " more below" : "", 12, UiStyle.Dim, MoreLine);

            // The always-available fallback sits below the bed rows.
            _map.Y += 6f;
            _map.Button("Default spawn", _pending == null, () => SelectDefault(true), Choice(_defaultSelected), false, 32f);

            if (MapLandmarks.Spawn(out Vector3 spawnSpot))
                _map.Marker(spawnSpot, "Default spawn", false, SpawnPin, _defaultSelected, MapLandmarks.SpawnIcon() ?? ClanArt.Pin("cw_pin_fallback"), Color.white);

            if (_pending != null)
                _map.Text("Checking that bed...", 13, UiStyle.Dim, 22f);
            if (!string.IsNullOrEmpty(_note))
                _map.Text("<color=#FF6060>" + _note + "</color>", 13, UiStyle.Dim, 40f);

            // Fit the panel to what is laid out, within the tallest it may be, and keep the respawn
            // button at its foot.
            float height = Mathf.Clamp(_map.Y + BedRow + 32f, Mathf.Min(PanelH, tallest), tallest);
            _map.SetHeight(height);
            // This moves the respawn button down to the panel's foot when the content is shorter
            // than the panel.
            _map.Y = Mathf.Max(_map.Y, height - 32f - BedRow);

            // Visibly disabled until the player has picked a bed or the default spawn.
            bool canRespawn = _pending == null && (_selected != null || _defaultSelected);
            _map.Button("Respawn here", canRespawn, Confirm, UiStyle.Gold, false, 32f);
        }

        static Color Choice(bool picked) => picked ? UiStyle.OwnClan : UiStyle.Parchment;
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
