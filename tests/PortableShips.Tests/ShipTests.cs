/*
 * Covers Skíðblaðnir's Boon, packing a ship into an item, deploying it again, and reading the
 * packed payload. The hosted tests drive the Play host with text command scripts and check console
 * output, ship ZDOs, inventory and the journal. Play.Journal gives transaction id and phase, and
 * Play.Phases gives the phase list. The Ships helpers fix a Longship at (0 30 3) so the shore-side
 * aim points match, and StartBoonShip leaves a ship ready to pack. ShipPayloadTests build payload
 * dictionaries by hand per schema and check that PackedShipPayload.TryRead accepts each schema
 * with its own keys and refuses extra, missing or out-of-range values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PortableShips.Example;
using UnityEngine;
using Xunit;

namespace PortableShips.Tests
{
    // Skíðblaðnir's Boon, packing and deploying ships (jobs 2 to 4). A Longship at (0 30 3): at yaw 90 its right side
    // faces land (outer hull at z 0.8, helm at x -7.5), at yaw -90 its left side (helm at x 7.5).
    internal static class Ships
    {
        /// <summary>
        /// Exactly the boon recipe, so a successful install leaves the inventory empty.
        /// </summary>
        internal static readonly string[] Boon = { "give Eitr 20", "give YggdrasilWood 20", "give JuteBlue 10" };
        /// <summary>
        /// Stands on the shore 1.8 m in front of the outer hull at z 0.8, presses P, then waits 3
        /// s.
        /// </summary>
        internal static readonly string[] Pack = { "goto -6 32 -1", "look -6 30.8 0.8", "key P", "wait 3" };

        // A fresh world with a Longship (yaw 90) whose boon the player installed from the shore.
        internal static void StartBoonShip() { Play.Start(); Play.Run(new[] { "spawn VikingShip 0 30 3 90", "wait 1" }.Concat(Boon).Concat(new[] { "goto -7.5 32 -1", "look -7.5 30.8 0.8", "use", "wait 1" }).ToArray()); }
        /// <summary>
        /// SingleOrDefault gives null once the ship is packed and throws if two ships exist. Tests
        /// pass the result to Assert.True or Assert.False through Unity's object-to-bool
        /// conversion.
        /// </summary>
        internal static Ship Find() => UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).SingleOrDefault();
        /// <summary>
        /// The inventory item that ShipIdentification recognises as a packed ship, or null.
        /// </summary>
        internal static ItemDrop.ItemData Packed() => Host.Player.GetInventory().GetAllItems().SingleOrDefault(i => ShipIdentification.FromItem(i) != null);
    }

    [Collection("host")]
    public sealed class ShipBoonTests
    {
        [Fact]
        public void BoonInstallsFromTheHullBesideTheHelmAndPaysItsCost()
        {
            Play.Start();
            // At yaw -90 the helm is at x 7.5, so the player installs from the shore beside it.
            string output = Play.Run("spawn VikingShip 0 30 3 -90", "wait 1") + Play.Run(Ships.Boon) + Play.Run("goto 7.5 32 -1", "look 7.5 30.8 0.8", "hover", "use", "wait 4", "inventory", "hover");
            // Each cost line is yellow when the player holds enough of that material.
            Assert.Contains("Install boon | <color=yellow>20 Refined eitr</color> | <color=yellow>20 Yggdrasil wood</color> | <color=yellow>10 Blue jute</color>", output);
            Assert.Contains("[Center] Skíðblaðnir's Boon installed. This ship can now shrink.", output);
            Assert.Contains("Boon runes created: ship=VikingShip(Clone) sides=2", output);
            Assert.Contains("Hover: VikingShip(Clone): Longship | [<color=yellow><b>P</b></color>] Shrink", output);
            Assert.Contains("Inventory: (empty)", output);
            Assert.True(SkidbladnirBoon.IsInstalled(Ships.Find().GetComponent<ZNetView>()));
            // Intent, one cost entry per material, then commit, all under one transaction id as
            // the next line checks.
            Assert.Equal(new[] { "boon-intent", "boon-cost-intent", "boon-cost-intent", "boon-cost-intent", "boon-commit" }, Play.Phases());
            Assert.Single(Play.Journal().Select(j => j.Tx).Distinct());
        }

        [Fact]
        public void BoonRefusesShortMaterialsAimAwayFromTheHelmAndASecondInstall()
        {
            Play.Start();
            // Aimed at the left hull well forward of the helm: the hover asks for the helm and use is refused.
            string output = Play.Run("spawn VikingShip 0 30 3 -90", "wait 1", "goto -3 32 -1", "look -3 30.8 0.8", "hover", "use", "wait 1");
            Assert.Contains("Hover: VikingShip(Clone): Skíðblaðnir's Boon required | Upgrade the outer hull beside the helm.", output);
            Assert.Contains("[Center] Aim at the outer hull beside the helm to install Skíðblaðnir's Boon.", output);
            // Five Blue Jute short: the cost lines show what is short in #ff8080, nothing is taken.
            output = Play.Run("give Eitr 20", "give YggdrasilWood 20", "give JuteBlue 5", "goto 7.5 32 -1", "look 7.5 30.8 0.8", "hover", "use", "wait 1", "inventory");
            Assert.Contains("<color=yellow>20 Yggdrasil wood</color> | <color=#ff8080>10 Blue jute</color>", output);
            Assert.Contains("[Center] Requires 20 Refined Eitr, 20 Yggdrasil wood and 10 Blue Jute.", output);
            // The refused use took none of the partial materials.
            Assert.Contains("Inventory: Eitr x20, YggdrasilWood x20, JuteBlue x5", output);
            // A refusal writes no journal entry.
            Assert.Empty(Play.Journal());
            Assert.False(SkidbladnirBoon.IsInstalled(Ships.Find().GetComponent<ZNetView>()));
            // Installed once; a second use on the same spot takes nothing, and a second install is refused outright.
            output = Play.Run("give JuteBlue 5", "use", "wait 1") + Play.Run(Ships.Boon) + Play.Run("use", "wait 1", "inventory");
            // The inventory still holds the second recipe untouched.
            Assert.Contains("Inventory: Eitr x20, YggdrasilWood x20, JuteBlue x10", output);
            Assert.Single(Play.Phases(), "boon-commit");
            // Calling BeginBoon directly on an installed ship throws rather than starting a
            // transaction.
            Assert.StartsWith("Skíðblaðnir's Boon is already installed", Assert.Throws<InvalidOperationException>(() => ShipCast.BeginBoon(Host.Player, Ships.Find())).Message);
        }
    }

    [Collection("host")]
    public sealed class ShipPackTests
    {
        [Fact]
        public void PackKeyShrinksABoonShipDropsItsCargoAndGivesAReadyItem()
        {
            Ships.StartBoonShip();
            Ship ship = Ships.Find();
            // Kept to show that the ship's ZDO is gone after packing.
            ZDOID uid = ship.GetComponent<ZNetView>().GetZDO().m_uid;
            Container chest = ship.GetComponentInChildren<Container>();
            // Chest position read before packing, since the ship and its chest are removed.
            Vector3 chestPoint = chest.transform.position;
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("FineWood"), 30);
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coal"), 12);
            string output = Play.Run(Ships.Pack) + Play.Run("inventory");
            Assert.Contains("[Hud] Shrinking Longship", output);
            Assert.Contains("[Center] Ship packed. Cargo was dropped at its original location.", output);
            Assert.False(Ships.Find());
            Assert.Null(ZDOMan.instance.GetZDO(uid));
            // Keeps drops within 0.8 m of a point 2 m above where the chest stood.
            var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Vector3.Distance(d.transform.position, chestPoint + Vector3.up * 2) <= 0.8f);
            Assert.Equal(new[] { "Coal 12", "FineWood 30" }, drops.Select(d => d.m_itemData.m_dropPrefab.name + " " + d.m_itemData.m_stack).OrderBy(s => s));
            ItemDrop.ItemData item = Ships.Packed();
            Assert.Equal("Packed Longship", item.m_shared.m_name);
            // TryRead is given the prefab and the stack size; on failure the error text becomes
            // the assert message.
            Assert.True(PackedShipPayload.TryRead(item.m_customData, "VikingShip", item.m_stack, out float health, out string error), error);
            Assert.Equal(1f, health);
            // Filtered by the item's transaction id. The two cargo pairs are one per stack, Coal
            // and FineWood.
            var journal = Play.Journal().Where(j => j.Tx == item.m_customData[PackedShipKeys.Tx]).Select(j => j.Phase);
            Assert.Equal(new[] { "pack-intent", "cargo-intent", "cargo-dropped", "cargo-intent", "cargo-dropped", "ship-delete-intent", "pack-commit" }, journal);
            Assert.Equal(("7", "ready", "1"), (item.m_customData[PackedShipKeys.Schema], item.m_customData[PackedShipKeys.State], item.m_customData[PackedShipKeys.Boon]));
        }

        [Theory]
        [InlineData("no boon", "This ship needs Skíðblaðnir's Boon. Upgrade the outer hull")]
        [InlineData("aboard", "A player is standing on or attached to this ship.")]
        [InlineData("full inventory", "Free an inventory slot before packing.")]
        [InlineData("storage open", "Close the ship's storage before shrinking.")]
        [InlineData("reserved", "Another player is already shrinking this ship")]
        public void PackingIsRefusedAndLeavesTheShipWhole(string situation, string message)
        {
            // Only the no boon case uses a plain ship. The others start from a boon ship, so the
            // named condition is the only obstacle.
            if (situation == "no boon") { Play.Start(); Play.Run("spawn VikingShip 0 30 3 90", "wait 1"); } else Ships.StartBoonShip();
            Ship ship = Ships.Find();
            ZNetView view = ship.GetComponent<ZNetView>();
            string output = "";
            // Another player on the deck; the chest opened by another player; a reservation by another request.
            if (situation == "aboard") output += Play.Run("spawn Player -4 31 3");
            // So many nails that no slot stays free, which the expected message reports.
            if (situation == "full inventory") output += Play.Run("give IronNails 3200");
            // Marks the ship's ZDO as in use, as an open chest would.
            if (situation == "storage open") view.GetZDO().Set(ZDOVars.s_inUse, 1);
            if (situation == "reserved")
            {
                // Reserves the ship under a new transaction id, as another request would.
                ship.GetComponent<ShipPackingAccess>().BeginRequest(TransactionJournal.NewId());
                ship.GetComponentInChildren<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coal"), 5);
                // While reserved (a 10 s lease) the chest does not open, and another player's take-all request is refused.
                output += Play.Run("goto -6 32 -1", "look -5 31.5 3", "use") + Play.Capture(() => view.InvokeRPC("RPC_RequestTakeAll", 7L));
                Assert.DoesNotContain("[Container]", output);
                Assert.Contains("[Center] The storage is in use.", output);
                Assert.Equal(5, ship.GetComponentInChildren<Container>().GetInventory().GetAllItems().Sum(i => i.m_stack));
            }
            output += Play.Run(Ships.Pack);
            Assert.Contains("[Center] " + message, output);
            Assert.True(Ships.Find());
            Assert.Null(Ships.Packed());
            // Nothing was started: there is no pack-intent phase and no transaction id on the
            // ship.
            Assert.DoesNotContain("pack-intent", Play.Phases());
            Assert.Equal("", view.GetZDO().GetString(PackedShipKeys.Tx));
            // Pack's 3 s plus these 8 s pass the 10 s lease, so the chest opens and shows the coal
            // stack.
            if (situation == "reserved") Assert.Contains("[Container] Chest holds 1 stack(s)", Play.Run("wait 8", "look -5 31.5 3", "use"));
        }
    }

    [Collection("host")]
    public sealed class ShipDeployTests
    {
        [Fact]
        public void PackedDamagedShipDeploysOnTheAimedWaterWithItsHealthFraction()
        {
            Ships.StartBoonShip();
            // 400 damage leaves 600 hit points, which packs as the fraction 0.6. The deployed ship
            // gets 600 back, so the maximum here is 1000.
            Ships.Find().GetComponent<WearNTear>().Damage(400f);
            Play.Run(Ships.Pack);
            Assert.Equal("0.6", Ships.Packed().m_customData[PackedShipKeys.Health]);
            // Hotbar 1 uses the packed item at the aimed water point (0, 30, 10).
            string output = Play.Run("look 0 30 10", "hotbar 1", "wait 3", "inventory");
            Assert.Contains("[Hud] Summoning Longship", output);
            Assert.Contains("[Center] Longship deployed", output);
            Assert.Contains("Inventory: (empty)", output);
            Ship ship = Ships.Find();
            ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
            // The ship sits 0.3 m above the aimed point, within 5 cm.
            Assert.True(Vector3.Distance(new Vector3(0, 30.3f, 10), ship.transform.position) < 0.05f);
            // From the player at (-6, 32, -1) to the aim point the horizontal offset is (6, 11),
            // and the ship faces along it. A threshold of 0.9998 allows a little over one degree.
            Assert.True(Vector3.Dot(ship.transform.forward, new Vector3(6, 0, 11).normalized) > 0.9998f);
            Assert.Equal(600f, zdo.GetFloat(ZDOVars.s_health), 2);
            Assert.True(SkidbladnirBoon.IsInstalled(ship.GetComponent<ZNetView>()));
            Assert.Equal("", zdo.GetString(PackedShipKeys.Tx));
            // Skips the pack entries so only the deploy's phases remain.
            var deploy = Play.Journal().SkipWhile(j => j.Phase != "deploy-intent").ToList();
            Assert.Equal(new[] { "deploy-intent", "ship-created", "deploy-commit" }, deploy.Select(j => j.Phase));
            Assert.Single(deploy.Select(j => j.Tx).Distinct());
        }

        [Fact]
        public void DeployRefusesLandFarWaterABlockedViewAndAnItemOutsideTheInventory()
        {
            Play.Start();
            // Builds a packed item directly and marks it ready, with no pack transaction in the
            // journal.
            var item = PackedShipItem.Create(ShipIdentification.Types[1], 1f, TransactionJournal.NewId());
            item.m_customData[PackedShipKeys.State] = "ready";
            Host.Player.GetInventory().AddItem(item);
            // Swimming at the foot of the shore, aiming at the water line just inside the land.
            Assert.Contains("[Center] Aim at water, not land.", Play.Run("goto 10 28.5 3", "look 10 30 -0.03", "hotbar 1", "wait 1"));
            // Water about 41 m from the player at z -1 is refused as too far.
            Assert.Contains("[Center] Aim at water closer to you.", Play.Run("goto 0 32 -1", "look 0 30 40", "hotbar 1", "wait 1"));
            // The Karve spawned at z 8 stands between the player and the water at z 14.
            Assert.Contains("[Center] Your view of the water is obstructed.", Play.Run("spawn Karve 0 30 8 90", "look 0 30 14", "hotbar 1", "wait 1"));
            // A separate 2 by 2 inventory; using the item from it must cancel the summon.
            var chest = new Inventory("Chest", null, 2, 2);
            Host.Player.GetInventory().RemoveItem(item);
            chest.AddItem(item);
            Assert.Contains("[Center] Summoning cancelled: packed ship is no longer in your inventory.", Play.Capture(() => Host.Player.UseItem(chest, item, false)) + Play.Run("wait 1"));
            // The item stays ready, the Karve is the only ship and the journal is empty, so none
            // of the refusals started a deploy.
            Assert.Equal("ready", item.m_customData[PackedShipKeys.State]);
            Assert.Single(UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None));
            Assert.Empty(Play.Journal());
        }
    }

    /// <summary>
    /// No host collection, since these tests only read payload dictionaries.
    /// </summary>
    public sealed class ShipPayloadTests
    {
        // The keys each schema introduced: 2 the upgrade kind, 3 the boon, 4 the nameplate, 5 the horn, 6 the portal, 7 the hull tier.
        private static readonly string[][] Introduced = { null, null, new[] { PackedShipKeys.UpgradeKind, "none" }, new[] { PackedShipKeys.Boon, "1" },
            new[] { PackedShipKeys.Nameplate, "0", PackedShipKeys.Name, "" }, new[] { PackedShipKeys.Horn, "0", PackedShipKeys.HornId, "", PackedShipKeys.HornReady, "0" },
            new[] { PackedShipKeys.PortalLevel, "0", PackedShipKeys.PortalId, "", PackedShipKeys.PortalTag, "" }, new[] { "PortableShips.HullReinforcement", "0" } };
        /// <summary>
        /// Writes the key and default pairs that one schema introduced, stepping by 2 through the
        /// flat array.
        /// </summary>
        private static void Add(Dictionary<string, string> data, int schema) { for (int i = 0; i < Introduced[schema].Length; i += 2) data[Introduced[schema][i]] = Introduced[schema][i + 1]; }

        /// <summary>
        /// Adds the base keys every schema carries, then each schema's additions from 2 up to the
        /// given one. For schema 4 that adds the upgrade kind, boon, nameplate and name keys.
        /// </summary>
        private static Dictionary<string, string> Payload(int schema)
        {
            var data = new Dictionary<string, string> { [PackedShipKeys.Schema] = schema.ToString(), [PackedShipKeys.Ship] = "VikingShip", [PackedShipKeys.State] = "ready",
                [PackedShipKeys.Health] = "0.6", [PackedShipKeys.Tx] = Guid.NewGuid().ToString("N") };
            for (int s = 2; s <= schema; s++) Add(data, s);
            return data;
        }

        [Theory]
        [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)] [InlineData(6)] [InlineData(7)]
        public void EachSchemaReadsItsOwnKeysOnly(int schema)
        {
            // Health 0.6 is read back and the error stays empty.
            Assert.True(PackedShipPayload.TryRead(Payload(schema), "VikingShip", 1, out float health, out string error), error);
            Assert.Equal((0.6f, ""), (health, error));
            // A different ship prefab or a stack of 2 is refused.
            Assert.False(PackedShipPayload.TryRead(Payload(schema), "Karve", 1, out _, out _));
            Assert.False(PackedShipPayload.TryRead(Payload(schema), "VikingShip", 2, out _, out _));
            // Adding the next schema's keys without raising the schema number is refused; schema 7
            // has no next schema.
            if (schema < 7)
            {
                var later = Payload(schema);
                Add(later, schema + 1);
                Assert.False(PackedShipPayload.TryRead(later, "VikingShip", 1, out _, out error));
                Assert.Equal("Invalid or unsupported packed ship data; item unchanged.", error);
            }
            // Dropping the first key the schema introduced is refused; schema 1 introduced none.
            if (schema > 1)
            {
                var missing = Payload(schema);
                missing.Remove(Introduced[schema][0]);
                Assert.False(PackedShipPayload.TryRead(missing, "VikingShip", 1, out _, out _));
            }
        }

        /// <summary>
        /// Prefixes of the error messages, matched with StartsWith.
        /// </summary>
        private const string Bad = "Invalid or unsupported", Open = "This packed ship has an unfinished transaction", Hp = "Invalid ship health data";

        /// <summary>
        /// Each row starts from a valid schema 7 payload and changes one key; a null value removes
        /// it. Health must be above 0, at most 1, finite and written with a decimal point. A boon
        /// of 0 and a name while the nameplate flag is 0 are refused.
        /// </summary>
        [Theory]
        [InlineData(PackedShipKeys.Schema, "8", Bad)]
        [InlineData(PackedShipKeys.Schema, null, Bad)]
        [InlineData(PackedShipKeys.Tx, "not-a-transaction", Bad)]
        [InlineData(PackedShipKeys.Boon, "0", Bad)]
        [InlineData(PackedShipKeys.Name, "Sea Wolf", Bad)]
        [InlineData(PackedShipKeys.UpgradeKind, "LongshipUpgrades:1", Bad)]
        [InlineData("PortableShips.HullReinforcement", "4", Bad)]
        [InlineData(PackedShipKeys.State, "packing", Open)]
        [InlineData(PackedShipKeys.State, null, Open)]
        [InlineData(PackedShipKeys.Health, "0", Hp)]
        [InlineData(PackedShipKeys.Health, "1.01", Hp)]
        [InlineData(PackedShipKeys.Health, "NaN", Hp)]
        [InlineData(PackedShipKeys.Health, "Infinity", Hp)]
        [InlineData(PackedShipKeys.Health, "0,6", Hp)]
        [InlineData(PackedShipKeys.Health, null, Hp)]
        public void WrongValuesAreRefusedWithTheirReason(string key, string value, string reason)
        {
            var data = Payload(7);
            if (value == null) data.Remove(key); else data[key] = value;
            Assert.False(PackedShipPayload.TryRead(data, "VikingShip", 1, out _, out string error));
            Assert.StartsWith(reason, error);
        }
    }
}
