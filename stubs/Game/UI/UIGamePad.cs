// Stand-in for the game's UIGamePad (assembly_valheim), written from the mod's calls: a gamepad key bound to a button.
using System.Collections.Generic;
using UnityEngine;

public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey;
    public GameObject m_hint;
    public List<GameObject> m_blockingElements = new List<GameObject>();
    private static int m_lastInteractFrame = -100;
}
