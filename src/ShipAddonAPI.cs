/*
 * Lets other mods extend ship packing. Each registered provider supplies callbacks that capture
 * and validate data on a packed ship item, restore it onto a deployed ship's ZDO, verify it, and
 * adjust hull health, cast time and horn cooldown. Required addon ids are stored under RequiredKey
 * as a sorted, semicolon-separated list, on both the item and the ship's ZDO. Every read of that
 * list throws when a listed id has no registered provider. ShipCargoDropService checks a ship's
 * storage before packing, then drops each cargo stack into the world and writes journal entries
 * around each drop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PortableShips
{
    public static class ShipAddonAPI
    {
        public const int Version = 1;
        public const string RequiredKey = "PortableShips.RequiredAddons";
        private sealed class Provider
        {
            internal Action<Ship, ItemDrop.ItemData> Capture;
            internal Action<ItemDrop.ItemData> Validate;
            internal Action<ZDO, ItemDrop.ItemData> Restore;
            internal Action<Ship, ItemDrop.ItemData> Verify;
            internal Func<ZDO, float, float> Health, Cast, Horn;
            internal Func<ItemDrop.ItemData, float, float> ItemCast;
            internal Action<ZDO> HornUsed;
        }
        /// <summary>
        /// Uses ordinal comparison, so ids that differ only in case are separate entries.
        /// </summary>
        private static readonly Dictionary<string, Provider> Providers = new Dictionary<string, Provider>(StringComparer.Ordinal);
        public static bool PreparePackedItem(ItemDrop.ItemData item)
        {
            var ship = ShipIdentification.FromItem(item); if (ship is null) return false;
            // If a default payload is written into an item the local player holds, the inventory
            // change event is raised so listeners see the new data.
            if (Player.m_localPlayer && Player.m_localPlayer.GetInventory().ContainsItem(item) && PackedShipPayload.TryInitializeDefault(item.m_customData, ship.Prefab, item.m_stack))
                Player.m_localPlayer.GetInventory().m_onChanged?.Invoke();
            // Items that aren't ship items return false; otherwise the result only reports whether
            // a payload can now be read.
            return PackedShipPayload.TryRead(item.m_customData, ship.Prefab, item.m_stack, out _, out _);
        }
        /// <summary>
        /// An id must be 1–100 letters, digits, '.' or '_' and not already registered. Every stored
        /// callback is invoked during each matching operation, so all of them need to be supplied.
        /// </summary>
        public static void Register(string id, Action<Ship, ItemDrop.ItemData> capture, Action<ItemDrop.ItemData> validate, Action<ZDO, ItemDrop.ItemData> restore, Action<Ship, ItemDrop.ItemData> verify, Func<ZDO, float, float> health, Func<ZDO, float, float> cast, Func<ItemDrop.ItemData, float, float> itemCast, Func<ZDO, float, float> horn, Action<ZDO> hornUsed)
        { if (string.IsNullOrEmpty(id) || id.Length > 100 || id.Any(c=>!(char.IsLetterOrDigit(c)||c=='.'||c=='_')) || Providers.ContainsKey(id)) throw new ArgumentException("Invalid or duplicate ship addon registration"); Providers.Add(id,new Provider{Capture=capture,Validate=validate,Restore=restore,Verify=verify,Health=health,Cast=cast,ItemCast=itemCast,Horn=horn,HornUsed=hornUsed}); }
        /// <summary>
        /// Merges the id into the stored list. For example, "b.x;a.y" plus "c" becomes "a.y;b.x;c",
        /// and an id that is already present is kept only once.
        /// </summary>
        public static void Require(ItemDrop.ItemData item, string id)
        { var current=item.m_customData.TryGetValue(RequiredKey,out var v)?v:""; item.m_customData[RequiredKey]=string.Join(";", Required(current).Concat(new[]{id}).Distinct().OrderBy(s=>s)); }
        /// <summary>
        /// An empty string yields no ids. A list longer than 512 characters throws, and so does any
        /// unregistered id, with the error naming that id.
        /// </summary>
        private static string[] Required(string value) { if (value.Length>512) throw new InvalidOperationException("Invalid required ship addon data."); var ids=value.Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries); foreach(var id in ids) if(!Providers.ContainsKey(id)) throw new InvalidOperationException("This enchanted ship requires addon "+id+". Restore it before continuing."); return ids; }
        /// <summary>
        /// First carries the ship's own requirements over to the item, then lets each provider
        /// write its data, then validates the finished item.
        /// </summary>
        internal static void Capture(Ship ship, ItemDrop.ItemData item) { foreach(var id in Required(ship.GetComponent<ZNetView>().GetZDO().GetString(RequiredKey,""))) Require(item,id); foreach(var p in Providers.Values) p.Capture(ship,item); Validate(item); }
        internal static void Validate(ItemDrop.ItemData item) { Required(item.m_customData.TryGetValue(RequiredKey,out var s)?s:""); foreach(var p in Providers.Values) p.Validate(item); }
        /// <summary>
        /// Validates before touching the ZDO, copies the requirement list onto it, runs the
        /// restores, and then recomputes health from the restored ZDO.
        /// </summary>
        internal static float Restore(ZDO zdo, ItemDrop.ItemData item, float health) { Validate(item); zdo.Set(RequiredKey, item.m_customData.TryGetValue(RequiredKey,out var s)?s:""); foreach(var p in Providers.Values) p.Restore(zdo,item); return Maximum(zdo,health); }
        internal static void Verify(Ship ship, ItemDrop.ItemData item) { foreach(var p in Providers.Values) p.Verify(ship,item); }
        /// <summary>
        /// Only checks whether a requirement list is present; no provider is consulted.
        /// </summary>
        public static bool HasHealth(ZDO zdo) { return !string.IsNullOrEmpty(zdo.GetString(RequiredKey,"")); }
        /// <summary>
        /// Each provider receives the previous provider's result, in dictionary enumeration order.
        /// The final value must be finite and in the range (0, 200000000], or the call throws.
        /// </summary>
        public static float Maximum(ZDO zdo, float health) { Required(zdo.GetString(RequiredKey,"")); foreach(var p in Providers.Values) health=p.Health(zdo,health); if(float.IsNaN(health)||float.IsInfinity(health)||health<=0||health>200000000) throw new InvalidOperationException("Invalid addon hull health."); return health; }
        /// <summary>
        /// Providers chain as in Maximum. NaN or infinity throws, and other results are clamped to
        /// 0.5–10 s, so 12 becomes 10 and 0.2 becomes 0.5.
        /// </summary>
        internal static float CastSeconds(ZDO zdo, float seconds) { Required(zdo.GetString(RequiredKey,"")); foreach(var p in Providers.Values) seconds=p.Cast(zdo,seconds); if(float.IsNaN(seconds)||float.IsInfinity(seconds)) throw new InvalidOperationException("Invalid addon cast duration."); return Math.Max(.5f,Math.Min(10,seconds)); }
        internal static float CastSeconds(ItemDrop.ItemData item, float seconds) { Validate(item); foreach(var p in Providers.Values) seconds=p.ItemCast(item,seconds); if(float.IsNaN(seconds)||float.IsInfinity(seconds)) throw new InvalidOperationException("Invalid addon cast duration."); return Math.Max(.5f,Math.Min(10,seconds)); }
        /// <summary>
        /// The chained value is capped at the default cooldown and then raised to at least 60 s.
        /// The tick addition is checked, so an overflow throws instead of wrapping.
        /// </summary>
        internal static long HornDeadline(ZDO zdo,long now) { Required(zdo.GetString(RequiredKey,"")); float seconds=WindHornPolicy.CooldownSeconds; foreach(var p in Providers.Values) seconds=p.Horn(zdo,seconds); if(float.IsNaN(seconds)||float.IsInfinity(seconds)) throw new InvalidOperationException("Invalid addon horn duration."); return checked(now+TimeSpan.FromSeconds(Math.Max(60,Math.Min(WindHornPolicy.CooldownSeconds,seconds))).Ticks); }
        internal static void HornUsed(ZDO zdo) { foreach(var p in Providers.Values) p.HornUsed(zdo); }
    }
    internal static class ShipCargoDropService
    {
        /// <summary>
        /// Per-container checks run before the count check, so a single bad container reports its
        /// own problem first.
        /// </summary>
        internal static Container[] Validate(Ship ship, ZNetView shipView)
        {
            var containers=ship.GetComponentsInChildren<Container>(true);
            foreach(var c in containers)
            {
                // A container may act through a root override object. Whichever view applies must
                // be the ship's own.
                var view=c.m_rootObjectOverride?c.m_rootObjectOverride.GetComponent<ZNetView>():c.GetComponent<ZNetView>();
                InputAndFeedback.Require(c.GetComponentInParent<Ship>()==ship&&view==shipView,"Unsupported attached container; packing blocked to protect cargo.");
                InputAndFeedback.Require(!c.IsInUse()&&shipView.GetZDO().GetInt(ZDOVars.s_inUse,0)==0,"Close the ship's storage before packing.");
                // Forces the container to read its inventory before the inventory is inspected.
                Load(c); InputAndFeedback.Require(c.GetInventory()!=null,"Ship inventory is not loaded.");
                foreach(var item in c.GetInventory().GetAllItems()) InputAndFeedback.Require(item.m_stack>0&&item.m_dropPrefab&&item.m_dropPrefab.GetComponent<ItemDrop>()&&item.m_dropPrefab.GetComponent<ZNetView>()&&ZNetScene.instance.GetPrefab(item.m_dropPrefab.name)==item.m_dropPrefab,"Cargo contains an unavailable or unsupported item. Remove it manually first.");
            }
            InputAndFeedback.Require(containers.Length<=1,"Multiple attached inventories are unsupported; packing blocked.");
            return containers;
        }
        internal static void Drop(Container[] containers, Ship ship, ZNetView view, string tx)
        {
            // Shared across containers and incremented only after a completed drop. It numbers the
            // journal entries and spreads out the drop positions.
            int index=0;
            foreach(var c in containers)
            {
                var inventory=c.GetInventory();
                // Iterates over a copy because each item is removed from the inventory inside the
                // loop.
                foreach(var item in inventory.GetAllItems().ToArray())
                {
                    // Ownership is rechecked before each item, because authority can change
                    // partway through the drops.
                    InputAndFeedback.Require(view.IsValid()&&view.IsOwner(),"Ship authority changed while dropping cargo.");
                    // The intent is recorded before the drop, so an interrupted sequence still
                    // leaves a record of the item involved.
                    TransactionJournal.Write(tx,"cargo-intent",$"{index} {item.m_dropPrefab.name} stack={item.m_stack}");
                    // Items land 2 m above the container on a 0.7 m circle, 2.4 radians apart.
                    // Index 0 lands at +0.7 z; index 1 lands at about +0.47 x and −0.52 z.
                    var position=c.transform.position+Vector3.up*2+new Vector3(Mathf.Sin(index*2.4f),0,Mathf.Cos(index*2.4f))*0.7f;
                    var drop=ItemDrop.DropItem(item,item.m_stack,position,Quaternion.identity);
                    InputAndFeedback.Require(drop&&drop.GetComponent<ZNetView>()&&drop.GetComponent<ZNetView>().IsValid()&&drop.GetComponent<ZNetView>().IsOwner(),"Cargo drop did not obtain a valid network object.");
                    // The stack leaves storage only after its dropped copy is confirmed as an
                    // owned network object.
                    InputAndFeedback.Require(inventory.RemoveItem(item),"Cargo inventory changed unexpectedly.");
                    TransactionJournal.Write(tx,"cargo-dropped",$"{index++} zdo={drop.GetComponent<ZNetView>().GetZDO().m_uid}");
                }
            }
        }
        /// <summary>
        /// Bound once through AccessTools as a direct delegate; its boolean result is not used by
        /// the caller.
        /// </summary>
        private static readonly Func<Container,bool> Load = AccessTools.MethodDelegate<Func<Container,bool>>(AccessTools.Method(typeof(Container),"Load"));
    }
}
