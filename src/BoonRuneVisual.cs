/*
 * Draws a rune engraving on a ship's hull beside the helm once SkidbladnirBoon is installed. A
 * shared transparent material is built once from the secret-door rune texture, cropped to its lit
 * pixels. Anchors are found by casting rays inward from each side of the ship against a temporary
 * collider copy of the visible hull mesh, and a grid of vertices is then projected onto that
 * surface. Update retries every three seconds and rebuilds when the visible hull renderer changes.
 * EnsureAvailable lets callers confirm before any cost is taken that the material can be built and
 * an anchor exists.
 */
namespace PortableShips;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

internal sealed class BoonRuneVisual : MonoBehaviour
{
    /// <summary>
    /// Every projected vertex is lifted this far along the hull normal, so the engraving sits just
    /// off the surface.
    /// </summary>
    internal const float SurfaceClearance = 0.022f;
    private readonly List<Mesh> meshes = new();
    private readonly List<GameObject> visuals = new();
    /// <summary>
    /// The material and mask are static and shared by every ship. They are built on the first call
    /// to Material.
    /// </summary>
    private static Material engraving;
    private static Texture2D mask;
    private MeshRenderer boundHull;
    /// <summary>
    /// boundHull records which hull renderer the current meshes were built for; retryAt throttles
    /// Update.
    /// </summary>
    private bool built; private float retryAt;

    /// <summary>
    /// Passes if either side has an anchor. Material is built first so that a missing asset or
    /// shader fails here too.
    /// </summary>
    internal static void EnsureAvailable(Ship ship)
    {
        Material();
        foreach (int side in new[] { -1, 1 }) if (FindAnchor(ship, side, out _)) return;
        InputAndFeedback.Require(false, "No suitable hull surface beside the helm for the rune engraving.");
    }

    private static Material Material()
    {
        if (engraving) return engraving;
        // Borrow only Valheim's secret-door graphic asset. This constructs a local material from its alpha texture;
        // it never uses the door, hammer, placement, building or attachment systems.
        GameObject source = PrefabManager.Instance.GetPrefab("dvergrtown_secretdoor");
        MeshRenderer glyph = source ? source.transform.Find("secretdoor/hgih")?.GetComponent<MeshRenderer>() : null;
        Texture2D rune = glyph ? glyph.sharedMaterial.GetTexture("_EmissionMap") as Texture2D : null;
        InputAndFeedback.Require(rune, "Infested-mine secret-door rune asset unavailable; no upgrade materials were spent.");
        Shader shader = Shader.Find("Unlit/Transparent") ?? Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        InputAndFeedback.Require(shader, "Rune engraving shader unavailable; no upgrade materials were spent.");
        Texture2D pixels = AssetUtils.DuplicateTexture(rune, new Rect(0, 0, rune.width, rune.height));
        try
        {
            Color[] colors = pixels.GetPixels();
            int xMin = rune.width, xMax = -1, yMin = rune.height, yMax = -1;
            // Finds the bounding box of pixels whose brightest channel exceeds .03. An all-dark
            // texture leaves xMax below xMin and is rejected.
            for (int y = 0; y < rune.height; y++)
                for (int x = 0; x < rune.width; x++)
                    if (colors[(y * rune.width) + x].maxColorComponent > .03f)
                    { xMin = Math.Min(xMin, x); xMax = Math.Max(xMax, x); yMin = Math.Min(yMin, y); yMax = Math.Max(yMax, y); }
            InputAndFeedback.Require(xMax >= xMin && yMax >= yMin, "Secret-door rune mask is empty; upgrade cancelled.");
            // Adding 5 gives the inclusive size plus a 2-pixel transparent border on each side.
            // Example: lit columns 10 to 19 give a mask 14 wide with pixels 2 to 11 copied. With
            // clamp wrap mode, the border keeps the edges transparent.
            int maskWidth = xMax - xMin + 5, maskHeight = yMax - yMin + 5;
            mask = new Texture2D(maskWidth, maskHeight, TextureFormat.RGBA32, true)
            { name = "PortableShips.BoonRuneMask", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 8, hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Every pixel gets the same fixed color, and its alpha is the source pixel's brightest
            // channel.
            Color[] calibrated = Enumerable.Repeat(new Color(.58f, .42f, .24f, 0), maskWidth * maskHeight).ToArray();
            for (int y = 2; y < maskHeight - 2; y++)
                for (int x = 2; x < maskWidth - 2; x++)
                {
                    float value = colors[((yMin + y - 2) * rune.width) + xMin + x - 2].maxColorComponent;
                    calibrated[(y * maskWidth) + x] = new Color(.58f, .42f, .24f, value);
                }
            // Generates mipmaps, then releases the CPU copy, so the mask is no longer readable.
            mask.SetPixels(calibrated); mask.Apply(true, true);
            Material material = new(shader) { name = "PortableShips.BoonEngraving", mainTexture = mask, hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Queue 3000 is Unity's transparent queue.
            engraving = material; engraving.renderQueue = 3000;
            if (engraving.HasProperty("_Color")) engraving.SetColor("_Color", Color.white);
            return engraving;
        }
        finally { UnityEngine.Object.Destroy(pixels); }
    }

    /// <summary>
    /// Picks the first enabled renderer named "hull" whose parent name starts with "hull_" or
    /// "visual_", or null.
    /// </summary>
    internal static MeshRenderer VisibleHull(Ship ship) { return ship.GetComponentsInChildren<MeshRenderer>().FirstOrDefault(r => r.enabled && r.name == "hull" && r.transform.parent && (r.transform.parent.name.StartsWith("hull_", StringComparison.Ordinal) || r.transform.parent.name.StartsWith("visual_", StringComparison.Ordinal))); }
    internal static bool RayHull(Collider[] hull, Ray ray, float distance, out RaycastHit nearest)
    { nearest = default; bool any = false; foreach (Collider c in hull) if (c.Raycast(ray, out RaycastHit hit, distance) && (!any || hit.distance < nearest.distance)) { nearest = hit; any = true; } return any; }
    private static bool FindAnchor(Ship ship, int side, out RaycastHit hit)
    {
        // Searches in ship-local space around the helm attach point, from 2.2 above to .25 below
        // in .08 steps, at five fore-aft offsets. Rays start 30 units out on the given side and
        // point inward. A hit counts only if its normal faces outward (dot above .3), it lies near
        // the helm and a full grid projects around it. The first hit found wins, so the highest
        // qualifying point is used.
        hit = default; if (!ship.m_shipControlls || !ship.m_shipControlls.m_attachPoint) return false;
        Vector3 center = ship.transform.InverseTransformPoint(ship.m_shipControlls.m_attachPoint.position);
        using HullSurface surface = new(ship); Collider[] hull = surface.Colliders;
        for (float y = center.y + 2.2f; y >= center.y - .25f; y -= .08f)
            foreach (float z in new[] { -.35f, 0, .5f, 1, 1.6f })
            {
                Vector3 origin = ship.transform.TransformPoint(new(side * 30f, y, center.z + z));
                if (RayHull(hull, new Ray(origin, ship.transform.right * -side), 30f, out hit)
                    && Vector3.Dot(hit.normal, ship.transform.right * side) > .3f && SkidbladnirBoon.NearHelm(ship, hit.point)
                    && Project(ship, hit, hull, out _, out _, out _)) return true;
            }
        return false;
    }

    private void Update()
    {
        // The retry time is set before any checks, so a failed build is not retried for three
        // seconds.
        if (Time.time < retryAt || !Player.m_localPlayer) return;
        retryAt = Time.time + 3;
        Ship ship = GetComponent<Ship>();
        if (!SkidbladnirBoon.IsInstalled(GetComponent<ZNetView>())) return;
        MeshRenderer hull = VisibleHull(ship);
        // Nothing is rebuilt while the built meshes still belong to the current visible hull.
        if (built && hull == boundHull) return;
        Clear();
        try
        {
            Material material = Material();
            foreach (int side in new[] { -1, 1 }) if (FindAnchor(ship, side, out RaycastHit anchor)) Build(ship, anchor, material);
            // Throwing when no side succeeded routes the failure to the error log below.
            built = meshes.Count > 0; if (!built) throw new InvalidOperationException("No rune engraving anchor found beside the helm.");
            boundHull = hull;
            PortableShipsPlugin.Instance.LogInfo($"Boon runes created: ship={ship.name} sides={meshes.Count} hull={hull.transform.parent.name} shader={material.shader.name}");
        }
        catch (Exception e) { PortableShipsPlugin.Instance.Error("Boon rune display: " + e.Message); }
    }

    /// <summary>
    /// Holds a temporary MeshCollider that copies the visible hull's mesh, pose and scale. It sits
    /// on layer 2 (Ignore Raycast) and is hidden and not saved; it must be disposed after its
    /// raycasts.
    /// </summary>
    internal sealed class HullSurface : IDisposable
    {
        private readonly GameObject helper;
        internal readonly Collider[] Colliders;
        internal HullSurface(Ship ship)
        {
            MeshRenderer visible = VisibleHull(ship);
            MeshFilter source = visible ? visible.GetComponent<MeshFilter>() : null;
            InputAndFeedback.Require(source && source.sharedMesh, "Visible wooden hull mesh unavailable for rune projection.");
            helper = new("PortableShips.RuneProjectionQuery") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
            try
            {
                helper.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                helper.transform.localScale = source.transform.lossyScale;
                MeshCollider collider = helper.AddComponent<MeshCollider>();
                collider.sharedMesh = source.sharedMesh;
                Colliders = new Collider[] { collider };
                // Syncs transforms so the new collider's pose is current for raycasts in the same
                // frame.
                Physics.SyncTransforms();
            }
            catch { helper.SetActive(false); UnityEngine.Object.Destroy(helper); throw; }
        }
        /// <summary>
        /// Deactivating first takes the collider out of use at once, since Destroy is deferred.
        /// </summary>
        public void Dispose() { helper.SetActive(false); UnityEngine.Object.Destroy(helper); }
    }
    private static bool Project(Ship ship, RaycastHit anchor, Collider[] hull, out Vector3[] vertices, out Vector2[] uv, out int[] indices)
    {
        // hor and ver span the hull plane at the anchor. The grid is 33 by 13 vertices covering
        // 1.1 by .44 units, centred on the anchor point.
        Vector3 normal = anchor.normal, hor = Vector3.Cross(ship.transform.up, normal).normalized, ver = Vector3.Cross(normal, hor).normalized;
        vertices = new Vector3[(12 + 1) * (32 + 1)]; uv = new Vector2[vertices.Length]; indices = Array.Empty<int>();
        List<int> triangles = new(); for (int y = 0; y <= 12; y++) for (int x = 0; x <= 32; x++)
        {
            int index = (y * 33) + x; uv[index] = new(x / 32f, y / 12f);
            Vector3 world = anchor.point + (hor * ((uv[index].x - .5f) * 1.1f)) + (ver * ((uv[index].y - .5f) * .44f));
            // Each vertex is cast from one unit outside along the anchor normal, over two units; a
            // single miss fails the whole projection.
            if (!RayHull(hull, new Ray(world + normal, -normal), 2, out RaycastHit hit)) return false;
            // Vertices are stored in ship-local space because the holder is parented to the ship
            // without world offset.
            vertices[index] = ship.transform.InverseTransformPoint(hit.point + (hit.normal * SurfaceClearance));
            // Each cell makes two triangles from its corner, the next column and the next row (row
            // stride 33). Example: the cell at 0,0 gives 0,1,34 and 0,34,33.
            if (x < 32 && y < 12) triangles.AddRange(new[] { index, index + 1, index + 34, index, index + 34, index + 33 });
        }
        indices = triangles.ToArray(); return true;
    }
    private void Clear()
    {
        foreach (GameObject go in visuals) if (go) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
        foreach (Mesh mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
        // Resets built and boundHull so the next Update rebuilds.
        visuals.Clear(); meshes.Clear(); built = false; boundHull = null;
    }
    private void OnDestroy() { Clear(); }
    private void Build(Ship ship, RaycastHit anchor, Material material)
    {
        using HullSurface surface = new(ship); Collider[] hull = surface.Colliders;
        // A projection that fails here adds nothing, so built stays false if both sides fail.
        if (!Project(ship, anchor, hull, out Vector3[] vertices, out Vector2[] uv, out int[] indices)) return;
        Mesh mesh = new() { name = "PortableShips.SkidbladnirRunes", vertices = vertices, uv = uv, triangles = indices };
        mesh.RecalculateNormals(); mesh.RecalculateBounds(); meshes.Add(mesh);
        GameObject holder = new("SkidbladnirBoon_Engraving");
        holder.transform.SetParent(ship.transform, false);
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = holder.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        visuals.Add(holder);
    }
}
