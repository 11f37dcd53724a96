/*
 * A UI graphic that draws a rectangle with optionally cut corners (Cut) or a four-point quad with
 * per-corner horizontal insets (Quad), with edges softened by a transparent feather band.
 * OnPopulateMesh gets a counterclockwise point list from BuildOutline and computes one outward
 * normal per edge. It then either fills the polygon with a fan plus a feathered rim, or, when
 * Outline is positive, emits a solid or dashed inward band per edge through Segment. After fields
 * change, Refresh marks the vertices dirty so the next rebuild uses them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>刀锋多边形（浏览器 clip-path 同源）：取消的角 = 竖平面偏斜刀口；Quad：四独立角顶点（朝左倾/斜切边）。
    /// 边与角外缘羽化 Feather；OnPopulateMesh 重建（字段改变 → Refresh）。
    /// Outline&gt;0：描边壳（外缘=原形，向内堆叠，外推羽化）或虚线段（沿边 Dash/Gap 裁切）。</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class BladeShape : MaskableGraphic
    {
        public enum Form { Cut, Quad }
        public Form Shape;
        public float CutTL, CutTR, CutBR, CutBL;             // Cut：四角取消尺寸（画布单位）
        public float InsetTL, InsetTR, InsetBR, InsetBL;     // Quad：四顶点水平偏移（相对所在侧边）
        /// <summary>
        /// When set, Quad insets are multiplied by the rect width, so 0.1 on a 200-wide rect moves
        /// that corner 20 units.
        /// </summary>
        public bool Fractions;                                // Quad：InsetXX = 宽度比例
        public float Feather = 1.1f;                          // 外缘羽化（亚像素抗锯齿）
        /// <summary>
        /// A value above zero switches from a filled shape to an inward edge band of this width;
        /// Dash above zero splits each edge into dashes of that length separated by Gap.
        /// </summary>
        public float Outline;
        public float Dash, Gap;
        public void Refresh() { SetVerticesDirty(); }

        readonly List<Vector2> pts = new List<Vector2>(10);
        void BuildOutline(Rect r)
        {
            pts.Clear();
            float w = r.width, h = r.height;
            if (Shape == Form.Quad)
            {
                float s = Fractions ? w : 1f;
                pts.Add(new Vector2(r.xMin + InsetBL * s, r.yMin));
                pts.Add(new Vector2(r.xMax - InsetBR * s, r.yMin));
                pts.Add(new Vector2(r.xMax - InsetTR * s, r.yMax));
                pts.Add(new Vector2(r.xMin + InsetTL * s, r.yMax));
                return;
            }
            // Cuts are clamped to half the shorter side: a 100×40 rect gives lim 20, so a CutTR of
            // 30 is drawn as 20.
            float lim = Mathf.Max(0f, Mathf.Min(w, h) * 0.5f);
            float tl = Mathf.Min(CutTL, lim), tr = Mathf.Min(CutTR, lim), br = Mathf.Min(CutBR, lim), bl = Mathf.Min(CutBL, lim);
            // Points run counterclockwise from the bottom-left in local y-up space; each cut
            // corner adds two points and each uncut corner adds one.
            if (bl > 0) pts.Add(new Vector2(r.xMin + bl, r.yMin)); else pts.Add(new Vector2(r.xMin, r.yMin));
            if (br > 0) { pts.Add(new Vector2(r.xMax - br, r.yMin)); pts.Add(new Vector2(r.xMax, r.yMin + br)); } else pts.Add(new Vector2(r.xMax, r.yMin));
            if (tr > 0) { pts.Add(new Vector2(r.xMax, r.yMax - tr)); pts.Add(new Vector2(r.xMax - tr, r.yMax)); } else pts.Add(new Vector2(r.xMax, r.yMax));
            if (tl > 0) { pts.Add(new Vector2(r.xMin + tl, r.yMax)); pts.Add(new Vector2(r.xMin, r.yMax - tl)); } else pts.Add(new Vector2(r.xMin, r.yMax));
            if (bl > 0) pts.Add(new Vector2(r.xMin, r.yMin + bl));
        }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            if (r.width < 0.5f || r.height < 0.5f) return;
            BuildOutline(r);
            int n = pts.Count;
            if (n < 3) return;
            var opaque = (Color32)color;
            var clear = new Color32(opaque.r, opaque.g, opaque.b, 0);
            // 边外法线（面内顶点 = 点 + n̂ f → 边外羽化带）
            var nrm = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 e = pts[(i + 1) % n] - pts[i];
                // For counterclockwise points, (e.y, −e.x) points outward; zero-length edges get a
                // zero normal.
                nrm[i] = e.sqrMagnitude > 1e-6f ? new Vector2(e.y, -e.x).normalized : Vector2.zero;
            }
            if (Outline <= 0f)
            {
                for (int i = 0; i < n; i++) vh.AddVert(pts[i], opaque, Vector2.zero);
                for (int i = 0; i < n; i++)
                {
                    // 凸角 = 相邻法线的平分线
                    Vector2 a = nrm[(i + n - 1) % n], b = nrm[i], bis = a + b;
                    bis = bis.sqrMagnitude > 1e-6f ? bis.normalized : b;
                    // Dividing by the bisector's projection keeps the rim Feather thick across
                    // both edges. At a 90° corner the dot is 0.707, so 1.1 becomes about 1.56; the
                    // 0.35 floor caps very sharp corners at about 2.86× Feather.
                    float f = Feather / Mathf.Max(0.35f, Vector2.Dot(bis, b));
                    vh.AddVert(pts[i] + bis * f, clear, Vector2.zero);
                }
                // Vertices 0..n−1 are the opaque outline and n..2n−1 their transparent offsets;
                // the interior is a fan from vertex 0.
                for (int i = 1; i < n - 1; i++) vh.AddTriangle(0, i, i + 1);           // 扇形填充
                // Each edge gets a quad that bridges it to its offset copy, with alpha fading to
                // zero outward.
                for (int i = 0; i < n; i++)                                            // 环缘羽化带
                {
                    int j = (i + 1) % n;
                    vh.AddTriangle(i, j, n + j);
                    vh.AddTriangle(i, n + j, n + i);
                }
                return;
            }
            float t = Outline; // 线宽（世界单位；外缘 = 形状边界）
            for (int s = 0; s < n; s++)
            {
                Vector2 A = pts[s], B = pts[(s + 1) % n];
                Vector2 dir = B - A; float len = dir.magnitude;
                if (len < 0.01f) continue;
                dir /= len;
                Vector2 inward = -nrm[s]; // 面内单位法向（线向内堆叠）
                if (Dash <= 0f) { Segment(vh, A, B, inward, t, opaque, clear); continue; }
                float run = Dash + Mathf.Max(0f, Gap);
                // Worked values: len 100, Dash 10 and Gap 5 give run 15, leftover 10 and start
                // −10; dashes then cover 5–15, 20–30 … 80–90 and a clipped 95–100.
                float start = Mathf.Repeat((len - Mathf.Floor(len / run) * run) * 0.5f, run) - run; // 居中 + 环接
                for (float d = start; d < len; d += run)
                {
                    float d0 = Mathf.Max(0f, d), d1 = Mathf.Min(len, d + Dash);
                    // Clipped pieces shorter than half a unit are dropped.
                    if (d1 - d0 < 0.5f) continue;
                    Segment(vh, A + dir * d0, A + dir * d1, inward, t, opaque, clear);
                }
            }
        }
        // 6 顶点 4 三角：原线段（不外推）→ 外缘羽化
        void Segment(VertexHelper vh, Vector2 a, Vector2 b, Vector2 inward, float t, Color32 c, Color32 clear)
        {
            // Indices start from the current vertex count so that segments append after earlier
            // ones in the same mesh; vertices 0–3 form the opaque inward band and 4–5 the
            // transparent strip outside the edge.
            int i = vh.currentVertCount;
            vh.AddVert(a, c, Vector2.zero);            // i+0 起点
            vh.AddVert(b, c, Vector2.zero);            // i+1 终点
            vh.AddVert(b + inward * t, c, Vector2.zero); // i+2 内远
            vh.AddVert(a + inward * t, c, Vector2.zero); // i+3 内近
            vh.AddVert(a - inward * Feather, clear, Vector2.zero); // i+4 起点外
            vh.AddVert(b - inward * Feather, clear, Vector2.zero); // i+5 终点外
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
            vh.AddTriangle(i + 4, i + 5, i + 1); vh.AddTriangle(i + 4, i + 1, i);
        }
    }
}
