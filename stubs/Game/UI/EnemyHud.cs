// Stand-in for the game's EnemyHud (assembly_valheim), written from the mod's calls: the name plates over characters.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
    }
}
