/*
 * Drives the Drakkar portal, its policy helpers and the upgrade refund through a hosted game.
 * Scenario tests send text command scripts through Play.Run (spawn, goto, look, give, use, text,
 * wait), then check the captured console output, the ships' ZDO fields, the portal registry and
 * the phase list from Play.Phases. The Portals helpers build those scripts around fixed deck
 * coordinates, so they hold only for Drakkars spawned at z 20 and yaw 0, as the tests do. The
 * policy tests call ShipPortalPolicy and ShipPortalNetwork directly on ZDOs built in memory.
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
    // Drakkar portal (job 8). Drakkars at sea at yaw 0, 40 m apart: the portal anchor lands on the deck at local
    // (0, 1.025, -5), its mount 2.1 m to the right of it; the arch stands on the anchor.
    internal static class Portals
    {
        /// <summary>
        /// With the ship spawned at z 20, the anchor's local z of -5 puts it at world z 15 and y
        /// 31.025. The player stands 3 m behind it at z 18 and looks at the mount 2.1 m to its
        /// right.
        /// </summary>
        internal static string[] Mount(float x) => new[] { $"goto {x} 31 18", $"look {x + 2.1f} 31.4 15" };
        /// <summary>
        /// Appends exactly the wooden recipe: 10 eyes, 20 fine wood and 2 surtling cores. An empty
        /// inventory afterwards therefore shows every item was taken; hover runs before use so the
        /// recipe line reaches the output.
        /// </summary>
        internal static string[] Wood(float x) => Mount(x).Concat(new[] { "give GreydwarfEye 10", "give FineWood 20", "give SurtlingCore 2", "hover", "use", "wait 5" }).ToArray();
        /// <summary>
        /// Aims at y 32.5, above the anchor at 31.025 where the arch stands, and types the tag into
        /// the prompt that use opens.
        /// </summary>
        internal static string[] Tag(float x, string tag) => new[] { $"goto {x} 31 18", $"look {x} 32.5 15", "use", "text " + tag, "wait 3" };
        /// <summary>
        /// Sorted by x, so index 0 is the ship spawned at x 0, index 1 the one at 40 and index 2
        /// the one at 80; FindObjectsSortMode.None gives no order of its own.
        /// </summary>
        internal static Ship[] Ships() => UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).OrderBy(s => s.transform.position.x).ToArray();
        /// <summary>
        /// Flattens every tag group in ZDOMan's portal registry and keeps only the ZDOs that
        /// ShipPortalPrefabs.IsPortal accepts.
        /// </summary>
        internal static ZDO[] Endpoints() => ZDOMan.instance.GetPortals().Values.SelectMany(v => v).Where(ShipPortalPrefabs.IsPortal).ToArray();
    }

    /// <summary>
    /// Classes in the host collection do not run in parallel with each other, since they all drive
    /// the one Play host.
    /// </summary>
    [Collection("host")]
    public sealed class PortalTests
    {
        [Fact]
        public void WoodenThenStonePortalsWithOneTagCarryThePlayerToTheOtherDrakkarsDeck()
        {
            Play.Start();
            // Spawns two Drakkars 40 m apart, then installs the wooden portal and sets the tag
            // home on the one at x 0.
            string output = Play.Run("spawn VikingShip_Ashlands 0 30 20 0", "spawn VikingShip_Ashlands 40 30 20 0", "wait 3")
                + Play.Run(Portals.Wood(0)) + Play.Run(Portals.Tag(0, "home"));
            // Read after the wooden install so the id can be compared once the stone upgrade has
            // run.
            ZDO a = Portals.Ships()[0].GetComponent<ZNetView>().GetZDO();
            string id = a.GetString("PortableShips.PortalId");
            // A second use on the same mount with the stone recipe upgrades ship A. The second
            // ship then gets a wooden portal with the same tag.
            output += Play.Run(Portals.Mount(0)) + Play.Run("give GreydwarfEye 10", "give Grausten 30", "give MoltenCore 2", "hover", "use", "wait 5")
                + Play.Run(Portals.Wood(40)) + Play.Run(Portals.Tag(40, "home"));
            Assert.Contains("Hover: PortableShips_PortalUpgrade: Drakkar portal | [<color=yellow><b>E</b></color>] Install wooden portal | 10 Greydwarf eye | 20 Fine wood | 2 Surtling core", output);
            Assert.Contains("Hover: PortableShips_PortalUpgrade: Drakkar portal | [<color=yellow><b>E</b></color>] Upgrade to stone portal | 10 Greydwarf eye | 30 Grausten | 2 Molten core", output);
            // Split yields one more piece than there are matches, so Length - 1 counts the
            // messages: one per wooden install.
            Assert.Equal(2, output.Split("[Center] Wooden portal installed on the forward deck. Set its tag on the arch.").Length - 1);
            Assert.Contains("[Center] Portal upgraded to stone. The tag is preserved.", output);
            Assert.Equal(2, output.Split("[Center] Portal tag updated. Allow a few seconds for the connection.").Length - 1);
            Assert.Contains("Inventory: (empty)", Play.Run("inventory"));
            // The stone upgrade keeps id and tag; the wooden endpoint gave way to a stone one: one portal per ship.
            Assert.Equal((2, id, "home"), (a.GetInt("PortableShips.PortalLevel"), a.GetString("PortableShips.PortalId"), a.GetString("PortableShips.PortalTag")));
            // Ordered by x, the stone endpoint of ship A at x 0 comes before the wooden one of
            // ship B at x 40.
            ZDO[] ends = Portals.Endpoints().OrderBy(p => p.GetPosition().x).ToArray();
            Assert.Equal(new[] { ShipPortalPrefabs.StoneHash, ShipPortalPrefabs.WoodHash }, ends.Select(p => p.GetPrefab()));
            // The shared tag links ship A's endpoint to ship B's endpoint.
            Assert.Equal(ends[1].m_uid, ends[0].GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            // Two riding portals, one per ship, so the upgrade left no extra wooden one on ship A.
            Assert.Equal(2, UnityEngine.Object.FindObjectsByType<MobileShipPortal>(FindObjectsSortMode.None).Length);
            // Three cost intents, one per material in a recipe, sit between the intent and the
            // commit; Take(5) checks only the start of the list.
            Assert.Equal(new[] { "portal-upgrade-intent", "portal-cost-intent", "portal-cost-intent", "portal-cost-intent", "portal-upgrade-commit" },
                Play.Phases().Take(5));
            // The second Drakkar sails on: its portal rides along on the deck.
            Ship b = Portals.Ships()[1];
            // Moves ship B 5 m along x and z. Its anchor should follow to (45, 31.025, 20), which
            // is the new position plus the local offset (0, 1.025, -5).
            b.transform.position = new Vector3(45f, 30f, 25f);
            Play.Run("wait 1");
            // Single both finds the portal attached to ship B and proves that only one is attached
            // to it.
            MobileShipPortal riding = UnityEngine.Object.FindObjectsByType<MobileShipPortal>(FindObjectsSortMode.None).Single(m => m.Attachment.Ship == b);
            Assert.True(Vector3.Distance(new Vector3(45f, 31.025f, 20f), riding.transform.position) < 0.01f);
            // The pos before wait 9 still reads the departure point, so the jump is not instant;
            // the pos after it reads the arrival.
            output = Play.Run("goto 0 31 18", "look 0 32.5 15", "hover", "enter", "wait 1", "pos", "wait 9", "pos");
            Assert.Contains("Hover: PortableShips_DrakkarPortalStone(Clone): Portal \"home\" (connected)", output);
            Assert.Contains("Position: 0.00 31.00 18.00", output);
            // EndsWith ties this position to the last pos line, which lands on ship B's deck at
            // its moved position.
            Assert.EndsWith("Position: 45.00 31.15 21.80" + Environment.NewLine, output);
            Assert.False(Host.Player.IsTeleporting());
            Assert.Equal(b, Host.Player.GetStandingOnShip());
        }

        /// <summary>
        /// Checks refusals that leave level, tag and inventory unchanged, then the return path when
        /// the target ship is destroyed mid-jump.
        /// </summary>
        [Fact]
        public void PortalRefusesOffDeckShortAndLongTagsAndReturnsTravellersWhenTheTargetIsGone()
        {
            Play.Start();
            Play.Run("spawn VikingShip_Ashlands 0 30 20 0", "spawn VikingShip_Ashlands 40 30 20 0", "spawn VikingShip 80 30 20 0", "wait 3");
            // The plain Longship at x 80 carries no ShipPortal component.
            Assert.Null(Portals.Ships()[2].GetComponent<ShipPortal>());
            // In mid-jump above the deck, then aboard without materials: refused, nothing installed or taken.
            string output = Play.Run("goto 0 33 18", "look 2.1 31.5 15", "give GreydwarfEye 10", "use", "wait 1")
                + Play.Run(Portals.Mount(0)) + Play.Run("use", "wait 1", "inventory");
            // The use at y 33, above the deck, is refused before any cost check.
            Assert.Contains("[Center] Board the Drakkar to change its portal.", output);
            Assert.Contains("[Center] Missing portal upgrade materials. Check the mount's recipe.", output);
            // The refused attempts kept all ten eyes.
            Assert.Contains("Inventory: GreydwarfEye x10", output);
            Assert.Equal(0, Portals.Ships()[0].GetComponent<ShipPortal>().Level);
            // The eyes kept from the refusals plus these two gives complete the wooden recipe. The
            // tag tried next has 15 characters, over the 10 allowed.
            output = Play.Run("give FineWood 20", "give SurtlingCore 2", "use", "wait 5") + Play.Run(Portals.Tag(0, "Longer than ten"));
            Assert.Contains("[Center] Portal tags must be plain text, at most 10 characters.", output);
            // The refused tag leaves the stored tag empty.
            Assert.Equal("", Portals.Ships()[0].GetComponent<ZNetView>().GetZDO().GetString("PortableShips.PortalTag"));
            Play.Run(Portals.Tag(0, "home"));
            Play.Run(Portals.Wood(40));
            Play.Run(Portals.Tag(40, "home"));
            // The target Drakkar breaks while the player is in flight: they are put back where they left.
            output = Play.Run("goto 0 31 18", "look 0 32.5 15", "enter", "look 40 31 20", "destroy", "wait 10", "pos");
            Assert.Contains("Destroying VikingShip_Ashlands(Clone)", output);
            Assert.Contains("[Center] Drakkar arrival unavailable or obstructed. Returned to the departure point.", output);
            Assert.Contains("Position: 0.00 31.00 18.00", output);
            Assert.False(Host.Player.IsTeleporting());
        }
    }

    [Collection("host")]
    public sealed class PortalPolicyTests
    {
        /// <summary>
        /// 32 lowercase hex digits without hyphens, the only id form accepted in these rows; the
        /// hyphenated form of the same value is refused.
        /// </summary>
        private const string Guid = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Level 0 needs an empty id and tag. Levels 1 and 2 need the id and take a tag of at most
        /// 10 characters with no markup, $, line break or leading space. Levels 3 and -1 are
        /// refused.
        /// </summary>
        [Theory]
        [InlineData(0, "", "", true)]
        [InlineData(0, Guid, "", false)]
        [InlineData(0, "", "home", false)]
        [InlineData(1, Guid, "", true)]
        [InlineData(2, Guid, "0123456789", true)]
        [InlineData(2, Guid, "01234567890", false)]
        [InlineData(1, Guid, "<b>x</b>", false)]
        [InlineData(1, Guid, "$home", false)]
        [InlineData(1, Guid, "a\nb", false)]
        [InlineData(1, Guid, " home", false)]
        [InlineData(1, "01234567-89ab-cdef-0123-456789abcdef", "", false)]
        [InlineData(1, "", "", false)]
        [InlineData(3, Guid, "", false)]
        [InlineData(-1, "", "", false)]
        public void ValidChecksLevelIdAndTag(int level, string id, string tag, bool valid)
        {
            Assert.Equal(valid, ShipPortalPolicy.Valid(level, id, tag));
        }

        /// <summary>
        /// Read needs all three keys and level text written exactly as a digit, so 01 and a leading
        /// space fail. A portal level is allowed only on VikingShip_Ashlands; level 0 is also fine
        /// on a Longship.
        /// </summary>
        [Theory]
        [InlineData("1", Guid, "home", "VikingShip_Ashlands", true)]
        [InlineData("2", Guid, "", "VikingShip_Ashlands", true)]
        [InlineData("0", "", "", "VikingShip", true)]
        [InlineData("1", Guid, "home", "VikingShip", false)]
        [InlineData("01", Guid, "", "VikingShip_Ashlands", false)]
        [InlineData(" 1", Guid, "", "VikingShip_Ashlands", false)]
        [InlineData("1", null, "", "VikingShip_Ashlands", false)]
        [InlineData("1", Guid, null, "VikingShip_Ashlands", false)]
        [InlineData(null, Guid, "", "VikingShip_Ashlands", false)]
        public void ReadAcceptsOnlyExactLevelsAndDrakkarPortals(string level, string id, string tag, string ship, bool ok)
        {
            var data = new Dictionary<string, string> { ["PortableShips.PortalLevel"] = level, ["PortableShips.PortalId"] = id, ["PortableShips.PortalTag"] = tag };
            // A null level stands for a missing key, while a null id or tag stays in the
            // dictionary as a null value.
            if (level == null) data.Remove("PortableShips.PortalLevel");
            Assert.Equal(ok, ShipPortalPolicy.Read(data, ship, out int read, out string readId, out string readTag));
            if (ok) Assert.Equal((int.Parse(level), id, tag), (read, readId, readTag));
        }

        /// <summary>
        /// Static counter that gives each built ZDO its own id under owner 77; it keeps rising
        /// across tests.
        /// </summary>
        private static int next;
        private static ZDO Zdo(string prefab)
        {
            var zdo = new ZDO(new ZDOID(77L, (uint)++next), Vector3.zero);
            zdo.SetPrefab(prefab.GetStableHashCode());
            return zdo;
        }
        /// <summary>
        /// Builds a ship and its portal endpoint that share the id. The endpoint prefab is picked
        /// from the level, and the ship is a Drakkar unless another prefab is given.
        /// </summary>
        private static (ZDO Ship, ZDO Portal) Pair(int level, string prefab = ShipPortalPolicy.Drakkar)
        {
            ZDO ship = Zdo(prefab), portal = Zdo(ShipPortalPrefabs.Name(level));
            ship.Set("PortableShips.PortalLevel", level);
            ship.Set("PortableShips.PortalId", Guid);
            portal.Set("PortableShips.PortalId", Guid);
            return (ship, portal);
        }

        [Fact]
        public void ValidParentNeedsALiveDrakkarWithTheMatchingLevelAndId()
        {
            Play.Start();
            var ok = Pair(2);
            Assert.True(ShipPortalNetwork.ValidParent(ok.Ship, ok.Portal));
            Assert.False(ShipPortalNetwork.ValidParent(null, ok.Portal));
            var longship = Pair(1, "VikingShip");
            Assert.False(ShipPortalNetwork.ValidParent(longship.Ship, longship.Portal));
            var dead = Pair(1);
            // A ship at zero health counts as gone.
            dead.Ship.Set(ZDOVars.s_health, 0f);
            Assert.False(ShipPortalNetwork.ValidParent(dead.Ship, dead.Portal));
            // The stone ship with its old wooden endpoint, or a level out of range.
            var stale = Pair(1);
            // The ship says level 2 while its endpoint is still the level 1 prefab.
            stale.Ship.Set("PortableShips.PortalLevel", 2);
            Assert.False(ShipPortalNetwork.ValidParent(stale.Ship, stale.Portal));
            var over = Pair(1);
            over.Ship.Set("PortableShips.PortalLevel", 3);
            Assert.False(ShipPortalNetwork.ValidParent(over.Ship, over.Portal));
            var other = Pair(1);
            other.Portal.Set("PortableShips.PortalId", "fedcba9876543210fedcba9876543210");
            Assert.False(ShipPortalNetwork.ValidParent(other.Ship, other.Portal));
            var plain = Pair(1);
            // Matching ids that are not 32-digit hex are refused.
            plain.Ship.Set("PortableShips.PortalId", "home");
            plain.Portal.Set("PortableShips.PortalId", "home");
            Assert.False(ShipPortalNetwork.ValidParent(plain.Ship, plain.Portal));
        }

        [Fact]
        public void BlockedWhileATransactionOrALiveShrinkLeaseHoldsTheShip()
        {
            Play.Start();
            Play.Run("wait 2");
            // Current network time in ticks, the unit ShrinkExpires is written in here.
            long now = ZNet.instance.GetTime().Ticks;
            ZDO ship = Zdo(ShipPortalPolicy.Drakkar);
            Assert.False(ShipPortalNetwork.Blocked(ship));
            // Any non-empty transaction blocks the ship.
            ship.Set("PortableShips.Transaction", "portal-upgrade:x");
            Assert.True(ShipPortalNetwork.Blocked(ship));
            ship.Set("PortableShips.Transaction", "");
            // An expiry one second ahead blocks nothing while no lease is set.
            ship.Set("PortableShips.ShrinkExpires", now + TimeSpan.TicksPerSecond);
            Assert.False(ShipPortalNetwork.Blocked(ship));
            ship.Set("PortableShips.ShrinkLease", "lease");
            Assert.True(ShipPortalNetwork.Blocked(ship));
            // Moving the expiry one tick into the past frees the ship, even with the lease still
            // written.
            ship.Set("PortableShips.ShrinkExpires", now - 1);
            Assert.False(ShipPortalNetwork.Blocked(ship));
        }
    }

    // Upgrade refund (job 9): a Longship at (0 30 3), yaw 90: its right hull faces land at z 0.8, the helm at x -7.5,
    // its left hull (the nameplate's) at z 5.2, reached from the water.
    [Collection("host")]
    public sealed class PortalRefundTests
    {
        [Fact]
        public void DestroyedUpgradedShipLeavesItsPaidMaterialsInACargoCrate()
        {
            Play.Start();
            // Installs the boon on the right hull beside the helm at x -7 and hull reinforcement
            // tier 1 at x 3. It then installs the nameplate from the water on the left hull at z
            // 5.2 and names the ship Sea Wolf.
            Play.Run("spawn VikingShip 0 30 3 90", "wait 1", "give Eitr 20", "give YggdrasilWood 20", "give JuteBlue 10", "goto -7 32 -1", "look -7 31 0.8", "use", "wait 4",
                "give Bronze 10", "give FineWood 20", "goto 3 32 -1", "look 3 31 0.8", "use", "wait 4",
                "give FineWood 2", "give Coal 2", "goto -5.7 30 8", "look -5.7 31.3 5.2", "use", "wait 2", "text Sea Wolf", "wait 2");
            ZDO zdo = Portals.Ships().Single().GetComponent<ZNetView>().GetZDO();
            Assert.Equal((true, 1, "Sea Wolf"), (zdo.GetBool("PortableShips.SkidbladnirBoon"), zdo.GetInt("PortableShips.HullReinforcement"), zdo.GetString("PortableShips.ShipName")));
            // Phases recorded so far; the refund's entries are the ones after this point.
            int before = Play.Phases().Length;
            // Destroys the ship, then aims slightly farther, at z 3.2, to hover over and open the
            // crate left in its place.
            string output = Play.Run("inventory", "goto 0 32 -1", "look 0 31 3", "destroy", "wait 1", "look 0 31 3.2", "hover", "use");
            Assert.Contains("Inventory: (empty)", output);
            Assert.Empty(Portals.Ships());
            Assert.Contains("Hover: CargoCrate(Clone): Cargo crate", output);
            // The crate holds every paid item: FineWood 22 is the hull's 20 plus the nameplate's
            // 2.
            Assert.Contains("Container: Eitr x20, YggdrasilWood x20, JuteBlue x10, FineWood x22, Coal x2, Bronze x10", output);
            // Nine entries: intent, crate, one entry for each of the six item types, then
            // complete.
            Assert.Equal(new[] { "upgrade-refund-intent", "upgrade-refund-crate" }.Concat(Enumerable.Repeat("upgrade-refund-material", 6)).Append("upgrade-refund-complete"),
                Play.Phases().Skip(before));
            // A ship with no upgrades breaks without a crate.
            Play.Run("spawn Karve 20 30 3 90", "wait 1", "goto 20 32 -1", "look 20 31 3", "destroy", "wait 1");
            Assert.Empty(Portals.Ships());
            // Still only the first crate, so the Karve left none.
            Assert.Single(UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None));
            // No phases beyond the nine refund entries of the first ship.
            Assert.Equal(before + 9, Play.Phases().Length);
        }
    }
}
