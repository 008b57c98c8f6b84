/*
 * An NPC storekeeper built on SanctuaryNpc. It supplies the name, title, interaction verb and talk
 * RPC name through overrides, and it opens the store window when used. Dress writes a fixed
 * appearance into a ZDO.
 */
using UnityEngine;

namespace ClanWars.Store
{
    // The Viking Quartermaster: the clan's storekeeper. Interacting opens the store window.
    public class Quartermaster : SanctuaryNpc
    {
        public static string DisplayName { get { return "Viking Quartermaster"; } }
        public static string Name { get { return "Ingolf Silverhand"; } }
        public override string PersonName { get { return Name; } }
        public override string Title { get { return DisplayName; } }
        protected override string Verb { get { return "Trade"; } }
        protected override string TalkRpc { get { return "CW_QM_Talk"; } }

        /// <summary>
        /// Passes this instance to StoreWindow.Open, so the window is opened for this particular
        /// quartermaster.
        /// </summary>
        protected override void OnInteract() => StoreWindow.Open(this);

        // His looks and gear, written to the ZDO as item hashes.
        public static void Dress(ZDO zdo)
        {
            zdo.Set(ZDOVars.s_modelIndex, 0); // male
            // Colours are stored as RGB in a Vector3, each component from 0 to 1.
            zdo.Set(ZDOVars.s_skinColor, new Vector3(0.92f, 0.78f, 0.66f));
            zdo.Set(ZDOVars.s_hairColor, new Vector3(0.42f, 0.27f, 0.14f));
            // Gear and hair are stored as the stable hash of the item prefab name, so each string
            // must match a prefab name exactly.
            zdo.Set(ZDOVars.s_hairItem, "Hair3".GetStableHashCode());
            zdo.Set(ZDOVars.s_beardItem, "Beard5".GetStableHashCode());
            zdo.Set(ZDOVars.s_chestItem, "ArmorPaddedCuirass".GetStableHashCode());
            zdo.Set(ZDOVars.s_legItem, "ArmorPaddedGreaves".GetStableHashCode());
            zdo.Set(ZDOVars.s_shoulderItem, "CapeWolf".GetStableHashCode());
            zdo.Set(ZDOVars.s_utilityItem, "BeltStrength".GetStableHashCode());
        }
    }
}
