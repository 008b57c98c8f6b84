using UnityEngine;

namespace ClanWars.Moshpits;

/// <summary>
/// The arena's own stones, in the arena's local metres: a ring of standing stones round the
/// levelled ground, open towards the portal room.
/// </summary>
public static class MoshpitLayout
{
    /// <summary>One stone: its centre, its size, its yaw in degrees and its shade (0 to 3).</summary>
    public struct Stone
    {
        public float x, y, z;
        public float w, h, d;
        public float yaw;
        public int mat;
    }

    /// <summary>The ring's radius, between the ruins (25 m) and the edge of the level ground (35 m).</summary>
    private const float Ring = 31f;
    /// <summary>How far each stone sinks into the ground.</summary>
    private const float Sink = 0.3f;

    public static readonly Stone[] Stones = Lay();

    private static Stone[] Lay()
    {
        // Twelve places 30 degrees apart; the one at 0 degrees faces the portal room and is left
        // open as the way in.
        var stones = new Stone[11];
        for (int i = 1; i <= 11; i++)
        {
            float yaw = i * 30f;
            float h = 3f + (i % 3) * 0.6f;
            stones[i - 1] = new Stone
            {
                x = Mathf.Sin(yaw * Mathf.Deg2Rad) * Ring,
                y = h / 2f - Sink,
                z = Mathf.Cos(yaw * Mathf.Deg2Rad) * Ring,
                w = 1.8f, h = h, d = 1.1f,
                yaw = yaw,
                mat = i % 4,
            };
        }
        return stones;
    }
}
