namespace RanUnityClient.Ep1
{
    using System.Collections.Generic;
    using System.Text;
    using RanUnityClient;
    using RanUnityClient.Network;
    using RanUnityClient.UI;
    using RanUnityClient.UI.Hud;
    using RanUnityClient.World;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Club DeathMatch (CDM) event window (1:1 with the 1.0 client's CDMWindow/CDMDetailWindow/
    /// CDMClubRankWindow and the old client's RN_CDM_BATTLE_WINDOW).
    /// </summary>
    public sealed class Ep7CdmWindow : Ep1ListWindow
    {
        private static Ep7CdmWindow instance;

        private const int TabInfo = 0;
        private const int TabTop = 1;
        private const int TabRank = 2;

        private const int StateClosed = 0;
        private const int StateRegister = 1;
        private const int StateBattle = 2;
        private const int StateReward = 3;

        private int tab = TabInfo;
        private Text info;
        private float nextTick;
        private readonly List<RanHudButton> tabButtons = new List<RanHudButton>();

        protected override string Title
        {
            get { return Ep7CdmNet.Word("PVP_CLUB_DEATH_MATCH_PAGE_TEXT", 0, Tr.T("คลับเดธแมตช์ (CDM)")); }
        }

        protected override float Width { get { return 600f; } }
        protected override float Height { get { return 640f; } }
        protected override float HeaderH { get { return 200f; } }
        protected override float FooterH { get { return 62f; } }

        public static void Open(bool ranking)
        {
            Ep7CdmWindow w = Ep1ListWindow.Ensure(ref instance);
            if (w == null) return;
            // The tab is set before Show and Rebuild, so the first draw is already on the
            // requested tab.
            w.tab = ranking ? TabRank : TabInfo;
            w.Show();
            w.Rebuild();
        }

        protected override void BuildExtra()
        {
            // The title is painted by RanAtlasWindow (TitleBackOnClientSkinUI.png, the reference's
            // own title atlas) at the reference place and size, so the header Text is cleared.
            Header.text = string.Empty;

            float width = RowWidth;
            string[] titles = { Tr.T("ศึก"), Ep7CdmNet.Text("COMPETITION_PVP_CLUB_DEATH_MATCH_HISTORY_INFO_STATIC_2", Tr.T("10 อันดับแรก")), Tr.T("อันดับ") };
            // Three tabs share the row after the 8 px left margin, with 4 px between them. For
            // example, a 580 px row gives tabs of about 190.7 px each.
            float tw = (width - 8f) / 3f;
            for (int i = 0; i < 3; i++)
            {
                // For-loop variables are shared across iterations in a C# closure, so each
                // delegate needs its own copy or every tab button would see i == 3.
                int t = i;
                RanHudButton b = Button(Body, "cdmtab" + i, 8f + i * (tw + 4f), 4f, tw, 44f,
                    titles[i], BtnGrey, delegate()
                    {
                        tab = t;
                        // Opening the ranking tab asks the server for fresh scores. The reply
                        // raises Changed, which redraws the window again.
                        if (t == TabRank) Ep7CdmNet.SendScoreInfo();
                        Rebuild();
                    });
                tabButtons.Add(b);
            }
            info = Label(Body, 8f, 54f, width, HeaderH - 58f, string.Empty, TextOn, 13, TextAnchor.UpperLeft);
            info.supportRichText = true;
            info.horizontalOverflow = HorizontalWrapMode.Wrap;
            info.verticalOverflow = VerticalWrapMode.Overflow;

            // The handler is on a static event, so it must be removed in OnDestroy or the event
            // would keep calling a destroyed window.
            Ep7CdmNet.Changed += OnChanged;
        }

        private void OnDestroy()
        {
            Ep7CdmNet.Changed -= OnChanged;
            // The static reference is cleared only if it still points at this window, so a newer
            // instance is never dropped.
            if (instance == this) instance = null;
        }

        private void OnChanged()
        {
            // A hidden window skips the redraw. Open rebuilds anyway when it is shown.
            if (IsOpen) Rebuild();
        }

        /// <summary>
        /// An HD_CMD_RANK_FINAL_AC is normally the first CDM packet a map ever sees (it is
        /// pushed on entering the map, with everyone's cM_MapID). Zone never reports a caller
        /// for that one, so it has to be picked up here on the arrival side, and the reference
        /// shows its final-rank window as soon as it lands.
        /// </summary>
        internal static void ShowFinal()
        {
            // A final-rank packet opens the window only on a CDM map.
            if (!Ep7CdmNet.IsCdmMap(GameSession.MapId)) return;
            Open(true);
        }

        // ---------------------------------------------------------------- live countdown

        private void Update()
        {
            // The body is redrawn at most once a second. Unscaled time keeps the countdown running
            // while Time.timeScale is 0.
            if (!IsOpen || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            DrawInfo();
        }

        // ---------------------------------------------------- rebuild

        /// <summary>Redraws the body for the active tab.</summary>
        private void Rebuild()
        {
            for (int i = 0; i < tabButtons.Count; i++)
            {
                Image ti = tabButtons[i].GetComponent<Image>();
                if (ti != null) Ep1Theme.SkinTab(ti, i == tab);
            }
            // The footer is emptied on every rebuild because DrawButtons adds its buttons again.
            // Children are walked from the end, so indices stay valid while they are removed.
            for (int i = Footer.childCount - 1; i >= 0; i--) Destroy(Footer.GetChild(i).gameObject);
            ClearRows();
            DrawInfo();
            DrawButtons();
            if (tab == TabTop) DrawTop();
            else if (tab == TabRank) DrawRanking();
            else { DrawDetails(); DrawRewards(); }
        }

        private static string W(string key, int i, string fallback) { return Ep7CdmNet.Word(key, i, fallback); }
        private static string G(string key, string fallback) { return Ep7CdmNet.Text(key, fallback); }
        /// <summary>
        /// Hours and minutes are zero-padded, so (9, 5) gives "09:05".
        /// </summary>
        private static string Hm(int h, int m) { return string.Format("{0:00}:{1:00}", h, m); }

        /// <summary>Hex string for a Theme colour, so rich-text labels pull from the Theme.</summary>
        private static string Hex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }

        private static string Clock()
        {
            // Rounding up keeps a partly spent second on the clock, so 0.2 s shows "00:01" rather
            // than reaching "00:00" early. For example, 125.3 s gives 126, which shows "02:06".
            // Minutes are not wrapped at 60, so 3700 s shows "61:40".
            int s = Mathf.CeilToInt(Ep7CdmNet.Remain);
            return string.Format("{0:00}:{1:00}", s / 60, s % 60);
        }

        /// <summary>
        /// The progress row is labelled by WHAT the clock counts, which changes with the phase
        /// (1.0 literally used three strings: battle-start time / battle-end time / reward time).
        /// </summary>
        private static string ProgressWord()
        {
            int st = Ep7CdmNet.State;
            if (st == StateRegister) return W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_PROGRESS_TEXT", 0, Tr.T("สมัคร"));
            if (st == StateBattle) return W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_PROGRESS_TEXT", 1, Tr.T("ความคืบหน้าศึก"));
            if (st == StateReward) return W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_PROGRESS_TEXT", 2, Tr.T("ความคืบหน้ารางวัล"));
            return W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_STATIC", 2, Tr.T("ความคืบหน้า"));
        }

        /// <summary>The registration word and its colour ("สมัครได้" / "รอเข้า" / "ไม่ได้" / "เข้าศึก").</summary>
        private static string StatusWord(out Color c)
        {
            c = TextDim;
            // The channel check comes before any state check, so on any channel other than 0 the
            // status is always the bad word, even for a registered player.
            if (GameSession.ChannelNo != 0) { c = Bad; return W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_TEXT", 2, Tr.T("แชนแนล 0")); }
            if (Ep7CdmNet.State == StateRegister)
            {
                if (Ep7CdmNet.Registered) { c = Ep1Theme.Gold; return W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_TEXT", 3, Tr.T("รอเข้า")); }
                c = Good; return W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_TEXT", 4, Tr.T("สมัครได้"));
            }
            if (Ep7CdmNet.Registered) { c = Ep1Theme.Gold; return W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_TEXT", 5, Tr.T("เข้าศึก")); }
            c = Bad; return W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_TEXT", 1, Tr.T("ไม่ได้"));
        }

        private void DrawInfo()
        {
            if (info == null) return;
            StringBuilder sb = new StringBuilder();
            // Each label is wrapped in a gold <color> tag (the Text component's color is not
            // enough, it colours one whole run).
            string white = Hex(Ep1Theme.Gold);
            // This early return leaves the builder unused and shows only the not-open message.
            if (!Ep7CdmNet.Seen)
            {
                info.text = Tr.T("ศึกนี้ยังไม่เปิดในเซิร์ฟนี้");
                return;
            }
            Ep7CdmNet.SchedNext n = Ep7CdmNet.Next;
            // Without a valid schedule, both times show "00:00" rather than stale hour and minute
            // fields.
            string bs = n.Valid ? Hm(n.BattleStartHour, n.BattleStartMinute) : "00:00";
            string be = n.Valid ? Hm(n.BattleEndHour, n.BattleEndMinute) : "00:00";

            sb.Append("<color=#" + white + ">" + W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_STATIC", 0, Tr.T("เวลาเริ่ม")) + "</color> " + bs + "   ")
              .Append("<color=#" + white + ">" + W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_STATIC", 1, Tr.T("เวลาจบ")) + "</color> " + be + "\n");

            // Contract 0x1A31 IN offset +6 is "dwRemainTime (Seconds)" - the server sends the
            // remaining seconds of the current phase already.
            bool running = Ep7CdmNet.State != StateClosed && Ep7CdmNet.Remain > 0f;
            string clock = running ? Clock() : "00:00";
            // Under 300 s of the current phase left, the clock switches to the accent colour.
            bool ending = running && Ep7CdmNet.Remain < 300f;   // last 5 minutes, red
            sb.Append("<color=#" + white + ">" + ProgressWord() + "</color> <color=#" + (ending ? Hex(Ep1Theme.Accent) : Hex(TextOn)) + ">" + clock + "</color>   ");
            string reg = StatusWord(out Color rc);
            sb.Append("<color=#" + white + ">" + W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_STATIC", 3, Tr.T("สมัคร")) + "</color> <color=#" + Hex(rc) + ">" + reg + "</color>\n");

            // Reference updateClubPlayerCount: cgMethod.DecNum(m_battleParticipants.Length)
            sb.Append(string.Format("<color=#{0}>{1}</color> {2}", white,
                W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_STATIC", 4, Tr.T("สมาชิกที่เข้าร่วม")), Ep7CdmNet.ClubParticipants));
            // The club count is shown only during battle, and only when it is above zero.
            if (Ep7CdmNet.State == StateBattle && Ep7CdmNet.BattleClubNum > 0)
            {
                sb.Append("   ").Append(Tr.F("คลับในศึก {0}", Ep7CdmNet.BattleClubNum));
            }
            sb.Append('\n');

            switch (tab)
            {
                case TabInfo:
                    sb.Append(G("COMPETITION_PVP_CLUB_DEATH_MATCH_TARGET_INFO", Tr.T("แข่งกับคลับอื่นเพื่อเก็บคะแนนให้ได้มากที่สุด")));
                    break;
                case TabTop:
                    sb.Append("<color=#" + white + ">" + W("PVP_CLUB_DEATH_MATCH_PAGE_TEXT", 4, Tr.T("ศึกล่าสุด")) + "</color>  ")
                      .Append(G("COMPETITION_PVP_CLUB_DEATH_MATCH_HISTORY_INFO_STATIC_1", Tr.T("ระยะเวลา"))).Append(' ')
                      .Append(n.Valid ? Hm(n.PrevStartHour, n.PrevStartMinute) + "~" + Hm(n.PrevEndHour, n.PrevEndMinute) : "00:00~00:00");
                    break;
                default:
                    // This is the same test DrawRanking uses, so the heading always matches the
                    // list shown below it.
                    bool final = Ep7CdmNet.Final.Count > 0;
                    sb.Append("<color=#" + white + ">")
                      .Append(final ? Tr.T("ผลอันดับสุดท้าย") : Tr.T("อันดับสด (อัปเดตระหว่างศึก)")).Append("</color>");
                    // Reward countdown label under the progress line (reference
                    // CDMWindow.UpdateProgressTime), time already on the clock above.
                    if (Ep7CdmNet.State == StateReward)
                    {
                        sb.Append("\n< ").Append(W("PVP_CLUB_DEATH_MATCH_RESULT_TEXT", 0, Tr.T("เวลารับรางวัล / บังคับออก"))).Append(' ')
                          .Append(Clock()).Append(" >");
                    }
                    // Reference DxCDMRankItem: weekends and notice-enabled events double every
                    // member's personal score (HD_CDM_RANK_POINT_MULTIPLE_INFO).
                    if (Ep7CdmNet.DoublePoint && Ep7CdmNet.State == StateBattle)
                    {
                        sb.Append("\n<color=#").Append(Hex(Ep1Theme.Accent)).Append("><b>").Append(Tr.T("คะแนนคู่!")).Append("</b></color>");
                    }
                    break;
            }
            // TrimEnd drops the trailing spaces and newline left by the last appended part.
            info.text = sb.ToString().TrimEnd();
        }

        // ---------------------------------------------------- footer button

        private void DrawButtons()
        {
            if (!Ep7CdmNet.Seen) return;
            // The info tab has EXACTLY one button, created from the very state that shows it,
            // so its word flips with the registration state. The battle-entry word is shown only
            // to registered players who are not on the battle map already.
            float w = 180f, x = 0f;
            int state = Ep7CdmNet.State;
            string word = null;
            Ep1Theme.Kind kind = Ep1Theme.Kind.Primary;
            if (state == StateRegister)
            {
                if (Ep7CdmNet.Registered)
                {
                    // Cancel is allowed through the whole register time (BtnCancel_MsgProcess).
                    word = W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_TEXT", 6, Tr.T("ยกเลิก"));
                    kind = Ep1Theme.Kind.Secondary;
                }
                else { word = W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_TEXT", 0, Tr.T("เข้าร่วม")); }
            }
            else if (state == StateBattle && Ep7CdmNet.Registered && !Ep7CdmNet.IsCdmMap(GameSession.MapId))
            {
                word = W("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_TEXT", 5, Tr.T("เข้าศึก"));
            }
            if (word != null)
            {
                // All three words (join, cancel, enter) call the same DoRegister handler. Only the
                // label and skin differ.
                RanHudButton j = Button(Footer, "reg", x, 2f, w, 52f, word, BtnGreen, Ep7CdmNet.DoRegister);
                // The theme skin replaces the green sprite, so Cancel looks secondary even though
                // the button is built with BtnGreen.
                Ep1Theme.SkinButton(j.GetComponent<Image>(), kind, true);
                x += w + 8f;
            }
            // RN_CDM_BATTLE_WINDOW.cs:157 leaves through the game's normal exit-request window.
            if (state == StateReward && Ep7CdmNet.IsCdmMap(GameSession.MapId))
            {
                RanHudButton b = Button(Footer, "exit", x, 2f, w, 52f,
                    W("PVP_CLUB_DEATH_MATCH_RANKING", 0, Tr.T("ออก")), BtnGrey, delegate()
                    {
                        RanConfirmDialog.Ask(Title, Tr.T("ออกจากสนามศึกคลับเดธแมตช์?"), Ep7CdmNet.SendMapExit, true);
                    });
                Ep1Theme.SkinButton(b.GetComponent<Image>(), Ep1Theme.Kind.Danger, true);
            }
        }

        // ---------------------------------------------------- detail tab

        /// <summary>
        /// Conditions + rewards (1:1 with DxWndPVPCDMDetail / DxCDMDetailItem).
        /// </summary>
        private void DrawDetails()
        {
            if (!Ep7CdmNet.Seen) return;
            List<string> lines = new List<string>
            {
                G("COMPETITION_PVP_CLUB_DEATH_MATCH_DETAIL_INFO_1", Tr.T("รูปแบบ: คลับ VS คลับ")),
                Ep7CdmNet.Printf(G("COMPETITION_PVP_CLUB_DEATH_MATCH_DETAIL_INFO_2", Tr.T("ผู้เข้าร่วม: คลับละ %u~%u คน")), Ep7CdmNet.ClubPlayerMin, Ep7CdmNet.ClubPlayerMax),
                Ep7CdmNet.Printf(G("COMPETITION_PVP_CLUB_DEATH_MATCH_DETAIL_INFO_3", Tr.T("เงื่อนไข: เลเวล %u ขึ้นไป อันดับคลับ %s ขึ้นไป")), Ep7CdmNet.LevelReq,
                    W("CLUB_GRADE", Ep7CdmNet.ClubLevelReq, Ep7CdmNet.ClubLevelReq.ToString())),
            };
            // The rights line is added only when the event requires CDM rights.
            if (Ep7CdmNet.ClubPlayerReqRights)
                lines.Add(G("COMPETITION_PVP_CLUB_DEATH_MATCH_DETAIL_INFO_4", Tr.T("ต้องมีสิทธิ์ CDM จึงจะเข้าร่วมได้")));
            // Reference: iBattleSec / 60
            lines.Add(Ep7CdmNet.Printf(G("COMPETITION_PVP_CLUB_DEATH_MATCH_DETAIL_INFO_5", Tr.T("ระยะเวลา: %u นาที")), Ep7CdmNet.BattleSeconds / 60));
            lines.Add(G("COMPETITION_PVP_CLUB_DEATH_MATCH_DETAIL_INFO_6", Tr.T("ห้ามใช้สัตว์เลี้ยงและมอเตอร์ไซค์")));

            RectTransform head = AddRow(44f, out Image hb);
            hb.color = Ep1Theme.Raised;
            Label(head, 8f, 0f, RowWidth - 16f, 44f, W("PVP_CLUB_DEATH_MATCH_PAGE_TEXT", 2, Tr.T("รายละเอียด")), Ep1Theme.Gold, 12, TextAnchor.MiddleLeft);
            foreach (string line in lines)
            {
                RectTransform row = AddRow(44f, out Image rb);
                Text t = Label(row, 10f, 0f, RowWidth - 20f, 44f, line, TextOn, 12, TextAnchor.MiddleLeft);
                // Rows stay a fixed 44px here, so clip onto a second line instead of
                // overlapping the next row.
                RanAtlasWindow.WrapInside(t, 2);
            }
        }

        /// <summary>
        /// DxCDMDetailItem.SetData declaration order: the header is V_PVP_CLUB_DEATH_MATCH
        /// _REWARD_INFO_0, and every row shows its rank (1-based), its item and its score
        /// (V_PVP_CLUB_DEATH_MATCH_REWARD_INFO_3) read from the CDM reward table.
        /// </summary>
        private void DrawRewards()
        {
            float width = RowWidth;
            RectTransform head = AddRow(44f, out Image hb);
            hb.color = Ep1Theme.Raised;
            Label(head, 8f, 0f, width - 16f, 44f, W("PVP_CLUB_DEATH_MATCH_REWARD_INFO", 0, Tr.T("รางวัล CDM")) + " - " +
                G("COMPETITION_PVP_CLUB_DEATH_MATCH_REWARD_INFO", Tr.T("ได้ War Chip ตามอันดับคลับหลังจบศึก")), Ep1Theme.Gold, 12, TextAnchor.MiddleLeft);

            // Ten slots are always read, so Rewards must hold at least ten entries.
            for (int i = 0; i < 10; i++)
            {
                // Reference prints an item only when iReward > 0, so unused slots are blank
                int reward = Ep7CdmNet.Rewards[i].Item1, count = Ep7CdmNet.Rewards[i].Item2, point = Ep7CdmNet.Rewards[i].Item3;
                // A 65535 in either the item or the count marks an empty item slot.
                bool hasReward = reward != 65535 && count != 65535;
                // A slot with no item and no positive score is skipped. The rank label still uses
                // the slot index, so a skipped slot leaves a gap in the numbering instead of
                // shifting later ranks up.
                if (!hasReward && point <= 0) continue;     // reference value is 0 or 65535
                RectTransform row = AddRow(56f, out Image rb);
                Label(row, 6f, 0f, 70f, 56f, Tr.F("อันดับ {0}", i + 1), Ep1Theme.Gold, 13, TextAnchor.MiddleLeft);
                if (hasReward)
                {
                    ItemIcon(row, 84f, 6f, 44f, reward, count);
                    RanAtlasWindow.WrapInside(Label(row, 136f, 0f, width * 0.5f, 56f,
                        Ep1ListWindow.NameOf(reward, count), TextOn, 12, TextAnchor.MiddleLeft), 2);
                }
                if (point > 0)
                    Label(row, width * 0.6f, 0f, width * 0.4f - 10f, 56f,
                        W("PVP_CLUB_DEATH_MATCH_REWARD_INFO", 3, Tr.T("ผลงาน")) + string.Format(" +{0}", point), Good, 12, TextAnchor.MiddleRight);
            }
        }

        // ---------------------------------------------------- ranking tab

        /// <summary>
        /// Reference CDM ranking tab (1:1 with DxCDMRankItem / DxCdmClubRankDlgn / MyClub items).
        /// Only clubs with a valid record are listed.
        /// </summary>
        private void DrawTop()
        {
            bool any = false;
            foreach (Ep7CdmNet.ClubRank r in Ep7CdmNet.Top)
            {
                if (!r.Valid) continue;   // reference writes only non-zero records
                any = true;
                ClubRow(r, false);
            }
            if (!any) Empty(W("RN_CMD_RANK_TEXT", 0, Tr.T("อันดับ")) + " - " + Tr.T("ยังไม่มีผล"));
        }

        private void DrawRanking()
        {
            // Prefer the server's FINAL ranking when one has arrived, else the live one sorted client-side
            List<Ep7CdmNet.ClubRank> ranks = Ep7CdmNet.Final.Count > 0 ? Ep7CdmNet.Final : Ep7CdmNet.LiveSorted();
            // A negative club id is clamped to 0 before the unsigned cast.
            uint ourId = (uint)Mathf.Max(0, RanClubClient.ClubId);
            Ep7CdmNet.ClubRank mine = null;
            foreach (Ep7CdmNet.ClubRank r in ranks) if (r.ClubId == ourId) { mine = r; break; }
            // If our club is not in the list, the separately sent own-club record is used instead.
            // That record is shown only when it is valid.
            if (mine == null && Ep7CdmNet.Mine.Valid) mine = Ep7CdmNet.Mine;
            // Our club is pinned as the first row. If it is also in the list, it appears again
            // there, highlighted.
            if (mine != null) ClubRow(mine, true);

            // The empty message is checked after the pinned row, so a lone own-club row can sit
            // above it.
            if (ranks.Count == 0)
            {
                Empty(Tr.T("ยังไม่มีอันดับ (มีเฉพาะระหว่างศึก บนแมพศึก)"));
                return;
            }
            int n = 0;
            foreach (Ep7CdmNet.ClubRank r in ranks)
            {
                // At most 60 clubs are listed after the pinned row.
                if (++n > 60) break;
                ClubRow(r, false);
            }
        }

        private void Empty(string text)
        {
            RectTransform row = AddRow(48f, out Image rb);
            Label(row, 8f, 0f, RowWidth - 16f, 48f, text, TextDim, 12, TextAnchor.MiddleLeft);
        }

        private void ClubRow(Ep7CdmNet.ClubRank c, bool mineHeader)
        {
            float width = RowWidth;
            RectTransform row = AddRow(64f, out Image rb);
            // Our club is highlighted both in the pinned row and wherever it appears in the list.
            if (mineHeader || (int)c.ClubId == Mathf.Max(0, RanClubClient.ClubId)) rb.color = RowPicked;
            // A rank of 65535 is shown as "-".
            string rank = c.Rank == 65535 ? "-" : c.Rank.ToString();
            Label(row, 4f, 0f, 46f, 64f, rank, Ep1Theme.Gold, 15, TextAnchor.MiddleCenter);
            ClubMark(row, 52f, 18f, (int)c.ClubId, (int)c.MarkVer);
            string nm = (mineHeader ? Tr.T("(คลับเรา) ") : string.Empty) + c.ClubName;
            // Reference DxListTextboxCell wraps rather than truncating.
            RanAtlasWindow.WrapInside(Label(row, 98f, 2f, width * 0.45f, 32f, nm, TextOn, 13, TextAnchor.MiddleLeft), 1);
            Label(row, 98f, 32f, width * 0.45f, 30f, W("RN_CDM_CLUB_MASTER_NAME_TEXT", 0, Tr.T("หัวหน้าคลับ")) + " " + c.MasterName,
                TextDim, 11, TextAnchor.MiddleLeft);
            // The point value is bold, followed by its label ("แต้ม" / "คะแนน").
            string pointWord = W("RN_CDM_POINT_TEXT", 0, Tr.T("แต้ม"));
            Label(row, width * 0.55f, 2f, width * 0.45f - 10f, 32f, string.Format("<b>{0}</b> {1}", c.Points, pointWord),
                Ep1Theme.Light, 13, TextAnchor.MiddleRight).supportRichText = true;
            Label(row, width * 0.5f, 32f, width * 0.5f - 10f, 30f,
                Tr.F("ฆ่า {0}  ตาย {1}  ชุบ {2}", c.Kills, c.Deaths, c.Resu), TextDim, 11, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Draws a club's full-sized mark; the loaded texture is assigned without any resize.
        /// </summary>
        private void ClubMark(RectTransform parent, float x, float y, int clubId, int ver)
        {
            // Club id 0 draws no mark.
            if (clubId == 0) return;
            // The version is recorded before the texture is looked up.
            RanClubClient.NoteMarkVersion(clubId, ver);
            Texture2D t = RanClubClient.MarkOf(clubId);
            // While no texture is available, the row is drawn without a mark and no placeholder is
            // shown.
            if (t == null) return;
            RectTransform r = Place(parent, "Mark", new Vector4(x, y, 40f, 28f));
            RawImage ri = r.gameObject.AddComponent<RawImage>();
            ri.texture = t;
            // The mark ignores raycasts, so clicks pass through to the row.
            ri.raycastTarget = false;
        }
    }
}
