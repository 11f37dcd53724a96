/*
 * Keeps a fixed set of integer counters indexed by the RanCounter enum, shared across threads, and
 * each counter can also hold a short list of distinct path strings. Inc, Add and Max change values
 * under one lock. Get, Paths and ToCompactJson read them under the same lock, and Reset zeroes
 * everything. Writes to out-of-range enum values are ignored, and reads of them return zero or an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RanUnityClient.World
{
    /// <summary>
    /// 运行期失败计数 + 路径。
    /// gate: 跨线程 counter（bundle 下载在后台 Task）。
    /// </summary>
    public static class RanRuntimeCounters
    {
        /// <summary>
        /// Caps the stored paths per counter; once full, new distinct paths are dropped while the
        /// count still rises.
        /// </summary>
        public const int MaxPaths = 8;
        /// <summary>
        /// Sizes Values and PathLists; Valid rejects any enum value at or beyond this index.
        /// </summary>
        const int Count = 36;
        /// <summary>
        /// Looked up by enum index; NameOf falls back to the enum's own name for indexes past the
        /// end of this array.
        /// </summary>
        static readonly string[] Names = {
            "LazyReq","LazyMiss","LazyEvict","LazyEvictMB",
            "GoldIndexMismatch","GoldMissCreate",
            "CompletionApplied","CompletionGiveUp","CompletionMaxSec",
            "SweepCount","SweepMsMax",
            "SfxRetryHit","ClipOff",
            "MissPiece","BundleFail","BundleRetry","BundleStall",
            "NoNavmesh","Exceptions",
            "StaleMiss","StaleCap5s","FxCapped","OutfitDowngrade",
            "Login5Retry","Login5WaitSecMax",
            "HeapGrowEvents","PreGrowGrantedMB","RtCountMax" };
        static readonly object Gate = new object();
        static readonly int[] Values = new int[Count];
        /// <summary>
        /// Each list is created on the first non-empty path, so it stays null for counters never
        /// given a path.
        /// </summary>
        static readonly List<string>[] PathLists = new List<string>[Count];
        static readonly IReadOnlyList<string> NoPaths = Array.Empty<string>();

        static bool Valid(RanCounter c) => (int)c >= 0 && (int)c < Count;

        public static string NameOf(RanCounter c) =>
            (int)c >= 0 && (int)c < Names.Length ? Names[(int)c] : c.ToString();

        public static void Inc(RanCounter c, string path = null)
        {
            if (!Valid(c)) return;
            lock (Gate)
            {
                int i = (int)c;
                // Saturates at int.MaxValue instead of wrapping negative.
                if (Values[i] < int.MaxValue) Values[i]++;
                if (string.IsNullOrEmpty(path)) return;
                var list = PathLists[i] ?? (PathLists[i] = new List<string>(MaxPaths));
                if (list.Count >= MaxPaths) return;   // 上限 + 去重
                // A linear ordinal scan is cheap here because the list never exceeds MaxPaths
                // entries.
                for (int k = 0; k < list.Count; k++)
                    if (string.Equals(list[k], path, StringComparison.Ordinal)) return;
                list.Add(path);
            }
        }

        /// <summary>加任意 int（Inc 即 +1）。
        /// 夹到 [0,int.MaxValue]。</summary>
        public static void Add(RanCounter c, int v)
        {
            if (!Valid(c) || v == 0) return;
            lock (Gate)
            {
                // Summing in long avoids overflow before clamping; for example, value 5 plus -9
                // gives -4, which is stored as 0.
                long sum = (long)Values[(int)c] + v;
                Values[(int)c] = sum > int.MaxValue ? int.MaxValue : sum < 0 ? 0 : (int)sum;
            }
        }

        public static void Max(RanCounter c, int v)
        {
            // High-water mark: a v lower than or equal to the current value leaves it unchanged.
            if (Valid(c)) lock (Gate) { if (v > Values[(int)c]) Values[(int)c] = v; }
        }

        public static int Get(RanCounter c) { if (!Valid(c)) return 0; lock (Gate) return Values[(int)c]; }

        public static IReadOnlyList<string> Paths(RanCounter c)
        {
            if (!Valid(c)) return NoPaths;
            lock (Gate)
            {
                var list = PathLists[(int)c];
                // Returns a copy, so callers can enumerate it outside the lock while Inc keeps
                // appending.
                return list == null || list.Count == 0 ? NoPaths : list.ToArray();
            }
        }

        /// <summary>单行 JSON（键=RanCounter 名；零值 key 可省）。</summary>
        public static string ToCompactJson(bool nonZeroOnly)
        {
            var sb = new StringBuilder(256);
            sb.Append('{');
            bool first = true;
            lock (Gate)
                for (int i = 0; i < Values.Length; i++)
                {
                    if (nonZeroOnly && Values[i] == 0) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    // Keys come from NameOf, giving output such as {"LazyReq":3,"BundleFail":1}
                    // when nonZeroOnly is set.
                    sb.Append('"').Append(NameOf((RanCounter)i)).Append("\":").Append(Values[i]);
                }
            sb.Append('}');
            return sb.ToString();
        }

        public static void Reset()
        {
            lock (Gate)
                for (int i = 0; i < Values.Length; i++) { Values[i] = 0; PathLists[i]?.Clear(); }
        }
    }
}
