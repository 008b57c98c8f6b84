// Stand-in for the game's Menu (assembly_valheim), written from the mod's calls: the in-game escape menu.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_visible = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitGame()
    {
        m_visible = false;
    }
}
