// Stand-in for Unity's SystemInfo and UnityEngine.Rendering.GraphicsDeviceType: the stand-in reports a graphics device
// (not Null), so code that builds textures runs; a test may set it to Null to act as a headless server. Also declares
// PrimitiveType and the UnityEngine.UI namespace that src/ imports (src/ uses no UI type).
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}

namespace UnityEngine.UI
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public static partial class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; } = Rendering.GraphicsDeviceType.Vulkan;
    }
}
