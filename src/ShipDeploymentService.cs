/*
 * Turns a packed ship item from the player's own inventory into a spawned, networked ship at the
 * water point under the screen centre. TryPlacement runs Deploy with validateOnly, so the
 * placement checks run without journaling or spawning, and it reports a heightmap that is not yet
 * available as false. A real deploy journals an intent, marks the item as deploying, builds and
 * fills a ZDO, instantiates the prefab bound to it, then starts Complete. Complete verifies the
 * restored ship a few frames later and only then removes the item and journals the commit. The
 * plugin's Busy flag stays set until Complete ends or the synchronous part fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PortableShips.Compatibility;
namespace PortableShips
{
    internal static class ShipDeploymentService
    {
        /// <summary>
        /// Returns false only for TerrainPendingException; any other exception from Deploy reaches
        /// the caller.
        /// </summary>
        internal static bool TryPlacement(Player player,Inventory source,ItemDrop.ItemData item,out Vector3 point)
        {
            try { point=Deploy(player,source,item,true);return true; }
            catch(TerrainPendingException){ point=default;return false; }
        }
        internal static Vector3 Deploy(Player player,Inventory source,ItemDrop.ItemData item,bool validateOnly=false)
        {
            PortableShipsPlugin plugin=PortableShipsPlugin.Instance;
            // The item must sit in the player's own inventory; a null source is accepted as
            // meaning that inventory.
            Inventory inv=player.GetInventory();InputAndFeedback.Require((source==null||source==inv)&&inv.ContainsItem(item),"Move the packed ship to your own hotbar first.");
            ShipType type=ShipIdentification.FromItem(item);
            // If default payload data was written into the item, the inventory change callback
            // fires so listeners see it.
            if(PackedShipPayload.TryInitializeDefault(item.m_customData,type.Prefab,item.m_stack))inv.m_onChanged?.Invoke();
            // fraction is kept and later scales the restored health of the new ship.
            float fraction=PackedShipItem.Validate(item,type);
            ShipAddonAPI.Validate(item);
            ShipPortal.ValidatePackedAssets(item);
            GameObject prefab=ShipIdentification.Resolve(type);
            // The spawn below borrows the static ZNetView init slots, so it cannot start while
            // another spawn holds them.
            InputAndFeedback.Require(!ZNetView.m_useInitZDO && ZNetView.m_initZDO==null,"Another network spawn is initializing; try again.");
            Camera cam=Utils.GetMainCamera();InputAndFeedback.Require(cam,"Game camera unavailable.");
            // A near-horizontal ray would leave a near-zero divisor in the intersection loop
            // below.
            Ray ray=cam.ScreenPointToRay(new Vector3(Screen.width/2f,Screen.height/2f));InputAndFeedback.Require(Mathf.Abs(ray.direction.y)>0.0001f,"Aim at the water surface.");
            float liquid=Floating.GetLiquidLevel(player.transform.position,0f,LiquidType.Water);InputAndFeedback.Require(liquid>-9999f,"No water nearby.");
            Vector3 point=Vector3.zero;
            // Each pass intersects the ray with the horizontal plane at the last sampled liquid
            // level, then resamples the level at that point, so the point follows the wave height.
            // For example, origin y 32, liquid 30 and direction y -0.5 give distance 4.
            for(int pass=0;pass<3;pass++){float distance=(liquid-ray.origin.y)/ray.direction.y;InputAndFeedback.Require(distance>0f&&distance<100f,"Aim at water closer to you.");point=ray.GetPoint(distance);liquid=Floating.GetLiquidLevel(point,0f,LiquidType.Water);InputAndFeedback.Require(liquid>-9999f,"Aim at water, not land.");}
            // Height is snapped to the final sampled surface; the ward check uses HalfSize.z as
            // its radius.
            point.y=liquid;InputAndFeedback.Require(Vector3.Distance(player.transform.position,point)<=plugin.DeployDistance.Value,"Aim at water closer to you.");InputAndFeedback.Require(PrivateArea.CheckAccess(point,type.HalfSize.z,true,false),"A ward prevents deployment here.");
            // Falls back from the look direction to the body's facing, then to world forward,
            // whenever the flattened vector is near zero.
            Vector3 forward=Vector3.ProjectOnPlane(player.GetLookDir(),Vector3.up);
            if(forward.sqrMagnitude<0.001f)forward=Vector3.ProjectOnPlane(player.transform.forward,Vector3.up);
            if(forward.sqrMagnitude<0.001f)forward=Vector3.forward;
            Quaternion rotation=Quaternion.LookRotation(forward.normalized,Vector3.up);
            int solidMask=LayerMask.GetMask("Default","static_solid","Default_small","piece","piece_nonsolid","terrain","vehicle","character","character_net","character_ghost","item");
            // Stopping 0.1 short of the water point keeps the surface itself from counting as an
            // obstruction.
            float waterDistance=Vector3.Distance(ray.origin,point);InputAndFeedback.Require(!InputAndFeedback.AimHit(ray,Mathf.Max(0f,waterDistance-0.1f),solidMask,player,out RaycastHit blockedHit),"Your view of the water is obstructed.");
            // A missing heightmap throws TerrainPendingException, which TryPlacement turns into
            // false; the water must also lie above the ground.
            if(!Heightmap.GetHeight(point,out float terrainHeight))throw new TerrainPendingException();InputAndFeedback.Require(liquid>terrainHeight,"Aim at water, not land.");
            // Nothing above journals, sets Busy or spawns, so a validation run returns the point
            // here.
            if(validateOnly)return point;
            UpgradePayload upgrades=LongshipUpgradesCompatibility.Read(item,type);string tx=TransactionJournal.NewId();
            // The intent entry is written before the item is marked, recording its previous
            // transaction value.
            TransactionJournal.Write(tx,"deploy-intent",$"player={player.GetPlayerID()} ship={type.Prefab} position={point} prior={item.m_customData["PortableShips.Transaction"]}");
            // From here the item carries the deploying state and new id; if the steps below fail
            // it keeps them and is not refunded.
            plugin.Busy=true;item.m_customData["PortableShips.State"]="deploying";item.m_customData["PortableShips.Transaction"]=tx;
            try{
                inv.m_onChanged?.Invoke();
                // The ZDO is created 0.3 above the water with the template's persistence, type and
                // distant flags, and is tagged deploy:tx for the identity check in Complete.
                // Health comes from the reinforcement, upgrade or prefab maximum, is adjusted by
                // addons, then scaled: a maximum of 1000 with fraction 0.5 stores 500.
                ZDO zdo=ZDOMan.instance.CreateNewZDO(point+Vector3.up*.3f,type.Prefab.GetStableHashCode());zdo.SetPrefab(type.Prefab.GetStableHashCode());zdo.SetRotation(rotation);ZNetView template=prefab.GetComponent<ZNetView>();zdo.Persistent=template.m_persistent;zdo.SetType(template.m_type);zdo.SetDistant(template.m_distant);zdo.Set("PortableShips.Transaction","deploy:"+tx);zdo.Set("PortableShips.SkidbladnirBoon",item.m_customData.TryGetValue("PortableShips.SkidbladnirBoon",out string boon)&&boon=="1");ShipNaming.Restore(zdo,item);WindHorn.Restore(zdo,item);ShipPortal.Restore(zdo,item);if(upgrades!=null)LongshipUpgradesCompatibility.RestoreBeforeAwake(upgrades,zdo);float restored=HullReinforcement.Restore(zdo,item,type.Prefab,upgrades!=null&&(zdo.GetBool("HealthUpgraded",false)||zdo.GetBool("AshlandsUpgraded",false))?upgrades.MaxHealth:0);if(zdo.GetInt("PortableShips.HullReinforcement",0)==0)restored=upgrades!=null?upgrades.MaxHealth:prefab.GetComponent<WearNTear>().m_health;restored=ShipAddonAPI.Restore(zdo,item,restored);if(ShipAddonAPI.HasHealth(zdo))zdo.Set("PortableShips.HullAppliedMax",restored);zdo.Set(ZDOVars.s_health,restored*fraction);
                // While the init slots point at this ZDO, the ZNetView woken by Instantiate adopts
                // it; the finally clears them even if Instantiate throws.
                ZNetView.m_useInitZDO=true;ZNetView.m_initZDO=zdo;GameObject spawned;try{spawned=UnityEngine.Object.Instantiate(prefab,zdo.GetPosition(),rotation);}finally{ZNetView.m_initZDO=null;ZNetView.m_useInitZDO=false;}
                // Confirms the spawned object is a ship that owns exactly this ZDO before anything
                // else proceeds.
                ZNetView view=spawned.GetComponent<ZNetView>();InputAndFeedback.Require(view&&view.IsValid()&&view.IsOwner()&&view.GetZDO()==zdo&&spawned.GetComponent<Ship>(),"Spawn could not be verified. Item quarantined; check journal before recovery.");
                // Busy stays set here; Complete clears it when it finishes.
                TransactionJournal.Write(tx,"ship-created",zdo.m_uid.ToString());plugin.StartCoroutine(Complete(player,inv,item,view,upgrades,type,tx));
            }catch{plugin.Busy=false;plugin.Error($"Transaction {tx} deployment interrupted. Do not refund automatically; inspect the journal and spawned ship first.");throw;}
            return point;
        }
        internal static IEnumerator Complete(Player player,Inventory inventory,ItemDrop.ItemData item,ZNetView view,UpgradePayload upgrades,ShipType type,string tx)
        {
            // Verification runs only after a frame, a physics step and another frame have passed
            // since the spawn.
            yield return null;yield return new WaitForFixedUpdate();yield return null;
            PortableShipsPlugin plugin=PortableShipsPlugin.Instance;
            try{
                // Player, scene and ownership are rechecked because they can change during the
                // wait.
                InputAndFeedback.Require(player&&Player.m_localPlayer==player&&ZNetScene.instance&&view&&view.IsValid()&&view.IsOwner(),"Deployment interrupted; keep the pending item and check the journal.");
                // The item data, the spawned prefab and the deploy:tx tag stored on the ZDO must
                // still agree.
                Ship spawnedShip=view.GetComponent<Ship>();ShipType spawnedType=ShipIdentification.FromShip(spawnedShip);InputAndFeedback.Require(DeploymentRecoveryPolicy.Matches(item.m_customData,item.m_stack,type.Prefab,spawnedType?.Prefab??"",view.GetZDO().GetString("PortableShips.Transaction","")),"Deployment identity changed; item retained.");
                ShipAddonAPI.Verify(spawnedShip,item);
                HullReinforcement.Verify(view,item);
                if(upgrades!=null){LongshipUpgradesCompatibility.VerifyRestored(upgrades,view.GetComponent<Ship>(),type);}
                // The boon must be installed on the ship exactly when the item recorded it as 1.
                InputAndFeedback.Require(SkidbladnirBoon.IsInstalled(view)==(item.m_customData.TryGetValue("PortableShips.SkidbladnirBoon",out string boon)&&boon=="1"),"Ship boon restoration failed. Check the journal.");
                ShipNaming.Verify(view.GetZDO(),item);WindHorn.Verify(view.GetZDO(),item);ShipPortal.Verify(view.GetZDO(),item);
                LongshipUpgradesCompatibility.SubmitRestoredMap(upgrades,view.GetZDO());
                // The item is removed only after every check passes; clearing the ZDO tag and
                // journaling deploy-commit close the transaction.
                InputAndFeedback.Require(inventory.ContainsItem(item)&&inventory.RemoveItem(item),"Cannot consume the reserved item; ship locked and item quarantined. Check journal.");view.GetZDO().Set("PortableShips.Transaction", "");TransactionJournal.Write(tx,"deploy-commit",view.GetZDO().m_uid.ToString());InputAndFeedback.Say($"{type.Label} deployed{(upgrades==null? "." : " with upgrades restored.")}");
            }catch(Exception ex){plugin.Error($"Transaction {tx}: {ex}");InputAndFeedback.Say($"{ex.Message} Aim at the spawned hull with its item in your inventory and run portableships_recover.");}
            finally{plugin.Busy=false;}
        }
        /// <summary>
        /// Thrown only when the heightmap at the target point is unavailable.
        /// </summary>
        private sealed class TerrainPendingException:InvalidOperationException{}
    }
    /// <summary>
    /// Decides whether a raycast hit lands on a ship's outer hull side while the player is off that
    /// ship.
    /// </summary>
    internal static class ShipHullTarget
    {
        internal static bool IsExterior(Player player,Ship ship,RaycastHit hit)
        {
            if(!IsHullCollider(ship,hit.collider))return false;
            Transform attached=player.GetAttachPoint();bool supported=ShipOccupancy.SupportedByShip(player,ship);
            // Any occupancy result other than Clear, such as standing on or steering this ship,
            // rejects the hit.
            if(ShipOccupancyPolicy.Evaluate(true,attached!=null&&attached.GetComponentInParent<Ship>()==ship,player.GetControlledShip()==ship,player.IsSitting(),player.IsSwimming(),player.GetStandingOnShip()==ship,supported,false)!=ShipOccupancyReason.Clear)return false;
            // Normals mostly along the ship's up axis belong to deck or bottom faces and are
            // rejected.
            if(Mathf.Abs(ship.transform.InverseTransformDirection(hit.normal).y)>.9f)return false;
            Vector3 centre=ship.m_floatCollider?ship.m_floatCollider.transform.TransformPoint(ship.m_floatCollider.center):ship.transform.position;
            Vector3 radial=Vector3.ProjectOnPlane(hit.point-centre,ship.transform.up).normalized;
            // The face must point away from the hull centre, measured across the ship's up axis.
            if(Vector3.Dot(hit.normal,radial)<=0f)return false;
            // The player's position, raised one unit along the ship's up, must lie more than 0.05
            // in front of the face.
            return Vector3.Dot(hit.normal,player.transform.position+ship.transform.up-hit.point)>.05f;
        }
        internal static bool IsHullCollider(Ship ship,Collider collider)
        {
            Transform hull=ship.transform.Find("ship/colliders"),small=ship.transform.Find("ship/smallboat_colliders"),current=collider.transform;
            // && binds tighter than ||, so a collider qualifies if it lies under ship/colliders
            // outside the listed branches, or anywhere under ship/smallboat_colliders.
            return hull&&current.IsChildOf(hull)&&!InBranch(current,hull,"mast")&&!InBranch(current,hull,"mastbox_collider")&&!InBranch(current,hull,"Stairs")&&!InBranch(current,hull,"platformL")&&!InBranch(current,hull,"platformR")&&!InBranch(current,hull,"BarricadeL")&&!InBranch(current,hull,"BarricadeR")||small&&current.IsChildOf(small);
        }
        private static bool InBranch(Transform target,Transform root,string prefix)
        {for(Transform node=target;node&&node!=root;node=node.parent)if(node.name.StartsWith(prefix,System.StringComparison.Ordinal))return true;return false;}
    }
}
