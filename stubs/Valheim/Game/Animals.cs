// Stand-in for the game's creature behaviours: BaseAI/MonsterAI (each frame the owner's AI walks toward its follow
// target; taming), Tameable (tamed state, follow/stay on use, naming through the text dialog, saddles), Procreation
// (a pregnant tamed animal gives birth when its pregnancy is over), Growup (a young animal grows into its adult
// prefab), Sadle (riding: control is requested from the owner by RPC; stamina; a rider under deep water is thrown
// off) and RandomMaterialValues (no placeholder carries it; the type is looked for).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_walkSpeed = 2f;
    protected ZNetView m_nview;
    protected Character m_character;
    protected GameObject m_follow;
    private Vector3 m_moveDir;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); }
    private void FixedUpdate() { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.deltaTime); }

    /// <summary>
    /// Walks straight at the follow target and halts 3 units short; the game's BaseAI moves by
    /// pathfinding instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateAI(float dt)
    {
        Vector3 offset = m_follow ? Vector3.ProjectOnPlane(m_follow.transform.position - transform.position, Vector3.up) : Vector3.zero;
        if (offset.magnitude < 3f) { StopMoving(); return true; }
        m_moveDir = offset.normalized;
        transform.position += m_moveDir * Mathf.Min(m_walkSpeed * dt, offset.magnitude - 3f);
        transform.rotation = Quaternion.LookRotation(m_moveDir, Vector3.up);
        return true;
    }
    public void StopMoving()
    {
        m_moveDir = Vector3.zero;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body && !body.isKinematic) body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 0f);
    }
}

public class MonsterAI : BaseAI
{
    public void MakeTame() { if (m_character) m_character.SetTamed(true); m_follow = null; StopMoving(); }
    public void SetFollowTarget(GameObject target) => m_follow = target;
    public GameObject GetFollowTarget() => m_follow;
    public void SetDespawnInDay(bool despawn) { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("DespawnInDay", despawn); }
    public void SetEventCreature(bool eventCreature) { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("EventCreature", eventCreature); }
}

public class Tameable : MonoBehaviour, Interactable, TextReceiver
{
    public float m_fedDuration = 600f;
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    private ZNetView m_nview;
    private Character m_character;
    private MonsterAI m_monsterAI;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); m_monsterAI = GetComponent<MonsterAI>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddSaddle", RPC_AddSaddle);
        m_nview.Register<string, string>("RPC_SetName", RPC_SetName);
    }

    public bool IsTamed() => m_character && m_character.IsTamed();
    public void Tame()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed()) return;
        if (m_monsterAI) m_monsterAI.MakeTame(); else m_character.SetTamed(true);
    }
    // The host's `tame`: tames every tameable creature within radius of point.
    public static void TameAllInArea(Vector3 point, float radius)
    {
        foreach (Tameable tameable in FindObjectsByType<Tameable>(FindObjectsSortMode.None))
            if (Vector3.Distance(tameable.transform.position, point) <= radius) tameable.Tame();
    }

    public bool HaveSaddle() => m_saddle && m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
    public bool HaveRider() => m_saddle && m_saddle.HaveValidUser();

    // Use toggles follow/stay; alt-use opens the naming dialog.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed() || !(user is Player player)) return false;
        if (alt) { TextInput.instance?.RequestText(this, "$hud_rename", 10); return true; }
        if (!m_monsterAI) return false;
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        player.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + (follow ? " follows you." : " stays."));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_saddle || !m_saddleItem || !IsTamed() || HaveSaddle() || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddSaddle");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddSaddle(long sender) { if (m_nview.IsOwner() && !HaveSaddle() && m_saddle) m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle() || !m_nview.IsOwner()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        if (m_saddleItem)
        {
            ItemDrop.ItemData saddle = m_saddleItem.m_itemData.Clone();
            saddle.m_dropPrefab = m_saddleItem.gameObject;
            ItemDrop.DropItem(saddle, 1, userPoint + Vector3.up, Quaternion.identity);
        }
        return true;
    }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
    public void SetText(string text) { if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_SetName", text ?? "", ZNet.GetUID().ToString()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetName(long sender, string name, string authorId)
    {
        if (!m_nview.IsOwner() || !IsTamed()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamedName, name);
        m_nview.GetZDO().Set(ZDOVars.s_tamedNameAuthor, authorId);
    }
}

public class Procreation : MonoBehaviour
{
    public float m_pregnancyDuration = 60f;
    public float m_updateInterval = 10f;
    public GameObject m_offspring;
    private ZNetView m_nview;
    private Character m_character;
    private float m_timer;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); }
    private void Update() { if ((m_timer += Time.deltaTime) < m_updateInterval) return; m_timer = 0f; Procreate(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character || !m_character.IsTamed()) return;
        long pregnant = m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
        if (pregnant <= 0 || (ZNet.instance.GetTime().Ticks - pregnant) / 1e7 < m_pregnancyDuration) return;
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
        if (!m_offspring) return;
        Character child = Instantiate(m_offspring, transform.position - transform.forward, transform.rotation).GetComponent<Character>();
        if (child) child.SetTamed(true);
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 3000f;
    public GameObject m_grownPrefab;
    private ZNetView m_nview;
    private Character m_character;
    private float m_timer;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); }
    private void Update() { if ((m_timer += Time.deltaTime) < 5f) return; m_timer = 0f; GrowUpdate(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        long now = ZNet.instance.GetTime().Ticks, born = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
        if (born <= 0) { m_nview.GetZDO().Set(ZDOVars.s_spawnTime, now); return; }
        if ((now - born) / 1e7 < m_growTime || !m_grownPrefab) return;
        Character adult = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (adult && m_character) { adult.SetTamed(m_character.IsTamed()); adult.SetLevel(m_character.GetLevel()); }
        m_nview.Destroy();
    }
}

public class Sadle : MonoBehaviour, Hoverable, Interactable
{
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 2f;
    public Transform m_attachPoint;
    public Tameable m_tameable;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (!m_tameable) m_tameable = GetComponentInParent<Tameable>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
    }
    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateStamina(Time.deltaTime);
        UpdateDrown(Time.deltaTime);
    }

    private Transform Seat => m_attachPoint ? m_attachPoint : transform;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveValidUser() => Player.GetAllPlayers().Any(p => p && p.GetAttachPoint() == Seat);
    public string GetHoverText() => m_tameable && m_tameable.HaveSaddle() ? MessageHud.Localize("Saddle\n[<color=yellow><b>$KEY_Use</b></color>] Ride\n[Alt] Remove saddle") : "";
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_tameable || !m_tameable.HaveSaddle() || !(user is Player player)) return false;
        if (player.GetAttachPoint() == Seat) { player.AttachStop(); return true; }
        if (alt) m_nview.InvokeRPC("RemoveSaddle", user.transform.position);
        else m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestControl(long sender, long playerID)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(sender, "RequestRespons", m_tameable.HaveSaddle() && !HaveValidUser());
    }
    private void RPC_RequestRespons(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (granted) player.AttachStart(Seat); else player.Message(MessageHud.MessageType.Center, "You cannot ride this animal now.");
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RemoveSaddle(long sender, Vector3 userPoint) { if (m_nview.IsOwner() && !HaveValidUser()) m_tameable.DropSaddle(userPoint); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStamina(float dt)
    {
        if (HaveValidUser()) return;
        float stamina = m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, m_maxStamina);
        if (stamina < m_maxStamina) m_nview.GetZDO().Set(ZDOVars.s_stamina, Mathf.Min(m_maxStamina, stamina + m_staminaRegen * dt));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDrown(float dt)
    {
        if (Floating.GetLiquidLevel(transform.position, 0f, LiquidType.Water) - transform.position.y < 1.5f) return;
        foreach (Player player in Player.GetAllPlayers()) if (player && player.GetAttachPoint() == Seat) player.AttachStop();
    }
}

public class RandomMaterialValues : MonoBehaviour { }
