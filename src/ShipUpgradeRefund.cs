/*
 * When the ship's WearNTear reports destruction, the owning client refunds the materials paid for
 * installed upgrades into cargo crates at the ship. UpgradeRefundPlan turns the installed boon,
 * naming, wind horn, portal level and reinforcement tier into item counts. Items are added one at
 * a time, and counts are decremented only by what actually landed in a crate. A ZDO flag and a
 * local field make the refund run at most once, and each stage is journaled under a fresh
 * transaction id. If anything throws, the remaining counts are dropped as loose stacks instead,
 * with a logged error for each material that cannot be spawned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace PortableShips
{
    /// <summary>At destruction, return paid materials into a destroyed-loot container.</summary>
    internal sealed class ShipUpgradeRefund : MonoBehaviour
    {
        /// <summary>
        /// ZDO key marking the refund as done; it is set before any crate is spawned, so a repeated
        /// destruction callback does not pay out again.
        /// </summary>
        private const string Refunded = "PortableShips.UpgradeMaterialsRefunded";
        private WearNTear wear;
        private ZNetView view;
        private bool handled;

        private void Awake()
        {
            wear = GetComponent<WearNTear>();
            view = GetComponent<ZNetView>();
            if (wear)
            {
                // Prepended, so this handler runs ahead of the handlers already registered at
                // Awake.
                wear.m_onDestroyed = new Action(OnDestroyed) + wear.m_onDestroyed;
            }
        }

        private void OnDestroy()
        {
            if (wear)
            {
                wear.m_onDestroyed -= OnDestroyed;
            }
        }

        private void OnDestroyed()
        {
            // Only the owner of a valid view refunds, and only when neither the local field nor
            // the ZDO flag shows an earlier run.
            if (handled || !view || !view.IsValid() || !view.IsOwner()
                || view.GetZDO().GetBool(Refunded))
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            int tier = zdo.GetInt("PortableShips.HullReinforcement");
            if (!HullReinforcementPolicy.ValidTier(tier))
            {
                PortableShipsPlugin.Instance.Error("Invalid reinforcement tier on destroyed ship; reinforcement refund skipped.");
                // An invalid tier is treated as 0, so the other upgrades are still refunded.
                tier = 0;
            }
            Dictionary<string, int> refund = UpgradeRefundPlan.Create(
                SkidbladnirBoon.IsInstalled(view), ShipNaming.Installed(zdo),
                WindHorn.Installed(zdo), zdo.GetInt("PortableShips.PortalLevel"), tier);
            // Nothing installed means no flag, no journal entry and no crate.
            if (refund.Count == 0)
            {
                return;
            }
            Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
            string tx = TransactionJournal.NewId();
            try
            {
                // Every item prefab is checked before the flag is set; a missing one goes straight
                // to the loose-drop fallback.
                foreach (string name in refund.Keys)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                    InputAndFeedback.Require(prefab && prefab.GetComponent<ItemDrop>()
                        && prefab.GetComponent<ZNetView>(), "Refund item unavailable: " + name);
                    prefabs.Add(name, prefab);
                }
                // Uses the destroyed-loot prefab of the first child container that has one,
                // otherwise the CargoCrate prefab.
                Container sourceContainer = GetComponentsInChildren<Container>(true)
                    .FirstOrDefault(container => container.m_destroyedLootPrefab);
                GameObject crateTemplate = sourceContainer ? sourceContainer.m_destroyedLootPrefab
                    : PrefabManager.Instance.GetPrefab("CargoCrate");
                InputAndFeedback.Require(crateTemplate && crateTemplate.GetComponent<Container>()
                    && crateTemplate.GetComponent<ZNetView>(),
                    "Native refund cargo crate unavailable.");
                // Marked done before spawning, so a failure partway through leads to loose drops
                // of the remainder rather than a second full refund.
                handled = true;
                zdo.Set(Refunded, true);
                Record(tx, "upgrade-refund-intent", string.Format(
                    "ship={0} materials={1}", zdo.m_uid,
                    string.Join(",", refund.Select(pair => pair.Key + ":" + pair.Value))));
                Inventory refundInventory = null;
                int crates = 0;
                string[] names = refund.Keys.ToArray();
                for (int index = 0; index < names.Length; index++)
                {
                    string name = names[index];
                    GameObject prefab = prefabs[name];
                    while (refund[name] > 0)
                    {
                        // A new crate is spawned when none exists yet or the current one cannot
                        // take one more of this item.
                        if (refundInventory == null || !refundInventory.CanAddItem(prefab, 1))
                        {
                            // Crates step 2.4 radians around a 0.6-unit circle: crate 0 sits at
                            // (0, 0, 0.6) and crate 1 at about (0.41, 0, -0.44).
                            Vector3 offset = new Vector3(Mathf.Sin(crates * 2.4f), 0f, Mathf.Cos(crates * 2.4f)) * 0.6f;
                            GameObject crate = UnityEngine.Object.Instantiate(
                                crateTemplate, transform.position + Vector3.up * 0.6f + offset, Quaternion.identity);
                            ZNetView crateView = crate.GetComponent<ZNetView>();
                            InputAndFeedback.Require(crateView && crateView.IsValid() && crateView.IsOwner(),
                                "Refund cargo crate did not obtain network authority.");
                            refundInventory = crate.GetComponent<Container>().GetInventory();
                            InputAndFeedback.Require(refundInventory != null && refundInventory.CanAddItem(prefab, 1),
                                "Refund cargo crate has no available inventory.");
                            Record(tx, "upgrade-refund-crate", crateView.GetZDO().m_uid.ToString());
                            crates++;
                        }
                        // The count is measured before and after, and the difference is clamped to
                        // 0..1. It is taken in finally, so refund[name] always reflects what is
                        // still unstored, even if AddItem throws.
                        int before = InventoryCount(refundInventory, name);
                        bool stored = false;
                        int added = 0;
                        try
                        {
                            stored = refundInventory.AddItem(prefab, 1);
                        }
                        finally
                        {
                            added = Mathf.Clamp(InventoryCount(refundInventory, name) - before, 0, 1);
                            refund[name] -= added;
                        }
                        InputAndFeedback.Require(stored && added == 1,
                            "Could not put upgrade material into cargo crate.");
                    }
                    Record(tx, "upgrade-refund-material", name);
                }
                Record(tx, "upgrade-refund-complete", string.Format("crates={0}", crates));
            }
            catch (Exception exception)
            {
                // The fallback also marks the refund done, then works only from the counts left in
                // refund.
                handled = true;
                if (view && view.IsValid() && view.IsOwner())
                {
                    view.GetZDO().Set(Refunded, true);
                }
                PortableShipsPlugin.Instance.Error("Upgrade refund " + tx + ": " + exception.Message
                    + ". Remaining materials will drop loose if available.");
                foreach (KeyValuePair<string, int> pair in refund)
                {
                    if (pair.Value <= 0)
                    {
                        continue;
                    }
                    try
                    {
                        // Reuses a prefab validated earlier, otherwise looks it up again.
                        GameObject prefab = prefabs.TryGetValue(pair.Key, out GameObject handle)
                            ? handle : ObjectDB.instance.GetItemPrefab(pair.Key);
                        InputAndFeedback.Require(prefab && prefab.GetComponent<ItemDrop>(),
                            "Missing refund prefab: " + pair.Key);
                        int remaining = pair.Value;
                        while (remaining > 0)
                        {
                            ItemDrop.ItemData dropped = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                            dropped.m_dropPrefab = prefab;
                            // Split by max stack size: 45 remaining with a stack size of 20 drops
                            // 20, 20 and 5.
                            int stack = Mathf.Min(remaining, dropped.m_shared.m_maxStackSize);
                            InputAndFeedback.Require(ItemDrop.DropItem(dropped, stack,
                                transform.position + Vector3.up, Quaternion.identity), "Loose refund spawn failed.");
                            remaining -= stack;
                        }
                        Record(tx, "upgrade-refund-loose", pair.Key + ":" + pair.Value);
                    }
                    catch (Exception lost)
                    {
                        // A failure here loses only this material; the loop continues with the
                        // others.
                        PortableShipsPlugin.Instance.Error("Refund recovery required: "
                            + pair.Key + ":" + pair.Value + " — " + lost.Message);
                    }
                }
            }
        }

        private static int InventoryCount(Inventory inventory, string name)
        {
            // Sums stacks whose drop prefab name matches; items with no drop prefab are not
            // counted.
            return inventory.GetAllItems()
                .Where(item => item.m_dropPrefab && item.m_dropPrefab.name == name)
                .Sum(item => item.m_stack);
        }

        /// <summary>
        /// Journal failures are logged and swallowed, so a write error cannot interrupt a refund.
        /// </summary>
        private static void Record(string tx, string stage, string detail)
        {
            try
            {
                TransactionJournal.Write(tx, stage, detail);
            }
            catch (Exception exception)
            {
                PortableShipsPlugin.Instance.Error("Refund journal: " + exception.Message);
            }
        }
    }
}
