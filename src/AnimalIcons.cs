/*
 * Builds and caches packed-animal icons by drawing an animal image over the Cold status icon, then
 * assigns them to the packed item prefabs. Refresh composes each missing icon once per key. It
 * uses a live render for Hen and Chicken and a trophy icon otherwise. For returns the cached icon
 * when present and the raw trophy icon when not. Pixels copies a sprite's region into a color
 * array, and Compose blends two such arrays into a new 128-pixel sprite.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace PortableShips
{
    internal static class AnimalIcons
    {
        /// <summary>
        /// Keys are the trophy name, or the prefab name for Hen and Chicken, so animals sharing a
        /// trophy share one icon.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new();

        internal static Sprite For(AnimalType type)
        {
            string key = type.Prefab is "Hen" or "Chicken" ? type.Prefab : type.Trophy;
            if (Icons.TryGetValue(key, out Sprite s) && s) return s;
            GameObject prefabReference = PrefabManager.Instance.GetPrefab(type.Trophy);
            // Falls back to the boar trophy when the animal's trophy prefab is missing; with
            // neither, it returns null.
            if (!prefabReference) prefabReference = PrefabManager.Instance.GetPrefab("TrophyBoar");
            if (!prefabReference) return null;
            // Use the current source trophy item's shared icon rather than a distributed asset-bundle reference.
            return prefabReference.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
        }
        internal static void Refresh()
        {
            // Skipped when no graphics device exists or the object database is not loaded yet.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !ObjectDB.instance) return;
            StatusEffect cold = ObjectDB.instance.GetStatusEffect("Cold".GetStableHashCode());
            if (!cold || !cold.m_icon) { PortableShipsPlugin.Instance.LogInfo("Cold status icon is not ready for packed animals."); return; }
            foreach (AnimalType type in AnimalIdentification.Types)
            {
                string key = type.Prefab is "Hen" or "Chicken" ? type.Prefab : type.Trophy;
                if (!Icons.ContainsKey(key))
                {
                    try
                    {
                        Sprite animal = For(type);
                        if (type.Prefab == "Hen" || type.Prefab == "Chicken")
                        {
                            GameObject prefab = PrefabManager.Instance.GetPrefab(type.Prefab);
                            Sprite live = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                            {
                                Width = 128, Height = 128, Rotation = Quaternion.Euler(10, 135, 0), UseCache = true,
                                TargetPlugin = PortableShipsPlugin.Instance.Info.Metadata, ParticleSimulationTime = -1
                            });
                            // A render with zero width is discarded, and the trophy icon is kept.
                            if (live && live.rect.width > 0) animal = live;
                        }
                        Icons[key] = Compose(cold.m_icon, animal);
                    }
                    catch (System.Exception ex) { PortableShipsPlugin.Instance.Error($"Packed animal icon {type.Prefab}: {ex.Message}"); }
                }
                GameObject item = PrefabManager.Instance.GetPrefab(type.Item);
                // Runs on every call, even for cached keys. When composing failed, For supplies
                // the uncomposed trophy icon.
                if (item) item.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { For(type) };
            }
        }
        private static Color[] Pixels(Sprite sprite, int size)
        {
            RenderTexture old = RenderTexture.active; RenderTexture target = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
            Texture2D result = null;
            try
            {
                // Scale and offset select just the sprite's rectangle within its texture, which
                // may be an atlas.
                Rect r = sprite.textureRect; Vector2 scale = new(r.width / sprite.texture.width, r.height / sprite.texture.height), offset = new(r.x / sprite.texture.width, r.y / sprite.texture.height);
                Graphics.Blit(sprite.texture, target, scale, offset); RenderTexture.active = target;
                result = new(size, size, TextureFormat.RGBA32, false); result.ReadPixels(new(0, 0, size, size), 0, 0); result.Apply();
                return result.GetPixels();
            }
            finally { RenderTexture.active = old; RenderTexture.ReleaseTemporary(target); if (result) UnityEngine.Object.Destroy(result); }
        }
        private static Sprite Compose(Sprite background, Sprite foreground)
        {
            Color[] bg = Pixels(background, 128), fg = Pixels(foreground, 96);
            // The background is faded to 90 percent of its alpha before blending.
            for (int i = 0; i < bg.Length; i++) bg[i].a *= .9f;
            for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++)
                {
                    // The 96-pixel foreground is centered with a 16-pixel margin, since (128-96)/2
                    // = 16.
                    int index = (y + 16) * 128 + x + 16; Color top = fg[y * 96 + x], under = bg[index];
                    // This is over blending. Top alpha .5 over under alpha .9 gives result alpha
                    // .5+.9*.5 = .95, and each color is weighted by alpha and then divided by it.
                    float outA = top.a + under.a * (1 - top.a);
                    bg[index] = outA <= 0 ? Color.clear : new(
                        (top.r * top.a + under.r * under.a * (1 - top.a)) / outA,
                        (top.g * top.a + under.g * under.a * (1 - top.a)) / outA,
                        (top.b * top.a + under.b * under.a * (1 - top.a)) / outA, outA);
                }
            Texture2D texture = new(128, 128, TextureFormat.RGBA32, false) { name = "PortableShips.FrozenAnimalIcon", filterMode = FilterMode.Bilinear };
            // Apply with makeNoLongerReadable set to true frees the CPU copy once the texture is
            // uploaded.
            texture.SetPixels(bg); texture.Apply(false, true);
            return Sprite.Create(texture, new(0, 0, 128, 128), new(.5f, .5f));
        }
    }
}
