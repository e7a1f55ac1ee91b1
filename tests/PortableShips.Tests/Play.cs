/*
 * Wraps the example host so tests can start a world, feed it typed commands and collect everything
 * printed to the console. Start names every companion plug-in on each call, Run executes commands
 * in order, and both go through Capture, which swaps Console.Out for the length of the action.
 * Journal and Phases read the plug-in's tab-separated transaction file from the host's config
 * folder. LoadTests checks a fresh start: default settings, registered prefabs and patches, and
 * the animal and ship type tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PortableShips.Example;
using Xunit;

namespace PortableShips.Tests
{
    // Harmony patches and the stand-in engine are process-wide: every test runs in this one collection.
    [CollectionDefinition("host", DisableParallelization = true)]
    public sealed class HostCollection { }

    // Starts a fresh stand-in world through the example host and runs typed commands, returning what they printed.
    // The plug-ins are loaded once a process (as the loader does), so every start names all of them.
    internal static class Play
    {
        internal static readonly string[] Plugins = { "LongshipUpgrades", "OdinHorse", "Monstrum", "ExampleAddon" };

        internal static string Start() => Capture(() => Host.Start(Plugins));

        /// <summary>
        /// The commands run one after another inside a single capture, and the output of all of
        /// them comes back as one string.
        /// </summary>
        internal static string Run(params string[] commands) => Capture(() => { foreach (string c in commands) Host.Execute(c); });

        // The plug-in's journal in the host's config folder, as (transaction, phase) pairs in order.
        internal static List<(string Tx, string Phase)> Journal()
        {
            string log = Path.Combine(Host.ConfigFolder, "PortableShips.transactions.log");
            // Each line is split on tabs, and fields 1 and 2 become the transaction and the phase.
            // A missing file gives an empty list.
            return File.Exists(log) ? File.ReadAllLines(log).Select(l => l.Split('\t')).Select(f => (f[1], f[2])).ToList() : new();
        }

        internal static string[] Phases() => Journal().Select(j => j.Phase).ToArray();

        internal static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            // Console.Out is restored in finally even if the action throws, but the text captured
            // so far is then lost with the exception.
            try { action(); }
            finally { Console.SetOut(old); }
            return text.ToString();
        }
    }

    [Collection("host")]
    public sealed class LoadTests
    {
        [Fact]
        public void PluginLoadsWithItsItemsPatchesAndConsoleCommand()
        {
            string start = Play.Start();
            string output = start + Play.Run("give Eitr 20", "inventory", "console portableships_recover");
            // Default configuration: pack distance 5, deploy distance 25, and P as the pack key.
            Assert.Equal(5f, PortableShipsPlugin.Instance.PackDistance.Value);
            Assert.Equal(25f, PortableShipsPlugin.Instance.DeployDistance.Value);
            Assert.Equal(UnityEngine.KeyCode.P, PortableShipsPlugin.Instance.PackKey.Value.MainKey);
            Assert.DoesNotContain("registration failed", output);
            Assert.Contains("Inventory: Eitr x20", output);
            // The recovery command answers with its guidance line, which shows it is registered.
            Assert.Contains("[Center] Stand outside and aim at the interrupted ship's hull.", output);
            Assert.DoesNotContain("Unknown command", output);
            Assert.NotNull(ZNetScene.instance.GetPrefab("PortableShips_DrakkarPortalWood"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("PortableShips_DrakkarPortalStone"));
            // Each patched method must list the plug-in's id among its Harmony patch owners.
            foreach (var (type, method) in new[] { (typeof(Ship), "Start"), (typeof(Character), "Awake"), (typeof(Humanoid), "UseItem"), (typeof(EnvMan), "UpdateWind"), (typeof(Game), "Update"), (typeof(ZoneSystem), "Start"), (typeof(Player), "UpdateTeleport"), (typeof(TeleportWorld), "Teleport"), (typeof(Trader), "GetAvailableItems"), (typeof(StoreGui), "BuySelectedItem") })
                Assert.Contains(PortableShipsPlugin.Id, HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(type, method)).Owners);
            // There are 27 animal types, and each one has a registered item prefab, as does every
            // ship type.
            Assert.Equal(27, AnimalIdentification.Types.Length);
            Assert.All(AnimalIdentification.Types, t => Assert.NotNull(ObjectDB.instance.GetItemPrefab(t.Item)));
            Assert.All(ShipIdentification.Types, t => Assert.NotNull(ObjectDB.instance.GetItemPrefab(t.Item)));
        }
    }
}
