/*
 * Builds and runs an on-screen stick from pointer events sent by the EventSystem. Create puts a
 * root Image carrying the ring under the canvas. It adds a transparent, larger child that receives
 * the hits, and a knob child, then wires these transforms into the component. OnPointerDown,
 * OnDrag and OnPointerUp move the knob and update Value and IsDragging. ApplyStyle re-skins the
 * stick after creation, and SetPressedLook raises the alpha while the stick is held.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    // On-screen movement stick. Value holds the stick direction (magnitude up
    // to 1); IsDragging is true while a pointer holds it.
    public sealed class VirtualJoystick : MonoBehaviour,
        IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// The root RectTransform, which also serves as the space for pointer positions; it stays
        /// null unless Create filled it.
        /// </summary>
        private RectTransform ring;
        private RectTransform knob;
        private float radius = 110f;
        public  Vector2 Value { get; private set; }
        public  bool    IsDragging { get; private set; }

        public static VirtualJoystick Create(
            Transform canvas,
            Vector2 anchoredPosition,
            float ringRadius = 110f)
        {
            var root = new GameObject("VirtualJoystick", typeof(RectTransform), typeof(Image), typeof(VirtualJoystick));
            root.transform.SetParent(canvas, false);
            var rootRt = root.GetComponent<RectTransform>();
            // Both anchors sit at the canvas's lower-left corner, so anchoredPosition is an offset
            // from that corner.
            rootRt.anchorMin = rootRt.anchorMax = new Vector2(0f, 0f);
            rootRt.pivot = new Vector2(0.5f, 0.5f);
            rootRt.anchoredPosition = anchoredPosition;
            // The width and height equal the ring diameter; the default radius of 110 gives 220.
            rootRt.sizeDelta = new Vector2(ringRadius * 2f, ringRadius * 2f);

            var ringImg = root.GetComponent<Image>();
            ringImg.sprite = UiCircle.Ring();
            ringImg.type = Image.Type.Simple;
            ringImg.color = new Color(1f, 1f, 1f, 0.30f);
            // The ring itself takes no hits; the HitPad child below receives them instead.
            ringImg.raycastTarget = false;

            // Invisible Image that fills the whole joystick area and blocks raycasts.
            // EventSystem hit-tests against Images — without this, touches land on
            // whatever Image is underneath.
            // Transparent 100pt margin: the 220pt ring still draws at its own
            // size, but the hit area the EventSystem consults covers a 420pt
            // pad around it.
            const float RaycastPad = 100f;
            var hitPad = new GameObject("HitPad", typeof(RectTransform), typeof(Image));
            hitPad.transform.SetParent(root.transform, false);
            var padRt = hitPad.GetComponent<RectTransform>();
            padRt.anchorMin = Vector2.zero;
            padRt.anchorMax = Vector2.one;
            padRt.offsetMin = new Vector2(-RaycastPad, -RaycastPad);
            padRt.offsetMax = new Vector2(RaycastPad, RaycastPad);
            var padImg = hitPad.GetComponent<Image>();
            padImg.color = new Color(0f, 0f, 0f, 0f);
            padImg.raycastTarget = true;

            var knobGo = new GameObject("Knob", typeof(RectTransform), typeof(Image));
            knobGo.transform.SetParent(root.transform, false);
            var knobRt = knobGo.GetComponent<RectTransform>();
            // The knob's diameter is 0.86 × radius, about 95 for radius 110. That is 43% of the
            // ring's width, smaller than the default ApplyStyle ratio.
            knobRt.sizeDelta = new Vector2(ringRadius * 0.86f, ringRadius * 0.86f);
            knobRt.anchoredPosition = Vector2.zero;
            var knobImg = knobGo.GetComponent<Image>();
            knobImg.sprite = UiCircle.Disc();
            knobImg.type = Image.Type.Simple;
            knobImg.color = new Color(1f, 1f, 1f, 0.55f);
            knobImg.raycastTarget = false;

            var stick = root.GetComponent<VirtualJoystick>();
            stick.ring = rootRt;
            stick.knob = knobRt;
            // Radius clamps how far the knob can travel and scales Value.
            stick.radius = ringRadius;
            return stick;
        }

        // Re-skin an existing joystick to match the current theme. Replaces
        // the outer ring and inner knob sprites when given, tints both and
        // resizes the knob.
        public void ApplyStyle(Sprite baseSprite, Color baseColor, Sprite knobSprite, Color knobColor, float knobDiameterRatio = 0.62f)
        {
            var img = GetComponent<Image>();
            if (img != null)
            {
                if (baseSprite != null) img.sprite = baseSprite;
                img.color = baseColor;
            }
            if (knob != null)
            {
                var kImg = knob.GetComponent<Image>();
                if (kImg != null)
                {
                    if (knobSprite != null) kImg.sprite = knobSprite;
                    kImg.color = knobColor;
                }
                // The ratio applies to the ring diameter; radius 110 with 0.62 gives a knob 136.4
                // wide.
                float sz = radius * 2f * knobDiameterRatio;
                knob.sizeDelta = new Vector2(sz, sz);
            }
        }

        // Pressed feedback: the ring and knob grow more opaque while held.
        // Only the alpha changes; hue stays theme-owned. Resting colours are
        // captured once, the first time the look changes.
        private Color restingRingColor;
        private Color restingKnobColor;
        private bool restingColorsCaptured;
        /// <summary>
        /// The resting alpha is multiplied by this and clamped to 1; the default ring goes from
        /// 0.30 to 0.72 and the knob from 0.55 to 1.
        /// </summary>
        private const float PressedAlphaBoost = 2.4f;

        private void CaptureRestingColors()
        {
            if (restingColorsCaptured)
            {
                return;
            }

            var ringImage = GetComponent<Image>();
            if (ringImage != null)
            {
                restingRingColor = ringImage.color;
            }

            var knobImage = knob != null ? knob.GetComponent<Image>() : null;
            if (knobImage != null)
            {
                restingKnobColor = knobImage.color;
            }

            // The flag is set even when an Image is missing, so capture is attempted only once.
            restingColorsCaptured = true;
        }

        private void SetPressedLook(bool pressed)
        {
            CaptureRestingColors();

            var ringImage = GetComponent<Image>();
            if (ringImage != null)
            {
                var c = restingRingColor;
                ringImage.color = pressed
                    ? new Color(c.r, c.g, c.b, Mathf.Clamp01(c.a * PressedAlphaBoost))
                    : c;
            }

            // The knob follows the same rule.
            var knobImage = knob != null ? knob.GetComponent<Image>() : null;
            if (knobImage != null)
            {
                var c = restingKnobColor;
                knobImage.color = pressed
                    ? new Color(c.r, c.g, c.b, Mathf.Clamp01(c.a * PressedAlphaBoost))
                    : c;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // IsDragging is set before UpdateStick, so on the press frame both flags and Value
            // already reflect the touch point.
            IsDragging = true;
            SetPressedLook(true);
            UpdateStick(eventData);
            // This is sent on press only; dragging and release send nothing here.
            WorldNet.SendHandInput(2, 0);
        }
        public void OnDrag(PointerEventData eventData)      => UpdateStick(eventData);
        public void OnPointerUp(PointerEventData eventData)
        {
            IsDragging = false;
            SetPressedLook(false);
            // Value and the knob return to the centre on release, so readers of Value see zero
            // once the pointer lifts.
            Value = Vector2.zero;
            if (knob != null) knob.anchoredPosition = Vector2.zero;
        }

        private void UpdateStick(PointerEventData eventData)
        {
            // Without the ring created by Create there is no space to convert into, so the stick
            // stays idle.
            if (ring == null) return;
            Vector2 localPoint;
            // The pointer is turned into the ring's local space, centred on its pivot, using the
            // camera that received the press.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                ring, eventData.position, eventData.pressEventCamera, out localPoint);

            var clamped = Vector2.ClampMagnitude(localPoint, radius);
            if (knob != null) knob.anchoredPosition = clamped;

            // Inside the ring, Value scales linearly: with radius 110, a local point (55, 0) gives
            // (0.5, 0). Beyond the ring it is the unit direction: (220, 0) gives (1, 0), while the
            // knob stops at (110, 0).
            Value = localPoint.magnitude > radius
                ? localPoint.normalized
                : localPoint / radius;
        }
    }
}
