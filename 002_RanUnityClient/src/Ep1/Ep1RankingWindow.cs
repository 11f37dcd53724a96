/*
 * Draws a ranking window with two data sources: paged global boards and a server-side list split
 * into four sets. Two top buttons switch between them, and each source is shown only while its
 * feature flag is on. Hook connects static handlers for data changes and feature toggles to the
 * single open instance. Each handler calls Rebuild, which clears the board bar, footer and rows
 * and then redraws through DrawGlobal or DrawDb. The fields dbMode, board, dbSet and page carry
 * the view between rebuilds, and Update ticks the Refresh countdown.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    // Ranking window. If no data has arrived it stays empty and says so.
    public sealed class Ep1RankingWindow : Ep1ListWindow
    {
        protected override string Title
        {
            get { return Tr.Pick("อันดับ", "Rankings"); }
        }

        protected override float Width
        {
            get { return 560f; }
        }

        protected override float Height
        {
            get { return 580f; }
        }

        protected override float HeaderH
        {
            get { return 112f; }
        }

        protected override float FooterH
        {
            get { return 46f; }
        }

        static Ep1RankingWindow instance;

        /// <summary>
        /// Each handler is removed before it is added, so calling Hook more than once still leaves
        /// exactly one subscription per event.
        /// </summary>
        public static void Hook()
        {
            Ep1Ranking.Changed -= OnChanged;
            Ep1Ranking.Changed += OnChanged;
            Ep7FeatureState.Changed -= OnFeature;
            Ep7FeatureState.Changed += OnFeature;
        }

        // The tab strip and the board name/value header are replaced by two
        // bars above the list.
        protected override void BuildExtra()
        {
            // The two bars built below take the place of the header text, so the header is
            // blanked.
            Header.text = string.Empty;
            // The two source buttons split the row width with a 4px gap; with cw 520 each is 258
            // wide, and the second starts at x 270.
            float cw = RowWidth;
            // Global / server switch (EP7).
            Button(Body, "rk_global", 8f, 4f, (cw - 4f) / 2f, 28f,
                "Global Ranking", BtnGrey,
                delegate
                {
                    // If Guard fails, the click does nothing and the mode, page and view stay as
                    // they were.
                    if (!Ep7FeatureState.Guard("global_ranking")) return;
                    dbMode = false;
                    page = 0;
                    Rebuild();
                });
            Button(Body, "rk_db", 8f + (cw + 4f) / 2f, 4f, (cw - 4f) / 2f, 28f,
                Tr.Pick("อันดับเซิร์ฟ", "Server rankings"), BtnGrey,
                delegate
                {
                    if (!Ep7FeatureState.Guard("ingame_ranking")) return;
                    dbMode = true;
                    page = 0;
                    // A server request is sent only when nothing is loaded and no request is in
                    // flight, so repeated clicks do not stack requests.
                    if (!Ep1Ranking.Db.Loaded && !Ep1Ranking.Db.Loading) Ep1Ranking.Db.Request();
                    Rebuild();
                });
            // The board bar is tall enough for two 23px button lines, placed at y 0 and 25 by
            // DrawGlobal.
            boardRow = Place(Body, "Boards", new Vector4(8f, 36f, cw, 50f));
            info = Label(Body, 8f, 88f, cw, 22f, string.Empty, TextDim, 11, TextAnchor.MiddleLeft);
            info.supportRichText = true;
        }

        // Global / server ranking switch (EP7).
        static bool GlobalOn { get { return Ep7FeatureState.IsOn("global_ranking"); } }

        static bool DbOn { get { return Ep7FeatureState.IsOn("ingame_ranking"); } }

        // Re-filter a board the player just lost the right to view (EP7) so a
        // live feature toggle never leaves a disabled board on screen.
        static void OnFeature(string key, bool on)
        {
            // Only toggles of the three ranking keys matter, and only while the window is open.
            if (instance == null || !instance.IsOpen) return;
            if (key != "global_ranking" && key != "ingame_ranking" && key != "mmr_rank") return;
            // With both sources off, the window closes. Otherwise the mode moves to whichever
            // source is still on, and a hidden MMR board falls back to Kills.
            if (!GlobalOn && !DbOn) { instance.Hide(); return; }
            if (instance.dbMode && !DbOn) instance.dbMode = false;
            if (!instance.dbMode && !GlobalOn) instance.dbMode = true;
            if (instance.board == Ep1Ranking.Board.Mmr && !Ep7FeatureState.IsOn("mmr_rank"))
                instance.board = Ep1Ranking.Board.Kill;
            instance.Rebuild();
        }

        public static void ToggleFromMenu()
        {
            // The menu entry acts as a toggle: an open window is closed and nothing else happens.
            if (instance != null && instance.IsOpen) { instance.Hide(); return; }
            // Both off: keep the stock "not available" note.
            if (!GlobalOn && !DbOn) { Ep7FeatureState.Guard("global_ranking"); return; }
            Ep1RankingWindow w = Ensure(ref instance);
            if (w == null) return;
            // Only one source on: pin the view to it (EP7).
            w.dbMode = !GlobalOn;
            w.Show();
            if (w.dbMode)
            {
                if (!Ep1Ranking.Db.Loaded && !Ep1Ranking.Db.Loading) Ep1Ranking.Db.Request();
            }
            else if (!AnySeen() && Ep1Ranking.CooldownLeft <= 0f)
            {
                Ep1Ranking.RequestGlobal();
            }
            w.Rebuild();
        }

        /// <summary>
        /// Returns true as soon as any board's Seen flag is set, and false for an empty or
        /// all-false list.
        /// </summary>
        static bool AnySeen()
        {
            foreach (bool s in Ep1Ranking.Seen)
                if (s) return true;
            return false;
        }

        float nextTick;
        private bool dbMode;
        private Ep1Ranking.Board board;
        private Ep1Ranking.Db.Set dbSet;
        private int page;

        static void OnChanged()
        {
            if (instance != null && instance.IsOpen) instance.Rebuild();
        }

        public static string BoardName(Ep1Ranking.Board b)
        {
            switch (b)
            {
            case Ep1Ranking.Board.Kill: return Tr.Pick("สังหาร", "Kills");
            case Ep1Ranking.Board.Resu: return Tr.Pick("ชุบชีวิต", "Revives");
            case Ep1Ranking.Board.Mmr: return "MMR";
            case Ep1Ranking.Board.Brawler: return Ep1Ranking.ClassName(1);
            case Ep1Ranking.Board.Swordsman: return Ep1Ranking.ClassName(2);
            case Ep1Ranking.Board.Archer: return Ep1Ranking.ClassName(4);
            case Ep1Ranking.Board.Shaman: return Ep1Ranking.ClassName(8);
            case Ep1Ranking.Board.Extreme: return "Extreme";
            case Ep1Ranking.Board.Scientist: return "Scientist";
            case Ep1Ranking.Board.Assassin: return "Assassin";
            case Ep1Ranking.Board.Rich: return Tr.Pick("เศรษฐี", "Rich");
            default: return Tr.Pick("คลับ", "Clubs");
            }
        }

        RectTransform boardRow;
        Text info;
        RanHudButton refreshButton;
        Text refreshLabel;
        readonly List<RanHudButton> boardButtons = new List<RanHudButton>();
        readonly List<Ep1Ranking.Board> boardOfButton = new List<Ep1Ranking.Board>();

        void Update()
        {
            // Runs at most every 0.5 seconds of unscaled time, so the countdown keeps moving even
            // when the time scale is zero.
            if (!IsOpen || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            if (refreshLabel == null) return;
            // The server view counts down to NextAllowedAt, clamped at zero, while the global view
            // uses CooldownLeft. A remaining 2.3 seconds shows as "Refresh (3)" because the value
            // is rounded up.
            float left = dbMode
                ? Mathf.Max(0f, Ep1Ranking.Db.NextAllowedAt - Time.unscaledTime)
                : Ep1Ranking.CooldownLeft;
            refreshLabel.text = left > 0f ? Tr.Pick("รีเฟรช (" + Mathf.CeilToInt(left) + ")", "Refresh (" + Mathf.CeilToInt(left) + ")") : Tr.Pick("รีเฟรช", "Refresh");
        }

        /// <summary>
        /// The source buttons are found by name each time, tinted blue for the active source and
        /// hidden while their feature is off.
        /// </summary>
        void Rebuild()
        {
            // Highlight the active source tab.
            Image gb = Body.Find("Btn_rk_global") == null ? null : Body.Find("Btn_rk_global").GetComponent<Image>();
            Image db = Body.Find("Btn_rk_db") == null ? null : Body.Find("Btn_rk_db").GetComponent<Image>();
            if (gb != null) { gb.color = dbMode ? BtnGrey : BtnBlue; gb.gameObject.SetActive(GlobalOn); }
            if (db != null) { db.color = dbMode ? BtnBlue : BtnGrey; db.gameObject.SetActive(DbOn); }

            // Children are destroyed from the last index down. The footer is cleared too, because
            // every rebuild recreates all footer buttons.
            for (int i = boardRow.childCount - 1; i >= 0; i--) Destroy(boardRow.GetChild(i).gameObject);
            for (int i = Footer.childCount - 1; i >= 0; i--) Destroy(Footer.GetChild(i).gameObject);
            boardButtons.Clear();
            boardOfButton.Clear();
            ClearRows();

            if (dbMode) DrawDb(); else DrawGlobal();

            // refreshLabel is taken from the new button so that Update rewrites the countdown on
            // the live label.
            refreshButton = Button(Footer, "rk_refresh", 0f, 2f, 140f, 34f,
                Tr.Pick("รีเฟรช", "Refresh"), BtnBlue,
                delegate
                {
                    if (dbMode) Ep1Ranking.Db.Request(); else Ep1Ranking.RequestGlobal();
                });
            refreshLabel = refreshButton.GetComponentInChildren<Text>();
            if (!dbMode)
            {
                // Paging applies only to global boards: pages 0 to 4 with 10 rows each, so at most
                // the first 50 rows can be reached.
                Button(Footer, "rk_prev", 150f, 2f, 60f, 34f, "<", BtnGrey, delegate { if (page > 0) { page--; Rebuild(); } });
                Label(Footer, 212f, 2f, 70f, 34f, (page + 1) + " / " + 5, TextOn, 12, TextAnchor.MiddleCenter);
                Button(Footer, "rk_next", 284f, 2f, 60f, 34f, ">", BtnGrey, delegate { if (page < 4) { page++; Rebuild(); } });
            }
            Button(Footer, "close", RowWidth - 100f, 2f, 100f, 34f, Tr.Pick("ปิด", "Close"), BtnGrey, delegate { Hide(); });

            // Zeroing nextTick makes the next Update refill the countdown at once, instead of
            // leaving the plain "Refresh" text for up to half a second.
            nextTick = 0f;
        }

        void DrawGlobal()
        {
            float rw = RowWidth;
            List<Ep1Ranking.Board> boards = new List<Ep1Ranking.Board>();
            boards.Add(Ep1Ranking.Board.Kill);
            boards.Add(Ep1Ranking.Board.Rich);
            boards.Add(Ep1Ranking.Board.Guild);
            boards.Add(Ep1Ranking.Board.Resu);
            boards.Add(Ep1Ranking.Board.Mmr);
            boards.Add(Ep1Ranking.Board.Brawler);
            boards.Add(Ep1Ranking.Board.Swordsman);
            boards.Add(Ep1Ranking.Board.Archer);
            boards.Add(Ep1Ranking.Board.Shaman);
            // The MMR board can be switched off ("mmr_rank", EP7).
            if (!Ep7FeatureState.IsOn("mmr_rank")) boards.Remove(Ep1Ranking.Board.Mmr);
            // When the stored board is not in the list, for example MMR after its flag was turned
            // off, the view falls back to Kills.
            if (!boards.Contains(board)) board = Ep1Ranking.Board.Kill;
            // Boards wrap over two lines; the widths follow the count.
            int cols = (boards.Count + 1) / 2;
            float gap = 3f;
            float cw = (rw - (cols - 1) * gap) / cols;
            for (int i = 0; i < boards.Count; i++)
            {
                Ep1Ranking.Board b = boards[i];
                float x = (i % cols) * (cw + gap);
                float y = (i / cols) * 25f;
                // b is declared inside the loop, so each button's delegate keeps its own board.
                Text t = Button(boardRow, "rkb" + (int)b, x, y, cw, 23f,
                    BoardName(b), b == board ? BtnBlue : BtnGrey,
                    delegate { board = b; page = 0; Rebuild(); }).GetComponentInChildren<Text>();
                // The label font follows Scale but never drops below MinFont.
                if (t != null) t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
            }

            IReadOnlyList<Ep1Ranking.Row> rows = Ep1Ranking.Of(board);
            // Seen is indexed by the board's numeric value. The entry count appears only after
            // that board has received data; before that a Refresh prompt is shown.
            info.text = Ep1Ranking.Seen[(int)board]
                ? Tr.Pick("<b>" + BoardName(board) + "</b> - " + rows.Count + " อันดับ", "<b>" + BoardName(board) + "</b> - " + rows.Count + " entries")
                : Tr.Pick("ยังไม่มีข้อมูล - กดรีเฟรช", "No data yet - press Refresh");

            bool guilds = board == Ep1Ranking.Board.Guild;
            // Header.
            RectTransform hr = AddRow(22f, out Image hb);
            hb.color = GroundBack;
            Label(hr, 4f, 0f, 40f, 22f, "#", TextDim, 11, TextAnchor.MiddleCenter);
            Label(hr, 48f, 0f, 170f, 22f, guilds ? Tr.Pick("คลับ", "Club") : Tr.Pick("ชื่อ", "Name"), TextDim, 11, TextAnchor.MiddleLeft);
            Label(hr, 220f, 0f, 150f, 22f, guilds ? string.Empty : Tr.Pick("เลเวล / อาชีพ / คลับ", "Lv / class / club"), TextDim, 11, TextAnchor.MiddleLeft);
            Label(hr, rw - 150f, 0f, 146f, 22f, ValueHeader(board), TextDim, 11, TextAnchor.MiddleRight);

            // The visible slice is rows page*10 up to the row count. For example, page 2 with 23
            // rows shows indices 20 to 22.
            int start = page * 10;
            int stop = Mathf.Min(rows.Count, (page + 1) * 10);
            for (int i = start; i < stop; i++)
            {
                Ep1Ranking.Row r = rows[i];
                // The player's own row is highlighted by character number, never on the club
                // board.
                bool picked = !guilds && (int)r.ChaNum == GameSession.ChaNum;
                RectTransform rt = AddRow(46f, out Image rb);
                if (picked) rb.color = RowPicked;

                // Ranks 1 to 3 get their own tints; every other rank uses the normal text colour.
                Color rankColor = r.Rank == 1 ? new Color(1f, 0.84f, 0.30f)
                    : r.Rank == 2 ? new Color(0.85f, 0.88f, 0.92f)
                    : r.Rank == 3 ? new Color(0.86f, 0.60f, 0.35f) : TextOn;
                Text rank = Label(rt, 4f, 0f, 40f, 46f, r.Rank.ToString(), rankColor, 13, TextAnchor.MiddleCenter);
                rank.fontStyle = FontStyle.Bold;

                string who = guilds ? r.ClubName : r.Name;
                Text nm = Label(rt, 48f, 0f, 170f, 46f, (r.Online && !guilds ? "<color=#7ee08a>●</color> " : string.Empty) + who, TextOn, 12, TextAnchor.MiddleLeft);
                nm.supportRichText = true;

                if (!guilds)
                    Label(rt, 220f, 0f, 150f, 46f,
                        "Lv." + r.Level + " " + Ep1Ranking.ClassName(r.ClassBits) + "\n" + (string.IsNullOrEmpty(r.ClubName) ? "-" : r.ClubName),
                        TextDim, 10, TextAnchor.MiddleLeft);

                Label(rt, rw - 150f, 0f, 146f, 46f, ValueText(board, r), TextOn, 12, TextAnchor.MiddleRight);
            }
        }

        static string ValueHeader(Ep1Ranking.Board b)
        {
            switch (b)
            {
            case Ep1Ranking.Board.Resu: return Tr.Pick("ชุบ", "Revives");
            case Ep1Ranking.Board.Mmr: return "MMR";
            case Ep1Ranking.Board.Rich: return Tr.Pick("เงิน", "Gold");
            case Ep1Ranking.Board.Guild: return Tr.Pick("ออนไลน์", "Online");
            default: return Tr.Pick("ชนะ / แพ้", "Win / Loss");
            }
        }

        /// <summary>
        /// Single-value boards show Value alone; every other board shows Value / Value2 as a
        /// win/loss pair. Both use thousands separators.
        /// </summary>
        static string ValueText(Ep1Ranking.Board b, Ep1Ranking.Row r)
        {
            switch (b)
            {
            case Ep1Ranking.Board.Resu:
            case Ep1Ranking.Board.Mmr:
            case Ep1Ranking.Board.Rich:
            case Ep1Ranking.Board.Guild:
                return r.Value.ToString("N0");
            default:
                return r.Value.ToString("N0") + " / " + r.Value2.ToString("N0");
            }
        }

        void DrawDb()
        {
            float rw = RowWidth;
            string[] names = { "PK", Tr.Pick("เลเวล", "Level"), Tr.Pick("เศรษฐี", "Rich"), Tr.Pick("คลับ", "Clubs") };
            // Four equal buttons with three 3px gaps, so each is (rw - 9) / 4 wide.
            float bw = (rw - 9f) / 4f;
            for (int i = 0; i < 4; i++)
            {
                // Button i selects the set whose enum value is i and is labelled names[i]. s is
                // declared inside the loop, so each delegate keeps its own set.
                Ep1Ranking.Db.Set s = (Ep1Ranking.Db.Set)i;
                Button(boardRow, "rkd" + i, i * (bw + 3f), 0f, bw, 26f, names[i], s == dbSet ? BtnBlue : BtnGrey,
                    delegate { dbSet = s; Rebuild(); });
            }
            IReadOnlyList<Ep1Ranking.Db.DbRow> rows = Ep1Ranking.Db.Of(dbSet);
            // Loading takes priority, then the loaded count, then a prompt to load.
            info.text = Ep1Ranking.Db.Loading
                ? Tr.Pick("กำลังโหลด...", "Loading...")
                : (Ep1Ranking.Db.Loaded ? Tr.Pick(rows.Count + " อันดับ", rows.Count + " entries") : Tr.Pick("กดรีเฟรชเพื่อโหลด", "Press Refresh to load"));
            int n = 0;
            foreach (Ep1Ranking.Db.DbRow r in rows)
            {
                // n is raised before the check, so it serves as the 1-based rank shown in the row
                // and caps the list at 100 drawn rows.
                if (++n > 100) break;
                RectTransform rt = AddRow(34f, out Image rb);
                // The own-character highlight is skipped for the club set, where the row is not a
                // character.
                if (dbSet != Ep1Ranking.Db.Set.Club && (int)r.CharId == GameSession.ChaNum) rb.color = RowPicked;
                // Unlike the global view, all of the top three share one gold colour here.
                Label(rt, 4f, 0f, 40f, 34f, n.ToString(), n <= 3 ? new Color(1f, 0.84f, 0.30f) : TextOn, 12, TextAnchor.MiddleCenter);
                Text nm = Label(rt, 48f, 0f, 200f, 34f, (r.Online != 0 ? "<color=#7ee08a>●</color> " : string.Empty) + r.Name, TextOn, 12, TextAnchor.MiddleLeft);
                nm.supportRichText = true;
                string sub = dbSet == Ep1Ranking.Db.Set.Club ? string.Empty : "Lv." + r.Level + "  " + Ep1Ranking.SchoolName(r.School);
                Label(rt, 250f, 0f, 150f, 34f, sub, TextDim, 10, TextAnchor.MiddleLeft);
                string v;
                switch (dbSet)
                {
                case Ep1Ranking.Db.Set.Pk: v = string.Format("{0:N0} / {1:N0}", r.Kills, r.Deaths); break;
                case Ep1Ranking.Db.Set.Rich: v = r.Money.ToString("N0"); break;
                case Ep1Ranking.Db.Set.Level: v = "Lv." + r.Level; break;
                // The remaining set, clubs, shows the row's Online value as its figure.
                default: v = r.Online.ToString(); break;
                }
                Label(rt, rw - 150f, 0f, 146f, 34f, v, TextOn, 12, TextAnchor.MiddleRight);
            }
        }
    }
}
