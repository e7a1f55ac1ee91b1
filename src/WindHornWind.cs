/*
 * Applies a server-chosen wind direction when a ship's horn is blown. A client sends a request
 * carrying a token. The server checks the ship, its horn id, the lease and transaction, the
 * player's distance and the cooldown, then picks an angle and end time, records a grant and
 * broadcasts them to all peers. Replies count only for the pending token, and wind messages only
 * when they come from the server. A Harmony prefix on EnvMan.UpdateWind overrides the game wind
 * until then, and all state is reset when ZoneSystem starts and when it is destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortableShips;

internal static class WindHornWind
{
    private const string RequestRpc = "PortableShips.HornWindRequest", ReplyRpc = "PortableShips.HornWindReply", WindRpc = "PortableShips.HornWind";
    /// <summary>
    /// Grants keyed by horn id let a repeated request with the same token and player get the stored
    /// ready time back without rolling a new wind.
    /// </summary>
    private static readonly Dictionary<string, (string Token, long Ready, long Player)> Grants = [];
    private static readonly Random Random = new();
    private static float angle;
    private static double until;
    private static bool instant;
    internal static string Pending = "", Error = "";
    internal static long Accepted;
    /// <summary>
    /// The server's uid: our own on the server, the server peer's on a client, or 0 when no server
    /// peer is known.
    /// </summary>
    internal static long Server => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0;

    internal static void Request(ZNetView view, string token)
    {
        // The ship data is pushed first so the server holds the current ZDO when the request
        // arrives.
        if (Server != ZNet.GetUID()) ZDOMan.instance.ForceSendZDO(Server, view.GetZDO().m_uid);
        ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, [view.GetZDO().m_uid, token]);
    }

    private static void ReceiveRequest(long sender, ZDOID uid, string token)
    {
        if (!ZNet.instance.IsServer()) return;
        long ready = 0; string error = "";
        try
        {
            InputAndFeedback.Require(Guid.TryParseExact(token, "N", out _), "Invalid horn request.");
            ZDO? zdo = ZDOMan.instance.GetZDO(uid);
            // Failures with the message "retry" are dropped by ReceiveReply, so the client keeps
            // waiting for a later answer.
            InputAndFeedback.Require(zdo is not null && zdo!.GetOwner() == sender && Array.Exists(ShipIdentification.Types, t => t.Prefab.GetStableHashCode() == zdo!.GetPrefab()), "retry");
            string id = zdo!.GetString("PortableShips.WindHornId", "");
            InputAndFeedback.Require(zdo!.GetBool("PortableShips.WindHorn", false) && Guid.TryParseExact(id, "N", out _), "Horn is not installed.");
            if (Grants.TryGetValue(id, out var granted) && granted.Token == token && granted.Player == sender) ready = granted.Ready;
            else
            {
                InputAndFeedback.Require(zdo.GetString("PortableShips.ShrinkLease", "") == token &&
                    zdo.GetLong("PortableShips.ShrinkExpires", 0) > ZNet.instance.GetTime().Ticks &&
                    zdo.GetString("PortableShips.Transaction", "") == "horn-use:" + token, "retry");
                ZDOID character = sender != ZNet.GetUID() ? ZNet.instance.GetPeer(sender)?.m_characterID ?? ZDOID.None : ZNet.instance.LocalPlayerCharacterID;
                ZDO? playerZdo = ZDOMan.instance.GetZDO(character);
                InputAndFeedback.Require(playerZdo is not null && playerZdo!.GetOwner() == sender && Vector3.Distance(playerZdo.GetPosition(), zdo.GetPosition()) < 35, "Move closer to the horn.");
                long now = DateTime.UtcNow.Ticks;
                // The cooldown counts from the later of the stored ready time and any earlier
                // grant.
                InputAndFeedback.Require(WindHornPolicy.Remaining(Math.Max(zdo.GetLong("PortableShips.WindHornReadyUtc", 0), Grants.TryGetValue(id, out granted) ? granted.Ready : 0), now) == 0, "The horn is still recharging.");
                InputAndFeedback.Require(EnvMan.instance, "World wind is unavailable.");
                ready = ShipAddonAPI.HornDeadline(zdo, now);
                Vector3 wind = EnvMan.instance.GetWindDir();
                // Degrees come from atan2(x, z), matching the sin/cos in Apply: 0 points along +z
                // and 90 along +x.
                angle = WindHornPolicy.RandomAngle(Mathf.Atan2(wind.x, wind.z) * Mathf.Rad2Deg, Random.NextDouble());
                until = WindHornPolicy.NextNaturalChange(ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_windPeriodDuration);
                Grants[id] = (token, ready, sender);
                zdo.Set("PortableShips.WindHornReadyUtc", ready);
                ShipAddonAPI.HornUsed(zdo);
                if (sender != ZNet.GetUID()) ZDOMan.instance.ForceSendZDO(sender, uid);
                TransactionJournal.Write(token, "horn-wind", $"ship={uid} readyUtc={ready} angle={angle} until={until}");
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, WindRpc, angle, until, zdo.GetPosition());
            }
        }
        catch (Exception exception) { error = exception is InvalidOperationException ? exception.Message : "Horn wind request failed. Check the log."; }
        // A reply is always sent, with ready left at 0 when validation failed.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, token, ready, error);
    }
    private static void ReceiveReply(long sender, string token, long ready, string error)
    {
        if (sender != Server || token != Pending || error == "retry") return;
        Accepted = ready; Error = error;
    }
    private static void ReceiveWind(long sender, float value, double expiry, Vector3 point)
    {
        // Non-finite values are rejected so they never reach the wind vector.
        if (sender != Server || float.IsNaN(value) || float.IsInfinity(value) || double.IsNaN(expiry) || double.IsInfinity(expiry)) return;
        angle = value; until = expiry; instant = true;
    }
    private static void OnPeer(long peer)
    {
        // A peer joining while an override is active gets the current angle and end time, with no
        // real position.
        if (ZNet.instance.IsServer() && until > ZNet.instance.GetTimeSeconds())
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, WindRpc, angle, until, Vector3.negativeInfinity);
    }

    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    private static class Register { private static void Postfix() { Grants.Clear(); until = 0; instant = false; Pending = ""; Error = ""; Accepted = 0;
            var routed = ZRoutedRpc.instance; routed.Register<ZDOID, string>(RequestRpc, ReceiveRequest); routed.Register<string, long, string>(ReplyRpc, ReceiveReply);
            routed.Register<float, double, Vector3>(WindRpc, ReceiveWind); routed.m_onNewPeer += OnPeer; } }
    [HarmonyPatch(typeof(ZoneSystem), "OnDestroy")]
    private static class Cleanup { private static void Prefix() { if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.m_onNewPeer -= OnPeer;
            Grants.Clear(); until = 0; instant = false; Pending = ""; } }
    [HarmonyPatch(typeof(EnvMan), "UpdateWind")]
    private static class Apply
    {
        private static readonly Action<EnvMan, float> UpdateTransition = AccessTools.MethodDelegate<Action<EnvMan, float>>(AccessTools.Method(typeof(EnvMan), "UpdateWindTransition"));
        private static bool Prefix(EnvMan __instance, float dt, ref Vector4 ___m_windDir1, ref Vector4 ___m_windDir2, ref Vector4 ___m_wind, ref float ___m_windTransitionTimer)
        {
            if (!ZNet.instance) return true;
            if (__instance.m_debugWind) { instant = false; return true; }
            // The override runs while until lies ahead of network time, and once more when a wind
            // message has just set instant; debug wind always wins.
            if (until <= ZNet.instance.GetTimeSeconds() && !instant) return true;
            instant = false;
            float radians = angle * Mathf.Deg2Rad;
            // Intensity is clamped to at least .05, so the forced direction always carries some
            // wind.
            Vector4 value = new(Mathf.Sin(radians), 0, Mathf.Cos(radians), Mathf.Clamp(__instance.GetWindIntensity(), .05f, 1));
            // Both transition endpoints and the current wind get the same vector, so
            // UpdateWindTransition has nothing to blend; returning false skips the game's own
            // UpdateWind.
            ___m_windDir1 = ___m_windDir2 = ___m_wind = value;
            ___m_windTransitionTimer = -1;
            UpdateTransition(__instance, dt);
            return false;
        }
    }
}
