// Stand-in for the game's Console (assembly_valheim), written from the mod's calls: the in-game console terminal.
public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
