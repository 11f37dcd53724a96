using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanPartyInviteWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private Text text;
        private RanPartyClient.InviteInfo shown;

        protected override string Title
        {
            get { return RanGameWord.Get("PARTY_NAME_STATIC", 0); }
        }

        protected override Vector2 ClientSize
        {
            get { return new Vector2(320f, 180f); }
        }

        protected override float HeightFraction
        {
            get { return 0.34f; }
        }

        protected override bool IsDraggable
        {
            get { return false; }
        }

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, 320f, 180f));
            Image bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            text = TextAt(
                Body,
                "Text",
                new Vector4(10f, 8f, 300f, 96f),
                string.Empty,
                TextAnchor.MiddleCenter,
                TextOn);
            // The font scales with the window but never drops below MinFont; at Scale 2 it is 26.
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(text, 1);

            // The buttons share one row: 126 + 44 = 170 of 180 high, and x 32–152 and 168–288
            // leave 32 at each side of 320.
            float yButton = 126f;
            RanPartyWindowParts.RectButton(
                Place,
                Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body,
                "Yes",
                new Vector4(32f, yButton, 120f, 44f),
                RanPartyWindowParts.Yes,
                Color.white,
                () => Answer(true));
            RanPartyWindowParts.RectButton(
                Place,
                Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body,
                "No",
                new Vector4(168f, yButton, 120f, 44f),
                RanPartyWindowParts.No,
                new Color(0.85f, 0.85f, 0.85f),
                () => Answer(false));
            // Closing the prompt any other way counts as a decline.
            Closed += () => Answer(false);
        }

        private void OnEnable()
        {
            RanPartyClient.InviteCleared += OnInviteCleared;
        }

        private void OnDisable()
        {
            // The event is static, so it must be unhooked here or it would keep calling a disabled
            // window.
            RanPartyClient.InviteCleared -= OnInviteCleared;
        }

        private void Update()
        {
            // The invite is ticked only while the prompt is open.
            if (IsOpen)
            {
                RanPartyClient.TickInvite();
            }
        }

        public void ShowInvite(RanPartyClient.InviteInfo invite)
        {
            // A null invite is ignored and the previous text stays.
            if (invite == null)
            {
                return;
            }

            shown = invite;
            string who = Ep7Net.Printf(RanGameText.Get("PARTY_TAR"), RanCharName.Display(invite.MasterName));
            text.text = who
                + "\n[" + RanGameWord.Get("PARTY_MODAL_CONDITION", 0) + ":" + invite.Option.ItemWord + "]"
                + "[" + RanGameWord.Get("PARTY_MODAL_CONDITION", 1) + ":" + invite.Option.MoneyWord + "]"
                + (invite.Option.Private ? "[" + RanPartyOption.PrivateWord + "]" : string.Empty);
            Show();
        }

        /// <summary>
        /// Clearing shown before answering or hiding makes any later call, such as the Closed
        /// handler, return early, so an invite gets at most one answer.
        /// </summary>
        private void Answer(bool accept)
        {
            if (shown == null)
            {
                return;
            }

            shown = null;
            // If the client no longer holds a pending invite, the prompt only hides and sends
            // nothing.
            if (RanPartyClient.PendingInvite != null)
            {
                RanPartyClient.AnswerInvite(accept);
            }

            Hide();
        }

        private void OnInviteCleared()
        {
            // Clearing shown first means a withdrawn or expired invite is never answered as a
            // decline when the prompt closes.
            shown = null;
            if (IsOpen)
            {
                Hide();
            }
        }

        private static class Design
        {
            public const float Width = 320f;
            public const float Height = 180f;
            public const float Pad = 10f;
            public const float TextY = 8f;
            public const float TextH = 96f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }
    }
}
