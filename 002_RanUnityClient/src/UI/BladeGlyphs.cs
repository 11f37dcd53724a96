/*
 * Rasterizes named line-art icons into 96×96 alpha-only sprites on first request and caches them.
 * Get maps a name to a drawing routine, and each routine combines Seg, Poly, Fill, Box and Diamond
 * calls. These write coverage into one float buffer through Put, which keeps the larger value per
 * pixel. Shapes are given on a 64-unit, y-down design canvas scaled by K, and Put flips rows into
 * the texture's bottom-up order. ToSprite turns the buffer into white pixels whose alpha is the
 * coverage, and DebugSheet tints a fixed list of glyphs onto one preview texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.UI
{
    /// <summary>Blade-react 图标素材：线条字符（stroke glyph）——全部 coverage 栅格为 alpha 灰度贴图。</summary>
    public static class BladeGlyphs
    {
        /// <summary>
        /// Caches every Get result by name, including null for unhandled names, so later lookups
        /// return the stored null without redrawing.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Primitives multiply design coordinates and stroke widths by K before rasterizing, and
        /// Res sizes both the coverage buffer and the texture; the 64-unit design canvas fills the
        /// texture only while Res equals 64·K.
        /// </summary>
        const int Res = 96; const float K = 1.5f;   // 世界画布 64 单位 → Res 像素；64*1.5=96 整数映射
        const float Stroke = 5.5f;                  // 统一笔画粗细（世界像素）
        /// <summary>
        /// Builds the sprite on first request: the chosen routine rasterizes into a fresh coverage
        /// buffer that ToSprite converts, and the sprite is cached before it is returned.
        /// </summary>
        public static Sprite Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Cache.TryGetValue(name, out var s)) return s;
            // These names skip rasterization: solid builds a 4×4 white sprite, and circle_mask
            // caches whatever Ep1Theme.Circle holds on first request.
            if (name == "solid")       return Cache[name] = SolidSprite();
            if (name == "circle_mask") return Cache[name] = Ep1Theme.Circle;
            float[] c = new float[Res * Res];
            // The case label is the public key, not the routine's name: for example "ico_bolt"
            // draws Potion and "ico_star" draws Swords.
            switch (name)
            {
                case "ico_grid":   LauncherGrid(c); break;
                case "ico_bolt":   Potion(c); break;
                case "ico_card":   Card(c); break;
                case "ico_swirl":  Spark(c); break;
                case "ico_star":   Swords(c); break;
                case "ico_pickup": Pickup(c); break;
                case "ico_walk":   Chevrons(c, 1); break;
                case "ico_run":    Chevrons(c, 2); break;
                case "ico_target": Crosshair(c); break;
                case "ico_arrow":    Arrowhead(c); break;
                case "ico_updown":   UpDown(c); break;
                case "joy_base":     Octagon(c, 30f, 2.5f, false); break;
                case "joy_knob":     Octagon(c, 30f, 0f, true); break;
                case "bagcat_all":       BagAll(c); break;
                case "bagcat_weapon":    Sword(c); break;
                case "bagcat_armor":     Armor(c); break;
                case "bagcat_accessory": Gem(c); break;
                case "bagcat_material":  Shards(c); break;
                case "bagcat_other":     Crate(c); break;
                case "bag_duffle":       Backpack(c); break;
                case "product":          Anvil(c); break;
                case "ranking":          Podium(c); break;
                case "activity":         Medal(c); break;
                case "mall":             ShopBag(c); break;
                case "boss":             Demon(c); break;
                case "codex":            CodexBook(c); break;
                case "record":           RecordBook(c); break;
                default:           return Cache[name] = null;
            }
            return Cache[name] = ToSprite(c, name);
        }
        // ------- 启动器宫格：2×2 小方块 -------
        static void LauncherGrid(float[] a)
        {
            // Four 20-unit cells with a 4-unit gutter (10–30 and 34–54 on each axis); Box cuts two
            // opposite corners of each cell by 4.4 units.
            Box(a, 10, 10, 20, 20); Box(a, 34, 10, 20, 20); Box(a, 10, 34, 20, 20); Box(a, 34, 34, 20, 20);
        }
        // ------- 药水：瓶口 + 切角圆肩 + 药液（实心）-------
        static void Potion(float[] a)
        {
            Seg(a, 23, 7, 41, 7, Stroke);   // 瓶口
            // The bottle outline is inner-stroked, so the liquid Fill on the next line sits inside
            // it, and pixels where the two overlap keep the larger coverage.
            Poly(a, Stroke, true, 27, 9, 37, 9, 37, 19, 51, 33, 51, 47, 43, 56, 21, 56, 13, 47, 13, 33, 27, 19);
            Fill(a, 16, 38, 48, 38, 48, 46, 41.5f, 53f, 22.5f, 53f, 16, 46);
        }
        // ------- 卡牌：竖卡 + 内菱 -------
        static void Card(float[] a)
        {
            Poly(a, Stroke, true, 20, 6, 50, 6, 50, 50, 44, 58, 14, 58, 14, 12);
            Diamond(a, 32, 32, 10, true);
        }
        // ------- ★ 小星（棱角对角线 4 尖）-------
        static void Spark(float[] a)
        {
            // This concave star is drawn as a closed outline, so InnerStroke's nearest-edge
            // distance and even-odd inside test make the 4-unit band follow its notches.
            Poly(a, 4f, true, 32, 6, 37, 27, 58, 32, 37, 37, 32, 58, 27, 37, 6, 32, 27, 27);
        }
        // ------- 交叉剑 -------
        static void Swords(float[] a)
        {
            // Both blades pass through the design centre (32,32), so the swords cross there; each
            // guard is perpendicular to its own blade.
            Seg(a, 10, 10, 44, 44, 5.0f);   // 剑1 刃
            Seg(a, 36, 48, 48, 36, 4.5f);   // 剑1 护手
            Seg(a, 45, 45, 55, 55, 6.0f);   // 剑1 柄
            Seg(a, 54, 10, 20, 44, 5.0f);   // 剑2 刃
            Seg(a, 16, 36, 28, 48, 4.5f);   // 剑2 护手
            Seg(a, 19, 45, 9, 55, 6.0f);    // 剑2 柄
        }
        // ------- 拾取：向下箭落入盘 -------
        static void Pickup(float[] a)
        {
            // The shaft ends at y 30, inside the arrowhead triangle spanning y 26 to 40, so shaft
            // and head merge.
            Seg(a, 32, 6, 32, 30, 5.0f);    // 杆
            Fill(a, 20, 26, 44, 26, 32, 40);// 箭头
            Poly(a, Stroke, false, 10, 36, 10, 54, 54, 54, 54, 36); // U 盘
        }
        // ------- 前进/双前进：平行切角 V（消除 / 接合处）-------
        static void Chevrons(float[] a, int n)
        {
            const float off = 9f;
            // Worked values: n = 1 gives s = 0 and one chevron at c = 24; n = 2 gives s = 9 and
            // chevrons at c = 15 and c = 33, 18 units apart.
            float s = (n == 1) ? 0f : off; // 单个居中，双个左右错开
            for (int i = 0; i < n; i++)
            {
                float c = 24f - s + i * 2f * s;
                // 切角外缘折线 (c-6,12)→(c+12,32)→(c-6,52)：平行线同向斜切，间距恒定
                Poly(a, 6.0f, false, c - 6, 12, c + 12, 32, c - 6, 52);
            }
        }
        // ------- 标记：十字准星 -------
        static void Crosshair(float[] a)
        {
            // A hollow diamond of radius 20 with four ticks that run from near the canvas edge
            // across its corners, plus a solid centre diamond of radius 4.
            Poly(a, 4f, true, 32, 12, 52, 32, 32, 52, 12, 32);
            Seg(a, 32, 2, 32, 14, 4.0f);
            Seg(a, 32, 50, 32, 62, 4.0f);
            Seg(a, 2, 32, 14, 32, 4.0f);
            Seg(a, 50, 32, 62, 32, 4.0f);
            Diamond(a, 32, 32, 4, true);
        }
        // ------- 图鉴：翻开的书（Chronicle「怪物大全」）-------
        static void CodexBook(float[] a)
        {
            Poly(a, Stroke, true, 6, 12, 30, 16, 30, 56, 6, 52);    // 左页
            Poly(a, Stroke, true, 34, 16, 58, 12, 58, 52, 34, 56);  // 右页
            Diamond(a, 46, 33, 7, true);                            // 右页徽记
            Seg(a, 12, 26, 24, 28, 3.5f);                           // 左页行线
            Seg(a, 12, 36, 24, 38, 3.5f);
        }
        // ------- 战绩：记事本（Chronicle「狩猎志」）-------
        static void RecordBook(float[] a)
        {
            // The three bars share a baseline at y 46 and rise 10, 22 and 16 units.
            Poly(a, Stroke, true, 18, 6, 54, 6, 54, 50, 46, 58, 10, 58, 10, 14); // 封面轮廓
            Seg(a, 18, 6, 18, 58, 4.0f);                                          // 装订线
            Seg(a, 28, 46, 28, 36, 5.0f);                                         // 柱状
            Seg(a, 37, 46, 37, 24, 5.0f);
            Seg(a, 46, 46, 46, 30, 5.0f);
        }
        // ------- 箭头：实心尖头（底部内凹）-------
        static void Arrowhead(float[] a)
        {
            // Four-point concave arrowhead; Fill's even-odd test leaves the notch behind (32,45)
            // empty.
            Fill(a, 32, 3, 55, 59, 32, 45, 9, 59);
        }
        // ------- 上下：上 V + 下 V -------
        static void UpDown(float[] a)
        {
            Poly(a, 5f, false, 16, 26, 32, 10, 48, 26);
            Poly(a, 5f, false, 16, 38, 32, 54, 48, 38);
        }
        // ------- Joystick 标尺 = 八边形；base=环（夜间徽章的框形底料），knob=面（实色球略收一圈，底料映面可见）-------
        static void Octagon(float[] a, float r, float t, bool fill)
        {
            // Worked values for r = 30: k = 12.3, so the top edge runs from x 19.7 to 44.3 and the
            // octagon spans 2 to 62.
            float k = r * 0.41f; // 八边相等的切角（k=0.4142r 是标准切角，留余量更稳）
            var p = new[] { 32 - k, 32 - r, 32 + k, 32 - r, 32 + r, 32 - k, 32 + r, 32 + k,
                            32 + k, 32 + r, 32 - k, 32 + r, 32 - r, 32 + k, 32 - r, 32 - k };
            if (fill) Fill(a, p);
            else Poly(a, t, true, p);
        }
        // ------- 背包筛选：九宫格 = 全部；剑/盾/石 = 装备分类 -------
        static void BagAll(float[] a)
        {
            // Nine 10-unit squares on a 15-unit pitch starting at 12, so the grid covers 12 to 52
            // on both axes.
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) Fill(a, Square(12 + j * 15, 12 + i * 15, 10));
        }
        // 剑 = 护手（短横）+ 向右上的刃 + 深色圆柄
        static void Sword(float[] a)
        {
            Seg(a, 18, 46, 52, 12, 5.0f);       // 刃
            Fill(a, 49, 9, 56, 8, 55, 15);      // 刃尖
            Seg(a, 12, 38, 26, 52, 4.5f);       // 护手
            Seg(a, 17, 47, 8, 56, 6.0f);        // 柄
        }
        // 盾 = 切肩尖底（与卡牌的 Card 差异化）
        static void Armor(float[] a)
        {
            Poly(a, Stroke, true, 12, 10, 52, 10, 52, 34, 32, 56, 12, 34);
            Seg(a, 32, 12, 32, 50, 3.5f);
        }
        // 饰品 = 宝石（五边轮廓 + 横切面）
        static void Gem(float[] a)
        {
            Poly(a, Stroke, true, 20, 12, 44, 12, 54, 24, 32, 54, 10, 24);
            Seg(a, 12, 24, 52, 24, 3.5f);
            Seg(a, 32, 24, 32, 50, 3.0f);
        }
        // 材料 = 两枚碎片（与各指标图标无一共用）
        static void Shards(float[] a)
        {
            Poly(a, 4f, true, 18, 56, 12, 30, 22, 10, 30, 30, 26, 56);
            Poly(a, 4f, true, 36, 56, 34, 30, 46, 16, 54, 36, 46, 56);
        }
        // 其他 = 板条箱（框 + 封条 + 盖缝）
        static void Crate(float[] a)
        {
            Poly(a, Stroke, true, 14, 16, 50, 16, 54, 20, 54, 54, 10, 54, 10, 20);
            Seg(a, 10, 28, 54, 28, 3.5f);
            Fill(a, Square(28, 24, 8));
        }
        // 背包 = 拎绳 + 包身 + 横线 + 前兜块
        static void Backpack(float[] a)
        {
            Poly(a, Stroke, false, 24, 20, 24, 9, 40, 9, 40, 20);  // 拎绳（开口朝上）
            Poly(a, Stroke, true, 15, 20, 49, 20, 54, 25, 54, 51, 49, 56, 15, 56, 10, 51, 10, 25); // 包身
            Seg(a, 10, 34, 54, 34, 3.5f);                          // 包身横线
            Fill(a, Square(28.5f, 30, 7));                         // 前兜块
        }
        // 产品（问界）= 铁砧：前冲双芒（castle2d 同一原点的高速动效）
        static void Anvil(float[] a)
        {
            Poly(a, 4f, true,                                       // 砧体
                8, 34, 56, 34, 56, 39, 44, 43, 44, 50, 51, 57, 13, 57, 20, 50, 20, 43, 8, 39);
            Seg(a, 9, 13, 21, 25, 9f);                             // 主芒（粗起端）
            Seg(a, 15, 19, 36, 30, 4f);                            // 副芒（更细、更淡）
            Poly(a, 3f, true, 50, 4, 52.5f, 11, 59, 13, 52.5f, 15, 50, 22, 47.5f, 15, 41, 13, 47.5f, 11); // 星（粒子前锋）
        }
        // 红莲锦标赛 = 领奖台（16/32/rank 三级台 + 桂冠星）
        static void Podium(float[] a)
        {
            // All three boxes end at y 56 (34+22, 22+34, 40+16), which gives a shared floor with
            // heights 22, 34 and 16.
            Box(a, 6, 34, 18, 22);   // 2 名（次高）
            Box(a, 23, 22, 18, 34);  // 1 名（最高，居中）
            Box(a, 40, 40, 18, 16);  // 3 名（最矮）
            Diamond(a, 32, 11, 6, true); // 桂冠星
        }
        // 活动 = 奖牌（丝带 V = 赛事原点的 pass_V_1）
        static void Medal(float[] a)
        {
            Seg(a, 20, 4, 29, 22, 5.0f);  // 左带
            Seg(a, 44, 4, 35, 22, 5.0f);  // 右带
            Poly(a, Stroke, true, 32, 22, 50, 40, 32, 58, 14, 40); // 勋章盘
            Diamond(a, 32, 40, 7, true);  // 徽记
        }
        // 商城 = 购物袋
        static void ShopBag(float[] a)
        {
            Poly(a, Stroke, false, 22, 26, 22, 13, 26, 8, 38, 8, 42, 13, 42, 26); // 提手
            Poly(a, Stroke, true, 12, 20, 52, 20, 56, 56, 8, 56); // 袋身
            Diamond(a, 32, 39, 7, true); // 标识
        }
        // 掉落 Boss = 角魔头像（剪影图标纪律：双角 + 头 + 双眼 + 獠牙，遇小同样是可读形状）
        static void Demon(float[] a)
        {
            Fill(a, 13, 26, 5, 3, 25, 21);   // 左角
            Fill(a, 51, 26, 59, 3, 39, 21);  // 右角
            Poly(a, Stroke, true, 18, 21, 46, 21, 52, 29, 52, 44, 42, 57, 22, 57, 12, 44, 12, 29); // 头颅
            Fill(a, 19, 33, 30, 37, 30, 42, 19, 39); // 左眼
            Fill(a, 45, 33, 34, 37, 34, 42, 45, 39); // 右眼
            Seg(a, 26, 50, 38, 50, 3.0f);            // 獠牙
        }
        static float[] Square(float x, float y, float s) { return new[] { x, y, x + s, y, x + s, y + s, x, y + s }; }
        // 箱框：对角轻切（无锐角，集合 banner 的同款轮廓感）
        static void Box(float[] a, float x, float y, float w, float h, float t = 5f)
        {
            // The cut comes from the shorter side: a 20×20 box gets 4.4 and an 18×34 box gets
            // 3.96. The six points clip only the top-left and bottom-right corners in y-down
            // design space.
            float cut = Mathf.Min(w, h) * 0.22f;
            Poly(a, t, true, x + cut, y, x + w, y, x + w, y + h - cut, x + w - cut, y + h, x, y + h, x, y + cut);
        }
        static void Diamond(float[] a, float cx, float cy, float r, bool fill)
        {
            var p = new[] { cx, cy - r, cx + r, cy, cx, cy + r, cx - r, cy };
            if (fill) Fill(a, p);
            else Poly(a, Stroke, true, p);
        }
        // ---------- 笔画层类型 ----------
        // closed + 凸多边形 = **内向笔画**（inner stroke）：沿每条边向**内**膨胀一条笔带 [0,t]
        //   → 笔画与填充在边线完全汇合、外缘不溢出包围盒。中心线笔带（±t/2）在几何角点
        //   （宽边中点）只长一个半笔宽、收尖成凹口/锥尖，流行图标笔画的顶点总贴边倒角
        //   收钝——即「破碎毛刺」根因。opentype 开放折线仍走中心线（fitted 括号符等的既有行为）。
        static void Poly(float[] a, float t, bool closed, params float[] p)
        {
            int n = p.Length / 2;
            // Closed shapes with at least three points use the inward band; closed input with two
            // points falls through to the open path and draws one segment.
            if (closed && n > 2) { InnerStroke(a, t, p); return; }
            // Open path: one square-capped Seg per consecutive pair, with no segment from the last
            // point back to the first.
            for (int i = 0; i < n - 1; i++) Seg(a, p[i * 2], p[i * 2 + 1], p[i * 2 + 2], p[i * 2 + 3], t);
        }
        /// <summary>
        /// Draws a band of width t just inside a polygon's edges and leaves the interior empty, by
        /// scoring each pixel centre in the scaled bounding box against its nearest edge.
        /// </summary>
        static void InnerStroke(float[] a, float t, float[] p)
        {
            int n = p.Length / 2;
            var v = new Vector2[n];
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                v[i] = new Vector2(p[i * 2] * K, p[i * 2 + 1] * K);
                minX = Mathf.Min(minX, v[i].x); maxX = Mathf.Max(maxX, v[i].x);
                minY = Mathf.Min(minY, v[i].y); maxY = Mathf.Max(maxY, v[i].y);
            }
            float w = t * K; // 笔带满实（coverage 1）
            // The bounding box is padded by one pixel so the half-pixel fringe outside the edge is
            // reached, then clamped to the texture.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(minX - 1)), x1 = Mathf.Min(Res - 1, Mathf.CeilToInt(maxX + 1));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(minY - 1)), y1 = Mathf.Min(Res - 1, Mathf.CeilToInt(maxY + 1));
            for (int py = y0; py <= y1; py++)
                for (int px = x0; px <= x1; px++)
                {
                    float cx = px + 0.5f, cy = py + 0.5f;
                    float d = float.MaxValue;
                    // j trails i, so the pair (n−1, 0) supplies the closing edge.
                    for (int i = 0, j = n - 1; i < n; j = i++) d = Mathf.Min(d, SegDist(cx, cy, v[j], v[i]));
                    // Worked values with t = 5.5 (w = 8.25 px): an inside centre 8 px from the
                    // edge gets 0.75, one 20 px in gets 0, and an outside centre 0.2 px away gets
                    // 0.3.
                    float cov = Inside(v, cx, cy) ? Mathf.Clamp01(w + 0.5f - d) : Mathf.Clamp01(0.5f - d);
                    Put(a, px, py, cov);
                }
        }
        /// <summary>
        /// Distance from a point to segment ab: the projection parameter is clamped to [0,1], so
        /// points beyond an end measure to that endpoint, and ll is floored at 1e-4 so a
        /// zero-length edge does not divide by zero.
        /// </summary>
        static float SegDist(float px, float py, Vector2 a, Vector2 b)
        {
            float abx = b.x - a.x, aby = b.y - a.y;
            float ll = Mathf.Max(1e-4f, abx * abx + aby * aby);
            float t = Mathf.Clamp01(((px - a.x) * abx + (py - a.y) * aby) / ll);
            float dx = px - a.x - abx * t, dy = py - a.y - aby * t;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
        // ---------- 笔画层（线段 + 方头，rotated box SDF）----------
        static void Seg(float[] a, float ax, float ay, float bx, float by, float t)
        {
            ax *= K; ay *= K; bx *= K; by *= K; float w = t * K * 0.5f;
            // Example: Seg(32,6,32,30,5) scales to (48,9)–(48,45) with w = 3.75, so the box spans
            // x 44.25 to 51.75 and y 5.25 to 48.75.
            float dx = bx - ax, dy = by - ay, len = Mathf.Max(1e-4f, Mathf.Sqrt(dx * dx + dy * dy));
            float ux = dx / len, uy = dy / len;
            float cx = (ax + bx) * 0.5f, cy = (ay + by) * 0.5f;
            // hx adds w to half the length, so the stroke overruns each endpoint by half its
            // width, which gives square caps.
            float hx = len * 0.5f + w, hy = w, R = hx + 2f;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(cx - R)), x1 = Mathf.Min(Res - 1, Mathf.CeilToInt(cx + R));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(cy - R)), y1 = Mathf.Min(Res - 1, Mathf.CeilToInt(cy + R));
            for (int py = y0; py <= y1; py++)
                for (int px = x0; px <= x1; px++)
                {
                    float rx = px + 0.5f - cx, ry = py + 0.5f - cy;
                    float lx = Mathf.Abs(rx * ux + ry * uy) - hx;  // 沿长
                    float lyv = Mathf.Abs(-rx * uy + ry * ux) - hy; // 垂直
                    // Taking the larger of the along and across distances gives a box distance
                    // that is zero on the edge, negative inside and positive outside.
                    float d = Mathf.Max(lx, lyv);
                    // Coverage is 1 from half a pixel inside the box, 0.5 on the edge and 0 half a
                    // pixel outside.
                    Put(a, px, py, Mathf.Clamp01(0.5f - d));
                }
        }
        /// <summary>
        /// Solid polygon with 4×4 supersampling per pixel; the bounding box is not padded, so only
        /// pixels within the vertices' extent are tested.
        /// </summary>
        static void Fill(float[] a, params float[] p)
        {
            int n = p.Length / 2;
            var v = new Vector2[n];
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                v[i] = new Vector2(p[i * 2] * K, p[i * 2 + 1] * K);
                minX = Mathf.Min(minX, v[i].x); maxX = Mathf.Max(maxX, v[i].x);
                minY = Mathf.Min(minY, v[i].y); maxY = Mathf.Max(maxY, v[i].y);
            }
            int x0 = Mathf.Max(0, Mathf.FloorToInt(minX)), x1 = Mathf.Min(Res - 1, Mathf.CeilToInt(maxX));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(minY)), y1 = Mathf.Min(Res - 1, Mathf.CeilToInt(maxY));
            for (int py = y0; py <= y1; py++)
                for (int px = x0; px <= x1; px++)
                {
                    int hit = 0;
                    // Samples sit at offsets 0.125, 0.375, 0.625 and 0.875 inside each pixel;
                    // coverage is the hit fraction, so 12 of 16 gives 0.75.
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                            if (Inside(v, px + 0.125f + sx * 0.25f, py + 0.125f + sy * 0.25f)) hit++;
                    if (hit > 0) Put(a, px, py, hit / 16f);
                }
        }
        /// <summary>
        /// Even-odd crossing test along +x; an edge counts only when it straddles py, so the
        /// division never sees equal y values.
        /// </summary>
        static bool Inside(Vector2[] poly, float px, float py)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].y > py) != (poly[j].y > py) &&
                    px < (poly[j].x - poly[i].x) * (py - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }
        static void Put(float[] a, int x, int y, float cov)
        {
            if (cov <= 0f || x < 0 || y < 0 || x >= Res || y >= Res) return;
            // Example: design row y = 0, x = 5 lands at index 95·96 + 5 = 9125, the top row of the
            // bottom-up texture.
            int idx = (Res - 1 - y) * Res + x; // 设计稿 y 向下 → 纹理底起行序翻转
            // Max rather than sum, so overlapping shapes never exceed 1 or darken where they
            // cross.
            a[idx] = Mathf.Max(a[idx], cov);
        }
        /// <summary>
        /// Builds an RGBA texture with white colour and alpha taken from coverage, so a tint colour
        /// recolours the glyph; the sprite pivot is centred at 100 pixels per unit.
        /// </summary>
        static Sprite ToSprite(float[] cov, string name)
        {
            var tex = new Texture2D(Res, Res, TextureFormat.RGBA32, false)
            {
                name = "blade_glyph_" + name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            var px = new Color32[Res * Res];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(cov[i]) * 255f));
            // Apply keeps the texture readable on the CPU, which DebugSheet relies on when it
            // reads the pixels back.
            tex.SetPixels32(px); tex.Apply(false, false);
            var sp = Sprite.Create(tex, new Rect(0, 0, Res, Res), new Vector2(0.5f, 0.5f), 100f);
            sp.name = tex.name; sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }
        static Sprite SolidSprite()
        {
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            { name = "blade_solid_white", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
            // Here the second argument releases the CPU copy, so the solid texture can't be read
            // back.
            tex.SetPixels32(px); tex.Apply(false, true);
            var sp = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }
        /// <summary>调参样本网格相：9/行，Warm 着色。</summary>
        public static Texture2D DebugSheet()
        {
            var names = new[]
            {
                "ico_grid","ico_bolt","ico_card","ico_swirl","ico_star","ico_pickup",
                "ico_walk","ico_run","ico_target","ico_arrow","ico_updown","joy_base","joy_knob",
                "bagcat_all","bagcat_weapon","bagcat_armor","bagcat_accessory","bagcat_material","bagcat_other","bag_duffle",
                "product","ranking","activity","mall","boss"
            };
            const int cell = 120, cols = 9, pad = 12;
            // Ceiling division: 25 names at 9 per row need 3 rows, which gives a 1080×360 sheet;
            // each 120 px cell holds a 96 px glyph with 12 px of padding on each side.
            int rows = (names.Length + cols - 1) / cols;
            var sheet = new Texture2D(cols * cell, rows * cell, TextureFormat.RGBA32, false);
            var cells0 = new Color32[sheet.width * sheet.height];
            var bg = (Color32)Ep1Theme.Panel;
            for (int i = 0; i < cells0.Length; i++) cells0[i] = bg;
            sheet.SetPixels32(cells0);
            var ink = Ep1Theme.Warm;
            for (int i = 0; i < names.Length; i++)
            {
                var sp = Get(names[i]); if (sp == null) continue;
                // oy counts rows from the top because textures are bottom-up, so name 0 lands at
                // (12, 252).
                int ox = (i % cols) * cell + pad, oy = (rows - 1 - i / cols) * cell + pad;
                var gp = sp.texture.GetPixels32();
                for (int y = 0; y < Res; y++)
                    for (int x = 0; x < Res; x++)
                    {
                        float a = gp[y * Res + x].a / 255f;
                        if (a <= 0) continue;
                        var bgc = sheet.GetPixel(ox + x, oy + y);
                        // Blends the panel colour toward Warm by the glyph alpha; SetPixel edits
                        // stay on the CPU copy until the single Apply below.
                        sheet.SetPixel(ox + x, oy + y, Color.Lerp(bgc, ink, a));
                    }
            }
            sheet.Apply();
            return sheet;
        }
    }
}
