/*
 * Sells a one-time ability at the trader whose networked prefab is BogWitch, and copies whether
 * the local player owns it into that player's ZDO. Ownership is the player's unique key Key.
 * Publish writes the Proof flag only for the local player's own valid, owned view, so other
 * clients can read it. One Harmony postfix adds the offer to the trader's item list while the
 * player lacks the key; a prefix on the store purchase blocks buying it again, and its postfix
 * republishes the flag.
 */
namespace PortableShips;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

internal static class Beastbinding
{
    internal const string Key = "PortableShips.Beastbinding";
    internal const string Proof = "PortableShips.BeastbindingLearned";
    internal const int Price = 1000;
    private static Trader.TradeItem offer;
    internal static bool Learned(Player player) { return player && player.HaveUniqueKey(Key); }
    /// <summary>
    /// Runs only when a ZNet instance exists and this is the local player's owned view, so a client
    /// never writes into another player's ZDO.
    /// </summary>
    internal static void Publish(Player player) { ZNetView view = player.GetComponent<ZNetView>(); if (ZNet.instance && view && view.IsValid() && view.IsOwner() && player == Player.m_localPlayer) view.GetZDO().Set(Proof, Learned(player)); }
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    private static class WitchOffer { private static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
        { Player player = Player.m_localPlayer; ZNetView view = __instance.GetComponentInParent<ZNetView>();
            // The offer appears only for a local player without the ability, and only at a trader
            // whose ZDO prefab hash matches BogWitch.
            if (!player || Learned(player) || !view || !view.IsValid() || view.GetZDO().GetPrefab() != "BogWitch".GetStableHashCode()) return;
            // The trade item is created once and reused; only its icon is refreshed on later
            // calls.
            offer ??= new Trader.TradeItem { m_price = Price, m_stack = 1, m_buyKey = Key, m_name = "Beastbinding", m_requiredGlobalKey = "",
                m_incrementKey = "PortableShips.BeastbindingRank", m_incrementAmount = 1,
                m_tooltip = "Permanent character ability. Approach a tamed animal, aim at it and press P to shrink it. Health, stars, saddle, appearance and name are preserved. Use the packed animal from your hotbar to release it.",
                m_buyPlayerEffects = new() { m_effectPrefabs = Array.Empty<EffectList.EffectData>() }, m_levelUpEffect = true };
            // First throws if no animal type has the prefab "Wolf".
            offer.m_icon = AnimalIcons.For(AnimalIdentification.Types.First(t => t.Prefab == "Wolf"));
            // Skips adding when the list already holds an item with this buy key, so the list
            // never shows it twice.
            if (!__result.Any(i => i.m_buyKey == Key)) __result.Add(offer); } }
    [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
    private static class NativePurchase
    {
        /// <summary>
        /// Returning false skips the game's purchase method. That happens only when the selected
        /// item is this offer and the local player already has the ability.
        /// </summary>
        private static bool Prefix(Trader.TradeItem ___m_selectedItem) { return ___m_selectedItem == null || ___m_selectedItem.m_buyKey != Key || !Learned(Player.m_localPlayer); }
        private static void Postfix() { if (Player.m_localPlayer) Publish(Player.m_localPlayer); }
    }
}
