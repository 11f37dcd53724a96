/*
 * Shows a yes/no prompt tied to one skill-effect slot and, on yes, sends a reset request for that
 * slot through RanBuffClient. Ask stores the slot and the question text, then opens the window.
 * Both buttons built in BuildContent go through Answer, which clears the stored slot before hiding
 * and sends only when the answer is yes and a slot is held. Closing the window any other way also
 * clears the slot, so a later answer cannot act on an old question.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The asking window for cancelling an active skill from its buff icon.</summary>
    public sealed class RanBuffCancelWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 320f;
            public const float Height = 170f;
            public const float Pad = 10f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;

        private static readonly Color PanelEdge = Ep1Theme.Raised;

        private Text text;

        /// <summary>
        /// A value of -1 means no question is pending. Ask sets it, and both Answer and the Closed
        /// handler reset it.
        /// </summary>
        private int slot = -1;
        protected override string Title
        {
            get
            {
                return RanGameText.Get("SKILLFACT_LIFETIME");
            }
        }

        protected override Vector2 ClientSize
        {
            get
            {
                return new Vector2(Design.Width, Design.Height);
            }
        }

        protected override float HeightFraction
        {
            get
            {
                return 0.4f;
            }
        }

        protected override bool IsDraggable
        {
            get
            {
                return false;
            }
        }

        protected override void BuildContent()
        {
            RectTransform rectTransform = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image image = rectTransform.gameObject.AddComponent<Image>();
            image.color = RanBuffCancelWindow.PanelBack;
            image.raycastTarget = false;
            RanPartyWindowParts.Outline(rectTransform, RanBuffCancelWindow.PanelEdge);
            text = TextAt(Body, "Text", new Vector4(10f, 8f, Design.Width - Design.Pad * 2f, 90f), string.Empty, TextAnchor.MiddleCenter, Color.white);
            // The font size scales with the window, so Scale 2 gives 26, but it never drops below
            // MinFont.
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            float num = 116f;
            // Yes sits at x 32 (Pad*2+12) and No at x 168 (320-120-20-12), mirrored inside the
            // 320-wide body. Both start at y 116, under the 90-high text area.
            RanPartyWindowParts.RectButton((RectTransform pp, string nn, Vector4 ww) => Place(pp, nn, ww), Scale, (RectTransform pp, string nn, Vector4 ww, string cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), Body, "Yes", new Vector4(Design.Pad * 2f + 12f, num, Design.ButtonW, Design.ButtonH), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), Color.white, delegate
            {
                Answer(true);
            });
            RanPartyWindowParts.RectButton((RectTransform pp, string nn, Vector4 ww) => Place(pp, nn, ww), Scale, (RectTransform pp, string nn, Vector4 ww, string cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), Body, "No", new Vector4(Design.Width - Design.ButtonW - Design.Pad * 2f - 12f, num, Design.ButtonW, Design.ButtonH), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f), delegate
            {
                Answer(false);
            });
            Closed += delegate
            {
                slot = -1;
            };
        }

        /// <summary>Shows the confirmation for a fact slot with the given text.</summary>
        public void Ask(int factSlot, string question)
        {
            slot = factSlot;
            text.text = question;
            Show();
        }

        private void Answer(bool yes)
        {
            // The slot is copied and cleared before Hide, so its value survives even if hiding
            // raises Closed, whose handler resets slot to -1.
            int num = slot;
            slot = -1;
            Hide();
            if (yes && num >= 0)
            {
                RanBuffClient.SendResetReq(num);
            }
        }
    }
}
