// Stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter: nothing is drawn; renderers keep
// their materials, shadow settings and property blocks (per material index, -1 for the whole renderer); bounds are the
// world box of the mesh. Stored arrays/dictionaries are replaced on change, never changed in place.
using System;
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
        bool[] m_owned = new bool[0];
        Dictionary<int, Dictionary<int, object>> m_blocks = new();
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set { m_materials = (Material[])(value ?? new Material[0]).Clone(); m_owned = new bool[m_materials.Length]; } }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => sharedMaterials = m_materials.Length <= 1 ? new[] { value } : Replace(value); }
        Material[] Replace(Material first) { var m = (Material[])m_materials.Clone(); m[0] = first; return m; }
        // Reading material(s) gives this renderer its own copies of the shared materials, as Unity does.
        public Material[] materials
        {
            get
            {
                var m = (Material[])m_materials.Clone(); var owned = (bool[])m_owned.Clone();
                for (int i = 0; i < m.Length; i++) if (m[i] && !owned[i]) { m[i] = new Material(m[i]) { name = m[i].name + " (Instance)" }; owned[i] = true; }
                m_materials = m; m_owned = owned; return (Material[])m.Clone();
            }
            set { sharedMaterials = value; m_owned = Array.ConvertAll(m_materials, _ => true); }
        }
        public Material material { get { var m = materials; return m.Length > 0 ? m[0] : null; } set { sharedMaterial = value; m_owned = (bool[])m_owned.Clone(); m_owned[0] = true; } }
        internal virtual Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds
        {
            get
            {
                Mesh mesh = RenderedMesh; if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = default; bool first = true;
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                        {
                            Vector3 p = transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z)));
                            if (first) { world = new Bounds(p, Vector3.zero); first = false; } else world.Encapsulate(p);
                        }
                return world;
            }
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var blocks = new Dictionary<int, Dictionary<int, object>>(m_blocks);
            if (properties == null || properties.isEmpty) blocks.Remove(materialIndex); else blocks[materialIndex] = new(properties.values);
            m_blocks = blocks;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.values = m_blocks.TryGetValue(materialIndex, out var v) ? new(v) : new();
        public bool HasPropertyBlock() => m_blocks.Count > 0;
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh RenderedMesh => sharedMesh;
    }

    public partial class MeshFilter : Component
    {
        Mesh m_instance;
        public Mesh sharedMesh { get; set; }
        // Reading mesh gives this filter its own copy of the shared mesh, as Unity does.
        public Mesh mesh
        {
            get { if (!sharedMesh || sharedMesh == m_instance) return sharedMesh; m_instance = Instantiate(sharedMesh); m_instance.name = sharedMesh.name + " Instance"; return sharedMesh = m_instance; }
            set { sharedMesh = m_instance = value; }
        }
    }
}
