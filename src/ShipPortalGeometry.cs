/*
 * Adds an upgradeable portal to ships whose prefab hash matches "VikingShip_Ashlands", keeping its
 * state (anchor, level, id, tag, pending transaction) in the ship's ZDO. Every two seconds, Update
 * places the deck anchor, builds a local clickable mount (ShipPortalUpgradeHandle) and asks
 * ShipPortalNetwork to keep the portal current. Clicking the mount validates and hands off to
 * ShipCast.BeginPortal, while tag text from TextInput reaches the same call one frame later.
 * Commit re-validates, journals its intent, marks a transaction, takes the materials and raises
 * the level. The static Capture, Read, Restore and Verify copy level, id and tag between the ZDO
 * and a packed item's custom data.
 */
namespace PortableShips;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal sealed class ShipPortal : MonoBehaviour, TextReceiver
{
    /// <summary>
    /// AnchorKey holds a ship-local deck point; PlacedKey records that the raycast already found
    /// it, so placement runs once per ship.
    /// </summary>
    internal const string AnchorKey = "PortableShips.PortalAnchor";
    internal const string PlacedKey = "PortableShips.PortalPlaced";
    private Ship ship;
    private ZNetView view;
    private GameObject handle;
    /// <summary>
    /// Unscaled time before which Update does nothing; it is pushed two seconds ahead on each pass.
    /// </summary>
    private float nextRequest;

    internal Ship Ship => ship;
    /// <summary>
    /// 0 means no portal, 1 wooden, 2 stone (matching Hover's texts); an absent or invalid view
    /// reads as 0.
    /// </summary>
    internal int Level => view && view.IsValid() ? view.GetZDO().GetInt("PortableShips.PortalLevel", 0) : 0;
    internal static bool IsDrakkar(ZDO zdo) => zdo != null &&
        zdo.GetPrefab() == StringExtensionMethods.GetStableHashCode("VikingShip_Ashlands");
    internal static Quaternion LocalRotation => Quaternion.identity;
    internal static Vector3 DefaultAnchor => new Vector3(0f, 2f, -5f);
    /// <summary>
    /// Until EnsurePlacement stores a point, this returns DefaultAnchor.
    /// </summary>
    internal Vector3 Anchor => view.GetZDO().GetVec3(AnchorKey, DefaultAnchor);

    private void Awake()
    {
        ship = GetComponent<Ship>();
        view = GetComponent<ZNetView>();
    }
    private void OnDestroy() { if (handle) Destroy(handle); }

    internal void EnsurePlacement()
    {
        if (view.GetZDO().GetBool(PlacedKey, false)) return;
        // Casts 10 units down the ship's up axis from 5 units above the default anchor, keeping
        // only this ship's hull hits whose normal is within about 53 degrees of up (dot > 0.6),
        // nearest first.
        var hit = Physics.RaycastAll(ship.transform.TransformPoint(DefaultAnchor + Vector3.up * 5f),
                -ship.transform.up, 10f, ~0, QueryTriggerInteraction.Ignore)
            .Where(h => h.collider.GetComponentInParent<Ship>() == ship &&
                ShipHullTarget.IsHullCollider(ship, h.collider) &&
                Vector3.Dot(h.normal, ship.transform.up) > 0.6f)
            .OrderBy(h => h.distance).FirstOrDefault();
        // With no qualifying hit, FirstOrDefault yields a default RaycastHit whose collider is
        // null, so this throws and Update retries later.
        InputAndFeedback.Require(hit.collider, "Drakkar portal deck position is not ready. Try again shortly.");
        // Only the owner writes the anchor; other clients run the same cast as a readiness check.
        if (view.IsOwner())
        {
            // Lifted 0.025 units so the anchor sits just above the deck surface.
            Vector3 anchor = ship.transform.InverseTransformPoint(hit.point) + Vector3.up * 0.025f;
            view.GetZDO().Set(AnchorKey, anchor);
            view.GetZDO().Set(PlacedKey, true);
        }
    }

    private void Update()
    {
        if (!view || !view.IsValid() || !IsDrakkar(view.GetZDO()) || Time.unscaledTime < nextRequest) return;
        nextRequest = Time.unscaledTime + 2f;
        try
        {
            // Owner-only steps: placing the anchor and registering with the network.
            if (view.IsOwner()) EnsurePlacement();
            if (!view.GetZDO().GetBool(PlacedKey, false)) return;
            // The mount is a local object on each client with a player, rebuilt if destroyed.
            if (Player.m_localPlayer && !handle) CreateHandle();
            // Skipped while a transaction marker is set, so a half-paid upgrade is not published
            // to the network.
            if (Level > 0 && view.IsOwner() &&
                string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.Transaction", ""))) ShipPortalNetwork.Ensure(view);
        }
        catch (Exception exception) { PortableShipsPlugin.Instance.LogInfo("Ship portal: " + exception.Message); }
    }

    private void CreateHandle()
    {
        var root = new GameObject("PortableShips_PortalUpgrade");
        try
        {
            root.transform.SetParent(ship.transform, false);
            // The mount sits 2.1 units to the side of and 0.3 above the anchor.
            root.transform.localPosition = Anchor + new Vector3(2.1f, 0.3f, 0f);
            WindHornVisual.MountPart(root.transform, "wood_pole", new Vector3(.45f, .6f, .4f), Vector3.zero);
            root.layer = LayerMask.NameToLayer("piece");
            // Gives every mounted child the same layer as the root, not only the collider object.
            foreach (var child in root.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = root.layer;
            root.AddComponent<BoxCollider>().size = new Vector3(0.45f, 0.6f, 0.4f);
            root.AddComponent<ShipPortalUpgradeHandle>().Owner = this;
            handle = root;
        }
        catch { Destroy(root); throw; }
    }

    internal string Hover()
    {
        if (Level >= 2) return "Drakkar portal · Level 2 (stone)\nSet the tag on the portal arch.";
        // Costs shown are for the next level: wood lists when level is 0, stone lists when level
        // is 1; unknown prefabs fall back to the raw id.
        string[] ids = Level == 0 ? ShipPortalPolicy.WoodCosts : ShipPortalPolicy.StoneCosts;
        int[] needed = Level == 0 ? ShipPortalPolicy.WoodAmounts : ShipPortalPolicy.StoneAmounts;
        string text = "Drakkar portal\n[<color=yellow><b>$KEY_Use</b></color>] " +
            (Level == 0 ? "Install wooden portal" : "Upgrade to stone portal");
        for (int index = 0; index < ids.Length; index++)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(ids[index]);
            text += "\n" + needed[index] + " " + (prefab ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : ids[index]);
        }
        return Localization.instance.Localize(text);
    }

    /// <summary>
    /// expectedLevel is the level the player saw when starting, so a change by someone else fails
    /// here. Edits need a portal (level &gt; 0); upgrades need level &lt; 2. Edits return before
    /// the prefab and material checks, and the material check only builds a plan without removing
    /// anything.
    /// </summary>
    internal void Validate(Player player, int expectedLevel, bool edit, bool aim = false)
    {
        InputAndFeedback.Require(view && view.IsValid() && IsDrakkar(view.GetZDO()), "This upgrade requires a Drakkar.");
        InputAndFeedback.Require(Level == expectedLevel && (edit ? Level > 0 : Level < 2), "Portal upgrade changed. Try again.");
        InputAndFeedback.Require(string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.Transaction", "")),
            "Ship has an unfinished transaction. Check the journal.");
        InputAndFeedback.Require(PrivateArea.CheckAccess(ship.transform.position, 0f, true, false), "A ward prevents changing this portal.");
        InputAndFeedback.Require(Vector3.Distance(player.GetEyePoint(), ship.transform.TransformPoint(Anchor)) < 7f,
            "Move closer to the portal mount.");
        InputAndFeedback.Require(ShipOccupancy.SupportedByShip(player, ship) || player.GetStandingOnShip() == ship,
            "Board the Drakkar to change its portal.");
        if (aim)
        {
            var target = player.GetHoverObject();
            InputAndFeedback.Require(target && target.GetComponentInParent<ShipPortalUpgradeHandle>()?.Owner == this, "Aim at the portal mount.");
        }
        EnsurePlacement();
        if (edit) return;
        ShipPortalPrefabs.RequireAvailable(expectedLevel + 1);
        var inventory = player.GetInventory();
        var items = inventory.GetAllItems();
        InputAndFeedback.Require(BoonCostPlan.TryCreate(items.Select(item => item.m_dropPrefab ? item.m_dropPrefab.name : "").ToArray(),
            items.Select(item => item.m_stack).ToArray(), expectedLevel == 0 ? ShipPortalPolicy.WoodCosts : ShipPortalPolicy.StoneCosts,
            expectedLevel == 0 ? ShipPortalPolicy.WoodAmounts : ShipPortalPolicy.StoneAmounts, out _),
            "Missing portal upgrade materials. Check the mount's recipe.");
    }

    internal void Commit(Player player, int previous, string tag, string token)
    {
        // A non-null tag selects the tag-edit path; null means a material upgrade.
        Validate(player, previous, tag is not null, aim: false);
        // The token must still own the ship's reservation before anything is written.
        InputAndFeedback.Require(ShipPackingAccess.OwnsReservation(view, token), "Portal reservation changed. Try again.");
        if (tag is not null)
        {
            InputAndFeedback.Require(ShipPortalPolicy.ValidTag(tag), "Portal tags must be plain text, at most 10 characters.");
            view.GetZDO().Set("PortableShips.PortalTag", tag);
            ShipPortalNetwork.Ensure(view);
            InputAndFeedback.Say("Portal tag updated. Allow a few seconds for the connection.");
            return;
        }
        var inventory = player.GetInventory();
        var items = inventory.GetAllItems().ToArray();
        InputAndFeedback.Require(BoonCostPlan.TryCreate(items.Select(item => item.m_dropPrefab ? item.m_dropPrefab.name : "").ToArray(),
            items.Select(item => item.m_stack).ToArray(), previous == 0 ? ShipPortalPolicy.WoodCosts : ShipPortalPolicy.StoneCosts,
            previous == 0 ? ShipPortalPolicy.WoodAmounts : ShipPortalPolicy.StoneAmounts, out var costPlan), "Portal materials changed.");
        // Order matters: intent is journaled and the transaction marker set before any item is
        // removed. If a removal or the ownership check throws, the marker stays set, which blocks
        // Validate and network updates until recovery from the journal.
        TransactionJournal.Write(token, "portal-upgrade-intent", string.Format("ship={0} from={1} to={2}",
            view.GetZDO().m_uid, previous, previous + 1));
        view.GetZDO().Set("PortableShips.Transaction", "portal-upgrade:" + token);
        foreach (var required in costPlan)
        {
            // costPlan keys are indexes into items, the array the plan was built from; values are
            // the amounts to remove.
            TransactionJournal.Write(token, "portal-cost-intent", items[required.Key].m_dropPrefab.name + ":" + required.Value);
            InputAndFeedback.Require(view.IsOwner() && inventory.ContainsItem(items[required.Key]) &&
                inventory.RemoveItem(items[required.Key], required.Value),
                "Portal payment interrupted. Keep the journal for recovery.");
        }
        InputAndFeedback.Require(view.IsOwner(), "Portal authority changed. Check the journal.");
        if (previous == 0)
        {
            // A new portal id and an empty tag are set only on first install; the stone upgrade
            // keeps both.
            view.GetZDO().Set("PortableShips.PortalId", TransactionJournal.NewId());
            view.GetZDO().Set("PortableShips.PortalTag", "");
        }
        view.GetZDO().Set("PortableShips.PortalLevel", previous + 1);
        TransactionJournal.Write(token, "portal-upgrade-commit", view.GetZDO().m_uid.ToString());
        // Clearing the marker after the level and commit entry are written ends the transaction.
        view.GetZDO().Set("PortableShips.Transaction", "");
        ShipPortalNetwork.Ensure(view);
        InputAndFeedback.Say(previous == 0
            ? "Wooden portal installed on the forward deck. Set its tag on the arch."
            : "Portal upgraded to stone. The tag is preserved.");
    }
    internal void Edit()
    {
        Validate(Player.m_localPlayer, Level, edit: true);
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
    }
    public string GetText() => view.GetZDO().GetString("PortableShips.PortalTag", "");
    public void SetText(string text)
    {
        // Null input is treated as empty; surrounding whitespace is trimmed before the tag is
        // checked in Commit.
        string tag = (text ?? "").Trim();
        var player = Player.m_localPlayer;
        PortableShipsPlugin.Instance.StartCoroutine(BeginAfterInput());

        System.Collections.IEnumerator BeginAfterInput()
        {
            // Waits one frame, then gives up if the portal was destroyed or the local player
            // changed.
            yield return null;
            if (!this || !player || Player.m_localPlayer != player) yield break;
            if (PortableShipsPlugin.Instance.Busy)
            {
                InputAndFeedback.Say("Ship is busy. Try the portal tag again shortly.");
                yield break;
            }
            PortableShipsPlugin.Instance.Run(() => ShipCast.BeginPortal(player, this, tag), true);
        }
    }

    /// <summary>
    /// Id and tag are stored only when level &gt; 0, and the copy is checked against the packed
    /// ship entry; a failing check throws with the ship unchanged.
    /// </summary>
    internal static void Capture(ZNetView view, ItemDrop.ItemData item)
    {
        var zdo = view.GetZDO();
        int level = zdo.GetInt("PortableShips.PortalLevel", 0);
        item.m_customData["PortableShips.PortalLevel"] = level.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        item.m_customData["PortableShips.PortalId"] = level > 0 ? zdo.GetString("PortableShips.PortalId", "") : "";
        item.m_customData["PortableShips.PortalTag"] = level > 0 ? zdo.GetString("PortableShips.PortalTag", "") : "";
        InputAndFeedback.Require(ShipPortalPolicy.Read(item.m_customData,
            item.m_customData["PortableShips.Ship"], out _, out _, out _),
            "Invalid ship portal state; ship unchanged.");
    }
    /// <summary>
    /// Only schemas "6" and "7" carry portal data; any other or missing schema yields level 0 with
    /// empty id and tag.
    /// </summary>
    private static void Read(ItemDrop.ItemData item, out int level, out string id, out string tag)
    {
        level = 0; id = ""; tag = "";
        if (item.m_customData.TryGetValue("PortableShips.Schema", out string schema) && (schema == "6" || schema == "7"))
            InputAndFeedback.Require(ShipPortalPolicy.Read(item.m_customData,
                item.m_customData["PortableShips.Ship"], out level, out id, out tag), "Invalid packed portal state.");
    }
    internal static void ValidatePackedAssets(ItemDrop.ItemData item)
    {
        Read(item, out int level, out _, out _);
        // Portal prefabs for the packed level must exist before unpacking; level 0 needs none.
        if (level > 0) ShipPortalPrefabs.RequireAvailable(level);
    }
    internal static void Restore(ZDO zdo, ItemDrop.ItemData item)
    {
        Read(item, out int level, out string id, out string tag);
        // All three values are written even when empty, so restoring an item with no portal clears
        // any old portal state on the ZDO.
        zdo.Set("PortableShips.PortalLevel", level); zdo.Set("PortableShips.PortalId", id); zdo.Set("PortableShips.PortalTag", tag);
    }
    internal static void Verify(ZDO zdo, ItemDrop.ItemData item)
    {
        Read(item, out int level, out string id, out string tag);
        // Rereads the ZDO after Restore and throws unless level, id and tag all match the item.
        InputAndFeedback.Require(zdo.GetInt("PortableShips.PortalLevel", 0) == level &&
            zdo.GetString("PortableShips.PortalId", "") == id &&
            zdo.GetString("PortableShips.PortalTag", "") == tag, "Ship portal restoration failed. Check the journal.");
    }
}

/// <summary>
/// Game-facing mount that sends hover and use events to the ShipPortal set as Owner by
/// CreateHandle.
/// </summary>
internal sealed class ShipPortalUpgradeHandle : MonoBehaviour, Hoverable, Interactable
{
    internal ShipPortal Owner;
    public string GetHoverName() => "Drakkar portal";
    public string GetHoverText() => Owner ? Owner.Hover() : "";
    public float GetHoverOffset() => 0f;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Ignores held presses, users other than the local player, a missing owner and a stone
        // portal, which has no further upgrade.
        if (hold || user != Player.m_localPlayer || !Owner || Owner.Level >= 2) return false;
        PortableShipsPlugin.Instance.Run(() =>
        {
            // aim: true also requires the player to be hovering this mount.
            Owner.Validate(Player.m_localPlayer, Owner.Level, edit: false, aim: true);
            ShipCast.BeginPortal(Player.m_localPlayer, Owner, null);
        }, false);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
