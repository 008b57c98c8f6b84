// Stand-in for the game's ItemDrop and ItemDrop.ItemData (assembly_valheim), written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData != null ? m_itemData.Clone() : new ItemData();
        if ((m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) LoadFromZDO(m_itemData, zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null) return false;
        return character.Pickup(gameObject, true, true);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        ZNetView nview = go.GetComponent<ZNetView>();
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo != null) SaveToZDO(drop.m_itemData, zdo);
        return drop;
    }

    public static void SaveToZDO(ItemData item, ZDO zdo, int index = -1)
    {
        string p = index < 0 ? "" : index + "_";
        zdo.Set(p + "durability", item.m_durability);
        zdo.Set(p + "stack", item.m_stack);
        zdo.Set(p + "quality", item.m_quality);
        zdo.Set(p + "variant", item.m_variant);
        zdo.Set(p + "crafterID", item.m_crafterID);
        zdo.Set(p + "crafterName", item.m_crafterName ?? "");
        zdo.Set(p + "worldLevel", item.m_worldLevel);
        var data = item.m_customData ?? new Dictionary<string, string>();
        zdo.Set(p + "dataCount", data.Count);
        int i = 0;
        foreach (var kv in data)
        {
            zdo.Set(p + "data_" + i, kv.Key);
            zdo.Set(p + "data__" + i, kv.Value ?? "");
            i++;
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index = -1)
    {
        string p = index < 0 ? "" : index + "_";
        item.m_durability = zdo.GetFloat(p + "durability", item.m_durability);
        item.m_stack = zdo.GetInt(p + "stack", item.m_stack);
        item.m_quality = zdo.GetInt(p + "quality", item.m_quality);
        item.m_variant = zdo.GetInt(p + "variant", item.m_variant);
        item.m_crafterID = zdo.GetLong(p + "crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString(p + "crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt(p + "worldLevel", item.m_worldLevel);
        int n = zdo.GetInt(p + "dataCount", 0);
        if (n > 0 && item.m_customData == null) item.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < n; i++)
            item.m_customData[zdo.GetString(p + "data_" + i, "")] = zdo.GetString(p + "data__" + i, "");
    }

    [Serializable]                               // copied with its object on Instantiate, as Unity's serializer does
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization,
            Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir,
            Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_variants;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType;
            public bool m_tamedOnly;
            public float m_blockPower;
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public float m_maxAdrenaline;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : null;
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType != ItemType.None && m_shared.m_itemType != ItemType.Material
            && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Misc && m_shared.m_itemType != ItemType.Trophy;

        /// <summary>
        /// Quality is ignored here: the result is the base block power scaled by the skill factor,
        /// while the game's version adds block power per quality level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(float skillFactor) => m_shared.m_blockPower * (1f + skillFactor);

        /// <summary>
        /// Only the description and crafter name are returned and every other argument is ignored;
        /// the game builds a full tooltip with stats for the given quality and world level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool extended)
        {
            if (item == null) return "";
            string text = item.m_shared.m_description ?? "";
            if (!string.IsNullOrEmpty(item.m_crafterName)) text += "\n$item_crafter: " + item.m_crafterName;
            return text;
        }

        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name : "");
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName ?? "");
            var data = m_customData ?? new Dictionary<string, string>();
            pkg.Write(data.Count);
            foreach (var kv in data) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
            pkg.Write(m_worldLevel);
        }

        /// <summary>
        /// The version argument is ignored, so only the field layout written by Save above can be
        /// read back, while the game's loader branches on the version.
        /// </summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            string prefab = pkg.ReadString();
            ItemData item = new ItemData { m_shared = null };
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) { string k = pkg.ReadString(); item.m_customData[k] = pkg.ReadString(); }
            item.m_worldLevel = pkg.ReadInt();
            return (prefab.Length == 0 ? 0 : prefab.GetStableHashCode(), item);
        }
    }
}
