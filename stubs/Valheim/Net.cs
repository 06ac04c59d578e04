// Stand-in for Valheim's networking (not the real game): ZNet, ZRoutedRpc, ZPackage, ZDO/ZDOMan, ZNetView,
// ZNetScene, zones. One machine: routed calls are delivered to the handlers registered here.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

// Harmony patch targets are marked NoInlining so that an inlined copy never bypasses a patch.

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;

    public ZNetPeer(long uid, string playerName)
    {
        m_uid = uid;
        m_playerName = playerName;
    }
}

/// <summary>The session. Offline (single player, the server) unless the host adds a peer.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    public string m_worldName = "World";                    // host: the world's name
    public bool m_isServer = true;                          // host: false makes this machine a client
    public long m_uid = 1L;                                 // host: this machine's session id
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>(); // host: add one peer to go online

    public static bool IsSinglePlayer => instance == null || instance.m_peers.Count == 0;

    public static long GetUID() => instance != null ? instance.m_uid : 0L;

    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    private void OnApplicationQuit() => Shutdown();

    public string GetWorldName() => m_worldName;

    public bool IsServer() => m_isServer;

    public int GetPeerConnections() => m_peers.Count;

    /// <summary>Writes the world's state: every container packs its inventory into its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        foreach (Container c in FindObjectsByType<Container>(FindObjectsSortMode.None)) c.Save();
    }

    /// <summary>Leaving the world saves it.</summary>
    public void Shutdown() => SaveWorld(true);
}

/// <summary>The game session object; Logout leaves the world (and saves it).</summary>
public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        ZNet.instance?.Shutdown();
    }
}

/// <summary>Named calls: delivered at once to the handler registered under the name on this machine.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance { get; set; }

    private readonly Dictionary<string, System.Action<long, object[]>> m_functions =
        new Dictionary<string, System.Action<long, object[]>>();

    public ZRoutedRpc() => instance = this;

    public void Register(string name, System.Action<long> f) => m_functions[name] = (sender, args) => f(sender);

    public void Register<T>(string name, System.Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    /// <summary>Calls for everybody or for this machine run here, each ZPackage argument as a fresh copy.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;
        if (!m_functions.TryGetValue(methodName, out var f)) return;
        var args = new object[parameters.Length];
        for (int i = 0; i < args.Length; i++)
            args[i] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        f(ZNet.GetUID(), args);
    }
}

/// <summary>A binary package: written in order, read back in the same order from the start.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object obj) => obj is ZDOID o && o == this;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A networked object's record: its id, prefab hash, position and saved data.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    private int m_prefab;
    private bool m_valid = true;
    private readonly Dictionary<string, byte[]> m_byteArrays = new Dictionary<string, byte[]>();

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public int GetPrefab() => m_prefab;
    public bool IsValid() => m_valid;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public void Set(string name, byte[] data) => m_byteArrays[name] = data;
    public byte[] GetByteArray(string name) => m_byteArrays.TryGetValue(name, out byte[] d) ? d : null;

    internal void Invalidate() => m_valid = false;
}

/// <summary>Every ZDO of the world, by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; set; }

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    public ZDOMan() => instance = this;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_nextUid), position, prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Removes the ZDO; ZNetScene then removes its instance, if one is loaded.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }

    /// <summary>The ZDOs within simDistance.m_area zones of sector; those within m_distantArea go to the second list.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance simDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s z = zdo.GetSector();
            int d = System.Math.Max(System.Math.Abs(z.x - sector.x), System.Math.Abs(z.y - sector.y));
            if (d <= simDistance.m_area) sectorObjects.Add(zdo);
            else if (d <= simDistance.m_distantArea) distantSectorObjects?.Add(zdo);
        }
    }
}

/// <summary>Makes its object a networked one: Awake creates its ZDO (prefab hash of the name without "(Clone)").</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject.name).GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void Update()
    {
        if (m_zdo != null) m_zdo.m_position = transform.position;
    }

    private void OnDestroy() => ZNetScene.instance?.RemoveInstance(m_zdo);

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    /// <summary>Destroys the ZDO and the object.</summary>
    public void Destroy()
    {
        if (m_zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        Object.Destroy(gameObject);
    }

    internal static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

/// <summary>The networked prefabs (the host fills m_prefabs) and the loaded instance of each ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>(); // host: every networked prefab, items included

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Instances whose ZDO was destroyed leave the scene.</summary>
    private void LateUpdate()
    {
        var gone = new List<ZDO>();
        foreach (var pair in m_instances)
        {
            if (pair.Key.IsValid()) continue;
            gone.Add(pair.Key);
            if (pair.Value) Destroy(pair.Value.gameObject);
        }
        foreach (ZDO zdo in gone) m_instances.Remove(zdo);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo)
    {
        if (zdo != null) m_instances.Remove(zdo);
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p && p.name == name);

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p && p.name.GetStableHashCode() == hash);

    public List<string> GetPrefabNames() => m_prefabs.ConvertAll(p => p.name);

    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView v) && v ? v.gameObject : null;
}

/// <summary>The world's 64 m zones, zone (0,0) centred on the origin.</summary>
public static class ZoneSystem
{
    public const float ZoneSize = 64f;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => $"({x}, {y})";
}

public struct Vector2s
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public override string ToString() => $"({x}, {y})";
}

/// <summary>How many zones around a sector count (area), and how many more as distant (distantArea).</summary>
public class SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (32-bit FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261u;
            foreach (char c in str)
            {
                h = (h ^ (c & 0xFFu)) * 16777619u;
                h = (h ^ (uint)(c >> 8)) * 16777619u;
            }
            return (int)h;
        }
    }
}
