// Engine stand-in (not Unity): time from the real clock, advanced once a frame by EngineHost.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_lastFrame;
        static double s_time, s_unscaledTime;

        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static double unscaledTimeAsDouble => s_unscaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Unity smooths this value over recent frames, but this stub returns the raw deltaTime.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// This is never reset on scene load here, unlike in Unity, so it always equals time.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;
        public static int captureFramerate { get; set; }

        internal static void BeginFrame()
        {
            double now = s_clock.Elapsed.TotalSeconds;
            double dt = frameCount == 0 ? 0.0 : now - s_lastFrame;
            if (dt > maximumDeltaTime) dt = maximumDeltaTime;
            s_lastFrame = now;
            unscaledDeltaTime = (float)dt;
            deltaTime = (float)(dt * timeScale);
            s_unscaledTime += dt;
            s_time += dt * timeScale;
            frameCount++;
        }
    }
}
