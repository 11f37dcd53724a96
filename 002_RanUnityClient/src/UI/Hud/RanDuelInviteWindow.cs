using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using ConftOption = RanUnityClient.World.RanPvpClient.ConftOption;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The duel / party duel / club duel window. Two senders, one window:
    /// the ASK ("X challenges you to a duel") is answered with accept or
    /// refuse and is refused by itself after 30 s; the REQUEST sends a
    /// challenge with its rule rows (recover count and the two HP states),
    /// which only the requester can change.
    /// </summary>
    public sealed class RanDuelInviteWindow : RanAtlasWindow
    {
        private Text text;
        private RectTransform yesButton;
        private RectTransform noButton;
        private Text yesLabel;
        private Text noLabel;

        private bool requestMode;   // the REQUEST window, not the ASK one

        private int askFrom;

        protected override string Title
        {
            // Word 0 is the request title and word 1 the ask title.
            get { return RanGameWord.Get("CONFT_MODAL_TITLE", requestMode ? 0 : 1); }
        }
        private float refuseAt;     // an unanswered ask is refused after 30 s
        private int reqType;
        private int reqTarget;
        private ConftOption option;
        private readonly Text[] values = new Text[4];

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = new Color(0.62f, 0.32f, 0.30f, 1f);
        private static readonly Color TextOn    = Ep1Theme.Light;
        private static readonly Color CellBack  = new Color(0.18f, 0.19f, 0.22f, 1f);

        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.55f; } }
        protected override bool IsDraggable { get { return false; } }

        // FIXED geometry scaled by one factor, so the rows keep the same
        // shape at any resolution.
        private static class Design
        {
            /// <summary>
            /// Design units, multiplied by Scale when placed.
            /// </summary>
            public const float Width = 380f, Height = 290f;
            public const float Pad = 10f;
            public const float TextY = 8f, TextH = 54f;
            public const float RowY = 70f, RowH = 34f, RowGap = 6f;
            public const float LabelW = 170f;
            public const float ButtonW = 120f, ButtonH = 44f;
        }

        // ── Build ─────────────────────────────────────────────────────
        protected override void BuildContent()
        {
            var backing = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var back = backing.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            RanPartyWindowParts.Outline(backing, PanelEdge);

            // The message, wrapped inside its box.
            text = TextAt(Body, "Text", new Vector4(Design.Pad, Design.TextY,
                                                    Design.Width - 2f * Design.Pad, Design.TextH),
                          string.Empty, TextAnchor.MiddleCenter, TextOn);
            // 13 scaled, but never below MinFont.
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(text);

            // One editable value row beside each condition label.
            for (int i = 0; i < 4; i++)
            {
                // The lambda captures this copy. A capture of the for-loop variable would see 4 in
                // every row.
                int row = i;
                // Rows start at 70, 110, 150 and 190, so the last ends at 224, above the buttons
                // at 236 (290 − 10 − 44).
                float y = Design.RowY + (i * (Design.RowH + Design.RowGap));
                // Rows 2 and 3 share condition word 2 and differ only by the (me)/(opponent)
                // suffix.
                string label = RanGameWord.Get("CONFT_MODAL_CONDITION", i == 3 ? 2 : i);
                if (i == 2) label += Tr.Pick(" (เรา)", " (me)");
                if (i == 3) label += Tr.Pick(" (คู่ต่อสู้)", " (opponent)");
                TextAt(Body, "Cond" + i, new Vector4(Design.Pad, y, 170, Design.RowH), label,
                       TextAnchor.MiddleLeft, TextOn).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

                // 10 pad + 170 label + 6 gap = 186. That leaves the value 380 − 186 − 10 = 184
                // wide.
                float x = 186;   // the value sits to the right of the label column
                var valueRow = RanPartyWindowParts.RectButton(Place, Scale, (rp, nn, ww, cc) => TextAt(rp, nn, ww, cc, TextAnchor.MiddleLeft), Body, "Value" + i, new Vector4(x, y, Design.Width - x - Design.Pad, Design.RowH), string.Empty, CellBack,
                    () => Step(row));
                values[i] = valueRow.GetComponentInChildren<Text>();
            }

            // Two buttons, one each side of the centre.
            float buttonY = Design.Height - Design.Pad - Design.ButtonH;
            // Yes spans 62–182 and No spans 198–318, each 8 from the centre at 190.
            yesButton = RanPartyWindowParts.RectButton(Place, Scale, (rp, nn, ww, cc) => TextAt(rp, nn, ww, cc, TextAnchor.MiddleLeft), Body, "Yes",
                new Vector4(Design.Width / 2f - Design.ButtonW - 8f, buttonY,
                            Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("MODAL_BUTTON", 2), Color.white, () => Answer(true));
            noButton = RanPartyWindowParts.RectButton(Place, Scale, (rp, nn, ww, cc) => TextAt(rp, nn, ww, cc, TextAnchor.MiddleLeft), Body, "No",
                new Vector4(Design.Width / 2f + 8f, buttonY,
                            Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("MODAL_BUTTON", 3), new Color(0.85f, 0.85f, 0.85f), () => Answer(false));
            yesLabel = yesButton.GetComponentInChildren<Text>();
            noLabel = noButton.GetComponentInChildren<Text>();

            // Closing the window counts as refusing the ask or cancelling the request. Answer's
            // guards make a second call send nothing.
            Closed += () => Answer(false);
        }

        private void Update()
        {
            // An unanswered ask is refused after 30 s.
            if (IsOpen && !requestMode && askFrom != 0 && Time.time >= refuseAt)
                Answer(false);
        }

        /// <summary>ASK — "X challenges you to a duel" (party / club variants by type).</summary>
        public void ShowAsk(int reqChaNum, string reqName)
        {
            requestMode = false;
            askFrom = reqChaNum;
            refuseAt = Time.time + 30f;
            option = RanPvpClient.PendingAskOption;
            // Type 3 is a club duel, 2 a party duel, and anything else a single duel.
            int type = RanPvpClient.PendingAskType;
            string askText =
                type == 3
                ? Tr.Pick(string.Concat(reqName, " ท้าดวลแบบคลับกับคุณ"), string.Concat(reqName, " challenges your club to a duel"))
                : type == 2
                    ? Tr.Pick(string.Concat(reqName, " ท้าดวลแบบปาร์ตี้กับคุณ"), string.Concat(reqName, " challenges your party to a duel"))
                    : Tr.Pick(string.Concat(reqName, " ท้าดวลกับคุณ"), string.Concat(reqName, " challenges you to a duel"));
            text.text = askText;
            SetTitle(Title);
            if (yesLabel != null) yesLabel.text = RanGameWord.Get("MODAL_BUTTON", 2);
            if (noLabel != null) noLabel.text = RanGameWord.Get("MODAL_BUTTON", 3);
            // The rule rows are refreshed before showing, so the previous opening's values never
            // flash.
            Redraw();
            Show();
        }

        /// <summary>REQUEST — challenge a player, party or club.</summary>
        public void ShowRequest(int type, int targetChaNum, string targetName)
        {
            requestMode = true;
            // Clearing askFrom makes the ask timeout and the ask reply ignore this opening.
            askFrom = 0;
            reqType = type;
            reqTarget = targetChaNum;
            // Start from the saved request rules.
            option = RanPvpClient.SavedRequestOption;
            // An empty or null name shows as "?".
            string titleWho = string.IsNullOrEmpty(targetName) ? "?" : targetName;
            string t = type == 3
                        ? Tr.Pick(string.Concat("ท้าดวลแบบคลับกับ ", titleWho), string.Concat("Club duel against ", titleWho))
                        : type == 2
                            ? Tr.Pick(string.Concat("ท้าดวลแบบปาร์ตี้กับ ", titleWho), string.Concat("Party duel against ", titleWho))
                            : Tr.Pick(string.Concat("ท้าดวลกับ ", titleWho), string.Concat("Duel against ", titleWho));
            text.text = t;
            SetTitle(Title);
            // Action buttons say REQUEST / CANCEL.
            if (yesLabel != null) yesLabel.text = RanGameWord.Get("MODAL_BUTTON", 0);
            if (noLabel != null) noLabel.text = RanGameWord.Get("MODAL_BUTTON", 1);
            Redraw();
            Show();
        }

        // ── rule rows ─────────────────────────────────────────────────

        private void Step(int row)
        {
            if (!requestMode) return; // the asker's rules are fixed; only the reply can differ
            switch (row)
            {
                case 1: option.Recover = Next(RanPvpClient.ConftRecoverTypes, option.Recover); break;
                case 2: option.HpRate = Next(RanPvpClient.ConftStateTypes, option.HpRate); break;
                case 3: option.TarHpRate = Next(RanPvpClient.ConftStateTypes, option.TarHpRate); break;
                // Row 0 (bound) has no step, so it can't be changed here and nothing is redrawn.
                default: return;
            }
            Redraw();
        }

        private static ushort Next(ushort[] list, ushort v)
        {
            // A value not in the list gives −1, so it restarts at the first entry. The last entry
            // wraps to the first. The list must not be empty.
            int i = System.Array.IndexOf(list, v);
            return list[(i + 1) % list.Length];
        }

        private static float Next(float[] list, float v)
        {
            // Matching is exact on floats. A value not exactly in the list restarts at the first
            // entry.
            int i = System.Array.IndexOf(list, v);
            return list[(i + 1) % list.Length];
        }

        private void Redraw()
        {
            if (values[0] != null) values[0].text = option.Bound ? Tr.Pick("เปิด", "On") :   Tr.Pick("ปิด", "Off");
            if (values[1] != null)
                values[1].text = option.Recover >= 65535
                                    ? RanGameWord.Get("UNLIMITED", 0)
                                    : option.Recover.ToString();
            if (values[2] != null) values[2].text = option.HpRate.ToString("0.0");
            if (values[3] != null) values[3].text = option.TarHpRate.ToString("0.0");
            // Only the request's rules are editable.
            Color tone = requestMode ? Color.white : new Color(0.75f, 0.77f, 0.80f);
            // Row 0 is skipped and keeps its colour, since it is never editable.
            for (int i = 1; i < 4; i++)
                if (values[i] != null) values[i].color = tone;
        }

        // ── Answers ───────────────────────────────────────────────────

        private void Answer(bool accept)
        {
            if (requestMode)
            {
                // Sent only when REQUEST is pressed, once per opening.
                int target = reqTarget;
                // The target is cleared before sending, so a later call for this opening, such as
                // the one from Closed, finds 0 and sends nothing.
                reqTarget = 0;
                if (accept && target != 0)
                    RanPvpClient.SendConfrontRequest(reqType, target, option);
                if (IsOpen) Hide();
                return;
            }

            if (askFrom == 0) return; // already answered (the ask can close us once)

            int from = askFrom;
            // Cleared before sending, so a second answer for the same ask is dropped by the check
            // above.
            askFrom = 0;
            // 1 accepts and 2 refuses.
            RanPvpClient.SendDuelAnswer(from, accept ? 1 : 2);
            if (IsOpen) Hide();
        }
    }
}
