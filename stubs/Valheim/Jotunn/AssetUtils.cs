// Stand-in for Jotunn.Utils.AssetUtils: DuplicateTexture copies the pixels of a region of a texture into a new
// readable Texture2D.
using UnityEngine;
namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        public static Texture2D DuplicateTexture(Texture2D texture, Rect rect)
        {
            int x0 = (int)rect.x, y0 = (int)rect.y, w = (int)rect.width, h = (int)rect.height;
            Color[] source = texture.GetPixels(), copy = new Color[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) copy[y * w + x] = source[(y + y0) * texture.width + x + x0];
            var result = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = texture.name };
            result.SetPixels(copy); result.Apply();
            return result;
        }
    }
}
