/*
 * Mod entry point. On load it binds the key and distance settings, hooks item and prefab
 * registration into the game's prefab and item events, applies every Harmony patch in the assembly
 * and registers deployment recovery. Each frame it publishes the local player's Beastbinding
 * state. When the pack key is pressed, it packs the aimed animal if one is found and otherwise a
 * ship. Every action goes through Run, which blocks actions while Busy or during a short cooldown
 * and turns exceptions into log lines and on-screen messages.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PortableShips
{
    [BepInPlugin(Id, "PortableShips", PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [BepInDependency("shudnal.LongshipUpgrades", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Raelaziel.OdinHorse", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Therzie.Monstrum", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class PortableShipsPlugin : BaseUnityPlugin
    {
        public const string Id = "portable.ships", PluginVersion = "0.12.8";
        internal static PortableShipsPlugin Instance;
        internal ConfigEntry<KeyboardShortcut> PackKey;
        internal ConfigEntry<float> PackDistance, DeployDistance;
        /// <summary>
        /// While true, Run refuses every request, even one passing ignoreCooldown.
        /// </summary>
        internal bool Busy;
        /// <summary>
        /// Unscaled time is used so that changes to the game's time scale don't stretch or shrink
        /// the cooldown.
        /// </summary>
        private float nextAction;
        private Harmony harmony;
        private void Awake()
        {
            Instance = this;
            PackKey = Config.Bind("Input", "PackKey", new KeyboardShortcut(KeyCode.P), "Look at a ship or a tamed animal (requires Beastbinding) and press this key to pack it.");
            PackDistance = Config.Bind("Validation", "PackDistance", 5f, new ConfigDescription("Maximum packing distance in metres.", new AcceptableValueRange<float>(2f, 8f)));
            DeployDistance = Config.Bind("Validation", "DeployDistance", 25f, new ConfigDescription("Maximum aimed deployment distance in metres.", new AcceptableValueRange<float>(10f, 40f)));
            PrefabManager.OnVanillaPrefabsAvailable += ShipPortalPrefabs.Register;
            PrefabManager.OnVanillaPrefabsAvailable += PackedShipItem.Register;
            PrefabManager.OnVanillaPrefabsAvailable += PackedAnimalItem.Register;
            ItemManager.OnItemsRegistered += AnimalIcons.Refresh;
            harmony = new Harmony(Id);
            harmony.PatchAll();
            DeploymentRecovery.Register();
            Logger.LogInfo("PortableShips 0.12.8 loaded. Upgrade transfer adapter enabled; in-game validation required.");
        }
        private void Update()
        {
            // Beastbinding state is published before the CanAct check, so it stays current even on
            // frames where the player can't act.
            var player = Player.m_localPlayer; if (player) Beastbinding.Publish(player);
            if (!player || !InputAndFeedback.CanAct(player)) return;
            if (PackKey.Value.IsDown()) Run(() => { Character animal = AnimalPackingService.AimedAnimal(player); if (animal) AnimalCast.BeginPacking(player, animal); else ShipCast.BeginPacking(player); });
        }
        internal void Run(Action action, bool ignoreCooldown = false)
        {
            if (Busy || (!ignoreCooldown && Time.unscaledTime < nextAction)) return;
            // The cooldown is stamped before the action runs, so an action that throws still
            // starts the wait; for example, a call at t=10.0 blocks further calls until t=10.8.
            nextAction = Time.unscaledTime + 0.8f;
            // An InvalidOperationException counts as an expected refusal, and its message is shown
            // to the player unchanged; any other exception is logged in full, and only a generic
            // message is shown.
            try { action(); }
            catch (InvalidOperationException error) { Logger.LogInfo(error.Message); InputAndFeedback.Say(error.Message); }
            catch (Exception error) { Logger.LogError(error); InputAndFeedback.Say("PortableShips failed. Check the log before retrying."); }
        }
        internal void LogInfo(string message) { Logger.LogInfo(message); }
        internal void Error(string message) { Logger.LogError(message); }
        /// <summary>
        /// Removes exactly the handlers Awake added and undoes this plugin's patches.
        /// </summary>
        private void OnDestroy() { StopAllCoroutines(); ShipCast.Reset(); PrefabManager.OnVanillaPrefabsAvailable -= ShipPortalPrefabs.Register; PrefabManager.OnVanillaPrefabsAvailable -= PackedShipItem.Register; PrefabManager.OnVanillaPrefabsAvailable -= PackedAnimalItem.Register; ItemManager.OnItemsRegistered -= AnimalIcons.Refresh; harmony?.UnpatchSelf(); }
    }
}
