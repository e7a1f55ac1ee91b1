/*
 * Guards animals that come from other plugins. Before packing such animals it requires an exact
 * plugin version, checks a horse coat index against the horse plugin's palette, and requires empty
 * saddlebags. Two Harmony patches, applied only when that exact horse plugin version and its types
 * are present, block horse armor, wait, saddlebag and cart actions while the animal is reserved
 * for packing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx; using BepInEx.Bootstrap; using HarmonyLib;

namespace PortableShips
{
    internal static class AnimalModCompatibility
    {
        internal static void RequireVersion(string prefab)
        {
            // Horse prefabs need the horse plugin, prefabs ending in _TW need the other listed
            // plugin, and all others need none.
            string plugin = AnimalRules.Horse(prefab) ? "Raelaziel.OdinHorse" : prefab.EndsWith("_TW", StringComparison.Ordinal) ? "Therzie.Monstrum" : "";
            if (plugin.Length == 0) return;
            string expected = plugin == "Raelaziel.OdinHorse" ? "1.9.1" : "1.6.1";
            // The version must match the expected string exactly; any newer or older build fails.
            InputAndFeedback.Require(Chainloader.PluginInfos.TryGetValue(plugin, out PluginInfo info) && info.Metadata.Version.ToString() == expected,
                $"This animal requires the inspected {plugin} {expected} build to preserve its data.");
        }
        internal static void RequireHorseCoat(int coat)
        {
            Type type = AccessTools.TypeByName("OdinHorse.OdinHorse");
            // The palette is read by reflection from a static field. A missing type or field
            // leaves coats null and fails the check.
            System.Collections.IList coats = type == null ? null : AccessTools.Field(type, "horseMaterials")?.GetValue(null) as System.Collections.IList;
            InputAndFeedback.Require(coats != null && coat >= 0 && coat < coats.Count, "Horse coat is still initializing or the OdinHorse palette changed. Animal/item unchanged.");
        }
        internal static void ValidateHorseStorage(Character actor)
        {
            InputAndFeedback.Require(AnimalBagPolicy.Empty(actor.GetComponent<ZNetView>().GetZDO().GetString("rae_saddlebags", "")),
                "Empty and close the horse's saddlebags before shrinking it.");
        }
        [HarmonyPatch]
        private static class HorseMutations
        {
            private static bool Prepare()
            {
                return Chainloader.PluginInfos.TryGetValue("Raelaziel.OdinHorse", out PluginInfo info) && info.Metadata.Version.ToString() == "1.9.1" && AccessTools.TypeByName("OdinHorse.TameableExtensions") != null;
            }
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                Type type = AccessTools.TypeByName("OdinHorse.TameableExtensions");
                // Methods not found by name are skipped rather than patched.
                foreach (string name in new[] { "RPC_AddArmor", "RPC_RemoveArmor", "RPC_ToggleWait" }) { var method = AccessTools.Method(type, name); if (method != null) yield return method; }
                var saddle = AccessTools.Method(AccessTools.TypeByName("OdinHorse.HorseSaddlebags"), "Open"); if (saddle != null) yield return saddle;
            }
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Tameable __0) => !AnimalPackingAccess.Reserved(__0.GetComponent<ZNetView>());
        }
        [HarmonyPatch]
        private static class HorseCart
        {
            private static bool Prepare()
            {
                if (!Chainloader.PluginInfos.TryGetValue("Raelaziel.OdinHorse", out PluginInfo info) || info.Metadata.Version.ToString() != "1.9.1") return false;
                Type type = AccessTools.TypeByName("OdinHorse.OdinHorse");
                return type != null && AccessTools.Method(type, "AttachCartTo") != null;
            }
            private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("OdinHorse.OdinHorse"), "AttachCartTo");
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __0) => !AnimalPackingAccess.Reserved(__0.GetComponent<ZNetView>());
        }
    }
}
