using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The mobile HUD's layout table - one entry per control, coordinates on the
    /// 1920x845 reference canvas, ordered by the slot the control used to sit in.
    /// </summary>
    public static class RanHudLayout
    {
        public const float RefWidth = 1920f;
        /// <summary>Height of the reference canvas.</summary>
        public const float RefHeight = 845f;
        public const string ResourcePath = "UI/hud_mobile_layout";
        public const string AssetPath = "Assets/Resources/UI/hud_mobile_layout.json";

        /// <summary>
        /// Keyed by id. It also holds derived skill pages once they have been asked for.
        /// </summary>
        static Dictionary<string, RanHudControl> table;
        static bool loadedFromFile;
        /// <summary>
        /// Only the default ids, in slot order.
        /// </summary>
        static List<RanHudControl> order;

        /// <summary>True if the table above came out of a saved layout file rather
        /// than from the built-in defaults.</summary>
        public static bool LoadedFromFile { get { EnsureLoaded(); return loadedFromFile; } }

        /// <summary>
        /// Look a control up by its code name. Skill pages past 4 are derived on
        /// demand from the page-1 layout, one page step further along per page.
        /// </summary>
        public static RanHudControl Get(string id)
        {
            EnsureLoaded();
            // Derived pages go through the same PC-bar shift as stored ones.
            if (table.TryGetValue(id, out var c) || TryDerivePage(id, out c)) return ShiftedForPcBar(c);
            if (c == null)
            {
                Debug.LogWarning($"[RanHudLayout] no control '{id}' in the layout; using (0,0) - run RAN Mobile > HUD Layout Editor and save.");
                // This placeholder is not stored, so every lookup of the same missing id warns
                // again.
                c = new RanHudControl { id = id };
            }
            return ShiftedForPcBar(c);
        }

        static bool TryDerivePage(string id, out RanHudControl c)
        {
            c = null;
            if (id == null || !id.StartsWith("page", StringComparison.Ordinal) ||
                !int.TryParse(id.Substring(4), out int n) || n <= 4) return false;
            if (!table.TryGetValue("page1", out var page1)) return false;
            float step = table.TryGetValue("page2", out var page2) ? page2.x - page1.x : page1.w;
            // A step under one unit would stack every derived page on page1, so this falls back to
            // page1's width (94 by default).
            if (Mathf.Abs(step) < 1f) step = page1.w;
            // The JSON round trip gives a separate copy, so page1 itself is never changed.
            c = JsonUtility.FromJson<RanHudControl>(JsonUtility.ToJson(page1));
            c.id = id;
            // A derived page sits one step further left per page past 4. With the defaults, step =
            // -1030 - (-1130) = 100, so page5 gets x = -1130 - 100 = -1230 and page6 gets x =
            // -1330.
            c.x = page1.x - step * (n - 4);
            c.note = "Skill page " + n;
            // Derived pages are cached in the table but never added to order. So they are left out
            // of All, Snapshot and the collision checks.
            table[id] = c;
            return true;
        }

        // PC mode reserves a left column for the vertical skill bar. Anything that
        // would otherwise sit underneath that column is shifted right by the exact
        // reserved width.
        static RanHudControl ShiftedForPcBar(RanHudControl c)
        {
            // The shift applies only in PC layout, and only to TL controls, dockQuest and
            // dockParty at any anchor, or BL dock buttons. It returns a shifted copy, so the
            // stored entry is unchanged and repeated calls never add the width twice.
            if (!RanPcSkillBar.UsesPcLayout || (c.anchor != "TL" && !ShiftsWithQuestPanel(c.id) &&
                !(c.anchor == "BL" && ShiftsWithDock(c.id)))) return c;
            var shifted = c.Clone();
            shifted.x = c.x + RanPcSkillBar.ReservedWidth;
            return shifted;
        }

        static bool ShiftsWithQuestPanel(string id) => id == "dockQuest" || id == "dockParty";
        static bool ShiftsWithDock(string id) =>
            id == "walk" || id == "run" || id == "ride" || id == "pickup" || id == "chat";

        /// <summary>A control's top-left corner on the reference canvas ((0,0) if unknown).</summary>
        public static Vector2 Pos(string id) { var c = Get(id); return new Vector2(c.x, c.y); }
        /// <summary>A control's width and height ((0,0) if unknown).</summary>
        public static Vector2 Size(string id) { var c = Get(id); return new Vector2(c.w, c.h); }
        /// <summary>A round control's diameter (= its width).</summary>
        public static float Diameter(string id) => Get(id).w;
        /// <summary>x = circle-centre X, y = circle-centre Y (canvas, origin at
        /// that corner), z = diameter.</summary>
        public static Vector3 Circle(string id) { var c = Get(id); return new Vector3(c.x, c.y, c.w); }

        /// <summary>Which corner of the canvas a control measures its coordinates from.</summary>
        public static Vector2 AnchorOf(string id) => AnchorVector(Get(id).anchor);

        public static Vector2 AnchorVector(string anchor)
        {
            switch (anchor)
            {
                case "TR": return new Vector2(1f, 1f);
                case "BL": return new Vector2(0f, 0f);
                case "BR": return new Vector2(1f, 0f);
                case "TC": return new Vector2(0.5f, 1f);
                case "BC": return new Vector2(0.5f, 0f);
                // Null or unknown anchors count as TL. A y of 1 means the top edge.
                default: return new Vector2(0f, 1f); // TL
            }
        }

        /// <summary>All controls, in slot order (for the editor).</summary>
        public static IEnumerable<RanHudControl> All() { EnsureLoaded(); return order; }

        /// <summary>
        /// A control's rectangle in canvas coordinates (origin at the anchor
        /// corner, y up), after the user's scale - round controls are squares.
        /// </summary>
        public static Rect RectOf(RanHudControl c, float canvasWidth, float scale)
        {
            float refH = RefHeight;
            // Everything measures from its anchored corner: TL/BL from the LEFT
            // edge, TR/BR from the RIGHT edge, TC/BC from the canvas CENTRE.
            Vector2 anchorPoint = AnchorVector(c.anchor);
            // The chat panel is the fullwidth bottom strip: x = left padding,
            // w = right padding (right edge = canvasWidth - w).
            if (c.id == "chat")
            {
                // With the defaults on a 1920 canvas at scale 1, l = 392 and r = 1920 - 610 =
                // 1310, giving a 918-wide strip. Max keeps the width at 10 or more when the
                // paddings would cross.
                float l = c.x * scale, r = canvasWidth - c.w * scale;
                float yBottomC = refH - c.y * scale;
                return new Rect(l, yBottomC - c.h * scale, Mathf.Max(10, r - l), c.h * scale);
            }
            // User scale grows OUTWARD from the chosen corner: every coordinate
            // (margins, width, height) is multiplied by the scale and the whole
            // control measures from the anchor.
            float aX = anchorPoint.x * canvasWidth;
            // The returned rect's y runs down from the canvas top, so 0 is the top edge and
            // RefHeight is the bottom. For example, TL with y = -5 gives ay = 5, and BR with y =
            // 428 gives ay = 845 - 428 = 417 at scale 1.
            float aY = (1f - anchorPoint.y) * refH;
            float ax = aX + c.x * scale;
            float ay = aY - c.y * scale;
            if (c.round)
            {
                // For round controls x,y is the circle centre. For example, skill0 (BR, x -330, y
                // 60, d 80) on a 1920 canvas at scale 1 gives ax 1590, ay 785 and the rect (1550,
                // 745, 80, 80).
                float d = c.w * scale;
                return new Rect(ax - d * 0.5f, ay - d * 0.5f, d, d);
            }
            float w = c.w * scale, h = c.h * scale;
            // With a left anchor, ax is the left edge. With a right anchor it is the right edge,
            // and with a centre anchor it is the middle.
            float lx = anchorPoint.x <= 0f ? ax : anchorPoint.x >= 1f ? ax - w : ax - w * 0.5f;
            float ly = anchorPoint.y >= 1f ? ay : ay - h;
            return new Rect(lx, ly, w, h);
        }

        // Overlays and the chat panel may stack on other controls, so they are
        // left out of the collision checks.
        static bool Collidable(RanHudControl c) => c.id != "chat" && !c.overlay;

        /// <summary>
        /// True if any two controls of the current layout overlap each other
        /// at <paramref name="scale"/>, or spill off the canvas.
        /// </summary>
        public static bool HasCollision(float canvasWidth, float scale)
        {
            EnsureLoaded();
            return HasCollision(order, canvasWidth, scale);
        }

        public static bool HasCollision(IReadOnlyList<RanHudControl> order, float canvasWidth, float scale)
        {
            int n = order.Count;
            var rects = new Rect[n];
            for (int i = 0; i < n; i++) rects[i] = RectOf(order[i], canvasWidth, scale);

            for (int i = 0; i < n; i++)
            {
                // Half-pixel tolerance for controls parked on a canvas edge.
                Rect ri = rects[i];
                // Controls are checked against the unscaled reference height, so only positions
                // move with scale, not the canvas.
                if (Collidable(order[i]) && (ri.xMin < -0.5f || ri.yMin < -0.5f ||
                    ri.xMax > canvasWidth + 0.5f || ri.yMax > RefHeight + 0.5f)) return true;
                if (!Collidable(order[i])) continue;
                // Starting at i + 1 tests each pair once.
                for (int j = i + 1; j < n; j++)
                {
                    if (!Collidable(order[j])) continue;
                    Rect rj = rects[j];
                    // Rects that only touch, within half a unit, do not count as overlapping.
                    if (ri.xMax <= rj.xMin + 0.5f || rj.xMax <= ri.xMin + 0.5f ||
                        ri.yMax <= rj.yMin + 0.5f || rj.yMax <= ri.yMin + 0.5f) continue;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The largest user scale at which the current layout neither collides
        /// nor spills off the canvas, capped at 1.4 (and floored at 0.8 - the
        /// slider's minimum - should even that fail). Found by binary search on
        /// <see cref="HasCollision(IReadOnlyList{RanHudControl}, float, float)"/>.
        /// </summary>
        public static float MaxCleanScale(float canvasWidth)
        {
            // The cached result is reused for any width within half a unit of the last one. Reload
            // and ApplyInMemory reset cachedForWidth to -1 to force a fresh search.
            if (Mathf.Abs(canvasWidth - cachedForWidth) < 0.5f) return cachedMaxScale;
            EnsureLoaded();
            cachedMaxScale = MaxCleanScale(order, canvasWidth);
            cachedForWidth = canvasWidth;
            return cachedMaxScale;
        }

        static float cachedForWidth = -1f, cachedMaxScale = 1f;

        public static float MaxCleanScale(IReadOnlyList<RanHudControl> order, float canvasWidth)
        {
            // When even 0.8 collides, 0.8 is still returned as the floor.
            if (HasCollision(order, canvasWidth, 0.8f)) return 0.8f;
            if (!HasCollision(order, canvasWidth, 1.4f)) return 1.4f;
            float lo = 0.8f, hi = 1.4f;
            // Twenty-four halvings shrink the 0.6-wide interval to about 3.6e-8, which is below
            // float spacing near 1. Lo always stays at a scale that passed the check.
            for (int i = 0; i < 24; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (HasCollision(order, canvasWidth, mid)) hi = mid; else lo = mid;
            }
            return lo;
        }

        // -------------------------------------------------- load / save ---

        static void EnsureLoaded()
        {
            if (table != null) return;
            Apply(LoadFile() ?? DefaultFile(), fromFile: false);
        }

        /// <summary>The saved file, or null if none (or unreadable) shipped.</summary>
        static RanHudLayoutFile LoadFile()
        {
            var ta = Resources.Load<TextAsset>(ResourcePath);
            if (ta == null) return null;
            try
            {
                var f = JsonUtility.FromJson<RanHudLayoutFile>(ta.text);
                // A file with no controls counts the same as no file.
                if (f == null || f.controls == null || f.controls.Length == 0) return null;
                // The flag is set here, which is why EnsureLoaded passes fromFile: false.
                loadedFromFile = true;
                return f;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[RanHudLayout] {ResourcePath}.json will not parse ({e.Message}); falling back to the built-in layout.");
                return null;
            }
        }

        static void Apply(RanHudLayoutFile file, bool fromFile)
        {
            order = new List<RanHudControl>();
            table = new Dictionary<string, RanHudControl>();
            var saved = new Dictionary<string, RanHudControl>();
            if (file?.controls != null)
                foreach (var c in file.controls)
                    if (!string.IsNullOrEmpty(c.id)) saved[c.id] = c;

            foreach (var d in Defaults())
            {
                var c = d;
                // Only anchor, position and size come from the saved entry. Round, overlay and
                // note always come from the defaults. Saved ids missing from the defaults are
                // dropped, and slot order always follows the defaults.
                if (saved.TryGetValue(d.id, out var s))
                {
                    c = d.Clone();
                    c.anchor = string.IsNullOrEmpty(s.anchor) ? d.anchor : s.anchor;
                    // Saved x and y are taken as they are, zero included. Width and height are
                    // taken only when positive, and anchor only when non-empty.
                    c.x = s.x; c.y = s.y;
                    c.w = s.w > 0 ? s.w : d.w;
                    c.h = s.h > 0 ? s.h : d.h;
                }
                order.Add(c);
                table[c.id] = c;
            }
            if (fromFile) loadedFromFile = true;
        }

        /// <summary>
        /// Re-read <c>UI/hud_mobile_layout</c> now. <see cref="Resources.Load"/> keeps
        /// a cached copy after the file is saved, so call this right after saving to
        /// pick up what is really on disk.
        /// </summary>
        public static void Reload()
        {
            table = null;
            order = null;
            loadedFromFile = false;
            cachedForWidth = -1f;
            // This drops the cached TextAsset so the next Resources.Load reads the file again.
            Resources.UnloadUnusedAssets();
            EnsureLoaded();
        }

        /// <summary>Swap in a layout held in memory as a candidate, without touching
        /// the shipped file.</summary>
        public static void ApplyInMemory(IEnumerable<RanHudControl> controls)
        {
            var f = new RanHudLayoutFile();
            // Only the values of matching ids are copied, into clones of the defaults, so the
            // caller's objects are never kept. Ids not in the defaults are ignored.
            var list = new List<RanHudControl>(controls);
            f.controls = list.ToArray();
            table = null;
            cachedForWidth = -1f;
            Apply(f, fromFile: true);
        }

        public static RanHudLayoutFile DefaultFile() => new RanHudLayoutFile { controls = Defaults() };

        public static RanHudControl[] Snapshot()
        {
            EnsureLoaded();
            var a = new RanHudControl[order.Count];
            // Clones let the editor change the copy without moving live controls.
            for (int i = 0; i < order.Count; i++) a[i] = order[i].Clone();
            return a;
        }

        static RanHudControl Rect(string id, string anchor, float x, float y, float w, float h, string note, bool derivedHeight = false)
            => new RanHudControl { id = id, anchor = anchor, x = x, y = y, w = w, h = h, note = note, derivedHeight = derivedHeight };
        static RanHudControl Round(string id, string anchor, float x, float y, float d, string note)
            => new RanHudControl { id = id, anchor = anchor, x = x, y = y, w = d, h = d, round = true, note = note };
        static RanHudControl Overlay(string id, string anchor, float x, float y, float w, float h, string note)
            => new RanHudControl { id = id, anchor = anchor, x = x, y = y, w = w, h = h, overlay = true, note = note };

        /// <summary>The built-in layout, in slot order.</summary>
        public static RanHudControl[] Defaults() => new[]
        {
            // -- vitals cluster ------------------------------------------
            Rect("vitals",     "TL",     8, -5,  450, 172, "Vitals panel: level badge, name, HP/MP/SP"),
            Rect("cpRow",      "TL",     8, -141, 340,  24, "CP gauge under the frame (EP7: hidden)"),
            Overlay("level",   "TL",    22,  -19,  108, 102, "Level badge (inside the vitals panel)"),
            Round("energyIcon","TL",    14, -143,  44, "Vehicle battery icon"),
            Round("petIcon",   "TL",    66, -143,  44, "Pet satiety icon"),
            Rect("ping",       "TL",   472,  -4,  90,  26, "Ping readout"),
            Rect("fps",        "TL",   567,  -4,  90,  26, "FPS readout"),
            Rect("clock",      "TR",  -218,  -4, 520,  26, "Date / time / map name"),
            Rect("coord",      "TR",   -14,  -4, 150,  26, "Coordinates"),

            // -- system column (top right) -------------------------------
            Rect  ("minimap",  "TR",   -14, -30, 190, 190, "Minimap"),
            Rect("menu",       "TR",   -14, -222,  58,  58, "MENU"),
            Rect("quest",      "TR",   -76, -222,  58,  58, "Quest"),
            Rect("bag",        "TR",  -138, -222,  58,  58, "Bag"),
            Rect("topup",      "TR",  -316,  -30,  58,  58, "Top-up points"),
            Rect("mall",       "TR",  -316,  -92,  58,  58, "Item mall"),
            Rect("eventBtn",   "TR",  -316, -154,  58,  58, "Event menu"),
            Round("quick",     "TR",  -286, -251,  52, "Quick-slot / launcher"),
            Round("pk",        "TR",  -350, -305,  58, "PK toggle (วงกลม เล็กกว่าปุ่มสกิล 80)"),
            Rect ("bonus",     "TR",   -14, -288, 240,  26, "Bonus time gauge"),

            Rect("notice",     "TC",     0,-158, 760,  40, "Refusal / notice line"),
            Rect("target",     "TC",     0, -56, 520,  54, "Target name + health"),

            // -- LEFT column below the vitals frame ----------------------
            Overlay("questTracker", "TL",  14, -232, 300, 130, "Quest tracker list"),
            Overlay("buffBar", "TL",        12, -195, 216, 108, "Buff icons (3 rows)"),
            Overlay("partyBar",    "TL",  12, -320, 200, 280, "Party member frames"),
            Overlay("pveBanner",  "TC",   0, -6, 760, 64, "PVE dungeon strip"),
            Overlay("ctfBanner",  "TC",   0,  -64, 560, 64, "CTF scoreboard strip"),
            Overlay("duelBanner", "TC",   0,  -70, 460, 40, "Duel score banner"),
            Overlay("bossMeter",  "TR", -14, -338, 344, 174, "Boss damage meter (อันดับ 1-5 + DPS)"),
            Overlay("hireSummon", "TL", 236, -188, 170, 40, "Hired animal status (นักฝึกสัตว์)"),
            Overlay("landEffect", "TC",   0, -114, 300, 22, "Area effect / safe zone chip"),

            // -- action buttons (round, bottom-right) --------------------
            Round("item0",    "BR", -274,  428,  72, "Consumable HP"),
            Round("item1",    "BR", -163,  428,  72, "Consumable MP"),
            Round("item2",    "BR",  -72,  428,  72, "Consumable SP"),
            Round("card0",    "BR", -274,  498,  58, "Card slot 1 (บัตร)"),
            Round("card1",    "BR", -163,  498,  58, "Card slot 2 (บัตร)"),
            Round("card2",    "BR",  -72,  498,  58, "Card slot 3 (บัตร)"),
            Round("skill0",   "BR", -330,   60,  80, "Skill slot 1"),
            Round("skill1",   "BR", -345,  150,  80, "Skill slot 2"),
            Round("skill2",   "BR", -330,  240,  80, "Skill slot 3"),
            Round("skill3",   "BR", -266,  322,  80, "Skill slot 4"),
            Round("skill4",   "BR", -180,  340,  80, "Skill slot 5"),
            Round("skill5",   "BR",  -85,  310,  80, "Skill slot 6"),
            Round("skill6",   "BR",  -42,  225,  80, "Skill slot 7"),
            Round("skill7",   "BR",  -52,  130,  80, "Skill slot 8"),
            Round("skill8",   "BR", -435,  175,  80, "Skill slot 9"),
            Round("skill9",   "BR", -420,  292,  80, "Skill slot 10"),
            Round("attack",   "BR", -183,  173, 110, "Attack"),
            // -- skill pages (under the grid) ----------------------------
            Round("page1",   "BR", -1130,   50,  94, "Skill page 1"),
            Round("page2",   "BR", -1030,   50,  94, "Skill page 2"),
            Round("page3",   "BR",  -930,   50,  94, "Skill page 3"),
            Round("page4",   "BR",  -830,   50,  94, "Skill page 4"),
            Round("armSwap",  "BR",  -60,  40,  56, "Extreme weapon set A/B swap"),
            Round("macro",    "BR", -430,   29,  52, "M - macro"),
            Round("auto",     "BR", -430,   87,  52, "A - auto"),
            Rect("chatBtn",   "BR", -486,   12, 116,  44, "Show Chat"),
            Rect("quickChat", "BR", -486,   62, 116,  44, "Quick chat (preset lines)"),
            Round ("targetBtn", "BR", -148,   29,  46, "Target picker"),

            // -- bottom-left cluster -------------------------------------
            Rect  ("itemfeed", "BL",   280, 132, 360, 210, "Item gain feed"),
            Rect  ("ammo",     "BL",   330, 97,  240,  30, "Ammo readout"),
            Round ("walk",     "BL",   280,  35, 56, "Walk"),
            Round("run",    "BL", 348, 35, 56, "Run"),
            Round("ride",   "BL", 416, 35, 56, "Ride on/off"),
            Round("pickup", "BL", 484, 35, 56, "Pick up nearest drop"),
            Round("dockQuest",  "BL",   75, 35, 68, "Quest panel toggle"),
            Round("dockParty",  "BL", 158, 35, 68, "Party panel toggle"),
            Round("stick", "BL", 215, 213, 200, "Thumbstick (w = diameter)"),
            // -- chat panel: x = left padding, w = right padding, h = step 1 height
            Rect("chat", "BL",   392, 6, 610, 220, "Chat panel (x=left margin, w=right margin, h=step 1 height)"),
        };
    }
}
