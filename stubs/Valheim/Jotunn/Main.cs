// Stand-in for the Jotunn library's plug-in (GUID com.jotunn.jotunn, 2.30.2, so plug-ins that depend on it load) and
// its hook into the stand-in world: at each world start it raises OnVanillaPrefabsAvailable, puts every prefab and
// item added through it into the new ZNetScene and ObjectDB, then raises OnItemsRegistered.
using BepInEx;
using Jotunn.Managers;
namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.2")]
    public class Main : BaseUnityPlugin
    {
        public static void WorldStarted()
        {
            PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
            foreach (var prefab in PrefabManager.Instance.Prefabs.Values) StandInWorld.Register(prefab.Prefab);
            foreach (var item in ItemManager.Instance.Items.Values) StandInWorld.Register(item.ItemPrefab);
            ItemManager.Instance.RaiseItemsRegistered();
        }
    }
}
namespace Jotunn.Utils
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersion) { EnforceModOnClients = enforceModOnClients; EnforceVersion = enforceVersion; }
    }
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
}
