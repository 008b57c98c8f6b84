// Stand-in for the game's Player (assembly_valheim), written from the mod's calls:
// the local player and the player list, an id and name set by the host, messages, pvp, and placing a piece.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon }

    public class Food
    {
        public string m_name = "";
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    private const int SaveVersion = 33;

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_hardDeathCooldown = 600f;
    public float m_maxPlaceDistance = 5f;
    private long m_playerID;
    private string m_playerName = "";
    private string m_guardianPower = "";
    private float m_guardianPowerCooldown;
    private bool m_pvp;
    private float m_timeSinceDeath = 999999f;
    private float m_autoPickupRange = 2f;
    private float m_foodUpdateTimer;
    private List<Food> m_foods = new List<Food>();
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private GameObject m_placementGhost;
    private GameObject m_hovering;
    private PlacementStatus m_placementStatus = PlacementStatus.Valid;
    private Piece m_selectedPiece;
    private bool m_placeMode;
    private bool m_teleporting;
    private Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID)
    {
        foreach (Player p in s_players) if (p != null && p.GetPlayerID() == playerID) return p;
        return null;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (p != null && Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public override bool IsPlayer() => true;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_playerID, playerID);
            zdo.Set("playerName", m_playerName);
        }
    }

    public long GetPlayerID()
    {
        if (m_playerID != 0L) return m_playerID;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
    }

    public string GetPlayerName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetHoverName() => m_playerName;

    public Skills GetSkills() => m_skills;

    public string GetGuardianPowerName() => m_guardianPower;

    public void SetGuardianPower(string name) => m_guardianPower = name ?? "";

    public Ship GetControlledShip() => null;

    public bool IsAttached() => false;

    public void AttachStop() { }

    public bool InPlaceMode() => m_placeMode;

    public bool IsTeleporting() => m_teleporting;

    public bool IsTeleportable(bool checkItems = true)
    {
        if (!checkItems) return true;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_shared != null && !item.m_shared.m_teleportable) return false;
        return true;
    }

    /// <summary>
    /// Moves the transform at once, while the game runs a timed teleport with fading and area
    /// loading; IsTeleporting therefore stays false here.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPVPEnabled() => m_pvp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(ZDOVars.s_pvp, enabled);
    }

    /// <summary>
    /// Always true here; the game refuses input while menus, chat or the console are open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge) { }

    /// <summary>
    /// Empty here, so nearby items are never pulled in, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt) { }

    /// <summary>
    /// Only advances the timer; foods never wear off or expire here as they do in the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(float dt, bool forceUpdate) => m_foodUpdateTimer += dt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = stamina = eitr = 0f;
        foreach (Food food in m_foods) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
    }

    /// <summary>
    /// Fixed at zero; the game sums the armor of equipped items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor() => 0f;

    /// <summary>
    /// Only removes one item; the game also applies the food or status effect the item gives.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (inventory == null || item == null || !inventory.ContainsItem(item)) return false;
        inventory.RemoveOneItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSkillLevelup(Skills.SkillType skill, float level) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HardDeath() => m_timeSinceDeath > m_hardDeathCooldown;

    public void ClearHardDeath() => m_timeSinceDeath = m_hardDeathCooldown + 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        base.OnDeath();
        m_timeSinceDeath = 0f;
        CreateTombStone();
        // The local player's death asks the game for a respawn after the death screen.
        if (this == m_localPlayer && Game.instance != null) Game.instance.RequestRespawn(10f, true);
    }

    /// <summary>
    /// Empty, so death leaves no tombstone holding the inventory, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(0f);
        pkg.Write(m_timeSinceDeath);
        pkg.Write(m_guardianPower ?? "");
        pkg.Write(0f);
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (string recipe in m_knownRecipes) pkg.Write(recipe);
        for (int i = 0; i < 6; i++) pkg.Write(0);
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
        pkg.Write("");
        pkg.Write("");
        pkg.Write(Vector3.one);
        pkg.Write(Vector3.one);
        pkg.Write(0);
        pkg.Write(m_foods.Count);
        foreach (Food food in m_foods) { pkg.Write(food.m_name ?? ""); pkg.Write(food.m_time); }
        if (m_skills != null) m_skills.Save(pkg);
        else { pkg.Write(2); pkg.Write(0); }
    }

    public Piece GetSelectedPiece() => m_selectedPiece;

    public void SetSelectedPiece(Piece piece) => m_selectedPiece = piece;

    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    public GameObject GetHoverObject() => m_hovering;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    private void SetPlacementGhostValid(bool valid) { }

    private void UpdateKnownRecipesList() { }

    private void UpdateAvailablePiecesList() { }

    /// <summary>
    /// Marks any existing ghost valid without checking placement, where the game tests space, zones
    /// and biome.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        m_placementStatus = PlacementStatus.Valid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        // IsKnown always passes here and only item counts are checked for the other modes; the
        // game also checks what the player knows and nearby crafting stations.
        if (mode == RequirementMode.IsKnown) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req?.m_resItem == null) continue;
            int need = req.GetAmount(0);
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        if (requirements == null) return;
        foreach (Piece.Requirement req in requirements)
        {
            if (req?.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementStatus != PlacementStatus.Valid) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + transform.forward * 2f;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : transform.rotation;
        if (!PlacePiece(piece, pos, rot, false)) return false;
        ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece != null) placedPiece.SetCreator(GetPlayerID());
        return placed != null;
    }

    /// <summary>
    /// Always false; the game removes the piece under the cursor.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece() => false;
}
