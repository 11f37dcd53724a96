/*
 * Shows a read-only sheet of another character, built once as a single window and refilled on
 * every open from an Info snapshot the caller supplies. ShowInfo finds a root canvas, creates the
 * shared instance on first use, then calls Fill and Show. BuildContent lays out the header texts,
 * the stat card, the 4x4 equipment grid and the scrolling skill list, keeping the Text and Image
 * references that Fill later writes into. Fill formats numbers, resolves worn items and skills
 * through RanItemTable and RanSkillTable, and reuses skill rows left from earlier opens, hiding
 * any surplus.
 */
using System.Collections.Generic;
using RanUnityClient.UI;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // "refer character": the view a player opens on another character to read their
    // stats, worn gear and learned skills.
    //
    // Stats show the base values the caller hands in; nothing is derived or combined here.

    // Size: the window is 960x450 in design coordinates.
    //
    // Layout: header strip, then three columns:
    //   left   stats, HP/MP/SP, combat        (12..312)
    //   centre worn equipment, 16 slots in a 4x4  (328..688)
    //   right  learned skills, scrollable     (704..948)
    public sealed class RanReferCharWindow : RanAtlasWindow
    {
        // One window, re-filled per open.
        private static RanReferCharWindow instance;

        protected override string Title { get { return Tr.T("ข้อมูลผู้เล่น"); } }

        /// <summary>
        /// The client area equals the Design constants, so every rect built below is in that
        /// 960x450 space before scaling.
        /// </summary>
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.92f; } }
        protected override bool IsDraggable { get { return true; } }

        /// <summary>
        /// Value texts in label order: index i pairs with StatLabels, PoolLabels or CombatLabels
        /// entry i and with the arrays Fill builds from Info, so the sizes must stay in step with
        /// those arrays and with the loop bounds 6, 3 and 4.
        /// </summary>
        private readonly Text[] baseVal = new Text[6];
        private readonly Text[] poolVal = new Text[3];
        private readonly Text[] combatVal = new Text[4];
        /// <summary>
        /// These three arrays run parallel to GearSlots, so index s is a display position, not an
        /// item slot number.
        /// </summary>
        private readonly Image[] gearIcon = new Image[GearSlots.Length];
        private readonly Text[] gearGrade = new Text[GearSlots.Length];
        private readonly Text[] gearName = new Text[GearSlots.Length];
        private Text nameText;
        private Text subText;
        private RectTransform skillContent;
        /// <summary>
        /// Only grows: rows made by earlier Fill calls are kept and reused, and surplus rows are
        /// deactivated rather than destroyed.
        /// </summary>
        private readonly List<Text> skillRows = new List<Text>();

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color CardBack = Ep1Theme.Panel;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color StatVal = new Color(0.70f, 0.90f, 1.00f);

        /// <summary>
        /// Indexed by Info.School; any value outside 0..2 shows no school at all.
        /// </summary>
        private static readonly string[] SchoolNames = { "สว", "ฮ", "ฟ" };

        // Worn slot index and its label, in display order.
        private static readonly (int ItemSlot, string Label)[] GearSlots =
        {
            (0, "หมวก"), (1, "เสื้อ"), (2, "กางเกง"), (14, "เข็มขัด"),
            (3, "ถุงมือ"), (4, "รองเท้า"), (5, "อาวุธ"), (6, "มือซ้าย"),
            (7, "สร้อยคอ"), (8, "กำไล"), (9, "แหวนขวา"), (10, "แหวนซ้าย"),
            (15, "ต่างหู"), (16, "ต่างหู"), (17, "เครื่องประดับ"), (18, "เครื่องประดับ"),
        };
        /// <summary>
        /// Order must match the id array in Fill: label i pairs with Pow, Str, Spi, Dex, Int, Sta
        /// in that order.
        /// </summary>
        private static readonly string[] StatLabels = { "พลัง", "แข็งแกร่ง", "จิตวิญญาณ", "ว่องไว", "สติปัญญา", "อดทน" };
        private static readonly string[] PoolLabels = { "HP", "MP", "SP" };
        /// <summary>
        /// Order must match the cb array in Fill: Defense, PowMelee, PowRange, PowMagic.
        /// </summary>
        private static readonly string[] CombatLabels = { "ป้องกัน", "โจมตีประชิด", "โจมตีระยะไกล", "โจมตีเวทมนตร์" };

        // Chrome geometry, in the 960x450 design space.
        private static class Design
        {
            public const float Width = 960f;
            public const float Height = 450f;
            public const float Pad = 12f;
            public const float HeadH = 40f;
            /// <summary>
            /// The left column runs from 12 to 312, and the centre starts 16 units later at 328.
            /// </summary>
            public const float StatX = 12f, StatW = 300f;
            public const float RowH = 27f;
            public const float GearX = 328f, GearW = 360f;
            /// <summary>
            /// Pitch is icon plus gap: 88 - 56 leaves 32 across, and 90 - 56 leaves 34 below each
            /// icon for its slot name.
            /// </summary>
            public const float GearIcon = 56f, GearPitchX = 88f, GearPitchY = 90f;
            /// <summary>
            /// 704 + 244 = 948, which leaves the 12-unit Pad at the right edge.
            /// </summary>
            public const float SkillX = 704f, SkillW = 244f;
        }

        // Opened with data already in hand.
        public static void ShowInfo(Info info)
        {
            Transform canvas = FindCanvas();
            // With no root canvas in the scene, the call returns and nothing opens.
            if (canvas == null) return;
            // Create runs only once; every later call reuses this instance and the children it
            // built.
            if (instance == null) instance = Create<RanReferCharWindow>(canvas);
            // Create can still yield null, and then nothing is filled or shown.
            if (instance == null) return;
            // Fill runs before Show, so the window appears already holding this character's data.
            instance.Fill(info);
            instance.Show();
        }

        // Reuse the open window's canvas, else the top-most root canvas.
        private static Transform FindCanvas()
        {
            // Once the window exists it stays under the parent it was first given.
            if (instance != null) return instance.transform.parent;
            // Nested canvases come back too and are skipped below; of the root canvases, the
            // highest sortingOrder wins, and on a tie the first one found is kept because the
            // comparison is strict.
            Canvas[] all = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas found = null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || !all[i].isRootCanvas) continue;
                if (found == null || all[i].sortingOrder > found.sortingOrder) found = all[i];
            }
            return found != null ? found.transform : null;
        }

        // Design font times the window scale; the floor keeps the small rows legible.
        private int F(float px)
        {
            // Example: with Scale 0.5, F(14) rounds to 7, and MinFont replaces it whenever MinFont
            // is larger.
            return Mathf.Max(MinFont, Mathf.RoundToInt(px * Scale));
        }

        protected override void BuildContent()
        {
            // A full-size backing with raycastTarget off, so it draws behind everything without
            // catching pointer events.
            Image back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height)).gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            // The name spans 12 to 432 (StatW + 120), and the sub line beside it spans 442 to 948.
            nameText = TextAt(Body, "Name", new Vector4(Design.Pad, 6f, Design.StatW + 120f, 30f), string.Empty, TextAnchor.MiddleLeft, Gold);
            nameText.fontSize = F(20f);
            nameText.fontStyle = FontStyle.Bold;
            subText = TextAt(Body, "Sub", new Vector4(442f, 6f, 506f, 30f), string.Empty, TextAnchor.MiddleLeft, TextDim);
            subText.fontSize = F(15f);

            // --- Left: base stats, pools, combat.
            RectTransform stats = Place(Body, "Stats", new Vector4(Design.StatX, Design.HeadH + 4f, Design.StatW, Design.Height - Design.HeadH - 16f));
            Image statsBack = stats.gameObject.AddComponent<Image>();
            statsBack.color = CardBack;
            statsBack.raycastTarget = false;
            float y = 8f;
            float cellW = 140f;
            float valueW = 56f;
            // A 140-wide cell holds a 78 label and a 56 value, leaving 6 units before the next
            // cell.
            float labelW = cellW - 62f;
            for (int i = 0; i < 6; i++)
            {
                // Two stats per row: i = 0..5 lands at x 10, 150, 10, 150, 10, 150, and y advances
                // after each odd i, giving three rows at y 8, 35 and 62.
                float x = 10f + (i % 2) * cellW;
                TextAt(stats, "BL" + i, new Vector4(x, y, labelW, Design.RowH), Tr.T(StatLabels[i]), TextAnchor.MiddleLeft, TextDim).fontSize = F(14f);
                baseVal[i] = TextAt(stats, "BV" + i, new Vector4(x + labelW, y, valueW, Design.RowH),
                    "0", TextAnchor.MiddleRight, StatVal);
                baseVal[i].fontSize = F(15f);
                baseVal[i].fontStyle = FontStyle.Bold;
                if (i % 2 == 1) y += Design.RowH;
            }
            // Traced: the stats leave y at 89 and the gap makes it 97; the pools take 97 to 178,
            // and the combat rows begin at 186 and end at 294, inside the 394-tall card.
            y += 8f;
            for (int i = 0; i < 3; i++)
            {
                TextAt(stats, "PL" + i, new Vector4(10f, y, 184f, Design.RowH), PoolLabels[i], TextAnchor.MiddleLeft, TextDim).fontSize = F(14f);
                // The value column runs from 194 to 290 and is right-aligned, so numbers of any
                // width end flush inside the card.
                poolVal[i] = TextAt(stats, "PV" + i, new Vector4(194f, y, 96f, Design.RowH), "0", TextAnchor.MiddleRight, StatVal);
                poolVal[i].fontSize = F(15f);
                poolVal[i].fontStyle = FontStyle.Bold;
                y += Design.RowH;
            }
            y += 8f;
            for (int i = 0; i < 4; i++)
            {
                TextAt(stats, "CL" + i, new Vector4(10f, y, 184f, Design.RowH), Tr.T(CombatLabels[i]), TextAnchor.MiddleLeft, TextDim).fontSize = F(14f);
                combatVal[i] = TextAt(stats, "CV" + i, new Vector4(194f, y, 96f, Design.RowH), "0", TextAnchor.MiddleRight, StatVal);
                combatVal[i].fontSize = F(15f);
                combatVal[i].fontStyle = FontStyle.Bold;
                y += Design.RowH;
            }

            // --- Centre: the worn outfit, 16 slots in a 4x4 grid. -------------------------
            TextAt(Body, "GearHead", new Vector4(Design.GearX, Design.HeadH + 4f, Design.GearW, 22f), Tr.T("อุปกรณ์สวมใส่"), TextAnchor.MiddleLeft, TextDim).fontSize = F(14f);
            // s % 4 gives the column and s / 4 the row: display slot 5 sits at x = 328 + 88 = 416,
            // y = 40 + 30 + 90 = 160.
            for (int s = 0; s < GearSlots.Length; s++)
            {
                float x = Design.GearX + (s % 4) * Design.GearPitchX;
                float sy = Design.HeadH + 30f + (s / 4) * Design.GearPitchY;
                RectTransform slot = Place(Body, "Gear" + s, new Vector4(x, sy, Design.GearIcon, Design.GearIcon));
                Image cell = slot.gameObject.AddComponent<Image>();
                // When the atlas has no backing sprite, the cell falls back to a half-transparent
                // black square.
                cell.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
                cell.raycastTarget = false;
                if (cell.sprite == null) cell.color = new Color(0f, 0f, 0f, 0.5f);
                gearIcon[s] = ArtChild(slot);
                // The grade number sits in an 18-unit strip along the bottom of the icon,
                // right-aligned 3 units in from the edge.
                gearGrade[s] = TextAt(slot, "G", new Vector4(0f, Design.GearIcon - 18f, Design.GearIcon - 3f, 16f), string.Empty, TextAnchor.MiddleRight, Gold);
                gearGrade[s].fontSize = F(13f);
                gearGrade[s].fontStyle = FontStyle.Bold;
                // The name is parented to Body rather than to the slot, 80 wide and centred under
                // the 56 icon, from x - 12 to x + 68.
                gearName[s] = TextAt(Body, "GN" + s, new Vector4(x - 12f, sy + Design.GearIcon + 2f, 80f, 16f), Tr.T(GearSlots[s].Label), TextAnchor.UpperCenter, TextDim);
                gearName[s].fontSize = F(12f);
                WrapInside(gearName[s], 2);
            }

            // --- Right: learned skills ---------------------------------------------------
            TextAt(Body, "SkillHead", new Vector4(Design.SkillX, Design.HeadH + 4f, Design.SkillW, 22f), Tr.T("สกิลที่เรียนแล้ว"), TextAnchor.MiddleLeft, TextDim).fontSize = F(14f);
            // The viewport starts at 70 and is 450 - 40 - 42 = 368 tall.
            RectTransform skills = Place(Body, "Skills", new Vector4(Design.SkillX, Design.HeadH + 30f, Design.SkillW, Design.Height - Design.HeadH - 42f));
            Image skillsBack = skills.gameObject.AddComponent<Image>();
            skillsBack.color = CardBack;
            // Unlike the other backings, this one takes raycasts, so drags and wheel input over
            // empty list space still reach the ScrollRect.
            skillsBack.raycastTarget = true;
            // Clips rows scrolled outside the viewport.
            skills.gameObject.AddComponent<RectMask2D>();
            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(skills, false);
            skillContent = content.GetComponent<RectTransform>();
            // Stretched across the top with a top pivot, so the content grows downward as rows are
            // added and the first row sits at the top edge.
            skillContent.anchorMin = new Vector2(0f, 1f);
            skillContent.anchorMax = new Vector2(1f, 1f);
            skillContent.pivot = new Vector2(0.5f, 1f);
            skillContent.offsetMin = Vector2.zero;
            skillContent.offsetMax = Vector2.zero;
            // The layout group sets each row's width and takes its height from the row's
            // LayoutElement; the size fitter then sizes the content to the rows, which gives the
            // ScrollRect its scroll range.
            VerticalLayoutGroup laid = content.AddComponent<VerticalLayoutGroup>();
            laid.spacing = 2f * Scale;
            laid.padding = new RectOffset(8, 8, 6, 6);
            laid.childControlWidth = true;
            laid.childForceExpandWidth = true;
            laid.childControlHeight = true;
            laid.childForceExpandHeight = false;
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect scroll = skills.gameObject.AddComponent<ScrollRect>();
            skills.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = skillContent;
            scroll.viewport = skills;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the list from being dragged past its first or last row.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
        }

        // The item art sits INSIDE the backing cell with a gap, not covering it — the cell is
        // part of the chrome, the art is the thing that changes.
        private Image ArtChild(RectTransform icon)
        {
            GameObject holder = new GameObject("Art", typeof(RectTransform), typeof(Image));
            holder.transform.SetParent(icon, false);
            RectTransform rect = holder.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // A scaled 3-unit inset on every side: at Scale 1, a 56 cell shows its art in 50x50.
            rect.offsetMin = new Vector2(3f * Scale, 3f * Scale);
            rect.offsetMax = new Vector2(-3f * Scale, -3f * Scale);
            Image art = holder.GetComponent<Image>();
            art.preserveAspect = true;
            art.raycastTarget = false;
            // The art starts hidden; Fill turns it on only for an item that has an icon.
            art.enabled = false;
            return art;
        }

        private Text NewSkillRow()
        {
            GameObject holder = new GameObject("S", typeof(RectTransform));
            holder.transform.SetParent(skillContent, false);
            // Each row is 22 tall, plus the 2 of spacing between rows, both times Scale.
            holder.AddComponent<LayoutElement>().preferredHeight = 22f * Scale;
            Text row = holder.AddComponent<Text>();
            // Borrows the header font, so nameText must already exist; Fill is the only caller.
            row.font = nameText.font;
            row.alignment = TextAnchor.MiddleLeft;
            row.fontSize = F(13f);
            row.raycastTarget = false;
            // Registered here so later Fill calls reuse the row instead of making a new one.
            skillRows.Add(row);
            return row;
        }

        private void Fill(Info info)
        {
            nameText.text = RanCharName.Display(info.Name);
            string className = RanCharClassWord.Full(info.ClassIndex);
            // A school index outside SchoolNames gives an empty string, which drops the school
            // part below.
            string school = info.School >= 0 && info.School < SchoolNames.Length ? Tr.T(SchoolNames[info.School]) : string.Empty;
            // Each optional part carries its own separator: an empty class name or school leaves
            // out its " · " as well, so the line may be the level alone.
            subText.text = Tr.F("เลเวล {0}", info.Level) + (className.Length > 0 ? " · " + className : string.Empty)
                         + (school.Length > 0 ? Tr.F(" · สถาบัน {0}", school) : string.Empty);

            // N0 adds culture group separators with no decimals, so 12345 shows as 12,345 under an
            // English culture.
            int[] id = { info.Pow, info.Str, info.Spi, info.Dex, info.Int, info.Sta };
            for (int i = 0; i < 6; i++) baseVal[i].text = id[i].ToString("N0");
            int[] po = { info.MaxHp, info.MaxMp, info.MaxSp };
            for (int i = 0; i < 3; i++) poolVal[i].text = po[i].ToString("N0");
            int[] cb = { info.Defense, info.PowMelee, info.PowRange, info.PowMagic };
            for (int i = 0; i < 4; i++) combatVal[i].text = cb[i].ToString("N0");

            // Prefer the complete tagged outfit; otherwise map the four-entry Worn array onto its slots.
            Dictionary<int, WornSlotRef> worn = new Dictionary<int, WornSlotRef>();
            // A non-null WornAll wins even when it is empty, and then every slot shows as bare.
            if (info.WornAll != null)
                foreach (WornSlotRef slot in info.WornAll) worn[slot.Slot] = slot;
            else
            {
                // Worn[0..3] map to item slots 1, 2, 4 and 5, which are display positions 1, 2, 5
                // and 6 in GearSlots.
                int[] bridged = { 1, 2, 4, 5 };
                for (int i = 0; i < 4; i++)
                {
                    WornRef item = info.Worn[i];
                    // An entry whose Mid and Sid are both 0 counts as empty and is left out.
                    if (item.Mid != 0 || item.Sid != 0) worn[bridged[i]] = new WornSlotRef { Slot = bridged[i], Mid = item.Mid, Sid = item.Sid, Grade = item.Grade };
                }
            }
            for (int i = 0; i < GearSlots.Length; i++)
            {
                // Slots that match no ItemSlot in GearSlots are never looked up, so they never
                // show.
                bool equipped = worn.TryGetValue(GearSlots[i].ItemSlot, out WornSlotRef data);
                // A table miss leaves item null: the slot still counts as worn (bright text, grade
                // shown) but keeps its label and shows no icon.
                RanItemTable.Item item = equipped ? RanItemTable.Get(data.Mid, data.Sid) : null;
                gearIcon[i].sprite = item != null ? item.Icon : null;
                gearIcon[i].enabled = item != null && item.Icon != null;
                // Grade 0 shows nothing, and grade 7 shows +7.
                gearGrade[i].text = equipped && data.Grade > 0 ? "+" + data.Grade : string.Empty;
                gearName[i].text = equipped && item != null ? item.Name : Tr.T(GearSlots[i].Label);
                gearName[i].color = equipped ? TextOn : TextDim;
            }

            // Counts rows actually filled; a skill missing from the table is skipped without using
            // a row.
            int used = 0;
            if (info.Skills != null)
                foreach (SkillRef s in info.Skills)
                {
                    RanSkillTable.Skill skill = RanSkillTable.Get(s.Mid, s.Sid);
                    if (skill == null) continue;
                    // Rows from earlier opens are reused first, and a new one is made only past
                    // the longest list shown so far.
                    Text row = used < skillRows.Count ? skillRows[used] : NewSkillRow();
                    row.gameObject.SetActive(true);
                    // Shown as the skill name, two spaces, then Lv. and the rank number.
                    row.text = skill.Name + "  Lv." + s.Rank;
                    row.color = TextOn;
                    used++;
                }
            // Hides rows left over from a longer earlier list.
            for (int i = used; i < skillRows.Count; i++) skillRows[i].gameObject.SetActive(false);
        }

        // ---------------- Data carriers ---------

        // Everything this window draws.
        public sealed class Info
        {
            public int ChaNum;
            public string Name = string.Empty;
            public int Level;
            public int ClassIndex;
            /// <summary>
            /// Index into SchoolNames; an out-of-range value just leaves out the school.
            /// </summary>
            public int School;
            public int Sex;
            public int Pow;
            public int Str;
            public int Spi;
            public int Dex;
            public int Int;
            public int Sta;
            public int MaxHp;
            public int MaxMp;
            public int MaxSp;
            public int Defense;
            public int PowMelee;
            public int PowRange;
            public int PowMagic;
            /// <summary>
            /// Fixed at four entries and read only when WornAll is null, in item-slot order 1, 2,
            /// 4, 5. The array reference cannot change, but its elements can be written.
            /// </summary>
            public readonly WornRef[] Worn = new WornRef[4];
            /// <summary>
            /// Null is treated as an empty skill list.
            /// </summary>
            public List<SkillRef> Skills;
            /// <summary>
            /// Each Slot is an item slot number, compared against GearSlots.ItemSlot.
            /// </summary>
            public List<WornSlotRef> WornAll;
        }
        /// <summary>
        /// Rank is printed after Lv. on the skill row.
        /// </summary>
        public struct SkillRef { public int Mid; public int Sid; public byte Rank; }

        // One worn item: mid/sid 0 means the slot is empty. Grade is the enchant level.
        public struct WornRef { public int Mid; public int Sid; public byte Grade; }
        /// <summary>
        /// Slot is the item slot key; a Grade above 0 is shown as a plus-prefixed number on the
        /// icon.
        /// </summary>
        public struct WornSlotRef { public int Slot; public int Mid; public int Sid; public byte Grade; }
    }
}
