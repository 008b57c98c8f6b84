/*
 * Builds a Clan Ward prefab by cloning the game's guard_stone ward, registers it with the live
 * ZNetScene and the Hammer's build table, and gives the client helpers for placement spacing,
 * hover text, shield flashes and radius updates. Harmony postfixes on ZNetScene.Awake,
 * ObjectDB.Awake and ObjectDB.CopyOtherDB all call Setup. Setup records which scene it tried,
 * which scene it succeeded for, and whether it hit a hash collision or failed, so Is and
 * IsAvailable only recognise the ward in the scene where registration worked. Materials, textures
 * and sprites made here are kept in OwnedAssets, and Shutdown destroys them with the holder. The
 * inventory patches send adds and moves through RefusesItem, which keeps the feather store to
 * feathers and Coins, except while an Inventory.Load is counted as running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ClanWars.Client;
using ClanWars.Deeds;
using ClanWars.I18n;
using ClanWars.Model;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using ClanWars.Util;
using Object = UnityEngine.Object;

namespace ClanWars
{
    /// <summary>
    /// The clan claiming ward: a copy of the vanilla Ward with a larger radius, tinted blue, twice the
    /// health and a 5-slot store for a clan's raven feathers.
    /// </summary>
    public static class ClanWard
    {
        /// <summary>
        /// Hash is derived from this name, and Is compares names of live objects against it, so the
        /// prefab and every spawned copy are recognised through this string.
        /// </summary>
        public const string PrefabName = "ClanWard";
        public const string DisplayName = "Clan Ward";

        /// <summary>
        /// Shared tint for material colours, lights, particles and the build icon.
        /// </summary>
        private static readonly Color Blue = new Color(0.16f, 0.40f, 0.88f, 1f);

        /// <summary>
        /// Reflected private field of ZNetScene. When it cannot be found, RegisterWith throws and
        /// FindCollision falls back to scanning m_prefabs only.
        /// </summary>
        private static readonly FieldInfo NamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// Teach invokes this to refresh a player's known recipes. When reflection finds nothing,
        /// Teach returns without doing anything.
        /// </summary>
        private static readonly MethodInfo LearnPieces = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");

        public static readonly int Hash = PrefabName.GetStableHashCode();
        /// <summary>
        /// Replaced in Create by guard_stone's own radius when that is positive, and reset to 32 by
        /// Shutdown. ClaimFlash and the marker segment count divide by it.
        /// </summary>
        public static float VanillaRadius = 32f;
        /// <summary>
        /// Object.MemberwiseClone is protected, so it is reached through reflection to shallow-copy
        /// effect entries in ClaimFlash.
        /// </summary>
        private static readonly MethodInfo CloneM = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// The game's static list of private areas; Adopt takes entries out of it.
        /// </summary>
        private static readonly FieldInfo AllAreas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        /// <summary>
        /// FlashAt invokes it with a single false argument.
        /// </summary>
        private static readonly MethodInfo FlashShieldM = AccessTools.Method(typeof(PrivateArea), "FlashShield");
        /// <summary>
        /// Wards and outposts moved here by Adopt. Entries can be destroyed Unity objects, which is
        /// why every loop over it skips null.
        /// </summary>
        public static readonly List<PrivateArea> Areas = new List<PrivateArea>();
        /// <summary>
        /// Every material, texture and sprite created here, destroyed together in Shutdown.
        /// </summary>
        private static readonly HashSet<Object> OwnedAssets = new HashSet<Object>();
        public const string FeatherStoreName = "Clan Ward Feathers";
        public const int FeatherSlots = 5;
        /// <summary>The ward's model is this many times the size of a guard stone.</summary>
        const float Scale = 2f;

        /// <summary>The ward has this many times the health of a guard stone.</summary>
        const float HealthFactor = 2f;

        /// <summary>
        /// Radius the flash effect copies were widened to in Create. Zero means no flash copies
        /// exist, and FlashScaled then does no rescaling.
        /// </summary>
        private static float _flashRadius;
        /// <summary>
        /// Inactive parent that outlives scene loads. Prefab copies made under it do not act in the
        /// world.
        /// </summary>
        private static GameObject _holder;
        private static GameObject _prefab;
        /// <summary>
        /// Scene the last Setup call ran for. Compared by reference, so a new ZNetScene after a
        /// reload counts as a fresh attempt.
        /// </summary>
        private static ZNetScene _attemptedScene;
        /// <summary>
        /// Set only after RegisterWith succeeds. IsAvailable requires it to be the current scene.
        /// </summary>
        private static ZNetScene _availableScene;
        private static bool _registrationCollision;
        private static bool _setupFailed;

        /// <summary>
        /// Takes the area out of vanilla's own area list and keeps it in this one instead.
        /// </summary>
        public static void Adopt(PrivateArea area)
        {
            // The field is static, so the instance argument is null. If reflection failed, the
            // list is null and the area is only added here.
            List<PrivateArea> list = AllAreas?.GetValue(null) as List<PrivateArea>;
            if (list != null) list.Remove(area);
            // Contains keeps Areas free of duplicates when Adopt runs twice for the same area.
            if (!Areas.Contains(area)) Areas.Add(area);
        }

        internal static bool IsAvailable
        {
            get
            {
                // All four conditions must hold: a live scene, registration done for that same
                // scene object, no failed setup and no collision.
                var scene = ZNetScene.instance;
                return scene != null && ReferenceEquals(_availableScene, scene) &&
                       !_setupFailed && !_registrationCollision;
            }
        }

        internal static bool HasRegistrationCollision
        {
            get
            {
                // A collision recorded for an earlier scene does not count once a new scene
                // exists.
                var scene = ZNetScene.instance;
                return scene != null && ReferenceEquals(_attemptedScene, scene) && _registrationCollision;
            }
        }

        /// <summary>
        /// True for this prefab and its "(Clone)" children; failed setup and duplicate registration stay
        /// disabled without changing this exact identity match.
        /// </summary>
        public static bool Is(GameObject go) =>
            IsAvailable && go != null && Utils.GetPrefabName(go) == PrefabName;

        /// <summary>
        /// Gives every known ward and outpost the radius the live config sets for it.
        /// </summary>
        public static void ApplyRadii()
        {
            SyncConfig rules = ClanClient.Instance.Rules;
            foreach (PrivateArea area in Areas)
            {
                if (area == null) continue;
                // Wards get claimRadius and outposts get outpostRadius. Anything else gets 0, and
                // the next line then skips it.
                float radius = Is(area.gameObject)
                    ? rules.claimRadius
                    : ClanOutpostFlag.Is(area.gameObject) ? rules.outpostRadius : 0f;
                // A non-positive configured radius leaves the area untouched. An equal radius
                // skips the write.
                if (radius <= 0f || Mathf.Approximately(area.m_radius, radius)) continue;
                area.m_radius = radius;
                // The ground ring's radius is kept in step so the drawn circle matches the
                // protected area.
                if (area.m_areaMarker != null) area.m_areaMarker.m_radius = radius;
            }
        }

        /// <summary>
        /// Checks the placement ghost against the spacing rules for a Clan Ward and says which one it breaks.
        /// </summary>
        public static bool SpacingLooksOk(ClanStateView state, out string why)
        {
            why = null;
            // With no local player, no reflected ghost field, or no ghost being placed, nothing is
            // checked and the call reports success with why left null.
            var placement = Player.m_localPlayer != null && GhostF != null
                ? GhostF.GetValue(Player.m_localPlayer) as GameObject : null;
            if (placement == null) return true;
            Vector3 at = placement.transform.position;
            SyncConfig rules = ClanClient.Instance.Rules;

            // Checks run in this order and stop at the first failure: world spawn, keep-away
            // points, moshpits, own wards, other clans' claims, raid targets, outposts. Spawn is
            // only checked when its position is known and the distance is positive.
            if (rules.spawnKnown && rules.spawnWardDistance > 0f && Flat(rules.spawnX, rules.spawnZ, at) < rules.spawnWardDistance)
            {
                why = SpawnRefusal(rules.spawnWardDistance);
                return false;
            }

            // A ward closer to a moshpit than the clan radius plus MoshpitBattles.ShieldReach would
            // overlap the moshpit's shield.
            foreach (SyncPoint post in state.keepAway)
            {
                // Keep-away points use the spawn distance and the same refusal text as the world
                // spawn.
                if (rules.spawnWardDistance > 0f && Flat(post.x, post.z, at) < rules.spawnWardDistance)
                {
                    why = SpawnRefusal(rules.spawnWardDistance);
                    return false;
                }
            }
            // Max keeps at least 1 m of claim in the sum. For example, a claimRadius of 0.5 still
            // yields 1 + ShieldReach.
            float awayFromMoshpit = Mathf.Max(1f, rules.claimRadius) + MoshpitBattles.ShieldReach;
            foreach (SyncMoshpit mosh in ClanClient.Instance.AllMoshpits())
            {
                if (Flat(mosh.x, mosh.z, at) < awayFromMoshpit)
                {
                    why = "A Clan Ward must be at least " + Mathf.RoundToInt(awayFromMoshpit) +
                          " m from a moshpit, so its land stays clear of the moshpit's shield.";
                    return false;
                }
            }

            // Both refusal texts are built once, before the ward and claim loops that use them.
            string friendly = "Another Clan Ward is too close. Friendly Wards must be at least " +
                              Mathf.RoundToInt(rules.friendlyWardDistance) + " m apart.";
            string enemy = "Clan Ward cannot be placed here because another Clan Ward is too close.";

            foreach (var own in state.ownWards)
                if (Flat(own.x, own.z, at) < rules.friendlyWardDistance) { why = friendly; return false; }

            // Claims of the player's own clan are skipped here, because own wards were already
            // held to the friendly distance above.
            foreach (var claim in state.claims)
                if (claim.clanId != state.clanId && Flat(claim.x, claim.z, at) < rules.otherWardDistance)
                { why = enemy; return false; }

            foreach (var target in state.raidTargets)
            {
                // A raid target standing on an outpost is held to the enemy outpost distance, and
                // gets the outpost message instead of the generic one.
                float limit = target.onOutpost ? rules.outpostEnemyWardDistance : rules.otherWardDistance;
                if (Flat(target.x, target.z, at) < limit)
                { why = target.onOutpost ? "A Clan Ward must be at least " + Mathf.RoundToInt(limit) + " m from another clan's Clan Outpost." : enemy; return false; }
            }
            foreach (var post in state.outposts)
            {
                // Own outposts use the friendly outpost distance and other clans' outposts use the
                // enemy one, each with its own message.
                bool mine = post.clanId == state.clanId;
                float limit = mine ? rules.outpostFriendlyWardDistance : rules.outpostEnemyWardDistance;
                if (Flat(post.x, post.z, at) < limit)
                {
                    why = "A Clan Ward must be at least " + Mathf.RoundToInt(limit) +
                          " m from " + (mine ? "your own Clan Outposts." : "another clan's Clan Outpost.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>Flashes the shield of the ward or outpost standing at a claim or outpost.</summary>
        public static void Flash(SyncClaim claim)
        {
            // Passing Is as the filter means only Clan Wards near the claim can flash. The outpost
            // overload passes ClanOutpostFlag.Is instead.
            if (claim != null) FlashAt(claim.x, claim.z, Is);
        }

        public static void Flash(SyncOutpost post)
        {
            if (post != null) FlashAt(post.x, post.z, ClanOutpostFlag.Is);
        }

        private static void FlashAt(float x, float z, Func<GameObject, bool> mine)
        {
            if (FlashShieldM == null) return;
            foreach (PrivateArea area in Areas)
            {
                // An area matches when it passes the filter and stands within 2 m horizontally of
                // the point. The break flashes only the first match.
                if (area == null || !mine(area.gameObject) || Flat(x, z, area.transform.position) > 2f) continue;
                FlashShieldM.Invoke(area, new object[] { false });
                break;
            }
        }

        /// <summary>
        /// Plays the area's flash effect and, when its radius differs from the one the effect was made for,
        /// widens the spawned effects to match.
        /// </summary>
        public static void FlashScaled(PrivateArea area)
        {
            if (area == null || area.m_flashEffect == null) return;
            // Create returns the spawned instances. Rescaling is skipped when the radius is within
            // 0.5 m of _flashRadius. For example, _flashRadius 64 with an area radius of 96 scales
            // each shield by 1.5.
            GameObject[] shields = area.m_flashEffect.Create(area.transform.position, Quaternion.identity, null, 1f, -1, new ZDOID());
            if (shields == null || _flashRadius <= 0f || Mathf.Abs(area.m_radius - _flashRadius) < 0.5f) return;
            float scale = area.m_radius / _flashRadius;
            foreach (GameObject shield in shields)
            {
                Enlarge(shield, scale);
                HearAcross(shield, area.m_radius);
            }
        }

        /// <summary>
        /// A copy of the ward's flash with every effect prefab tinted and widened to the given radius.
        /// </summary>
        private static EffectList ClaimFlash(EffectList source, float radius)
        {
            // The scale only grows. With VanillaRadius 32, a radius of 64 gives 2 and a radius of
            // 20 gives 1, so the effect is never shrunk.
            float scale = VanillaRadius > 0f ? Mathf.Max(1f, radius / VanillaRadius) : 1f;
            // A null prefab list is treated as empty, so the copy then has no effects.
            EffectList.EffectData[] datas = source.m_effectPrefabs ?? new EffectList.EffectData[0];
            EffectList list = new EffectList { m_effectPrefabs = new EffectList.EffectData[datas.Length] };
            // EffectData is a Serializable class with no copy constructor, so a shallow clone is what
            // keeps every other field of each entry while the prefab is swapped out.
            for (int i = 0; i < datas.Length; i++)
            {
                // Null entries stay null at the same index in the new array.
                if (datas[i] == null) continue;
                var copy = (EffectList.EffectData)CloneM.Invoke(datas[i], null);
                if (copy.m_prefab != null)
                {
                    // The copy lives under the inactive holder and takes back the source's name,
                    // without Unity's "(Clone)" suffix.
                    GameObject moved = Object.Instantiate(copy.m_prefab, _holder.transform);
                    moved.name = copy.m_prefab.name;
                    Tint(moved);
                    Enlarge(moved, scale);
                    HearAcross(moved, radius);
                    copy.m_prefab = moved;
                }
                list.m_effectPrefabs[i] = copy;
            }
            return list;
        }

        /// <summary>
        /// Sets linear rolloff with the sound full up to half the radius and silent past 1.25 times
        /// it. For example, a radius of 64 gives 32 m and 80 m. Called after Enlarge, so these
        /// values replace Enlarge's scaled distances.
        /// </summary>
        private static void HearAcross(GameObject go, float radius)
        {
            foreach (AudioSource source in go.GetComponentsInChildren<AudioSource>(true))
            {
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = radius * 0.5f;
                source.maxDistance = radius * 1.25f;
            }
        }

        /// <summary>True while a raid is running against this ward.</summary>
        public static bool UnderRaid(Component c)
        {
            // Without a valid network view or a client there is no ward identity to look up, so
            // the answer is false.
            var view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || ClanClient.Instance == null) return false;
            ZDOID id = view.GetZDO().m_uid;
            // The ZDOID's user and id pair identify the ward to the client's raid lookup.
            return ClanClient.Instance.ActiveRaidOnWard(id.UserID, id.ID) != null;
        }

        private static void Enlarge(GameObject go, float scale)
        {
            // A scale of 1 changes nothing, so it returns early.
            if (go == null || Mathf.Approximately(scale, 1f)) return;
            // The factor multiplies the current scale, so calling this twice on the same object
            // compounds.
            go.transform.localScale *= scale;

            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy; // scale the particles, not just the emitter
            }
            // Sound distances and light ranges grow by the same factor as the object.
            foreach (AudioSource source in go.GetComponentsInChildren<AudioSource>(true))
            {
                source.minDistance *= scale;
                source.maxDistance *= scale;
            }
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                light.range *= scale;
            }
        }

        /// <summary>
        /// The ward's name, then the clan that claimed the land and its members; for the player's own clan
        /// also the number of feathers in the store.
        /// </summary>
        public static string HoverText(PrivateArea area)
        {
            ClanClient client = ClanClient.Instance;
            Vector3 at = area.transform.position;

            SyncClaim claim = null;
            foreach (SyncClaim candidate in client.State.claims)
            {
                // The claim belonging to this ward is the first one within 2 m horizontally.
                if (Flat(candidate.x, candidate.z, at) < 2f) { claim = candidate; break; }
            }

            string header = LocalizationRuntime.Render(DisplayName);
            SyncClan clan = claim != null ? client.ClanById(claim.clanId) : null;
            // When no claim or clan is found, only the header and "Claims no land" are shown.
            if (clan == null) return header + "\n" + LocalizationRuntime.Render("<color=#9A8C74>Claims no land</color>");

            SyncClan mine = client.MyClan();
            // Green for the player's own clan, light blue for an ally, red for everyone else,
            // including when the player has no clan.
            string colour = mine != null && mine.id == clan.id ? "#7CFC00" : mine != null && mine.allies.Contains(clan.id) ? "#7FD8FF" : "#FF6060";
            string members = string.Join(", ", clan.members.Select(m => Names.Caps(m.name)).ToArray());

            // The name given to this ward, if it is one of the player's own.
            UiWard named = client.State.ownWards.FirstOrDefault(w => Flat(w.x, w.z, at) < 2f);
            string text = header + (named != null && !string.IsNullOrEmpty(named.name) ? " - " + named.name : "") +
                          "\n" + LocalizationRuntime.FormatText("ui.hover.owner_literal", "Owner: <color={colour}>[{clan_tag}] {clan_name}</color>", new Dictionary<string, string>{{"colour", colour}, {"clan_tag", clan.tag}, {"clan_name", clan.name}}) +
                          "\n" + LocalizationRuntime.FormatText("ui.hover.members_literal", "Members: {members}", new Dictionary<string, string>{{"members", members}});
            // The feather count is shown only to members of the owning clan.
            if (mine != null && mine.id == clan.id)
            {
                text += "\n" + LocalizationRuntime.FormatText("ui.hover.scout_feathers_literal", "[<color=yellow><b>{binding}</b></color>] Feathers for Scout Ravens: {count}", new Dictionary<string, string>{{"binding", LocalizationRuntime.LocalizeBindings("$KEY_Use")}, {"count", Feathers(area).ToString(CultureInfo.InvariantCulture)}});
            }
            return text;
        }

        /// <summary>
        /// Adds the stack sizes of every matching item. Without a container or inventory the count
        /// is 0.
        /// </summary>
        private static int Feathers(PrivateArea area)
        {
            Container box = area != null ? area.GetComponent<Container>() : null;
            Inventory inv = box != null ? box.GetInventory() : null;
            if (inv == null) return 0;
            int count = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (IsFeather(item)) count += item.m_stack;
            return count;
        }

        /// <summary>
        /// The feather item the server names, or the configured one when it names none.
        /// </summary>
        private static string FeatherPrefab()
        {
            // A name sent in the client state takes precedence. An empty one falls back to the
            // local config value.
            string forClan = ClanClient.Instance.State.ravenFeatherItem;
            return !string.IsNullOrEmpty(forClan) ? forClan : ModConfig.RavenFeatherItem.Value;
        }

        public static bool IsFeather(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            string wanted = FeatherPrefab();
            // With a drop prefab, the match is its name compared without regard to case.
            if (item.m_dropPrefab != null) return string.Equals(item.m_dropPrefab.name, wanted, StringComparison.OrdinalIgnoreCase);

            // Items without a drop prefab are matched by the shared name of the feather prefab.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(wanted) : null;
            // If the wanted prefab is not in ObjectDB, or the item has no shared data, the item is
            // not a feather.
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && item.m_shared != null && item.m_shared.m_name == drop.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// The store takes only feathers, and Coins when deeds are on; anything else is refused with a message.
        /// </summary>
        public static bool RefusesItem(Inventory inv, ItemDrop.ItemData item)
        {
            // Only the inventory named FeatherStoreName is filtered. Null arguments and every
            // other inventory pass through untouched.
            if (inv == null || item == null || inv.GetName() != FeatherStoreName) return false;
            if (_storeLoading > 0) return false; // the store is being loaded, not deposited into

            if (IsFeather(item)) return false;
            bool deeds = DeedsConfig.On;
            // Coins are let in only while deeds are on.
            if (deeds && IsCoins(item)) return false;

            // The refusal message is shown before returning true, which the Inventory prefixes
            // turn into a failed add.
            Compat.ShowCenterMessage(deeds
                ? LocalizationRuntime.FormatText("piece.clanward.the_clan_ward_s_store_takes_only_and_coins", "The Clan Ward's store takes only {ravenfeatheritem} and Coins. Coins go into the clan gold and cannot be taken back.", new Dictionary<string, string>{{"ravenfeatheritem", ClanClient.ItemName(FeatherPrefab())}})
                : LocalizationRuntime.FormatText("piece.clanward.the_clan_ward_s_store_takes_only", "The Clan Ward's store takes only {ravenfeatheritem}.", new Dictionary<string, string>{{"ravenfeatheritem", ClanClient.ItemName(FeatherPrefab())}}));
            return true;
        }

        /// <summary>
        /// Coins are recognised by prefab name, compared without regard to case.
        /// </summary>
        private static bool IsCoins(ItemDrop.ItemData item) =>
            string.Equals(Items.PrefabNameOf(item), "Coins", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Counts running store loads; while it is above zero every item is let into the store.
        /// </summary>
        static int _storeLoading;
        /// <summary>
        /// Each Load prefix increments the count and each finalizer decrements it, so nested loads
        /// keep the store open until the last one ends.
        /// </summary>
        internal static void BeginStoreLoad() => _storeLoading++;
        /// <summary>
        /// The decrement is clamped at zero, so an unmatched end cannot leave the count negative.
        /// </summary>
        internal static void EndStoreLoad() => _storeLoading = Mathf.Max(0, _storeLoading - 1);

        /// <summary>
        /// Shared refusal text for the world spawn and every keep-away point.
        /// </summary>
        public static string SpawnRefusal(float metres) =>
            "Clan Ward cannot be placed here. Wards must be at least " + Mathf.RoundToInt(metres) +
            " m from the world spawn, every boss altar and every trader.";

        /// <summary>
        /// The world spawn: the StartTemple closest to the world origin, or its map icon when that search
        /// fails. Only a position that was really found is cached; a failed lookup is retried next time.
        /// </summary>
        static bool _spawnFound;
        /// <summary>
        /// Cached spawn position; it is valid only while _spawnFound is true.
        /// </summary>
        static Vector3 _spawn;

        public static bool WorldSpawn(out Vector3 spawn)
        {
            // The out value is meaningful only when the method returns true.
            spawn = _spawn;
            if (_spawnFound) return true;

            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return false;

            try
            {
                // Looks for the StartTemple location closest to the world origin first, then falls
                // back to its map icon. Any exception also returns false and leaves nothing
                // cached.
                if (zones.FindClosestLocation("StartTemple", Vector3.zero, out ZoneSystem.LocationInstance found))
                    _spawn = found.m_position;
                else if (!zones.GetLocationIcon("StartTemple", out _spawn))
                    return false;
            }
            catch
            {
                return false;
            }

            _spawnFound = true;
            spawn = _spawn;
            return true;
        }

        /// <summary>
        /// Makes the next WorldSpawn call search again.
        /// </summary>
        public static void ForgetSpawn() => _spawnFound = false;

        /// <summary>
        /// Horizontal distance that ignores height. For example, a point 3 m east and 4 m north of
        /// at gives 5.
        /// </summary>
        private static float Flat(float x, float z, Vector3 at)
        {
            float dx = x - at.x, dz = z - at.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Runs once per ZNetScene instance. Re-entry for the same live scene is intentionally disabled
        /// after a collision or failure.
        /// </summary>
        public static void Setup()
        {
            // Without a live scene there is nothing to register against.
            var scene = ZNetScene.instance;
            if (scene == null) return;
            // The three postfixes can all call this for the same scene. After a collision or
            // failure, later calls return here instead of retrying.
            if (ReferenceEquals(_attemptedScene, scene) &&
                (_registrationCollision || _setupFailed)) return;

            // Remembered so the failure path destroys the prefab only if this call created it.
            bool hadOwnedPrefab = _prefab != null;
            try
            {
                // A new scene clears the flags of the previous one. The prefab itself is kept and
                // registered again.
                if (!ReferenceEquals(_attemptedScene, scene))
                {
                    _attemptedScene = scene;
                    _availableScene = null;
                    _registrationCollision = false;
                    _setupFailed = false;
                }
                GameObject foreign;
                // Checked before any creation. On a collision the prefab is pulled from this scene
                // and from the Hammer, and the flag blocks further attempts.
                if (FindCollision(scene, Hash, _prefab, out foreign))
                {
                    ReportCollision(PrefabName, Hash, foreign);
                    _registrationCollision = true;
                    UnregisterFrom(scene, _prefab);
                    RemoveFromHammer(ObjectDB.instance, _prefab);
                    return;
                }

                // The prefab is created once and reused for later scenes.
                if (_prefab == null)
                    Create(scene);

                // Create leaves _prefab null when guard_stone is missing, and that counts as a
                // failed setup.
                if (_prefab == null)
                {
                    _setupFailed = true;
                    return;
                }

                // A false result means RegisterWith found a collision and set the flag, so only
                // the partial registration is undone here.
                if (!RegisterWith(scene))
                {
                    UnregisterFrom(scene, _prefab);
                    RemoveFromHammer(ObjectDB.instance, _prefab);
                    return;
                }
                _availableScene = scene;

                // Cost, build menu and recipes are set only once ObjectDB has items. A Setup call
                // from ObjectDB.Awake or CopyOtherDB finishes this step for a scene that is
                // already registered.
                ObjectDB db = ObjectDB.instance;
                if (db != null && db.m_items != null && db.m_items.Count > 0)
                {
                    MakeFree();
                    AddToHammer(db);
                    if (Player.m_localPlayer != null) Teach(Player.m_localPlayer);
                }
            }
            catch (Exception e)
            {
                // Each cleanup step has its own try, so one throwing does not skip the others.
                try { UnregisterFrom(scene, _prefab); }
                catch (Exception cleanup) { Log.Error(cleanup.ToString()); }
                try { RemoveFromHammer(ObjectDB.instance, _prefab); }
                catch (Exception cleanup) { Log.Error(cleanup.ToString()); }
                if (!hadOwnedPrefab)
                {
                    try { Shutdown(); }
                    catch (Exception cleanup) { Log.Error(cleanup.ToString()); }
                }
                // The scene is recorded as failed, so later Setup calls for it return at the early
                // exit.
                _attemptedScene = scene;
                _availableScene = null;
                _registrationCollision = false;
                _setupFailed = true;
                Log.Error("Could not set up the Clan Ward: " + e);
            }
        }

        private static void Create(ZNetScene scene)
        {
            // Without guard_stone, nothing is created and _prefab stays null.
            GameObject vanilla = scene.GetPrefab("guard_stone");
            if (vanilla == null)
            {
                Log.Warn("The vanilla Ward (guard_stone) was not found; the Clan Ward cannot be made.");
                return;
            }

            // Inactive, so the prefab copy below it does not act in the world. DontDestroyOnLoad
            // keeps it across scene loads.
            _holder = new GameObject("ClanWars_Prefabs");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);

            _prefab = Object.Instantiate(vanilla, _holder.transform);
            // The name must equal PrefabName for Hash, collision checks and Is to match.
            _prefab.name = PrefabName;

            Piece piece = _prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = DisplayName;
                piece.m_description = "Claims the land around it for your clan. Rivals cannot build, dig or break anything inside it except during a raid on this Ward.";
                piece.m_craftingStation = null;
                piece.m_enabled = true;
                piece.m_icon = TintIcon(piece.m_icon);
            }

            PrivateArea area = _prefab.GetComponent<PrivateArea>();
            if (area != null)
            {
                // The cloned radius is read before it is overwritten, so later scaling is relative
                // to guard_stone.
                if (area.m_radius > 0f) VanillaRadius = area.m_radius;
                area.m_name = DisplayName;
                area.m_enabledByDefault = true;
                // The configured radius is held to at least 1 m.
                area.m_radius = Mathf.Max(1f, ModConfig.WardClaimRadius.Value);

                // The ground ring is its own prefab instance; tint a duplicate so the vanilla one is untouched.
                if (area.m_areaMarker != null && area.m_areaMarker.m_prefab != null)
                    area.m_areaMarker.m_prefab = TintedCopy(area.m_areaMarker.m_prefab);

                // The larger ring gets proportionally more segments.
                if (area.m_areaMarker != null && VanillaRadius > 0f)
                    area.m_areaMarker.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(area.m_areaMarker.m_nrOfSegments * area.m_radius / VanillaRadius), 8, 400);

                // Own copies of the flash effects, widened to the claim radius.
                if (area.m_flashEffect != null)
                {
                    // Must run after the radius is set above, since ClaimFlash widens the copies
                    // to that radius and VanillaRadius.
                    area.m_flashEffect = ClaimFlash(area.m_flashEffect, area.m_radius);
                    _flashRadius = area.m_radius;
                }
            }

            WearNTear ward = _prefab.GetComponent<WearNTear>();
            // Health is multiplied by HealthFactor on the prefab, so every spawned ward inherits
            // it.
            if (ward != null) ward.m_health *= HealthFactor;

            // Tinting replaces materials before scaling. ScaleUp leaves children holding a
            // CircleProjector at their size, so the ring is governed by the radius alone.
            Tint(_prefab);
            ScaleUp(_prefab, Scale);

            // Colours the ward in the crest colour of its clan.
            _prefab.AddComponent<WardColour>();

            // The feather store: one row of slots, with the wooden chest's effects and background.
            Container store = _prefab.GetComponent<Container>() ?? _prefab.AddComponent<Container>();
            // When the wooden chest prefab is missing, the store gets empty open and close effect
            // lists and keeps its own background.
            GameObject chest = scene.GetPrefab("piece_chest_wood");
            Container chestStore = chest != null ? chest.GetComponent<Container>() : null;
            store.m_name = FeatherStoreName;
            store.m_width = FeatherSlots;
            store.m_height = 1;
            store.m_privacy = Container.PrivacySetting.Public;
            store.m_checkGuardStone = true;
            store.m_autoDestroyEmpty = false;
            // An empty drop table means a new store starts with no items.
            store.m_defaultItems = new DropTable();
            store.m_openEffects = chestStore != null ? chestStore.m_openEffects : new EffectList();
            store.m_closeEffects = chestStore != null ? chestStore.m_closeEffects : new EffectList();
            if (chestStore != null) store.m_bkg = chestStore.m_bkg;

            Log.Info("Clan Ward prefab created.");
        }

        private static bool RegisterWith(ZNetScene scene)
        {
            GameObject foreign;
            // Repeats the collision check right before writing, since Setup can reach here for a
            // new scene.
            if (FindCollision(scene, Hash, _prefab, out foreign))
            {
                ReportCollision(PrefabName, Hash, foreign);
                _registrationCollision = true;
                return false;
            }

            Dictionary<int, GameObject> named =
                NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
            if (named == null)
                throw new InvalidOperationException("ZNetScene.m_namedPrefabs is unavailable.");

            // These flags record what this call itself added, so the catch undoes only those
            // changes.
            bool addedPrefab = false;
            bool addedNamedEntry = false;
            try
            {
                if (!scene.m_prefabs.Contains(_prefab))
                {
                    scene.m_prefabs.Add(_prefab);
                    addedPrefab = true;
                }
                // The entry is written only when absent or null. The collision check above already
                // ruled out a foreign prefab under this hash.
                if (!named.TryGetValue(Hash, out _) || named[Hash] == null)
                {
                    named[Hash] = _prefab;
                    addedNamedEntry = true;
                }
                return true;
            }
            catch
            {
                // Rolls back its own changes, then rethrows to Setup's catch.
                if (addedNamedEntry && named.TryGetValue(Hash, out GameObject entry) && ReferenceEquals(entry, _prefab))
                    named.Remove(Hash);
                if (addedPrefab) scene.m_prefabs.Remove(_prefab);
                throw;
            }
        }

        /// <summary>
        /// Any other prefab registered under the Clan Ward hash, or whose name hashes to it, is a collision.
        /// </summary>
        private static bool FindCollision(ZNetScene scene, int hash, GameObject owned, out GameObject foreign)
        {
            foreign = null;
            Dictionary<int, GameObject> named =
                NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
            // First the named table, then every registered prefab's name hash. The owned prefab is
            // excluded, so it never collides with itself.
            if (named != null && named.TryGetValue(hash, out GameObject namedAndHashed) &&
                namedAndHashed != null && !ReferenceEquals(namedAndHashed, owned))
            {
                foreign = namedAndHashed;
                return true;
            }
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null || ReferenceEquals(prefab, owned)) continue;
                if (prefab.name.GetStableHashCode() != hash) continue;
                foreign = prefab;
                return true;
            }
            return false;
        }

        private static void ReportCollision(string prefabName, int hash, GameObject foreign)
        {
            WorldHealth.Off(DisplayName);
            Log.Error(LocalizationRuntime.Diagnostic("diagnostic.ward.collision", new Dictionary<string, string>{{"prefab", prefabName}, {"hash", hash.ToString()}, {"foreign", foreign != null ? foreign.name : LocalizationRuntime.ByKey("diagnostic.object.destroyed")}}));
        }

        private static void UnregisterFrom(ZNetScene scene, GameObject prefab)
        {
            // Null scene or prefab is ignored, so this is callable before anything was registered.
            if (scene == null || prefab == null) return;
            scene.m_prefabs.Remove(prefab);
            Dictionary<int, GameObject> named =
                NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
            // The named entry is removed only when it points at this prefab, so a foreign prefab
            // under the same hash stays registered.
            if (named != null && named.TryGetValue(Hash, out GameObject entry) && ReferenceEquals(entry, prefab))
                named.Remove(Hash);
        }

        private static void RemoveFromHammer(ObjectDB db, GameObject prefab)
        {
            if (db == null || prefab == null) return;
            GameObject hammer = db.GetItemPrefab("Hammer");
            // Any missing link from Hammer down to its build pieces leaves nothing to remove.
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table != null) table.m_pieces.Remove(prefab);
        }

        public static void Shutdown()
        {
            // Captured before the fields are cleared, for the unregister calls.
            GameObject prefab = _prefab;
            UnregisterFrom(ZNetScene.instance, prefab);
            RemoveFromHammer(ObjectDB.instance, prefab);

            // Destroying the holder also destroys the prefab and effect copies parented under it.
            if (_holder != null) Object.Destroy(_holder);
            _holder = null;
            _prefab = null;
            _attemptedScene = null;
            _availableScene = null;
            _registrationCollision = false;
            _setupFailed = false;
            Areas.Clear();
            // Restores defaults so a later Setup starts as if fresh.
            VanillaRadius = 32f;
            _flashRadius = 0f;
            _spawnFound = false;
            // Releases the tinted materials, icon texture and sprite made during Create.
            foreach (Object o in OwnedAssets)
                if (o != null) Object.Destroy(o);
            OwnedAssets.Clear();
        }

        private static void AddToHammer(ObjectDB db)
        {
            GameObject hammer = db.GetItemPrefab("Hammer");
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null)
            {
                Log.Warn("The Hammer's build table was not found; the Clan Ward is not in the build menu.");
                return;
            }
            // Contains stops repeat Setup calls from adding the ward twice.
            if (!table.m_pieces.Contains(_prefab)) table.m_pieces.Add(_prefab);
        }

        /// <summary>The Clan Ward costs nothing to build.</summary>
        private static void MakeFree()
        {
            // An empty requirement array means no resources are needed.
            if (_prefab.GetComponent<Piece>() is Piece piece) piece.m_resources = new Piece.Requirement[0];
        }

        /// <summary>Refreshes the player's known recipes, which is what makes the hammer offer the ward.</summary>
        public static void Teach(Player player)
        {
            // Does nothing until the prefab exists. A failure is only logged at debug level.
            if (player == null || _prefab == null || LearnPieces == null) return;
            try { LearnPieces.Invoke(player, null); }
            catch (Exception e) { Log.Debug("Could not teach the Clan Ward: " + e.Message); }
        }

        /// <summary>
        /// Scales every child and the root's colliders; children holding a circle projector keep their size.
        /// </summary>
        private static void ScaleUp(GameObject root, float factor)
        {
            // Only direct children are visited. A child with a CircleProjector anywhere below it
            // is skipped whole. Position is scaled with size so parts keep their layout.
            foreach (Transform child in root.transform)
            {
                if (child.GetComponentInChildren<CircleProjector>(true) != null) continue;
                child.localScale *= factor;
                child.localPosition *= factor;
            }

            // Only the root's own colliders are scaled, including their centres.
            foreach (BoxCollider box in root.GetComponents<BoxCollider>())
            {
                box.size *= factor;
                box.center *= factor;
            }
            foreach (CapsuleCollider capsule in root.GetComponents<CapsuleCollider>())
            {
                capsule.radius *= factor;
                capsule.height *= factor;
                capsule.center *= factor;
            }
            foreach (SphereCollider sphere in root.GetComponents<SphereCollider>())
            {
                sphere.radius *= factor;
                sphere.center *= factor;
            }
        }

        private static void Tint(GameObject root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Each slot gets a new tinted material, so the shared originals used by other
                // objects stay unchanged. The array is assigned back to apply it.
                Material[] copies = renderer.sharedMaterials;
                for (int i = 0; i < copies.Length; i++)
                    if (copies[i] != null) copies[i] = TintMaterial(copies[i]);
                renderer.sharedMaterials = copies;
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = Blue;
                // Lights are coloured blue and their intensity is halved.
                light.intensity *= 0.5f;
            }

            foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                // Particles start blue at 0.6 alpha.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(Blue.r, Blue.g, Blue.b, 0.6f));

                // A colour-over-lifetime gradient would hide the tint, so it is recoloured as well.
                var over = particle.colorOverLifetime;
                if (over.enabled && over.color.mode == ParticleSystemGradientMode.Gradient && over.color.gradient != null)
                {
                    var g = new Gradient();
                    // The original alpha keys are kept so fading is unchanged. The colour keys
                    // become blue at both ends.
                    g.SetKeys(new[] { new GradientColorKey(Blue, 0f), new GradientColorKey(Blue, 1f) }, over.color.gradient.alphaKeys);
                    over.color = new ParticleSystem.MinMaxGradient(g);
                }
            }
        }

        private static Material TintMaterial(Material source)
        {
            // A copy, tracked in OwnedAssets so Shutdown can destroy it.
            var material = new Material(source);
            OwnedAssets.Add(material);
            material.name = source.name + " (Clan)";
            // Moves 45% toward Blue. For example, a white _Color becomes about (0.62, 0.73, 0.95).
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.Lerp(material.GetColor("_Color"), Blue, 0.45f));
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Blue * 0.6f);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Blue * 0.6f);
            return material;
        }

        private static GameObject TintedCopy(GameObject source)
        {
            // Parented under the inactive holder and given the source's name, as in ClaimFlash.
            GameObject copy = Object.Instantiate(source, _holder.transform);
            copy.name = source.name;
            Tint(copy);
            return copy;
        }

        private static Sprite TintIcon(Sprite source)
        {
            // With no graphics device, as on a headless server, nothing can be rendered and the
            // original icon is returned.
            if (source == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return source;

            RenderTexture originalTarget = null;
            Texture2D tinted = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                Texture2D texture = source.texture;
                Rect rect = source.textureRect;
                // The texture is blitted into a temporary render texture and read back with
                // ReadPixels, so the source texture does not have to be readable.
                originalTarget = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(texture, originalTarget);
                RenderTexture.active = originalTarget;

                // Only the sprite's own rectangle is read, not the whole atlas.
                int width = Mathf.RoundToInt(rect.width), height = Mathf.RoundToInt(rect.height);
                tinted = new Texture2D(width, height, TextureFormat.RGBA32, false);
                tinted.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                Color[] pixels = tinted.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color original = pixels[i];
                    // For example, a white pixel gives brightness 1 and a blue of (0.256, 0.64,
                    // 1.408). Lerping 0.7 of the way from white gives about (0.48, 0.75, 1.29)
                    // with alpha unchanged.
                    float brightness = (original.r + original.g + original.b) / 3f;
                    Color blue = new Color(Blue.r * brightness * 1.6f, Blue.g * brightness * 1.6f, Blue.b * brightness * 1.6f, original.a);
                    pixels[i] = Color.Lerp(original, blue, 0.7f);
                }
                tinted.SetPixels(pixels);
                tinted.Apply();
                var sprite = Sprite.Create(tinted, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
                OwnedAssets.Add(tinted);
                OwnedAssets.Add(sprite);
                // Cleared once the sprite owns the texture, so the catch will not destroy it.
                tinted = null;
                return sprite;
            }
            catch (Exception e)
            {
                if (tinted != null) Object.Destroy(tinted);
                Log.Debug("Clan Ward icon kept as-is: " + e.Message);
                return source;
            }
            finally
            {
                // Always restores the previously active render target and frees the temporary one,
                // whether tinting worked or not.
                RenderTexture.active = previous;
                if (originalTarget != null) RenderTexture.ReleaseTemporary(originalTarget);
            }
        }

        /// <summary>
        /// Private placement ghost field that SpacingLooksOk reads.
        /// </summary>
        private static readonly FieldInfo GhostF = AccessTools.Field(typeof(Player), "m_placementGhost");
    }

    // ----------------------------------------------------------------------
    // Harmony: set the ward up with the scene and the item database, as the
    // outpost flag is, and keep its store to feathers (and Coins).
    // ----------------------------------------------------------------------

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_ClanWard
    {
        /// <summary>
        /// Registers the ward as soon as the scene exists. Hammer entries wait until ObjectDB has
        /// items.
        /// </summary>
        private static void Postfix() => ClanWard.Setup();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_ClanWard
    {
        /// <summary>
        /// Lets Setup finish the Hammer step once the item database is up. The early exits in Setup
        /// keep repeated calls harmless.
        /// </summary>
        private static void Postfix() => ClanWard.Setup();
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_ClanWard
    {
        /// <summary>
        /// CopyOtherDB refills ObjectDB, so Setup runs again to restore the cost, Hammer entry and
        /// recipes.
        /// </summary>
        private static void Postfix() => ClanWard.Setup();
    }

    /// <summary>While an inventory is read back from a package, the store lets every saved item in.</summary>
    [HarmonyPatch]
    public static class Inventory_Load_ClanWard
    {
        /// <summary>
        /// Patches every Inventory.Load overload whose first parameter is a ZPackage.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() =>
            AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m => m.Name == "Load"
                && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(ZPackage));

        static void Prefix() => ClanWard.BeginStoreLoad();

        // A finalizer runs even when Load throws, so the count is always released.
        static Exception Finalizer(Exception __exception)
        {
            ClanWard.EndStoreLoad();
            // Returning the received exception rethrows it unchanged, and returns null when Load
            // succeeded.
            return __exception;
        }
    }

    /// <summary>Items the ward's store does not take are refused as an ordinary failed add.</summary>
    [HarmonyPatch]
    public static class Inventory_Add_ClanWard
    {
        /// <summary>
        /// Overloads that reflection cannot find come back null and are filtered out.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() => new[]
        {
            AccessTools.Method(typeof(Inventory), "MoveItemToThis",
                new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) }),
            AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }),
            AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) }),
            AccessTools.Method(typeof(Inventory), "AddItem",
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })
        }.Where(m => m != null);

        /// <summary>
        /// A refused item sets the result to false and skips the original method, as an ordinary
        /// failed add would.
        /// </summary>
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!ClanWard.RefusesItem(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    public static class Inventory_Move_ClanWard
    {
        // This two-argument overload is only skipped on refusal, with no result to set.
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item) => !ClanWard.RefusesItem(__instance, item);
    }
}
