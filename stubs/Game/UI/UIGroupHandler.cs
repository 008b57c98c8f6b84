// Stand-in for the game's UIGroupHandler (assembly_valheim), written from the mod's calls: a gamepad focus group.
using System;
using UnityEngine;

public class UIGroupHandler : MonoBehaviour
{
    public int m_groupPriority;
    public GameObject m_defaultElement;
    public GameObject m_enableWhenActiveAndGamepad;
    public bool m_resetActiveElementOnStateChange;
    public event Action<bool> OnActiveStateChanged;

    public bool IsActive { get; private set; }

    public void SetActive(bool active)
    {
        if (IsActive == active) return;
        IsActive = active;
        OnActiveStateChanged?.Invoke(active);
    }
}
