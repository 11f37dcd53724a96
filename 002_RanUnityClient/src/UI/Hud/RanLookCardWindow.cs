/*
 * Drives a modal picker that lets the player spend an appearance card to change hairstyle, hair,
 * hair colour, face or gender. ShowFor or ShowForGender records the card and a kind code (-1
 * gender, 0 hairstyle card, 1 hair, 2 dye, 3 face), seeds the current choice and builds a grid of
 * cells. Clicking a cell updates pickA or pickB, rebuilds the grid so the highlight moves, and
 * re-renders the 3D preview. Ok sends the choice to the world server through WorldNet and closes
 * the window. BuildContent must have run before ShowFor, because ShowFor writes into hint and
 * grid.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.CharacterCreation;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud {
    // One picker shared by the appearance cards (hairstyle, hair, hair colour, face, change gender).
    public sealed class RanLookCardWindow : RanAtlasWindow {
        /// <summary>
        /// Palette for the panel and cells; a cell is drawn CellPicked when chosen, CellBack when
        /// selectable and CellMissing when the model is not available.
        /// </summary>
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color CellBack = new Color(0.14f, 0.145f, 0.16f, 1);
        private static readonly Color CellPicked = new Color(0.25f, 0.40f, 0.55f, 1);
        private static readonly Color CellMissing = new Color(0.09f, 0.09f, 0.10f, 1);
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;

        /// <summary>
        /// Layout in unscaled window units; the cell pitch used to count grid columns is CellW +
        /// CellGap = 62.
        /// </summary>
        private static class Design {
            public const float Width      = 460f;
            public const float Height     = 360f;
            public const float Pad        = 10f;
            public const float PreviewW   = 180f;
            public const float CellW      = 56f;
            public const float CellH      = 40f;
            public const float CellGap    = 6f;
            public const float ButtonW    = 120f;
            public const float ButtonH    = 42f;
        }

        /// <summary>
        /// Default caption, replaced by ShowFor or ShowForGender before the window is shown.
        /// </summary>
        private string title = Tr.T("เปลี่ยนรูปลักษณ์");
        private CharacterPreview3D preview;
        private RectTransform grid;
        private Text hint;
        private readonly List<GameObject> cells = new List<GameObject>();
        private readonly List<(GameObject go, System.Func<bool> picked, bool have)> cellStates =
            new List<(GameObject, System.Func<bool>, bool)>();

        private GameSession.OwnedItem card;
        private int kind;
        /// <summary>
        /// Chosen index: the face, hair or swatch index for the current kind; for a gender change
        /// it is the face, with pickB holding the hairstyle.
        /// </summary>
        private int pickA;
        private int pickB;

        protected override string Title { get { return title; } }
        /// <summary>
        /// Matches Design.Width and Design.Height, so the full-size background fills the client
        /// area.
        /// </summary>
        protected override Vector2 ClientSize { get { return new Vector2(460f, 360f); } }
        protected override float BackdropAlpha { get { return 0.45f; } }

        protected override float HeightFraction { get { return 0.62f; } }
        // Modal picker over the inventory, not over the world.
        protected override float MaxScreenFraction { get { return 0.85f; } }

        protected override void BuildContent() {
            // Full-size background with raycastTarget on, so clicks on empty panel space do not
            // reach whatever lies behind the window.
            var back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            var image = back.gameObject.AddComponent<Image>();
            image.color           = PanelBack;
            image.raycastTarget   = true;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // Left column: a 180x290 raw image that CharacterPreview3D draws the character into;
            // UpdatePreview later restyles it.
            var preview = Place(Body, "Preview", new Vector4(Design.Pad, Design.Pad, Design.PreviewW, 290));
            var raw     = preview.gameObject.AddComponent<RawImage>();
            raw.color   = new Color(0f, 0f, 0f, 0.35f);
            this.preview = preview.gameObject.AddComponent<CharacterPreview3D>();
            this.preview.Attach(raw);

            hint = TextAt(Body, "Hint", new Vector4(200, Design.Pad, 250, 36), string.Empty, TextAnchor.UpperLeft, TextOn);
            // Font follows the window scale but never drops below MinFont.
            hint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11 * Scale));
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            RanAtlasWindow.WrapInside(hint, 1);

            // Cells are placed inside this 250x250 area by MakeCell, relative to its top-left
            // corner.
            grid = Place(Body, "Grid", new Vector4(200, 50, 250, 250));

            // Ok / Cancel row along the bottom.
            float buttonY = Design.Height - 52f;
            // Ok spans x 102 to 222 and Cancel spans 238 to 358, so the pair is centred on 230,
            // half the 460 width; buttonY = 360 - 52 = 308 leaves a 10-unit margin under the
            // 42-unit buttons.
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), Body, "Ok", new Vector4(102, buttonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), Color.white, () => Ok());
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), Body, "Cancel", new Vector4(238, buttonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f), () => Hide());
        }

        /// <summary>
        /// A hairstyle counts as available when its index is 0 to 8, for either sex.
        /// </summary>
        private static bool HairShipped(int sex, int index) {
            return index >= 0 && index <= 8;
        }
        /// <summary>
        /// Sex 0 has faces 0 to 6 except 3; any other sex has faces 0 to 5.
        /// </summary>
        private static bool FaceShipped(int sex, int index) {
            if (sex == 0) return index >= 0 && index <= 6 && index != 3;
            return index >= 0 && index <= 5;
        }

        /// <summary>
        /// Sets the title, hint, starting pick and grid for the card kind, then draws the preview.
        /// If the item table has no entry, it returns before showing the window, although card and
        /// kind are already overwritten.
        /// </summary>
        public void ShowFor(GameSession.OwnedItem owned, int lookKind) {
            card = owned;
            kind = lookKind;
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null) return;

            switch (kind) {
                case 0:                                         // hairstyle
                    title      = def.Name;
                    // The hint gains a suffix when the card's model index is outside 0 to 8.
                    hint.text  = Tr.T("ทรงผมของการ์ดใบนี้") + (HairShipped(GameSession.Sex, def.ReModel) ? string.Empty
                        : Tr.T("  (เครื่องนี้ยังไม่มีโมเดลทรงนี้)"));
                    pickA      = def.ReModel;
                    // A single chip labelled with the card's model index; it is pre-selected
                    // because pickA was just set to that index.
                    BuildIndexGrid(1, def.ReModel, delegate(int i) { return HairShipped(GameSession.Sex, def.ReModel); }, delegate(int i) { return def.ReModel.ToString(); });
                    break;
                case 1:                                         // hair
                    title      = RanGameWord.GetOrNull(GameSession.Sex == 0 ? "HAIRSTYLE_NAME_M" : "HAIRSTYLE_NAME_FM", 0);
                    // Falls back to the item name when the word lookup is empty or returns
                    // something still starting with the key.
                    if (string.IsNullOrEmpty(title) || title.StartsWith("HAIRSTYLE")) title = def.Name;
                    hint.text  = Tr.T("เลือกทรงผมใหม่");
                    // Clamped so the saved hair always matches one of the nine cells.
                    pickA      = Mathf.Clamp(GameSession.Hair, 0, 8);
                    BuildIndexGrid(9, pickA, delegate(int i) { return HairShipped(GameSession.Sex, i); }, delegate(int i) { return i.ToString(); });
                    break;
                case 2:                                         // dye
                    title      = RanGameText.Get("HAIRCOLORCARD_TITLE");
                    // A result equal to the key means no text was found, so the item name is used.
                    if (title == "HAIRCOLORCARD_TITLE") title = def.Name;
                    hint.text  = Tr.T("เลือกสีผมใหม่");
                    pickA      = RanHairColor.IndexOf(GameSession.HairColor);
                    BuildColorGrid();
                    break;
                case 3:                                         // face
                    title      = def.Name;
                    hint.text  = Tr.T("เลือกหน้าใหม่");
                    // Not clamped; a face outside 0 to 6 leaves no cell highlighted.
                    pickA      = GameSession.Face;
                    BuildIndexGrid(7, pickA, delegate(int i) { return FaceShipped(GameSession.Sex, i); }, delegate(int i) { return i.ToString(); });
                    break;
            }
            UpdatePreview();
            SetTitle(title);
            Show();
        }

        // Gender change picks two indices: a face and a hairstyle for the opposite sex.
        public void ShowForGender(GameSession.OwnedItem owned) {
            // Kind -1 sends RefreshCells, UpdatePreview and Ok down their gender branches.
            card = owned;
            kind = -1;
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null) return;
            title      = def.Name;
            hint.text  = Tr.T("เลือกหน้าและทรงผมของเพศใหม่ - ของสวมใส่เฉพาะเพศจะถูกถอดลงกระเป๋า และจะกลับสู่หน้าเลือกตัวละคร");
            // The picks start at face 0 and hairstyle 0 for the new sex.
            pickA      = 0;
            pickB      = 0;
            BuildGenderGrid();
            UpdatePreview();
            SetTitle(title);
            Show();
        }

        /// <summary>
        /// Every rebuild destroys and recreates all cells, so cell names and button ids restart
        /// from 0 each time.
        /// </summary>
        private void ClearGrid() {
            foreach (var cell in cells) Destroy(cell);
            cells.Clear();
        }

        private void BuildIndexGrid(int count, int picked, System.Func<int, bool> shipped, System.Func<int, string> label) {
            ClearGrid();
            float w    = grid.sizeDelta.x;
            // Columns come from the unscaled grid width divided by the cell pitch, with 6 added
            // because the last cell needs no gap; 250 wide at Scale 1 gives (250 + 6) / 62 = 4
            // columns.
            int   cols = Mathf.Max(1, (int)((w / Scale + 6) / 62));
            for (int i = 0; i < count; i++) {
                // For kind 0 every cell shows the card's own model index; otherwise cell i stands
                // for index i.
                int  index = kind == 0 ? picked : i;        // hairstyle card only has one chip
                bool have  = shipped(index);
                MakeCell(i % cols, i / cols, label(index), null, index == pickA, have,
                    delegate { pickA = index; RefreshCells(); UpdatePreview(); });
            }
        }

        private void BuildColorGrid() {
            ClearGrid();
            float w    = grid.sizeDelta.x;
            int   cols = Mathf.Max(1, (int)((w / Scale + 6) / 62));
            for (int i = 0; i < RanHairColor.Swatches.Length; i++) {
                int  index = i;
                var  sw    = RanHairColor.Swatches[i];
                // An untinted swatch gets no colour bar and only its name label.
                Color? swatch = RanHairColor.IsUntinted(sw.Packed) ? null : (Color?)RanHairColor.ToColor(sw.Packed);
                MakeCell(i % cols, i / cols, sw.Name, swatch, index == pickA, true,
                    delegate { pickA = index; RefreshCells(); UpdatePreview(); });
            }
        }

        /// <summary>
        /// Lays out face chips first, then hairstyle chips on the row after, both checked against
        /// the opposite sex.
        /// </summary>
        private void BuildGenderGrid() {
            ClearGrid();
            int opposite = GameSession.Sex == 0 ? 1 : 0;
            float w    = grid.sizeDelta.x;
            int   cols = Mathf.Max(1, (int)((w / Scale + 6) / 62));
            int   row  = 0, col = 0;
            for (int i = 0; i <= 6; i++) {
                int face = i;
                // The face loop runs to 6 but skips 6 when the new sex is 1, giving 7 face chips
                // for sex 0 and 6 for sex 1.
                if (opposite == 1 && i > 5) continue;
                MakeCell(col, row, "F" + i, null, face == pickA, FaceShipped(opposite, face),
                    delegate { pickA = face; RefreshCells(); UpdatePreview(); });
                if (++col >= cols) { col = 0; row++; }
            }
            // Forces the hair chips onto a new row; with 4 columns and 7 faces, faces fill rows 0
            // and 1 and hair starts on row 2.
            row++; col = 0;
            for (int i = 0; i <= 5; i++) {
                int hair = i;
                MakeCell(col, row, "H" + i, null, hair == pickB, HairShipped(opposite, hair),
                    delegate { pickB = hair; RefreshCells(); UpdatePreview(); });
                if (++col >= cols) { col = 0; row++; }
            }
        }

        private void MakeCell(int col, int row, string label, Color? swatch, bool picked, bool have, System.Action onPick) {
            // Rows advance by CellH + 6 and columns by CellW + CellGap; the name uses cells.Count
            // before this cell is added, giving Cell0, Cell1 and so on.
            var cell    = Place(grid, "Cell" + cells.Count, new Vector4(col * (Design.CellW + Design.CellGap), row * (Design.CellH + 6), Design.CellW, Design.CellH));
            var image   = cell.gameObject.AddComponent<Image>();
            image.color           = have ? (picked ? CellPicked : CellBack) : CellMissing;
            // A missing model cannot be clicked, and the check below gives it no button, so it can
            // never become the pick.
            image.raycastTarget   = have;
            RanPartyWindowParts.Outline(cell, PanelEdge);
            if (swatch.HasValue) {
                var circle = Place(cell, "Swatch", new Vector4(6, 4, 44, 14));
                var img    = circle.gameObject.AddComponent<Image>();
                img.color        = swatch.Value;
                img.raycastTarget = false;
            }
            // With a swatch, the label moves down under the 14-unit colour bar; otherwise it fills
            // the whole cell.
            var text   = TextAt(cell, "Label", new Vector4(0, swatch.HasValue ? 18 : 0, Design.CellW, swatch.HasValue ? 22 : Design.CellH), label, TextAnchor.MiddleCenter, have ? TextOn : TextOff);
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10 * Scale));
            if (have) {
                var b  = cell.gameObject.AddComponent<RanHudButton>();
                b.Id   = "look_cell" + cells.Count;
                b.Init(image, null, text);
                // onPick is the builder's closure, which sets the pick and then calls RefreshCells
                // and UpdatePreview.
                b.Released += delegate { onPick(); };
            }
            cells.Add(cell.gameObject);
        }

        /// <summary>
        /// Rebuilds the grid for the current kind so the picked colour moves to the new choice.
        /// </summary>
        private void RefreshCells() {
            switch (kind) {
                case -1: BuildGenderGrid(); break;
                case 1:  BuildIndexGrid(9, pickA, delegate(int i) { return HairShipped(GameSession.Sex, i); }, delegate(int i) { return i.ToString(); }); break;
                case 2:  BuildColorGrid(); break;
                case 3:  BuildIndexGrid(7, pickA, delegate(int i) { return FaceShipped(GameSession.Sex, i); }, delegate(int i) { return i.ToString(); }); break;
                // Kind 0 shows one fixed chip, so there is nothing to redraw.
                default: break;                                        // hairstyle card has a single chip
            }
        }

        /// <summary>
        /// Only the value that the current kind changes comes from pickA; the rest stay as the
        /// session's current look.
        /// </summary>
        private void UpdatePreview() {
            if (preview == null) return;
            if (kind == -1) {
                // Opposite sex from the one we already have.
                int opposite = OppositeClassIndex(GameSession.ClassIndex);
                // Shows the opposite class and sex with the picked face and hairstyle, and passes
                // 0 as the hair colour.
                preview.ApplyStyle(opposite, GameSession.Sex == 0 ? 1 : 0, pickA, pickB, GameSession.School, 0);
                return;
            }
            int face  = kind == 3 ? pickA : GameSession.Face;
            int hair  = kind == 0 || kind == 1 ? pickA : GameSession.Hair;
            // Needs pickA to be a valid swatch index, because the swatch's packed value is what
            // the preview receives.
            int color = kind == 2 ? RanHairColor.Swatches[pickA].Packed : GameSession.HairColor;
            preview.ApplyStyle(GameSession.ClassIndex, GameSession.Sex, face, hair, GameSession.School, color);
        }

        // Maps each class index to its opposite-sex twin; 10-19 pair off by consecutive indices.
        private static int OppositeClassIndex(int classIndex) {
            // For 10 to 19, odd indices step down and even indices step up, so 11 maps to 10 and
            // 12 to 13; indices outside every listed range come back unchanged.
            switch (classIndex) {
                case 0: return 6;  case 6: return 0;
                case 1: return 7;  case 7: return 1;
                case 2: return 8;  case 8: return 2;
                case 3: return 9;  case 9: return 3;
                case 4: return 5;  case 5: return 4;
                default:
                    if (classIndex >= 10 && classIndex <= 19)
                        return classIndex % 2 == 1 ? classIndex - 1 : classIndex + 1;
                    return classIndex;
            }
        }

        private void Ok() {
            // With no network instance nothing is sent and the window stays open.
            if (WorldNet.Instance == null) return;
            if (kind == -1) {
                WorldNet.Instance.SendGenderChange(card.Guid, (ushort)pickA, (ushort)pickB);
            } else {
                // The dye card sends the packed colour; the other kinds send the chosen index,
                // which for kind 0 is the card's own model index.
                ushort pack = kind == 2 ? RanHairColor.Swatches[pickA].Packed : (ushort)pickA;
                WorldNet.Instance.SendLookChange(card.Guid, (byte)kind, pack);
            }
            Hide();
        }
    }
}
