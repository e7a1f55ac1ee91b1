namespace UnityEngine
{
    public partial class Object { }
    public sealed partial class GameObject : Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class Transform : Component { }
    public partial class Collider : Component { }
    public partial class BoxCollider : Collider { }
    public partial class MeshCollider : Collider { }
    public partial class CapsuleCollider : Collider { }
    public partial class SphereCollider : Collider { }
    public partial class Rigidbody : Component { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Vector4 { }
    public partial struct Quaternion { }
    public partial struct Ray { }
    public partial struct RaycastHit { }
}
