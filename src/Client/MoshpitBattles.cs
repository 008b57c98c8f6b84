using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using ClanWars.Model;
using ClanWars.Relics;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ClanWars.Client;

/// <summary>
/// A fought rival stays listed among the other players, and every fighter is a normal member of their clan. What
/// changes is who can touch them: the battle's rules decide each blow, and the moshpit's shield is part of that ruling.
/// </summary>
public static class MoshpitBattles
{
    /// <summary>The fought rival this player is proving themselves against, or null. Reads the server's own record.</summary>
    public static SyncBattle FightOf(long playerId)
    {
        // A player id of 0 stands for no player, so it is never matched against a battle's sides.
        if (playerId == 0) return null;
        foreach (SyncBattle b in ClanClient.Instance.AllBattles())
            if (b.a == playerId || b.b == playerId) return b;
        return null;
    }

    /// <summary>
    /// A null player has no fight; otherwise the lookup goes by the player's id.
    /// </summary>
    public static SyncBattle FightOf(Player p) => p != null ? FightOf(Compat.GetPlayerId(p)) : null;

    /// <summary>How far its shield covers, read from the rules. Anyone standing within it is inside.</summary>
    public static float ShieldRadius => Mathf.Max(0f, ClanClient.Instance.Rules.moshpitShieldRadius);

    /// <summary>How far around a moshpit a player counts as standing with it: the shield's breadth, and never less than 36 m.</summary>
    public static float ShieldReach => Mathf.Max(36f, ShieldRadius);

    /// <summary>True while a character is standing inside someone's moshpit shield.</summary>
    public static bool Shielded(Character c)
    {
        float radius = ShieldRadius;
        // A radius of zero or less turns the shield off everywhere, even with moshpits standing.
        if (c == null || radius <= 0f) return false;
        Vector3 at = c.transform.position;
        foreach (SyncMoshpit wh in ClanClient.Instance.AllMoshpits())
        {
            float dx = wh.x - at.x;
            float dz = wh.z - at.z;
            // Distances are compared squared on the ground plane, so height never counts. A radius
            // of 30 m covers anyone whose dx² + dz² is under 900, and the edge itself is outside.
            if (dx * dx + dz * dz < radius * radius) return true;
        }
        return false;
    }

    /// <summary>
    /// Rules on a blow between <paramref name="victim"/> and <paramref name="attacker"/>; null: no ruling, the clan rule decides.
    /// </summary>
    public static bool? Judge(Player victim, Character attacker)
    {
        if (victim == null || attacker == null) return null;
        Player asPlayer = attacker as Player;
        SyncBattle victimFight = FightOf(victim);
        SyncBattle attackerFight = asPlayer != null ? FightOf(asPlayer) : null;
        // Two fights are the same battle only when both sides match in the same order, so a player
        // with no fight never shares one.
        bool sameFight = victimFight != null && attackerFight != null
            && victimFight.a == attackerFight.a && victimFight.b == attackerFight.b;
        bool causedByMe = asPlayer != null && victim == asPlayer;
        bool isPlayer = asPlayer != null;
        // A creature counts for the ruling only when tamed; wild ones and other attackers come
        // through as neither player nor creature.
        bool isCreature = asPlayer == null && attacker.IsTamed();

        // The shield counts when either side of the blow stands in it, so striking out of a
        // shield, or into one, gets the same ruling.
        return BattleBook.Blow(isPlayer, isCreature, causedByMe,
            victimFight != null, attackerFight != null,
            sameFight, Shielded(victim) || Shielded(attacker));
    }

    /// <summary>Tells the player when <paramref name="attacker"/> striking <paramref name="victim"/> is turned away by their battle's ruling.</summary>
    public static void Refuse(Character victim, Character attacker)
    {
        // Only blows on a player that the ruling turns away, a result of true, bring a notice;
        // null and false stay silent.
        if (victim is not Player player || Judge(player, attacker) != true) return;

        // A sweep can reach several targets a frame, so the notice shows at most once every few seconds.
        if (Time.time - _refusedAt < 4f) return;
        _refusedAt = Time.time;

        // The notice speaks of the rival when the attacker is a fighter, and of the shield
        // otherwise.
        bool badge = attacker is Player pl && FightOf(pl) != null;
        Compat.ShowCenterMessage(badge
            ? "In a battle you can only harm your rival."
            : "The moshpit's shield holds. Only rivals in battle can harm each other here.");
    }

    /// <summary>
    /// Starts well in the past so the first refusal is always told.
    /// </summary>
    static float _refusedAt = -100f;

    /// <summary>Nothing to keep after leaving, logging out or being sent back to the menu.</summary>
    public static void Forget()
    {
        ForgetDome();
        if (_markerRoot != null) UnityEngine.Object.Destroy(_markerRoot);
        _markerRoot = null; _marker = null;
        // Clearing the kneel and mend times here keeps a later session from getting up or being
        // restored on a stale timer.
        _kneelUntil = 0f; DyingInBattle = false; _wasFighting = false;
        _mendUntil = 0f; _fall.Forget();
    }

    /// <summary>Once a frame for the local player: the shield's dome, the rival's marker, the fight's walls, the mend and the kneel.</summary>
    public static void Update()
    {
        Player player = Player.m_localPlayer;
        // With no local player every marker, dome and timer is let go, so none outlives a logout.
        if (player == null) { Forget(); return; }

        UpdateDome(player);
        // A dead player is treated as out of any fight, which hides the marker and stops the walls
        // while they are down.
        SyncBattle fight = player.IsDead() ? null : FightOf(player);
        UpdateMarker(player, fight);
        if (fight != null) KeepIn(player, fight);
        else if (_wasFighting && !player.IsDead()) EaseHurts(player);
        _wasFighting = fight != null;
        // Mend runs before kneel, each on its own timer.
        TickMend(player);
        TickKneel(player);
    }

    // ---- the shield's dome -------------------------------------------------

    static GameObject _dome;
    static string _domeOver;
    static float _domeRadius;
    static int _domeX, _domeZ;
    static readonly List<Material> _domeMaterials = new();

    /// <summary>How far past the shield's edge a dome is raised, and how far past it a standing dome is taken down.</summary>
    const float DomeWithin = 150f;
    const float DomeBeyond = 260f;

    static void ForgetDome()
    {
        if (_dome != null) UnityEngine.Object.Destroy(_dome);
        _dome = null; _domeOver = null;
        foreach (Material m in _domeMaterials)
            if (m != null) UnityEngine.Object.Destroy(m);
        _domeMaterials.Clear();
    }

    /// <summary>
    /// The shield drawn over the nearest moshpit. With no graphics device nothing is drawn; the wall that refuses a
    /// stranger's blow is the same there.
    /// </summary>
    static void UpdateDome(Player player)
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;

        float radius = ShieldRadius;

        // The moshpit nearest this player.
        SyncMoshpit nearest = null;
        float nearestDist = float.MaxValue;
        Vector3 at = player.transform.position;
        foreach (SyncMoshpit wh in ClanClient.Instance.AllMoshpits())
        {
            float dx = wh.x - at.x, dz = wh.z - at.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d < nearestDist) { nearestDist = d; nearest = wh; }
        }
        int x = nearest != null ? Mathf.RoundToInt(nearest.x) : 0, z = nearest != null ? Mathf.RoundToInt(nearest.z) : 0;
        // A dome counts as moved when the nearest moshpit's rounded spot differs from the one it
        // was raised over, or when none was raised.
        bool moved = nearest == null || _domeOver == null || x != _domeX || z != _domeZ;

        // The dome comes down when it moved, when the player is past the take-down distance, or
        // when the rules changed the radius. With a 50 m shield it is raised within 200 m and
        // taken down beyond 310 m, so a player near one edge does not see it flicker.
        if (_dome != null && (moved || nearestDist > radius + DomeBeyond || !Mathf.Approximately(radius, _domeRadius))) ForgetDome();
        // Only one dome stands at a time; a new one waits until no moshpit is missing, the radius
        // is positive and the zone system is loaded.
        if (_dome != null || nearest == null || radius <= 0f || nearestDist > radius + DomeWithin || ZoneSystem.instance == null) return;

        try
        {
            _dome = Sanctuary.Raise("ClanWars_MoshpitShield", new Vector3(nearest.x, 0f, nearest.z), radius, _domeMaterials);
            if (_dome == null) return;
            string over = x + ":" + z;
            _domeOver = over; _domeX = x; _domeZ = z; _domeRadius = radius;
            Log.Debug("Moshpit: a shield of " + Mathf.RoundToInt(radius) + " m stands over the moshpit at " + over + ".");
        }
        catch (Exception e) { ForgetDome(); Log.Warn("A moshpit's shield could not be raised: " + e.Message); }
    }

    // ---- the rival's marker -------------------------------------------------

    static GameObject _markerRoot;
    static RectTransform _marker;

    static readonly Color RivalRed = new(1f, 0.18f, 0.12f);
    static readonly FieldInfo GameCameraF = AccessTools.Field(typeof(GameCamera), "m_camera");

    /// <returns>Whether a menu or screen is standing over the world -- the arrow shows over the game, not over the menus.</returns>
    static bool ViewCovered() =>
        Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
        || Hud.IsUserHidden() || TextInput.IsVisible() || ClanUI.IsVisible;

    /// <summary>Builds the rival's glowing arrow once, then shows or hides it as the rival comes on and off screen.</summary>
    static void UpdateMarker(Player player, SyncBattle fight)
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;

        // No marker over the map, the menus or an inventory.
        Player rival = null;
        if (fight != null && !ViewCovered())
        {
            // The rival is whichever side of the battle the local player is not.
            long mine = Compat.GetPlayerId(player), his = fight.a == mine ? fight.b : fight.a;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p != player && !p.IsDead() && Compat.GetPlayerId(p) == his) { rival = p; break; }
        }

        Camera cam = GameCamera.instance != null ? GameCameraF?.GetValue(GameCamera.instance) as Camera : null;
        // The game camera is read from its private field; the main camera stands in when that
        // cannot be had.
        if (cam == null) cam = Camera.main;
        bool show = rival != null && cam != null;
        Vector3 screen = Vector3.zero;
        // A point behind the camera has a z of zero or less and would project to a mirrored spot,
        // so it hides the marker.
        if (show) { screen = cam.WorldToScreenPoint(rival.GetTopPoint() + Vector3.up * 0.5f); show = screen.z > 0f; }

        if (!show)
        {
            if (_markerRoot != null && _markerRoot.activeSelf) _markerRoot.SetActive(false);
            return;
        }

        // The marker is built on the first frame it needs to show, never while hidden.
        if (_markerRoot == null) BuildMarker();
        if (!_markerRoot.activeSelf) _markerRoot.SetActive(true);

        // A slow bob.
        float bob = Mathf.Sin(Time.time * 4f) * 5f;
        _marker.position = new Vector3(screen.x, screen.y + bob, 0f);
    }

    static void BuildMarker()
    {
        _markerRoot = new GameObject("ClanWars_RivalMarker", typeof(Canvas));
        // The marker survives scene loads, so Forget must destroy it by hand.
        UnityEngine.Object.DontDestroyOnLoad(_markerRoot);
        Canvas canvas = _markerRoot.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 10;

        GameObject arrow = new("Arrow", typeof(RectTransform), typeof(Image));
        _marker = (RectTransform)arrow.transform;
        _marker.SetParent(_markerRoot.transform, false);
        // The pivot sits at the bottom centre, so the arrow rests just above the rival's head
        // point.
        _marker.pivot = new Vector2(0.5f, 0f);
        _marker.sizeDelta = new Vector2(36f, 36f);
        Image image = arrow.GetComponent<Image>();
        image.sprite = ClanArt.Pin("cw_marker_rival");
        image.color = RivalRed;
        image.preserveAspect = true;
        // The arrow takes no clicks, so it never blocks the menus or the game's own UI.
        image.raycastTarget = false;
    }

    // ---- the fight's walls ---------------------------------------------------

    const float StepInside = 1.5f;
    const float TellEverySeconds = 3f;

    static float _toldAt = -100f;

    /// <summary>Keeps a fighter within their battle's marked ground: one who walks out is stepped back and told why.</summary>
    static void KeepIn(Player player, SyncBattle fight)
    {
        long mine = Compat.GetPlayerId(player);
        long his = fight.a == mine ? fight.b : fight.a;

        // Only while the duel stands on the player's own list of battles, whose record marks the ground.
        UiBattle battle = ClanClient.Instance.State.battles.FirstOrDefault(b => b.state == (int)BattleState.Fighting && b.opponentId == his);
        if (battle == null) return;

        // The ground's radius is held between 5 and 25 m whatever the rules say.
        float radius = Mathf.Clamp(ClanClient.Instance.Rules.moshpitRadius, 5f, 25f);
        Vector3 p = player.transform.position;

        float dx = p.x - battle.x, dz = p.z - battle.z;
        if (Mathf.Sqrt(dx * dx + dz * dz) <= radius) return;
        // When no safe step back inside is found, the player is neither moved nor told.
        if (!SafeStep.Inside(player, new Vector3(battle.x, p.y, battle.z), radius, StepInside)) return;

        // Being stepped back can happen every frame, so the message shows at most once every three
        // seconds.
        if (Time.time - _toldAt < TellEverySeconds) return;
        _toldAt = Time.time;
        ClanCenterNotice.Show("You cannot leave the moshpit until the battle is over.");
    }

    // ---- a fall that is the battle, not a death ----------------------------

    static readonly BattleFall _fall = new();

    /// <summary>Reported as the local player dies: notes whether it was in a battle, and if so tells the server.</summary>
    internal static void OnLocalDeath(Player player)
    {
        // The flag is set on every death, in a fight or not, so it always speaks of the last one.
        if (!(DyingInBattle = FightOf(player) != null)) return;
        ClanClient.Instance.Send("battle_fell", new List<string>());
    }

    /// <summary>Whether the local player's last death came during a battle.</summary>
    internal static bool DyingInBattle;

    /// <summary>How long a caught fighter kneels.</summary>
    const float KneelSeconds = 3f;
    static float _kneelUntil;

    /// <summary>Down, the fought player goes to ground rather than having been killed.</summary>
    internal static bool Kneeling(Player player) => _kneelUntil > 0f && player == Player.m_localPlayer;

    static readonly MethodInfo StopEmoteM = AccessTools.Method(typeof(Character), "StopEmote");

    static void Kneel(Player player)
    {
        _kneelUntil = Time.time + KneelSeconds;
        try { Emote.DoEmote(Emotes.Kneel); }
        catch (Exception e) { Log.Warn("A fallen fighter could not kneel: " + e.Message); }
    }

    static void TickKneel(Player player)
    {
        // A zero time means no kneel is underway; getting up waits until the three seconds have
        // passed.
        if (_kneelUntil <= 0f || Time.time < _kneelUntil) return;
        _kneelUntil = 0f;
        try { StopEmoteM?.Invoke(player, null); }
        catch (Exception e) { Log.Warn("A fallen fighter could not get up from kneeling: " + e.Message); }
    }

    /// <summary>True when a fall is caught rather than a death: the local player, in a battle, away from the battle field.</summary>
    internal static bool Catches(Player player) =>
        player != null && player == Player.m_localPlayer && !ClanBattleField.Fighting && FightOf(player) != null;

    /// <summary>Catches a fall in battle: the player is healed and kneels instead of dying. False when the fall is not caught.</summary>
    internal static bool TakeFall(Player player)
    {
        if (!Catches(player)) return false;
        try
        {
            // The player's state is kept before healing so the mend can restore it over the next
            // few seconds.
            _fall.Keep(player);
            BattleFall.Living(player);
            player.Heal(player.GetMaxHealth(), true);
            // Health is set outright after healing, so the fighter stands again at full health.
            player.SetHealth(player.GetMaxHealth());
            EaseHurts(player);
            _mendUntil = Time.time + MendSeconds;
        }
        catch (Exception e)
        {
            Log.Warn("A moshpit battle fall could not be taken: " + e.Message);
            // If catching fails the player is marked dead and the fall goes on as a death.
            BattleFall.Dead(player);
            return false;
        }
        // The relics the player still bears are back in play now they live.
        ClanWars.Relics.RelicClient.ReportNow();
        // The server hears that the fall was caught.
        ClanClient.Instance.Send("battle_fell", new List<string> { "caught" });
        Kneel(player);
        return true;
    }

    /// <summary>
    /// Takes down whatever still drags health down when the battle ends: poison, burning, smoke and any effect that
    /// costs health each tick. Beneficial effects stay. Used when a fall is caught and when a battle ends.
    /// </summary>
    internal static void EaseHurts(Player player)
    {
        SEMan se = player != null ? player.GetSEMan() : null;
        if (se == null) return;

        try
        {
            // The effects are copied to a list first, because removing them while iterating the
            // live collection would break the loop.
            foreach (StatusEffect s in se.GetStatusEffects().ToList())
                if (s is SE_Poison || s is SE_Burning || s is SE_Smoke
                    || (s is SE_Stats stats && stats.m_healthPerTick < 0f)) se.RemoveStatusEffect(s, true);
        }
        catch (Exception e) { Log.Warn("A fighter's hurts could not be taken off after their battle: " + e.Message); }
    }

    // ---- the mend: nothing the battle changed in them outlives the fall -----

    /// <summary>The stretch the gear's difference is kept back in after the fall, and is off the wearer once it has passed.</summary>
    const float MendSeconds = 3f;
    static float _mendUntil;
    static bool _wasFighting;

    static void TickMend(Player player)
    {
        if (_mendUntil <= 0f) return;
        // Through the mend's three seconds the kept state is put back each frame; it ends early if
        // the player dies.
        if (Time.time <= _mendUntil && !player.IsDead()) { _fall.Restore(player); return; }
        // Once the mend ends the kept state is dropped, so it never carries into a later fall.
        _mendUntil = 0f; _fall.Forget();
    }
}
