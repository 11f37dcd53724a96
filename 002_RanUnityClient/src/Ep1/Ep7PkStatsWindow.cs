/*
 * Shows the character's PK stats window: a two-line summary header, then the PvP combat record and
 * the multi-kill counts as list rows. The body is drawn through IEp7PlayStatsSink, so BuildRows
 * can fill this window or any other page that implements the sink. Only one window instance is
 * kept. Static handlers on Ep7PkNet.Changed and Ep1Progress.Changed are attached once and rebuild
 * the window only while it is open.
 */
using RanUnityClient.UI;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    // ================================================================
    //  Character PK stats window: MMR rank and score, PK score and
    //  deaths, the PvP combat record and the multi-kill streak counts.
    //  Rebuilt whenever the PK state or progress changes while open.
    // ================================================================
    public sealed class Ep7PkStatsWindow : Ep1ListWindow, IEp7PlayStatsSink
    {
        /// <summary>
        /// The single window, created on the first Open through the base Ensure.
        /// </summary>
        private static Ep7PkStatsWindow instance;
        protected override string Title { get { return Tr.T("สถิติการต่อสู้"); } }
        protected override float Width { get { return 520f; } }
        protected override float Height { get { return 560f; } }
        protected override float HeaderH { get { return 92f; } }
        protected override float FooterH { get { return 0f; } }

        public static void Open()
        {
            // Ensure can return null, and then nothing is shown; Show comes before Rebuild so the
            // rows are built into a visible window.
            var w = Ensure(ref instance);
            if (w == null) return;
            w.Show();
            w.Rebuild();
        }

        private Text info;
        /// <summary>
        /// Static, so the handlers are added once even if BuildExtra runs again for a new instance;
        /// the handlers reach the window through instance, not through this.
        /// </summary>
        private static bool hooked;

        protected override void BuildExtra()
        {
            // The base header is blanked; the summary goes into a rich-text label at the top of
            // the body, sized to HeaderH.
            Header.text = string.Empty;
            info = Label(Body, 8f, 4f, RowWidth, HeaderH - 8f, string.Empty, TextOn, 13, TextAnchor.UpperLeft);
            info.supportRichText = true;
            if (hooked) return;
            hooked = true;
            Ep7PkNet.Changed += OnChanged;
            Ep1Progress.Changed += OnChanged;
        }

        private static void OnChanged()
        {
            // A closed window is skipped; it still rebuilds on the next Open.
            if (instance != null && instance.IsOpen) instance.Rebuild();
        }

        /// <summary>
        /// Prefers the game-word entry; otherwise the Thai fallback goes through Tr.T.
        /// </summary>
        private static string Word(string key, int i, string thai)
            => RanGameWord.GetOrNull(key, i) ?? Tr.T(thai);

        private void Rebuild()
        {
            // Rows are cleared first so repeated rebuilds do not stack duplicate rows.
            ClearRows();
            info.text = SummaryText();
            BuildRows(this);
        }

        /// <summary>Row host the body builder draws into — this window's list or
        /// another page that shows the same rows.</summary>
        float IEp7PlayStatsSink.StatsRowWidth { get { return RowWidth; } }
        /// <summary>
        /// Sink members forward to the base list's AddRow and Label, so BuildRows draws into this
        /// window's list.
        /// </summary>
        RectTransform IEp7PlayStatsSink.StatsRow(float h, out Image back) { return AddRow(h, out back); }
        Text IEp7PlayStatsSink.StatsLabel(RectTransform parent, float x, float y, float w, float h,
                                          string text, Color colour, int size, TextAnchor align)
            => Label(parent, x, y, w, h, text, colour, size, align);

        /// <summary>Header text: MMR rank name and score, then PK score and deaths.</summary>
        public static string SummaryText()
        {
            // Example with the default ranks: an MMR of 1234 gives rank 5, whose English name is
            // "SemiPro"; N0 adds group separators per the current culture.
            uint mmr = Ep1Progress.Mmr.Value;
            int rank = Ep7PkData.MmrRank(mmr);
            string rankLine = Word("PLAY_STATS_MMR_RANKING_TEXTS", 0, "อันดับปัจจุบัน:");
            string scoreLabel = Word("PLAY_STATS_MMR_RANKING_TEXTS", 1, "คะแนน MMR :");
            string pkRec = Word("PLAY_STATS_PAGE_PK_INFO_STATIC", 0, "คะแนน PK");
            string kills = Word("PLAY_STATS_PAGE_PK_INFO_STATIC", 1, "สังหาร");
            string deaths = Word("PLAY_STATS_PAGE_PK_INFO_STATIC", 2, "ตาย");
            return string.Format("{0} <b><color=#F7C1C1>[{1}]</color></b>   {2} <b>{3:N0}</b>\n",
                       rankLine, Ep7PkData.MmrRankName(rank), scoreLabel, mmr) +
                   string.Format("{0}: {1} <b>{2:N0}</b>  {3} <b>{4:N0}</b>",
                       pkRec, kills, Ep7PkNet.PkScore, deaths, Ep7PkNet.PkDeath);
        }

        /// <summary>The whole PK body, drawn into any sink.</summary>
        public static void BuildRows(IEp7PlayStatsSink s)
        {
            float w = s.StatsRowWidth;

            // ---- PvP combat record ----
            Section(s, Word("PLAY_STATS_PAGE_COMBAT_RECORD_PVP_STATIC", 0, "สถิติต่อสู้ PVP"));
            // Until a record arrives, Known is false and a single 56px wrapping notice replaces
            // the seven rows.
            if (!Ep7PkNet.Record.Known)
            {
                RectTransform bar; Image img;
                bar = s.StatsRow(56f, out img);
                s.StatsLabel(bar, 10f, 0f, w - 20f, 56f,
                    Tr.T("ยังไม่ได้รับสถิติจากเซิร์ฟเวอร์ (ส่งมาตอนเข้าเกม)"),
                    TextDim, 12, TextAnchor.MiddleLeft).horizontalOverflow = UnityEngine.HorizontalWrapMode.Wrap;
            }
            else
            {
                // These are the fallbacks for word indices 1..7 of the PvP key; index 0 of that
                // key is the section title.
                string[] schoolNames = { "รวม", "ไทรันนี่", "คลับวอร์", "ชิงธง", "ศึกคลับเดธแมตช์", "สงครามสถาบัน", "แผนที่ PK" };
                for (int sc = 0; sc < 7; sc++)
                {
                    RectTransform bar; Image img;
                    bar = s.StatsRow(40f, out img);
                    // Only the first row gets the copper tint.
                    if (sc == 0) img.color = Ep1Theme.A(Ep1Theme.CopperDeep, 0.6f);
                    s.StatsLabel(bar, 10f, 0f, w * 0.42f, 40f, Word("PLAY_STATS_PAGE_COMBAT_RECORD_PVP_STATIC", sc + 1, schoolNames[sc]), TextOn, 13, TextAnchor.MiddleLeft);
                    // Record rows are already in display order, because ReadCombatRecord swaps
                    // wire positions 4 and 5 when it stores them.
                    uint kill = Ep7PkNet.Record.Pvp[sc, 0], death = Ep7PkNet.Record.Pvp[sc, 1], save = Ep7PkNet.Record.Pvp[sc, 2];
                    s.StatsLabel(bar, w * 0.42f, 0f, w * 0.58f - 10f, 40f,
                        Tr.F("ฆ่า {0}  ตาย {1}  ชุบ {2}", kill, death, save), TextOn, 13, TextAnchor.MiddleRight);
                }
            }

            // ---- multi-kill streak counts ----
            Section(s, Word("PLAY_STATS_PAGE_MULTI_KILL_STREAK_STATIC", 0, "สังหารต่อเนื่อง"));
            // One row per ComboCounts slot, eight in all.
            for (int i = 0; i < Ep7PkNet.ComboCounts.Length; i++)
            {
                RectTransform bar; Image img; bar = s.StatsRow(36f, out img);
                // When the word is missing, the name falls back to ComboName(i + 7): slot 0 shows
                // "8 Kill!" and slot 7 shows "15 Kill!", unless PK_COMBO_STATE supplies those
                // indices.
                s.StatsLabel(bar, 10f, 0f, w * 0.6f, 36f, RanGameWord.GetOrNull("PLAY_STATS_PAGE_MULTI_KILL_STREAK_STATIC", i + 1) ?? Ep7PkData.ComboName(i + 7), TextOn, 13, TextAnchor.MiddleLeft);
                s.StatsLabel(bar, w * 0.6f, 0f, w * 0.4f - 10f, 36f, Ep7PkNet.ComboCounts[i].ToString("N0"), new Color(1f, 0.86f, 0.36f), 13, TextAnchor.MiddleRight);
            }
        }

        /// <summary>
        /// Draws a full-width title row with a raised background and bold gold text, used to head
        /// each block.
        /// </summary>
        private static void Section(IEp7PlayStatsSink s, string title)
        {
            RectTransform bar; Image img; bar = s.StatsRow(36f, out img);
            img.color = Ep1Theme.Raised;
            s.StatsLabel(bar, 10f, 0f, s.StatsRowWidth - 20f, 36f, title, Ep1Theme.Gold, 13, TextAnchor.MiddleLeft).fontStyle = FontStyle.Bold;
        }

    }
}
