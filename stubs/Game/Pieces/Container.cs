// Stand-in for the game's Container (assembly_valheim), written from the mod's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_nview;
    public Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        Load();
        m_inventory.m_onChanged = OnContainerChanged;
    }

    // The game reloads a chest whose items were written into its ZDO by another hand (the server).
    private void Update()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.DataRevision != m_lastRevision) Load();
    }

    private void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    public Inventory GetInventory() => m_inventory;

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        byte[] data = zdo != null ? zdo.GetByteArray(ZDOVars.s_items, null) : null;
        if (zdo != null) m_lastRevision = zdo.DataRevision;
        if (data == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    public void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || m_loading) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        Piece piece = GetComponent<Piece>();
        return piece == null || piece.GetCreator() == playerID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;

    /// <summary>
    /// No in-use check here; the game refuses a chest another player already has open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (player == null || !CheckAccess(player.GetPlayerID())) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }
}
