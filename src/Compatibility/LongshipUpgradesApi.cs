/*
 * Finds the loaded Longship Upgrades plugin through the BepInEx chainloader, takes a SHA-256
 * fingerprint of its assembly file, and resolves five of its types by name. It then uses
 * reflection to check that the fields, methods, property and persisted key hashes this code relies
 * on still have the expected shapes, passing each condition and a message to
 * InputAndFeedback.Require. The constructor also fills sets of ZDO key hashes, grouped by value
 * type, and these sets are empty until it finishes. Call and MapsEnabled then reach the plugin's
 * static map API and setting by name.
 */
#nullable disable
namespace PortableShips.Compatibility
{
    internal sealed class LongshipUpgradesApi
    {
        /// <summary>
        /// Plugin GUID used as the key for the chainloader lookup in the constructor.
        /// </summary>
        internal const string Id = "shudnal.LongshipUpgrades";
        internal readonly System.Reflection.Assembly Assembly;
        /// <summary>
        /// Uppercase hex SHA-256 of the assembly file with the dashes removed: 32 bytes give 64
        /// characters.
        /// </summary>
        internal readonly string Build;
        internal readonly System.Type Main;
        internal readonly System.Type Parts;
        internal readonly System.Type Controller;
        internal readonly System.Type Turret;
        internal readonly System.Type Trophy;
        /// <summary>
        /// Hashes of ZDO keys that hold int values, filled only by the constructor.
        /// </summary>
        internal readonly System.Collections.Generic.HashSet<int> IntKeys =
            new System.Collections.Generic.HashSet<int>();
        internal readonly System.Collections.Generic.HashSet<int> FloatKeys =
            new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Starts with two engine string keys, and the constructor adds 512 turret target slot
        /// hashes.
        /// </summary>
        internal readonly System.Collections.Generic.HashSet<int> StringKeys =
            new System.Collections.Generic.HashSet<int>
            { ZDOVars.s_item, ZDOVars.s_ammoType };
        /// <summary>
        /// Byte-array keys: only the item data key.
        /// </summary>
        internal readonly System.Collections.Generic.HashSet<int> ByteKeys =
            new System.Collections.Generic.HashSet<int> { ZDOVars.s_itemData };

        internal LongshipUpgradesApi()
        {
            InputAndFeedback.Require(
                BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Id, out BepInEx.PluginInfo info),
                "Restore Longship Upgrades to use this upgraded ship.");
            // Uses the runtime type of the plugin instance, so Location names the DLL that is
            // actually loaded, and that file is hashed below.
            Assembly = info.Instance.GetType().Assembly;
            // Hashes the whole file, so any change to the build changes Build.
            using (System.IO.FileStream file = System.IO.File.OpenRead(Assembly.Location))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                Build = System.BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
            // Passing true makes GetType throw if the type name is absent instead of returning
            // null.
            Main = Assembly.GetType("LongshipUpgrades.LongshipUpgrades", true);
            Parts = Assembly.GetType("LongshipUpgrades.LongshipCustomizableParts", true);
            Controller = Assembly.GetType("LongshipUpgrades.LongshipPartController", true);
            Turret = Assembly.GetType("LongshipUpgrades.ShipTurret", true);
            Trophy = Assembly.GetType("LongshipUpgrades.ShipTrophyStand", true);
            // Runs before the Parts scan below, so key collection only follows a confirmed
            // contract.
            ValidateContract();
            // Collects the value of every static readonly int field whose name starts with "s_";
            // the HashSet drops repeated values.
            foreach (System.Reflection.FieldInfo field in Parts.GetFields(
                System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic))
                if (field.FieldType == typeof(int) && field.IsInitOnly && field.Name.StartsWith("s_"))
                    IntKeys.Add((int)field.GetValue(null));
            // The count keys use the plural names "targetsLeft" and "targetsRight", while the
            // per-slot string keys below use "targetleft" and "targetright" plus an index.
            IntKeys.UnionWith(new[]
            { LongshipUpgradesCompatibility.MapRevision, ZDOVars.s_item, ZDOVars.s_quality,
              ZDOVars.s_variant, ZDOVars.s_ammo, "targetsLeft".GetStableHashCode(),
              "targetsRight".GetStableHashCode(), "HasFields".GetStableHashCode(),
              "HasFieldsContainer".GetStableHashCode(), "HasFieldsWearNTear".GetStableHashCode(),
              "HasFieldsShip".GetStableHashCode(), "HasFieldsInventory".GetStableHashCode() });
            // Keys are built from "Type.m_field" names and hashed the same way as the others.
            foreach (string name in new[] { "Container.m_width", "Container.m_height",
                     "Inventory.m_width", "Inventory.m_height", "Ship.m_ashlandsReady",
                     "WearNTear.m_ashDamageResist", "WearNTear.m_burnable" })
                IntKeys.Add(name.GetStableHashCode());
            FloatKeys.Add("WearNTear.m_health".GetStableHashCode());
            // Indices 0 to 255 give names "targetleft0" through "targetright255": two keys per
            // index, 512 in all.
            for (int i = 0; i < 256; ++i) {
                StringKeys.Add(("targetleft" + i).GetStableHashCode());
                StringKeys.Add(("targetright" + i).GetStableHashCode());
            }
            // Looks each map method up by name alone, the same way Call does; full signatures were
            // already checked in ValidateContract.
            foreach (string name in new[] { "TryGetShipMapData", "RequestShipMapDataFromServer",
                     "SetShipMapData", "TrackShipZdo", "SubmitShipMapDataToServer" })
                InputAndFeedback.Require(HarmonyLib.AccessTools.Method(Main, name) != null,
                    "Longship Upgrades map adapter API unavailable: " + name);
        }

        private void ValidateContract()
        {
            System.Type entry = Main.GetNestedType("ShipMapDataEntry",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            InputAndFeedback.Require(entry != null,
                "Longship Upgrades compatibility: missing map entry type. Item unchanged.");
            // The nested entry type must carry instance fields Data (byte[]) and Revision (int).
            Field(entry, "Data", typeof(byte[]), false); Field(entry, "Revision", typeof(int), false);
            // The entry is passed by reference, so the type is compared with
            // entry.MakeByRefType(), not entry.
            Method(Main, "TryGetShipMapData", typeof(bool), true,
                typeof(ZDOID), entry.MakeByRefType());
            Method(Main, "RequestShipMapDataFromServer", typeof(bool), true,
                typeof(ZDO), typeof(int));
            Method(Main, "SetShipMapData", typeof(bool), true,
                typeof(ZDOID), typeof(int), typeof(byte[]));
            Method(Main, "TrackShipZdo", typeof(void), true, typeof(ZDO), typeof(bool));
            Method(Main, "SubmitShipMapDataToServer", typeof(void), true,
                typeof(ZDO), typeof(int), typeof(byte[]));
            Method(Turret, "GetTargetsZDO", typeof(int), false);
            Method(Turret, "GetTargetZDO", typeof(string), false, typeof(int));
            Field(Controller, "m_zdoPartDisabled", typeof(int), false);
            Field(Controller, "m_zdoPartVariant", typeof(int), false);
            // Checked by hand because only its array shape is fixed; the element type is then
            // required to expose an int m_zdoVar.
            System.Reflection.FieldInfo requirements =
                HarmonyLib.AccessTools.Field(Controller, "m_upgradeRequirements");
            InputAndFeedback.Require(requirements != null && !requirements.IsStatic
                && requirements.FieldType.IsArray,
                "Longship Upgrades compatibility: upgrade requirements changed. Item unchanged.");
            Field(requirements.FieldType.GetElementType(), "m_zdoVar", typeof(int), false);
            Field(Trophy, "m_queuedItem", typeof(ItemDrop.ItemData), false);
            Field(Main, "healthUpgradeLvl1",
                typeof(BepInEx.Configuration.ConfigEntry<int>), true);
            Field(Main, "healthUpgradeLvl2",
                typeof(BepInEx.Configuration.ConfigEntry<int>), true);
            // A static getter is required because MapsEnabled reads it with a null target.
            System.Reflection.PropertyInfo mapsEnabled = HarmonyLib.AccessTools.Property(Main, "ShipMapsEnabled");
            InputAndFeedback.Require(mapsEnabled != null && mapsEnabled.PropertyType == typeof(bool)
                && mapsEnabled.GetGetMethod(true)?.IsStatic == true,
                "Longship Upgrades compatibility: map setting changed. Item unchanged.");
            // Each literal is hashed with GetStableHashCode and must match the value of some s_
            // int field on Parts. This confirms that the persisted ZDO key names are unchanged,
            // and the fields are rescanned for every key.
            foreach (string key in new[] { "MastUpgraded", "MastRemoved", "LanternUpgraded",
                     "LanternDisabled", "TentUpgraded", "TentDisabled", "LightDisabled",
                     "WispUpgraded", "WispRemoved", "MapTableUpgraded", "MapDataCompressed",
                     "ContainerUpgradedLvl1", "ContainerUpgradedLvl2", "HealthUpgraded",
                     "AshlandsUpgraded", "TurretsUpgraded", "TurretsDisabled", "HeadStyle",
                     "ShieldsStyle", "TentStyle", "SailStyle" }) {
                bool found = false;
                foreach (System.Reflection.FieldInfo field in Parts.GetFields(
                    System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic))
                    if (field.FieldType == typeof(int) && field.IsInitOnly && field.Name.StartsWith("s_")
                        && (int)field.GetValue(null) == key.GetStableHashCode())
                        found = true;
                InputAndFeedback.Require(found,
                    "Longship Upgrades compatibility: persisted key changed: " + key + ". Item unchanged.");
            }
        }

        /// <summary>
        /// Field type is compared for exact equality, so a derived or wrapped type fails the check,
        /// and so does a static or instance mismatch.
        /// </summary>
        private static void Field(System.Type type, string name, System.Type expected, bool isStatic)
        {
            System.Reflection.FieldInfo field = HarmonyLib.AccessTools.Field(type, name);
            InputAndFeedback.Require(field != null && field.FieldType == expected
                && field.IsStatic == isStatic,
                "Longship Upgrades compatibility: field changed: " + type.Name + "." + name + ". Item unchanged.");
        }

        /// <summary>
        /// Looks the method up by its exact parameter types, so an overload with other parameters
        /// is not matched, and the return type must match exactly.
        /// </summary>
        private static void Method(
            System.Type type, string name, System.Type returnType, bool isStatic,
            params System.Type[] args)
        {
            System.Reflection.MethodInfo method = HarmonyLib.AccessTools.Method(
                type, name, args);
            InputAndFeedback.Require(method != null && method.ReturnType == returnType
                && method.IsStatic == isStatic,
                "Longship Upgrades compatibility: method changed: " + type.Name + "." + name + ". Item unchanged.");
        }

        /// <summary>
        /// Resolves the method by name on every call and invokes it as static. By-ref results, such
        /// as the map entry from TryGetShipMapData, come back in the args array.
        /// </summary>
        internal object Call(string method, params object[] args) =>
            HarmonyLib.AccessTools.Method(Main, method).Invoke(null, args);

        /// <summary>
        /// Reads the static property on each access, so a changed setting shows up at once; nothing
        /// is cached.
        /// </summary>
        internal bool MapsEnabled => (bool)HarmonyLib.AccessTools.Property(Main, "ShipMapsEnabled")
            .GetValue(null, null);
    }
}
