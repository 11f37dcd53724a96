using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Club-logo editor: a 16x11 pixel grid (176 cells) plus a live miniature preview, 16 palette colors with a
    ///          selection ring, Fill / Load File / Save / Close. The mark uploads as 704 bytes (B, G, R, 0 per pixel).
    ///          A PNG/JPG off the device's storage can also be loaded and downsampled into the stamp.</summary>
    public sealed class RanClubMarkWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const int W = 16, H = 11; // grid size (the wire stamp is exactly this).
            public const float Cell = 21f;
            public const float Pad = 10f, GridX = Pad, GridY = 34f; // grid top-left in the window, y down.
            public const float Width = 456f, Height = 321f;
            /// <summary>
            /// SideX = 10 + 16*21 + 12 = 358. Two 26-wide swatch columns end at 410, inside the 456
            /// width.
            /// </summary>
            public const float SideX = GridX + W * Cell + 12f; // preview + swatches column.
        }

        private static readonly Color PanelBack = Ep1Theme.Deep, PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light, TextOff = Ep1Theme.Muted;
        protected override string Title { get { return Tr.T("โลโก้คลับ"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.50f; } }
        protected override bool IsDraggable { get { return true; } }

        private static readonly Color32[] Palette =
        {
            new Color32(0, 0, 0, 255),       new Color32(70, 74, 82, 255),   new Color32(140, 145, 152, 255),
            new Color32(255, 255, 255, 255), new Color32(170, 24, 28, 255),  new Color32(240, 80, 70, 255),
            new Color32(180, 100, 20, 255),  new Color32(245, 190, 60, 255), new Color32(30, 110, 40, 255),
            new Color32(90, 200, 90, 255),   new Color32(20, 70, 150, 255),  new Color32(80, 160, 240, 255),
            new Color32(90, 40, 140, 255),   new Color32(200, 110, 220, 255),new Color32(120, 70, 30, 255),
            new Color32(240, 200, 160, 255),
        };

        private Image[] cells;
        private Image[] swatchRings;
        private RawImage preview;
        private Texture2D previewTex;
        private readonly Color32[] pixels = new Color32[Design.W * Design.H];
        private int paletteIndex;
        // High-res cover picture sent along with the stamp; dropped as soon as the stamp is edited or overwritten.
        private byte[] hdPng;
        private Texture2D hdPreviewTex;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImg = back.gameObject.AddComponent<Image>();
            backImg.color = PanelBack;
            backImg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            TextAt(Body, "Hint", new Vector4(Design.Pad, 6f, Design.Width - Design.Pad * 2f, 24f),
                Tr.T("แตะช่องเพื่อระบายสีที่เลือก - ตราจะแสดงหน้าชื่อคลับบนหัวตัวละครทุกคน"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));

            // Pixel grid - 11 rows x 16 columns of tappable cells, stored row 0 = top (y goes down).
            cells = new Image[Design.W * Design.H];
            for (int row = 0; row < Design.H; row++)
            {
                for (int col = 0; col < Design.W; col++)
                {
                    int n = row * Design.W + col;
                    // Each cell is drawn 1 unit smaller than its step, leaving a 1-unit grid line.
                    Component gridCell = Place(Body, "C" + n, new Vector4(Design.GridX + col * Design.Cell, Design.GridY + row * Design.Cell, Design.Cell - 1f, Design.Cell - 1f)).gameObject.AddComponent<Image>();
                    Image img = (Image)gridCell; img.raycastTarget = true; cells[n] = img;
                    RanHudButton hb = gridCell.gameObject.AddComponent<RanHudButton>();
                    // The loop variable is shared across iterations, so a per-iteration copy is
                    // needed. Without it, every cell would paint the last index.
                    hb.Id = "mark_c" + n; hb.Init(img, null, null); int captured = n; hb.Released += delegate() { Paint(captured); };
                }
            }

            TextAt(Body, "PvTitle", new Vector4(Design.SideX, Design.GridY, 96f, 18f), Tr.T("ตัวอย่าง"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            // Point filtering keeps each stamp pixel a sharp block when the 16x11 texture is shown
            // at 4x.
            previewTex = new Texture2D(Design.W, Design.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            RectTransform pv = Place(Body, "Preview", new Vector4(Design.SideX, Design.GridY + 20f, Design.W * 4f, Design.H * 4f));
            preview = pv.gameObject.AddComponent<RawImage>(); preview.texture = previewTex; preview.raycastTarget = false;
            RanPartyWindowParts.Outline(pv, PanelEdge);

            // Palette swatches - two columns x 8 rows at the preview column, under the little sprite.
            swatchRings = new Image[Palette.Length];
            // Swatches start at 34 + 20 + 44 + 12 = 110. Their 8 rows end at 314, inside the 321
            // height.
            float swTop = Design.GridY + 20f + Design.H * 4f + 12f;
            for (int i = 0; i < Palette.Length; i++)
            {
                int col = i % 2, row = i / 2;
                RectTransform sw = Place(Body, "Sw" + i, new Vector4(Design.SideX + col * 26f, swTop + row * 26f, 22f, 22f));
                Image ring = sw.gameObject.AddComponent<Image>(); ring.color = Color.clear; ring.raycastTarget = true; swatchRings[i] = ring;
                RectTransform inner = Place(sw, "In", new Vector4(2f, 2f, 18f, 18f));
                Image core = inner.gameObject.AddComponent<Image>(); core.color = Palette[i]; core.raycastTarget = false;
                RanPartyWindowParts.Outline(inner, PanelEdge);
                RanHudButton hb = sw.gameObject.AddComponent<RanHudButton>(); hb.Id = "mark_sw" + i; hb.Init(ring, null, null);
                int captured = i; hb.Released += delegate() { SelectColor(captured); };
            }

            // Buttons sit at 34 + 11*21 + 16 = 281 and end at 313.
            float bottom = Design.GridY + Design.H * Design.Cell + 16f;
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft, null), Body, "Send", new Vector4(Design.Pad, bottom, 130f, 32f), Tr.T("บันทึกโลโก้"), Color.white, Submit);
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft, null), Body, "Fill", new Vector4(Design.Pad + 138f, bottom, 96f, 32f), Tr.T("เทพื้น"), new Color(0.85f, 0.85f, 0.85f), FillAll);
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft, null), Body, "LoadFile", new Vector4(Design.Pad + 242f, bottom, 100f, 32f), Tr.T("เลือกรูป"), new Color(0.85f, 0.85f, 0.85f), PickFromDevice);
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft, null), Body, "Close2", new Vector4(Design.Pad + 340f, bottom, Design.Width - (Design.Pad * 2f + 340f), 32f), Tr.T("ปิด"), new Color(0.85f, 0.85f, 0.85f), Hide);

            // Server feedback on the upload - a success closes the window.
            RanClubClient.MarkUploadFb += OnUploadFb;
            // However the window closes, the club's current mark is announced again.
            Closed += delegate { RanClubClient.RaiseMarkChanged(RanClubClient.ClubId); };
            // This selects the first palette colour and draws its ring. It must run after
            // swatchRings is filled.
            SelectColor(0);
        }

        /// <summary>
        /// MarkUploadFb is static and would otherwise keep calling into a destroyed window.
        /// </summary>
        private void OnDestroy() { RanClubClient.MarkUploadFb -= OnUploadFb; if (previewTex != null) UnityEngine.Object.Destroy(previewTex); }

        /// <summary>Open for editing, starting from the club's current mark if there is one (else blank).</summary>
        public void ShowEditor()
        {
            DropHd();
            byte[] cur = RanClubClient.MyMarkRaw();
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = cur != null ? new Color32(cur[i * 4 + 2], cur[i * 4 + 1], cur[i * 4], 255) : new Color32(24, 26, 30, 255);
            Show();
            // RedrawAll does nothing until BuildContent has created the cells.
            RedrawAll();
        }

        /// <summary>Paint a cell with the active palette colour.</summary>
        private void Paint(int index)
        {
            DropHd();
            // Only this cell and the preview are refreshed, not the whole grid.
            pixels[index] = Palette[paletteIndex];
            cells[index].color = pixels[index];
            RedrawPreview();
        }

        /// <summary>Fill every cell with the active palette colour (a quick flat background).</summary>
        private void FillAll()
        {
            DropHd();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Palette[paletteIndex];
            RedrawAll();
        }

        /// <summary>Once the stamp is edited, any high-res cover is dropped and the preview shows the stamp again.</summary>
        private void DropHd()
        {
            // The preview texture is swapped back only when a cover was present.
            if (hdPng == null) return;
            hdPng = null;
            if (preview != null) preview.texture = previewTex;
        }

        private void SelectColor(int index)
        {
            paletteIndex = index;
            for (int i = 0; i < swatchRings.Length; i++)
                swatchRings[i].color = i == index ? new Color(1f, 0.85f, 0.3f, 1f) : Color.clear;
        }

        private void RedrawAllKeepHd()
        {
            if (cells != null) for (int i = 0; i < pixels.Length; i++) cells[i].color = pixels[i];
            RedrawPreview();
        }

        private void RedrawAll()
        {
            // Unlike RedrawAllKeepHd, this skips the preview too while the grid is unbuilt.
            if (cells == null) return;
            for (int i = 0; i < pixels.Length; i++) cells[i].color = pixels[i];
            RedrawPreview();
        }

        /// <summary>Mirror the 16x11 grid (whose row 0 is the TOP cell) into the preview texture, which counts rows up from its bottom.</summary>
        private void RedrawPreview()
        {
            if (previewTex == null) return;
            Color32[] flip = new Color32[Design.W * Design.H];
            for (int row = 0; row < Design.H; row++) for (int col = 0; col < Design.W; col++)
                flip[(Design.H - 1 - row) * Design.W + col] = pixels[row * Design.W + col];
            previewTex.SetPixels32(flip);
            // No mipmaps are built, and the texture stays readable for later SetPixels32 calls.
            previewTex.Apply(false, false);
        }

        private void Submit()
        {
            // The high-res cover goes out first and is sent even when null. The stamp always
            // follows.
            RanClubClient.SendMarkHdChange(hdPng);
            byte[] raw = new byte[Design.W * Design.H * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Wire layout is 4 bytes per pixel in B, G, R order, with the fourth byte always
                // 0. 176 pixels make 704 bytes. ShowEditor reads the same order back.
                raw[i * 4] = pixels[i].b; raw[i * 4 + 1] = pixels[i].g; raw[i * 4 + 2] = pixels[i].r; raw[i * 4 + 3] = 0;
            }
            RanClubClient.SendMarkChange(raw);
        }

        private void PickFromDevice()
        {
            RanFilePicker.PickImage(delegate(string path)
            {
                if (path == null) return;
                LoadImageFile(path);
            });
        }

        /// <summary>Bring a PNG/JPG off disk into the grid: average-downsample to 16x11, flip to match the stored
        /// orientation, write the pixels in.</summary>
        private void LoadImageFile(string found)
        {
            // LoadImage resizes this texture to the decoded image, so the starting 2x2 size is
            // only a placeholder.
            Texture2D src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            byte[] raw;
            try { raw = File.ReadAllBytes(found); }
            catch (Exception ex) { RanHudMobile.Instance?.ShowNotice(Tr.T("อ่านไฟล์ไม่ได้: ") + ex.Message); UnityEngine.Object.Destroy(src); return; }
            if (!src.LoadImage(raw)) { RanHudMobile.Instance?.ShowNotice(Tr.T("ไฟล์ต้องเป็น PNG หรือ JPG")); UnityEngine.Object.Destroy(src); return; }
            Color32[] sp = src.GetPixels32();
            int sw = src.width, sh = src.height;
            for (int row = 0; row < Design.H; row++) for (int col = 0; col < Design.W; col++)
            {
                // Each cell averages its own column band. For example, a 32-wide source gives cell
                // 3 the columns 6..7. With a source narrower than 16, Max keeps at least one
                // column so n is never 0 and the division below is safe.
                int x0 = col * sw / Design.W, x1 = Mathf.Max(x0 + 1, (col + 1) * sw / Design.W);
                // Texture rows count up from the bottom, so grid row 0 (top) reads the top band.
                // For example, with sh = 22, row 0 covers y 20..21 and row 10 covers y 0..1.
                int yB = (Design.H - 1 - row) * sh / Design.H, yT = Mathf.Max(yB + 1, (Design.H - row) * sh / Design.H);
                int r = 0, g = 0, b = 0, n = 0;
                for (int y = yB; y < yT; y++) for (int x = x0; x < x1; x++) { Color32 c = sp[y * sw + x]; r += c.r; g += c.g; b += c.b; n++; }
                pixels[row * Design.W + col] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), 255);
            }
            UnityEngine.Object.Destroy(src);
            hdPng = null; // the shrunk stamp replaces any high-res cover
            // The KeepHd variant is used here because it redraws the preview even before the grid
            // cells exist.
            RedrawAllKeepHd();
            RanHudMobile.Instance?.ShowNotice(Tr.T("ย่อรูปเป็นตรา 16x11 แล้ว - กดบันทึกโลโก้เพื่อใช้"));
        }

        /// <summary>
        /// Only feedback code 1 closes the editor. Any other value leaves it open for another try.
        /// </summary>
        private void OnUploadFb(int fb) { if (fb == 1) Hide(); }
    }
}
