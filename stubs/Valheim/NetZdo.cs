// Stand-in for Valheim's ZDO, ZDOID, ZDOVars and ZDOMan (game not available here): the world's key-value objects, kept in memory.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
}

// Values are kept by name hash; bools are ints, as in the game.
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private bool m_valid = true;
    private readonly Dictionary<int, object> m_values = new();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }
    public bool Persistent { get; set; }
    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;

    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out object v) && v is T t ? t : def;

    /// <summary>
    /// Setting a value here only stores it. Valheim's ZDO also raises its data revision so that the
    /// change reaches other peers.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_values[hash] = value ?? "";
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(int hash, ZDOID value) => m_values[hash] = value;
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public long GetLong(int hash, long def = 0L) => Get(hash, def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def ? 1 : 0) != 0;
    public string GetString(int hash, string def = "") => Get(hash, def);
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public int GetInt(string name, int def = 0) => GetInt(name.GetStableHashCode(), def);
    public float GetFloat(string name, float def = 0f) => GetFloat(name.GetStableHashCode(), def);
    public bool GetBool(string name, bool def = false) => GetBool(name.GetStableHashCode(), def);
    public string GetString(string name, string def = "") => GetString(name.GetStableHashCode(), def);
    public Vector3 GetVec3(string name, Vector3 def) => GetVec3(name.GetStableHashCode(), def);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static readonly long s_sessionID = new System.Random().NextInt64(1L, long.MaxValue);
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private uint m_nextUid = 1u;

    public ZDOMan() { instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Removes the ZDO; the live object showing it goes with it, as ZNetScene does in the game.
    public void DestroyZDO(ZDO zdo)
    {
        // The stub removes the ZDO at once, whoever owns it. Valheim's DestroyZDO acts only for
        // the owner and queues the ID to be sent and removed later.
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.Invalidate();
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    // The game walks sectors over several calls; here one call walks them all and returns true (done).
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = new List<ZDO>(m_objectsByID.Values);
        for (; index < all.Count; index++)
            if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return true;
    }
}
