// Stand-in for the game's FejdStartup (assembly_valheim), written from the mod's calls: the main menu's connection error.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private TMP_Text m_connectionFailedError;
    public GameObject m_connectionFailedPanel;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowConnectError()
    {
        if (m_connectionFailedPanel != null) m_connectionFailedPanel.SetActive(true);
    }
}
