// Stand-in for the game's ObjectDB (the item prefab and status effect registry, found by name hash), StatusEffect
// (name and icon) and EffectList (a list of effect prefabs that Create instantiates at a point).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private void Awake() { instance = this; UpdateRegisters(); }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }
    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item) return item;
        item = m_items.Find(i => i && i.name.GetStableHashCode() == hash);
        if (item) m_itemByHash[hash] = item;
        return item;
    }
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s && s.NameHash() == nameHash);
}

public class StatusEffect : UnityEngine.Object
{
    public Sprite m_icon;
    public int NameHash() => name.GetStableHashCode();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>
    /// Here variant and parent are ignored, and every effect is parented and scaled. In the game,
    /// each EffectData carries its own variant, attach and scale flags that decide this.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parent = default)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs ?? new EffectData[0])
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}
