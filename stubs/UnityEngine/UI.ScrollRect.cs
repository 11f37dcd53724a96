// Engine stand-in (not Unity): ScrollRect: content moved inside a viewport by scroll and drag events, normalized positions
// computed from the two rectangles, clamping or easing back into bounds, inertia, and its scrollbars kept in step.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        Scrollbar m_Horizontal, m_Vertical;
        bool m_Dragging;
        Vector2 m_PointerStart, m_ContentStart, m_PrevPosition, m_Velocity;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Scrollbar horizontalScrollbar { get => m_Horizontal; set => Hook(ref m_Horizontal, value, SetHorizontalNormalizedPosition); }
        public Scrollbar verticalScrollbar { get => m_Vertical; set => Hook(ref m_Vertical, value, SetVerticalNormalizedPosition); }

        public Vector2 normalizedPosition
        {
            get => new Vector2(GetNormalizedPosition(0), GetNormalizedPosition(1));
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        RectTransform viewRect => viewport != null ? viewport : (RectTransform)transform;

        static void Hook(ref Scrollbar field, Scrollbar value, UnityAction<float> setter)
        {
            field?.onValueChanged.RemoveListener(setter);
            field = value;
            field?.onValueChanged.AddListener(setter);
        }
        void SetHorizontalNormalizedPosition(float v) => SetNormalizedPosition(v, 0);
        void SetVerticalNormalizedPosition(float v) => SetNormalizedPosition(v, 1);

        /// <summary>The content's rectangle in the viewport's space, widened to the viewport's size when smaller (about its pivot).</summary>
        Rect ContentBounds()
        {
            var view = viewRect.rect;
            if (content == null) return view;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 min = viewRect.InverseTransformPoint(corners[0]), max = min;
            for (int i = 1; i < 4; i++) { Vector2 p = viewRect.InverseTransformPoint(corners[i]); min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            for (int a = 0; a < 2; a++)
            {
                float excess = view.size[a] - (max[a] - min[a]);
                if (excess <= 0f) continue;
                min[a] -= excess * content.pivot[a];
                max[a] += excess * (1f - content.pivot[a]);
            }
            return new Rect(min, max - min);
        }

        float GetNormalizedPosition(int axis)
        {
            Rect c = ContentBounds(), view = viewRect.rect;
            if (c.size[axis] <= view.size[axis]) return view.min[axis] > c.min[axis] ? 1f : 0f;
            return (view.min[axis] - c.min[axis]) / (c.size[axis] - view.size[axis]);
        }

        void SetNormalizedPosition(float value, int axis)
        {
            if (content == null) return;
            Rect c = ContentBounds(), view = viewRect.rect;
            float hidden = c.size[axis] - view.size[axis];
            float offset = view.min[axis] - value * hidden - c.min[axis];
            var p = content.localPosition;
            if (Mathf.Abs(offset) <= 0.01f) return;
            p[axis] += offset;
            content.localPosition = p;
            m_Velocity[axis] = 0f;
            UpdateScrollbars();
        }

        Vector2 CalculateOffset(Vector2 delta)
        {
            var offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return offset;
            Rect c = ContentBounds(), view = viewRect.rect;
            for (int a = 0; a < 2; a++)
            {
                if (!(a == 0 ? horizontal : vertical)) continue;
                float min = c.min[a] + delta[a], max = c.max[a] + delta[a];
                if (min > view.min[a]) offset[a] = view.min[a] - min;
                else if (max < view.max[a]) offset[a] = view.max[a] - max;
            }
            return offset;
        }

        void SetContentAnchoredPosition(Vector2 p)
        {
            if (!horizontal) p.x = content.anchoredPosition.x;
            if (!vertical) p.y = content.anchoredPosition.y;
            if (p != content.anchoredPosition) content.anchoredPosition = p;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            var delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            var p = content.anchoredPosition + delta * scrollSensitivity;
            if (movementType == MovementType.Clamped) p += CalculateOffset(p - content.anchoredPosition);
            SetContentAnchoredPosition(p);
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            m_Velocity = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStart);
            m_ContentStart = content.anchoredPosition;
            m_Dragging = true;
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out var local)) return;
            var p = m_ContentStart + (local - m_PointerStart);
            var offset = CalculateOffset(p - content.anchoredPosition);
            // In Elastic mode the computed offset is dropped, so a drag carries the content past
            // the viewport edge one to one; Unity's ScrollRect instead shrinks the overshoot with
            // a rubber-band formula based on the viewport size.
            if (movementType == MovementType.Clamped) p += offset;
            SetContentAnchoredPosition(p);
        }
        public virtual void OnEndDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_Dragging = false; }

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            float dt = Time.unscaledDeltaTime;
            var offset = CalculateOffset(Vector2.zero);
            if (!m_Dragging && dt > 0f && (offset != Vector2.zero || m_Velocity != Vector2.zero))
            {
                var p = content.anchoredPosition;
                for (int a = 0; a < 2; a++)
                {
                    if (movementType == MovementType.Elastic && offset[a] != 0f)
                    {
                        float v = m_Velocity[a];
                        p[a] = Mathf.SmoothDamp(p[a], p[a] + offset[a], ref v, elasticity, Mathf.Infinity, dt);
                        if (Mathf.Abs(v) < 1f) v = 0f;
                        m_Velocity[a] = v;
                    }
                    else if (inertia)
                    {
                        m_Velocity[a] *= Mathf.Pow(decelerationRate, dt);
                        if (Mathf.Abs(m_Velocity[a]) < 1f) m_Velocity[a] = 0f;
                        p[a] += m_Velocity[a] * dt;
                    }
                    else m_Velocity[a] = 0f;
                }
                if (movementType == MovementType.Clamped) p += CalculateOffset(p - content.anchoredPosition);
                SetContentAnchoredPosition(p);
            }
            if (m_Dragging && inertia && dt > 0f)
                m_Velocity = Vector2.Lerp(m_Velocity, (content.anchoredPosition - m_PrevPosition) / dt, dt * 10f);
            // Scrollbars and onValueChanged follow only a change of the content's anchored
            // position here; Unity's ScrollRect also refreshes them and fires the event when the
            // content or viewport bounds change while the position stays put.
            if (content.anchoredPosition != m_PrevPosition)
            {
                UpdateScrollbars();
                onValueChanged.Invoke(normalizedPosition);
                m_PrevPosition = content.anchoredPosition;
            }
        }

        void UpdateScrollbars()
        {
            if (content == null) return;
            Rect c = ContentBounds(), view = viewRect.rect;
            UpdateBar(m_Horizontal, horizontalScrollbarVisibility, c, view, 0);
            UpdateBar(m_Vertical, verticalScrollbarVisibility, c, view, 1);
        }
        void UpdateBar(Scrollbar bar, ScrollbarVisibility visibility, Rect c, Rect view, int axis)
        {
            if (bar == null) return;
            // The handle size here ignores elastic overshoot; Unity's ScrollRect shrinks it by the
            // current out-of-bounds offset.
            bar.size = c.size[axis] > 0f ? Mathf.Clamp01(view.size[axis] / c.size[axis]) : 1f;
            bar.SetValueWithoutNotify(GetNormalizedPosition(axis));
            // AutoHideAndExpandViewport only hides the bar here, just like AutoHide; Unity's
            // ScrollRect also enlarges the viewport into the space the hidden bar leaves.
            if (visibility != ScrollbarVisibility.Permanent)
            {
                bool show = c.size[axis] > view.size[axis] + 0.01f;
                if (bar.gameObject.activeSelf != show) bar.gameObject.SetActive(show);
            }
        }
    }
}
