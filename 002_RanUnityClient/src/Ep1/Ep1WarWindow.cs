/*
 * Builds and refreshes the PvP window: tabs 0 to 2 show one war kind each (an Ep1War.Kind cast
 * straight to the tab index), tab 3 shows the Tyranny ranking boards, and tabs 4 to 6 hide this
 * window and open another panel. Static entry points (Open, OpenTyrannyRanking, ToggleFromMenu and
 * the RegisterOpened hook) set the tab and live flag on the single instance before Show and
 * Rebuild. Rebuild clears the footer buttons and the list rows and redraws them, and it runs
 * whenever Ep1War or Ep1Envelope raise Changed while the window is open. Update redraws only the
 * info text once a second so the countdowns move.
 */
using System;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.UI;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// The PvP page: three war kinds and the Tyranny ranking in one window, plus links
    /// to the other arena panels.
    /// </summary>
    public sealed class Ep1WarWindow : Ep1ListWindow
    {
        /// <summary>
        /// The one window shared by every static entry point; Ensure fills it on first use, and
        /// each entry point returns without doing anything if it stays null.
        /// </summary>
        private static Ep1WarWindow instance;

        /// <summary>
        /// The kind's integer value is the tab index, so Tyranny opens tab 0; ranking=true starts
        /// on the full live list instead of the top slice.
        /// </summary>
        public static void Open(Ep1War.Kind kind, bool ranking = false)
        {
            // Tab and showLive are set before Show and Rebuild so the first draw already shows the
            // requested page.
            var w = Ensure(ref instance);
            if (w == null) return;
            w.tab = (int)kind;
            w.showLive = ranking;
            w.Show();
            w.Rebuild();
        }
        /// <summary>Tyranny ranking board (opens on the ranking tab).</summary>
        public static void OpenTyrannyRanking()
        {
            // showLive is left as it was, since the ranking page does not read it.
            var w = Ensure(ref instance);
            if (w == null) return;
            w.tab = TabRank;
            w.Show();
            w.Rebuild();
        }
        /// <summary>
        /// Closes the window if it is open; otherwise it picks the page. School Wars wins only when
        /// it has data and Tyranny has none, then CtF under the same test, else Tyranny. For
        /// example, with SchoolWars and Tyranny both seen it opens Tyranny.
        /// </summary>
        public static void ToggleFromMenu()
        {
            if (instance != null && instance.IsOpen) { instance.Hide(); return; }
            Open(Ep1War.SchoolWars.Seen && !Ep1War.Tyranny.Seen ? Ep1War.Kind.SchoolWars
                : Ep1War.Ctf.Seen && !Ep1War.Tyranny.Seen ? Ep1War.Kind.Ctf : Ep1War.Kind.Tyranny);
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription, so calling Hook more than once
        /// does not open the page twice per event.
        /// </summary>
        public static void Hook()
        {
            Ep1War.RegisterOpened -= OnRegisterOpened;
            Ep1War.RegisterOpened += OnRegisterOpened;
        }

        /// <summary>Opens the page when registration opens, unless the player is below the
        /// level requirement or another atlas window is already open.</summary>
        private static void OnRegisterOpened(Ep1War.Kind k)
        {
            // A LevelReq of 0 means there is no requirement. With LevelReq 50, a level 49 player
            // never gets the page opened automatically.
            if (Ep1War.Of(k).LevelReq > 0 && GameSession.Level < Ep1War.Of(k).LevelReq) return;
            // do not stack on top of another open window
            if (RanAtlasWindow.AnyOpen) return;
            Open(k);
        }

        // -- tabs: the three war kinds (0..2), the Tyranny ranking (3), then CDM / WoE /
        // PBG, which open their own panels instead of a tab of this one.
        private const int TabRank = 3, TabCdm = 4, TabWoe = 5, TabPbg = 6;
        /// <summary>
        /// Seven tab buttons are always built; LayoutTabs hides those whose data has not arrived
        /// yet.
        /// </summary>
        private const int TabCount = 7;
        /// <summary>
        /// Tab height and the gap between tabs are in unscaled units; LayoutTabs multiplies
        /// positions by Scale.
        /// </summary>
        private const float TabH = 44f, TabGap = 4f;

        // -- state --------------------------------------------------------
        private int tab;
        /// <summary>
        /// When true, the ranking rows show the full live list rather than the top slice.
        /// </summary>
        private bool showLive;
        /// <summary>
        /// Indexed by tab number, so index i is the button for tab i even when some of them are
        /// hidden.
        /// </summary>
        private readonly RanHudButton[] tabButtons = new RanHudButton[TabCount];
        private Text info;
        private RectTransform buttonsRow;
        /// <summary>
        /// Unscaled time of the next once-a-second info refresh, used by Update.
        /// </summary>
        private float nextTick;

        protected override string Title => Tr.Pick("ศึก PvP", "PvP battles");
        protected override float Width => 560f;
        protected override float Height => 660f;
        protected override float HeaderH => 300f;
        protected override float FooterH => 56f;

        /// <summary>
        /// The game-word table supplies the labels where it has them; each case falls back to a
        /// fixed text when the lookup returns null.
        /// </summary>
        private static string TabName(int i)
        {
            switch (i)
            {
                case 0: return RanGameWord.GetOrNull("PVP_COMPETITION_BUTTON", 0) ?? "Tyranny";
                case 1: return RanGameWord.GetOrNull("PVP_COMPETITION_BUTTON", 1) ?? "School Wars";
                case 2: return RanGameWord.GetOrNull("PVP_COMPETITION_BUTTON", 2) ?? Tr.T("ชิงธง");
                case TabRank: return Tr.T("อันดับสนาม");
                case TabCdm: return RanGameWord.GetOrNull("PVP_COMPETITION_BUTTON", 3) ?? "Club Death Match";
                case TabWoe: return "War of Emperium";
                default: return "Party Battlegrounds";
            }
        }

        /// <summary>
        /// Builds the widgets once. It creates the tabs, the info label and the event subscriptions
        /// that OnDestroy removes again.
        /// </summary>
        protected override void BuildExtra()
        {
            // The base header text is blanked because the info label drawn below the tabs takes
            // its place.
            Header.text = string.Empty;
            // four tabs per row
            float w = RowWidth, tw = (w - 3 * TabGap) / 4;
            // Every tab is made at the first slot; LayoutTabs moves the visible ones into place on
            // each Rebuild.
            for (int i = 0; i < TabCount; i++)
            {
                // Copies the loop index so each click lambda keeps its own tab number instead of
                // the final value of i.
                int t = i;
                tabButtons[i] = Button(Body, "wtab" + i, 8f, TabGap, tw, TabH,
                    TabName(i), BtnGrey, () => OnTab(t));
            }
            // the explanation sits under the tabs
            info = Label(Body, 8f, 100f, w, HeaderH - 8f - 96f, string.Empty, TextOn, 12, TextAnchor.UpperLeft);
            // Rich text is needed for the bold title and coloured registration lines that DrawInfo
            // writes.
            info.supportRichText = true;
            // The footer holds the action buttons, and Rebuild destroys its children on every
            // redraw.
            buttonsRow = Footer;
            Ep1War.Changed += OnChanged;
            Ep1Envelope.Changed += OnChanged;
        }

        /// <summary>
        /// CDM, WoE and PBG hide this window and open their own panels without changing tab, so
        /// reopening returns to the previous page.
        /// </summary>
        private void OnTab(int t)
        {
            if (t == TabCdm) { Hide(); Ep7CdmNet.OpenWindow(); return; }
            if (t == TabWoe) { Hide(); Ep7WoePbg.OpenWoe(); return; }
            if (t == TabPbg) { Hide(); Ep7WoePbg.OpenPbg(); return; }
            tab = t;
            // Switching tabs always goes back to the top slice of the ranking.
            showLive = false;
            // fetch the ranking board when that tab opens
            if (t == TabRank) Ep1War.SendTyRankingReq(rankPage);
            Rebuild();
        }

        /// <summary>
        /// Removes the static event handlers so they do not keep calling into a destroyed window.
        /// </summary>
        private void OnDestroy()
        {
            Ep1War.Changed -= OnChanged;
            Ep1Envelope.Changed -= OnChanged;
        }
        private void OnChanged()
        {
            if (IsOpen) Rebuild();
        }
        /// <summary>
        /// Refreshes only the countdown text, once per second of unscaled time, so it keeps running
        /// when timeScale is changed. The ranking page is skipped because it draws its own info.
        /// </summary>
        private void Update()
        {
            if (!IsOpen || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            if (tab < TabRank) DrawInfo();
        }

        // -- drawing ------------------------------------------------------

        private bool TabVisible(int i)
        {
            // A tab shows only once its data source has reported something. Tab 0 always shows, so
            // there is always a page to fall back to.
            switch (i)
            {
                case 0: return true;
                case 1: return Ep1War.SchoolWars.Seen;
                case 2: return Ep1War.Ctf.Seen;
                case TabRank: return Ep1War.HasTyRanking;
                case TabCdm: return Ep7CdmNet.Seen;
                case TabWoe: return Ep7WoePbg.WoeSeen;
                default: return Ep7WoePbg.PbgSeen;
            }
        }
        /// <summary>
        /// Packs visible tabs four to a row in the order of their tab numbers. If tabs 1 and 2 are
        /// hidden, the ranking tab moves to slot 1 (column 1, row 0). Row 0 sits at y=4 and row 1
        /// at y=52, so two rows end at 96, just above the info label at y=100.
        /// </summary>
        private void LayoutTabs()
        {
            float w = RowWidth, tw = (w - 3 * TabGap) / 4;
            int visSlot = 0;
            for (int i = 0; i < TabCount; i++)
            {
                var b = tabButtons[i];
                if (b == null) continue;
                bool vis = TabVisible(i);
                b.gameObject.SetActive(vis);
                if (!vis) continue;
                var r = (RectTransform)b.transform;
                // visible tabs packed four per row
                int col = visSlot % 4, rowIdx = visSlot / 4;
                r.anchoredPosition = new Vector2((8f + col * (tw + 4)) * Scale,
                    -(4f + rowIdx * (TabH + 4f)) * Scale);
                visSlot++;
                var bi = b.GetComponent<Image>();
                // Skins the selected tab differently from the rest.
                if (bi != null) Ep1Theme.SkinTab(bi, i == tab);
            }
        }

        /// <summary>
        /// Redraws the whole page from the current Ep1War state. It runs on tab clicks, toggles and
        /// every Changed event while the window is open.
        /// </summary>
        private void Rebuild()
        {
            // if a hidden tab is selected, fall back to the default visible page
            if (tab != TabRank && tab != 0 && tab < TabRank && !Ep1War.Of((Ep1War.Kind)tab).Seen) tab = 0;
            // If the ranking board has gone away, the page falls back to tab 0, which is always
            // visible.
            if (tab == TabRank && !Ep1War.HasTyRanking) tab = 0;
            LayoutTabs();
            // wipe the footer's buttons before redrawing them
            // Walk backwards over the children. Destroy takes effect at frame end, so the old
            // buttons linger until then.
            for (int i = buttonsRow.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(buttonsRow.GetChild(i).gameObject);
            // Old list rows are removed before the new ones are added, so the rows are never drawn
            // twice.
            ClearRows();
            // The ranking page uses its own info text, buttons and rows, so none of the war
            // drawing below runs for it.
            if (tab == TabRank) { DrawTyRanking(); return; }
            DrawInfo();
            DrawButtons();
            DrawRanking();
        }

        // -- shared formatting -------------------------------------------

        private static string Hm(int h, int m) => $"{h:00}:{m:00}";
        /// <summary>
        /// Days are 1 to 7 starting at Sunday; index 0 and any other value give an empty string.
        /// </summary>
        private static string DayName(int day)
        {
            string[] th = { "", "อาทิตย์", "จันทร์", "อังคาร", "พุธ", "พฤหัสบดี", "ศุกร์", "เสาร์" };
            string[] en = { "", "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
            return day >= 1 && day <= 7 ? Tr.Pick(th[day], en[day]) : "";
        }
        /// <summary>An item (Mid, Sid) as a name - null when unset or when it does not resolve.</summary>
        private static string ItemName((int, int) id)
        {
            // ushort.MaxValue in the first half marks an item slot that is not set.
            if (id.Item1 == ushort.MaxValue) return null;
            var d = RanItemTable.Get(id.Item1, id.Item2);
            if (!string.IsNullOrEmpty(d != null ? d.Name : null)) return d.Name;
            return null;
        }

        /// <summary>The description of the selected war: state, schedule, requirements,
        /// rewards and the player's registration.</summary>
        private void DrawInfo()
        {
            // Also called every second from Update, so it guards against the ranking page and a
            // label that has not been built yet.
            if (tab >= TabRank || info == null) return;
            var w = Ep1War.Of((Ep1War.Kind)tab);
            var b = new StringBuilder();
            b.Append("<b>").Append(Ep1War.Title(w.Kind)).Append("</b>  ");
            if (!w.Seen)
            {
                b.Append(Tr.Pick("ยังไม่มีข้อมูลจากเซิร์ฟ (ศึกนี้ไม่ได้เปิดในเซิร์ฟนี้ หรือยังไม่ถึงรอบ)",
                    "No data from the server (not enabled here, or no round yet)"));
                info.text = b.ToString();
                return;
            }
            // Rounds the remaining time up and shows it as minutes:seconds. For example, 125.3
            // seconds gives 126, shown as "2:06".
            int remain = Mathf.CeilToInt(w.Remain);
            string mmss = $"{remain / 60}:{remain % 60:00}";
            // State 1 is registration, 2 is battle and 3 is rewards; any other value shows as not
            // running.
            string state = w.State == 1 ? Tr.Pick("เปิดลงทะเบียน - เริ่มรบในอีก ", "Registration open - battle in ")
                           + mmss
                         : w.State == 2 ? Tr.Pick("กำลังรบ - เหลือ ", "Battle - ") + mmss + Tr.Pick("", " left")
                         : w.State == 3 ? Tr.Pick("แจกรางวัล - ", "Rewards - ") + mmss
                         : Tr.Pick("ยังไม่เริ่ม", "Not running");
            // the next announced round
            b.Append(state).Append('\n');
            if (w.Next.Valid)
            {
                b.Append(Tr.Pick("รอบถัดไป: ", "Next: ")).Append(DayName(w.Next.Day)).Append(' ')
                    .Append(Hm(w.Next.StartHour, w.Next.StartMinute))
                    .Append(" - ").Append(Hm(w.Next.EndHour, w.Next.EndMinute));
                if (w.Next.CombatRecord) b.Append("  ").Append(Tr.T("(นับสถิติ PK)"));
                b.Append('\n');
            }
            // The level part is written even when only PlayerLimit is set, so it can read as level
            // 0 and up.
            if (w.LevelReq > 0 || w.PlayerLimit > 0)
            {
                b.Append(Tr.Pick("เลเวล " + w.LevelReq + " ขึ้นไป",
                    "Level " + w.LevelReq + "+"));
                if (w.PlayerLimit > 0)
                    b.Append(w.Kind == Ep1War.Kind.Tyranny
                        ? Tr.F("  |  ฝ่ายละ {0} คน", w.PlayerLimit)
                        : Tr.Pick("  |  สถาบันละ " + w.PlayerLimit + " คน",
                                  "  |  " + w.PlayerLimit + " per side"));
                if (w.ContriReq > 0)
                    b.Append(Tr.Pick("  |  แต้มผลงาน " + w.ContriReq.ToString("N0") + "+",
                                     "  |  contribution " + w.ContriReq.ToString("N0") + "+"));
                b.Append('\n');
            }
            if (w.Kind == Ep1War.Kind.Tyranny)
                b.Append(Tr.T("ต้องอยู่ในคลับจึงจะลงทะเบียนได้ (แบ่งฝ่ายตามคลับ)")).Append('\n');
            string rew = ItemName(w.RewardItemWin), rel = ItemName(w.RewardItemLost);
            if (rew != null || rel != null)
            {
                if (rew != null)
                    b.Append(Tr.F("รางวัลฝ่ายชนะ: {0} (อันดับ 1-{1})", rew, w.RewardWinLimit))
                     .Append('\n');
                if (rel != null)
                    b.Append(Tr.F("รางวัลฝ่ายแพ้: {0} (อันดับ 1-{1})", rel, w.RewardLostLimit))
                     .Append('\n');
            }
            // Compares against 1.001 rather than 1 so a multiplier that is only a float rounding
            // step above 1 does not show as x1.
            if (w.PointMultiplier > 1.001f)
                b.Append(Tr.F("แต้มผลงาน x{0}", w.PointMultiplier.ToString("0.##"))).Append('\n');
            // player counts while registration or battle is open (per school only in battle)
            if (w.State == 2 || w.State == 1)
            {
                if (w.Kind == Ep1War.Kind.Ctf)
                    b.Append(string.Format("{0} {1}  |  {2} {3}\n",
                        Ep1War.TeamName(0), w.Players[0], Ep1War.TeamName(1), w.Players[1]));
                else if (w.State == 2)
                    b.Append(string.Format("{0} {1}  |  {2} {3}  |  {4} {5}\n",
                        Ep1War.SchoolName(0), w.Players[0],
                        Ep1War.SchoolName(1), w.Players[1],
                        Ep1War.SchoolName(2), w.Players[2]));
            }
            // CtF adds the team name only when Team is 0 or 1; higher values fall through to the
            // plain registered text.
            b.Append(w.Registered
                    ? (w.Kind == Ep1War.Kind.Ctf && w.Team < 2
                        ? Tr.Pick("<color=#7fe08a>ลงทะเบียนแล้ว (" + Ep1War.TeamName(w.Team) + ")</color>",
                                  "<color=#7fe08a>Registered (" + Ep1War.TeamName(w.Team) + ")</color>")
                        : Tr.Pick("<color=#7fe08a>ลงทะเบียนแล้ว</color>", "<color=#7fe08a>Registered</color>"))
                : w.Queued ? Tr.Pick("<color=#ffd24a>อยู่ในคิวลำดับที่ " + w.QueueNum + "</color>",
                                     "<color=#ffd24a>Queued #" + w.QueueNum + "</color>")
                : Tr.Pick("ยังไม่ได้ลงทะเบียน", "Not registered")).Append('\n');
            // the last round's winner
            if (w.Winner >= 0)
                b.Append(Tr.Pick("ผู้ชนะล่าสุด: ", "Last winner: ")).Append(w.Kind == Ep1War.Kind.Ctf
                    ? Ep1War.TeamName(w.Winner) : Ep1War.SchoolName(w.Winner)).Append('\n');
            // the winners' reward buffs
            if (w.Kind == Ep1War.Kind.Tyranny && w.RewardBuffs.Count > 0)
            {
                b.Append(Tr.Pick("บัฟรางวัลสถาบันผู้ชนะ: ", "Winner buffs: "));
                foreach (var bfr in w.RewardBuffs)
                {
                    var sk = RanSkillTable.Get(bfr.Item1, bfr.Item2);
                    b.Append(string.IsNullOrEmpty(sk != null ? sk.Name : null)
                        ? bfr.Item1 + "/" + bfr.Item2 : sk.Name).Append("  ");
                }
                b.Append('\n');
            }
            // TrimEnd removes the trailing newline left by the last line.
            info.text = b.ToString().TrimEnd();
        }

        /// <summary>The footer's action bar - CtF: one button per team; otherwise register
        /// or cancel, then rejoin and the full-ranking toggle.</summary>
        private void DrawButtons()
        {
            // Lays the buttons out left to right, moving x on by the button width plus 6 after
            // each one.
            var w = Ep1War.Of((Ep1War.Kind)tab);
            if (!w.Seen) return;   // no data: no buttons at all
            // Register shows green only during registration (state 1), but it can still be clicked
            // in other states.
            float x = 0f, bw = 132f, bh = 48f;
            bool reg = w.State == 1;
            // An unregistered CtF player gets one button per team, sending team 0 or 1; other
            // kinds register with team 2.
            if (w.Kind == Ep1War.Kind.Ctf && !w.Registered)
            {
                Button(buttonsRow, "regA", x, 2f, bw, bh, Tr.Pick("ลงทีมแดง", "Join red"),
                    BtnGreen, () => Ep1War.SendRegister(w.Kind, true, 0));
                x += bw + 6;
                Button(buttonsRow, "regB", x, 2f, bw, bh, Tr.Pick("ลงทีมน้ำเงิน", "Join blue"),
                    BtnBlue, () => Ep1War.SendRegister(w.Kind, true, 1));
                x += bw + 6;
            }
            else if (w.Registered || w.Queued)
            {
                // Cancel sends the stored team back along with the request.
                Button(buttonsRow, "unreg", x, 2f, bw, bh, Tr.Pick("ยกเลิก", "Cancel"),
                    BtnGrey, () => Ep1War.SendRegister(w.Kind, false, w.Team));
                x += bw + 6;
            }
            else
            {
                Button(buttonsRow, "reg", x, 2f, bw, bh, Tr.Pick("ลงทะเบียน", "Register"),
                    reg ? BtnGreen : BtnGrey,
                    () => Ep1War.SendRegister(w.Kind, true, 2));
                x += bw + 6;
            }
            // re-entry while a round is still running, for players not on the field
            if (w.State == 2 && !w.OnField)
            {
                Button(buttonsRow, "rejoin", x, 2f, bw, bh, Tr.Pick("กลับเข้าศึก", "Rejoin"),
                    BtnBlue, () => Ep1War.SendRejoin(w.Kind));
                x += bw + 6;
            }
            // toggle between the top slice and the full live ranking
            if (w.Live.Count > 0)
                Button(buttonsRow, "live", x, 2f, bw, bh,
                    showLive ? Tr.Pick("10 อันดับ", "Top 10") : Tr.T("อันดับทั้งหมด"),
                    BtnGrey, () => { showLive = !showLive; Rebuild(); });
        }

        /// <summary>The ranking rows: the top slice, or the full live list when toggled
        /// (at most 50 rows).</summary>
        private void DrawRanking()
        {
            // The full live list is used only when it is toggled on and not empty; otherwise the
            // top slice is shown.
            var w = Ep1War.Of((Ep1War.Kind)tab);
            var list = (showLive && w.Live.Count > 0) ? w.Live : w.Top;
            float tw = RowWidth;
            if (list.Count == 0)
            {
                var row = AddRow(TabH, out _);
                Label(row, 8f, 0f, tw - 16f, TabH, Tr.Pick("ยังไม่มีอันดับ", "No ranking yet"), TextDim, 12, TextAnchor.MiddleLeft);
                return;
            }
            int shown = 0;
            foreach (var r in list)
            {
                // The 51st entry ends drawing, so at most 50 rows are added.
                if (++shown > 50) return;
                var row = AddRow(64f, out var bg);
                // Highlights the player's own row by matching the character number.
                if ((int)r.ChaNum == GameSession.ChaNum) bg.color = RowPicked;
                Label(row, 6f, 0f, 40f, 64f, r.RankAll.ToString(), new Color(1f, 0.86f, 0.36f), 14, TextAnchor.MiddleCenter);
                string who = w.Kind == Ep1War.Kind.Ctf ? Ep1War.TeamName(r.Team) : Ep1War.SchoolName(r.School);
                // CtF rows are coloured red for team 0 and blue for any other team; other kinds
                // use the school colour.
                Color wc = w.Kind == Ep1War.Kind.Ctf
                    ? (r.Team == 0 ? new Color(1f, .45f, .4f) : new Color(.45f, .7f, 1f))
                    : RanCtfWarClient.SchoolColorOf(r.School);
                RanAtlasWindow.WrapInside(Label(row, 50f, 2f, tw * 0.44f, 30f, r.Name, TextOn, 12, TextAnchor.MiddleLeft), 1);
                Label(row, 50f, 32f, tw * 0.44f, 30f, who + " · " + RanCharClassWord.Full(r.Class), wc, 10, TextAnchor.MiddleLeft);
                string stats = w.Kind == Ep1War.Kind.Ctf
                    ? Tr.Pick($"ธง {r.Flag} ฆ่า {r.Kill} ตาย {r.Death}", $"F {r.Flag} K {r.Kill} D {r.Death}")
                    : Tr.Pick($"ฆ่า {r.Kill} ตาย {r.Death} ชุบ {r.Resu}", $"K {r.Kill} D {r.Death} R {r.Resu}");
                Label(row, tw * 0.46f + 50f, 2f, tw * 0.54f - 58f, 30f, stats, TextOn, 11, TextAnchor.MiddleRight);
                Label(row, tw * 0.46f + 50f, 32f, tw * 0.54f - 58f, 30f,
                    Tr.Pick("คะแนน " + r.Total.ToString("N0") + "  ผลงาน +" + r.RewardPoint,
                            "Score " + r.Total.ToString("N0") + "  +" + r.RewardPoint + " pts"), TextDim, 10, TextAnchor.MiddleRight);
            }
        }

        /// <summary>
        /// Selected Tyranny board: 0 club, 1 kills, 2 resurrections. It also indexes TyRankMine and
        /// TyRankBoards.
        /// </summary>
        private int rankPage = 1;
        /// <summary>
        /// Page 1 and any unknown page both use the default label.
        /// </summary>
        private static string RankPageName(int page)
        {
            switch (page)
            {
                case 0: return RanUnityClient.World.RanGameWord.GetOrNull("PVP_TYRANNY_RANKING_DISPLAY", 3) ?? Tr.T("คลับ");
                case 2: return RanUnityClient.World.RanGameWord.GetOrNull("PVP_TYRANNY_RANKING_DISPLAY", 2) ?? Tr.T("ชุบชีวิต");
                default: return RanUnityClient.World.RanGameWord.GetOrNull("PVP_TYRANNY_RANKING_DISPLAY", 1) ?? Tr.T("สังหาร");
            }
        }

        /// <summary>The three Tyranny ranking boards (club / kills / resurrections),
        /// open-on-demand.</summary>
        private void DrawTyRanking()
        {
            // Redraws the info, the page buttons and the rows for the selected board from what
            // Ep1War already holds.
            var w = Ep1War.Tyranny;
            var b = new StringBuilder();
            b.Append("<b>").Append(Tr.T("อันดับสนาม Tyranny")).Append("</b>\n");
            b.Append(Tr.T("อัปเดตทุกครั้งที่มีการสังหาร/ชุบบนสนามระหว่างรบ - ขอใหม่ได้เฉพาะตอนอยู่บนสนาม"));
            if (w.State == 2)
            {
                int remain = Mathf.CeilToInt(w.Remain);
                b.Append('\n');
                b.Append(Tr.F("เหลือเวลา {0}", string.Format("{0}:{1:00}", remain / 60, remain % 60)));
            }
            info.text = b.ToString();
            // page switch (the three boards) + refresh
            int[] pages = { 0, 1, 2 };
            float bw = 132f, bh = 48f;
            for (int i = 0; i < pages.Length; i++)
            {
                int pg = pages[i];
                // Changing page asks the server for that board only while the player is on the
                // field; otherwise it redraws whatever board is stored.
                Button(buttonsRow, "tyr" + pg, i * (bw + 6), 2f, bw, bh, RankPageName(pg),
                    pg == rankPage ? BtnBlue : BtnGrey,
                    () => { rankPage = pg; if (Ep1War.Tyranny.OnField) Ep1War.SendTyRankingReq(pg); Rebuild(); });
            }
            // Refresh comes after the three page buttons and only shows while the player is on the
            // field.
            if (Ep1War.Tyranny.OnField)
                Button(buttonsRow, "tyrRefresh", pages.Length * (bw + 6), 2f, bw, bh, Tr.T("รีเฟรช"), BtnGrey,
                    () => Ep1War.SendTyRankingReq(rankPage));

            float rw = RowWidth;
            var mine = Ep1War.TyRankMine[rankPage];
            // The player's own entry, when present, is drawn first and highlighted above the
            // board.
            if (mine != null) TyRowUi(mine, rw, true);
            var board = Ep1War.TyRankBoards[rankPage];
            if (board.Count == 0)
            {
                var row = AddRow(TabH, out _);
                Label(row, 8f, 0f, rw - 16f, TabH, Tr.T("ยังไม่มีอันดับ (มีเฉพาะระหว่างศึก บนสนาม)"), TextDim, 12, TextAnchor.MiddleLeft);
                return;
            }
            foreach (var r in board) TyRowUi(r, rw, false);
        }
        /// <summary>
        /// On the club page a row is the player's when its Id is their nonzero club id; on other
        /// pages it matches the character number. An Id of 0 is never taken as the player's club.
        /// </summary>
        private void TyRowUi(Ep1War.RankRow r, float rw, bool mine)
        {
            var row = AddRow(52f, out var bg);
            bool you = mine || (rankPage == 0
                ? (r.Id != 0 && (int)r.Id == RanClubClient.ClubId)
                : (int)r.Id == GameSession.ChaNum);
            if (you) bg.color = RowPicked;
            // A rank of 0 or less shows as "--".
            Label(row, 6f, 0f, 40f, 52f, r.Rank > 0 ? r.Rank.ToString() : "--",
                new Color(1f, 0.86f, 0.36f), 14, TextAnchor.MiddleCenter);
            // club rankings have no school; schools above 2 are unset - do not colour by them
            Color wc = rankPage != 0 && r.School <= 2 ? RanCtfWarClient.SchoolColorOf(r.School) : TextOn;
            RanAtlasWindow.WrapInside(Label(row, 50f, 0f, rw * 0.5f, 52f,
                (mine ? Tr.T("(คุณ) ") : "") + r.Name, wc, 12, TextAnchor.MiddleLeft), 1);
            string stats = rankPage == 2 ? Tr.F("ชุบ {0}", r.Resu) : Tr.F("ฆ่า {0} / ตาย {1}", r.Kill, r.Death);
            Label(row, rw * 0.5f + 50f, 0f, rw * 0.5f - 58f, 52f, stats, TextOn, 12, TextAnchor.MiddleRight);
        }
    }
}
