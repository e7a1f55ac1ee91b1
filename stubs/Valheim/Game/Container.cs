// Stand-in for the game's Container: a storage whose inventory is kept in the ZDO of its network object (its own, or
// m_rootObjectOverride's, e.g. the ship's). Use asks the owner to open it through an RPC round trip; an opened
// container lists what it holds on standard output. Take-all and stack-all go through the same request/response RPCs.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 3, m_height = 2;
    public ZNetView m_rootObjectOverride;
    public GameObject m_destroyedLootPrefab;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private string m_loaded;
    private bool m_loading, m_ready;

    private void Awake() => Setup();
    private void Start() => Setup();
    private void Setup()
    {
        if (m_inventory == null) { m_inventory = new Inventory(m_name, null, m_width, m_height); m_inventory.m_onChanged = OnContainerChanged; }
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (m_ready || !m_nview || !m_nview.IsValid()) return;
        m_ready = true;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0;

    private void OnContainerChanged() { if (!m_loading) Save(); }
    private void Save()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_loaded = m_inventory.Save();
        m_nview.GetZDO().Set("items", m_loaded);
    }
    private bool Load()
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        string data = m_nview.GetZDO().GetString("items", "");
        if (data == m_loaded) return false;
        m_loading = true;
        try { m_inventory.Load(data); } finally { m_loading = false; }
        m_loaded = data;
        return true;
    }

    public string GetHoverText() => MessageHud.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid() || !(character is Player player)) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)] private void RPC_RequestOpen(long uid, long playerID) => Answer(uid, "RPC_OpenResponse");
    [MethodImpl(MethodImplOptions.NoInlining)] private void RPC_RequestStack(long uid, long playerID) => Answer(uid, "RPC_StackResponse");
    [MethodImpl(MethodImplOptions.NoInlining)] private void RPC_RequestTakeAll(long uid, long playerID) => Answer(uid, "RPC_TakeAllResponse");
    /// <summary>
    /// Access is granted whenever the ZDO in-use flag is clear, and Container itself never sets
    /// that flag here. In Valheim, an opened container marks itself in use until it is closed, so a
    /// second player is refused.
    /// </summary>
    private void Answer(long uid, string response) { if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, response, !IsInUse()); }

    private static Player Requester(bool granted)
    {
        if (!granted) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The storage is in use.");
        return granted ? Player.m_localPlayer : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Requester(granted)) return;
        Load();
        // Lists the contents on standard output. In Valheim, a granted open shows the container in
        // InventoryGui.
        Console.WriteLine("[Container] " + MessageHud.Localize(m_name) + " holds " + m_inventory.NrOfItems() + " stack(s)");
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) Console.WriteLine("[Container]   " + item.m_stack + " " + MessageHud.Localize(item.m_shared.m_name));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        Player player = Requester(granted);
        if (!player) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (player.GetInventory().CanAddItem(item) && m_inventory.RemoveItem(item)) player.GetInventory().AddItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_StackResponse(long uid, bool granted)
    {
        Player player = Requester(granted);
        if (!player) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToArray())
            if (m_inventory.GetAllItems().Any(i => i.m_shared.m_name == item.m_shared.m_name) && m_inventory.CanAddItem(item) && player.GetInventory().RemoveItem(item)) m_inventory.AddItem(item);
    }
}
