// Stand-in for OdinHorse's HorseSaddlebags: the horse's saddlebags are its "SaddlebagContainer" child, saved in the
// horse's ZDO under "rae_saddlebags" as base64 of (int version 109, ushort item count, then name, stack and quality
// of each item); empty bags save as "". Open loads them into the container, Close saves them back and empties it.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace OdinHorse
{
    public static class HorseSaddlebags
    {
        public const string Key = "rae_saddlebags";

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Open(Tameable tameable, Humanoid user)
        {
            Container bags = Bags(tameable);
            if (!bags || !user) return false;
            Load(tameable);
            return true;
        }

        public static void Store(Tameable tameable, Humanoid user, ItemDrop.ItemData item, int amount)
        {
            ItemDrop.ItemData moved = item.Clone(); moved.m_stack = Math.Min(amount, item.m_stack);
            if (Bags(tameable).GetInventory().AddItem(moved)) user.GetInventory().RemoveItem(item, moved.m_stack);
        }

        public static void TakeAll(Tameable tameable, Humanoid user)
        {
            Inventory inventory = Bags(tameable).GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
                if (user.GetInventory().CanAddItem(item) && inventory.RemoveItem(item)) user.GetInventory().AddItem(item);
        }

        public static void Close(Tameable tameable)
        {
            Inventory inventory = Bags(tameable).GetInventory();
            ItemDrop.ItemData[] items = inventory.GetAllItems().ToArray();
            string saved = "";
            if (items.Length != 0)
            {
                using MemoryStream data = new MemoryStream();
                using (BinaryWriter writer = new BinaryWriter(data))
                {
                    writer.Write(109); writer.Write((ushort)items.Length);
                    foreach (ItemDrop.ItemData item in items) { writer.Write(item.m_dropPrefab.name); writer.Write(item.m_stack); writer.Write(item.m_quality); }
                }
                saved = Convert.ToBase64String(data.ToArray());
            }
            tameable.GetComponent<ZNetView>().GetZDO().Set(Key, saved);
            foreach (ItemDrop.ItemData item in items) inventory.RemoveItem(item);
        }

        private static void Load(Tameable tameable)
        {
            Inventory inventory = Bags(tameable)?.GetInventory();
            if (inventory == null) return;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray()) inventory.RemoveItem(item);
            string saved = tameable.GetComponent<ZNetView>().GetZDO().GetString(Key, "");
            if (saved.Length == 0) return;
            using BinaryReader reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(saved)));
            reader.ReadInt32();
            for (int i = reader.ReadUInt16(); i > 0; i--)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(reader.ReadString());
                int stack = reader.ReadInt32(), quality = reader.ReadInt32();
                if (!prefab) continue;
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality;
                inventory.AddItem(item);
            }
        }

        private static Container Bags(Tameable tameable) => tameable ? tameable.transform.Find("SaddlebagContainer")?.GetComponent<Container>() : null;
    }
}
