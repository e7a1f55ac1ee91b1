// Stand-in for the game's EnvMan (environment manager), wind only: UpdateWind runs every frame; the natural wind
// takes a new heading and strength at every eighth of m_windPeriodDuration (deterministic from the segment
// number of network time) and blends to it in 5 s. A negative m_windTransitionTimer holds the current wind.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_windPeriodDuration = 640;
    /// <summary>
    /// Read nowhere in this stub; the game uses it to replace the natural wind with a set debug
    /// wind.
    /// </summary>
    public bool m_debugWind;
    private Vector4 m_windDir1, m_windDir2, m_wind;
    private float m_windTransitionTimer;
    private long m_windSegment;

    private long Segment(long timeSec) => timeSec / Math.Max(1L, m_windPeriodDuration / 8);
    private static long NowSeconds() => (long)(ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time);
    private void Awake()
    {
        instance = this;
        m_windSegment = Segment(NowSeconds());
        m_wind = m_windDir1 = m_windDir2 = NaturalWind(m_windSegment);
        m_windTransitionTimer = 1f;
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() => UpdateWind(NowSeconds(), Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWind(long timeSec, float dt)
    {
        long segment = Segment(timeSec);
        if (segment != m_windSegment) { m_windSegment = segment; m_windDir1 = m_wind; m_windDir2 = NaturalWind(segment); m_windTransitionTimer = 0f; }
        UpdateWindTransition(dt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWindTransition(float dt)
    {
        if (m_windTransitionTimer < 0f) return;
        m_windTransitionTimer = Mathf.Min(1f, m_windTransitionTimer + dt / 5f);
        float t = m_windTransitionTimer;
        var dir = new Vector3(Mathf.Lerp(m_windDir1.x, m_windDir2.x, t), 0f, Mathf.Lerp(m_windDir1.z, m_windDir2.z, t));
        if (dir.sqrMagnitude < 1e-6f) dir = new Vector3(m_windDir2.x, 0f, m_windDir2.z);
        dir = dir.normalized;
        m_wind = new Vector4(dir.x, 0f, dir.z, Mathf.Lerp(m_windDir1.w, m_windDir2.w, t));
    }
    private static Vector4 NaturalWind(long segment)
    {
        unchecked
        {
            ulong h = (ulong)segment * 0x9E3779B97F4A7C15UL; h ^= h >> 29; h *= 0xBF58476D1CE4E5B9UL; h ^= h >> 32;
            float radians = h % 360UL * Mathf.Deg2Rad, intensity = 0.3f + (h >> 20) % 70UL / 100f;
            return new Vector4(Mathf.Sin(radians), 0f, Mathf.Cos(radians), intensity);
        }
    }
    public Vector3 GetWindDir() => new Vector3(m_wind.x, m_wind.y, m_wind.z);
    public float GetWindIntensity() => m_wind.w;
    /// <summary>
    /// Here it only snaps the wind to its target; the game also switches the weather environment at
    /// once.
    /// </summary>
    public void ForceInstantEnvironmentSwitch() { if (m_windTransitionTimer >= 0f) { m_windTransitionTimer = 1f; m_wind = m_windDir2; } }
}
