// Stand-in for Valheim's game classes (assembly_valheim): network session, peers, in-process RPC ends, packages,
// world objects (ZDO) by sector, the prefab scene and the stable string hash.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// The hash formula here is not the one Valheim's own GetStableHashCode uses, so the same text
    /// gives a different number than in the game; only hashes made inside this stub agree with each
    /// other.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = unchecked((hash ^ c) * 16777619);
        return unchecked((int)hash);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p && p.name.GetStableHashCode() == hash);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true, m_isDedicated;
    public long m_worldUID = 1;
    public List<ZNetPeer> m_peers = new();
    void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public ZDOID m_characterID;
    public bool IsReady() => m_rpc != null && m_rpc.m_other != null;
}

public class ZRpc
{
    internal ZRpc m_other;
    readonly Dictionary<int, Delegate> m_functions = new();
    public static void Connect(ZRpc a, ZRpc b) { a.m_other = b; b.m_other = a; }
    public void Register<T>(string name, Action<ZRpc, T> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    /// <summary>
    /// Runs the other end's handler at once, inside this call, and copies only ZPackage arguments.
    /// The game's ZRpc instead serializes the arguments and delivers them on a later network
    /// update.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (m_other == null || !m_other.m_functions.TryGetValue(method.GetStableHashCode(), out var handler)) return;
        var args = new object[] { m_other }.Concat(parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p)).ToArray();
        try { handler.DynamicInvoke(args); } catch (Exception error) { Debug.LogError("RPC " + method + ": " + (error.InnerException ?? error)); }
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream = new();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(byte[] value) { m_writer.Write(value.Length); m_writer.Write(value); }
    public void Write(Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => ReadByteArray(ReadInt());
    public byte[] ReadByteArray(int count) { var bytes = m_reader.ReadBytes(count); return bytes.Length == count ? bytes : throw new EndOfStreamException(); }
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int position) => m_stream.Position = position;
    public byte[] GetArray() => m_stream.ToArray();
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public long m_owner;
    public Dictionary<int, float> m_floats = new();
    public bool IsValid() => m_uid != ZDOID.None;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public float GetFloat(string name, float defaultValue = 0) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0) => m_floats.TryGetValue(hash, out var value) ? value : defaultValue;
    public void Set(string name, float value) => m_floats[name.GetStableHashCode()] = value;
}

public class ZDOMan
{
    const int Width = 32, Zone = 64;
    public static ZDOMan instance;
    readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];
    readonly long m_sessionID;
    uint m_nextUid;
    public ZDOMan(long sessionID = 1) { m_sessionID = sessionID; instance = this; }
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++m_nextUid), m_prefab = prefabHash, m_position = position, m_owner = m_sessionID };
        (m_objectsBySector[Sector(position)] ??= new List<ZDO>()).Add(zdo);
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id == ZDOID.None ? null : m_objectsBySector.Where(s => s != null).SelectMany(s => s).FirstOrDefault(z => z.m_uid == id);
    public void DestroyZDO(ZDO zdo) { foreach (var sector in m_objectsBySector) sector?.Remove(zdo); zdo.m_uid = ZDOID.None; }
    static int Sector(Vector3 p) => Cell(p.z) * Width + Cell(p.x);
    static int Cell(float v) => Math.Clamp((int)Math.Floor(v / Zone) + Width / 2, 0, Width - 1);
}
