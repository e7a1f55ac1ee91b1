// Stand-in for Unity's Graphics and Sprite: Blit really copies (and scales) pixels into a RenderTexture by sampling
// the source texture; a Sprite is a rectangle of a texture.
using System;

namespace UnityEngine
{
    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, new Vector2(1, 1), Vector2.zero);
        // Each destination pixel samples the source at (its uv * scale + offset); the destination is overwritten.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Copy(source, dest, scale, offset, Color.white);
        static void Copy(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset, Color tint)
        {
            if (!source) throw new ArgumentNullException(nameof(source));
            if (!dest) return; // null destination is the screen: nothing is drawn
            var result = new Color[dest.width * dest.height];
            for (int y = 0; y < dest.height; y++) for (int x = 0; x < dest.width; x++)
                    result[y * dest.width + x] = source.Sample((x + .5f) / dest.width * scale.x + offset.x, (y + .5f) / dest.height * scale.y + offset.y) * tint;
            dest.pixels = result;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height) throw new ArgumentException($"Sprite rect {rect} lies outside texture '{texture.name}' ({texture.width}x{texture.height}).");
            return new Sprite { texture = texture, rect = rect, name = texture.name };
        }
    }
}
