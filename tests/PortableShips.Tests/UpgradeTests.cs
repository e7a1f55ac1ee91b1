/*
 * Tests the nameplate, Njörðr's Horn and hull reinforcement upgrades, and the refund plan that
 * sums their costs. Hosted tests spawn a Longship at a set yaw so one side faces land, aim from
 * fixed points, and check hover text, centre messages, inventory and the phase list joined by
 * Upgrades.Phases. Policy tests call ShipNameRules, NameplateCurve, WindHornPolicy,
 * HullReinforcementPolicy and UpgradeRefundPlan directly with chosen inputs, including overflow
 * and out-of-range cases. Upgrades.Wind and Apart turn the wind vector into a compass heading and
 * measure how far the horn turns it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PortableShips.Example;
using UnityEngine;
using Xunit;

namespace PortableShips.Tests
{
    // Nameplate, Njörðr's Horn and hull reinforcement (jobs 5 to 7).
    internal static class Upgrades
    {
        /// <summary>
        /// The hover prefix for the E key as the game formats it.
        /// </summary>
        internal const string E = "[<color=yellow><b>E</b></color>]";
        // Longship (0 30 3) yaw -90: left side to land, nameplate panel near (5.7 31.3 0.8).
        internal static readonly string[] PlateShip = { "spawn VikingShip 0 30 3 -90", "wait 1", "goto 5.7 32 -1", "look 5.7 31.4 0.8" };
        // Longship (0 30 8) yaw 0, player on deck, horn mount near (0.55 31 1.6).
        internal static readonly string[] HornShip = { "spawn VikingShip 0 30 8 0", "wait 1", "goto -1 31 4", "look 0.55 31.2 1.6" };
        /// <summary>
        /// The full horn recipe; the refusal test drops the bronze with Skip(1).
        /// </summary>
        internal static readonly string[] HornCost = { "give Bronze 10", "give HardAntler 10", "give IronNails 5", "give GoblinTotem 1" };
        // Longship (0 30 3) yaw 90: right side to land, aimed well forward of the helm.
        internal static readonly string[] HullShip = { "spawn VikingShip 0 30 3 90", "wait 1", "goto 2 32 -1", "look 2 31.5 0.8" };
        /// <summary>
        /// Single, so each test must have exactly one ship.
        /// </summary>
        internal static Ship Ship() => UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Single();
        internal static ZDO Zdo() => Ship().GetComponent<ZNetView>().GetZDO();
        internal static string Phases() => string.Join(" ", Play.Phases());
        /// <summary>
        /// Heading in degrees from the wind vector's x and z, measured from +z towards +x. Adding
        /// 360 before the modulo maps Atan2's negative results into 0 to 360, so a wind along -x
        /// gives -90 + 360 = 270.
        /// </summary>
        internal static float Wind() { Vector3 d = EnvMan.instance.GetWindDir(); return (Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg + 360f) % 360f; }
        /// <summary>
        /// Shortest angle between two headings: 350 and 10 differ by 340, so the result is 360 -
        /// 340 = 20.
        /// </summary>
        internal static float Apart(float a, float b) { float d = Math.Abs(a - b) % 360f; return Math.Min(d, 360f - d); }
        /// <summary>
        /// n stands for NaN and i for positive infinity. Parsing uses the invariant culture, so the
        /// decimal point does not depend on the machine.
        /// </summary>
        internal static float[] Floats(string s) => s.Split(',').Select(x => x == "n" ? float.NaN : x == "i" ? float.PositiveInfinity : float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
    }

    [Collection("host")]
    public sealed class UpgradeNameplateTests
    {
        [Fact]
        public void NameplateInstallsNamesRenamesAndClears()
        {
            Play.Start();
            // Hover runs before the materials are given, so the install line shows; text names the
            // ship once the plate is installed.
            string output = Play.Run(Upgrades.PlateShip) + Play.Run("hover", "give FineWood 2", "give Coal 2", "use", "wait 1", "text Sea Wolf", "wait 4", "hover", "inventory");
            Assert.Contains($"Hover: VikingShip(Clone): Ship nameplate | {Upgrades.E} Install | 2 Fine wood | 2 Coal", output);
            Assert.Contains("[Center] Nameplate installed. Name your ship.", output);
            Assert.Contains("[Center] Ship named Sea Wolf.", output);
            // Sea Wolf has 8 characters, the space included.
            Assert.Contains("Hull inscription created: characters=8", output);
            Assert.Contains($"Hover: VikingShip(Clone): Ship nameplate | Sea Wolf | {Upgrades.E} Name ship", output);
            Assert.Contains("Inventory: (empty)", output);
            Assert.Equal("Sea Wolf", Upgrades.Ship().GetComponent<ShipPackingAccess>().GetHoverName());
            output = Play.Run("use", "wait 1", "text Storm", "wait 1");
            Assert.Contains("[Center] Ship named Storm.", output);
            Assert.Equal("Storm", ShipNaming.Name(Upgrades.Zdo()));
            // Empty text clears the name, and the hover falls back to the ship type.
            Assert.Contains("[Center] Ship name cleared.", Play.Run("use", "wait 1", "text", "wait 1"));
            Assert.Equal("Longship", Upgrades.Ship().GetComponent<ShipPackingAccess>().GetHoverName());
            // The install's intent, two cost entries and commit come first. Then there is an
            // intent and commit for each of the three names: Sea Wolf, Storm and the clear.
            Assert.Equal("nameplate-intent nameplate-cost-intent nameplate-cost-intent nameplate-commit" + string.Concat(Enumerable.Repeat(" nameplate-intent nameplate-commit", 3)), Upgrades.Phases());
        }

        [Fact]
        public void NameplateRefusesShortMaterialsBadNamesAndRenamingFromAfar()
        {
            Play.Start();
            // One fine wood short of the two needed.
            string output = Play.Run(Upgrades.PlateShip) + Play.Run("give FineWood 1", "give Coal 2", "use", "wait 1");
            Assert.Contains("[Center] The nameplate requires 2 Finewood and 2 Coal.", output);
            // The added wood installs the plate. A name with bold tags is refused, then Sea Wolf
            // is accepted.
            output = Play.Run("give FineWood 1", "use", "wait 1", "text <b>Wolf</b>", "wait 1", "use", "wait 1", "text Sea Wolf", "wait 1");
            Assert.Contains("[Center] Use up to 128 characters on one line, without formatting tags or $.", output);
            Assert.Equal("Sea Wolf", ShipNaming.Name(Upgrades.Zdo()));
            // Over 4 m from the plate, aimed at the panel 2.5 m aft of it: refused before any dialog opens.
            output = Play.Run("goto 2 32 -1.5", "look 3.2 31.4 0.8", "use", "wait 1");
            Assert.Contains("[Center] Move closer to the hull nameplate on the left side near the helm.", output);
            Assert.DoesNotContain("[TextInput]", output);
        }

        /// <summary>
        /// {128} and {129} expand to runs of that many a, and {hi}{lo} to a surrogate pair. So 128
        /// characters pass and 129 fail, a lone high surrogate fails, and a line separator fails
        /// like a newline.
        /// </summary>
        [Theory]
        [InlineData("", true)]
        [InlineData("{128}", true)]
        [InlineData("{129}", false)]
        [InlineData(" Sea Wolf", false)]
        [InlineData("<b>Wolf", false)]
        [InlineData("$item_coal", false)]
        [InlineData("Sea\nWolf", false)]
        [InlineData("Sea\u2028Wolf", false)]
        [InlineData("Wolf {hi}{lo}", true)]
        [InlineData("Wolf {hi}", false)]
        [InlineData(null, false)]
        public void ShipNameRulesAcceptOnlyOneLinePlainNames(string pattern, bool valid) =>
            Assert.Equal(valid, ShipNameRules.IsValid(pattern?.Replace("{128}", new string('a', 128)).Replace("{129}", new string('a', 129)).Replace("{hi}", "\uD83D").Replace("{lo}", "\uDE00")));

        /// <summary>
        /// NaN and infinity count as unknown. With at least two thirds known, inner gaps get
        /// straight lines between neighbours and edge gaps copy the nearest known value: row one
        /// has 8 of 12 known and fills 4 and 5 between 3 and 6. Row two has 7 of 12 and is refused,
        /// as is the single sample; a refused array stays as it was.
        /// </summary>
        [Theory]
        [InlineData("n,1,2,3,n,n,6,7,8,9,10,n", "1,1,2,3,4,5,6,7,8,9,10,10")]
        [InlineData("n,n,2,i,i,i,6,7,8,9,10,11", null)]
        [InlineData("0,n,n,n,4,5,6,7,8,9,10,11", "0,1,2,3,4,5,6,7,8,9,10,11")]
        [InlineData("n,5,7", "5,5,7")]
        [InlineData("5", null)]
        public void NameplateCurveFillsGapsOnlyWithTwoThirdsKnown(string samples, string filled)
        {
            float[] values = Upgrades.Floats(samples);
            Assert.Equal(filled != null, NameplateCurve.TryFill(values));
            Assert.Equal(Upgrades.Floats(filled ?? samples), values);
        }
    }

    [Collection("host")]
    public sealed class UpgradeHornTests
    {
        [Fact]
        public void HornInstallsAboardTurnsTheWindAndRecharges()
        {
            Play.Start();
            string output = Play.Run(Upgrades.HornShip) + Play.Run(Upgrades.HornCost) + Play.Run("hover", "use", "wait 3", "hover", "inventory");
            Assert.Contains($"Hover: PortableShips_WindHorn: Njörðr's Horn | {Upgrades.E} Install | 10 Bronze | 10 Hard antler | 5 Iron nails | 1 Fuling totem", output);
            Assert.Contains("[Center] Njörðr's Horn installed beside the helm.", output);
            Assert.Contains($"{Upgrades.E} Blow horn | Random wind direction · 15 minute cooldown", output);
            Assert.Contains("Inventory: (empty)", output);
            // Heading read before the blow, to compare with the one after.
            float before = Upgrades.Wind();
            output = Play.Run("use", "wait 3", "hover");
            float turned = Upgrades.Wind();
            Assert.Contains("[Center] Wind changed. Horn recharges in 15 minutes.", output);
            // Minutes left show as 14 or 15, depending on how the seconds round.
            Assert.Matches(@"Hover: PortableShips_WindHorn: Njörðr's Horn \| Recharging: 1[45]:\d\d", output);
            // The wind turned by roughly 30 degrees or more; Apart cannot exceed 180.
            Assert.InRange(Upgrades.Apart(before, turned), 29.9f, 180f);
            // Seconds left of the 900 s cooldown, from the ready time stored on the ship against
            // the real UTC clock.
            Assert.InRange(WindHornPolicy.Remaining(Upgrades.Zdo().GetLong("PortableShips.WindHornReadyUtc"), DateTime.UtcNow.Ticks), 800, 900);
            // World time starts at 2100 s; the next natural change (period 640) is at 2160 s: 40 s on the horn still holds.
            output = Play.Run("wait 40", "use", "wait 3");
            // The wind is unchanged within 0.1 degree after 40 s, so the refused blow did not turn
            // it.
            Assert.Equal(turned, Upgrades.Wind(), 0.1f);
            Assert.Contains("[Center] The horn is still recharging.", output);
            // Four cost entries match the four recipe items, and only one use is recorded.
            Assert.Equal("horn-install-intent" + string.Concat(Enumerable.Repeat(" horn-cost-intent", 4)) + " horn-install-commit horn-use-intent horn-wind horn-use-commit", Upgrades.Phases());
        }

        [Fact]
        public void HornRefusesFromTheShoreAndWithoutMaterials()
        {
            Play.Start();
            // From the shore at z -1.5 the mount is refused; then the recipe without bronze is
            // given.
            string output = Play.Run(Upgrades.HornShip) + Play.Run("goto 0.5 32 -1.5", "look 0.55 31.2 1.6", "use", "wait 1") + Play.Run(Upgrades.HornCost.Skip(1).ToArray());
            Assert.Contains("[Center] Step aboard the ship to use Njörðr's Horn mount.", output);
            // Now aboard, the use fails on the missing bronze.
            output = Play.Run("goto -1 31 4", "look 0.55 31.2 1.6", "use", "wait 3", "inventory");
            Assert.Contains("[Center] Requires 10 Bronze, 10 Hard Antlers, 5 Iron Nails and 1 Fuling Totem.", output);
            Assert.Contains("Inventory: HardAntler x10, IronNails x5, GoblinTotem x1", output);
            Assert.False(WindHorn.Installed(Upgrades.Zdo()));
            Assert.Equal("", Upgrades.Phases());
        }

        [Fact]
        public void HornAnglesWrapAwayFromTheOldAndTimesRoundAndRefuseOverflow()
        {
            // The new heading is 30 to 330 degrees on from the old one, wrapped into 0..360.
            foreach (var (current, sample, expected) in new[] { (100f, 0.0, 130f), (350f, 0.0, 20f), (0f, 0.999999, 330f), (-100f, 0.5, 80f) })
                Assert.Equal(expected, WindHornPolicy.RandomAngle(current, sample), 0.01f);
            Assert.Equal(1000 + 900 * TimeSpan.TicksPerSecond, WindHornPolicy.ReadyAt(1000));
            // Adding 900 s close to long.MaxValue throws instead of wrapping.
            Assert.Throws<OverflowException>(() => WindHornPolicy.ReadyAt(long.MaxValue - 10));
            Assert.Equal(300, WindHornPolicy.NextNaturalChange(250, 800));
            Assert.Equal(8, WindHornPolicy.NextNaturalChange(7.5, 0));
            // A tenth of a second left rounds up to 1 s.
            Assert.Equal(1, WindHornPolicy.Remaining(TimeSpan.TicksPerSecond / 10, 0));
            // A gap too large for int is clamped to int.MaxValue seconds.
            Assert.Equal(int.MaxValue, WindHornPolicy.Remaining(long.MaxValue, 0));
        }

        /// <summary>
        /// Installed needs flag 1, a 32-digit hex id and a ready time within range; not installed
        /// needs flag 0, an empty id and 0. A hyphenated id, flag 2, an out-of-range ready time and
        /// a missing flag are refused.
        /// </summary>
        [Theory]
        [InlineData("1", "G", "639327660179766468", true)]
        [InlineData("0", "", "0", true)]
        [InlineData("1", "01234567-89ab-cdef-0123-456789abcdef", "0", false)]
        [InlineData("2", "G", "0", false)]
        [InlineData("1", "G", "-1", false)]
        [InlineData("1", "G", "3155378976000000000", false)]
        [InlineData(null, "", "0", false)]
        public void HornDataReadsOnlyConsistentValues(string flag, string id, string ready, bool valid)
        {
            // G is shorthand for the 32-digit id.
            id = id == "G" ? "0123456789abcdef0123456789abcdef" : id;
            var data = new Dictionary<string, string> { ["PortableShips.WindHornId"] = id };
            if (flag != null) data["PortableShips.WindHorn"] = flag;
            if (ready != null) data["PortableShips.WindHornReadyUtc"] = ready;
            Assert.Equal(valid, WindHornPolicy.Read(data, out bool installed, out string readId, out long readyAt));
            if (valid) Assert.Equal((flag == "1", id, long.Parse(ready, CultureInfo.InvariantCulture)), (installed, readId, readyAt));
        }
    }

    [Collection("host")]
    public sealed class UpgradeHullTests
    {
        [Fact]
        public void HullReinforcesThroughThreeTiersAndRescalesHealth()
        {
            Play.Start();
            Play.Run(Upgrades.HullShip);
            // The ship starts at 40% health before the first tier.
            Upgrades.Zdo().Set(ZDOVars.s_health, 400f);
            string output = Play.Run("hover", "give Bronze 10", "give FineWood 20", "use", "wait 1");
            Assert.Contains($"Hover: VikingShip(Clone): Hull Reinforcement · Tier 1/3 | {Upgrades.E} Reinforce hull (+50% vanilla HP) | 10 Bronze | 20 Fine wood", output);
            // Tier 1 raises the maximum from 1000 to 1500, and 400 scales by 1.5 to 600, keeping
            // 40%.
            Assert.Contains("[Center] Hull reinforced to tier 1. Maximum HP: 1500", output);
            Assert.Equal(600f, Upgrades.Zdo().GetFloat(ZDOVars.s_health), 0.01f);
            output = Play.Run("hover", "give Iron 10", "give ElderBark 20", "use", "wait 1", "hover", "give BlackMetal 10", "give YggdrasilWood 20", "use", "wait 1", "hover", "inventory");
            Assert.Contains($"Tier 2/3 | {Upgrades.E} Reinforce hull (+100% vanilla HP) | 10 Iron | 20 Ancient bark", output);
            Assert.Contains("[Center] Hull reinforced to tier 2. Maximum HP: 2000", output);
            Assert.Contains($"Tier 3/3 | {Upgrades.E} Reinforce hull (+200% vanilla HP) | 10 Black metal | 20 Yggdrasil wood", output);
            Assert.Contains("[Center] Hull reinforced to tier 3. Maximum HP: 3000", output);
            // At tier 3 the last hover line no longer offers a reinforcement.
            Assert.DoesNotContain("Reinforce hull", output.Split('\n').Last(l => l.StartsWith("Hover:")));
            Assert.Contains("Inventory: (empty)", output);
            Assert.Equal((3, 3000f), (Upgrades.Ship().GetComponent<HullReinforcement>().Tier, Upgrades.Ship().GetComponent<WearNTear>().m_health));
            // 40% of 3000: the fraction survives each rescale, from 600 to 800 at 2000 and then to
            // 1200.
            Assert.Equal(1200f, Upgrades.Zdo().GetFloat(ZDOVars.s_health), 0.01f);
            Assert.Equal(3, Upgrades.Phases().Split(' ').Count(p => p == "reinforcement-commit"));
        }

        [Fact]
        public void HullRefusesShortMaterialsAndAnUnfinishedTransaction()
        {
            Play.Start();
            string output = Play.Run(Upgrades.HullShip) + Play.Run("give Bronze 9", "give FineWood 20", "use", "wait 1");
            Assert.Contains("[Center] Missing hull reinforcement materials. Check the hull's recipe.", output);
            // A lock naming a boon transaction, written straight to the ZDO.
            Upgrades.Zdo().Set(TransactionJournal.Lock, "boon:0123456789abcdef0123456789abcdef");
            // The added bronze completes the recipe, so only the lock refuses this use.
            output = Play.Run("give Bronze 1", "use", "wait 1", "inventory");
            Assert.Contains("[Center] Ship has an unfinished transaction. Check the journal.", output);
            Assert.Contains("Inventory: Bronze x10, FineWood x20", output);
            Assert.Equal("", Upgrades.Phases());
        }

        /// <summary>
        /// Tier 1 gives 1500 for a Longship and 4500 for a Drakkar. An external 300 makes tier 1
        /// 1800, and tier 0 with an external 1200 gives 1200. Tier 4, an oversized external value
        /// and a Raft throw ArgumentException.
        /// </summary>
        [Theory]
        [InlineData("VikingShip", 1, 0f, 1500f)]
        [InlineData("VikingShip_Ashlands", 1, 0f, 4500f)]
        [InlineData("VikingShip", 0, 1200f, 1200f)]
        [InlineData("VikingShip", 1, 300f, 1800f)]
        [InlineData("VikingShip", 4, 0f, null)]
        [InlineData("VikingShip", 1, 200000000f, null)]
        [InlineData("Raft", 1, 0f, null)]
        public void HullMaximumPerTierShipAndExternalBonus(string ship, int tier, float external, float? maximum)
        {
            if (maximum == null) Assert.Throws<ArgumentException>(() => HullReinforcementPolicy.Maximum(ship, tier, external));
            else Assert.Equal(maximum.Value, HullReinforcementPolicy.Maximum(ship, tier, external));
        }

        [Fact]
        public void HullRescaleKeepsTheFractionAndReadChecksSchemaAndTier()
        {
            // 400 of 1000 becomes 600 of 1500. 1200 of 1000 would scale to 1800, so it is capped
            // at the new maximum of 1500.
            Assert.Equal(600f, HullReinforcementPolicy.Rescale(400, 1000, 1500), 0.01f);
            Assert.Equal(1500f, HullReinforcementPolicy.Rescale(1200, 1000, 1500), 0.01f);
            // A zero old maximum or an infinite new one throws.
            Assert.Throws<ArgumentException>(() => HullReinforcementPolicy.Rescale(400, 0, 1500));
            Assert.Throws<ArgumentException>(() => HullReinforcementPolicy.Rescale(400, 1000, float.PositiveInfinity));
            // Schema 7 reads tiers 0 to 3 and refuses 4 or a missing tier. Schema 6 has no tier
            // key and reads as 0, and refuses one if present. A missing schema fails.
            foreach (var (schema, text, tier) in new[] { ("7", "2", 2), ("7", "0", 0), ("7", "4", -1), ("7", null, -1), ("6", null, 0), ("6", "1", -1), (null, "1", -1) })
            {
                var data = new Dictionary<string, string>();
                if (schema != null) data["PortableShips.Schema"] = schema;
                if (text != null) data[HullReinforcementPolicy.TierKey] = text;
                Assert.Equal(tier >= 0, HullReinforcementPolicy.Read(data, out int read));
                if (tier >= 0) Assert.Equal(tier, read);
            }
        }

        /// <summary>
        /// Costs are summed per item: with tier 3, Yggdrasil wood is 40, the boon's 20 plus tier
        /// 3's 20. Portal level 2 pays both the wooden and stone recipes, and hull tier 4 throws.
        /// </summary>
        [Theory]
        [InlineData(true, true, false, 0, 1, "Eitr:20,YggdrasilWood:20,JuteBlue:10,FineWood:22,Coal:2,Bronze:10")]
        [InlineData(true, false, false, 0, 3, "Eitr:20,YggdrasilWood:40,JuteBlue:10,Bronze:10,FineWood:20,Iron:10,ElderBark:20,BlackMetal:10")]
        [InlineData(false, false, true, 2, 0, "Bronze:10,HardAntler:10,IronNails:5,GoblinTotem:1,GreydwarfEye:20,FineWood:20,SurtlingCore:2,Grausten:30,MoltenCore:2")]
        [InlineData(false, false, false, 1, 0, "GreydwarfEye:10,FineWood:20,SurtlingCore:2")]
        [InlineData(false, false, false, 0, 0, "")]
        [InlineData(true, false, false, 0, 4, null)]
        public void UpgradeRefundPlanSumsEveryPaidCost(bool boon, bool nameplate, bool horn, int portal, int hull, string expected)
        {
            if (expected == null) { Assert.Throws<ArgumentException>(() => UpgradeRefundPlan.Create(boon, nameplate, horn, portal, hull)); return; }
            // Parses name:count pairs; RemoveEmptyEntries turns an empty string into an empty
            // plan.
            var want = expected.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')).ToDictionary(p => p[0], p => int.Parse(p[1], CultureInfo.InvariantCulture));
            // Both sides are sorted by key, so the plan's own order does not matter.
            Assert.Equal(want.OrderBy(k => k.Key), UpgradeRefundPlan.Create(boon, nameplate, horn, portal, hull).OrderBy(k => k.Key));
        }
    }
}
