/*
 * Drops the target frame rate to UnfocusedFps while a desktop window is unfocused, then puts back
 * the rate it recorded, unless the battery saver is dimming. Ensure creates one persistent
 * instance and skips mobile platforms. Unity's focus callback switches between Throttle and
 * Restore, and IsThrottled keeps each step from running twice in a row.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Lowers the frame rate while the window is unfocused (desktop only).
    /// </summary>
    public sealed class RanUnfocusedThrottle : MonoBehaviour
    {
        public const int UnfocusedFps = 5;

        public static RanUnfocusedThrottle Instance { get; private set; }
        public static bool IsThrottled { get; private set; }

        private int focusedFps = 60;

        public static void Ensure()
        {
            if (Instance != null) return;
            if (Application.isMobilePlatform) return;
            var go = new GameObject(nameof(RanUnfocusedThrottle));
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<RanUnfocusedThrottle>();
        }

        private void Awake()
        {
            Instance = this;
            // A targetFrameRate of 0 or less means no rate is set, so 60 is kept as the rate to
            // restore.
            focusedFps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
        }

        private void OnApplicationFocus(bool focused)
        {
            if (focused) { Restore(); return; }
            Throttle();
        }

        private void Throttle()
        {
            if (IsThrottled) return;
            int current = Application.targetFrameRate;
            // Remembers the latest positive rate but skips 5, so the throttled rate is never saved
            // as the focused one.
            if (current > 0 && current != UnfocusedFps) focusedFps = current;
            Application.targetFrameRate = UnfocusedFps;
            IsThrottled = true;
        }

        private void Restore()
        {
            if (!IsThrottled) return;
            // Cleared before the battery saver check, so a later loss of focus can throttle again
            // even when the restore is left to the saver.
            IsThrottled = false;
            // While the battery saver dims, it owns the frame rate and
            // restores it itself when the dim ends.
            if (RanBatterySaver.IsDimmed) return;
            Application.targetFrameRate = focusedFps > 0 ? focusedFps : 60;
        }
    }
}
