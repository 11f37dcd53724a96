// Engine stand-in (not Unity): RectTransform (a rectangle placed by anchors in its parent's rectangle; the local
// position follows the anchored position) and RectTransformUtility (screen <-> rectangle; overlay canvases: screen = world xy).
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        static readonly Vector2 Half = new Vector2(0.5f, 0.5f);
        Vector2 m_anchorMin = Half, m_anchorMax = Half, m_pivot = Half, m_sizeDelta = new Vector2(100f, 100f), m_anchored;
        bool m_adopted, m_syncing;
        Transform m_lastParent;

        public Vector2 anchorMin { get => m_anchorMin; set { Adopt(); Edit(value, m_anchorMax, m_pivot, m_sizeDelta, m_anchored); } }
        public Vector2 anchorMax { get => m_anchorMax; set { Adopt(); Edit(m_anchorMin, value, m_pivot, m_sizeDelta, m_anchored); } }
        public Vector2 pivot { get => m_pivot; set { Adopt(); Edit(m_anchorMin, m_anchorMax, value, m_sizeDelta, m_anchored); } }
        public Vector2 sizeDelta { get => m_sizeDelta; set { Adopt(); Edit(m_anchorMin, m_anchorMax, m_pivot, value, m_anchored); } }
        public Vector2 anchoredPosition { get { Adopt(); return m_anchored; } set { Adopt(); Edit(m_anchorMin, m_anchorMax, m_pivot, m_sizeDelta, value); } }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set { var d = value - offsetMin; Edit(m_anchorMin, m_anchorMax, m_pivot, m_sizeDelta - d, m_anchored + Vector2.Scale(d, Vector2.one - m_pivot)); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set { var d = value - offsetMax; Edit(m_anchorMin, m_anchorMax, m_pivot, m_sizeDelta + d, m_anchored + Vector2.Scale(d, m_pivot)); }
        }
        public Rect rect { get { var s = Size(); return new Rect(-m_pivot.x * s.x, -m_pivot.y * s.y, s.x, s.y); } }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var sd = m_sizeDelta;
            sd[i] = size - ParentSize()[i] * (m_anchorMax[i] - m_anchorMin[i]);
            sizeDelta = sd;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            // A null array, or one with fewer than four elements, throws here. Unity instead logs
            // an error and returns, leaving the array untouched.
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        // ---- the arithmetic ----
        internal Vector2 Size()
        {
            var p = ParentSize();
            return new Vector2(p.x * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x, p.y * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
        }
        Vector2 ParentSize() => m_parent is RectTransform p ? p.Size() : Vector2.zero;
        /// <summary>Where anchoredPosition zero lies in the parent: the anchors' point at the pivot's fraction.</summary>
        Vector2 AnchorRef()
        {
            if (!(m_parent is RectTransform p)) return Vector2.zero;
            var r = p.rect;
            return new Vector2(r.xMin + r.width * (m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x),
                               r.yMin + r.height * (m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y));
        }
        void Adopt()
        {
            if (m_adopted) return;
            m_adopted = true;
            m_anchored = (Vector2)localPosition - AnchorRef();
        }
        void Sync()
        {
            var r = AnchorRef();
            m_syncing = true;
            localPosition = new Vector3(r.x + m_anchored.x, r.y + m_anchored.y, localPosition.z);
            m_syncing = false;
        }
        void Edit(Vector2 aMin, Vector2 aMax, Vector2 pivot, Vector2 size, Vector2 anchored)
        {
            Adopt();
            var before = Size();
            m_anchorMin = aMin; m_anchorMax = aMax; m_pivot = pivot; m_sizeDelta = size; m_anchored = anchored;
            Sync();
            if (Size() != before) SizeChanged();
        }
        void SizeChanged()
        {
            foreach (var c in m_children)
                if (c is RectTransform rt)
                {
                    var before = rt.Size();
                    rt.Adopt();
                    rt.Sync();
                    if (rt.Size() != before) rt.SizeChanged();
                }
            foreach (var c in gameObject.m_components.ToArray())
                if (c is UIBehaviour ui && ui.isActiveAndEnabled) ui.DimensionsChanged();
        }
        internal override void LocalPositionSet()
        {
            if (m_syncing) return;
            m_adopted = true;
            m_anchored = (Vector2)localPosition - AnchorRef();
        }
        internal override void CopyLocal(Transform other)
        {
            base.CopyLocal(other);
            if (!(other is RectTransform o)) { m_adopted = false; return; }
            o.Adopt();
            m_anchorMin = o.m_anchorMin; m_anchorMax = o.m_anchorMax; m_pivot = o.m_pivot; m_sizeDelta = o.m_sizeDelta; m_anchored = o.m_anchored;
            m_adopted = true;
        }
        protected override void OnHierarchyChanged()
        {
            Adopt();
            Sync();
            if (m_lastParent is RectTransform old && old != m_parent) LayoutRebuilder.MarkLayoutForRebuild(old);
            m_lastParent = m_parent;
            LayoutRebuilder.MarkLayoutForRebuild(this);
        }
        /// <summary>A root canvas's rectangle covers the screen: size in canvas units, centred, scaled to pixels.</summary>
        internal void DriveAsScreen(float scale)
        {
            scale = scale > 0f ? scale : 1f;
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            if (m_anchorMin != Vector2.zero || m_anchorMax != Vector2.zero || m_sizeDelta != screen / scale || m_pivot != Half)
                Edit(Vector2.zero, Vector2.zero, Half, screen / scale, anchoredPosition);
            if (localScale.x != scale) localScale = new Vector3(scale, scale, scale);
            var centre = new Vector3(screen.x * 0.5f, screen.y * 0.5f, 0f);
            if (position != centre) position = centre;
            if (rotation != Quaternion.identity) rotation = Quaternion.identity;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay and screen-camera canvases are laid out in screen pixels here, so their rectangles take no camera.</summary>
        static Camera CameraFor(RectTransform rect, Camera cam)
        {
            var canvas = rect != null ? rect.GetComponentInParent<Canvas>() : null;
            return canvas != null && canvas.rootCanvas.renderMode != RenderMode.WorldSpace ? null : cam;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            // Unity uses the camera exactly as passed. Here the camera is dropped whenever the
            // rect's root canvas is not world space, so a Screen Space - Camera canvas is mapped
            // like an overlay in screen pixels, whichever camera the caller supplies.
            cam = CameraFor(rect, cam);
            Vector3 origin = new Vector3(screenPoint.x, screenPoint.y, -1000f), dir = Vector3.forward;
            if (cam != null) { var ray = cam.ScreenPointToRay(screenPoint); origin = ray.origin; dir = ray.direction; }
            Vector3 n = rect.rotation * Vector3.back;
            float den = Vector3.Dot(n, dir);
            if (Mathf.Abs(den) < 1e-6f) return false;
            float t = Vector3.Dot(n, rect.position - origin) / den;
            if (cam != null && t < 0f) return false;
            worldPoint = origin + dir * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
