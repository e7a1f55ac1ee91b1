// Stand-in for the game's ZDO (networked object data): prefab, position, rotation, owner and typed values by
// hashed key, each kind in its own table as the game keeps them (bools are stored as ints), plus connections.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; private set; }
    internal bool m_destroyed;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal readonly Dictionary<int, float> m_floats = new();
    internal readonly Dictionary<int, int> m_ints = new();
    internal readonly Dictionary<int, long> m_longs = new();
    internal readonly Dictionary<int, string> m_strings = new();
    internal readonly Dictionary<int, Vector3> m_vec3s = new();
    internal readonly Dictionary<int, Quaternion> m_quats = new();
    internal readonly Dictionary<int, byte[]> m_bytes = new();
    internal readonly Dictionary<int, ZDOID> m_zdoids = new();
    internal readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }
    public bool IsValid() => !m_destroyed;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) { m_zdoids[name.GetStableHashCode()] = value; DataRevision++; }
    public void Set(int hash, float value) { m_floats[hash] = value; DataRevision++; }
    public void Set(int hash, int value) { m_ints[hash] = value; DataRevision++; }
    public void Set(int hash, int value, bool okForNotOwner) => Set(hash, value);
    public void Set(int hash, long value) { m_longs[hash] = value; DataRevision++; }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; DataRevision++; }
    public void Set(int hash, Vector3 value) { m_vec3s[hash] = value; DataRevision++; }
    public void Set(int hash, byte[] value) { m_bytes[hash] = value; DataRevision++; }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => m_zdoids.TryGetValue(name.GetStableHashCode(), out ZDOID v) ? v : ZDOID.None;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3s.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type); else m_connections[type] = target;
        DataRevision++;
    }
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID v) ? v : ZDOID.None;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; ZDOMan.instance?.UpdatePortal(this); }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position != pos) InternalSetPosition(pos); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalSetPosition(Vector3 pos) { m_position = pos; DataRevision++; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; DataRevision++; }
    public ZoneSystem.SectorIndex GetSectorIndex() => ZoneSystem.GetSectorIndex(m_position);
    public long GetOwner() => m_owner;
    /// <summary>
    /// Ownership changes here bump no revision count, while the game's ZDO keeps a separate owner
    /// revision that it raises whenever the owner changes.
    /// </summary>
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public bool HasOwner() => m_owner != 0L;
    public void SetType(ObjectType type) => Type = type;
    public void SetDistant(bool distant) => Distant = distant;
}

// Stand-in for the game's ZDOExtraData: read access to all values of one ZDO at once, and the connection kinds.
public static partial class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }
    public static void GetData(ZDOID id, out Dictionary<int, float> floats, out Dictionary<int, Vector3> vecs, out Dictionary<int, Quaternion> quats,
        out Dictionary<int, int> ints, out Dictionary<int, long> longs, out Dictionary<int, string> strings, out Dictionary<int, byte[]> bytes,
        out Dictionary<ConnectionType, ZDOID> connections)
    {
        ZDO z = ZDOMan.instance?.GetZDO(id) ?? new ZDO(id, Vector3.zero);
        floats = new(z.m_floats); vecs = new(z.m_vec3s); quats = new(z.m_quats); ints = new(z.m_ints);
        longs = new(z.m_longs); strings = new(z.m_strings); bytes = new(z.m_bytes); connections = new(z.m_connections);
    }
}
