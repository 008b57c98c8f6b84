// Stand-in for the game's HotkeyBar (assembly_valheim), written from the mod's calls: the quick-slot bar.
using System.Runtime.CompilerServices;
using UnityEngine;

public class HotkeyBar : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}
