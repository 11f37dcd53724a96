using System;
using System.Collections.Generic;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>What the current run has sold, and which of it the server
    /// still offers to buy back.</summary>
    public static class RanAutoSellHistory
    {
        /// <summary>
        /// Example: a sale at 40 costs max(40, 100) × 2 = 200 to buy back; a sale at 300 costs 600.
        /// </summary>
        const long MinRebuyPrice = 100;
        const float RebuyMultiple = 2f;
        const int MaxRebuyList = 100;    // rows past this can no longer be bought back

        static readonly List<Row> rows = new List<Row>();

        public static event Action Changed;

        public sealed class Row
        {
            public GameSession.OwnedItem Item;
            public string Name;        // grade-displayed at sale time
            public string Options;     // rendered at sale time, for the log
            public long Price;
            public RanAutoSellRules.Reason Why; // which rule decided the sale
            // what buying it back costs, fixed at sale time
            public long RebuyPrice;
            // whether the server still lists this for buyback --> cleared
            // when the roster drops it (own buy-back or anyone else's), so
            // the panel stops offering a row that is no longer there
            public bool Rebuyable = true;
        }

        public static IReadOnlyList<Row> Rows => rows;
        public static int Count => rows.Count;

        public static long Earned { get; private set; }

        /// <summary>A new bot run starts with an empty history.</summary>
        public static void BeginRun()
        {
            // Rows and Earned reset together, so Earned always matches the rows of the current
            // run.
            rows.Clear();
            Earned = 0;
            Changed?.Invoke();
        }

        /// <summary>Records one sold row once the server has confirmed the sale.</summary>
        public static void Add(GameSession.OwnedItem owned, string name, long price, RanAutoSellRules.Reason why)
        {
            rows.Add(new Row
            {
                Item = owned,
                Name = name ?? string.Empty,
                Options = RanAutoSellRules.DescribeOptions(owned),
                Price = price,
                Why = why,
                RebuyPrice = (long)(Math.Max(price, MinRebuyPrice) * RebuyMultiple),
                Rebuyable = true,
            });
            // Earned adds table prices, not the server's earned figure.
            Earned += price;
            // past the cap the oldest entries can no longer be offered
            for (int i = 0; i < rows.Count - MaxRebuyList; i++)
                rows[i].Rebuyable = false;
            Changed?.Invoke();
        }

        // rows missing from the server's buyback list lose the option, rows on
        // it get it back
        public static void ReconcileWithRebuyList(IReadOnlyList<WorldNet.RebuyItem> list)
        {
            // A null list changes nothing, while an empty list clears buyback on every row.
            if (list == null) return;
            var listed = new HashSet<long>();
            for (int i = 0; i < list.Count; i++)
                listed.Add(list[i].Item.Guid);
            bool changed = false;
            for (int i = 0; i < rows.Count; i++)
            {
                bool onList = listed.Contains(rows[i].Item.Guid);
                if (rows[i].Rebuyable != onList)
                {
                    rows[i].Rebuyable = onList;
                    changed = true;
                }
            }
            // Listeners fire only when some row actually flipped.
            if (changed) Changed?.Invoke();
        }

        public static void MarkBoughtBack(long guid)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // Only the first row with this guid is marked.
                if (rows[i].Item.Guid == guid)
                {
                    rows[i].Rebuyable = false;
                    Changed?.Invoke();
                    return;
                }
            }
        }
    }

    /// <summary>The pass card the server requires before it accepts an
    /// auto-sell batch.</summary>
    public static class RanAutoSellPass
    {
        public const int MainId = 901;
        public const int FirstSubId = 0;
        public const int LastSubId = 2;

        public static bool IsCard(int mainId, int subId) =>
            mainId == MainId && subId >= FirstSubId && subId <= LastSubId;

        /// <summary>Largest time left on any time-limited pass card in the
        /// bag, floored at 0: an expired card never cancels a live one.</summary>
        public static long RemainingSeconds()
        {
            // Server time, so expiry does not depend on the device clock.
            long now = Ep1.Ep1ServerClock.UnixNow;
            long best = 0;  // largest time left; 0 = none
            if (GameSession.Bag == null) return best;
            foreach (var o in GameSession.Bag)
            {
                // Cards with no birth time are skipped and never count as active.
                if (!IsCard(o.MainId, o.SubId) || o.BornTime <= 0) continue;
                var d = RanItemTable.Get(o.MainId, o.SubId);
                if (d == null || !d.IsTimeLimit || d.TimeLimitSec <= 0) continue;
                // Example: BornTime 1000, TimeLimitSec 3600, PeriodEx 600, now 4000 leaves 1200 s.
                long r = o.BornTime + d.TimeLimitSec + o.PeriodEx - now;
                if (r > best) best = r;
            }
            return best;
        }

        /// <summary>
        /// Walks the bag on every read. ShouldSweep reads it every frame while both switches are
        /// on.
        /// </summary>
        public static bool Active => RemainingSeconds() > 0;

        public static string RemainingText(long seconds)
        {
            if (seconds <= 0) return Tr.T("หมดอายุแล้ว");
            // Example: 90061 s is 25 h 1 min and shows hours and minutes. 180000 s is 50 h and
            // shows 2 days 2 h.
            long hours = seconds / 3600, min = (seconds % 3600) / 60;
            return hours < 48
                ? Tr.F("เหลือ {0} ชม. {1} นาที", hours, min)
                : Tr.F("เหลือ {0} วัน {1} ชม.", hours / 24, hours % 24);
        }
    }
}
