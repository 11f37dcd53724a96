/*
 * Records which assets go missing while a caller builds a throwaway GameObject, preloads three
 * data tables one per frame, and turns the "golden-routes" text asset of the gold base bundle into
 * a case-insensitive map from leaf name to bucket. CollectMissesAsync opens a scope through
 * BeginScope, runs the assemble callback, disposes the scope, copies its misses out and destroys
 * the built object. The string overload then reduces those misses to distinct bucket names.
 * GoldenBucketOfLeaf returns null until OnGoldBaseOpened has parsed the table, and only the first
 * successful parse is kept. As written, Enabled is false and BeginScope hands out one shared scope
 * that is already disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanLazyContent
    {
        public readonly struct MissKey
        {
            public readonly string Path;
            public readonly string Bucket;
            public MissKey(string p, string b) { Path = p; Bucket = b; }
        }

        /// <summary>
        /// Gathers the misses of one scope, keeping one entry per path with case ignored.
        /// </summary>
        public sealed class MissScope : IDisposable
        {
            internal readonly string Tag;
            internal readonly int ScopePrio;
            private List<MissKey> list;
            private bool disposed;

            /// <summary>
            /// Starts with disposed set to true, so Dispose on this instance returns at once and
            /// never reaches EndScope.
            /// </summary>
            internal MissScope() { Tag = string.Empty; ScopePrio = 0; disposed = true; }
            internal MissScope(string tag, int prio) { Tag = tag ?? string.Empty; ScopePrio = prio; }

            /// <summary>
            /// Falls back to a shared empty array when nothing was added, so callers can read
            /// Misses without a null check.
            /// </summary>
            public IReadOnlyList<MissKey> Misses => list != null ? (IReadOnlyList<MissKey>)list : None;
            public int Count => list?.Count ?? 0;

            internal void Add(string path, string bucket)
            {
                if (list == null) list = new List<MissKey>(4);
                // The linear scan keeps the first bucket seen for a path: adding "A/x" with bucket
                // b1 and then "a/X" with bucket b2 keeps only b1.
                for (int i = 0; i < list.Count; i++)
                    if (string.Equals(list[i].Path, path, StringComparison.OrdinalIgnoreCase))
                        return;
                list.Add(new MissKey(path, bucket));
            }

            public void Dispose()
            {
                // Makes Dispose idempotent, so EndScope runs at most once for each scope.
                if (disposed) return;
                disposed = true;
                EndScope(this);
            }

            private static readonly MissKey[] None = Array.Empty<MissKey>();
        }

        private struct GoldEntry
        {
            public string Canonical;
            public string Bucket;
            public bool Rig;
        }

        public static class Prio
        {
            public const int Self = 0;
            public const int Mob = 1;
            public const int OwnClip = 2;
            public const int RemoteGold = 3;
            public const int Clip = 4;
        }

        public const string SelfTag = "self";
        private static readonly MissScope Disabled = new MissScope();
        /// <summary>
        /// One slot per table in PreloadTables order, holding -1 until that table's preload has run
        /// and then the frame number it ran on.
        /// </summary>
        private static readonly int[] tableParseFrames = { -1, -1, -1 };

        private static Dictionary<string, GoldEntry> goldIndex;
        private static bool goldIndexFailed;

        public static bool Enabled => false;
        /// <summary>
        /// Requires Enabled, which is fixed to false, so this is false whatever the memory
        /// configuration says.
        /// </summary>
        public static bool ClipsEnabled => Enabled && RanMemoryGovernor.Cfg.clips;

        /// <summary>
        /// Runs assemble synchronously. Any exception is logged and swallowed, and the coroutine
        /// still yields one frame at the end.
        /// </summary>
        public static IEnumerator CollectMissesAsync(
            Func<GameObject> assemble, List<MissKey> into)
        {
            GameObject go = null;
            var scope = BeginScope("collect", 0);
            try
            {
                if (assemble != null) go = assemble();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                // Disposing in finally closes the scope even when assemble throws, and it happens
                // before the misses are read.
                scope.Dispose();
            }
            if (into != null && scope.Count > 0) into.AddRange(scope.Misses);
            // The built object only serves to reveal misses, so it is destroyed once they are
            // copied.
            if (go != null) UnityEngine.Object.Destroy(go);
            yield return null;
        }

        public static IEnumerator CollectMissesAsync(
            Func<GameObject> assemble, List<string> intoBuckets)
        {
            var misses = new List<MissKey>();
            // Unity runs the nested enumerator to completion before the lines below continue.
            yield return CollectMissesAsync(assemble, misses);
            if (intoBuckets == null) yield break;
            foreach (var m in misses)
            {
                if (string.IsNullOrEmpty(m.Bucket)) continue;
                // List.Contains is linear and case-sensitive, so buckets that differ only in case
                // are both kept.
                if (!intoBuckets.Contains(m.Bucket)) intoBuckets.Add(m.Bucket);
            }
        }

        /// <summary>
        /// Does nothing outside lite mode. The yields between tables spread the parse cost over
        /// separate frames.
        /// </summary>
        public static IEnumerator PreloadTables()
        {
            if (!RanPage.IsLite) yield break;
            yield return null;
            PreloadOne(0, RanItemTable.Preload);
            yield return null;
            PreloadOne(1, RanSkillTable.Preload);
            yield return null;
            PreloadOne(2, RanUnityClient.World.CharEffects.RanCharEffectManifest.Preload);
            yield return null;
        }

        public static IReadOnlyList<int> TableParseFrames => tableParseFrames;

        private static void PreloadOne(int slot, Action preload)
        {
            try { preload(); }
            catch (Exception e) { Debug.LogException(e); }
            // The frame is recorded even when the preload threw, and a full collection follows to
            // release the garbage left by parsing.
            tableParseFrames[slot] = Time.frameCount;
            System.GC.Collect();
        }

        public static bool GoldKnown => goldIndex != null;

        public static string GoldenBucketOfLeaf(string leaf)
        {
            if (goldIndex == null || string.IsNullOrEmpty(leaf)) return null;
            return goldIndex.TryGetValue(leaf, out var e) ? e.Bucket : null;
        }

        internal static void OnGoldBaseOpened(AssetBundle bundle)
        {
            // Ignored unless the split layout is active, the bundle is non-null and no index
            // exists yet, so a built index is never replaced.
            if (!RanPage.SplitLayout || bundle == null || goldIndex != null) return;
            TextAsset table = null;
            try { table = bundle.LoadAsset<TextAsset>("golden-routes"); }
            catch (Exception e) { Debug.LogException(e); }
            if (table == null)
            {
                // When the table is missing, the flag is set, the miss is marked and goldIndex
                // stays null, so GoldenBucketOfLeaf keeps returning null.
                goldIndexFailed = true;
                Debug.LogError("[lazy] gold_base ไม่มีตาราง golden-routes - ชิ้นชุดถอยไปถาม gold_base ตรง");
                RanPage.Mark("lzfail:golden-routes");
                return;
            }
            var map = ParseGoldIndex(table.text, out var bad);
            // The TextAsset is unloaded once parsed, because only the map is kept.
            Resources.UnloadAsset(table);
            goldIndex = map;
            goldIndexFailed = false;
            Debug.Log($"[lazy] golden-routes {map.Count} ชิ้น (บรรทัดเสีย {bad})");
        }

        /// <summary>
        /// Each line is leaf, canonical, bucket index and optional flags, separated by tabs. An
        /// index of -1 maps to "gold_base" and 0 to 127 map to the precomputed names. For example,
        /// "foo.x\t\t5\tr" gives Canonical "foo.x", bucket GoldBucketName(5) and Rig true.
        /// </summary>
        private static Dictionary<string, GoldEntry> ParseGoldIndex(
            string text, out int bad)
        {
            bad = 0;
            var names = new string[128];
            for (int i = 0; i < names.Length; i++) names[i] = RanBundleHash.GoldBucketName(i);
            var map = new Dictionary<string, GoldEntry>(
                8192, StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return map;
            foreach (var raw in text.Split('\n'))
            {
                // Trimming '\r' lets CRLF files parse the same as LF files.
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                string[] c = line.Split('\t');
                if (c.Length < 3 || c[0].Length == 0
                    || !int.TryParse(c[2], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int b)
                    || b < -1 || b >= names.Length)
                {
                    // Counts lines that have too few columns, an empty leaf, a non-numeric index,
                    // or an index outside -1 to 127.
                    bad++;
                    continue;
                }
                // The first row for a leaf wins (case ignored), and later duplicates are counted
                // as bad.
                if (map.ContainsKey(c[0])) { bad++; continue; }
                map[c[0]] = new GoldEntry
                {
                    Canonical = c[1].Length > 0 ? c[1] : c[0],
                    Bucket = b < 0 ? "gold_base" : names[b],
                    Rig = c.Length > 3 && c[3].IndexOf('r') >= 0,
                };
            }
            return map;
        }

        public static MissScope BeginScope(string ownerTag, int prio)
        {
            return Disabled;
        }

        private static void EndScope(MissScope s)
        {
        }

        public static void WhenReady(
            string key, IReadOnlyList<MissKey> misses, UnityEngine.Object owner,
            Action apply, int prio)
        {
        }

        public static void Cancel(string key)
        {
        }

        public static bool HasPending(string key) => false;
        public static int PendingCount => 0;

        public static bool IsEntryReady(IReadOnlyList<MissKey> misses) => true;
        public static bool HasCachedMob(string modelId) => false;

        internal static bool IsKnownAbsent(string path) => true;

        public static int CachedRows => 0;
        internal static void TrimRowsForSelfTest()
        {
        }

        public static void Pin(string tag, string bucket)
        {
        }

        public static void UnpinAll(string tag)
        {
        }

        internal static void TouchBucket(string bucket)
        {
        }

        internal static bool IsPinned(string bucket) => false;

        internal static void OnLobbyReady()
        {
        }

        public static void OnTeardown()
        {
        }

        public static void PreWarpRelease()
        {
        }

        public static void OnFirstLoadingScreenDropped()
        {
        }

        public static long OpenBytes(RanBundleHash.LazyFamily f) => 0;

        public static void NoteLocalCast()
        {
        }

        internal static bool TryLoad<T>(
            string resourcePath, string route, string leaf, out T r)
            where T : UnityEngine.Object
        {
            r = null;
            return false;
        }
    }
}
