// Stand-in for Jotunn.Entities: CustomPrefab wraps a GameObject added through Jotunn; CustomItem clones a vanilla
// item prefab (by name) into Jotunn's kept prefab root under a new name and exposes its ItemDrop.
using Jotunn.Managers;
using UnityEngine;
namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        public CustomPrefab(GameObject prefab) { Prefab = prefab; }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
        }
    }
}
namespace Jotunn.Configs
{
    // The namespace that src/ imports; no member of it is called.
    internal static class Unused { }
}
namespace Jotunn.Extensions
{
    // The namespace that src/ imports; no extension method of it is called.
    internal static class Unused { }
}
