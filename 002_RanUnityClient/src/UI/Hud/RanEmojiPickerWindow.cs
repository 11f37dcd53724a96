using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The picker behind chat's emoticon button: a grid of the emoji art the client ships.
    /// Tapping one inserts the code as text, so "a sticker you can send" is still a line of chat
    /// and the wire format does not change.
    /// </summary>
    public sealed class RanEmojiPickerWindow : RanAtlasWindow
    {
        protected override string Title { get { return Tr.T("อิโมจิ"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.62f; } }
        // It floats above the chat strip, so the window's own drag has nothing useful to do and
        // would only steal the scroll.
        protected override bool IsDraggable { get { return false; } }

        protected override void BuildContent()
        {
            // A GridLayoutGroup + ContentSizeFitter measures the content it was actually given and
            // keeps the pane scrollable whatever the cell shape does.
            RectTransform pane = Place(Body, "Scroll", new Vector4(0f, 0f, Design.Width, Design.Height));
            // Vertical only, clamped, so the grid never drifts sideways or overshoots its ends.
            ScrollRect scroll = pane.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;

            GameObject vpObj = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            vpObj.transform.SetParent(pane, false);
            RectTransform vp = (RectTransform)vpObj.transform;
            vp.anchorMin = Vector2.zero; vp.anchorMax = Vector2.one;
            vp.offsetMin = Vector2.zero; vp.offsetMax = Vector2.zero;
            // An almost invisible fill still takes raycasts, so drags between cells scroll the
            // pane.
            vpObj.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
            scroll.viewport = vp;

            GameObject gridObj = new GameObject("Grid", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
            gridObj.transform.SetParent(vp, false);
            RectTransform grid = (RectTransform)gridObj.transform;
            // Stretched across the top with a top pivot, the grid grows downward and opens
            // scrolled to the first row.
            grid.anchorMin = new Vector2(0f, 1f); grid.anchorMax = new Vector2(1f, 1f);
            grid.pivot = new Vector2(0.5f, 1f);
            grid.offsetMin = Vector2.zero; grid.offsetMax = Vector2.zero;
            scroll.content = grid;

            GridLayoutGroup layout = gridObj.GetComponent<GridLayoutGroup>();
            // Cells, gaps and padding all follow Scale: at 1.5 that is 96, 12 and 15.
            float cell = Design.Cell * Scale;
            float gap = Design.Gap * Scale;
            int pad = Mathf.RoundToInt(Design.Pad * Scale);
            layout.cellSize = new Vector2(cell, cell);
            layout.spacing = new Vector2(gap, gap);
            layout.padding = new RectOffset(pad, pad, pad, pad);
            layout.childAlignment = TextAnchor.UpperLeft;
            ContentSizeFitter fit = gridObj.GetComponent<ContentSizeFitter>();
            // Width follows the viewport through the anchors; only the height is fitted to the
            // rows.
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            foreach (int code in RanChatEmoji.All)
            {
                Sprite art = RanChatEmoji.SpriteOf(code);
                // Codes without art are skipped, so every cell shown can be drawn.
                if (art == null) continue;
                GameObject cellObj = new GameObject(string.Format("e{0:x}", code),
                    typeof(RectTransform), typeof(Image), typeof(Button));
                cellObj.transform.SetParent(grid, false);
                Image img = cellObj.GetComponent<Image>();
                img.sprite = art; img.preserveAspect = true;
                int captured = code;
                Button b = cellObj.GetComponent<Button>();
                b.targetGraphic = img;
                b.onClick.AddListener(delegate
                {
                    // The code becomes its UTF-16 text. char.ConvertFromUtf32 throws for
                    // surrogates or values above 0x10FFFF, so the table must hold only valid code
                    // points.
                    RanHudMobile.Instance?.InsertChatText(char.ConvertFromUtf32(captured));
                    // One pick closes the picker.
                    Hide();
                });
            }
        }

        static class Design
        {
            public const float Width = 540f, Height = 470f;
            public const float Cell = 64f, Gap = 8f, Pad = 10f;
        }
    }
}
