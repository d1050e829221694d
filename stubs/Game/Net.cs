// Stand-in of the host game's network objects (assembly_valheim): ZDOs (an object's shared
// values and owner), ZNetView (an object's link to its ZDO), ZDOMan (this peer's session id)
// and ZPackage (a byte package). ZNet and its peers are in Network.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class ZDO
{
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new();

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => m_values[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out object? v) && v is int i ? i : defaultValue;
}

public class ZDOMan
{
    private static long s_sessionID = 1L;

    public static long GetSessionID() => s_sessionID;

    public static ZDO CreateNewZDO() => new();
}

public class ZNetView : MonoBehaviour
{
    public ZDO? m_zdo;

    /// <summary>A new object gets its own ZDO, owned by this peer.</summary>
    public void Awake()
    {
        if (m_zdo != null) return;
        m_zdo = ZDOMan.CreateNewZDO();
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public bool IsValid() => m_zdo != null;
    public ZDO? GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

/// <summary>A byte package: values written in order and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);

    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;
}
