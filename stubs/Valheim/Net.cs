// Stand-in for Valheim's network layer: this one process is the server and owns every ZDO; RPCs run their handler at once.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same between runs, as the game's keys need.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // The game's own stable hash mixes the characters in two interleaved streams, so the
            // numbers here differ from the game's for the same text.
            int hash = 5381;
            foreach (char c in text)
            {
                hash = hash * 33 ^ c;
            }

            return hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
}

/// <summary>A networked object's data: its prefab, position and named values.</summary>
public sealed class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private Vector3 _position;

    public ZDOID m_uid;

    public int PrefabHash { get; internal set; }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public Vector3 GetPosition() => _position;

    public void SetPosition(Vector3 position) => _position = position;

    public int GetPrefab() => PrefabHash;

    private T Get<T>(int key, T defaultValue) => _values.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;

    public void Set(string name, ZDOID value) => _values[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => _values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => _values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => _values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => _values[name.GetStableHashCode()] = value;
    public void Set(int hash, float value) => _values[hash] = value;

    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
}

public sealed class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _nextId = 1;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.instance.GetUID(), _nextId++), PrefabHash = prefabHash };
        zdo.SetPosition(position);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => _objects.Remove(zdo.m_uid);

    /// <summary>Adds every ZDO of the prefab from index on; returns true once the whole list was walked.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = new List<ZDO>(_objects.Values);
        // Walks every ZDO in one call and always returns true; the game's version stops after a
        // batch and returns false until a later call with the same index finishes.
        for (; index < all.Count; index++)
        {
            if (all[index].PrefabHash == hash)
            {
                zdos.Add(all[index]);
            }
        }

        return true;
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();
    public bool m_ready = true;

    public bool IsReady() => m_ready;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public Vector3 m_referencePosition;

    /// <summary>The world's clock, which starts on the day the world starts and follows the frame clock.</summary>
    public DateTime m_startTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public float m_startFrameTime;

    private void Awake()
    {
        instance = this;
        m_startFrameTime = Time.time;
    }

    /// <summary>
    /// Always true here; in the game only the server or host answers true.
    /// </summary>
    public bool IsServer() => true;

    public long GetUID() => 1L;

    public DateTime GetTime() => m_startTime.AddSeconds(Time.time - m_startFrameTime);

    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>The local player's position, or the reference point when no player is there.</summary>
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
}

public sealed class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>Set while a placement ghost is made, so it gets no ZDO.</summary>
    public static bool m_forceDisableInit;

    private readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();
    private ZDO _zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }

        _zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance.AddInstance(_zdo, this);
    }

    private void OnDestroy()
    {
        if (_zdo != null)
        {
            ZNetScene.instance?.RemoveInstance(_zdo);
            ZDOMan.instance?.DestroyZDO(_zdo);
            _zdo = null;
        }
    }

    public bool IsValid() => _zdo != null && _zdo.IsValid();

    public bool IsOwner() => IsValid();

    public ZDO GetZDO() => _zdo;

    public void Register(string name, Action<long> handler) => _rpcs[name] = handler;

    public void Register<T>(string name, Action<long, T> handler) => _rpcs[name] = handler;

    public void Register<T, U>(string name, Action<long, T, U> handler) => _rpcs[name] = handler;

    /// <summary>To the owner, which is this process.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZNet.instance.GetUID(), method, parameters);

    /// <summary>
    /// target is ignored, and the handler gets this process's UID as sender; a name that was never
    /// registered does nothing.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (_rpcs.TryGetValue(method, out Delegate handler))
        {
            var args = new object[parameters.Length + 1];
            args[0] = ZNet.instance.GetUID();
            parameters.CopyTo(args, 1);
            handler.DynamicInvoke(args);
        }
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> _namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> _instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        _namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => _namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => _instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo) => _instances.Remove(zdo);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && _instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }

    /// <summary>Destroys a networked object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        // Only the GameObject is destroyed here. Its ZDO goes when the ZNetView's OnDestroy runs,
        // which Unity defers to the end of the frame. The game removes the ZDO at once.
        UnityEngine.Object.Destroy(go);
    }
}
