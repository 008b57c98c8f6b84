/*
 * Private nested value types for the partial ClanServer class: a bed claim with a time, a
 * discovery source, two portal records, and a read result holding item totals, cells and grid
 * size.
 */
using ClanWars.Model;
using UnityEngine;

namespace ClanWars.Server;

public partial class ClanServer
{
    /// <summary>
    /// These are structs, so each assignment or argument pass copies the fields.
    /// </summary>
    private struct BedClaim
    {
        public ZDOID bed;
        public float until;
    }

    private enum DiscoverySource
    {
        Raven,
        Player
    }

    private struct PortalInto
    {
        public ZDOID id;
        public Vector3 at;
        public string holder;
    }

    private struct ClanPortalSeen
    {
        public ZDOID id;
        public Vector3 at;
        public float yaw;
        public string clanId;
        public string place;
    }

    private struct PostRead
    {
        public System.Collections.Generic.List<ItemStack> totals;

        public System.Collections.Generic.List<ItemCell> cells;

        public int width;

        public int height;

        public bool missing;
    }
}
