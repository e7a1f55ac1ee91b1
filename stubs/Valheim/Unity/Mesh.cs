// Stand-in for Unity's Mesh: keeps vertices, normals, UV channel 0 (as Vector4, so z/w survive), colours, sub-mesh
// triangle lists and bounds. Stored arrays are never changed in place (every change replaces them), so a field-wise
// clone made by Object.Instantiate shares nothing that can change under it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector4[] m_uv = new Vector4[0];
        Color[] m_colors = new Color[0];
        int[][] m_submeshes = { new int[0] };
        Bounds m_bounds;
        /// <summary>
        /// Fixed at true; in Unity it depends on the mesh's Read/Write import setting.
        /// </summary>
        public bool isReadable { get; } = true;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; }
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => m_uv.Select(u => new Vector2(u.x, u.y)).ToArray(); set => m_uv = value.Select(u => new Vector4(u.x, u.y, 0, 0)).ToArray(); }
        public Color32[] colors32 { get => m_colors.Select(c => (Color32)c).ToArray(); set => m_colors = value.Select(c => (Color)c).ToArray(); }
        public int[] triangles { get => m_submeshes.SelectMany(s => s).ToArray(); set { subMeshCount = 1; SetTriangles(value, 0); } }
        public int subMeshCount
        {
            get => m_submeshes.Length;
            set { var s = new int[Math.Max(value, 0)][]; for (int i = 0; i < s.Length; i++) s[i] = i < m_submeshes.Length ? m_submeshes[i] : new int[0]; m_submeshes = s; }
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { Channel(channel); uv = uvs.ToArray(); }
        public void SetUVs(int channel, List<Vector4> uvs) { Channel(channel); m_uv = uvs.ToArray(); }
        public void GetUVs(int channel, List<Vector4> uvs) { Channel(channel); uvs.Clear(); uvs.AddRange(m_uv); }
        /// <summary>
        /// Unity accepts UV channels 0 to 7; this stub throws NotSupportedException for any channel
        /// other than 0.
        /// </summary>
        static void Channel(int channel) { if (channel != 0) throw new NotSupportedException("The stand-in Mesh keeps UV channel 0 only."); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_submeshes.Length) throw new ArgumentException($"Mesh '{name}': sub-mesh {submesh} out of range ({m_submeshes.Length}).");
            if (triangles.Length % 3 != 0 || triangles.Any(i => i < 0 || i >= m_vertices.Length)) throw new ArgumentException($"Mesh '{name}': triangle indices must come in threes and refer to the {m_vertices.Length} vertices.");
            var s = (int[][])m_submeshes.Clone(); s[submesh] = (int[])triangles.Clone(); m_submeshes = s; RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero); foreach (var v in m_vertices) b.Encapsulate(v); m_bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var t in m_submeshes) for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_vertices[t[i]], face = Vector3.Cross(m_vertices[t[i + 1]] - a, m_vertices[t[i + 2]] - a);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
        public void Clear() { m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector4[0]; m_colors = new Color[0]; m_submeshes = new[] { new int[0] }; m_bounds = default; }

        // A box mesh of the given size centred on the origin, 4 vertices a face (used by primitives and placeholder art).
        internal static Mesh Box(Vector3 size, string name = "Box")
        {
            Vector3 h = size * .5f; var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var n in axes)
            {
                Vector3 u = Mathf.Abs(n.y) > .5f ? Vector3.right : Vector3.up, w = Vector3.Cross(n, u);
                int s = v.Count;
                foreach (var (a, b) in new[] { (-1f, -1f), (-1f, 1f), (1f, 1f), (1f, -1f) })
                { v.Add(Vector3.Scale(n + u * a + w * b, h)); uv.Add(new Vector2((a + 1) / 2, (b + 1) / 2)); }
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            var mesh = new Mesh { name = name }; mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            if (Vector3.Dot(Vector3.Cross(v[t[1]] - v[t[0]], v[t[2]] - v[t[0]]), axes[0]) < 0) { t.Reverse(); mesh.SetTriangles(t, 0); }
            mesh.RecalculateNormals(); return mesh;
        }
    }
}
