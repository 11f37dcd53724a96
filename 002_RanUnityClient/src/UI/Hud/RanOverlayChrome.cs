using RanUnityClient.Assets;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The atlas chrome for any in-game square popup: the window frame, a
    /// title bar, a drag strip and a fold toggle.
    /// A RanAtlasWindow builds onto this, and other windows use it directly,
    /// so there is ONE chrome.
    /// </summary>
    public static class RanOverlayChrome
    {
        /// <summary>Fraction of centre alpha so the atlas window frame shows through.</summary>
        public const float FrameAlpha = 0.88f;

        // ── exposed ingredients, for popups that build their own layout

        /// <summary>
        /// Skin an image as the EP1 window frame, preserving its current
        /// RectTransform/size. The atlas frame has a rounded border, so the
        /// popup does not also need a hand-drawn border on top of it.
        /// Falls back to the old back/border colours if the atlas is missing.
        /// </summary>
        public static void SkinFrame(Image image, float scale = 1f, float alpha = FrameAlpha)
        {
            // A null image is ignored, so callers may pass a lookup that found nothing.
            if (image == null) return;
            Sprite framed = RanHudSkin.WindowFrame;
            if (framed != null)
            {
                image.sprite = framed;
                image.type = Image.Type.Sliced;
                // Bigger windows sample the atlas centre instead of stretching corners.
                image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
                image.color = new Color(1f, 1f, 1f, alpha);
                return;
            }

            // The sprite is cleared so the flat fallback colour fills the whole rect.
            image.sprite = null;
            // Only the rgb of FallbackBack is used; alpha always comes from the caller.
            image.color = new Color(FallbackBack.r, FallbackBack.g, FallbackBack.b, alpha);
            RanPartyWindowParts.Outline(image.rectTransform, FallbackEdge);
        }

        /// <summary>The title bar across the top of `frame`. The title text is
        /// the caller's. Uses the atlas title bar.</summary>
        public static Image TitleBar(RectTransform frame, float barH)
        {
            var go = new GameObject("TitleBar", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(frame, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Full width and hung from the top edge, so the bar is barH tall whatever the frame's
            // height.
            rt.offsetMin = new Vector2(0f, -barH);
            rt.offsetMax = Vector2.zero;
            Image img = go.GetComponent<Image>();
            if (!RanHudSkin.SkinTitle(img, barH))
                img.color = FallbackTitle;
            // The bar takes no raycasts, so the drag strip and buttons sharing its area still get
            // the pointer.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Left inset for a title label, so text clears the corner
        /// art rather than sitting under it.</summary>
        public static float TitleIndent(float barH)
        {
            // A barH of 20 gives the 8 px floor; a barH of 40 gives 14.
            return Mathf.Max(8f, barH * 0.35f);
        }

        // ── ink for the title text
        public static readonly Color TitleInk = Ep1Theme.Light;

        private static readonly Color FallbackBack  = Ep1Theme.A(Ep1Theme.Panel, FrameAlpha);
        private static readonly Color FallbackTitle = Ep1Theme.A(Ep1Theme.Raised, 0.92f);
        private static readonly Color FallbackEdge  = Ep1Theme.CopperDeep;

        /// <summary>
        /// The window's drag strip — flush to the TOP, spanning the frame,
        /// leaving `reserveRight` free for the title-bar buttons.
        /// </summary>
        public static RectTransform Handle(RectTransform frame, float barH, float reserveRight, string key)
        {
            var go = new GameObject("TitleDragHandle", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(frame, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(0f, -barH);
            // The right end stops reserveRight short, so clicks on the title-bar buttons there
            // don't start a drag.
            rt.offsetMax = new Vector2(-reserveRight, 0f);

            var img = go.GetComponent<Image>();
            // The strip is fully transparent but stays a raycast target, so it is invisible yet
            // still catches the drag.
            img.color = new Color(0f, 0f, 0f, 0f);
            img.raycastTarget = true;

            RanDraggableWindow.Attach(frame, rt, key);
            return rt;
        }

        /// <summary>
        /// Fold toggle: collapses the popup to just its title bar, or back
        /// out. The caller keeps the returned mark and changes it on `onClick`.
        /// </summary>
        public static Text FoldButton(RectTransform frame, float barH, float size, Font font, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject("Fold", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(frame, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            // With a right-middle pivot, the button's right edge sits 4 px inside the frame and it
            // is centred on the bar.
            rt.anchoredPosition = new Vector2(-4f, -barH * 0.5f);
            rt.sizeDelta = new Vector2(size, size);

            var img = go.GetComponent<Image>();
            if (!RanHudSkin.SkinButton(img, false, 0.55f))
                img.color = new Color(1f, 1f, 1f, 0.08f);   // faint fallback when the atlas is missing
            img.raycastTarget = true;

            var btn = go.GetComponent<Button>();
            // No transition, so the skinned colour isn't tinted by the hover and press states.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(onClick);

            Text mark = RanDraggableWindow.Label(rt, "T", "−", Mathf.RoundToInt(size * 0.6f),
                                                 TextAnchor.MiddleCenter, TitleInk);
            // A null font keeps the label's own font.
            mark.font = font != null ? font : mark.font;
            mark.fontStyle = FontStyle.Bold;
            RanDraggableWindow.Stretch(mark.rectTransform);
            return mark;
        }

        /// <summary>Remembered per window key and character.</summary>
        public static bool GetFolded(string key)
        {
            // The key includes the character number, so each character folds separately. A key
            // that was never set reads as unfolded.
            return PlayerPrefs.GetInt($"Ran_Win_{key}_{GameSession.ChaNum}_fold", 0) != 0;
        }

        public static void SetFolded(string key, bool folded)
        {
            PlayerPrefs.SetInt($"Ran_Win_{key}_{GameSession.ChaNum}_fold", folded ? 1 : 0);
            // The value is written at once, so a crash doesn't lose it.
            PlayerPrefs.Save();
        }
    }
}
