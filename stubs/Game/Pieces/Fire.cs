// Stand-in for the game's Fire, Cinder and CinderSpawner (assembly_valheim), written from the mod's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fire : MonoBehaviour
{
    private static List<Fire> s_fires = new List<Fire>();

    public float m_dotRadius = 0.5f;
    private float m_dotInterval = 1f;
    private float m_fireDamage = 10f;
    private ZNetView m_nview;
    private float m_dotTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_fires.Add(this);
    }

    private void OnDestroy()
    {
        s_fires.Remove(this);
    }

    private void Update()
    {
        m_dotTimer += Time.deltaTime;
        if (m_dotTimer < m_dotInterval) return;
        m_dotTimer = 0f;
        Dot();
    }

    /// <summary>
    /// Empty in this stub, so DoDamage never runs; the game's fire damages what lies within its
    /// radius.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dot() { }

    private void DoDamage(IDestructible destructible, Collider collider)
    {
        if (destructible == null) return;
        HitData hit = new HitData();
        hit.m_hitType = HitData.HitType.Burning;
        hit.m_damage.m_fire = m_fireDamage;
        hit.m_point = collider != null ? collider.transform.position : transform.position;
        destructible.Damage(hit);
    }
}

public class Cinder : MonoBehaviour
{
    public GameObject m_houseFirePrefab;
}

public class CinderSpawner : MonoBehaviour
{
    public void Setup(int spread, GameObject attachObj) { }
}
