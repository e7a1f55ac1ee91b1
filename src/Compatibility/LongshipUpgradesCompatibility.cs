/*
 * Packs, checks and restores the Longship Upgrades state kept on a VikingShip, so that a packed
 * ship item carries its upgrades and a deployed ship gets them back. Capture collects the
 * extension's components, allow-listed ZDO fields and any recorded map into an UpgradePayload and
 * encodes it. Read decodes that payload from item custom data and runs the same Validate and
 * ValidateReferencedItems checks. RestoreBeforeAwake writes a payload into a new ZDO, and
 * SubmitRestoredMap sends its map to the server when running as a client. VerifyRestored captures
 * the live ship again and compares the result with the payload.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
namespace PortableShips.Compatibility;
internal static class LongshipUpgradesCompatibility
{
    /// <summary>
    /// Read from the ZDO as a bool and stored in the payload as an int. Validate requires it to be
    /// nonzero exactly when map bytes are present.
    /// </summary>
    internal static readonly int MapFlag = "MapDataCompressed".GetStableHashCode();
    /// <summary>
    /// Serves as both a ZDO int key and a payload int key, so a restored ship carries the same map
    /// revision it was packed with.
    /// </summary>
    internal static readonly int MapRevision = "ShipMapDataRevision".GetStableHashCode();
    internal const string RestoredMarker = "PortableShips.RestoredUpgrades";
    private static LongshipUpgradesApi cached;
    /// <summary>
    /// Built on first use and then shared by every method in this class.
    /// </summary>
    private static LongshipUpgradesApi Api => cached ??= new();
    internal static UpgradePayload Capture(Ship ship, ShipType type)
    {
        var zdo = ship.GetComponent<ZNetView>().GetZDO();
        var components = ship.GetComponentsInChildren<MonoBehaviour>(true)
            .Where(c => c && c.GetType().Namespace == "LongshipUpgrades").ToArray();
        bool enabled = Chainloader.PluginInfos.ContainsKey("shudnal.LongshipUpgrades");
        if (type.Prefab != "VikingShip") { InputAndFeedback.Require(components.Length == 0, "Upgrade components on an unsupported ship; packing blocked."); return null; }
        if (!enabled)
        {
            // Without the plugin, no extension types exist to inspect, so HasPersistedUpgrade
            // looks for leftover upgrade fields directly on the ZDO.
            InputAndFeedback.Require(components.Length == 0 && !HasPersistedUpgrade(zdo),
                "Ship upgrades detected but the extension is missing. Restore Longship Upgrades before packing.");
            return null;
        }
        var api = Api;
        // Exactly one Parts component and at least one Controller are taken as the sign that the
        // extension has finished setting up this ship.
        InputAndFeedback.Require(components.Count(c => c.GetType() == api.Parts) == 1 && components.Any(c => c.GetType() == api.Controller),
            "Longship Upgrades has not initialized this ship. Wait before packing.");
        foreach (var component in components) ValidateComponent(api, component, zdo);
        float maximumHealth = ship.GetComponent<WearNTear>().m_health;
        // Once the hull has been reinforced or an addon reports health, the live m_health value is
        // replaced by the larger of the vanilla policy value and the external hull value.
        if (zdo.GetInt("PortableShips.HullReinforcement") > 0 || ShipAddonAPI.HasHealth(zdo))
            maximumHealth = Math.Max(HullReinforcementPolicy.Vanilla(type.Prefab), HullReinforcement.ExternalHull(ship));
        var result = new UpgradePayload { MaxHealth = maximumHealth, Build = api.Build };
        foreach (var component in components)
        {
            // Keys combine the type name with the child path below the ship root. Two turrets on
            // different children get separate keys, while two of the same type at one path share a
            // key with count 2.
            string key = ComponentKey(component, ship.transform);
            result.Components[key] = result.Components.TryGetValue(key, out int occurrences) ? occurrences + 1 : 1;
        }
        // Only allow-listed keys are kept, and the only long kept is the creator. Byte arrays are
        // cloned so the payload does not share buffers with the live ZDO.
        ZDOExtraData.GetData(zdo.m_uid, out var floats, out _, out _, out var ints, out var longs, out var strings, out var bytes, out _);
        foreach (var pair in ints.Where(f => api.IntKeys.Contains(f.Key))) result.Ints.Add(pair.Key, pair.Value);
        foreach (var pair in floats.Where(f => api.FloatKeys.Contains(f.Key))) result.Floats.Add(pair.Key, pair.Value);
        foreach (var pair in longs.Where(f => f.Key == ZDOVars.s_creator)) result.Longs.Add(pair.Key, pair.Value);
        foreach (var pair in strings.Where(f => api.StringKeys.Contains(f.Key))) result.Strings.Add(pair.Key, pair.Value);
        foreach (var pair in bytes.Where(f => api.ByteKeys.Contains(f.Key))) result.Bytes.Add(pair.Key, (byte[])pair.Value.Clone());
        // These flags mark WearNTear field overrides as present, so the stored m_health applies on
        // restore. Writing MaxHealth here also satisfies Validate's health check.
        result.Ints["HasFields".GetStableHashCode()] = 1;
        result.Ints["HasFieldsWearNTear".GetStableHashCode()] = 1;
        result.Floats["WearNTear.m_health".GetStableHashCode()] = result.MaxHealth;
        // The map is captured before Validate because CaptureMap adds the MapRevision int that
        // Validate compares against.
        CaptureMap(api, zdo, result);
        Validate(result, api);
        ValidateReferencedItems(result);
        // Encoding errors are rethrown as InvalidOperationException, keeping the message and the
        // inner exception.
        try { result.Encode(); }
        catch (InvalidDataException exception) { throw new InvalidOperationException(exception.Message, exception); }
        return result;
    }
    /// <summary>
    /// Rejects any component type outside the four known extension types. It also checks that
    /// controller and turret state lives only in allow-listed keys, so Capture cannot silently drop
    /// it.
    /// </summary>
    private static void ValidateComponent(LongshipUpgradesApi api, MonoBehaviour component, ZDO zdo)
    {
        var type = component.GetType();
        InputAndFeedback.Require(type.Assembly == api.Assembly && (type == api.Parts || type == api.Controller || type == api.Turret || type == api.Trophy),
            "Unknown attached upgrade component; packing blocked to protect its state.");
        if (type == api.Controller)
        {
            foreach (var name in new[] { "m_zdoPartDisabled", "m_zdoPartVariant" })
                CheckControllerKey(api, (int)AccessTools.Field(type, name).GetValue(component));
            foreach (object requirement in (System.Collections.IEnumerable)AccessTools.Field(type, "m_upgradeRequirements").GetValue(component))
                CheckControllerKey(api, (int)AccessTools.Field(requirement.GetType(), "m_zdoVar").GetValue(requirement));
        }
        // A queued trophy item or a pending DelayedPowerActivation is transient state that the
        // payload cannot carry.
        if (type == api.Trophy) InputAndFeedback.Require(AccessTools.Field(type, "m_queuedItem").GetValue(component) == null &&
            !component.IsInvoking("DelayedPowerActivation"), "Finish the pending trophy interaction before packing.");
        if (type == api.Turret)
        {
            // The turret names its own ZDO keys. The count key gives the number of target entries
            // (0 to 256), and each entry's name must hash to an allow-listed string key.
            int key = (int)AccessTools.Method(type, "GetTargetsZDO").Invoke(component, null);
            int count = zdo.GetInt(key);
            InputAndFeedback.Require(count >= 0 && count <= 256, "Unsupported turret target filter count.");
            for (int i = 0; i < count; i++)
            {
                string name = (string)AccessTools.Method(type, "GetTargetZDO").Invoke(component, new object[] { i });
                InputAndFeedback.Require(api.StringKeys.Contains(name.GetStableHashCode()), "Unsupported turret instance state; ship unchanged.");
            }
        }
    }
    private static void CheckControllerKey(LongshipUpgradesApi api, int key) =>
        InputAndFeedback.Require(key == 0 || api.IntKeys.Contains(key), "An upgrade controller uses an unsupported state key. Ship unchanged.");
    private static string ComponentKey(Component component, Transform root)
    {
        string path = "";
        // Builds the path upward from the component to the root. A component on the root itself
        // yields the key "TypeName:" with an empty path.
        for (var transform = component.transform; transform != root; transform = transform.parent) path = "/" + transform.name + path;
        return component.GetType().FullName + ":" + path;
    }
    private static void CaptureMap(LongshipUpgradesApi api, ZDO zdo, UpgradePayload result)
    {
        // The second slot receives the out value from TryGetShipMapData.
        object[] args = { zdo.m_uid, null };
        bool found = (bool)api.Call("TryGetShipMapData", args);
        byte[] direct = zdo.GetByteArray(ZDOVars.s_data);
        int directRevision = zdo.GetInt(MapRevision);
        // The extension's cached map is preferred. Otherwise the method falls back to raw s_data
        // bytes paired with the ZDO's own revision.
        if (found)
        {
            var data = args[1];
            result.Map = (byte[])((byte[])AccessTools.Field(data.GetType(), "Data").GetValue(data)).Clone();
            result.MapRevision = (int)AccessTools.Field(data.GetType(), "Revision").GetValue(data);
        }
        else if (direct != null && direct.Length != 0) { result.Map = (byte[])direct.Clone(); result.MapRevision = directRevision; }
        if (zdo.GetBool(MapFlag) || result.Map.Length != 0)
        {
            // A missing or older map means the server holds newer data. For example, cached
            // revision 3 against ZDO revision 5 requests revision 5 and aborts this attempt; ZDO
            // revision 0 requests 1.
            if (result.Map.Length == 0 || result.MapRevision < directRevision)
            {
                api.Call("RequestShipMapDataFromServer", zdo, Math.Max(1, directRevision));
                throw new InvalidOperationException("Recorded ship map is still loading from the server. Wait a moment and pack again; ship unchanged.");
            }
            // Map bytes present without the flag or a positive revision, or with map tables
            // disabled, are refused.
            InputAndFeedback.Require(api.MapsEnabled && zdo.GetBool(MapFlag) && result.MapRevision > 0,
                "Legacy or disabled ship-map data cannot be transferred safely. Ship unchanged.");
            result.Ints[MapRevision] = result.MapRevision;
        }
    }
    /// <summary>
    /// Returns null when the item has no upgrade payload. A payload on any ship type other than
    /// VikingShip is rejected.
    /// </summary>
    internal static UpgradePayload Read(ItemDrop.ItemData item, ShipType type)
    {
        if (!item.m_customData.TryGetValue("PortableShips.LongshipUpgrades", out string text)) return null;
        InputAndFeedback.Require(type.Prefab == "VikingShip", "Upgrade payload is attached to the wrong ship type.");
        var api = Api;
        UpgradePayload payload;
        try { payload = UpgradePayload.Decode(text); }
        catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is FormatException || exception is ArgumentException) { throw new InvalidOperationException("Packed upgrade data is damaged or unsupported. Item unchanged.", exception); }
        Validate(payload, api);
        ValidateReferencedItems(payload);
        // A recorded map can only be deployed where map tables are enabled.
        InputAndFeedback.Require(payload.Map.Length == 0 || api.MapsEnabled, "Enable Longship Upgrades map tables before deploying this recorded map. Item unchanged.");
        return payload;
    }
    /// <summary>
    /// Applies the same checks at capture and at read. Every key must be allow-listed, storage
    /// sizes must be 1 to 128, and turret counts must be 0 to 256. For example, 200 map bytes with
    /// MapFlag 1 and revision 4 in both places pass, while MapFlag 0 fails.
    /// </summary>
    private static void Validate(UpgradePayload payload, LongshipUpgradesApi api)
    {
        InputAndFeedback.Require(payload.Ints.Keys.All(api.IntKeys.Contains) &&
            payload.Floats.Keys.All(api.FloatKeys.Contains) && payload.Longs.Keys.All(k => k == ZDOVars.s_creator) &&
            payload.Strings.Keys.All(api.StringKeys.Contains) && payload.Bytes.Keys.All(api.ByteKeys.Contains),
            "Unsupported upgrade field in packed item; action cancelled.");
        foreach (string name in new[] { "Container.m_width", "Container.m_height", "Inventory.m_width", "Inventory.m_height" })
            if (payload.Ints.TryGetValue(name.GetStableHashCode(), out int size)) InputAndFeedback.Require(size > 0 && size <= 128, "Unsupported upgraded storage dimensions.");
        foreach (string name in new[] { "targetsLeft", "targetsRight" })
            if (payload.Ints.TryGetValue(name.GetStableHashCode(), out int count)) InputAndFeedback.Require(count >= 0 && count <= 256, "Invalid turret filter count.");
        bool hasMap = payload.Ints.TryGetValue(MapFlag, out int mapFlag) && mapFlag != 0;
        int revision = payload.Ints.TryGetValue(MapRevision, out int rawRevision) ? rawRevision : 0;
        InputAndFeedback.Require(hasMap == (payload.Map.Length != 0) && (payload.Map.Length == 0 || revision == payload.MapRevision),
            "Packed ship map data is incomplete; action cancelled.");
        // Compared exactly, so any float drift between the stored health and MaxHealth fails.
        InputAndFeedback.Require(payload.Floats.TryGetValue("WearNTear.m_health".GetStableHashCode(), out float hull) &&
            hull == payload.MaxHealth, "Packed upgraded hull health is inconsistent.");
    }
    private static void ValidateReferencedItems(UpgradePayload payload)
    {
        // A mounted trophy, named by prefab hash or by name, must exist in ObjectDB and have its
        // item data bytes packed.
        if (payload.Ints.TryGetValue(ZDOVars.s_item, out int mounted) && mounted != 0)
            InputAndFeedback.Require(ObjectDB.instance.GetItemPrefab(mounted) && payload.Bytes.ContainsKey(ZDOVars.s_itemData), "Mounted trophy prefab or metadata is unavailable. Action cancelled.");
        if (payload.Strings.TryGetValue(ZDOVars.s_item, out string alternate) && !string.IsNullOrEmpty(alternate))
            InputAndFeedback.Require(ObjectDB.instance.GetItemPrefab(alternate) && payload.Bytes.ContainsKey(ZDOVars.s_itemData), "Mounted trophy prefab or metadata is unavailable. Action cancelled.");
        int ammo = payload.Ints.TryGetValue(ZDOVars.s_ammo, out int raw) ? raw : 0;
        InputAndFeedback.Require(ammo >= 0, "Invalid turret ammunition count.");
        // Loaded ammunition (count above 0) requires an ammo type name that resolves to a prefab.
        // A count of 0 needs no type.
        if (ammo > 0) InputAndFeedback.Require(payload.Strings.TryGetValue(ZDOVars.s_ammoType, out string ammoName) && ObjectDB.instance.GetItemPrefab(ammoName), "Loaded turret ammunition prefab is unavailable. Action cancelled.");
    }
    /// <summary>
    /// Sets the restore marker, writes every payload field, registers a nonempty map with the
    /// extension, then has the extension track the ZDO. Byte arrays are cloned so the payload can
    /// be reused.
    /// </summary>
    internal static void RestoreBeforeAwake(UpgradePayload payload, ZDO zdo)
    {
        var api = Api;
        zdo.Set(RestoredMarker, true);
        foreach (var pair in payload.Ints) zdo.Set(pair.Key, pair.Value, false);
        foreach (var pair in payload.Floats) zdo.Set(pair.Key, pair.Value);
        foreach (var pair in payload.Longs) zdo.Set(pair.Key, pair.Value);
        foreach (var pair in payload.Strings) zdo.Set(pair.Key, pair.Value);
        foreach (var pair in payload.Bytes) zdo.Set(pair.Key, (byte[])pair.Value.Clone());
        if (payload.Map.Length != 0) InputAndFeedback.Require((bool)api.Call("SetShipMapData", zdo.m_uid, payload.MapRevision, payload.Map),
            "Unable to register the restored ship map.");
        api.Call("TrackShipZdo", zdo, false);
    }
    internal static void SubmitRestoredMap(UpgradePayload payload, ZDO zdo)
    {
        // Only clients submit the map. A payload that is null or has no map does nothing.
        if (payload != null && payload.Map.Length != 0 && !ZNet.instance.IsServer())
            Api.Call("SubmitShipMapDataToServer", zdo, payload.MapRevision, payload.Map);
    }
    /// <summary>
    /// Runs Capture again, which repeats all of its validation. Each expected field must be present
    /// with an equal value, but extra fields on the live ship are allowed. The one exception is
    /// component counts, which must match exactly.
    /// </summary>
    internal static void VerifyRestored(UpgradePayload expected, Ship ship, ShipType type)
    {
        var actual = Capture(ship, type);
        InputAndFeedback.Require(actual != null, "Restored ship lost its upgrade controller.");
        // LightDisabled is left out of the int comparison.
        int automaticLight = "LightDisabled".GetStableHashCode();
        InputAndFeedback.Require(expected.Ints.Where(p => p.Key != automaticLight).All(p => actual.Ints.TryGetValue(p.Key, out int v) && v == p.Value) &&
            expected.Floats.All(p => actual.Floats.TryGetValue(p.Key, out float v) && v == p.Value) &&
            expected.Longs.All(p => actual.Longs.TryGetValue(p.Key, out long v) && v == p.Value) &&
            expected.Strings.All(p => actual.Strings.TryGetValue(p.Key, out string v) && v == p.Value) &&
            expected.Bytes.All(p => actual.Bytes.TryGetValue(p.Key, out byte[] v) && v.SequenceEqual(p.Value)) &&
            expected.MapRevision == actual.MapRevision && expected.Map.SequenceEqual(actual.Map) &&
            expected.Components.Count == actual.Components.Count && expected.Components.All(p => actual.Components.TryGetValue(p.Key, out int v) && v == p.Value),
            "Upgrade restoration did not match the packed state. Ship locked and item pending; check the journal before recovery.");
        // A newly restored ship must hold no cargo in any container, including inactive ones.
        InputAndFeedback.Require(ship.GetComponentsInChildren<Container>(true).All(c => c.GetInventory().NrOfItems() == 0),
            "Restored ship unexpectedly contains cargo; deployment quarantined.");
    }
    /// <summary>
    /// Returns true if any listed upgrade flag is set or any listed style or revision int is
    /// nonzero. A mounted trophy, positive ammo or nonempty s_data also count.
    /// </summary>
    private static bool HasPersistedUpgrade(ZDO zdo)
    {
        string[] booleans = { "MastUpgraded", "MastRemoved", "LanternUpgraded", "TentUpgraded", "WispUpgraded", "MapTableUpgraded", "ContainerUpgradedLvl1", "ContainerUpgradedLvl2", "HealthUpgraded", "AshlandsUpgraded", "TurretsUpgraded" };
        string[] integers = { "HeadStyle", "ShieldsStyle", "TentStyle", "SailStyle", "ShipMapDataRevision" };
        return booleans.Any(f => zdo.GetBool(f.GetStableHashCode())) || integers.Any(f => zdo.GetInt(f.GetStableHashCode()) != 0) ||
            zdo.GetInt(ZDOVars.s_item) != 0 || !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_item)) ||
            zdo.GetInt(ZDOVars.s_ammo) > 0 || (zdo.GetByteArray(ZDOVars.s_data)?.Length ?? 0) > 0;
    }
}
