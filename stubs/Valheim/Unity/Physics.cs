// Stand-in for Unity's Physics, LayerMask, RaycastHit and QueryTriggerInteraction: queries test every enabled
// collider on an active object whose layer is in the mask, each as an oriented box (see Collider). A ray that starts
// inside a box does not hit it (as in Unity); sphere casts report boxes they start in at distance 0.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public partial struct LayerMask
    {
        private static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "", "" };
            Array.Copy(names, s_names, 32);
        }
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = -1;
        /// <summary>
        /// Fixed at true with no setter; Unity lets it be set, with true as its default.
        /// </summary>
        public static bool queriesHitTriggers { get; } = true;
        private static readonly HashSet<(Collider, Collider)> s_ignored = new();

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Engine.s_colliders.ToArray())
                if (c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        internal static bool SlabTest(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float maxT, out float t, out int face, bool insideHits)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int fmin = -1; t = 0; face = -1;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-12f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i]; int f = i * 2;
                if (t1 > t2) { (t1, t2) = (t2, t1); f = i * 2 + 1; }
                if (t1 > tmin) { tmin = t1; fmin = f; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0) return false;
            if (tmin < 0) { if (!insideHits) return false; t = 0; face = -1; return true; }
            if (tmin > maxT) return false;
            t = tmin; face = fmin; return true;
        }

        // Casts against one collider's box grown by `radius` (in world units) along the ray; false when it misses.
        private static bool Cast(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Transform tr = c.transform; Bounds box = c.LocalBox;
            // Growing the box by radius on each axis sweeps a box, not a sphere, so near edges and
            // corners this hits where Unity's sphere cast would pass by.
            Vector3 s = tr.lossyScale, grow = new(radius / Math.Max(MathF.Abs(s.x), 1e-6f), radius / Math.Max(MathF.Abs(s.y), 1e-6f), radius / Math.Max(MathF.Abs(s.z), 1e-6f));
            Vector3 lo = tr.InverseTransformPoint(origin), ld = tr.InverseTransformVector(dir);
            if (!SlabTest(lo, ld, box.min - grow, box.max + grow, maxDistance, out float t, out int face, radius > 0)) return false;
            if (face < 0)
            {
                if (radius <= 0 && box.Contains(lo)) return false;
                // Unity sets point to Vector3.zero for a collider the sphere starts in; this stub
                // gives the collider's closest point to the origin instead.
                hit.point = c.ClosestPoint(origin); hit.normal = -dir; hit.distance = 0; hit.collider = c;
                return true;
            }
            Vector3 n = Vector3.zero; n[face / 2] = face % 2 == 0 ? -1 : 1;
            Vector3 lp = box.ClosestPoint(lo + ld * t);
            hit.point = tr.TransformPoint(lp);
            hit.normal = (tr.rotation * Vector3.Scale(n, new Vector3(MathF.Sign(s.x), MathF.Sign(s.y), MathF.Sign(s.z)))).normalized;
            hit.distance = t; hit.collider = c;
            return true;
        }
        internal static bool RaycastOne(Collider c, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit) => Cast(c, origin, direction.normalized, 0, maxDistance, out hit);

        private static RaycastHit[] CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized; var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude == 0) return hits.ToArray();
            foreach (Collider c in Candidates(mask, q)) if (Cast(c, origin, dir, radius, maxDistance, out RaycastHit h)) hits.Add(h);
            // Sorted nearest first; Unity's RaycastAll and SphereCastAll promise no order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(ray.origin, ray.direction, 0, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction);

        // Distance from the segment a-b to a collider's box, measured in world space (convex along the segment,
        // so a ternary search finds the nearest point).
        private static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
        {
            float D(float t) { Vector3 p = Vector3.LerpUnclamped(a, b, t); return (c.ClosestPoint(p) - p).magnitude; }
            float lo = 0, hi = 1;
            for (int i = 0; i < 60 && hi - lo > 1e-5f; i++) { float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3; if (D(m1) < D(m2)) hi = m2; else lo = m1; }
            return MathF.Min(D((lo + hi) / 2), MathF.Min(D(0), D(1)));
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => SegmentDistance(c, point0, point1) <= radius).ToArray();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { s_ignored.Add((collider1, collider2)); s_ignored.Add((collider2, collider1)); }
            else { s_ignored.Remove((collider1, collider2)); s_ignored.Remove((collider2, collider1)); }
        }
        /// <summary>
        /// Empty here; Unity pushes pending Transform changes to the physics scene, which these
        /// queries do not need since they read each collider's transform directly.
        /// </summary>
        public static void SyncTransforms() { }
        internal static void ForgetDestroyed() => s_ignored.RemoveWhere(p => !p.Item1 || !p.Item2);
    }
}
