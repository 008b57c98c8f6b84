// Stand-in for the game's ZPackage (assembly_valheim), written from the mod's calls:
// a binary buffer with a real write/read round trip of every type written.
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps one MemoryStream, shared at one position by a UTF-8 BinaryWriter and BinaryReader. After
/// writing, a read starts at the end unless SetPos is called or a fresh package is built from
/// GetArray, which flushes first; that is why callers copy with new ZPackage(pkg.GetArray()). Load
/// swaps in a new stream and rewinds it to 0. WriteObject picks the format by the runtime type and
/// ReadObject by the requested type, so the two switches must stay matched. Enums travel as Int32,
/// byte arrays and nested packages carry an Int32 length prefix, and a null argument throws.
/// </summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { Init(); }
    public ZPackage(byte[] data) { Load(data); }
    public ZPackage(string base64String) { if (!string.IsNullOrEmpty(base64String)) Load(Convert.FromBase64String(base64String)); else Init(); }

    private void Init()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public void Load(byte[] data)
    {
        m_stream = new MemoryStream();
        Init();
        if (data != null) m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(sbyte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Vector2s v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public char ReadChar() => m_reader.ReadChar();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(), w = ReadSingle(); return new Quaternion(x, y, z, w); }
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());
    public Vector2s ReadVector2s() => new Vector2s(ReadShort(), ReadShort());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    // RPC arguments: each argument is written by its runtime type and read back by the handler's parameter type.
    public void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case short v: Write(v); break;
            case ushort v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case sbyte v: Write(v); break;
            case char v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case Vector2i v: Write(v); break;
            case Vector2s v: Write(v); break;
            case ZDOID v: Write(v); break;
            case HitData v: var self = this; v.Serialize(ref self); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            case null: throw new ArgumentNullException(nameof(o), "RPC argument is null");
            default: throw new NotSupportedException("ZPackage cannot write " + o.GetType());
        }
    }

    public object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(short)) return ReadShort();
        if (t == typeof(ushort)) return ReadUShort();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(sbyte)) return ReadSByte();
        if (t == typeof(char)) return ReadChar();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(Vector2i)) return ReadVector2i();
        if (t == typeof(Vector2s)) return ReadVector2s();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(HitData)) { var hit = new HitData(); var self = this; hit.Deserialize(ref self); return hit; }
        if (t.IsEnum) return Enum.ToObject(t, ReadInt());
        throw new NotSupportedException("ZPackage cannot read " + t);
    }
}
