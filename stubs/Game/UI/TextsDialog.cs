// Stand-in for the game's TextsDialog (assembly_valheim), written from the mod's calls: the compendium's list of texts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    private List<TextInfo> m_texts = new List<TextInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddActiveEffects()
    {
        m_texts.Insert(0, new TextInfo("$inventory_activeeffects", ""));
    }
}
