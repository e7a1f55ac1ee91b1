// Stand-in for the HarmonyX member that BepInEx ships beside Lib.Harmony: UnpatchSelf undoes this instance's patches.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
