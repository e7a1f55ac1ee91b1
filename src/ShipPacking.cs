/*
 * Harmony patches and ship components that let one player at a time take a short lease on a ship
 * before shrinking it into an inventory item or changing its upgrades. A client calls a Begin
 * method, which claims ownership if the ship has none and sends RequestRpc with an operation code.
 * The current owner checks that request, writes a 10-second lease, hands ownership to the
 * requester and replies. While the lease is live, or a transaction marker is set, container RPCs
 * are refused and Ship.UpdateOwner is skipped, so ownership stays put. Pack checks the lease,
 * moves the ship into an item, destroys it, then waits for the ZDO to vanish before marking the
 * item ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PortableShips
{
    /// <summary>
    /// Refuses the ship's storage requests while the ship is reserved, so cargo cannot be opened,
    /// stacked or taken during a shrink or upgrade.
    /// </summary>
    [HarmonyPatch]
    internal static class GuardReservedShipStorage
    {
        /// <summary>
        /// Harmony patches every method yielded here with the same Prefix.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Container), "RPC_RequestOpen");
            yield return AccessTools.Method(typeof(Container), "RPC_RequestStack");
            yield return AccessTools.Method(typeof(Container), "RPC_RequestTakeAll");
        }

        /// <summary>
        /// Returning false makes Harmony skip the original RPC handler; returning true lets
        /// unreserved ships and non-ship containers behave as normal.
        /// </summary>
        private static bool Prefix(Container __instance, long uid, MethodBase __originalMethod)
        {
            Ship ship = __instance.GetComponentInParent<Ship>();
            if (!ship) return true;
            var view = ship.GetComponent<ZNetView>();
            if (!ShipPackingAccess.IsReserved(view)) return true;
            // Only the owner answers, so the requester gets one denial instead of one from each
            // peer; peers that are not the owner drop the request silently.
            if (view.IsOwner())
            {
                // Maps each request to its matching response RPC; anything other than Open or
                // Stack is taken to be TakeAll, which holds because TargetMethods yields only
                // these three.
                string response = __originalMethod.Name == "RPC_RequestOpen"
                    ? "RPC_OpenResponse"
                    : __originalMethod.Name == "RPC_RequestStack"
                        ? "RPC_StackResponse"
                        : "RPC_TakeAllResponse";
                view.InvokeRPC(uid, response, false);
            }
            return false;
        }
    }

    /// <summary>
    /// Client-side backstop: a grant that arrives while the ship is reserved is turned into a
    /// denial before the game handles it.
    /// </summary>
    [HarmonyPatch]
    internal static class GuardReservedShipStorageReply
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Container), "RPC_OpenResponse");
            yield return AccessTools.Method(typeof(Container), "RPC_StackResponse");
            yield return AccessTools.Method(typeof(Container), "RPC_TakeAllResponse");
        }

        private static void Prefix(Container __instance, ref bool granted)
        {
            Ship ship = __instance.GetComponentInParent<Ship>();
            if (ship && ShipPackingAccess.IsReserved(ship.GetComponent<ZNetView>())) granted = false;
        }
    }

    /// <summary>
    /// While a reservation is live the game's own owner selection is suppressed, so the ownership
    /// that Request hands to the requester is not taken back before Pack runs.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "UpdateOwner")]
    internal static class KeepShrinkAuthority
    {
        private static bool Prefix(Ship __instance)
        {
            return !ShipPackingAccess.IsReserved(__instance.GetComponent<ZNetView>());
        }
    }

    /// <summary>
    /// Adds the packing and upgrade components once per supported ship; ships with no
    /// ShipIdentification match, or already carrying ShipPackingAccess, are left alone.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Start")]
    internal static class RegisterShipPackingAccess
    {
        private static void Postfix(Ship __instance)
        {
            if (ShipIdentification.FromShip(__instance) == null || __instance.GetComponent<ShipPackingAccess>()) return;
            __instance.gameObject.AddComponent<ShipPackingAccess>().Initialize(__instance);
            __instance.gameObject.AddComponent<BoonRuneVisual>();
            __instance.gameObject.AddComponent<ShipNaming>();
            __instance.gameObject.AddComponent<WindHorn>();
            __instance.gameObject.AddComponent<ShipUpgradeRefund>();
            __instance.gameObject.AddComponent<HullReinforcement>();
            // The portal component goes only onto ships whose ZDO IsDrakkar accepts.
            if (ShipPortal.IsDrakkar(__instance.GetComponent<ZNetView>().GetZDO()))
                __instance.gameObject.AddComponent<ShipPortal>();
        }
    }

    /// <summary>
    /// Per-ship owner of the reservation protocol and of hover and interact handling. Requested and
    /// Rejection are local state for the requester: Rejection stays empty until the owner replies,
    /// and an empty reply means the lease was granted.
    /// </summary>
    internal sealed class ShipPackingAccess : MonoBehaviour, Hoverable, Interactable
    {
        internal string Requested = "";
        internal string Rejection = "";

        private const string RequestRpc = "PortableShips.RequestShrink";
        private const string ReplyRpc = "PortableShips.ShrinkReply";
        /// <summary>
        /// ZDO keys for the lease token and its expiry, which is stored in ZNet time ticks.
        /// </summary>
        private const string Lease = "PortableShips.ShrinkLease";
        private const string Expires = "PortableShips.ShrinkExpires";
        private Ship ship;
        private ZNetView view;

        /// <summary>
        /// Must run before any Begin method or IsReserved check through this component, because it
        /// binds the view and registers both RPC handlers.
        /// </summary>
        internal void Initialize(Ship target)
        {
            ship = target;
            view = target.GetComponent<ZNetView>();
            view.Register(RequestRpc, new Action<long, string, int>(Request));
            view.Register(ReplyRpc, new Action<long, string, string>(Reply));
        }

        /// <summary>
        /// A ship counts as reserved if a transaction marker is set, whatever the lease says;
        /// otherwise only while a non-empty lease has an expiry later than network time.
        /// </summary>
        internal static bool IsReserved(ZNetView view)
        {
            if (!view || !view.IsValid()) return false;
            if (!string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.Transaction"))) return true;
            if (!ZNet.instance || string.IsNullOrEmpty(view.GetZDO().GetString(Lease)))
                return false;
            return view.GetZDO().GetLong(Expires) > ZNet.instance.GetTime().Ticks;
        }

        /// <summary>
        /// True only for the current owner holding an unexpired lease whose token matches, so a
        /// stale or foreign token fails even if the ship is still reserved.
        /// </summary>
        internal static bool OwnsReservation(ZNetView view, string token)
        {
            return ZNet.instance && view && view.IsValid() && view.IsOwner()
                && view.GetZDO().GetString(Lease) == token
                && view.GetZDO().GetLong(Expires) > ZNet.instance.GetTime().Ticks;
        }

        /// <summary>
        /// Operation code 0 asks for a shrink and 1 asks to install the Boon. Resetting Rejection
        /// first means an old reply cannot be mistaken for this one.
        /// </summary>
        internal void BeginRequest(string token, bool installingBoon = false)
        {
            Requested = token; Rejection = "";
            if (!view.HasOwner()) view.ClaimOwnership();
            view.InvokeRPC(RequestRpc, token, installingBoon ? 1 : 0);
        }

        /// <summary>
        /// Code 2 installs the nameplate and needs it absent; code 3 edits it and needs it present.
        /// </summary>
        internal void BeginNameRequest(string token, bool installing)
        {
            Requested = token; Rejection = "";
            if (!view.HasOwner()) view.ClaimOwnership();
            view.InvokeRPC(RequestRpc, token, installing ? 2 : 3);
        }

        /// <summary>
        /// Code 4 installs the horn and needs it absent; code 5 needs it installed.
        /// </summary>
        internal void BeginHornRequest(string token, bool installing)
        {
            Requested = token; Rejection = "";
            if (!view.HasOwner()) view.ClaimOwnership();
            view.InvokeRPC(RequestRpc, token, installing ? 4 : 5);
        }

        /// <summary>
        /// Code 6 + level installs the next portal level, so level 0 sends 6 and level 1 sends 7;
        /// editing sends 8, which needs a level above 0.
        /// </summary>
        internal void BeginPortalRequest(string token, int level, bool edit)
        {
            Requested = token; Rejection = "";
            if (!view.HasOwner()) view.ClaimOwnership();
            view.InvokeRPC(RequestRpc, token, edit ? 8 : 6 + level);
        }

        /// <summary>
        /// Code 9 + tier, with tier being the current reinforcement level that Request checks
        /// against the ZDO.
        /// </summary>
        internal void BeginHullRequest(string token, int tier)
        {
            Requested = token; Rejection = "";
            if (!view.HasOwner()) view.ClaimOwnership();
            view.InvokeRPC(RequestRpc, token, 9 + tier);
        }

        /// <summary>
        /// Code 12 reclaims a ship whose deploy transaction was interrupted, so it skips the usual
        /// reserved check.
        /// </summary>
        internal void BeginRecoveryRequest(string token)
        {
            Requested = token; Rejection = ""; if (!view.HasOwner()) view.ClaimOwnership();
            view.InvokeRPC(RequestRpc, token, 12);
        }

        /// <summary>
        /// Runs on every peer, but only the owner acts. Each Require failure ends the handler, and
        /// the catch sends the reason back to the sender.
        /// </summary>
        private void Request(long sender, string token, int operation)
        {
            if (!view.IsValid() || !view.IsOwner()) return;
            try
            {
                // Tokens must be 32-digit GUIDs in "N" format; operation codes outside 0 to 12 are
                // rejected.
                InputAndFeedback.Require(Guid.TryParseExact(token, "N", out _), "Invalid shrink request.");
                InputAndFeedback.Require(operation >= 0 && operation <= 12, "Unsupported ship action.");
                // Recovery needs the marker "deploy:" + token and no live lease: it passes when
                // the lease is empty or has expired, and fails while another lease is still
                // running.
                if (operation == 12)
                    InputAndFeedback.Require(view.GetZDO().GetString("PortableShips.Transaction") == "deploy:" + token && (view.GetZDO().GetString(Lease) == "" || view.GetZDO().GetLong(Expires) <= ZNet.instance.GetTime().Ticks), "This ship has no matching interrupted deployment, or recovery is already active.");
                else
                    InputAndFeedback.Require(!IsReserved(view), "Another player is already shrinking this ship, or it has an unfinished transaction.");
                // Checks that the upgrade state is still what the client saw when it chose the
                // code. For example, code 7 needs PortalLevel 1 on a Drakkar, and code 10 needs
                // HullReinforcement 1.
                if (operation != 12) { if (operation <= 1)
                        InputAndFeedback.Require(operation == 1
                            ? !SkidbladnirBoon.IsInstalled(view)
                            : SkidbladnirBoon.IsInstalled(view), operation == 1
                            ? "Skíðblaðnir's Boon is already installed."
                            : "This ship needs Skíðblaðnir's Boon before shrinking.");
                    else if (operation <= 3)
                        InputAndFeedback.Require(ShipNaming.Installed(view.GetZDO()) == (operation == 3),
                            "Ship nameplate upgrade changed. Use the sign again.");
                    else if (operation <= 5)
                        InputAndFeedback.Require(WindHorn.Installed(view.GetZDO()) == (operation == 5),
                            "Ship horn upgrade changed. Try again.");
                    else if (operation >= 9)
                        InputAndFeedback.Require(view.GetZDO().GetInt("PortableShips.HullReinforcement") == operation - 9,
                            "Hull reinforcement changed. Try again.");
                    else
                        InputAndFeedback.Require(ShipPortal.IsDrakkar(view.GetZDO()) && (operation == 8
                                ? view.GetZDO().GetInt("PortableShips.PortalLevel") > 0
                                : view.GetZDO().GetInt("PortableShips.PortalLevel") == operation - 6),
                            "Drakkar portal upgrade changed. Try again.");
                }
                // Finds the requesting player as the character whose ZDO the sender owns; a dead
                // or missing player ends the request.
                var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetComponent<ZNetView>() && p.GetComponent<ZNetView>().IsValid() && p.GetComponent<ZNetView>().GetZDO().GetOwner() == sender);
                InputAndFeedback.Require(player && !player.IsDead(), "Player is no longer nearby.");
                // Range is measured to the closest point of any enabled solid collider, not to the
                // ship's origin, so a long hull can be reached from either end within 8 m.
                InputAndFeedback.Require(ship.GetComponentsInChildren<Collider>().Any(c => c.enabled && !c.isTrigger && Vector3.Distance(player.transform.position, c.bounds.ClosestPoint(player.transform.position)) <= 8f), "Move closer to the ship.");
                if (operation == 0) ShipOccupancy.Validate(ship, view);
                // Both each child container's in-use flag and the ship ZDO's in-use variable must
                // be clear.
                InputAndFeedback.Require(ship.GetComponentsInChildren<Container>(true).All(c => !c.IsInUse()) && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0, "Close the ship's storage before shrinking.");
                // The lease is written before the handover so the requester receives it with
                // ownership, and it expires on its own after 10 seconds if never released.
                view.GetZDO().Set(Lease, token);
                view.GetZDO().Set(Expires, ZNet.instance.GetTime().AddSeconds(10d).Ticks);
                // Pushes the ZDO, now carrying the lease, to the sender before ownership moves to
                // them.
                ZDOMan.instance.ForceSendZDO(sender, view.GetZDO().m_uid);
                view.GetZDO().SetOwner(sender);
                view.InvokeRPC(sender, ReplyRpc, token, "");
            }
            catch (Exception ex)
            {
                // InvalidOperationException messages go back to the player as they are; any other
                // exception is logged and replaced with a generic message.
                if (ex is InvalidOperationException) view.InvokeRPC(sender, ReplyRpc, token, ex.Message);
                else { PortableShipsPlugin.Instance.Error("Shrink authority request failed: " + ex); view.InvokeRPC(sender, ReplyRpc, token, "Could not prepare this ship. Check the PortableShips log."); }
            }
        }

        private void Reply(long sender, string token, string error)
        {
            // Replies with a token other than the one this client is waiting on are ignored, so a
            // late reply cannot overwrite a newer request's result.
            if (token == Requested) Rejection = error;
        }

        /// <summary>
        /// Clears the lease only when this client owns the ship, holds the same token, and no
        /// transaction marker is set; once Pack has marked the ship, the lock stays. Requested is
        /// always cleared.
        /// </summary>
        internal void Release(string token)
        {
            if (view && view.IsValid() && view.IsOwner() && view.GetZDO().GetString(Lease) == token
                && string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.Transaction")))
            {
                view.GetZDO().Set(Lease, ""); view.GetZDO().Set(Expires, 0L);
            }
            Requested = "";
        }

        public string GetHoverName()
        {
            // A custom nameplate name wins; otherwise the ship type's label is used, and "Ship" if
            // no type matches.
            string custom = ShipNaming.Name(view.GetZDO());
            return custom.Length > 0 ? custom : ShipIdentification.FromShip(ship)?.Label ?? "Ship";
        }
        public string GetHoverText()
        {
            Player observer = Player.m_localPlayer;
            // Shows nothing unless the local player can act and is aiming at this ship from
            // outside within range.
            if (!observer || !InputAndFeedback.CanAct(observer) || ShipPackingService.AimedShip(observer, out RaycastHit hit) != ship) return "";
            var hull = ship.GetComponent<HullReinforcement>();
            // Hover priority is hull reinforcement first, then the nameplate outside the Boon
            // area, then the Boon offer, and last the shrink prompt.
            if (hull && hull.Target(hit))
                return hull.Hover() + (SkidbladnirBoon.IsInstalled(view)
                    ? "\n[<color=yellow><b>" + PortableShipsPlugin.Instance.PackKey.Value + "</b></color>] Shrink" : "");
            var naming = ship.GetComponent<ShipNaming>();
            if (naming && !BoonInteractionArea(hit.point) && naming.HullTarget(hit)) return naming.Hover();
            if (!SkidbladnirBoon.IsInstalled(view)) return SkidbladnirBoon.Hover(observer, ship, hit);
            return GetHoverName() + "\n[<color=yellow><b>" + PortableShipsPlugin.Instance.PackKey.Value + "</b></color>] Shrink";
        }
        /// <summary>
        /// The offset is taken from the same PackDistance setting used as the aiming range.
        /// </summary>
        public float GetHoverOffset() { return PortableShipsPlugin.Instance.PackDistance.Value; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held interactions and those from players other than the local one are refused.
            if (hold || user != Player.m_localPlayer) return false;
            Player player = Player.m_localPlayer;
            var hull = ship.GetComponent<HullReinforcement>();
            // Follows the same priority as GetHoverText, so the prompt shown matches the action
            // taken.
            if (hull && ShipPackingService.AimedShip(player, out RaycastHit hullHit) == ship && hull.Target(hullHit))
            { PortableShipsPlugin.Instance.Run(() => hull.Begin(player), false); return true; }
            var naming = ship.GetComponent<ShipNaming>();
            if (naming && ShipPackingService.AimedShip(player, out RaycastHit nameHit) == ship
                && !BoonInteractionArea(nameHit.point) && naming.HullTarget(nameHit))
            {
                PortableShipsPlugin.Instance.Run(() => {
                    // Editing or naming is refused while any reservation or transaction is active.
                    InputAndFeedback.Require(!IsReserved(view), "Ship is busy. Use the nameplate again shortly.");
                    if (naming.HasPlate) { naming.Validate(player, false, naming.CurrentName); naming.Edit(); return; }
                    ShipCast.BeginNaming(player, naming, true, ""); }, false);
                return true;
            }
            // When the Boon is already installed a plain interact does nothing.
            if (SkidbladnirBoon.IsInstalled(view)) return false;
            PortableShipsPlugin.Instance.Run(() => ShipCast.BeginBoon(Player.m_localPlayer, ship), false);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// A point counts as the Boon spot when it is near the helm and lies no more than 0.55 m
        /// forward of the helm's attach point along the ship's local z axis. For example, attach z
        /// of -3 and point z of -2.6 give 0.4, which is inside.
        /// </summary>
        private bool BoonInteractionArea(Vector3 point)
        {
            ShipControlls controls = ship.m_shipControlls;
            if (!controls || !controls.m_attachPoint || !SkidbladnirBoon.NearHelm(ship, point)) return false;
            return ship.transform.InverseTransformPoint(point).z
                - ship.transform.InverseTransformPoint(controls.m_attachPoint.position).z <= 0.55f;
        }
    }

    internal static class ShipPackingService
    {
        internal static Ship AimedShip(Player player)
        {
            return AimedShip(player, out _);
        }

        /// <summary>
        /// Returns a supported ship whose exterior the player is aiming at within PackDistance, or
        /// null. A direct ray hit is tried first, then a 0.25 m sphere sweep that tolerates
        /// slightly imprecise aim.
        /// </summary>
        internal static Ship AimedShip(Player player, out RaycastHit hit)
        {
            hit = default;
            PortableShipsPlugin plugin = PortableShipsPlugin.Instance;
            Camera camera = Utils.GetMainCamera();
            if (!camera) return null;
            // Casts from the screen centre, the crosshair, out to 50 m.
            Ray ray = camera.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f));
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character", "character_net", "character_ghost");
            bool hitScene = InputAndFeedback.AimHit(ray, 50f, mask, player, out hit);
            var ship = hitScene ? hit.collider.GetComponentInParent<Ship>() : null;
            // The direct hit wins only if it is on a supported ship's exterior and within packing
            // range.
            if (ship && Vector3.Distance(player.transform.position, hit.point) <= plugin.PackDistance.Value && ShipIdentification.FromShip(ship) != null
                && ShipHullTarget.IsExterior(player, ship, hit)) return ship;

            // With no scene hit, the sweep may look the full 50 m.
            float sceneDistance = hitScene ? hit.distance : 50f;
            foreach (RaycastHit candidate in Physics.SphereCastAll(ray, 0.25f, 50f, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                // Skips the player's own colliders, since the sweep starts at the camera.
                if (candidate.collider.GetComponentInParent<Player>() == player) continue;
                Ship candidateShip = candidate.collider.GetComponentInParent<Ship>();
                if (!candidateShip) continue;
                // Another ship lying beyond what the ray struck is hidden behind it, so it is
                // skipped.
                if (hitScene && ship != candidateShip && candidate.distance > sceneDistance) continue;
                // When the ray struck a non-hull part of this same ship, the sweep may reach its
                // hull only 0.35 m deeper. For example, with a scene hit at 4 m, a hull point at
                // 4.3 m passes and one at 4.5 m does not.
                if (hitScene && ship == candidateShip && !ShipHullTarget.IsHullCollider(candidateShip, hit.collider)
                    && candidate.distance > sceneDistance + 0.35f) continue;
                if (Vector3.Distance(player.transform.position, candidate.point) > plugin.PackDistance.Value) continue;
                if (ShipIdentification.FromShip(candidateShip) == null
                    || !ShipHullTarget.IsExterior(player, candidateShip, candidate)) continue;
                hit = candidate;
                return candidateShip;
            }
            // No candidate passed, so the out hit is reset and null is returned.
            hit = default;
            return null;
        }

        /// <summary>
        /// The checks run in order and the first failure throws, so the player sees one reason at a
        /// time.
        /// </summary>
        internal static void ValidateTarget(Player player, Ship ship)
        {
            InputAndFeedback.Require(ship && AimedShip(player) == ship,
                "Keep aiming at the same ship within packing range.");
            var view = ship.GetComponent<ZNetView>();
            InputAndFeedback.Require(view && view.IsValid(), "Ship is no longer available.");
            InputAndFeedback.Require(SkidbladnirBoon.IsInstalled(view), "This ship needs Skíðblaðnir's Boon. Upgrade the outer hull beside the helm first.");
            InputAndFeedback.Require(string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.Transaction")),
                "This ship has an unfinished PortableShips transaction. Check the journal before recovery.");
            InputAndFeedback.Require(PrivateArea.CheckAccess(ship.transform.position, 0f, true, false), "A ward prevents packing this ship.");
            ShipOccupancy.Validate(ship, view);
            var body = ship.GetComponent<Rigidbody>();
            // A ship counts as settled below 0.8 m/s; a ship without a rigidbody passes.
            InputAndFeedback.Require(!body || body.linearVelocity.magnitude < 0.8f, "Wait for the ship to stop moving.");
            InputAndFeedback.Require(player.GetInventory().HaveEmptySlot(),
                "Free an inventory slot before packing.");
        }

        /// <summary>
        /// Needs a reservation token that the caller obtained through BeginRequest. Every check
        /// comes before any change; after the item is added, failures leave a recoverable state
        /// instead of a half-deleted ship.
        /// </summary>
        internal static void Pack(Player player, Ship ship, string reservation)
        {
            PortableShipsPlugin plugin = PortableShipsPlugin.Instance;
            ValidateTarget(player, ship);
            ShipType type = ShipIdentification.FromShip(ship);
            InputAndFeedback.Require(type != null, "Only Karve, Longship and Drakkar are supported.");
            ShipIdentification.Resolve(type);
            ZNetView view = ship.GetComponent<ZNetView>();
            // Confirms that the lease granted by the previous owner still belongs to this client
            // and has not expired.
            InputAndFeedback.Require(ShipPackingAccess.OwnsReservation(view, reservation), "Ship reservation changed. Try shrinking again.");
            // Refuses ships with any child network object other than the ship's own view.
            InputAndFeedback.Require(ship.GetComponentsInChildren<ZNetView>(true).All(v => v == view), "Attached network objects detected; packing blocked.");
            Container[] containers = ShipCargoDropService.Validate(ship, view);
            Inventory inventory = player.GetInventory();

            ship.GetComponent<HullReinforcement>()?.Refresh();
            var wear = ship.GetComponent<WearNTear>();
            // Health is saved as a 0 to 1 fraction of max health, with max health used as the
            // default. For example, ZDO health 600 of 1000 gives 0.6.
            float health = Mathf.Clamp(view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) / wear.m_health, 0f, 1f);
            InputAndFeedback.Require(health > 0f, "This ship is already destroyed.");

            // The transaction id links the item, the ship marker and the journal entries.
            string tx = TransactionJournal.NewId();
            ItemDrop.ItemData item = PackedShipItem.Create(type, health, tx);
            HullReinforcement.Capture(ship, item);
            ShipNaming.Capture(view, item);
            WindHorn.Capture(view, item);
            ShipPortal.Capture(view, item);
            // Upgrade data from the LongshipUpgrades compatibility layer is stored under a kind
            // tag only when Capture returns a payload.
            var upgradePayload = PortableShips.Compatibility.LongshipUpgradesCompatibility.Capture(ship, type);
            if (upgradePayload != null)
            {
                item.m_customData["PortableShips.LongshipUpgrades"] = upgradePayload.Encode();
                item.m_customData["PortableShips.UpgradeKind"] = "LongshipUpgrades:1";
            }
            ShipAddonAPI.Capture(ship, item);
            // Room, Boon and occupancy are checked again just before the pack-intent journal
            // entry.
            InputAndFeedback.Require(inventory.CanAddItem(item), "No room for the packed ship.");
            InputAndFeedback.Require(SkidbladnirBoon.IsInstalled(view), "Skíðblaðnir's Boon is required before shrinking.");
            ShipOccupancy.Validate(ship, view);
            TransactionJournal.Write(tx, "pack-intent", $"player={player.GetPlayerID()} ship={type.Prefab} zdo={view.GetZDO().m_uid} position={ship.transform.position}");

            // Busy stays true on success until Complete's finally runs; the catch clears it on
            // failure.
            plugin.Busy = true;
            bool marked = false;
            try
            {
                // The item goes into the inventory before the transaction marker is set on the
                // ship. The marked flag records whether that marker exists yet.
                InputAndFeedback.Require(inventory.AddItem(item) && inventory.ContainsItem(item), "Unable to reserve an inventory slot.");
                // From here on, the catch keeps both the item and the ship marker for manual
                // recovery instead of rolling back.
                view.GetZDO().Set("PortableShips.Transaction", tx);
                marked = true;
                // Cargo is dropped before the ship is destroyed, and it carries the same
                // transaction id.
                ShipCargoDropService.Drop(containers, ship, view, tx);
                // Checks again that ownership and the reserved item survived the cargo drop before
                // deleting anything.
                InputAndFeedback.Require(view.IsOwner() && inventory.ContainsItem(item), "Ship authority or reserved item changed.");
                ShipOccupancy.Validate(ship, view);
                ZDOID uid = view.GetZDO().m_uid;
                ZDOMan manager = ZDOMan.instance;
                TransactionJournal.Write(tx, "ship-delete-intent", uid.ToString());
                // The delete intent is journaled before the destroy, so an interruption between
                // the two can be traced.
                view.Destroy();
                plugin.StartCoroutine(Complete(player, inventory, item, manager, uid, tx));
            }
            catch
            {
                plugin.Busy = false;
                // The item is removed only when the ship was never marked; the exception is always
                // rethrown to the caller.
                if (!marked) inventory.RemoveItem(item);
                else plugin.Error("Transaction " + tx + " interrupted. Pending item and ship lock retained; inspect journal and cargo before recovery.");
                throw;
            }
        }

        /// <summary>
        /// Finishes a pack once the ship's ZDO is gone. It waits while the ZDO still exists and the
        /// session, scene and local player are unchanged, for at most 15 real seconds.
        /// </summary>
        private static IEnumerator Complete(Player player, Inventory inventory, ItemDrop.ItemData packed,
            ZDOMan manager, ZDOID uid, string tx)
        {
            PortableShipsPlugin plugin = PortableShipsPlugin.Instance;
            float until = Time.realtimeSinceStartup + 15f;
            // Checking ZDOMan.instance against the saved manager catches a world change during the
            // wait.
            while (ZDOMan.instance == manager && ZNetScene.instance && player && Player.m_localPlayer == player
                && manager.GetZDO(uid) != null && Time.realtimeSinceStartup < until)
                yield return null;
            try
            {
                // A timeout, a changed session or player, or a missing item all leave the item not
                // ready, with an error and a message to the player.
                if (ZDOMan.instance != manager || !ZNetScene.instance || !player || Player.m_localPlayer != player
                    || manager.GetZDO(uid) != null || !inventory.ContainsItem(packed))
                {
                    plugin.Error("Transaction " + tx + ": pack acknowledgement uncertain; reserved item remains unusable. Manual recovery required.");
                    InputAndFeedback.Say("Pack confirmation interrupted. Keep the pending item and consult the journal.");
                    yield break;
                }
                TransactionJournal.Write(tx, "pack-commit", uid.ToString());
                // Only here does the item's state become "ready"; raising m_onChanged makes the
                // inventory reflect the change.
                packed.m_customData["PortableShips.State"] = "ready";
                inventory.m_onChanged?.Invoke();
                InputAndFeedback.Say("Ship packed. Cargo was dropped at its original location.");
            }
            finally { plugin.Busy = false; }
        }
    }
}
