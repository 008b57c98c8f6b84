// Stand-in for the game's smaller character-side classes (assembly_valheim), written from the mod's calls:
// Pickable, DropTable, DropOnDestroyed, EffectList, EffectFade, ZSFX, Ragdoll, Floating, Talker, Emote, Emotes,
// Projectile, Aoe, SpawnAbility.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    private bool m_picked;

    public bool GetPicked() => m_picked;

    public string GetHoverName() => m_overrideName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat) return false;
        RPC_Pick(0L, 0);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus) => m_picked = true;
}

public class DropTable
{
    public List<GameObject> m_drops = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => new List<GameObject>(m_drops);
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Spawns nothing and returns an empty array; the game's list instantiates its enabled prefabs.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default) => new GameObject[0];
}

public class EffectFade : MonoBehaviour
{
    public void SetActive(bool active) => gameObject.SetActive(active);
}

public class ZSFX : MonoBehaviour { }

public class Ragdoll : MonoBehaviour { }

public class Floating : MonoBehaviour
{
    /// <summary>
    /// Returns a fixed value instead of the water surface height the game computes.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) => -10000f;
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public enum Emotes { Wave, Sit, Kneel }

public static class Emote
{
    /// <summary>
    /// Does nothing here; the game starts the emote on the local player.
    /// </summary>
    public static void DoEmote(Emotes emote) { }
}

public class Projectile : MonoBehaviour
{
    private Character m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsValidTarget(IDestructible destr) => destr != null;
}

public class Aoe : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnHit(Collider collider, Vector3 hitPoint) => false;
}

public class SpawnAbility : MonoBehaviour
{
    private Character m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupAoe(Character owner, Vector3 spawnPoint) => m_owner = owner;
}
