// Stand-in for Unity's ParticleSystem: nothing is simulated or drawn; the system keeps its main and emission settings
// (the module structs write through to it, as in Unity), its play state on the simulated clock, and a particle count
// raised by bursts (on Play) and Emit, bounded by maxParticles and cleared by StopEmittingAndClear.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public partial class ParticleSystem : Component
    {
        bool m_playOnAwake = true, m_loop = true, m_emissionEnabled = true, m_playing;
        float m_duration = 5f, m_startSizeMultiplier = 1f, m_playStarted;
        int m_maxParticles = 1000, m_particleCount;
        MinMaxCurve m_startDelay = 0f, m_startLifetime = 5f, m_rateOverTime = 10f;
        Burst[] m_bursts = new Burst[0];

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
        public struct Burst
        {
            public float time; public short minCount, maxCount;
            public Burst(float time, short count) { this.time = time; minCount = maxCount = count; }
            /// <summary>
            /// Unity's Burst.count is a MinMaxCurve; here it is a short that returns maxCount.
            /// </summary>
            public short count => maxCount;
        }
        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public bool playOnAwake { get => s.m_playOnAwake; set => s.m_playOnAwake = value; }
            public bool loop { get => s.m_loop; set => s.m_loop = value; }
            public float duration { get => s.m_duration; set => s.m_duration = value; }
            public MinMaxCurve startDelay { get => s.m_startDelay; set => s.m_startDelay = value; }
            public MinMaxCurve startLifetime { get => s.m_startLifetime; set => s.m_startLifetime = value; }
            public float startSizeMultiplier { get => s.m_startSizeMultiplier; set => s.m_startSizeMultiplier = value; }
            public int maxParticles { get => s.m_maxParticles; set => s.m_maxParticles = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public MinMaxCurve rateOverTime { get => s.m_rateOverTime; set => s.m_rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.m_bursts = (Burst[])bursts.Clone();
        }
        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        // Playing lasts its duration plus the longest particle lifetime unless it loops.
        public bool isPlaying => m_playing && (m_loop || Time.time < m_playStarted + m_startDelay.constantMax + m_duration + m_startLifetime.constantMax);
        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true)
        {
            foreach (var p in Systems(withChildren))
            {
                if (p.isPlaying) continue;
                p.m_playing = true; p.m_playStarted = Time.time;
                // Each burst is emitted at once on Play, whatever its time, and never again on
                // later loops; Unity emits each burst at its time in the cycle.
                if (p.m_emissionEnabled) foreach (var b in p.m_bursts) p.Emit(b.count);
            }
        }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        { foreach (var p in Systems(withChildren)) { p.m_playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_particleCount = 0; } }
        /// <summary>
        /// Particles never die here, so the count drops only through StopEmittingAndClear, and
        /// rateOverTime adds none.
        /// </summary>
        public void Emit(int count) => m_particleCount = Math.Clamp(m_particleCount + Math.Max(count, 0), 0, m_maxParticles);
    }
}
