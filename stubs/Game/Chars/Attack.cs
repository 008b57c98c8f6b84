// Stand-in for the game's Attack (assembly_valheim), written from the mod's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = m_character != null ? m_character.GetAmmoItem() : null;
        if (ammoItem == null) return false;
        m_ammoItem = ammoItem;
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        return true;
    }

    /// <summary>
    /// Empty in this stub, so a melee swing hits nothing; the game's DoMeleeAttack finds the
    /// targets in reach and damages them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => 0f;
}
