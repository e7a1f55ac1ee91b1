// The host: plays the game's and the loader's part for the plug-in. Start starts the stand-in world, loads the named
// stand-in plug-ins and PortableShips as BepInEx's chainloader does, raises Jotunn's prefab and item events, spawns the
// local player with a camera at its eyes; Execute runs one typed command (the player's input and the game console).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PortableShips.Example
{
    /// <summary>
    /// Keeps two pieces of static state: ConfigFolder, which Start sets, and keyNames, which the
    /// first ZDO key lookup fills. Execute's commands read Player, which is Player.m_localPlayer,
    /// so they expect Start to have spawned the local player first.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Start spawns the local player here. The goto and look commands move the player and its
        /// view away from this point later.
        /// </summary>
        public static readonly Vector3 SpawnPoint = new Vector3(0f, 32f, -10f);
        public static string ConfigFolder { get; private set; }
        public static Player Player => Player.m_localPlayer;
        /// <summary>
        /// Printed when Run does not know the verb, and again after a "Bad arguments" message.
        /// </summary>
        private const string Usage = "Commands: spawn PREFAB X Y Z [YAW] | tame | give ITEM N | goto X Y Z | look X Y Z | pos | key K | use | hotbar N | text WORDS | buy NAME | enter | destroy | console LINE | wait SECONDS | hover | inventory | zdo | wind | quit";
        /// <summary>
        /// Numbers are parsed and printed in the invariant culture, so "1.5" means the same
        /// whatever the machine's locale is. F, V, Fmt and the integer parses all use it.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Each start makes a new, uniquely named temporary folder and points Paths.ConfigPath at
        /// it before any plug-in loads. Config entries the plug-ins bind therefore go there and do
        /// not carry over from other runs.
        /// </summary>
        public static void Start(params string[] plugins)
        {
            ConfigFolder = Directory.CreateTempSubdirectory("portableships-host-").FullName;
            Paths.ConfigPath = ConfigFolder;
            // Plug-ins load at launch, before any world, as the loader does; a plug-in loaded by an earlier start of this
            // process stays loaded. The world start raises Jotunn's prefab and item events for every loaded plug-in.
            foreach (string name in plugins ?? Array.Empty<string>())
            {
                // An unknown name is reported and skipped, and the remaining names still load. The
                // list of known names in the message is fixed text.
                Type type = FindPlugin(name);
                if (type == null) Out("Unknown plug-in: " + name + " (known: LongshipUpgrades, OdinHorse, Monstrum, ExampleAddon)");
                else Chainloader.Load(type);
            }
            // PortableShips always loads, and it loads after the named plug-ins. The world starts
            // only once every plug-in has loaded.
            Chainloader.Load(typeof(PortableShipsPlugin));
            StandInWorld.Start(ConfigFolder);
            StandInWorld.SpawnPlayer(SpawnPoint);
            // Lets a tenth of a second of frames pass before the first typed command runs.
            Engine.Run(0.1f);
        }

        /// <summary>
        /// Searches this assembly and, if it can be loaded, an assembly named Mods; a failed load
        /// only narrows the search. Returns the first concrete BaseUnityPlugin with a BepInPlugin
        /// attribute whose class name, plug-in name or GUID ending matches, ignoring case, or null
        /// if none matches. For example, "exampleaddon" matches both the class ExampleAddon and the
        /// GUID "portable.ships.exampleaddon".
        /// </summary>
        private static Type FindPlugin(string name)
        {
            var assemblies = new List<Assembly> { typeof(Host).Assembly };
            try { assemblies.Add(Assembly.Load(new AssemblyName("Mods"))); } catch (Exception) { }
            return assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin m
                && (t.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || m.GUID.EndsWith("." + name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Returns false only for quit or exit, which ends Program's read loop. An empty line
        /// returns true without running a frame.
        /// </summary>
        public static bool Execute(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return true;
            int space = line.IndexOf(' ');
            // The verb is lowercased. The rest stays as typed apart from trimming, for text, buy
            // and console, which need its spaces. For example, "give Wood 5" gives verb "give",
            // rest "Wood 5" and a = ["Wood", "5"].
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant(), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] a = rest.Length == 0 ? Array.Empty<string>() : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (verb == "quit" || verb == "exit") return false;
            // A missing argument shows up as an IndexOutOfRangeException from a[i], and a
            // malformed number as a FormatException; both print the usage. Any other exception
            // prints in full, and the host keeps reading commands.
            try { if (!Run(verb, rest, a)) Out(Usage); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException) { Out("Bad arguments: " + line + " (" + e.Message + ")"); Out(Usage); }
            catch (Exception e) { Out("Command failed: " + e); }
            // One frame runs after every non-empty command, including unknown and failed ones.
            Engine.RunFrame();
            return true;
        }

        /// <summary>
        /// Returns false only for an unknown verb. Every known verb returns true, even when it
        /// reports that it could not act.
        /// </summary>
        private static bool Run(string verb, string rest, string[] a)
        {
            Player p = Player;
            switch (verb)
            {
                case "spawn":
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(a[0]);
                    if (!prefab) { Out("No prefab " + a[0]); return true; }
                    // The optional fifth argument is the yaw in degrees, and V(a, 1) reads the
                    // position from a[1] to a[3]. For example, "spawn PREFAB 0 30 0 90" spawns at
                    // (0, 30, 0) facing 90 degrees.
                    GameObject go = UnityEngine.Object.Instantiate(prefab, V(a, 1), Quaternion.Euler(0f, a.Length > 4 ? F(a[4]) : 0f, 0f));
                    Out($"Spawned {go.name} at {Fmt(go.transform.position)}");
                    return true;
                }
                case "tame":
                {
                    // Counts tamed animals across the whole scene before and after taming, so the
                    // difference is the number newly tamed within 30 m.
                    int before = Tamed();
                    Tameable.TameAllInArea(p.transform.position, 30f);
                    Out($"Tamed {Tamed() - before} animal(s)");
                    return true;
                }
                case "give":
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(a[0]);
                    if (!prefab) { Out("No item " + a[0]); return true; }
                    // The count defaults to 1 when it is omitted.
                    int n = a.Length > 1 ? int.Parse(a[1], Inv) : 1;
                    p.GetInventory().AddItem(prefab, n);
                    Out($"Gave {a[0]} x{n}");
                    return true;
                }
                case "goto": p.transform.position = V(a, 0); p.SetLookDir(p.GetLookDir()); Out("Player at " + Fmt(p.transform.position)); return true;
                case "look":
                {
                    // The direction is measured from the eye point, so the view centres on the
                    // given point. The later hover and AimedAny rays start from that view.
                    p.SetLookDir(V(a, 0) - p.GetEyePoint());
                    return true;
                }
                case "pos": Out("Position: " + Fmt(p.transform.position)); return true;
                // The key name is parsed ignoring case, and an unknown name throws
                // ArgumentException, which is reported as bad arguments. This command runs one
                // frame here and another in Execute.
                case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), a[0], true)); Engine.RunFrame(); return true;
                case "use":
                {
                    // Refreshes the hover first so that GetHoverObject reflects the current aim.
                    p.UpdateHover();
                    GameObject target = p.GetHoverObject();
                    if (!target) { Out("Nothing to use"); return true; }
                    // Presses E and runs a frame so the interaction takes effect. If the target
                    // belongs to a container, its inventory is then listed.
                    Input.Press(KeyCode.E);
                    Engine.RunFrame();
                    Container c = target ? target.GetComponentInParent<Container>() : null;
                    if (c && c.GetInventory() != null) Out("Container: " + List(c.GetInventory()));
                    return true;
                }
                case "hotbar":
                {
                    // The slot number is typed 1-based: "hotbar 1" checks grid cell (0, 0) and
                    // passes 1 to UseHotbarItem.
                    int slot = int.Parse(a[0], Inv);
                    if (p.GetInventory().GetItemAt(slot - 1, 0) == null) { Out("Hotbar slot " + slot + " is empty"); return true; }
                    Out($"Hotbar {slot}: {Name(p.GetInventory().GetItemAt(slot - 1, 0))}");
                    p.UseHotbarItem(slot);
                    return true;
                }
                case "text":
                    // Submits the rest of the line with its spaces intact.
                    if (!TextInput.instance.Submit(rest)) Out("No text dialog is open");
                    return true;
                case "buy":
                {
                    StoreGui store = StoreGui.instance;
                    // If no store is open, first uses whatever is hovered (for example a trader),
                    // then checks again.
                    if (!store.IsVisible()) Run("use", "", Array.Empty<string>());
                    if (!store.IsVisible()) { Out("No store is open"); return true; }
                    if (!store.SelectItem(rest)) { Out("The store does not offer " + rest); return true; }
                    store.BuySelectedItem();
                    return true;
                }
                case "enter":
                {
                    // Uses AimedAny rather than the hover, so a portal beyond hover range can
                    // still be entered.
                    TeleportWorld portal = AimedAny()?.GetComponentInParent<TeleportWorld>();
                    if (!portal) { Out("Not aiming at a portal"); return true; }
                    portal.Teleport(p);
                    return true;
                }
                case "destroy":
                {
                    WearNTear wnt = AimedAny()?.GetComponentInParent<WearNTear>();
                    if (!wnt) { Out("Not aiming at a piece"); return true; }
                    Out("Destroying " + wnt.name);
                    wnt.Destroy();
                    return true;
                }
                // Echoes the line, then runs it as the game console would. Plug-in console
                // commands such as exampleaddon_crest are reached this way.
                case "console": Out("> " + rest); Terminal.TryRunCommand(rest); return true;
                // Runs frames for the given number of seconds.
                case "wait": Engine.Run(F(a[0])); return true;
                case "hover":
                {
                    p.UpdateHover();
                    Hoverable h = p.GetHoverable();
                    // The hover text is localized, and its line breaks become " | " so it prints
                    // on one line.
                    Out("Hover: " + (h == null ? "(nothing)" : p.GetHoverObject().name + ": " + Localization.instance.Localize(h.GetHoverText()).Replace("\n", " | ")));
                    return true;
                }
                case "inventory":
                    Out("Inventory: " + List(p.GetInventory()));
                    // Items with custom data are listed with their grid position and key=value
                    // pairs. Data written when packing a ship shows up here.
                    foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                        if (item.m_customData != null && item.m_customData.Count > 0)
                            Out($"  {Name(item)} [{item.m_gridPos.x},{item.m_gridPos.y}] data: " + string.Join("; ", item.m_customData.Select(kv => kv.Key + "=" + kv.Value)));
                    return true;
                case "zdo":
                {
                    ZNetView view = AimedAny()?.GetComponentInParent<ZNetView>();
                    ZDO zdo = view ? view.GetZDO() : null;
                    if (zdo == null) { Out("Not aiming at a networked object"); return true; }
                    // Shows the prefab's name when ZNetScene knows the hash; otherwise KeyName
                    // shows a matching string or "#hash".
                    Out($"ZDO of {view.name} {zdo.m_uid}: prefab {(ZNetScene.instance.GetPrefab(zdo.GetPrefab()) is GameObject pf && pf ? pf.name : KeyName(zdo.GetPrefab()))} at {Fmt(zdo.GetPosition())} owner {zdo.GetOwner()}");
                    ZDOExtraData.GetData(zdo.m_uid, out var floats, out var vecs, out var quats, out var ints, out var longs, out var strings, out var bytes, out var links);
                    // Each value becomes a (key, type, text) entry. Quaternions print as Euler
                    // angles and byte arrays print as their length only.
                    var lines = floats.Select(kv => (kv.Key, "float", kv.Value.ToString("0.###", Inv))).Concat(ints.Select(kv => (kv.Key, "int", kv.Value.ToString(Inv))))
                        .Concat(longs.Select(kv => (kv.Key, "long", kv.Value.ToString(Inv)))).Concat(strings.Select(kv => (kv.Key, "string", "\"" + kv.Value + "\"")))
                        .Concat(vecs.Select(kv => (kv.Key, "vec3", Fmt(kv.Value)))).Concat(quats.Select(kv => (kv.Key, "quat", Fmt(kv.Value.eulerAngles))))
                        .Concat(bytes.Select(kv => (kv.Key, "bytes", (kv.Value?.Length ?? 0) + " bytes")));
                    // Sorting the formatted lines ordinally orders them by key name, so repeated
                    // dumps line up.
                    foreach (string entry in lines.Select(l => $"  {KeyName(l.Item1)} ({l.Item2}) = {l.Item3}").OrderBy(l => l, StringComparer.Ordinal)) Out(entry);
                    foreach (var link in links) Out($"  connection {link.Key} -> {link.Value}");
                    return true;
                }
                case "wind":
                {
                    EnvMan env = EnvMan.instance;
                    Vector3 dir = env.GetWindDir();
                    // Atan2(x, z) measures the angle from +z toward +x, and adding 360 then taking
                    // the remainder maps -180..180 to 0..360. For example, dir (-1, 0, 0) gives
                    // -90, which prints as 270.0.
                    float angle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                    Out($"Wind: direction {Fmt(dir)} angle {(angle + 360f) % 360f:F1} intensity {env.GetWindIntensity():F2}");
                    return true;
                }
                default: return false;
            }
        }

        // What the camera ray hits first beyond the player (any distance, any layer): for far objects the hover misses.
        private static GameObject AimedAny()
        {
            Camera cam = Camera.main;
            Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f));
            // Reaches up to 100 m and ignores triggers. Hits on the local player's own colliders
            // are skipped, and the hit collider's own GameObject is returned, which is why callers
            // search upward with GetComponentInParent.
            foreach (RaycastHit hit in Physics.RaycastAll(ray, 100f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (hit.collider.GetComponentInParent<Player>() != Player) return hit.collider.gameObject;
            return null;
        }

        /// <summary>
        /// Counts every tamed Tameable that FindObjectsByType returns, not only those near the
        /// player.
        /// </summary>
        private static int Tamed() => UnityEngine.Object.FindObjectsByType<Tameable>(FindObjectsSortMode.None).Count(t => t.IsTamed());

        // ZDO keys are stored hashed; names come from every string literal and constant of the loaded plug-ins and game.
        private static Dictionary<int, string> keyNames;
        /// <summary>
        /// The name table is built once, on the first lookup, from the assemblies loaded at that
        /// moment. A hash with no known string prints as "#" followed by the number.
        /// </summary>
        private static string KeyName(int hash)
        {
            if (keyNames == null)
            {
                keyNames = new Dictionary<int, string>();
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies().Where(x => !x.IsDynamic && (x == typeof(Host).Assembly || x == typeof(PortableShipsPlugin).Assembly || x == typeof(ZDO).Assembly || x.GetName().Name == "Mods")))
                    foreach (Type t in asm.GetTypes())
                    {
                        // Only static string fields are read: constants through
                        // GetRawConstantValue, readonly fields through GetValue. Open generic
                        // types are skipped because their static fields cannot be read, and any
                        // exception, such as a failing type initializer, is swallowed.
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (f.FieldType == typeof(string) && (f.IsLiteral || f.IsInitOnly) && !f.FieldType.ContainsGenericParameters && !t.ContainsGenericParameters)
                                try { AddName(f.IsLiteral ? (string)f.GetRawConstantValue() : (string)f.GetValue(null)); } catch (Exception) { }
                        foreach (MethodBase m in t.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Cast<MethodBase>().Concat(t.GetConstructors(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)))
                        {
                            // Methods without a body give null and are skipped, as are bodies that
                            // throw when read.
                            byte[] il = null; try { il = m.GetMethodBody()?.GetILAsByteArray(); } catch (Exception) { }
                            // The bound i + 4 < il.Length keeps il[i + 4] and the four bytes read
                            // from i + 1 inside the array. When the byte pattern matches, those
                            // four bytes are resolved as a string; a false match throws and is
                            // ignored.
                            for (int i = 0; il != null && i + 4 < il.Length; i++)
                                if (il[i] == 0x72 && il[i + 4] == 0x70) try { AddName(m.Module.ResolveString(BitConverter.ToInt32(il, i + 1))); } catch (Exception) { }
                        }
                    }
            }
            return keyNames.TryGetValue(hash, out string name) ? name : "#" + hash.ToString(Inv);
        }
        /// <summary>
        /// Keys by GetStableHashCode, the hash LongshipCustomizableParts uses for its ZDO keys.
        /// Empty strings and strings of 80 or more characters are skipped, and the first string
        /// found for a hash keeps it.
        /// </summary>
        private static void AddName(string s) { if (!string.IsNullOrEmpty(s) && s.Length < 80) keyNames.TryAdd(s.GetStableHashCode(), s); }

        private static string List(Inventory inv)
        {
            var items = inv.GetAllItems();
            // Prints "(empty)", or each item as its name, an "x" and its stack size, for example
            // "Wood x5".
            return items.Count == 0 ? "(empty)" : string.Join(", ", items.Select(i => $"{Name(i)} x{i.m_stack}"));
        }
        private static string Name(ItemDrop.ItemData item)
        {
            // Uses the drop prefab's name, or the raw shared name when there is no drop prefab.
            // The localized name is added in quotes only when it is non-empty, differs from that,
            // and the raw name does not start with "$".
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
            string shown = Localization.instance.Localize(item.m_shared.m_name);
            return shown == prefab || string.IsNullOrEmpty(shown) || item.m_shared.m_name.StartsWith("$") ? prefab : $"{prefab} \"{shown}\"";
        }
        private static void Out(string s) => System.Console.WriteLine(s);
        private static float F(string s) => float.Parse(s, Inv);
        private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
        /// <summary>
        /// Prints each component with two decimals, separated by spaces, for example "0.00 32.00
        /// -10.00".
        /// </summary>
        private static string Fmt(Vector3 v) => string.Format(Inv, "{0:F2} {1:F2} {2:F2}", v.x, v.y, v.z);
    }
}
