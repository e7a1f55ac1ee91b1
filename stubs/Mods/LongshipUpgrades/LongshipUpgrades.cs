// Stand-in for the Longship Upgrades plug-in (shudnal.LongshipUpgrades): it adds its upgradeable parts to every
// VikingShip that starts (postfix on Ship.Start), keeps the map written on each ship's map table (revision and gzipped
// bytes) in its own per-ship store, sets the upgraded hull health from its settings, and offers the console commands
// "longship_part NAME [alt]" (use a part of the nearest Longship) and "longship_map" (write on its map table).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LongshipUpgrades
{
    [BepInPlugin("shudnal.LongshipUpgrades", "Longship Upgrades", "1.2.4")]
    public class LongshipUpgrades : BaseUnityPlugin
    {
        public class ShipMapDataEntry { public byte[] Data; public int Revision; public ZDO Zdo; }
        public static readonly int s_shipMapDataRevision = "ShipMapDataRevision".GetStableHashCode();
        public static ConfigEntry<int> healthUpgradeLvl1, healthUpgradeLvl2;
        public static ConfigEntry<bool> mapTablesEnabled;
        public static bool ShipMapsEnabled => mapTablesEnabled == null || mapTablesEnabled.Value;
        private static readonly Dictionary<ZDOID, ShipMapDataEntry> maps = new Dictionary<ZDOID, ShipMapDataEntry>();
        // The store belongs to the world it was written in (ZDO ids start over in the next world).
        private static ZDOMan world;
        private static Dictionary<ZDOID, ShipMapDataEntry> Maps { get { if (world != ZDOMan.instance) { maps.Clear(); world = ZDOMan.instance; } return maps; } }
        private static Harmony harmony;

        private void Awake()
        {
            healthUpgradeLvl1 = Config.Bind("Hull", "Health upgrade level 1", 1500, "Hull health of an upgraded Longship.");
            healthUpgradeLvl2 = Config.Bind("Hull", "Health upgrade level 2", 2500, "Hull health of an Ashlands-upgraded Longship.");
            mapTablesEnabled = Config.Bind("Map table", "Enabled", true, "Ships keep the map recorded on their map table.");
            if (harmony == null)
            {
                harmony = new Harmony(Info.Metadata.GUID);
                harmony.Patch(AccessTools.Method(typeof(Ship), "Start"), postfix: new HarmonyMethod(typeof(LongshipUpgrades), nameof(AddParts)));
                harmony.Patch(AccessTools.Method(typeof(MapTable), nameof(MapTable.OnWrite)), postfix: new HarmonyMethod(typeof(LongshipUpgrades), nameof(MapWritten)));
                harmony.Patch(AccessTools.Method(typeof(MapTable), nameof(MapTable.OnRead)), postfix: new HarmonyMethod(typeof(LongshipUpgrades), nameof(MapRead)));
            }
            new Terminal.ConsoleCommand("longship_part", "Use a part of the nearest Longship: longship_part mast|lantern|tent|wisp|maptable|storage|hull|turrets|head|shields|sail|trophy [alt]", args =>
            {
                LongshipCustomizableParts parts = Nearest(); Player player = Player.m_localPlayer;
                Interactable part = parts ? parts.GetComponentsInChildren<Interactable>(true).FirstOrDefault(p => ((Component)p).name == (args.Args.Length > 1 ? args.Args[1] : "")) : null;
                Logger.LogInfo(part == null ? "No such Longship part nearby." : part.Interact(player, false, args.Args.Length > 2 && args.Args[2] == "alt") ? "Part used: " + args.Args[1] : "Part refused: " + args.Args[1]);
            });
            new Terminal.ConsoleCommand("longship_map", "Write your map on the map table of the nearest Longship", args =>
            {
                LongshipCustomizableParts parts = Nearest(); MapTable table = parts ? parts.GetComponentInChildren<MapTable>() : null;
                Logger.LogInfo(!table ? "No Longship map table nearby." : table.OnWrite(Player.m_localPlayer, null) ? "Ship map recorded." : "The map table refused.");
            });
        }

        private static LongshipCustomizableParts Nearest() => Player.m_localPlayer ? UnityEngine.Object.FindObjectsByType<LongshipCustomizableParts>(FindObjectsSortMode.None)
            .Where(p => Vector3.Distance(p.transform.position, Player.m_localPlayer.transform.position) < 30f)
            .OrderBy(p => Vector3.Distance(p.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault() : null;

        private static void AddParts(Ship __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.GetZDO().GetPrefab() == "VikingShip".GetStableHashCode() && !__instance.GetComponent<LongshipCustomizableParts>())
                __instance.gameObject.AddComponent<LongshipCustomizableParts>();
        }

        // The ship's map is the list of explored points (x, z floats) written on its map table, kept gzipped in this
        // store with a revision; writing adds the writer's points and position, reading gives the writer the ship's.
        private static void MapWritten(MapTable __instance, Humanoid user, bool __result)
        {
            ZNetView view = __instance.GetComponentInParent<ZNetView>(), writer = user ? user.GetComponent<ZNetView>() : null;
            if (!__result || !__instance.GetComponentInParent<LongshipCustomizableParts>() || !ShipMapsEnabled || !writer || !writer.IsValid()) return;
            ZDO zdo = view.GetZDO(); Vector3 p = user.transform.position;
            byte[] old = TryGetShipMapData(zdo.m_uid, out ShipMapDataEntry entry) ? Unzip(entry.Data) : new byte[0];
            byte[] points = old.Concat(writer.GetZDO().GetByteArray(ZDOVars.s_data) ?? new byte[0]).Concat(BitConverter.GetBytes(p.x)).Concat(BitConverter.GetBytes(p.z)).ToArray();
            int revision = Math.Max(zdo.GetInt(s_shipMapDataRevision), entry?.Revision ?? 0) + 1;
            SetShipMapData(zdo.m_uid, revision, Zip(points));
            zdo.Set(ZDOVars.s_data, new byte[0]); zdo.Set(LongshipCustomizableParts.s_mapDataCompressed, true); zdo.Set(s_shipMapDataRevision, revision);
        }

        private static void MapRead(MapTable __instance, Humanoid user, bool __result)
        {
            ZNetView view = __instance.GetComponentInParent<ZNetView>(), reader = user ? user.GetComponent<ZNetView>() : null;
            if (__result && __instance.GetComponentInParent<LongshipCustomizableParts>() && reader && reader.IsValid() && TryGetShipMapData(view.GetZDO().m_uid, out ShipMapDataEntry entry))
                reader.GetZDO().Set(ZDOVars.s_data, Unzip(entry.Data));
        }

        private static byte[] Zip(byte[] data)
        {
            using MemoryStream output = new MemoryStream();
            using (GZipStream zip = new GZipStream(output, CompressionMode.Compress)) zip.Write(data, 0, data.Length);
            return output.ToArray();
        }

        private static byte[] Unzip(byte[] data)
        {
            using MemoryStream output = new MemoryStream();
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) zip.CopyTo(output);
            return output.ToArray();
        }

        public static bool TryGetShipMapData(ZDOID id, out ShipMapDataEntry entry)
        {
            if (Maps.TryGetValue(id, out entry) && entry.Zdo != null && ZDOMan.instance?.GetZDO(id) == entry.Zdo) return true;
            entry = null; return false;
        }

        // One player hosts, so the server's store is this one: the request is answered at once from it.
        public static bool RequestShipMapDataFromServer(ZDO zdo, int revision) => TryGetShipMapData(zdo.m_uid, out ShipMapDataEntry entry) && entry.Revision >= revision;

        public static bool SetShipMapData(ZDOID id, int revision, byte[] data)
        {
            if (!ShipMapsEnabled || data == null || data.Length == 0 || revision <= 0 || TryGetShipMapData(id, out ShipMapDataEntry old) && old.Revision > revision) return false;
            Maps[id] = new ShipMapDataEntry { Data = (byte[])data.Clone(), Revision = revision, Zdo = ZDOMan.instance.GetZDO(id) };
            return true;
        }

        public static void TrackShipZdo(ZDO zdo, bool remove)
        {
            if (remove) Maps.Remove(zdo.m_uid);
            else if (Maps.TryGetValue(zdo.m_uid, out ShipMapDataEntry entry)) entry.Zdo = zdo;
        }

        public static void SubmitShipMapDataToServer(ZDO zdo, int revision, byte[] data)
        {
            if (SetShipMapData(zdo.m_uid, revision, data)) { zdo.Set(s_shipMapDataRevision, revision); zdo.Set(LongshipCustomizableParts.s_mapDataCompressed, true); }
        }
    }
}
