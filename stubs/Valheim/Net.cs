// Stand-in for the game's assembly_valheim: the network layer of a one-process game (ZDOs, views, scene, RPCs, clock) and Utils.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    // The same number on every machine and in every session (string.GetHashCode is randomised per process).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h = 5381;
            foreach (char c in str) h = (h * 33) ^ c;
            return h;
        }
    }
}

public static class Utils
{
    static string s_saveDataPath;

    // "Boar(Clone)" and "Boar (1)" are both instances of the prefab "Boar".
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return (cut < 0 ? name : name.Substring(0, cut)).TrimEnd();
    }
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
    public static string GetSaveDataPath(FileHelpers.FileSource source) => s_saveDataPath ?? Path.Combine(Directory.GetCurrentDirectory(), "save");
    public static Camera GetMainCamera() => Camera.main;
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => Mathf.Sqrt((v1.x - v0.x) * (v1.x - v0.x) + (v1.z - v0.z) * (v1.z - v0.z));
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

// The keys of the values the game keeps on ZDOs.
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_haveSaddle = "HaveSaddle".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_pvp = "pvp".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
}

// One networked object's data: where it is, who owns it, and its typed values by key.
public class ZDO
{
    public enum ObjectType { Default }
    public ZDOID m_uid;
    public int m_prefab;
    internal bool m_destroyed;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => !m_destroyed;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_strings[hash] = value ?? "";
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID id) => m_zdoids[name.GetStableHashCode()] = id;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => m_zdoids.TryGetValue(name.GetStableHashCode(), out var v) ? v : ZDOID.None;
}

// Every ZDO of the world, by id. Made by ZNet when a world loads.
public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly List<ZDO> m_objects = new List<ZDO>();
    uint m_nextUid = 1;

    public ZDOMan()
    {
        instance = this;
        s_sessionID = new System.Random().NextInt64(1, int.MaxValue);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position) { m_prefab = prefabHash };
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        m_objects.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    // Adds the next batch of ZDOs of that prefab; true once the whole world was looked through.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode(), end = Math.Min(m_objects.Count, index + 512);
        for (; index < end; index++) if (m_objects[index].m_prefab == hash) zdos.Add(m_objects[index]);
        return index >= m_objects.Count;
    }

    // Everyone who has the object loaded gets its state now: here that is its own instance.
    public void ForceSendZDO(ZDOID id)
    {
        var zdo = GetZDO(id);
        var view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null && view.GetComponent<ZSyncTransform>() is ZSyncTransform sync) sync.SyncNow();
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed) return;
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
        m_objects.Remove(zdo);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public bool m_server;
}

// The world's network: this process is the server and the only client; the clock advances with the physics steps.
public class ZNet : MonoBehaviour
{
    // A world opens on its tenth day, so spawn times set days back still lie on the clock.
    public const double StartTime = 10 * 1800.0;
    public static ZNet instance;
    public static World m_world;
    static bool s_isServer = true;
    static string s_serverHost = "";
    public double m_netTime = StartTime;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    void FixedUpdate() => m_netTime += Time.fixedDeltaTime;

    void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    // Only whether this process is the server, and its world, count here: there is no network to open, list or protect.
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        s_isServer = server;
        m_world = world;
    }
    public static void ResetServerHost() => s_serverHost = "";

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public bool IsServer() => s_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => s_isServer ? null : m_peers.Find(p => p.m_server);

    // The character ZDO of every player in the world: ours and the peers'.
    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        foreach (var p in Player.GetAllPlayers()) if (p.m_nview != null && p.m_nview.GetZDO() != null) list.Add(p.m_nview.GetZDO());
        foreach (var peer in m_peers) if (ZDOMan.instance.GetZDO(peer.m_characterID) is ZDO z && !list.Contains(z)) list.Add(z);
        return list;
    }
}

// Calls by name to a peer, to everybody (0) or to an object's owner. The only peer here is this process.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, Arg<T>(a, 0));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2));

    public long GetServerPeerID() => ZNet.instance == null || ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        // A peer that is not this process is nobody here: the call is lost, as it is to a player who left.
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID()) return;
        long sender = ZDOMan.GetSessionID();
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) f(sender, parameters);
            return;
        }
        var zdo = ZDOMan.instance?.GetZDO(targetZDO);
        var view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(sender, methodName, parameters);
    }

    // An argument as the handler's type; a package is read from its start, as a sent copy would be.
    internal static T Arg<T>(object[] args, int i)
    {
        object v = args != null && i < args.Length ? args[i] : null;
        if (v is ZPackage pkg) v = new ZPackage(pkg.GetArray());
        if (v == null || v is T) return (T)v;
        return (T)Convert.ChangeType(v, typeof(T));
    }
}

// Values written in order and read back in the same order.
public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    void End() => m_stream.Position = m_stream.Length;

    public void Write(int data) { End(); m_writer.Write(data); }
    public void Write(long data) { End(); m_writer.Write(data); }
    public void Write(float data) { End(); m_writer.Write(data); }
    public void Write(string data) { End(); m_writer.Write(data ?? ""); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }
    public void Write(ZDOID id) { Write(id.UserID); End(); m_writer.Write(id.ID); }

    // Reading goes on where the last read stopped.
    long m_read;
    T Read<T>(Func<T> read) { m_stream.Position = m_read; var v = read(); m_read = m_stream.Position; return v; }
    public int ReadInt() => Read(m_reader.ReadInt32);
    public long ReadLong() => Read(m_reader.ReadInt64);
    public float ReadSingle() => Read(m_reader.ReadSingle);
    public string ReadString() => Read(m_reader.ReadString);
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), Read(m_reader.ReadUInt32));
}

// A networked object's link to its ZDO. Instantiated in a running world it makes and registers its ZDO, owned by us.
public class ZNetView : MonoBehaviour
{
    // Set while the game makes an object that must stay local (a placement ghost): its views get no ZDO.
    public static bool m_forceDisableInit;
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    [NonSerialized] public ZDO m_zdo;
    readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null || ZNetScene.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, ZRoutedRpc.Arg<T>(a, 0));

    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid() && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(sender, parameters);
    }
}

// The prefabs by name, and the loaded instance of each ZDO.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    // Drops the instances whose ZDO was destroyed elsewhere.
    void Update()
    {
        foreach (var pair in m_instances.ToArray())
            if (pair.Key.m_destroyed || pair.Value == null)
            {
                m_instances.Remove(pair.Key);
                if (pair.Value != null) Object.Destroy(pair.Value.gameObject);
            }
    }

    // By the name's hash; a prefab added to m_prefabs later is found by its name and remembered.
    public GameObject GetPrefab(string name)
    {
        int hash = name.GetStableHashCode();
        if (m_namedPrefabs.TryGetValue(hash, out var found) && found != null) return found;
        found = m_prefabs.FirstOrDefault(p => p != null && p.name == name);
        if (found != null) m_namedPrefabs[hash] = found;
        return found;
    }

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        var view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;

    // Removes the object from the world: its ZDO goes with it.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null)
        {
            m_instances.Remove(view.m_zdo);
            ZDOMan.instance?.DestroyZDO(view.m_zdo);
        }
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out var v) && v == view) m_instances.Remove(zdo); }
}

// The owner writes the object's place to its ZDO; another's object follows its ZDO. A ZDO moved by someone else is
// followed by the owner's instance too.
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncScale, m_syncBodyVelocity, m_characterParentSync;
    ZNetView m_nview;
    Rigidbody m_body;
    Vector3 m_written;
    Quaternion m_writtenRot;
    bool m_wrote;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) SyncNow();
        else ClientSync(Time.deltaTime);
    }

    // Draws another's object toward where its ZDO says it is.
    public void ClientSync(float dt)
    {
        var zdo = m_nview.GetZDO();
        float k = 1f - Mathf.Exp(-dt * 12f);
        if (m_syncPosition) transform.position = Vector3.Lerp(transform.position, zdo.GetPosition(), k);
        if (m_syncRotation) transform.rotation = Quaternion.Slerp(transform.rotation, zdo.GetRotation(), k);
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = Vector3.zero;
        m_written = zdo.GetPosition();
        m_writtenRot = zdo.GetRotation();
        m_wrote = true;
    }

    internal void SyncNow()
    {
        var zdo = m_nview.GetZDO();
        if (zdo == null) return;
        if (m_wrote && (zdo.GetPosition() != m_written || zdo.GetRotation() != m_writtenRot))
        {
            transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
            if (m_body != null) { m_body.position = zdo.GetPosition(); m_body.rotation = zdo.GetRotation(); m_body.linearVelocity = Vector3.zero; }
        }
        else
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
        }
        m_written = zdo.GetPosition();
        m_writtenRot = zdo.GetRotation();
        m_wrote = true;
    }
}

// The owner's animator parameters; bools are kept on the ZDO (at 438569 + the name's hash) for other clients.
public class ZSyncAnimation : MonoBehaviour
{
    ZNetView m_nview;
    Animator m_animator;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }

    public void SetBool(string name, bool value)
    {
        if (m_animator != null) m_animator.SetBool(name, value);
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(438569 + Animator.StringToHash(name), value ? 1 : 0);
    }
}
