using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// "Accept this club battle?" prompt. Every colour and metric derives from the client's own <see cref="Ep1Theme"/>.
    /// <para>
    /// It is opened with the challenger club's id, its name and the battle duration. Nothing is requested when it opens.
    /// </para>
    /// </summary>
    public sealed class RanClubBattleAskWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = new Color(0.62f, 0.42f, 0.28f, 1f);
        private static readonly Color TextOn = Ep1Theme.Light;

        /// <summary>Reference-space metrics, declared against Design Width x Height.</summary>
        private static class Design
        {
            public const float Width = 380f;
            public const float Height = 210f;
            public const float Pad = 10f;
            public const float TextY = 8f;
            public const float TextH = 120f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }

        private UnityEngine.UI.Text text;
        private int fromClub;
        private bool truce;
        private Action confirmAction;

        protected override string Title { get { return Tr.T("คำถาม"); } }

        // a yes/no prompt, not a list
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.44f; } }
        // A modal prompt that must be answered rather than dragged away.
        protected override bool IsDraggable { get { return false; } }

        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            // The background takes no raycasts, so it never intercepts pointer events meant for
            // the controls.
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // message
            text = TextAt(Body, "Text", new Vector4(10f, 8f, 360f, 120f), string.Empty, TextAnchor.MiddleCenter, TextOn);
            // Font size follows the window scale and is floored at MinFont; at Scale 2 this is 26.
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(text, 1);

            // buttons: Yes / No
            var buttonY = 156f;
            // Both buttons are 120 wide with a 16 gap, spanning 62..182 and 198..318. This leaves
            // 62 on each side of the 380 width, and the row ends at 200 of 210.
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), Body, "Yes", new Vector4(62f, buttonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("MODAL_BUTTON", 2), Color.white, () => Answer(true));
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), Body, "No", new Vector4(198f, buttonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("MODAL_BUTTON", 3), new Color(0.85f, 0.85f, 0.85f), () => Answer(false));

            // Closing the window counts as No.
            Closed += () => Answer(false);
        }

        /// <summary>A club has challenged us — we answer yes/no. The message states the duration the
        /// challenger set.</summary>
        public void ShowChallenge(int fromClubDbNum, string fromClubName, int minutes)
        {
            Show();
            fromClub = fromClubDbNum;
            truce = false;
            // Cleared so that Answer takes the club path and not a callback left over from
            // ShowConfirm. The message splits minutes into hours and remainder, so 90 shows as 1
            // hour and 30 minutes.
            confirmAction = null;
            // the window states the duration the challenger set, then asks yes/no
            if (text != null) text.text = Tr.F("สโมสร {0} ได้ส่งคำขอเล่นคลับแบทเทิล\nการสู้รบจะใช้เวลา {1} ชั่วโมงกับอีก {2} นาที\nจะเล่นด้วยไหม?", fromClubName, minutes / 60, minutes % 60);
        }

        /// <summary>A rival club is proposing an end to the fighting — this same window asks us to agree.
        /// The answer goes back through <see cref="RanClubBattleClient.AnswerTruce"/>, not
        /// <see cref="RanClubBattleClient.Answer"/>.</summary>
        public void ShowTruce(int fromClubDbNum, string fromClubName)
        {
            Show();
            fromClub = fromClubDbNum;
            // Makes Answer reply through AnswerTruce; ShowChallenge sets it back to false.
            truce = true;
            confirmAction = null;
            if (text != null) text.text = Tr.F("สโมสร {0} ได้ขอพักรบ\nคุณตกลงจะพักรบไหม?", fromClubName);
        }

        /// <summary>A generic yes/no confirmation, reusing this window's frame.</summary>
        /// <param name="question">The question to ask; the caller is responsible for
        /// its translation.</param>
        /// <param name="onYes">Run when the player answers Yes; the answer is consumed there.</param>
        public void ShowConfirm(string question, Action onYes)
        {
            Show();
            // Zero marks no pending club request, so with a null onYes either answer only hides
            // the window.
            fromClub = 0;
            confirmAction = onYes;
            if (text != null) text.text = question;
        }

        private void Answer(bool yes)
        {
            // A pending confirmation takes priority over any club request.
            if (confirmAction != null)
            {
                // The callback is copied out and cleared before Hide and before it runs. A second
                // Answer call, such as one from the Closed handler, therefore cannot run it again,
                // and No simply drops it.
                var action = confirmAction;
                confirmAction = null;
                Hide();
                if (yes) action();
                return;
            }

            // Zero means no club request is pending, so nothing is sent.
            if (fromClub != 0)
            {
                if (truce) RanClubBattleClient.AnswerTruce(fromClub, yes);
                else RanClubBattleClient.Answer(fromClub, yes);
            }
            // Reset before Hide so that a repeated Answer, including one from the Closed handler,
            // sends no second reply.
            fromClub = 0;
            Hide();
        }
    }

    /// <summary>
    /// "Challenge this club to a Club Battle" window. Every colour and metric derives from
    /// the client's own <see cref="Ep1Theme"/>.
    /// </summary>
    public sealed class RanClubBattleDeclareWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = new Color(0.62f, 0.42f, 0.28f, 1f);
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;

        /// <summary>Reference-space metrics, declared against Design Width x Height.</summary>
        private static class Design
        {
            public const float Width = 380f;
            public const float Height = 250f;
            public const float Pad = 10f;
            public const float RowH = 40f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }

        private UnityEngine.UI.Text clubNameText;
        private UnityEngine.UI.InputField hourField;
        private UnityEngine.UI.InputField minField;
        // Which club we are about to declare on — set by ShowDeclare before opening.
        private int targetClub;

        protected override string Title { get { return Tr.T("ขอท้าดวลแบบ Club Battle"); } }

        // a single confirmation prompt, not a list
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.52f; } }

        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // club name (read-only, set by ShowDeclare)
            TextAt(Body, "ClubLabel", new Vector4(10f, 12f, 110f, Design.RowH), Tr.T("ชื่อสโมสร"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            clubNameText = TextAt(Body, "ClubName", new Vector4(130f, 12f, 240f, Design.RowH), string.Empty, TextAnchor.MiddleLeft, TextOn);
            clubNameText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));

            // duration: two integer boxes
            TextAt(Body, "TimeLabel", new Vector4(10f, 62f, 150f, Design.RowH), Tr.T("ระยะเวลาท้าดวล"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            hourField = NumberField("Hour", new Vector4(160f, 62f, 66f, Design.RowH));
            TextAt(Body, "HourUnit", new Vector4(230f, 62f, 62f, Design.RowH), Tr.T("ชั่วโมง"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            minField = NumberField("Min", new Vector4(292f, 62f, 50f, Design.RowH));
            TextAt(Body, "MinUnit", new Vector4(346f, 62f, 34f, Design.RowH), Tr.T("นาที"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            // confirmation question
            var info = TextAt(Body, "Info", new Vector4(10f, 112f, 360f, 60f), Tr.T("คุณต้องการจะขอท้าดวลแบบ Club Battle หรือไม่ ?"), TextAnchor.MiddleCenter, TextOn);
            info.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            info.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Ok / Cancel
            var buttonY = 196f;
            // These are centred like the ask window's buttons: at 62 and 198 in a 380 width, with
            // the row ending at 240 of 250.
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), Body, "Ok", new Vector4(62f, buttonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("MODAL_BUTTON", 0), Color.white, OnOk);
            // Cancel only hides; targetClub stays set until ShowDeclare overwrites it on the next
            // open.
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), Body, "Cancel", new Vector4(198f, buttonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("MODAL_BUTTON", 1), new Color(0.85f, 0.85f, 0.85f), () => Hide());
        }

        /// <summary>An integer-only input box of up to four characters.</summary>
        private UnityEngine.UI.InputField NumberField(string name, Vector4 rect)
        {
            var rt = Place(Body, name, rect);
            var bg = rt.gameObject.AddComponent<Image>();
            bg.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            // The box takes raycasts so that a tap lands on the InputField and focuses it.
            bg.raycastTarget = true;
            RanPartyWindowParts.Outline(rt, RowEdge);
            // The text is inset 6 on each side, hence the width minus 12.
            var text = TextAt(rt, "Text", new Vector4(6f, 0f, rect.z - 12f, rect.w), string.Empty, TextAnchor.MiddleCenter, TextOn);
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            // Rich text is off so that typed markup characters display as typed.
            text.supportRichText = false;
            var field = rt.gameObject.AddComponent<UnityEngine.UI.InputField>();
            field.textComponent = text;
            // Four characters cap each box at 9999.
            field.characterLimit = 4;
            field.contentType = UnityEngine.UI.InputField.ContentType.IntegerNumber;
            field.lineType = UnityEngine.UI.InputField.LineType.SingleLine;
            return field;
        }

        /// <summary>Opens this window for a specific club and resets the duration.</summary>
        public void ShowDeclare(int targetClubDbNum, string targetClubName)
        {
            targetClub = targetClubDbNum;
            Show();
            if (clubNameText != null) clubNameText.text = targetClubName;
            // Default duration: 00h:10m.
            if (hourField != null) hourField.text = 0.ToString();
            if (minField != null) minField.text = 10.ToString();
        }

        private void OnOk()
        {
            // Zero means the window was not opened through ShowDeclare, or the declaration was
            // already sent; Ok then only hides.
            if (targetClub == 0) { Hide(); return; }

            int hours = 0;
            int minutes = 0;
            // TryParse leaves 0 on failure, so an empty box counts as zero.
            if (hourField != null) int.TryParse(hourField.text, out hours);
            if (minField != null) int.TryParse(minField.text, out minutes);
            // Hours fold into minutes, so 1 and 30 give 90. With four characters per box the total
            // stays well inside int range: 9999 and 9999 give 609939.
            int totalMinutes = hours * 60 + minutes;

            RanClubBattleClient.Declare(targetClub, totalMinutes);
            // Cleared so that a repeated Ok without reopening sends nothing.
            targetClub = 0;
            Hide();
        }
    }
}
