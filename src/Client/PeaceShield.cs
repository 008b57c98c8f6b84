using System;
using System.Collections.Generic;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Client
{
    // Shows a peaceful clan's protection: a dome over each claim and each
    // outpost of a clan that is not warbound. The client gets no notice when
    // a clan's war state changes, so the set is looked at again on a beat
    // and the domes change with it. Domes are raised only within range.
    public static class PeaceShield
    {
        // How far beyond its radius a dome is still shown, and how often the
        // set is looked at.
        private const float ShowWithin = 200f;
        /// <summary>
        /// Four looks a second, since a change in war state gives no notice.
        /// </summary>
        private const float LookEvery = 0.25f;

        private sealed class Dome
        {
            public GameObject root;
            public float radius;
            public Vector3 centre;
            /// <summary>
            /// Materials made for this dome, destroyed with it.
            /// </summary>
            public readonly List<Material> materials = new List<Material>();
        }

        private static readonly Dictionary<string, Dome> Domes = new Dictionary<string, Dome>();

        private static readonly Dictionary<string, Wanted> WantedNow = new Dictionary<string, Wanted>();

        private sealed class Wanted
        {
            public string key;
            public Vector3 centre;
            public float radius;
        }
        private static readonly List<string> Stale = new List<string>();

        private static float _nextLook;

        public static void Forget()
        {
            foreach (Dome dome in Domes.Values) Drop(dome);
            Domes.Clear();
            // Zero, so the first Update after Forget looks at once.
            _nextLook = 0f;
        }

        public static void Update()
        {
            Player player = Player.m_localPlayer;
            ClanClient client = ClanClient.Instance;
            if (player == null || !client.Rules.peacefulClansEnabled)
            {
                // Forget only if there is something to drop.
                if (Domes.Count > 0) Forget();
                return;
            }

            if (Time.time < _nextLook) return;
            _nextLook = Time.time + LookEvery;

            // The domes wanted now: every claim and outpost in range whose
            // clan is not warbound.
            WantedNow.Clear();
            foreach (SyncClaim claim in client.State.claims)
            {
                if (client.IsClanWarbound(claim.clanId)) continue;
                // The key carries the ward's owner and id, and so a moved claim keeps its key; its
                // move is caught by the centre check below.
                Consider(WantedNow, "w:" + claim.wardUser + ":" + claim.wardId, new Vector3(claim.x, 0f, claim.z), client.Rules.claimRadius, player.transform.position);
            }
            foreach (SyncOutpost outpost in client.State.outposts)
            {
                if (client.IsClanWarbound(outpost.clanId)) continue;
                Consider(WantedNow, "o:" + outpost.flagUser + ":" + outpost.flagId, new Vector3(outpost.x, 0f, outpost.z), client.Rules.outpostRadius, player.transform.position);
            }

            // Anything shown that is no longer wanted goes at once. One whose
            // radius or centre has changed goes too and is raised fresh below,
            // because a resize must be seen rather than waited on.
            Stale.Clear();
            foreach (KeyValuePair<string, Dome> pair in Domes)
            {
                Wanted want;
                if (WantedNow.TryGetValue(pair.Key, out want)
                    && Mathf.Approximately(pair.Value.radius, want.radius)
                    && (pair.Value.centre - want.centre).sqrMagnitude <= 0.0625f) continue;
                Stale.Add(pair.Key);
            }
            foreach (string key in Stale)
            {
                Drop(Domes[key]);
                Domes.Remove(key);
            }

            // With no graphics device there is nothing to draw, though the stale domes above are
            // still dropped.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            foreach (Wanted want in WantedNow.Values)
            {
                // A dome kept above is left as it is.
                if (Domes.ContainsKey(want.key)) continue;
                Dome dome = new Dome { radius = want.radius, centre = want.centre };
                try
                {
                    dome.root = Sanctuary.Raise("ClanWars_PeaceShield_" + want.key, want.centre, want.radius, dome.materials);
                    if (dome.root != null)
                    {
                        ShieldVisual.MakePeaceful(dome.root, dome.materials);
                        Domes[want.key] = dome;
                    }
                    else
                    {
                        // A dome that was not raised is not kept, so it is tried again on the next
                        // look.
                        Drop(dome);
                    }
                }
                catch (Exception ex)
                {
                    Drop(dome);
                    Log.Warn("A peaceful claim shield could not be raised: " + ex.Message);
                }
            }
        }

        private static void Drop(Dome dome)
        {
            if (dome == null) return;
            if (dome.root != null) UnityEngine.Object.Destroy(dome.root);
            foreach (Material material in dome.materials)
            {
                if (material != null) UnityEngine.Object.Destroy(material);
            }
            dome.materials.Clear();
        }

        private static void Consider(Dictionary<string, Wanted> wanted, string key, Vector3 centre, float radius, Vector3 from)
        {
            // A radius or centre that is not a number would never compare
            // equal, so such a dome would be dropped and raised on every look.
            if (float.IsNaN(radius) || float.IsInfinity(radius)
                || float.IsNaN(centre.x) || float.IsInfinity(centre.x)
                || float.IsNaN(centre.z) || float.IsInfinity(centre.z)) return;

            float dx = centre.x - from.x;
            float dz = centre.z - from.z;
            float distance = dx * dx + dz * dz;
            // A negative radius counts as zero for range.
            float showBut = Mathf.Max(0f, radius) + ShowWithin;
            if (distance > showBut * showBut) return;

            // At least one unit, so a dome with no size is never raised.
            wanted[key] = new Wanted { key = key, centre = centre, radius = Mathf.Max(1f, radius) };
        }
    }
}
