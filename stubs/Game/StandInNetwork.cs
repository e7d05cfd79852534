// Stand-in control surface for the game's network (not game API): other peers inside this process.
// A remote peer is the far end of a connection: what the game sends it arrives as ZPackage bytes and
// is recorded (and given to handlers registered on it); what it sends reaches the game as bytes
// through its ZRpc, as a real peer's packages would. Tests and the example host use it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StandInNetwork
{
    private static readonly int s_routedRpc = "RoutedRPC".GetStableHashCode();

    /// <summary>One package a remote peer received: a routed call (sender, target, method, parameters) or a plain ZRpc call.</summary>
    public sealed class Packet
    {
        public long Sender, Target;
        public ZDOID TargetZDO = ZDOID.None;
        public int MethodHash;
        public ZPackage Parameters;
        public bool Is(string method) => MethodHash == method.GetStableHashCode();
    }

    public sealed class RemotePeer : ISocket
    {
        public long Uid;
        public string PlayerName = "";
        public long PlayerID;
        public ZDOID CharacterID = ZDOID.None;
        public bool IsServer;
        public string HostName = "";
        /// <summary>The game's side of this connection.</summary>
        public ZNetPeer Peer;
        public readonly List<Packet> Received = new List<Packet>();
        private readonly Dictionary<int, Action<long, ZPackage>> _handlers = new Dictionary<int, Action<long, ZPackage>>();
        private int _msgId;

        /// <summary>Runs for each routed call of that name this peer receives (sender, parameters).</summary>
        public void Register(string method, Action<long, ZPackage> handler) => _handlers[method.GetStableHashCode()] = handler;
        public IEnumerable<Packet> ReceivedOf(string method) => Received.Where(p => p.Is(method));

        /// <summary>A routed call from this peer, as the game's ZRoutedRpc.InvokeRoutedRPC would send it.</summary>
        public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, method, parameters);
        public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string method, params object[] parameters)
        {
            var data = new ZRoutedRpc.RoutedRPCData { m_msgID = Uid + ++_msgId, m_senderPeerID = Uid, m_targetPeerID = targetPeerID, m_targetZDO = targetZDO, m_methodHash = method.GetStableHashCode() };
            ZRpc.Serialize(parameters, ref data.m_parameters);
            var pkg = new ZPackage();
            data.Serialize(pkg);
            SendToGame("RoutedRPC", pkg);
        }

        /// <summary>A plain ZRpc call from this peer to the game (e.g. "CharacterID").</summary>
        public void SendToGame(string method, params object[] parameters)
        {
            var pkg = new ZPackage();
            pkg.Write(method.GetStableHashCode());
            ZRpc.Serialize(parameters, ref pkg);
            Peer.m_rpc.HandlePackage(new ZPackage(pkg.GetArray()));
        }


        void ISocket.Send(ZPackage pkg)
        {
            var p = new ZPackage(pkg.GetArray());
            int hash = p.ReadInt();
            if (hash != s_routedRpc)
            {
                Received.Add(new Packet { Sender = ZNet.GetUID(), Target = Uid, MethodHash = hash, Parameters = new ZPackage(p.GetArray().Skip(4).ToArray()) });
                return;
            }
            var data = new ZRoutedRpc.RoutedRPCData();
            data.Deserialize(p.ReadPackage());
            Received.Add(new Packet { Sender = data.m_senderPeerID, Target = data.m_targetPeerID, TargetZDO = data.m_targetZDO, MethodHash = data.m_methodHash, Parameters = data.m_parameters });
            if (_handlers.TryGetValue(data.m_methodHash, out var handler)) handler(data.m_senderPeerID, new ZPackage(data.m_parameters.GetArray()));
        }

        string ISocket.GetHostName() => HostName;
    }

    /// <summary>The remote peers connected to the running ZNet.</summary>
    public static IEnumerable<RemotePeer> Peers => ZNet.instance == null ? Enumerable.Empty<RemotePeer>() : ZNet.instance.m_peers.Select(p => p.m_socket).OfType<RemotePeer>();

    /// <summary>The game is the server: a client joins, its player's character (prefab "Player") standing at a
    /// position, and sends its player id and character id as a joining client does.</summary>
    public static RemotePeer ConnectClient(long uid, string playerName, long playerID, Vector3 position, string hostName = null)
    {
        var remote = new RemotePeer { Uid = uid, PlayerName = playerName, PlayerID = playerID, HostName = hostName ?? "Steam_" + uid };
        remote.Peer = new ZNetPeer(remote, false) { m_uid = uid, m_playerName = playerName, m_refPos = position };
        ZNet.instance.OnNewConnection(remote.Peer);
        var zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1u), position, "Player".GetStableHashCode());
        zdo.Set(ZDOVars.s_playerID, playerID);
        zdo.Set(ZDOVars.s_playerName, playerName);
        remote.CharacterID = zdo.m_uid;
        remote.SendToGame("PlayerID", playerID);
        remote.SendToGame("CharacterID", zdo.m_uid);
        return remote;
    }

    /// <summary>The game is a client (ZNet.SetServer(false, ...)): it joins this in-process server.</summary>
    public static RemotePeer ConnectToServer(long uid, bool dedicated)
    {
        var remote = new RemotePeer { Uid = uid, IsServer = true, HostName = "Server_" + uid };
        remote.Peer = new ZNetPeer(remote, true) { m_uid = uid };
        ZNet.instance.m_serverIsDedicated = dedicated;
        ZNet.instance.OnNewConnection(remote.Peer);
        return remote;
    }

    /// <summary>The peer leaves: the connection closes and its character goes.</summary>
    public static void Disconnect(RemotePeer remote)
    {
        ZNet.instance?.Disconnect(remote.Peer);
        ZDOMan.instance?.HandleDestroyedZDO(remote.CharacterID);
    }
}
