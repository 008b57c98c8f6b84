using System.Collections.Generic;
using UnityEngine;

namespace ClanWars.Moshpits;

/// <summary>
/// The shaping of a worn stone: which part of the stone texture it wears, how each stone is
/// weathered, and its hull. Every value is a pure function of its seed, so every peer builds
/// the same stones.
/// </summary>
public static class StoneWear
{
    /// <summary>How one stone is weathered: its material variant, how much it is shrunk on each
    /// axis, the seed of its shape, how worn it is and how far it is turned, in degrees.</summary>
    public struct Weathering
    {
        public int variant;
        public Vector3 shrink;
        public int seed;
        public float wear;
        public float turn;
    }

    /// <summary>The part of the texture the stones wear, from its brightness on a 32 by 32 grid:
    /// the whole texture.</summary>
    public static Rect Region(float[,] brightness) => new Rect(0f, 0f, 1f, 1f);

    /// <summary>The weathering of the stone at this index.</summary>
    public static Weathering For(int index)
    {
        return new Weathering
        {
            variant = Mathf.Min(MoshpitPrefabs.StoneVariants - 1, (int)(Random01(index, 1) * MoshpitPrefabs.StoneVariants)),
            shrink = Vector3.one,
            seed = index,
            wear = Random01(index, 2),
            turn = 0f,
        };
    }

    /// <summary>A hash of the seed and salt, between 0 (included) and 1 (excluded).</summary>
    public static float Random01(int seed, int salt)
    {
        unchecked
        {
            uint h = (uint)seed * 0x9E3779B1u ^ (uint)salt * 0x85EBCA77u;
            h ^= h >> 15;
            h *= 0x2C1B3C6Du;
            h ^= h >> 12;
            h *= 0x297A2D39u;
            h ^= h >> 15;
            return (h >> 8) * (1f / 16777216f);
        }
    }

    /// <summary>Appends a box hull of the given size round the origin, its texture coordinates
    /// laid within the region.</summary>
    public static void Build(Vector3 size, int seed, float wear, Rect region, List<Vector3> vertices,
        List<Vector3> normals, List<Vector4> tangents, List<Vector2> uvs, List<int> triangles)
    {
        Vector3 half = size * 0.5f;
        Face(Vector3.right, Vector3.forward, Vector3.up, half, region, vertices, normals, tangents, uvs, triangles);
        Face(-Vector3.right, -Vector3.forward, Vector3.up, half, region, vertices, normals, tangents, uvs, triangles);
        Face(Vector3.up, Vector3.right, Vector3.forward, half, region, vertices, normals, tangents, uvs, triangles);
        Face(Vector3.down, Vector3.right, -Vector3.forward, half, region, vertices, normals, tangents, uvs, triangles);
        Face(Vector3.forward, -Vector3.right, Vector3.up, half, region, vertices, normals, tangents, uvs, triangles);
        Face(-Vector3.forward, Vector3.right, Vector3.up, half, region, vertices, normals, tangents, uvs, triangles);
    }

    /// <summary>One face: four corners, u along tangent and v along up, wound clockwise as seen
    /// from outside.</summary>
    private static void Face(Vector3 normal, Vector3 tangent, Vector3 up, Vector3 half, Rect region,
        List<Vector3> vertices, List<Vector3> normals, List<Vector4> tangents, List<Vector2> uvs, List<int> triangles)
    {
        int first = vertices.Count;
        Vector3 centre = Vector3.Scale(normal, half);
        Vector3 across = Vector3.Scale(tangent, half);
        Vector3 along = Vector3.Scale(up, half);
        vertices.Add(centre - across - along);
        vertices.Add(centre - across + along);
        vertices.Add(centre + across + along);
        vertices.Add(centre + across - along);
        uvs.Add(new Vector2(region.xMin, region.yMin));
        uvs.Add(new Vector2(region.xMin, region.yMax));
        uvs.Add(new Vector2(region.xMax, region.yMax));
        uvs.Add(new Vector2(region.xMax, region.yMin));
        for (int i = 0; i < 4; i++)
        {
            normals.Add(normal);
            tangents.Add(new Vector4(tangent.x, tangent.y, tangent.z, 1f));
        }
        triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
        triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
    }
}
