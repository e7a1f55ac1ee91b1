// Stand-in for the game's ZDOMan: keeps every ZDO by id and the portal ZDOs by sector. One process is the server,
// so force-send and request calls have nobody to talk to and do nothing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDOMan
{
    public static ZDOMan instance;
    private uint m_nextUid;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new();
    internal bool m_portalsDirty;

    public ZDOMan() { instance = this; }
    internal ICollection<ZDO> AllZDOs => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_nextUid), position);
        zdo.SetOwner(ZNet.GetUID());
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.SetPrefab(prefabHash);
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    /// <summary>
    /// This stub drops the ZDO, its portal entry and its live object at once, whoever owns it,
    /// while the game's ZDOMan only acts for the owner and removes the object later through its
    /// list of destroyed ids sent to peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_destroyed = true;
        RemovePortal(zdo);
        if (ZNetScene.instance) ZNetScene.instance.OnZDODestroyed(zdo);
    }
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }
    public void RequestZDO(ZDOID id) { }
    public void ZDOSectorInvalidated(ZDO zdo) { }
    public void SetDirtyPortals() => m_portalsDirty = true;
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals() => m_portalObjects;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ZDO> GetPortalList() => m_portalObjects.Values.SelectMany(list => list).ToList();

    internal void UpdatePortal(ZDO zdo)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        bool portal = Game.instance && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab());
        if (!portal) { RemovePortal(zdo); return; }
        if (m_portalObjects.Values.Any(list => list.Contains(zdo))) return;
        ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
        if (!m_portalObjects.TryGetValue(sector, out List<ZDO> inSector)) m_portalObjects[sector] = inSector = new List<ZDO>();
        inSector.Add(zdo);
        m_portalsDirty = true;
    }
    private void RemovePortal(ZDO zdo)
    {
        foreach (var pair in m_portalObjects.ToList())
            if (pair.Value.Remove(zdo)) { m_portalsDirty = true; if (pair.Value.Count == 0) m_portalObjects.Remove(pair.Key); }
    }
}
