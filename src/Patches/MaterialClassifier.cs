/*
 * Sorts a structure piece into a material class that drives damage scaling. The configured prefab
 * lists are checked first, in a fixed order, and the piece's own game material type is the
 * fallback. The case-insensitive list match is also used for the war hammer check. Furniture is
 * recognised by its piece category, so its damage can be scaled separately.
 */
using System.Collections.Generic;
using ClanWars.Model;

namespace ClanWars.Patches
{
    public static class MaterialClassifier
    {
        public static MaterialClass Of(WearNTear wear, SyncConfig rules)
        {
            string prefab = Utils.GetPrefabName(wear.gameObject);

            // Order settles overlaps: a prefab on both the heavy and the stone list comes out
            // Heavy.
            if (Listed(rules.heavyPrefabs, prefab))       return MaterialClass.Heavy;
            if (Listed(rules.blackMarblePrefabs, prefab)) return MaterialClass.BlackMarble;
            if (Listed(rules.stonePrefabs, prefab))       return MaterialClass.Stone;
            if (Listed(rules.ashwoodPrefabs, prefab))     return MaterialClass.Ashwood;
            if (Listed(rules.woodPrefabs, prefab))        return MaterialClass.Wood;

            switch (wear.m_materialType)
            {
                case WearNTear.MaterialType.Ashwood:  return MaterialClass.Ashwood;
                case WearNTear.MaterialType.Stone:
                case WearNTear.MaterialType.Grausten: return MaterialClass.Stone;
                case WearNTear.MaterialType.Marble:   return MaterialClass.BlackMarble;
                case WearNTear.MaterialType.Iron:
                case WearNTear.MaterialType.Ashstone: return MaterialClass.Heavy;
                // Any material not named above, plain wood included, counts as Wood.
                default:                              return MaterialClass.Wood;
            }
        }

        public static bool IsFurniture(WearNTear wear)
        {
            Piece piece = wear.GetComponent<Piece>();
            return piece != null && piece.m_category == Piece.PieceCategory.Furniture;
        }

        internal static bool Listed(List<string> list, string prefabName)
        {
            if (list == null || string.IsNullOrEmpty(prefabName)) return false;
            foreach (string entry in list)
                if (string.Equals(entry, prefabName, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
