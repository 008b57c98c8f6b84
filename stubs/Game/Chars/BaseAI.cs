// Stand-in for the game's BaseAI (assembly_valheim), written from the mod's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    protected Character m_targetCreature;

    public Character GetTargetCreature() => m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsPlayer() && b.IsPlayer()) return a is Player pa && b is Player pb && pa.IsPVPEnabled() && pb.IsPVPEnabled();
        return a.IsPlayer() != b.IsPlayer() && !a.IsTamed() && !b.IsTamed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
        bool alerted, bool mistVision, Character target, bool passiveAggresive, bool isTamed)
    {
        if (target == null || me == null) return false;
        // Only distance counts in this stub: viewAngle, alerted, mistVision and the other flags
        // are ignored, while the game also weighs them in deciding what a creature senses.
        return Vector3.Distance(eyePoint, target.transform.position) <= Mathf.Max(hearRange, viewRange);
    }
}
