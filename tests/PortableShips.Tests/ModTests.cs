/*
 * Checks that packing carries companion plug-in state along with a ship or an animal. An upgraded
 * longship keeps its upgrade fields, parts and recorded map across pack and deploy, and the
 * upgrade payload encoder enforces its limits and rejects damaged input. The animal tests cover
 * the version check on a companion plug-in and a horse and a fox that come back with their extra
 * state. Changes to the loader's plug-in table happen only inside try/finally, so later tests see
 * the original entries. The payload tests use UpgradePayload alone, without a world.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using LongshipUpgrades;
using PortableShips.Compatibility;
using PortableShips.Example;
using UnityEngine;
using Xunit;

namespace PortableShips.Tests
{
    // Job 16: a boon Longship with Longship Upgrades flags (the Ashlands hull among them), a style and a recorded map packs
    // and deploys with them.
    [Collection("host")]
    public sealed class ModLongshipUpgradesTests
    {
        /// <summary>
        /// The shared opening of both longship tests: spawn the ship, walk to it, give the
        /// materials, and use them while aiming at the ship.
        /// </summary>
        private static readonly string[] BoonShip = { "spawn VikingShip 0 30 4 90", "wait 1", "goto -7 32 -1", "look -7 31 1.8",
            "give Eitr 20", "give YggdrasilWood 20", "give JuteBlue 10", "use", "wait 4" };

        [Fact]
        public void UpgradedLongshipPacksAndDeploysWithFieldsPartsAndMap()
        {
            Play.Start();
            Play.Run(BoonShip);
            // The final key P with a one-second wait starts a pack and leaves it running, so the
            // next commands arrive while the ship is reserved. The later two-second wait lets the
            // pack finish.
            string setup = Play.Run("console longship_part hull", "console longship_part hull", "console longship_part mast", "console longship_part head",
                "console longship_part maptable", "console longship_map", "look -7 31 1.8", "key P", "wait 1");
            Assert.Contains("Ship map recorded.", setup);
            // While the ship is reserved its parts and map table refuse use.
            string reserved = Play.Run("console longship_part tent", "console longship_map", "wait 2");
            Assert.Contains("Part refused: tent", reserved);
            Assert.Contains("The map table refused.", reserved);
            Assert.Contains("[Center] Ship packed.", reserved);

            ItemDrop.ItemData item = Host.Player.GetInventory().GetAllItems().Single();
            // The item records which extension and format its payload belongs to. The payload
            // decodes to the upgrade fields set above, with the map at revision 1.
            Assert.Equal("LongshipUpgrades:1", item.m_customData["PortableShips.UpgradeKind"]);
            UpgradePayload packed = UpgradePayload.Decode(item.m_customData[UpgradePayload.ItemKey]);
            Assert.Equal(1, packed.Ints[LongshipCustomizableParts.s_healthUpgraded]);
            Assert.Equal(1, packed.Ints[LongshipCustomizableParts.s_mastUpgraded]);
            Assert.Equal(1, packed.Ints[LongshipCustomizableParts.s_headStyle]);
            Assert.Equal(1, packed.MapRevision);
            Assert.NotEmpty(packed.Map);

            // Deploying at (0, 30, 10) must use up the item and leave the inventory empty.
            string deploy = Play.Run("look 0 30 10", "hotbar 1", "wait 3");
            Assert.Contains("[Center] Longship deployed with upgrades restored.", deploy);
            Assert.Empty(Host.Player.GetInventory().GetAllItems());
            Ship ship = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Single();
            ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
            Assert.True(zdo.GetBool(LongshipCustomizableParts.s_healthUpgraded) && zdo.GetBool(LongshipCustomizableParts.s_mastUpgraded));
            Assert.Equal(1, zdo.GetInt(LongshipCustomizableParts.s_headStyle));
            // The restored state is checked on the live components and part models as well as on
            // the ZDO.
            Assert.Equal(2500f, ship.GetComponent<WearNTear>().m_health);
            Assert.True(ship.GetComponent<WearNTear>().m_ashDamageResist);
            Assert.True(ship.transform.Find("LongshipUpgrades/mast/model").gameObject.activeSelf);
            Assert.True(ship.transform.Find("LongshipUpgrades/head/model/style1").gameObject.activeSelf);
            Assert.True(LongshipUpgrades.LongshipUpgrades.TryGetShipMapData(zdo.m_uid, out var map));
            Assert.Equal(packed.Map, map.Data);
            Assert.Equal(1, map.Revision);
            // Each journal line joins its fields with tabs, so the deploy commit must name this
            // ship's id.
            Assert.Contains("deploy-commit\t" + zdo.m_uid, File.ReadAllText(Path.Combine(Host.ConfigFolder, "PortableShips.transactions.log")));
        }

        // The plug-in cannot be unloaded in one process; hiding its loader entry shows the pack path without it.
        [Fact]
        public void UpgradedShipRefusesToPackWithoutTheExtension()
        {
            Play.Start();
            Play.Run(BoonShip);
            Play.Run("console longship_part hull", "look -7 31 1.8");
            // The entry is put back in finally, even if the pack run throws.
            PluginInfo info = Chainloader.PluginInfos[LongshipUpgradesApi.Id];
            Chainloader.PluginInfos.Remove(LongshipUpgradesApi.Id);
            string output;
            try { output = Play.Run("key P", "wait 3"); }
            finally { Chainloader.PluginInfos[LongshipUpgradesApi.Id] = info; }
            Assert.Contains("[Center] Ship upgrades detected but the extension is missing. Restore Longship Upgrades before packing.", output);
            // The refusal leaves nothing packed.
            Assert.Empty(Host.Player.GetInventory().GetAllItems());
        }
    }

    public sealed class ModUpgradePayloadTests
    {
        private static UpgradePayload Sample()
        {
            // Every field type holds an entry with its own key, so each one goes through encode
            // and decode. A component count of 2 is accepted.
            var p = new UpgradePayload { MaxHealth = 1500f, MapRevision = 2, Map = new byte[] { 1, 2, 3 } };
            p.Ints[7] = 1; p.Ints[3] = 4; p.Floats[5] = 1500f; p.Longs[9] = 42L; p.Strings[11] = "TrophyDeer"; p.Bytes[13] = new byte[] { 9 };
            p.Components["LongshipUpgrades.ShipTurret:/a"] = 2;
            return p;
        }

        [Fact]
        public void EncodesDeterministicallyAndDecodesEveryField()
        {
            UpgradePayload sample = Sample();
            string encoded = sample.Encode();
            // The same contents inserted in another order must encode to the identical string, so
            // the output does not follow insertion order.
            var reordered = new UpgradePayload { MaxHealth = 1500f, MapRevision = 2, Map = new byte[] { 1, 2, 3 } };
            reordered.Ints[3] = 4; reordered.Ints[7] = 1; reordered.Floats[5] = 1500f; reordered.Longs[9] = 42L; reordered.Strings[11] = "TrophyDeer";
            reordered.Bytes[13] = new byte[] { 9 }; reordered.Components["LongshipUpgrades.ShipTurret:/a"] = 2;
            Assert.Equal(encoded, reordered.Encode());
            UpgradePayload back = UpgradePayload.Decode(encoded);
            Assert.Equal(sample.Build, back.Build);
            Assert.Equal(1500f, back.MaxHealth);
            // Ints holds two keys, so both sides are sorted before comparing. The other maps hold
            // one entry each.
            Assert.Equal(sample.Ints.OrderBy(p => p.Key), back.Ints.OrderBy(p => p.Key));
            Assert.Equal(sample.Floats, back.Floats);
            Assert.Equal(sample.Longs, back.Longs);
            Assert.Equal(sample.Strings, back.Strings);
            Assert.Equal(new byte[] { 9 }, back.Bytes[13]);
            Assert.Equal(sample.Components, back.Components);
            Assert.Equal(2, back.MapRevision);
            Assert.Equal(new byte[] { 1, 2, 3 }, back.Map);
        }

        [Theory]
        [InlineData("build", "Unsupported Longship Upgrades build.")]
        [InlineData("health", "Invalid upgrade health/float value.")]
        [InlineData("fields", "Too many upgrade fields.")]
        [InlineData("component", "Invalid upgrade component manifest.")]
        [InlineData("revision", "Invalid upgrade map revision/data.")]
        [InlineData("text", "Upgrade string too long.")]
        [InlineData("size", "Upgrade/map payload exceeds the 4 MiB limit. Ship unchanged.")]
        public void EncodeRefusesInvalidState(string fault, string message)
        {
            UpgradePayload p = Sample();
            switch (fault)
            {
                case "build": p.Build = "not-a-build"; break;
                case "health": p.Floats[5] = float.NaN; break;
                // MaxFields new ints, added on top of the sample's fields, exceed the cap.
                case "fields": for (int i = 0; i < UpgradePayload.MaxFields; i++) p.Ints[100 + i] = 0; break;
                // A component count of 257 is refused as an invalid manifest.
                case "component": p.Components["x"] = 257; break;
                case "revision": p.MapRevision = 0; break;
                case "text": p.Strings[11] = new string('a', UpgradePayload.MaxStringBytes + 1); break;
                // A map of MaxBytes alone pushes the payload over the limit once the other fields
                // are added.
                case "size": p.Map = new byte[UpgradePayload.MaxBytes]; break;
            }
            // Each refusal is an InvalidDataException whose message names the rule that was
            // broken.
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => p.Encode()).Message);
        }

        // Layout: magic, version, build (4 + 64), health, then the ints (count at 80, first key at 84, second at 92);
        // the payload ends with the map revision and the map blob (length and 3 bytes).
        [Theory]
        [InlineData("oversized", "Oversized upgrade payload.")]
        [InlineData("envelope", "Invalid upgrade envelope.")]
        [InlineData("checksum", "Upgrade payload checksum failed.")]
        [InlineData("schema", "Unsupported upgrade schema.")]
        [InlineData("count", "Invalid upgrade field count.")]
        [InlineData("duplicate", "Duplicate upgrade key.")]
        [InlineData("blob", "Invalid upgrade blob length.")]
        [InlineData("trailing", "Trailing upgrade data.")]
        [InlineData("revision", "Invalid upgrade map revision/data.")]
        public void DecodeRejectsDamagedPayloads(string fault, string message)
        {
            // The encoded form is base64 of the raw bytes, a dot, and base64 of their SHA-256
            // hash, as Seal rebuilds it.
            string encoded = Sample().Encode();
            byte[] raw = Convert.FromBase64String(encoded.Split('.')[0]);
            // Seal re-hashes edited bytes so the checksum passes and the decoder goes on to the
            // structural check under test.
            string Seal(byte[] data) => Convert.ToBase64String(data) + "." + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(data));
            // Writes a four-byte int at a byte offset in BitConverter's byte order.
            void Put(int offset, int value) => BitConverter.GetBytes(value).CopyTo(raw, offset);
            // Four faults are built whole. 6,000,000 characters exceed the size limit before
            // decoding, and dropping the dot breaks the envelope. Flipping the last raw byte while
            // keeping the old hash fails the checksum, and one extra byte, resealed, is trailing
            // data.
            string damaged = fault switch
            {
                "oversized" => new string('A', 6_000_000),
                "envelope" => encoded.Replace(".", ""),
                "checksum" => Convert.ToBase64String(raw.Select((b, i) => i == raw.Length - 1 ? (byte)(b ^ 1) : b).ToArray()) + encoded.Substring(encoded.IndexOf('.')),
                "trailing" => Seal(raw.Append((byte)0).ToArray()),
                _ => null
            };
            if (damaged == null)
            {
                // The other faults edit one field and reseal. Schema 2 goes at offset 4 and count
                // -1 at 80. Key 3 goes at 92, repeating the first int key, since the sample's keys
                // 3 and 7 are stored with 3 first.
                switch (fault)
                {
                    case "schema": Put(4, 2); break;
                    case "count": Put(80, -1); break;
                    case "duplicate": Put(92, 3); break;
                    // The payload ends with a four-byte map length and the 3 map bytes, so
                    // raw.Length - 7 is that length, set to 1000, far beyond the bytes left. The
                    // four bytes before it, at raw.Length - 11, are the map revision, set to 0.
                    case "blob": Put(raw.Length - 7, 1000); break;
                    case "revision": Put(raw.Length - 11, 0); break;
                }
                damaged = Seal(raw);
            }
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => UpgradePayload.Decode(damaged)).Message);
        }
    }

    // Job 17: a tamed OdinHorse (coat, armor, waiting, empty saddlebags) and a Monstrum fox pack and come back the same.
    [Collection("host")]
    public sealed class ModAnimalTests
    {
        /// <summary>
        /// Finds the single networked object whose prefab hash matches. Views without a ZDO are
        /// skipped.
        /// </summary>
        private static ZDO Zdo(string prefab) => UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
            .Select(v => v.GetZDO()).Single(z => z != null && z.GetPrefab() == prefab.GetStableHashCode());

        // Only the inspected build of the companion plug-in keeps an animal's data; vanilla animals need none.
        [Fact]
        public void AnimalsOfAnotherPluginBuildAreRefused()
        {
            Play.Start();
            // A new PluginInfo claiming another version replaces the real entry. Its Metadata is
            // set through reflection.
            PluginInfo real = Chainloader.PluginInfos["Therzie.Monstrum"], other = new PluginInfo();
            typeof(PluginInfo).GetProperty(nameof(PluginInfo.Metadata)).SetValue(other, new BepInPlugin("Therzie.Monstrum", "Monstrum", "1.6.0"));
            Chainloader.PluginInfos["Therzie.Monstrum"] = other;
            try
            {
                // The plug-in's fox is refused while the versions differ, but a boar passes the
                // same check. Once the real entry is back, the fox passes too.
                var refused = Assert.Throws<InvalidOperationException>(() => AnimalModCompatibility.RequireVersion("Fox_TW"));
                Assert.Equal("This animal requires the inspected Therzie.Monstrum 1.6.1 build to preserve its data.", refused.Message);
                AnimalModCompatibility.RequireVersion("Boar");
            }
            finally { Chainloader.PluginInfos["Therzie.Monstrum"] = real; }
            AnimalModCompatibility.RequireVersion("Fox_TW");
        }

        [Fact]
        public void HorseAndFoxPackAndReleaseWithTheirModState()
        {
            Play.Start();
            // The ability is bought within the same run, then a horse and a fox are spawned, and
            // the console sets the horse's coat, armor and waiting state.
            Play.Run("spawn BogWitch 0 32 -14", "give Coins 1000", "look 0 33 -14", "buy Beastbinding", "spawn rae_OdinHorse 4 32 -10",
                "spawn Fox_TW -4 32 -10", "tame", "wait 1", "console horse coat 2", "console horse armor", "console horse wait");
            // Amber left in the saddlebags blocks the pack.
            string bags = Play.Run("give Amber 3", "console horse bags Amber 3", "look 4 33 -10", "key P", "wait 3");
            Assert.Contains("[Center] Empty and close the horse's saddlebags before shrinking it.", bags);
            // With the bags emptied, coat index 9 is rejected, and the HorseMaterial check
            // confirms the animal is unchanged.
            string coat = Play.Run("console horse bags take", "console horse coat 9", "key P", "wait 3");
            Assert.Contains("[Center] Horse coat is still initializing or the OdinHorse palette changed. Animal/item unchanged.", coat);
            Assert.Equal(9, Zdo("rae_OdinHorse").GetInt("HorseMaterial"));

            // While the horse is reserved, its wait toggle and cart are refused.
            string pack = Play.Run("console horse coat 2", "key P", "wait 1", "console horse wait", "console horse cart", "wait 2",
                "look -4 32.5 -10", "key P", "wait 3");
            // The wait toggle sent during the reservation leaves waiting True. The two pack
            // messages show that the horse and then the fox were packed.
            Assert.Contains("Waiting: True", pack);
            Assert.Contains("Cart refused.", pack);
            Assert.Equal(2, pack.Split("[Center] Animal safely packed.").Length - 1);
            string release = Play.Run("look 4 32 -16", "hotbar 2", "wait 3", "look -4 32 -16", "hotbar 3", "wait 3", "inventory");
            Assert.Equal(2, release.Split("[Center] Animal released, still tamed.").Length - 1);
            // Only the amber taken from the bags remains, so both packed items were used up. The
            // trailing newline rules out anything more listed after it on that line.
            Assert.Contains("Inventory: Amber x3" + Environment.NewLine, release);

            ZDO horse = Zdo("rae_OdinHorse"), fox = Zdo("Fox_TW");
            // The horse keeps coat 2, armor, waiting and tamed state with empty saddlebags. The
            // fox stays tamed with its 80 health.
            Assert.Equal(2, horse.GetInt("HorseMaterial"));
            Assert.True(horse.GetBool("HaveArmor") && horse.GetBool("IsWaiting") && horse.GetBool(ZDOVars.s_tamed));
            Assert.Equal("", horse.GetString("rae_saddlebags"));
            Assert.True(fox.GetBool(ZDOVars.s_tamed));
            Assert.Equal(80f, fox.GetFloat(ZDOVars.s_health));
        }
    }
}
