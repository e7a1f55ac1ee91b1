// Stand-in for the game's Game manager: holds the portal prefab hashes and, every second (or on the frame after the
// portal set changed), pairs portals with equal tags through ZDOMan.GetPortalList(), writing each pair's
// ZDOExtraData.ConnectionType.Portal connection both ways and clearing connections that no longer hold.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public List<int> PortalPrefabHash = new();
    private float m_portalTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (string name in new[] { "portal_wood", "portal_stone" })
            if (!PortalPrefabHash.Contains(name.GetStableHashCode())) PortalPrefabHash.Add(name.GetStableHashCode());
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_portalTimer += Time.deltaTime;
        if (ZDOMan.instance == null || (m_portalTimer < 1f && !ZDOMan.instance.m_portalsDirty)) return;
        m_portalTimer = 0f;
        ZDOMan.instance.m_portalsDirty = false;
        ConnectPortals(ZDOMan.instance);
    }

    private static void ConnectPortals(ZDOMan man)
    {
        const ZDOExtraData.ConnectionType Portal = ZDOExtraData.ConnectionType.Portal;
        List<ZDO> portals = man.GetPortalList();
        foreach (ZDO p in portals)
        {
            ZDO target = man.GetZDO(p.GetConnectionZDOID(Portal));
            if (p.GetConnectionZDOID(Portal).IsNone()) continue;
            if (target == null || !portals.Contains(target) || target.GetString(ZDOVars.s_tag, "") != p.GetString(ZDOVars.s_tag, "")
                || target.GetConnectionZDOID(Portal) != p.m_uid) p.SetConnection(Portal, ZDOID.None);
        }
        foreach (ZDO p in portals)
        {
            if (!p.GetConnectionZDOID(Portal).IsNone()) continue;
            ZDO other = portals.Find(o => o != p && o.GetConnectionZDOID(Portal).IsNone() && o.GetString(ZDOVars.s_tag, "") == p.GetString(ZDOVars.s_tag, ""));
            if (other == null) continue;
            p.SetConnection(Portal, other.m_uid);
            other.SetConnection(Portal, p.m_uid);
        }
    }
}
