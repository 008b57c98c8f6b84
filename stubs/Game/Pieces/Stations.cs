// Stand-in for the game's CraftingStation, StationExtension, CookingStation, Smelter and Feast (assembly_valheim), written from the mod's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public float GetStationBuildRange() => m_rangeBuild;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station == null || station.m_name != name) continue;
            Vector3 above = point;
            above.y = station.transform.position.y;
            if (Vector3.Distance(station.transform.position, above) < station.GetStationBuildRange()) return station;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt) => !repeat && user != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

public class CookingStation : MonoBehaviour
{
    public string m_name = "";

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user) => false;

    /// <summary>
    /// Refuses every item here; the game's station takes a cookable item into a free slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnUseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Smelter : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item) => false;
}

public class Feast : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt) => false;
}
