// Stand-in for the game's Bed (assembly_valheim), written from the mod's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private ZDO Zdo() => m_nview != null ? m_nview.GetZDO() : null;

    private long GetOwner()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetOwnerName()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetString(ZDOVars.s_ownerName, "") : "";
    }

    private bool IsMine()
    {
        Player player = Player.m_localPlayer;
        return player != null && GetOwner() == player.GetPlayerID();
    }

    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position;

    public bool IsCurrent()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return IsMine() && profile != null && profile.HaveCustomSpawnPoint()
            && Vector3.Distance(profile.GetCustomSpawnPoint(), GetSpawnPoint()) < 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = human as Player;
        if (player == null) return false;
        long id = player.GetPlayerID();
        long owner = GetOwner();
        if (owner != 0L && owner != id) return false;
        if (!CheckExposure(player)) return false;
        if (owner == 0L) RPC_SetOwner(0L, id, player.GetPlayerName());
        if (GetOwner() != id) return false;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null) profile.SetCustomSpawnPoint(GetSpawnPoint());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetOwner(long sender, long uid, string name)
    {
        ZDO zdo = Zdo();
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_owner, uid);
        zdo.Set(ZDOVars.s_ownerName, name ?? "");
    }

    /// <summary>
    /// Every player passes here; the game's bed refuses a spot that lacks roof and cover.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckExposure(Player human) => true;
}
