/*
 * Maintains portal endpoint ZDOs attached to Drakkar ships on the server, and patches the game's
 * portal bookkeeping so these moving endpoints match correctly. A ship's owner calls Ensure, which
 * routes a request to the server. There ReceiveEnsure creates a persistent endpoint at the ship's
 * anchor when no valid one exists. Tick runs from Game.Update every 0.2 s on the server: it keeps
 * one endpoint per valid ship, moves it with the ship, and clears its connection on a retag or
 * block. Removing is shared by Remove, Tick, ReceiveEnsure and the GetPortalList filter, so
 * endpoints being destroyed are neither reused nor matched.
 */
namespace PortableShips;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class ShipPortalNetwork
{
    /// <summary>
    /// ZDO key on each endpoint holding the ZDOID of its ship.
    /// </summary>
    internal const string Parent = "PortableShips.PortalParent";
    private const string EnsureRpc = "PortableShips.EnsurePortal";
    /// <summary>
    /// Endpoint ids this peer has destroyed. Tick drops an id once its ZDO no longer resolves, and
    /// ZoneSystem start clears the set.
    /// </summary>
    private static readonly HashSet<ZDOID> Removing = new();
    private static float nextTick;

    /// <summary>
    /// Any non-empty transaction string blocks. A shrink lease blocks only while its expiry ticks
    /// are later than network time, so an expired lease no longer blocks.
    /// </summary>
    internal static bool Blocked(ZDO ship)
    {
        if (!string.IsNullOrEmpty(ship.GetString("PortableShips.Transaction", "")))
        {
            return true;
        }
        return !string.IsNullOrEmpty(ship.GetString("PortableShips.ShrinkLease", ""))
            && ship.GetLong("PortableShips.ShrinkExpires", 0L) > ZNet.instance.GetTime().Ticks;
    }

    /// <summary>
    /// Accepts null ship as invalid. A level 2 ship whose endpoint uses the level 1 prefab fails
    /// here, as does an id that is not a 32-digit "N" GUID or differs between ship and endpoint.
    /// </summary>
    internal static bool ValidParent(ZDO ship, ZDO portal)
    {
        return ship != null && ShipPortal.IsDrakkar(ship)
            && ship.GetFloat(ZDOVars.s_health, 1f) > 0f
            && ship.GetInt("PortableShips.PortalLevel", 0) is >= 1 and <= 2
            && StringExtensionMethods.GetStableHashCode(
                ShipPortalPrefabs.Name(ship.GetInt("PortableShips.PortalLevel", 0))) == portal.GetPrefab()
            && ship.GetString("PortableShips.PortalId", "")
                == portal.GetString("PortableShips.PortalId", "")
            && Guid.TryParseExact(ship.GetString("PortableShips.PortalId", ""), "N", out _);
    }

    /// <summary>
    /// Does nothing until a server id and routed RPC exist. A remote client first force-sends the
    /// ship ZDO, then sends the RPC, in that order.
    /// </summary>
    internal static void Ensure(ZNetView view)
    {
        long server = WindHornWind.Server;
        if (server == 0L || ZRoutedRpc.instance == null)
        {
            return;
        }
        if (server != ZNet.GetUID())
        {
            ZDOMan.instance.ForceSendZDO(server, view.GetZDO().m_uid);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(server, EnsureRpc, view.GetZDO().m_uid);
    }

    private static List<ZDO> Endpoints()
    {
        return ZDOMan.instance.GetPortals().Values.SelectMany(v => v)
            .Where(ShipPortalPrefabs.IsPortal).ToList();
    }

    /// <summary>
    /// Acts only on the server and only for the ship's current owner. If a valid endpoint already
    /// exists it returns, so repeated requests do nothing. Otherwise stale endpoints are removed
    /// before a fresh one is created.
    /// </summary>
    private static void ReceiveEnsure(long sender, ZDOID id)
    {
        if (!ZNet.instance.IsServer())
        {
            return;
        }

        ZDOMan manager = ZDOMan.instance;
        ZDO ship = manager.GetZDO(id);
        if (ship == null
            || ship.GetOwner() != sender
            || !ShipPortal.IsDrakkar(ship)
            || Blocked(ship)
            || ship.GetFloat(ZDOVars.s_health, 1f) <= 0f
            || !ship.GetBool("PortableShips.PortalPlaced", false))
        {
            return;
        }
        int level = ship.GetInt("PortableShips.PortalLevel", 0);
        if (!ShipPortalPolicy.Valid(level, ship.GetString("PortableShips.PortalId", ""),
                ship.GetString("PortableShips.PortalTag", "")) || level == 0)
        {
            return;
        }

        ZDO[] ownEndpoints = Endpoints().Where(p => p.GetZDOID(Parent) == id
            && !Removing.Contains(p.m_uid)).ToArray();
        if (ownEndpoints.Any(p => ValidParent(ship, p)))
        {
            return;
        }
        foreach (ZDO stale in ownEndpoints)
        {
            Remove(stale);
        }

        Vector3 position = ship.GetPosition() + ship.GetRotation()
            * ship.GetVec3("PortableShips.PortalAnchor", ShipPortal.DefaultAnchor);
        ZDO portal = manager.CreateNewZDO(position,
            StringExtensionMethods.GetStableHashCode(ShipPortalPrefabs.Name(level)));
        portal.SetPrefab(StringExtensionMethods.GetStableHashCode(ShipPortalPrefabs.Name(level)));
        portal.Persistent = true;
        portal.SetType(ZDO.ObjectType.Default);
        portal.Set(Parent, id);
        portal.Set("PortableShips.PortalId", ship.GetString("PortableShips.PortalId", ""));
        // Sets the initial pose, tag and connection through the same code Tick uses, then pushes
        // the new ZDO out.
        UpdateEndpoint(portal, ship);
        manager.ForceSendZDO(portal.m_uid);
        PortableShipsPlugin.Instance.LogInfo(
            $"Created Drakkar portal {portal.m_uid} for ship {id}, level {level}.");
    }

    /// <summary>
    /// HashSet.Add returns false for an id already queued, so each endpoint is destroyed only once.
    /// </summary>
    private static void Remove(ZDO portal)
    {
        if (!Removing.Add(portal.m_uid))
        {
            return;
        }
        // Own and disconnect the stale peer before destroying its identity.
        portal.SetOwner(ZNet.GetUID());
        portal.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        ZDOMan.instance.DestroyZDO(portal);
    }

    /// <summary>
    /// The anchor is stored in ship space; for example, ship position plus ship rotation times
    /// anchor gives the world point. An empty tag or a blocked ship clears the connection again on
    /// every tick.
    /// </summary>
    private static void UpdateEndpoint(ZDO portal, ZDO ship)
    {
        portal.SetOwner(ZNet.GetUID());
        portal.SetPosition(ship.GetPosition()
            + ship.GetRotation() * ship.GetVec3("PortableShips.PortalAnchor", ShipPortal.DefaultAnchor));
        portal.SetRotation(ship.GetRotation() * ShipPortal.LocalRotation);
        string tag = ship.GetString("PortableShips.PortalTag", "");
        if (portal.GetString(ZDOVars.s_tag, "") != tag)
        {
            // A tag edit invalidates any in-flight or stale travel token.
            portal.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            portal.Set(ZDOVars.s_tag, tag);
        }
        if (Blocked(ship) || tag.Length == 0)
        {
            portal.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        }
        ZDOMan.instance.SetDirtyPortals();
    }

    private static void Tick()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null
            || Time.unscaledTime < nextTick)
        {
            return;
        }
        nextTick = Time.unscaledTime + 0.2f;
        // The first valid endpoint seen for a ship is kept. Any later one with the same parent is
        // removed, so enumeration order decides which survives.
        HashSet<ZDOID> canonical = new();
        foreach (ZDO portal in Endpoints())
        {
            if (Removing.Contains(portal.m_uid))
            {
                continue;
            }
            ZDO ship = ZDOMan.instance.GetZDO(portal.GetZDOID(Parent));
            if (!ValidParent(ship, portal) || !canonical.Add(ship.m_uid))
            {
                Remove(portal);
            }
            else
            {
                UpdateEndpoint(portal, ship);
            }
        }

        Removing.RemoveWhere(id => ZDOMan.instance.GetZDO(id) == null);
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Start))]
    private static class Register
    {
        /// <summary>
        /// Resets throttling and the removal set for a fresh world before registering the RPC.
        /// </summary>
        private static void Postfix()
        {
            nextTick = 0f;
            Removing.Clear();
            ZRoutedRpc.instance.Register<ZDOID>(EnsureRpc, ReceiveEnsure);
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    private static class Maintain
    {
        private static void Postfix()
        {
            try
            {
                Tick();
            }
            catch (Exception exception)
            {
                // After a failure, maintenance pauses for 5 s instead of retrying every frame.
                nextTick = Time.unscaledTime + 5f;
                PortableShipsPlugin.Instance.Error("Ship portal maintenance: " + exception);
            }
        }
    }

    // Player teleport uses ZDOMan's sector-keyed portal list.
    [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
    private static class MovePortalSector
    {
        /// <summary>
        /// Records the old sector, but only for ship portals.
        /// </summary>
        private static void Prefix(ZDO __instance, out ZoneSystem.SectorIndex __state)
        {
            __state = ShipPortalPrefabs.IsPortal(__instance)
                ? __instance.GetSectorIndex() : default;
        }

        /// <summary>
        /// Moves the ZDO between the sector lists and deletes a list once it empties. It marks
        /// portals dirty, and on the server also calls ZDOSectorInvalidated.
        /// </summary>
        private static void Postfix(ZDO __instance, ZoneSystem.SectorIndex __state)
        {
            if (!ShipPortalPrefabs.IsPortal(__instance) || ZDOMan.instance == null)
            {
                return;
            }
            ZoneSystem.SectorIndex current = __instance.GetSectorIndex();
            if (current.Equals(__state))
            {
                return;
            }
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portals = ZDOMan.instance.GetPortals();
            if (portals.TryGetValue(__state, out List<ZDO> old))
            {
                old.Remove(__instance);
                if (old.Count == 0)
                {
                    portals.Remove(__state);
                }
            }
            if (!portals.TryGetValue(current, out List<ZDO> list))
            {
                portals[current] = list = new List<ZDO>();
            }
            if (!list.Contains(__instance))
            {
                list.Add(__instance);
            }
            ZDOMan.instance.SetDirtyPortals();
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                ZDOMan.instance.ZDOSectorInvalidated(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.GetPortalList))]
    private static class MatchOnlyReadyPortals
    {
        /// <summary>
        /// Drops ship endpoints that are queued for removal or untagged, or whose ship is missing,
        /// invalid or blocked. Other portals pass through unchanged.
        /// </summary>
        private static void Postfix(List<ZDO> __result)
        {
            __result.RemoveAll(p => ShipPortalPrefabs.IsPortal(p)
                && (Removing.Contains(p.m_uid)
                    || p.GetString(ZDOVars.s_tag, "").Length == 0
                    || !ValidParent(ZDOMan.instance.GetZDO(p.GetZDOID(Parent)), p)
                    || Blocked(ZDOMan.instance.GetZDO(p.GetZDOID(Parent)))));
        }
    }

    // Only ship portals divert; every other portal retains the vanilla path.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    private static class EditTag
    {
        /// <summary>
        /// For ship portals, a hold or a non-local humanoid reports false. A local tap opens the
        /// ship's portal editor through Run and reports true. The message passed to Require covers
        /// an Attachment that is not yet available.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold,
            ref bool __result)
        {
            MobileShipPortal mobile = __instance.GetComponent<MobileShipPortal>();
            if (!mobile)
            {
                return true;
            }
            __result = false;
            if (hold || human != Player.m_localPlayer)
            {
                return false;
            }
            PortableShipsPlugin.Instance.Run(() =>
            {
                ShipPortal attachment = mobile.Attachment;
                InputAndFeedback.Require(attachment, "Drakkar is still loading. Try again shortly.");
                attachment.Edit();
            }, false);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
    private static class RejectNativeTagWrite
    {
        /// <summary>
        /// Skips the native tag RPC for ship portals, so their tag comes only from the ship data
        /// that UpdateEndpoint copies.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance)
        {
            return __instance.GetComponent<MobileShipPortal>() == null;
        }
    }
}
