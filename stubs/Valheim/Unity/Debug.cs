// Stand-in for Unity's Debug and Screen: Debug.Log* print one "[Unity] text" line each to standard output;
// the screen is 1920 x 1080.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        private static void Write(object message) { string text = (message?.ToString() ?? "Null").Replace("\r", "").Replace("\n", " | "); lock (Console.Out) Console.WriteLine("[Unity] " + text); }
        public static void LogError(object message) => Write(message);
        public static void LogException(Exception exception) => Write(exception);
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }
}
