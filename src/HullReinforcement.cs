/*
 * Adds tiered hull reinforcement to ships and holds the shared helpers the mod uses around it. The
 * reinforcement tier, the last applied maximum and the last external bonus live in the ship's ZDO.
 * Refresh turns them into the WearNTear maximum on every client, and only the owner rescales
 * current health. Begin validates a request and starts a coroutine that reserves the ship, charges
 * materials, bumps the tier and records each step in the transaction journal. Capture, Restore and
 * Verify move the tier through a packed ship item's custom data. Other classes route item use, aim
 * and input, filter miniature parts, build nameplate meshes and register packed animal items.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PortableShips.Compatibility;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PortableShips;
internal sealed class HullReinforcement : MonoBehaviour
{
    /// <summary>
    /// ZDO key holding the maximum that Refresh last applied, so the next Refresh can tell when the
    /// maximum changed and rescale current health.
    /// </summary>
    private const string AppliedMax = "PortableShips.HullAppliedMax";
    /// <summary>
    /// ZDO key caching the Longship Upgrades hull bonus, read by Refresh when that plugin is not
    /// loaded but the upgrade flags are still set.
    /// </summary>
    private const string ExternalMax = "PortableShips.HullExternalMax";
    private Ship ship; private ZNetView view; private WearNTear wear; private bool warned;
    private static LongshipUpgradesApi hullApi;
    internal int Tier { get { return view != null && view.IsValid() ? view.GetZDO().GetInt(HullReinforcementPolicy.TierKey, 0) : 0; } }
    private void Awake() { ship = GetComponent<Ship>(); view = GetComponent<ZNetView>(); wear = GetComponent<WearNTear>(); Refresh(); }
    /// <summary>
    /// Refresh runs every frame and throws through Require on bad state; only the first failure is
    /// logged so a broken ship does not flood the log.
    /// </summary>
    private void LateUpdate() { try { Refresh(); } catch (Exception ex) { if (!warned) { warned = true; PortableShipsPlugin.Instance.Error("Hull reinforcement: " + ex.Message); } } }
    /// <summary>
    /// Returns the Longship Upgrades hull bonus for an upgraded VikingShip and 0 for every other
    /// ship or an unupgraded one. When the ship is upgraded, it throws if the plugin is absent or
    /// its config field is missing or out of range. The Ashlands flag selects the level 2 config
    /// field over level 1.
    /// </summary>
    internal static float ExternalHull(Ship ship)
    {
 var zdo = ship.GetComponent<ZNetView>().GetZDO();
 if (ShipIdentification.FromShip(ship)?.Prefab != "VikingShip" || (!zdo.GetBool("HealthUpgraded") && !zdo.GetBool("AshlandsUpgraded"))) return 0f;
 InputAndFeedback.Require(Chainloader.PluginInfos.ContainsKey("shudnal.LongshipUpgrades"), "Restore Longship Upgrades before changing this reinforced hull.");
 var configuration = (AccessTools.Field((hullApi ?? (hullApi = new LongshipUpgradesApi())).Main,
  zdo.GetBool("AshlandsUpgraded") ? "healthUpgradeLvl2" : "healthUpgradeLvl1")?.GetValue(null) as ConfigEntry<int>);
 InputAndFeedback.Require(configuration != null && configuration.Value > 0 && configuration.Value <= 100000000, "Unsupported Longship Upgrades hull health configuration.");
 return configuration.Value;
    }
    /// <summary>
    /// Recomputes the maximum hull health and applies it locally, then, as owner only, rescales
    /// stored health and persists the applied and external values. Ships with tier 0 and no addon
    /// health are left untouched.
    /// </summary>
    internal void Refresh()
    {
        if (view == null || !view.IsValid() || (Tier == 0 && !ShipAddonAPI.HasHealth(view.GetZDO()))) return;
        InputAndFeedback.Require(HullReinforcementPolicy.ValidTier(Tier), "Invalid saved hull reinforcement tier; ship unchanged.");
        var zdo = view.GetZDO();
        // Asks Longship Upgrades for the bonus when it is loaded or when no upgrade flag is set
        // (ExternalHull then returns 0). If the flags are set but the plugin is gone, it falls
        // back to the cached ExternalMax so the maximum does not drop.
        float externalHull = Chainloader.PluginInfos.ContainsKey("shudnal.LongshipUpgrades") || (!zdo.GetBool("HealthUpgraded") && !zdo.GetBool("AshlandsUpgraded")) ? ExternalHull(ship) : zdo.GetFloat(ExternalMax);
        float target = HullReinforcementPolicy.Maximum(ShipIdentification.FromShip(ship).Prefab, Tier, externalHull);
        target = ShipAddonAPI.Maximum(zdo, target);
        // If no maximum was ever stored, the current WearNTear maximum counts as applied, so the
        // first Refresh rescales health from it.
        float applied = zdo.GetFloat(AppliedMax, wear.m_health);
        wear.m_health = target;
        if (!view.IsOwner()) return;
        if (Math.Abs(applied-target)>.01f)
        {
            // Keeps the same health fraction across the change: with applied 1000, target 1500 and
            // stored health 800, the fraction is 0.8 and the new health is 1200. The new value is
            // broadcast so every client shows it.
            float health=HullReinforcementPolicy.Rescale(zdo.GetFloat(ZDOVars.s_health, applied), applied, target);
            zdo.Set(ZDOVars.s_health, health); view.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", health);
        }
        if (zdo.GetFloat(AppliedMax) != target) zdo.Set(AppliedMax, target);
        if (zdo.GetFloat(ExternalMax)!=externalHull) zdo.Set(ExternalMax,externalHull);
    }
    /// <summary>
    /// Accepts hits on the side where the local x is above 0.25, only below tier 3, and near the
    /// helm only once the Skidbladnir boon is installed.
    /// </summary>
    internal bool Target(RaycastHit hit)
    { Vector3 local = ship.transform.InverseTransformPoint(hit.point); return local.x > .25f && Tier < 3 && (SkidbladnirBoon.IsInstalled(view) || !SkidbladnirBoon.NearHelm(ship, hit.point)); }
    internal string Hover()
    {
        string text = "Hull Reinforcement · Tier " + (Tier + 1) + "/3";
        // A fully reinforced hull shows no prompt at all, so the header built above is dropped.
        if (Tier == 3) return "";
        // The listed bonuses 50, 100 and 200 percent match the policy multipliers 1.5, 2 and 3 for
        // the next tier.
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] Reinforce hull (+" + (new[] { 50, 100, 200 })[Tier] + "% vanilla HP)";
        for (int i = 0; i < 2;i++)
         { GameObject item = ObjectDB.instance.GetItemPrefab(HullReinforcementPolicy.Costs[Tier][i]); text += "\n" + HullReinforcementPolicy.Amounts[i] + " " + (item != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : HullReinforcementPolicy.Costs[Tier][i]); }
     return Localization.instance.Localize(text);
    }
    /// <summary>
    /// Throws unless the ship is still at the expected tier, is aimed at a valid hull spot, has no
    /// open transaction, passes the ward check, has a readable external hull and the player can
    /// pay. Request calls it again on every frame so nothing changes unnoticed while it waits.
    /// </summary>
    private void Validate(Player player, int expected)
    {
 InputAndFeedback.Require(view != null && view.IsValid() && Tier == expected && expected < 3, "Hull reinforcement changed or is already complete.");
 RaycastHit eligible;
 InputAndFeedback.Require(ShipPackingService.AimedShip(player,out eligible) == ship && Target(eligible), "Aim at the right outer hull from outside to reinforce it.");
 InputAndFeedback.Require(string.IsNullOrEmpty(view.GetZDO().GetString("PortableShips.Transaction", "")), "Ship has an unfinished transaction. Check the journal.");
 InputAndFeedback.Require(PrivateArea.CheckAccess(ship.transform.position,0f,true,false),"A ward prevents upgrading this ship.");
 // Called only for its checks: it throws when an upgraded longship can no longer read its Longship
 // Upgrades health.
 ExternalHull(ship);
 var inventory = player.GetInventory();
 var materials = inventory.GetAllItems().ToArray();
 InputAndFeedback.Require(BoonCostPlan.TryCreate(materials.Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : "").ToArray(), materials.Select(i => i.m_stack).ToArray(), HullReinforcementPolicy.Costs[expected], HullReinforcementPolicy.Amounts, out _), "Missing hull reinforcement materials. Check the hull's recipe.");
    }
    /// <summary>
    /// The tier is captured before the coroutine starts so a tier change made elsewhere fails
    /// validation. The completion callback releases the reservation and clears Busy in a finally
    /// block, so Busy is reset even if the release throws.
    /// </summary>
    internal void Begin(Player player) { ShipCast.CheckPlayer(player); int previous = Tier; Validate(player, previous); var access=GetComponent<ShipPackingAccess>(); var token=TransactionJournal.NewId(); ShipCast.Start(Request(player,access,token,previous),delegate{try{if(access)access.Release(token);}finally{PortableShipsPlugin.Instance.Busy=false;}}); }
    /// <summary>
    /// Waits up to 5 real-time seconds for this client to own the reservation, then charges and
    /// commits. Any Require failure aborts the coroutine. The journal and the Transaction marker
    /// show where an interrupted run stopped.
    /// </summary>
    private IEnumerator Request(Player player,ShipPackingAccess access,string token,int previous)
    {
 access.BeginHullRequest(token,previous);
 float end=Time.realtimeSinceStartup+5f;
 while(!ShipPackingAccess.OwnsReservation(view,token))
 { ShipCast.CheckPlayer(player); Validate(player,previous); InputAndFeedback.Require(string.IsNullOrEmpty(access.Rejection),access.Rejection); InputAndFeedback.Require(Time.realtimeSinceStartup<end,"Ship did not respond. Try reinforcing again."); yield return null; }
 Validate(player,previous); InputAndFeedback.Require(ShipPackingAccess.OwnsReservation(view,token),"Hull reservation changed. Try again.");
 var inventory=player.GetInventory(); var allItems=inventory.GetAllItems().ToArray();
 // The cost plan is built again from a fresh inventory snapshot, because items may have moved
 // while waiting. Its keys are indexes into allItems and its values are the amounts to remove.
 Dictionary<int,int> cost; InputAndFeedback.Require(BoonCostPlan.TryCreate(allItems.Select(i=>i.m_dropPrefab!=null?i.m_dropPrefab.name:"").ToArray(),allItems.Select(i=>i.m_stack).ToArray(),HullReinforcementPolicy.Costs[previous],HullReinforcementPolicy.Amounts,out cost),"Hull materials changed.");
 Refresh();
 // The maximum before the tier change, taken after a Refresh so it already includes the current
 // external and addon bonuses.
 float previousMaximum=wear.m_health;
 TransactionJournal.Write(token,"reinforcement-intent","ship="+view.GetZDO().m_uid+" tier="+(previous+1));
 view.GetZDO().Set("PortableShips.Transaction","reinforcement:"+token);
 foreach(var material in cost)
  { TransactionJournal.Write(token,"reinforcement-cost-intent",allItems[material.Key].m_dropPrefab.name+":"+material.Value);
    // Each removal is journaled before it happens and checked for ownership, presence and stack
    // size, so a partial payment leaves a record of what was taken.
    InputAndFeedback.Require(view.IsOwner()&&inventory.ContainsItem(allItems[material.Key])&&allItems[material.Key].m_stack>=material.Value&&inventory.RemoveItem(allItems[material.Key],material.Value),"Hull payment interrupted. Keep the journal for recovery."); }
 InputAndFeedback.Require(view.IsOwner(),"Hull authority changed. Check the journal.");
 // Storing the old maximum as applied makes the next Refresh see a changed maximum and rescale
 // current health from it.
 view.GetZDO().Set(AppliedMax,previousMaximum); view.GetZDO().Set(HullReinforcementPolicy.TierKey,previous+1);
 Refresh();
 TransactionJournal.Write(token,"reinforcement-commit",view.GetZDO().m_uid.ToString());
 view.GetZDO().Set("PortableShips.Transaction","");
 InputAndFeedback.Say("Hull reinforced to tier "+Tier+". Maximum HP: "+wear.m_health.ToString("0"));
    }
    /// <summary>
    /// Copies the ship's tier into a packing item as an invariant-culture string and throws on an
    /// out-of-range tier.
    /// </summary>
    internal static void Capture(Ship ship,ItemDrop.ItemData item)
    { var zdo=ship.GetComponent<ZNetView>().GetZDO(); int tier=zdo.GetInt(HullReinforcementPolicy.TierKey,0); InputAndFeedback.Require(HullReinforcementPolicy.ValidTier(tier),"Invalid hull reinforcement data."); item.m_customData[HullReinforcementPolicy.TierKey]=tier.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Writes the packed tier into a new ship's ZDO and returns its maximum. For reinforced tiers
    /// it also stores the applied and external maxima, so the first Refresh sees no change and
    /// leaves the restored health as it is.
    /// </summary>
    internal static float Restore(ZDO zdo,ItemDrop.ItemData item,string ship,float external)
    { int tier; InputAndFeedback.Require(HullReinforcementPolicy.Read(item.m_customData,out tier),"Invalid packed hull reinforcement."); zdo.Set(HullReinforcementPolicy.TierKey,tier); float maximum=HullReinforcementPolicy.Maximum(ship,tier,external); if(tier>0){zdo.Set(AppliedMax,maximum);zdo.Set(ExternalMax,external);} return maximum; }
    /// <summary>
    /// Checks after unpacking that the ZDO tier matches the item and that a Refresh yields the
    /// expected maximum, within 0.01, including the addon adjustment.
    /// </summary>
    internal static void Verify(ZNetView view, ItemDrop.ItemData item)
    { int tier; InputAndFeedback.Require(HullReinforcementPolicy.Read(item.m_customData,out tier)&&view.GetZDO().GetInt(HullReinforcementPolicy.TierKey,0)==tier,"Hull reinforcement restoration failed."); var reinforcement=view.GetComponent<HullReinforcement>();InputAndFeedback.Require(reinforcement!=null,"Hull reinforcement is still initializing.");reinforcement.Refresh(); if(tier>0){ShipType shipType=ShipIdentification.FromShip(reinforcement.ship);float expected=ShipAddonAPI.Maximum(view.GetZDO(),HullReinforcementPolicy.Maximum(shipType.Prefab,tier,ExternalHull(reinforcement.ship)));InputAndFeedback.Require(Math.Abs(reinforcement.wear.m_health-expected)<.01f,"Reinforced hull maximum health did not restore.");} }
}
internal static class HullReinforcementPolicy
{
    internal const string TierKey = "PortableShips.HullReinforcement";
    internal static bool ValidTier(int tier) { return tier >= 0 && tier <= 3; }
    internal static float Vanilla(string ship) { switch (ship){ case "Karve": return 500f; case "VikingShip": return 1000f; case "VikingShip_Ashlands": return 3000f; default: throw new ArgumentException("Unsupported ship");} }
    /// <summary>
    /// Tier 0 takes the larger of vanilla and the external bonus. Higher tiers multiply vanilla and
    /// add the bonus: VikingShip at tier 2 with an external 500 gives 1000*2+500 = 2500. An unknown
    /// ship name throws through Vanilla.
    /// </summary>
    internal static float Maximum(string ship,int tier,float externalHull)
    { if(!ValidTier(tier)||float.IsNaN(externalHull)||float.IsInfinity(externalHull)||externalHull<0||externalHull>100000000)throw new ArgumentException("Invalid reinforcement health"); float baseHealth=Vanilla(ship); if(tier==0)return Math.Max(baseHealth,externalHull); float multiplier=tier==1?1.5f:tier==2?2f:3f; return baseHealth*multiplier+externalHull; }
    /// <summary>
    /// Indexed by the current tier, giving the two materials needed to reach the next tier. Amounts
    /// gives their counts, 10 of the first and 20 of the second.
    /// </summary>
    internal static readonly string[][] Costs={new[]{"Bronze","FineWood"},new[]{"Iron","ElderBark"},new[]{"BlackMetal","YggdrasilWood"}};
    internal static readonly int[] Amounts={10,20};
    /// <summary>
    /// Items without a schema key are rejected. Schema values other than "7" are accepted only when
    /// no tier key exists, which leaves tier 0. Under schema "7" the tier text must be exactly one
    /// digit from 0 to 3. The trailing comparison only assigns the parsed digit and is always true.
    /// </summary>
    internal static bool Read(IDictionary<string,string> data,out int tier)
    { tier=0; string schema; if(!data.TryGetValue("PortableShips.Schema",out schema)) return false; if(schema!="7") return !data.ContainsKey(TierKey); string text;return data.TryGetValue(TierKey,out text)&&(text=="0"||text=="1"||text=="2"||text=="3")&&(tier=text[0]-'0')>=0; }
    /// <summary>
    /// The health fraction is clamped to the range 0 to 1 before scaling, so an overfull or
    /// negative stored health cannot carry over. A previous or next maximum that is zero or less
    /// throws.
    /// </summary>
    internal static float Rescale(float health,float previous,float next)
    { if(float.IsNaN(health)||float.IsInfinity(health)||float.IsNaN(previous)||float.IsInfinity(previous)||previous<=0||float.IsNaN(next)||float.IsInfinity(next)||next<=0)throw new ArgumentException("Invalid hull health transition"); return Math.Max(0f,Math.Min(1f,health/previous))*next; }
}
/// <summary>
/// Harmony prefix: returning false skips the game's own UseItem. Packed animals and packed ships
/// are always swallowed, but deployment starts only for the local player using a hotbar key while
/// input is allowed. Any other item returns true and is used normally.
/// </summary>
[HarmonyPatch(typeof(Humanoid),"UseItem")] internal static class UsePackedItem { private static bool Prefix(Humanoid __instance,Inventory inventory,ItemDrop.ItemData item,bool fromInventoryGui)
 { if(AnimalIdentification.FromItem(item)!=null){ if(__instance==Player.m_localPlayer&&!fromInventoryGui&&InputAndFeedback.CanAct(Player.m_localPlayer)){ PortableShipsPlugin.Instance.Run(()=>AnimalCast.BeginDeployment(Player.m_localPlayer,inventory,item),false);} return false; }
   if(!PackedShipItem.IsPacked(item)) return true; if(__instance==Player.m_localPlayer&&!fromInventoryGui&&InputAndFeedback.CanAct(Player.m_localPlayer)) PortableShipsPlugin.Instance.Run(()=>ShipCast.BeginDeployment(Player.m_localPlayer,inventory,item),false); return false; } }
internal static class InputAndFeedback
{
 /// <summary>
 /// Needs a live scene and network and the result of Player's private TakeInput, which is called
 /// through a delegate created once from reflection.
 /// </summary>
 internal static bool CanAct(Player player)
 { return ZNetScene.instance!=null&&ZNet.instance!=null&&TakeInput(player); }
 internal static void Say(string message){Player.m_localPlayer?.Message(MessageHud.MessageType.Center,message);}
 /// <summary>
 /// Failures across the mod are thrown as InvalidOperationException with a message for the user, so
 /// callers stop at the first unmet condition.
 /// </summary>
 internal static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
 /// <summary>
 /// Scans every hit in order of distance and returns the first one whose collider does not belong
 /// to the given player, so the player's own body cannot block aim.
 /// </summary>
 internal static bool AimHit(Ray ray,float distance,int mask,Player player,out RaycastHit hit)
 { foreach(var candidate in Physics.RaycastAll(ray,distance,mask,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)) if(candidate.collider.GetComponentInParent<Player>()!=player){hit=candidate;return true;} hit=default(RaycastHit);return false; }
 private static readonly Func<Player,bool> TakeInput=AccessTools.MethodDelegate<Func<Player,bool>>(AccessTools.Method(typeof(Player),"TakeInput"));
}
internal static class MiniatureShipParts
{
 internal static bool IsHull(string path){return path=="ship/visual_new/hull"||path=="ship/visual/hull_new/hull";}
 internal static bool IsMast(string path){return path=="ship/mast/mast"||path=="ship/visual/mast/mast";}
 /// <summary>
 /// Needs both a karve_sail folder in the path and a final karve_sail segment, as in
 /// "a/karve_sail/b/karve_sail".
 /// </summary>
 internal static bool IsSail(string path){return path.Contains("/karve_sail/") && path.EndsWith("/karve_sail", StringComparison.Ordinal);}
 /// <summary>
 /// The path is lowercased first, and any segment naming water effects, seats, colliders, worn or
 /// broken variants or similar excludes the whole part. Other parts are kept if active, or if they
 /// are a hull, mast or sail or lie under a new hull visual, even when inactive.
 /// </summary>
 internal static bool Include(string path,bool hierarchyActive)
 { path=path.ToLowerInvariant(); foreach(var part in path.Split('/')) if(part.Contains("watermask")||part=="watereffects"||part=="surfaceeffects"||part=="customize"||part=="unused"||part.StartsWith("sit_box",StringComparison.Ordinal)||part=="box"||part.Contains("cloth_collider")||part=="sail_full"||part=="open"||part=="visual_worn"||part=="visual_broken"||part=="hull_worn"||part=="hull_broken") return false;
  return hierarchyActive||IsHull(path)||IsMast(path)||IsSail(path)||path.StartsWith("ship/visual_new/",StringComparison.Ordinal)||path.StartsWith("ship/visual/hull_new/",StringComparison.Ordinal); }
}
internal static class NameplateBoardVisual
{
 internal const float Back=.03f,Thickness=.035f,Ink=.077f;
 /// <summary>
 /// Subdivides each source triangle into a 12-step barycentric grid, giving 91 vertices and 144
 /// triangles each. Every point is projected after normalizing it to the mesh bounds. Vertices are
 /// not shared between source triangles.
 /// </summary>
 internal static Mesh Build(Mesh source,float width,float height,Func<float,float,float,Vector3> project)
 { var vertices=source.vertices;var uv=source.uv;var triangles=source.triangles;var bounds=source.bounds;var output=new List<Vector3>();var coordinates=new List<Vector2>();var indices=new List<int>();
  for(int t=0;t<triangles.Length;t+=3)
  {
   int a=triangles[t],b=triangles[t+1],c=triangles[t+2];var grid=new int[13,13];
   for(int i=0;i<=12;i++)for(int j=0;j<=12-i;j++)
   {float u=i/12f,v=j/12f;var sourcePoint=vertices[a]+(vertices[b]-vertices[a])*u+(vertices[c]-vertices[a])*v;float nx=(sourcePoint.x-bounds.center.x)/Mathf.Max(bounds.size.x,.001f)*width,ny=(sourcePoint.y-bounds.center.y)/Mathf.Max(bounds.size.y,.001f)*height,nz=Back+(.5f-(sourcePoint.z-bounds.center.z)/Mathf.Max(bounds.size.z,.001f))*Thickness;grid[i,j]=output.Count;output.Add(project(nx,ny,nz));
    // The source UVs are interpolated only when every vertex has one; otherwise the board-plane
    // coordinates stand in as UVs.
    coordinates.Add(uv.Length==vertices.Length?uv[a]+(uv[b]-uv[a])*u+(uv[c]-uv[a])*v:new Vector2(nx,ny));}
   // Each grid cell gives an upright triangle and, except on the diagonal edge, an inverted one:
   // 78 plus 66 makes 144.
   for(int i=0;i<12;i++)for(int j=0;j<12-i;j++){indices.AddRange(new[]{grid[i,j],grid[i+1,j],grid[i,j+1]});if(j<12-i-1)indices.AddRange(new[]{grid[i+1,j],grid[i+1,j+1],grid[i,j+1]});}
  }
  var mesh=new Mesh{name="PortableShips_CurvedWoodNameplate"};mesh.SetVertices(output);mesh.SetUVs(0,coordinates);mesh.SetTriangles(indices,0);mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
 }
}
internal static class NameplateCurve
{
 /// <summary>
 /// Fills non-finite samples in place and succeeds only if at least two and at least two thirds of
 /// them, rounded up, are finite. With [NaN,2,NaN,6,8,9], four of six are known and the result is
 /// [2,2,4,6,8,9]. An empty array returns false.
 /// </summary>
 internal static bool TryFill(float[] samples)
 { int known=0,first=-1;for(int i=0;i<samples.Length;i++)if(!float.IsNaN(samples[i])&&!float.IsInfinity(samples[i])){known++;if(first<0)first=i;}
  // Leading gaps copy the first known value; interior gaps are filled by linear interpolation
  // below, and trailing gaps copy the last known value.
  if(known<Math.Max(2,(samples.Length*2+2)/3))return false;for(int i=0;i<first;i++)samples[i]=samples[first];
  int left=first;for(int i=first+1;i<samples.Length;i++)if(!float.IsNaN(samples[i])&&!float.IsInfinity(samples[i]))
  {for(int gap=left+1;gap<i;gap++)samples[gap]=samples[left]+(samples[i]-samples[left])*((gap-left)/(float)(i-left));left=i;}
  for(int i=left+1;i<samples.Length;i++)samples[i]=samples[left];return true;
 }
}
internal static class PackedAnimalItem
{
    private static bool registered;
    /// <summary>
    /// Registers one custom item per animal type, based on the Crystal item, and only once per run.
    /// On any failure it logs the error and leaves registered false, so a later call tries again.
    /// </summary>
    internal static void Register()
    {
        if (registered) return;
        try
        {
            foreach (AnimalType type in AnimalIdentification.Types)
            {
                GameObject animal = Jotunn.Managers.PrefabManager.Instance.GetPrefab(type.Prefab);
                // Prefabs starting with "rae_" or ending with "_TW" skip the check for a Character
                // and a CapsuleCollider; every other animal must have both.
                if (!type.Prefab.StartsWith("rae_", StringComparison.Ordinal) && !type.Prefab.EndsWith("_TW", StringComparison.Ordinal))
                    InputAndFeedback.Require(animal && animal.GetComponent<Character>() && animal.GetComponent<CapsuleCollider>(),
                        "Native animal unavailable: " + type.Prefab);
                Jotunn.Entities.CustomItem custom = new Jotunn.Entities.CustomItem(type.Item, "Crystal");
                ItemDrop.ItemData item = custom.ItemDrop.m_itemData;
                // SharedData is swapped for a memberwise copy before editing, so the name and
                // stats below are written to a separate object.
                item.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(item.m_shared, null);
                item.m_shared.m_name = "Packed " + type.Label;
                item.m_shared.m_description = "A living tamed " + type.Label + " held by Beastbinding. Put in your hotbar, aim at clear ground and use its number key. Keep aiming for 2.5 seconds to release it.";
                item.m_shared.m_icons = new[]{AnimalIcons.For(type)};
                item.m_shared.m_maxStackSize = 1; item.m_shared.m_weight = 5; item.m_shared.m_value = 0;
                item.m_shared.m_maxQuality = 1; item.m_shared.m_teleportable = true;
                item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                item.m_dropPrefab = custom.ItemPrefab;
                InputAndFeedback.Require(Jotunn.Managers.ItemManager.Instance.AddItem(custom), "Animal item registration failed: " + type.Item);
            }
            registered = true;
            PortableShipsPlugin.Instance.LogInfo("Registered 27 packed animal prefabs for Beastbinding (12 vanilla and optional OdinHorse/Monstrum forms).");
        }
        catch (Exception ex) { PortableShipsPlugin.Instance.Error("Packed animal registration: " + ex); }
    }
    /// <summary>
    /// Builds a single packed animal item marked "packing" with its transaction id. It throws
    /// unless the item prefab is registered with both ObjectDB and ZNetScene as the same object.
    /// </summary>
    internal static ItemDrop.ItemData Create(AnimalType type, PackedAnimalState state, string tx)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(type.Item);
        InputAndFeedback.Require(prefab && ZNetScene.instance.GetPrefab(type.Item) == prefab, "Packed animal item not registered.");
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_stack = 1;
        item.m_customData["PortableShips.Animal"] = state.Encode();
        item.m_customData["PortableShips.AnimalTransaction"] = tx; item.m_customData["PortableShips.AnimalState"] = "packing";
        Apply(item, type); return item;
    }
    /// <summary>
    /// Gives the item its own shallow copy of SharedData so its per-animal name and description
    /// apply to that item alone. When the stored state does not decode for this prefab, only a
    /// generic name is set.
    /// </summary>
    internal static void Apply(ItemDrop.ItemData item, AnimalType type)
    {
        ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(item.m_shared, null);
        shared.m_icons = new[] { AnimalIcons.For(type) }; shared.m_value = 0; shared.m_maxStackSize = 1;
        string encoded; PackedAnimalState state;
        if (item.m_customData.TryGetValue("PortableShips.Animal", out encoded) && PackedAnimalState.TryDecode(encoded, type.Prefab, out state))
        {
            shared.m_name = state.Name.Length > 0 ? AnimalRules.Display(state.Name) : "Packed " + type.Label;
            // The star count shown is the level minus one.
            shared.m_description = type.Label + " · " + (state.Level - 1) + " star(s)\nHealth: " + state.Health.ToString("0.##") + " / " + state.MaxHealth.ToString("0.##") + (state.Saddle ? "\nSaddle installed" : "") + "\nAim at clear ground and use from the hotbar. Keep aiming for 2.5 seconds to release. Appearance and name are preserved.";
        }
        else shared.m_name = "Packed " + type.Label;
        item.m_shared = shared;
    }
    /// <summary>
    /// Returns the decoded state, or throws when the data is missing, pending or does not fit the
    /// prefab and stack.
    /// </summary>
    internal static PackedAnimalState Validate(ItemDrop.ItemData item, AnimalType type)
    {
        PackedAnimalState state; InputAndFeedback.Require(PackedAnimalState.TryItem(item.m_customData, type.Prefab, item.m_stack, out state), "Animal item has invalid or pending data. Keep it and check the PortableShips journal.");
        return state;
    }
}
