using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using ClanWars.Model;
using ClanWars.Server;
using ClanWars.Util;

namespace ClanWars.Client
{
    /// <summary>The shield a raid puts around an outpost while its countdown runs. Players under
    /// it can neither strike nor be struck, strangers are kept to the outside, and a dome and a
    /// wall are drawn for it.</summary>
    public static class RaidShield
    {
        private const float ShowWithin = 200f;
        private const float StepOutside = 1.5f;
        private const float TellEverySeconds = 3f;
        private const float AtTheWall = 2f;

        private sealed class Dome
        {
            public GameObject root;
            public float radius;
            public Vector3 at;
            public readonly List<Material> materials = new List<Material>();
        }

        private static readonly Dictionary<string, Dome> Domes = new Dictionary<string, Dome>();
        private static readonly Dictionary<string, ShieldWall> Walls = new Dictionary<string, ShieldWall>();
        private static readonly HashSet<string> InSight = new HashSet<string>();
        private static readonly List<string> Stale = new List<string>();
        private static float _toldAt;
        private static float _refusedAt = -100f;

        /// <summary>How long the shield still holds, counted from the last snapshot.</summary>
        public static float SecondsLeft(SyncRaid r)
            => r.ShieldLeftAfter(ClanClient.Instance.SinceSnapshot);

        /// <summary>The raid that shield belongs to, if the point is under one.</summary>
        public static SyncRaid At(Vector3 point)
        {
            var client = ClanClient.Instance;
            // A radius of zero or less means no shields at all.
            float radius = Radius;
            if (radius <= 0f) return null;
            foreach (var r in client.AllRaids())
            {
                if (!r.active || !r.onOutpost) continue;
                // A raid whose countdown has run out no longer shields anything, even while still
                // active.
                if (SecondsLeft(r) <= 0f) continue;      // the shield is down
                float dx = r.x - point.x, dz = r.z - point.z;
                // Compares squared horizontal distances, so height is ignored: a point directly
                // above or below the outpost counts as under the shield.
                if (dx * dx + dz * dz <= radius * radius) return r;
            }
            return null;
        }

        /// <summary>Whether the point is under any outpost's raid shield.</summary>
        public static bool Protects(Vector3 point) => At(point) != null;

        /// <summary>Radius of the shield drawn around each raided outpost, in metres.</summary>
        public static float Radius
            => Mathf.Max(0f, ClanClient.Instance.Rules.outpostRadius);

        /// <summary>Whether the character stands under a shield.</summary>
        public static bool Covers(Character c)
            => c != null && At(c.transform.position) != null;

        /// <summary>Whether a player may be inside that shield: only the defending clan may.</summary>
        public static bool MayEnter(SyncRaid shield, Player player)
        {
            // With no shield or no player there is nothing to keep out, so entry is allowed.
            if (shield == null || player == null) return true;
            string clan = ClanClient.Instance.ClanIdOf(Compat.GetPlayerId(player));
            // A player with no clan is always kept out.
            return clan != null && clan == shield.defenderClan;
        }

        /// <summary>Whether a strike between these two is stopped by a shield.</summary>
        public static bool Blocks(Character victim, Character attacker)
        {
            // Only strikes between two different players are stopped.
            if (!(victim is Player) || !(attacker is Player) || victim == attacker) return false;
            // One side under a shield is enough; a player outside cannot strike one under it, nor
            // can one under it strike out.
            return Covers(victim) || Covers(attacker);
        }

        /// <summary>Tell the player, at most every few seconds, that a shield blocked the hit.</summary>
        public static void Refuse(Character victim, Character attacker)
        {
            if (victim == null || attacker == null) return;
            if (!Covers(victim) && !Covers(attacker)) return;
            // Shows the message at most once every 4 seconds; _refusedAt starts at -100 so the
            // first refusal shows at once.
            if (Time.time - _refusedAt < 4f) return;
            _refusedAt = Time.time;
            Compat.ShowCenterMessage("The camp is shielded. Nobody can be harmed through it until it opens.");
        }

        /// <summary>Draw the shield over each raided outpost in sight, and take it away when the
        /// raid ends or the outpost is out of sight.</summary>
        public static void Update()
        {
            var me = Player.m_localPlayer;
            if (me == null) { Forget(); return; }

            float radius = Radius;
            Vector3 here = me.transform.position;
            // Squared, to compare with squared distances; at a radius of 50 a shield is drawn from
            // up to 250 m away, 62500 squared.
            float near = (radius + ShowWithin) * (radius + ShowWithin);

            InSight.Clear();
            if (radius > 0f)
            {
                foreach (var r in ClanClient.Instance.AllRaids())
                {
                    // Only shields still standing and within sight are drawn.
                    if (!r.active || !r.onOutpost) continue;
                    if (SecondsLeft(r) <= 0f) continue;
                    float dx = r.x - here.x, dz = r.z - here.z;
                    if (dx * dx + dz * dz > near) continue;

                    // Domes and walls are keyed by ward user and ward id, so each outpost has one
                    // of each.
                    string key = Key(r);
                    InSight.Add(key);
                    var at = new Vector3(r.x, 0f, r.z);

                    // A wall for a player the shield keeps out.
                    KeepWall(key, r, at, radius, me);

                    if (Domes.TryGetValue(key, out Dome existing))
                    {
                        if (Mathf.Approximately(existing.radius, radius))
                        {
                            var drift = existing.at - at;
                            // A shift of up to 0.25 m (0.0625 squared) keeps the existing dome.
                            if (drift.sqrMagnitude <= 0.0625f) continue;
                        }
                        // The radius changed or the shield moved — build it anew.
                        Drop(existing);
                        Domes.Remove(key);
                    }
                    Build(key, at, radius);
                }
            }

            // Take down domes and walls no longer in sight.
            Stale.Clear();
            // Keys are gathered first because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (var key in Domes.Keys) if (!InSight.Contains(key)) Stale.Add(key);
            foreach (var key in Stale) { Drop(Domes[key]); Domes.Remove(key); }

            Stale.Clear();
            foreach (var key in Walls.Keys) if (!InSight.Contains(key)) Stale.Add(key);
            foreach (var key in Stale) { Walls[key].Drop(); Walls.Remove(key); }

            // Keeps the local player out of shields that are not theirs each update.
            KeepOut(me);
        }

        /// <summary>Raise a wall around the shield, on the ground, for a player it keeps out, and
        /// take it down for a player it lets in.</summary>
        private static void KeepWall(string key, SyncRaid shield, Vector3 at, float radius, Player player)
        {
            bool keptOut = !MayEnter(shield, player);
            Walls.TryGetValue(key, out ShieldWall wall);
            if (!keptOut)
            {
                // A player the shield lets in sees no wall, so any wall already raised is taken
                // down.
                if (wall != null) { wall.Drop(); Walls.Remove(key); }
                return;
            }
            if (wall != null) { wall.Settle(); return; }

            // The wall starts at the player's height and moves to the ground height where one can
            // be found.
            var centre = new Vector3(at.x, player.transform.position.y, at.z);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(centre, out float ground))
                centre.y = ground;
            Walls[key] = ShieldWall.Raise("ClanWars_RaidWall_" + key, centre, radius, 0, ShieldWall.Height);
        }

        private static string Key(SyncRaid r) => r.wardUser.ToString() + ":" + r.wardId.ToString();

        private static void Build(string key, Vector3 at, float radius)
        {
            // No graphics device means nothing to draw, so no dome is built.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;     // headless

            var dome = new Dome { radius = radius, at = at };
            try
            {
                dome.root = Sanctuary.Raise("ClanWars_RaidShield_" + key, at, radius, dome.materials);
                // The dome is dropped when Raise returns no root, so any materials it already made
                // are destroyed.
                if (dome.root == null) { Drop(dome); return; }
                Domes[key] = dome;
            }
            catch (System.Exception ex)
            {
                Drop(dome);
                Log.Warn("A raided camp's shield could not be raised: " + ex.Message);
            }
        }

        private static void Drop(Dome dome)
        {
            if (dome == null) return;
            if (dome.root != null) Object.Destroy(dome.root);
            for (int i = 0; i < dome.materials.Count; i++)
                if (dome.materials[i] != null) Object.Destroy(dome.materials[i]);
            dome.materials.Clear();
        }

        /// <summary>Take down every dome and wall.</summary>
        public static void Forget()
        {
            foreach (var d in Domes.Values) Drop(d);
            Domes.Clear();
            foreach (var w in Walls.Values) w.Drop();
            Walls.Clear();
        }

        /// <summary>Keep the player to the outside of a shield that is not theirs, and warn one
        /// heading straight at it.</summary>
        private static void KeepOut(Player player)
        {
            var at = player.transform.position;
            // Players indoors are left alone.
            if (player.InInterior()) return;

            var shield = At(at);
            if (shield != null)
            {
                if (MayEnter(shield, player)) return;
                var centre = new Vector3(shield.x, at.y, shield.z);
                // The player is put 1.5 m beyond the edge; the notice is shown only when the move
                // succeeds.
                if (SafeStep.Outside(player, centre, Radius, clearance: StepOutside)) Tell(shield);
                return;
            }

            // Not inside one: warn a stranger at the edge of a standing shield who faces into it.
            float radius = Radius;
            foreach (var r in ClanClient.Instance.AllRaids())
            {
                if (!r.active || !r.onOutpost) continue;
                if (SecondsLeft(r) <= 0f) continue;
                if (MayEnter(r, player)) continue;

                var away = new Vector3(at.x - r.x, 0f, at.z - r.z);
                float gap = away.magnitude;
                // Only strangers within 2 m outside the wall are warned; at under 0.1 m there is
                // no direction to compare facing against.
                if (gap - radius > AtTheWall || gap < 0.1f) continue;
                // Facing into the shield means forward points against the outward direction by
                // more than 120°, a dot product below -0.5.
                if (Vector3.Dot(player.transform.forward, away / gap) < -0.5f) Tell(r);
                // Only the first standing shield that keeps this player out is checked.
                return;
            }
        }

        private static void Tell(SyncRaid shield)
        {
            // At most one notice every 3 seconds, however many shields trigger one.
            if (Time.time - _toldAt < TellEverySeconds) return;
            _toldAt = Time.time;
            ClanCenterNotice.Show("The camp is shielded. "
                + ClanServer.FormatSeconds((long)Mathf.Ceil(SecondsLeft(shield))) + " until it opens.");
        }
    }
}
