/*
 * Lets a player shrink a fully tamed animal into an inventory item, using a per-animal lease,
 * Harmony guards and a journaled two-phase delete. A client calls
 * AnimalPackingAccess.BeginRequest, the animal's owner answers through the Request RPC, and when
 * the lease succeeds ownership moves to the client, which then runs AnimalPackingService.Pack.
 * While the lease or an "animal-" transaction is on the animal's ZDO, the patches stop its AI,
 * growth, breeding, saddle, naming and interaction methods; damage and healing are blocked only
 * during the transaction. AnimalAppearance records shader tints per renderer and material slot so
 * that Initialize and LateUpdate can reapply them to a spawned animal.
 */
using BepInEx; using HarmonyLib; using System;
using System.Collections; using System.Collections.Generic; using System.Linq;
using System.Reflection; using UnityEngine;
namespace PortableShips {
/// <summary>
/// Added in the Character.Awake postfix to each character that AnimalIdentification recognises, so
/// every such animal, owned or not, can answer lease requests.
/// </summary>
internal sealed class AnimalPackingAccess : MonoBehaviour {
 private const string RequestRpc="PortableShips.RequestAnimal", ReplyRpc="PortableShips.AnimalReply";
 /// <summary>
 /// appearance is set only when a saved appearance decodes in Initialize, and it is reapplied until
 /// appearanceUntil; nextAppearance spaces those reapplications apart.
 /// </summary>
 private Character actor; private ZNetView view; private PackedAnimalState appearance; private float appearanceUntil, nextAppearance;
 /// <summary>
 /// Rejection stays empty until the owner replies; a reply with an empty error is a granted lease,
 /// and Reply ignores answers for any token other than requested.
 /// </summary>
 internal string Rejection=""; private string requested="";
 internal void Initialize(Character target){ actor=target; view=target.GetComponent<ZNetView>();
  view.Register<string>(RequestRpc,Request); view.Register<string,string>(ReplyRpc,Reply);
  // Vector3.zero is the default for a missing key, and the range check on each axis leaves the
  // prefab's own scale in place for it.
  ZDO zdo=view.GetZDO(); Vector3 scale=zdo.GetVec3("PortableShips.AnimalScale",Vector3.zero);
  if(AnimalRules.Number(scale.x,0.05f,20)&&AnimalRules.Number(scale.y,0.05f,20)&&AnimalRules.Number(scale.z,0.05f,20)) actor.transform.localScale=scale;
  PackedAnimalState saved;
  // Decoding is checked against the prefab of the current character, and the tints are then
  // reapplied for two unscaled seconds.
  if(PackedAnimalState.TryDecode(zdo.GetString("PortableShips.AnimalAppearance",""),AnimalIdentification.FromCharacter(target).Prefab,out saved)){appearance=saved;appearanceUntil=Time.unscaledTime+2;}
 }
 /// <summary>
 /// Runs at most every 0.15 unscaled seconds, so about 13 applications fit in the two-second
 /// window; the renderers are reapplied repeatedly because one pass at spawn may be overwritten
 /// later.
 /// </summary>
 private void LateUpdate(){ if(appearance==null||Time.unscaledTime>appearanceUntil||Time.unscaledTime<nextAppearance)return;
  // Any failure clears appearance, so a layout mismatch is logged once rather than on every frame.
  nextAppearance=Time.unscaledTime+0.15f; try{AnimalAppearance.Apply(actor,appearance);}catch(Exception exception){appearance=null;PortableShipsPlugin.Instance.Error("Animal appearance: "+exception.Message);} }
 [HarmonyPatch(typeof(Character),"Awake")] private static class Register{
  private static void Postfix(Character __instance){ if(AnimalIdentification.FromCharacter(__instance)!=null&&!__instance.GetComponent<AnimalPackingAccess>()) __instance.gameObject.AddComponent<AnimalPackingAccess>().Initialize(__instance); }
 }
 /// <summary>
 /// True while an "animal-" transaction is recorded on the ZDO, or while a non-empty lease has an
 /// expiry later than the current network time in ticks; an expired lease no longer blocks
 /// anything, even if it was never released.
 /// </summary>
 internal static bool Reserved(ZNetView view){
  return view&&view.IsValid()&&(view.GetZDO().GetString("PortableShips.Transaction","").StartsWith("animal-",StringComparison.Ordinal)||(!string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.AnimalLease",""))&&ZNet.instance&&view.GetZDO().GetLong("PortableShips.AnimalLeaseExpires",0)>ZNet.instance.GetTime().Ticks));
 }
 /// <summary>
 /// Stricter than Reserved: the caller must own the ZDO, and the lease must hold exactly this token
 /// and still be unexpired.
 /// </summary>
 internal static bool Owns(ZNetView view,string token){ return ZNet.instance&&view&&view.IsValid()&&view.IsOwner()&&view.GetZDO().GetString("PortableShips.AnimalLease","")==token&&view.GetZDO().GetLong("PortableShips.AnimalLeaseExpires",0)>ZNet.instance.GetTime().Ticks; }
 /// <summary>
 /// Claims ownership only if nobody owns the animal, then publishes the local player's Beastbinding
 /// state and force-sends the local player's ZDO to the current owner before the RPC, so that
 /// Request can find and inspect the requester.
 /// </summary>
 internal void BeginRequest(string token){requested=token;Rejection="";if(!view.HasOwner())view.ClaimOwnership();Beastbinding.Publish(Player.m_localPlayer);ZNetView localView=Player.m_localPlayer.GetComponent<ZNetView>();if(view.GetZDO().GetOwner()!=ZNet.GetUID())ZDOMan.instance.ForceSendZDO(view.GetZDO().GetOwner(),localView.GetZDO().m_uid);view.InvokeRPC(RequestRpc,token);}
 /// <summary>
 /// Only the current owner handles the request; on other peers the RPC does nothing and the client
 /// gets no reply.
 /// </summary>
 private void Request(long sender,string token){ if(!view.IsValid()||!view.IsOwner())return;
  // Tokens must be 32-digit GUIDs without separators ("N" format).
  try{InputAndFeedback.Require(Guid.TryParseExact(token,"N",out _),"Invalid animal request.");
   // A repeated request with the same live token is answered as a success without renewing the
   // ten-second lease.
   if(view.GetZDO().GetString("PortableShips.AnimalLease","")==token&&Owns(view,token)){view.InvokeRPC(sender,ReplyRpc,token,"");return;}
   InputAndFeedback.Require(!Reserved(view)&&string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.Transaction","")),"This animal is busy or has an unfinished transaction.");
   // The requester is found by matching the ZDO owner of each player's view to the RPC sender, so
   // its position and flags come from that player's ZDO.
   Player requester=Player.GetAllPlayers().FirstOrDefault(p=>p&&p.GetComponent<ZNetView>()&&p.GetComponent<ZNetView>().IsValid()&&p.GetComponent<ZNetView>().GetZDO().GetOwner()==sender);
   InputAndFeedback.Require(requester&&!requester.IsDead()&&Vector3.Distance(requester.transform.position,actor.transform.position)<=10,"Move closer to the animal.");
   // The message "retry" covers the case where the requester's learned flag has not yet reached
   // this peer.
   InputAndFeedback.Require(requester.GetComponent<ZNetView>().GetZDO().GetBool("PortableShips.BeastbindingLearned",false),"retry");
   AnimalPackingService.ValidateActor(actor);view.GetZDO().Set("PortableShips.AnimalLease",token);
   // The lease lasts ten seconds of network time. The ZDO is force-sent before SetOwner so that
   // the new owner holds the lease data when ownership changes.
   view.GetZDO().Set("PortableShips.AnimalLeaseExpires",ZNet.instance.GetTime().AddSeconds(10).Ticks);ZDOMan.instance.ForceSendZDO(sender,view.GetZDO().m_uid);
   view.GetZDO().SetOwner(sender);view.InvokeRPC(sender,ReplyRpc,token,"");
  }catch(Exception exception){string reason=exception is InvalidOperationException?exception.Message:"Animal reservation failed. Check the PortableShips log.";if(!(exception is InvalidOperationException))PortableShipsPlugin.Instance.Error(exception.ToString());view.InvokeRPC(sender,ReplyRpc,token,reason);}
 }
 /// <summary>
 /// Runs on the requester and only records the outcome; the caller polls Rejection to learn the
 /// result.
 /// </summary>
 private void Reply(long sender,string token,string error){ if(token==requested)Rejection=error; }
 /// <summary>
 /// Clears the lease only when this peer owns it, the token matches and no transaction has been
 /// written, so a pack that is already under way keeps its lock. requested is reset in every case.
 /// </summary>
 internal void Release(string token){if(ZNet.instance&&ZNetScene.instance&&ZDOMan.instance!=null&&view&&view.IsValid()&&view.IsOwner()&&view.GetZDO().GetString("PortableShips.AnimalLease","")==token&&string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.Transaction",""))){view.GetZDO().Set("PortableShips.AnimalLease","");view.GetZDO().Set("PortableShips.AnimalLeaseExpires",0L);}requested="";}
 [HarmonyPatch(typeof(Character),"GetHoverText")]
 private static class Hover {
  /// <summary>
  /// Adds the shrink prompt only for tamed, recognised animals that the local player can act on and
  /// is aiming at directly, once Beastbinding is learned.
  /// </summary>
  private static void Postfix(Character __instance,ref string __result){ Player player=Player.m_localPlayer; if(player&&Beastbinding.Learned(player)&&__instance.IsTamed()&&AnimalIdentification.FromCharacter(__instance)!=null&&InputAndFeedback.CanAct(player)&&AnimalPackingService.AimedAnimal(player)==__instance)__result+="\n[<color=yellow><b>"+PortableShipsPlugin.Instance.PackKey.Value+"</b></color>] Shrink"; }
 }
 /// <summary>
 /// Returning false skips BaseAI.UpdateAI, so a reserved animal stands still and reports no AI
 /// update.
 /// </summary>
 [HarmonyPatch(typeof(BaseAI),"UpdateAI")] private static class PauseAI { private static bool Prefix(BaseAI __instance,ref bool __result){ if(!Reserved(__instance.GetComponent<ZNetView>()))return true; __instance.StopMoving();__result=false;return false; } }
 [HarmonyPatch] private static class PauseLifeCycle {
  /// <summary>
  /// Each of these methods is skipped while the animal is reserved, so growth, breeding, saddle
  /// changes, renaming, stamina and drowning cannot change the state that Pack captures.
  /// </summary>
  private static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(Growup),"GrowUpdate");yield return AccessTools.Method(typeof(Procreation),"Procreate");yield return AccessTools.Method(typeof(Tameable),"RPC_AddSaddle");yield return AccessTools.Method(typeof(Tameable),"RPC_SetName");yield return AccessTools.Method(typeof(Sadle),"RPC_RemoveSaddle");yield return AccessTools.Method(typeof(Sadle),"UpdateStamina");yield return AccessTools.Method(typeof(Sadle),"UpdateDrown");}
  private static bool Prefix(Component __instance){ return !Reserved(__instance.GetComponentInParent<ZNetView>()); }
 }
 /// <summary>
 /// Refuses a rider while the animal is reserved; only the owner sends the negative
 /// "RequestRespons" reply, and other peers just drop the request.
 /// </summary>
 [HarmonyPatch(typeof(Sadle),"RPC_RequestControl")] private static class RiderGuard { private static bool Prefix(Sadle __instance,long sender){ ZNetView view=__instance.GetComponentInParent<ZNetView>();if(!Reserved(view))return true;if(view.IsOwner())view.InvokeRPC(sender,"RequestRespons",false);return false; } }
 /// <summary>
 /// Runs first among prefixes and returns false as the result, so interacting, using an item or
 /// dropping a saddle all fail while the animal is reserved.
 /// </summary>
 [HarmonyPatch] private static class InteractionGuard { private static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(Tameable),"Interact");yield return AccessTools.Method(typeof(Tameable),"UseItem");yield return AccessTools.Method(typeof(Tameable),"DropSaddle");} [HarmonyPriority(Priority.First)] private static bool Prefix(Tameable __instance,ref bool __result){ if(!Reserved(__instance.GetComponent<ZNetView>()))return true; __result=false;return false; } }
 /// <summary>
 /// Blocks damage and healing only once an "animal-" transaction is marked; a plain lease leaves
 /// health changes possible until Pack re-validates.
 /// </summary>
 [HarmonyPatch] private static class CommitDamageGuard { private static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(Character),"RPC_Damage");yield return AccessTools.Method(typeof(Character),"RPC_Heal");} private static bool Prefix(Character __instance){ ZNetView view=__instance.GetComponent<ZNetView>();return !view||!view.IsValid()||!view.GetZDO().GetString("PortableShips.Transaction","").StartsWith("animal-",StringComparison.Ordinal); } }
}
internal static class AnimalPackingService {
 /// <summary>
 /// Casts a ray from the screen centre up to 50 units, then applies the configured PackDistance
 /// measured from the player's eye to the hit point.
 /// </summary>
 internal static Character AimedAnimal(Player player){ Camera camera=Utils.GetMainCamera();if(!camera)return null;Ray ray=camera.ScreenPointToRay(new Vector3(Screen.width/2f,Screen.height/2f));
  int mask=LayerMask.GetMask("Default","static_solid","Default_small","piece","piece_nonsolid","terrain","vehicle","character","character_net","character_noenv","character_ghost");RaycastHit hit;
  if(!InputAndFeedback.AimHit(ray,50,mask,player,out hit)||Vector3.Distance(player.GetEyePoint(),hit.point)>PortableShipsPlugin.Instance.PackDistance.Value)return null;
  // Takes the Character above the collider that was hit, so a hit on any child collider of the
  // animal counts; players are excluded.
  Character actor=hit.collider.GetComponentInParent<Character>();return actor&&!actor.IsPlayer()?actor:null;
 }
 /// <summary>
 /// Checks only the animal itself, so the owner's Request and the client's Pack can both run it.
 /// The order matters: identification must succeed before the version and tame checks can use it.
 /// </summary>
 internal static void ValidateActor(Character actor){InputAndFeedback.Require(actor&&AnimalIdentification.FromCharacter(actor)!=null,"This creature is not a supported permanent tameable animal.");AnimalModCompatibility.RequireVersion(AnimalIdentification.FromCharacter(actor).Prefab);InputAndFeedback.Require(actor.IsTamed(),"Only fully tamed animals can be shrunk.");InputAndFeedback.Require(!actor.IsDead()&&actor.GetHealth()>0,"This animal is no longer alive.");
  ZNetView view=actor.GetComponent<ZNetView>();InputAndFeedback.Require(view&&view.IsValid(),"Animal is no longer available.");
  // An animal with a positive unsummon distance or logout timeout is a temporary summon and is
  // rejected.
  Tameable tame=actor.GetComponent<Tameable>();InputAndFeedback.Require(!tame||(tame.m_unsummonDistance<=0&&tame.m_unsummonOnOwnerLogoutSeconds<=0),"Temporary summons cannot be packed.");
  InputAndFeedback.Require(!tame||!tame.HaveRider(),"Dismount before shrinking the animal.");foreach(Player p in Player.GetAllPlayers()){Transform point=p.GetAttachPoint();InputAndFeedback.Require(!point||point.GetComponentInParent<Character>()!=actor,"A player is still mounted on this animal.");}
  // Every ZNetView under the animal must be its own root view, because only that view's ZDO is
  // destroyed and captured.
  InputAndFeedback.Require(actor.GetComponentsInChildren<ZNetView>(true).All(v=>v==view),"Animal has independently networked attachments. Packing blocked to preserve them.");
  // Any container blocks packing unless the animal is a horse and the container is an unused,
  // empty "SaddlebagContainer".
  foreach(Container container in actor.GetComponentsInChildren<Container>(true))InputAndFeedback.Require(AnimalRules.Horse(AnimalIdentification.FromCharacter(actor).Prefab)&&container.name=="SaddlebagContainer"&&!container.IsInUse()&&container.GetInventory().GetAllItems().Count==0,"Empty and close the animal's storage before shrinking; unsupported storage attachments must be removed.");
  if(AnimalRules.Horse(AnimalIdentification.FromCharacter(actor).Prefab))AnimalModCompatibility.ValidateHorseStorage(actor);
  // Scans every Joint in the scene for one connected to the animal's Rigidbody; this catches carts
  // and tethers attached from outside the animal's hierarchy.
  Rigidbody body=actor.GetComponent<Rigidbody>();InputAndFeedback.Require(!UnityEngine.Object.FindObjectsByType<Joint>(FindObjectsSortMode.None).Any(j=>j.connectedBody==body),"Detach the cart or physical tether before shrinking this animal.");
  // A saddle flag on the ZDO needs a saddle object, a saddle item and a species that AnimalRules
  // allows to be saddled, so that the snapshot can recreate the saddle.
  if(view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash,false))InputAndFeedback.Require(tame&&tame.m_saddle&&tame.m_saddleItem&&AnimalRules.CanSaddle(AnimalIdentification.FromCharacter(actor).Prefab),"Animal's saddle cannot be preserved safely.");}
 /// <summary>
 /// Player-side checks on top of ValidateActor: Beastbinding learned, the same animal still aimed
 /// at, no pending transaction, ward access and a free inventory slot.
 /// </summary>
 internal static void Validate(Player player,Character actor){InputAndFeedback.Require(Beastbinding.Learned(player),"Buy Beastbinding from the Bog Witch for 1,000 coins to shrink tamed animals.");
  InputAndFeedback.Require(actor&&AimedAnimal(player)==actor,"Keep aiming at the same nearby animal.");ValidateActor(actor);InputAndFeedback.Require(string.IsNullOrEmpty(actor.GetComponent<ZNetView>().GetZDO().GetString("PortableShips.Transaction","")),"Animal has an unfinished transaction. Check the journal.");
  InputAndFeedback.Require(PrivateArea.CheckAccess(actor.transform.position,0,true,false),"A ward prevents shrinking this animal.");InputAndFeedback.Require(player.GetInventory().HaveEmptySlot(),"Free an inventory slot before shrinking the animal.");
 }
 /// <summary>
 /// Everything up to the intent record only reads state: the snapshot and item are built, but
 /// nothing is added or changed yet.
 /// </summary>
 internal static void Pack(Player player,Character actor,string token){Validate(player,actor);AnimalType type=AnimalIdentification.FromCharacter(actor);ZNetView view=actor.GetComponent<ZNetView>();InputAndFeedback.Require(AnimalPackingAccess.Owns(view,token),"Animal reservation changed. Try again.");PackedAnimalState state=AnimalSnapshot.Capture(actor,type);string tx=TransactionJournal.NewId();ItemDrop.ItemData item=PackedAnimalItem.Create(type,state,tx);Inventory inventory=player.GetInventory();InputAndFeedback.Require(inventory.CanAddItem(item),"No room for the packed animal.");
  // The intent is journaled before the inventory or the ZDO are touched, and Busy stays true until
  // Complete finishes or a failure clears it.
  TransactionJournal.Write(tx,"animal-pack-intent",$"player={player.GetPlayerID()} animal={type.Prefab} identity={state.Identity} zdo={view.GetZDO().m_uid} hp={state.Health}/{state.MaxHealth} saddle={state.Saddle}");bool marked=false;PortableShipsPlugin.Instance.Busy=true;
  // The steps run in order: add the item, check the lease again, validate again, mark the
  // transaction, journal the delete, then destroy. marked records whether the ZDO lock exists,
  // which decides whether the catch may take the item back.
  try{InputAndFeedback.Require(inventory.AddItem(item)&&inventory.ContainsItem(item),"Unable to reserve an inventory slot.");InputAndFeedback.Require(AnimalPackingAccess.Owns(view,token),"Animal authority changed before packing.");ValidateActor(actor);view.GetZDO().Set("PortableShips.Transaction","animal-pack:"+tx);marked=true;ZDOID id=view.GetZDO().m_uid;ZDOMan manager=ZDOMan.instance;TransactionJournal.Write(tx,"animal-delete-intent",id.ToString());view.Destroy();PortableShipsPlugin.Instance.StartCoroutine(Complete(player,inventory,item,manager,id,tx));}
  catch{PortableShipsPlugin.Instance.Busy=false;if(!marked)inventory.RemoveItem(item);else PortableShipsPlugin.Instance.Error($"Animal packing {tx} interrupted; pending item/lock retained. Check the journal before recovery.");throw;}
 }
 /// <summary>
 /// Waits up to 15 real seconds for the animal's ZDO to disappear, and stops early if the ZDOMan,
 /// the scene or the local player changes.
 /// </summary>
 private static IEnumerator Complete(Player player,Inventory inventory,ItemDrop.ItemData item,ZDOMan manager,ZDOID id,string tx){float until=Time.realtimeSinceStartup+15;while(ZDOMan.instance==manager&&ZNetScene.instance&&player&&Player.m_localPlayer==player&&manager.GetZDO(id)!=null&&Time.realtimeSinceStartup<until)yield return null;
  // Any doubt at the end (context changed, ZDO still present, item gone) leaves the item pending
  // and the journal without a commit, for manual recovery.
  try{if(ZDOMan.instance!=manager||!ZNetScene.instance||!player||Player.m_localPlayer!=player||manager.GetZDO(id)!=null||!inventory.ContainsItem(item)){PortableShipsPlugin.Instance.Error($"Animal pack {tx} acknowledgement uncertain. Keep the pending item and inspect the journal.");InputAndFeedback.Say("Animal pack confirmation interrupted. Keep the pending item and check the journal.");yield break;}
   // Marking the item "ready" and firing m_onChanged happens only after the commit record is
   // written.
   TransactionJournal.Write(tx,"animal-pack-commit",id.ToString());item.m_customData["PortableShips.AnimalState"]="ready";inventory.m_onChanged?.Invoke();InputAndFeedback.Say("Animal safely packed.");
  }finally{PortableShipsPlugin.Instance.Busy=false;}
 }
}
internal static class AnimalAppearance {
 /// <summary>
 /// The float properties map to flag bits 1, 2 and 4 and to Values[0..2]; _Color uses bit 8 with
 /// Values[3..6] and _SkinColor uses bit 16 with Values[7..10].
 /// </summary>
 private static readonly int[] FloatIds={Shader.PropertyToID("_Hue"),Shader.PropertyToID("_Saturation"),Shader.PropertyToID("_Value")};
 private static readonly int ColorId=Shader.PropertyToID("_Color");
 private static readonly int SkinId=Shader.PropertyToID("_SkinColor");
 /// <summary>
 /// Caps the capture at 128 renderers, 16 materials per renderer and 64 tints, and throws rather
 /// than saving a partial appearance.
 /// </summary>
 internal static AnimalTint[] Capture(Character actor){ List<AnimalTint>results=new List<AnimalTint>(); SkinnedMeshRenderer[]renderers=actor.GetComponentsInChildren<SkinnedMeshRenderer>(true);InputAndFeedback.Require(renderers.Length<=128,"Animal has an unsupported appearance layout.");
  for(int r=0;r<renderers.Length;r++){Material[]materials=renderers[r].sharedMaterials;InputAndFeedback.Require(materials.Length<=16,"Animal has too many appearance materials.");
   // Tints are keyed by renderer and material index, so Apply needs the same order from
   // GetComponentsInChildren.
   for(int m=0;m<materials.Length;m++){Material material=materials[m];if(!material)continue;MaterialPropertyBlock block=new MaterialPropertyBlock();renderers[r].GetPropertyBlock(block,m);AnimalTint tint=new AnimalTint{Renderer=r,Material=m};
    // A per-renderer property block override wins over the material value; for example, a material
    // with _Hue and _Color gives Flags 1|8=9, with the hue in Values[0] and the RGBA in
    // Values[3..6].
    for(int i=0;i<FloatIds.Length;i++)if(material.HasProperty(FloatIds[i])){tint.Flags|=1<<i;tint.Values[i]=block.HasFloat(FloatIds[i])?block.GetFloat(FloatIds[i]):material.GetFloat(FloatIds[i]);}
    foreach(var color in new[]{new{Id=ColorId,Bit=8,Offset=3},new{Id=SkinId,Bit=16,Offset=7}})if(material.HasProperty(color.Id)){tint.Flags|=color.Bit;Color value=block.HasColor(color.Id)?block.GetColor(color.Id):material.GetColor(color.Id);tint.Values[color.Offset]=value.r;tint.Values[color.Offset+1]=value.g; tint.Values[color.Offset+2]=value.b; tint.Values[color.Offset+3]=value.a;}
    if(tint.Flags!=0)results.Add(tint);
  }} InputAndFeedback.Require(results.Count<=64,"Animal appearance is too complex to preserve safely.");return results.ToArray(); }
 /// <summary>
 /// Skips the animal entirely when its level differs from the saved one, and throws when a saved
 /// index no longer exists.
 /// </summary>
 internal static void Apply(Character actor,PackedAnimalState state){ if(actor.GetLevel()!=state.Level) return; SkinnedMeshRenderer[]renderers=actor.GetComponentsInChildren<SkinnedMeshRenderer>(true);foreach(var tint in state.Tints){InputAndFeedback.Require(tint.Renderer<renderers.Length&&tint.Material<renderers[tint.Renderer].sharedMaterials.Length,"Animal appearance layout changed. Check the journal.");SkinnedMeshRenderer renderer=renderers[tint.Renderer];MaterialPropertyBlock block=new MaterialPropertyBlock();renderer.GetPropertyBlock(block,tint.Material);
  // Only the flagged properties are written, so unrecorded properties keep whatever the existing
  // block holds.
  for(int i=0;i<FloatIds.Length;i++)if((tint.Flags&(1<<i))!=0)block.SetFloat(FloatIds[i],tint.Values[i]);
  foreach(var color in new[]{new{Id=ColorId,Bit=8,Offset=3},new{Id=SkinId,Bit=16,Offset=7}})if((tint.Flags&color.Bit)!=0)block.SetColor(color.Id,new Color(tint.Values[color.Offset],tint.Values[color.Offset+1],tint.Values[color.Offset+2],tint.Values[color.Offset+3]));
  renderer.SetPropertyBlock(block,tint.Material);
 }
 }}
}
