using System;
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)] public partial class BepInPlugin : Attribute { public BepInPlugin(string a, string b, string c) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public partial class BepInDependency : Attribute { public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 } public BepInDependency(string a, string b) { } public BepInDependency(string a, DependencyFlags f) { } }
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
}
namespace BepInEx.Configuration
{
    public partial class ConfigEntry<T> { }
    public partial struct KeyboardShortcut { }
}
namespace BepInEx.Bootstrap { public static partial class Chainloader { } }
