/*
 * Fills two ranking views from server envelopes. RequestGlobal checks the feature guard and a
 * local cooldown, then sends an empty request. Replies arrive through HandleEnvelope one page at a
 * time: the envelope id picks the board, and page 0 clears that board while later pages append to
 * it. A GlobalFb with result 1 resets the cooldown to the server's remaining time. In the nested
 * Db class, Request sends a query and Read collects the streamed rows into pending pools between a
 * start marker and a terminator, then swaps them into the visible sets and sorts them.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// Ranking. Global rank — 12 boards filled page by page from the server, with a 10 s
    /// request cooldown. In-game DB ranking — rows streamed into four pools (PK, level,
    /// rich, club) and installed when the terminator arrives.
    /// </summary>
    public static class Ep1Ranking
    {
        public const ushort GlobalReq = 5779, GlobalFb = 5780;
        public const ushort KillAgt = 5782, RichAgt = 5784, GuildAgt = 5785, BrAgt = 5787, SwAgt = 5789, ArAgt = 5791, ShAgt = 5793, ExAgt = 5795, ScAgt = 5797, AsAgt = 5799,
            MmrAgt = 5801, ResuAgt = 5810;
        public const ushort DbReq = 7302, DbFb = 7303;

        public const string KeyGlobal = "global_ranking", KeyDb = "ingame_ranking";
        public const string KeyMmr = "mmr_rank";
        public const int GlobalRankingClass = 4;
        /// <summary>
        /// Ranks are numbered in pages of PageRows, so page p, row i gets rank p * 10 + i + 1.
        /// </summary>
        public const int BoardCount = 12, PageRows = 10, Pages = 5;

        public sealed class Row
        {
            public uint ChaNum;
            public string Name = string.Empty;
            public int Level, ClassBits, School;
            public bool Online;
            public int ClubId, ClubMarkVer;
            public long Value, Value2;
            public string ClubName = string.Empty;
            public int Rank;
        }

        public static event Action Changed;

        /// <summary>
        /// Never negative: it is 0 once the stored deadline has passed.
        /// </summary>
        public static float CooldownLeft => Mathf.Max(0, NextAllowedAt - Time.unscaledTime);
        public static float LastAskAt = -100f;
        public static float NextAllowedAt;
        public const float Cooldown = 10f;

        private static readonly List<Row>[] boards = NewBoards();
        /// <summary>
        /// One flag per board, set when any page for it arrives, even a page with no rows.
        /// </summary>
        public static readonly bool[] Seen = new bool[(int)Board.Guild + 1];

        /// <summary>
        /// The enum value is the index into boards and Seen, and both arrays are sized Guild + 1,
        /// so any new board must go before Guild or the sizes must change.
        /// </summary>
        public enum Board
        {
            Kill, Resu, Mmr, Brawler, Swordsman, Archer, Shaman, Extreme, Scientist, Assassin, Rich, Guild
        }

        private static List<Row>[] NewBoards()
        {
            var a = new List<Row>[(int)Board.Guild + 1];
            for (int i = 0; i < a.Length; i++) a[i] = new List<Row>();
            return a;
        }

        public static IReadOnlyList<Row> Of(Board b) => boards[(int)b];

        public static void RequestGlobal()
        {
            if (!Ep7FeatureState.Guard(KeyGlobal)) return;
            // The wait is shown rounded to whole seconds, and no request is sent.
            if (CooldownLeft > 0) { Ep1Protocol.Say(Tr.Pick($"ขออันดับได้อีกครั้งใน {CooldownLeft:0} วินาที", $"Try again in {CooldownLeft:0} s"), false); return; }
            LastAskAt = Time.unscaledTime;
            NextAllowedAt = Time.unscaledTime + Cooldown;   // the 10 s throttle is client-side
            Ep1Wire.SendEnvelope(GlobalReq, Array.Empty<byte>());
        }

        /// <summary>
        /// Object initializers run in written order, so this order is the wire order; reordering
        /// the members breaks parsing.
        /// </summary>
        private static Row ReadHead(ref Ep1Wire.Reader r) => new Row
        {
            ChaNum = r.U32(), Name = r.Str32(), Level = r.U16(), ClassBits = r.I32(),
            School = r.U16(), Online = r.I32() != 0, ClubId = r.U16(), ClubMarkVer = r.U16(), ClubName = r.Str32()
        };

        /// <summary>
        /// Page 0 clears the board first; any other page is appended after what is already there.
        /// </summary>
        private static void Put(Board b, int part, List<Row> rows)
        {
            var target = boards[(int)b];
            if (part == 0) target.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                // Third row of page 2: 2 * 10 + 2 + 1 = 23.
                rows[i].Rank = part * PageRows + i + 1;
                target.Add(rows[i]);
            }
            Seen[(int)b] = true;
        }

        internal static bool HandleEnvelope(ushort id, ref Ep1Wire.Reader r)
        {
            switch (id)
            {
                // Global rank reply: result and the remaining cooldown in seconds.
                case GlobalFb:
                    // Result and remaining seconds are read without a short check.
                    int result = r.I32();
                    float remain = r.F32();
                    // Only result 1 is acted on; any other result still reaches Changed below.
                    if (result == 1)
                    {
                        // The server's remaining time replaces the local deadline, and a negative
                        // value counts as 0.
                        NextAllowedAt = Time.unscaledTime + Mathf.Max(0, remain);
                        // Uses the game word template with the time to one decimal; when that
                        // yields null, the fallback rounds up, so 3.2 s reads as 4 s.
                        Ep1Protocol.Say(Ep1Progress.Fmt(World.RanGameWord.GetOrNull("GLOBAL_RANKING_STAGE"), remain.ToString("0.0"))
                                        ?? Tr.Pick($"ขออันดับได้อีกครั้งใน {Mathf.CeilToInt(remain)} วินาที", $"Try again in {Mathf.CeilToInt(remain)} s"), false);
                    }
                    break;

                // Kill and class boards: row head, then Value and Value2.
                case KillAgt: case BrAgt: case SwAgt: case ArAgt: case ShAgt: case ExAgt: case ScAgt: case AsAgt:
                    r.I32();                                  // total pages
                    int partA = r.U16(), countA = r.U16();
                    var rowsA = new List<Row>();
                    // Reading stops at the first short read, and a row is kept only if all its
                    // fields were read in full.
                    for (int i = 0; i < countA && !r.Short; i++)
                    {
                        var row = ReadHead(ref r);
                        row.Value = r.U32();
                        row.Value2 = r.U32();
                        if (!r.Short) rowsA.Add(row);
                    }
                    Board target;
                    switch (id)
                    {
                        case BrAgt: target = Board.Brawler; break;
                        case SwAgt: target = Board.Swordsman; break;
                        case ArAgt: target = Board.Archer; break;
                        case ShAgt: target = Board.Shaman; break;
                        case ExAgt: target = Board.Extreme; break;
                        case ScAgt: target = Board.Scientist; break;
                        case AsAgt: target = Board.Assassin; break;
                        // KillAgt has no case of its own and lands here, on the kill board.
                        default: target = Board.Kill; break;
                    }
                    Put(target, partA, rowsA);
                    break;

                // Mmr/Resu: 6-byte head (skipped, page, count), then row head and Value.
                case MmrAgt: case ResuAgt:
                {
                    // The first U16 is skipped; then come the page and the row count.
                    r.U16(); int partM = r.U16(), countM = r.U16();
                    var rowsM = new List<Row>();
                    for (int i = 0; i < countM && !r.Short; i++)
                    {
                        var row = ReadHead(ref r);
                        row.Value = r.U32();
                        if (!r.Short) rowsM.Add(row);
                    }
                    // Both ids share one layout with a single U32 value; the id picks the board.
                    Put(id == ResuAgt ? Board.Resu : Board.Mmr, partM, rowsM);
                    break;
                }

                // Rich: 6-byte head, then row head and money.
                case RichAgt:
                {
                    r.U16(); int partB = r.U16(), countB = r.U16();
                    var rowsB = new List<Row>();
                    for (int i = 0; i < countB && !r.Short; i++)
                    {
                        var row = ReadHead(ref r);
                        // Money is read as I64, unlike the U32 values on the other boards.
                        row.Value = r.I64();
                        if (!r.Short) rowsB.Add(row);
                    }
                    Put(Board.Rich, partB, rowsB);
                    break;
                }

                // Guild: 6-byte head, then club id, club name, mark version and value.
                case GuildAgt:
                {
                    r.U16(); int partG = r.U16(), countG = r.U16();
                    var rowsG = new List<Row>();
                    for (int i = 0; i < countG && !r.Short; i++)
                    {
                        // Guild rows have no row head: club id, club name, a skipped U16, mark
                        // version, a skipped U16, the value, then three skipped U32.
                        int cid = r.U16();
                        string cname = r.Str32();
                        r.U16();
                        int mv = r.U16();
                        r.U16();
                        int bit = r.U16();
                        r.U32(); r.U32(); r.U32();
                        // The club name fills both Name and ClubName, and the rank comes from rows
                        // kept so far, so a dropped short row leaves no gap.
                        if (!r.Short) rowsG.Add(new Row { ClubId = cid, Name = cname, ClubName = cname, ClubMarkVer = mv, Value = bit, Rank = partG * PageRows + rowsG.Count + 1 });
                    }
                    var dest = boards[(int)Board.Guild];
                    // Same clear-on-page-0 rule as Put, but ranks were already set while reading.
                    if (partG == 0) dest.Clear();
                    dest.AddRange(rowsG);
                    Seen[(int)Board.Guild] = true;
                    break;
                }

                case DbFb:
                    Db.Read(ref r);
                    break;

                // Unknown ids return false without firing Changed.
                default: return false;
            }
            Changed?.Invoke();
            return true;
        }

        // ─────────── in-game DB ranking (7302/7303) ───────────
        public static class Db
        {
            public enum Set { Pk, Level, Rich, Club }

            /// <summary>
            /// The visible pools, replaced as a whole only when a terminator arrives.
            /// </summary>
            private static readonly List<DbRow>[] sets = new[]
                { new List<DbRow>(), new List<DbRow>(), new List<DbRow>(), new List<DbRow>() };

            public static IReadOnlyList<DbRow> Of(Set s) => sets[(int)s];

            public sealed class DbRow
            {
                public string Name = string.Empty;
                public int ChaNum, Online, Level, School, Class, Kills, Deaths, Draw;
                public uint ClubId, CharId, MarkVer;
                public long Money;
                public bool Rich, Lvl, Pk, Club;   // flags
            }

            /// <summary>
            /// Rows of the stream in progress, kept apart so a half-received stream never shows.
            /// </summary>
            private static readonly List<DbRow>[] incoming = new[]
                { new List<DbRow>(), new List<DbRow>(), new List<DbRow>(), new List<DbRow>() };

            public static bool Loading;
            public static float NextAllowedAt;

            public static void Request()
            {
                if (!Ep7FeatureState.Guard(KeyDb)) return;
                // Calls within 25 s of the last one return without a message.
                if (Time.unscaledTime < NextAllowedAt) return;
                Loading = true;
                NextAllowedAt = Time.unscaledTime + 25f;
                using (var w = Ep1Wire.W())
                    Ep1Wire.SendEnvelope(DbReq, w.I32(GameSession.ChaNum).I32(0).Bytes());
            }

            internal static void Read(ref Ep1Wire.Reader r)
            {
                // Type 2 opens a stream, type 0 ends it, and any other value means the envelope
                // carries one row.
                int rankingType = r.I32();
                if (rankingType == 2)
                {
                    // A fresh stream begins: drop what was collected so far.
                    foreach (var s in incoming) s.Clear();
                    Loading = true;
                    return;
                }
                if (rankingType == 0)
                {
                    // Terminator: install every collected pool.
                    for (int i = 0; i < sets.Length; i++)
                    {
                        sets[i].Clear();
                        sets[i].AddRange(incoming[i]);
                        incoming[i].Clear();
                    }
                    SortSets();
                    Loading = false; Loaded = true;
                    return;
                }
                // Fields are read in initializer order, which is the wire order.
                var row = new DbRow
                {
                    Name = r.Str32(), ChaNum = r.I32(), Online = r.I32(),
                    ClubId = r.U32(), CharId = r.U32(), Level = r.U16(),
                    Money = r.I64(),
                    Kills = r.U16(), Deaths = r.U16(), School = r.U16(), Class = r.U16(),
                    Rich = r.Bool(), Lvl = r.Bool(), Pk = r.Bool(), Draw = r.U16()
                };
                r.I32();   // dbnum
                row.Club = r.Bool();
                row.MarkVer = r.U32();
                // A short row is dropped without affecting the pending pools.
                if (r.Short) return;
                // A row goes to one pool only, with priority club, PK, level, then rich; a row
                // with none of these flags is dropped.
                if (row.Club) incoming[(int)Set.Club].Add(row);
                else if (row.Pk) incoming[(int)Set.Pk].Add(row);
                else if (row.Lvl) incoming[(int)Set.Level].Add(row);
                else if (row.Rich) incoming[(int)Set.Rich].Add(row);
            }

            private static void SortSets()
            {
                // PK: more kills first, and on equal kills fewer deaths first, so 10 kills with 2
                // deaths ranks above 10 kills with 5 deaths.
                sets[(int)Set.Pk].Sort((a, b) => b.Kills != a.Kills ? b.Kills.CompareTo(a.Kills) : a.Deaths.CompareTo(b.Deaths));
                sets[(int)Set.Level].Sort((a, b) => b.Level.CompareTo(a.Level));
                sets[(int)Set.Rich].Sort((a, b) => b.Money.CompareTo(a.Money));
                // Club rows are ordered by ascending character number; List.Sort is not stable, so
                // the order of equal keys is not kept.
                sets[(int)Set.Club].Sort((a, b) => a.ChaNum.CompareTo(b.ChaNum));
            }
            /// <summary>
            /// Set after the first terminator and not reset anywhere in this class.
            /// </summary>
            public static bool Loaded;
        }

        /// <summary>
        /// Each mask covers two bits and the first match wins, so 0x80 matches 0x82 and gives
        /// Swordsman; bits outside all masks give "-".
        /// </summary>
        public static string ClassName(int bits)
        {
            if ((bits & 0x41) != 0) return Tr.Pick("หมัด", "Brawler");
            if ((bits & 0x82) != 0) return Tr.Pick("ดาบ", "Swordsman");
            if ((bits & 0x104) != 0) return Tr.Pick("ธนู", "Archer");
            if ((bits & 0x208) != 0) return Tr.Pick("พลังจิต", "Shaman");
            if ((bits & 0x30) != 0) return "Extreme";
            if ((bits & 0xC00) != 0) return "Scientist";
            if ((bits & 0x3000) != 0) return "Assassin";
            return "-";
        }

        /// <summary>
        /// Falls back to the school number as text when the game text has no entry.
        /// </summary>
        public static string SchoolName(int school) =>
            World.RanGameExtText.GetOrNull("NEW_CHAR_SELECT_SCHOOL_NAME", school) ?? school.ToString();
    }
}
