// Stand-in for the game's Hud (assembly_valheim), written from the mod's calls: the in-game HUD root and its patched updates.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public TMP_Text m_foodTime;
    public bool m_userHidden;
    public bool m_radialOpen;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        UpdateBlackScreen(player, Time.deltaTime);
        if (player != null) UpdateFood(player);
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    public static bool InRadial() => instance != null && instance.m_radialOpen;

    /// <summary>
    /// Empty in this stub, and so is UpdateFood below; the game's versions fade the loading screen
    /// and refresh the food bars.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(Player player)
    {
    }
}
