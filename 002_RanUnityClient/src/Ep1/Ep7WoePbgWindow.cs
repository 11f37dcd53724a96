/*
 * Shows one of two wars, WoE or PBG, chosen by kind, as a window with tab buttons, a rich-text
 * info block, state-dependent action buttons in the footer and ranking rows for the selected page.
 * All shown data comes from the static Ep7WoePbg state; Open picks the war and starting page, then
 * Rebuild tears down tabs, footer buttons and rows and draws them again from that state. Rebuild
 * runs on every Ep7WoePbg.Changed event while the window is open, and Update redraws only the info
 * text once per second so the countdown moves between packets. Button callbacks only send
 * requests; the window changes again once Changed fires.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// Window for the WoE and PBG wars: state, registration buttons and rankings.
    /// </summary>
    public sealed class Ep7WoePbgWindow : Ep1ListWindow
    {
        /// <summary>
        /// Single shared window, created or fetched through Ensure in Open.
        /// </summary>
        static Ep7WoePbgWindow instance;

        /// <summary>
        /// Page ids. WoE uses PageInfo, PageGuild, PagePlayer and PageResu; PBG uses PageInfo (last
        /// round's top list) and PagePbgLive.
        /// </summary>
        const int PageInfo = 0;
        const int PageGuild = 1;
        const int PagePlayer = 2;
        const int PageResu = 3;
        const int PagePbgLive = 4;

        Ep7WoePbg.Kind kind;
        int page;
        Text info;
        /// <summary>
        /// Unscaled time at which Update may next redraw the info text.
        /// </summary>
        float nextTick;

        /// <summary>Open the window for one war. With ranking set it opens on the first ranking page,
        /// otherwise on the info page.</summary>
        public static void Open(Ep7WoePbg.Kind k, bool ranking = false)
        {
            // Open returns without doing anything when Ensure yields no window.
            Ep7WoePbgWindow w = Ensure(ref instance);
            if (w == null) return;
            w.kind = k;
            // With ranking set, WoE opens on the guild ranking and PBG on the live ranking;
            // otherwise both open on PageInfo.
            w.page = ranking ? (k == Ep7WoePbg.Kind.Woe ? PageGuild : PagePbgLive) : PageInfo;
            w.SetTitle(Ep7WoePbg.Title(k));
            w.Show();
            w.Rebuild();
        }

        protected override string Title { get { return Ep7WoePbg.Title(kind); } }

        protected override float Width { get { return 560f; } }
        protected override float Height { get { return 600f; } }
        protected override float HeaderH { get { return 250f; } }
        protected override float FooterH { get { return 56f; } }

        protected override void BuildExtra()
        {
            Header.text = string.Empty;
            // The info label sits at y 52, just below the 44-high tab strip placed at y 4, and
            // fills the rest of the header (HeaderH - 56 = 194).
            info = Label(Body, 8f, 52f, RowWidth, HeaderH - 56f, string.Empty, TextOn, 13);
            info.supportRichText = true;
            info.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Changed is a static event, so OnDestroy must unsubscribe or the event would keep
            // calling into a destroyed window.
            Ep7WoePbg.Changed += OnChanged;
        }

        void OnDestroy() { Ep7WoePbg.Changed -= OnChanged; }

        void OnChanged() { if (IsOpen) Rebuild(); }

        // The countdown changes without a new packet, so the text is redrawn while the window is open.
        void Update()
        {
            // Unscaled time keeps the countdown running even when Time.timeScale is zero. Only the
            // text is redrawn here; footer buttons change only on Rebuild.
            if (!IsOpen || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            DrawInfo();
        }

        /// <summary>
        /// Tab buttons are rebuilt on every Rebuild so the current page's button is drawn blue and
        /// the others grey.
        /// </summary>
        void BuildTabs()
        {
            foreach (RanHudButton b in tabButtons) if (b != null) Destroy(b.gameObject);
            tabButtons.Clear();
            tabPages.Clear();
            string[] labels;
            int[] pgs;
            if (kind == Ep7WoePbg.Kind.Woe)
            {
                labels = new[] { Tr.T("ข้อมูล"), Tr.T("คลับ"), Tr.T("ผู้เล่น"), Tr.T("ชุบ") };
                pgs = new[] { PageInfo, PageGuild, PagePlayer, PageResu };
            }
            else
            {
                labels = new[] { Tr.T("10 อันดับล่าสุด"), Tr.T("อันดับรอบนี้") };
                pgs = new[] { PageInfo, PagePbgLive };
            }
            const float h = 44f, gap = 4f;
            // Tabs share the row width equally after the 4-unit gaps; with four WoE tabs each is
            // (RowWidth - 12) / 4 wide.
            float w = (RowWidth - gap * (labels.Length - 1)) / labels.Length;
            for (int i = 0; i < labels.Length; i++)
            {
                // pg is declared inside the loop so each click lambda captures its own page id
                // rather than the loop's last value.
                int pg = pgs[i];
                RanHudButton b = Button(Body, "wptab" + i, 8f + i * (w + gap), 4f, w, h, labels[i],
                    pg == page ? BtnBlue : BtnGrey, () => { page = pg; Rebuild(); });
                tabButtons.Add(b);
                tabPages.Add(pg);
            }
        }

        void Rebuild()
        {
            BuildTabs();

            // The footer holds the register / rejoin / exit buttons and depends on the state, so it is
            // redrawn; destroy the children first (clear-then-draw, no in-place edits).
            for (int i = Footer.childCount - 1; i >= 0; i--) Destroy(Footer.GetChild(i).gameObject);
            // Ranking rows are cleared as well, since the selected page or kind may have changed.
            ClearRows();

            DrawInfo();
            DrawButtons();
            if (kind == Ep7WoePbg.Kind.Woe) DrawWoeRows();
            else DrawPbgRows();
        }

        // "20:50" style HH:MM.
        static string Hm(int h, int m) { return h.ToString("00") + ":" + m.ToString("00"); }

        /// <summary>
        /// Day 1 maps to the first name in the table and 7 to the last; index 0 is a blank filler,
        /// and any value outside 1..7 gives an empty string.
        /// </summary>
        static string DayName(int day)
        {
            string[] d = { "", "อาทิตย์", "จันทร์", "อังคาร", "พุธ", "พฤหัสบดี", "ศุกร์", "เสาร์" };
            return day >= 1 && day <= 7 ? Tr.T(d[day]) : string.Empty;
        }

        /// <summary>
        /// Builds the whole info text from scratch each call: title and state with countdown, next
        /// round time, war-specific requirements and membership status, then this player's
        /// registration status.
        /// </summary>
        void DrawInfo()
        {
            if (info == null) return;
            Ep7WoePbg.War w = Ep7WoePbg.Of(kind);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("<b>").Append(Ep7WoePbg.Title(kind)).Append("</b>  ");
            // A war the client has no data for yet shows only the title and a one-line notice,
            // with no countdown or requirements.
            if (!w.Seen)
            {
                sb.Append(Tr.T("ศึกนี้ยังไม่เปิดในเซิร์ฟนี้"));
                info.text = sb.ToString();
                return;
            }

            // Remaining seconds are rounded up and shown as minutes:seconds with no hour part,
            // e.g. 125.2 becomes 126 and "2:06", and 3700 becomes "61:40".
            int s = Mathf.CeilToInt(w.Remain);
            string left = (s / 60) + ":" + (s % 60).ToString("00");
            switch (w.State)
            {
                case Ep7WoePbg.StateRegister: sb.Append(Tr.F("เปิดลงทะเบียน - เริ่มรบในอีก {0}", left)); break;
                case Ep7WoePbg.StateBattle: sb.Append(Tr.F("กำลังรบ - เหลือ {0}", left)); break;
                case Ep7WoePbg.StateReward: sb.Append(Tr.F("แจกรางวัล - {0}", left)); break;
                default: sb.Append(Tr.T("ยังไม่เริ่ม")); break;
            }
            sb.Append('\n');

            if (w.Next.Valid)
            {
                var n = w.Next;
                sb.Append(Tr.T("รอบถัดไป: ")).Append(DayName(n.Day)).Append(' ')
                  .Append(Hm(n.BattleStartHour, n.BattleStartMinute)).Append(" - ")
                  .Append(Hm(n.BattleEndHour, n.BattleEndMinute)).Append('\n');
            }

            if (kind == Ep7WoePbg.Kind.Woe)
            {
                sb.Append(Tr.T("ศึกระหว่างคลับ - ยึดเอ็มเพอเรียมและทำอันดับฆ่าให้คลับ")).Append('\n');
                // Level and player limit are shown only when positive, as they share one line.
                if (w.LevelReq > 0) sb.Append(Tr.F("เลเวล {0} ขึ้นไป", w.LevelReq));
                if (w.PlayerLimit > 0) sb.Append(Tr.F("  |  รับ {0} คน", w.PlayerLimit));
                sb.Append('\n');
                sb.Append(RanClubClient.InClub ? Tr.T("<color=#7fe08a>ต้องมีคลับ - คุณมีคลับแล้ว</color>")
                                               : Tr.T("<color=#ff8080>ต้องมีคลับจึงลงทะเบียนได้ - คุณยังไม่มีคลับ</color>"));
                sb.Append('\n');
                // The holder line appears only when a club id is set, and the leader name is
                // appended only when not empty.
                if (Ep7WoePbg.EmperiumClub != 0)
                    sb.Append(Tr.F("ผู้ครองเอ็มเพอเรียม: {0}", Ep7WoePbg.EmperiumName))
                      .Append(string.IsNullOrEmpty(Ep7WoePbg.EmperiumLeader) ? string.Empty : Tr.F(" (หัวหน้า {0})", Ep7WoePbg.EmperiumLeader))
                      .Append('\n');
            }
            else
            {
                sb.Append(Tr.T("ปาร์ตี้ปะทะปาร์ตี้ - เก็บคะแนนจากฆ่า ฮีล และชุบให้มากที่สุด")).Append('\n');
                if (w.LevelReq > 0) sb.Append(Tr.F("เลเวล {0} ขึ้นไป", w.LevelReq));
                if (w.PlayerLimit > 0) sb.Append(Tr.F("  |  รับ {0} คน", w.PlayerLimit));
                // N0 adds thousands separators to the requirement, e.g. 12500 becomes "12,500"
                // under the current culture.
                if (w.ContriReq > 0) sb.Append(Tr.F("  |  แต้มคุณงามความดี {0}+", w.ContriReq.ToString("N0")));
                sb.Append('\n');
                sb.Append(RanPartyClient.InParty ? Tr.T("<color=#7fe08a>ต้องอยู่ในปาร์ตี้ - คุณอยู่ในปาร์ตี้แล้ว</color>")
                                                 : Tr.T("<color=#ff8080>ต้องอยู่ในปาร์ตี้จึงเข้าสนามได้ (ไม่มีปาร์ตี้ = ถูกส่งกลับล็อบบี้)</color>"));
                sb.Append('\n');
            }

            // Registered takes priority over Queued, so a queue number is shown only when the
            // player is not yet registered.
            sb.Append(w.Registered ? Tr.T("<color=#7fe08a>ลงทะเบียนแล้ว</color>")
                   : w.Queued ? Tr.F("<color=#ffd24a>อยู่ในคิวลำดับที่ {0}</color>", w.QueueNum)
                              : Tr.T("ยังไม่ได้ลงทะเบียน"));
            sb.Append('\n');

            // TrimEnd removes the trailing newline left by the last line.
            info.text = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Footer buttons are placed left to right, each 168 wide with a 6 gap, so they land at x
        /// 0, 174 and 348.
        /// </summary>
        void DrawButtons()
        {
            Ep7WoePbg.War w = Ep7WoePbg.Of(kind);
            if (!w.Seen) return;
            float x = 0f, h = 44f, bw = 168f;
            // cur is a copy of kind, so each button's lambda keeps the war it was drawn for even
            // if kind changes before the click.
            Ep7WoePbg.Kind cur = kind;
            bool onField = cur == Ep7WoePbg.Kind.Woe ? Ep7WoePbg.OnWoeField : Ep7WoePbg.OnPbgField;

            if (w.Registered || w.Queued)
            {
                // Cancelling is only offered while registration is open.
                if (w.State == Ep7WoePbg.StateRegister)
                {
                    Button(Footer, "unreg", x, 2f, bw, h, Tr.T("ยกเลิกลงทะเบียน"), BtnGrey, () => Ep7WoePbg.SendRegister(cur, false));
                    x += bw + 6f;
                }
            }
            else if (w.State == Ep7WoePbg.StateRegister || (cur == Ep7WoePbg.Kind.Woe && w.State == Ep7WoePbg.StateBattle))
            {
                // WoE registration also stays open during the battle.
                Button(Footer, "reg", x, 2f, bw, h, Tr.T("ลงทะเบียน"), BtnGreen, () => Ep7WoePbg.SendRegister(cur, true));
                x += bw + 6f;
            }

            // A registered player who is off the field can rejoin a running battle.
            if (w.State == Ep7WoePbg.StateBattle && w.Registered && !onField)
            {
                Button(Footer, "rejoin", x, 2f, bw, h, Tr.T("กลับเข้าศึก"), BtnBlue, () => Ep7WoePbg.SendRejoin(cur));
                x += bw + 6f;
            }
            // The exit button is only offered on the field during the reward phase.
            if (onField && w.State == Ep7WoePbg.StateReward)
                Button(Footer, "exit", x, 2f, bw, h, Tr.T("ออกจากสนาม"), BtnGrey, () => Ep7WoePbg.SendMapExit(cur));
        }

        // --- W.o.E rankings -------------------------------------------------------------------------------

        void DrawWoeRows()
        {
            // Each ranking page draws the player's own row first, highlighted, then the list or a
            // placeholder, so the own row can appear above an empty-list notice.
            float rw = RowWidth;
            switch (page)
            {
                case PageGuild:
                    if (Ep7WoePbg.WoeMyGuild != null) GuildRow(Ep7WoePbg.WoeMyGuild, rw, true);
                    if (Ep7WoePbg.WoeGuilds.Count == 0) Empty(rw);
                    else foreach (Ep7WoePbg.WoeGuildRow g in Ep7WoePbg.WoeGuilds) GuildRow(g, rw, false);
                    break;
                case PagePlayer:
                    if (Ep7WoePbg.WoeMyPlayer != null) PlayerRow(Ep7WoePbg.WoeMyPlayer, rw, true, false);
                    if (Ep7WoePbg.WoePlayers.Count == 0) Empty(rw);
                    else foreach (Ep7WoePbg.WoePlayerRow p in Ep7WoePbg.WoePlayers) PlayerRow(p, rw, false, false);
                    break;
                case PageResu:
                    if (Ep7WoePbg.WoeMyResu != null) PlayerRow(Ep7WoePbg.WoeMyResu, rw, true, true);
                    if (Ep7WoePbg.WoeResus.Count == 0) Empty(rw);
                    else foreach (Ep7WoePbg.WoePlayerRow r in Ep7WoePbg.WoeResus) PlayerRow(r, rw, false, true);
                    break;
                // PageInfo, and any other page id, shows the current Emperium holder and a fixed
                // note about how rankings are updated and rewarded.
                default:
                    RectTransform hdr = AddRow(56f, out _);
                    string who = Ep7WoePbg.EmperiumClub != 0
                        ? Tr.F("ผู้ครองเอ็มเพอเรียมล่าสุด: {0}", Ep7WoePbg.EmperiumName)
                        : Tr.T("ยังไม่มีคลับครองเอ็มเพอเรียม");
                    Label(hdr, 8f, 0f, rw - 16f, 56f, who, TextOn, 13, TextAnchor.MiddleLeft);

                    RectTransform note = AddRow(80f, out _);
                    Label(note, 8f, 0f, rw - 16f,
                        80f, Tr.T("อันดับคลับ/ผู้เล่น/ชุบ อัปเดตทุก 10 วินาทีระหว่างศึก เฉพาะคนบนแมพศึก - คลับอันดับ 1 และผู้เล่น/ผู้ชุบ 10 อันดับแรกได้รางวัล"),
                        TextDim, 12).horizontalOverflow = HorizontalWrapMode.Wrap;
                    break;
            }
        }

        /// <summary>
        /// Placeholder row for a ranking page with no entries.
        /// </summary>
        void Empty(float rw)
        {
            RectTransform row = AddRow(44f, out _);
            Label(row, 8f, 0f, rw - 16f, 44f, Tr.T("ยังไม่มีอันดับ (มีเฉพาะระหว่างศึก บนแมพศึก)"), TextDim, 12, TextAnchor.MiddleLeft);
        }

        void GuildRow(Ep7WoePbg.WoeGuildRow g, float rw, bool mine)
        {
            RectTransform row = AddRow(50f, out Image bg);
            // A guild row is highlighted when it is the player's own summary row or when its club
            // id matches the player's current club.
            if (mine || (RanClubClient.InClub && g.ClubId == RanClubClient.ClubId)) bg.color = RowPicked;
            // A rank of zero or less is shown as "-".
            Label(row, 6f, 0f, 44f, 50f, g.Rank > 0 ? g.Rank.ToString() : "-", new Color(1f, .86f, .36f), 14, TextAnchor.MiddleCenter);
            // Layout: rank in a 44-wide column at x 6, name and leader in the left half from x 54,
            // and kills and deaths right-aligned in the rest; with a row width of 500 the stats
            // start at x 304 and are 188 wide.
            Text nm = Label(row, 54f, 2f, rw * 0.5f, 26f, (mine ? Tr.T("(คลับของคุณ) ") : string.Empty) + g.Name, TextOn, 13, TextAnchor.MiddleLeft);
            RanAtlasWindow.WrapInside(nm, 1);
            Label(row, 54f, 26f, rw * 0.5f, 22f, string.IsNullOrEmpty(g.Leader) ? string.Empty : Tr.F("หัวหน้า {0}", g.Leader), TextDim, 11, TextAnchor.MiddleLeft);
            Label(row, rw * 0.5f + 54f, 0f, rw * 0.5f - 62f, 50f, Tr.F("ฆ่า {0} / ตาย {1}", g.Kill, g.Death), TextOn, 12, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Shared by the player and resurrection pages: with resu set, the right column shows only
        /// the resurrection count instead of hits, kills and deaths.
        /// </summary>
        void PlayerRow(Ep7WoePbg.WoePlayerRow p, float rw, bool mine, bool resu)
        {
            RectTransform row = AddRow(50f, out Image bg);
            // Rows for the logged-in character are highlighted even inside the general list.
            if (mine || p.ChaNum == GameSession.ChaNum) bg.color = RowPicked;
            Label(row, 6f, 0f, 44f, 50f, p.Rank > 0 ? p.Rank.ToString() : "-", new Color(1f, .86f, .36f), 14, TextAnchor.MiddleCenter);
            Text nm = Label(row, 54f, 2f, rw * 0.46f, 26f, (mine ? Tr.T("(คุณ) ") : string.Empty) + p.Name, TextOn, 13, TextAnchor.MiddleLeft);
            RanAtlasWindow.WrapInside(nm, 1);
            // Class text is colored by the player's school.
            Label(row, 54f, 26f, rw * 0.46f, 22f, RanCharClassWord.Full(p.Class), RanCtfWarClient.SchoolColorOf(p.School), 11, TextAnchor.MiddleLeft);
            string stat = resu ? Tr.F("ชุบ {0}", p.Resu) : Tr.F("ตีโดน {0}  ฆ่า {1}  ตาย {2}", p.Hit, p.Kill, p.Death);
            Label(row, rw * 0.46f + 54f, 0f, rw * 0.54f - 62f, 50f, stat, TextOn, 12, TextAnchor.MiddleRight);
        }

        // --- PBG rankings -----------------------------------------------------------------------------

        void DrawPbgRows()
        {
            float rw = RowWidth;
            // PageInfo on PBG shows last round's top list; only the live page adds the player's
            // own row on top.
            List<Ep7WoePbg.PbgRow> list = page == PagePbgLive ? Ep7WoePbg.PbgRanking : Ep7WoePbg.PbgLastTop;
            if (page == PagePbgLive && Ep7WoePbg.PbgMine != null) PbgRowUi(Ep7WoePbg.PbgMine, rw, true);
            if (list.Count == 0)
            {
                RectTransform row = AddRow(44f, out _);
                Label(row, 8f, 0f, rw - 16f, 44f,
                    page == PagePbgLive ? Tr.T("อันดับรอบนี้ประกาศตอนจบการต่อสู้") : Tr.T("ยังไม่มีอันดับ"),
                    TextDim, 12, TextAnchor.MiddleLeft);
                return;
            }
            int shown = 0;
            foreach (Ep7WoePbg.PbgRow p in list)
            {
                // At most 60 list rows are drawn: the pre-increment breaks on the 61st entry.
                if (++shown > 60) break;
                PbgRowUi(p, rw, false);
            }
        }

        /// <summary>
        /// Like PlayerRow but with a 42/58 split and two right-hand lines, kills, deaths and
        /// resurrections above, total score and reward points below.
        /// </summary>
        void PbgRowUi(Ep7WoePbg.PbgRow p, float rw, bool mine)
        {
            RectTransform row = AddRow(50f, out Image bg);
            if (mine || p.ChaNum == GameSession.ChaNum) bg.color = RowPicked;
            Label(row, 6f, 0f, 44f, 50f, p.Rank > 0 ? p.Rank.ToString() : "-", new Color(1f, .86f, .36f), 14, TextAnchor.MiddleCenter);
            Text nm = Label(row, 54f, 2f, rw * 0.42f, 26f, (mine ? Tr.T("(คุณ) ") : string.Empty) + p.Name, TextOn, 13, TextAnchor.MiddleLeft);
            RanAtlasWindow.WrapInside(nm, 1);
            Label(row, 54f, 26f, rw * 0.42f, 22f, RanCharClassWord.Full(p.Class), RanCtfWarClient.SchoolColorOf(p.School), 11, TextAnchor.MiddleLeft);
            Label(row, rw * 0.42f + 54f, 2f, rw * 0.58f - 62f, 26f,
                Tr.F("ฆ่า {0} ตาย {1} ชุบ {2}", p.Kill, p.Death, p.Resu), TextOn, 12, TextAnchor.MiddleRight);
            Label(row, rw * 0.42f + 54f, 26f, rw * 0.58f - 62f, 22f,
                Tr.F("คะแนน {0}  แต้ม +{1}", p.Total.ToString("N0"), p.RewardPoint), TextDim, 11, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Parallel lists: tabPages[i] is the page opened by tabButtons[i]; both are cleared and
        /// refilled together in BuildTabs.
        /// </summary>
        readonly List<RanHudButton> tabButtons = new List<RanHudButton>();
        readonly List<int> tabPages = new List<int>();
    }
}
