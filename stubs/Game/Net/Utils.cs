// Stand-in for the game's Utils (assembly_valheim), written from the mod's calls.
using UnityEngine;

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // The object's name without the "(Clone)" Instantiate adds.
    public static string GetPrefabName(this GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int at = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (at >= 0 ? name.Substring(0, at) : name).Trim();
    }
}
