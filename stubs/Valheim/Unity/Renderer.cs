// Stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter: nothing is drawn; renderers keep
// their materials, shadow settings and property blocks (per material index, -1 for the whole renderer). Stored
// arrays/dictionaries are replaced on change, never changed in place.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        Dictionary<int, Dictionary<int, object>> m_blocks = new();
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set { m_materials = (Material[])(value ?? new Material[0]).Clone(); } }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => sharedMaterials = m_materials.Length <= 1 ? new[] { value } : Replace(value); }
        Material[] Replace(Material first) { var m = (Material[])m_materials.Clone(); m[0] = first; return m; }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var blocks = new Dictionary<int, Dictionary<int, object>>(m_blocks);
            if (properties == null || properties.isEmpty) blocks.Remove(materialIndex); else blocks[materialIndex] = new(properties.values);
            m_blocks = blocks;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.values = m_blocks.TryGetValue(materialIndex, out var v) ? new(v) : new();
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
