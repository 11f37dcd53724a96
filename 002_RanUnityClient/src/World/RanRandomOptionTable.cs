/*
 * Builds a case-insensitive lookup of random-option tables from the random_options.json resource
 * on first use, converting each JSON record into Table, Bunch and Tier objects. Two more tables
 * are then added in code: a dynamic-sky table derived from the Lv230 epic table with some two-tier
 * ranges replaced, and a fixed three-option fashion table. Display, Format and FormatRange turn a
 * stored option value into the number shown on screen through RanRandomOptType and RanItemScales,
 * so each tier's Lo and Hi can be shown as a range.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// ตารางสุ่ม random option - `Resources/Data/random_options.json`.
    ///
    /// **หน้าที่:** ตอบว่า “option หนึ่ง ๆ สุ่มได้ช่วงไหน” เอาไว้แสดง **ช่วงตัวเลขจริง**
    /// - ให้ผู้เล่นเห็นช่วง ไม่ใช่ตัวเลขเดี่ยว ๆ
    /// </summary>
    public static class RanRandomOptionTable
    {
        /// <summary>
        /// A shared empty array, so For, Convert and Reshape return an empty list instead of null.
        /// </summary>
        private static readonly Bunch[] EmptyBunches = new Bunch[0];

        /// <summary>
        /// Names under which the code-built tables are stored. DynamicSky exists only if
        /// DynamicSkyBase was loaded from JSON.
        /// </summary>
        public const string Fashion1014 = "randomoption_fashion1014.bin";

        public const string DynamicSky = "randomoption_dynamic_sky.bin";
        public const string DynamicSkyBase = "randomoption_lv230_epic.bin";

        /// <summary>
        /// One sub-range of a bunch, with its own chance.
        /// </summary>
        public sealed class Tier
        {
            public float Chance;
            public int Lo;
            public int Hi;
        }

        /// <summary>
        /// One option type with its chance and overall Lo to Hi span; Tiers split that span.
        /// </summary>
        public sealed class Bunch
        {
            public int Type;
            public float Chance;
            public int Lo;
            public int Hi;
            public Tier[] Tiers;
        }

        /// <summary>ตารางหนึ่ง - แยกรายการตอนดรอป vs ตอนปรับโฉม.</summary>
        public sealed class Table
        {
            public string Name;
            public float RateGenerate;
            public float RateDestroy;
            public float RateMoneySpend;
            public int MinGain;
            public int MaxGain;
            public Bunch[] Drop;
            public Bunch[] Remodel;
            public int CapDrop;
            public int CapRemodel;

            /// <summary>
            /// Picks the remodel or drop list, and turns a missing list into an empty array.
            /// </summary>
            public Bunch[] For(bool remodel) => (remodel ? Remodel : Drop) ?? EmptyBunches;
            public int Cap(bool remodel) => remodel ? CapRemodel : CapDrop;
        }

        /// <summary>
        /// Keys ignore case and Get trims the name, so " Foo.bin" and "FOO.BIN" reach the same
        /// table.
        /// </summary>
        private static readonly Dictionary<string, Table> ByName =
            new Dictionary<string, Table>(System.StringComparer.OrdinalIgnoreCase);

        private static bool loaded;

        /// <summary>จำนวนตารางทั้งหมดหลังโหลด (บังคับโหลดก่อน).</summary>
        public static int Count { get { EnsureLoaded(); return ByName.Count; } }

        public static Table Get(string name)
        {
            EnsureLoaded();
            // A null or empty name returns null, but loading is still triggered first.
            if (string.IsNullOrEmpty(name)) return null;
            return ByName.TryGetValue(name.Trim(), out Table t) ? t : null;
        }

        /// <summary>ตัวเลขจริงบนหน้าจอ = ค่าที่เก็บ × สเกล option.</summary>
        public static float Display(int type, int stored) => RanRandomOptType.Read(type, (short)stored) * RanItemScales.RandomOpt(type);

        /// <summary>รูปแบบแสดง - ร้อยละตัดศูนย์ท้าย (ทศนิยม 2 ตำแหน่ง), จำนวนเต็มปัดเศษ.</summary>
        public static string Format(int type, int stored)
        {
            // The stored value is cast to short before RanRandomOptType.Read, and the result is
            // multiplied by the option type's scale from RanItemScales.
            float v = Display(type, stored);
            // Non-integer types show up to two decimals with trailing zeros cut, followed by a
            // percent sign. Integer types are rounded to the nearest whole number.
            return !RanRandomOptType.IsInteger(type) ? RanTextFormat.CutZero(v, 2) + "%" : Mathf.RoundToInt(v).ToString();
        }

        /// <summary>ช่วงเทียร์ "ต่ำ - สูง" (ตัวเดียวถ้าเท่ากัน).</summary>
        public static string FormatRange(int type, int lo, int hi)
        {
            // The comparison uses the formatted text, not the raw values, so two stored values
            // that format alike collapse into one number.
            string a = Format(type, lo), b = Format(type, hi);
            return a == b ? a : $"{a} - {b}";
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            // Set before loading, so a missing or unparsable file is not retried on later calls.
            loaded = true;

            TextAsset asset = Resources.Load<TextAsset>("Data/random_options");
            if (asset == null)
            {
                Debug.LogWarning("[RanRandomOptionTable] Resources/Data/random_options.json หาย - รัน tools/data/export_random_options.py หน้าปรับโฉมจะเปิดดูอัตราสุ่มไม่ได้ (ส่วนอื่นยังทำงานปกติ)");
                return;
            }

            FileDto dto = JsonUtility.FromJson<FileDto>(asset.text);
            if (dto == null || dto.tables == null) return;
            foreach (TableDto t in dto.tables)
            {
                if (t == null || string.IsNullOrEmpty(t.name)) continue;
                // Names compare without case, so a later table whose name differs only in case
                // replaces the earlier one.
                ByName[t.name] = new Table
                {
                    Name = t.name,
                    RateGenerate = t.rateGenerate,
                    RateDestroy = t.rateDestroy,
                    RateMoneySpend = t.rateMoneySpend,
                    MinGain = t.minGain,
                    MaxGain = t.maxGain,
                    CapDrop = t.capDrop,
                    CapRemodel = t.capRemodel,
                    Drop = Convert(t.drop),
                    Remodel = Convert(t.remodel),
                };
            }
            // The order matters. AddDynamicSky copies DynamicSkyBase, which exists only after the
            // JSON loop. Both additions overwrite any JSON table with the same name.
            AddDynamicSky();
            AddFashion1014();
        }

        /// <summary>option ที่ fashion 1014 ใช้; Remodel ใช้ bunches/cap เดียวกับ Drop.</summary>
        private static void AddFashion1014()
        {
            // A local factory, so Drop and Remodel get separate arrays and Bunch objects instead
            // of sharing one instance.
            Bunch[] Bunches() => new[]
            {
                new Bunch { Type = 18, Chance = 100, Lo = 100, Hi = 100, Tiers = new[] { new Tier { Chance = 1, Lo = 100, Hi = 100 } } },
                new Bunch { Type = 5, Chance = 100, Lo = 150, Hi = 200, Tiers = new[] { new Tier { Chance = 1, Lo = 150, Hi = 200 } } },
                new Bunch { Type = 11, Chance = 100, Lo = 50, Hi = 50, Tiers = new[] { new Tier { Chance = 1, Lo = 50, Hi = 50 } } },
            };

            // Every bunch has chance 100 and a single tier spanning its own Lo to Hi, and the
            // gains and both caps are all 3.
            ByName[Fashion1014] = new Table
            {
                Name = Fashion1014,
                RateGenerate = 100,
                RateDestroy = 0,
                RateMoneySpend = 0,
                MinGain = 3,
                MaxGain = 3,
                CapDrop = 3,
                CapRemodel = 3,
                Drop = Bunches(),
                Remodel = Bunches(),
            };
        }

        /// <summary>ตาราง dynamic sky - ยืมจากตาราง Lv230/Epic แล้วเปลี่ยนช่วงสองเทียร์ของบาง type.</summary>
        private static void AddDynamicSky()
        {
            // Without the base table, no dynamic-sky table is added and Get(DynamicSky) returns
            // null.
            if (!ByName.TryGetValue(DynamicSkyBase, out Table e)) return;
            // Drop bunches use these sequential ranges and remodel bunches use the enhanced ones.
            // Types 20 and 21 appear only here, so their remodel bunches keep the base table's
            // ranges.
            var sequential = new Dictionary<int, int[]>
            {
                // [low1, high1, low2, high2]
                [18] = new[] { 76, 117, 118, 197 }, [27] = new[] { 86, 132, 133, 222 }, [28] = new[] { 86, 132, 133, 222 },
                [20] = new[] { 20, 44, 44, 54 }, [21] = new[] { 20, 44, 44, 54 }, [16] = new[] { 10, 12, 13, 15 }, [29] = new[] { 43, 66, 66, 111 },
            };
            var enhanced = new Dictionary<int, int[]>
            {
                [18] = new[] { 87, 134, 135, 226 }, [27] = new[] { 98, 150, 151, 252 }, [28] = new[] { 98, 150, 151, 252 },
                [16] = new[] { 10, 12, 13, 15 }, [29] = new[] { 49, 75, 75, 126 },
            };
            // Rates, gains and caps are copied unchanged from the base table; only the bunch lists
            // are reshaped.
            ByName[DynamicSky] = new Table
            {
                Name = DynamicSky,
                RateGenerate = e.RateGenerate,
                RateDestroy = e.RateDestroy,
                RateMoneySpend = e.RateMoneySpend,
                MinGain = e.MinGain,
                MaxGain = e.MaxGain,
                CapDrop = e.CapDrop,
                CapRemodel = e.CapRemodel,
                Drop = Reshape(e.Drop, sequential),
                Remodel = Reshape(e.Remodel, enhanced),
            };
        }

        private static Bunch[] Reshape(Bunch[] src, Dictionary<int, int[]> ranges)
        {
            if (src == null) return EmptyBunches;
            var result = new Bunch[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                var b = src[i];
                // A bunch whose type has no range entry, or that lacks exactly two tiers, is
                // reused as the same object the base table holds.
                if (!ranges.TryGetValue(b.Type, out int[] r) || b.Tiers == null || b.Tiers.Length != 2)
                {
                    result[i] = b;
                    continue;
                }
                // For example, type 18 in the drop list becomes tiers 76-117 and 118-197, with
                // overall Lo 76 and Hi 197. Each tier keeps its chance from the base bunch.
                result[i] = new Bunch
                {
                    Type = b.Type,
                    Chance = b.Chance,
                    Lo = r[0],
                    Hi = r[3],
                    Tiers = new[] { new Tier { Chance = b.Tiers[0].Chance, Lo = r[0], Hi = r[1] }, new Tier { Chance = b.Tiers[1].Chance, Lo = r[2], Hi = r[3] } },
                };
            }
            return result;
        }

        private static Bunch[] Convert(BunchDto[] src)
        {
            if (src == null || src.Length == 0) return EmptyBunches;

            var result = new Bunch[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                BunchDto s = src[i];
                // A bunch without tiers gets an empty Tier array, never null.
                var tiers = new Tier[s.tiers != null ? s.tiers.Length : 0];
                for (int j = 0; j < tiers.Length; j++)
                {
                    TierDto t = s.tiers[j];
                    tiers[j] = new Tier { Chance = t.chance, Lo = t.lo, Hi = t.hi };
                }
                result[i] = new Bunch { Type = s.type, Chance = s.chance, Lo = s.lo, Hi = s.hi, Tiers = tiers };
            }
            return result;
        }

        /// <summary>
        /// The field names mirror the JSON keys that JsonUtility reads, before Convert turns them
        /// into the public types.
        /// </summary>
        [System.Serializable] private sealed class FileDto { public TableDto[] tables; }
        [System.Serializable] private sealed class TableDto
        {
            public string name;
            public float rateGenerate, rateDestroy, rateMoneySpend;
            public int minGain, maxGain, capDrop, capRemodel;
            public BunchDto[] drop, remodel;
        }
        [System.Serializable] private sealed class BunchDto { public int type; public float chance; public int lo, hi; public TierDto[] tiers; }
        [System.Serializable] private sealed class TierDto { public float chance; public int lo, hi; }
    }
}
