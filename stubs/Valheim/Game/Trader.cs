// Stand-in for the game's Trader (a merchant whose use opens the store with its available wares) and StoreGui (the
// store: lists the wares on standard output, selects one by name for the host's `buy NAME`, and buys the selected
// one: coins are taken, then the item is given or, for a ware with a buy key, that unique key is given to the player).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
        public string m_name = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
        public string m_tooltip = "";
        public EffectList m_buyPlayerEffects = new EffectList();
        public bool m_levelUpEffect;
        public Sprite m_icon;
    }

    public string m_name = "Trader";
    public List<TradeItem> m_items = new List<TradeItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() => new List<TradeItem>(m_items);

    public string GetHoverText() => MessageHud.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Trade");
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // The game's Trader hides wares whose m_requiredGlobalKey is set but not yet reached; this
        // stub's GetAvailableItems copies every ware, so the required key never filters anything
        // out of Show, SelectItem or a purchase.
        if (hold || user != Player.m_localPlayer || !StoreGui.instance) return false;
        StoreGui.instance.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public Trader m_trader;
    private Trader.TradeItem m_selectedItem;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_trader;
    internal static string Name(Trader.TradeItem item) => MessageHud.Localize(item.m_prefab ? item.m_prefab.m_itemData.m_shared.m_name : item.m_name);

    public void Show(Trader trader)
    {
        m_trader = trader; m_selectedItem = null;
        Console.WriteLine("[Store] " + MessageHud.Localize(trader.m_name));
        foreach (Trader.TradeItem item in trader.GetAvailableItems()) Console.WriteLine("[Store]   " + Name(item) + " x" + item.m_stack + ": " + item.m_price + " coins");
    }

    public bool SelectItem(string name)
    {
        m_selectedItem = m_trader ? m_trader.GetAvailableItems().FirstOrDefault(i => Name(i) == name || i.m_name == name || i.m_prefab && i.m_prefab.name == name) : null;
        return m_selectedItem != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        Trader.TradeItem item = m_selectedItem;
        if (item == null || !player) return;
        Inventory inventory = player.GetInventory();
        GameObject coins = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        string coinName = coins ? coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "Coins";
        if (inventory.CountItems(coinName) < item.m_price) { player.Message(MessageHud.MessageType.Center, "You do not have enough coins."); return; }
        if (item.m_prefab && !inventory.CanAddItem(item.m_prefab.gameObject, item.m_stack)) { player.Message(MessageHud.MessageType.Center, "Your inventory is full."); return; }
        inventory.RemoveItem(coinName, item.m_price);
        if (item.m_prefab) inventory.AddItem(item.m_prefab.gameObject, item.m_stack);
        if (!string.IsNullOrEmpty(item.m_buyKey)) player.AddUniqueKey(item.m_buyKey);
        item.m_buyPlayerEffects?.Create(player.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, "Bought " + Name(item) + " for " + item.m_price + " coins");
    }
}
