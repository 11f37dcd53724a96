/*
 * Runs the class-change card window. ShowFor checks the character's current class, stores the card
 * and fills in the title, hint and warnings, then builds a grid of target classes from the same
 * group and shows a 3D preview. Each grid tap stores the chosen class in pick, rebuilds the grid
 * so the highlight follows it, and restyles the preview. Ok requires a pick; it then hides this
 * window and opens a confirmation dialog whose confirm action sends the card guid and target class
 * to WorldNet. ShowFor must run before Ok, since card is only set there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    //   กรอบ 460x360, กรอบ preview 180x290, ปุ่มตกลง/ยกเลิก 120x42
    public sealed class RanClassChangeWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout in design units. The right column starts at x = 180 + 2 * 10 = 200 and is 460 -
        /// 200 - 10 = 250 wide, which holds exactly two 121-wide cells with an 8 gap.
        /// </summary>
        private static class Design
        {
            public const float Width = 460f, Height = 360f, Pad = 10f;
            public const float PreviewW = 180f;
            public const float CellW = 121f, CellH = 42f, CellGap = 8f;
            public const float ButtonW = 120f, ButtonH = 42f;
        }

        private static readonly Color PanelBack = new Color32(12, 14, 18, 255);
        private static readonly Color PanelEdge = new Color32(42, 48, 56, 255);
        private static readonly Color CellBack = new Color32(26, 30, 36, 255);
        private static readonly Color CellPicked = new Color32(31, 61, 55, 255);
        private static readonly Color CellPickedEdge = new Color32(93, 202, 165, 255);
        private static readonly Color TextOn = new Color32(238, 241, 244, 255);
        private static readonly Color TextNote = new Color32(169, 177, 186, 255);

        // ม/ญ แยกกลุ่มของตัวเอง
        private static readonly int[] MaleClasses = { 0, 1, 8, 9 };
        /// <summary>
        /// Each array is one group of class indices; a class can only change to another class in
        /// its own group, and array order sets grid order. For example, from class 7 the targets
        /// are 6, 2 and 3.
        /// </summary>
        private static readonly int[] FemaleClasses = { 6, 7, 2, 3 };

        protected override string Title => title;
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float BackdropAlpha => 0.45f;
        protected override float HeightFraction => 0.62f;
        protected override float MaxScreenFraction => 0.85f;

        /// <summary>
        /// Default title until ShowFor replaces it with the card's item name.
        /// </summary>
        private string title = Tr.T("บัตรเปลี่ยนอาชีพ");
        private CharacterPreview3D preview;
        private RectTransform grid;
        private Text hint;
        private Text summary;
        private readonly List<GameObject> cells = new List<GameObject>();
        /// <summary>
        /// The card being used; it is set only by ShowFor and is read by Ok for its guid.
        /// </summary>
        private GameSession.OwnedItem card;
        /// <summary>
        /// Chosen target class index, or -1 for none; it is reset on every ShowFor.
        /// </summary>
        private int pick = -1;

        /// <summary>
        /// Builds the fixed parts once. The preview sits on the left at 180 x 290 (height 360 - 20
        /// - 50). The hint, grid and summary go in the right column, and the two buttons are
        /// centered on the window.
        /// </summary>
        protected override void BuildContent()
        {
            RectTransform backP = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image back = backP.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            // The background takes raycasts, so taps on empty panel space do not pass through to
            // whatever lies behind the window.
            back.raycastTarget = true;
            RanPartyWindowParts.Outline(backP, PanelEdge);

            RectTransform pr = Place(Body, "Preview", new Vector4(Design.Pad, Design.Pad, Design.PreviewW,
                Design.Height - Design.Pad * 2f - 50f));
            var raw = pr.gameObject.AddComponent<RawImage>();
            raw.color = new Color32(21, 24, 29, 255);
            preview = pr.gameObject.AddComponent<CharacterPreview3D>();
            preview.Attach(raw);

            const float x = Design.PreviewW + Design.Pad * 2f;
            const float w = Design.Width - x - Design.Pad;
            hint = TextAt(Body, "Hint", new Vector4(x, Design.Pad, w, 36f), string.Empty, TextAnchor.UpperLeft, TextOn);
            hint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(hint, 2);

            // Grid height is 42 * 2 + 8 * 2 = 100, enough for two rows and so for the three
            // targets each group leaves. It spans y 50 to 150, just above the summary at 156.
            grid = Place(Body, "Grid", new Vector4(x, 50f, w, Design.CellH * 2f + Design.CellGap * 2f));

            const float sumTop = 156f;
            // 360 - 10 - 42 = 308. The summary fills the 146 units from 156 down to 6 above the
            // buttons.
            float buttonTop = Design.Height - Design.Pad - Design.ButtonH;
            summary = TextAt(Body, "Summary", new Vector4(x, sumTop, w, buttonTop - sumTop - 6f), string.Empty,
                TextAnchor.UpperLeft, TextNote);
            summary.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
            summary.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(summary, 6);

            const float gap = 16f;
            // Places the pair symmetrically around the center x 230 with a 16 gap: Ok spans 102 to
            // 222 and Cancel spans 238 to 358.
            float bx = Design.Width / 2f - gap / 2f - Design.ButtonW;
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w4, c) =>
                TextAt(p, n, w4, c, TextAnchor.MiddleLeft), Body, "Ok",
                new Vector4(bx, buttonTop, Design.ButtonW, Design.ButtonH),
                Tr.T("เปลี่ยนอาชีพ"), Color.white, Ok); // ตกลง
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w4, c) =>
                TextAt(p, n, w4, c, TextAnchor.MiddleLeft), Body, "Cancel",
                new Vector4(bx + Design.ButtonW + gap, buttonTop, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f), Hide); // ยกเลิก white html#D9D9D9
        }

        /// <summary>
        /// Returns every class in the same group as current except current itself, in group order.
        /// A class in neither group gets an empty list. Example: current 0 gives 1, 8, 9.
        /// </summary>
        private static List<int> Targets(int current)
        {
            var targets = new List<int>();
            int[] group = Array.IndexOf(MaleClasses, current) >= 0 ? MaleClasses
                : Array.IndexOf(FemaleClasses, current) >= 0 ? FemaleClasses : null;
            if (group == null)
            {
                return targets;
            }
            foreach (int cls in group)
            {
                if (cls != current)
                {
                    targets.Add(cls);
                }
            }
            return targets;
        }

        /// <summary>
        /// Checks the class and opens the window. Classes 4 and 5 are in no group, so Targets would
        /// already be empty for them; they are checked first so they get their own notice.
        /// </summary>
        public void ShowFor(GameSession.OwnedItem owned)
        {
            int current = GameSession.ClassIndex;
            // อาชีพเอ็กตรีม จะเปลี่ยนเข้า/เปลี่ยนออก ไม่ได้
            if (current == 4 || current == 5)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("อาชีพเอ็กตรีมเปลี่ยนอาชีพไม่ได้ (ทั้งเปลี่ยนเข้าและเปลี่ยนออก)"));
                return;
            }
            if (Targets(current).Count == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("อาชีพนี้ใช้บัตรเปลี่ยนอาชีพไม่ได้"));
                return;
            }
            card = owned;
            // Clears any pick from an earlier opening, so the grid starts with nothing highlighted
            // and the preview shows the current class.
            pick = -1;
            RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
            title = def != null ? def.Name : Tr.T("บัตรเปลี่ยนอาชีพ");
            hint.text = Tr.F("อาชีพปัจจุบัน: {0} - เลือกอาชีพใหม่ (เพศเดียวกัน)", RanCharClassWord.Full(current));
            summary.text = Tr.T("• สกิลของอาชีพเดิมหายทั้งหมด")
                + "\n" + Tr.T("• แต้มสเตตัสและแต้มสกิลคืนให้ลงใหม่ทั้งหมด")
                + "\n" + Tr.T("• ของที่อาชีพใหม่ใส่ไม่ได้ถูกถอดลงกระเป๋า (กระเป๋าต้องว่างพอ)")
                + "\n" + Tr.T("• ใช้ได้ในศูนย์การศึกษา แล้วกลับสู่หน้าเลือกตัวละคร");
            BuildGrid();
            UpdatePreview();
            SetTitle(title);
            Show();
        }

        /// <summary>
        /// Rebuilds every cell from scratch on each pick instead of recoloring it. Cells are laid
        /// out two per row: index i goes to column i % 2 and row i / 2.
        /// </summary>
        private void BuildGrid()
        {
            foreach (GameObject go in cells)
            {
                Destroy(go);
            }
            cells.Clear();
            List<int> targets = Targets(GameSession.ClassIndex);
            for (int i = 0; i < targets.Count; i++)
            {
                int cls = targets[i];
                // cls is declared inside the loop, so each cell's callback captures its own class.
                MakeCell(i % 2, i / 2, RanCharClassWord.Full(cls), cls == pick, () =>
                {
                    pick = cls;
                    BuildGrid();
                    UpdatePreview();
                });
            }
        }

        private void MakeCell(int col, int row, string label, bool picked, Action onPick)
        {
            // Column step is 121 + 8 = 129, so the second column runs from 129 to 250, the grid's
            // full width. Cell names restart at Cell0 after each rebuild because cells was
            // cleared.
            RectTransform cp = Place(grid, "Cell" + cells.Count, new Vector4(
                col * (Design.CellW + 8f), row * (Design.CellH + Design.CellGap), Design.CellW, Design.CellH));
            Image img = cp.gameObject.AddComponent<Image>();
            img.color = picked ? CellPicked : CellBack;
            img.raycastTarget = true;
            RanPartyWindowParts.Outline(cp, picked ? CellPickedEdge : PanelEdge);
            Text t = TextAt(cp, "Label", new Vector4(0, 0, Design.CellW, Design.CellH), label,
                TextAnchor.MiddleCenter, TextOn);
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = MinFont;
            // Best fit can only shrink the label, from its scaled size down to MinFont; it never
            // grows it.
            t.resizeTextMaxSize = t.fontSize;
            RanHudButton btn = cp.gameObject.AddComponent<RanHudButton>();
            btn.Id = "classchange_cell" + cells.Count;
            btn.Init(img, null, t);
            btn.Released += () => onPick();
            cells.Add(cp.gameObject);
        }

        private void UpdatePreview()
        {
            if (preview == null)
            {
                return;
            }
            // Shows the picked class if there is one, otherwise the current class, using the
            // character's own sex, face, hair, school and hair color.
            int show = pick >= 0 ? pick : GameSession.ClassIndex;
            preview.ApplyStyle(show, GameSession.Sex, GameSession.Face, GameSession.Hair,
                GameSession.School, GameSession.HairColor);
        }

        private void Ok()
        {
            if (pick < 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("เลือกอาชีพใหม่ก่อน"));
                return;
            }
            // Guid and target are copied into locals so that the confirm callback sends the values
            // from this moment, even if pick or card change before the dialog is confirmed.
            long guid = card.Guid;
            ushort target = (ushort)pick;
            var req = new RanConfirmDialog.Request
            {
                Title = Tr.T("ยืนยันเปลี่ยนอาชีพ"),
                Item = card,
                ShowItem = true,
                Change = $"{RanCharClassWord.Full(GameSession.ClassIndex)}  →  {RanCharClassWord.Full(pick)}",
                ConfirmLabel = Tr.T("เปลี่ยนอาชีพ"),
                Danger = true,
                OnConfirm = () => WorldNet.Instance?.SendClassChange(guid, target),
            };
            req.Line(Tr.T("สกิลของอาชีพเดิมหายทั้งหมด - แต้มสเตตัส/แต้มสกิลคืนให้ลงใหม่"));
            req.Line(Tr.T("ของที่อาชีพใหม่ใส่ไม่ได้จะถูกถอดลงกระเป๋า"));
            req.Risk = Tr.T("ย้อนกลับไม่ได้ - ถ้าจะเปลี่ยนอีกต้องใช้บัตรใบใหม่");
            req.Note = Tr.T("สำเร็จแล้วจะกลับสู่หน้าเลือกตัวละคร");
            Hide();
            RanConfirmDialog.Show(req);
        }

        /// <summary>
        /// Selects the first target as if it were tapped, without opening the window or running the
        /// class checks in ShowFor.
        /// </summary>
        public void ProbePickFirst()
        {
            List<int> t = Targets(GameSession.ClassIndex);
            if (t.Count > 0)
            {
                pick = t[0];
                BuildGrid();
                UpdatePreview();
            }
        }
    }
}
