/*
 * Marks a code-built HUD RectTransform as an element that the layout editor can move and scale,
 * and keeps a static registry of these elements. Register adds the component or reuses an existing
 * one, records the current position and scale as defaults, and applies any saved override from
 * RanHudUserLayout. Wrap gathers sibling rects that share one anchor point under a new parent
 * sized to their combined bounds, then registers that parent. Positions are held in layout units
 * (anchoredPosition divided by Unit), and Apply and ToEntry convert to and from stored entries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Attach to the current code-built HUD rect for runtime editing.
    /// ชิ้น HUD ที่บอร์ด layout รู้จัก · ลาก/ปรับขนาด
    /// </summary>
    public sealed class RanHudLayoutElement : MonoBehaviour
    {
        public const float MinScale = 0.5f;
        public const float MaxScale = 1.8f;

        public string   Id      { get; private set; } = string.Empty;
        public string   Caption { get; private set; } = string.Empty;
        public float    Unit    { get; private set; } = 1f;
        public Vector2  DefaultPos { get; private set; }
        public float    DefaultScale { get; private set; } = 1f;

        public RectTransform Rect => (RectTransform)transform;

        // ตำแหน่งใน "หน่วย layout" เทียบ anchoredPosition จริง
        public Vector2 Pos
        {
            // Divides by at least 0.01 to avoid dividing by zero. For example, anchoredPosition
            // (120, 40) with Unit 2 gives Pos (60, 20).
            get { return Rect.anchoredPosition / Mathf.Max(0.01f, Unit); }
            set { Rect.anchoredPosition = value * Unit; }
        }

        public float Scale
        {
            get { return Rect.localScale.x; }
            set
            {
                // Clamps to the range 0.5 to 1.8, so 2.5 becomes 1.8. Scale is applied uniformly
                // and read back from x alone.
                float s = Mathf.Clamp(value, MinScale, MaxScale);
                Rect.localScale = new Vector3(s, s, 1f);
            }
        }

        /// <summary>
        /// Counts as the default when the position is within 0.1 units and the scale is within
        /// 0.001.
        /// </summary>
        public bool IsDefault => (Pos - DefaultPos).sqrMagnitude < 0.01f
            && Mathf.Abs(Scale - DefaultScale) < 0.001f;

        /// <summary>
        /// Editable only while active and holding an active Graphic on itself or a child.
        /// </summary>
        public bool IsEditable => gameObject.activeInHierarchy && GetComponentInChildren<Graphic>(false) != null;

        public void ResetToDefault() { Pos = DefaultPos; Scale = DefaultScale; }

        public void Apply(RanHudUserLayout.Entry e)
        {
            Pos   = new Vector2(e.X, e.Y);
            // A stored scale of 0 or below falls back to DefaultScale.
            Scale = e.Scale > 0f ? e.Scale : DefaultScale;
        }

        public RanHudUserLayout.Entry ToEntry() => new RanHudUserLayout.Entry { X = Pos.x, Y = Pos.y, Scale = Scale };

        // ---- registry

        private static readonly List<RanHudLayoutElement> registry = new List<RanHudLayoutElement>();
        public static IReadOnlyList<RanHudLayoutElement> All => registry;

        /// <summary>หา element ตาม id · ไม่เจอคืน null</summary>
        public static RanHudLayoutElement Find(string id)
        {
            // Returns the first registered element with this id.
            foreach (var r in registry) if (r != null && r.Id == id) return r;
            return null;
        }

        /// <summary>ลงทะเบียน RectTransform เข้า layout · เรียกซ้ำกับ rect เดิมได้</summary>
        public static RanHudLayoutElement Register(RectTransform rt, string id, string caption, float unit)
        {
            if (rt == null || string.IsNullOrEmpty(id)) return null;
            var el = rt.GetComponent<RanHudLayoutElement>();
            if (el == null) el = rt.gameObject.AddComponent<RanHudLayoutElement>();
            el.Id        = id;
            el.Caption   = string.IsNullOrEmpty(caption) ? id : caption;
            el.Unit      = unit > 0f ? unit : 1f;
            // Defaults are recorded before any saved override is applied, so ResetToDefault
            // returns to the position the code built. Calling Register again records the rect's
            // position and scale at that moment.
            el.DefaultPos   = el.Pos;
            // An x scale of zero is recorded as a default of 1.
            el.DefaultScale = Mathf.Approximately(rt.localScale.x, 0f) ? 1f : rt.localScale.x;
            // The Contains check keeps repeated registration from adding duplicate entries.
            if (!registry.Contains(el)) registry.Add(el);

            if (RanHudUserLayout.TryGet(id, out var e)) el.Apply(e);
            return el;
        }

        /// <summary>รวมลูกหลายตัว (Text+Button) เป็น wrapper หนึ่งกรอบ · กรอบ shared-anchor เท่านั้น</summary>
        public static RanHudLayoutElement Wrap(string id, string caption, float unit, params RectTransform[] children)
        {
            var list = new List<RectTransform>();
            foreach (var c in children) if (c != null) list.Add(c);
            if (list.Count == 0) return null;
            var first = list[0];
            var parent = first.parent as RectTransform;
            if (parent == null) return null;
            Vector2 anchor = first.anchorMin;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var c in list)
            {
                // Every child needs the same parent and a point anchor equal to the first child's
                // anchorMin. Any mismatch returns null before anything is moved.
                if (c.parent != parent || c.anchorMin != anchor || c.anchorMax != anchor)
                { Debug.LogWarning("[RanHudLayoutElement] '" + id + "': child '" + c.name + "' does not share the group's anchor; not wrapped."); return null; }
                Rect lr = LocalRectOf(c);
                minX = Mathf.Min(minX, lr.xMin); minY = Mathf.Min(minY, lr.yMin);
                maxX = Mathf.Max(maxX, lr.xMax); maxY = Mathf.Max(maxY, lr.yMax);
            }

            // For example, children spanning x -50..10 and 20..80 give a centre x of 15 and a
            // width of 130. The size is at least 1 on each axis.
            Vector2 center = new Vector2((minX + maxX) * 0.5f, (minY + maxY) * 0.5f);
            Vector2 size   = new Vector2(Mathf.Max(1f, maxX - minX), Mathf.Max(1f, maxY - minY));
            var go = new GameObject("Layout_" + id, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // The group takes the first child's sibling slot, so it keeps that child's place in
            // the draw order.
            go.transform.SetSiblingIndex(first.GetSiblingIndex());
            var group = go.GetComponent<RectTransform>();
            group.anchorMin = group.anchorMax = anchor;
            group.pivot = new Vector2(0.5f, 0.5f);
            group.anchoredPosition = center;
            group.sizeDelta = size;
            foreach (var c in list)
            {
                Vector2 old = c.anchoredPosition;
                c.SetParent(group, false);
                c.anchorMin = c.anchorMax = new Vector2(0.5f, 0.5f);
                // Children are re-anchored to the group's centre. Subtracting the centre keeps
                // them where they were, because the group's centre pivot sits at that centre.
                c.anchoredPosition = old - center;
            }

            return Register(group, id, caption, unit);
        }

        private static Rect LocalRectOf(RectTransform c)
        {
            Vector2 sz  = c.sizeDelta;
            Vector2 pos = c.anchoredPosition;
            // Rect relative to the anchor point. For example, pos (100, 0), size (40, 20) and
            // pivot (0.5, 0.5) give xMin 80, yMin -10.
            return new Rect(pos.x - c.pivot.x * sz.x, pos.y - c.pivot.y * sz.y, sz.x, sz.y);
        }

        private void OnDestroy() => registry.Remove(this);
    }
}
