// Stand-in for OdinHorse's TameableExtensions: the horse RPC handlers that put its armor on and off ("HaveArmor") and
// make it wait where it stands or follow again ("IsWaiting"), each kept in the horse's ZDO by its owner.
namespace OdinHorse
{
    public static class TameableExtensions
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void RPC_AddArmor(this Tameable tameable, long sender) => Set(tameable, "HaveArmor", true);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void RPC_RemoveArmor(this Tameable tameable, long sender) => Set(tameable, "HaveArmor", false);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void RPC_ToggleWait(this Tameable tameable, long sender)
        {
            ZNetView view = tameable.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            bool waiting = !view.GetZDO().GetBool("IsWaiting");
            Set(tameable, "IsWaiting", waiting);
            if (waiting) view.GetZDO().Set(ZDOVars.s_follow, "");
        }

        private static void Set(Tameable tameable, string key, bool value)
        {
            ZNetView view = tameable.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set(key, value);
        }
    }
}
