// Stand-in for Unity's colliders, Rigidbody and Joint: each collider is a box in its own transform's space
// (BoxCollider centre/size; MeshCollider its sharedMesh bounds; capsule and sphere their bounding box) that Physics
// queries test. A Rigidbody keeps the velocity it is given; nothing moves by itself.
using System;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal virtual Bounds LocalBox => new(Vector3.zero, Vector3.zero);
        internal bool Live => !m_destroyed && enabled && m_gameObject.activeInHierarchy;
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox; Vector3 c = local.center, e = local.extents;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds local = LocalBox;
            return transform.TransformPoint(local.ClosestPoint(transform.InverseTransformPoint(position)));
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return Live && Physics.RaycastOne(this, ray.origin, ray.direction, maxDistance, out hitInfo); }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new(center, size);
    }

    public partial class SphereCollider : Collider
    {
        /// <summary>
        /// Unlike Unity's SphereCollider, whose center and radius can be set, these are read-only,
        /// so every sphere here has radius 0.5 at the local origin.
        /// </summary>
        public Vector3 center { get; }
        public float radius { get; } = 0.5f;
        internal override Bounds LocalBox => new(center, Vector3.one * (radius * 2));
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; } = 1;
        internal override Bounds LocalBox
        {
            get
            {
                float h = MathF.Max(height, radius * 2), d = radius * 2;
                return new(center, direction == 0 ? new Vector3(h, d, d) : direction == 1 ? new Vector3(d, h, d) : new Vector3(d, d, h));
            }
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }


    public partial class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        /// <summary>
        /// angularVelocity and centerOfMass have no setter and stay zero, so GetPointVelocity
        /// returns linearVelocity alone; Unity lets both be set and computes the centre of mass
        /// from the colliders.
        /// </summary>
        public Vector3 angularVelocity { get; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 centerOfMass { get; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
    }

    public partial class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }
}
