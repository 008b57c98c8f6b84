using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;

namespace ClanWars.Patches
{
    /// <summary>
    /// Fires this mod lights on a structure: they burn the piece they sit on and characters in
    /// reach, and may spread to nearby pieces the rules count as clan buildings.
    /// </summary>
    public static class ClanFire
    {
        /// <summary>
        /// Private members of the game are reached by reflection; each may be null, and the code
        /// that uses them checks for that.
        /// </summary>
        private static readonly FieldInfo FiresF = AccessTools.Field(typeof(Fire), "s_fires");
        private static readonly FieldInfo NViewF = AccessTools.Field(typeof(Fire), "m_nview");
        private static readonly MethodInfo DoDamageM = AccessTools.Method(typeof(Fire), "DoDamage");
        private static readonly MethodInfo IsWetM = AccessTools.Method(typeof(WearNTear), "IsWet");

        /// <summary>
        /// These keys are stored on the fire's ZDO, so every peer and a reloaded world read the
        /// same values.
        /// </summary>
        private const string Mark = "cw_fire";              // fire this mod lit
        private const string TargetUser = "cw_fire_tu";     // the piece it burns
        private const string TargetId = "cw_fire_ti";
        private const string Spreads = "cw_fire_spread";    // 1 when it spreads
        private const string StepMetres = "cw_fire_step";   // the tuning for it: metres a step,
        private const string StepSeconds = "cw_fire_every"; //   seconds between them
        private const string Started = "cw_fire_start";     // when it was lit, for the steps
        private const string AttackerUser = "cw_fire_au";   // whose attack lit it
        private const string AttackerId = "cw_fire_ai";

        /// <summary>
        /// ThreadStatic keeps the credited attacker apart per thread; it is only set for the length
        /// of a single damage call.
        /// </summary>
        [ThreadStatic]
        internal static ZDOID ActiveAttacker;
        private static int _pieceMask;
        private static int _characterMask;
        private static GameObject _prefab;
        private static bool _warned;

        /// <summary>The sweep buffer grows while a sweep fills it, up to MostHits.</summary>
        private static Collider[] Hits = new Collider[128];
        /// <summary>
        /// A cap on the collider buffer. At the cap a crowded sweep is cut short instead of the
        /// buffer growing without bound.
        /// </summary>
        private const int MostHits = 4096;
        private static int Sweep(Vector3 centre, float radius, int mask)
        {
            while (true)
            {
                // A full buffer may mean colliders were dropped, so the sweep repeats with a
                // buffer twice the size, e.g. 128 then 256, until it either has room or reaches
                // 4096.
                int count = Physics.OverlapSphereNonAlloc(centre, radius, Hits, mask);
                if (count < Hits.Length || Hits.Length >= MostHits) return count;
                Hits = new Collider[Mathf.Min(MostHits, Hits.Length * 2)];
            }
        }

        /// <summary>Characters already burned this tick, so each is burned once.</summary>
        private static readonly HashSet<Character> Burnt = new HashSet<Character>();

        /// <summary>The fire prefab is the house-fire prefab a Cinder carries; the first one found
        /// is kept.</summary>
        private static GameObject Prefab()
        {
            // The prefab is found once and cached; before ZNetScene exists there is nothing to
            // search, and the search is tried again later.
            if (_prefab != null || ZNetScene.instance == null) return _prefab;
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                Cinder c = p != null ? p.GetComponent<Cinder>() : null;
                if (c == null || c.m_houseFirePrefab == null) continue;
                if (c.m_houseFirePrefab.GetComponent<Fire>() == null) continue;
                _prefab = c.m_houseFirePrefab;
                break;
            }
            // Warns a single time, so a missing prefab does not fill the log on every ignition.
            if (_prefab == null && !_warned)
            {
                _warned = true;
                Log.Warn(LocalizationRuntime.ByKey("diagnostic.fire.prefab_missing"));
            }
            return _prefab;
        }

        /// <summary>Only burnable pieces of no special material tier take fire, and not while
        /// they are wet.</summary>
        private static bool Burnable(WearNTear wear)
        {
            if (wear == null || !wear.m_burnable) return false;
            // Any piece with a material tier is fireproof under these rules, whatever its
            // m_burnable flag says.
            if (MaterialClassifier.Of(wear, ClanWars.Client.ClanClient.Instance.Rules) != MaterialClass.Wood) return false;
            // If IsWet is missing, pieces count as dry; if calling it throws, the piece is still
            // treated as burnable.
            try { return IsWetM == null || !(bool)IsWetM.Invoke(wear, null); } catch { return true; }
        }

        /// <summary>
        /// Lights a fire on a burnable piece, one per piece, recording the piece, whether it
        /// spreads, the spread tuning and the attacker the fire's damage is credited to.
        /// </summary>
        public static void Ignite(WearNTear wear, Vector3 point, bool spreads, ZDOID attacker)
        {
            try
            {
                if (!Burnable(wear)) return;
                ZNetView view = wear.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                ZDOID target = view.GetZDO().m_uid;
                // The check is keyed by the piece's ZDOID, so it holds across peers and not just
                // for local objects.
                if (IsBurning(target)) return;       // already alight: one fire per structure
                GameObject prefab = Prefab();
                if (prefab == null) return;

                GameObject obj = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
                ZDO zdo = obj.GetComponent<ZNetView>()?.GetZDO();
                // A fire with no network object could not carry its records, so it is removed at
                // once.
                if (zdo == null) { UnityEngine.Object.Destroy(obj); return; }
                ClanWars.Model.SyncConfig rules = ClanWars.Client.ClanClient.Instance.Rules;
                zdo.Set(Mark, 1);
                zdo.Set(TargetUser, target.UserID);
                // A ZDOID is stored as a long plus an int because the ZDO holds no ZDOID type;
                // TargetOf casts the int back to uint.
                zdo.Set(TargetId, (int)target.ID);
                zdo.Set(Spreads, spreads ? 1 : 0);
                zdo.Set(StepMetres, rules.fireSpreadMetres);
                zdo.Set(StepSeconds, rules.fireSpreadSeconds);
                // The start time is taken from the network clock, so every owner measures the
                // spread from the same moment.
                zdo.Set(Started, ZNet.instance.GetTime().Ticks);
                zdo.Set(AttackerUser, attacker.UserID);
                zdo.Set(AttackerId, (int)attacker.ID);
                // Binds the spawner to the burning piece; 0 is handed to Setup as it stands.
                obj.GetComponent<CinderSpawner>()?.Setup(0, wear.gameObject);
            }
            catch (Exception e)
            {
                Log.Debug(LocalizationRuntime.ByKey("diagnostic.fire.ignite_failed") + ": " + e.Message);
            }
        }

        private static ZDO ZdoOf(Fire fire)
        {
            var view = NViewF?.GetValue(fire) as ZNetView;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        private static bool Ours(ZDO zdo) => zdo != null && zdo.GetInt(Mark, 0) == 1;
        private static ZDOID TargetOf(ZDO zdo) =>
            new ZDOID(zdo.GetLong(TargetUser, 0L), (uint)zdo.GetInt(TargetId, 0));
        private static ZDOID AttackerOf(ZDO zdo) =>
            zdo == null ? ZDOID.None : new ZDOID(zdo.GetLong(AttackerUser, 0L), (uint)zdo.GetInt(AttackerId, 0));

        /// <summary>Whether a live fire this mod lit already sits on the piece.</summary>
        private static bool IsBurning(ZDOID piece)
        {
            var fires = FiresF?.GetValue(null) as List<Fire>;
            if (fires == null) return false;
            foreach (Fire f in fires)
            {
                ZDO zdo = f ? ZdoOf(f) : null;
                if (Ours(zdo) && TargetOf(zdo) == piece) return true;
            }
            return false;
        }

        /// <summary>The per-tick step for a fire this mod lit: on the owner it burns its piece and
        /// the characters in reach, and spreads when marked to; a fire whose piece is gone is
        /// destroyed. Returns false for a vanilla fire, which the game ticks itself.</summary>
        public static bool Tick(Fire fire)
        {
            ZDO zdo = ZdoOf(fire);
            if (!Ours(zdo)) return false;
            // Only the owner applies damage, so a fire is not counted twice; on other peers the
            // vanilla tick is still skipped.
            if (!(NViewF.GetValue(fire) as ZNetView).IsOwner()) return true;

            GameObject built = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(TargetOf(zdo))
                : null;
            var wear = built != null ? built.GetComponent<WearNTear>() : null;
            // The piece has gone or is not loaded, so the fire is destroyed rather than left
            // burning on nothing.
            if (wear == null)
            {
                ZNetScene.instance?.Destroy(fire.gameObject);
                return true;
            }

            try
            {
                // A piece with no collider is skipped inside Burn, so it takes no damage.
                Burn(fire, wear, wear.GetComponentInChildren<Collider>());
                BurnCharacters(fire);
                if (zdo.GetInt(Spreads, 0) == 1) Spread(fire, zdo, wear);
            }
            catch (Exception e)
            {
                Log.Debug(LocalizationRuntime.ByKey("diagnostic.fire.tick_failed") + ": " + e.Message);
            }
            return true;
        }

        private static void Burn(Fire fire, IDestructible what, Collider collider)
        {
            if (what == null || collider == null || DoDamageM == null) return;
            // The previous value is restored in finally, so nested or failing calls never leave a
            // stale attacker behind.
            ZDOID previous = ActiveAttacker;
            // ActiveAttacker holds the fire's recorded attacker while DoDamage runs.
            ActiveAttacker = AttackerOf(ZdoOf(fire));
            try { DoDamageM.Invoke(fire, new object[] { what, collider }); }
            finally { ActiveAttacker = previous; }
        }

        /// <summary>Characters in the fire's reach burn too, each once per tick.</summary>
        private static void BurnCharacters(Fire fire)
        {
            if (_characterMask == 0)
                _characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
            int count = Sweep(fire.transform.position, fire.m_dotRadius, _characterMask);
            // Cleared for each fire, so a character takes one hit per fire per tick, even across
            // several colliders.
            Burnt.Clear();
            for (int i = 0; i < count; i++)
            {
                var character = Hits[i] ? Hits[i].GetComponentInParent<Character>() : null;
                if (character != null && Burnt.Add(character)) Burn(fire, character, Hits[i]);
            }
        }

        /// <summary>The fire's reach grows by the recorded step for every interval since it was
        /// lit; burnable pieces within it that count as clan buildings catch fire too.</summary>
        private static void Spread(Fire fire, ZDO zdo, WearNTear own)
        {
            // The interval is held to at least 0.5 s and the step to at least 0 m, so bad tuning
            // can neither divide by zero nor shrink the reach.
            float everySeconds = Mathf.Max(0.5f, zdo.GetFloat(StepSeconds, 5f));
            float stepMetres = Mathf.Max(0f, zdo.GetFloat(StepMetres, 0.1f));
            double ticked = (ZNet.instance.GetTime() - new DateTime(zdo.GetLong(Started, 0L))).TotalSeconds;
            // The reach grows in whole steps. With a 0.1 m step every 5 s, a fire 23 s old reaches
            // 0.1 × 4 = 0.4 m.
            float reach = stepMetres * Mathf.Floor((float)(ticked / everySeconds));
            // Until the first whole interval has passed the reach is 0, and nothing spreads.
            if (reach <= 0f) return;
            if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small");

            Vector3 centre = fire.transform.position;
            int count = Sweep(centre, reach, _pieceMask);
            for (int i = 0; i < count; i++)
            {
                var candidate = Hits[i] ? Hits[i].GetComponentInParent<WearNTear>() : null;
                if (candidate == null || candidate == own || !Burnable(candidate)) continue;

                // A test hit stands in for the fire's damage, so the structure rules judge the
                // candidate exactly as they would judge a real burn.
                var hit = new HitData { m_hitType = HitData.HitType.Burning, m_attacker = AttackerOf(zdo) };
                hit.m_damage.m_fire = 1f;
                // A clan building: one the rules allow this hit on, standing in a claim or an outpost.
                Vector3 at = candidate.transform.position;
                if (StructureRules.Evaluate(candidate, hit, out _) != StructureRules.Verdict.Allowed
                    || ClanWars.Client.ClanClient.Instance.ClaimAt(at, 0f) == null && ClanWars.Client.ClanClient.Instance.OutpostAt(at, 0f) == null) continue;
                // Fires that spread are lit with spreads = false, so only the first fire grows;
                // the catch comes from IsBurning in Ignite.
                Ignite(candidate, Hits[i].ClosestPoint(centre), false, hit.m_attacker);
            }
        }
    }

    [HarmonyPatch(typeof(Fire), nameof(Fire.Dot))]
    public static class Fire_Dot_ClanFire
    {
        /// <summary>
        /// Returning false skips vanilla Dot for fires this mod lit; vanilla fires run as usual.
        /// </summary>
        static bool Prefix(Fire __instance) => !ClanFire.Tick(__instance);
    }
}
