/*
 * Tracks Club War standings sent by the server and shows them in a tabbed window.
 * Ep7ClubWarNet.Handle parses incoming messages into three live boards (kill, resurrection, club),
 * each with a pinned own row. It also builds a per-room end-of-round result from a start message,
 * any number of update messages and an end message. Boards are wiped when the club map changes or
 * a new round starts, and every board change bumps BoardVersion and raises Changed. The window
 * redraws on Changed and ResultReady, asks for a page's ranking when its tab is picked on a live
 * map, and shows the result tab only once some room has a completed result.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// Club War ranking and results: the live kill, resurrection and club boards,
    /// plus the end-of-round score board per room.
    /// </summary>
    public static class Ep7ClubWarNet
    {
        /// <summary>
        /// Each line of ids is one board: the own-rank reply, the list reply, and the request sent
        /// by RequestRanking. The trailing number is the page index that board fills.
        /// </summary>
        public const ushort MsgMyRank = 6286, MsgRanking = 6287, MsgRankingReq = 6288;   // kill 0
        public const ushort MsgMyRankResu = 6289, MsgRankingResu = 6290, MsgRankingResuReq = 6291; // resu 1
        public const ushort MsgClubMyRank = 6293, MsgClubRanking = 6294, MsgClubRankingReq = 6295; // club 2
        /// <summary>
        /// Round-result messages; a room's result is stored only when start (or a first update),
        /// updates and end arrive for the same room in that order.
        /// </summary>
        public const ushort MsgScoreStart = 4909, MsgScoreUpdate = 4910, MsgScoreEnd = 4911;
        /// <summary>
        /// Broadcasts for remaining time, round start and round end; MsgRemainReq is sent with an
        /// empty body by RequestRemain.
        /// </summary>
        public const ushort MsgRemainBrd = 3782, MsgStartBrd = 3784, MsgEndBrd = 3786, MsgRemainReq = 4010;

        /// <summary>
        /// Page numbers double as indexes into Boards and Mine and as the window's first three tab
        /// numbers.
        /// </summary>
        public const int PageKill = 0, PageResu = 1, PageClub = 2;
        /// <summary>
        /// Values compared against ResultRow.State to add the owner or ally suffix in result rows.
        /// </summary>
        public const int StateParticipant = 0, StateWinnerMain = 1, StateWinnerAlly = 2;

        /// <summary>
        /// One line of a live board. Which fields are set depends on the page it was read for, so
        /// fields that page does not carry keep their defaults.
        /// </summary>
        public sealed class RankRow
        {
            /// <summary>
            /// Tie-breaker read from list messages; own-rank rows keep -1.
            /// </summary>
            public int Index = -1;
            public uint Id;
            public int Ranking;
            /// <summary>
            /// A value of -1 falls outside 0-2, so the window draws the name in plain text colour.
            /// </summary>
            public int Class = -1, School = -1;  // club rows carry neither
            public string Name = string.Empty;
            public int Kill, Death, Resu, GuNum, GuMarkVer;
        }

        /// <summary>
        /// Three live boards indexed by page. ReadList refills the same list objects in place, so a
        /// held reference sees the new contents.
        /// </summary>
        public static readonly List<RankRow>[] Boards =
            { new List<RankRow>(), new List<RankRow>(), new List<RankRow>() };
        /// <summary>
        /// The player's own row per page, null until a my-rank message arrives and again after
        /// ClearBoards.
        /// </summary>
        public static readonly RankRow[] Mine = new RankRow[3];
        /// <summary>
        /// Incremented on every own-row set, list refill and clear, so a reader can spot a change
        /// by comparing against a saved value.
        /// </summary>
        public static int BoardVersion { get; private set; }

        /// <summary>Club map the boards were last filled on.</summary>
        public static int BoardMap { get; private set; }

        /// <summary>
        /// Returns 0 off a club map, which RequestRanking treats as nothing to ask about. Otherwise
        /// it returns the landed room's club map, or the session map id when the room is unknown or
        /// carries 0.
        /// </summary>
        public static int CurrentClubMap()
        {
            if (!RanClubWarClient.LandIsClubMap) return 0;
            var room = RanClubWarClient.LandRoom;
            if (room == null || room.ClubMap == 0) return GameSession.MapId;
            return room.ClubMap;
        }

        /// <summary>Running — HUD freshness tracking follows this.</summary>
        public static bool OnLiveClubMap =>
            RanClubWarClient.LandIsClubMap
            && (RanClubWarClient.LandBattle || RanClubWarClient.LandRoom?.Battle == true);

        /// <summary>
        /// One player's line in a round result, read field by field from a score update message.
        /// </summary>
        public sealed class ResultRow
        {
            public uint CharId;
            public string CharName = string.Empty;
            public int School, Class;
            public uint GuildId;
            public string GuildName = string.Empty;
            public uint GuildMarkVer;
            public int RankAll, RankGuild, Kill, Death, Resu, Total;
            /// <summary>Reward standing as sent by the server.</summary>
            public int State;
            public int RewardBase, RewardBonus;
            /// <summary>
            /// Total shown in the window and the chat line; for example, base 40 plus bonus 10
            /// gives 50.
            /// </summary>
            public int Reward => RewardBase + RewardBonus;
        }

        /// <summary>
        /// A room's round result, built up in incoming until the end message marks it Complete and
        /// moves it into Results.
        /// </summary>
        public sealed class Result
        {
            public int RoomId;
            public string RoomName = string.Empty;
            public uint OwnerClub;
            public string OwnerName = string.Empty;
            public uint OwnerMarkVer;
            public float BonusMain, BonusAlly;
            public readonly List<ResultRow> Rows = new List<ResultRow>();
            public bool Complete;
            /// <summary>
            /// Local clock time taken at the start message, or at the first update when no start
            /// matched; it is shown in the result header.
            /// </summary>
            public DateTime ReceivedLocal;
        }

        /// <summary>Assembled result per room, so leaving and coming back keeps them.</summary>
        public static readonly Dictionary<int, Result> Results = new Dictionary<int, Result>();

        /// <summary>Start notice mode per room.</summary>
        public static readonly Dictionary<int, int> StartNotice = new Dictionary<int, int>();

        /// <summary>
        /// Raised after every message this class handles itself. For a score end, ResultReady fires
        /// first with the room id.
        /// </summary>
        public static event Action Changed;
        public static event Action<int> ResultReady;

        /// <summary>
        /// The result being assembled. Only one room at a time: an update for another room discards
        /// it.
        /// </summary>
        private static Result incoming;
        /// <summary>
        /// Makes EnsureHud subscribe OnResultReady only once.
        /// </summary>
        private static bool hooked;

        /// <summary>
        /// Dispatches one message by id and returns true if handled. Unknown ids go to
        /// Ep7AllianceBattle and its answer is returned without raising Changed. Each case must
        /// consume the payload in wire order.
        /// </summary>
        internal static bool Handle(ushort id, ref Ep1Wire.Reader r)
        {
            switch (id)
            {
                case MsgMyRank: SetMine(PageKill, ReadRankEx(ref r)); break;
                case MsgMyRankResu: SetMine(PageResu, ReadResuEx(ref r)); break;
                case MsgClubMyRank: SetMine(PageClub, ReadClubEx(ref r)); break;
                case MsgRanking: ReadList(ref r, PageKill); break;
                case MsgRankingResu: ReadList(ref r, PageResu); break;
                case MsgClubRanking: ReadList(ref r, PageClub); break;
                case MsgScoreStart: OnScoreStart(ref r); break;
                case MsgScoreUpdate: OnScoreUpdate(ref r); break;
                case MsgScoreEnd: OnScoreEnd(ref r); break;
                case MsgRemainBrd:
                    {
                        // Fields are read in wire order and passed to ApplyRemain; the trailing
                        // string is read only to step past it.
                        uint brd = r.U32();
                        int room = (int)r.U32();
                        bool inBattle = r.I32() != 0;
                        r.Str32();
                        RanClubWarClient.ApplyRemain((int)brd, room, inBattle);
                    }
                    break;
                case MsgStartBrd:
                    {
                        int mode = r.I32();
                        int room = (int)r.U32();
                        r.Str32();
                        // The latest mode replaces any earlier one for the room; the entry is
                        // dropped again on the end broadcast.
                        StartNotice[room] = mode;
                        // A new round clears the boards, and a stale result must
                        // not reopen on round end.
                        if (mode == 0) { ClearBoards(); Results.Remove(room); }
                        break;
                    }
                case MsgEndBrd:
                    {
                        // Two strings follow the room id and are skipped. Only the start notice is
                        // forgotten; a stored result for the room stays.
                        int room = (int)r.U32();
                        r.Str32();
                        r.Str32();
                        StartNotice.Remove(room);
                        break;
                    }
                default: return Ep7AllianceBattle.Handle(id, ref r);
            }
            // Changed fires after every case handled here, even ones that touched no board.
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Own-row layout for the kill page. An object initializer evaluates in source order, which
        /// here is also the wire order.
        /// </summary>
        private static RankRow ReadRankEx(ref Ep1Wire.Reader r) => new()
        {
            Id = r.U32(), Ranking = r.U16(), Class = r.U8(), Kill = r.U16(), Death = r.U16(),
            Resu = r.U16(), GuNum = r.U16(), GuMarkVer = r.U16(), Name = r.Str32(), School = r.U16(),
        };

        /// <summary>
        /// Same layout as ReadRankEx, except kill and death are read and dropped so the later
        /// fields stay aligned.
        /// </summary>
        private static RankRow ReadResuEx(ref Ep1Wire.Reader r)
        {
            var row = new RankRow { Id = r.U32(), Ranking = r.U16(), Class = r.U8() };
            r.U16(); r.U16();                 // kill, death: not used on the Resu board
            row.Resu = r.U16();
            row.GuNum = r.U16();
            row.GuMarkVer = r.U16();
            row.Name = r.Str32();
            row.School = r.U16();
            return row;
        }

        /// <summary>
        /// The club own-row layout has no class or school, so those stay -1.
        /// </summary>
        private static RankRow ReadClubEx(ref Ep1Wire.Reader r) => new()
        {
            Id = r.U32(), Ranking = r.U16(),
            Kill = r.U16(), Death = r.U16(), Resu = r.U16(), GuNum = r.U16(), GuMarkVer = r.U16(),
            Name = r.Str32(),
        };

        /// <summary>
        /// Reads one list entry. Every page starts with index, id and ranking, then differs; here
        /// the name comes before the counters, unlike in own-row messages.
        /// </summary>
        private static RankRow ReadRow(ref Ep1Wire.Reader r, int page)
        {
            var row = new RankRow { Index = r.I32(), Id = r.U32(), Ranking = r.U16() };
            switch (page)
            {
                case PageKill:
                    row.Class = r.U8();
                    row.Name = r.Str32();
                    row.Kill = r.U16(); row.Death = r.U16(); row.Resu = r.U16();
                    row.GuNum = r.U16(); row.GuMarkVer = r.U16(); row.School = r.U16();
                    break;
                case PageResu:
                    row.Class = r.U8();
                    row.Name = r.Str32();
                    // The resurrection count is 32-bit on this page and is capped; for example,
                    // 3,000,000,000 becomes 2,147,483,647.
                    row.Resu = (int)Math.Min(r.U32(), int.MaxValue);
                    row.GuNum = r.U16(); row.GuMarkVer = r.U16(); row.School = r.U16();
                    break;
                default: // PageClub
                    row.Name = r.Str32();
                    row.Kill = r.U16(); row.Death = r.U16(); row.Resu = r.U16();
                    row.GuNum = r.U16(); row.GuMarkVer = r.U16();
                    break;
            }
            return row;
        }

        /// <summary>Sorted here so row order never depends on the wire.</summary>
        private static void ReadList(ref Ep1Wire.Reader r, int page)
        {
            // Checks the zone first, so a list from a new map never mixes with the old map's rows.
            NoteMap();
            int count = r.U16();
            var parsed = new List<RankRow>(count);
            // Stops once the reader runs short, and a row read past the end of the payload is
            // dropped instead of being added half-filled.
            for (int i = 0; i < count && !r.Short; i++)
            {
                var row = ReadRow(ref r, page);
                if (!r.Short) parsed.Add(row);
            }
            // Orders by ranking, then index. For example, (ranking, index) pairs (2,0), (1,5),
            // (1,3) become (1,3), (1,5), (2,0). List.Sort is not stable, so the index settles
            // ties.
            parsed.Sort((a, b) => a.Ranking != b.Ranking
                ? a.Ranking.CompareTo(b.Ranking)
                : a.Index.CompareTo(b.Index));
            // The page is replaced as a whole, so a list that arrives with no rows empties the
            // board.
            Boards[page].Clear();
            Boards[page].AddRange(parsed);
            BoardVersion++;
        }

        /// <summary>
        /// Stores the own row for a page after the map check, replacing any earlier one.
        /// </summary>
        private static void SetMine(int page, RankRow row)
        {
            NoteMap();
            Mine[page] = row;
            BoardVersion++;
        }

        /// <summary>Boards are per zone — leaving one must not keep painting its ranks
        /// on another, and re-entering must not show the previous zone's board.</summary>
        private static void NoteMap()
        {
            // Any value different from BoardMap, including 0 off a club map, wipes all three
            // boards before the new data is stored.
            int map = CurrentClubMap();
            if (map == BoardMap) return;
            ClearBoards();
            BoardMap = map;
        }

        private static void ClearBoards()
        {
            // Clears the lists and own rows of every page; BoardMap is left for NoteMap to set.
            for (int i = 0; i < 3; i++) { Boards[i].Clear(); Mine[i] = null; }
            BoardVersion++;
        }

        // ---- result path ----

        private static void OnScoreStart(ref Ep1Wire.Reader r)
        {
            // Starts a fresh result and drops any half-built one; header fields are read in wire
            // order.
            incoming = new Result
            {
                RoomId = (int)r.U32(),
                RoomName = r.Str32(),
                OwnerClub = r.U32(),
                OwnerName = r.Str32(),
                OwnerMarkVer = r.U32(),
                BonusMain = r.F32(),
                BonusAlly = r.F32(),
                ReceivedLocal = DateTime.Now,
            };
            // Fall back to the known room name if the server sent an empty one.
            if (string.IsNullOrEmpty(incoming.RoomName))
                incoming.RoomName = RanClubWarClient.RoomById(incoming.RoomId)?.Name ?? string.Empty;
        }

        private static void OnScoreUpdate(ref Ep1Wire.Reader r)
        {
            // An update for a different room, or with no start before it, discards the current
            // assembly and begins an empty one for this room. Rows from several updates for the
            // same room accumulate.
            int room = (int)r.U32();
            if (incoming == null || incoming.RoomId != room)
                incoming = new Result { RoomId = room, ReceivedLocal = DateTime.Now };

            int count = r.U16();
            for (int i = 0; i < count && !r.Short; i++)
            {
                var x = new ResultRow
                {
                    CharId = r.U32(),
                    CharName = r.Str32(),
                    School = r.U16(),
                    Class = r.U16(),
                    GuildId = r.U32(),
                    GuildName = r.Str32(),
                    GuildMarkVer = r.U32(),
                    RankAll = r.U16(),
                    RankGuild = r.U16(),
                    Kill = r.U16(),
                    Death = r.U16(),
                    Resu = r.U16(),
                    Total = r.U16(),
                    State = r.U16(),
                    RewardBase = r.U16(),
                    RewardBonus = r.U16(),
                };
                // A row cut short by the end of the payload is dropped.
                if (!r.Short) incoming.Rows.Add(x);
            }
        }

        private static void OnScoreEnd(ref Ep1Wire.Reader r)
        {
            int room = (int)r.U32();
            r.U16();                 // warn
            // An end for a room other than the one being assembled is ignored, and that assembly
            // stays open.
            if (incoming == null || incoming.RoomId != room) return;

            // Sorted by overall rank for display; rows with equal ranks have no set order.
            incoming.Rows.Sort((a, b) => a.RankAll.CompareTo(b.RankAll));
            incoming.Complete = true;
            // Replaces any older result for the room; LastResultRoom lets OpenResult with room 0
            // find this one.
            Results[room] = incoming;
            LastResultRoom = room;
            incoming = null;
            ResultReady?.Invoke(room);
        }

        public static int LastResultRoom { get; private set; }

        /// <summary>
        /// Finds the local player's row by matching CharId, cast to int, against the session
        /// character number. Returns null for a null result or when nothing matches.
        /// </summary>
        public static ResultRow MyResult(Result res)
        {
            if (res == null) return null;
            foreach (var x in res.Rows)
                if ((int)x.CharId == GameSession.ChaNum) return x;
            return null;
        }

        /// <summary>
        /// Sends the request for one page's board with the current club map as its only field;
        /// nothing is sent off a club map. Any page other than club or resu asks for the kill
        /// board.
        /// </summary>
        public static void RequestRanking(int page)
        {
            int map = CurrentClubMap();
            if (map == 0) return;       // no CTF zone to ask about
            ushort msg = page == PageClub ? MsgClubRankingReq
                      : page == PageResu ? MsgRankingResuReq : MsgRankingReq;
            using var w = Ep1Wire.W();
            Ep1Wire.SendEnvelope(msg, w.U32((uint)map).Bytes());
        }

        /// <summary>Asks the server for the remaining time.</summary>
        public static void RequestRemain() => Ep1Wire.SendEnvelope(MsgRemainReq, Array.Empty<byte>());

        /// <summary>
        /// Subscribes OnResultReady on the first call; later calls return at once.
        /// </summary>
        public static void EnsureHud(UnityEngine.Transform parent)
        {
            if (hooked) return;
            hooked = true;
            ResultReady += OnResultReady;
        }

        /// <summary>
        /// Writes the player's rank, score and reward for the finished room to the chat line, then
        /// opens the result window unless an atlas window is already open. Does nothing if the
        /// player has no row in that result.
        /// </summary>
        private static void OnResultReady(int room)
        {
            if (!Results.TryGetValue(room, out var res))
                res = null;
            var mine = MyResult(res);
            if (mine == null) return;

            Ep1Protocol.Line(Tr.F("ผลคะแนน Club War {0}: อันดับ {1} คะแนน {2} รางวัลแต้มผลงาน {3}",
                res.RoomName, mine.RankAll, mine.Total, mine.Reward));
            if (!RanAtlasWindow.AnyOpen) Ep7ClubWarRankWindow.OpenResult(room);
        }
    }

    /// <summary>
    /// Club War ranking and result window.
    /// </summary>
    public sealed class Ep7ClubWarRankWindow : Ep1ListWindow
    {
        /// <summary>
        /// Single shared window, obtained through Ensure and cleared in OnDestroy.
        /// </summary>
        private static Ep7ClubWarRankWindow instance;
        /// <summary>
        /// The result tab follows the three page tabs, so tabs 0-2 index Boards and Mine directly.
        /// </summary>
        private const int TabResult = 3;

        private readonly List<RanHudButton> tabs = new();
        private int tab;                    // 0 kill · 1 resu · 2 club · 3 result
        private int resultRoom;

        /// <summary>Live ranking.</summary>
        public static void OpenLive(int page = Ep7ClubWarNet.PageKill)
        {
            var w = Ensure<Ep7ClubWarRankWindow>(ref instance);
            if (w == null) return;
            // Out-of-range pages are clamped; for example, 5 becomes the club page and -1 the kill
            // page.
            w.tab = Mathf.Clamp(page, Ep7ClubWarNet.PageKill, Ep7ClubWarNet.PageClub);
            // Fresh data is requested only on a live map; the reply redraws the window through
            // Changed.
            if (Ep7ClubWarNet.OnLiveClubMap) Ep7ClubWarNet.RequestRanking(w.tab);
            w.Show();
            w.Rebuild();
        }

        /// <summary>Latest (or a chosen room's) result, opened at round end.</summary>
        public static void OpenResult(int room = 0)
        {
            var w = Ensure<Ep7ClubWarRankWindow>(ref instance);
            if (w == null) return;
            w.tab = TabResult;
            // Room 0 means the latest completed result.
            w.resultRoom = room != 0 ? room : Ep7ClubWarNet.LastResultRoom;
            w.Show();
            w.Rebuild();
        }

        /// <summary>Landing on a room whose board is still running looks at where
        /// you stand; landing on one that has finished shows that round's result.</summary>
        public static void OpenForRoom(int room)
        {
            // Running requires the room to be in battle, to be the landed room, and the landed map
            // to be live.
            var info = RanClubWarClient.RoomById(room);
            bool running = info?.Battle == true
                && RanClubWarClient.LandRoomId == room
                && Ep7ClubWarNet.OnLiveClubMap;
            // A room that is not running but has a result shows that result.
            if (!running && Ep7ClubWarNet.Results.ContainsKey(room))
                OpenResult(room);
            else OpenLive();
        }

        protected override string Title =>
            RanGameWord.GetOrNull("PVP_CLUB_WAR_RANKING_WINDOW", 0) ?? Tr.T("อันดับ Club War");
        protected override float Width => 600;
        protected override float Height => 580;
        protected override float HeaderH => 164;
        protected override float FooterH => 60;

        /// <summary>
        /// Builds the four tab buttons once and moves the header below them. The Changed and
        /// ResultReady subscriptions made here are undone in OnDestroy.
        /// </summary>
        protected override void BuildExtra()
        {
            Header.text = string.Empty;

            string[] names =
            {
                RanGameWord.GetOrNull("PVP_TYRANNY_RANKING_DISPLAY", 1) ?? Tr.T("สังหาร"),
                RanGameWord.GetOrNull("PVP_TYRANNY_RANKING_DISPLAY", 2) ?? Tr.T("ชุบชีวิต"),
                RanGameWord.GetOrNull("PVP_TYRANNY_RANKING_DISPLAY", 3) ?? Tr.T("คลับ"),
                Tr.T("ผลศึก"),
            };
            // Four equal tabs with 4-unit gaps; for example, a row width of 580 gives tabs 142
            // wide at x 8, 154, 300 and 446.
            float each = (RowWidth - 12) / 4f;
            for (int i = 0; i < 4; i++)
            {
                // Copies the loop variable so each click handler keeps its own tab number.
                int t = i;
                tabs.Add(Button(Body, "cwtab" + i, 8 + i * (each + 4), 4, each, 46, names[i],
                    BtnGrey, () => { tab = t; if (t != TabResult && Ep7ClubWarNet.OnLiveClubMap) Ep7ClubWarNet.RequestRanking(t); Rebuild(); }));
            }

            // The live info lines need the whole header to themselves now that the
            // tabs fill the strip — move them down under the tab row.
            Header.rectTransform.anchoredPosition += new Vector2(0, -54 * Scale);
            Header.rectTransform.sizeDelta -= new Vector2(0, 54 * Scale);
            Header.alignment = TextAnchor.UpperLeft;
            Header.horizontalOverflow = HorizontalWrapMode.Wrap;
            Header.supportRichText = true;   // bold room name in the header

            Ep7ClubWarNet.Changed += OnChanged;
            Ep7ClubWarNet.ResultReady += OnResult;
        }

        /// <summary>
        /// Unsubscribes from the static events so a destroyed window is never called, and forgets
        /// the shared instance only if it is this one.
        /// </summary>
        private void OnDestroy()
        {
            Ep7ClubWarNet.Changed -= OnChanged;
            Ep7ClubWarNet.ResultReady -= OnResult;
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Any board or message change redraws the window while it is open.
        /// </summary>
        private void OnChanged() { if (IsOpen) Rebuild(); }

        /// <summary>
        /// A new result only takes over the window when the result tab is already showing.
        /// </summary>
        private void OnResult(int room)
        {
            if (!IsOpen || tab != TabResult) return;
            resultRoom = room;
            Rebuild();
        }

        /// <summary>
        /// Redraws everything. Without any result, the result tab falls back to the kill tab and
        /// its button is hidden. Footer buttons and rows are removed before drawing again.
        /// </summary>
        private void Rebuild()
        {
            bool hasResult = Ep7ClubWarNet.Results.Count > 0;
            if (tab == TabResult && !hasResult) tab = Ep7ClubWarNet.PageKill;
            // Tab 4 only exists once a round has results to show.
            for (int i = 0; i < tabs.Count; i++)
            {
                tabs[i].gameObject.SetActive(i != TabResult || hasResult);
                var img = tabs[i].GetComponent<Image>();
                if (img != null) Ep1Theme.SkinTab(img, i == tab);
            }

            // Footer buttons are rebuilt on every draw, so the old ones are removed first.
            for (int i = Footer.childCount - 1; i >= 0; i--)
                Destroy(Footer.GetChild(i).gameObject);
            ClearRows();

            if (tab == TabResult) DrawResult();
            else DrawLive();
        }

        /// <summary>
        /// The header says whether live ranks apply, and the refresh button appears only on a live
        /// map.
        /// </summary>
        private void DrawLive()
        {
            bool onLive = Ep7ClubWarNet.OnLiveClubMap;
            var room = RanClubWarClient.LandRoom;
            Header.text = onLive
                ? Tr.F("<b>Club War {0}</b> - อันดับระหว่างศึก อัปเดตทุก 30 วินาที", room?.Name ?? string.Empty)
                : Tr.T("อันดับระหว่างศึกมีเฉพาะตอนยืนอยู่บนห้องคอมที่กำลังรบ");

            if (onLive)
            {
                var refresh = Button(Footer, "refresh", 0, 2, 200, FooterH - 10, Tr.T("รีเฟรช"),
                    BtnBlue, () => Ep7ClubWarNet.RequestRanking(tab));
                var rimg = refresh.GetComponent<Image>();
                if (rimg != null) Ep1Theme.SkinButton(rimg, Ep1Theme.Kind.Primary, true);
            }

            float rw = RowWidth;
            // Your own row first.
            var mine = Ep7ClubWarNet.Mine[tab];
            // Drawn before the empty check, so the player sees their own rank even before any list
            // arrives.
            if (mine != null) LiveRow(mine, rw, true);

            var board = Ep7ClubWarNet.Boards[tab];
            // An empty board shows a single placeholder row.
            if (board.Count == 0)
            {
                var empty = AddRow(48, out _);
                Label(empty, 8, 0, rw - 16, 48,
                    RanGameWord.GetOrNull("PVP_CLUB_WAR_RANKING_WINDOW_PAGE_TEXT_INFO", 2) ?? Tr.T("ยังไม่มีอันดับ"),
                    TextDim, 14, TextAnchor.MiddleLeft);
                return;
            }
            foreach (var row in board) LiveRow(row, rw, false);
        }

        /// <summary>
        /// Draws one 56-high row: the rank, or a dash when it is 0 or below; the name; the class
        /// under it on player pages; and the page's score on the right.
        /// </summary>
        private void LiveRow(Ep7ClubWarNet.RankRow r, float rw, bool mine)
        {
            bool club = tab == Ep7ClubWarNet.PageClub;
            var row = AddRow(56, out var bg);
            // Highlighted when it is the own row, or when its name matches the player's name on
            // player pages or the player's club name on the club page.
            bool selected = mine || r != null && (!club && r.Name == GameSession.Name
                                                  || club && RanClubClient.InClub && r.Name == RanClubClient.ClubName);
            if (selected) bg.color = RowPicked;

            Label(row, 6, 0, 52, 56, r.Ranking > 0 ? r.Ranking.ToString() : "-", Ep1Theme.Gold, 16,
                TextAnchor.MiddleCenter);
            string who = (mine ? Tr.T("(คุณ) ") : string.Empty) + (string.IsNullOrEmpty(r.Name) ? "-" : r.Name);
            // Club rows and schools outside 0-2, such as the -1 default, use plain text colour.
            Color nameTint = club || r.School is < 0 or > 2
                ? TextOn : RanCtfWarClient.SchoolColorOf(r.School);
            float nameW = rw * 0.52f;
            // Club rows have no class line, so their name takes the full row height.
            RanAtlasWindow.WrapInside(Label(row, 62, 0, nameW, club ? 56 : 30, who, nameTint, 14, TextAnchor.MiddleLeft), 1);
            if (!club)
                Label(row, 62, 28, nameW, 26,
                    RanCharClassWord.Full(r.Class),
                    TextDim, 12, TextAnchor.MiddleLeft);

            // The club page shows kills and deaths, the same as the kill page.
            string score = tab == Ep7ClubWarNet.PageResu
                ? Tr.F("ชุบ {0}", r.Resu)
                : Tr.F("ฆ่า {0} / ตาย {1}", r.Kill, r.Death);
            Label(row, 62 + nameW, 0, rw - nameW - 70, 56, score, TextOn, 14, TextAnchor.MiddleRight);
        }

        // ---------- result ----------

        private void DrawResult()
        {
            // An unknown room, including 0, falls back to the latest result; if that is missing
            // too, the header says there is none.
            if (!Ep7ClubWarNet.Results.TryGetValue(resultRoom, out var res))
            {
                resultRoom = Ep7ClubWarNet.LastResultRoom;
                Ep7ClubWarNet.Results.TryGetValue(resultRoom, out res);
            }

            if (res == null)
            {
                Header.text = Tr.T("ยังไม่มีผลศึก");
                return;
            }

            // OwnerClub 0 means no club took the room.
            string who = res.OwnerClub != 0 ? Tr.F("ผู้ครอง: {0}", res.OwnerName) : Tr.T("ไม่มีคลับใดยึดห้องได้");
            // Server template when there is one, a plain percentage otherwise.
            string main = RewardBonusLine(0, res.BonusMain, Tr.F("โบนัสคลับหลัก {0}%", Mathf.RoundToInt(res.BonusMain * 100)));
            string ally = RewardBonusLine(1, res.BonusAlly, Tr.F("โบนัสคลับพันธมิตร {0}%", Mathf.RoundToInt(res.BonusAlly * 100)));
            // The time shown is the local clock recorded when the result began.
            Header.text = $"<b>Club War {res.RoomName}</b>  {res.ReceivedLocal:dd/MM HH:mm}\n{who}\n{main}   {ally}";

            // With two or more stored results, a button cycles rooms in id order; for example,
            // with rooms 3, 7, 9 and 9 showing, it moves to 3. If the current room is absent,
            // IndexOf gives -1 and it moves to the first room.
            if (Ep7ClubWarNet.Results.Count > 1)
            {
                var ids = new List<int>(Ep7ClubWarNet.Results.Keys);
                ids.Sort();
                var b = Button(Footer, "room", 0, 2, 240, FooterH - 10, Tr.T("ห้องถัดไป"), BtnGrey, () =>
                {
                    int at = ids.IndexOf(resultRoom);
                    resultRoom = ids[(at + 1) % ids.Count];
                    Rebuild();
                });
                var b3 = b.GetComponent<Image>();
                if (b3 != null) Ep1Theme.SkinButton(b3, Ep1Theme.Kind.Secondary, true);
            }

            float rw = RowWidth;
            // Your own row pinned above the list.
            var mine = Ep7ClubWarNet.MyResult(res);
            if (mine != null) ResultRowUi(mine, rw, true);

            if (res.Rows.Count == 0)
            {
                var empty = AddRow(48, out _);
                Label(empty, 8, 0, rw - 16, 48,
                    RanGameWord.GetOrNull("PVP_CLUB_WAR_RANKING_WINDOW_PAGE_TEXT_INFO", 2) ?? Tr.T("ยังไม่มีอันดับ"),
                    TextDim, 14, TextAnchor.MiddleLeft);
                return;
            }
            // After the pinned own row, at most 100 rows are drawn.
            int n = 0;
            foreach (var x in res.Rows)
            {
                if (++n > 100) break;   // at most 100 rows
                ResultRowUi(x, rw, false);
            }
        }

        /// <summary>Bonus line from the server's text template, or the fallback.</summary>
        private static string RewardBonusLine(int line, float bonus, string fallback)
        {
            string tpl = RanGameWord.GetOrNull("PVP_CLUB_WAR_RANKING_WINDOW_PAGE_TEXT_INFO", line);
            return tpl == null ? fallback : Ep7Net.Printf(tpl.Replace("%g", "%d"), Mathf.RoundToInt(bonus * 100));
        }

        private void ResultRowUi(Ep7ClubWarNet.ResultRow x, float rw, bool mine)
        {
            var row = AddRow(60, out var bg);
            // Highlights both the pinned row and the player's own row inside the list.
            if (mine || (int)x.CharId == GameSession.ChaNum) bg.color = RowPicked;

            Label(row, 6, 0, 52, 60, x.RankAll.ToString(), Ep1Theme.Gold, 16, TextAnchor.MiddleCenter);
            float nameW = rw * 0.46f;
            // Names are tinted by school.
            string who = (mine ? Tr.T("(คุณ) ") : string.Empty) + x.CharName;
            // Schools outside 0-2 fall back to plain text colour.
            Color kindColor = x.School is >= 0 and <= 2
                ? RanCtfWarClient.SchoolColorOf(x.School) : TextOn;
            RanAtlasWindow.WrapInside(Label(row, 62, 0, nameW, 30, who, kindColor, 14, TextAnchor.MiddleLeft), 1);
            string detail = RanCharClassWord.Full(x.Class) + (string.IsNullOrEmpty(x.GuildName) ? string.Empty : " · " + x.GuildName);
            // Owner and ally standings add a suffix to the detail line; other states add nothing.
            if (x.State == Ep7ClubWarNet.StateWinnerMain) detail += " · " + Tr.T("คลับผู้ครอง");
            else if (x.State == Ep7ClubWarNet.StateWinnerAlly) detail += " · " + Tr.T("พันธมิตรผู้ครอง");
            RanAtlasWindow.WrapInside(Label(row, 62, 30, nameW, 28, detail, TextDim, 12, TextAnchor.MiddleLeft), 1);

            string score = Tr.F("ฆ่า {0} ตาย {1} ชุบ {2}", x.Kill, x.Death, x.Resu);
            Label(row, 62 + nameW, 0, rw - nameW - 70, 30, score, TextOn, 13, TextAnchor.MiddleRight);
            Label(row, 62 + nameW, 30, rw - nameW - 70, 28,
                Tr.F("คะแนน {0} · รางวัล {1}", x.Total, x.Reward),
                Ep1Theme.Gold, 13, TextAnchor.MiddleRight);
        }
    }
}
