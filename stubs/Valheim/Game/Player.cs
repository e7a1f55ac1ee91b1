// Stand-in for the game's Player: the local player hovers what the main camera's centre ray hits within interact
// range, uses it with E (or the host's `use`), uses hotbar items with 1-8 (or `hotbar N`), teleports (TeleportTo,
// then UpdateTeleport each frame), attaches to helms and saddles, keeps unique keys and shows its messages and the
// current action progress on standard output. The main camera follows its eyes and look direction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    [Serializable]
    public class MinorActionData
    {
        public string m_progressText = "";
        public float m_duration;
        public float m_time;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public float m_maxInteractDistance = 5f;
    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    /// <summary>
    /// Unique keys live only in memory in this stub, while the game saves them with the player's
    /// data.
    /// </summary>
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private GameObject m_hovering;
    private string m_shownAction = "";
    private bool m_teleporting, m_distantTeleport;
    private float m_teleportTimer, m_teleportCooldown, m_maxAirAltitude;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private Transform m_attachPoint;
    private ShipControlls m_shipControl;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (!m_localPlayer) m_localPlayer = this;
    }
    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }
    public void SetLocalPlayer() => m_localPlayer = this;
    public static List<Player> GetAllPlayers() => s_players;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        // The game stores the player profile's ID under this key; this stub stores ZNet.GetUID()
        // instead.
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("playerID", ZNet.GetUID());
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        UpdateTeleport(Time.deltaTime);
        UpdateHover();
        if (TakeInput())
        {
            if (Input.GetKeyDown(KeyCode.E)) Interact(m_hovering, false, false);
            KeyCode[] hotbar = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8 };
            for (int i = 0; i < hotbar.Length; i++) if (Input.GetKeyDown(hotbar[i])) UseHotbarItem(i + 1);
        }
        GetActionProgress(out string action, out _, out _);
        if (action != m_shownAction) { m_shownAction = action ?? ""; if (m_shownAction.Length > 0) Console.WriteLine("[Hud] " + m_shownAction); }
    }

    private void LateUpdate()
    {
        if (m_attachPoint) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        UpdateCamera();
    }

    /// <summary>
    /// In the game, GameCamera moves the camera with its own offsets and smoothing, not the player.
    /// </summary>
    private void UpdateCamera()
    {
        Camera camera = this == m_localPlayer ? Utils.GetMainCamera() : null;
        if (camera) camera.transform.SetPositionAndRotation(GetEyePoint(), Quaternion.LookRotation(m_lookDir, Vector3.up));
    }
    public override void SetLookDir(Vector3 dir)
    {
        base.SetLookDir(dir);
        UpdateCamera();
        if (this == m_localPlayer) UpdateHover();
    }

    private bool TakeInput() => !IsDead() && !(TextInput.instance && TextInput.instance.IsVisible());

    public void UpdateHover()
    {
        m_hovering = null;
        Camera camera = Utils.GetMainCamera();
        if (!camera) return;
        Ray ray = camera.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f));
        int mask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        foreach (RaycastHit hit in Physics.RaycastAll(ray, 50f, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (hit.collider.GetComponentInParent<Player>() == this) continue;
            if (Mathf.Min(Vector3.Distance(GetEyePoint(), hit.point), Vector3.Distance(transform.position, hit.point)) > m_maxInteractDistance) return;
            for (Transform t = hit.collider.transform; t; t = t.parent)
                if (t.GetComponent<Hoverable>() != null || t.GetComponent<Interactable>() != null) { m_hovering = t.gameObject; return; }
            return;
        }
    }
    public GameObject GetHoverObject() => m_hovering;
    public Hoverable GetHoverable() => InParents<Hoverable>(m_hovering);
    internal static T InParents<T>(GameObject go) where T : class
    {
        for (Transform t = go ? go.transform : null; t; t = t.parent)
            foreach (Component c in t.GetComponents<Component>()) if (c is T found) return found;
        return null;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = InParents<Interactable>(go);
        return target != null && target.Interact(this, hold, alt);
    }
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this != m_localPlayer) return;
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg); else MessageHud.Print(type, msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        data = m_actionQueue.Count > 0 ? m_actionQueue[0] : null;
        name = data != null ? data.m_progressText : "";
        progress = data != null && data.m_duration > 0f ? Mathf.Clamp01(data.m_time / data.m_duration) : 0f;
    }
    public int GetActionQueueCount() => m_actionQueue.Count;

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L;
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);

    // The stand-in has no combat, dodging or chairs.
    public bool InAttack() => false;
    public bool InDodge() => false;
    public bool IsSitting() => false;
    public bool IsSwimming() => Floating.GetLiquidLevel(transform.position, 0f, LiquidType.Water) - transform.position.y > 1.2f;

    public Transform GetAttachPoint() => m_attachPoint;
    /// <summary>
    /// The game's AttachStart also takes the collider root, animation, detach offset and bed and
    /// ship flags; this stub only pins the player to the point in each LateUpdate.
    /// </summary>
    public void AttachStart(Transform attachPoint) { m_attachPoint = attachPoint; LateUpdate(); }
    public void AttachStop() { m_attachPoint = null; m_shipControl = null; }
    public void StartShipControl(ShipControlls controls) { AttachStart(controls.m_attachPoint ? controls.m_attachPoint : controls.transform); m_shipControl = controls; }
    public Ship GetControlledShip() => m_shipControl ? m_shipControl.m_ship : null;
    public Ship GetStandingOnShip()
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.3f, Vector3.down, 0.6f, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            if (hit.collider.GetComponentInParent<Player>() != this) return hit.collider.GetComponentInParent<Ship>();
        return null;
    }

    public bool IsTeleporting() => m_teleporting;
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || m_teleportCooldown < 2f) return false;
        m_teleporting = true; m_distantTeleport = distantTeleport; m_teleportTimer = 0f;
        m_teleportTargetPos = pos; m_teleportTargetRot = rot;
        return true;
    }
    // Called every frame: counts the cooldown, and while teleporting moves the player to the target after 2 s and
    // ends the teleport once the target area is ready (at once here; 8 s for a distant teleport).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) { m_teleportCooldown += dt; return; }
        m_teleportCooldown = 0f;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        if (m_body) { m_body.position = m_teleportTargetPos; m_body.linearVelocity = Vector3.zero; }
        m_maxAirAltitude = m_teleportTargetPos.y;
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        if (m_teleportTimer >= (m_distantTeleport ? 8f : 2f)) { m_teleporting = false; ResetCloth(); }
    }
    // No cloth is simulated in the stand-in, so there is nothing to settle after a teleport.
    private void ResetCloth() { }
}
