// Stand-in for Jotunn.Managers: PrefabManager keeps the prefabs added through it under its own inactive root that
// survives scene loads, finds prefabs by name (its own first, then the running game's ZNetScene and ObjectDB) and
// clones them; ItemManager keeps the custom items; RenderManager "renders" a prefab into a blank transparent sprite
// of the requested size (nothing is drawn here).
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;
namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal readonly Dictionary<string, CustomPrefab> Prefabs = new();
        private GameObject root;
        internal Transform Root
        {
            get
            {
                if (!root) { root = new GameObject("Jotunn_Prefabs"); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root); }
                return root.transform;
            }
        }
        internal void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            if (Prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab) return custom.Prefab;
            if (ItemManager.Instance.Items.TryGetValue(name, out CustomItem item) && item.ItemPrefab) return item.ItemPrefab;
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!found && ObjectDB.instance) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) { Logger.LogWarning("Could not find prefab " + baseName + " to clone as " + name); return null; }
            GameObject clone = UnityEngine.Object.Instantiate(source, Root, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab));
        public void AddPrefab(CustomPrefab prefab)
        {
            if (!prefab?.Prefab) return;
            if (Prefabs.ContainsKey(prefab.Prefab.name)) { Logger.LogWarning("Prefab " + prefab.Prefab.name + " already added"); return; }
            if (prefab.Prefab.transform.parent != Root) prefab.Prefab.transform.SetParent(Root, false);
            Prefabs[prefab.Prefab.name] = prefab;
            StandInWorld.Register(prefab.Prefab);
        }
        internal static readonly BepInEx.Logging.ManualLogSource Logger = new("Jotunn");
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        internal readonly Dictionary<string, CustomItem> Items = new();
        internal void RaiseItemsRegistered() => OnItemsRegistered?.Invoke();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || !customItem.ItemDrop) { PrefabManager.Logger.LogError("Custom item has no prefab with an ItemDrop"); return false; }
            string name = customItem.ItemPrefab.name;
            if (Items.ContainsKey(name)) { PrefabManager.Logger.LogWarning("Custom item " + name + " already added"); return false; }
            Items[name] = customItem;
            StandInWorld.Register(customItem.ItemPrefab);
            return true;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        private readonly Dictionary<(string, int, int, Quaternion), Sprite> cache = new();

        public Sprite Render(RenderRequest renderRequest)
        {
            if (!renderRequest.Target || renderRequest.Width <= 0 || renderRequest.Height <= 0) return null;
            // Rotation only enters the cache key here because nothing is drawn, whereas Jotunn
            // renders the prefab turned by it; TargetPlugin and ParticleSimulationTime are never
            // read.
            var key = (renderRequest.Target.name, renderRequest.Width, renderRequest.Height, renderRequest.Rotation);
            if (renderRequest.UseCache && cache.TryGetValue(key, out Sprite cached) && cached) return cached;
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height, TextureFormat.RGBA32, false) { name = renderRequest.Target.name + "_render" };
            var pixels = new Color[renderRequest.Width * renderRequest.Height];
            Array.Fill(pixels, Color.clear);
            texture.SetPixels(pixels); texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
            if (renderRequest.UseCache) cache[key] = sprite;
            return sprite;
        }

        public class RenderRequest
        {
            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public bool UseCache { get; set; }
            public BepInPlugin TargetPlugin { get; set; }
            public float ParticleSimulationTime { get; set; }
            public RenderRequest(GameObject target) { Target = target; }
        }
    }
}
