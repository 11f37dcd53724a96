// Engine stand-in (not Unity): automatic layout: layout groups place their children in a row, a column or a grid from the
// children's min/preferred/flexible sizes; fitters size their own rectangle; LayoutRebuilder runs it now or before drawing.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        RectOffset m_Padding = new RectOffset();
        TextAnchor m_ChildAlignment;
        int m_Signature;

        public RectOffset padding { get => m_Padding; set { m_Padding = value ?? new RectOffset(); SetDirty(); } }
        public TextAnchor childAlignment { get => m_ChildAlignment; set { m_ChildAlignment = value; SetDirty(); } }
        protected RectTransform rectTransform => transform as RectTransform;

        protected override void OnEnable() { base.OnEnable(); CanvasUpdate.Groups.Add(this); SetDirty(); }
        protected override void OnDisable() { CanvasUpdate.Groups.Remove(this); SetDirty(); base.OnDisable(); }
        protected override void OnRectTransformDimensionsChange() => SetDirty();
        protected void SetDirty() { if (gameObject != null && gameObject.activeInHierarchy) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }

        /// <summary>Marks the layout dirty when the laid-out children changed (added, removed, shown, hidden or reordered).</summary>
        internal void CheckChildren()
        {
            int sig = 17;
            foreach (var c in Children()) sig = sig * 31 + c.GetInstanceID();
            if (sig != m_Signature) { m_Signature = sig; SetDirty(); }
        }

        internal List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            foreach (Transform t in transform)
                if (t is RectTransform rt && t.gameObject.activeInHierarchy && !(t.GetComponent<LayoutElement>() is LayoutElement le && le.isActiveAndEnabled && le.ignoreLayout))
                    list.Add(rt);
            return list;
        }

        internal abstract float Total(int axis, int kind);
        internal abstract void SetLayout(int axis);

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
            float surplus = rectTransform.rect.size[axis] - required;
            float alignment = axis == 0 ? ((int)m_ChildAlignment % 3) * 0.5f : ((int)m_ChildAlignment / 3) * 0.5f;
            return (axis == 0 ? m_Padding.left : m_Padding.top) + surplus * alignment;
        }
        protected float AlignmentOnAxis(int axis) => axis == 0 ? ((int)m_ChildAlignment % 3) * 0.5f : ((int)m_ChildAlignment / 3) * 0.5f;

        /// <summary>Anchors the child at the top-left and places it at pos (from the left, or down from the top) with a size.</summary>
        protected static void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            var sd = rect.sizeDelta;
            sd[axis] = size;
            rect.sizeDelta = sd;
            var ap = rect.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * rect.pivot[axis] : -pos - size * (1f - rect.pivot[axis]);
            rect.anchoredPosition = ap;
        }
        protected static void SetChildPosition(RectTransform rect, int axis, float pos)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            float size = rect.sizeDelta[axis];
            var ap = rect.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * rect.pivot[axis] : -pos - size * (1f - rect.pivot[axis]);
            rect.anchoredPosition = ap;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        float m_Spacing;
        /// <summary>
        /// Child scale is never taken into account in this stub. Unity's groups have
        /// childScaleWidth and childScaleHeight, which size and place children by their scaled
        /// rectangles.
        /// </summary>
        bool m_ForceW = true, m_ForceH = true, m_ControlW = true, m_ControlH = true;

        public float spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
        public bool childForceExpandWidth { get => m_ForceW; set { m_ForceW = value; SetDirty(); } }
        public bool childForceExpandHeight { get => m_ForceH; set { m_ForceH = value; SetDirty(); } }
        public bool childControlWidth { get => m_ControlW; set { m_ControlW = value; SetDirty(); } }
        public bool childControlHeight { get => m_ControlH; set { m_ControlH = value; SetDirty(); } }
        internal abstract bool IsVertical { get; }

        void ChildSizes(RectTransform child, int axis, out float min, out float pref, out float flex)
        {
            if (!(axis == 0 ? m_ControlW : m_ControlH)) { min = pref = child.sizeDelta[axis]; flex = 0f; }
            else { min = LayoutUtility.GetMinSize(child, axis); pref = LayoutUtility.GetPreferredSize(child, axis); flex = LayoutUtility.GetFlexibleSize(child, axis); }
            if (axis == 0 ? m_ForceW : m_ForceH) flex = Mathf.Max(flex, 1f);
        }

        internal override float Total(int axis, int kind)
        {
            bool along = (axis == 1) == IsVertical;
            float min = 0f, pref = 0f, flex = 0f;
            var kids = Children();
            foreach (var c in kids)
            {
                ChildSizes(c, axis, out float cmin, out float cpref, out float cflex);
                if (along) { min += cmin + m_Spacing; pref += cpref + m_Spacing; flex += cflex; }
                else { min = Mathf.Max(min, cmin); pref = Mathf.Max(pref, cpref); flex = Mathf.Max(flex, cflex); }
            }
            if (along && kids.Count > 0) { min -= m_Spacing; pref -= m_Spacing; }
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            min += pad;
            pref = Mathf.Max(min, pref + pad);
            return kind == 0 ? min : kind == 1 ? pref : flex;
        }

        internal override void SetLayout(int axis)
        {
            var kids = Children();
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? m_ControlW : m_ControlH;
            float alignment = AlignmentOnAxis(axis);
            if ((axis == 1) != IsVertical)
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var c in kids)
                {
                    ChildSizes(c, axis, out float min, out float pref, out float flex);
                    float required = Mathf.Clamp(inner, min, flex > 0f ? size : pref);
                    float start = GetStartOffset(axis, required);
                    if (control) SetChildAlongAxis(c, axis, start, required);
                    else SetChildPosition(c, axis, start + (required - c.sizeDelta[axis]) * alignment);
                }
                return;
            }
            float pos = axis == 0 ? padding.left : padding.top;
            float totalMin = Total(axis, 0), totalPref = Total(axis, 1), totalFlex = Total(axis, 2);
            if (totalFlex == 0f && totalPref < size) pos = GetStartOffset(axis, totalPref - (axis == 0 ? padding.horizontal : padding.vertical));
            float lerp = totalMin != totalPref ? Mathf.Clamp01((size - totalMin) / (totalPref - totalMin)) : 0f;
            float flexMul = size > totalPref && totalFlex > 0f ? (size - totalPref) / totalFlex : 0f;
            foreach (var c in kids)
            {
                ChildSizes(c, axis, out float min, out float pref, out float flex);
                float childSize = Mathf.Lerp(min, pref, lerp) + flex * flexMul;
                if (control) SetChildAlongAxis(c, axis, pos, childSize);
                else SetChildPosition(c, axis, pos + (childSize - c.sizeDelta[axis]) * alignment);
                pos += childSize + m_Spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => false; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => true; }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        Vector2 m_CellSize = new Vector2(100f, 100f), m_Spacing;
        Corner m_StartCorner;
        Constraint m_Constraint;
        int m_ConstraintCount = 2;

        public Vector2 cellSize { get => m_CellSize; set { m_CellSize = value; SetDirty(); } }
        public Vector2 spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
        public Corner startCorner { get => m_StartCorner; set { m_StartCorner = value; SetDirty(); } }
        public Constraint constraint { get => m_Constraint; set { m_Constraint = value; SetDirty(); } }
        public int constraintCount { get => m_ConstraintCount; set { m_ConstraintCount = Mathf.Max(1, value); SetDirty(); } }

        int Columns(int n, float width)
        {
            if (m_Constraint == Constraint.FixedColumnCount) return m_ConstraintCount;
            if (m_Constraint == Constraint.FixedRowCount) return Mathf.Max(1, Mathf.CeilToInt(n / (float)m_ConstraintCount - 0.001f));
            return Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
        }

        internal override float Total(int axis, int kind)
        {
            if (kind == 2) return 0f;
            int n = Children().Count, count;
            if (axis == 0)
                count = m_Constraint == Constraint.Flexible ? (kind == 0 ? 1 : Mathf.CeilToInt(Mathf.Sqrt(n))) : Columns(n, 0f);
            else
                count = m_Constraint == Constraint.FixedRowCount ? m_ConstraintCount : Mathf.CeilToInt(n / (float)Columns(n, rectTransform.rect.width) - 0.001f);
            return (axis == 0 ? padding.horizontal : padding.vertical) + (m_CellSize[axis] + m_Spacing[axis]) * count - m_Spacing[axis];
        }

        internal override void SetLayout(int axis)
        {
            var kids = Children();
            int n = kids.Count;
            if (n == 0) return;
            int cols = Mathf.Clamp(Columns(n, rectTransform.rect.width), 1, n);
            int rows = Mathf.CeilToInt(n / (float)cols);
            var required = new Vector2(cols * m_CellSize.x + (cols - 1) * m_Spacing.x, rows * m_CellSize.y + (rows - 1) * m_Spacing.y);
            var start = new Vector2(GetStartOffset(0, required.x), GetStartOffset(1, required.y));
            for (int i = 0; i < n; i++)
            {
                // Cells always fill row by row here. Unity's grid also has a startAxis setting
                // that fills column by column instead, which this stub lacks.
                int x = i % cols, y = i / cols;
                if ((int)m_StartCorner % 2 == 1) x = cols - 1 - x;
                if ((int)m_StartCorner / 2 == 1) y = rows - 1 - y;
                SetChildAlongAxis(kids[i], 0, start.x + (m_CellSize.x + m_Spacing.x) * x, m_CellSize.x);
                SetChildAlongAxis(kids[i], 1, start.y + (m_CellSize.y + m_Spacing.y) * y, m_CellSize.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        bool m_Ignore;
        float m_MinW = -1f, m_MinH = -1f, m_PrefW = -1f, m_PrefH = -1f, m_FlexW = -1f, m_FlexH = -1f;

        public bool ignoreLayout { get => m_Ignore; set { m_Ignore = value; SetDirty(); } }
        public float minWidth { get => m_MinW; set { m_MinW = value; SetDirty(); } }
        public float minHeight { get => m_MinH; set { m_MinH = value; SetDirty(); } }
        public float preferredWidth { get => m_PrefW; set { m_PrefW = value; SetDirty(); } }
        public float preferredHeight { get => m_PrefH; set { m_PrefH = value; SetDirty(); } }
        public float flexibleWidth { get => m_FlexW; set { m_FlexW = value; SetDirty(); } }
        public float flexibleHeight { get => m_FlexH; set { m_FlexH = value; SetDirty(); } }

        internal float Get(int axis, int kind) => kind == 0 ? (axis == 0 ? m_MinW : m_MinH) : kind == 1 ? (axis == 0 ? m_PrefW : m_PrefH) : (axis == 0 ? m_FlexW : m_FlexH);
        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { SetDirty(); base.OnDisable(); }
        void SetDirty() { if (isActiveAndEnabled || gameObject.activeInHierarchy) LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        FitMode m_H, m_V;
        public FitMode horizontalFit { get => m_H; set { m_H = value; SetDirty(); } }
        public FitMode verticalFit { get => m_V; set { m_V = value; SetDirty(); } }

        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnRectTransformDimensionsChange() => SetDirty();
        void SetDirty() { if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }

        internal void Fit(int axis)
        {
            var fit = axis == 0 ? m_H : m_V;
            if (fit == FitMode.Unconstrained) return;
            var rt = (RectTransform)transform;
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis));
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None = 0, WidthControlsHeight = 1, HeightControlsWidth = 2, FitInParent = 3, EnvelopeParent = 4 }
        AspectMode m_Mode;
        float m_Ratio = 1f;
        public AspectMode aspectMode { get => m_Mode; set { m_Mode = value; Fit(); } }
        public float aspectRatio { get => m_Ratio; set { m_Ratio = value; Fit(); } }

        protected override void OnEnable() { base.OnEnable(); Fit(); }
        protected override void OnRectTransformDimensionsChange() => Fit();

        internal void Fit()
        {
            if (!IsActive() || m_Ratio <= 0f) return;
            var rt = (RectTransform)transform;
            switch (m_Mode)
            {
                case AspectMode.WidthControlsHeight: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / m_Ratio); break;
                case AspectMode.HeightControlsWidth: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * m_Ratio); break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    if (!(rt.parent is RectTransform p)) break;
                    Vector2 ps = p.rect.size, size = ps;
                    bool byHeight = ps.y * m_Ratio < ps.x;
                    if (byHeight ^ (m_Mode == AspectMode.EnvelopeParent)) size.x = ps.y * m_Ratio; else size.y = ps.x / m_Ratio;
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = size - ps;
                    break;
            }
        }
    }

    internal static class LayoutUtility
    {
        internal static float GetMinSize(RectTransform rect, int axis) => Property(rect, axis, 0);
        internal static float GetPreferredSize(RectTransform rect, int axis) => Mathf.Max(Property(rect, axis, 0), Property(rect, axis, 1));
        internal static float GetFlexibleSize(RectTransform rect, int axis) => Property(rect, axis, 2);

        /// <summary>The highest-priority layout element's value (min 0, preferred 1, flexible 2); negative values do not count.</summary>
        static float Property(RectTransform rect, int axis, int kind)
        {
            if (rect == null) return 0f;
            float best = 0f;
            int prio = int.MinValue;
            foreach (var c in rect.GetComponents<UIBehaviour>())
            {
                if (!c.isActiveAndEnabled) continue;
                int p = 0;
                float v;
                // Every LayoutElement counts with priority 1 and every other source with 0, so any
                // active LayoutElement's non-negative value always wins. Unity's LayoutElement has
                // a settable layoutPriority, which this stub does not offer.
                if (c is LayoutElement le) { p = 1; v = le.Get(axis, kind); }
                else if (c is LayoutGroup g) v = g.Total(axis, kind);
                else if (c is Text || c is Image) v = kind == 0 ? 0f : kind == 1 ? ((Graphic)c).PreferredSize(axis) : -1f;
                else continue;
                if (v < 0f) continue;
                if (p > prio) { prio = p; best = v; }
                else if (p == prio && v > best) best = v;
            }
            return best;
        }
    }

    public static class LayoutRebuilder
    {
        static bool s_Rebuilding;

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => Rebuild(layoutRoot);

        /// <summary>Queues the topmost rectangle of the layout this one belongs to for the rebuild before drawing.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null || s_Rebuilding) return;
            var root = rect;
            for (var p = rect.parent as RectTransform; p != null && HasGroup(p); p = p.parent as RectTransform) root = p;
            if (!HasController(root) || CanvasUpdate.DirtyLayouts.Contains(root)) return;
            CanvasUpdate.DirtyLayouts.Add(root);
        }

        static bool HasGroup(RectTransform rt) => rt.GetComponent<LayoutGroup>() is LayoutGroup g && g.isActiveAndEnabled;
        static bool HasController(RectTransform rt)
        {
            foreach (var c in rt.GetComponents<UIBehaviour>())
                if ((c is LayoutGroup || c is ContentSizeFitter || c is AspectRatioFitter) && c.isActiveAndEnabled) return true;
            return false;
        }

        internal static void Rebuild(RectTransform root)
        {
            if (root == null || !root.gameObject.activeInHierarchy) return;
            bool was = s_Rebuilding;
            s_Rebuilding = true;
            try { Control(root, 0); Control(root, 1); }
            catch (System.Exception e) { Debug.LogException(e); }
            finally { s_Rebuilding = was; }
        }

        /// <summary>Top down: the rectangle's own fitters, then its group; then the children, while there are controllers.</summary>
        static void Control(RectTransform rt, int axis)
        {
            if (!HasController(rt)) return;
            foreach (var f in rt.GetComponents<ContentSizeFitter>()) if (f.isActiveAndEnabled) f.Fit(axis);
            foreach (var f in rt.GetComponents<AspectRatioFitter>()) if (f.isActiveAndEnabled) f.Fit();
            foreach (var g in rt.GetComponents<LayoutGroup>()) if (g.isActiveAndEnabled) g.SetLayout(axis);
            foreach (Transform c in rt) if (c is RectTransform child && c.gameObject.activeInHierarchy) Control(child, axis);
        }
    }
}
