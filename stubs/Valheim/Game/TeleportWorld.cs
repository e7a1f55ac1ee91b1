// Stand-in for the game's TeleportWorld (a portal): its tag lives in its ZDO (set through an RPC after the text
// dialog), the game pairs it with a portal of the same tag through a ZDO connection, and Teleport (the host's `enter`)
// sends the player to the connected portal.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public MeshRenderer m_model;
    public GameObject m_target_found;
    public Transform m_proximityRoot;
    public bool m_allowAllItems;
    public float m_exitDistance = 2f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<string>("RPC_SetTag", RPC_SetTag);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTag(long sender, string tag) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tag, tag); }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    public void SetText(string text) { if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_SetTag", text); }
    public string GetHoverText() => MessageHud.Localize("Portal \"" + GetText() + "\"" + (TargetFound() ? " (connected)" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] Set tag");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !TextInput.instance) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private ZDO Target() => m_nview && m_nview.IsValid() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) : null;
    public bool TargetFound() => Target() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = Target();
        if (target == null) { player.Message(MessageHud.MessageType.Center, "This portal is not connected."); return; }
        if (!m_allowAllItems && player.GetInventory().GetAllItems().Any(i => !i.m_shared.m_teleportable)) { player.Message(MessageHud.MessageType.Center, "Some of your items cannot pass through this portal."); return; }
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up, rotation, true);
    }
}
