// Stand-in for the game's UITooltip (assembly_valheim), written from the mod's calls: a hover tip's topic and text.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
}
