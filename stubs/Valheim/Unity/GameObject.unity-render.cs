// Stand-in for Unity's GameObject.CreatePrimitive: a new active GameObject named after the shape, with a MeshFilter
// holding a shared box mesh of the primitive's extent, a MeshRenderer with the default material, and the matching
// collider (Box for Cube, Sphere for Sphere, Capsule for Capsule and Cylinder, Mesh for Plane and Quad).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new();
        static Material defaultMaterial;
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (!primitiveMeshes.TryGetValue(type, out Mesh mesh) || !mesh)
                primitiveMeshes[type] = mesh = Mesh.Box(type switch
                {
                    PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1, 2, 1),
                    PrimitiveType.Plane => new Vector3(10, 0, 10),
                    PrimitiveType.Quad => new Vector3(1, 1, 0),
                    _ => Vector3.one
                }, type.ToString());
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }
}
