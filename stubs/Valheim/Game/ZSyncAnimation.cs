// Stand-in for the game's ZSyncAnimation: animator parameters set by code, kept here and, when this peer owns the
// object, written into its ZDO (key "ZSyncAnimation.<name>") as the game syncs them to other peers.
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    public readonly Dictionary<string, bool> m_bools = new();
    public void SetBool(string name, bool value)
    {
        m_bools[name] = value;
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsOwner()) view.GetZDO().Set(("ZSyncAnimation." + name).GetStableHashCode(), value);
    }
}
