// Stand-in for the game's PlayerProfile (assembly_valheim), written from the mod's calls: a character file holding
// the player id, name, spawn point and the character's data (Player.Save bytes), saved and loaded for real.
using System.IO;
using UnityEngine;

public class PlayerProfile
{
    // Folder the character files live in; the host sets it.
    public static string s_folder = Path.Combine(Path.GetTempPath(), "characters_local");

    public string m_filename;
    public FileHelpers.FileSource m_fileSource;
    private long m_playerID;
    private string m_playerName = "";
    private byte[] m_playerData;
    private bool m_haveCustomSpawnPoint;
    private Vector3 m_customSpawnPoint;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename;
        m_fileSource = fileSource;
    }

    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name ?? ""; }
    public string GetName() => m_playerName;

    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void SetCustomSpawnPoint(Vector3 point) { m_haveCustomSpawnPoint = true; m_customSpawnPoint = point; }
    public void ClearCustomSpawnPoint() => m_haveCustomSpawnPoint = false;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    private string FilePath() => Path.Combine(s_folder, m_filename + ".fch");

    /// <summary>
    /// Writes a short layout of its own (id, name, spawn point, data), with no version, which the
    /// game's character file format does not share.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Save()
    {
        if (string.IsNullOrEmpty(m_filename)) return false;
        var pkg = new ZPackage();
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_haveCustomSpawnPoint);
        pkg.Write(m_customSpawnPoint);
        pkg.Write(m_playerData ?? new byte[0]);
        Directory.CreateDirectory(s_folder);
        File.WriteAllBytes(FilePath(), pkg.GetArray());
        return true;
    }

    public bool Load()
    {
        if (string.IsNullOrEmpty(m_filename) || !File.Exists(FilePath())) return false;
        var pkg = new ZPackage(File.ReadAllBytes(FilePath()));
        m_playerID = pkg.ReadLong();
        m_playerName = pkg.ReadString();
        m_haveCustomSpawnPoint = pkg.ReadBool();
        m_customSpawnPoint = pkg.ReadVector3();
        m_playerData = pkg.ReadByteArray();
        return true;
    }
}
