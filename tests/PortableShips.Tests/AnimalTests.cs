/*
 * Drives the example host through typed commands to check the animal side of the plug-in: buying
 * the Beastbinding ability from the Bog Witch, shrinking a tamed animal into an inventory item,
 * releasing it where the player aims, and composing the packed item's icon. The Animals helpers
 * set up a world, find spawned animals and packed items, build a valid PackedAnimalState and place
 * blocking colliders, and the test classes share them. Tests that touch the world start their own
 * with Play.Start or Animals.StartLearned, then check both the printed messages and the game state
 * left behind. The encoder and rule checks need no world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PortableShips.Example;
using UnityEngine;
using Xunit;

namespace PortableShips.Tests
{
    /// <summary>
    /// Shared setup and lookup helpers. The lookups search the current world, so they only make
    /// sense after a start.
    /// </summary>
    internal static class Animals
    {
        // A fresh world whose player has learned Beastbinding.
        internal static void StartLearned() { Play.Start(); Host.Player.AddUniqueKey(Beastbinding.Key); }
        /// <summary>
        /// Spawned objects carry Unity's "(Clone)" suffix. Single throws when there is no such
        /// animal or more than one, so a caller also asserts that exactly one exists.
        /// </summary>
        internal static Character Find(string prefab) => UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Single(c => c.name == prefab + "(Clone)");
        /// <summary>
        /// Returns null rather than throwing when no packed item of that prefab is in the
        /// inventory, and the refusal tests rely on this. The m_dropPrefab check skips items
        /// without a drop prefab before their name is read.
        /// </summary>
        internal static ItemDrop.ItemData Packed(string prefab) => Host.Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "PortableShips_PackedAnimal_" + prefab);
        /// <summary>
        /// Single throws unless exactly one registered animal type has this prefab.
        /// </summary>
        internal static AnimalType Type(string prefab) => AnimalIdentification.Types.Single(t => t.Prefab == prefab);
        /// <summary>
        /// Every field holds a value the encoder accepts, so a failing Valid in the spoil loop
        /// comes from the one field each spoil changes. Health is 700 of a 2000 maximum, a level 2
        /// Lox carries a saddle, and the single tint holds eleven values. The name mixes ASCII with
        /// a non-ASCII symbol, so Unicode text must survive encoding. Identity is a fresh
        /// 32-character GUID on each call.
        /// </summary>
        internal static PackedAnimalState Sample() => new PackedAnimalState { Prefab = "Lox", Identity = Guid.NewGuid().ToString("N"), Name = "Bessie ✓", Author = "1001", Health = 700, MaxHealth = 2000,
            Level = 2, Saddle = true, ScaleX = 1.2f, ScaleY = 1.1f, ScaleZ = 1.2f, RandomSeed = 42, AgeSeconds = 3600, FedSeconds = 120, PregnancySeconds = 30, LovePoints = 2, Stamina = 50,
            Tints = new[] { new AnimalTint { Renderer = 0, Material = 1, Flags = 9, Values = new float[] { .5f, 0, 0, 1, .8f, .6f, 1, 0, 0, 0, 0 } } } };
        // A static box collider on the Default layer: a wall or a slope.
        internal static void Block(Vector3 position, Vector3 size, Vector3 euler)
        {
            var go = new GameObject("Obstacle");
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(euler));
            // BoxCollider.size is the full extent, so a size of (4, .2, 4) makes a 4 by 4 plate .2
            // thick, centred on the position.
            go.AddComponent<BoxCollider>().size = size;
        }
    }

    /// <summary>
    /// In the host collection, so it never runs beside another test that drives the world.
    /// </summary>
    [Collection("host")]
    public sealed class AnimalBeastbindingTests
    {
        [Fact]
        public void BogWitchSellsBeastbindingOnceFor1000Coins()
        {
            Play.Start();
            // The inventory counts items by their shared display name, not the prefab name, so the
            // coin name is read from ObjectDB.
            string coins = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // Spawns the witch facing the player, gives 2500 coins and buys once. 2500 - 1000
            // leaves the 1500 checked next.
            string output = Play.Run("spawn BogWitch 0 32 -6 180", "give Coins 2500", "look 0 33 -6", "buy Beastbinding");
            Assert.Equal(1500, Host.Player.GetInventory().CountItems(coins));
            // The same selection bought again (the store's button pressed twice): the prefix refuses, no coins are taken.
            output += Play.Capture(StoreGui.instance.BuySelectedItem) + Play.Run("buy Beastbinding");
            Assert.Equal(1500, Host.Player.GetInventory().CountItems(coins));
            Assert.Contains("[Store]   Beastbinding x1: 1000 coins", output);
            // Splitting on the purchase message gives one more piece than there are occurrences.
            // After Skip(1), exactly one piece is left only if the message printed once across all
            // three buy attempts.
            Assert.Single(output.Split("[TopLeft] Bought Beastbinding for 1000 coins").Skip(1));
            Assert.True(Host.Player.HaveUniqueKey(Beastbinding.Key));
            // A purchase must set a proof flag on the player's ZDO as well as the unique key.
            Assert.True(Host.Player.GetComponent<ZNetView>().GetZDO().GetBool(Beastbinding.Proof));
            // Once the ability is learned, the command form of the purchase is refused because the
            // store no longer lists it.
            Assert.Contains("The store does not offer Beastbinding", output);
        }

        [Fact]
        public void TooFewCoinsLeaveTheAbilityUnlearned()
        {
            Play.Start();
            // 999 coins is one short of the 1000 price. The inventory and wait commands then show
            // the coins untouched after the refusal.
            string output = Play.Run("spawn BogWitch 0 32 -6 180", "give Coins 999", "look 0 33 -6", "buy Beastbinding", "inventory", "wait 0.1");
            Assert.Contains("[Center] You do not have enough coins.", output);
            Assert.Contains("Inventory: Coins x999", output);
            // A refused purchase must leave neither the key nor the ZDO proof flag.
            Assert.False(Host.Player.HaveUniqueKey(Beastbinding.Key));
            Assert.False(Host.Player.GetComponent<ZNetView>().GetZDO().GetBool(Beastbinding.Proof));
        }
    }

    [Collection("host")]
    public sealed class AnimalPackingTests
    {
        [Fact]
        public void PackKeyShrinksATamedBoarIntoAnItem()
        {
            Animals.StartLearned();
            // The first wait lets the spawned boar settle before taming. Hover prints the
            // interaction hint, and the four-second wait covers the shrink before the inventory is
            // listed.
            string output = Play.Run("spawn Boar 3 32 -8", "wait 1", "tame", "look 3 32.4 -8", "hover", "key P", "wait 4", "inventory");
            Assert.Contains("[<color=yellow><b>P</b></color>] Shrink", output);
            Assert.Contains("[Hud] Shrinking Boar", output);
            Assert.Contains("[Center] Animal safely packed.", output);
            Assert.Contains("PortableShips_PackedAnimal_Boar \"Packed Boar\" x1", output);
            // The commit phase marker must show up in the output, not only the item.
            Assert.Contains("animal-pack-commit", output);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None), c => c.name == "Boar(Clone)");
            ItemDrop.ItemData item = Animals.Packed("Boar");
            // TryItem checks the item's custom data against the prefab and the stack size before
            // it returns the decoded state. A freshly tamed boar packs as level 1 with 10 of 10
            // health and no saddle.
            Assert.True(PackedAnimalState.TryItem(item.m_customData, "Boar", item.m_stack, out PackedAnimalState state));
            Assert.Equal((1, 10f, 10f, false), (state.Level, state.Health, state.MaxHealth, state.Saddle));
            // The item's icon must be the very sprite object AnimalIcons returns for the boar
            // type.
            Assert.Same(AnimalIcons.For(Animals.Type("Boar")), item.m_shared.m_icons[0]);
        }

        [Theory]
        [InlineData(false, true, "[Center] Buy Beastbinding from the Bog Witch for 1,000 coins to shrink tamed animals.")]
        [InlineData(true, false, "[Center] Only fully tamed animals can be shrunk.")]
        public void PackingIsRefused(bool learned, bool tamed, string message)
        {
            if (learned) Animals.StartLearned(); else Play.Start();
            // Without taming, pos takes tame's place in the command list, so the boar stays wild.
            string output = Play.Run("spawn Boar 3 32 -8", "wait 1", tamed ? "tame" : "pos", "look 3 32.4 -8", "key P", "wait 4");
            Assert.Contains(message, output);
            // A refusal must leave no packed item and must leave the live boar in the world.
            Assert.Null(Animals.Packed("Boar"));
            Assert.NotNull(Animals.Find("Boar"));
        }

        [Fact]
        public void PackedStateRoundTripsAndRejectsDamage()
        {
            PackedAnimalState sample = Animals.Sample();
            string encoded = sample.Encode();
            // Decoding checks the payload against the prefab the caller names, so reading the same
            // payload as a Boar fails.
            Assert.True(PackedAnimalState.TryDecode(encoded, "Lox", out PackedAnimalState back));
            Assert.Equal((sample.Identity, sample.Name, sample.Health, sample.Level, sample.Saddle, sample.ScaleY, sample.AgeSeconds, sample.PregnancySeconds, sample.Stamina),
                (back.Identity, back.Name, back.Health, back.Level, back.Saddle, back.ScaleY, back.AgeSeconds, back.PregnancySeconds, back.Stamina));
            Assert.Equal(sample.Tints[0].Values, back.Tints[0].Values);
            Assert.False(PackedAnimalState.TryDecode(encoded, "Boar", out _));
            // The encoding is a single plain base64 string. Flipping the lowest bit of one decoded
            // byte must make decoding fail, and so must text that is not base64.
            byte[] raw = Convert.FromBase64String(encoded); raw[10] ^= 1;
            Assert.False(PackedAnimalState.TryDecode(Convert.ToBase64String(raw), "Lox", out _));
            Assert.False(PackedAnimalState.TryDecode("not base64!", "Lox", out _));
            // An item is usable only when payload, transaction id and state are all present. State
            // "ready" with a stack of 1 passes; a stack of 2 or the "deploying" state fails.
            var data = new Dictionary<string, string> { [AnimalKeys.Payload] = encoded, [AnimalKeys.Tx] = Guid.NewGuid().ToString("N"), [AnimalKeys.State] = "ready" };
            Assert.True(PackedAnimalState.TryItem(data, "Lox", 1, out _));
            Assert.False(PackedAnimalState.TryItem(data, "Lox", 2, out _));
            data[AnimalKeys.State] = "deploying";
            Assert.False(PackedAnimalState.TryItem(data, "Lox", 1, out _));
            // Each action changes one field of a fresh valid sample. Valid must then be false and
            // Encode must throw InvalidOperationException, so invalid state is never written into
            // an item.
            foreach (Action<PackedAnimalState> spoil in new Action<PackedAnimalState>[] { s => s.Prefab = "Troll", s => s.Health = 2500, s => s.Level = 0, s => s.ScaleX = 0,
                s => s.Name = "a\nb", s => s.Prefab = "Wolf", s => s.HorseMaterial = 3, s => s.PregnancySeconds = -2, s => s.Tints = new[] { sample.Tints[0], sample.Tints[0] } })
            {
                PackedAnimalState bad = Animals.Sample(); spoil(bad);
                Assert.False(bad.Valid);
                Assert.Throws<InvalidOperationException>(() => bad.Encode());
            }
        }

        [Fact]
        public void AnimalRulesCapsuleShapeAndBagPolicy()
        {
            // Lox is known and can be saddled, Boar cannot be saddled, the rae offspring prefab
            // counts as a horse, and Troll is unknown.
            Assert.True(AnimalRules.Known("Lox") && AnimalRules.CanSaddle("Lox") && !AnimalRules.CanSaddle("Boar") && AnimalRules.Horse("rae_Offspring_Normal") && !AnimalRules.Known("Troll"));
            Assert.True(AnimalRules.Text("Sea 🐺", 10));
            // Text accepts a surrogate pair that fits the length limit. It rejects a tab, the line
            // separator U+2028, a lone high surrogate, text over the limit, and null.
            Assert.False(AnimalRules.Text("a\tb", 10) || AnimalRules.Text("a\u2028", 10) || AnimalRules.Text("\ud83d", 10) || AnimalRules.Text("abc", 2) || AnimalRules.Text(null, 5));
            // NaN fails the range check even though no comparison with it is true, and 2 lies
            // outside 0 to 1.
            Assert.False(AnimalRules.Number(float.NaN, 0, 1) || AnimalRules.Number(2, 0, 1));
            // Display swaps the angle brackets and the dollar sign for full-width lookalikes and
            // keeps every other character as it is.
            Assert.Equal("〈b〉＄", AnimalRules.Display("<b>$"));
            // Vertical capsule radius 1, height 3, centre .2 at scale 1: half segment .5, root 1 + .5 - .2 + .12.
            Assert.True(AnimalCapsuleShape.TryCreate(1, 3, 1, .2f, 1, 1, 1, out AnimalCapsuleShape upright));
            Assert.Equal((1f, .5f, 1.42f), (upright.Radius, upright.HalfSegment, (float)Math.Round(upright.RootHeight, 4)));
            // Lying along z, scaled 2 across: the widest cross scale sets the radius; a short wide capsule is a sphere.
            Assert.True(AnimalCapsuleShape.TryCreate(.5f, 1.2f, 2, 0, 2, 1, 1, out AnimalCapsuleShape lying));
            Assert.Equal((1f, 0f, 1.12f), (lying.Radius, lying.HalfSegment, (float)Math.Round(lying.RootHeight, 4)));
            // Three inputs are refused: a third argument of 3 where the accepted cases use 1 and
            // 2, a zero scale component, and a NaN radius.
            Assert.False(AnimalCapsuleShape.TryCreate(1, 3, 3, 0, 1, 1, 1, out _) || AnimalCapsuleShape.TryCreate(1, 3, 1, 0, 1, 0, 1, out _) || AnimalCapsuleShape.TryCreate(float.NaN, 3, 1, 0, 1, 1, 1, out _));
            // Null counts as an empty bag, and so do the two short zero-filled encodings here.
            // Rejected are a non-zero byte, a different leading byte, an extra trailing byte, text
            // that is not base64, and a run of 28 A characters.
            Assert.True(AnimalBagPolicy.Empty(null) && AnimalBagPolicy.Empty(Convert.ToBase64String(new byte[] { 108, 0, 0, 0, 0, 0 })) && AnimalBagPolicy.Empty(Convert.ToBase64String(new byte[8] { 100, 0, 0, 0, 0, 0, 0, 0 })));
            Assert.False(AnimalBagPolicy.Empty(Convert.ToBase64String(new byte[] { 108, 0, 0, 0, 1, 0 })) || AnimalBagPolicy.Empty(Convert.ToBase64String(new byte[] { 111, 0, 0, 0, 0, 0 }))
                || AnimalBagPolicy.Empty(Convert.ToBase64String(new byte[] { 108, 0, 0, 0, 0, 0, 7 })) || AnimalBagPolicy.Empty("%%%") || AnimalBagPolicy.Empty(new string('A', 28)));
        }
    }

    [Collection("host")]
    public sealed class AnimalReleaseTests
    {
        [Fact]
        public void PackedSaddledLoxIsReleasedAsItWas()
        {
            Animals.StartLearned();
            // The saddle goes into the first hotbar slot and is used on the lox the player aims
            // at. The released lox is later expected to carry it again through its saddle flag.
            Play.Run("spawn Lox 4 32 -12", "wait 1", "tame", "give SaddleLox 1", "look 4 33 -12", "hotbar 1");
            Character lox = Animals.Find("Lox");
            // Level, damage, name and scale are set directly, so the released lox can be compared
            // against them.
            lox.SetLevel(2); lox.Damage(300); lox.GetComponent<Tameable>().SetText("Bessie"); lox.transform.localScale = new Vector3(1.2f, 1.2f, 1.2f);
            // The packed lox is released by using the first hotbar slot while aiming at (0, 32,
            // -20).
            string output = Play.Run("key P", "wait 4", "look 0 32 -20", "hotbar 1", "wait 3", "inventory");
            Assert.Contains("[Center] Animal safely packed.", output);
            Assert.Contains("[Hud] Releasing Lox", output);
            Assert.Contains("[Center] Animal released, still tamed.", output);
            Assert.Contains("animal-deploy-commit", output);
            Assert.Contains("Inventory: (empty)", output);
            Character back = Animals.Find("Lox");
            ZDO zdo = back.GetComponent<ZNetView>().GetZDO();
            Assert.True(back.IsTamed());
            // Once the release commits, the transaction entry on the released animal's ZDO is
            // empty.
            Assert.Equal((2, 700f, 2000f, "Bessie", true, ""), (back.GetLevel(), back.GetHealth(), back.GetMaxHealth(), back.GetHoverName(), zdo.GetBool(ZDOVars.s_haveSaddleHash), zdo.GetString("PortableShips.Transaction")));
            Assert.Equal(new Vector3(1.2f, 1.2f, 1.2f), back.transform.localScale);
            // The lox must land within 2.5 units of the point aimed at.
            Assert.InRange(Vector3.Distance(new Vector3(0, 32, -20), back.transform.position), 0f, 2.5f);
        }

        [Fact]
        public void ReleaseIsRefusedOnWaterSlopesAndWithoutRoom()
        {
            Animals.StartLearned();
            // A packed boar is prepared first. Every release attempt below must fail and leave it
            // packed.
            Play.Run("spawn Boar 3 32 -8", "wait 1", "tame", "look 3 32.4 -8", "key P", "wait 4");
            Assert.NotNull(Animals.Packed("Boar"));
            // A plate tilted 60 degrees about x forms the slope that is too steep, aimed at next.
            Animals.Block(new Vector3(0, 33, -17), new Vector3(4, .2f, 4), new Vector3(60, 0, 0));
            // A wall 2 high and .4 thick stands beside the point aimed at for the room check,
            // leaving the boar too little space.
            Animals.Block(new Vector3(-6, 33, -14.8f), new Vector3(4, 2, .4f), Vector3.zero);
            // From (0, 32, -1) the player aims down at (0, 20, 10), onto water, and is then moved
            // to (0, 32, -10) for the next attempts.
            string water = Play.Run("goto 0 32 -1", "look 0 20 10", "hotbar 1", "wait 1", "goto 0 32 -10");
            string slope = Play.Run("look 0 33 -17", "hotbar 1", "wait 1");
            string room = Play.Run("look -6 32 -14.5", "hotbar 1", "wait 3");
            Assert.Contains("[Center] Choose dry ground or a deck above the water.", water);
            Assert.Contains("[Center] Aim at nearby, reasonably level ground or a clear ship deck.", slope);
            Assert.Contains("[Center] Not enough space for this animal. Aim at a clear area.", room);
            Assert.DoesNotContain("Releasing", water + slope + room);
            // After each refusal the item stays in the ready state, so it can still be used.
            Assert.Equal("ready", Animals.Packed("Boar").m_customData[AnimalKeys.State]);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None), c => c.name == "Boar(Clone)");
        }
    }

    [Collection("host")]
    public sealed class AnimalIconTests
    {
        /// <summary>
        /// Copies the sprite's texture through a RenderTexture before reading it back, so pixels
        /// can be sampled even when the source texture is not CPU-readable. The previously active
        /// RenderTexture is restored before returning. Coordinates are texture pixels.
        /// </summary>
        private static Color Pixel(Sprite sprite, int x, int y)
        {
            var target = new RenderTexture(sprite.texture.width, sprite.texture.height, 0);
            Graphics.Blit(sprite.texture, target);
            RenderTexture old = RenderTexture.active; RenderTexture.active = target;
            var copy = new Texture2D(target.width, target.height); copy.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
            RenderTexture.active = old;
            return copy.GetPixel(x, y);
        }

        [Fact]
        public void PackedAnimalIconsLayTheTrophyOverTheColdIcon()
        {
            Play.Start();
            StatusEffect cold = ObjectDB.instance.GetStatusEffect("Cold".GetStableHashCode());
            Sprite icon = ObjectDB.instance.GetItemPrefab("PortableShips_PackedAnimal_Boar").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            // The composed icon is a whole 128 by 128 texture.
            Assert.Equal((128f, 128f, 128, 128), (icon.rect.width, icon.rect.height, icon.texture.width, icon.texture.height));
            // A corner pixel carries 90 percent of the Cold icon's corner alpha, while the centre,
            // where the trophy sits, is fully opaque.
            Assert.Equal(.9f * Pixel(cold.m_icon, 0, 0).a, Pixel(icon, 2, 2).a, 4);
            Assert.Equal(1f, Pixel(icon, 64, 64).a, 4);

            // No Cold icon yet: nothing is composed, the trophy stays the icon, and a later refresh retries.
            var cache = (Dictionary<string, Sprite>)typeof(AnimalIcons).GetField("Icons", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            cache.Clear();
            // Removing the Cold icon forces the not-ready path.
            Sprite coldIcon = cold.m_icon; cold.m_icon = null;
            try
            {
                string log = Play.Capture(AnimalIcons.Refresh);
                Assert.Contains("Cold status icon is not ready for packed animals.", log);
                Assert.Same(ObjectDB.instance.GetItemPrefab("TrophyBoar").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], AnimalIcons.For(Animals.Type("Boar")));
                // A uniform half-transparent 64 by 64 icon: its corner alpha of .5 times .9 gives
                // the .45 checked below.
                var faint = new Texture2D(64, 64); faint.SetPixels(Enumerable.Repeat(new Color(1, 1, 1, .5f), 64 * 64).ToArray()); faint.Apply();
                cold.m_icon = Sprite.Create(faint, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
                AnimalIcons.Refresh();
                Sprite rebuilt = ObjectDB.instance.GetItemPrefab("PortableShips_PackedAnimal_Boar").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
                // The rebuilt sprite replaces the one captured at the start of the test.
                Assert.NotSame(icon, rebuilt);
                Assert.Equal(.45f, Pixel(rebuilt, 2, 2).a, 4);
            }
            finally { cache.Clear(); cold.m_icon = coldIcon; AnimalIcons.Refresh(); }
        }
    }
}
