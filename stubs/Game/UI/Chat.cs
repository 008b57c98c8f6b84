// Stand-in for the game's Chat (assembly_valheim), written from the mod's calls: chat lines land in the Terminal's list.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_hasFocus;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasFocus() => m_hasFocus;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        OnNewChatMessage(null, sender, position, (Talker.Type)type, userInfo, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text)
    {
        AddLine(sender != null ? sender.Name : "", text);
    }
}
