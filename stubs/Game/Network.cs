// Stand-in of the host game's network session (assembly_valheim), joined in one process: ZNet is
// a peer (server or client) with its connections and admin list, and a client ZNet connects to a
// server ZNet of the same process; ZNetPeer is one connection as one side sees it; ZRpc is its
// end, whose named RPCs take a ZPackage and run at once on the other end.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new();
    public readonly ZNet m_znet;
    public ZRpc? m_remote;

    public ZRpc(ZNet znet) { m_znet = znet; }

    public void Register(string name, Action<ZRpc, ZPackage> f) => m_functions[name] = f;

    /// <summary>Runs the other end's handler with a copy of the package; nothing once disconnected or when it has none.</summary>
    public void Invoke(string method, ZPackage package)
    {
        ZRpc? remote = m_remote;
        if (remote != null && remote.m_functions.TryGetValue(method, out Action<ZRpc, ZPackage>? f))
            f(remote, new ZPackage(package.GetArray()));
    }
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc;
    /// <summary>The other side is the server.</summary>
    public readonly bool m_server;
    /// <summary>The other side's id, as the admin list holds it.</summary>
    public readonly string m_hostName;

    public ZNetPeer(ZRpc rpc, bool server, string hostName)
    {
        m_rpc = rpc;
        m_server = server;
        m_hostName = hostName;
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected
    }

    public static ZNet? instance;

    public bool m_isServer;
    public string m_hostName = "";
    public readonly List<string> m_adminList = new();
    public ConnectionStatus m_connectionStatus;
    private readonly List<ZNetPeer> m_peers = new();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer? GetServerPeer() => m_peers.Find(p => p.m_server);
    public ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public bool ListContainsId(List<string> list, string id) => list.Contains(id);

    /// <summary>This client connects to a server of the same process: each side gets its peer, the server first.</summary>
    public void Connect(ZNet server)
    {
        ZRpc mine = new(this), theirs = new(server);
        mine.m_remote = theirs;
        theirs.m_remote = mine;
        ZNetPeer serverPeer = new(mine, true, server.m_hostName), clientPeer = new(theirs, false, m_hostName);
        m_peers.Add(serverPeer);
        server.m_peers.Add(clientPeer);
        m_connectionStatus = ConnectionStatus.Connected;
        server.OnNewConnection(clientPeer);
        OnNewConnection(serverPeer);
    }

    public void OnNewConnection(ZNetPeer peer) => peer.m_rpc.Register("Error", RPC_Error);

    public void RPC_Error(ZRpc rpc, ZPackage pkg) => m_connectionStatus = (ConnectionStatus)pkg.ReadInt();

    /// <summary>Closes the connection on both sides.</summary>
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        if (peer.m_server && m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        ZRpc? remote = peer.m_rpc.m_remote;
        peer.m_rpc.m_remote = null;
        if (remote == null) return;
        remote.m_remote = null;
        if (remote.m_znet.m_peers.Find(p => p.m_rpc == remote) is { } other) remote.m_znet.Disconnect(other);
    }
}
