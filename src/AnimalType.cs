/*
 * Lists the animals that can be packed and maps between them, live characters, packed items and
 * spawnable prefabs. Each AnimalType pairs a prefab name with a label and a trophy, and derives
 * its packed item name. For example, Wolf_cub gives PortableShips_PackedAnimal_Wolf_cub.
 */
using UnityEngine;

namespace PortableShips
{
    internal sealed class AnimalType
    {
        internal readonly string Prefab, Label, Trophy, Item;
        internal AnimalType(string prefab, string label, string trophy) { Prefab = prefab; Label = label; Trophy = trophy; Item = "PortableShips_PackedAnimal_" + prefab; }
    }
    internal static class AnimalIdentification
    {
        /// <summary>
        /// Young animals reuse their adult's trophy name.
        /// </summary>
        internal static readonly AnimalType[] Types =
        {
            new("Boar", "Boar", "TrophyBoar"), new("Boar_piggy", "Piglet", "TrophyBoar"), new("Wolf", "Wolf", "TrophyWolf"), new("Wolf_cub", "Wolf cub", "TrophyWolf"),
            new("Lox", "Lox", "TrophyLox"), new("Lox_Calf", "Lox calf", "TrophyLox"), new("Hen", "Hen", "ChickenEgg"), new("Chicken", "Chick", "ChickenEgg"),
            new("Asksvin", "Asksvin", "TrophyAsksvin"), new("Asksvin_hatchling", "Asksvin hatchling", "TrophyAsksvin"), new("Moose", "Moose", "TrophyMoose"), new("Moose_calf", "Moose calf", "TrophyMoose"),
            new("rae_OdinHorse", "Horse", "rae_OdinHorse_Trophy"), new("rae_Offspring_Normal", "Foal", "rae_OdinHorse_Trophy"),
            new("Fox_TW", "Fox", "TrophyFox_TW"), new("FoxCub_TW", "Fox cub", "TrophyFox_TW"),
            new("Razorback_TW", "Razorback", "TrophyRazorback_TW"), new("RazorbackPiggy_TW", "Razorback piglet", "TrophyRazorback_TW"),
            new("BlackBear_TW", "Black bear", "TrophyBlackBear_TW"), new("BlackBearCub_TW", "Black bear cub", "TrophyBlackBear_TW"),
            new("GrizzlyBear_TW", "Grizzly bear", "TrophyGrizzlyBear_TW"), new("GrizzlyBearCub_TW", "Grizzly cub", "TrophyGrizzlyBear_TW"),
            new("Prowler_TW", "Prowler", "TrophyProwler_TW"), new("ProwlerCub_TW", "Prowler cub", "TrophyProwler_TW"),
            new("ArcticBear_TW", "Arctic bear", "TrophyArcticBear_TW"), new("ArcticBearCub_TW", "Arctic bear cub", "TrophyArcticBear_TW"), new("BearCubBase_TW", "Bear cub", "TrophyArcticBear_TW")
        };
        internal static AnimalType FromCharacter(Character actor)
        {
            ZNetView view = actor ? actor.GetComponent<ZNetView>() : null; if (!view || !view.IsValid()) return null;
            // Matching compares each name's stable hash with the ZDO's prefab hash. A missing or
            // invalid view, or an unlisted prefab, yields null.
            return System.Linq.Enumerable.FirstOrDefault(Types, t => t.Prefab.GetStableHashCode() == view.GetZDO().GetPrefab());
        }
        /// <summary>
        /// Items match by the exact name of their drop prefab; a null item or drop prefab yields
        /// null.
        /// </summary>
        internal static AnimalType FromItem(ItemDrop.ItemData item) => item?.m_dropPrefab ? System.Linq.Enumerable.FirstOrDefault(Types, t => t.Item == item.m_dropPrefab.name) : null;
        internal static GameObject Resolve(AnimalType type)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(type.Prefab);
            // The prefab must also have a Character, a ZNetView and a CapsuleCollider, which
            // deployment reads for its spawn template and space check.
            InputAndFeedback.Require(prefab && prefab.GetComponent<Character>() && prefab.GetComponent<ZNetView>() && prefab.GetComponent<CapsuleCollider>(), "Animal prefab unavailable: " + type.Prefab);
            return prefab;
        }
    }
}
