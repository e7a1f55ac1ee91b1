// Stand-in for TextMeshPro (TMP_FontAsset, TMP_Text, TextMeshPro, TMP_TextInfo, TMP_MeshInfo and the option enums).
// Nothing is drawn: ForceMeshUpdate lays the text out as one quad a visible character into textInfo.meshInfo[0] and a
// Mesh (4 vertices and 6 indices a quad, UV0 = the character's cell in a 16 x 16 atlas with w = the glyph scale).
// Metrics are those of a monospaced font, in em = fontSize / 10 world units: advance 0.6 em (+ characterSpacing / 100
// em), glyph box 0.5 em wide from 0.2 em below to 0.7 em above the baseline, lines 1.2 em apart. Lines break at "\n"
// and, when wrapping, at spaces before the rect width; alignment places the lines in the rectTransform's rect
// (sizeDelta, centred on the object). Rich-text tags are left out of the layout when richText is on. TextMeshPro
// brings a MeshFilter (which gets the mesh) and a MeshRenderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032
    }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public partial class TMP_FontAsset : UnityEngine.Object
    {
        public Material material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Font Material" };
        public TMP_FontAsset()
        {
            material.SetColor("_FaceColor", Color.white); material.SetColor("_OutlineColor", Color.black);
            material.SetFloat("_OutlineWidth", 0f); material.SetFloat("_CullMode", 2f);
        }
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Material material;
    }

    public partial class TMP_TextInfo
    {
        public int lineCount;
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class TMP_Text : MonoBehaviour
    {
        const float Advance = .6f, GlyphWidth = .5f, Below = .2f, Above = .7f, LineHeight = 1.2f;
        Mesh m_mesh;
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode is TextWrappingModes.Normal or TextWrappingModes.PreserveWhitespace; }
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool enableAutoSizing { get; set; }
        public float characterSpacing { get; set; }
        public bool richText { get; set; } = true;
        public TMP_TextInfo textInfo { get; private set; } = new TMP_TextInfo();
        public RectTransform rectTransform => (RectTransform)transform;

        // Inactive or disabled text is not laid out unless ignoreActiveState is set, as in TextMeshPro.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !isActiveAndEnabled) return;
            string source = richText ? Regex.Replace(text ?? "", "<[^<>]*>", "") : text ?? "";
            float em = fontSize / 10f, advance = (Advance + characterSpacing / 100f) * em;
            Vector2 size = rectTransform.sizeDelta;
            bool wrap = enableWordWrapping && size.x > 0;
            float Width(string line) { int n = line.TrimEnd().Length; return n == 0 ? 0 : (n - 1) * advance + Advance * em; }
            var lines = new List<string>();
            foreach (string paragraph in source.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string joined = line.Length == 0 ? word : line + " " + word;
                    if (wrap && line.Length > 0 && Width(joined) > size.x) { lines.Add(line); line = word; }
                    else line = joined;
                }
                lines.Add(line);
            }
            var vertices = new List<Vector3>(); var uvs = new List<Vector4>(); var triangles = new List<int>();
            int horizontal = (int)alignment & 0xFF, vertical = (int)alignment & 0xFF00;
            float block = lines.Count * LineHeight * em;
            float top = vertical == 256 ? size.y / 2 : vertical == 1024 ? -size.y / 2 + block : block / 2;
            for (int l = 0; l < lines.Count && font; l++)
            {
                string line = lines[l]; float width = Width(line);
                float x = horizontal == 2 ? -width / 2 : horizontal == 4 ? size.x / 2 - width : -size.x / 2;
                float baseline = top - (l * LineHeight + Above + (LineHeight - Above - Below) / 2) * em;
                foreach (char c in line)
                {
                    if (!char.IsWhiteSpace(c))
                    {
                        int start = vertices.Count; float left = x + (Advance - GlyphWidth) / 2 * em, right = left + GlyphWidth * em;
                        vertices.AddRange(new[] { new Vector3(left, baseline - Below * em), new Vector3(left, baseline + Above * em), new Vector3(right, baseline + Above * em), new Vector3(right, baseline - Below * em) });
                        float u = c % 16 / 16f, v = c / 16 % 16 / 16f, d = 1 / 16f;
                        uvs.AddRange(new[] { new Vector4(u, v, 0, em), new Vector4(u, v + d, 0, em), new Vector4(u + d, v + d, 0, em), new Vector4(u + d, v, 0, em) });
                        triangles.AddRange(new[] { start, start + 1, start + 2, start + 2, start + 3, start });
                    }
                    x += advance;
                }
            }
            if (!m_mesh) m_mesh = new Mesh { name = "TextMeshPro mesh" };
            m_mesh.Clear(); m_mesh.SetVertices(vertices); m_mesh.SetUVs(0, uvs);
            m_mesh.colors32 = Enumerable.Repeat((Color32)color, vertices.Count).ToArray(); m_mesh.SetTriangles(triangles, 0);
            if (GetComponent<MeshFilter>() is MeshFilter filter) filter.sharedMesh = m_mesh;
            var info = new TMP_MeshInfo { mesh = m_mesh, vertexCount = vertices.Count, vertices = vertices.ToArray(), material = font ? font.material : null };
            textInfo = new TMP_TextInfo { lineCount = font ? lines.Count : 0, meshInfo = new[] { info } };
        }
    }

    [RequireComponent(typeof(MeshRenderer)), RequireComponent(typeof(MeshFilter))]
    public partial class TextMeshPro : TMP_Text { }
}
