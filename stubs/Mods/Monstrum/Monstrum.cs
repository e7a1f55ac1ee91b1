// Stand-in for the Monstrum plug-in (Therzie.Monstrum 1.6.1): when the vanilla prefabs are available it adds its
// tameable animals (the "_TW" prefabs) and their trophies through Jotunn, each cloned from a vanilla placeholder
// animal of the same kind (saddled adults from Lox, cubs from the vanilla young), each cub growing into its adult.
using BepInEx;
using Jotunn.Managers;

namespace Monstrum
{
    [BepInPlugin("Therzie.Monstrum", "Monstrum", "1.6.1")]
    [BepInDependency("com.jotunn.jotunn")]
    public class Monstrum : BaseUnityPlugin
    {
        private static readonly string[][] animals =
        {
            new[] { "Fox_TW", "Wolf", "TrophyFox_TW", "Fox" }, new[] { "FoxCub_TW", "Wolf_cub", "TrophyFox_TW", "Fox cub", "Fox_TW" },
            new[] { "Razorback_TW", "Lox", "TrophyRazorback_TW", "Razorback" }, new[] { "RazorbackPiggy_TW", "Boar_piggy", "TrophyRazorback_TW", "Razorback piglet", "Razorback_TW" },
            new[] { "BlackBear_TW", "Lox", "TrophyBlackBear_TW", "Black bear" }, new[] { "BlackBearCub_TW", "Lox_Calf", "TrophyBlackBear_TW", "Black bear cub", "BlackBear_TW" },
            new[] { "GrizzlyBear_TW", "Lox", "TrophyGrizzlyBear_TW", "Grizzly bear" }, new[] { "GrizzlyBearCub_TW", "Lox_Calf", "TrophyGrizzlyBear_TW", "Grizzly cub", "GrizzlyBear_TW" },
            new[] { "Prowler_TW", "Lox", "TrophyProwler_TW", "Prowler" }, new[] { "ProwlerCub_TW", "Asksvin_hatchling", "TrophyProwler_TW", "Prowler cub", "Prowler_TW" },
            new[] { "ArcticBear_TW", "Lox", "TrophyArcticBear_TW", "Arctic bear" }, new[] { "ArcticBearCub_TW", "Lox_Calf", "TrophyArcticBear_TW", "Arctic bear cub", "ArcticBear_TW" },
            new[] { "BearCubBase_TW", "Lox_Calf", "TrophyArcticBear_TW", "Bear cub", "ArcticBear_TW" }
        };

        private void Awake() => PrefabManager.OnVanillaPrefabsAvailable += AddAnimals;
        private static void AddAnimals()
        {
            foreach (string[] a in animals) ModAnimals.Add(a[0], a[1], a[2], a[3]);
            foreach (string[] a in animals) if (a.Length > 4) ModAnimals.Link(a[4], a[0]);
        }
    }
}
