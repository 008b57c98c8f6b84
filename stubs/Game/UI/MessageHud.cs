// Stand-in for the game's MessageHud (assembly_valheim), written from the mod's calls: keeps the messages shown, by place,
// and the name of the local player each centre message was shown to (several players' games share one process).
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageCenterText;
    public List<string> m_centerMessages = new List<string>();
    public List<string> m_topLeftMessages = new List<string>();
    public List<string> m_centerShownTo = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFirst = false, bool localize = true)
    {
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 1) text = text + " x" + amount;
        if (type == MessageType.Center)
        {
            m_centerMessages.Add(text);
            m_centerShownTo.Add(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
            if (m_messageCenterText != null) m_messageCenterText.text = text;
        }
        else m_topLeftMessages.Add(text);
    }
}
