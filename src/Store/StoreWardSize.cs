using ClanWars.Client;
using ClanWars.Model;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Store {
    /// <summary>The ward store's rows follow the clan's upgrade. The store is a real Container, so its height is set when it
    ///   loads, from the claim standing at the store's own spot, and never below the rows its items already use.</summary>
    public static class WardStoreSize {
        public const int MaxRows = 3;

        /// <summary>The ward store itself, recognised by its inventory name.</summary>
        public static bool IsWardStore(Container container) {
            // The store is told apart from other containers only by this inventory name, so
            // renaming the inventory breaks the match.
            return container != null && container.GetInventory() != null && container.GetInventory().GetName() == ClanWard.FeatherStoreName;
        }

        private static int RowsFor(Vector3 at) {
            ClanClient client = ClanClient.Instance;
            if (client == null) return 1;                                            // no clan state yet
            foreach (SyncClaim claim in client.State.claims) {
                float dx = claim.x - at.x, dz = claim.z - at.z;
                // Comparing squared distances avoids a square root; 4 is 2 m squared, measured on
                // the ground plane only.
                if (dx * dx + dz * dz >= 4f) continue;                              // only the claim within 2 m of the store
                SyncClan clan = client.ClanById(claim.clanId);
                // The first claim found within range wins; a clan with two upgrades gets three
                // rows.
                return 1 + (clan != null ? clan.storeWardStore : 0);
            }
            return 1;                                                                // not at a claim: a single row
        }

        /// <summary>The lowest row an item is sitting in, plus one.</summary>
        private static int OccupiedRows(Inventory inventory) {
            int rows = 0;
            // Grid rows are zero-based, so an item at y = 2 means three rows are in use.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) if (item != null) rows = Mathf.Max(rows, item.m_gridPos.y + 1);
            return rows;
        }

        /// <summary>Fit a ward store to its claim, and never below the rows it already holds.</summary>
        public static void Fit(Container container) {
            if (!IsWardStore(container)) return;
            Inventory inventory = container.GetInventory();
            // The upgrade count is held between 1 and MaxRows, but items already stored may keep
            // the store taller than that, so shrinking never cuts off an occupied row.
            int rows = Mathf.Max(Mathf.Clamp(RowsFor(container.transform.position), 1, MaxRows), OccupiedRows(inventory));
            if (inventory.GetHeight() != rows) inventory.SetHeight(rows);
        }
    }

    /// <summary>The store is measured when it is loaded.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    public static class Container_Load_WardStore {
        private static void Postfix(Container __instance) => WardStoreSize.Fit(__instance);
    }
}
