/*
 * Registers one packed-ship inventory item per ship type by cloning the Amber item, builds a
 * miniature of each boat as that item's model, and writes and checks the custom-data payload that
 * packed instances carry. Register has to run before Create, because Create looks the item prefab
 * up in both ObjectDB and ZNetScene. Create writes a schema-7 payload whose State is "packing".
 * PackedShipPayload.TryRead accepts only State "ready", so an item fresh from Create fails
 * Validate until its State becomes "ready". PackedShipVisual copies the boat's hull, mast and sail
 * meshes into a scaled hierarchy under the item's attach transform and removes the Amber model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace PortableShips;
internal static class PackedShipItem
{
    /// <summary>
    /// Keys into ItemData.m_customData. PackedShipPayload spells the same keys as string literals,
    /// so the two places must be changed together.
    /// </summary>
    internal const string Schema = "PortableShips.Schema";
    internal const string State = "PortableShips.State";
    internal const string Health = "PortableShips.Health";
    internal const string Ship = "PortableShips.Ship";
    internal const string Tx = "PortableShips.Transaction";
    /// <summary>
    /// Set only after every ship type has been processed. An exception part-way through leaves it
    /// false, so Register can run again.
    /// </summary>
    static bool registered;
    internal static void Register()
    {
        if (registered) return;
        try
        {
            foreach (var type in ShipIdentification.Types)
            {
                var boat = PrefabManager.Instance.GetPrefab(type.Prefab);
                var piece = boat ? boat.GetComponent<Piece>() : null;
                // The boat's build-piece icon becomes the item icon, so the boat prefab must exist
                // and carry a Piece with an icon.
                InputAndFeedback.Require(piece && piece.m_icon, "Native ship build icon unavailable: " + type.Prefab);
                var item = new CustomItem(type.Item, "Amber");
                InputAndFeedback.Require(item.ItemPrefab && item.ItemDrop, "Cannot clone Amber for packed item.");
                var itemData = item.ItemDrop.m_itemData;
                // Swaps m_shared for a shallow copy made by invoking the protected
                // object.MemberwiseClone through reflection. The edits below then land on a
                // SharedData object created for this item.
                itemData.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object),"MemberwiseClone").Invoke(itemData.m_shared,null);
                itemData.m_shared.m_name = "Packed " + type.Label;
                itemData.m_shared.m_icons = new[] { piece.m_icon };
                itemData.m_shared.m_description = "Empty packed " + type.Label + ". Put in your hotbar, aim at water, and use its number key. Keep aiming for 2.5 seconds to summon. Cargo stays at the packing location.";
                // The stack size of 1 matches the stack==1 check in TryRead and
                // TryInitializeDefault. A value of 0 gives the item no sale value.
                itemData.m_shared.m_maxStackSize = 1; itemData.m_shared.m_weight = 10f; itemData.m_shared.m_value = 0; itemData.m_shared.m_teleportable = true;
                // Dropping the item spawns this cloned prefab, so the dropped item shows the
                // miniature ship and not Amber.
                itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material; itemData.m_dropPrefab = item.ItemPrefab;
                // Runs before AddItem, so the registered prefab already contains the miniature and
                // its collider.
                PackedShipVisual.Build(item.ItemPrefab, boat);
                InputAndFeedback.Require(ItemManager.Instance.AddItem(item), "Packed item registration failed: " + type.Item);
            }
            registered = true;
            PortableShipsPlugin.Instance.LogInfo("Registered three persistent packed item prefabs through Jotunn with native boat build icons and zero sale value.");
        }
        catch(Exception e){ PortableShipsPlugin.Instance.Error("Item registration failed; restart after fixing dependencies. "+e); }
    }
    /// <summary>
    /// Checks only that ShipIdentification.FromItem returns a type. The payload itself is not
    /// validated here.
    /// </summary>
    internal static bool IsPacked(ItemDrop.ItemData item) => item != null && ShipIdentification.FromItem(item) != null;
    internal static ItemDrop.ItemData Create(ShipType type, float health, string transaction)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(type.Item);
        // The prefab must be the same object in ObjectDB and ZNetScene, or the method stops here.
        InputAndFeedback.Require(prefab && ZNetScene.instance.GetPrefab(type.Item)==prefab, "Packed item not registered in both databases.");
        // Clones the prefab's ItemData and forces a single-item stack.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_stack = 1;
        // Writes every key that schema 7 requires, with defaults. Health is stored in "R"
        // invariant format so TryRead parses back the same float, for example 0.75f is written as
        // "0.75". State starts as "packing", which TryRead treats as an unfinished transaction.
        item.m_customData[Schema] = "7"; item.m_customData["PortableShips.HullReinforcement"] = "0"; item.m_customData["PortableShips.PortalLevel"] = "0"; item.m_customData["PortableShips.PortalId"] = ""; item.m_customData["PortableShips.PortalTag"] = ""; item.m_customData["PortableShips.WindHorn"] = "0"; item.m_customData["PortableShips.WindHornId"] = ""; item.m_customData["PortableShips.WindHornReadyUtc"] = "0"; item.m_customData["PortableShips.Nameplate"] = "0"; item.m_customData["PortableShips.ShipName"] = ""; item.m_customData["PortableShips.SkidbladnirBoon"]="1"; item.m_customData["PortableShips.UpgradeKind"]="none"; item.m_customData[Ship] = type.Prefab; item.m_customData[Health] = health.ToString("R",CultureInfo.InvariantCulture); item.m_customData[State] = "packing"; item.m_customData[Tx] = transaction; return item;
    }
    /// <summary>
    /// Returns the stored health when TryRead accepts the payload. Otherwise it passes TryRead's
    /// error message to Require.
    /// </summary>
    internal static float Validate(ItemDrop.ItemData item, ShipType type)
    {
        InputAndFeedback.Require(PackedShipPayload.TryRead(item.m_customData, type.Prefab, item.m_stack, out var health, out var error), error);
        return health;
    }
}
internal static class PackedShipPayload
{
    /// <summary>
    /// Adds a minimal schema-2 "ready" payload with full health and a new transaction id. It does
    /// so only for a single supported ship item that has no "PortableShips." keys yet, so it never
    /// overwrites existing data. Per TryRead's rules, schema 2 forbids the Skidbladnir, nameplate,
    /// horn and portal keys and needs UpgradeKind "none".
    /// </summary>
    internal static bool TryInitializeDefault(IDictionary<string,string> data,string ship,int stack)
    { if(stack!=1 || (ship!="Karve"&&ship!="VikingShip"&&ship!="VikingShip_Ashlands")) return false; foreach(string key in data.Keys)if(key.StartsWith("PortableShips.",StringComparison.Ordinal))return false; data["PortableShips.Schema"]="2";data["PortableShips.State"]="ready";data["PortableShips.Ship"]=ship;data["PortableShips.Health"]="1";data["PortableShips.UpgradeKind"]="none";data["PortableShips.Transaction"]=Guid.NewGuid().ToString("N");return true; }
    /// <summary>
    /// Checks run in stages, and error is reassigned before the state and health stages, so the
    /// caller learns which kind of check failed first. Each group of optional keys is required from
    /// the schema that introduced it and forbidden before it. For example, schema "3" needs
    /// SkidbladnirBoon "1" but rejects any Nameplate key.
    /// </summary>
    internal static bool TryRead(IDictionary<string, string> data, string expectedShip, int stack, out float health, out string error)
    {
        health = 0; error = "Invalid or unsupported packed ship data; item unchanged."; if((expectedShip!="Karve"&&expectedShip!="VikingShip"&&expectedShip!="VikingShip_Ashlands") ||
            stack!=1 || !data.TryGetValue("PortableShips.Schema",out string schema) ||
            (schema!="1"&&schema!="2"&&schema!="3"&&schema!="4"&&schema!="5"&&schema!="6"&&schema!="7") ||
            !data.TryGetValue("PortableShips.Ship",out string ship) || ship!=expectedShip ||
            !data.TryGetValue("PortableShips.Transaction",out string tx) || !Guid.TryParseExact(tx,"N",out _))
            return false; if(!HullReinforcementPolicy.Read(data,out int hullLevel)) return false;
        // An empty LongshipUpgrades value counts as having no upgrades.
        bool hasUpgrades=data.TryGetValue("PortableShips.LongshipUpgrades",out string upgrades)&&!string.IsNullOrEmpty(upgrades);
        // Schema 1 allows neither upgrades nor an UpgradeKind key.
        if(schema=="1") { if(hasUpgrades||data.ContainsKey("PortableShips.UpgradeKind")) return false; }
        if(schema=="3"||schema=="4"||schema=="5"||schema=="6"||schema=="7") { if(!data.TryGetValue("PortableShips.SkidbladnirBoon",out string skid)||skid!="1") return false; } else if(data.ContainsKey("PortableShips.SkidbladnirBoon")) return false;
        // When Nameplate is "0", ShipName must be empty. When it is "1", the name only has to pass
        // ShipNameRules.IsValid.
        if(schema=="4"||schema=="5"||schema=="6"||schema=="7") { if(!data.TryGetValue("PortableShips.Nameplate",out string plate)||(plate!="0"&&plate!="1")||!data.TryGetValue("PortableShips.ShipName",out string name)||!ShipNameRules.IsValid(name)||(plate=="0"&&name.Length!=0)) return false; } else if(data.ContainsKey("PortableShips.Nameplate")||data.ContainsKey("PortableShips.ShipName")) return false;
        if(schema=="5"||schema=="6"||schema=="7") { if(!WindHornPolicy.Read(data,out _,out _,out _)) return false; } else if(data.ContainsKey("PortableShips.WindHorn")||data.ContainsKey("PortableShips.WindHornId")||data.ContainsKey("PortableShips.WindHornReadyUtc")) return false;
        if(schema=="6"||schema=="7") { if(!ShipPortalPolicy.Read(data,expectedShip,out int portalLevel,out _,out _)) return false; } else if(data.ContainsKey("PortableShips.PortalLevel")||data.ContainsKey("PortableShips.PortalId")||data.ContainsKey("PortableShips.PortalTag")) return false;
        // "LongshipUpgrades:1" needs non-empty upgrade data and is allowed only for VikingShip.
        // "none" forbids upgrade data.
        if(schema!="1") { if(!data.TryGetValue("PortableShips.UpgradeKind",out string kind)||(kind!="none"&&kind!="LongshipUpgrades:1")||(kind=="none"&&hasUpgrades)||(kind=="LongshipUpgrades:1"&&(!hasUpgrades||expectedShip!="VikingShip"))) return false; }
        // Every check after this point runs on a structurally valid payload, so a State other than
        // "ready" is reported as an unfinished transaction, not as bad data.
        error="This packed ship has an unfinished transaction. Consult the PortableShips journal; do not retry or discard it.";
        if(!data.TryGetValue("PortableShips.State",out string state)||state!="ready") return false;
        error="Invalid ship health data; item unchanged.";
        // Health must parse as a finite value in (0, 1]. For example, "1" is accepted, while "0",
        // "1.5" and "NaN" are rejected.
        if(!(data.TryGetValue("PortableShips.Health",out string text) && float.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out health) && !float.IsNaN(health)&&!float.IsInfinity(health)&&health>0&&health<=1)) return false;
        // An empty error string marks success.
        error=""; return true;
    }
}
internal static class PackedShipVisual
{
    /// <summary>
    /// Maps each source boat transform to its copy. The dictionary is a reference, so passing the
    /// struct by ref shares one map across all CopyPath calls.
    /// </summary>
    struct TransformCopies { public Dictionary<Transform,Transform> transforms; }
    internal static void Build(GameObject item, GameObject boat)
    {
        var attach = item.transform.Find("attach"); InputAndFeedback.Require(attach,"Packed item attach transform unavailable.");
        var root = new GameObject("MiniatureShip"); root.transform.SetParent(attach,false);
        // Seeding the boat root to MiniatureShip gives CopyPath's recursion its stopping point.
        var copies=new TransformCopies{transforms=new Dictionary<Transform,Transform>{[boat.transform]=root.transform}};
        var renderers=new List<MeshRenderer>(); bool hasHull=false,hasMast=false,hasSail=false;
        foreach(var renderer in boat.GetComponentsInChildren<Renderer>(true))
        {
            if(!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
            bool chainActive=true; var names=new Stack<string>();
            // Walks from the renderer up to the boat root, excluding the root itself. It pushes
            // lowercase names, so the joined path reads root-first, for example
            // "ship/visual/mast". chainActive turns false if any object on that chain is inactive
            // in itself.
            for(var t=renderer.transform;t!=boat.transform;t=t.parent){ names.Push(t.name.ToLowerInvariant()); chainActive&=t.gameObject.activeSelf; }
            var path=string.Join("/",names);
            if(!MiniatureShipParts.Include(path,chainActive)) continue;
            // A skinned renderer contributes its sharedMesh as a static mesh drawn by a plain
            // MeshRenderer, with no bones.
            var skinned=renderer as SkinnedMeshRenderer; var mesh=skinned!=null?skinned.sharedMesh:renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if(!mesh||mesh.vertexCount==0) continue;
            // CopyPath recreates every intermediate transform, so the copied mesh ends up with the
            // same pose relative to the boat root.
            var objectForMesh=CopyPath(renderer.transform,ref copies).gameObject; var filter=objectForMesh.AddComponent<MeshFilter>(); filter.sharedMesh=mesh;
            var output=objectForMesh.AddComponent<MeshRenderer>(); output.sharedMaterials=renderer.sharedMaterials; output.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; output.receiveShadows=true; output.enabled=true;
            renderers.Add(output); hasHull|=MiniatureShipParts.IsHull(path); hasMast|=MiniatureShipParts.IsMast(path); hasSail|=MiniatureShipParts.IsSail(path);
        }
        // The miniature is rejected unless at least one hull, one mast and one sail mesh were
        // copied. This also guarantees that renderers is non-empty, so the bounds below get
        // initialised.
        InputAndFeedback.Require(hasHull&&hasMast&&hasSail,"Complete native boat geometry unavailable: "+boat.name+$" (hull={hasHull}, mast={hasMast}, sail={hasSail}).");
        PortableShipsPlugin.Instance.LogInfo($"Packed miniature {boat.name}: hull, mast and sail included; {renderers.Count} mesh parts.");
        var hasBounds=false; Bounds bounds=default;
        foreach(var renderer in renderers)
        {
            var local=renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
            for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2)
            {
                // Each corner of a mesh's local bounds is carried into root space, so the bounds
                // cover every part in root-local, unscaled units.
                var point=root.transform.InverseTransformPoint(renderer.transform.TransformPoint(local.center+Vector3.Scale(local.extents,new Vector3(x,y,z))));
                if(!hasBounds){ bounds=new Bounds(point,Vector3.zero); hasBounds=true; } else bounds.Encapsulate(point);
            }
        }
        // Scales the largest dimension to 1.65 units. The 0.01 floor prevents division by zero.
        // For example, bounds of 10×4×3 give a scale of 0.165.
        var scale=1.6500001f/Mathf.Max(new[]{bounds.size.x,bounds.size.y,bounds.size.z,0.01f});
        // Centres the model in x and z and rests its lowest point 0.02 above the attach transform.
        // The offsets are multiplied by scale because the root's scale also scales its children.
        root.transform.localScale=Vector3.one*scale; root.transform.localPosition=new Vector3(-bounds.center.x,-bounds.min.y,-bounds.center.z)*scale+Vector3.up*0.02f;
        var model=attach.Find("model"); InputAndFeedback.Require(model,"Amber model transform unavailable."); UnityEngine.Object.DestroyImmediate(model.gameObject);
        // The bounds are in root space, so the box is scaled by the root's localScale together
        // with the meshes.
        var box=root.AddComponent<BoxCollider>(); box.center=bounds.center; box.size=bounds.size;
        // Places the light 0.1 above half the scaled model height. For example, a scaled height of
        // 0.66 gives a height of 0.43.
        var lightObject=new GameObject("MagicGlow"); lightObject.transform.SetParent(attach,false); lightObject.transform.localPosition=Vector3.up*(bounds.size.y*scale*.5f+.1f);
        var glow=lightObject.AddComponent<Light>(); glow.type=LightType.Point; glow.color=new Color(1f,.76f,.32f); glow.intensity=.45f; glow.range=2.7f; glow.shadows=LightShadows.None;
    }
    /// <summary>
    /// Copies the chain of transforms recursively with memoisation, so parents shared by several
    /// renderers are created only once. The recursion ends at the boat root seeded in the map.
    /// </summary>
    static Transform CopyPath(Transform source,ref TransformCopies copies)
    {
        if(copies.transforms.TryGetValue(source,out var copied)) return copied;
        var parent=CopyPath(source.parent,ref copies); var copy=new GameObject(source.name).transform; copy.SetParent(parent,false);
        copy.localPosition=source.localPosition; copy.localRotation=source.localRotation; copy.localScale=source.localScale; copies.transforms.Add(source,copy); return copy;
    }
}
