// Stand-in for the game's TextInput (assembly_valheim), written from the mod's calls: the dialog that asks for a line
// of text and hands it to a TextReceiver.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public string m_topic;
    public int m_charLimit;
    public TextReceiver m_queuedSign;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visible = true;
        if (m_panel != null) m_panel.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_panel != null) m_panel.SetActive(false);
    }
}
