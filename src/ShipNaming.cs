/*
 * Adds an optional nameplate to ships: a paid upgrade stored in the ship's ZDO, an inscription
 * drawn on the left hull near the helm, and a name that survives packing the ship into an item and
 * unpacking it. Update finds a hull anchor through EnsurePlacement, builds the board lazily from
 * the vanilla sign's font and mesh, and renders the name every frame. Installing and renaming go
 * through Validate and then Commit, which journals the intent and holds a transaction lock in the
 * ZDO while it takes payment. Capture, Restore and Verify copy the flag and name between the ZDO
 * and item custom data, and NamedPackedItems relabels packed items from that data. ShipOccupancy
 * refuses packing while a player is seated, steering or aboard.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace PortableShips;

internal sealed class ShipNaming : MonoBehaviour, TextReceiver
{
    /// <summary>
    /// Passed together to BoonCostPlan, so each prefab name lines up with the amount at the same
    /// index.
    /// </summary>
    private static readonly string[] Costs = NameplateRecipe.Prefabs; private static readonly int[] Amounts = NameplateRecipe.Amounts;
    /// <summary>
    /// retry limits board creation to one attempt every 5 s, and placementRetry limits hull
    /// raycasting to once every 2 s.
    /// </summary>
    private Ship ship; private ZNetView view; private GameObject board; private HullInscription inscription; private float retry, placementRetry;
    /// <summary>
    /// The anchor and normal are kept in ship-local space, so they stay correct as the ship moves.
    /// </summary>
    private bool placed; private Vector3 localAnchor, localNormal;
    /// <summary>
    /// The hull renderer that the cached placement was measured against. A different visible hull
    /// forces a new placement.
    /// </summary>
    private MeshRenderer hullVariant;

    internal static bool Installed(ZDO zdo) => zdo.GetBool("PortableShips.Nameplate");
    /// <summary>
    /// Returns an empty string unless the install flag is set, so a stored name is ignored on a
    /// ship with no plate.
    /// </summary>
    internal static string Name(ZDO zdo) => Installed(zdo) ? zdo.GetString("PortableShips.ShipName") : "";
    private void Awake() { ship = GetComponent<Ship>(); view = GetComponent<ZNetView>(); }
    /// <summary>
    /// Placement is checked before the plate, so the anchor is already known by the time a plate
    /// gets installed.
    /// </summary>
    private void Update()
    {
        if (!Player.m_localPlayer || !view || !view.IsValid()) return;
        bool placement = EnsurePlacement();
        if (!HasPlate) { if (board) board.SetActive(false); return; }
        if (!placement) { if (board) board.SetActive(false); return; }
        if (!board)
        {
            // The deadline is set before the attempt, so a failing CreateBoard is retried at most
            // once every 5 s.
            if (Time.time < retry) return; retry = Time.time + 5f;
            try { CreateBoard(); } catch (Exception ex) { PortableShipsPlugin.Instance.Error("Ship nameplate: " + ex); return; }
        }
        // The board's local transform is reset every frame. The inscription is drawn from the
        // stored anchor, not from the board's own position.
        board.SetActive(true); board.transform.localPosition = Vector3.zero; board.transform.localRotation = Quaternion.identity; inscription.Render(ship, localAnchor, localNormal, Name(view.GetZDO()), hullVariant);
    }

    private bool EnsurePlacement()
    {
        var hull = BoonRuneVisual.VisibleHull(ship);
        // Reuses the cached anchor for as long as the visible hull renderer stays the same.
        if (placed && hull == hullVariant) return true;
        if (Time.time < placementRetry) return false;
        placementRetry = Time.time + 2f; placed = false;
        if (!ship.m_shipControlls || !ship.m_shipControlls.m_attachPoint || !hull) return false;
        try
        {
            Vector3 helm = ship.transform.InverseTransformPoint(ship.m_shipControlls.m_attachPoint.position);
            using BoonRuneVisual.HullSurface surface = new(ship);
            List<RaycastHit> hits = new();
            // Sweeps from 1.4 above to 0.6 below the helm in 0.08 steps, which gives about 26
            // horizontal rays, 1.8 forward of the helm.
            for (float y = helm.y + 1.4f; y >= helm.y - 0.6f; y -= 0.08f)
            {
                // Each ray starts 30 units to the ship's left and points right with length 30, so
                // it only reaches as far as the centre line and can only hit the left hull.
                Ray ray = new(ship.transform.TransformPoint(new Vector3(-30, y, helm.z + 1.8f)), ship.transform.right);
                // A hit counts only if its normal faces outward to the left, with a dot product
                // above 0.4 against the ship's left.
                if (BoonRuneVisual.RayHull(surface.Colliders, ray, 30, out RaycastHit hit) && Vector3.Dot(hit.normal, -ship.transform.right) > .4f) hits.Add(hit);
            }
            if (hits.Count == 0) return false;
            // Takes the middle hit in sweep order. With 26 hits that is index 13, roughly halfway
            // up the usable panel.
            RaycastHit best = hits[hits.Count / 2];
            localAnchor = ship.transform.InverseTransformPoint(best.point); localNormal = ship.transform.InverseTransformDirection(best.normal).normalized;
            hullVariant = hull; placed = true; return true;
        }
        catch (Exception ex) { PortableShipsPlugin.Instance.Error("Hull nameplate placement: " + ex.Message); return false; }
    }
    internal bool UpgradeTarget(Player player, RaycastHit hit) => !HasPlate && HullTarget(hit);
    internal bool HullTarget(RaycastHit hit)
    {
        if (!EnsurePlacement()) return false;
        Vector3 local = ship.transform.InverseTransformPoint(hit.point);
        // The hit must be on the left half, face outward and lie within 0.3 of the anchor's
        // height. The allowed lengthwise window is 2.6 when a plate exists and 0.85 when
        // installing, so installation needs precise aim.
        return local.x < 0 && Vector3.Dot(hit.normal, -ship.transform.right) > .3f && Mathf.Abs(local.z - localAnchor.z) <= (HasPlate ? 2.6f : .85f) && Mathf.Abs(local.y - localAnchor.y) <= .3f;
    }
    private void CreateBoard()
    {
        GameObject source = SignPrefab();
        GameObject clone = new("PortableShips_ShipNameplate");
        // The clone stays inactive under the ship until Update turns it on.
        clone.SetActive(false); clone.transform.SetParent(ship.transform, false);
        try
        {
            inscription = clone.AddComponent<HullInscription>();
            inscription.Font = source.GetComponentInChildren<TMPro.TMP_Text>(true).font;
            inscription.BoardSource = source.GetComponentInChildren<MeshFilter>(true);
            board = clone;
        }
        catch { Destroy(clone); throw; }
    }
    private static GameObject SignPrefab()
    {
        GameObject sign = PrefabManager.Instance.GetPrefab("sign");
        MeshFilter boardMesh = sign ? sign.GetComponentInChildren<MeshFilter>(true) : null;
        // The sign's mesh must be readable, presumably because HullInscription copies its
        // geometry. Any missing asset raises the given message.
        InputAndFeedback.Require(sign && sign.GetComponentInChildren<TMPro.TMP_Text>(true) && boardMesh && boardMesh.sharedMesh && boardMesh.sharedMesh.isReadable && boardMesh.GetComponent<MeshRenderer>(), "Vanilla wooden sign assets unavailable.");
        return sign;
    }
    internal bool HasPlate => view && view.IsValid() && Installed(view.GetZDO());
    internal string CurrentName => view && view.IsValid() ? Name(view.GetZDO()) : "";
    internal string Hover() => Localization.instance.Localize(HasPlate ? "Ship nameplate\n" + CurrentName + "\n[<color=yellow><b>$KEY_Use</b></color>] Name ship" : "Ship nameplate\n[<color=yellow><b>$KEY_Use</b></color>] Install\n2 $item_finewood\n2 $item_coal");
    internal void Validate(Player player, bool installing, string name)
    {
        InputAndFeedback.Require(view && view.IsValid() && EnsurePlacement(), "Hull nameplate position is unavailable.");
        // SignPrefab is called here only to fail before payment if the sign assets are missing.
        if (installing) { InputAndFeedback.Require(ShipPackingService.AimedShip(player, out RaycastHit hit) == ship && UpgradeTarget(player, hit), "Aim at the middle of the left hull panel near the helm to install the nameplate."); SignPrefab(); }
        else InputAndFeedback.Require(board && board.activeInHierarchy && Vector3.Distance(player.transform.position, ship.transform.TransformPoint(localAnchor)) <= 4f, "Move closer to the hull nameplate on the left side near the helm.");
        // Installing is only allowed without a plate and renaming only with one. This rejects a
        // request whose plate state changed after it started.
        InputAndFeedback.Require(HasPlate != installing, "Nameplate upgrade changed. Use the sign again.");
        // A lock left behind by an interrupted Commit blocks every further edit until it is
        // cleared.
        InputAndFeedback.Require(string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.Transaction")), "Ship has an unfinished transaction. Check the journal.");
        InputAndFeedback.Require(PrivateArea.CheckAccess(ship.transform.TransformPoint(localAnchor), 0, true, false), "A ward prevents naming this ship.");
        InputAndFeedback.Require(ShipNameRules.IsValid(name), "Use up to 128 characters on one line, without formatting tags or $.");
        if (installing)
        {
            var items = player.GetInventory().GetAllItems();
            InputAndFeedback.Require(BoonCostPlan.TryCreate(items.Select(i => i.m_dropPrefab ? i.m_dropPrefab.name : "").ToArray(), items.Select(i => i.m_stack).ToArray(), Costs, Amounts, out _), "The nameplate requires 2 Finewood and 2 Coal.");
        }
    }
    internal void Commit(Player player, bool installing, string name, string token)
    {
        // Repeats every check from Validate, because the state may have changed between the
        // request and the commit.
        Validate(player, installing, name);
        InputAndFeedback.Require(ShipPackingAccess.OwnsReservation(view, token), "Ship reservation changed. Use the nameplate again.");
        // remove maps an index into the items snapshot to the count to take from it. It stays
        // empty when renaming, so a rename costs nothing.
        var inventory = player.GetInventory(); var items = inventory.GetAllItems().ToArray(); Dictionary<int, int> remove = new();
        if (installing) InputAndFeedback.Require(BoonCostPlan.TryCreate(items.Select(i => i.m_dropPrefab ? i.m_dropPrefab.name : "").ToArray(), items.Select(i => i.m_stack).ToArray(), Costs, Amounts, out remove), "Nameplate materials changed.");
        // The intent is journaled before the lock is set, so a crash after this point leaves both
        // a record and a lock.
        TransactionJournal.Write(token, "nameplate-intent", $"ship={view.GetZDO().m_uid} install={installing} name={name}"); view.GetZDO().Set("PortableShips.Transaction", "nameplate:" + token);
        try
        {
            foreach (var cost in remove)
            {
                TransactionJournal.Write(token, "nameplate-cost-intent", $"{items[cost.Key].m_dropPrefab.name}:{cost.Value}");
                // Ownership and the stack size are checked again before each removal. Any failure
                // throws and skips the flag and name writes.
                InputAndFeedback.Require(view.IsOwner() && inventory.ContainsItem(items[cost.Key]) && items[cost.Key].m_stack >= cost.Value && inventory.RemoveItem(items[cost.Key], cost.Value), "Nameplate payment interrupted. Check the journal.");
            }
            InputAndFeedback.Require(view.IsOwner(), "Nameplate authority changed. Check the journal.");
            view.GetZDO().Set("PortableShips.Nameplate", true); view.GetZDO().Set("PortableShips.ShipName", name);
            // The lock is cleared only after the commit is journaled.
            TransactionJournal.Write(token, "nameplate-commit", view.GetZDO().m_uid.ToString()); view.GetZDO().Set("PortableShips.Transaction", "");
            InputAndFeedback.Say(installing ? "Nameplate installed. Name your ship." : name.Length > 0 ? "Ship named " + name + "." : "Ship name cleared.");
        }
        catch { PortableShipsPlugin.Instance.Error("Nameplate transaction " + token + " interrupted; lock retained for manual recovery."); throw; }
    }

    internal void Edit() => TextInput.instance.RequestText(this, "Ship name", ShipNameRules.Limit);

    public string GetText() => CurrentName;
    public void SetText(string text) => Submit(text);
    internal void Submit(string name)
    {
        Player player = Player.m_localPlayer;
        IEnumerator Begin()
        {
            // Waits one frame, then gives up if this component was destroyed or the local player
            // changed.
            yield return null; if (!this || !player || Player.m_localPlayer != player) yield break;
            if (PortableShipsPlugin.Instance.Busy) { InputAndFeedback.Say("Ship is busy. Use the nameplate again shortly."); yield break; }
            // A null name becomes empty, and whitespace is trimmed before naming begins.
            PortableShipsPlugin.Instance.Run(() => ShipCast.BeginNaming(player, this, false, (name ?? "").Trim()), true);
        }
        PortableShipsPlugin.Instance.StartCoroutine(Begin());
    }
    internal static void Capture(ZNetView view, ItemDrop.ItemData item)
    {
        bool installed = Installed(view.GetZDO()); string name = Name(view.GetZDO());
        InputAndFeedback.Require(ShipNameRules.IsValid(name), "Ship name data is invalid. Rename it before shrinking.");
        // Stores the flag as "1" or "0". Restore and Verify treat anything other than "1" as not
        // installed.
        item.m_customData["PortableShips.Nameplate"] = installed ? "1" : "0"; item.m_customData["PortableShips.ShipName"] = name;
        NamedPackedItems.Apply(item);
    }
    internal static void Restore(ZDO zdo, ItemDrop.ItemData item)
    {
        // The name is restored only when the flag is "1". Otherwise it is cleared, which matches
        // what Name returns.
        bool installed = item.m_customData.TryGetValue("PortableShips.Nameplate", out string flag) && flag == "1"; zdo.Set("PortableShips.Nameplate", installed); zdo.Set("PortableShips.ShipName", installed && item.m_customData.TryGetValue("PortableShips.ShipName", out string name) ? name : "");
    }
    internal static void Verify(ZDO zdo, ItemDrop.ItemData item)
    {
        bool installed = item.m_customData.TryGetValue("PortableShips.Nameplate", out string flag) && flag == "1"; string expected = item.m_customData.TryGetValue("PortableShips.ShipName", out string name) ? name : "";
        InputAndFeedback.Require(Installed(zdo) == installed && Name(zdo) == expected, "Ship nameplate restoration failed. Check the journal.");
    }
}

internal static class NamedPackedItems
{
    /// <summary>
    /// Animal items are handled by their own type. A ship item takes its stored name if the plate
    /// is installed and the name is valid and non-empty, otherwise "Packed " plus its type label.
    /// SharedData is shallow-copied before renaming, so only this item's m_shared gets the new
    /// name, and the equality check skips repeated copying.
    /// </summary>
    internal static void Apply(ItemDrop.ItemData item) { if (item == null) return; var animal = AnimalIdentification.FromItem(item); if (animal != null) { PackedAnimalItem.Apply(item, animal); return; } ShipType type = ShipIdentification.FromItem(item); if (type == null) return; string custom = item.m_customData.TryGetValue("PortableShips.Nameplate", out string flag) && flag == "1" && item.m_customData.TryGetValue("PortableShips.ShipName", out string name) && ShipNameRules.IsValid(name) && name.Length > 0 ? name : "Packed " + type.Label; if (item.m_shared.m_name == custom) return; item.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(item.m_shared, null); item.m_shared.m_name = custom; }
    /// <summary>
    /// Patches every Inventory.AddItem overload whose first parameter is an item, and names the
    /// item before it is added.
    /// </summary>
    [HarmonyPatch] private static class InventoryNames { private static IEnumerable<MethodBase> TargetMethods() => AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m => m.Name == "AddItem" && m.GetParameters().Length != 0 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)); private static void Prefix(ItemDrop.ItemData __0) => Apply(__0); }
    /// <summary>
    /// Items in the world are renamed after they are validated and after they are loaded from their
    /// ZDO.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "EnsureValid")] private static class DropNames { private static void Postfix(ItemDrop __instance) => Apply(__instance.m_itemData); }
    [HarmonyPatch(typeof(ItemDrop), "LoadFromZDO")] private static class LoadedNames { private static void Postfix(ItemDrop.ItemData itemData) => Apply(itemData); }
}

internal static class ShipOccupancy
{
    internal static void Validate(Ship ship, ZNetView shipView)
    {
        // Goes through every player, local and remote. The first occupancy reason found throws,
        // and Clear lets the loop continue.
        foreach (Player player in Player.GetAllPlayers()) if (player)
        {
            Transform attachment = player.GetAttachPoint(); bool attached = attachment && attachment.GetComponentInParent<Ship>() == ship;
            // A remote player whose transform is synced to this ship's ZDO counts as riding it,
            // even without a local attach point.
            var playerView = player.GetComponent<ZNetView>(); bool replicatedParent = playerView && playerView.IsValid() && playerView.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform) == shipView.GetZDO().m_uid;
            switch (ShipOccupancyPolicy.Evaluate(player == Player.m_localPlayer, attached, player.GetControlledShip() == ship, player.IsSitting(), player.IsSwimming(), player.GetStandingOnShip() == ship, SupportedByShip(player, ship), replicatedParent))
            {
                case ShipOccupancyReason.Seated: throw new InvalidOperationException("Cannot pack this ship while a player is sitting on it. Everyone must stand up and leave the ship first.");
                case ShipOccupancyReason.Helm: throw new InvalidOperationException("A player is using this ship's helm. Release it and leave the ship before packing.");
                case ShipOccupancyReason.Aboard: throw new InvalidOperationException("A player is standing on or attached to this ship. Everyone must leave before packing.");
            }
        }
    }
    internal static bool SupportedByShip(Player player, Ship ship)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "blocker", "vehicle");
        // Casts from 0.2 above the feet down 1.45 and checks hits from nearest to farthest.
        foreach (RaycastHit hit in Physics.RaycastAll(player.transform.position + Vector3.up * .2f, Vector3.down, 1.45f, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (hit.collider.GetComponentInParent<Player>()) continue;
            Ship support = hit.collider.GetComponentInParent<Ship>(); if (!support) support = hit.collider.GetComponentInParent<MobileShipPortal>()?.Attachment?.Ship;
            // The nearest hit that is not a player decides the result. It must be a floor-like
            // surface, with normal.y above 0.35, that belongs to this ship or to a portal attached
            // to it.
            return hit.normal.y > .35f && support == ship;
        }
        return false;
    }
}
