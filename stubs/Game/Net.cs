// Stand-in for the game's networking (global namespace): ZDO key/value objects, ZDOMan, ZNetView,
// ZNetScene, ZNet with its peers, ZRoutedRpc, ZRpc and ZPackage. Packages between this process's
// game and a remote peer cross as ZPackage bytes; the remote end is StandInNetwork. Not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public readonly partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static partial class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

public static partial class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1, SyncTransform = 2, Target = 3, Spawned = 4 }
}

/// <summary>A networked object's data: values per key (the stable hash of the key's name), owner, position.</summary>
public partial class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => !m_uid.IsNone();
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    /// <summary>
    /// Every Set in this stub only stores the value in the local dictionaries. In the game, a
    /// change also raises the ZDO's data revision, so the new value is sent to other peers. Here a
    /// value set on one peer never reaches another peer's copy of the ZDO.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) { Set(hashPair.Key, id.UserID); Set(hashPair.Value, (long)id.ID); }
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key), id = GetLong(hashPair.Value);
        return user == 0L || id == 0L ? ZDOID.None : new ZDOID(user, (uint)id);
    }
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type); else m_connections[type] = target;
    }

    public override string ToString() => m_uid.ToString();
}

/// <summary>Creates, finds and destroys the world's ZDOs; its session id is this process's peer id.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    public readonly long m_sessionID;
    public uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    /// <summary>
    /// The width argument is ignored in this stub. The game's ZDOMan uses it to size the grid of
    /// sectors that ZDOs are sorted into by position.
    /// </summary>
    public ZDOMan(int width)
    {
        instance = this;
        m_sessionID = s_sessionID = 1000000L + new System.Random().Next(1, int.MaxValue);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO(uid, position) { m_owner = uid.UserID, m_prefab = prefabHash };
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        // This stub only removes the ZDO and its instance on this peer. The game's DestroyZDO also
        // queues the id to be sent to the other peers so they destroy their copies. Here other
        // peers keep theirs.
        if (zdo == null || !zdo.IsOwner()) return;
        HandleDestroyedZDO(zdo.m_uid);
    }

    /// <summary>Removes a destroyed ZDO and its instance, whether this peer or another destroyed it.</summary>
    public void HandleDestroyedZDO(ZDOID uid)
    {
        var zdo = GetZDO(uid);
        if (zdo == null) return;
        ZNetScene.instance?.OnZDODestroyed(zdo);
        m_objectsByID.Remove(uid);
        zdo.m_uid = ZDOID.None;
    }

    public void SetDirtyPortals() => ConnectPortals();

    /// <summary>Links every portal (a ZDO with a tag) to another portal with the same tag.</summary>
    public void ConnectPortals()
    {
        var portals = m_objectsByID.Values.Where(z => z.m_strings.ContainsKey(ZDOVars.s_tag)).ToList();
        foreach (var p in portals)
        {
            var tag = p.GetString(ZDOVars.s_tag);
            var target = portals.FirstOrDefault(o => o != p && o.GetString(ZDOVars.s_tag) == tag);
            p.SetConnection(ZDOExtraData.ConnectionType.Portal, target?.m_uid ?? ZDOID.None);
        }
    }
}

/// <summary>Binary package: writes and reads values the way the game's network packages do.</summary>
public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public ZPackage(string base64String) : this(Convert.FromBase64String(base64String)) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
}

/// <summary>The connection to one peer: named remote calls whose arguments cross as a ZPackage.</summary>
public partial class ZRpc
{
    public ISocket m_socket;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public ZRpc(ISocket socket) { m_socket = socket; }

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Runs the registered function a received package names.</summary>
    public void HandlePackage(ZPackage pkg)
    {
        if (!m_functions.TryGetValue(pkg.ReadInt(), out var f)) return;
        var types = f.GetType().GetGenericArguments().Skip(1).ToArray();
        Call(f, new object[] { this }.Concat(Deserialize(types, pkg)).ToArray());
    }

    internal static void Call(Delegate f, object[] args)
    {
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException ?? ex).Throw(); }
    }

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (var p in parameters)
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case HitData v: v.Serialize(pkg); break;
                default: throw new ArgumentException("ZRpc can't send a " + p?.GetType().Name);
            }
    }

    public static object[] Deserialize(Type[] types, ZPackage pkg) => types.Select(object (t) =>
        t == typeof(int) ? pkg.ReadInt() : t == typeof(long) ? pkg.ReadLong()
        : t == typeof(float) ? pkg.ReadSingle() : t == typeof(bool) ? pkg.ReadBool()
        : t == typeof(string) ? pkg.ReadString() : t == typeof(byte[]) ? pkg.ReadByteArray() : t == typeof(ZPackage) ? pkg.ReadPackage()
        : t == typeof(Vector3) ? pkg.ReadVector3() : t == typeof(ZDOID) ? pkg.ReadZDOID()
        : t == typeof(HitData) ? HitData.Deserialize(pkg) : throw new ArgumentException("ZRpc can't read a " + t.Name)).ToArray();
}

public partial interface ISocket
{
    void Send(ZPackage pkg);
    string GetHostName();
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public long m_playerID;
    public bool m_server;
    public Vector3 m_refPos;
    public ISocket m_socket;
    public ZRpc m_rpc;
    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); m_server = server; }
    public bool IsReady() => m_uid != 0L;
}

public partial class SyncedList
{
    public readonly List<string> m_list = new List<string>();
    public void Add(string id) { if (!m_list.Contains(id)) m_list.Add(id); }
    public bool Contains(string id) => m_list.Contains(id);
}

public partial class World
{
    public string m_name;
    public World(string name) { m_name = name; }
}

/// <summary>The session: server or client (SetServer before the component's Awake), world, peers, admin list.</summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer = true;
    public static World m_world;
    /// <summary>On a client: whether the server it joined is dedicated (the server peer says so).</summary>
    public bool m_serverIsDedicated;
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public SyncedList m_adminList = new SyncedList();
    public ZDOID m_characterID = ZDOID.None;

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        m_isServer = server;
        m_world = world;
    }

    private void Awake()
    {
        instance = this;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_zdoMan = new ZDOMan(32);
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
    }

    private void OnDestroy()
    {
        foreach (var peer in m_peers.ToArray()) Disconnect(peer);
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => Application.isBatchMode;
    public bool IsCurrentServerDedicated() => IsServer() ? IsDedicated() : m_serverIsDedicated;
    public string GetWorldName() => m_world?.m_name ?? "";
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_peers.Find(p => p.m_server);
    public bool ListContainsId(SyncedList list, string id) => list.Contains(id);
    public bool PlayerIsAdmin(string userId) => ListContainsId(m_adminList, userId);
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    /// <summary>The players in the session: this process's player and each connected peer's.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = m_characterID });
        foreach (var p in m_peers)
            if (!p.m_server) list.Add(new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID });
        return list;
    }

    /// <summary>A peer joined: its connection gets the session's functions.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_routedRpc.AddPeer(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", m_routedRpc.RPC_RoutedRPC);
        peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        peer.m_rpc.Register<long>("PlayerID", RPC_PlayerID);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_routedRpc.RemovePeer(peer);
    }

    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        var peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    public void RPC_PlayerID(ZRpc rpc, long playerID)
    {
        var peer = GetPeer(rpc);
        if (peer != null) peer.m_playerID = playerID;
    }

    /// <summary>The local player's character; a client tells the server.</summary>
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        if (!IsServer()) GetServerPeer()?.m_rpc.Invoke("CharacterID", id);
    }

    public void SaveWorld(bool sync)
    {
        if (!IsServer()) return;
        // This stub only logs the object count and world name. The game's SaveWorld writes the
        // world's ZDOs to its save file.
        Debug.Log($"World saved ( {m_zdoMan.m_objectsByID.Count} objects, world '{GetWorldName()}' )");
    }
}

/// <summary>Routed calls: to one peer, to the server or to everybody, to a function or to an object's
/// ZNetView; local calls run at once, remote ones travel through the peers' connections.</summary>
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly bool m_server;
    public long m_id;
    public int m_rpcMsgID = 1;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server) { instance = this; m_server = server; }
    public void SetUID(long uid) => m_id = uid;
    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);
    public long GetServerPeerID() => m_server ? m_id : m_peers.Count > 0 ? m_peers[0].m_uid : 0L;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData { m_msgID = m_id + m_rpcMsgID++, m_senderPeerID = m_id, m_targetPeerID = targetPeerID, m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode() };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    private void RouteRPC(RoutedRPCData data)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (var peer in m_peers.ToArray())
        {
            if (!peer.IsReady() || (m_server && (data.m_targetPeerID != Everybody ? peer.m_uid != data.m_targetPeerID : peer.m_uid == data.m_senderPeerID))) continue;
            peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    /// <summary>A routed call arrived from a peer: run it here if it is for us, and pass it on if we are the server.</summary>
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out var f)) Invoke(f, data.m_senderPeerID, data.m_parameters);
            return;
        }
        var zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        var view = zdo != null ? ZNetScene.instance?.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(data);
    }

    internal static void Invoke(Delegate f, long sender, ZPackage parameters)
    {
        parameters.SetPos(0);
        var types = f.GetType().GetGenericArguments().Skip(1).ToArray();
        ZRpc.Call(f, new object[] { sender }.Concat(ZRpc.Deserialize(types, parameters)).ToArray());
    }

    public class RoutedRPCData
    {
        public long m_msgID, m_senderPeerID, m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO); pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }
        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID(); m_methodHash = pkg.ReadInt(); m_parameters = pkg.ReadPackage();
        }
    }
}

/// <summary>Puts a GameObject on the network: its ZDO (created, or the one it is loaded for) and its RPC functions.</summary>
public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    public ZDO m_zdo;
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_useInitZDO && m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.FindInstance(m_zdo) == this) ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public string GetPrefabName() => gameObject.name.Replace("(Clone)", "").Trim();
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Calls the object's function on its owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out var f)) ZRoutedRpc.Invoke(f, data.m_senderPeerID, data.m_parameters);
    }
}

/// <summary>The prefabs by name and hash, the instance of each loaded ZDO, and networked destroy. Each frame
/// the owned instances' places go into their ZDOs, and the ZDOs within the active area of the reference
/// position (and of each peer, on a server) are loaded and instances outside it unloaded, as the game does.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public int m_activeArea = 2;

    private void Awake() => instance = this;

    /// <summary>Leaving the world: every loaded networked object goes with the scene.</summary>
    private void OnDestroy()
    {
        foreach (var view in m_instances.Values.ToArray())
            if (view) { view.ResetZDO(); DestroyImmediate(view.gameObject); }
        m_instances.Clear();
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab) return prefab;
        prefab = m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);
        if (prefab) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view : null;
    public GameObject FindInstance(ZDOID id) { var zdo = ZDOMan.instance?.GetZDO(id); var v = FindInstance(zdo); return v ? v.gameObject : null; }
    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    /// <summary>Instantiates the ZDO's prefab for it.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null) return null;
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
    }

    /// <summary>Destroys a networked object: its ZDO, if this peer owns it, and its GameObject.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            var zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out var view))
        {
            m_instances.Remove(zdo);
            if (view) { view.ResetZDO(); UnityEngine.Object.Destroy(view.gameObject); }
        }
    }

    public bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        int Zone(float v) => Mathf.FloorToInt((v + 32f) / 64f);
        return Mathf.Abs(Zone(point.x) - Zone(refPoint.x)) <= m_activeArea && Mathf.Abs(Zone(point.z) - Zone(refPoint.z)) <= m_activeArea;
    }

    private void Update()
    {
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        var refs = new List<Vector3> { ZNet.instance.GetReferencePosition() };
        if (ZNet.instance.IsServer()) refs.AddRange(ZNet.instance.m_peers.Select(p => p.m_refPos));
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values.ToArray())
        {
            var loaded = FindInstance(zdo);
            // Every owned, loaded instance's position and rotation are copied into its ZDO here,
            // each frame. In the game, this is done only by objects that carry a ZSyncTransform.
            if (loaded != null && zdo.IsOwner()) { zdo.SetPosition(loaded.transform.position); zdo.SetRotation(loaded.transform.rotation); }
            bool near = refs.Any(r => InActiveArea(zdo.GetPosition(), r));
            var view = loaded;
            // Every ZDO that comes into range is instantiated in the same frame. The game spreads
            // creation over several frames with a per-frame limit.
            if (near && view == null) CreateObject(zdo);
            else if (!near && view != null && view.gameObject != (Player.m_localPlayer ? Player.m_localPlayer.gameObject : null))
            {
                m_instances.Remove(zdo);
                view.ResetZDO();
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }
}
