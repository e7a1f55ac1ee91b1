// Stand-in for the game's Ship (a networked boat: rigidbody, float collider, helm; the owner keeps authority), its
// helm ShipControlls (use attaches the player to the helm), WearNTear (structure health in the ZDO; breaking it raises
// m_onDestroyed before the object is removed), Piece (buildable piece data) and MapTable (reads the table's stored map
// data into the player or writes the player's into the table; the stand-in world draws no map).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public ShipControlls m_shipControlls;
    public Rigidbody m_body;
    public BoxCollider m_floatCollider;
    public bool m_ashlandsReady;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); if (!m_body) m_body = GetComponent<Rigidbody>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { if (!m_shipControlls) m_shipControlls = GetComponentInChildren<ShipControlls>(true); }
    private void FixedUpdate() => UpdateOwner();
    // A ship nobody owns is taken over by this peer (the one peer of the stand-in world).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateOwner() { if (m_nview && m_nview.IsValid() && !m_nview.HasOwner()) m_nview.ClaimOwnership(); }
}

public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_attachPoint;
    public Ship m_ship;
    private void Awake() { if (!m_ship) m_ship = GetComponentInParent<Ship>(); }
    public string GetHoverText() => MessageHud.Localize("Helm\n[<color=yellow><b>$KEY_Use</b></color>] Steer");
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        if (player.GetControlledShip() == m_ship) player.AttachStop(); else player.StartShipControl(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_ashDamageResist;
    public bool m_burnable = true;
    public Action m_onDestroyed;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void Damage(float damage)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, GetHealth() - damage));
        if (GetHealth() <= 0f) Destroy();
    }
    // Breaks the piece (the host's `destroy`): health 0, m_onDestroyed, then the networked object is removed.
    public void Destroy()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        m_onDestroyed?.Invoke();
        m_nview.Destroy();
    }
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
}

public class MapTable : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponentInParent<ZNetView>();
    public string GetHoverText() => MessageHud.Localize("Map table\n[<color=yellow><b>$KEY_Use</b></color>] Read map\n[Alt] Write map");
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && (alt ? OnWrite(user, null) : OnRead(user, null));
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    private static ZDO PlayerData(Humanoid user) { ZNetView view = user ? user.GetComponent<ZNetView>() : null; return view && view.IsValid() ? view.GetZDO() : null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnRead(Humanoid user, ItemDrop.ItemData item)
    {
        ZDO player = PlayerData(user);
        if (player == null || !m_nview || !m_nview.IsValid()) return false;
        player.Set(ZDOVars.s_data, m_nview.GetZDO().GetByteArray(ZDOVars.s_data) ?? new byte[0]);
        (user as Player)?.Message(MessageHud.MessageType.Center, "Map read from the table.");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnWrite(Humanoid user, ItemDrop.ItemData item)
    {
        ZDO player = PlayerData(user);
        if (player == null || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_data, player.GetByteArray(ZDOVars.s_data) ?? new byte[0]);
        (user as Player)?.Message(MessageHud.MessageType.Center, "Map written to the table.");
        return true;
    }
}
