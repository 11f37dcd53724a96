using System.Collections;
using UnityEngine;
using UnityEngine.Profiling;

namespace RanUnityClient.World
{
    /// <summary>
    /// Long-session memory hygiene: a background sweep that unloads unused assets and
    /// runs a managed collection. Two triggers: a ~20-min realtime period and the
    /// engine's low-memory callback. Sweeps never overlap and never start within
    /// 60 s of the last.
    /// </summary>
    public sealed class RanLongSessionSweep : MonoBehaviour
    {
        private const float PeriodSeconds = 20f * 60f;
        private const float MinGapSeconds = 60f;
        private static RanLongSessionSweep instance;
        /// <summary>
        /// This starts at 0. The first periodic sweep comes 20 min after startup, and a low-memory
        /// sweep is refused during the first 60 s.
        /// </summary>
        private float lastSweepAt;
        private bool running;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // The instance guard also keeps lowMemory from being subscribed twice.
            if (instance != null || RanPage.IsLite) return;
            // hideFlags keep Resources.UnloadUnusedAssets from pulling the sweeper itself.
            var o = new GameObject("RanLongSessionSweep") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(o);
            instance = o.AddComponent<RanLongSessionSweep>();
            Application.lowMemory += OnLowMemory;
        }

        /// <summary>
        /// Any other triggered sweep restarts the 20 min clock — no point firing a
        /// second sweep one frame after another.
        /// </summary>
        public static void NoteExternalSweep()
        {
            if (instance != null) instance.lastSweepAt = Time.realtimeSinceStartup;
        }

        private static void OnLowMemory()
        {
            if (instance != null) instance.Request("lowMemory");
        }

        private void Update()
        {
            if (Time.realtimeSinceStartup - lastSweepAt >= PeriodSeconds) Request("period");
        }

        private void Request(string reason)
        {
            // The running flag stops overlapping sweeps. NoteExternalSweep moves lastSweepAt,
            // which delays both triggers.
            if (running || Time.realtimeSinceStartup - lastSweepAt < MinGapSeconds) return;
            StartCoroutine(Sweep(reason));
        }

        private IEnumerator Sweep(string reason)
        {
            running = true;
            // Stamped at the start, so the next period counts from when this sweep began.
            lastSweepAt = Time.realtimeSinceStartup;
            long t0 = Profiler.GetTotalAllocatedMemoryLong();
            // Waits for the unload to finish before collecting, so the GC sees the released
            // references.
            yield return Resources.UnloadUnusedAssets();
            System.GC.Collect();
            long t1 = Profiler.GetTotalAllocatedMemoryLong();
            // Shifting by 20 turns bytes into MB, e.g. 1,610,612,736 >> 20 = 1536.
            Debug.Log("[mem] long-session sweep (" + reason + "): "
                + (t0 >> 20) + " MB -> " + (t1 >> 20) + " MB "
                + "after " + (Time.realtimeSinceStartup / 60f).ToString("F0") + " min");
            running = false;
        }
    }
}
