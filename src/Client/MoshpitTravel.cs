using System.Collections.Generic;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Moshpits;
using ClanWars.Util;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    // The Moshpit Portal's screen: the large map, on which someone may pick
    // any moshpit they know and, from an arena gate, their clan's portals,
    // their bed or the world spawn.
    //
    // The list may be out of date by the time Travel is pressed, so the
    // destination is checked again as the journey starts, and the journey
    // does not go if it has gone.
    public static class MoshpitTravel
    {
        /// <summary>
        /// True from the moment the map opens until Close or Forget.
        /// </summary>
        public static bool Active { get; private set; }

        private enum DestinationKind { Moshpit, ClanPortal, Bed, WorldSpawn }

        // A destination as the list shows it.
        private sealed class Place
        {
            public DestinationKind kind;
            public string moshpitId;
            public long portalUser;
            public uint portalId;
            public string label;
            /// <summary>
            /// Set where the label is the place name as typed, which is shown as it stands rather
            /// than looked up as a text key.
            /// </summary>
            public bool literal;
            public Vector3 at;             // where they land
            public float yaw;
            public Vector3 pin;            // where the map marks it
            public Sprite icon;
            public bool home;              // drawn under the "Home" heading
        }

        private static readonly List<Place> _places = new List<Place>();
        /// <summary>
        /// The two numbers are handed to the MapPicker as they stand.
        /// </summary>
        private static readonly MapPicker<Place> _map = new MapPicker<Place>("ClanWars_MoshpitTravel", 400f, 240f);
        private static Place _selected;

        private static MoshpitGate _gate;
        private static Vector3 _gateAt;
        private static float _openedAt;

        /// <summary>
        /// Walking more than eight units from the gate, measured on the ground plane, closes the
        /// map.
        /// </summary>
        private const float WalkAway = 8f;

        // The height of one destination row, and of a "more" line.
        private const float Row = 60f;
        private const float MoreLine = 18f;

        // The keys that might have held the map open; let go of them.
        private static readonly string[] ReleasedOnClose =
        {
            "JoyButtonA", "JoyButtonB", "JoyUse", "JoyJump", "Use", "Jump"
        };

        public static bool MayUse(MoshpitGate gate, out string why)
        {
            why = null;
            Player player = Player.m_localPlayer;
            ClanClient client = ClanClient.Instance;
            // An empty reason means fail without a notice.
            if (player == null || gate == null) { why = ""; return false; }

            if (!client.State.moderCredit)
            {
                why = "Only those who were there when Moder fell can use a Moshpit Portal.";
                return false;
            }
            if (MoshpitBattles.FightOf(player) != null || ClanBattleField.Fighting)
            {
                why = "No portal takes you out of a battle.";
                return false;
            }

            // An arena gate is always open.
            if (gate.arena) return true;

            ZDOID id = gate.Id;
            foreach (UiClanPortal portal in client.State.clanPortals)
            {
                // A gate is known only by its owner and its id together; either alone may match
                // another portal.
                if (portal.user == id.UserID && portal.id == id.ID) return true;
            }

            // A gate that is not one of the clan's listed portals does not open.
            SyncClan mine = client.MyClan();
            // Decides which refusal to show: a second gate on the clan's own ground, or a gate on
            // another clan's.
            bool mines = mine != null && client.ClanHolding(gate.transform.position, 0f) == mine.id;
            why = mines
                ? "Only one Moshpit Portal works on each territory."
                : "This Moshpit Portal belongs to another clan.";
            return false;
        }

        public static void Open(MoshpitGate gate)
        {
            // Only one of these screens may be open at a time.
            if (Active || BedRespawn.Active || ClanUI.IsVisible) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return;

            string why;
            if (!MayUse(gate, out why))
            {
                if (!string.IsNullOrEmpty(why)) ClanCenterNotice.Show(why);
                return;
            }
            // An area where the game will not let you teleport is no better here.
            if (!GameLetsThrough(player)) return;

            _gate = gate;
            // The gate's position is kept apart from the gate, so walking away is measured from
            // where it stood when the map opened.
            _gateAt = gate.transform.position;

            Gather(gate);
            if (_places.Count == 0)
            {
                ClanCenterNotice.Show("There is nowhere for this portal to take you yet.");
                return;
            }

            Active = true;
            _selected = null;
            _map.Open(_gateAt);
            // Noted for the short grace in MapTick.
            _openedAt = Time.time;
        }

        // The game's own teleport rules hold here too, with its own messages.
        private static bool GameLetsThrough(Player player)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones != null && zones.GetGlobalKey(GlobalKeys.NoBossPortals))
            {
                bool bossNear = RandEventSystem.instance != null && RandEventSystem.instance.GetBossEvent() != null;
                float start;
                // A boss fight counted as starting is enough to block, even before its event is
                // running.
                bool starting = zones.GetGlobalKey(GlobalKeys.activeBosses, out start) && start > 0f;
                if (bossNear || starting)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                    return false;
                }
            }
            if (!player.IsTeleportable())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }
            return true;
        }

        private static void Gather(MoshpitGate gate)
        {
            _places.Clear();
            ClanStateView state = ClanClient.Instance.State;
            // Stays null for a gate that is not an arena gate, so no moshpit is left out.
            UiMoshpit here = null;

            // An arena gate leaves out the moshpit nearest to it: the one it
            // stands in.
            if (gate.arena)
            {
                float nearest = float.MaxValue;
                foreach (UiMoshpit m in state.moshpits)
                {
                    float distance = Flat(new Vector3(m.x, 0f, m.z) - _gateAt);
                    if (distance < nearest) { nearest = distance; here = m; }
                }
            }

            Sprite moshpitPin = ClanArt.Pin("cw_pin_moshpit_white");
            foreach (UiMoshpit m in state.moshpits)
            {
                // Matched by reference, so only the very entry found above is skipped.
                if (ReferenceEquals(m, here)) continue;
                Vector3 center = new Vector3(m.x, m.y, m.z);
                _places.Add(new Place
                {
                    label = string.IsNullOrEmpty(m.name) ? "Moshpit" : m.name,
                    kind = DestinationKind.Moshpit,
                    moshpitId = m.id,
                    at = center + MoshpitPortals.ArrivalOffset,
                    yaw = 180f,          // face back toward the portal
                    pin = center,
                    icon = moshpitPin
                });
            }

            // Only an arena gate lists the home destinations.
            if (!gate.arena) return;

            Sprite portalPin = ClanArt.Pin("cw_pin_portal_green");
            foreach (UiClanPortal p in state.clanPortals)
            {
                Vector3 pin = new Vector3(p.x, p.y, p.z);
                _places.Add(new Place
                {
                    label = string.IsNullOrEmpty(p.place) ? "Moshpit Portal" : p.place,
                    literal = !string.IsNullOrEmpty(p.place),
                    kind = DestinationKind.ClanPortal,
                    portalUser = p.user,
                    portalId = p.id,
                    home = true,
                    // A little in front of the portal, not into it.
                    at = pin + Quaternion.Euler(0f, p.yaw, 0f) * Vector3.forward * 2.6f + Vector3.up * 0.3f,
                    yaw = p.yaw,
                    pin = pin,
                    icon = portalPin
                });
            }

            // The Bed and the World Spawn stand in only where the clan has
            // no portal of its own.
            if (state.clanPortals.Count > 0) return;

            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null && profile.HaveCustomSpawnPoint())
            {
                Vector3 bed = profile.GetCustomSpawnPoint();
                _places.Add(new Place
                {
                    label = "Your bed",
                    kind = DestinationKind.Bed,
                    home = true,
                    at = bed + Vector3.up * 0.3f,
                    pin = bed,
                    icon = ClanArt.Pin("cw_pin_bed_green")
                });
            }

            Vector3 spawn;
            if (MapLandmarks.Spawn(out spawn))
            {
                _places.Add(new Place
                {
                    label = "World spawn",
                    kind = DestinationKind.WorldSpawn,
                    home = true,
                    at = new Vector3(spawn.x, 1000f, spawn.z),
                    pin = spawn,
                    icon = MapLandmarks.SpawnIcon() ?? ClanArt.Pin("cw_pin_fallback")
                });
            }
        }

        public static void Close()
        {
            if (!Active) return;
            Active = false;
            _gate = null;
            _selected = null;
            PadNav.Forget();

            // The map picker is hidden before the game's map is set back to small.
            _map.Hide(true);

            Minimap map = Minimap.instance;
            if (map != null) map.SetMapMode(Minimap.MapMode.Small);

            foreach (string name in ReleasedOnClose)
            {
                // A key that cannot be reset is passed over, so the rest are still released.
                try { ZInput.ResetButtonStatus(name); } catch { }
            }
        }

        private static void Travel()
        {
            Player player = Player.m_localPlayer;
            // Taken before Close, which clears the selection.
            Place place = _selected;
            if (player == null || place == null) return;

            // Kept for the check at the start of the journey, after Close has cleared the field.
            MoshpitGate gate = _gate;
            Quaternion rotation = Quaternion.Euler(0f, place.yaw, 0f);

            Close();
            Journey.Go(player, place.at, rotation, 5f, "Moshpit Portal", delegate
            {
                // Asked when the journey starts; returning false stops it.
                return TravelStillAllowed(player, gate, place);
            });
        }

        // Asked as the journey starts, not only when Travel is pressed: someone
        // can be killed or switch characters in between.
        private static bool TravelStillAllowed(Player player, MoshpitGate gate, Place place)
        {
            // A different local player means a switch of character since Travel was pressed.
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return false;

            string why = null;
            if (gate == null || !MayUse(gate, out why))
            {
                if (!string.IsNullOrEmpty(why)) ClanCenterNotice.Show(why);
                return false;
            }
            if (!DestinationCurrent(place))
            {
                ClanCenterNotice.Show("That destination is no longer available. Choose again.");
                return false;
            }
            return GameLetsThrough(player);
        }

        // The destination must still be in the current list, with the same
        // arrival: a moshpit that ended, a portal that was taken down, or a
        // bed that has moved no longer counts. The arrival is computed again
        // here the same way the gather built it.
        private static bool DestinationCurrent(Place place)
        {
            ClanStateView state = ClanClient.Instance.State;
            switch (place.kind)
            {
                case DestinationKind.Moshpit:
                    foreach (UiMoshpit m in state.moshpits)
                    {
                        if (m.id != place.moshpitId) continue;
                        return SameArrival(place, new Vector3(m.x, m.y, m.z) + MoshpitPortals.ArrivalOffset, 180f);
                    }
                    return false;

                case DestinationKind.ClanPortal:
                    foreach (UiClanPortal p in state.clanPortals)
                    {
                        if (p.user != place.portalUser || p.id != place.portalId) continue;
                        // Must match the arrival built in Gather exactly, or the check fails.
                        Vector3 at = new Vector3(p.x, p.y, p.z) + Quaternion.Euler(0f, p.yaw, 0f) * Vector3.forward * 2.6f + Vector3.up * 0.3f;
                        return SameArrival(place, at, p.yaw);
                    }
                    return false;

                case DestinationKind.Bed:
                    // The bed is only ever a destination where the clan has no
                    // portal at all; gaining one afterwards retires the bed.
                    if (state.clanPortals.Count != 0) return false;
                    PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                    // The bed is compared with a yaw of zero, the value Gather left it at.
                    return profile != null && profile.HaveCustomSpawnPoint()
                        && SameArrival(place, profile.GetCustomSpawnPoint() + Vector3.up * 0.3f, 0f);

                case DestinationKind.WorldSpawn:
                    if (state.clanPortals.Count != 0) return false;
                    Vector3 spawn;
                    return MapLandmarks.Spawn(out spawn)
                        && SameArrival(place, new Vector3(spawn.x, 1000f, spawn.z), 0f);
            }
            return false;
        }

        // The epsilon tolerates rounding.
        private static bool SameArrival(Place place, Vector3 at, float yaw)
        {
            // 0.0001 on the squared distance is within 0.01 units; the yaw must agree within 0.01
            // degrees, and DeltaAngle makes 359.995 and -0.005 equal.
            return (place.at - at).sqrMagnitude < 0.0001f
                && Mathf.Abs(Mathf.DeltaAngle(place.yaw, yaw)) < 0.01f;
        }

        // ----- Map hooks (MapTick is called from Minimap_Update_MoshpitTravel in Patches/MoshpitTravelPatch.cs) -----

        // Closes when the player dies or walks away from the gate, or when
        // the map is closed; otherwise draws the map and the list.
        public static void MapTick(Minimap map)
        {
            // Any failure in the hook closes the map and is logged rather than passed up into the
            // game's map code.
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || _gate == null || Flat(player.transform.position - _gateAt) > WalkAway)
                {
                    Close();
                    return;
                }

                // A short grace after opening, so the key that opened the
                // map does not close it again.
                if (Time.time - _openedAt > 0.3f)
                {
                    // Either map key or Escape closes the screen.
                    if (ZInput.GetButtonDown("Map") || ZInput.GetButtonDown("JoyMap") || Input.GetKeyDown(KeyCode.Escape))
                    {
                        Close();
                        return;
                    }
                }

                _map.Tick(map, new PadNav.Page { back = Close }, true,
                    delegate(Place place) { Select(place, false); },
                    delegate(Place p) { return ReferenceEquals(p, _selected); }, Rebuild);

                // Checked after the tick: if the game's map has left large mode, the screen closes
                // with it.
                if (map.m_mode != Minimap.MapMode.Large) Close();
            }
            catch (System.Exception e)
            {
                Log.Error("Moshpit Portal map failed: " + e);
                Close();
            }
        }

        private static void Select(Place place, bool centre)
        {
            if (place == null) return;
            _selected = place;
            // The list scrolls to show the chosen row.
            _map.Window.Show(_places.IndexOf(place));
            if (centre) _map.View = place.pin;
            _map.Dirty = true;
        }

        public static void Forget()
        {
            Active = false;
            _gate = null;
            _selected = null;
            _places.Clear();
            // Unlike Close, this clears the list and destroys the map.
            _map.Destroy();
        }

        // ----- The screen -------------------------------------------------

        private static void Rebuild()
        {
            _map.Text("MOSHPIT PORTAL", 18, UiStyle.Gold, 30f);
            _map.Text("Choose where to go, on the map or below, then Travel.", 13, UiStyle.Dim, 40f);

            // The travel controls take a fixed height; the destination list
            // gets what is left.
            float controls = 182f;
            // The space left is the tallest height, less 32 below and what is drawn so far, less
            // the controls.
            float available = _map.Tallest() - 32f - _map.Y - controls;
            int fits = Mathf.FloorToInt(available / Row);

            // A list that does not fit scrolls, leaving room for its
            // "more" lines.
            if (_places.Count > fits)
            {
                // With 400 available, six rows fit without scrolling; if there are more, (400 -
                // 36) / 60 leaves room for the two 18-unit "more" lines and still fits six.
                fits = Mathf.FloorToInt((available - MoreLine * 2f) / Row);
            }

            ListWindow window = _map.Window;
            window.Fit(_places.Count, fits);

            if (window.Scrolls)
            {
                // The line is drawn even when empty, so the list does not shift when it reaches
                // the top.
                _map.Text(window.Above > 0 ? window.Above + " more above" : "",
                    12, UiStyle.Dim, MoreLine);
            }

            for (int i = 0; i < _places.Count; i++)
            {
                Place p = _places[i];
                // Every place is marked on the map, even those scrolled out of the list.
                _map.Marker(p.pin, p.label, p.literal, p, ReferenceEquals(p, _selected),
                    p.icon, new Color(1f, 1f, 1f, 0.95f));

                if (!window.Holds(i)) continue;

                // A heading opens the first shown row, and wherever the list changes between
                // moshpits and home; Gather adds the home places last, so each heading appears at
                // most once.
                if (i == window.First || p.home != _places[i - 1].home)
                {
                    _map.Text(p.home ? "Home" : "Moshpits", 15, UiStyle.Gold, 28f);
                }

                Button choice = UiStyle.MakeChoice("Destination", _map.Body, 348f,
                    p.label, p.literal, null, "Available", ReferenceEquals(p, _selected), true,
                    delegate { Select(p, true); },
                    "ui.travel.distance",
                    new Dictionary<string, LocalizedArgument>
                    {
                        { "distance", LocalizedArgument.Distance(Flat(p.pin - _gateAt), false) }
                    });
                _map.Choice(choice);
                _map.Y += Row;
            }

            if (window.Scrolls)
            {
                _map.Text(window.Below > 0 ? window.Below + " more below" : "",
                    12, UiStyle.Dim, MoreLine);
            }
            _map.Y += 6f;

            _map.Button("Travel", _selected != null, Travel, UiStyle.Gold, false, 30f);
            _map.Button("Cancel", true, Close, UiStyle.Parchment, false, 30f);
            // Never taller than the space allows.
            _map.SetHeight(Mathf.Min(_map.Y + 32f, _map.Tallest()));
        }

        // Distance on the ground plane.
        private static float Flat(Vector3 v)
        {
            return new Vector2(v.x, v.z).magnitude;
        }
    }
}
