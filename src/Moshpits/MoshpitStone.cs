using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using UnityEngine;

namespace ClanWars.Moshpits;

/// <summary>
/// The moshpit's Vegvisir: hovering names it, and using it opens the duels page with the
/// challenge picker for the moshpit it stands in.
/// </summary>
public class MoshpitStone : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>The moshpit this stone stands in: the one nearest to it on the ground plane, or
    /// null before the state has listed any.</summary>
    internal UiMoshpit Pit()
    {
        var state = ClanClient.Instance?.State;
        if (state?.moshpits == null) return null;
        Vector3 at = transform.position;
        UiMoshpit here = null;
        float nearest = float.MaxValue;
        foreach (UiMoshpit m in state.moshpits)
        {
            float dx = m.x - at.x, dz = m.z - at.z;
            float distance = dx * dx + dz * dz;
            if (distance < nearest) { nearest = distance; here = m; }
        }
        return here;
    }

    public string GetHoverName()
    {
        return "Vegvisir";
    }

    public string GetHoverText()
    {
        string name = GetHoverName();
        UiMoshpit pit = Pit();
        if (pit == null) return name;
        string text = LocalizationRuntime.Render("[<color=yellow><b>$KEY_Use</b></color>] Challenge a player at " + pit.name);
        return name + "\n" + (Localization.instance == null ? text : Localization.instance.Localize(text));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key does nothing, and only the local player opens the page.
        if (hold || user == null || user != Player.m_localPlayer) return false;
        UiMoshpit pit = Pit();
        if (pit == null) return false;
        ClanUI.OpenBattles(pit.id);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
