/*
 * Defines two mobile portal prefabs, one cloned from the wood portal for level 1 and one from the
 * stone portal for level 2, plus the component that keeps each spawned portal on its ship.
 * Register clones the native prefabs and strips their build-piece and wear components. It makes
 * the network object persistent with a kinematic body and adds MobileShipPortal. A Harmony postfix
 * on Game.Awake adds both prefab hashes to the game's portal hash list. RequireAvailable checks
 * the registered prefab before a purchase. At runtime each MobileShipPortal reads a parent id from
 * its ZDO, finds that ship's ShipPortal, and moves to the ship's anchor every physics step and
 * frame.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PortableShips
{
    internal static class ShipPortalPrefabs
    {
        internal const string Wood = "PortableShips_DrakkarPortalWood";
        internal const string Stone = "PortableShips_DrakkarPortalStone";
        /// <summary>
        /// The hashes are computed once, so IsPortal compares ints; they use the same
        /// GetStableHashCode as the Game.Awake postfix, so both agree.
        /// </summary>
        internal static readonly int WoodHash = Wood.GetStableHashCode();
        internal static readonly int StoneHash = Stone.GetStableHashCode();
        /// <summary>
        /// Set only after both levels are cloned, so a failed attempt leaves it false and a later
        /// call clones again.
        /// </summary>
        private static bool registered;

        internal static string Name(int level)
        {
            // Only level 2 maps to the stone portal; any other value, such as 0 or 3, maps to the
            // wood portal.
            return level == 2 ? Stone : Wood;
        }

        internal static bool IsPortal(ZDO zdo)
        {
            return zdo != null && (zdo.GetPrefab() == WoodHash || zdo.GetPrefab() == StoneHash);
        }

        [HarmonyPatch(typeof(Game), "Awake")]
        private static class NativePortalHashes
        {
            /// <summary>
            /// Each hash is added only if absent, so a second Game.Awake does not create duplicates
            /// in the list.
            /// </summary>
            private static void Postfix(Game __instance)
            {
                foreach (string name in new[] { Wood, Stone })
                {
                    int hash = name.GetStableHashCode();
                    if (!__instance.PortalPrefabHash.Contains(hash))
                    {
                        __instance.PortalPrefabHash.Add(hash);
                    }
                }
            }
        }

        internal static void Register()
        {
            if (registered)
            {
                return;
            }
            try
            {
                // Level 1 clones portal_wood at full scale; level 2 clones portal_stone at 0.8
                // scale.
                for (int level = 1; level <= 2; level++)
                {
                    GameObject prefab = Jotunn.Managers.PrefabManager.Instance
                        .CreateClonedPrefab(Name(level), level == 1 ? "portal_wood" : "portal_stone");
                    InputAndFeedback.Require(prefab && prefab.GetComponent<TeleportWorld>(),
                        "Native portal prefab unavailable.");
                    // Removing every Piece and WearNTear, including ones on inactive children,
                    // leaves the clone as neither a buildable piece nor a damageable structure.
                    foreach (Piece piece in prefab.GetComponentsInChildren<Piece>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(piece);
                    }
                    foreach (WearNTear wear in prefab.GetComponentsInChildren<WearNTear>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(wear);
                    }
                    // Exactly one ZNetView may exist across the clone's children, including
                    // inactive ones.
                    InputAndFeedback.Require(prefab.GetComponentsInChildren<ZNetView>(true).Length == 1,
                        "Unexpected native portal network children.");
                    ZNetView view = prefab.GetComponent<ZNetView>();
                    // Persistent keeps the portal's ZDO across saves.
                    view.m_persistent = true; view.m_type = ZDO.ObjectType.Default;
                    Rigidbody body = prefab.GetComponent<Rigidbody>()
                        ?? prefab.AddComponent<Rigidbody>();
                    // Kinematic and gravity-free, so the body moves only when
                    // MobileShipPortal.Follow sets its pose.
                    body.isKinematic = true; body.useGravity = false;
                    prefab.transform.localScale = Vector3.one * (level == 1 ? 1f : 0.8f);
                    prefab.AddComponent<MobileShipPortal>();
                    Jotunn.Managers.PrefabManager.Instance.AddPrefab(prefab);
                }
                registered = true;
            }
            catch (Exception exception)
            {
                // The exception is logged and not rethrown, so game start continues while
                // registered stays false.
                PortableShipsPlugin.Instance.Error("Drakkar portal registration: " + exception);
            }
        }

        internal static void RequireAvailable(int level)
        {
            // Without a ZNetScene the prefab is null and the first check fails.
            GameObject prefab = ZNetScene.instance
                ? ZNetScene.instance.GetPrefab(Name(level)) : null;
            InputAndFeedback.Require(prefab && prefab.GetComponent<TeleportWorld>()
                && prefab.GetComponent<MobileShipPortal>(),
                "Drakkar portal prefab not registered. Restart after checking the log.");
            TeleportWorld portal = prefab.GetComponent<TeleportWorld>();
            // The item rule must match the level: m_allowAllItems is required to be true for level
            // 2 and false for level 1.
            InputAndFeedback.Require(portal.m_model && portal.m_target_found && portal.m_proximityRoot
                && portal.m_allowAllItems == (level == 2),
                "Native portal visuals or transport rules are unavailable. Check the log before paying.");
        }
    }

    /// <summary>
    /// Moves a spawned portal with the ship it belongs to and enables its colliders only while that
    /// attachment is valid.
    /// </summary>
    internal sealed class MobileShipPortal : MonoBehaviour
    {
        /// <summary>
        /// Null when the view is missing or not yet valid, which Follow treats as unattached.
        /// </summary>
        internal ZDO Data => view && view.IsValid() ? view.GetZDO() : null;
        internal ShipPortal Attachment
        {
            get
            {
                ZDO zdo = Data;
                // Returns null when there is no ZDO, no scene, or the parent ship is not
                // instantiated on this client.
                GameObject parent = zdo != null && ZNetScene.instance
                    ? ZNetScene.instance.FindInstance(zdo.GetZDOID("PortableShips.PortalParent"))
                    : null;
                return parent ? parent.GetComponent<ShipPortal>() : null;
            }
        }

        private ZNetView view;
        private Rigidbody body;
        /// <summary>
        /// Filled once in Awake; the empty default keeps the loops in Follow valid even if Awake
        /// has not assigned it.
        /// </summary>
        private Collider[] colliders = Array.Empty<Collider>();
        /// <summary>
        /// Remembers which ship's colliders are already excluded, so the pairwise IgnoreCollision
        /// pass runs only when the ship changes.
        /// </summary>
        private Ship ignoredShip;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            // Every collider starts disabled; Follow turns them on only after the attachment
            // checks pass.
            colliders = GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                collider.enabled = false;
            }
        }

        /// <summary>
        /// Following in both the physics step and late update keeps the body and the rendered
        /// transform on the ship.
        /// </summary>
        private void FixedUpdate() { Follow(); }
        private void LateUpdate() { Follow(); }

        private void Follow()
        {
            ZDO zdo = Data;
            // With no ZDO the portal is made non-solid and is not moved.
            if (zdo == null)
            {
                foreach (Collider collider in colliders)
                {
                    if (collider)
                    {
                        collider.enabled = false;
                    }
                }
                return;
            }
            ShipPortal attachment = Attachment;
            // The parent ZDO is read through ZDOMan, which needs no instance, while Attachment
            // needs the ship to be instantiated.
            ZDO parent = ZDOMan.instance.GetZDO(zdo.GetZDOID("PortableShips.PortalParent"));
            bool show = attachment && ShipPortalNetwork.ValidParent(parent, zdo)
                && !ShipPortalNetwork.Blocked(parent);
            foreach (Collider collider in colliders)
            {
                if (collider)
                {
                    collider.enabled = show;
                }
            }
            // Without an instantiated ship, the portal keeps its last pose.
            if (!attachment)
            {
                return;
            }
            Ship ship = attachment.Ship;
            // For a new ship, every portal collider ignores every ship collider, including
            // inactive ones. For example, 3 portal colliders and 20 ship colliders give 60 calls,
            // made once per ship.
            if (ship != ignoredShip)
            {
                foreach (Collider portalCollider in colliders)
                {
                    foreach (Collider shipCollider in ship.GetComponentsInChildren<Collider>(true))
                    {
                        if (portalCollider && shipCollider)
                        {
                            Physics.IgnoreCollision(portalCollider, shipCollider, true);
                        }
                    }
                }
                ignoredShip = ship;
            }
            // The anchor is in ship-local space, so it follows the ship's position and rotation;
            // the portal's rotation is the ship's rotation composed with a fixed local rotation.
            Vector3 position = ship.transform.TransformPoint(attachment.Anchor);
            Quaternion rotation = ship.transform.rotation * ShipPortal.LocalRotation;
            // Body and transform are both set, so physics and rendering see the same pose in this
            // frame.
            body.position = position;
            body.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
        }
    }
}
