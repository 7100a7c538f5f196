// Stand-in for the game's ZNet: the local server session, its peers and player list.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private static long s_uid;
    private static World s_world;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static World World => s_world;

    private void Awake()
    {
        instance = this;
        s_uid = GameHost.LocalPeerId;
        s_world = new World("Dedicated", 1337L);
        new WorldGenerator();
        new ZDOMan(s_uid);
        ZRoutedRpc.instance = new ZRoutedRpc(isServer: true);
        ZRoutedRpc.instance.SetUID(s_uid);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static long GetUID()
    {
        return s_uid;
    }

    // The network time in seconds; here the engine's game time, which moves as the host steps it.
    public double GetTimeSeconds()
    {
        return Time.time;
    }

    public bool IsServer()
    {
        return GameHost.ServerPeerId == 0 || GameHost.ServerPeerId == s_uid;
    }

    public bool IsAdmin(string hostName)
    {
        return GameHost.LocalIsAdmin && hostName == LocalHostName();
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid)
            {
                return peer;
            }
        }
        return null;
    }

    /// <summary>
    /// This stub returns a copy, so adding to or removing from the returned list leaves the peers
    /// unchanged; the game returns its own peer list itself.
    /// </summary>
    public List<ZNetPeer> GetPeers()
    {
        return new List<ZNetPeer>(m_peers);
    }

    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> list = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        if (local != null)
        {
            list.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_characterID = local.GetZDOID() });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID });
        }
        return list;
    }

    internal static string LocalHostName()
    {
        return HostNameOf(s_uid);
    }

    internal static string HostNameOf(long uid)
    {
        return "host-" + uid;
    }

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
    }

    public class PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }
}
