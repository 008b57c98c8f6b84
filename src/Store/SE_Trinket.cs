using ClanWars.Client;
using ClanWars.Model;
using UnityEngine;

namespace ClanWars.Store;

/// What a worn trinket does to its wearer.
public class SE_Trinket : StatusEffect
{
    /// Which trinket, a `ClanWars.Store.StoreCatalog` key.
    public string m_trinketKey;

    /// No effect while combat is off for the wearer, or while the local player is fighting
    /// on the clan battlefield.
    private bool Off()
    {
        // Only players can have their trinket switched off; on other characters the effect always
        // applies.
        if (m_character is not Player p) return false;
        return MoshpitHonours.CombatOff(p) || (p == Player.m_localPlayer && ClanBattleField.Fighting);
    }

    public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        base.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse);
        // Base reduction first, then the trinket removes a share of the base use, e.g. base 10 at
        // 0.25 takes 2.5 off.
        if (m_trinketKey == StoreCatalog.Swimmer && !Off())
            staminaUse -= baseStaminaUse * StoreConfig.Fx(StoreCatalog.Swimmer);
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        base.OnDamaged(hit, attacker);
        if (hit == null || m_trinketKey != StoreCatalog.Featherfall || hit.m_hitType != HitData.HitType.Fall || Off()) return;
        // Fall damage is scaled, e.g. 0.30 leaves 70%; Fx is clamped to 0-1 so damage never turns
        // negative.
        hit.m_damage.m_damage *= 1f - StoreConfig.Fx(StoreCatalog.Featherfall);
    }
}
