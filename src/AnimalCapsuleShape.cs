/*
 * Builds a conservative capsule for a scaled animal's collider. Each input is range-checked, and
 * the radius is scaled by the largest cross-axis scale. RootHeight is the lift that keeps the
 * capsule's bottom above the hit point.
 */
using System;

namespace PortableShips
{
    internal readonly struct AnimalCapsuleShape
    {
        internal readonly float Radius;
        internal readonly float HalfSegment;
        internal readonly float RootHeight;
        internal AnimalCapsuleShape(float radius, float halfSegment, float rootHeight)
        {
            Radius = radius; HalfSegment = halfSegment; RootHeight = rootHeight;
        }
        internal static bool TryCreate(float radius, float height, int direction, float centerY, float sx, float sy, float sz, out AnimalCapsuleShape shape)
        {
            shape = default;
            if (!AnimalRules.Number(radius, .001f, 100f) || !AnimalRules.Number(height, .001f, 100f) || direction < 0 || direction > 2 ||
                !AnimalRules.Number(centerY, -100f, 100f) || !AnimalRules.Number(sx, .05f, 20f) || !AnimalRules.Number(sy, .05f, 20f) || !AnimalRules.Number(sz, .05f, 20f)) return false;
            float axis = direction == 0 ? sx : direction == 1 ? sy : sz;
            float flank = direction == 1 ? Math.Max(sx, sz) : direction == 0 ? Math.Max(sy, sz) : Math.Max(sx, sy);
            float worstRadius = radius * flank;
            // Example: radius .5, height 2, direction 1, centerY 1 and unit scale give radius .5,
            // half segment 2*.5-.5 = .5 and root height .5+.5-1+.12 = .12.
            float half = Math.Max(0, height * axis * .5f - worstRadius);
            shape = new(worstRadius, half, worstRadius + (direction == 1 ? half : 0) - centerY * sy + .12f);
            return true;
        }
    }
}
