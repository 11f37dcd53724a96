using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Put on an input field: while the field has focus and the on-screen keyboard covers it, the
    /// panel holding it is lifted until the field's bottom edge clears the keyboard; it drops back
    /// when the field loses focus. Several fields may share one panel.
    /// </summary>
    public sealed class RanKeyboardShift : MonoBehaviour
    {
        /// <summary>The panel that moves.</summary>
        public RectTransform Panel;

        const float Margin = 16f;

        // Per panel: where it rests, and the field whose shift holds it now.
        static readonly Dictionary<RectTransform, (Vector2 rest, RanKeyboardShift owner)> lifted =
            new Dictionary<RectTransform, (Vector2, RanKeyboardShift)>();
        static readonly Vector3[] corners = new Vector3[4];
        InputField field;

        void Awake() { field = GetComponent<InputField>(); }

        void LateUpdate()
        {
            if (Panel == null || field == null) return;
            bool held = lifted.TryGetValue(Panel, out var state);
            Vector2 rest = held ? state.rest : Panel.anchoredPosition;
            float lift = field.isFocused ? Lift(rest) : 0f;
            if (lift > 0f)
            {
                lifted[Panel] = (rest, this);
                Panel.anchoredPosition = rest + new Vector2(0f, lift);
            }
            else if (held && (state.owner == this || state.owner == null))
            {
                Panel.anchoredPosition = rest;
                lifted.Remove(Panel);
            }
        }

        void OnDisable()
        {
            if (Panel != null && lifted.TryGetValue(Panel, out var state) && state.owner == this)
            {
                Panel.anchoredPosition = state.rest;
                lifted.Remove(Panel);
            }
        }

        /// <summary>Panel units to lift so the field, taken at rest, sits above the keyboard.</summary>
        float Lift(Vector2 rest)
        {
            if (!TouchScreenKeyboard.visible) return 0f;
            Canvas canvas = Panel.GetComponentInParent<Canvas>();
            float scale = canvas != null && canvas.rootCanvas.scaleFactor > 0f ? canvas.rootCanvas.scaleFactor : 1f;
            Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;
            ((RectTransform)transform).GetWorldCorners(corners);
            // The bottom edge in screen pixels, with the lift already applied taken back out.
            float bottom = RectTransformUtility.WorldToScreenPoint(cam, corners[0]).y
                           - (Panel.anchoredPosition.y - rest.y) * scale;
            float need = TouchScreenKeyboard.area.height + Margin * scale - bottom;
            return need > 0f ? need / scale : 0f;
        }
    }
}
