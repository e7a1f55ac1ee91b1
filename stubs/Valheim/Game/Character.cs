// Stand-in for the game's Character (a networked creature whose health, maximum health, level and tamed state live in
// its ZDO; damage and healing arrive as RPCs) and Humanoid (a character with an inventory that can use items).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public float m_health = 10f;
    public int m_level = 1;
    public bool m_tamed;
    public Transform m_eye;
    public ZNetView m_nview;
    public Rigidbody m_body;
    protected Vector3 m_lookDir = Vector3.forward;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_lookDir = transform.forward;
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_level = zdo.GetInt(ZDOVars.s_level, m_level);
        if (m_nview.IsOwner() && zdo.GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) SetupMaxHealth();
        if (m_nview.IsOwner() && zdo.GetFloat(ZDOVars.s_health, -1f) < 0f) zdo.Set(ZDOVars.s_health, GetMaxHealth());
        m_nview.Register<float>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
    }
    protected virtual void OnDestroy() { }

    private bool Valid => m_nview && m_nview.IsValid();
    public bool IsPlayer() => this is Player;
    public float GetHealth() => Valid ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    public float GetMaxHealth() => Valid ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health * m_level) : m_health * m_level;
    public void SetHealth(float health) { if (Valid && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth())); }
    public void SetMaxHealth(float health)
    {
        if (!Valid || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }
    private void SetupMaxHealth() => SetMaxHealth(m_health * m_level);
    public bool IsDead() => GetHealth() <= 0f;
    public int GetLevel() => m_level;
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        if (Valid && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_level, m_level);
        SetupMaxHealth();
    }
    public bool IsTamed() => Valid ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (Valid && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public void Damage(float damage) { if (Valid) m_nview.InvokeRPC("RPC_Damage", damage); }
    /// <summary>
    /// Takes a plain float that is subtracted as is. Valheim's Damage takes a HitData whose damage
    /// types are first reduced by resistances.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, float damage)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        SetHealth(GetHealth() - damage);
        // A creature at zero health is destroyed at once with no death effects or drops, and a
        // dead player is left in place. In Valheim, death runs OnDeath, which plays effects, drops
        // loot through CharacterDrop, and starts the respawn for a player.
        if (IsDead() && !IsPlayer()) m_nview.Destroy();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Heal(long sender, float health, bool showText) { if (m_nview.IsOwner() && !IsDead()) SetHealth(GetHealth() + health); }

    public string GetHoverName()
    {
        string tamedName = Valid ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
        return tamedName.Length > 0 ? tamedName : MessageHud.Localize(m_name);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName() + (GetLevel() > 1 ? " " + new string('*', GetLevel() - 1) : "") + (IsTamed() ? " (tamed)" : "");

    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.7f;
    public Vector3 GetCenterPoint() { Collider body = GetComponent<Collider>(); return body ? body.bounds.center : transform.position + Vector3.up; }
    public Vector3 GetLookDir() => m_lookDir;
    public virtual void SetLookDir(Vector3 dir)
    {
        if (dir.sqrMagnitude < 1e-8f) return;
        m_lookDir = dir.normalized;
        Vector3 flat = Vector3.ProjectOnPlane(m_lookDir, Vector3.up);
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;

    // Using an item: on what the player looks at first (e.g. a saddle on an animal), else a consumable is eaten.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        Interactable target = this is Player player ? Player.InParents<Interactable>(player.GetHoverObject()) : null;
        if (target != null && target.UseItem(this, item)) return;
        // The consumable is removed without applying food or any effect. Valheim passes it to the
        // player's ConsumeItem, which eats it only if the player can.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) { inventory.RemoveItem(item, 1); return; }
        (this as Player)?.Message(MessageHud.MessageType.Center, "Nothing happens with " + item.m_shared.m_name + ".");
    }
}
