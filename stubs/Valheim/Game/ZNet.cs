// Stand-in for the game's ZNet: the network session of a single-player world. This process is the server with
// one fixed UID; network time is simulated (a fixed world-time offset plus the frames' Time.time), never the clock.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private const long LocalUID = 1001L;
    private const double WorldStartSeconds = 2100.0;
    private float m_startTime;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private readonly List<ZNetPeer> m_peers = new();

    private void Awake() { instance = this; m_startTime = Time.time; m_zdoMan = new ZDOMan(); m_routedRpc = new ZRoutedRpc(); }
    private void OnDestroy()
    {
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }
    public static long GetUID() => LocalUID;
    public bool IsServer() => true;
    public double GetTimeSeconds() => WorldStartSeconds + (Time.time - m_startTime);
    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => null;
    public ZDOID LocalPlayerCharacterID
    {
        get { ZNetView view = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<ZNetView>() : null; return view && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None; }
    }
}

// Stand-in for the game's ZNetPeer: a connected remote player (none in single player).
public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}
