// Stand-in for the game's TextViewer (assembly_valheim), written from the mod's calls: the text window with a topic.
using TMPro;
using UnityEngine;

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public TMP_Text m_topic;

    private void Awake()
    {
        instance = this;
    }
}
