using System;
using System.Collections.Generic;
using System.Globalization;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Client
{
    // A living moshpit hangs a shield over itself. Only those who were there
    // when Moder fell may enter one, and nobody walks in or out across the
    // rim: the Moshpit Portals are the way. Creatures found inside are
    // removed, or set outside the rim if tame.
    public static class MoshpitShield
    {
        /// <summary>
        /// Messages from the rim checks share one clock, so a player standing at the rim sees at
        /// most one notice every three seconds.
        /// </summary>
        private const float TellEverySeconds = 3f;

        // The walls and the creatures are looked at on a slower beat than the
        // player, and a wall is raised only within reach of the player.
        private const float Beat = 0.5f;
        private const float WallWithin = 150f;
        private const float AtTheWall = 2f;

        /// <summary>
        /// Zero, so the first Update after Forget looks at walls and creatures at once.
        /// </summary>
        private static float _nextBeat;
        /// <summary>
        /// The radius the current walls were raised at; zero means none are raised, so any live
        /// radius forces a fresh set.
        /// </summary>
        private static float _walledRadius;

        private static readonly Dictionary<string, ShieldWall> Walls = new Dictionary<string, ShieldWall>();
        private static readonly HashSet<string> InRange = new HashSet<string>();
        private static readonly List<string> Stale = new List<string>();

        /// <summary>
        /// Starts far in the past so the first notice is never held back.
        /// </summary>
        private static float _toldAt = -100f;

        public static void Forget()
        {
            foreach (ShieldWall wall in Walls.Values) wall.Drop();
            Walls.Clear();
            _walledRadius = 0f;
            _nextBeat = 0f;
        }

        /// <summary>
        /// The player is kept every frame, since a step across the rim is only a few frames long;
        /// walls and creatures wait for the beat.
        /// </summary>
        public static void Update()
        {
            float radius = MoshpitBattles.ShieldRadius;
            // A radius of zero or less means no moshpit is live, and a missing scene means the
            // walls would belong to a world that has gone; either way everything is let go.
            if (radius <= 0f || ZNetScene.instance == null)
            {
                Forget();
                return;
            }

            Player local = Player.m_localPlayer;
            if (local != null && !local.IsDead()) KeepPlayer(local, radius);

            // The beat is set from now rather than from the last beat, so a long frame never
            // brings on a run of catch-up beats.
            if (Time.time < _nextBeat) return;
            _nextBeat = Time.time + Beat;

            KeepWalls(local, radius);
            KeepCreatures(radius);
        }

        // The moshpit whose shield covers this point, if any.
        private static bool Under(Vector3 at, float radius, out Vector3 centre)
        {
            // The first moshpit whose circle holds the point wins; the test is on the ground plane
            // only, and the point on the rim itself counts as outside.
            foreach (SyncMoshpit pit in ClanClient.Instance.AllMoshpits())
            {
                float dx = at.x - pit.x;
                float dz = at.z - pit.z;
                if (dx * dx + dz * dz < radius * radius)
                {
                    // The centre keeps the point's own height, so distances taken from it stay
                    // flat.
                    centre = new Vector3(pit.x, at.y, pit.z);
                    return true;
                }
            }
            centre = Vector3.zero;
            return false;
        }

        // The nearest moshpit on the ground plane, and how far it is.
        private static bool Nearest(Vector3 at, out Vector3 centre, out float distance)
        {
            centre = Vector3.zero;
            distance = float.MaxValue;
            foreach (SyncMoshpit pit in ClanClient.Instance.AllMoshpits())
            {
                float dx = at.x - pit.x;
                float dz = at.z - pit.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d < distance)
                {
                    distance = d;
                    centre = new Vector3(pit.x, at.y, pit.z);
                }
            }
            // False only when there are no moshpits at all.
            return distance < float.MaxValue;
        }

        private static void KeepPlayer(Player player, float radius)
        {
            Vector3 position = player.transform.position;
            Vector3 centre;
            float distance;
            // The player is judged against the nearest moshpit only; with none, there is nothing
            // to keep.
            if (!Nearest(position, out centre, out distance)) return;

            bool inside = distance < radius;
            bool hasModerCredit = ClanClient.Instance.State.moderCredit;

            // Someone without the credit is stepped back out. Anyone else is
            // only told, when they are at the rim and facing across it.
            if (inside && !hasModerCredit)
            {
                // Nothing is said if the step out failed, so the notice never claims a move that
                // did not happen.
                if (SafeStep.Outside(player, centre, radius, 1.5f)) Tell("Only those who were there when Moder fell may enter a moshpit.");
                return;
            }
            // Past here the player is within two units of the rim, on either side; farther than
            // that, nobody is told anything.
            if (Mathf.Abs(distance - radius) > AtTheWall) return;

            Vector3 flat = position - centre;
            flat.y = 0f;
            // Standing on the centre leaves no direction to face across, and normalizing a
            // near-zero vector would not give one.
            if (flat.sqrMagnitude < 0.01f) return;

            // The cosine of the angle to the outward direction: above 0.5 is within 60 degrees of
            // facing out, below -0.5 within 60 degrees of facing in.
            float facing = Vector3.Dot(player.transform.forward, flat.normalized);
            if (inside && facing > 0.5f)
            {
                Tell("Nobody walks out of a moshpit. Use the Moshpit Portal at its north gate.");
                return;
            }
            if (!inside && facing < -0.5f)
            {
                Tell(hasModerCredit ? "Nobody walks into a moshpit. Use a Moshpit Portal." : "Only those who were there when Moder fell may enter a moshpit.");
            }
        }

        // One wall per moshpit within reach of the player.
        private static void KeepWalls(Player player, float radius)
        {
            // Approximately, so a radius that differs only by float rounding does not throw every
            // wall down and raise it again.
            if (!Mathf.Approximately(radius, _walledRadius))
            {
                // A resize drops every wall at once; they are raised again at
                // the new size.
                foreach (ShieldWall wall in Walls.Values) wall.Drop();
                Walls.Clear();
                _walledRadius = radius;
            }

            // With no player the walls are not touched further, so they stay as they were until
            // the player is back.
            if (player == null) return;
            Vector3 position = player.transform.position;

            // Squared, to compare with squared distances. With a 100 unit radius, a wall stands
            // while the player is within 250 units of its centre.
            float within = (radius + WallWithin) * (radius + WallWithin);
            InRange.Clear();

            foreach (SyncMoshpit pit in ClanClient.Instance.AllMoshpits())
            {
                float dx = position.x - pit.x;
                float dz = position.z - pit.z;
                if (dx * dx + dz * dz > within) continue;

                // The key is the centre rounded to whole units, so a pit that moves by less than
                // one unit keeps its wall, and two pits that round to the same key share one.
                string key = pit.x.ToString("F0", CultureInfo.InvariantCulture) + ":" + pit.z.ToString("F0", CultureInfo.InvariantCulture);
                InRange.Add(key);

                ShieldWall wall;
                if (Walls.TryGetValue(key, out wall))
                {
                    // An existing wall is kept and settled, not raised again.
                    wall.Settle();
                    continue;
                }

                // On the ground where the ground is known.
                Vector3 at = new Vector3(pit.x, position.y, pit.z);
                ZoneSystem zones = ZoneSystem.instance;
                float ground;
                // Without a known ground height the wall stays at the player's height.
                if (zones != null && zones.GetGroundHeight(at, out ground)) at.y = ground;

                Walls[key] = ShieldWall.Raise("ClanWars_MoshpitWall_" + key, at, radius, 0, ShieldWall.Height);
            }

            // Walls are dropped after the walk, not during it, since a dictionary may not be
            // changed while it is being enumerated.
            Stale.Clear();
            foreach (string key in Walls.Keys)
            {
                if (!InRange.Contains(key)) Stale.Add(key);
            }
            foreach (string key in Stale)
            {
                Walls[key].Drop();
                Walls.Remove(key);
            }
        }

        /// <summary>
        /// Reused on each beat so no list is allocated each time.
        /// </summary>
        private static readonly List<Character> _creatures = new List<Character>();

        // A creature this client owns that stands under a shield: a tame is
        // set outside the rim, anything else is removed.
        private static void KeepCreatures(float radius)
        {
            _creatures.Clear();
            // Copied first, since destroying a creature while walking the game's own list could
            // change that list under the loop.
            _creatures.AddRange(Character.GetAllCharacters());

            foreach (Character creature in _creatures)
            {
                if (creature == null || creature is Player || creature.IsDead()) continue;

                ZNetView view = creature.GetComponent<ZNetView>();
                // Only the owner of a creature may move or destroy it; the others leave it to the
                // owning client, which runs this same check.
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;

                Vector3 centre;
                if (!Under(creature.transform.position, radius, out centre)) continue;

                if (creature.IsTamed()) TurnBack(creature, centre, radius);
                else view.Destroy();
            }
        }

        // Set just outside the rim on the ground (or the water), facing away.
        private static void TurnBack(Character creature, Vector3 centre, float radius)
        {
            Vector3 at = creature.transform.position;
            Vector3 away = at - centre;
            away.y = 0f;
            // A creature exactly on the centre has no way out, so north is taken.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();

            // Two units past the rim, so the creature does not land under the shield again on the
            // next beat.
            Vector3 rim = new Vector3(centre.x, at.y, centre.z) + away * (radius + 2f);

            ZoneSystem zones = ZoneSystem.instance;
            float ground;
            // With no known ground the creature is left where it is and looked at again on the
            // next beat.
            if (zones == null || !zones.GetGroundHeight(rim, out ground)) return;
            // The higher of ground and water, so a creature over a lake is set on the surface
            // rather than the lake bed; then lifted a little so it does not sink into either.
            rim.y = Mathf.Max(ground, zones.m_waterLevel) + 0.3f;

            Rigidbody body = creature.GetComponent<Rigidbody>();
            // Its velocity is cleared first, so it does not keep running back in.
            if (body != null) body.linearVelocity = Vector3.zero;
            creature.transform.position = rim;
            creature.transform.rotation = Quaternion.LookRotation(away);
        }

        private static void Tell(string message)
        {
            if (Time.time - _toldAt < TellEverySeconds) return;
            _toldAt = Time.time;
            ClanCenterNotice.Show(message);
        }
    }
}
