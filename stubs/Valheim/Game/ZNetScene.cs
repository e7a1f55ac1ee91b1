// Stand-in for the game's ZNetScene: the registered network prefabs and ONE live object per ZDO. Each frame it
// creates the object for any ZDO that has none and whose prefab it knows (through ZNetView.m_initZDO, the same way
// src/ does it itself, so an object src spawns at once is never doubled); a destroyed ZDO loses its object.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();
    private readonly HashSet<ZDO> m_skip = new();
    private int m_skipPrefabCount = -1;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab) return prefab;
        foreach (GameObject p in m_prefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id));
    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null) { view.ResetZDO(); m_instances.Remove(zdo); ZDOMan.instance?.DestroyZDO(zdo); }
        if (go) UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView v) && ReferenceEquals(v, view)) m_instances.Remove(zdo); }
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.Remove(zdo, out ZNetView view) || !view) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }

    /// <summary>
    /// The game's ZNetScene creates and destroys objects only for ZDOs in the sectors around the
    /// player; this loop creates one for every registered ZDO in the world, however far away, and
    /// removes nothing for distance.
    /// </summary>
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        if (m_skipPrefabCount != m_prefabs.Count) { m_skip.Clear(); m_skipPrefabCount = m_prefabs.Count; }
        foreach (ZDO zdo in ZDOMan.instance.AllZDOs.ToList())
        {
            if (m_instances.ContainsKey(zdo) || m_skip.Contains(zdo) || !zdo.IsValid()) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab || !prefab.GetComponent<ZNetView>()) { m_skip.Add(zdo); continue; }
            ZNetView.m_useInitZDO = true; ZNetView.m_initZDO = zdo;
            try { UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            catch (Exception e) { Debug.LogError("ZNetScene could not create " + prefab.name + ": " + e); }
            finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
            if (!m_instances.ContainsKey(zdo)) m_skip.Add(zdo);
        }
    }
}
