/*
 * A single group chat window built on RanAtlasWindow. The static entry points create it once under
 * a root canvas, and later calls toggle or show that same instance. BuildContent lays out a
 * header, a scrolling member column, a scrolling log with an input row and Send button, and a
 * Leave button, then subscribes to RanGroupChatClient's Changed and Invited events. Redraw refills
 * every view from RanGroupChatClient.Active, and user actions go back out through that client's
 * Say, Quit, Kick and AnswerInvite. OnDestroy unsubscribes and clears the static instance, so the
 * next entry call builds a fresh window.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Group chat window: a member list, the chat log with its input row, and a Leave
    /// button. The room owner removes a member by tapping their name; guests can only
    /// leave.
    ///
    /// Built from <see cref="RanAtlasWindow"/> with absolute virtual-pixel placement.
    /// </summary>
    public sealed class RanGroupChatWindow : RanAtlasWindow
    {
        /// <summary>
        /// The one live window shared by all static entry points; OnDestroy sets it back to null.
        /// </summary>
        private static RanGroupChatWindow instance;

        /// <summary>
        /// The first call only creates the window under the given canvas. Later calls toggle the
        /// existing window and ignore the canvas argument.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            if (instance != null) { instance.Toggle(); return; }
            instance = Create<RanGroupChatWindow>(canvas);
        }

        public static void ToggleFromMenu()
        {
            // When no canvas can be found, nothing is created and the call does nothing.
            Transform canvas = FindCanvas();
            if (canvas != null) Toggle(canvas);
        }

        /// <summary>Opens the chat window straight onto room <paramref name="key"/> — used
        /// by the invite prompt's "Join" answer, since accepting an invite means the user
        /// wants to be looking at the room, not hunting for it.</summary>
        public static void OpenRoom(int key)
        {
            // Reuse the window, or create it under the best root canvas. If no canvas exists,
            // instance stays null and only the room selection below still happens.
            if (instance != null) instance.Show();
            else { Transform c = FindCanvas(); if (c != null) instance = Create<RanGroupChatWindow>(c); }
            if (instance != null) instance.Show();
            RanGroupChatClient.Select(key);
        }

        /// <summary>
        /// Prefers the existing window's parent. Otherwise it picks the root canvas with the
        /// highest sortingOrder: with roots at orders 0 and 10, the one at 10 wins, and on a tie
        /// the first one found is kept. Returns null when there is no root canvas.
        /// </summary>
        private static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            var all = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas c in all)
                if (c != null && c.isRootCanvas && (best == null || c.sortingOrder > best.sortingOrder)) best = c;
            return best != null ? best.transform : null;
        }

        /// <summary>
        /// Returns the existing window, or creates one when a canvas is given; returns null when
        /// neither is available.
        /// </summary>
        private static RanGroupChatWindow Ensure(Transform canvas)
        {
            if (instance == null && canvas != null) instance = Create<RanGroupChatWindow>(canvas);
            return instance;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color CardBack = Ep1Theme.Panel;
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        /// <summary>
        /// Send button fill; the red below fills the Leave button.
        /// </summary>
        private static readonly Color BtnGreen = new Color(0.22f, 0.55f, 0.30f, 1f);
        private static readonly Color BtnRed = new Color(0.55f, 0.24f, 0.24f, 1f);

        /// <summary>
        /// A pooled member row. ChaNum holds the member the row currently shows and is reassigned
        /// on each Redraw, so tap handlers read it at tap time.
        /// </summary>
        private sealed class MemberRow
        {
            public RectTransform Root;
            public Image Back;
            public Text Name;
            public RanHudButton Button;
            public int ChaNum;
        }

        // virtual-pixel layout — absolute sizes
        private static class Design
        {
            public const float Width = 600;
            public const float Height = 320;
            public const float Pad = 10;
            public const float ListW = 180;
            public const float RowH = 30;
            /// <summary>
            /// The log column starts after the list and two pads, and takes what is left: LogX =
            /// 180 + 20 = 200, LogW = 600 − 200 − 10 = 390.
            /// </summary>
            public const float LogX = ListW + Pad * 2;
            public const float LogW = Width - LogX - Pad;
            public const float InputH = 44;
            public const float SendW = 96;
            public const float FootH = 40;
        }

        protected override string Title => Tr.T("ห้องแชท");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.78f;

        /// <summary>
        /// The pool only grows. Rows beyond the current member count are hidden, not destroyed.
        /// </summary>
        private readonly List<MemberRow> rows = new List<MemberRow>();
        private RectTransform listContent;
        private Text logText;
        private Text headText;
        private InputField input;
        /// <summary>
        /// At most one invite prompt exists; CloseInvite and OnInvited keep this field in step with
        /// it.
        /// </summary>
        private RectTransform invitePanel;

        /// <summary>
        /// Widgets are built before subscribing and calling Redraw, because Redraw writes to
        /// headText, logText and listContent.
        /// </summary>
        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height)).gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;

            headText = TextAt(Body, "Head", new Vector4(Design.Pad, 6, Design.Width - Design.Pad * 2, 22),
                string.Empty, TextAnchor.MiddleLeft, Gold);
            // Font sizes here scale with Scale but never drop below MinFont.
            headText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));

            BuildMemberList();
            BuildLog();
            BuildFoot();

            // Both handlers are removed in OnDestroy; otherwise these events would keep calling
            // into a destroyed window.
            RanGroupChatClient.Changed += Redraw;
            RanGroupChatClient.Invited += OnInvited;
            Redraw();
        }

        /// <summary>An incoming room invite (GAME/GAME_GROUP_INVITE): shows an
        /// accept/decline prompt over the chat window.</summary>
        private void OnInvited(int roomKey, string ownerName)
        {
            // A new invite replaces any prompt still on screen.
            if (invitePanel != null) Destroy(invitePanel.gameObject);
            // Opens the window so the prompt can be seen.
            if (!IsOpen) Show();

            const float panelW = 340, panelH = 150;
            // Centred in the body: x = (600 − 340) / 2 = 130, y = (320 − 150) / 2 = 85.
            invitePanel = Place(Body, "Invite", new Vector4((Design.Width - panelW) / 2f, (Design.Height - panelH) / 2f, panelW, panelH));
            var bg = invitePanel.gameObject.AddComponent<Image>();
            bg.color = new Color(0.07f, 0.075f, 0.09f, 0.99f);
            // The panel catches taps, so the chat controls under it do not react while the prompt
            // is up.
            bg.raycastTarget = true;

            var label = TextAt(invitePanel, "Text", new Vector4(10, 12, panelW - 20, 66),
                Tr.F("{0} ชวนคุณเข้าห้องแชท", ownerName), TextAnchor.MiddleCenter, TextOn);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15 * Scale));
            label.horizontalOverflow = HorizontalWrapMode.Wrap;

            const float btnW = 130, btnH = 44;
            // btnY = 150 − 44 − 12 = 94. Yes sits at x = 170 − 130 − 8 = 32 and No at x = 178,
            // with 16 px between them.
            float btnY = panelH - btnH - 12;
            // Each button answers with the captured roomKey, then removes the prompt.
            RanPartyWindowParts.RectButton(
                Place, Scale,
                (p, n, w, cap) => TextAt(p, n, w, cap, TextAnchor.MiddleLeft),
                invitePanel, "Yes",
                new Vector4(panelW * 0.5f - btnW - 8, btnY, btnW, btnH),
                Tr.T("เข้าร่วม"), Color.white,
                () => { RanGroupChatClient.AnswerInvite(roomKey, accept: true); CloseInvite(); });
            RanPartyWindowParts.RectButton(
                Place, Scale,
                (p, n, w, cap) => TextAt(p, n, w, cap, TextAnchor.MiddleLeft),
                invitePanel, "No",
                new Vector4(panelW * 0.5f + 8, btnY, btnW, btnH),
                Tr.T("ปฏิเสธ"), new Color(0.85f, 0.85f, 0.85f),
                () => { RanGroupChatClient.AnswerInvite(roomKey, accept: false); CloseInvite(); });
        }

        /// <summary>
        /// The field is cleared so a later OnInvited does not try to destroy the panel again.
        /// </summary>
        private void CloseInvite()
        {
            if (invitePanel != null) Destroy(invitePanel.gameObject);
            invitePanel = null;
        }

        private void OnDestroy()
        {
            RanGroupChatClient.Changed -= Redraw;
            RanGroupChatClient.Invited -= OnInvited;
            if (instance == this) instance = null;
        }

        public override void Show()
        {
            base.Show();
            // Redraw skips a closed window, so a reopened window catches up on changes made while
            // it was closed.
            Redraw();
        }

        private void BuildMemberList()
        {
            const float headH = 32;
            // columnH = 320 − 32 − 10 − 40 − 6 = 232. The list ends at 264, which leaves 6 px
            // above the Leave button at y = 270.
            float columnH = Design.Height - headH - Design.Pad - Design.FootH - 6;

            var col = Place(Body, "Members", new Vector4(Design.Pad, headH, Design.ListW, columnH));
            var img = col.gameObject.AddComponent<Image>();
            img.color = CardBack;
            img.raycastTarget = true;
            // RectMask2D clips rows that scroll outside the column.
            col.gameObject.AddComponent<RectMask2D>();

            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(col, false);
            listContent = contentGo.GetComponent<RectTransform>();
            // Content is pinned to the top and stretches to the column width. The
            // ContentSizeFitter grows its height downward as rows are added, which gives the
            // ScrollRect something to scroll.
            listContent.anchorMin = new Vector2(0, 1);
            listContent.anchorMax = new Vector2(1, 1);
            listContent.pivot = new Vector2(0.5f, 1);
            listContent.offsetMin = Vector2.zero;
            listContent.offsetMax = Vector2.zero;

            var layout = contentGo.AddComponent<VerticalLayoutGroup>();
            // Spacing scales with Scale, but the 3 px padding does not.
            layout.spacing = 2f * Scale;
            layout.padding = new RectOffset(3, 3, 3, 3);
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            // Row height comes from each row's LayoutElement.preferredHeight, set in BuildRow;
            // width is stretched to fill.
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            contentGo.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = col.gameObject.AddComponent<ScrollRect>();
            col.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = col;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the list at its ends instead of letting it bounce past them.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;
        }

        private void BuildLog()
        {
            const float headH = 32;
            // columnH = 320 − 32 − 10 − 44 − 6 = 228; colW = 600 − 200 − 10 = 390.
            float columnH = Design.Height - headH - Design.Pad - Design.InputH - 6;
            float colLeft = Design.LogX;
            float colW = Design.Width - colLeft - Design.Pad;

            var col = Place(Body, "Log", new Vector4(colLeft, headH, colW, columnH));
            var img = col.gameObject.AddComponent<Image>();
            img.color = CardBack;
            img.raycastTarget = true;
            col.gameObject.AddComponent<RectMask2D>();

            // log text
            var contentGo = new GameObject("LogContent", typeof(RectTransform));
            contentGo.transform.SetParent(col, false);
            var contentRt = contentGo.GetComponent<RectTransform>();
            contentRt.anchorMin = new Vector2(0, 1);
            contentRt.anchorMax = new Vector2(1, 1);
            contentRt.pivot = new Vector2(0.5f, 1);
            // Insets the log text 6 scaled pixels on each side.
            contentRt.offsetMin = new Vector2(6f * Scale, 0);
            contentRt.offsetMax = new Vector2(-6f * Scale, 0);

            logText = contentGo.AddComponent<Text>();
            logText.font = Font;
            logText.color = TextOn;
            logText.alignment = TextAnchor.UpperLeft;
            logText.raycastTarget = false;
            // Rich text is off, so any markup inside chat lines shows as typed rather than being
            // rendered.
            logText.supportRichText = false;
            logText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical overflow plus the fitter below lets the text block grow past the column,
            // and the ScrollRect scrolls it.
            logText.verticalOverflow = VerticalWrapMode.Overflow;
            logText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));

            contentGo.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = col.gameObject.AddComponent<ScrollRect>();
            col.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = contentRt;
            scroll.viewport = col;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;

            // input row sits under the log, on the same column
            float inputY = headH + columnH + 6;
            // Input width = 390 − 96 − 6 = 288, leaving room for the Send button on the right.
            var inputBox = Place(Body, "Input", new Vector4(colLeft, inputY, colW - Design.SendW - 6, Design.InputH));
            var inputBack = inputBox.gameObject.AddComponent<Image>();
            inputBack.color = RowBack;
            inputBack.raycastTarget = true;

            var textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(inputBox, false);
            var textRt = textGo.GetComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero; textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(8f * Scale, 4f * Scale);
            textRt.offsetMax = new Vector2(-8f * Scale, -4f * Scale);
            var inputText = textGo.GetComponent<Text>();
            inputText.font = Font; inputText.color = TextOn; inputText.alignment = TextAnchor.MiddleLeft;
            inputText.supportRichText = false;
            inputText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15 * Scale));

            input = inputBox.gameObject.AddComponent<InputField>();
            input.textComponent = inputText;
            input.lineType = InputField.LineType.SingleLine;
            input.characterLimit = 200;
            // onEndEdit also fires when the field loses focus, so leaving the field with text in
            // it sends that text as well as pressing Enter does.
            input.onEndEdit.AddListener(_ => SendLine());

            // Send x = 200 + 390 − 96 = 494, so its right edge lines up with the log at 590.
            var sendBtn = Place(Body, "Send", new Vector4(Design.LogX + colW - Design.SendW, inputY, Design.SendW, Design.InputH));
            var sendImg = sendBtn.gameObject.AddComponent<Image>();
            sendImg.color = BtnGreen;
            sendImg.raycastTarget = true;
            var sendText = TextAt(sendBtn, "L", new Vector4(0, 0, Design.SendW, Design.InputH),
                Tr.T("ส่ง"), TextAnchor.MiddleCenter, Color.white);
            sendText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16 * Scale));
            sendText.fontStyle = FontStyle.Bold;
            var sendHud = sendBtn.gameObject.AddComponent<RanHudButton>();
            sendHud.Id = "gchat_send";
            sendHud.Init(sendImg, null, sendText);
            // Both this button and end-of-edit go through SendLine. SendLine clears the field
            // after sending, so a second call for the same text finds it empty and returns.
            sendHud.Released += SendLine;
        }

        private void BuildFoot()
        {
            // footY = 320 − 40 − 10 = 270, directly under the member list.
            const float footY = Design.Height - Design.FootH - Design.Pad;
            var leave = Place(Body, "Leave", new Vector4(Design.Pad, footY, Design.ListW, Design.FootH));
            var img = leave.gameObject.AddComponent<Image>();
            img.color = BtnRed;
            img.raycastTarget = true;
            var t = TextAt(leave, "L", new Vector4(0, 0, Design.ListW, Design.FootH),
                Tr.T("ออกจากห้อง"), TextAnchor.MiddleCenter, Color.white);
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15 * Scale));
            t.fontStyle = FontStyle.Bold;
            var hud = leave.gameObject.AddComponent<RanHudButton>();
            hud.Id = "gchat_leave";
            hud.Init(img, null, t);
            // An ActiveKey of 0 means no active room, so the tap does nothing.
            hud.Released += () => { int k = RanGroupChatClient.ActiveKey; if (k != 0) RanGroupChatClient.Quit(k); };
        }

        /// <summary>
        /// Rows are appended to listContent and placed by its layout group. The Id takes rows.Count
        /// before the row is added, giving gchat_m0, gchat_m1 and so on in creation order.
        /// </summary>
        private MemberRow BuildRow()
        {
            var go = new GameObject("M", typeof(RectTransform));
            go.transform.SetParent(listContent, false);
            var rt = go.GetComponent<RectTransform>();
            var le = go.AddComponent<LayoutElement>();
            // Height is 30 × Scale, read by the layout group.
            le.preferredHeight = Design.RowH * Scale;

            var row = new MemberRow { Root = rt };
            row.Back = go.AddComponent<Image>();
            row.Back.color = RowBack;
            row.Back.raycastTarget = true;

            // rowW = 180 − 16 = 164.
            float rowW = Design.ListW - 16f;
            row.Name = TextAt(rt, "N", new Vector4(8, 0, rowW, Design.RowH), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            row.Name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));

            row.Button = go.AddComponent<RanHudButton>();
            row.Button.Id = "gchat_m" + rows.Count;
            row.Button.Init(row.Back, null, null);
            // The lambda holds the row object, not its data, so a tap uses whatever ChaNum the
            // latest Redraw wrote into the row.
            var captured = row;
            row.Button.Released += () => OnMemberTapped(captured);
            return row;
        }

        /// <summary>
        /// Only the owner can kick, and tapping their own row is ignored. Guests' taps do nothing.
        /// </summary>
        private void OnMemberTapped(MemberRow row)
        {
            RanGroupChatClient.Room room = RanGroupChatClient.Active;
            if (room == null || !room.IsOwner) return;
            if (row.ChaNum == GameSession.ChaNum) return;     // can't kick yourself
            RanGroupChatClient.Kick(room.Key, row.ChaNum);
        }

        /// <summary>
        /// Nothing is sent for an empty or whitespace line or when no room is active. In those
        /// cases the text stays in the field, and it is cleared only after Say.
        /// </summary>
        private void SendLine()
        {
            if (input == null) return;
            string text = input.text;
            if (string.IsNullOrWhiteSpace(text)) return;
            int key = RanGroupChatClient.ActiveKey;
            if (key == 0) return;
            RanGroupChatClient.Say(key, text);
            input.text = string.Empty;
        }

        /// <summary>
        /// Skipped while the window is closed; Show calls it again on reopen.
        /// </summary>
        private void Redraw()
        {
            if (!IsOpen) return;
            RanGroupChatClient.Room room = RanGroupChatClient.Active;
            if (room == null)
            {
                // With no room, the header shows a hint, the log is emptied and every pooled row
                // is hidden.
                headText.text = Tr.T("ยังไม่ได้อยู่ในห้องแชท — แตะผู้เล่นแล้วเลือก \"ชวนเข้าห้อง\"");
                logText.text = string.Empty;
                foreach (MemberRow row in rows) row.Root.gameObject.SetActive(false);
                return;
            }

            headText.text = room.IsOwner
                ? Tr.F("ห้องของฉัน • สมาชิก {0} คน (แตะชื่อเพื่อเตะออก)", room.Members.Count)
                : Tr.F("ห้องของ {0} • สมาชิก {1} คน", room.OwnerName, room.Members.Count);

            while (rows.Count < room.Members.Count) rows.Add(BuildRow());
            for (int i = 0; i < rows.Count; i++)
            {
                MemberRow row = rows[i];
                if (i >= room.Members.Count) { row.Root.gameObject.SetActive(false); continue; }
                RanGroupChatClient.Member m = room.Members[i];
                row.Root.gameObject.SetActive(true);
                row.ChaNum = m.ChaNum;
                // The member whose ChaNum equals room.Key is the one marked with a star as owner.
                bool owner = m.ChaNum == room.Key;
                row.Name.text = owner ? "★ " + m.Name : m.Name;
                // The local player's own name is drawn in gold.
                row.Name.color = m.ChaNum == GameSession.ChaNum ? Gold : TextOn;
            }

            // The whole log is rebuilt from room.Lines on every redraw, one line per entry.
            logText.text = string.Join("\n", room.Lines);
        }
    }
}
