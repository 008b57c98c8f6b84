// Stand-in for the game's PersistentEventSystem (assembly_valheim), written from the mod's calls: its step in a world save.
using System.Runtime.CompilerServices;

public class PersistentEventSystem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PrepareSave()
    {
    }
}
