using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace RanUnityClient.World
{
    /// <summary>
    /// Per-frame pointer state shared by every script: press, drag, tap and whether
    /// the press started over the UI. A hidden object polls it before other scripts
    /// run, so every reader sees the same state within a frame.
    /// </summary>
    public static class RanPointerGesture
    {
        /// <summary>
        /// The very low order makes this Poll run before default-order scripts. Any reader that
        /// polls first still gets the same result, because Poll does its work only once per frame.
        /// </summary>
        [DefaultExecutionOrder(-32000)]
        private sealed class EarlyPoller : MonoBehaviour
        {
            /// <summary>
            /// Polling every frame, even when no script reads the state, keeps press and release
            /// edges from being lost: the Input System reports those flags only during the frame
            /// they happen.
            /// </summary>
            private void Update() => Poll();
        }

        private static bool earlyInstalled;

        /// <summary>
        /// How far the pointer must move, in inches, before a press counts as a drag
        /// rather than a tap.
        /// </summary>
        private const float DragThresholdInches = 0.12f;

        /// <summary>Whether the primary pointer is currently held down.</summary>
        private static bool pressed;

        private static bool draggedThisPress;
        private static Vector2 pressPosition;
        private static Vector2 currentPosition;

        private static bool tapThisFrame;
        private static Vector2 tapPosition;
        private static bool tapStartedOverUI;
        private static float pressTime = -1f;

        /// <summary>
        /// Whether a UI raycast target sat under the pointer at PRESS time (see
        /// <see cref="IsOverUI"/>).
        /// </summary>
        private static bool pressStartedOverUI;

        /// <summary>
        /// Time at which UI last reported handling a press; a press at or before
        /// this time counts as taken by the UI.
        /// </summary>
        public static float LastUITime = -1f;

        /// <summary>
        /// Reused on every probe to avoid allocating a list each time.
        /// </summary>
        private static readonly List<RaycastResult> ProbeHits = new List<RaycastResult>(8);

        /// <summary>
        /// Rebuilt whenever EventSystem.current changes, since the event data is tied to the system
        /// it was made with.
        /// </summary>
        private static PointerEventData probeData;
        private static EventSystem probeOwner;

        /// <summary>Whether the UI handled the current press after it began.</summary>
        private static bool UiTookThisPress => LastUITime >= pressTime && pressTime >= 0f;

        private static void InstallEarlyPoller()
        {
            earlyInstalled = true;
            // HideAndDontSave keeps the poller out of the hierarchy and out of saved scenes;
            // DontDestroyOnLoad keeps it across scene loads, so it is installed once.
            var go = new GameObject("RanPointerGestureEarly") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<EarlyPoller>();
        }

        public static bool IsDragging
        {
            get { Poll(); return pressed && draggedThisPress; }
        }

        public static bool IsPressed
        {
            get { Poll(); return pressed; }
        }

        public static Vector2 Position
        {
            get { Poll(); return currentPosition; }
        }

        /// <summary>
        /// Where the current press began, screen pixels. Invalid when no press is held.
        /// </summary>
        public static Vector2 PressPosition
        {
            get { Poll(); return pressPosition; }
        }

        /// <summary>
        /// Whether the held press started over the UI or was taken by the UI since.
        /// </summary>
        public static bool PressStartedOverUI
        {
            get { Poll(); return pressed && (pressStartedOverUI || UiTookThisPress); }
        }

        /// <summary>
        /// True on the frame a press that did not become a drag was released; gives
        /// where it was released and whether it started over the UI.
        /// </summary>
        public static bool TapReleasedThisFrame(out Vector2 screenPosition, out bool startedOverUI)
        {
            Poll();
            screenPosition = tapPosition;
            startedOverUI = tapStartedOverUI;
            return tapThisFrame;
        }

        /// <summary>
        /// True on the frame a touch other than the primary one was tapped (not dragged)
        /// and did not start over the UI.
        /// </summary>
        public static bool OtherFingerTapThisFrame(out Vector2 screenPosition)
        {
            PollOtherFingers();
            screenPosition = otherTapPosition;
            return otherTapThisFrame;
        }

        private static int polledOtherFrame = -1;
        private static bool otherTapThisFrame;
        private static Vector2 otherTapPosition;

        /// <summary>Press start position and over-UI flag of each tracked touch, by touch id.</summary>
        private static readonly Dictionary<int, (Vector2 pos, bool startedOverUI)> otherPresses
            = new Dictionary<int, (Vector2, bool)>();

        private static void PollOtherFingers()
        {
            // Runs once per frame; later callers reuse the result.
            if (polledOtherFrame == Time.frameCount) return;
            polledOtherFrame = Time.frameCount;
            otherTapThisFrame = false;

            Touchscreen ts = Touchscreen.current;
            if (ts == null) { otherPresses.Clear(); return; }

            // the primary touch is handled by Poll(); skip it here
            int others = ts.primaryTouch.press.isPressed || ts.primaryTouch.press.wasReleasedThisFrame
                ? ts.primaryTouch.touchId.ReadValue()
                : -1;

            IReadOnlyList<TouchControl> all = ts.touches;
            for (int e = 0; e < all.Count; e++)
            {
                TouchControl c = all[e];
                int id = c.touchId.ReadValue();
                // Id 0 is skipped as an unused touch slot.
                if (id == 0) continue;
                Vector2 p = c.position.ReadValue();

                if (c.press.wasPressedThisFrame)
                {
                    otherPresses[id] = (p, IsOverUI(p));
                }

                if (c.press.wasReleasedThisFrame)
                {
                    bool found = otherPresses.TryGetValue(id, out var start);
                    otherPresses.Remove(id);

                    // Only the first qualifying release in a frame is reported; later taps in the
                    // same frame are dropped. Releases of the primary touch are left to Poll.
                    if (found && id != others && !start.startedOverUI && otherTapThisFrame == false
                        && Vector2.Distance(p, start.pos) <= DragThresholdPixels)
                    {
                        otherTapThisFrame = true;
                        otherTapPosition = p;
                    }
                }
            }

            // Caps the table when releases go unseen. Clearing it also forgets touches still held,
            // so their release will not count as a tap.
            if (otherPresses.Count > 20) otherPresses.Clear();
        }

        /// <summary>The drag threshold in screen pixels, at least 6.</summary>
        private static float DragThresholdPixels
        {
            get
            {
                // Falls back to 96 dpi when the screen reports none. For example, 96 × 0.12 =
                // 11.52 px and 400 × 0.12 = 48 px; the 6 px floor applies only below 50 dpi.
                float dpi = Screen.dpi > 1f ? Screen.dpi : 96f;
                return Mathf.Max(
                    6f, dpi * DragThresholdInches);
            }
        }

        /// <summary>
        /// Updates the pointer state once per frame.
        /// </summary>
        private static void Poll()
        {
            // Installs lazily on the first read in play mode; in edit mode no object is created.
            if (!earlyInstalled && Application.isPlaying) InstallEarlyPoller();

            if (polledFrame == Time.frameCount) return;
            polledFrame = Time.frameCount;
            // The tap flag lives for one frame only.
            tapThisFrame = false;

            if (!TryReadPointer(out Vector2 pos, out bool down, out bool wasPressed, out bool wasReleased))
            {
                pressed = false;
                draggedThisPress = false;
                return;
            }

            currentPosition = pos;

            if (wasPressed)
            {
                pressed = true;
                draggedThisPress = false;
                pressPosition = pos;
                // Stored so that a later LastUITime at or after this moment marks the press as
                // taken by the UI.
                pressTime = Time.time;
                pressStartedOverUI = IsOverUI(pos);
            }

            // Once a press passes the threshold it stays a drag until release, so moving back near
            // the start point never turns it into a tap.
            if (pressed && !draggedThisPress && Vector2.Distance(pos, pressPosition) > DragThresholdPixels)
                draggedThisPress = true;

            if (wasReleased)
            {
                if (pressed && !draggedThisPress)
                {
                    tapThisFrame = true;
                    // A tap reports the release position, not the press position.
                    tapPosition = pos;
                    tapStartedOverUI = pressStartedOverUI || UiTookThisPress;
                }
                pressed = false;
                draggedThisPress = false;
            }
            else if (!down)
            {
                // Ends a press whose release edge was never seen, without reporting a tap.
                pressed = false;
                draggedThisPress = false;
            }
        }

        /// <summary>Whether any raycaster of the current <c>EventSystem</c> hits something at the given screen position.</summary>
        public static bool IsOverUI(Vector2 screenPosition)
        {
            EventSystem es = EventSystem.current;
            if (es == null) return false;
            if (probeData == null || probeOwner != es)
            {
                probeData = new PointerEventData(es);
                probeOwner = es;
            }
            probeData.position = screenPosition;
            ProbeHits.Clear();
            es.RaycastAll(probeData, ProbeHits);
            return ProbeHits.Count > 0;
        }

        private static int polledFrame = -1;

        private static bool TryReadPointer(out Vector2 position, out bool down,
            out bool wasPressed, out bool wasReleased)
        {
            Mouse mouse = Mouse.current;
            // Mouse wins over touch. Each is read only while held or on its release frame;
            // otherwise the press ends without a tap.
            if (mouse != null && (mouse.leftButton.isPressed || mouse.leftButton.wasReleasedThisFrame))
            {
                position = mouse.position.ReadValue();
                down = mouse.leftButton.isPressed;
                wasPressed = mouse.leftButton.wasPressedThisFrame;
                wasReleased = mouse.leftButton.wasReleasedThisFrame;
                return true;
            }

            Touchscreen touch = Touchscreen.current;
            if (touch != null && (touch.primaryTouch.press.isPressed || touch.primaryTouch.press.wasReleasedThisFrame))
            {
                position = touch.primaryTouch.position.ReadValue();
                down = touch.primaryTouch.press.isPressed;
                wasPressed = touch.primaryTouch.press.wasPressedThisFrame;
                wasReleased = touch.primaryTouch.press.wasReleasedThisFrame;
                return true;
            }

            // Keeps the last known position so Position does not jump when no pointer is active.
            position = currentPosition;
            down = wasPressed = wasReleased = false;
            return false;
        }
    }
}
