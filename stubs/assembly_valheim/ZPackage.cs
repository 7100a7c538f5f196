// Stand-in for the game's ZPackage: a byte buffer that really writes and reads the values put into it.
using System.IO;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    internal ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_writer.Flush();
        m_stream.Position = 0L;
    }

    public void Write(int data)
    {
        m_writer.Write(data);
    }

    public void Write(float data)
    {
        m_writer.Write(data);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    internal void WriteLong(long data)
    {
        m_writer.Write(data);
    }

    internal void WriteUInt(uint data)
    {
        m_writer.Write(data);
    }

    internal void WriteBool(bool data)
    {
        m_writer.Write(data);
    }

    internal void WriteString(string data)
    {
        m_writer.Write(data ?? string.Empty);
    }

    internal void WriteQuaternion(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    internal void WriteBytes(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    internal void WritePackage(ZPackage pkg)
    {
        WriteBytes(pkg.GetArray());
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    internal long ReadLong()
    {
        return m_reader.ReadInt64();
    }

    internal uint ReadUInt()
    {
        return m_reader.ReadUInt32();
    }

    internal bool ReadBool()
    {
        return m_reader.ReadBoolean();
    }

    internal string ReadString()
    {
        return m_reader.ReadString();
    }

    internal Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    internal byte[] ReadBytes()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    internal ZPackage ReadPackage()
    {
        return new ZPackage(ReadBytes());
    }

    internal byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    internal void SetPos(int pos)
    {
        m_stream.Position = pos;
    }
}
