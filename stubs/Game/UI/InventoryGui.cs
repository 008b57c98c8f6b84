// Stand-in for the game's InventoryGui (assembly_valheim), written from the mod's calls: the inventory window,
// open or shut (its root shown or hidden), its current container and its UI groups.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_inventoryRoot;
    public TMP_Text m_containerName;
    public TMP_Text m_craftingStationName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_armor;
    public TMP_Text m_weight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Button m_craftButton;
    public Toggle m_pvp;
    public UIGroupHandler m_inventoryGroup;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public float m_maxPlaceDistance = 5f;

    private bool m_visible;
    private Container m_currentContainer;
    private int m_activeGroup = 1;
    private bool m_inventoryGroupCycling;

    public InventoryGrid ContainerGrid;

    public int ActiveGroup => m_activeGroup;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        UpdateGamepad();
        if (m_currentContainer != null) UpdateContainer(Player.m_localPlayer);
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (m_inventoryRoot != null) m_inventoryRoot.gameObject.SetActive(true);
        m_currentContainer = container;
        SetActiveGroup(activeGroup, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        if (m_inventoryRoot != null) m_inventoryRoot.gameObject.SetActive(false);
        CloseContainer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CloseContainer()
    {
        m_currentContainer = null;
    }

    /// <summary>
    /// Empty in this stub, unlike the game, which refreshes the open container's view here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGamepad()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = index;
    }

    /// <summary>
    /// Empty in this stub, so nothing is crafted, unlike the game, which crafts the selected
    /// recipe.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
    }
}
