using UnityEngine;
using UnityEngine.InputSystem;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    // Third-person chase camera. Add this to the Main Camera object. Drag on
    // the right half of the screen (or with the mouse) to spin the camera
    // around your character; it always looks at them. Outside the flat view,
    // pitch is clamped between minPitch and maxPitch.
    public sealed class ThirdPersonCamera : MonoBehaviour
    {
        private Transform target;
        private float yaw;
        private Vector3 followVelocity;
        private Vector3 smoothedTargetPosition;
        [Header("Framing")]
        [SerializeField] private float distance = 620f;
        [SerializeField] private float minDistance = 220f;
        [SerializeField] private float maxDistance = 1400f;
        [SerializeField] private float height = 210f;
        [Header("Angles")]
        [SerializeField] private float pitch = 18f;
        [SerializeField] private float minPitch = -5f;
        [SerializeField] private float maxPitch = 65f;
        [Header("Sensitivity")]
        [Tooltip("Degrees of yaw per pixel of touch drag.")]
        [SerializeField] private float dragSpeed = 0.22f;
        [Tooltip("Degrees of yaw per pixel of mouse movement. Higher than touch because a mouse drag has a much shorter comfortable travel than a swipe.")]
        [SerializeField] private float mouseLookSpeed = 0.35f;
        [Tooltip("Degrees of yaw per second while Q or E is held.")]
        [SerializeField] private float keyTurnSpeed = 140f;
        [Header("Zoom")]
        [Tooltip("Fraction of the current distance one wheel notch covers. 0.16 means each notch moves 16% closer or further, so ten notches roughly halve or double it.")]
        [SerializeField] private float zoomStepPerNotch = 0.16f;
        [Tooltip("Seconds for the zoom to settle. Small enough to feel immediate, big enough that a fast flick of the wheel glides instead of snapping.")]
        [SerializeField] private float zoomSmoothTime = 0.16f;
        [SerializeField] private float pinchZoomSpeed = 0.5f;
        [SerializeField] private float followSmoothTime = 0.08f;

        private int activeDragFinger = -1;
        private int blockedFinger = -1;
        // Per-finger (position, time) of its last move: a finger whose position
        // does not change while reporting .pressed is treated as a phantom.
        private readonly System.Collections.Generic.Dictionary<int, (Vector2 pos, float time)> touchActivity =
            new System.Collections.Generic.Dictionary<int, (Vector2 pos, float time)>();
        // Fingers already classified this touch (keyed by TouchState.startTime),
        // so each finger is judged only once, on the frame it is first seen.
        private readonly System.Collections.Generic.Dictionary<int, double> judgedTouches =
            new System.Collections.Generic.Dictionary<int, double>();
        private readonly System.Collections.Generic.List<int> judgedScratch =
            new System.Collections.Generic.List<int>();
        private int mouseLookButton;

        private const int MouseLookLeft = 1;
        private const int MouseLookMiddle = 2;

        /// <summary>
        /// Rescales every framing value from the character's height. Example: a height of 200 gives
        /// look height 150, distance 640, zoom range 240 to 1800.
        /// </summary>
        public void FrameFor(float characterHeight)
        {
            // Leaves framing unchanged when the height is zero, negative or tiny, which would
            // otherwise collapse distance and zoom range to near zero.
            if (characterHeight <= 0.01f)
            {
                return;
            }

            height = characterHeight * 0.75f;
            distance = characterHeight * 3.2f;
            minDistance = characterHeight * 1.2f;
            maxDistance = characterHeight * 9f;
            // Zoom rolled back to the default the player was framing against.
            // Without this the view stays stuck wherever a previous zoom left it.
            targetDistance = distance;
            // Clears leftover zoom momentum so the camera does not drift past the new default.
            zoomVelocity = 0f;
        }

        // Snaps yaw and the followed position to the new target.
        public void SetTarget(Transform value)
        {
            target = value;
            if (target != null)
            {
                yaw = target.eulerAngles.y;
                smoothedTargetPosition = target.position;
            }
        }

        /// <summary>
        /// Drops the touch drag when focus is lost, so a finger whose release went unseen cannot
        /// keep orbiting on return.
        /// </summary>
        private void OnApplicationFocus(bool focus)
        {
            if (!focus)
            {
                activeDragFinger = -1;
            }
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                activeDragFinger = -1;
            }
        }

        /// <summary>
        /// Runs in LateUpdate so the camera is placed after the character has moved this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (target == null)
            {
                return;
            }

            // An open window takes the whole touch/mouse stream: neither
            // orbiting nor pinch-zoom may start while any tab is open.
            if (!RanAtlasWindow.AnyOpen)
            {
                HandleRotation();
                HandleZoom();
            }
            else
            {
                // Forgets the pinch baseline, so a pinch resumed after the window closes starts
                // fresh instead of jumping by the accumulated spread.
                lastPinchDistance = null;
                // A drag that is already under way (finger or mouse button) is
                // swallowed. Say so, or it looks like the client froze.
                if (RanPointerGesture.IsDragging)
                {
                    RanInputBlockNotice.Say(
                        Tr.T("มีหน้าต่างเปิดอยู่ ปิดก่อนถึงจะหมุนจอได้"),
                        "AnyOpen=" + RanAtlasWindow.OpenNames());
                }
            }

            // targetDistance starts at zero, so until FrameFor or a zoom sets it, the first frame
            // adopts the serialized distance.
            if (targetDistance <= 0.01f)
            {
                targetDistance = distance;
            }

            distance = Mathf.SmoothDamp(distance, targetDistance, ref zoomVelocity, zoomSmoothTime);

            smoothedTargetPosition = Vector3.SmoothDamp(
                smoothedTargetPosition,
                target.position,
                ref followVelocity,
                followSmoothTime);
            // Positive pitch lifts the camera above the look point, so it looks down at the
            // character from distance units away along the orbit.
            var lookAt = smoothedTargetPosition + Vector3.up * height;
            var rot = Quaternion.Euler(pitch, yaw, 0f);
            transform.position = lookAt - (rot * Vector3.forward * distance);
            transform.rotation = Quaternion.LookRotation(
                lookAt - transform.position, Vector3.up);
        }

        /// <summary>
        /// Mouse and touch feed one drag delta per frame; key turning adds to yaw on its own and
        /// never changes pitch.
        /// </summary>
        private void HandleRotation()
        {
            // Right half of the screen is reserved for dragging.
            var drag = Vector2.zero;
            float speedPerPixel = dragSpeed;

            // Mouse first; touch is only read when the mouse did not orbit
            // this frame.
            if (TryReadMouseLook(out var mouseDelta))
            {
                drag = mouseDelta;
                speedPerPixel = mouseLookSpeed;
            }

            var screen = Touchscreen.current;
            // Touch is read only when the mouse produced no movement, including frames where a
            // latched mouse drag reports a zero delta.
            if (screen != null && drag.sqrMagnitude <= 0.0001f)
            {
                // Classify a new touch by where it STARTED, evaluated once per
                // touch, on the first frame it is seen. Position comes from
                // TouchState.startPosition, falling back to the live .position
                // when no start position was recorded.
                PruneJudgedTouches(screen);
                foreach (var touch in screen.touches)
                {
                    if (!touch.press.isPressed)
                    {
                        continue;
                    }

                    var fingerId = touch.touchId.ReadValue();
                    var fingerStarted = touch.startTime.ReadValue();
                    // Finger ids are reused. A new press under the same id has a new startTime, so
                    // it is judged again.
                    if (judgedTouches.TryGetValue(fingerId, out var judgedAt) && judgedAt == fingerStarted)
                    {
                        continue;
                    }

                    judgedTouches[fingerId] = fingerStarted;
                    var start = touch.startPosition.ReadValue();
                    // A zero start position means none was recorded.
                    if (start == Vector2.zero)
                    {
                        start = touch.position.ReadValue();
                    }

                    if (IsInLookArea(start))
                    {
                        if (RanPointerGesture.IsOverUI(start))
                        {
                            // Remember the blocker and where this press began, so
                            // the notice can follow a finger that did manage to
                            // drag, without firing on ordinary idle drift.
                            blockedFinger = touch.touchId.ReadValue();
                            blockedStart = start;
                            blockedBy = RanInputBlockNotice.UiUnder(start);
                            blockedByControl = RanInputBlockNotice.IsControlUnder(start);
                        }
                        else
                        {
                            // A newer finger that starts in the look area, off UI, replaces the
                            // current drag finger.
                            activeDragFinger = touch.touchId.ReadValue();
                            // Later fingers stay unjudged this frame and are classified on a
                            // following frame.
                            break;
                        }
                    }
                }

                if (blockedFinger >= 0)
                {
                    var touch = FindTouch(screen, blockedFinger);
                    if (touch == null || !touch.press.isPressed)
                    {
                        blockedFinger = -1;
                    }
                    else if (!blockedByControl)
                    {
                        // Explain the block once it has clearly become a drag, and
                        // name what is in the way; invisible art is otherwise
                        // indistinguishable from a broken client.
                        var traveled = (touch.position.ReadValue() - blockedStart).sqrMagnitude;
                        // 3600 is squared pixels, so the notice fires once the finger has moved
                        // more than 60 pixels from where it pressed.
                        if (traveled > 3600f)
                        {
                            RanInputBlockNotice.Say(
                                Tr.F("หมุนจอไม่ได้: มี \"{0}\" บังจออยู่ (แคปข้อความนี้แจ้งแอดมินได้เลย)", blockedBy),
                                blockedBy);
                            // Cleared so the notice fires at most once per press.
                            blockedFinger = -1;
                        }
                    }
                }

                if (activeDragFinger >= 0)
                {
                    // Drop the drag once its finger is gone or released.
                    var touch = FindTouch(screen, activeDragFinger);
                    if (touch == null || !touch.press.isPressed)
                    {
                        activeDragFinger = -1;
                    }
                    else
                    {
                        drag = touch.delta.ReadValue();
                    }
                }
            }

            var keyTurn = ReadKeyTurn();
            if (Mathf.Abs(keyTurn) > 0.0001f)
            {
                // Scaled by frame time, so holding a turn key gives 140 degrees per second at any
                // frame rate.
                yaw += keyTurn * keyTurnSpeed * Time.deltaTime;
            }

            // Outside the flat view, pitch changes only while a drag is in progress.
            if (drag.sqrMagnitude > 0.0001f || RanCameraPerspective.IsFlat)
            {
                // Example: a 100 pixel mouse drag at 0.35 turns the camera 35 degrees; the same
                // swipe by touch at 0.22 turns it 22 degrees.
                yaw += drag.x * speedPerPixel;

                if (RanCameraPerspective.IsFlat)
                {
                    // PageUp/PageDown tilt the flat view. A press that lands
                    // while a typing field holds keyboard focus must not move
                    // the camera, hence the guard.
                    var keyboard = Keyboard.current;
                    if (keyboard != null && !RanHotkeys.TypingIntoUi())
                    {
                        var tilt = (keyboard.pageUpKey.isPressed ? 1f : 0f)
                            - (keyboard.pageDownKey.isPressed ? 1f : 0f);
                        if (tilt != 0f)
                        {
                            // 30 degrees per second while the key is held.
                            RanCameraPerspective.FlatPitch += tilt * 30f * Time.deltaTime;
                        }
                        if (keyboard.pageUpKey.wasReleasedThisFrame
                            || keyboard.pageDownKey.wasReleasedThisFrame)
                        {
                            // Saved on release, so storage is written once per press rather than
                            // every frame.
                            RanCameraPerspective.SavePitch();
                        }
                    }

                    // Ease towards the stored angle.
                    pitch = Mathf.MoveTowards(
                        pitch,
                        RanCameraPerspective.FlatPitch,
                        180f * Time.deltaTime);
                }
                else
                {
                    // Up (positive delta.y) pitches the camera up, looking down
                    // at the character. Drag down sweeps the camera under them.
                    pitch = Mathf.Clamp(pitch + drag.y * speedPerPixel, minPitch, maxPitch);
                }
            }
        }

        private bool mouseLooking;

        /// <summary>
        /// Middle mouse button orbits, unless it was pressed over UI. Outside
        /// Classic control, a left-button drag orbits too, unless the press
        /// started over UI. The chosen button stays latched until released.
        /// </summary>
        private bool TryReadMouseLook(out Vector2 delta)
        {
            delta = Vector2.zero;
            var mouse = Mouse.current;
            if (mouse == null)
            {
                return false;
            }

            var leftDrag = !RanControlMode.IsClassic;

            if (mouseLooking)
            {
                // Latched for the whole drag so leaving the orbit area mid-drag
                // does not hand input to something under the cursor.
                var held = mouseLookButton == MouseLookMiddle
                    ? mouse.middleButton.isPressed
                    : mouse.leftButton.isPressed;
                if (!held)
                {
                    mouseLooking = false;
                    return false;
                }
            }
            else
            {
                // The middle button orbits from the frame it is pressed, with no drag threshold.
                if (mouse.middleButton.wasPressedThisFrame)
                {
                    if (RanPointerGesture.IsOverUI(mouse.position.ReadValue()))
                    {
                        return false;
                    }

                    mouseLooking = true;
                    mouseLookButton = MouseLookMiddle;
                }
                else if (leftDrag
                    && mouse.leftButton.isPressed
                    // Drag detection: a bare click never qualifies, so an
                    // ordinary click is never swallowed.
                    && RanPointerGesture.IsDragging)
                {
                    // A drag that began on a window must never orbit the world
                    // instead.
                    if (RanPointerGesture.PressStartedOverUI)
                    {
                        return false;
                    }

                    mouseLooking = true;
                    mouseLookButton = MouseLookLeft;
                }
                else
                {
                    return false;
                }
            }

            // The latching frame's own movement is returned too.
            delta = mouse.delta.ReadValue();
            return true;
        }

        /// <summary>
        /// Q and E, plus the left/right arrows and numpad 4/6 in Classic mode.
        /// Not WASD, which is movement.
        /// </summary>
        private static float ReadKeyTurn()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return 0f;
            }

            if (RanHotkeys.TypingIntoUi())
            {
                return 0f;
            }

            float turn = 0f;
            if (keyboard.qKey.isPressed)
            {
                turn -= 1f;
            }
            if (keyboard.eKey.isPressed)
            {
                turn += 1f;
            }

            if (RanControlMode.IsClassic)
            {
                // A key the player has bound to a hotkey does not turn the camera.
                if ((keyboard.leftArrowKey.isPressed && !IsHotkeyBound(Key.LeftArrow))
                    || (keyboard.numpad4Key.isPressed && !IsHotkeyBound(Key.Numpad4)))
                {
                    turn -= 1f;
                }
                if ((keyboard.rightArrowKey.isPressed && !IsHotkeyBound(Key.RightArrow))
                    || (keyboard.numpad6Key.isPressed && !IsHotkeyBound(Key.Numpad6)))
                {
                    turn += 1f;
                }
            }

            // Q with the left arrow would make -2. The clamp keeps combined keys at normal speed,
            // while Q with E cancels to zero.
            return Mathf.Clamp(turn, -1f, 1f);
        }

        /// <summary>This key is asked for by a player-bound hotkey: it is kept out of
        /// the yaw bindings above so a remap does not also orbit the camera.</summary>
        private static bool IsHotkeyBound(Key key)
        {
            // Any action bound to the key excludes it, whatever the action is.
            foreach (RanKeyBindings.Action action in System.Enum.GetValues(typeof(RanKeyBindings.Action)))
            {
                if (RanKeyBindings.Get(action) == key)
                {
                    return true;
                }
            }
            return false;
        }

        // A finger that reports .pressed while its position has not changed
        // for more than three seconds is treated as a phantom, not a drag.
        private bool IsGhostTouch(UnityEngine.InputSystem.Controls.TouchControl touch)
        {
            int         id   = touch.touchId.ReadValue();
            UnityEngine.Vector2 pos = touch.position.ReadValue();
            // unscaledTime: ghost detection must not depend on Time.timeScale
            // (zero while paused); using scaled time is brittle.
            float       now  = Time.unscaledTime;
            // A first sighting, or a move of more than one pixel, restarts the still timer and
            // counts as live.
            if (!touchActivity.TryGetValue(id, out var seen) || (pos - seen.pos).sqrMagnitude > 1f)
            {
                touchActivity[id] = (pos, now);
                return false;
            }
            // Example: a finger resting still for 3.1 seconds is a ghost, while one nudged a pixel
            // and a half every second never is.
            return now - seen.time > 3f;
        }

        private static UnityEngine.InputSystem.Controls.TouchControl FindTouch(
            UnityEngine.InputSystem.Touchscreen screen, int fingerId)
        {
            // Match by id, and among same-id reports prefer the one whose press
            // is down, keeping the released one only as a fallback so a finger
            // that has just lifted can still end its own drag.
            UnityEngine.InputSystem.Controls.TouchControl released = null;
            foreach (var touch in screen.touches)
            {
                if (touch.touchId.ReadValue() != fingerId)
                {
                    continue;
                }

                if (touch.press.isPressed)
                {
                    return touch;
                }

                released ??= touch;
            }

            // Null when no touch carries this id.
            return released;
        }

        /// <summary>
        /// Forget classifications for fingers that are gone, so the dictionary
        /// cannot grow without bound over a long session with many touches.
        /// </summary>
        private void PruneJudgedTouches(UnityEngine.InputSystem.Touchscreen screen)
        {
            if (judgedTouches.Count == 0)
            {
                return;
            }

            // Keys are collected first because a dictionary cannot be modified while it is
            // enumerated. The list is reused to avoid allocating every frame.
            judgedScratch.Clear();
            foreach (var kv in judgedTouches)
            {
                bool live = false;
                foreach (var touch in screen.touches)
                {
                    // A classification survives only while the same press, same id and same
                    // startTime, is still down.
                    if (touch.press.isPressed
                        && touch.touchId.ReadValue() == kv.Key
                        && touch.startTime.ReadValue() == kv.Value)
                    {
                        live = true;
                        break;
                    }
                }

                if (!live)
                {
                    judgedScratch.Add(kv.Key);
                }
            }

            foreach (int key in judgedScratch)
            {
                judgedTouches.Remove(key);
            }
        }

        /// <summary>
        /// Any point right of the middle of the screen is camera-only.
        /// </summary>
        private static bool IsInLookArea(Vector2 screenPosition)
        {
            // Strictly greater, so the exact middle column belongs to the left half.
            return screenPosition.x > Screen.width * 0.5f;
        }

        /// <summary>
        /// A pinch is blocked if either finger is on a HUD window. Each finger is
        /// tested separately.
        /// </summary>
        private static bool PinchOverUi(Vector2 a, Vector2 b)
        {
            return RanPointerGesture.IsOverUI(a) || RanPointerGesture.IsOverUI(b);
        }

        private float? lastPinchDistance;
        private Vector2 blockedStart;
        private string blockedBy;
        private bool blockedByControl;

        // Zoom is eased rather than written to `distance` directly, so a fast
        // scroll glides instead of jumping. `distance` is the current camera
        // distance; `targetDistance` is what the player asked for.
        private float targetDistance;
        private float zoomVelocity;

        private const float WheelUnitsPerNotch = 120f;

        private void HandleZoom()
        {
            // Scroll wheel on desktop: a fixed multiplicative step per notch,
            // arriving as a smooth glide.
            var mouse = Mouse.current;
            if (mouse != null)
            {
                float scrollY = mouse.scroll.ReadValue().y;
                // The wheel does nothing while the cursor is over UI, so scrolling a list does not
                // also zoom.
                if (Mathf.Abs(scrollY) > 0.01f && !RanPointerGesture.IsOverUI(mouse.position.ReadValue()))
                {
                    // Some platforms report this in notches, others in wheel
                    // units; normalise so a "notch" is still one notch.
                    float notches = Mathf.Abs(scrollY) > 1.5f ? scrollY / WheelUnitsPerNotch : scrollY;
                    targetDistance = Mathf.Clamp(
                        targetDistance * Mathf.Pow(1f - zoomStepPerNotch, notches),
                        minDistance, maxDistance);
                }
            }

            var screen = Touchscreen.current;
            if (screen == null)
            {
                return;
            }

            // The scan also rejects ghost fingers, same as rotation: a phantom
            // contact that is still reported pressed would otherwise count as
            // a second finger. Two fingers are enough.
            Vector2 p0 = default;
            Vector2 p1 = default;
            int liveCount = 0;
            foreach (var touch in screen.touches)
            {
                // Fingers after the first two live ones are never checked and do not refresh their
                // ghost timers.
                if (!touch.press.isPressed || IsGhostTouch(touch))
                {
                    continue;
                }

                if (liveCount == 0) p0 = touch.position.ReadValue();
                else if (liveCount == 1) p1 = touch.position.ReadValue();
                liveCount++;
                if (liveCount >= 2) break;
            }

            // No pinch with fewer than two fingers, with a finger over UI, or
            // while the move joystick holds a finger.
            if (liveCount < 2
                || PinchOverUi(p0, p1)
                || (RanHudMobile.Instance != null
                    && RanHudMobile.Instance.Joystick != null
                    && RanHudMobile.Instance.Joystick.IsDragging))
            {
                lastPinchDistance = null;
                return;
            }

            float currentDistance = Vector2.Distance(p0, p1);

            if (lastPinchDistance.HasValue)
            {
                // Example: fingers spreading 40 pixels apart in a frame bring targetDistance 20
                // units closer at the default speed of 0.5.
                float delta = currentDistance - lastPinchDistance.Value;
                // Pinch apart to zoom in (closer to the target).
                targetDistance = Mathf.Clamp(targetDistance - delta * pinchZoomSpeed, minDistance, maxDistance);
            }

            // The first two-finger frame only records the spread; zoom starts on the next frame.
            lastPinchDistance = currentDistance;
        }
    }
}
