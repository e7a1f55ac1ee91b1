// Stand-in for Unity's Time: simulated time that advances only with Engine frames (never the wall clock); Engine.Reset
// restarts scene time at 0 (unscaledTime, frameCount and realtimeSinceStartup keep counting, as across a scene load).
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_unscaled, s_realtime;
        private static float s_scale = 1f;
        public static float time => (float)s_time;
        public static float deltaTime => Engine.Step * s_scale;
        public static float unscaledTime => (float)s_unscaled;
        public static float realtimeSinceStartup => (float)s_realtime;
        public static int frameCount { get; private set; }
        internal static void Advance() { s_time += Engine.Step * s_scale; s_unscaled += Engine.Step; s_realtime += Engine.Step; frameCount++; }
        internal static void Restart() { s_time = 0; s_scale = 1f; }
    }
}
