using UnityEngine;
using ClanWars.Util;

namespace ClanWars.Client;

/// <summary>
/// A ring of invisible colliders around a centre, each piece stood on the ground once
/// its height is known.
/// </summary>
internal sealed class ShieldWall
{
    public const float Height = 30f;
    private const float Below = 6f;
    private const float PieceLength = 8f; // metres around the circle, independent of the radius

    private readonly float _height;

    public GameObject Root { get; private set; }
    private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Transform, Vector3>> _loose = new();

    private ShieldWall(float height)
    {
        _height = height;
    }

    /// <summary>
    /// Builds the wall: one invisible box per arc segment on the static_solid layer, sunk
    /// <see cref="Below"/> under the ground. Pieces whose ground is not known yet are kept
    /// for <see cref="Settle"/>.
    /// </summary>
    public static ShieldWall Raise(string name, Vector3 centre, float radius, int segments = 0, float height = Height)
    {
        var wall = new ShieldWall(height);
        var root = new GameObject(name);
        root.transform.position = centre;
        wall.Root = root;
        if (segments <= 0)
            segments = Mathf.Clamp(Mathf.CeilToInt(2f * Mathf.PI * radius / PieceLength), 20, 96);
        float angle = 2f * Mathf.PI / segments;
        // Each piece is 20% longer than its arc share, so neighbouring chords overlap and leave no
        // gap at the joins; for 32 pieces on a 40 m radius that is 7.85 × 1.2 ≈ 9.4 m.
        float length = 2f * Mathf.PI * radius / segments * 1.2f; // overlap the chords
        int solid = LayerMask.NameToLayer("static_solid");
        for (int i = 0; i < segments; i++)
        {
            float a = angle * i;
            var piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
            piece.name = "wall" + i;
            // Only the renderer is removed; the collider from CreatePrimitive stays and forms the
            // invisible wall.
            Object.Destroy(piece.GetComponent<Renderer>());
            piece.transform.SetParent(root.transform);
            // Faces the piece outward from the centre, so its local x (the scaled length) runs
            // along the tangent.
            piece.transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
            piece.transform.localScale = new Vector3(length, height, 1f);
            piece.layer = solid;
            var at = new Vector3(centre.x + Mathf.Cos(a) * radius, centre.y, centre.z + Mathf.Sin(a) * radius);
            // Pieces still stand at the centre's height if the ground is unknown, and are kept for
            // Settle to move later.
            if (!wall.Stand(piece.transform, at))
                wall._loose.Add(new System.Collections.Generic.KeyValuePair<Transform, Vector3>(piece.transform, at));
        }
        return wall;
    }

    /// <summary>Stands a piece on the ground; returns whether the ground height was known.</summary>
    private bool Stand(Transform piece, Vector3 at)
    {
        float baseY = at.y;
        float? ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float g)
            ? g : (float?)null;
        if (ground.HasValue) baseY = ground.Value;
        // The box is centred half its height above the ground, then sunk 6 m; with a height of 30
        // the top is 24 m above ground and the bottom 6 m below it.
        piece.position = new Vector3(at.x, baseY + _height * .5f - Below, at.z);
        return ground.HasValue;
    }

    /// <summary>
    /// Re-stands every piece whose ground height was not known yet, and lets go of those
    /// that are now standing or destroyed.
    /// </summary>
    public void Settle()
    {
        // Iterates backwards so RemoveAt does not shift entries still to be visited.
        for (int i = _loose.Count - 1; i >= 0; i--)
        {
            var (piece, at) = _loose[i];
            // A piece destroyed with the wall compares equal to null under Unity's overloaded
            // equality and is dropped without being stood.
            if (piece == null || Stand(piece, at)) _loose.RemoveAt(i);
        }
    }

    public void Drop()
    {
        if (Root != null) Object.Destroy(Root);
        Root = null;
        _loose.Clear();
    }
}
