/*
 * Shows one pending club question (a join invitation, an authority hand-over or an alliance
 * invitation) and sends the yes or no answer back through RanClubClient. ShowAsk records which
 * question was asked and who sent it, fills in the prompt and opens the window. Answer dispatches
 * on that record, clears it and hides the window. Closing the window without pressing a button
 * also answers no.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    // ถามตอบคลับ: ชวนเข้าคลับ / มอบอำนาจ / ชวนพันธมิตร (ยอมรับ / ไม่ยอม)
    public sealed class RanClubAskWindow : RanAtlasWindow
    {
        /// <summary>
        /// Buttons sit at x 32 and 168, each 120 wide, leaving 32 on both sides and 16 between them
        /// in the 320 width. Their top is 180 - 10 - 44 = 126.
        /// </summary>
        private static class Design
        {
            public const float Width = 320f, Height = 180f, Pad = 10f;
            public const float TextY = 8f, TextH = 96f;
            public const float ButtonW = 120f, ButtonH = 44f;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;

        protected override string Title => RanGameWord.Get("CLUB_WINDOW_NAME_STATIC", 0); // คลับ
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.42f;
        protected override bool IsDraggable => false; // ค้างไว้จนกดตอบ

        private Text text;
        /// <summary>
        /// Type of the question awaiting an answer; it becomes -1 once the question has been
        /// answered.
        /// </summary>
        private int kind;
        /// <summary>
        /// Sender's character number, passed back with join and alliance answers; the authority
        /// answer does not use it.
        /// </summary>
        private int fromChaNum;

        protected override void BuildContent()
        {
            RectTransform backP = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image back = backP.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            RanPartyWindowParts.Outline(backP, PanelEdge);
            text = TextAt(Body, "Text", new Vector4(Design.Pad, Design.TextY, Design.Width - Design.Pad * 2f, Design.TextH),
                string.Empty, TextAnchor.MiddleCenter, TextOn);
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(text, 1);
            float buttonTop = Design.Height - Design.Pad - Design.ButtonH;
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft), Body, "Yes",
                new Vector4(32f, buttonTop, Design.ButtonW, Design.ButtonH), Ep7YesNo.Yes, Color.white,
                () => Answer(true));
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft), Body, "No",
                new Vector4(168f, buttonTop, Design.ButtonW, Design.ButtonH), Ep7YesNo.No, new Color(0.85f, 0.85f, 0.85f),
                () => Answer(false));
            // ออกจากหน้าจอโดยไม่ตอบ = ปฏิเสธ
            Closed += () => Answer(false);
        }

        // askKind: 0 ชวนเข้าคลับ NET_CLUB_JOIN_ASK_AF / 1 ยกมือบัญชาการ NET_CLUB_AUTHORITY_BRD_AF / 2 ชวนพันธมิตร NET_CLUB_ALLIANCE_ASK_AF
        public void ShowAsk(int askKind, int from, string fromName, string clubName)
        {
            // Any kind other than 0 or 1 shows the alliance text. The first two prompts come from
            // the game text table, with the sender's display name substituted.
            kind = askKind;
            fromChaNum = from;
            switch (askKind)
            {
                case 0:
                    text.text = RanItemCustom.Printf(RanGameText.Get("CLUB_JOIN_ASK"), clubName, RanCharName.Display(fromName));
                    break;
                case 1:
                    text.text = RanItemCustom.Printf(RanGameText.Get("CLUB_AUTHORITY_MEMBER_ASK"), RanCharName.Display(fromName));
                    break;
                default:
                    text.text = Tr.F("คลับ {0} ชวนเป็นพันธมิตร ตอบรับไหม?", clubName);
                    break;
            }
            Show();
        }

        private void Answer(bool yes)
        {
            switch (kind)
            {
                case 0:
                    RanClubClient.AnswerJoin(fromChaNum, yes);
                    break;
                case 1:
                    RanClubClient.AnswerHandOver(yes);
                    break;
                case 2:
                    RanClubClient.AnswerAlliance(fromChaNum, yes);
                    break;
            }
            // Clearing kind first means any later Answer call, such as the Closed handler after a
            // button answer, matches no case and sends nothing, so each question is answered once.
            kind = -1;
            Hide();
        }
    }
}
