using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Moshpits;

/// <summary>
/// Flattens the ground where the stage is built.
/// </summary>
public class MoshpitArena : MonoBehaviour
{
    /// <summary>
    /// Distance from the stage's centre within which the ground is held at the stage's floor.
    /// </summary>
    public const float LevelTo = 35f;

    /// <summary>
    /// How far the hill is eased back into the ground it came out of.
    /// </summary>
    public const float EaseTo = 44f;

    private const float RetrySeconds = 2f;

    /// <summary>
    /// Distance from the room over which its ground is eased from the floor to the stage's shaping.
    /// </summary>
    private const float RoomEase = 8f;

    /// <summary>
    /// The room's own record that it has been levelled.
    /// </summary>
    private static readonly int ZRoomLevelled = "cw_moshpit_room_v2".GetStableHashCode();

    /// <summary>View used to claim the terrain.</summary>
    private ZNetView _nview;

    /// <summary>Game time of the next attempt.</summary>
    private float _next;

    /// <summary>
    /// Finds the view on the same piece.
    /// </summary>
    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Levels the ground under the stage, once, by whoever holds the piece.
    /// </summary>
    private void Update()
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
        {
            return;
        }

        if (Time.time < _next)
        {
            return;
        }

        // Setting the next attempt before any work means a failed Apply or LevelRoom is retried no
        // sooner than RetrySeconds later, rather than every frame.
        _next = Time.time + RetrySeconds;

        ZDO zdo = _nview.GetZDO();
        Vector3 centre = transform.position;

        if (zdo.GetBool(MoshpitPrefabs.ZLevelled))
        {
            // The stage is levelled; the room is levelled once, on its own record.
            if (!zdo.GetBool(ZRoomLevelled))
            {
                if (!LevelRoom(centre))
                {
                    return;
                }

                // Recorded on the room's own key, so a stage already levelled still gets its room
                // levelled after a failure, without reshaping the stage.
                zdo.Set(ZRoomLevelled, true);
            }

            // Finished, and pointless to keep checking.
            enabled = false;
            return;
        }

        // The stage flag is set only after Apply succeeds, so a failure leaves it unset and the
        // whole stage is shaped again on a later attempt.
        if (!TerrainShape.Apply(centre, EaseTo, (x, z, natural, current) =>
            {
                // Horizontal distance from the stage's centre.
                float dx = x - centre.x;
                float dz = z - centre.z;
                float at = Mathf.Sqrt(dx * dx + dz * dz);

                return HeightAt(at, centre.y, natural);
            }))
        {
            return;
        }

        zdo.Set(MoshpitPrefabs.ZLevelled, true);
    }

    /// <summary>
    /// Levels the room's ground, easing it from just below the stage's floor to the stage's shaping.
    /// </summary>
    private static bool LevelRoom(Vector3 centre)
    {
        Vector3 apex = centre + new Vector3(0f, 0f, 40.725f);

        float sill = 21.075f;

        // The room floor sits 0.15 below the stage's floor.
        float floor = centre.y - 0.15f;

        return TerrainShape.Apply(apex, sill,
            (x, z, natural, current) =>
            {
                float dx = x - centre.x;
                float dz = z - centre.z;

                float fromRoom = MoshpitPortals.FromRoom(dx, dz);

                if (fromRoom >= RoomEase)
                {
                    // Past the curve everything is left where it was.
                    return null;
                }

                float at = Mathf.Sqrt(dx * dx + dz * dz);

                float shaped = HeightAt(at, centre.y, natural);
                // At fromRoom 4 with RoomEase 8, t is 0.5 and eased is 0.5, so the height is
                // halfway between the room floor and the stage's shaping.
                float t = fromRoom / RoomEase;

                // Smoothstepped like everything else is eased.
                float eased = t * t * (3f - 2f * t);

                return Mathf.Lerp(floor, shaped, eased);
            });
    }

    /// <summary>
    /// The height of the ground at a distance from the centre of the stage.
    /// </summary>
    public static float HeightAt(float distance, float floor, float natural)
    {
        if (distance <= LevelTo)
        {
            return floor;
        }

        // Beyond EaseTo the natural height is returned, so the shaping never reaches past the
        // radius given to Apply.
        if (distance >= EaseTo)
        {
            return natural;
        }

        // Smoothstepped rather than linear.
        float t = (distance - LevelTo) / (EaseTo - LevelTo);
        float eased = t * t * (3f - 2f * t);

        return Mathf.Lerp(floor, natural, eased);
    }
}
