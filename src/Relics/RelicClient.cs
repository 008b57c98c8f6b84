using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Relics;

/// <summary>
/// The clansman's side of the relics, which must run wherever the game runs and
/// so must fail quietly wherever it was not installed at all.
///
/// What is enforced here is the part no server refusal can reach: an equipped
/// relic is taken off once the server has gone a while without recognising the
/// one on the wearer's back.
/// </summary>
public static class RelicClient
{
    /// <summary>How often worn relics are checked.</summary>
    private const float ENFORCE_SECONDS = 1f;
    /// <summary>An unchanged report is still sent again after this long.</summary>
    private const float RESEND_SECONDS = 10f;
    /// <summary>How long an unrecognised relic may stay worn before it is taken off.</summary>
    private const float ENFORCE_GRACE_SECONDS = 10f;

    /// <summary>When each unrecognised wear was first seen.</summary>
    private static readonly Dictionary<string, float> Unrecognised = new Dictionary<string, float>();
    /// <summary>The ids seen equipped this pass, to forget the ones that have gone.</summary>
    private static readonly HashSet<string> _stillHere = new HashSet<string>();
    private static float _nextReport, _lastSentAt;
    private static string _lastReport;
    private static float _nextEnforce;

    public static void Update()
    {
        // Without the relic items there is nothing to check or report, so the whole pass stays
        // quiet.
        if (!RelicItems.IsAvailable) { return; }
        Player player = Player.m_localPlayer;
        if (player == null || !Rpc.Ready) { return; }

        if (Time.time >= _nextEnforce)
        {
            _nextEnforce = Time.time + ENFORCE_SECONDS;
            Enforce(player);
        }

        // Worn relics are still checked during a logout, but no further report is sent, because
        // the final one goes out in OnLogout.
        if (Leaving) { return; }
        if (Time.time < _nextReport) { return; }
        // The interval is kept to at least one second, so a zero or negative setting cannot send a
        // report every frame.
        _nextReport = Time.time + Mathf.Max(1f, RelicConfig.Value("RelicTrackingUpdateIntervalSeconds"));

        string report = BuildReport(player);
        // An unchanged report is only sent again once RESEND_SECONDS have passed since the last
        // send.
        if (report == _lastReport && Time.time - _lastSentAt < RESEND_SECONDS) { return; }
        _lastReport = report;
        _lastSentAt = Time.time;
        ClanClient.Instance.Command("relics", report);
    }

    /// <summary>
    /// Every relic the player is carrying, as key, id and whether it is worn,
    /// sorted so that the same contents always give the same report.
    /// </summary>
    private static string BuildReport(Player p)
    {
        List<string> offers = new List<string>();
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
        {
            RelicDef def = RelicItems.DefOf(item);
            if (def == null) { continue; }
            offers.Add(def.Key + "|" + RelicItems.IdOf(item) + "|" + (item.m_equipped ? "1" : "0"));
        }
        // Ordinal sorting makes the report depend only on the contents, not on inventory order, so
        // the string comparison above can tell that nothing has changed.
        offers.Sort(StringComparer.Ordinal);
        return string.Join(";", offers);
    }

    /// <summary>Makes the next pass send the report whatever it holds.</summary>
    public static void ResetReport()
    {
        // A null last report never equals a built one, and a zero next time is always due, so the
        // next Update sends.
        _lastReport = null;
        _nextReport = 0f;
    }

    // ================================================================== //
    //  Leaving                                                           //
    // ================================================================== //

    /// <summary>
    /// Set once the local player has started to log out, before the game
    /// tears the world down.
    /// </summary>
    public static bool Leaving { get; private set; }

    /// <summary>
    /// Called when a logout is called off: the relics stripped on the way out
    /// are put back into the pack, or dropped where the player stands when
    /// there is no room.
    /// </summary>
    public static void LogoutCancelled()
    {
        // Acts only once per logout; a second call finds nothing set aside and changes nothing.
        if (!Leaving) { return; }
        Leaving = false;
        _finalSent = false;

        Player p = Player.m_localPlayer;
        if (p != null)
        {
            Inventory inventory = p.GetInventory();
            foreach (ItemDrop.ItemData item in Stripped)
            {
                try
                {
                    // A relic is dropped only when it cannot be put back, so it is never lost.
                    if (inventory.HaveEmptySlot() && inventory.AddItem(item)) { continue; }
                    ItemDrop.DropItem(item, 1, p.transform.position + Vector3.up, Quaternion.identity);
                }
                catch (Exception ex)
                {
                    Log.Warn("A relic could not be given back after a cancelled logout: " + ex.Message);
                }
            }
        }
        // The list is emptied even when some items failed, so no relic is given back twice on a
        // later cancel.
        Stripped.Clear();
        ResetReport();
    }

    /// <summary>
    /// The relics taken out of the pack on the way to the logout screen, to
    /// be given back if the player stays.
    /// </summary>
    private static readonly List<ItemDrop.ItemData> Stripped = new List<ItemDrop.ItemData>();

    /// <summary>Forgets everything about the previous session.</summary>
    public static void ResetSession()
    {
        ResetReport();
        Leaving = false;
        _finalSent = false;
        Stripped.Clear();
    }

    // ================================================================== //
    //  Wearing                                                           //
    // ================================================================== //

    /// <summary>Whether the server has recognised this particular relic.</summary>
    private static bool Recognised(ItemDrop.ItemData item)
    {
        string id = RelicItems.IdOf(item);
        // An empty id can never be recognised.
        return id.Length > 0 && ClanClient.Instance.State.relicAuthorized.Contains(id);
    }

    /// <summary>
    /// Whether a relic may be put on, decided before the world has done it.
    ///
    /// A relic the server has never heard of is refused here rather than worn.
    /// The cost is a second or two after taking one, while the first report
    /// says what it is.
    /// </summary>
    public static bool MayEquip(Humanoid who, ItemDrop.ItemData item)
    {
        if (!RelicItems.IsAvailable) { return true; }
        // Only the local player's equipping is judged here; every other character is let through.
        if (who == null || who != Player.m_localPlayer) { return true; }

        RelicDef def = RelicItems.DefOf(item);
        if (def == null) { return true; }

        if (RelicCarry.Peaceful())
        {
            Compat.ShowCenterMessage(
                "Peaceful players cannot carry or wear relics. Join the war from the Roster page first.");
            return false;
        }

        if (!Recognised(item))
        {
            Compat.ShowCenterMessage(
                "Odin does not recognise this " + def.Name + " yet. Give it a moment.");
            return false;
        }

        // Make room: take off the first worn relics until this one fits the limit.
        int allowed = Mathf.RoundToInt(RelicConfig.Value("MaxEquippedRelicsPerPlayer"));
        // A limit of zero or less means nothing may be worn, and it also keeps the excess count
        // below from reaching past the list.
        if (allowed <= 0)
        {
            Compat.ShowCenterMessage("Relics cannot be worn on this server.");
            return false;
        }

        // The relic being put on is left out, so a second equip of the same item does not count it
        // twice.
        List<ItemDrop.ItemData> worn = who.GetInventory().GetAllItems()
            .Where(i => !ReferenceEquals(i, item) && i.m_equipped && RelicItems.DefOf(i) != null)
            .ToList();
        // The new relic needs one free place. For example, with a limit of 2 and 3 already worn,
        // the excess is 3 - 2 + 1 = 2, so the first two worn relics come off.
        int excess = worn.Count - allowed + 1;
        for (int i = 0; i < excess; i++)
        {
            who.UnequipItem(worn[i], true);
        }
        return true;
    }

    // ================================================================== //
    //  Enforcement                                                       //
    // ================================================================== //

    private static void Enforce(Player p)
    {
        // Once the rules are known, anything carried beyond the limit is dropped.
        if (ClanClient.Instance.Rules.valid) { DropExcess(p); }

        // Until the server has said which relics it recognises, nothing can be
        // judged, so worn relics are left alone.
        if (!ClanClient.Instance.State.relicsKnown) { return; }

        // The set is rebuilt on every pass, so it holds only what is worn now.
        _stillHere.Clear();
        // The items are copied to a list first, because unequipping may change the inventory while
        // it is walked.
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToList())
        {
            if (!item.m_equipped || RelicItems.DefOf(item) == null) { continue; }
            string id = RelicItems.IdOf(item);
            _stillHere.Add(id);

            if (Recognised(item))
            {
                Unrecognised.Remove(id);
                continue;
            }

            // A wear that arrived in this very frame may not have been answered
            // yet. Hold it for a while before treating it as a forgery, or a
            // genuine relic would flicker on and off while the server catches up.
            if (!Unrecognised.TryGetValue(id, out float firstSeen))
            {
                // The first sighting only starts the grace period; the relic comes off on a later
                // pass, once ENFORCE_GRACE_SECONDS have passed.
                Unrecognised[id] = Time.time;
                continue;
            }
            if (Time.time - firstSeen < ENFORCE_GRACE_SECONDS) { continue; }

            p.UnequipItem(item, true);
            // The entry is removed, so a relic worn again starts a fresh grace period instead of
            // coming off at once.
            Unrecognised.Remove(id);
        }

        // Forget the ones no longer worn, so one put back on later starts a
        // fresh grace period.
        if (Unrecognised.Count > _stillHere.Count)
        {
            foreach (string gone in Unrecognised.Keys.Where(k => !_stillHere.Contains(k)).ToList())
            {
                Unrecognised.Remove(gone);
            }
        }
    }

    /// <summary>Drops the relics carried beyond the allowed count.</summary>
    private static void DropExcess(Player p)
    {
        Inventory inventory = p.GetInventory();
        // A count within the limit drops nothing, and the refusal message is only shown when
        // something is dropped.
        int over = RelicCarry.Count(inventory) - RelicCarry.Max();
        if (over <= 0) { return; }

        // Relics merely carried go first, worn ones last.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()
                     .Where(RelicCarry.Is)
                     .OrderBy(i => i.m_equipped)
                     .ToList())
        {
            // The count is checked before it is decreased, so exactly `over` relics are dropped.
            if (over-- <= 0) { break; }
            p.DropItem(inventory, item, item.m_stack);
        }

        // Refuse is called once after the drops, not once for each relic.
        RelicCarry.Refuse();
    }

    // ================================================================== //
    //  Reports back                                                      //
    // ================================================================== //

    /// <summary>
    /// Removes the relics the server names from the pack, without dropping
    /// them, so there is nothing at the player's feet to pick up.
    /// </summary>
    public static void Purge(List<string> lines)
    {
        if (!RelicItems.IsAvailable) { return; }
        Player p = Player.m_localPlayer;
        if (p == null || lines == null) { return; }

        int purged = 0;
        foreach (string line in lines)
        {
            // A null line is read as an empty one; the key is then empty and matches no relic.
            string[] f = (line ?? "").Split('|');
            string key = f[0];
            string id = f.Length > 1 ? f[1] : "";
            // A line marked "lost" takes the relic without calling it a forgery.
            bool loss = f.Length > 2 && f[2] == "lost";
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToList())
            {
                RelicDef def = RelicItems.DefOf(item);
                if (def == null || def.Key != key) { continue; }
                // A relic with an id is one particular piece of metal — only
                // that one is taken.
                if (RelicItems.IdOf(item) != id) { continue; }

                // The relic is unequipped before it is removed, so it does not stay worn after
                // leaving the pack.
                if (item.m_equipped) { p.UnequipItem(item, false); }
                p.GetInventory().RemoveItem(item);
                // A lost relic is still taken but does not count towards the forgery message.
                if (!loss) { purged++; }
            }
        }

        if (purged > 0)
        {
            Compat.ShowCenterMessage("Odin has taken back a relic that was not the real one.");
        }
        // The pack has changed, so the next pass reports it at once.
        ResetReport();
    }

    // ================================================================== //
    //  Notes from the server                                             //
    // ================================================================== //

    /// <summary>
    /// Puts each relic the server hands over into the player's pack. One that
    /// is already carried is not given twice, and one that will not fit is
    /// dropped at the player's feet rather than lost.
    /// </summary>
    public static void Give(List<string> lines)
    {
        if (!RelicItems.IsAvailable) { return; }
        Player p = Player.m_localPlayer;
        if (p == null || lines == null) { return; }

        Inventory inventory = p.GetInventory();
        foreach (string line in lines)
        {
            string[] f = (line ?? "").Split('|');
            RelicDef def = RelicDef.ByKey(f[0]);
            GameObject prefab = RelicItems.Item(f[0]);
            if (def == null || prefab == null) { continue; }

            string id = f.Length > 1 ? f[1] : "";
            // A relic is the same only when both its kind and its id match, so a repeated
            // hand-over gives nothing twice.
            if (inventory.GetAllItems().Any(i => ReferenceEquals(RelicItems.DefOf(i), def) && RelicItems.IdOf(i) == id))
            {
                continue;
            }

            try
            {
                // The prefab's item data is cloned, and its custom data is replaced with a new
                // dictionary, so the stamp below is not shared with the prefab.
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_stack = 1;
                item.m_dropPrefab = prefab;
                item.m_customData = new Dictionary<string, string>();
                RelicItems.Stamp(item, def, id);
                if (inventory.HaveEmptySlot() && inventory.AddItem(item)) { continue; }

                // It is dropped in front of the player when there is no room, so nothing is lost.
                ItemDrop.DropItem(item, 1, p.transform.position + p.transform.forward + Vector3.up, p.transform.rotation);
                ClanClient.Print("<color=#FFD37A>Your pack is full, so " + def.Name + " lies at your feet.</color>");
            }
            catch (Exception ex)
            {
                Log.Warn("A relic won in a battle could not be taken into the pack: " + ex.Message);
            }
        }
        ResetReport();
    }

    /// <summary>
    /// Sends the report straight away, without waiting for the next interval.
    /// </summary>
    public static void ReportNow()
    {
        if (!RelicItems.IsAvailable) { return; }
        Player p = Player.m_localPlayer;
        if (p == null || !Rpc.Ready || Leaving) { return; }
        string report = BuildReport(p);
        _lastReport = report;
        _lastSentAt = Time.time;
        // A manual send also moves the timer forward, so Update does not send the same report
        // again straight after.
        _nextReport = Time.time + Mathf.Max(1f, RelicConfig.Value("RelicTrackingUpdateIntervalSeconds"));
        ClanClient.Instance.Command("relics", report);
    }

    public static void OnLogout()
    {
        if (!RelicItems.IsAvailable) { return; }
        try
        {
            Player p = Player.m_localPlayer;
            if (p == null) { return; }

            // Said before the game has any reason to keep us in the world,
            // because by the time it does the window has closed.
            Leaving = true;

            // Said here, before the strip below takes these relics out of the
            // report, so the server learns the player is leaving with them.
            bool isServer = ZNet.instance != null && ZNet.instance.IsServer();
            Inventory bag = p.GetInventory();
            bool carrying = bag.GetAllItems().Exists(i => RelicItems.DefOf(i) != null);
            // A host does not report to itself; a client without a ready connection cannot report.
            if (!isServer && Rpc.Ready)
            {
                // An empty final report is sent only once; one carrying relics is sent on every
                // logout.
                if (carrying || !_finalSent)
                {
                    ClanClient.Instance.Command("relics", BuildReport(p), "final");
                    _finalSent = true;
                }
            }

            // Now the relics leave the pack: on a host they are dropped where the
            // player stands, otherwise they are kept aside to give back should
            // the logout be called off.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToList())
            {
                if (RelicItems.DefOf(item) == null) { continue; }
                if (item.m_equipped) { p.UnequipItem(item, false); }
                p.GetInventory().RemoveItem(item);
                // A host has no later cancel to serve, so its relics are dropped into the world at
                // once.
                if (isServer)
                {
                    ItemDrop.DropItem(item, 1, p.transform.position + Vector3.up, Quaternion.identity);
                }
                else
                {
                    Stripped.Add(item);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Could not leave relics behind on logout: " + ex.Message);
        }
    }

    /// <summary>Only once, until there is something new to say.</summary>
    private static bool _finalSent;

    /// <summary>
    /// Drops the local player's relics where they died, when the server asks
    /// for it and the world would otherwise keep or delete the items.
    /// </summary>
    public static void OnDeath(Player p)
    {
        if (!RelicItems.IsAvailable) { return; }
        // Only the local player's own death is handled here.
        if (p == null || p != Player.m_localPlayer) { return; }
        // Inside a battle the battle itself deals with the relic.
        if (ClanBattleField.Fighting || MoshpitBattles.Catches(p)) { return; }

        // Only when the server asks for relics to drop on death.
        if (RelicConfig.Value("ForceRelicDropOnDeath") < 0.5f) { return; }

        // Only needed when the world keeps or deletes items on death.
        if (!DeathKeepsOrDeletes()) { return; }

        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToList())
        {
            if (RelicItems.DefOf(item) == null) { continue; }
            if (item.m_equipped) { p.UnequipItem(item, false); }
            p.GetInventory().RemoveItem(item);
            ItemDrop.DropItem(item, 1, p.transform.position + Vector3.up, Quaternion.identity);
        }
    }

    /// <summary>
    /// Drops every relic the local player carries before a respawn, and makes
    /// the next report go out when any was dropped.
    /// </summary>
    public static void BeforeRespawn()
    {
        if (!RelicItems.IsAvailable) { return; }
        Player p = Player.m_localPlayer;
        if (p == null) { return; }

        try
        {
            bool dropped = false;
            Inventory bag = p.GetInventory();
            foreach (ItemDrop.ItemData item in bag.GetAllItems().ToList())
            {
                if (RelicItems.DefOf(item) == null) { continue; }
                if (item.m_equipped) { p.UnequipItem(item, false); }
                bag.RemoveItem(item);
                ItemDrop.DropItem(item, 1, p.transform.position + Vector3.up, Quaternion.identity);
                dropped = true;
            }
            if (dropped) { ResetReport(); }
        }
        catch (Exception ex)
        {
            Log.Warn("Could not leave relics behind on respawn: " + ex.Message);
        }
    }

    private static bool DeathKeepsOrDeletes()
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) { return false; }
        // The vanilla death policy, which the server sets from its own settings.
        foreach (string key in new[] { "DeathKeepEquip", "DeathKeepInventory",
                                       "DeathDeleteItems", "DeathDeleteUnequipped" })
        {
            // A key this game build does not define fails to parse and is skipped rather than
            // throwing.
            if (Enum.TryParse<GlobalKeys>(key, out GlobalKeys g) && zs.GetGlobalKey(g)) { return true; }
        }
        return false;
    }

    public static bool LocalEquipped(string key)
    {
        if (!RelicItems.IsAvailable) { return false; }
        Player p = Player.m_localPlayer;
        if (p == null) { return false; }
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
        {
            if (!item.m_equipped) { continue; }
            RelicDef def = RelicItems.DefOf(item);
            // A relic counts as equipped only once the server has recognised it.
            if (def != null && def.Key == key && Recognised(item)) { return true; }
        }
        return false;
    }

    /// <summary>Whether the player with this id has the kind equipped, per the last report about them.</summary>
    public static bool HasEquipped(long playerId, string key)
    {
        if (!RelicItems.IsAvailable) { return false; }
        // An id of 0 stands for no player, so it never holds a relic.
        if (playerId == 0) { return false; }
        Player local = Player.m_localPlayer;
        if (local != null && local.GetPlayerID() == playerId) { return LocalEquipped(key); }

        foreach (UiRelic r in ClanClient.Instance.State.relics)
        {
            if (r.key == key && r.exists && r.place == (int)RelicPlace.Equipped
                && r.holderId == playerId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether whoever made this hit had the kind equipped.</summary>
    public static bool AttackerHas(HitData hit, string key)
    {
        if (!RelicItems.IsAvailable) { return false; }
        if (hit == null) { return false; }
        Player local = Player.m_localPlayer;
        // The local attacker is checked from the live inventory instead of from a report that may
        // be out of date.
        if (local != null && hit.m_attacker == local.GetZDOID()) { return LocalEquipped(key); }

        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(hit.m_attacker) : null;
        if (zdo == null) { return false; }
        // A missing player id reads as 0, which HasEquipped always answers with false.
        return HasEquipped(zdo.GetLong(ZDOVars.s_playerID, 0L), key);
    }

    /// <summary>
    /// The player id of the character owned by a peer, or 0 when no such
    /// character is loaded.
    /// </summary>
    public static long PlayerIdOfPeer(long peer)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null) { continue; }
            // The character is matched to the peer by the owner of its ZDOID.
            if (player.GetZDOID().UserID != peer) { continue; }
            return player.GetPlayerID();
        }
        return 0L;
    }
}
