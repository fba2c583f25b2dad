// Stand-in for the game's ZNet (not the real game code): the session. This machine is the server of a
// player-hosted world (m_isServer, not dedicated): Awake makes the session id, ZDOMan and ZRoutedRpc; Update runs
// the ZDO table each frame; OnDestroy ends the session. Peers are the other machines (none unless a test or the
// host adds one with StandInConnect); Disconnect drops one.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    static ZNet m_instance;
    public static ZNet instance => m_instance;

    // How this machine takes part; set before the world starts (stand-in: the defaults are a player host).
    public static bool m_isServer = true;
    public static bool m_isDedicated = false;

    [System.NonSerialized] ZDOMan m_zdoMan;
    [System.NonSerialized] ZRoutedRpc m_routedRpc;
    [System.NonSerialized] readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    [System.NonSerialized] readonly List<string> m_adminList = new List<string>();
    public Vector3 m_referencePosition = Vector3.zero;

    void Awake()
    {
        m_instance = this;
        long uid = 0L;
        var random = new System.Random();
        while (uid <= 0L) uid = (long)(random.NextDouble() * long.MaxValue);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_zdoMan = new ZDOMan(uid);
        m_routedRpc.SetUID(uid);
    }

    void Update() => m_zdoMan?.Update(Time.deltaTime);

    public void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_routedRpc?.Shutdown();
        m_zdoMan?.ShutDown();
        if (m_instance == this) m_instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_uid == uid) return peer;
        return null;
    }
    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer peer in m_peers) if (peer.m_server) return peer;
        return null;
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    // The local player's character, or none before the player spawns.
    public ZDOID LocalPlayerCharacterID
    {
        get
        {
            ZNetView view = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        }
    }

    // Where this machine's world is loaded around: its player, else the reference position.
    public Vector3 GetReferencePosition() =>
        Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;

    // The server's admin list (empty unless set).
    public List<string> GetAdminList() => m_adminList;
    public bool LocalPlayerIsAdminOrHost() =>
        IsServer() || m_adminList.Contains(UserInfo.GetLocalUser().UserId);

    // A console command for the server; this machine is the server, so it runs on its own console.
    public void RemoteCommand(string command)
    {
        if (IsServer()) Console.instance?.TryRunCommand(command);
    }

    // ---- stand-in only: another machine joining the session (a test's or the host's second player) ----
    public ZNetPeer StandInConnect(long uid, string playerName, Vector3 refPos)
    {
        var peer = new ZNetPeer { m_uid = uid, m_playerName = playerName, m_refPos = refPos, m_socket = new StandInSocket("StandIn_" + uid) };
        m_peers.Add(peer);
        return peer;
    }
}
