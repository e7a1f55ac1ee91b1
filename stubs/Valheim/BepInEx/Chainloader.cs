// Stand-in for BepInEx's Chainloader: the loader's table of loaded plug-ins (PluginInfos) and the host's way to load
// one as the loader does: read its BepInPlugin attribute, load its hard dependencies first (from the plug-in classes
// of the assemblies in the process, as the loader finds them in its plug-ins folder), fill PluginInfos and add the
// plug-in component to the manager object (kept across scene loads) so its Awake runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static BaseUnityPlugin Load(Type pluginType, GameObject manager = null)
        {
            BepInPlugin meta = pluginType.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException(pluginType + " has no BepInPlugin attribute");
            if (PluginInfos.TryGetValue(meta.GUID, out PluginInfo loaded)) return loaded.Instance;
            foreach (BepInDependency dep in pluginType.GetCustomAttributes<BepInDependency>())
            {
                if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) == 0) continue;
                if (!PluginInfos.ContainsKey(dep.DependencyGUID) && Find(dep.DependencyGUID) is Type found) Load(found, manager);
                if (!PluginInfos.TryGetValue(dep.DependencyGUID, out PluginInfo have) || have.Metadata.Version < dep.MinimumVersion)
                {
                    log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {dep.DependencyGUID} (v{dep.MinimumVersion} or newer)");
                    return null;
                }
            }
            if (!manager)
            {
                if (!ManagerObject) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
                manager = ManagerObject;
            }
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            try { info.Instance = (BaseUnityPlugin)manager.AddComponent(pluginType); }
            catch (Exception e) { PluginInfos.Remove(meta.GUID); log.LogError($"Error loading [{meta.Name}]: {e}"); return null; }
            return info.Instance;
        }

        public static PluginInfo InfoFor(BaseUnityPlugin plugin)
        {
            BepInPlugin meta = plugin.GetType().GetCustomAttribute<BepInPlugin>();
            if (!PluginInfos.TryGetValue(meta.GUID, out PluginInfo info)) info = new PluginInfo { Metadata = meta };
            info.Instance ??= plugin;
            return info;
        }

        private static Type Find(string guid) => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
            .FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>()?.GUID == guid);
    }
}
