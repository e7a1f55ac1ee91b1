/*
 * Recovers a ship deployment that was interrupted while its item was marked deploying, and draws a
 * curved name board with lettering on a ship's hull. Recovery starts from a console command: Begin
 * checks the player, the aimed hull and exactly one inventory item whose transaction matches the
 * ship's lock. ShipCast then runs Request, which waits for the ship's reservation before handing
 * off to ShipDeploymentService.Complete. The cast's cleanup releases the reservation and clears
 * the plugin's Busy flag. HullInscription lays the name out with TextMesh Pro, probes the hull
 * with raycasts to fit a board to its curve, and swaps in new meshes only when the whole build
 * succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace PortableShips
{
 internal static class DeploymentRecoveryPolicy
 {
  /// <summary>
  /// True only for a single-item stack marked deploying whose transaction id parses as a Guid in N
  /// format and whose packed ship equals prefab. actualPrefab must also equal prefab, and the
  /// ship's lock must read deploy: followed by that same id. A missing key makes the check fail
  /// rather than throw.
  /// </summary>
  internal static bool Matches(IDictionary<string,string> data,int stack,string prefab,string actualPrefab,string shipLock)
  {
   string state,tx,packedShip;
   return stack==1 && data.TryGetValue("PortableShips.State",out state) && state=="deploying" && data.TryGetValue("PortableShips.Transaction",out tx) && Guid.TryParseExact(tx,"N",out _) && data.TryGetValue("PortableShips.Ship",out packedShip) && packedShip==prefab && actualPrefab==prefab && shipLock=="deploy:"+tx;
  }
 }
 internal static class DeploymentRecovery
 {
  internal static void Register()
  {
   new Terminal.ConsoleCommand("portableships_recover","Aim at an interrupted summoned ship with its pending item in your inventory. Verifies it and completes deployment; never spawns another ship.",_=>{PortableShipsPlugin.Instance.Run(Begin,false);});
  }
  /// <summary>
  /// Every Require here comes before any request, reservation or journal write, so failing one
  /// leaves the item and ship untouched.
  /// </summary>
  static void Begin()
  {
   Player player=Player.m_localPlayer;
   InputAndFeedback.Require(player && ZNet.instance && ZNetScene.instance,"Enter the world containing the interrupted ship first.");
   CheckPlayer(player);
   Ship ship=ShipPackingService.AimedShip(player);
   InputAndFeedback.Require(ship,"Stand outside and aim at the interrupted ship's hull.");
   global::ZNetView view=ship.GetComponent<global::ZNetView>();
   ShipType type=ShipIdentification.FromShip(ship);
   // The prefab is passed as both expected and actual because items were already filtered to the
   // aimed ship's type. The lock is read from the ship's ZDO with an empty default, which can
   // never equal deploy: plus an id.
   ItemDrop.ItemData[] pending=player.GetInventory().GetAllItems().Where(i=>ShipIdentification.FromItem(i)==type && DeploymentRecoveryPolicy.Matches(i.m_customData,i.m_stack,type.Prefab,type.Prefab,view.GetZDO().GetString("PortableShips.Transaction",""))).ToArray();
   // Both no match and duplicate matches stop here, so an ambiguous inventory never picks an item.
   InputAndFeedback.Require(pending.Length==1,"Need exactly one matching pending item and its locked ship in this world. Nothing changed.");
   ItemDrop.ItemData item=pending[0];string validation;
   // Validation runs on a copy of the custom data with the state forced to ready, so the payload
   // is checked as a normal packed item without altering the item. TryRead's message becomes the
   // failure text.
   InputAndFeedback.Require(PackedShipPayload.TryRead(new Dictionary<string,string>(item.m_customData){["PortableShips.State"]="ready"},type.Prefab,item.m_stack,out _,out validation),validation);
   ShipAddonAPI.Validate(item);
   PortableShips.Compatibility.UpgradePayload upgrades=PortableShips.Compatibility.LongshipUpgradesCompatibility.Read(item,type);
   InputAndFeedback.Require(PrivateArea.CheckAccess(ship.transform.position,0,true,false),"A ward prevents recovery here.");
   ShipPackingAccess access=ship.GetComponent<ShipPackingAccess>();
   InputAndFeedback.Require(access,"Ship still initializing.");
   string tx=item.m_customData["PortableShips.Transaction"];
   // Cleanup releases this transaction's reservation if the access component still exists, and the
   // finally clears Busy even if Release throws.
   ShipCast.Start(Request(player,ship,view,type,access,item,upgrades,tx),()=>{try{if(access)access.Release(tx);}finally{PortableShipsPlugin.Instance.Busy=false;}});
  }
  static void CheckPlayer(Player player)
  {
   // Used by Begin and on every polling frame of Request, so dying, teleporting, attacking,
   // dodging or queueing an action at any point aborts recovery.
   InputAndFeedback.Require(player&&player==Player.m_localPlayer&&!player.IsDead()&&!player.IsTeleporting()&&!player.InAttack()&&!player.InDodge()&&player.GetActionQueueCount()==0,"Finish your current action before recovering the ship.");
  }
  static IEnumerator Request(Player player,Ship ship,global::ZNetView view,ShipType type,ShipPackingAccess access,ItemDrop.ItemData item,PortableShips.Compatibility.UpgradePayload upgrades,string tx)
  {
   TransactionJournal.Write(tx,"deploy-recovery-request",view.GetZDO().m_uid.ToString());
   access.BeginRecoveryRequest(tx);
   // Authority must arrive within five real-time seconds; realtimeSinceStartup keeps the limit
   // independent of time scale.
   float deadline=Time.realtimeSinceStartup+5;
   // Each frame rechecks player state, aim and any rejection reported by the access component, so
   // the first failure ends the coroutine before completion starts.
   while(!ShipPackingAccess.OwnsReservation(view,tx))
   {
    CheckPlayer(player);InputAndFeedback.Require(ship&&ShipPackingService.AimedShip(player)==ship,"Keep aiming at the same hull during recovery.");
    InputAndFeedback.Require(string.IsNullOrEmpty(access.Rejection),access.Rejection);
    InputAndFeedback.Require(Time.realtimeSinceStartup<deadline,"Recovery authority timed out. Nothing consumed.");
    yield return null;
   }
   // The completion coroutine is stepped by hand and each yielded value is passed through, so
   // ShipCast sees its waits as if Request yielded them.
   IEnumerator completion=ShipDeploymentService.Complete(player,player.GetInventory(),item,view,upgrades,type,tx);
   while(completion.MoveNext()) yield return completion.Current;
  }
 }
 internal sealed class HullInscription:MonoBehaviour
 {
  internal TMPro.TMP_FontAsset Font;
  internal MeshFilter BoardSource;
  readonly List<GameObject> parts=new List<GameObject>();
  readonly List<Mesh> meshes=new List<Mesh>();
  readonly List<Material> materials=new List<Material>();
  TMPro.TextMeshPro generator;
  string lastName;MeshRenderer lastHull;Vector3 lastAnchor;float retry;string lastFailure;
  internal void Render(Ship ship,Vector3 anchor,Vector3 normal,string name,MeshRenderer hull)
  {
   // An unchanged name and hull with the anchor moved under 1 cm (squared distance below 0.0001)
   // skips the rebuild. Otherwise rebuilds run at most every 3 seconds, and a failure extends the
   // wait to 15.
   if(lastName==name&&lastHull==hull&&(lastAnchor-anchor).sqrMagnitude<.0001f)return;if(Time.time<retry)return;retry=Time.time+3;
   // Old objects are set aside rather than destroyed, so a failed build can restore them; the
   // lists now collect only the new build.
   GameObject[] oldParts=parts.ToArray();Mesh[] oldMeshes=meshes.ToArray();Material[] oldMaterials=materials.ToArray();
   parts.Clear();meshes.Clear();materials.Clear();
   try
   {
    // An empty name is laid out as placeholder text so the board still gets a size, but the glyph
    // loop below adds no lettering for it.
    Generate(name.Length==0?"Ship name":name);
    TMPro.TMP_TextInfo info=generator.textInfo;Bounds textBounds=new Bounds();bool empty=true;
    foreach(TMPro.TMP_MeshInfo mesh in info.meshInfo)for(int i=0;i<mesh.vertexCount;i++){ if(empty){textBounds=new Bounds(mesh.vertices[i],Vector3.zero);empty=false;} else textBounds.Encapsulate(mesh.vertices[i]);}
    InputAndFeedback.Require(!empty&&textBounds.size.x>.001f,"Ship name font produced no visible glyphs.");
    const float maximumWidth=3.6f, maximumHeight=.30f;
    // The tighter axis decides the fit inside 3.6 by 0.30 m: text bounds of 12 by 2 units give
    // min(0.3, 0.15) = 0.15.
    float scale=Mathf.Min(maximumWidth/textBounds.size.x,maximumHeight/Mathf.Max(textBounds.size.y,.001f));
    BoonRuneVisual.HullSurface hullSurface=new BoonRuneVisual.HullSurface(ship);
    try
    {
     Vector3 center=ship.transform.TransformPoint(anchor);
     Vector3 outward=ship.transform.TransformDirection(normal).normalized;
     // right and up form an orthonormal frame around the outward normal, so up is perpendicular to
     // outward rather than the ship's own up.
     Vector3 right=Vector3.Cross(outward,ship.transform.up).normalized;
     Vector3 up=Vector3.Cross(right,outward).normalized;
     // For 25 columns 0.2 m apart across 4.8 m, rim stores the highest offset between 1.6 and -0.4
     // m at which an inward ray from 2 m outside hits the hull within 4 m. Columns with no hit
     // stay NaN.
     float[] rim=Enumerable.Repeat(float.NaN,25).ToArray();
     for(int i=0;i<25;i++)
     {
      const float span=4.8f;float lateral=(i/24f-.5f)*span;
      for(float vertical=1.6f;vertical>=-.4f;vertical-=.06f)
       if(BoonRuneVisual.RayHull(hullSurface.Colliders,new Ray(center+right*lateral+up*vertical+outward*2,-outward),4,out var probe))
       {rim[i]=vertical;break;}
     }
     // Column 12 is the centre; its rim is the reference height, or 0 if it missed.
     float baseRim=float.IsNaN(rim[12])?0:rim[12];
     float plateWidth=2;float plateHeight=.6f;float[] curve=null;
     // Maps a lateral position, shifted by how far at lies along right from center, to a
     // fractional column. It interpolates neighbours, treating NaN as baseRim, and returns the
     // height relative to baseRim clamped to ±0.6 m. At the centre with lateral 0 the index is 12
     // and the result is 0.
     float Rim(float lateral,Vector3 at)
     {
      const float span=4.8f;float index=Mathf.Clamp01((lateral+Vector3.Dot(at-center,right))/span+.5f)*(rim.Length-1);
      int lower=Mathf.FloorToInt(index),upper=Math.Min(lower+1,rim.Length-1);
      float lowerRim=float.IsNaN(rim[lower])?baseRim:rim[lower],upperRim=float.IsNaN(rim[upper])?baseRim:rim[upper];
      return Mathf.Clamp(Mathf.Lerp(lowerRim,upperRim,index-lower)-baseRim,-.6f,.6f);
     }
     // Samples 33 columns by 5 rows over the plate, each row following the rim curve. For each
     // column it keeps the largest outward distance of a hull hit, so the board follows the
     // outermost planking; columns with no hit stay NaN for NameplateCurve.TryFill to judge.
     bool Reach(float width,float height,Vector3 at,out float[] fitted)
     {
      const int horizontal=33,vertical=5;fitted=Enumerable.Repeat(float.NaN,horizontal).ToArray();
      for(int i=0;i<horizontal;i++)
      {
       float lateral=(i/(float)(horizontal-1)-.5f)*width,sampleRim=Rim(lateral,at);
       for(int j=0;j<vertical;j++)
       {
        float lift=(j/(float)(vertical-1)-.5f)*height;
        Vector3 origin=at+right*lateral+up*(sampleRim+lift);
        if(BoonRuneVisual.RayHull(hullSurface.Colliders,new Ray(origin+outward*2,-outward),4,out var hit))
         fitted[i]=float.IsNaN(fitted[i])?Vector3.Dot(hit.point-origin,outward):Mathf.Max(fitted[i],Vector3.Dot(hit.point-origin,outward));
       }
      }
      return NameplateCurve.TryFill(fitted);
     }
     Vector3 chosen=center;
     // Up to 8 rounds each try 0, 0.3 and 0.6 m forward. Width starts at no less than 2 m and
     // shrinks 6 percent per round to a 1.25 m floor: 2 m at round 0 gives about 1.66 m at round
     // 3. A round with no fit also cuts the text scale by 15 percent.
     for(int regularAttempt=0;regularAttempt<8&&curve==null;regularAttempt++)
     {
      foreach(float z in new[]{0f,.3f,.6f})
      {
       Vector3 candidate=center+ship.transform.forward*z;
       float width=Mathf.Max(1.25f,Mathf.Max(2,textBounds.size.x*scale+.36f)*Mathf.Pow(.94f,regularAttempt));
       float height=Mathf.Max(.48f,textBounds.size.y*scale+.28f);
       if(Reach(width,height,candidate,out float[] fitted))
       {curve=fitted;chosen=candidate;plateWidth=width;plateHeight=height;break;}
      }
      if(curve==null)scale*=.85f;
     }
     // With no fit, the board falls back to a flat all-zero curve at the anchor, sized from the
     // reduced scale without the 2 m minimum.
     if(curve==null)
     {
      curve=new float[33];chosen=center;
      plateWidth=Mathf.Max(1.25f,textBounds.size.x*scale+.36f);
      plateHeight=Mathf.Max(.48f,textBounds.size.y*scale+.28f);
     }
     // Lettering keeps at least 0.15 m free at each end: a 2 m plate with 12-unit text limits
     // scale to 1.7/12, about 0.142.
     scale=Mathf.Min(scale,(plateWidth-.30f)/textBounds.size.x);
     InputAndFeedback.Require(BoardSource&&BoardSource.sharedMesh&&BoardSource.GetComponent<MeshRenderer>(),"Native wooden sign board unavailable.");
     Mesh board=NameplateBoardVisual.Build(BoardSource.sharedMesh,plateWidth,plateHeight,(x,y,depth)=>{Vector3 local;Surface(x,y,chosen,out local,depth);return local;});
     Add(board,BoardSource.GetComponent<MeshRenderer>().sharedMaterial,"Wooden name board");
     // Maps plate coordinates onto the fitted hull. x picks an interpolated column of curve across
     // plateWidth, y rides on the rim height at that x, and depth pushes outward from the contour
     // (Ink by default). The point is returned in the ship's local space.
     bool Surface(float x,float y,Vector3 at,out Vector3 local,float depth=NameplateBoardVisual.Ink)
     {
      float index=Mathf.Clamp01(x/plateWidth+.5f)*(curve.Length-1);
      int lower=Mathf.FloorToInt(index),upper=Math.Min(lower+1,curve.Length-1);
      float contour=Mathf.Lerp(curve[lower],curve[upper],index-lower);
      Vector3 world=at+right*x+up*(y+Rim(x,at))+outward*(contour+depth);
      local=ship.transform.InverseTransformPoint(world);
      return true;
     }
     // Each TextMesh Pro submesh becomes its own copied mesh and material; the name length test
     // skips lettering for the placeholder.
     for(int i=0;name.Length>0&&i<info.meshInfo.Length;i++)
     {
      TMPro.TMP_MeshInfo part=info.meshInfo[i];if(part.vertexCount==0)continue;
      Mesh mesh=UnityEngine.Object.Instantiate(part.mesh);
      Vector3[] vertices=mesh.vertices;
      for(int v=0;v<vertices.Length;v++)
      {
       // The copied buffer may hold more slots than vertexCount; extras reuse vertex 0 and fall
       // outside the triangles kept below.
       Vector3 p=part.vertices[v<part.vertexCount?v:0]-textBounds.center;
       Surface(p.x*scale,p.y*scale,chosen,out vertices[v]);
      }
      mesh.vertices=vertices;
      var uvs=new List<Vector4>();mesh.GetUVs(0,uvs);
      // UV0.w is multiplied by the same scale so the text shading stays matched to the resized
      // glyphs.
      for(int u=0;u<uvs.Count;u++){var uv=uvs[u];uv.w*=Mathf.Abs(scale);uvs[u]=uv;}
      mesh.SetUVs(0,uvs);
      // Each glyph quad uses 4 vertices and 6 indices, so 10 glyphs keep the first 60 indices and
      // unused quads are dropped.
      mesh.triangles=mesh.triangles.Take(part.vertexCount/4*6).ToArray();
      mesh.RecalculateNormals();mesh.RecalculateBounds();
      Material target=new Material(part.material);
      if(target.HasProperty("_FaceColor"))target.SetColor("_FaceColor",Color.white);
      // Cull mode 0 disables culling so the letters show from both sides.
      if(target.HasProperty("_CullMode"))target.SetFloat("_CullMode",0);
      if(target.HasProperty("_OutlineWidth"))target.SetFloat("_OutlineWidth",.02f);
      if(target.HasProperty("_OutlineColor"))target.SetColor("_OutlineColor",new Color(.50f,.30f,.08f));
      target.DisableKeyword("UNDERLAY_ON");
      materials.Add(target);
      Add(mesh,target,"Gold hull lettering");
     }
     // Builds the gold frame from lines at plus and minus height, each split into 48 segments 8 mm
     // tall so they bend with the hull, plus a small diamond at each end of the centre line.
     void Trim(float width,float height)
     {
      var vertices=new List<Vector3>();var triangles=new List<int>();
      void FramePath(float x0,float y0,float x1,float y1)
      {
       if(!Surface(x0,y0,chosen,out var n0)||!Surface(x0,y1,chosen,out var n1)||!Surface(x1,y1,chosen,out var n2)||!Surface(x1,y0,chosen,out var n3))return;
       int startVertex=vertices.Count;vertices.AddRange(new[]{n0,n1,n2,n3});triangles.AddRange(new[]{startVertex,startVertex+2,startVertex+1,startVertex,startVertex+3,startVertex+2});
      }
      const float borderThickness=.004f;
      const int steps=48;
      foreach(float horizontal in new[]{-height,height})
       for(int i=0;i<steps;i++){float x0=(i/(float)steps-.5f)*width,x1=((i+1)/(float)steps-.5f)*width;FramePath(x0,horizontal-borderThickness,x1,horizontal+borderThickness);}
      foreach(float vertical in new[]{-width*.5f,width*.5f})
      {
       if(!Surface(vertical-.035f,0,chosen,out Vector3 v0)||!Surface(vertical,.055f,chosen,out Vector3 v1)||!Surface(vertical+.035f,0,chosen,out Vector3 v2)||!Surface(vertical,-.055f,chosen,out Vector3 v3))continue;
       int start=vertices.Count;vertices.AddRange(new[]{v0,v1,v2,v3});triangles.AddRange(new[]{start,start+2,start+1,start,start+3,start+2});
      }
      // The first shader found wins; with none, or no vertices, no frame is added.
      Shader frameShader=Shader.Find("Unlit/Color")??Shader.Find("Sprites/Default")??Shader.Find("UI/Default");
      if(!frameShader||vertices.Count==0)return;
      Material boardFrame=new Material(frameShader);if(boardFrame.HasProperty("_Color"))boardFrame.SetColor("_Color",new Color(.70f,.47f,.18f));if(boardFrame.HasProperty("_MainTex"))boardFrame.SetTexture("_MainTex",Texture2D.whiteTexture);materials.Add(boardFrame);
      // Reversing the index list flips the winding of every quad.
      Mesh frame=new Mesh{name="Curved gold name trim"};frame.SetVertices(vertices);frame.SetTriangles(triangles.AsEnumerable().Reverse().ToArray(),0);frame.RecalculateBounds();
      Add(frame,boardFrame,"Fine gold trim");
     }
     // height is a half-height here: a 0.6 m plate puts the lines at ±0.24 m, and the width leaves
     // 0.07 m inside each plate end.
     Trim(plateWidth-.14f,plateHeight*.5f-.06f);
     PortableShipsPlugin.Instance.LogInfo(string.Format("Hull inscription created: characters={0} width={1:F2}m parts={2}",name.Length,textBounds.size.x*scale,parts.Count));
     // Old objects are destroyed only once the new build has fully succeeded.
     foreach(GameObject old in oldParts)if(old){old.SetActive(false);UnityEngine.Object.Destroy(old);}
     foreach(Mesh old in oldMeshes)if(old)UnityEngine.Object.Destroy(old);
     foreach(Material old in oldMaterials)if(old)UnityEngine.Object.Destroy(old);
     // The inputs are recorded last, so a failed build never satisfies the unchanged-input check.
     lastFailure=null;lastName=name;lastHull=hull;lastAnchor=anchor;
    }
    finally{hullSurface.Dispose();}
   }catch(Exception ex){Clear();parts.AddRange(oldParts);meshes.AddRange(oldMeshes);materials.AddRange(oldMaterials);retry=Time.time+15;if(lastFailure!=ex.Message){lastFailure=ex.Message;PortableShipsPlugin.Instance.Error("Hull inscription: "+ex);}}
  }
  /// <summary>
  /// Reuses one TextMesh Pro child for layout, created inactive and switched on only for the forced
  /// mesh update. A 10000 by 1000 rect without wrapping keeps names on one line, and a name that
  /// still breaks lines fails the build.
  /// </summary>
  void Generate(string name)
  {
   if(!generator)
   {
    GameObject layout=new GameObject("PortableShips_NameLayout");
    layout.transform.SetParent(transform,false);layout.SetActive(false);
    generator=layout.AddComponent<TMPro.TextMeshPro>();
   }
   generator.font=Font;generator.gameObject.SetActive(true);
   generator.richText=false;generator.textWrappingMode=TMPro.TextWrappingModes.NoWrap;
   generator.overflowMode=TMPro.TextOverflowModes.Overflow;generator.enableAutoSizing=false;
   generator.fontSize=36;generator.characterSpacing=3;generator.alignment=TMPro.TextAlignmentOptions.Center;
   generator.color=new Color(.92f,.74f,.36f);generator.rectTransform.sizeDelta=new Vector2(10000,1000);
   generator.text=name;generator.ForceMeshUpdate(true,true);
   InputAndFeedback.Require(generator.textInfo.lineCount<=1,"Ship name must remain on one line.");
   generator.gameObject.SetActive(false);
  }
  /// <summary>
  /// Registers the mesh and a child object holding it so Clear and the swap in Render can destroy
  /// both; parts cast and receive no shadows.
  /// </summary>
  void Add(Mesh mesh,Material material,string name)
  {
   meshes.Add(mesh);GameObject part=new GameObject(name);part.transform.SetParent(transform,false);
   part.AddComponent<MeshFilter>().sharedMesh=mesh;
   MeshRenderer renderer=part.AddComponent<MeshRenderer>();
   renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
   renderer.receiveShadows=false;parts.Add(part);
  }
  /// <summary>
  /// Resetting lastName keeps the next Render from taking the unchanged-input shortcut.
  /// </summary>
  void Clear()
  {
   foreach(GameObject part in parts)if(part){part.SetActive(false);UnityEngine.Object.Destroy(part);}
   foreach(Mesh mesh in meshes)if(mesh)UnityEngine.Object.Destroy(mesh);
   foreach(Material material in materials)if(material)UnityEngine.Object.Destroy(material);
   parts.Clear();meshes.Clear();materials.Clear();lastName=null;
  }
  /// <summary>
  /// Destroying the component frees every generated object, mesh and material.
  /// </summary>
  void OnDestroy(){Clear();}
 }
}
