// Stand-in for Longship Upgrades' ShipTrophyStand: a stand on the Longship's prow. A trophy used on it is queued
// (m_queuedItem) and mounted a second later (DelayedPowerActivation) into the ship's ZDO (item name, quality and its
// custom data); using the stand gives the mounted trophy back.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LongshipUpgrades
{
    public class ShipTrophyStand : MonoBehaviour, Interactable, Hoverable
    {
        public ItemDrop.ItemData m_queuedItem;

        private ZDO Zdo { get { ZNetView view = GetComponentInParent<ZNetView>(); return view && view.IsValid() ? view.GetZDO() : null; } }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            ZDO zdo = Zdo;
            if (zdo == null || m_queuedItem != null || zdo.GetString(ZDOVars.s_item, "").Length != 0 || !item?.m_dropPrefab || !item.m_dropPrefab.name.StartsWith("Trophy")) return false;
            m_queuedItem = item.Clone(); m_queuedItem.m_stack = 1;
            user.GetInventory().RemoveItem(item, 1);
            Invoke(nameof(DelayedPowerActivation), 1f);
            return true;
        }

        private void DelayedPowerActivation()
        {
            ZDO zdo = Zdo;
            if (zdo == null || m_queuedItem == null) return;
            using MemoryStream data = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(data)) { writer.Write(m_queuedItem.m_customData.Count); foreach (KeyValuePair<string, string> pair in m_queuedItem.m_customData) { writer.Write(pair.Key); writer.Write(pair.Value); } }
            zdo.Set(ZDOVars.s_item, m_queuedItem.m_dropPrefab.name); zdo.Set(ZDOVars.s_quality, m_queuedItem.m_quality);
            zdo.Set(ZDOVars.s_itemData, data.ToArray());
            m_queuedItem = null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            ZDO zdo = Zdo;
            GameObject prefab = zdo == null || hold ? null : ObjectDB.instance.GetItemPrefab(zdo.GetString(ZDOVars.s_item, ""));
            if (!prefab) return false;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = 1; item.m_quality = zdo.GetInt(ZDOVars.s_quality);
            byte[] data = zdo.GetByteArray(ZDOVars.s_itemData);
            if (data != null && data.Length >= 4) using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
                for (int i = reader.ReadInt32(); i > 0; i--) item.m_customData[reader.ReadString()] = reader.ReadString();
            if (!user.GetInventory().AddItem(item)) return false;
            zdo.Set(ZDOVars.s_item, ""); zdo.Set(ZDOVars.s_quality, 0); zdo.Set(ZDOVars.s_itemData, new byte[0]);
            return true;
        }

        public string GetHoverName() => "Longship trophy stand";
        public string GetHoverText() { ZDO zdo = Zdo; return zdo == null ? "" : GetHoverName() + "\n" + (zdo.GetString(ZDOVars.s_item, "") is { Length: > 0 } trophy ? trophy : m_queuedItem != null ? "mounting..." : "empty"); }
    }
}
