// Stand-in for the game's save plumbing (assembly_valheim): SaveSystem, SaveSystemSessionFlags, FileWriter,
// FileHelpers and World, written from the mod's calls. Files are really written, under World.s_saveFolder.
using System;
using System.IO;
using System.Runtime.CompilerServices;

[Flags]
public enum SaveSystemSessionFlags { None = 0, ReadOnly = 1 }

public static class SaveSystem
{
    public static SaveSystemSessionFlags s_sessionFlags;
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;
    public static string MainOKFileName(bool legacy) => legacy ? "world.ok" : "db.ok";
    public static void BeginSave() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EndSave(bool writeOK) { }
}

// Collects bytes in memory and writes them to m_path on Finish.
public class FileWriter
{
    public enum WriterStatus { Writing, Finished, Failed }

    private string m_path;
    private MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_binary;
    public WriterStatus Status { get; private set; }

    public FileWriter(string path)
    {
        m_path = path;
        m_binary = new BinaryWriter(m_stream);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish()
    {
        try
        {
            m_binary.Flush();
            File.WriteAllBytes(m_path, m_stream.ToArray());
            Status = WriterStatus.Finished;
        }
        catch (Exception) { Status = WriterStatus.Failed; }
    }
}

public static class FileHelpers
{
    public enum FileSource { Local, Cloud, Legacy }
    public static bool CloudStorageSupported => false;
    public static bool Mount(Splatform.SaveDataAccess access) => true;
    public static void Unmount(Splatform.UnmountMode mode) { }
}

public class World
{
    // Folder the worlds are saved in; the host sets it.
    public static string s_saveFolder = Path.Combine(Path.GetTempPath(), "worlds_local");

    public string m_name;
    public long m_uid;

    public World(string name, long uid) { m_name = name; m_uid = uid; }
    public string GetDBPath() => Path.Combine(s_saveFolder, m_name, m_name + ".db");
}

public static class Version
{
    public enum Item { Version108 = 108 }
}
