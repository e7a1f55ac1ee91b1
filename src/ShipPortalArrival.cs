/*
 * Takes over the local player's teleport when its destination is a portal endpoint riding on a
 * ship, so the arrival point follows the ship as it moves. The Entry prefix checks both endpoints
 * and leaves a Journey in the static candidate. The Capture postfix copies that Journey onto a
 * ShipPortalArrival component, but only when TeleportTo reports success. While that component
 * holds a journey, FollowDestination replaces the player's teleport update with Step. Step keeps
 * retargeting onto the ship's deck and ends either with Finish on the ship or with Return to the
 * departure pose, which is itself recomputed against the source ship if it is loaded.
 */
namespace PortableShips;

using HarmonyLib;
using System.Linq;
using UnityEngine;

internal sealed class ShipPortalArrival : MonoBehaviour
{
    /// <summary>
    /// Harmony field references give read and write access to the Player's private teleport fields,
    /// so Step and Finish can drive the timer, cooldown, flag and target pose directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> Timer =
        AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
    private static readonly AccessTools.FieldRef<Player, float> Cooldown =
        AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");
    private static readonly AccessTools.FieldRef<Player, bool> Teleporting =
        AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
    private static readonly AccessTools.FieldRef<Player, Vector3> TargetPosition =
        AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
    private static readonly AccessTools.FieldRef<Player, Quaternion> TargetRotation =
        AccessTools.FieldRefAccess<Player, Quaternion>("m_teleportTargetRot");
    private static readonly AccessTools.FieldRef<Player, float> MaxAir =
        AccessTools.FieldRefAccess<Player, float>("m_maxAirAltitude");
    private static readonly System.Action<Player> ResetCloth =
        AccessTools.MethodDelegate<System.Action<Player>>(AccessTools.Method(typeof(Player), "ResetCloth"));
    /// <summary>
    /// Hands the pending journey from the Entry prefix to the Capture postfix. Entry's Postfix and
    /// Finalizer null it again, so it lives only for the length of one Teleport call, even when
    /// that call throws.
    /// </summary>
    private static Journey candidate;
    /// <summary>
    /// A null journey means no arrival is in progress. Both Finish and any abort in Step clear it,
    /// which hands the update back to the game's own code.
    /// </summary>
    private Journey journey;
    /// <summary>
    /// Unscaled time before which Step will not request the destination ZDOs again.
    /// </summary>
    private float requestAt;
    /// <summary>
    /// Becomes true once the destination ship's ZDO has been seen. After that, the ship's ZDO
    /// disappearing returns the player at once instead of waiting out the 25 s grace.
    /// </summary>
    private bool sawParent;

    /// <summary>
    /// Snapshot taken at departure. Id and Tag must still match the destination ship during travel.
    /// OriginLocal and OriginRelativeRotation are relative to the source ship, so Return can land
    /// the player on that ship's current deck.
    /// </summary>
    private sealed class Journey
    {
        internal ZDOID Portal;
        internal ZDOID Parent;
        internal string Id = "";
        internal string Tag = "";
        internal ZDOID SourceShip;
        internal Vector3 Origin;
        internal Vector3 OriginLocal;
        internal Quaternion OriginRotation;
        internal Quaternion OriginRelativeRotation;
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static class Entry
    {
        /// <summary>
        /// Returning true lets the game's teleport run; returning false cancels it. Only the local
        /// player, and only when not already teleporting, gets any checks.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            candidate = null;
            if (player != Player.m_localPlayer || player.IsTeleporting())
            {
                return true;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                return true;
            }

            ZDO endpoint = view.GetZDO();
            // A departure from a ship portal needs a valid, unblocked parent ship whose non-empty
            // portal tag equals the endpoint's tag. Otherwise the teleport is cancelled without a
            // message.
            if (ShipPortalPrefabs.IsPortal(endpoint))
            {
                ZDO sourceParent = ZDOMan.instance.GetZDO(endpoint.GetZDOID(ShipPortalNetwork.Parent));
                if (!ShipPortalNetwork.ValidParent(sourceParent, endpoint)
                    || ShipPortalNetwork.Blocked(sourceParent)
                    || sourceParent.GetString("PortableShips.PortalTag", "").Length == 0
                    || sourceParent.GetString("PortableShips.PortalTag", "") != endpoint.GetString(ZDOVars.s_tag, ""))
                {
                    return false;
                }
            }

            // Only a ship-portal destination creates a journey. Any other destination falls
            // through to the game with candidate still null.
            ZDO destination = ZDOMan.instance.GetZDO(endpoint.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (!ShipPortalPrefabs.IsPortal(destination))
            {
                return true;
            }
            if (destination.GetString(ZDOVars.s_tag, "").Length == 0)
            {
                return false;
            }
            ZDOID destinationParentId = destination.GetZDOID(ShipPortalNetwork.Parent);
            ZDO destinationParent = ZDOMan.instance.GetZDO(destinationParentId);
            // A destination parent that is not yet loaded on this client is allowed through. Step
            // requests it and waits, returning the player if it never appears.
            if (destinationParent != null
                && (!ShipPortalNetwork.ValidParent(destinationParent, destination)
                    || ShipPortalNetwork.Blocked(destinationParent)))
            {
                InputAndFeedback.Say("Drakkar portal is busy or unavailable. Try again shortly.");
                return false;
            }

            Journey journey = new()
            {
                Portal = destination.m_uid,
                Parent = destinationParentId,
                Id = destination.GetString("PortableShips.PortalId", ""),
                Tag = destination.GetString(ZDOVars.s_tag, ""),
                Origin = player.transform.position,
                OriginRotation = player.transform.rotation
            };
            // Prefers the ship the player stands on. If there is none, it uses the loaded ship
            // hosting the source endpoint. Without either, the return pose stays absolute in world
            // space.
            Ship sourceShip = player.GetStandingOnShip();
            if (!sourceShip && ShipPortalPrefabs.IsPortal(endpoint))
            {
                GameObject hostShip = ZNetScene.instance.FindInstance(endpoint.GetZDOID(ShipPortalNetwork.Parent));
                sourceShip = hostShip ? hostShip.GetComponent<Ship>() : null;
            }
            if (sourceShip)
            {
                journey.SourceShip = sourceShip.GetComponent<ZNetView>().GetZDO().m_uid;
                journey.OriginLocal = sourceShip.transform.InverseTransformPoint(player.transform.position);
                journey.OriginRelativeRotation = Quaternion.Inverse(sourceShip.transform.rotation) * player.transform.rotation;
            }
            candidate = journey;
            return true;
        }

        private static void Postfix()
        {
            candidate = null;
        }

        /// <summary>
        /// Runs even when Teleport throws. It returns the exception unchanged, so the exception
        /// still propagates after candidate is cleared.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            candidate = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    private static class Capture
    {
        /// <summary>
        /// Reuses any existing component. Resetting requestAt to 0 makes the first Step request the
        /// ZDOs immediately.
        /// </summary>
        private static void Postfix(Player __instance, bool __result)
        {
            if (!__result
                || candidate == null
                || __instance != Player.m_localPlayer)
            {
                return;
            }

            ShipPortalArrival active = __instance.GetComponent<ShipPortalArrival>()
                ?? __instance.gameObject.AddComponent<ShipPortalArrival>();
            active.journey = candidate;
            active.sawParent = false;
            active.requestAt = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    private static class FollowDestination
    {
        /// <summary>
        /// Skips the game's UpdateTeleport whenever a journey is active. A failing Step is logged,
        /// and the player is returned rather than left stuck mid-teleport.
        /// </summary>
        private static bool Prefix(Player __instance, float dt)
        {
            ShipPortalArrival active = __instance.GetComponent<ShipPortalArrival>();
            if (!active || active.journey == null)
            {
                return true;
            }

            try
            {
                active.Step(__instance, dt);
            }
            catch (System.Exception exception)
            {
                PortableShipsPlugin.Instance.Error("Drakkar portal arrival: " + exception);
                if (active.journey != null)
                {
                    active.Return(__instance);
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Writes the pose to both the transform and the rigidbody, and stops motion. It sets the
    /// air-altitude field to the landing height, then clears the timer, cooldown, teleporting flag
    /// and journey. The returned flag only chooses whether to show the message.
    /// </summary>
    private void Finish(Player player, Vector3 point, Quaternion rotation, bool returned)
    {
        player.transform.SetPositionAndRotation(point, rotation);
        Rigidbody body = player.GetComponent<Rigidbody>();
        if (body)
        {
            body.position = point;
            body.rotation = rotation;
            body.linearVelocity = Vector3.zero;
        }
        player.SetLookDir(rotation * Vector3.forward);
        MaxAir(player) = point.y;
        Timer(player) = 0f;
        Cooldown(player) = 0f;
        Teleporting(player) = false;
        journey = null;
        ResetCloth(player);
        if (returned)
        {
            InputAndFeedback.Say("Drakkar arrival unavailable or obstructed. Returned to the departure point.");
        }
    }

    /// <summary>
    /// Starts from the recorded world pose. If the source ship is loaded, the pose is rebuilt from
    /// the ship-local offset. For example, an OriginLocal of (0,1,2) on a ship that has since
    /// sailed 50 m lands 1 m up and 2 m forward on its current deck.
    /// </summary>
    private void Return(Player player)
    {
        Journey returning = journey;
        Vector3 point = returning.Origin;
        Quaternion rotation = returning.OriginRotation;
        GameObject ship = ZNetScene.instance
            ? ZNetScene.instance.FindInstance(returning.SourceShip)
            : null;
        if (ship && ship.GetComponent<Ship>())
        {
            point = ship.transform.TransformPoint(returning.OriginLocal);
            rotation = ship.transform.rotation * returning.OriginRelativeRotation;
        }
        Finish(player, point, rotation, true);
    }

    private void Step(Player player, float dt)
    {
        Journey active = journey;
        // Ends the journey without moving the player if the teleport ended elsewhere, the player
        // died, or the scene or ZDO manager is gone.
        if (!player.IsTeleporting())
        {
            journey = null;
            return;
        }
        if (player.IsDead() || !ZNetScene.instance || ZDOMan.instance == null)
        {
            journey = null;
            return;
        }

        Timer(player) += dt;
        Cooldown(player) = 0f;
        float elapsed = Timer(player);
        // Requests are throttled to once every 0.5 s of unscaled time. The first Step always
        // fires, because requestAt starts at 0.
        if (Time.unscaledTime >= requestAt)
        {
            requestAt = Time.unscaledTime + 0.5f;
            ZDOMan.instance.RequestZDO(active.Portal);
            ZDOMan.instance.RequestZDO(active.Parent);
        }

        ZDO portal = ZDOMan.instance.GetZDO(active.Portal);
        ZDO parent = ZDOMan.instance.GetZDO(active.Parent);
        // A loaded parent must still be valid and unblocked and keep the recorded id and tag. A
        // retag or a rebuilt portal returns the player. The rough target is recomputed each frame:
        // the anchor plus (0, 0.25, 1.8) in ship space, facing the ship's heading flattened to
        // horizontal.
        if (parent != null)
        {
            sawParent = true;
            if (portal == null
                || !ShipPortalNetwork.ValidParent(parent, portal)
                || parent.GetString("PortableShips.PortalId", "") != active.Id
                || parent.GetString("PortableShips.PortalTag", "") != active.Tag
                || ShipPortalNetwork.Blocked(parent))
            {
                Return(player);
                return;
            }

            Quaternion shipRotation = parent.GetRotation();
            TargetPosition(player) = parent.GetPosition()
                + shipRotation * (parent.GetVec3("PortableShips.PortalAnchor", ShipPortal.DefaultAnchor)
                    + new Vector3(0f, 0.25f, 1.8f));
            TargetRotation(player) = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(shipRotation * Vector3.forward, Vector3.up).normalized,
                Vector3.up);
        }
        else if (sawParent || elapsed > 25f)
        {
            Return(player);
            return;
        }
        // For the first 2 s the player is not moved.
        if (elapsed < 2f)
        {
            return;
        }

        GameObject ship = ZNetScene.instance.FindInstance(active.Parent);
        Ship destinationShip = ship ? ship.GetComponent<Ship>() : null;
        bool settled = false;
        Vector3 point = TargetPosition(player);
        Quaternion destinationRotation = TargetRotation(player);
        // Casts 5 m down the ship's own up axis, starting 2.5 m above a point 1.8 m forward of the
        // anchor. It keeps hits on this ship's hull whose normal is within about 53° of ship-up
        // (dot > 0.6), and takes the nearest.
        if (destinationShip && parent != null)
        {
            Vector3 anchor = parent.GetVec3("PortableShips.PortalAnchor",
                ShipPortal.DefaultAnchor) + new Vector3(0f, 0f, 1.8f);
            RaycastHit standing = Physics.RaycastAll(
                    destinationShip.transform.TransformPoint(anchor + Vector3.up * 2.5f),
                    -destinationShip.transform.up, 5f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider.GetComponentInParent<Ship>() == destinationShip
                    && ShipHullTarget.IsHullCollider(destinationShip, h.collider)
                    && Vector3.Dot(h.normal, destinationShip.transform.up) > 0.6f)
                .OrderBy(h => h.distance)
                .FirstOrDefault();
            // Stands 0.15 m above the hit. The spot counts as settled only if the ship is within
            // about 49° of upright (dot > 0.65) and a 0.35 m capsule from 0.4 to 1.6 m above it
            // touches nothing except this player.
            if (standing.collider)
            {
                point = standing.point + Vector3.up * 0.15f;
                destinationRotation = Quaternion.LookRotation(
                    Vector3.ProjectOnPlane(destinationShip.transform.forward, Vector3.up).normalized,
                    Vector3.up);
                int solids = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "terrain", "vehicle", "character", "character_net");
                settled = Vector3.Dot(destinationShip.transform.up, Vector3.up) > 0.65f
                    && !Physics.OverlapCapsule(point + Vector3.up * 0.4f,
                        point + Vector3.up * 1.6f, 0.35f, solids,
                    QueryTriggerInteraction.Ignore)
                    .Any(c => c.GetComponentInParent<Player>() != player);
                // Storing the deck point means a later frame with no hit keeps using it.
                TargetPosition(player) = point;
                TargetRotation(player) = destinationRotation;
            }
        }

        // Every frame after 2 s, the player is pinned to the target with zero velocity.
        player.transform.SetPositionAndRotation(TargetPosition(player), TargetRotation(player));
        Rigidbody body = player.GetComponent<Rigidbody>();
        if (body)
        {
            body.linearVelocity = Vector3.zero;
        }
        MaxAir(player) = player.transform.position.y;
        player.SetLookDir(TargetRotation(player) * Vector3.forward);
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        // Arrival needs both 8 s elapsed and a settled spot; the player then gets the deck's point
        // velocity. For example, a deck found at 3 s waits until 8 s, while an obstruction lasting
        // to 30 s ends in Return.
        if (elapsed >= 8f && settled)
        {
            Finish(player, point, destinationRotation, false);
            if (body && destinationShip)
            {
                body.linearVelocity = destinationShip.GetComponent<Rigidbody>().GetPointVelocity(point);
            }
        }
        else if (elapsed >= 30f)
        {
            Return(player);
        }
    }
}
