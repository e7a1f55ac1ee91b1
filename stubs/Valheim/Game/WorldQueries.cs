// Stand-ins for the game's world queries, over the stand-in world's geometry (water level 30 everywhere; land with
// its top at 32 where z < 0, sea floor at 20 where z >= 0): Utils (main camera, prefab names), Heightmap (terrain
// height), Floating (liquid level) with LiquidType, and PrivateArea (wards: access is refused inside a placed ward).
using System.Collections.Generic;
using UnityEngine;

public static partial class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name) { int i = name.IndexOf('('); return (i >= 0 ? name.Substring(0, i) : name).Trim(); }
}

public partial class Heightmap : MonoBehaviour
{
    public static bool GetHeight(Vector3 worldPos, out float height) { height = worldPos.z < 0f ? 32f : 20f; return true; }
}

public enum LiquidType { Water, Tar, All }

public partial class Floating : MonoBehaviour
{
    public const float WaterLevel = 30f;
    public static float GetLiquidLevel(Vector3 p, float waveFactor, LiquidType type) => WaterLevel;
}

public partial class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
            if (area && area.isActiveAndEnabled && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius) return false;
        return true;
    }
}
