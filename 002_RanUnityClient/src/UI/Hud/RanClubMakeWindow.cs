using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The NPC's "form a club" prompt and its name field, also used for the rank-up prompt.
    /// Every colour and metric derives from the client's own <see cref="Ep1Theme"/>.
    /// </summary>
    public sealed class RanClubMakeWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;

        /// <summary>Reference-space metrics, declared against Design Width x Height.</summary>
        private static class Design
        {
            public const float Width = 420f;
            public const float Height = 250f;
            public const float Pad = 12f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }

        private int npcGaeaId;
        private bool rankUpMode;
        private UnityEngine.UI.Text message;
        private RectTransform fieldRt;
        private UnityEngine.UI.InputField nameField;

        protected override string Title { get { return Tr.T("สร้างคลับ"); } }

        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.56f; } }
        // A fixed, non-draggable panel.
        protected override bool IsDraggable { get { return false; } }

        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // prompt text
            message = TextAt(Body, "Msg", new Vector4(Design.Pad, 6f, Design.Width - Design.Pad * 2f, 100f), string.Empty, TextAnchor.MiddleCenter, TextOn);
            message.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            message.horizontalOverflow = HorizontalWrapMode.Wrap;

            // editor (hidden during rank-up mode — ShowRankUp flips it off, ShowMake back on)
            fieldRt = Place(Body, "Field", new Vector4(Design.Pad, 112f, Design.Width - Design.Pad * 2f, 40f));
            var fieldBg = fieldRt.gameObject.AddComponent<Image>();
            fieldBg.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            fieldBg.raycastTarget = true;
            RanPartyWindowParts.Outline(fieldRt, RowEdge);
            // The text is inset 8 on each side, giving 420 - 24 - 16 = 380 wide.
            var fieldText = TextAt(fieldRt, "Text", new Vector4(8f, 0f, Design.Width - Design.Pad * 2f - 16f, 40f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            fieldText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            // Rich text is off so that typed markup characters display as typed.
            fieldText.supportRichText = false;
            nameField = fieldRt.gameObject.AddComponent<UnityEngine.UI.InputField>();
            nameField.textComponent = fieldText;
            // The 10-character cap applies to the raw text, before OnOk trims spaces.
            nameField.characterLimit = 10;
            nameField.lineType = UnityEngine.UI.InputField.LineType.SingleLine;

            // Ok / Cancel
            var y = 194f;
            // Buttons at 82 and 218, each 120 wide with a 16 gap, leave 82 on each side of the 420
            // width.
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), Body, "Ok", new Vector4(82f, y, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PRIVATE_MARKET_MAKE_BUTTON", 0), Color.white, OnOk);
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), Body, "Cancel", new Vector4(218f, y, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PRIVATE_MARKET_MAKE_BUTTON", 1), new Color(0.85f, 0.85f, 0.85f), () => Hide());
        }

        /// <summary>Opens this window for the NPC's "form a club" dialogue step — prompt + name editor.</summary>
        public void ShowMake(int gaeaId)
        {
            rankUpMode = false;
            // The figures 5, 15 and 300000 are only displayed, not checked here; {2:n0} adds group
            // separators, as in 300,000.
            npcGaeaId = gaeaId;
            // The NPC's prompt followed by the conditions for forming a club.
            message.text = RanGameText.Get("CLUB_MAKE_OPEN_MESSAGE") + "\n" +
                           Tr.F("ต้องเป็นหัวปาร์ตี้ที่มีสมาชิก {0} คนขึ้นไป (ออนไลน์ สำนักเดียวกัน ยังไม่มีคลับ) · Lv.{1}+ · {2:n0} ทอง ; ทุกคนในปาร์ตี้เข้าคลับพร้อมกัน", 5, 15, 300000L);
            // Turned back on because ShowRankUp hides the editor row.
            fieldRt.gameObject.SetActive(true);
            // Clears any name left from an earlier open.
            if (nameField != null) nameField.text = string.Empty;
            Show();
            // Focus the name box so the player can type straight away.
            if (nameField != null) nameField.ActivateInputField();
        }

        /// <summary>Opens this same window for the rank-up prompt — prompt only, no name editor.</summary>
        public void ShowRankUp(int gaeaId)
        {
            rankUpMode = true;
            npcGaeaId = gaeaId;
            // The CLUB_GRADE index is clamped to 0..9, so at rank 9 or higher the label stays at
            // grade 9.
            int nextRank = RanClubClient.Rank + 1;
            message.text = Tr.F("เลื่อนระดับคลับเป็น {0}?", RanGameWord.Get("CLUB_GRADE", Mathf.Clamp(nextRank, 0, 9)));
            // hide only the editor row
            fieldRt.gameObject.SetActive(false);
            Show();
        }

        private void OnOk()
        {
            // The flag set by the last Show call decides the action, not what the player sees in
            // the field.
            if (rankUpMode)
            {
                // Only the club master may rank the club up.
                if (!RanClubClient.IsMaster)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("เฉพาะหัวหน้าคลับเท่านั้นที่เลื่อนระดับคลับได้"));
                    // Returns without hiding, so the prompt stays open after the notice.
                    return;
                }
                RanClubClient.RankUp(npcGaeaId);
                Hide();
                return;
            }

            // Trimmed, so a name of only spaces counts as empty and the trimmed form is what gets
            // sent.
            string clubName = nameField != null ? nameField.text.Trim() : string.Empty;
            if (clubName.Length == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("กรุณาใส่ชื่อสโมสร"));
                // Returns without hiding so the player can type a name and retry.
                return;
            }

            RanClubClient.CreateClub(npcGaeaId, clubName);
            Hide();
        }
    }
}
