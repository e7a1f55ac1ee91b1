/*
 * Manages a per-ship boon stored as a ZDO flag and paid for with materials counted by
 * BoonCostPlan. NearHelm limits the interaction to hull points near the helm's attach point. Hover
 * builds a localized prompt listing each cost, coloured by whether the player's stacks cover it.
 * ValidateInstall checks aim, install state, transaction lock, ward access, materials and rune
 * visuals. Install repeats that validation, checks the reservation token and journals intent. It
 * then sets the lock, removes each payment, sets the flag and clears the lock, in that order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PortableShips
{
    /// <summary>Slot-specific boon state, cost model and execution helpers.</summary>
    internal static class SkidbladnirBoon
    {
        internal const string Name = "Skíðblaðnir's Boon";
        /// <summary>
        /// An absent key reads as false.
        /// </summary>
        internal static bool IsInstalled(ZNetView view) { return view && view.IsValid() && view.GetZDO().GetBool("PortableShips.SkidbladnirBoon", false); }

        internal static bool NearHelm(Ship ship, Vector3 point)
        {
            ShipControlls controls = ship.m_shipControlls;
            if (!controls || !controls.m_attachPoint)
            {
                return false;
            }
            // Both points are compared in ship-local space, and the sideways axis is not checked.
            // A point 2 units forward of the helm and 3 units above it fails on height.
            Vector3 local = ship.transform.InverseTransformPoint(point) - ship.transform.InverseTransformPoint(controls.m_attachPoint.position);
            return Mathf.Abs(local.z) <= 2.25f && Mathf.Abs(local.y) <= 2.5f;
        }

        internal static string Hover(Player player, Ship ship, RaycastHit hit)
        {
            if (!NearHelm(ship, hit.point))
            {
                return "Skíðblaðnir's Boon required\nUpgrade the outer hull beside the helm.";
            }
            StringBuilder text = new StringBuilder("Skíðblaðnir's Boon\n[<color=yellow><b>$KEY_Use</b></color>] Install boon");
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            for (int index = 0; index < BoonCostPlan.Prefabs.Length; index++)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(BoonCostPlan.Prefabs[index]);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                string name = drop ? drop.m_itemData.m_shared.m_name : BoonCostPlan.Prefabs[index];
                // Stacks across all slots are summed: stacks of 15 and 10 make 25, which covers a
                // cost of 20 and shows yellow.
                int count = items.Where(item => item.m_dropPrefab
                    && item.m_dropPrefab.name == BoonCostPlan.Prefabs[index]).Sum(item => item.m_stack);
                text.Append("\n<color=").Append(count >= BoonCostPlan.Amounts[index] ? "yellow" : "#ff8080")
                    .Append('>').Append(BoonCostPlan.Amounts[index]).Append(' ').Append(name).Append("</color>");
            }
            return Localization.instance.Localize(text.ToString());
        }

        internal static void ValidateInstall(Player player, Ship ship)
        {
            RaycastHit hit;
            InputAndFeedback.Require(ship && ShipPackingService.AimedShip(player, out hit) == ship
                && NearHelm(ship, hit.point), "Aim at the outer hull beside the helm to install Skíðblaðnir's Boon.");
            ZNetView view = ship.GetComponent<ZNetView>();
            InputAndFeedback.Require(view && view.IsValid() && !IsInstalled(view),
                "Skíðblaðnir's Boon is already installed or this ship is unavailable.");
            // A non-empty lock string means an earlier transaction on this ship did not finish.
            InputAndFeedback.Require(string.IsNullOrEmpty(view.GetZDO().GetString(TransactionJournal.Lock, "")),
                "Ship has an unfinished transaction. Check the journal.");
            InputAndFeedback.Require(PrivateArea.CheckAccess(ship.transform.position, 0f, true, false),
                "A ward prevents upgrading this ship.");
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            // Names and stack sizes are passed as parallel arrays; items without a drop prefab get
            // an empty name.
            InputAndFeedback.Require(BoonCostPlan.TryCreate(items.Select(i => i.m_dropPrefab ? i.m_dropPrefab.name : "").ToArray(),
                items.Select(i => i.m_stack).ToArray(), out _), "Requires 20 Refined Eitr, 20 Yggdrasil wood and 10 Blue Jute.");
            BoonRuneVisual.EnsureAvailable(ship);
        }

        internal static void Install(Player player, Ship ship, string token)
        {
            // Validation runs again because the inventory or ship may have changed since the hover
            // check.
            ValidateInstall(player, ship);
            ZNetView view = ship.GetComponent<ZNetView>();
            InputAndFeedback.Require(ShipPackingAccess.OwnsReservation(view, token),
                "Upgrade reservation changed. Try again.");
            // The cost keys index into this snapshot array, so removal must use the same array.
            Inventory inventory = player.GetInventory(); ItemDrop.ItemData[] items = inventory.GetAllItems().ToArray();
            InputAndFeedback.Require(BoonCostPlan.TryCreate(items.Select(i => i.m_dropPrefab ? i.m_dropPrefab.name : "").ToArray(),
                items.Select(i => i.m_stack).ToArray(), out Dictionary<int, int> cost),
                "Upgrade materials changed. Try again.");
            // Intent is journaled before the lock and any removal, so an interrupted run leaves a
            // trace.
            TransactionJournal.Write(token, "boon-intent", string.Format("player={0} ship={1} cost=Eitr:20,YggdrasilWood:20,JuteBlue:10", player.GetPlayerID(), view.GetZDO().m_uid));
            // The lock is set before payment; if payment fails it stays set, and ValidateInstall
            // then rejects further installs on this ship.
            view.GetZDO().Set(TransactionJournal.Lock, "boon:" + token);
            try
            {
                foreach (KeyValuePair<int, int> payment in cost)
                {
                    TransactionJournal.Write(token, "boon-cost-intent", string.Format("{0}:{1}", items[payment.Key].m_dropPrefab.name, payment.Value));
                    // Before each removal, ownership, item presence and stack size are checked
                    // again.
                    InputAndFeedback.Require(view.IsOwner() && inventory.ContainsItem(items[payment.Key])
                        && items[payment.Key].m_stack >= payment.Value && inventory.RemoveItem(items[payment.Key], payment.Value),
                        "Upgrade payment interrupted. Keep the transaction journal.");
                }
                // The flag is set only after every payment succeeds; the commit is journaled
                // before the lock is cleared.
                view.GetZDO().Set("PortableShips.SkidbladnirBoon", true);
                TransactionJournal.Write(token, "boon-commit", view.GetZDO().m_uid.ToString());
                view.GetZDO().Set(TransactionJournal.Lock, "");
                InputAndFeedback.Say("Skíðblaðnir's Boon installed. This ship can now shrink.");
            }
            catch
            {
                // The failure is rethrown to the caller after logging, with the lock left in
                // place.
                PortableShipsPlugin.Instance.Error("Boon transaction " + token + " interrupted; ship lock retained. Inspect paid materials and journal before recovery.");
                throw;
            }
        }
    }
}
