// Stand-in for the game's ZNetPeer (not the real game code): another machine in the session, its id, its
// player's character and name, the point its world is loaded around, and its connection.
using UnityEngine;

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public bool m_server;
    public ISocket m_socket;

    public bool IsReady() => m_uid != 0L;
    public Vector3 GetRefPos() => m_refPos;
}

// Stand-in for the game's ISocket: a peer's connection, of which only its host name (the platform user id) is read.
public partial interface ISocket
{
    string GetHostName();
}

// ---- stand-in only: the connection of a peer that ZNet.StandInConnect adds ----
public class StandInSocket : ISocket
{
    readonly string m_hostName;
    public StandInSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;
}
