/*
 * Adds an installable wind horn to a ship and keeps its state on the ship's ZDO as an installed
 * flag, an id and a ready-time in ticks. Update builds or rebuilds the deck model at Anchor, and
 * Hover and Validate read the shared ZDO state. Install pays the cost inside a journaled
 * transaction. Capture, Restore and Verify copy the same three values to and from a packed item's
 * custom data. Horn sound is relayed by an RPC that only the ZDO owner sends and receivers accept.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
namespace PortableShips
{
    internal sealed class WindHorn:MonoBehaviour
    {
        private Ship ship;private ZNetView view;private GameObject model;
        private GameObject sound;
        /// <summary>
        /// placed caches Anchor once a deck hit has been found. retry is the Time.time before which
        /// Update won't try to rebuild the model.
        /// </summary>
        private bool modelHasHorn,placed;private Vector3 anchor;private float retry;
        internal static bool Installed(ZDO zdo)=>zdo.GetBool("PortableShips.WindHorn",false);
        internal bool HasHorn=>view&&view.IsValid()&&Installed(view.GetZDO());
        internal Ship Ship=>ship;
        /// <summary>
        /// Local-space mount point beside the helm. It is recomputed on each call until a raycast
        /// hit is accepted, then cached.
        /// </summary>
        internal Vector3 Anchor
        {
            get
            {
                if(placed)return anchor;
                Vector3 attach=ship.transform.InverseTransformPoint(ship.m_shipControlls.m_attachPoint.position);
                int mask=LayerMask.GetMask("Default","static_solid","piece","vehicle");
                // Fallback offset from the helm attach point. With attach.x=.5 the value
                // .5+.55=1.05 is clamped to .75.
                anchor=new Vector3(Mathf.Clamp(attach.x+.55f,.35f,.75f),attach.y-.5f,attach.z+1.1f);
                Vector3 origin=ship.transform.TransformPoint(new Vector3(anchor.x,attach.y+1.5f,anchor.z));
                // Casts 5 units down along the ship's -up from 1.5 above the attach height,
                // checking the nearest hits first.
                foreach(RaycastHit hit in Physics.RaycastAll(origin,-ship.transform.up,5f,mask,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance))
                {
                    if(hit.collider.GetComponentInParent<Ship>()!=ship||!ShipHullTarget.IsHullCollider(ship,hit.collider))continue;
                    // Rejects surfaces tilted more than 60° from the ship's up, because a dot
                    // product below .5 means too steep.
                    if(Vector3.Dot(hit.normal,ship.transform.up)<.5f)continue;
                    // Lifted .015 so the model sits just above the deck surface.
                    anchor=ship.transform.InverseTransformPoint(hit.point)+Vector3.up*.015f;placed=true;break;
                }
                return anchor;
            }
        }
        private void Awake()
        {
            ship=GetComponent<Ship>();view=GetComponent<ZNetView>();
            // The handler must be registered here so that RPCs sent by CastSound have a receiver.
            view.Register<bool>("PortableShips.HornSound",ReceiveSound);
        }
        internal void CastSound(bool active)
        {
            // Only the ZDO owner broadcasts. Failures are logged rather than thrown to the caller.
            try{if(view&&view.IsValid()&&view.IsOwner())view.InvokeRPC(ZNetView.Everybody,"PortableShips.HornSound",active);}
            catch(Exception error){PortableShipsPlugin.Instance.LogInfo("Horn sound relay: "+error.Message);}
        }
        private void ReceiveSound(long sender,bool active)
        {
            // Drops relays that did not come from the current owner.
            if(!view.IsValid()||sender!=view.GetZDO().GetOwner())return;
            // Clears any playing sound first so repeated relays don't stack. A relay with
            // active=false only stops the sound.
            if(sound)Destroy(sound);sound=null;
            if(active&&HasHorn)
            {
                sound=WindHornVisual.Sound(ship.transform.TransformPoint(Anchor)+ship.transform.up);
                // Parenting with the world position kept lets the sound travel with the ship.
                if(sound)sound.transform.SetParent(ship.transform,true);
            }
        }
        private void Update()
        {
            if(!view||!view.IsValid()||!Player.m_localPlayer||!ship.m_shipControlls||!ship.m_shipControlls.m_attachPoint)return;
            // A rebuild is needed only when there is no model or when the built model no longer
            // matches the installed state.
            if(model&&modelHasHorn==HasHorn)return;
            if(Time.time<retry)return;
            // Attempts are throttled to one every 5 seconds. On success retry is reset to 0, so a
            // later state change rebuilds at once. A thrown error leaves the 5-second delay in
            // place.
            retry=Time.time+5f;
            try
            {
                if(model)Destroy(model);
                model=WindHornVisual.Create(this,ship.transform,Anchor,HasHorn);
                modelHasHorn=HasHorn;retry=0f;
            }
            catch(Exception error){PortableShipsPlugin.Instance.Error("Njörðr's Horn model: "+error.Message);}
        }
        private bool AimedAtMount(Player player)
        {
            GameObject hover=player.GetHoverObject();
            // The null-conditional yields null when nothing hovered has a WindHornHandle, so the
            // result is false.
            return hover&&hover.GetComponentInParent<WindHornHandle>()?.Owner==this;
        }
        internal string Hover()
        {
            if(!HasHorn)
            {
                string text="Njörðr's Horn\n[<color=yellow><b>$KEY_Use</b></color>] Install";
                for(int i=0;i<WindHornPolicy.Costs.Length;i++)
                {
                    GameObject prefab=ObjectDB.instance.GetItemPrefab(WindHornPolicy.Costs[i]);
                    ItemDrop drop=prefab?prefab.GetComponent<ItemDrop>():null;
                    // Uses the localized item name when the prefab is found, otherwise the raw
                    // prefab name.
                    text+="\n"+WindHornPolicy.Amounts[i]+" "+(drop?drop.m_itemData.m_shared.m_name:WindHornPolicy.Costs[i]);
                }
                return Localization.instance.Localize(text);
            }
            int remaining=WindHornPolicy.Remaining(view.GetZDO().GetLong("PortableShips.WindHornReadyUtc",0L),DateTime.UtcNow.Ticks);
            if(remaining<=0)return Localization.instance.Localize("Njörðr's Horn\n[<color=yellow><b>$KEY_Use</b></color>] Blow horn\nRandom wind direction · 15 minute cooldown");
            // Minutes and seconds are padded to two digits, so 125 seconds shows as 02:05.
            return $"Njörðr's Horn\nRecharging: {remaining/60:00}:{remaining%60:00}";
        }
        /// <summary>
        /// Runs the shared checks for installing and for blowing the horn. installing reverses
        /// which horn state is required. requireAim=false is used by Install.
        /// </summary>
        internal void Validate(Player player,bool installing,bool requireAim=true)
        {
            InputAndFeedback.Require(view&&view.IsValid()&&ship.m_shipControlls&&ship.m_shipControlls.m_attachPoint,"Ship horn position unavailable.");
            InputAndFeedback.Require(HasHorn==!installing,installing?"Njörðr's Horn is already installed.":"Install Njörðr's Horn first.");
            InputAndFeedback.Require(string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.Transaction","")),"Ship has an unfinished transaction. Check the journal.");
            InputAndFeedback.Require(PrivateArea.CheckAccess(ship.transform.position,0f,true,false),"A ward prevents using this ship upgrade.");
            InputAndFeedback.Require(ShipOccupancy.SupportedByShip(player,ship)||player.GetStandingOnShip()==ship,"Step aboard the ship to use Njörðr's Horn mount.");
            Collider collider=model?model.GetComponent<Collider>():null;
            InputAndFeedback.Require(collider&&collider.enabled&&collider.gameObject.activeInHierarchy,"Njörðr's Horn mount is unavailable.");
            float reach=player.m_maxInteractDistance+(model.GetComponent<WindHornHandle>()?.GetHoverOffset()??0f);
            // Distance is measured from the eye to the nearest point on the mount collider. The
            // limit is the interact distance plus the handle's hover offset and a .15 margin.
            InputAndFeedback.Require(Vector3.Distance(player.GetEyePoint(),collider.ClosestPoint(player.GetEyePoint()))<=reach+.15f,"Move closer to Njörðr's Horn.");
            if(requireAim)InputAndFeedback.Require(AimedAtMount(player),"Look at Njörðr's Horn on deck and press E.");
            if(installing)
            {
                WindHornVisual.EnsureMount();
                var items=player.GetInventory().GetAllItems();
                // Inventory is passed as parallel name and stack arrays. An item with no drop
                // prefab gets an empty name, which cannot match a cost.
                InputAndFeedback.Require(BoonCostPlan.TryCreate(items.Select(i=>i.m_dropPrefab?i.m_dropPrefab.name:"").ToArray(),
                    items.Select(i=>i.m_stack).ToArray(),WindHornPolicy.Costs,WindHornPolicy.Amounts,out _),
                    "Requires 10 Bronze, 10 Hard Antlers, 5 Iron Nails and 1 Fuling Totem.");
            }
            else InputAndFeedback.Require(WindHornPolicy.Remaining(view.GetZDO().GetLong("PortableShips.WindHornReadyUtc",0L),DateTime.UtcNow.Ticks)==0,
                "The horn is still recharging.");
        }
        internal void Install(Player player,string token)
        {
            // Validation runs again at commit time, without the aim check.
            Validate(player,true,false);
            InputAndFeedback.Require(ShipPackingAccess.OwnsReservation(view,token),"Ship reservation changed. Try again.");
            Inventory inventory=player.GetInventory();
            var stacks=inventory.GetAllItems().ToArray();
            InputAndFeedback.Require(BoonCostPlan.TryCreate(stacks.Select(i=>i.m_dropPrefab?i.m_dropPrefab.name:"").ToArray(),
                stacks.Select(i=>i.m_stack).ToArray(),WindHornPolicy.Costs,WindHornPolicy.Amounts,out var selected),
                "Horn materials changed.");
            TransactionJournal.Write(token,"horn-install-intent","ship="+view.GetZDO().m_uid+" cost=Bronze:10,HardAntler:10,IronNails:5,GoblinTotem:1");
            // The transaction marker is set before any item is removed. If payment is interrupted,
            // the marker stays and Validate refuses further upgrades until the journal is checked.
            view.GetZDO().Set("PortableShips.Transaction","horn-install:"+token);
            // Each key is an index into stacks, and each value is the count taken from that stack.
            foreach(var pair in selected)
            {
                TransactionJournal.Write(token,"horn-cost-intent",stacks[pair.Key].m_dropPrefab.name+":"+pair.Value);
                InputAndFeedback.Require(view.IsOwner()&&inventory.ContainsItem(stacks[pair.Key])&&
                    inventory.RemoveItem(stacks[pair.Key],pair.Value),"Horn payment interrupted. Check the journal.");
            }
            InputAndFeedback.Require(view.IsOwner(),"Ship authority changed. Check the journal.");
            view.GetZDO().Set("PortableShips.WindHornId",TransactionJournal.NewId());
            // A ready-time of 0 makes the horn usable straight away, since Remaining returns 0.
            view.GetZDO().Set("PortableShips.WindHornReadyUtc",0L);
            view.GetZDO().Set("PortableShips.WindHorn",true);
            TransactionJournal.Write(token,"horn-install-commit",view.GetZDO().m_uid.ToString());
            // The marker is cleared only after the commit entry is written.
            view.GetZDO().Set("PortableShips.Transaction","");
            InputAndFeedback.Say("Njörðr's Horn installed beside the helm.");
        }
        /// <summary>
        /// Writes the horn state into packed item data. An uninstalled horn stores "0", an empty id
        /// and "0" ready. Read then checks that the written values parse back.
        /// </summary>
        internal static void Capture(ZNetView view,ItemDrop.ItemData item)
        {
            bool installed=Installed(view.GetZDO());
            item.m_customData["PortableShips.WindHorn"]=installed?"1":"0";
            item.m_customData["PortableShips.WindHornId"]=installed?view.GetZDO().GetString("PortableShips.WindHornId",""):"";
            item.m_customData["PortableShips.WindHornReadyUtc"]=(installed?view.GetZDO().GetLong("PortableShips.WindHornReadyUtc",0L):0L).ToString(CultureInfo.InvariantCulture);
            InputAndFeedback.Require(WindHornPolicy.Read(item.m_customData,out _,out _,out _),"Invalid horn data; ship unchanged.");
        }
        internal static void Restore(ZDO zdo,ItemDrop.ItemData item)
        {
            bool installed=false;string id="";long ready=0;
            // Only schemas 5, 6 and 7 carry horn data. Other schemas, or no schema, restore as no
            // horn.
            if(item.m_customData.TryGetValue("PortableShips.Schema",out string schema)&&
                (schema=="5"|| schema=="6"|| schema=="7"))
                InputAndFeedback.Require(WindHornPolicy.Read(item.m_customData,out installed,out id,out ready),"Invalid packed horn data.");
            // All three fields are always written, which overwrites any earlier horn state on the
            // ZDO.
            zdo.Set("PortableShips.WindHorn",installed);zdo.Set("PortableShips.WindHornId",id);
            zdo.Set("PortableShips.WindHornReadyUtc",ready);
        }
        internal static void Verify(ZDO zdo,ItemDrop.ItemData item)
        {
            bool installed=false;string id="";long ready=0;
            if(item.m_customData.TryGetValue("PortableShips.Schema",out string schema)&&
                (schema=="5"|| schema=="6"|| schema=="7"))
                InputAndFeedback.Require(WindHornPolicy.Read(item.m_customData,out installed,out id,out ready),"Invalid packed horn data.");
            // Compares the ZDO against the item after restoring, using the same schema rule as
            // Restore.
            InputAndFeedback.Require(Installed(zdo)==installed&&zdo.GetString("PortableShips.WindHornId","")==id&&
                zdo.GetLong("PortableShips.WindHornReadyUtc",0L)==ready,"Njörðr's Horn restoration failed. Check the journal.");
        }
    }
}
