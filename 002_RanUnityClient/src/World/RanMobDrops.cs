using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Per-crow drop rows from Resources/Data/MobDrops/&lt;crowId&gt;.
    /// One file per crow, lazy-loaded the first time its drop window opens and
    /// cached afterwards. Each line is <c>mainId|subId|chancePerMillion</c>;
    /// blank lines and lines starting with '#' are skipped.</summary>
    public static class RanMobDrops
    {
        /// <summary>One drop row: item main and sub id and the chance per
        /// million.</summary>
        public readonly struct Drop
        {
            public readonly int MainId;
            public readonly int SubId;
            public readonly int ChancePerMillion;
            public Drop(int mainId, int subId, int chance) { MainId = mainId; SubId = subId; ChancePerMillion = chance; }
            /// <summary>
            /// Per million divided by 10,000 gives percent. For example, 12,345 becomes 1.2345%.
            /// </summary>
            public float Percent { get { return ChancePerMillion / 10000f; } }
        }

        private static readonly Dictionary<int, List<Drop>> Cache = new Dictionary<int, List<Drop>>();
        private static readonly List<Drop> Empty = new List<Drop>();

        /// <summary>Empty for a crow with no drop table, which is the common
        /// case.</summary>
        public static List<Drop> ForCrow(int crowId)
        {
            List<Drop> cached;
            // Missing tables are cached too, so each crow hits Resources at most once.
            if (Cache.TryGetValue(crowId, out cached)) return cached;
            TextAsset ta = Resources.Load<TextAsset>(string.Format("Data/MobDrops/{0}", crowId));
            // Every crow without a table gets the same shared empty list instance.
            if (ta == null) { Cache[crowId] = Empty; return Empty; }
            List<Drop> rows = new List<Drop>();
            string[] lines = ta.text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Trim also removes the '\r' left behind by CRLF files.
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] f = line.Split('|');
                // Rows with fewer than three fields are skipped; extra fields are ignored.
                if (f.Length < 3) continue;
                rows.Add(new Drop(Int(f[0]), Int(f[1]), Int(f[2])));
            }
            Cache[crowId] = rows;
            return rows;
        }

        private static int Int(string s)
        {
            int v;
            // Unparsable fields read as 0.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>Percent text, with more decimals for smaller chances.</summary>
        public static string Format(Drop drop)
        {
            float pct = drop.Percent;
            // Examples: 12.34% shows as "12.3%", and 500 per million shows as "0.05%".
            if (pct >= 10f) return pct.ToString("0.#", CultureInfo.InvariantCulture) + "%";
            if (pct >= 1f) return pct.ToString("0.##", CultureInfo.InvariantCulture) + "%";
            return pct.ToString("0.###", CultureInfo.InvariantCulture) + "%";
        }
    }
}
