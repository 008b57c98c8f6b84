// Stand-in for the game's Tameable, Procreation, Growup and Sadle (assembly_valheim), written from the mod's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public bool m_commandable;
    public string m_name = "";
    protected ZNetView m_nview;
    protected Character m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public string GetName() => m_character != null ? m_character.m_name : m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetName();

    /// <summary>
    /// Always false in this stub; the game's Tameable pets a tamed creature here or, where it is
    /// commandable, sets it to follow or stay.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecreaseRemainingTime(float time) { }
}

public class Procreation : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate() { }
}

public class Growup : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate() { }
}

public class Sadle : MonoBehaviour
{
    public string m_hoverText = "";
    private Character m_character;

    private void Awake() => m_character = GetComponentInParent<Character>();

    public Character GetCharacter() => m_character;

    public string GetHoverName() => m_hoverText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
}
