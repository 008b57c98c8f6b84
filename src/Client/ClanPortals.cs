/*
 * Decides, from clan land claims, whether the local player may use a portal or arrive through one,
 * and shows a throttled refusal notice. MayArrive first checks the closed-portal list, then judges
 * the paired portal's position through MayUse.
 */
using System;
using System.Linq;
using ClanWars.Model;
using UnityEngine;

namespace ClanWars.Client
{
  public static class ClanPortals
  {
    /// <summary>
    /// Earliest Time.time at which Refuse may show another notice; shared by every caller.
    /// </summary>
    private static float _nextNotice;

    public static bool MayUse(Vector3 where)
    {
      var client = ClanClient.Instance;
      // Until claims are known, every use is refused, and Refuse explains that case.
      if (!client.ClaimsKnown) return false;
      var holder = client.ClanHolding(where, 0f);
      if (holder == null) return true;
      var mine = client.MyClan();
      // Claimed land is usable only by the holding clan or its allies, so a player with no clan is
      // refused.
      return mine != null && (mine.id == holder || mine.allies.Contains(holder));
    }

    public static bool MayArrive(TeleportWorld portal)
    {
      var zdo = portal != null ? portal.GetComponent<ZNetView>() : null;
      // A portal with no view, no valid view, or no scene is admitted rather than judged.
      if (zdo == null || !zdo.IsValid() || ZNetScene.instance == null) return true;
      var own = zdo.GetZDO().m_uid;
      foreach (var closed in ClanClient.Instance.State.closedPortals)
        if (closed.user == own.UserID && closed.id == own.ID) return false;
      // A portal that has not learned its pair yet cannot be judged: admit it.
      var pair = zdo.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
      if (pair == ZDOID.None) return true;
      var other = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(pair) : null;
      if (other == null) return true;
      return MayUse(other.GetPosition());
    }

    public static void Refuse(Player player)
    {
      if (Time.time < _nextNotice) return;
      // A refusal at 10 seconds suppresses further notices until 13 seconds.
      _nextNotice = Time.time + 3f;
      // The land arrives late, and until it does every portal looks closed, so say so.
      ClanCenterNotice.Show(ClanClient.Instance.ClaimsKnown
        ? "This portal belongs to another clan"
        : "The clan lands around you are still arriving. Try again in a moment.");
    }
  }
}
