// Stand-in for the game's VisEquipment (assembly_valheim), written from the mod's calls:
// the item hashes and model instances the mod reads by name; nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public SkinnedMeshRenderer m_bodyModel;
    private GameObject m_visual;
    private Player m_playerComponent;
    private int m_currentModelIndex;
    private int m_currentChestItemHash;
    private int m_currentTrinketItemHash;
    private int m_leftItem;
    private int m_leftBackItem;
    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private GameObject m_leftBackItemInstance;
    private GameObject m_rightBackItemInstance;
    private GameObject m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;
    private List<GameObject> m_utilityItemInstances;
    private List<GameObject> m_trinketItemInstances;

    private void Awake()
    {
        m_playerComponent = GetComponent<Player>();
        m_visual = gameObject;
    }

    /// <summary>
    /// Empty in this stub, so no item hash or model instance ever changes; the game reads the
    /// equipped items here and rebuilds the attached models.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetTrinketEquipped(int hash)
    {
        if (m_currentTrinketItemHash == hash) return false;
        m_currentTrinketItemHash = hash;
        return true;
    }
}
