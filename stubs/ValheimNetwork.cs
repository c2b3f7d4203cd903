// Stand-in for Valheim's world data and network (ZDO, ZDOMan, ZNet, ZNetScene, ZNetView, ZPackage).
// Not the game's code: one process is the whole world, and nothing is sent over a network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => $"{UserID}:{ID}";
}

/// <summary>A saved object: its prefab, position, owner and typed values side by side under one key.</summary>
public sealed class ZDO
{
    private readonly Dictionary<(string, Type), object> values = new Dictionary<(string, Type), object>();
    private readonly int prefab;
    private readonly Vector3 position;
    private long owner;

    public ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        this.prefab = prefab;
        this.position = position;
    }

    public ZDOID m_uid;

    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;

    public void Set(string key, object value) => values[(key, value.GetType())] = value;
    public string GetString(string key, string defaultValue) => Get(key, defaultValue);
    public float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue) => Get(key, defaultValue);
    public long GetLong(string key, long defaultValue) => Get(key, defaultValue);
    public byte[] GetByteArray(string key, byte[] defaultValue) => Get(key, defaultValue);

    internal T Get<T>(string key, T defaultValue) => values.TryGetValue((key, typeof(T)), out object value) ? (T)value : defaultValue;

    public void SetOwner(long uid) => owner = uid;
    public long GetOwner() => owner;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
}

public static class ZDOVars
{
    public const string s_startTime = "startTime";
    public const string s_fuel = "fuel";
    public const string s_inUse = "inUse";
    public const string s_items = "items";
    public const string s_cheatedQueued = "cheatedQueued";
    public const string s_spawnAmount = "spawnAmount";
    public const string s_spawnOre = "spawnOre";
    public const string s_queued = "queued";
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static long sessionID;
    // Every ZDO, loaded or not. The plugin reads this field by reflection.
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        instance = this;
        ZDOMan.sessionID = sessionID;
    }

    public static long GetSessionID() => sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(sessionID, (uint)m_objectsByID.Count + 1), prefab, position);
        zdo.SetOwner(sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    // Marks the sector for sending to peers; with no network there is nobody to send to.
    public void SetDirtySector(ZDO zdo)
    {
    }
}

public sealed class ZNet
{
    public static ZNet instance;
    private readonly bool isServer;

    public ZNet(bool isServer)
    {
        instance = this;
        this.isServer = isServer;
    }

    public struct PlayerInfo
    {
        public string m_name;
        public Vector3 m_position;
        public ZDOID m_characterID;
    }

    /// <summary>The connected players; the host adds and removes them.</summary>
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    public bool IsServer() => isServer;
    public int GetNrOfPlayers() => m_players.Count;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public DateTime GetTime() => new DateTime(2026, 1, 1).AddSeconds(Time.time);
}

public sealed class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    public ZNetScene() => instance = this;

    /// <summary>The registered prefabs; the game content adds them.</summary>
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(prefab => GetPrefabHash(prefab) == hash);

    // A stable hash of the prefab's name, the same in every session.
    public int GetPrefabHash(GameObject prefab) => prefab.name.Aggregate(5381, (hash, c) => unchecked(hash * 33 + c));

    public bool HaveInstance(ZDO zdo) => instances.ContainsKey(zdo);

    public GameObject FindInstance(ZDOID id) => instances.FirstOrDefault(pair => pair.Key.m_uid == id).Value?.gameObject;

    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => instances.Remove(zdo);
}

public sealed class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    private ZDO m_zdo;

    // A placed object creates its ZDO and becomes that ZDO's instance.
    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.instance.GetPrefabHash(gameObject));
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    // The area unloads: the instance is forgotten and the ZDO stays.
    private void OnDestroy() => ZNetScene.instance.RemoveInstance(m_zdo);

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());
    public bool IsOwner() => m_zdo.IsOwner();

    /// <summary>Calls the method on this object's components, with the sender id first.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        object[] arguments = new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray();
        foreach (Component component in gameObject.Components)
        {
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, arguments);
        }
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>())
    {
    }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public int ReadInt() => reader.ReadInt32();
    public string ReadString() => reader.ReadString();
    public byte[] GetArray() => stream.ToArray();
}
