// Stand-in for the game's SiegeMachine, Catapult and Turret (assembly_valheim), written from the mod's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SiegeMachine : MonoBehaviour
{
    public Aoe m_aoe;
    public Vagon m_wagon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class Catapult : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Shoot(long sender)
    {
        ShootProjectile();
    }

    /// <summary>
    /// Empty here, so no projectile spawns, unlike the game's catapult.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile() { }
}

public class Turret : MonoBehaviour
{
    public class TrophyTarget
    {
        public ItemDrop m_item;
    }

    public List<TrophyTarget> m_configTargets = new List<TrophyTarget>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
