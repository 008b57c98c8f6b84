// Stand-in for UnityEngine.Time and UnityEngine.Random, written from the mod's calls. The host advances Time with Time.Advance.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static float unscaledDeltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
        public static double timeAsDouble => time;

        public static void Advance(float seconds)
        {
            deltaTime = seconds * timeScale;
            unscaledDeltaTime = seconds;
            time += deltaTime;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
            frameCount++;
        }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run until InitState is called. Unity
        /// does not start from a fixed seed.
        /// </summary>
        private static System.Random _rng = new System.Random(12345);
        public static void InitState(int seed) => _rng = new System.Random(seed);
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);
        public static Vector2 insideUnitCircle { get { var a = value * Mathf.PI * 2f; var r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error, not to a Unity console or log file.
        /// </summary>
        public static void Log(object message) => System.Console.Error.WriteLine(message);
        public static void LogWarning(object message) => System.Console.Error.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => System.Console.Error.WriteLine("[Exception] " + e);
    }
}
