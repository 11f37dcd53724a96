/*
 * Builds and runs a three-column character status window. The left column stages attribute-point
 * spends, the middle column shows derived combat values and resistances, and the right column
 * shows option values. All layout is written in design units from the nested Design class and
 * scaled through the base window's Scale. The public setters only overwrite Text fields created
 * during BuildContent, and their null checks make them no-ops for rows that were never built.
 * Staged spends live in pending against freePoints; each change repaints and raises
 * PendingChanged, and Apply raises StatApplyPressed with a copy, after a confirmation when a host
 * is present. Update drives one shared tooltip bubble and a hold-to-repeat timer, both on unscaled
 * time.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// BuildContent, Title, ClientSize and HeightFraction override base members. Body, Scale, Font,
    /// MinFont and Place come from the RanAtlasWindow base.
    /// </summary>
    public sealed class RanStatusWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color BoxBack = Ep1Theme.Deep;
        private static readonly Color BoxEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        /// <summary>
        /// Used for the reset and apply buttons and also for downward deltas in the middle table.
        /// </summary>
        private static readonly Color ActionRed = new Color(0.62f, 0.13f, 0.13f, 1f);
        /// <summary>
        /// Green used for a pending stat total, the item bonus column of options and upward deltas.
        /// </summary>
        private static readonly Color Rising = new Color(0.30f, 0.85f, 0.32f);

        /// <summary>
        /// Index order matches pending, committed, itemShare and the parameter order of
        /// SetAttributes. The short names are also the last-resort labels in StatLabel.
        /// </summary>
        private static readonly string[] StatNames =
            { "Pow", "Dex", "Spi", "Int", "Str", "Stm" };  // server CHARACTER_ATTRIBUTE index
        // Word index of each stat in MODERN_CHARACTER_WINDOW_STAT_TEXT; -1 = no entry.
        private static readonly int[] StatWordIndex = { 1, 2, 3, -1, 4, 5 };
        private static readonly string[] StatKeys = { "POW", "DEX", "SPI", "INT", "STR", "STA" };

        /// <summary>
        /// Fallback labels for the eleven middle-table rows. Label i is read from
        /// MODERN_CHARACTER_WINDOW_STAT_TEXT entry 6 + i, so the table uses entries 6 to 16 and the
        /// resistances continue at 17. SetCombatStats fills rows 0 to 7 and SetVitals fills rows 8
        /// to 10.
        /// </summary>
        private static readonly string[] DerivedRows =
        {
            "ความแรงต่ำสุด",
            "ความแรงสูงสุด",
            "ป้องกัน",
            "ถนัด",
            "เล็ง",
            "พลังงาน",
            "แม่นยำ",
            "หลบหลีก",
            "HP",
            "MP",
            "SP"
        };

        /// <summary>
        /// Parallel to DerivedRows by index. BuildDerivedTable reads both with the same i, so the
        /// two arrays must keep the same length.
        /// </summary>
        private static readonly string[] DerivedTipKeys =
        {
            "MODERN_CHARACTER_WINDOW_ATTACK_MIN_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ATTACK_MAX_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_DEFENSE_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_FIGHT_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_SHOOT_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_STAMINA_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_HIT_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_AVOID_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_HP_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_MP_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_SP_TOOLTIP"
        };

        /// <summary>
        /// The null at the Int slot makes TipZone return early, although that row is never built
        /// anyway.
        /// </summary>
        private static readonly string[] StatTipKeys =
        {
            "MODERN_CHARACTER_WINDOW_POW_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_DEX_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_SPI_TOOLTIP",
            null,
            "MODERN_CHARACTER_WINDOW_STR_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_STA_TOOLTIP"
        };
        /// <summary>
        /// Parallel to ResistRows. The null sixth key matches the empty sixth label, so that slot
        /// gets no tooltip zone.
        /// </summary>
        private static readonly string[] ResistTipKeys =
        {
            "MODERN_CHARACTER_WINDOW_FIRE_RESIST_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_COLD_RESIST_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ELECTRIC_RESIST_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_POISON_RESIST_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_SPIRIT_RESIST_TOOLTIP",
            null
        };

        /// <summary>
        /// Six slots fill a two-by-three grid. The empty sixth entry is skipped when building, so
        /// resistValue[5] stays null and SetResist(5, ...) does nothing.
        /// </summary>
        private static readonly string[] ResistRows =
            { "ไฟ", "น้ำแข็ง", "ไฟฟ้า", "พิษ", "เทพย์", "" };

        /// <summary>
        /// Each tuple names a word-table key, an entry index within it and a fallback. For example,
        /// the third row reads entry 1 of MODERN_CHARACTER_WINDOW_STAT2_TEXT. A null Label makes
        /// Word use the fallback directly.
        /// </summary>
        private static readonly (string Label, int Index, string Fallback)[] OptionRows =
        {
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 0, "โอกาสคริติคอล"),
            ("MODERN_CHARACTER_WINDOW_STAT3_TEXT", 0, "คริติคอลดาเมจ"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 1, "โอกาสคลัชชิ่งโบลว์"),
            (null, 0, "คลัชชิ่งโบลว์ดาเมจ"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 2, "ความเร็วในการเคลื่อนที่"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 3, "ความเร็วในการโจมตี"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 4, "EXP"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 5, "ฟื้นฟู HP"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 6, "ฟื้นฟู MP"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 7, "ฟื้นฟู SP"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 8, "ฟื้นฟู CP"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 9, "น้ำยา HP"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 10, "น้ำยา MP"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 11, "น้ำยา SP"),
            ("MODERN_CHARACTER_WINDOW_STAT2_TEXT", 12, "ยา CP เพิ่มขึ้น")
        };

        // Option row -> server option row. -1 = no server row (shows '-').
        private static readonly int[] OptionServerRow =
        {
            0,          // critical rate
            -1,         // critical damage
            1,          // crushing blow rate
            -1,         // crushing blow damage
            2,          // move speed
            3,          // attack speed
            4,          // exp multiplier
            5,          // hp recovery
            6,          // mp recovery
            7,          // sp recovery
            8,          // cp recovery
            9,          // potion hp
            10,         // potion mp
            11,         // potion sp
            -1          // cp potion
        };

        /// <summary>
        /// Parallel to OptionRows, fifteen entries, one tooltip key per option row.
        /// </summary>
        private static readonly string[] OptionTipKeys =
        {
            "MODERN_CHARACTER_WINDOW_ADDITION_CRITICAL_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_CRITICAL_DAMAGE_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_CRUSHING_BLOW_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_CRUSHING_DAMAGE_BLOW_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_MOVE_SPEED_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_ATK_SPEED_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_EXP_MULTIPLE_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_INC_PER_HP_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_INC_PER_MP_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_INC_PER_SP_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_INC_PER_CP_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_INC_INT_HP_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_INC_INT_MP_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_INC_INT_SP_TOOLTIP",
            "MODERN_CHARACTER_WINDOW_ADDITION_INC_INT_CP_TOOLTIP"
        };

        // The potion rows are plain numbers; all others are percentages.
        private static readonly bool[] OptionIsPercent =
            { true, true, true, true, true, true, true, true, true, true, true, false, false, false, false };

        /// <summary>
        /// Text colour for the tooltip bubble.
        /// </summary>
        private static readonly Color TipBlue = new Color(0.5294118f, 0.8078432f, 0.9803922f);

        // Status-window floor plan in design units.
        private static class Design
        {
            /// <summary>
            /// Whole client area. ShowTip keeps the bubble 4 units inside these edges.
            /// </summary>
            public const float Width = 700f;
            public const float Height = 336f;

            /// <summary>
            /// Three columns with 6-unit gaps: 0 to 230, 236 to 466 and 472 to 700, which adds up
            /// exactly to Width.
            /// </summary>
            public const float LeftX = 0f, LeftW = 230f;
            public const float MidX = 236f, MidW = 230f;
            public const float RightX = 472f, RightW = 228f;

            // Title header
            public const float TitleY = 4f, TitleH = 18f;

            // Point row.
            public const float PointRowY = 26f, PointRowH = 28f;

            // Attribute rows, 32 tall on a 35 pitch.
            public const float StatY = 60f, StatRowH = 32f, StatRowGap = 3f;
            /// <summary>
            /// Inside the left column, the name, base and total cells run back to back from 12 to
            /// 144, just within the 8-to-146 row box.
            /// </summary>
            public const float StatNameX = 12f, StatNameW = 58f;
            public const float StatBaseX = 70f, StatBaseW = 42f;
            public const float StatTotalX = 112f, StatTotalW = 32f;
            /// <summary>
            /// The plus button spans 152 to 186 and the minus button 190 to 224, inside the
            /// 230-wide left column.
            /// </summary>
            public const float StatPlusX = 152f, StatMinusX = 190f, StatButtonW = 34f;

            // RESET and OK, side by side across the block footer.
            public const float ActionY = 249f, ActionH = 36f;

            // Middle column table.
            public const float TableY = 26f, TableRowH = 21f;
            /// <summary>
            /// The label, value, arrow and item cells run left to right and end at 224, inside the
            /// 230-wide middle column.
            /// </summary>
            public const float TableLabelX = 8f, TableLabelW = 110f;
            public const float TableValueX = 118f, TableValueW = 50f;
            public const float TableDashX = 170f, TableDashW = 16f;
            public const float TableItemX = 188f, TableItemW = 36f;

            // Resistance boxes.
            public const float ResistY = 266f, ResistRowH = 19f;

            // Option column.
            public const float OptY = 26f, OptRowH = 20f;
            /// <summary>
            /// The option label, own value and item bonus cells, with the bonus column ending at
            /// 222 inside the 228-wide right column.
            /// </summary>
            public const float OptLabelX = 8f, OptLabelW = 122f;
            public const float OptAX = 128f, OptAW = 44f;
            public const float OptBX = 180f, OptBW = 42f;
        }

        /// <summary>
        /// The Int row is skipped in BuildStatBlock, so statBase[3] and statTotal[3] stay null and
        /// Repaint passes over them. Int still takes part in pending, committed and SetAttributes.
        /// </summary>
        private const int IntStatIndex = 3;

        /// <summary>
        /// Handlers receive the live pending array itself, so they see any later edits unless they
        /// copy it.
        /// </summary>
        public event Action<int[]> PendingChanged;
        /// <summary>
        /// Handlers receive a clone of pending taken when Apply ran.
        /// </summary>
        public event Action<int[]> StatApplyPressed;
        /// <summary>
        /// Staged points per stat. Raise adds only while Remaining() is above zero, and Lower stops
        /// at zero.
        /// </summary>
        private readonly int[] pending = new int[6];
        /// <summary>
        /// Last attribute values passed to SetAttributes.
        /// </summary>
        private readonly int[] committed = new int[6];
        /// <summary>
        /// Item-granted points per stat, shown in Repaint after the base value.
        /// </summary>
        private readonly int[] itemShare = new int[6];
        /// <summary>
        /// Unspent points from the last SetAttributes call. Remaining() subtracts the pending sum
        /// from it.
        /// </summary>
        private int freePoints;

        /// <summary>
        /// Shows Remaining(), refreshed by Repaint.
        /// </summary>
        private Text pointText;
        private Text nameText;
        private readonly Text[] statBase = new Text[6];
        private readonly Text[] statTotal = new Text[6];
        /// <summary>
        /// The three derived arrays are sized from DerivedRows, so adding a row grows all of them
        /// together.
        /// </summary>
        private readonly Text[] derivedValue = new Text[DerivedRows.Length];
        private readonly Text[] derivedArrow = new Text[DerivedRows.Length];
        private readonly Text[] derivedItem = new Text[DerivedRows.Length];    // item-gear add
        private readonly Text[] resistValue = new Text[ResistRows.Length];
        /// <summary>
        /// Own option value. optionB beside it holds the item bonus.
        /// </summary>
        private readonly Text[] optionA = new Text[OptionRows.Length];
        private readonly Text[] optionB = new Text[OptionRows.Length];

        // One shared tooltip bubble, repositioned under the pressed or hovered zone.
        private RectTransform tipRoot;
        private Text tipLabel;
        /// <summary>
        /// Key of the bubble now showing, or null when hidden. A press on the same zone compares
        /// against it to toggle the bubble off.
        /// </summary>
        private string tipKey;
        private bool tipHover;          // hovering a tip zone (cleared on exit)
        private float tipUntil;         // auto-hide deadline (Time.unscaledTime)

        /// <summary>
        /// Action repeated while a button is held. A null value means no repeat is running. A new
        /// press replaces the previous one.
        /// </summary>
        private System.Action holdAction;
        private float holdNextAt;
        /// <summary>
        /// Start of the current hold, used by Update to switch to the faster repeat rate.
        /// </summary>
        private float holdStartedAt;

        public RanStatusWindow()
        {
        }

        protected override string Title
        {
            get { return RanGameWord.Get("CHARACTER_NAME_STATIC", 0); }
        }

        protected override Vector2 ClientSize
        {
            get { return new Vector2(Design.Width, Design.Height); }
        }

        protected override float HeightFraction
        {
            get { return 0.88f; }
        }

        /// <summary>
        /// Resolves a stat's display label. Stat 5 always uses fixed text: translated when the
        /// language is Thai, otherwise word entry 5 with a fallback. Indexes out of range or mapped
        /// to -1, such as Int, get the short English name, with the index clamped. Otherwise the
        /// word entry is cut at its first " (", so an entry shaped "Name (note)" shows as "Name".
        /// An entry starting with " (" keeps its full text, because paren must be above 0.
        /// </summary>
        private static string StatLabel(int i)
        {
            if (i == 5)
            {
                return RanLanguage.IsThai ? Tr.T("ความอึด") : Word("MODERN_CHARACTER_WINDOW_STAT_TEXT", 5, "ความอึด");
            }
            if (i < 0 || i >= StatWordIndex.Length || StatWordIndex[i] < 0)
            {
                return StatNames[Mathf.Clamp(i, 0, StatNames.Length - 1)];
            }
            string entry = RanGameWord.GetOrNull("MODERN_CHARACTER_WINDOW_STAT_TEXT", StatWordIndex[i]);
            if (string.IsNullOrEmpty(entry))
            {
                return StatNames[i];
            }
            int paren = entry.IndexOf(" (", StringComparison.Ordinal);
            return paren > 0 ? entry.Substring(0, paren) : entry;
        }

        /// <summary>
        /// A null key goes straight to the translated fallback, and so does a missing or empty
        /// entry. A found entry is returned as is, without passing through Tr.T.
        /// </summary>
        private static string Word(string key, int index, string fallback)
        {
            if (key == null)
            {
                return Tr.T(fallback);
            }
            string entry = RanGameWord.GetOrNull(key, index);
            return string.IsNullOrEmpty(entry) ? Tr.T(fallback) : entry;
        }

        /// <summary>
        /// The three full-height panels sit side by side. The resistance block shares the middle
        /// panel below the derived table.
        /// </summary>
        protected override void BuildContent()
        {
            RectTransform left = Panel(Body, "Left", Design.LeftX, 0f, Design.LeftW, Design.Height);
            RectTransform mid = Panel(Body, "Mid", Design.MidX, 0f, Design.MidW, Design.Height);
            RectTransform right = Panel(Body, "Right", Design.RightX, 0f, Design.RightW, Design.Height);

            BuildStatBlock(left);
            BuildDerivedTable(mid);
            BuildResistBlock(mid);
            BuildOptionPanel(right);
        }

        // Left column: point row, attribute rows and the reset/apply buttons.
        private void BuildStatBlock(RectTransform parent)
        {
            Image dot = Place(parent, "StatDot", new Vector4(8, 8f, 10, 10)).gameObject.AddComponent<Image>();
            dot.color = TextOn;
            dot.raycastTarget = false;
            // The column heading is kept in nameText.
            nameText = Line(parent, "StatTitle", 24, 4f, 198, 18, Tr.T("ความสามารถ"), TextAnchor.MiddleLeft, TextOn, 12);
            nameText.fontStyle = FontStyle.Bold;

            // Each Box is created before the Line with the same rect, so as a later sibling the
            // text draws above its plate.
            Box(parent, "PointLabelBox", 8f, 26f, 66, 28);
            Line(parent, "PointLabel", 8f, 26f, 66, 28, Tr.T("แต้ม"), TextAnchor.MiddleCenter, TextDim, 12);
            Box(parent, "PointHelpBox", 80f, 26f, 30, 28);
            Line(parent, "PointHelp", 80f, 26f, 30, 28, "?", TextAnchor.MiddleCenter, TextOn, 12);
            // Two keys joined by '|'. ShowTip splits on it and stacks both texts in one 350-wide
            // bubble.
            TipZone(parent, 80f, 26f, 30, 28, "MODERN_CHARACTER_WINDOW_POINT_QUESTION_BUTTON_SENTENCE_1|MODERN_CHARACTER_WINDOW_POINT_QUESTION_BUTTON_SENTENCE_2", 350f);
            Box(parent, "PointBox", 116f, 26f, 106, 28);
            pointText = Line(parent, "PointValue", 116, 26f, 106, 28, "0", TextAnchor.MiddleCenter, Gold, 15);
            pointText.fontStyle = FontStyle.Bold;

            // All attribute rows except Int (index 3).
            int row = 0;
            // A separate row counter keeps the five built rows contiguous despite the skipped Int
            // index. They sit at y 60, 95, 130, 165 and 200, and the last ends at 232, before the
            // buttons at 249.
            for (int i = 0; i < StatNames.Length; i++)
            {
                if (i == IntStatIndex)
                {
                    continue;
                }
                float y = Design.StatY + row * (Design.StatRowH + Design.StatRowGap);
                row++;
                string label = StatLabel(i);

                Box(parent, "StatBox" + i, 8f, y, 138, 32);
                Line(parent, "StatName" + i, Design.StatNameX, y, Design.StatNameW, Design.StatRowH, label, TextAnchor.MiddleLeft, TextDim, 11);
                TipZone(parent, Design.StatNameX, y, 8 + 58, Design.StatRowH, StatTipKeys[i], 300f);
                statBase[i] = Line(parent, "StatBase" + i, Design.StatBaseX, y, Design.StatBaseW, Design.StatRowH, "0", TextAnchor.MiddleRight, TextOn, 11);
                statTotal[i] = Line(parent, "StatTotal" + i, Design.StatTotalX, y, Design.StatTotalW, Design.StatRowH, "(0)", TextAnchor.MiddleRight, TextDim, 11);
                // The loop variable is copied so each lambda captures its own index. Capturing i
                // directly would give every button the value i has after the loop ends.
                int index = i;
                // These buttons are 34 wide and 32 tall, below the 1.3 ratio in ActionBox, so they
                // get the row plate rather than the bronze face.
                ActionBox(parent, "StatPlus" + i, Design.StatPlusX, y, Design.StatButtonW, Design.StatRowH, "+", BoxBack, TextOn, () => Raise(index));
                ActionBox(parent, "StatMinus" + i, Design.StatMinusX, y, Design.StatButtonW, Design.StatRowH, "-", BoxBack, TextOn, () => Lower(index));
            }

            // Reset spans 8 to 111 and Apply spans 119 to 222. At 103 wide against 36 tall, both
            // pass the 1.3 ratio and get the bronze face.
            float actionW = 103;
            ActionBox(parent, "StatReset", 8f, Design.ActionY, actionW, Design.ActionH, Tr.T("รีเซ็ต"), ActionRed, TextOn, ResetPending);
            ActionBox(parent, "StatApply", 16f + actionW, Design.ActionY, actionW, Design.ActionH, Tr.T("ยืนยัน"), ActionRed, TextOn, Apply);
        }

        // Middle column derived table.
        private void BuildDerivedTable(RectTransform parent)
        {
            Line(parent, "TableTitle", 8, 4f, 214, 18, Tr.T("ค่าพลัง"), TextAnchor.MiddleLeft, TextOn, 12).fontStyle = FontStyle.Bold;
            for (int i = 0; i < DerivedRows.Length; i++)
            {
                // Row i sits at 26 + 21 * i, so the eleven rows end at 257, above the resistance
                // box at 262.
                float y = Design.TableY + i * Design.TableRowH;
                Line(parent, "DerivedLabel" + i, Design.TableLabelX, y, Design.TableLabelW, Design.TableRowH, Word("MODERN_CHARACTER_WINDOW_STAT_TEXT", 6 + i, DerivedRows[i]), TextAnchor.MiddleLeft, TextDim, 11);
                TipZone(parent, Design.TableLabelX, y, Design.TableLabelW, Design.TableRowH, DerivedTipKeys[i], 300f);
                derivedValue[i] = Line(parent, "DerivedValue" + i, Design.TableValueX, y, Design.TableValueW, Design.TableRowH, "0", TextAnchor.MiddleRight, TextOn, 11);
                // The arrow and item cells stay blank until SetDerivedDelta writes a non-zero
                // delta.
                derivedArrow[i] = Line(parent, "DerivedArrow" + i, Design.TableDashX, y, Design.TableDashW, Design.TableRowH, string.Empty, TextAnchor.MiddleCenter, TextDim, 11);
                derivedItem[i] = Line(parent, "DerivedItem" + i, Design.TableItemX, y, Design.TableItemW, Design.TableRowH, string.Empty, TextAnchor.MiddleRight, TextDim, 11);
            }
        }

        // The resistance strip starts at 262; its cells sit in two columns of rows 19 tall.
        private void BuildResistBlock(RectTransform parent)
        {
            // The box spans y 262 to 327, inside the 336-tall panel.
            Box(parent, "ResistBox", 8, 262, 214, 65);
            float bw = 103f;                    // two columns
            for (int i = 0; i < ResistRows.Length; i++)
            {
                if (string.IsNullOrEmpty(ResistRows[i]))
                {
                    continue;
                }
                // Cells fill left to right, then down. For example, i = 3 gives column 1, row 1,
                // so x = 115 and y = 285.
                int col = i % 2, row = i / 2;
                float x = 12f + col * bw, y = Design.ResistY + row * Design.ResistRowH;

                // The label takes 55% of the 103-unit cell, about 56.7 units, and the value takes
                // the next 40%, about 41.2.
                Line(parent, "ResistLabel" + i, x, y, bw * 0.55f, Design.ResistRowH, Word("MODERN_CHARACTER_WINDOW_STAT_TEXT", 17 + i, ResistRows[i]), TextAnchor.MiddleLeft, TextDim, 11);
                TipZone(parent, x, y, bw * 0.55f, Design.ResistRowH, ResistTipKeys[i], 300f);
                resistValue[i] = Line(parent, "ResistValue" + i, x + bw * 0.55f, y, bw * 0.4f, Design.ResistRowH, "0", TextAnchor.MiddleRight, TextOn, 11);
            }
        }

        // Percentage rows start at "0%"; rows with no server value show "-".
        private void BuildOptionPanel(RectTransform parent)
        {
            Line(parent, "OptTitle", 8, 4f, 196, 18, Tr.T("ออพชั่นเพิ่มเติม"), TextAnchor.MiddleLeft, TextOn, 12).fontStyle = FontStyle.Bold;
            Line(parent, "OptHelp", 204, 4f, 16, 18, "?", TextAnchor.MiddleCenter, TextOn, 11);
            // The zone at 196 to 226 covers the "?" drawn at 204 to 220, with a little margin.
            TipZone(parent, 196f, 2f, 30f, 22f, "MODERN_CHARACTER_ADDITION_WINDOW_POINT_QUESTION_BUTTON_SENTENCE_1", 360f);
            for (int i = 0; i < OptionRows.Length; i++)
            {
                // Row i sits at 26 + 20 * i, so the fifteen rows end at 326.
                float y = Design.OptY + i * Design.OptRowH;
                // Rows with no server row start as "-". Others start as "0%" or "0" according to
                // OptionIsPercent.
                string initial = OptionServerRow[i] < 0 ? "-" : (OptionIsPercent[i] ? "0%" : "0");
                var row = OptionRows[i];
                Line(parent, "OptLabel" + i, Design.OptLabelX, y, Design.OptLabelW, Design.OptRowH, Word(row.Label, row.Index, row.Fallback), TextAnchor.MiddleLeft, TextDim, 11);
                TipZone(parent, Design.OptLabelX, y, Design.OptLabelW, Design.OptRowH, OptionTipKeys[i], 300f);
                optionA[i] = Line(parent, "OptA" + i, Design.OptAX, y, Design.OptAW, Design.OptRowH, initial, TextAnchor.MiddleRight, TextOn, 11);
                // The item bonus cell stays empty until SetOption gets a non-zero, non-NaN bonus.
                optionB[i] = Line(parent, "OptB" + i, Design.OptBX, y, Design.OptBW, Design.OptRowH, string.Empty, TextAnchor.MiddleRight, Rising, 11);
            }
        }

        // Transparent zone that shows a tooltip on press or hover; pressing again hides it.
        private void TipZone(RectTransform panel, float x, float y, float w, float h, string key, float width)
        {
            // A null or empty key creates no zone at all, so that label has no tooltip and no hit
            // area.
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            RectTransform chip = Place(panel, "Tip_" + key, new Vector4(x, y, w, h));
            Image back = chip.gameObject.AddComponent<Image>();
            // Fully transparent but still a raycast target, so the invisible rect catches presses
            // and hover.
            back.color = new Color(0f, 0f, 0f, 0f);
            back.raycastTarget = true;
            RanHudButton zone = chip.gameObject.AddComponent<RanHudButton>();
            zone.Id = "tip_" + key;
            zone.Init(back, null, null);
            // Converts the panel's anchored x back to design units so ShowTip receives an x
            // relative to the whole window. The y is passed unchanged because every panel is
            // placed at y 0.
            float panelBaseX = panel.anchoredPosition.x / Scale;   // panel's own anchoredPosition.x in design units
            zone.Pressed += () =>
            {
                // Pressing a zone whose bubble is already open hides it, but only when no hover is
                // active. While hovering, a press just shows the bubble again.
                if (tipKey == key && tipRoot != null && tipRoot.gameObject.activeSelf && !tipHover)
                {
                    HideTip();
                    return;
                }
                ShowTip(key, panelBaseX + x, y, h, width);
            };
            // Hover sets tipHover first, which keeps Update's auto-hide from closing the bubble
            // while the pointer stays on the zone.
            zone.HoverEntered += () => { tipHover = true; ShowTip(key, panelBaseX + x, y, h, width); };
            zone.HoverExited  += () => { tipHover = false; HideTip(); };
        }

        // One lazily built bubble, parented to the Body so it paints above the columns.
        private void BuildTip()
        {
            // The 300x40 size is only a starting value. ShowTip resizes the bubble on every show.
            tipRoot = Place(Body, "StatTip", new Vector4(0, 0, 300, 40));
            Image back = tipRoot.gameObject.AddComponent<Image>();
            back.color = new Color(0.06f, 0.065f, 0.08f, 0.97f);
            // The bubble is a raycast target so a press on it reaches the close button below and
            // hides it.
            back.raycastTarget = true;
            Outline(tipRoot, Gold);
            tipLabel = Line(tipRoot, "Text", 8, 6, 284, 28, string.Empty, TextAnchor.UpperLeft, TipBlue, 11);
            tipLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
            RanHudButton close = tipRoot.gameObject.AddComponent<RanHudButton>();
            close.Id = "stattipclose";
            close.Init(back, null, tipLabel);
            close.Pressed += HideTip;
            // Starts hidden. Only ShowTip activates it.
            tipRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Joins every line of every '|'-separated key with newlines. A key with a line count of
        /// zero or less falls back to its whole text through GetOrNull. When nothing is found, the
        /// method returns before building or moving the bubble, leaving tipKey unchanged.
        /// </summary>
        private void ShowTip(string key, float x, float y, float h, float width)
        {
            StringBuilder text = new StringBuilder();
            foreach (string each in key.Split('|'))
            {
                int lines = RanGameText.LineCount(each);
                for (int line = 0; line < lines; line++)
                {
                    if (text.Length > 0)
                    {
                        text.Append('\n');
                    }
                    text.Append(RanGameText.Get(each, line));
                }
                if (lines <= 0)
                {
                    string whole = RanGameText.GetOrNull(each);
                    if (whole != null)
                    {
                        if (text.Length > 0)
                        {
                            text.Append('\n');
                        }
                        text.Append(whole);
                    }
                }
            }
            if (text.Length == 0)
            {
                return;
            }
            if (tipRoot == null)
            {
                BuildTip();
            }
            // Natural height from the measured wrap, then kept inside the window.
            RectTransform textBox = (RectTransform)tipLabel.transform;
            // The label width is set first so preferredHeight measures the wrap at the real width.
            // The 20-unit height is temporary.
            textBox.sizeDelta = new Vector2((width - 16f) * Scale, 20f * Scale);
            tipLabel.text = text.ToString();
            // Converts the measured height back to design units and adds 12 for padding. For
            // example, a preferred height of 56 at Scale 2 gives 28 + 12 = 40. The Max keeps a
            // zero Scale from dividing by zero.
            float textH = tipLabel.preferredHeight / Mathf.Max(0.01f, Scale) + 12f;
            tipRoot.sizeDelta = new Vector2(width * Scale, textH * Scale);
            textBox.sizeDelta = new Vector2((width - 16f) * Scale, (textH - 12f) * Scale);
            // Keeps the bubble 4 units inside the window. A 300-wide bubble gets left in the range
            // 4 to 396. Any width above 692 pins it at 4.
            float left = Mathf.Clamp(x, 4f, Mathf.Max(4f, Design.Width - width - 4f));
            // Below the zone, or above it only when it would run past the bottom edge.
            float top = y + h + 2f;
            // For example, a zone at y 266 and h 19 puts top at 287. A bubble 40 tall ends at 327,
            // within the limit of 332, so it stays below. A bubble 60 tall would end at 347, so
            // top becomes max(4, 266 − 60 − 2) = 204.
            if (top + textH > Design.Height - 4f)
            {
                top = Mathf.Max(4f, y - textH - 2f);
            }
            tipRoot.anchoredPosition = new Vector2(left * Scale, -top * Scale);
            // Moving the bubble to last sibling makes it draw above every column panel under Body.
            tipRoot.SetAsLastSibling();
            tipRoot.gameObject.SetActive(true);
            tipKey = key;
            // Starts the 8-second auto-hide that Update enforces while the pointer is not
            // hovering.
            tipUntil = Time.unscaledTime + 8f;
        }

        /// <summary>
        /// Leaves the bubble untouched if it was never built, and clears tipKey in every case.
        /// </summary>
        private void HideTip()
        {
            if (tipRoot != null)
            {
                tipRoot.gameObject.SetActive(false);
            }
            tipKey = null;
        }

        // Unlit plate panel (the named column panels).
        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            // The panel is not a raycast target, so presses fall through to the zones and buttons
            // placed on it.
            RectTransform rt = Place(parent, name, new Vector4(x, y, w, h));
            Image img = rt.gameObject.AddComponent<Image>();
            img.raycastTarget = false;
            Ep1Theme.SkinPlate(img, Ep1Theme.Well, Scale);
            img.color = Color.white;
            return rt;
        }

        // Unlit value chip.
        private RectTransform Box(RectTransform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rt = Place(parent, name, new Vector4(x, y, w, h));
            Image img = rt.gameObject.AddComponent<Image>();
            img.raycastTarget = false;
            // Value chip drawn with the row-plate skin. Like Panel, it takes no raycasts.
            Ep1Theme.SkinPlate(img, Ep1Theme.RowPlate, Scale);
            img.color = Color.white;
            return rt;
        }

        // Action/step button. Wide buttons get the bronze face; squares keep the row plate.
        private void ActionBox(RectTransform parent, string name, float x, float y, float w, float h, string caption, Color back, Color text, Action onPress)
        {
            // Builds a button that fires once on press and then repeats while held. A width of at
            // least 1.3 times the height selects the bronze face; for example, 103 by 36 passes
            // because the threshold is 46.8. Narrower buttons get the row plate with a white face
            // colour.
            RectTransform rt = Place(parent, name, new Vector4(x, y, w, h));
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = back;
            img.raycastTarget = true;
            Line(rt, "Caption", 0, 0, w, h, caption, TextAnchor.MiddleCenter, text, 11);
            RanHudButton hit = rt.gameObject.AddComponent<RanHudButton>();
            hit.Id = name;
            hit.Init(img, null, null);
            if (w >= h * 1.3f)
            {
                RanBronzeFace.Attach(img);
            }
            else
            {
                Ep1Theme.SkinPlate(img, Ep1Theme.RowPlate, Scale);
                img.color = Color.white;
                hit.SetFaceColor(Color.white);
            }
            // The action runs immediately, and then the hold timer starts. Released clears the
            // timer, so a quick tap fires exactly once.
            hit.Pressed += () =>
            {
                onPress?.Invoke();
                BeginHoldRepeat(onPress);
            };
            hit.Released += EndHoldRepeat;
        }

        // Holding a button repeats it: first repeat after 0.45 s, every 1/12 s, then every 1/30 s
        // once held for more than 2.45 s.
        private void BeginHoldRepeat(Action action)
        {
            // The first repeat fires 0.45 s after the press. Update sets every later deadline.
            holdAction = action;
            holdStartedAt = Time.unscaledTime;
            holdNextAt = Time.unscaledTime + 0.45f;
        }

        private void EndHoldRepeat()
        {
            holdAction = null;
        }

        /// <summary>
        /// Clearing the hold here means a hold in progress does not resume when the window is
        /// enabled again. Disabling the window also closes the bubble.
        /// </summary>
        private void OnDisable()
        {
            holdAction = null;
            HideTip();
        }

        /// <summary>
        /// One tick per frame. The tooltip auto-hides once its deadline has passed and no hover is
        /// active. For a held button, the action fires at most once per frame, so low frame rates
        /// also limit the repeat rate. For example, with a press at t = 0, repeats come at 0.45 s,
        /// then about every 0.083 s, then about every 0.033 s after 2.45 s.
        /// </summary>
        private void Update()
        {
            if (tipRoot != null && tipRoot.gameObject.activeSelf && !tipHover && Time.unscaledTime > tipUntil)
            {
                HideTip();
            }
            // The action is read into a local before invoking it.
            Action repeated = holdAction;
            if (repeated == null || Time.unscaledTime < holdNextAt)
            {
                return;
            }
            repeated();
            float elapsed = Time.unscaledTime - holdStartedAt;
            holdNextAt = Time.unscaledTime + (elapsed > 2.45f ? 1f / 30f : 1f / 12f);
        }

        /// <summary>
        /// Adds four 1-pixel strips anchored to the top, bottom, left and right edges. For example,
        /// the top strip is anchored across y = 1 with offsetMin.y = −1, so it is one unit tall.
        /// The offsets are raw units, not multiplied by Scale.
        /// </summary>
        private void Outline(RectTransform target, Color colour)
        {
            (Vector2 min, Vector2 max, Vector2 off, Vector2 size)[] sides =
            {
                (new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1f), new Vector2(0f, 0f)),
                (new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 1f)),
                (new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f)),
                (new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-1f, 0f), new Vector2(0f, 0f)),
            };
            foreach ((Vector2 min, Vector2 max, Vector2 off, Vector2 size) in sides)
            {
                GameObject go = new GameObject("Edge", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(target, false);
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.anchorMin = min;
                rt.anchorMax = max;
                rt.offsetMin = off;
                rt.offsetMax = size;
                Image img = go.GetComponent<Image>();
                img.color = colour;
                img.raycastTarget = false;
            }
        }

        /// <summary>
        /// Creates a text cell at a design rect. The font size scales with Scale but never drops
        /// below MinFont; for example, size 11 at Scale 0.8 rounds to 9 before that floor applies.
        /// Overflow is on in both directions, so text is not clipped by its rect. Text takes no
        /// raycasts, so zones and buttons beneath stay clickable.
        /// </summary>
        private Text Line(RectTransform parent, string name, float x, float y, float w, float h, string text, TextAnchor anchor, Color colour, int size)
        {
            Text t = Place(parent, name, new Vector4(x, y, w, h)).gameObject.AddComponent<Text>();
            t.font = Font;
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(size * Scale));
            t.alignment = anchor;
            t.color = colour;
            t.text = text;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        public void SetName(string name)
        {
        }

        public void SetExp(long exp, long maxExp)
        {
        }

        public void SetSocial(string school, string className, string rank, string status, int activityPoint)
        {
        }

        /// <summary>
        /// Writes maximum HP, MP and SP into derived rows 8, 9 and 10.
        /// </summary>
        public void SetVitals(int level, int hp, int maxHp, int mp, int maxMp, int sp, int maxSp)
        {
            SetDerived(8, maxHp);
            SetDerived(9, maxMp);
            SetDerived(10, maxSp);
        }

        // Fresh committed values; pending spends are dropped when any value changed.
        public void SetAttributes(int pow, int dex, int spi, int intel, int str, int sta, int points)
        {
            // The order matches StatNames, so index 3 is Int.
            int[] incoming = { pow, dex, spi, intel, str, sta };
            bool changed = false;
            for (int i = 0; i < incoming.Length; i++)
            {
                if (committed[i] != incoming[i])
                {
                    changed = true;
                }
                // Every value is copied, even after a change has been found, so committed always
                // mirrors the latest call.
                committed[i] = incoming[i];
            }
            freePoints = points;
            if (changed)
            {
                // Any changed attribute drops all staged spends. For example, once the server
                // applies +3 Pow, the new Pow value clears pending, so those 3 are not counted
                // again. An unchanged resend keeps pending as it was.
                Array.Clear(pending, 0, pending.Length);
                Repaint();
                PendingChanged?.Invoke(pending);
            }
            else
            {
                Repaint();
            }
        }

        // Points granted by items, shown in green beside the base value.
        public void SetAttributeItemShare(int pow, int dex, int spi, int intel, int str, int sta)
        {
            // The loop is bounded by both array lengths, which are both six here.
            int[] incoming = { pow, dex, spi, intel, str, sta };
            for (int i = 0; i < incoming.Length && i < itemShare.Length; i++)
            {
                itemShare[i] = incoming[i];
            }
            Repaint();
        }

        /// <summary>
        /// Adds one staged point to a stat. When no points remain, it shows a notice through
        /// RanHudMobile, if an instance exists, and changes nothing.
        /// </summary>
        private void Raise(int index)
        {
            if (index < 0 || index >= pending.Length)
            {
                return;
            }
            if (Remaining() <= 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("แต้มสถานะหมดแล้ว"));
                return;
            }
            pending[index]++;
            Repaint();
            PendingChanged?.Invoke(pending);
        }

        /// <summary>
        /// Returns silently at zero pending, so a stat can never be lowered below its committed
        /// value.
        /// </summary>
        private void Lower(int index)
        {
            if (index < 0 || index >= pending.Length || pending[index] <= 0)
            {
                return;
            }
            pending[index]--;
            Repaint();
            PendingChanged?.Invoke(pending);
        }

        /// <summary>
        /// Drops all staged spends and notifies listeners, even when nothing was staged.
        /// </summary>
        private void ResetPending()
        {
            Array.Clear(pending, 0, pending.Length);
            Repaint();
            PendingChanged?.Invoke(pending);
        }

        /// <summary>
        /// Returns when nothing is staged, which is when Remaining() equals freePoints. Otherwise
        /// it lists each staged stat. For example, pending {2,0,1,0,0,0} gives the stat 0 label
        /// "+2", two spaces, then the stat 2 label "+1", with a total count of 3.
        /// </summary>
        private void Apply()
        {
            if (Remaining() == freePoints)
            {
                return;
            }
            StringBuilder spent = new StringBuilder();
            for (int i = 0; i < pending.Length && i < StatNames.Length; i++)
            {
                if (pending[i] > 0)
                {
                    spent.Append(spent.Length > 0 ? "  " : string.Empty).Append(StatLabel(i)).Append(" +").Append(pending[i]);
                }
            }
            string message = Tr.F("ลงแต้มสเตตัส {0}\n{1}\nเมื่อยืนยันแล้วถอนแต้มคืนไม่ได้ ต้องการยืนยันไหม?",
                new object[] { freePoints - Remaining(), spent.ToString() });
            // The copy freezes what the confirmation promised, so edits made while the dialog is
            // open do not change what is sent.
            int[] promised = (int[])pending.Clone();
            RanHudWindows host = RanHudWindows.Instance;
            // Without a window host, the confirmation is skipped and the event fires at once.
            if (host == null)
            {
                StatApplyPressed?.Invoke(promised);
                return;
            }
            host.ClubBattleAsk.ShowConfirm(message, () => StatApplyPressed?.Invoke(promised));
        }

        /// <summary>
        /// Free points minus the pending sum. For example, 5 free with pending {2,0,1,0,0,0} gives
        /// 2.
        /// </summary>
        private int Remaining()
        {
            int spent = 0;
            for (int i = 0; i < pending.Length; i++)
            {
                spent += pending[i];
            }
            return freePoints - spent;
        }

        private void Repaint()
        {
            // Both arrays have six entries. The Int slot is skipped because its Text was never
            // created.
            for (int i = 0; i < committed.Length && i < statBase.Length; i++)
            {
                if (statBase[i] == null)
                {
                    continue;
                }
                // Item-granted points follow the base value in green.
                statBase[i].text = itemShare[i] > 0
                    ? string.Format("{0}  <color=#4CD94F>+{1}</color>", committed[i], itemShare[i])
                    : committed[i].ToString();
                // Rich text must be on for the color tag that marks the item share.
                statBase[i].supportRichText = true;
                // The bracketed total is committed plus pending and does not include itemShare.
                int total = committed[i] + pending[i];
                statTotal[i].text = string.Format("({0})", total);
                statTotal[i].color = pending[i] > 0 ? Rising : TextDim;
            }
            if (pointText != null)
            {
                pointText.text = Remaining().ToString();
            }
        }

        // Table rows in order: attack min/max, defence, melee/ranged/spell power,
        // hit, avoid, then the five resistance cells.
        public void SetCombatStats(int minDamage, int maxDamage, int defense, int hit, int avoid,
            int reqPa, int reqSa, int reqMa, int rFire, int rCold, int rElec, int rPois, int rSpir)
        {
            SetDerived(0, minDamage);
            SetDerived(1, maxDamage);
            SetDerived(2, defense);
            SetDerived(3, reqPa);       // required melee power
            SetDerived(4, reqSa);       // required ranged power
            SetDerived(5, reqMa);       // required spell power
            SetDerived(6, hit);
            SetDerived(7, avoid);
            // Resistance slot 5 has no cell, so only the first five slots are written.
            SetResist(0, rFire);
            SetResist(1, rCold);
            SetResist(2, rElec);
            SetResist(3, rPois);
            SetResist(4, rSpir);
        }

        /// <summary>
        /// Does nothing for an out-of-range row or one not yet built, so it is harmless to call
        /// before BuildContent.
        /// </summary>
        private void SetDerived(int row, int value)
        {
            if (row < 0 || row >= derivedValue.Length || derivedValue[row] == null)
            {
                return;
            }
            derivedValue[row].text = value.ToString();
        }

        // Up/down marker and amount beside a table row; a 0 delta blanks both.
        public void SetDerivedDelta(int row, int delta)
        {
            // Example: a delta of −7 shows "▼" and "7" in red, a delta of +4 shows "▲" and "4" in
            // green, and 0 blanks both cells.
            if (row < 0 || row >= derivedArrow.Length || derivedArrow[row] == null)
            {
                return;
            }
            bool up = delta > 0;
            bool down = delta < 0;
            derivedArrow[row].text = up ? "▲" : (down ? "▼" : string.Empty);
            derivedArrow[row].color = up ? Rising : (down ? ActionRed : TextDim);
            derivedItem[row].text = delta == 0 ? string.Empty : Mathf.Abs(delta).ToString();
            derivedItem[row].color = up ? Rising : (down ? ActionRed : TextDim);
        }

        /// <summary>
        /// Blanks every row's marker and amount by passing a delta of 0.
        /// </summary>
        public void ClearDerivedDelta()
        {
            for (int i = 0; i < derivedArrow.Length; i++)
            {
                SetDerivedDelta(i, 0);
            }
        }

        /// <summary>
        /// Does nothing for an out-of-range row or one without a cell, including slot 5.
        /// </summary>
        private void SetResist(int row, int value)
        {
            if (row < 0 || row >= resistValue.Length || resistValue[row] == null)
            {
                return;
            }
            resistValue[row].text = value.ToString();
        }

        /// <summary>Show a server option row: own value, plus the bonus from items.</summary>
        public void SetOption(int serverRow, float own, float fromItems)
        {
            // Maps the server row to the first display row with that value. For example, serverRow
            // 2 gives row 4. The serverRow < 0 check matters because IndexOf(-1) would return row
            // 1.
            int i = System.Array.IndexOf(OptionServerRow, serverRow);
            if (serverRow < 0 || i < 0 || i >= optionA.Length || optionA[i] == null)
            {
                return;
            }
            // The '%' is quoted so it is printed as a literal; unquoted it would multiply the
            // value by 100. For example, 5.5 shows "5.5%", while the potion rows print whole
            // numbers such as "120".
            string format = OptionIsPercent[i] ? "0.#'%'" : "0";
            optionA[i].text = own.ToString(format);
            // A NaN or zero item bonus leaves the bonus cell empty. Otherwise it gets a leading
            // "+" in the same format as the own value.
            optionB[i].text = float.IsNaN(fromItems) || fromItems == 0f
                ? string.Empty
                : "+" + fromItems.ToString(format);
        }
    }
}
