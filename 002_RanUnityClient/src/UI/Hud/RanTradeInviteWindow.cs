/*
 * Shows one incoming trade invite and turns the player's choice into a single reply to
 * RanTradeClient. ShowInvite stores the invite, fills in the question and opens the window. The
 * Yes button, the No button and closing the window all go through Answer, which replies only while
 * an invite is shown and the client still has one pending. While enabled, the window listens for
 * RanTradeClient.InviteCleared, so a withdrawn invite closes it without a reply. While open, it
 * ticks the client's invite every frame.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The incoming trade request: a 320x160 window titled with TRADE_NAME_STATIC, the
    /// TRADE_TAR question naming the requester wrapped over its 300px text strip, and
    /// Yes/No buttons. Closing the window answers No. RanTradeClient holds the pending offer.
    /// </summary>
    public sealed class RanTradeInviteWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 320f, Height = 160f;
            public const float Pad = 10f;
            public const float TextY = 8f;
            public const float TextH = 80f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;

        protected override string Title => RanGameWord.Get("TRADE_NAME_STATIC");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.38f;
        protected override bool IsDraggable => false;

        private Text text;
        private RanTradeClient.InviteInfo shown;

        protected override void BuildContent()
        {
            RectTransform panel = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image back = panel.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            RanBagGrid.Outline(panel, PanelEdge);

            // The strip is inset by Pad on both sides, so 320 - 2 × 10 leaves 300px for the
            // wrapped question.
            text = TextAt(Body, "Text", new Vector4(Design.Pad, Design.TextY, Design.Width - 2f * Design.Pad, Design.TextH),
                string.Empty, TextAnchor.MiddleCenter, TextOn);
            // The 13px base size is scaled and never drops below MinFont; at Scale 0.8 it rounds
            // 10.4 to 10 before that floor applies.
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(text);

            // 160 - 54 puts the 44px buttons at y 106, ending 10px above the bottom. Placing them
            // at x 32 and 168 with width 120 leaves 32px at each side and 16px between them.
            float y = Design.Height - 54f;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                Body, "Yes", new Vector4(32f, y, 120f, 44f), Ep7YesNo.Yes, Color.white, () => Answer(true));
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                Body, "No", new Vector4(168f, y, 120f, 44f), Ep7YesNo.No, new Color(0.85f, 0.85f, 0.85f), () => Answer(false));

            // Closing counts as a refusal, but Answer's guard makes it a no-op once a button has
            // already answered.
            Closed += () => Answer(false);
        }

        private void OnEnable() { RanTradeClient.InviteCleared += OnInviteCleared; }

        private void OnDisable() { RanTradeClient.InviteCleared -= OnInviteCleared; }

        private void Update() { if (IsOpen) { RanTradeClient.TickInvite(); } }

        public void ShowInvite(RanTradeClient.InviteInfo invite)
        {
            if (invite == null)
            {
                return;
            }
            shown = invite;
            text.text = RanItemCustom.Printf(RanGameText.Get("TRADE_TAR"), RanCharName.Display(invite.MasterName));
            Show();
        }

        private void Answer(bool accept)
        {
            if (shown == null)
            {
                return;
            }
            // Cleared before replying and hiding, so any later Answer, including the Closed
            // handler, stops at the guard and the invite is answered at most once.
            shown = null;
            // The client may already have dropped the offer; then the window just hides without
            // sending a reply.
            if (RanTradeClient.PendingInvite != null)
            {
                RanTradeClient.AnswerInvite(accept);
            }
            Hide();
        }

        private void OnInviteCleared()
        {
            // With shown cleared first, an Answer triggered while hiding finds nothing to answer,
            // so a cleared invite is never refused.
            shown = null;
            if (IsOpen) { Hide(); }
        }
    }
}
