/*
 * Builds and runs the club window, a tabbed panel with four tabs: club info with the member
 * roster, sub master options, the club locker and club battles. Only one instance exists; Toggle
 * and OpenStorage create it on first use and then only show or hide it. Each tab has its own pane.
 * Refresh shows one pane and rebuilds its contents from scratch from the static state in
 * RanClubClient, RanClubBattleClient and RanClubWarClient. Those clients' Changed events call
 * Refresh while the window is enabled. Member, alliance, locker and battle actions go through a
 * single overlay called the sheet, and the confirm, picker and text entry helpers all replace that
 * same overlay.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // ============================================================
    // RAN club window.
    //
    // Open it from anywhere with RanClubWindow.Toggle(canvas.transform).
    // Tabs: info, sub master options, club locker and club battles.
    // ============================================================
    public sealed class RanClubWindow : RanAtlasWindow
    {
        /// <summary>
        /// The single shared window, created lazily by Toggle or OpenStorage and reused afterwards.
        /// </summary>
        static RanClubWindow instance;

        // ----------------------------------------------------------------
        // Layout in client pixels. The window fits its client area, and the
        // member lists wrap into two columns on wide clients.
        // ----------------------------------------------------------------
        static class Design
        {
            /// <summary>
            /// Padding around the panes. The usable pane width is always Width minus twice this.
            /// </summary>
            public const float Pad = 8f;
            /// <summary>
            /// Tab strip geometry. The body starts at 40, which is TabY 4 plus TabH 32 plus a 4
            /// pixel gap.
            /// </summary>
            public const float TabY = 4f;
            public const float TabH = 32f;
            public const float TabW = 160f;
            public const float BodyY = 40f;
            // initial fit, overridden by Fit in BuildContent once sized
            public static float Width = 520f;
            public static float Height = 400f;

            /// <summary>
            /// Grows the layout to the client area but never below a 520 by 380 floor. For example,
            /// a 400 by 300 client gives Width 520 and Height 380, while a 1100 by 700 client is
            /// used as is.
            /// </summary>
            public static void Fit(Vector2 client)
            {
                Width = Mathf.Max(520f, client.x);
                Height = Mathf.Max(380f, client.y);
            }

            // Member rows wrap into two columns once the usable width
            // reaches 800, otherwise one.
            public static int ListCols
            {
                // Worked example: Width 1000 gives 1000 - 16 = 984, so two columns; the 520
                // minimum gives 504, so one column. The info and management grids multiply their
                // rows per column by this value.
                get { return Width - 2f * Pad >= 800f ? 2 : 1; }
            }
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        /// <summary>
        /// Fill colours for the online and offline status dot on each member row.
        /// </summary>
        private static readonly Color Online = new Color(0.36f, 0.86f, 0.30f);
        private static readonly Color Offline = new Color(0.45f, 0.45f, 0.48f);
        private static readonly Color Gold = Ep1Theme.Gold;

        // ----------------------------------------------------------------
        // Club authority bit index -> label
        // ----------------------------------------------------------------
        static readonly string[] AuthDesc = {
            "ชวนสมาชิก", "ไล่สมาชิก", "แก้ประกาศ", "แก้ตราคลับ",
            "สิทธิ์ CDM", "อัพยศคลับ", "แก้ยศสมาชิก",
            "ใช้ล็อกเกอร์", "เงินล็อกเกอร์", "จับพันธมิตร", "เลิกพันธมิตร",
            "ศึกคลับ",
        };

        /// <summary>
        /// One RectTransform per tab caption, indexed like the tab field. Refresh highlights the
        /// entry whose index equals tab.
        /// </summary>
        readonly RectTransform[] tabButtons = new RectTransform[4];
        /// <summary>
        /// Not filled or read by any method in this class.
        /// </summary>
        readonly List<RectTransform> spawned = new List<RectTransform>();

        /// <summary>
        /// Selected tab, 0 to 3: info, sub master options, locker, battle. Any value other than 0,
        /// 1 or 2 makes Refresh build the battle tab.
        /// </summary>
        int tab;
        /// <summary>
        /// Game id of the storage NPC that opened the locker. Zero means the window was not opened
        /// from an NPC, and in that case the locker tab asks the player to visit one unless the
        /// storage channels have already been loaded.
        /// </summary>
        int storageNpc;

        // panes, one per tab
        RectTransform infoPane;
        /// <summary>
        /// Each pane occupies the same rectangle under the tabs. Refresh activates at most one of
        /// them.
        /// </summary>
        RectTransform mgmtPane;
        RectTransform lockerPane;
        RectTransform battlePane;

        // info pane refs
        Text headerText;
        Text noticeText;
        /// <summary>
        /// Text shown instead of every pane whenever the player is not in a club.
        /// </summary>
        Text emptyText;

        // battle pane selection (index into RanClubBattleClient.Wars)
        int battleSelected = -1;

        // shared sheet overlay for confirms and pickers
        RectTransform sheet;

        // member list page on the Info tab (0-based); server sends the whole roster at once
        int memberPage;
        // member list page on the management tab (0-based)
        int mgmtPage;
        // club mark editor, created on first use
        RanClubMarkWindow markEditor;

        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        const int LeaveJoinBlockDays = 0;

        /// <summary>
        /// Creates the window if needed, then flips its visibility. Only on opening does it ask the
        /// server for fresh club info and rebuild the current tab from the data already held, so
        /// the server's reply arrives later through RanClubClient.Changed.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            if (instance == null)
                instance = Create<RanClubWindow>(canvas);

            instance.Toggle();
            if (instance.IsOpen)
            {
                RanClubClient.SendInfoReq();
                instance.Refresh();
            }
        }

        // Opens straight on the locker tab for an NPC click.
        public static void OpenStorage(Transform canvas, int npcGaeaId)
        {
            if (instance == null)
                instance = Create<RanClubWindow>(canvas);

            instance.storageNpc = npcGaeaId;
            instance.tab = 2;
            instance.Show();
            instance.Refresh();
        }

        /// <summary>
        /// The window title comes from the game word table, entry 0 of the static club window name.
        /// </summary>
        protected override string Title { get { return RanGameWord.Get("CLUB_WINDOW_NAME_STATIC", 0); } }

        /// <summary>
        /// Reports the current Design size, so it follows whatever the last Fit call set.
        /// </summary>
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.84f; } }

        protected override float FillScale { get { return 1.72f; } }

        // ----------------------------------------------------------------
        // build
        // ----------------------------------------------------------------
        protected override void BuildContent()
        {
            // Fit must run before any Place call here, because every rectangle below, including
            // the pane sizes, is read from Design.Width and Design.Height.
            Design.Fit(Client);
            // A full-size backing panel. Its raycastTarget is off so it does not swallow taps
            // meant for the controls placed over it.
            var back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            var panel = back.gameObject.AddComponent<Image>();
            panel.color = PanelBack;
            panel.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // ---- four tab buttons ----
            string[] captions = {
                Tr.T("ข้อมูล"), RanGameWord.Get("SUBMASTER_OPTION", 0),
                RanGameWord.Get("CLUB_STORAGE_NAME_STATIC", 0),
                Tr.T("แบทเทิล")
            };
            // Tabs sit side by side 164 pixels apart, so tab 3 starts at x = 8 + 3 * 164 = 500.
            // The loop index is copied into captured so that each click handler keeps its own tab
            // number instead of the loop variable's final value.
            for (int i = 0; i < 4; i++)
            {
                int captured = i;
                tabButtons[i] = RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft), Body, "Tab" + i,
                    new Vector4(Design.Pad + i * (Design.TabW + 4f), Design.TabY,
                                Design.TabW, Design.TabH),
                    captions[i], Color.white, delegate { tab = captured; Refresh(); });
            }

            // Vertically centred in the body and toggled by Refresh according to club membership.
            emptyText = TextAt(Body, "Empty",
                new Vector4(Design.Pad, Design.Height * 0.5f - 12f, Design.Width - 16f, 24f),
                Tr.T("ยังไม่ได้เข้าคลับ"), TextAnchor.MiddleCenter, TextOff);

            // The four panes are created empty here. Their contents are built on demand by the
            // matching Build method each time Refresh runs.
            infoPane = Place(Body, "InfoPane", new Vector4(Design.Pad, Design.BodyY,
                Design.Width - 2f * Design.Pad, Design.Height - Design.BodyY - Design.Pad));
            mgmtPane = Place(Body, "MgmtPane", new Vector4(Design.Pad, Design.BodyY,
                Design.Width - 2f * Design.Pad, Design.Height - Design.BodyY - Design.Pad));
            lockerPane = Place(Body, "LockerPane", new Vector4(Design.Pad, Design.BodyY,
                Design.Width - 2f * Design.Pad, Design.Height - Design.BodyY - Design.Pad));
            battlePane = Place(Body, "BattlePane", new Vector4(Design.Pad, Design.BodyY,
                Design.Width - 2f * Design.Pad, Design.Height - Design.BodyY - Design.Pad));

            // The first build happens here, after infoPane exists. That lets the null guard in
            // Refresh stop any event that fires before content has been built.
            Refresh();
        }

        /// <summary>
        /// Subscriptions are tied to enable and disable. A hidden, disabled window therefore
        /// receives no data change callbacks and rebuilds only when it is shown again.
        /// </summary>
        void OnEnable()
        {
            // The club battle window folded into this one as the battle tab.
            RanClubBattleClient.Changed += Refresh;
            RanClubClient.Changed += Refresh;
            RanClubClient.StorageChanged += Refresh;
            RanClubClient.MarkChanged += OnMarkChanged;
        }

        /// <summary>
        /// Mirrors OnEnable exactly. The events are static, so each subscription must be removed or
        /// Refresh would keep being called on this instance.
        /// </summary>
        void OnDisable()
        {
            RanClubBattleClient.Changed -= Refresh;
            RanClubClient.Changed -= Refresh;
            RanClubClient.StorageChanged -= Refresh;
            RanClubClient.MarkChanged -= OnMarkChanged;
        }

        /// <summary>
        /// Central redraw. It updates tab highlights, pane visibility and the empty text, then
        /// fully rebuilds only the active tab. Every click handler and data event ends up here.
        /// </summary>
        void Refresh()
        {
            // infoPane is set only in BuildContent, so this skips events or calls that arrive
            // before the content exists.
            if (infoPane == null) return;
            for (int i = 0; i < tabButtons.Length; i++)
                RanPartyWindowParts.SetTabOn(tabButtons[i], i == tab);

            bool inClub = RanClubClient.InClub;
            emptyText.gameObject.SetActive(!inClub);
            infoPane.gameObject.SetActive(inClub && tab == 0);
            mgmtPane.gameObject.SetActive(inClub && tab == 1);
            lockerPane.gameObject.SetActive(inClub && tab == 2);
            battlePane.gameObject.SetActive(inClub && tab == 3);

            // Outside a club only the empty text is left visible, and no pane is rebuilt.
            if (!inClub) return;
            if (tab == 0) BuildInfo();
            else if (tab == 1) BuildManagement();
            else if (tab == 2) BuildLocker();
            else BuildBattle();
        }

        /// <summary>
        /// Destroys every child of the pane, walking from the last index down so the indices still
        /// to be visited stay valid. Each Build method starts with this, so nothing carries over
        /// between rebuilds.
        /// </summary>
        void Clear(RectTransform pane)
        {
            for (int i = pane.childCount - 1; i >= 0; i--)
                Destroy(pane.GetChild(i).gameObject);
        }

        // ---------------- info tab ----------------

        void BuildInfo()
        {
            // The info tab is rebuilt from nothing on every Refresh, including page changes and
            // live roster updates.
            Clear(infoPane);
            float pw = Design.Width - 2f * Design.Pad;

            // club identity bar
            var head = Place(infoPane, "Head", new Vector4(0, 0, pw, 58));
            var headImg = head.gameObject.AddComponent<Image>();
            headImg.color = RowBack;
            headImg.raycastTarget = false;
            RanPartyWindowParts.Outline(head, RowEdge);
            // Name and Rank share the same rectangle, one anchored left and the other right, so
            // both fit on the identity bar's first line.
            var title = Label(head, "Name", new Vector4(10, 4, pw - 20, 26),
                              RanClubClient.ClubName ?? "", Gold, TextAnchor.MiddleLeft);
            title.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(17f * Scale));
            title.fontStyle = FontStyle.Bold;
            // The grade word index is clamped to 0 through 9, so a rank outside that range still
            // picks an existing entry. The bracket shows the member count over MaxMember.
            Label(head, "Rank", new Vector4(10, 4, pw - 20, 26),
                  string.Format("{0}   [{1}/{2}]", RanGameWord.Get("CLUB_GRADE", Mathf.Clamp(RanClubClient.Rank, 0, 9)),
                                RanClubClient.Members.Count, RanClubClient.MaxMember),
                  TextOn, TextAnchor.MiddleRight);
            string master = RanCharName.Display(RanClubClient.MasterName);
            // A non-positive founding time shows a dash. Otherwise the Unix seconds are converted
            // to local time and printed as day/month/year with the invariant culture, for example
            // 5/3/2021.
            string founded = RanClubClient.OrganizeUnix > 0
                ? DateTimeOffset.FromUnixTimeSeconds(RanClubClient.OrganizeUnix).ToLocalTime().ToString("d/M/yyyy", System.Globalization.CultureInfo.InvariantCulture)
                : "-";
            bool isMaster = RanClubClient.IsMaster;
            Label(head, "Detail", new Vector4(10, 32, pw - 112, 22),
                  RanGameWord.Get("RN_CDM_CLUB_MASTER_NAME_TEXT", 0) + ": " + master + "   " +
                  Tr.F("ก่อตั้ง {0}", founded),
                  TextOff, TextAnchor.MiddleLeft);
            // The master gets the alliance menu button, with the ally count added when there is at
            // least one. Every other member gets a leave button that first asks for confirmation.
            if (isMaster)
                Button(head, "Alliance", new Vector4(pw - 96, 31, 88, 24),
                       RanClubClient.Alliance.Count > 0
                           ? RanGameWord.Get("CLUB_BUTTON", 9) + " " + RanClubClient.Alliance.Count
                           : RanGameWord.Get("CLUB_BUTTON", 9),
                       ShowAllianceMenu);
            else
                Button(head, "Leave", new Vector4(pw - 96, 31, 88, 24), Tr.T("ออกจากคลับ"),
                       delegate { Confirm(Tr.F("ออกจากคลับ {0}?", RanClubClient.ClubName), RanClubClient.Leave); });

            // notice
            var note = Place(infoPane, "NoteCard", new Vector4(0, 64, pw, 52));
            var noteImg = note.gameObject.AddComponent<Image>();
            noteImg.color = RowBack;
            noteImg.raycastTarget = false;
            RanPartyWindowParts.Outline(note, RowEdge);
            Label(note, "NoticeTitle", new Vector4(10, 2, 160, 18),
                  RanGameWord.Get("CLUB_BUTTON", 8), Gold, TextAnchor.MiddleLeft);
            // wraps inside the card, clear of the edit button in the corner
            var noteText = Label(note, "Notice", new Vector4(10, 20, pw - 110, 30),
                                 string.IsNullOrEmpty(RanClubClient.Notice) ? "-" : RanClubClient.Notice,
                                 TextOn, TextAnchor.UpperLeft);
            // Wrap is set so a long notice breaks into lines inside the card rather than running
            // past the edit button.
            noteText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The edit button appears only for holders of the Notice authority, and saving goes
            // through ShowNoticeEdit to RanClubClient.SetNotice.
            if (RanClubClient.HasAuth((uint)ClubAuthority.Notice))
                Button(note, "EditNotice", new Vector4(pw - 92, 12, 84, 28),
                       RanGameWord.Get("CLUB_BUTTON", 2), ShowNoticeEdit);

            // Club War: the room this club currently holds.
            var warLine = Place(infoPane, "ClubWar", new Vector4(0, 120, pw, 26));
            var warBg = warLine.gameObject.AddComponent<Image>();
            warBg.color = RowBack;
            warBg.raycastTarget = false;
            RanPartyWindowParts.Outline(warLine, RowEdge);
            // Null when this club holds no club war room. In that case the line shows a
            // placeholder in the muted colour and the tax button is left out.
            var clubWarRoom = RanClubWarClient.MyClubRoom;
            // Commission is shown with up to two decimals. If a rate change is pending, the future
            // rate is added in brackets.
            string warText = clubWarRoom != null
                ? Tr.F("Club War: ยึด {0} · ภาษี {1:0.##}%", clubWarRoom.Name, clubWarRoom.Commission) +
                  (clubWarRoom.Pending ? Tr.F(" (จะเป็น {0:0.##}%)", clubWarRoom.PendingRate) : string.Empty)
                : Tr.T("Club War: ยังไม่ได้ยึดห้องคอม");
            Label(warLine, "WarLine", new Vector4(10, 0, pw - 200, 26), warText,
                  clubWarRoom != null ? Gold : TextOff, TextAnchor.MiddleLeft);
            // Opens the club war rooms window on the same parent as this window.
            Button(warLine, "WarRooms", new Vector4(pw - 184, 2, 84, 22), Tr.T("ห้อง"),
                   delegate { RanClubWarWindow.Toggle(transform.parent); });
            if (clubWarRoom != null && RanClubClient.IsMaster)
                Button(warLine, "WarTax", new Vector4(pw - 92, 2, 84, 22), Tr.T("ตั้งภาษี"),
                       RanClubWarTaxWindow.Open);

            // member grid, paged: the server sends the whole roster at once so
            // paging is view-side and picks up live joins and leaves on its own.
            int cols = Design.ListCols;
            // Six rows per column. With two columns that makes 12 members per page.
            int perPage = 6 * cols;
            // Sorts a copy, so the order of RanClubClient.Members itself is left untouched.
            var members = new List<RanClubClient.Member>(RanClubClient.Members);
            members.Sort(delegate(RanClubClient.Member a, RanClubClient.Member b2)
            {
                // Online members first: for an online a and offline b2, false.CompareTo(true) is
                // -1, so a comes first. Within the same online state, names are compared
                // case-insensitively.
                return a.Online == b2.Online
                    ? string.Compare(a.Name, b2.Name, StringComparison.OrdinalIgnoreCase)
                    : b2.Online.CompareTo(a.Online);
            });
            int total = members.Count;
            // Ceiling division with at least one page. For example, 13 members at 6 per page give
            // (13 + 5) / 6 = 3 pages, and an empty roster still gives 1.
            int pages = Mathf.Max(1, (total + perPage - 1) / perPage);
            // Re-clamped on every build, so a page left pointing past the end after members leave
            // falls back to the last page.
            memberPage = Mathf.Clamp(memberPage, 0, pages - 1);
            // The pager is drawn at the right of the club war line's height, and only when there
            // is more than one page.
            if (pages > 1)
            {
                Button(infoPane, "PgPrev", new Vector4(pw - 150, 122, 34, 24), "<",
                       delegate { memberPage = Mathf.Max(0, memberPage - 1); Refresh(); });
                Label(infoPane, "Pg", new Vector4(pw - 112, 122, 74, 24), (memberPage + 1) + "/" + pages, TextOff, TextAnchor.MiddleCenter);
                Button(infoPane, "PgNext", new Vector4(pw - 36, 122, 34, 24), ">",
                       delegate { memberPage = Mathf.Min(pages - 1, memberPage + 1); Refresh(); });
            }
            float memberTop = 150f;
            float memberHeight = 30f;
            float memberGap = 32;
            // pw is reused from here on as the width of one column: the full width minus an 8
            // pixel gap between columns, divided by the column count.
            pw = (pw - 8f * (cols - 1)) / cols;
            int row = 0;
            // Starts at the first member of the current page. The row counter stops the loop after
            // one page's worth of rows.
            for (int n = memberPage * perPage; n < total; n++)
            {
                var m = members[n];
                if (row >= perPage) break;
                // Rows fill the first column top to bottom and then move to the next one. For
                // example, row 7 with two columns lands at y = 150 + 1 * 32 = 182 in column 1, at
                // x = pw + 8.
                float rowY = memberTop + (row % 6) * memberGap;
                float colX = (row / 6) * (pw + 8f);
                var rowObj = Place(infoPane, "M" + m.ChaNum, new Vector4(colX, rowY, pw, memberHeight));
                var rowBack = rowObj.gameObject.AddComponent<Image>();
                rowBack.color = RowBack;
                rowBack.raycastTarget = false;
                RanPartyWindowParts.Outline(rowObj, RowEdge);

                var dot = Place(rowObj, "Dot", new Vector4(6, memberHeight * 0.5f - 5, 10, 10)).gameObject.AddComponent<Image>();
                dot.color = m.Online ? Online : Offline;
                dot.raycastTarget = false;

                string prefix = m.ChaNum == RanClubClient.MasterChaNum ? Tr.T("[หัวหน้า] ") : string.Empty;
                string cls = RanCharClassWord.Full(m.ClassIndex);
                // The master gets no role tag. A member with any of the low six Grade bits set
                // gets a gold tag. The DeputyChaNum member also gets the JoinOnline flag name in
                // brackets.
                string roleText = m.ChaNum == RanClubClient.MasterChaNum
                    ? string.Empty :
                    (m.Grade & 0x3F) != 0
                    ? "<color=#" + ColorUtility.ToHtmlStringRGB(Gold) + ">" + Tr.T("รองหัวหน้า") + "</color>" +
                      (m.ChaNum == RanClubClient.DeputyChaNum
                          ? " [" + RanClubClient.SubMasterFlagName((uint)ClubAuthority.JoinOnline) + "]" : string.Empty)
                    : string.Empty;
                Label(rowObj, "Name", new Vector4(22, 0, 170, memberHeight),
                      prefix + RanCharName.Display(m.Name), TextOn, TextAnchor.MiddleLeft);
                // A channel tag appears only for online members with a positive channel number.
                string chText = m.Online && m.Channel > 0
                    ? "  <color=#5CDB4D>CH " + m.Channel + "</color>" : string.Empty;
                var infoText = Label(rowObj, "Info", new Vector4(196, 0, pw - 202, memberHeight),
                                     string.Format("Lv.{0}  {1}  {2}{3}", m.Level, cls, roleText, chText),
                                     TextOff, TextAnchor.MiddleLeft);
                // rich text so the lime channel tag renders
                if (infoText != null) infoText.supportRichText = true;

                // the whole row is the tap target
                var tappable = Place(rowObj, "Tap", new Vector4(0, 0, pw, memberHeight));
                var tapImage = tappable.gameObject.AddComponent<Image>();
                tapImage.color = new Color(1, 1, 1, 0);   // invisible, but still catches taps
                tapImage.raycastTarget = true;
                var tap = tappable.gameObject.AddComponent<RanHudButton>();
                tap.Id = "club_m" + m.ChaNum;
                tap.Init(tapImage, null, null);
                // chaNum is copied so the Released handler looks the member up again by number
                // when the row is tapped, instead of holding on to the row's data.
                int chaNum = m.ChaNum;
                tap.Released += () => OnMemberTapped(chaNum);
                row++;
            }
        }

        // ---------------- member actions ----------------

        void OnMemberTapped(int chaNum)
        {
            // The member is looked up again at tap time, so a member who left after the grid was
            // drawn produces no sheet at all.
            var m = RanClubClient.Find(chaNum);
            if (m == null) return;
            bool mine = chaNum == GameSession.ChaNum;
            bool isMaster = RanClubClient.IsMaster;

            // Each entry is a row caption and its action. ShowSheet adds a cancel row below them.
            var acts = new List<(string, System.Action)>();
            if (!mine)
            {
                // private message and party invite need no authority
                acts.Add((RanGameWord.Get("MODERN_FRIEND_WINDOW_BUTTON", 5),
                          () => { RanChatManager.Instance?.Submit("/w " + m.Name); Hide(); }));
                // A party invite is offered only when the player is not in a party or leads the
                // current one.
                if (!RanPartyClient.InParty || RanPartyClient.IsMaster)
                    acts.Add((Tr.T("ชวนตี้"),
                              () => { RanPartyClient.Invite(0, m.Name); Hide(); }));
                // kicking is gated on the member-delete authority, and only the
                // master can remove a sub master.
                if (RanClubClient.HasAuth((uint)ClubAuthority.MemberDel) &&
                    (isMaster || !RanClubClient.IsSubMaster(chaNum)))
                    acts.Add((RanGameWord.Get("CLUB_BUTTON", 0),
                              () => Confirm(Tr.F("ไล่ {0} ออกจากคลับ?", RanCharName.Display(m.Name)),
                                            () => RanClubClient.KickMember(chaNum))));

                // everything that assigns a role is the master's and nobody else's:
                // a club authority never reaches those code paths
                if (isMaster)
                {
                    // The flag editor starts from the target's current low six Grade bits.
                    acts.Add((RanGameWord.Get("CLUB_BUTTON", 11),
                              () => ShowFlagEditor(chaNum, (uint)(m.Grade & 0x3f))));
                    // Handing over the club is confirmed with a game text that has the member's
                    // display name filled in.
                    acts.Add((RanGameWord.Get("CLUB_BUTTON", 16),
                              () => Confirm(RanItemCustom.Printf(RanGameText.Get("CLUB_AUTHORITY_MEMBER"), RanCharName.Display(m.Name)),
                                            () => RanClubClient.HandOver(chaNum))));
                }
            }
            else if (isMaster)
                acts.Add((RanGameWord.Get("CLUB_BUTTON", 12),
                          () => Confirm(Tr.F("ยื่นยุบคลับ {0}? คลับจะถูกยุบเมื่อครบ {1} วัน (ยกเลิกได้ก่อนครบกำหนด)",
                                            RanClubClient.ClubName, 1),
                                        () => RanClubClient.DissolveClub(false))));
            else
                acts.Add((RanGameWord.Get("CLUB_BUTTON", 6), () => RanClubClient.Leave()));

            // The sheet caption is the raw member name, not the RanCharName display form used on
            // the rows.
            ShowSheet(m.Name, acts);
        }

        // Each row toggles one sub master authority bit and reopens the sheet,
        // so several can be set in a row; save sends the whole word.
        void ShowFlagEditor(int chaNum, uint flags)
        {
            // Returns without showing anything if the member is gone. Each toggle calls this
            // method again, so this check repeats on every tap.
            var m = RanClubClient.Find(chaNum);
            if (m == null) return;
            var acts = new List<(string, System.Action)>();
            foreach (uint bit in RanClubClient.SubMasterFlags)
            {
                uint captured = bit;
                // Each row shows the bit's state in the working word, not the server's copy.
                // Nothing is sent until save is tapped.
                bool on = (flags & bit) != 0;
                string label = RanClubClient.SubMasterFlagName(bit);
                // When JoinOnline is off here but another member already holds the deputy slot,
                // the label gets an extra note for this case.
                if (bit == (uint)ClubAuthority.JoinOnline && !on &&
                    RanClubClient.DeputyChaNum != 0 && RanClubClient.DeputyChaNum != chaNum)
                    label += Tr.T(" (ย้ายจากคนเดิม)");
                // XOR flips just the tapped bit and reopens the sheet with the new word. For
                // example, flags 0b101 with bit 0b100 tapped becomes 0b001.
                acts.Add(((on ? "[x] " : "[  ] ") + label,
                          delegate { ShowFlagEditor(chaNum, flags ^ captured); }));
            }
            // Captures this sheet's word, so save sends exactly the combination shown in these
            // rows.
            uint send = flags;
            acts.Add((Tr.T("บันทึก"),
                      () => RanClubClient.SetMemberFlags(chaNum, send)));
            // Rows are 36 high instead of the default 42, to fit one row per flag plus save and
            // cancel.
            ShowSheet(Tr.F("{0}: {1}", RanGameWord.Get("SUBMASTER_OPTION", 0), RanCharName.Display(m.Name)), acts, 36);
        }

        /// <summary>
        /// Builds the sub master options tab: the player's own nick and standing, a paged roster of
        /// every member except the master, and the club mark row.
        /// </summary>
        void BuildManagement()
        {
            Clear(mgmtPane);
            float pw = Design.Width - 2f * Design.Pad;

            // own nick
            Label(mgmtPane, "NickTitle", new Vector4(0, 0, 90, 26), RanGameWord.Get("CLUB_TEXT_STATIC", 6), TextOff, TextAnchor.MiddleLeft);
            Label(mgmtPane, "Nick", new Vector4(94, 0, pw - 190, 26),
                  string.IsNullOrEmpty(RanClubClient.MyNick) ? "-" : RanClubClient.MyNick, TextOn, TextAnchor.MiddleLeft);
            Button(mgmtPane, "EditNick", new Vector4(pw - 84, 0, 84, 28),
                   RanGameWord.Get("CLUB_BUTTON", 2), ShowNickEdit);

            // own sub master standing
            Label(mgmtPane, "MineTitle", new Vector4(0, 30, 90, 26), RanGameWord.Get("SUBMASTER_OPTION", 0), TextOff, TextAnchor.MiddleLeft);
            string mine;
            if (!RanClubClient.IsMaster)
            {
                string summary = RanClubClient.SubMasterSummary(RanClubClient.MyGrade);
                // The summary for the player's own Grade. A null or empty summary falls back to a
                // plain member text.
                mine = summary != null && summary.Length > 0 ? summary : Tr.T("สมาชิก (ไม่มีสิทธิ์รองหัวหน้า)");
            }
            else
                mine = Tr.T("หัวหน้าคลับ (ทุกสิทธิ์)");
            Label(mgmtPane, "Mine", new Vector4(94, 30, pw - 94, 26), mine, Gold, TextAnchor.MiddleLeft);

            // The master is left out, since this list is about assigning sub master rights to
            // other members.
            var roster = new List<RanClubClient.Member>();
            foreach (var m in RanClubClient.Members)
                if (m.ChaNum != RanClubClient.MasterChaNum)
                    roster.Add(m);
            roster.Sort(delegate(RanClubClient.Member x, RanClubClient.Member y)
            {
                // the ones who can act first, so paging rarely matters
                bool xs = (x.Grade & 0x3f) != 0, ys = (y.Grade & 0x3f) != 0;
                // Members with any of the low six Grade bits set sort first, and the rest sort by
                // name.
                if (xs != ys) return xs ? -1 : 1;
                return string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            });

            // sub masters can see the roster but not change anything, so this is
            // gated on membership rather than the master check above
            int cols = Design.ListCols;
            // Five rows per column here, against six on the info tab, because these rows are 38
            // high with a 41 pixel pitch.
            int perPage = 5 * cols;
            float w = pw;
            int pages = Mathf.Max(1, (roster.Count + perPage - 1) / perPage);
            mgmtPage = Mathf.Clamp(mgmtPage, 0, pages - 1);
            if (roster.Count == 0)
                Label(mgmtPane, "NoMembers", new Vector4(0, 64, pw, 38),
                      Tr.T("ยังไม่มีสมาชิกอื่นในคลับ"), TextOff, TextAnchor.MiddleCenter);
            // Fills one page starting at mgmtPage * perPage and stops early on the last, partial
            // page.
            for (int i = 0; i < perPage; i++)
            {
                int idx = mgmtPage * perPage + i;
                if (idx >= roster.Count) break;
                var m = roster[idx];
                // Example with two columns: i = 6 gives y = 64 + 1 * 41 = 105 in column 1.
                float y = 64 + (i % 5) * 41f;
                w = (pw - 8f * (cols - 1)) / cols;
                float x = (i / 5) * (w + 8f);
                var rowObj = Place(mgmtPane, "S" + m.ChaNum, new Vector4(x, y, w, 38));
                var rowBg = rowObj.gameObject.AddComponent<Image>();
                rowBg.color = RowBack;
                rowBg.raycastTarget = false;
                RanPartyWindowParts.Outline(rowObj, RowEdge);
                Label(rowObj, "Name", new Vector4(8, 0, 150, 38), RanCharName.Display(m.Name),
                      m.Online ? TextOn : TextOff, TextAnchor.MiddleLeft);

                string summary = RanClubClient.SubMasterSummary(m.Grade);
                // The flags text narrows by 92 pixels when the master's set button sits at the
                // row's right end.
                var flags = Label(rowObj, "Flags", new Vector4(160, 0, w - 160 - (RanClubClient.IsMaster ? 92 : 8), 38),
                                  summary.Length > 0 ? summary : "-",
                                  summary.Length > 0 ? Gold : TextOff, TextAnchor.MiddleLeft);
                flags.horizontalOverflow = HorizontalWrapMode.Wrap;
                flags.resizeTextForBestFit = false;
                // Only the master sees the set button. Sub masters see the same rows read-only.
                if (RanClubClient.IsMaster)
                {
                    int chaNum = m.ChaNum;
                    uint cur = (uint)(m.Grade & 0x3f);
                    Button(rowObj, "Set", new Vector4(w - 88, 4, 84, 30), Tr.T("ตั้ง"),
                           delegate { ShowFlagEditor(chaNum, cur); });
                }
            }

            w = pw;
            // 269 = 64 + 5 * 41, directly below the fifth row.
            float pageY = 269; // below the five member rows
            if (pages > 1)
            {
                // on the left, with the mark row beside it
                Button(mgmtPane, "MPrev", new Vector4(0, pageY, 44, 30), "<",
                       delegate { mgmtPage = Mathf.Max(0, mgmtPage - 1); Refresh(); });
                Label(mgmtPane, "MPg", new Vector4(48, pageY, 70, 30), (mgmtPage + 1) + "/" + pages, TextOff, TextAnchor.MiddleCenter);
                Button(mgmtPane, "MNext", new Vector4(122, pageY, 44, 30), ">",
                       delegate { mgmtPage = Mathf.Min(pages - 1, mgmtPage + 1); Refresh(); });
            }

            // club mark
            float markY = pageY;
            // With a pager on the left, the mark row moves 180 pixels right to sit beside it;
            // otherwise it starts at the left edge.
            float tabX = pages > 1 ? 180 : 0;
            Label(mgmtPane, "MarkTitle", new Vector4(tabX, markY, 80, 32), Tr.T("โลโก้คลับ"), TextOff, TextAnchor.MiddleLeft);
            var markArea = Place(mgmtPane, "MarkImg", new Vector4(tabX + 84, markY, 48, 33));
            var markImage = markArea.gameObject.AddComponent<RawImage>();
            // Null when no mark is loaded for this club. The RawImage is then disabled and a
            // placeholder label is drawn in its place.
            var markNow = RanClubClient.MarkOf(RanClubClient.ClubId);
            markImage.texture = markNow;
            markImage.enabled = markNow != null;
            markImage.raycastTarget = false;
            RanPartyWindowParts.Outline(markArea, RowEdge);
            if (markNow == null)
                Label(mgmtPane, "MarkNone", new Vector4(tabX + 84, markY, 70, 33),
                      Tr.T("ยังไม่มี"), TextOff, TextAnchor.MiddleLeft);
            // The edit button appears only for holders of the MarkEdit authority.
            if (RanClubClient.HasAuth((uint)ClubAuthority.MarkEdit))
                Button(mgmtPane, "MarkEdit", new Vector4(tabX + 140, markY + 1, 120, 31), Tr.T("วาด/แก้โลโก้"), OpenMarkEditor);
        }

        // ---------------- management tab ----------------

        void OpenMarkEditor()
        {
            // The mark editor is created once, on the same parent as this window, and then reused.
            if (markEditor == null)
                markEditor = Create<RanClubMarkWindow>(transform.parent);
            markEditor.ShowEditor();
        }

        /// <summary>
        /// Mark updates arrive for any club. Only a change to this club's mark while the window is
        /// open triggers a rebuild.
        /// </summary>
        void OnMarkChanged(int clubId)
        {
            if (IsOpen && clubId == RanClubClient.ClubId) Refresh();
        }

        /// <summary>
        /// Maps an authority bit index to its localised label. An index outside the table returns
        /// the number itself as text.
        /// </summary>
        string ClubAuthorityDesc(int index)
        {
            return index < 0 || index >= AuthDesc.Length ? index.ToString() : Tr.T(AuthDesc[index]);
        }

        // ---------------- locker tab ----------------

        int lockerChannel;

        void BuildLocker()
        {
            Clear(lockerPane);
            float pw = Design.Width - 2f * Design.Pad;

            // The locker is master-only. Other members see only a notice, and no storage request
            // is made for them.
            if (!RanClubClient.IsMaster)
            {
                Label(lockerPane, "NoAuth", new Vector4(0, 0, pw, 44),
                      Tr.T("เฉพาะหัวหน้าสโมสรเท่านั้นที่ใช้คลังสโมสรได้"), TextOff, TextAnchor.MiddleLeft);
                return;
            }

            // The locker opens through the club storage NPC.
            if (storageNpc == 0 && RanClubClient.StorageChannels == 0)
            {
                Label(lockerPane, "NeedNpc", new Vector4(0, 0, pw, 44), Tr.T("เปิดคลังสโมสรได้ที่ NPC คลังสโมสร"), TextOff, TextAnchor.MiddleLeft);
                return;
            }

            // Requests storage contents through the NPC whenever none have been loaded, so this
            // runs on each locker rebuild until StorageChannels becomes non-zero.
            if (storageNpc != 0 && RanClubClient.StorageChannels == 0)
                RanClubClient.StorageReq(storageNpc);

            Label(lockerPane, "Money", new Vector4(0, 0, pw * 0.5f, 24),
                  Tr.F("เงินคลัง: {0:n0}", RanClubClient.StorageMoney), Gold, TextAnchor.MiddleLeft);
            Label(lockerPane, "Income", new Vector4(pw * 0.5f, 0, pw * 0.5f, 24),
                  Tr.F("รายได้สะสม {0:n0} (เข้าคลังเมื่อเปิด)", RanClubClient.IncomeMoney), TextOff, TextAnchor.MiddleRight);

            // Five channels; only the first `StorageChannels` exist for this club's
            // rank. The selected one is the target for depositing and shows below.
            int channels = Mathf.Max(1, RanClubClient.StorageChannels);
            for (int i = 0; i < channels && i < 5; i++)
            {
                int captured = i;
                Button(lockerPane, "Ch" + i, new Vector4(i * 78f, 28, 74, 30),
                       Tr.F("ช่อง {0}", i + 1),
                       delegate { lockerChannel = captured; Refresh(); });
            }
            // Keeps the selection valid if the channel count dropped. For example, with 2 channels
            // a stored 4 becomes 1.
            lockerChannel = Mathf.Clamp(lockerChannel, 0, channels - 1);

            // The selected channel's contents.
            var items = lockerChannel < RanClubClient.Storage.Length ? RanClubClient.Storage[lockerChannel] : null;
            float slotTop = 58f;
            float slotHeight = 28f;
            if (items != null)
                for (int i = 0; i < items.Count && i < 8; i++)
                {
                    var slot = items[i];
                    // Each row's tap withdraws by item GUID from the channel selected at that
                    // moment.
                    long guid = slot.Item.Guid;

                    var table = RanItemTable.Get(slot.Item.MainId, slot.Item.SubId);
                    string name = table != null && !string.IsNullOrEmpty(table.Name)
                        ? table.Name : slot.Item.MainId + "/" + slot.Item.SubId;
                    Button(lockerPane, "Item" + guid, new Vector4(0, slotTop + i * (slotHeight + 2), pw * 0.6f, slotHeight),
                           name + " x" + slot.Item.Count,
                           delegate {
                               // The master check runs again when the item is tapped, not only
                               // when the list is built.
                               if (!RanClubClient.IsMaster)
                               {
                                   RanHudMobile.Instance?.ShowNotice(Tr.T("เฉพาะหัวหน้าสโมสรเท่านั้นที่หยิบของจากคลังสโมสรได้"));
                                   return;
                               }
                               RanClubClient.StorageToInven(lockerChannel, guid);
                           });
                }

            if (RanClubClient.IsMaster)
                Button(lockerPane, "Deposit", new Vector4(pw * 0.62f, 126, pw * 0.36f, 30),
                       Tr.T("ฝากของ"), delegate { ShowDepositPicker(0); });

            if (RanClubClient.IsMaster)
            {
                Button(lockerPane, "MoneyIn", new Vector4(pw * 0.62f, 58, pw * 0.36f, 30),
                       Tr.T("ฝากเงิน"), delegate { ShowMoneyEntry(true); });
                Button(lockerPane, "MoneyOut", new Vector4(pw * 0.62f, 92, pw * 0.36f, 30),
                       Tr.T("ถอนเงิน"), delegate { ShowMoneyEntry(false); });
            }
        }
        // ---------------- shared overlay ----------------

        // A list overlay: each row runs its action and closes the overlay.
        void ShowSheet(string caption, List<(string text, System.Action act)> items, float rowH = 42)
        {
            // At most one sheet exists at a time: any open overlay is closed before the new one is
            // built.
            CloseOverlay(ref sheet);
            float w = 240f;
            const float rowGap = 5;
            float pad = 8f;
            // Caption height grows by 22 for every 24 characters, capped at four lines. Example: a
            // 50 character caption needs ceil(50 / 24) = 3 lines, so 66; with two 42 pixel rows
            // the sheet is 8 + 66 + 4 + 2 * 47 + 42 + 8 = 222 high.
            float captionH = caption.Length > 24 ? 22f * Mathf.Min(4, Mathf.CeilToInt(caption.Length / 24f)) : 22f;
            float h = pad + captionH + 4 + items.Count * (rowH + rowGap) + rowH + pad;
            // Centred in the window's Design area.
            sheet = Overlay("Sheet", (Design.Width - w) * 0.5f, (Design.Height - h) * 0.5f, w, h);

            var title = TextAt(sheet, "Caption", new Vector4(6, pad, w - 12, captionH), caption, TextAnchor.MiddleCenter, Gold);
            title.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
            float y = pad + captionH + 4;
            foreach (var it in items)
            {
                // Copied per row so each button runs its own action.
                var act = it.act;
                RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), sheet, "Item",
                    new Vector4(pad, y, w - pad * 2, rowH), it.text, Color.white,
                    delegate { CloseOverlay(ref sheet); act?.Invoke(); });
                y += rowH + rowGap;
            }
            // The cancel row always comes last, so a sheet with no actions is just its caption and
            // cancel.
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), sheet, "Cancel",
                new Vector4(pad, y, w - pad * 2, rowH), Ep7YesNo.Cancel, new Color(0.85f, 0.85f, 0.85f),
                delegate { CloseOverlay(ref sheet); });
        }

        // ---- Alliance ------------------------------------------------------
        // The chief club can remove member clubs or dissolve the alliance;
        // any other club can only leave it.
        void ShowAllianceMenu()
        {
            var acts = new List<(string, System.Action)>();
            // Counts as allied if the list has any entry or a chief club id is set. Being chief
            // means that id equals this club's own id.
            bool allied = RanClubClient.Alliance.Count > 0 || RanClubClient.AllianceChiefId != 0;
            bool isChief = allied && RanClubClient.AllianceChiefId == RanClubClient.ClubId;

            // With no alliance, the sheet has an empty action list and shows only an explanation
            // and cancel.
            if (!allied)
            {
                ShowSheet(Tr.F("ยังไม่มีพันธมิตร · ชวนได้โดยแตะตัวละครหัวหน้าสโมสรอื่น แล้วกด \"{0}\" (สูงสุด {1} สโมสร)",
                    Tr.T("ชวนเป็นพันธมิตร"), 2), acts);
                return;
            }

            if (isChief)
            {
                foreach (var ally in RanClubClient.Alliance)
                    if (ally.ClubId != RanClubClient.ClubId)
                    {
                        var club = ally;
                        acts.Add((Tr.F("ถอด {0} ออกจากพันธมิตร", club.Name),
                            () => Confirm(Tr.F("ถอดสโมสร {0} ออกจากพันธมิตร?", club.Name),
                                          () => RanClubClient.AllianceDel(club.ClubId))));
                    }
                acts.Add((Tr.T("ยุบพันธมิตร"),
                    () => Confirm(Tr.T("ยุบพันธมิตรทั้งหมด? ทุกสโมสรจะไม่เป็นพันธมิตรกันอีก"),
                                   RanClubClient.AllianceDis)));
            }
            else
            {
                acts.Add((Tr.T("ออกจากพันธมิตร"),
                    () => Confirm(Tr.T("ออกจากพันธมิตร?"), RanClubClient.AllianceSec)));
            }

            // The caption lists every alliance club's name, separated by commas.
            ShowSheet(Tr.F("พันธมิตร: {0}", string.Join(", ",
                RanClubClient.Alliance.ConvertAll(a => a.Name).ToArray())), acts);
        }

        /// <summary>
        /// A two-row sheet of confirm and cancel. Confirm closes the sheet and then runs yes.
        /// </summary>
        void Confirm(string question, System.Action yes)
        {
            ShowSheet(question, new List<(string, System.Action)> { (Tr.T("ยืนยัน"), yes) });
        }

        void ShowNoticeEdit()
        {
            // Notices are limited to 200 characters in the input field.
            ShowTextEntry(Tr.T("แก้ประกาศคลับ"), RanClubClient.Notice,
                          200, RanClubClient.SetNotice);
        }

        void ShowNickEdit()
        {
            // Nicks are limited to 16 characters.
            ShowTextEntry(RanGameText.Get("CLUB_CHANGE_NICK"), RanClubClient.MyNick,
                          16, RanClubClient.SetNick);
        }

        // A one-line text entry overlay.
        void ShowTextEntry(string title, string initial, int limit, System.Action<string> onOk)
        {
            CloseOverlay(ref sheet);
            float w = 360f;
            float h = 150f;
            sheet = Overlay("Entry", (Design.Width - w) * 0.5f, (Design.Height - h) * 0.5f, w, h);
            var t = TextAt(sheet, "Title", new Vector4(0, 6, w, 22), title, TextAnchor.MiddleCenter, Gold);
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            var fieldObj = Place(sheet, "Field", new Vector4(14, 36, w - 28, 40));
            var fieldImg = fieldObj.gameObject.AddComponent<Image>();
            fieldImg.color = new Color(0.05f, 0.055f, 0.065f);
            fieldImg.raycastTarget = true;
            RanPartyWindowParts.Outline(fieldObj, RowEdge);
            var text = TextAt(fieldObj, "Text", new Vector4(8, 0, w - 44, 40), string.Empty, TextAnchor.MiddleLeft, TextOn);
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            // Rich text is off, so markup typed by the user is shown as typed.
            text.supportRichText = false;
            var field = fieldObj.gameObject.AddComponent<InputField>();
            field.textComponent = text;
            field.characterLimit = limit;
            // A null initial value becomes an empty field.
            field.text = initial ?? string.Empty;

            float goW = 120f, goH = 40f;
            float goY = h - goH - 10f;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), sheet, "Ok",
                new Vector4(w * 0.5f - goW - 8, goY, goW, goH), Ep7YesNo.Ok, Color.white,
                delegate {
                    var v = field.text.Trim();
                    CloseOverlay(ref sheet);
                    onOk?.Invoke(v);
                });
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), sheet, "Cancel",
                new Vector4(w * 0.5f + 8, goY, goW, goH), Ep7YesNo.Cancel, new Color(0.85f, 0.85f, 0.85f),
                delegate { CloseOverlay(ref sheet); });

            // Focuses the field straight away so typing can start.
            field.ActivateInputField();
        }

        void ShowMoneyEntry(bool deposit)
        {
            // The 12 character limit caps the amount the user can type.
            ShowTextEntry(deposit ? Tr.T("ฝากเงิน") : Tr.T("ถอนเงิน"), string.Empty, 12,
                          delegate (string v)
                          {
                              // Commas are stripped before parsing, so "1,500" becomes 1500. Text
                              // that does not parse, zero and negative amounts are all rejected
                              // with a notice.
                              if (!long.TryParse(v?.Replace(",", string.Empty), out long n) || n <= 0)
                              {
                                  RanHudMobile.Instance?.ShowNotice(Tr.T("กรุณาใส่จำนวนเงินเป็นตัวเลขที่มากกว่า 0"));
                                  return;
                              }
                              // A deposit is checked against the money the player carries, and a
                              // withdrawal against the locker's money. Either check failing shows
                              // a notice and sends nothing.
                              if (deposit && n > GameSession.Money)
                              {
                                  RanHudMobile.Instance?.ShowNotice(Tr.T("เงินติดตัวไม่พอ"));
                                  return;
                              }
                              if (!deposit && n > RanClubClient.StorageMoney)
                              {
                                  RanHudMobile.Instance?.ShowNotice(Tr.T("เงินในคลังสโมสรไม่พอ"));
                                  return;
                              }
                              if (deposit) RanClubClient.StorageSaveMoney(n);
                              else RanClubClient.StorageDrawMoney(n);
                          });
        }

        /// <summary>
        /// Shows a page of up to six bag items that can be deposited, starting at offset. The
        /// selected locker channel is the deposit target.
        /// </summary>
        void ShowDepositPicker(int offset)
        {
            // Only items the table allows in the club locker and that are not bound.
            var eligible = new List<RanUnityClient.Network.GameSession.OwnedItem>();
            foreach (var it in RanUnityClient.Network.GameSession.Bag)
            {
                var table = RanItemTable.Get(it.MainId, it.SubId);
                // An item qualifies only if it has a table entry that allows the club locker and
                // it is not bound.
                if (table != null && table.CanStoreClubLocker && !it.IsBound)
                    eligible.Add(it);
            }
            if (eligible.Count == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีไอเทมที่ฝากเข้าคลังสโมสรได้"));
                return;
            }
            // The selected channel index must not be above the club rank. For example, rank 1
            // allows channels 0 and 1.
            if (lockerChannel > RanClubClient.Rank)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.F("คลังช่องที่ {0} ยังไม่เปิด - ต้องเลื่อนระดับสโมสรก่อน", lockerChannel + 1));
                return;
            }
            // An offset past the end wraps to the first page. With 14 items the pages start at 0,
            // 6 and 12, and the next row on the last page leads back to 0.
            if (offset >= eligible.Count) offset = 0;

            // Captured now, so a later change of the selected channel does not redirect these
            // deposits.
            int channel = lockerChannel;
            var acts = new List<(string, System.Action)>();
            for (int i = offset; i < eligible.Count && i < offset + 6; i++)
            {
                var it = eligible[i];
                var table = RanItemTable.Get(it.MainId, it.SubId);
                string name = table != null && !string.IsNullOrEmpty(table.Name) ? table.Name : it.MainId + "/" + it.SubId;
                acts.Add((name + " x" + it.Count,
                    () => RanClubClient.InvenToStorage(channel, it.Guid, Mathf.Max(1, it.Count))));
            }
            if (eligible.Count > 6)
            {
                int next = offset + 6;
                acts.Add((Tr.T("ถัดไป >"), () => ShowDepositPicker(next)));
            }
            ShowSheet(Tr.T("ฝากของเข้าคลังสโมสร"), acts);
        }

        // ---------------- Battle ----------------

        void BuildBattle()
        {
            Clear(battlePane);
            // The pane's rect is in scaled pixels. Dividing by Scale brings the width back into
            // the layout units Label and Place take.
            float pw = battlePane.rect.width / Scale;
            Label(battlePane, "Record", new Vector4(0, 0, pw, 20),
                  Tr.F("สถิติ: {0} ชนะ {1} แพ้ {2} เสมอ", RanClubClient.BattleWin, RanClubClient.BattleLose, RanClubClient.BattleDraw),
                  Gold, TextAnchor.MiddleLeft);

            var wars = RanClubBattleClient.Wars;
            if (wars.Count == 0)
            {
                Label(battlePane, "None", new Vector4(0, 120, pw, 24), Tr.T("ไม่มีศึกสโมสรที่กำลังดำเนินอยู่"), TextOff, TextAnchor.MiddleCenter);
                // With no battles the selection is cleared, so a new list does not start with a
                // stale highlight.
                battleSelected = -1;
                return;
            }
            // A selection past the end of the current list is dropped.
            if (battleSelected >= wars.Count) battleSelected = -1;

            // At most six battles are listed, each 44 pixels apart below the record line.
            for (int i = 0; i < wars.Count && i < 6; i++)
            {
                RanUnityClient.World.RanClubBattleClient.War war = wars[i];
                int captured = i;
                float y = 28f + i * 44f;
                var rowObj = Place(battlePane, "War" + i, new Vector4(0, y, pw, 40));
                var img = rowObj.gameObject.AddComponent<Image>();
                img.color = battleSelected == i ? new Color(0.24f, 0.20f, 0.12f) : RowBack;
                RanPartyWindowParts.Outline(rowObj, battleSelected == i ? Gold : RowEdge);
                var btn = rowObj.gameObject.AddComponent<Button>();
                // Tapping the selected row deselects it. Tapping another row selects that one.
                // Either way the tab is rebuilt.
                btn.onClick.AddListener(delegate { battleSelected = battleSelected == captured ? -1 : captured; Refresh(); });

                string header = war.Alliance ? Tr.F("[ศึกพันธมิตร] {0}", war.Name) : "[VS] " + war.Name;
                Label(rowObj, "Vs", new Vector4(8, 2, pw - 16, 18), header, Gold, TextAnchor.MiddleLeft);
                // The end time is shown as local hours and minutes, or a dash when it is not
                // positive.
                string time = war.EndsAtUnix <= 0 ? "-" : DateTimeOffset.FromUnixTimeSeconds(war.EndsAtUnix).ToLocalTime().ToString("HH:mm");
                Label(rowObj, "Score", new Vector4(8, 20, pw - 16, 18),
                      Tr.F("ฆ่าได้:{0}/ถูกฆ่าไป:{1}   สิ้นสุด {2} น.", war.MyKills, war.MyDeaths, time),
                      TextOn, TextAnchor.MiddleLeft);
            }

            // Action buttons appear only for the master with a battle selected. Alliance battles
            // take this branch and ordinary club battles take the one below.
            if (battleSelected >= 0 && battleSelected < wars.Count &&
                RanClubClient.IsMaster && wars[battleSelected].Alliance)
            {
                var war = wars[battleSelected];
                // The buttons sit 40 units above the pane's bottom edge.
                float actionY = battlePane.rect.height / Scale - 40f;
                // Armistice/Submission for an alliance battle are the alliance
                // chief's calls, not this client's own club's chief.
                if (RanUnityClient.Ep1.Ep7AllianceBattle.IAmAllianceChief)
                {
                    Button(battlePane, "Armistice", new Vector4(0, actionY, 120, 34), Tr.T("พักรบ"),
                           delegate { RanHudWindows.Instance?.ClubBattleAsk.ShowConfirm(
                               Ep7Net.Printf(Ep7Net.Text("ALLIANCE_BATTLE_ARMISTICE", Tr.T("ต้องการยุติการต่อสู้กับ '%s' หรือไม่?")), war.Name),
                               () => RanUnityClient.Ep1.Ep7AllianceBattle.OfferTruce(war.Club)); });
                    Button(battlePane, "Submit", new Vector4(128, actionY, 120, 34), Tr.T("ยอมแพ้"),
                           delegate { RanHudWindows.Instance?.ClubBattleAsk.ShowConfirm(
                               Ep7Net.Printf(Ep7Net.Text("ALLIANCE_BATTLE_SUBMISSION", Tr.T("ต้องการยอมแพ้ต่อ '%s' หรือไม่?")), war.Name),
                               () => RanUnityClient.Ep1.Ep7AllianceBattle.Surrender(war.Club)); });
                }
                else
                {
                    Label(battlePane, "AllianceOnlyChief", new Vector4(0, actionY, pw, 34),
                          Tr.T("พักรบ/ยอมแพ้ศึกพันธมิตรได้เฉพาะหัวหน้าพันธมิตร"), TextOff, TextAnchor.MiddleLeft);
                }
            }
            else if (battleSelected >= 0 && battleSelected < wars.Count && RanClubClient.IsMaster)
            {
                var war = wars[battleSelected];
                float actionY = battlePane.rect.height / Scale - 40f;
                Button(battlePane, "Armistice", new Vector4(0, actionY, 120, 34), Tr.T("พักรบ"),
                       delegate { RanHudWindows.Instance?.ClubBattleAsk.ShowConfirm(
                           Tr.F("ขอพักรบกับสโมสร {0} ไหม?", war.Name),
                           () => RanUnityClient.World.RanClubBattleClient.OfferTruce(war.Club)); });
                Button(battlePane, "Submit", new Vector4(128, actionY, 120, 34), Tr.T("ยอมแพ้"),
                       delegate { RanHudWindows.Instance?.ClubBattleAsk.ShowConfirm(
                           Tr.F("ยอมแพ้ต่อสโมสร {0} ไหม?", war.Name),
                           () => RanUnityClient.World.RanClubBattleClient.Surrender(war.Club)); });
            }
        }

        // ---------------- helpers ----------------

        Text Label(RectTransform parent, string name, Vector4 win, string text, Color color, TextAnchor anchor)
        {
            var t = TextAt(parent, name, win, text, anchor, color);
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            return t;
        }

        /// <summary>
        /// A null action produces a grey button that does nothing when tapped.
        /// </summary>
        RectTransform Button(RectTransform parent, string name, Vector4 win, string caption, System.Action onRelease)
        {
            return RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), parent, name, win, caption,
                onRelease != null ? Color.white : new Color(0.5f, 0.5f, 0.5f),
                onRelease ?? (() => { }));
        }

        /// <summary>
        /// Closes the overlay held in the given field and passes the field on by reference.
        /// </summary>
        void CloseOverlay(ref RectTransform overlay){ CloseModalOverlay(ref overlay); }

        /// <summary>
        /// Every overlay in this window uses the panel colours and a 0.45 backdrop value.
        /// </summary>
        RectTransform Overlay(string name, float x, float y, float w, float h)
        {
            return ModalOverlay(name, x, y, w, h, PanelBack, PanelEdge, 0.45f);
        }
    }
}
