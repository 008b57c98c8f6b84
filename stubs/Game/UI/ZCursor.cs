// Stand-in for the game's ZCursor (assembly_valheim), written from the mod's calls: the game's cursor lock and visibility.
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; private set; }

    public static void Show()
    {
        Visible = true;
    }
}
