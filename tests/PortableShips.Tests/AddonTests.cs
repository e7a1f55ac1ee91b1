/*
 * Tests the ship addon API and the recovery of a stuck deployment by driving the host through
 * Play.Run command scripts and then reading item custom data, ship ZDOs and components. The static
 * Addons class holds the shared setup: Probe registers a second provider whose hooks read mutable
 * static delegates, BoonShip builds a ship on the shore, and Interrupted leaves a deployment half
 * done. Each clamp test sets a delegate and calls Probe again in finally, so the next test starts
 * with identity hooks. All classes share the "host" collection, so xUnit runs them one after
 * another over the same game state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PortableShips.Example;
using UnityEngine;
using Xunit;

namespace PortableShips.Tests
{
    // The ship addon API with the example addon (job 15) and the recovery of an interrupted deployment (job 10).
    internal static class Addons
    {
        // A second provider, registered once a process (registration cannot be undone): its hooks are the identity
        // unless a test sets them, and its Verify fails once for the one item a test marks.
        internal const string ProbeId = "tests.addon_probe";
        /// <summary>
        /// The registered lambdas read these fields at each call rather than capturing their
        /// values, so a test can change a hook after the one-time registration.
        /// </summary>
        internal static Func<float, float> Cast = s => s, Horn = s => s, Health = h => h;
        /// <summary>
        /// Compared by reference and cleared before the throw, so only the first check of that
        /// exact item fails and a later retry passes.
        /// </summary>
        internal static ItemDrop.ItemData FailVerifyOnce;
        private static bool registered;
        internal static void Probe()
        {
            // Runs on every call, before the registered guard, so calling Probe resets the hooks
            // even when registration has already happened.
            Cast = Horn = Health = x => x; FailVerifyOnce = null;
            if (registered) return;
            registered = true;
            // The fourth hook throws for the marked item. The Health, Cast (for a ZDO and for an
            // item) and Horn hooks pass their input through the delegates above.
            ShipAddonAPI.Register(ProbeId, (s, i) => { }, i => { }, (z, i) => { },
                (s, i) => { if (i == FailVerifyOnce) { FailVerifyOnce = null; throw new InvalidOperationException("Probe addon check failed."); } },
                (z, h) => Health(h), (z, s) => Cast(s), (i, s) => Cast(s), (z, s) => Horn(s), z => { });
        }

        // A VikingShip with the boon beside the shore (its right side faces land), the player at its helm on land.
        internal static string BoonShip(params string[] then) => Play.Run(new[] { "spawn VikingShip 0 30 5 90", "wait 1", "goto -7 32 -1", "look -7 31 2.8",
            "give Eitr 20", "give YggdrasilWood 20", "give JuteBlue 10", "use", "wait 1" }.Concat(then).ToArray());
        /// <summary>
        /// Single also asserts that there is exactly one packed longship in the inventory.
        /// </summary>
        internal static ItemDrop.ItemData Packed() => Host.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "PortableShips_PackedLongship");
        /// <summary>
        /// Ship components found in the loaded scene, in no particular order.
        /// </summary>
        internal static Ship[] Ships() => UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
        internal static ZDO Zdo(Ship ship) => ship.GetComponent<ZNetView>().GetZDO();

        // Packs the boon ship, then deploys it from the shore with the probe failing its check once: the ship stands
        // at sea locked "deploy:<tx>" and the item stays "deploying". The player then stands beside its right side.
        internal static string Interrupted()
        {
            // Play.Start runs first so the probe reset applies to a fresh host.
            Play.Start(); Probe();
            // "key P" packs the ship, as the packing message at the next test shows.
            string output = BoonShip("key P", "wait 3");
            // Marked only after packing, so the failure hits the deploy of this packed item.
            FailVerifyOnce = Packed();
            // The deploy is aimed at z = 4, which is over water (z >= 0). The later goto returns
            // the player to land at z = -1.
            return output + Play.Run("goto -20 32 -0.5", "look 0 30 4", "hotbar 1", "wait 3", "goto 0 32 -1", "look 0.5 31 1.9", "wait 1");
        }
    }

    /// <summary>
    /// Sharing a collection stops these classes from running in parallel over the shared host and
    /// probe statics.
    /// </summary>
    [Collection("host")]
    public sealed class AddonExampleTests
    {
        [Fact]
        public void ExampleCrestTravelsWithTheShipAndRaisesItsMaximum()
        {
            Play.Start();
            string output = Addons.BoonShip("console exampleaddon_crest Raven", "wait 1");
            Assert.Contains("[Center] Crest Raven set. Hull +250.", output);
            // Vanilla hull health is 1000 (see the next test); the Raven crest adds 250.
            Assert.Equal(1250f, Addons.Ships().Single().GetComponent<WearNTear>().m_health);
            output = Play.Run("key P", "wait 3", "inventory");
            Assert.Contains("[Center] Ship packed.", output);
            ItemDrop.ItemData item = Addons.Packed();
            // The crest and the list of required addon ids travel in the packed item's custom
            // data.
            Assert.Equal("Raven", item.m_customData[ExampleAddon.CrestKey]);
            Assert.Equal(ExampleAddon.Id, item.m_customData[ShipAddonAPI.RequiredKey]);

            // An item that also requires an addon nobody registered is refused and kept as it was.
            item.m_customData[ShipAddonAPI.RequiredKey] = ExampleAddon.Id + ";tests.missing";
            // Aims over water and uses the hotbar item, which tries to deploy.
            output = Play.Run("look 0 30 8", "hotbar 1", "wait 3");
            Assert.Contains("[Center] This enchanted ship requires addon tests.missing. Restore it before continuing.", output);
            Assert.Empty(Addons.Ships());
            // The refusal leaves the item "ready", not "deploying".
            Assert.Equal("ready", item.m_customData["PortableShips.State"]);

            // Restores the required list so the same item can now deploy.
            item.m_customData[ShipAddonAPI.RequiredKey] = ExampleAddon.Id;
            // "zdo" prints the aimed ship's ZDO fields, which are matched below.
            output = Play.Run("hotbar 1", "wait 3", "look 0 31 8", "zdo");
            Assert.Contains("[Center] Longship deployed", output);
            Assert.Contains("ExampleAddon.Crest (string) = \"Raven\"", output);
            Assert.Contains("health (float) = 1250", output);
            Ship ship = Addons.Ships().Single();
            Assert.Equal(1250f, ship.GetComponent<WearNTear>().m_health);
            // A successful deploy takes the packed item out of the inventory.
            Assert.Empty(Host.Player.GetInventory().GetAllItems());
        }

        [Fact]
        public void ShipsWithoutTheAddonsValueKeepVanillaNumbers()
        {
            Play.Start();
            Addons.BoonShip("key P", "wait 3");
            Assert.False(Addons.Packed().m_customData.ContainsKey(ExampleAddon.CrestKey));
            Play.Run("look 0 30 8", "hotbar 1", "wait 3");
            Ship ship = Addons.Ships().Single();
            Assert.Equal(1000f, ship.GetComponent<WearNTear>().m_health);
            // Without a crest, both the component and the saved ZDO health stay at 1000.
            Assert.Equal(1000f, Addons.Zdo(ship).GetFloat(ZDOVars.s_health));
        }
    }

    [Collection("host")]
    public sealed class AddonClampTests
    {
        /// <summary>
        /// 2.5 is inside the range and kept; 30 is cut to the 10-second top; 0.1 is raised to the
        /// half-second floor.
        /// </summary>
        public static TheoryData<float, float> CastCases => new() { { 2.5f, 2.5f }, { 30f, 10f }, { .1f, .5f } };

        [Theory, MemberData(nameof(CastCases))]
        public void CastSecondsAreClampedToHalfASecondToTenSeconds(float chained, float expected)
        {
            Play.Start(); Addons.Probe();
            try
            {
                Addons.Cast = _ => chained;
                // The ZDO and item overloads must clamp the same way.
                Assert.Equal(expected, ShipAddonAPI.CastSeconds(ZDOMan.instance.CreateNewZDO(Vector3.zero, 0), 2.5f));
                Assert.Equal(expected, ShipAddonAPI.CastSeconds(new ItemDrop.ItemData(), 2.5f));
            }
            finally { Addons.Probe(); }
        }

        /// <summary>
        /// 600 s (10 min) is kept, 10 s is raised to 60 s, and 5000 s is cut to 900 s.
        /// </summary>
        [Theory]
        [InlineData(600f, 600L)]
        [InlineData(10f, 60L)]
        [InlineData(5000f, 900L)]
        public void HornDeadlineIsClampedToOneToFifteenMinutes(float chained, long seconds)
        {
            Play.Start(); Addons.Probe();
            try
            {
                Addons.Horn = _ => chained;
                // The deadline is the start tick plus the clamped seconds in ticks. For example,
                // 600 s gives 1000 + 6,000,000,000.
                Assert.Equal(1000L + TimeSpan.FromSeconds(seconds).Ticks, ShipAddonAPI.HornDeadline(ZDOMan.instance.CreateNewZDO(Vector3.zero, 0), 1000L));
            }
            finally { Addons.Probe(); }
        }

        [Fact]
        public void NonFiniteResultsOverflowAndOutOfRangeMaximumsAreRefused()
        {
            Play.Start(); Addons.Probe();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            try
            {
                // NaN from a hook is refused outright rather than clamped.
                Addons.Cast = Addons.Horn = _ => float.NaN;
                Assert.Throws<InvalidOperationException>(() => ShipAddonAPI.CastSeconds(zdo, 2.5f));
                Assert.Throws<InvalidOperationException>(() => ShipAddonAPI.HornDeadline(zdo, 0));
                Addons.Horn = _ => 900f;
                // 900 s is 9,000,000,000 ticks; adding that to long.MaxValue - 10 must raise
                // OverflowException rather than wrap around.
                Assert.Throws<OverflowException>(() => ShipAddonAPI.HornDeadline(zdo, long.MaxValue - 10));
                // Zero, negative, non-finite and too-large maximums must all be refused; the top
                // accepted value is checked below.
                foreach (float bad in new[] { 0f, -1f, 200000001f * 2, float.NaN, float.PositiveInfinity })
                {
                    Addons.Health = _ => bad;
                    Assert.Throws<InvalidOperationException>(() => ShipAddonAPI.Maximum(zdo, 1000f));
                }
                Addons.Health = _ => 200000000f;
                Assert.Equal(200000000f, ShipAddonAPI.Maximum(zdo, 1000f));
                Addons.Health = h => h;
                // An unregistered required addon blocks the maximum with the same message that
                // stops a deploy.
                zdo.Set(ShipAddonAPI.RequiredKey, "tests.missing");
                Assert.Equal("This enchanted ship requires addon tests.missing. Restore it before continuing.", Assert.Throws<InvalidOperationException>(() => ShipAddonAPI.Maximum(zdo, 1000f)).Message);
                // An over-long required list is refused as invalid data rather than being read as
                // addon names.
                zdo.Set(ShipAddonAPI.RequiredKey, new string('a', 513));
                Assert.Equal("Invalid required ship addon data.", Assert.Throws<InvalidOperationException>(() => ShipAddonAPI.Maximum(zdo, 1000f)).Message);
            }
            finally { Addons.Probe(); }
        }

        /// <summary>
        /// The semicolon is the separator in the required list. The last two ids are already
        /// registered, so they test duplicates.
        /// </summary>
        public static TheoryData<string> BadIds => new() { "", null, "has space", "semi;colon", new string('a', 101), ExampleAddon.Id, Addons.ProbeId };

        [Theory, MemberData(nameof(BadIds))]
        public void InvalidOrDuplicateIdsAreRefused(string id)
        {
            // Ensures the probe id is registered, so its duplicate case is refused for that
            // reason.
            Addons.Probe();
            Assert.Throws<ArgumentException>(() => ShipAddonAPI.Register(id, null, null, null, null, null, null, null, null, null));
        }
    }

    [Collection("host")]
    public sealed class AddonRecoveryTests
    {
        [Fact]
        public void RecoveryCompletesTheInterruptedDeploymentWithoutASecondShip()
        {
            string output = Addons.Interrupted();
            // The failed check points the player to the recovery command.
            Assert.Contains("Probe addon check failed. Aim at the spawned hull with its item in your inventory and run portableships_recover.", output);
            ItemDrop.ItemData item = Addons.Packed();
            string tx = item.m_customData["PortableShips.Transaction"];
            Assert.Equal("deploying", item.m_customData["PortableShips.State"]);
            // The stuck ship is locked with "deploy:" followed by the item's transaction id.
            Assert.Equal("deploy:" + tx, Addons.Zdo(Addons.Ships().Single()).GetString("PortableShips.Transaction"));

            output = Play.Run("console portableships_recover", "wait 1", "inventory");
            Assert.Contains("[Center] Longship deployed", output);
            Assert.Contains("Inventory: (empty)", output);
            Ship ship = Addons.Ships().Single();
            // A completed recovery clears the lock to an empty string.
            Assert.Equal("", Addons.Zdo(ship).GetString("PortableShips.Transaction"));
            // The boon travels with the recovered ship.
            Assert.True(SkidbladnirBoon.IsInstalled(ship.GetComponent<ZNetView>()));
            // Both log lines carry the same transaction id.
            Assert.Contains($"{tx}: deploy-recovery-request", output);
            Assert.Contains($"{tx}: deploy-commit", output);
        }

        [Fact]
        public void RecoveryIsRefusedAwayFromTheShipUnderAWardAndWithoutAPendingItem()
        {
            Addons.Interrupted();
            // Aims at land behind the player instead of the hull, then turns back to the hull for
            // the next steps.
            string output = Play.Run("look 0 31.9 -4", "console portableships_recover", "wait 1", "look 0.5 31 1.9");
            Assert.Contains("[Center] Stand outside and aim at the interrupted ship's hull.", output);

            // A ward next to the player. It is destroyed straight after the command so it cannot
            // affect the later step.
            var ward = new GameObject("ward");
            ward.transform.position = new Vector3(0f, 32f, -8f);
            ward.AddComponent<PrivateArea>();
            output = Play.Run("console portableships_recover", "wait 1");
            UnityEngine.Object.DestroyImmediate(ward);
            Assert.Contains("[Center] A ward prevents recovery here.", output);

            // The pending item is moved out of the player's inventory: nothing matches.
            ItemDrop.ItemData item = Addons.Packed();
            // Once the item leaves the inventory, no pending item matches.
            Host.Player.GetInventory().RemoveItem(item);
            output = Play.Run("console portableships_recover", "wait 1");
            Assert.Contains("[Center] Need exactly one matching pending item and its locked ship in this world. Nothing changed.", output);
            // The refusal leaves both the ship lock and the item state untouched.
            Assert.StartsWith("deploy:", Addons.Zdo(Addons.Ships().Single()).GetString("PortableShips.Transaction"));
            Assert.Equal("deploying", item.m_customData["PortableShips.State"]);
        }

        /// <summary>
        /// 32 hex digits, the same form as Guid "N".
        /// </summary>
        private const string Tx = "0123456789abcdef0123456789abcdef";
        /// <summary>
        /// Only the first case matches. The others each change one thing: a stack of 2, a "ready"
        /// state, a mismatched prefab or actual ship, a lock without the "deploy:" prefix, or a
        /// lock naming a different transaction.
        /// </summary>
        public static TheoryData<string, int, string, string, string, bool> MatchCases => new()
        {
            { "deploying", 1, "VikingShip", "VikingShip", "deploy:" + Tx, true },
            { "deploying", 2, "VikingShip", "VikingShip", "deploy:" + Tx, false },
            { "ready", 1, "VikingShip", "VikingShip", "deploy:" + Tx, false },
            { "deploying", 1, "Karve", "VikingShip", "deploy:" + Tx, false },
            { "deploying", 1, "VikingShip", "Karve", "deploy:" + Tx, false },
            { "deploying", 1, "VikingShip", "VikingShip", Tx, false },
            { "deploying", 1, "VikingShip", "VikingShip", "deploy:" + Guid.Empty.ToString("N"), false },
        };

        [Theory, MemberData(nameof(MatchCases))]
        public void PolicyMatchesOnlyTheSinglePendingItemOfTheLockedShip(string state, int stack, string prefab, string actual, string shipLock, bool expected)
        {
            // The same keys the item carries in its custom data.
            var data = new Dictionary<string, string> { ["PortableShips.State"] = state, ["PortableShips.Transaction"] = Tx, ["PortableShips.Ship"] = "VikingShip" };
            Assert.Equal(expected, DeploymentRecoveryPolicy.Matches(data, stack, prefab, actual, shipLock));
            // A transaction id not in the 32-digit form never matches, even with a lock naming it.
            string dashed = Guid.NewGuid().ToString("D");
            data["PortableShips.Transaction"] = dashed;
            Assert.False(DeploymentRecoveryPolicy.Matches(data, stack, prefab, actual, "deploy:" + dashed));
        }
    }
}
