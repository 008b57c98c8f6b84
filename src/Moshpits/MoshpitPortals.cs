using System;
using System.Collections.Generic;
using System.Reflection;
using ClanWars.Client;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Moshpits
{
    /// <summary>The moshpit portal: a buildable copy of the game's own portal offered to
    /// moderators, the copies that stand in arenas, and the stone room around them.</summary>
    public static class MoshpitPortals
    {
        public const string PrefabName = "ClanWars_MoshpitPortal";
        public const string DisplayName = "Moshpit Portal";
        public static readonly int Hash = PrefabName.GetStableHashCode();

        private static readonly FieldInfo NamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo LearnPieces =
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");

        // The cream the portal's materials, lights and particles are tinted in.
        private static readonly Color Cream = new Color(0.97f, 0.91f, 0.74f, 1f);

        // The room the portal stands in, in the arena's local metres.
        internal const float RoomFront = 35.55f;
        internal const float RoomBack = 45.90f;
        internal const float RoomHalfWidth = 5.90f;
        private const float WallThick = 0.8f;
        private const float WallHeight = 5.4f;
        private const float Course = 0.9f;

        internal const float PortalYaw = 180f;
        internal static readonly Vector3 PortalAt = new Vector3(0f, 0f, 43.4f);

        private static GameObject _holder;
        private static GameObject _prefab;
        private static ZNetScene _availableScene;
        private static ZNetScene _failedScene;
        private static bool _inHammer;
        private static float _nextHammerLook;
        private static float _nextTeach;
        private static bool _toldTeachFailed;

        /// <summary>Where someone arriving through the portal stands: just in front of it.</summary>
        public static Vector3 ArrivalOffset =>
            PortalAt + Quaternion.Euler(0f, PortalYaw, 0f) * Vector3.forward * 2.6f + Vector3.up * 0.3f;

        /// <summary>Whether a place lies on the room's ground: its footprint plus a small
        /// border, widened by the given margin.</summary>
        public static bool OnRoomGround(float dx, float dz, float margin)
        {
            // The border is 0.40 m at the sides, 1.5 m in front and 0.30 m behind. With margin 0,
            // x stays within ±6.30 and z runs from 34.05 to 46.20.
            return Mathf.Abs(dx) <= RoomHalfWidth + 0.40f + margin
                   && dz >= RoomFront - 1.5f - margin
                   && dz <= RoomBack + 0.30f + margin;
        }

        /// <summary>Metres beyond the room's own ground. Zero on or inside it.</summary>
        public static float FromRoom(float dx, float dz)
        {
            // The sides allow 0.90 m past the footprint and the back 0.70 m, both wider than
            // OnRoomGround allows. So a place may be off the room's ground yet still 0 m from it.
            // Example: dz = 46.4 is outside OnRoomGround but gives 0 here.
            float across = Mathf.Max(0f, Mathf.Abs(dx) - (RoomHalfWidth + 0.90f));
            float along = Mathf.Max(0f, Mathf.Max(RoomFront - 1.5f - dz, dz - (RoomBack + 0.70f)));
            // The result is the Euclidean distance to the corner zone. For dx = 9.8 and dz = 49.6,
            // across and along are both 3, giving about 4.24.
            return Mathf.Sqrt(across * across + along * along);
        }

        /// <summary>The stones of the room: the ground under it, the floor tiles, the walls and the roof.</summary>
        internal static void AddRoomStones(Action<Vector3, float, Vector3, int> stone)
        {
            // The solid ground below it all, a touch past the room.
            stone.Invoke(new Vector3(0f, -1.6f, (RoomFront + RoomBack) / 2f),
                0f, new Vector3(RoomHalfWidth * 2f + 0.4f, 3f, RoomBack - RoomFront + 0.4f), 2);
            // The floor inside the walls, four by four.
            float trenchHalf = RoomHalfWidth - WallThick;
            // The floor runs from the front edge to the back wall's inner face: 45.90 − 0.8 −
            // 35.55 = 9.55 m.
            float trenchDepth = RoomBack - WallThick - RoomFront;
            const int rows = 4, cols = 4;
            for (int c = 0; c < cols; c++)
            {
                for (int r = 0; r < rows; r++)
                {
                    // Across the floor, 5.1 × 2 / 4 = 2.55 m per tile; along it, 9.55 / 4 ≈ 2.39
                    // m. The 16 tiles exactly fill the space inside the walls.
                    float step = trenchHalf * 2f / cols;
                    float stepZ = trenchDepth / rows;
                    stone.Invoke(
                        new Vector3(-trenchHalf + step * (c + 0.5f), -0.10f, RoomFront + stepZ * (r + 0.5f)),
                        0f,
                        new Vector3(step, 0.2f, stepZ),
                        (r + c) % 3);
                }
            }
            // Three walls, course by course, each course staggered against the one below.
            int wallCourses = Mathf.RoundToInt(WallHeight / Course);
            // Round(5.4 / 0.9) gives 6 courses, whose tops reach 5.4. The roof slabs, centred at
            // 5.6 and 0.4 thick, sit directly on them.
            for (int course = 0; course < wallCourses; course++)
            {
                float cy = Course * (course + 0.5f);
                // Odd courses start with a half stone of 0.9 m, so their joints fall midway
                // between the joints of the course below.
                float stagger = (course % 2) * Course;
                // The east and west walls run along the room; the back wall runs across it.
                foreach (float side in new[] { -1f, 1f })
                    Run(stone, false, side * (RoomHalfWidth - WallThick / 2f), RoomFront,
                        RoomBack - WallThick, cy, stagger, course);
                // The side walls stop at the back wall's inner face. The back wall runs the full
                // width, so each corner is laid once and not doubled. Its seed is one ahead of the
                // sides', which varies the stone pattern.
                Run(stone, true, RoomBack - WallThick / 2f, -RoomHalfWidth,
                    RoomHalfWidth, cy, stagger, course + 1);
            }

            // A roof of stone in five slabs on top of the walls.
            const int roofCourses = 5;
            // The roof overhangs by 0.15 m in front and 0.2 m behind: 10.7 m in 5 slabs of 2.14 m.
            // The seeds alternate between 3 and 1.
            float roofFront = RoomFront - 0.15f;
            float roofBack = RoomBack + 0.2f;
            for (int course = 0; course < roofCourses; course++)
            {
                float depth = (roofBack - roofFront) / roofCourses;
                stone.Invoke(
                    new Vector3(0f, 5.6f, roofFront + depth * (course + 0.5f)),
                    0f,
                    new Vector3(RoomHalfWidth * 2f + 0.4f, 0.4f, depth),
                    3 - (course % 2) * 2);
            }
        }

        /// <summary>One course of a wall, laid in stones of two courses' length; the first
        /// stone is shortened by the stagger.</summary>
        private static void Run(Action<Vector3, float, Vector3, int> stone, bool across, float at,
            float from, float to, float y, float stagger, int seed)
        {
            // For a side wall, the run covers 9.55 m. Course 0 lays five 1.8 m stones and a 0.55 m
            // end. Course 1 lays 0.9, four of 1.8, and a 1.45 m end.
            float pos = from;
            float first = stagger > 0f ? stagger : 1.8f;
            int n = 0;
            // The 0.01 m tolerance stops rounding error from adding a sliver of a stone at the
            // end.
            while (pos < to - 0.01f)
            {
                // The last stone is clipped to what remains, so the run never goes past the given
                // end point.
                float length = Mathf.Min(n == 0 ? first : 1.8f, to - pos);
                float middle = pos + length / 2f;
                Vector3 centre = across ? new Vector3(middle, y, at) : new Vector3(at, y, middle);
                Vector3 size = across ? new Vector3(length, Course, WallThick) : new Vector3(WallThick, Course, length);
                stone.Invoke(centre, 0f, size, (seed + n) % 3);
                pos += length;
                n++;
            }
        }

        /// <summary>Whether the portal is registered with the current scene.</summary>
        public static bool IsAvailable
        {
            get
            {
                ZNetScene scene = ZNetScene.instance;
                // Availability holds only for the scene Setup registered with. A new scene stays
                // unavailable until Setup runs for it. A scene that failed stays off until
                // Shutdown clears it.
                return scene != null && ReferenceEquals(_availableScene, scene)
                                     && !ReferenceEquals(_failedScene, scene);
            }
        }

        public static bool Is(GameObject go) => IsAvailable && go != null && Utils.GetPrefabName(go) == PrefabName;

        /// <summary>
        /// Registers the portal prefab with the current scene, making it first from the
        /// game's own portal if needed. A foreign prefab under the same name disables the
        /// portal for this world.
        /// </summary>
        public static void Setup()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || ReferenceEquals(_failedScene, scene))
                return;

            try
            {
                // The prefab is made once and reused for each later scene. If the game's portal is
                // missing, Create leaves it null and this scene is marked failed.
                if (_prefab == null)
                    Create(scene);
                if (_prefab == null)
                {
                    _failedScene = scene;
                    return;
                }

                var named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
                if (named == null)
                    throw new InvalidOperationException("ZNetScene.m_namedPrefabs is unavailable.");
                // A different prefab already under this hash is never overwritten. The feature is
                // turned off for the world instead.
                if (named.TryGetValue(Hash, out GameObject existing) && existing != null && existing != _prefab)
                {
                    WorldHealth.Off(DisplayName);
                    Log.Error("Prefab registration collision: feature='Moshpit Portal', prefab='" + PrefabName +
                              "', foreign='" + existing.name + "'. The Moshpit Portal is disabled for this world.");
                    _failedScene = scene;
                    return;
                }
                // The Contains check keeps repeated Setup calls from adding the prefab to the list
                // twice.
                if (!scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);
                named[Hash] = _prefab;
                _availableScene = scene;
                // The hammer table is checked afresh on its next look.
                _inHammer = false;
            }
            catch (Exception ex)
            {
                _failedScene = scene;
                Log.Error("Could not set up the Moshpit Portal: " + ex);
            }
        }

        // ---- the portal, from Valheim's own ------------------------------------------

        private static void Create(ZNetScene scene)
        {
            var source = scene.GetPrefab("portal_wood");
            if (source == null)
            {
                Log.Warn("The game's portal (portal_wood) was not found; the Moshpit Portal cannot be made.");
                return;
            }

            // The holder is inactive, so the copy made under it stays dormant as a template and
            // does not act as a live portal in the world.
            _holder = new GameObject("ClanWars_MoshpitPortalPrefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            _prefab = UnityEngine.Object.Instantiate(source, _holder.transform);
            _prefab.name = PrefabName;
            var piece = _prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = DisplayName;
                piece.m_description = "Opens the way to the moshpits. Step in and choose where to go.";
                piece.m_enabled = true;
            }
            Adopt(_prefab, arena: false);
            Tint(_prefab);
            Log.Info("Moshpit Portal prefab created.");
        }

        /// <summary>Places a copy of the game's portal in an arena, turned to face the way
        /// back, with the moshpit gate in place of the game's teleport.</summary>
        internal static void AddArenaPortal(ZNetScene scene, Transform arena)
        {
            var source = scene.GetPrefab("portal_wood");
            if (source == null)
                return; // needs Valheim's own portal; without it there is nothing to stand up

            var portal = UnityEngine.Object.Instantiate(source, arena, false);
            portal.name = "MoshpitPortal";
            portal.transform.localPosition = PortalAt;
            portal.transform.localRotation = Quaternion.Euler(0f, PortalYaw, 0f);

            Adopt(portal, arena: true);
            Tint(portal);
        }

        private static void Adopt(GameObject copy, bool arena)
        {
            // The portal's fields are read into the gate before the portal component is destroyed
            // below.
            var port = copy.GetComponent<TeleportWorld>();
            var gate = copy.AddComponent<MoshpitGate>();
            gate.arena = arena;
            if (port != null)
            {
                // The gate keeps the game's own feedback: the swirl, the proximity effect,
                // the activation range and the hover offset.
                gate.swirl = port.m_target_found;
                gate.near = port.m_proximityRoot;
                gate.range = port.m_activationRange;
                gate.hoverOffset = port.m_hoverOffset;
            }

            // The game's teleport triggers give way to the gate's own.
            foreach (var trigger in copy.GetComponentsInChildren<TeleportWorldTrigger>(true))
            {
                // The gate trigger goes onto the same object before the game's trigger is removed,
                // so that object keeps a trigger.
                trigger.gameObject.AddComponent<MoshpitGateTrigger>();
                UnityEngine.Object.DestroyImmediate(trigger);
            }
            // The game's portal component goes; the gate takes its place.
            if (port != null)
                UnityEngine.Object.DestroyImmediate(port);
            // The buildable prefab keeps its networking and wear components, so placed copies are
            // synced and breakable as pieces.
            if (!arena)
                return; // the prefab stays a buildable piece

            // An arena's copy is scenery: strip what would make it a networked, breakable piece.
            foreach (var type in new[] { typeof(WearNTear), typeof(Piece), typeof(ZSyncTransform), typeof(ZNetView) })
            foreach (var c in copy.GetComponentsInChildren(type, true))
            {
                // ZNetView comes last in the list, after the components named before it. If one
                // cannot be removed, it stays and the failure is only logged.
                try { UnityEngine.Object.DestroyImmediate(c); }
                catch (Exception ex) { Log.Debug("Moshpit portal: kept a " + type.Name + ": " + ex.Message); }
            }
        }

        /// <summary>The game's own portal in cream: its materials, lights and particles.</summary>
        private static void Tint(GameObject root)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back an array, and changes only take effect when it is
                // assigned back below. The materials are copies, so the game's own portal keeps
                // its colours.
                var shared = r.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                    if (shared[i] != null) shared[i] = TintMaterial(
                            shared[i], r is ParticleSystemRenderer);
                r.sharedMaterials = shared;
            }
            foreach (var l in root.GetComponentsInChildren<Light>(true))
                l.color = Cream;
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                float a = main.startColor.color.a;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(Cream.r, Cream.g, Cream.b, a > 0f ? a : 0.7f));
                var fade = ps.colorOverLifetime;
                if (fade.enabled && fade.color.mode == ParticleSystemGradientMode.Gradient && fade.color.gradient != null)
                {
                    var g = new Gradient();
                    // Only the colour keys are replaced; the original alpha fade over the
                    // particle's life is kept.
                    g.SetKeys(new[] { new GradientColorKey(Cream, 0f), new GradientColorKey(Cream, 1f) },
                        fade.color.gradient.alphaKeys);
                    fade.color = new ParticleSystem.MinMaxGradient(g);
                }
            }
        }

        private static Material TintMaterial(Material source, bool light)
        {
            var copy = new Material(source);
            // The copies are tracked so that Shutdown can destroy them.
            OwnedAssets.Add(copy);
            copy.name = source.name + " (Moshpit)";
            if (copy.HasProperty("_Color"))
                copy.SetColor("_Color", Color.Lerp(copy.GetColor("_Color"), Cream, light ? 0.8f : 0.6f));
            if (copy.HasProperty("_TintColor"))
                copy.SetColor("_TintColor", Cream * 0.7f);
            if (copy.HasProperty("_EmissionColor"))
                copy.SetColor("_EmissionColor", Cream * 0.5f);
            return copy;
        }

        /// <summary>
        /// The hammer offers the portal only to players with moderator credit. The piece is
        /// added to or taken from the hammer's table, and the player's known pieces are
        /// refreshed through <c>UpdateKnownRecipesList</c>.
        /// </summary>
        public static void UpdateHammer()
        {
            if (!IsAvailable || ObjectDB.instance == null || Time.time < _nextHammerLook)
                return;
            // The hammer is looked at no more than twice a second.
            _nextHammerLook = Time.time + 0.5f;

            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            var table = hammer != null && hammer.TryGetComponent<ItemDrop>(out var drop)
                ? drop.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null)
                return; // not loaded into the game yet; the next look will be the right one

            var player = Player.m_localPlayer;
            bool credited = player != null && ClanClient.Instance.State.moderCredit;
            // This is re-read from the table each time, so a change made elsewhere is noticed
            // rather than trusted from the last look.
            _inHammer = table.m_pieces.Contains(_prefab);
            if (credited != _inHammer)
            {
                if (credited) table.m_pieces.Add(_prefab);
                else table.m_pieces.Remove(_prefab);
                _inHammer = credited;
                Teach(player);
                return;
            }

            // A player may still not know the piece: try again every few seconds while
            // they carry the hammer.
            if (credited && !player.IsRecipeKnown(DisplayName) && Time.time >= _nextTeach)
            {
                // The next attempt is spaced 5 s out whether or not the hammer is carried.
                _nextTeach = Time.time + 5f;
                if (CarriesHammer(player, table))
                    Teach(player);
            }
        }

        private static bool CarriesHammer(Player player, PieceTable table)
        {
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
                return false;
            foreach (var item in inventory.GetAllItems())
            {
                if (item?.m_shared != null && ReferenceEquals(item.m_shared.m_buildPieces, table))
                    return true;
            }
            return false;
        }

        private static void Teach(Player player)
        {
            // A failure is reported once per session; later failures are silent.
            if (player == null || LearnPieces == null) return;
            try { LearnPieces.Invoke(player, null); }
            catch (Exception ex)
            {
                if (_toldTeachFailed) return;
                _toldTeachFailed = true;
                Log.Warn("Could not teach the Moshpit Portal: " + ex.Message);
            }
        }

        public static void Shutdown()
        {
            var scene = ZNetScene.instance;
            if (scene != null && _prefab != null)
            {
                scene.m_prefabs.Remove(_prefab);
                var named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
                // The hash entry is only removed if it still points at this prefab. Anything else
                // registered under it is left alone.
                if (named != null && named.TryGetValue(Hash, out var registered)
                    && ReferenceEquals(registered, _prefab))
                    named.Remove(Hash);
            }
            var hammerPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            var table = hammerPrefab != null && hammerPrefab.TryGetComponent<ItemDrop>(out var drop)
                ? drop.m_itemData?.m_shared?.m_buildPieces : null;
            if (table != null && _prefab != null)
                table.m_pieces.Remove(_prefab);
            if (_holder != null) UnityEngine.Object.Destroy(_holder);
            foreach (var asset in OwnedAssets)
                if (asset != null) UnityEngine.Object.Destroy(asset);
            OwnedAssets.Clear();
            _holder = null;
            _prefab = null;
            _availableScene = null;
            // Clearing the failed scene lets a later Setup try again in any scene.
            _failedScene = null;
            _inHammer = false;
        }

        private static readonly HashSet<UnityEngine.Object> OwnedAssets = new HashSet<UnityEngine.Object>();
    }
}
