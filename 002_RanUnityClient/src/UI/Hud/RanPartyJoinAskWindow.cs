/*
 * Holds one pending join request at a time for the party master and makes sure each asker gets at
 * most one answer. ShowAsk records the asker, fills the prompt and shows the window. Yes, No and
 * closing all end in Answer, which sends the reply and hides the window.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The master's prompt when someone asks from the party finder to join: who, their level,
    /// class and school, and accept or refuse. Closing it any other way refuses.
    /// </summary>
    public sealed class RanPartyJoinAskWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private Text text;
        // 0 once answered, so an asker gets one answer at most.
        private int asker;

        protected override string Title => RanGameWord.Get("PARTY_NAME_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(320f, 180f);
        protected override float HeightFraction => 0.34f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, 320f, 180f));
            Image bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);
            text = TextAt(Body, "Text", new Vector4(10f, 8f, 300f, 96f), string.Empty, TextAnchor.MiddleCenter, TextOn);
            // The text scales with the window but never drops below MinFont: 13 at scale 0.8 gives
            // 10 unless MinFont is higher.
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(text, 1);
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft), Body,
                "Yes", new Vector4(32f, 126f, 120f, 44f), RanPartyWindowParts.Yes, Color.white, () => Answer(true));
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft), Body,
                "No", new Vector4(168f, 126f, 120f, 44f), RanPartyWindowParts.No, new Color(0.85f, 0.85f, 0.85f), () => Answer(false));
            Closed += () => Answer(false);
        }

        public void ShowAsk(int chaNum, string name, int level, int classIndex)
        {
            // A second ask replaces the first, which is refused rather than left hanging.
            if (asker != 0 && asker != chaNum) RanPartyClient.SendJoinAskAnswer(asker, false);
            // Asking again with the same chaNum only refreshes the text, and no answer is sent for
            // it.
            asker = chaNum;
            int school = RanPartyClient.JoinAskSchool(chaNum);
            // A negative school from JoinAskSchool leaves the school name off.
            text.text = Tr.F("{0} ขอเข้าร่วมปาร์ตี้", RanCharName.Display(name))
                + "\nLv." + level + "  " + RanCharClassWord.Full(classIndex)
                + (school >= 0 ? "  " + RanCtfWarClient.SchoolNameOf(school) : string.Empty);
            Show();
        }

        private void Answer(bool accept)
        {
            if (asker == 0) return;
            int who = asker;
            // asker is cleared before the reply and the hide, so a later Closed or a second button
            // press finds 0 and does nothing.
            asker = 0;
            RanPartyClient.SendJoinAskAnswer(who, accept);
            Hide();
        }
    }
}
