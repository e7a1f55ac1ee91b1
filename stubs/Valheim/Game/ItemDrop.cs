// Stand-in for the game's ItemDrop: an item lying in the world (a networked object whose ZDO holds stack, quality and
// custom data), its ItemData (one stack: shared data, stack, quality, grid slot, custom data, drop prefab) and
// DropItem, which spawns a networked drop. Using a drop picks it up.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        /// <summary>
        /// Only four types exist here, while the game has many more, such as weapons, armour and
        /// ammo, so Trophy does not carry the game's numeric value.
        /// </summary>
        public enum ItemType { None, Material, Consumable, Trophy }
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public ItemType m_itemType = ItemType.Material;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt("stack", 0) > 0) LoadFromZDO(m_itemData, zdo);
        else if (m_nview.IsOwner()) SaveToZDO(m_itemData, zdo);
        EnsureValid();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EnsureValid()
    {
        if (!m_itemData.m_dropPrefab && m_nview && m_nview.IsValid() && ZNetScene.instance) m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetPrefab());
        m_itemData.m_stack = Math.Max(1, m_itemData.m_stack);
        m_itemData.m_quality = Mathf.Clamp(m_itemData.m_quality, 1, Math.Max(1, m_itemData.m_shared.m_maxQuality));
    }

    /// <summary>
    /// The game also saves durability, variant and crafter, and writes custom data as a count plus
    /// one key and value per entry. This stub keeps stack, quality and custom data, with the custom
    /// data as a single JSON string.
    /// </summary>
    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set("stack", itemData.m_stack);
        zdo.Set("quality", itemData.m_quality);
        zdo.Set("customData", JsonSerializer.Serialize(itemData.m_customData));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", itemData.m_quality);
        string custom = zdo.GetString("customData", "");
        itemData.m_customData = custom.Length > 0 ? JsonSerializer.Deserialize<Dictionary<string, string>>(custom) : new Dictionary<string, string>();
    }

    public void Save() { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO()); }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab) return null;
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (!drop) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public string GetHoverText() => MessageHud.Localize(m_itemData.m_shared.m_name + " x" + m_itemData.m_stack + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick up");
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user || !m_nview || !m_nview.IsValid()) return false;
        if (!user.GetInventory().CanAddItem(m_itemData)) { (user as Player)?.Message(MessageHud.MessageType.Center, "Your inventory is full."); return true; }
        (user as Player)?.Message(MessageHud.MessageType.TopLeft, "Picked up " + m_itemData.m_stack + " " + m_itemData.m_shared.m_name);
        user.GetInventory().AddItem(m_itemData);
        m_nview.ClaimOwnership();
        m_nview.Destroy();
        return true;
    }
    public bool UseItem(Humanoid user, ItemData item) => false;
}

[Serializable]
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}
