using BepInEx.Bootstrap;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client;

/// <summary>
/// A portal to the moshpits: hovering names it, and using it or stepping into it opens the chooser of where to go.
/// </summary>
public class MoshpitGate : MonoBehaviour, Hoverable, Interactable
{
    public bool arena;
    public EffectFade swirl;
    public Transform near;
    public float range = 5f, hoverOffset;

    internal ZDOID Id
    {
        get
        {
            // An arena portal has no network identity and always reports none.
            if (arena) return ZDOID.None;
            ZNetView z = GetComponent<ZNetView>();
            // A portal whose network view is missing or not yet valid reports none rather than
            // failing.
            ZDO zdo = z != null && z.IsValid() ? z.GetZDO() : null;
            return zdo != null ? zdo.m_uid : ZDOID.None;
        }
    }

    /// <summary>
    /// Starting lit means the first look turns the swirl off when the player is not near.
    /// </summary>
    bool _lit = true;
    float _nextLook;

    void Update()
    {
        if (Time.time < _nextLook) return;
        // Range and permission are checked four times a second rather than every frame.
        _nextLook = Time.time + 0.25f;

        Player p = Player.m_localPlayer;
        Transform from = near != null ? near : transform;
        // Nearness is measured from the near point when one is set, and is never less than 3 m.
        bool up = p != null && swirl != null
            && Vector3.Distance(from.position, p.transform.position) < Mathf.Max(3f, range)
            && MoshpitTravel.MayUse(this, out _);

        // The swirl is only switched when its state changes.
        if (swirl == null || up == _lit) return;
        swirl.SetActive(up);
        _lit = up;
    }

    public string GetHoverName()
    {
        return LocalizationRuntime.Render("Moshpit Portal");
    }

    public string GetHoverText()
    {
        string name = GetHoverName();
        if (!MoshpitTravel.MayUse(this, out string why))
            return name + "\n<color=#9A8C74>" + LocalizationRuntime.Render(why) + "</color>";
        return name + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ")
               + LocalizationRuntime.Render("Choose where to go");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key does nothing, and only the local player opens the chooser, so another
        // player's use never opens it on this screen.
        if (hold || user == null || user != Player.m_localPlayer) return false;
        MoshpitTravel.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public float GetHoverOffset() { return hoverOffset; }

    /// <summary>Someone stepping into the trigger near the portal meets the same chooser the E key opens.</summary>
    internal void Stepped(Player player)
    {
        // Players other than the local one stepping in open nothing here.
        if (player != null && player == Player.m_localPlayer) MoshpitTravel.Open(this);
    }
}

/// <summary>Lives on the portal's own pit: a player walking into it meets the same chooser as pressing E.</summary>
public class MoshpitGateTrigger : MonoBehaviour
{
    void OnTriggerEnter(Collider other)
    {
        // The collider may sit on a child of the player, so the player is looked up through its
        // parents.
        Player player = other != null ? other.GetComponentInParent<Player>() : null;
        if (player == null) return;
        MoshpitGate gate = GetComponentInParent<MoshpitGate>();
        if (gate != null) gate.Stepped(player);
    }
}
