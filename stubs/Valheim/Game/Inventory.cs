// Stand-in for the game's Inventory: a width x height grid of item stacks (the player's is 8 x 4, its first row is the
// hotbar); adding stacks onto matching stacks before taking empty slots, removing, counting, and saving to / loading
// from a text form kept in a ZDO by Container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;

public class Inventory
{
    public int m_width, m_height;
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// This stub drops the name and background sprite, while the game keeps both on the inventory.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public void Changed() => m_onChanged?.Invoke();

    private static int Max(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);
    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality
        && a.m_customData.Count == b.m_customData.Count && a.m_customData.All(p => b.m_customData.TryGetValue(p.Key, out string v) && v == p.Value);
    private int Room(ItemDrop.ItemData item) => (m_width * m_height - m_inventory.Count) * Max(item) + m_inventory.Where(i => Stacks(i, item)).Sum(i => Math.Max(0, Max(item) - i.m_stack));

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => item != null && Room(item) >= (stack < 0 ? item.m_stack : stack);
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack < 1 || !CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData stack in m_inventory.ToArray())
        {
            if (item.m_stack == 0) break;
            if (!Stacks(stack, item) || stack.m_stack >= Max(item)) continue;
            int moved = Math.Min(Max(item) - stack.m_stack, item.m_stack);
            stack.m_stack += moved; item.m_stack -= moved;
        }
        while (item.m_stack > Max(item))
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Max(item); item.m_stack -= part.m_stack;
            Place(part);
        }
        if (item.m_stack > 0) Place(item);
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || amount < 1 || !CanAddItem(drop.m_itemData, amount)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = amount;
        return AddItem(item);
    }

    private void Place(ItemDrop.ItemData item)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); m_inventory.Add(item); return; }
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    private sealed record Slot(string Prefab, int Stack, int Quality, int X, int Y, Dictionary<string, string> Data);

    /// <summary>
    /// The game saves to a binary ZPackage that also holds durability, variant, crafter and
    /// equipped state. This stub writes JSON with only the prefab name, stack, quality, slot and
    /// custom data, so Load here cannot read the game's format.
    /// </summary>
    internal string Save() => JsonSerializer.Serialize(m_inventory.Select(i => new Slot(i.m_dropPrefab ? i.m_dropPrefab.name : "", i.m_stack, i.m_quality, i.m_gridPos.x, i.m_gridPos.y, i.m_customData)).ToList());

    internal void Load(string data)
    {
        m_inventory.Clear();
        foreach (Slot slot in string.IsNullOrEmpty(data) ? new List<Slot>() : JsonSerializer.Deserialize<List<Slot>>(data))
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(slot.Prefab) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = slot.Stack; item.m_quality = slot.Quality;
            item.m_gridPos = new Vector2i(slot.X, slot.Y); item.m_customData = new Dictionary<string, string>(slot.Data ?? new Dictionary<string, string>());
            m_inventory.Add(item);
        }
        Changed();
    }
}
