/*
 * Builds a procedural horn mesh, assembles a stand from copies of native prefab meshes, and
 * synthesizes and plays a horn note. Create calls EnsureMount, which calls Ensure, so the mesh and
 * materials exist before any part is built. The mesh, both materials and the audio clip sit in
 * static fields and are shared by every horn. Sound builds its clip on first use and returns a
 * short-lived positioned audio object, or null when no local player is near or anything throws.
 * WindHornHandle passes hover and interaction on to its owning WindHorn.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PortableShips;

internal static class WindHornVisual
{
    /// <summary>
    /// Binds AudioClip.SetData(float[], int) by reflection as a delegate; Sound treats a false
    /// return as a failed fill.
    /// </summary>
    private static readonly Func<AudioClip, float[], int, bool> SetSamples = AccessTools.MethodDelegate<Func<AudioClip, float[], int, bool>>(
        AccessTools.Method(typeof(AudioClip), "SetData", new[] { typeof(float[]), typeof(int) }));
    private static Mesh? mesh;
    private static Material? horn, bronze;
    private static AudioClip? note;

    internal static void Ensure()
    {
        // Unity's null check means a destroyed mesh or material also triggers a full rebuild of
        // all three.
        if (mesh && horn && bronze) return;
        horn = NativeMaterial("HardAntler");
        bronze = NativeMaterial("Bronze");

        List<Vector3> vertices = [];
        List<Vector2> uvs = [];
        List<int>[] submeshes = [[], []];
        // The tube has 25 rings of 17 vertices; each ring's last vertex repeats its first at angle
        // 2π so the U coordinate can run from 0 to 1 without sharing a seam vertex.
        const int segments = 24, radial = 16;
        for (int ring = 0; ring <= segments; ring++)
        {
            float d = ring / (float)segments;
            // The centre line curves upward quadratically, ending at (0, .28, .65) when d is 1,
            // while the radius grows from .012 to .12 with d².
            Vector3 center = new(0, .28f * d * d, .65f * d);
            // The ring's second axis tilts toward -z as d grows, so the ring planes lean along
            // with the bend.
            Vector3 up = new Vector3(0, .65f, -.56f * d).normalized;
            float radius = Mathf.Lerp(.012f, .12f, d * d);
            for (int p = 0; p <= radial; p++)
            {
                float angle = p * Mathf.PI * 2 / radial;
                vertices.Add(center + radius * (Vector3.right * Mathf.Cos(angle) + up * Mathf.Sin(angle)));
                uvs.Add(new(p / (float)radial, d));
                // Quads are only stitched back to the previous ring, and never from the seam
                // vertex, which has no p+1 neighbour.
                if (ring == 0 || p == radial) continue;
                // a is vertex p on the previous ring and b the same spot on this ring; ring 1, p 0
                // gives a=0 and b=17.
                int a = (ring - 1) * (radial + 1) + p, b = ring * (radial + 1) + p;
                // Rings 4 to 21 except 17 get submesh 0, drawn with the antler material; both ends
                // and the band at ring 17 get submesh 1, drawn with bronze.
                submeshes[ring is > 3 and < 22 && ring != 17 ? 0 : 1].AddRange([a, a + 1, b, a + 1, b + 1, b]);
            }
        }
        // One extra vertex plus a triangle fan over the last ring caps the mouth; 24 × 17 = 408 is
        // the index of that ring's first vertex.
        int mouth = vertices.Count;
        vertices.Add(new(0, .25f, .61f));
        uvs.Add(new(.5f, .5f));
        for (int p = 0; p < radial; p++) submeshes[0].AddRange([mouth, segments * (radial + 1) + p, segments * (radial + 1) + p + 1]);
        mesh = new() { name = "PortableShips_WindHorn", subMeshCount = 2 };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(submeshes[0], 0);
        mesh.SetTriangles(submeshes[1], 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Checks through InputAndFeedback.Require that both stand prefabs exist and carry a mesh
    /// filter before any object is created.
    /// </summary>
    internal static void EnsureMount()
    {
        Ensure();
        foreach (string name in new[] { "wood_pole", "itemstandh" })
        {
            GameObject? prefab = PrefabManager.Instance.GetPrefab(name);
            InputAndFeedback.Require(prefab && prefab!.GetComponentInChildren<MeshFilter>(true), "Native horn mounting asset unavailable: " + name);
        }
    }

    /// <summary>
    /// Copies each visible mesh of a prefab under a new child, measures the union of the copies'
    /// bounds, then scales the mount per axis so that box has the given size and moves it so the
    /// box centre lands on center.
    /// </summary>
    internal static void MountPart(Transform parent, string prefabName, Vector3 size, Vector3 center)
    {
        GameObject asset = PrefabManager.Instance.GetPrefab(prefabName);
        Transform mount = new GameObject(prefabName + "_Mount").transform;
        mount.SetParent(parent, false);
        Bounds bounds = default; bool first = true;
        foreach (MeshRenderer r in asset.GetComponentsInChildren<MeshRenderer>(true))
        {
            bool active = r.enabled;
            // A renderer counts only when enabled and every object from it up to, but not
            // including, the prefab root is activeSelf.
            for (Transform t = r.transform; t != asset.transform; t = t.parent) active &= t.gameObject.activeSelf;
            if (!active || !r.GetComponent<MeshFilter>() || r.GetComponent<MeshFilter>().sharedMesh == null) continue;
            Transform copy = new GameObject(r.name).transform;
            copy.SetParent(mount, false);
            // Pose and scale relative to the prefab root become local values under mount, so the
            // root's own transform is left out.
            copy.localPosition = asset.transform.InverseTransformPoint(r.transform.position);
            copy.localRotation = Quaternion.Inverse(asset.transform.rotation) * r.transform.rotation;
            Vector3 rootScale = asset.transform.lossyScale, rendererScale = r.transform.lossyScale;
            copy.localScale = new(rendererScale.x / rootScale.x, rendererScale.y / rootScale.y, rendererScale.z / rootScale.z);
            copy.gameObject.AddComponent<MeshFilter>().sharedMesh = r.GetComponent<MeshFilter>().sharedMesh;
            copy.gameObject.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            Bounds meshBounds = r.GetComponent<MeshFilter>().sharedMesh.bounds;
            // All eight corners of each mesh's bounds are taken into mount space, the first
            // seeding the box, so rotated copies are fully enclosed.
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 local = mount.InverseTransformPoint(copy.TransformPoint(meshBounds.center + Vector3.Scale(meshBounds.extents, new(x, y, z))));
                        if (first) { bounds = new(local, Vector3.zero); first = false; }
                        else bounds.Encapsulate(local);
                    }
        }
        InputAndFeedback.Require(!first, "Native horn mount has no active meshes: " + prefabName);
        // Each axis uses target size over measured size, with the measurement floored at .001 for
        // flat meshes; a measured width of .5 and a target of .55 gives 1.1.
        Vector3 scale = new(size.x / Mathf.Max(.001f, bounds.size.x), size.y / Mathf.Max(.001f, bounds.size.y), size.z / Mathf.Max(.001f, bounds.size.z));
        mount.localScale = scale;
        mount.localPosition = center - Vector3.Scale(bounds.center, scale);
    }

    /// <summary>
    /// Stacks a base item stand, a pole and a top item stand; when installed, it also adds the horn
    /// and two lashing poles placed by WindHornBindings.Saddle. On any exception the partial root
    /// is destroyed and the error rethrown.
    /// </summary>
    internal static GameObject Create(WindHorn owner, Transform parent, Vector3 anchor, bool installed)
    {
        EnsureMount();
        GameObject root = new("PortableShips_WindHorn") { layer = LayerMask.NameToLayer("piece") };
        root.transform.SetParent(parent, false);
        root.transform.localPosition = anchor;
        try
        {
            MountPart(root.transform, "itemstandh", new(.55f, .1f, .45f), new(0, .05f, 0));
            MountPart(root.transform, "wood_pole", new(.16f, .8f, .16f), new(0, .48f, 0));
            MountPart(root.transform, "itemstandh", new(.48f, .12f, .85f), new(0, .9f, .02f));
            if (installed)
            {
                GameObject part = new("Horn"); part.transform.SetParent(root.transform, false);
                part.transform.localPosition = new(0, 1, -.48f);
                part.transform.localScale = Vector3.one * WindHornBindings.HornScale;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = [horn!, bronze!];
                foreach (float p in new[] { .3f, .7f })
                {
                    Vector3 center = WindHornBindings.Saddle(p, out float height);
                    MountPart(root.transform, "wood_pole", new(.17f, height, .15f), center);
                    WindHornBindings.Add(root.transform, p, bronze!);
                }
            }
            var collider = root.AddComponent<BoxCollider>();
            // With the horn installed the box spans height 0 to 1.6 instead of 0 to 1.
            collider.center = new(0, installed ? .8f : .5f, 0);
            collider.size = new(.58f, installed ? 1.6f : 1, installed ? 1.15f : .9f);
            root.AddComponent<WindHornHandle>().Owner = owner;
            return root;
        }
        catch { UnityEngine.Object.Destroy(root); throw; }
    }

    internal static GameObject? Sound(Vector3 point)
    {
        // Nothing is built or returned when the local player is missing or more than 75 units from
        // the point.
        if (!Player.m_localPlayer || Vector3.Distance(Player.m_localPlayer.transform.position, point) > 75) return null;
        try
        {
            if (!note)
            {
                // 55125 mono samples at 22050 Hz make 2.5 seconds: a 110 Hz tone with ±0.7%
                // vibrato and added 2nd, 3rd and 5th harmonics.
                float[] samples = new float[55125]; double phase = 0;
                for (int i = 0; i < samples.Length; i++)
                {
                    // The phase is accumulated per sample rather than computed from t, so the
                    // changing frequency causes no jumps.
                    double t = i / 22050.0; phase += 2 * Math.PI * 110 * (1 + .007 * Math.Sin(t * 16)) / 22050;
                    // The envelope rises over the first .12 s and falls over the last .4 s; at t =
                    // 2.3 the fall factor is (2.5 − 2.3) / .4 = .5.
                    double envelope = Math.Min(1, t / .12) * Math.Min(1, (2.5 - t) / .4);
                    samples[i] = (float)(envelope * .28 * (Math.Sin(phase) + .5 * Math.Sin(phase * 2) + .27 * Math.Sin(phase * 3) + .12 * Math.Sin(phase * 5)));
                }
                AudioClip clip = AudioClip.Create("PortableShips_WindHorn", samples.Length, 1, 22050, false);
                if (!SetSamples(clip, samples, 0)) { UnityEngine.Object.Destroy(clip); throw new InvalidOperationException("Could not fill the horn audio clip."); }
                note = clip;
            }
            GameObject result = new("PortableShips_HornSound") { transform = { position = point } };
            var audioSource = result.AddComponent<AudioSource>();
            audioSource.clip = note; audioSource.spatialBlend = 1; audioSource.volume = .95f;
            // Routes output through the native demister start sound's mixer group when that prefab
            // and source are found.
            GameObject? demister = PrefabManager.Instance.GetPrefab("sfx_demister_start");
            AudioSource? demisterSource = demister ? demister!.GetComponentInChildren<AudioSource>(true) : null;
            if (demisterSource) audioSource.outputAudioMixerGroup = demisterSource!.outputAudioMixerGroup;
            audioSource.minDistance = 4; audioSource.maxDistance = 65; audioSource.rolloffMode = AudioRolloffMode.Linear;
            // The object is destroyed at 2.9 s, after the 2.5 s clip has ended.
            audioSource.Play(); UnityEngine.Object.Destroy(result, 2.9f); return result;
        }
        catch (Exception error) { PortableShipsPlugin.Instance.LogInfo("Horn sound: " + error.Message); return null; }
    }

    /// <summary>
    /// Takes the shared material of the first mesh renderer found among the named prefab's
    /// children.
    /// </summary>
    internal static Material NativeMaterial(string name)
    {
        GameObject? prefab = PrefabManager.Instance.GetPrefab(name);
        MeshRenderer? renderer = prefab ? prefab!.GetComponentInChildren<MeshRenderer>(true) : null;
        InputAndFeedback.Require(renderer && renderer!.sharedMaterial, "Native horn materials unavailable: " + name);
        return renderer!.sharedMaterial;
    }
}

/// <summary>
/// Interaction target on the horn root that sends hover text and use presses to the owning
/// WindHorn.
/// </summary>
internal sealed class WindHornHandle : MonoBehaviour, Hoverable, Interactable
{
    internal WindHorn? Owner;
    public string GetHoverName() => "Njörðr's Horn";
    public float GetHoverOffset() => 1;
    public string GetHoverText() => Owner!.Hover();
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a fresh press by the local player counts; the last argument to BeginHorn is true
        // when Owner has no horn.
        if (hold || user != Player.m_localPlayer) return false;
        PortableShipsPlugin.Instance.Run(() => ShipCast.BeginHorn(Player.m_localPlayer!, Owner!, !Owner!.HasHorn), false);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
