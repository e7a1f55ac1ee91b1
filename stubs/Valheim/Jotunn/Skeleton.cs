using System;
namespace Jotunn.Utils
{
    [AttributeUsage(AttributeTargets.Class)] public partial class NetworkCompatibilityAttribute : Attribute { public NetworkCompatibilityAttribute(CompatibilityLevel a, VersionStrictness b) { } }
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
}
namespace Jotunn.Entities { internal class __N { } }
namespace Jotunn.Extensions { internal class __N { } }
namespace Jotunn.Managers { internal class __N { } }
namespace Jotunn.Configs { internal class __N { } }
